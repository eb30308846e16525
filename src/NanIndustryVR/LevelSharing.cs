/*
 * Shows a dialog for publishing a level to the workshop or removing it from there. Start reads
 * whether the level was solved, whether it has a valid title and whether its codename passes
 * PickLevelGroup.IsCodeOfNonCustomLevel, then shows page 1 with the matching buttons and messages.
 * Both commands go through Upload, which switches to page 2 and waits for the upload callback. The
 * callback then shows either a check mark or the response text.
 */
using System;
using UnityEngine;
using UnityEngine.UI;


namespace NanIndustryVR {
public class LevelSharing : MonoBehaviour {
    /// <summary>
    /// Must be assigned before Start runs, because Start and both commands read it.
    /// </summary>
    internal Level.LevelFile level_file;

    T Elem<T>(string name) {
        return transform.Find(name).GetComponent<T>();
    }

    void Start() {
        bool is_solved = Level.WasSolved(level_file);
        bool is_titled = Level.ValidTitle(level_file);
        bool is_not_mine = PickLevelGroup.IsCodeOfNonCustomLevel(level_file.codename);

        ShowPage(1);
        // The non-short-circuit & gives the same result as && for two bools; publishing needs the
        // level to be both solved and titled.
        Elem<Button>("Commands/1/Publish Button").interactable = (is_solved & is_titled);
        Elem<Button>("Commands/1/Remove Button").gameObject.SetActive(is_not_mine);
        Elem<Transform>("Commands/1/CanPublish/Agreement").gameObject.SetActive(!is_not_mine);
        Elem<Transform>("Commands/1/CannotPublish").gameObject.SetActive(!is_solved);
        Elem<Transform>("Commands/1/NoName").gameObject.SetActive(is_solved && !is_titled);
        // Exactly one of CanPublish and CanRepublish can be active for a solved, titled level,
        // chosen by is_not_mine.
        Elem<Transform>("Commands/1/CanPublish").gameObject.SetActive(is_solved & is_titled && !is_not_mine);
        Elem<Transform>("Commands/1/CanRepublish").gameObject.SetActive(is_solved & is_titled & is_not_mine);
        Elem<Text>("Commands/1/CanPublish/TitleAuthor").text = level_file.title + "\n" + level_file.author;
    }

    void ShowPage(int page) {
        Elem<Transform>("Commands/1").gameObject.SetActive(page == 1);
        Elem<Transform>("Commands/2").gameObject.SetActive(page == 2);
    }

    public void CloseDialog() {
        Destroy(gameObject);
    }

    public void PublishOnWorkshop() {
        Upload(level_file);
    }

    public void RemoveFromWorkshop() {
        // Removal uploads a level that keeps only the codename and author and has an empty block
        // array.
        Upload(new Level.LevelFile { codename = level_file.codename, author = level_file.author, blocks = new int[0] });
    }

    void Upload(Level.LevelFile level)
    {
        ShowPage(2);

        // The callback can run after the dialog has been destroyed, which is why it checks 'this'
        // before touching any UI element.
        PickLevelGroup.StartUploadingLevel(level, delegate (string response)
        {
            if (response.StartsWith("OK:"))
            {
                // The score is sent before the destroyed check, so it still goes out if the dialog
                // was closed while the upload was running.
                PickLevelGroup.StartSendingScore(level, true);
                if (!this) return;  // the dialog was closed while waiting
                Elem<Text>("Commands/2/Text").text = "✓";
                Elem<Transform>("Commands/2/Text").localScale = Vector3.one * 2.5f;
            }
            else if (this)
            {
                Elem<Text>("Commands/2/Text").text = response;
            }
        });
    }
}

}
