using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NanIndustryVR
{
    /// <summary>
    /// The panels opened over a level or the band: level settings, workshop sharing, success. Each
    /// root is a world-space canvas holding the children its script finds by path, and its
    /// controls are wired to the script's public handlers as in the editor.
    /// </summary>
    public static partial class GameAssets
    {
        const float ROW = 60;

        static LevelSettings CreateLevelSettings()
        {
            var root = Canvas(AssetsRoot(), "level settings");
            var s = Add<LevelSettings>(root);

            var title = Add<InputField>(root, "Main/Field Title");
            title.onEndEdit.AddPersistentListener(s.TitleChanged);
            var author = Add<InputField>(root, "Main/Field Author");
            author.transform.localPosition = new Vector3(0, -ROW, 0);
            author.onEndEdit.AddPersistentListener(s.AuthorChanged);
            foreach (var field in new[] { title, author })
                field.textComponent = AddText(field.gameObject, "Text", Vector3.zero);
            At(root, "Main").transform.localPosition = new Vector3(0, 4 * ROW, 0);

            var settings = At(root, "Settings");
            var slider = Add<Slider>(root, "Settings/Slider MinInputSteps");
            slider.minValue = 1;
            slider.maxValue = 20;
            slider.wholeNumbers = true;
            slider.onValueChanged.AddPersistentListener(s.MinInputStepsChanged);
            Add<Text>(root, "Settings/Value MinInputSteps").transform.localPosition = new Vector3(250, 0, 0);

            // One checkbox per block that a level can hide, then one per sky, in two columns.
            var hidden = (Level.HiddenBlocks[])Enum.GetValues(typeof(Level.HiddenBlocks));
            for (int i = 0; i < hidden.Length; i++)
                AddToggle(root, "Settings/Toggle " + hidden[i], new Vector3(-200, -ROW * (i + 1), 0));
            for (int i = 0; i < SKIES.Length; i++)
                AddToggle(root, "Settings/Sky " + SKIES[i].name, new Vector3(200, -ROW * (i + 1), 0));
            settings.transform.localPosition = new Vector3(0, 2 * ROW, 0);

            var confirm = AddToggle(root, "Delete/Toggle Confirm", Vector3.zero);
            confirm.onValueChanged.AddPersistentListener(s.ToggleDeleteConfirmation);
            var delete = AddButton(root, "Delete/Delete Button", new Vector3(200, 0, 0));
            delete.interactable = false;
            delete.onClick.AddPersistentListener(s.DeleteLevel);
            At(root, "Delete").transform.localPosition = new Vector3(0, -10 * ROW, 0);

            AddButton(root, "Done Button", new Vector3(0, -12 * ROW, 0)).onClick.AddPersistentListener(s.Finish);
            return s;
        }

        /// <summary>
        /// Page 1 offers publishing or withdrawing, page 2 shows the server's answer; the
        /// script shows the parts of page 1 that apply.
        /// </summary>
        static LevelSharing CreateLevelSharing()
        {
            var root = Canvas(AssetsRoot(), "level sharing");
            var s = Add<LevelSharing>(root);
            AddButton(root, "Commands/1/Publish Button", new Vector3(-100, -2 * ROW, 0)).onClick.AddPersistentListener(s.PublishOnWorkshop);
            AddButton(root, "Commands/1/Remove Button", new Vector3(100, -2 * ROW, 0)).onClick.AddPersistentListener(s.RemoveFromWorkshop);
            foreach (var path in new[] { "Commands/1/CanPublish/Agreement", "Commands/1/CannotPublish",
                                         "Commands/1/NoName", "Commands/1/CanRepublish" })
                Add<Text>(root, path);
            Add<Text>(root, "Commands/1/CanPublish/TitleAuthor").transform.localPosition = new Vector3(0, ROW, 0);
            Add<Text>(root, "Commands/2/Text");
            foreach (var page in new[] { "1", "2" })
                AddButton(root, "Commands/" + page + "/Close Button", new Vector3(0, -4 * ROW, 0)).onClick.AddPersistentListener(s.CloseDialog);
            return s;
        }

        /// <summary>
        /// The statistics boxes of the success panel and of the Intro band.
        /// </summary>
        static PanelStats AddStats(GameObject root, string path, Vector3 local_position)
        {
            var stats = Add<PanelStats>(root, path);
            stats.transform.localPosition = local_position;
            stats.text = AddText(stats.gameObject, "Text", Vector3.zero);
            return stats;
        }

        /// <summary>
        /// Finished(1) goes back to the Intro, Finished(2) stays in the level.
        /// </summary>
        static LevelSuccess CreateLevelSuccess()
        {
            var root = Canvas(AssetsRoot(), "level success");
            var s = Add<LevelSuccess>(root);
            s.titleText = Add<Text>(root, "Title");
            s.titleText.transform.localPosition = new Vector3(0, 4 * ROW, 0);
            s.text = Add<Text>(root, "Text");
            s.text.transform.localPosition = new Vector3(0, 3 * ROW, 0);
            s.ncyclesStats = AddStats(root, "Stats Cycles", new Vector3(-200, 0, 0));
            s.nblocksStats = AddStats(root, "Stats Blocks", new Vector3(200, 0, 0));
            ButtonArgument.Wire(AddButton(root, "Intro Button", new Vector3(-150, -4 * ROW, 0)), s.Finished, 1);
            ButtonArgument.Wire(AddButton(root, "Stay Button", new Vector3(150, -4 * ROW, 0)), s.Finished, 2);
            return s;
        }
    }

    /// <summary>
    /// The fixed argument that the editor stores with a button's listener: a click passes it on.
    /// </summary>
    public class ButtonArgument : MonoBehaviour
    {
        public UnityEvent<int> call = new UnityEvent<int>();
        public int argument;

        public void Click()
        {
            call.Invoke(argument);
        }

        public static void Wire(Button button, UnityAction<int> handler, int argument)
        {
            var arg = button.gameObject.AddComponent<ButtonArgument>();
            arg.call.AddPersistentListener(handler);
            arg.argument = argument;
            button.onClick.AddPersistentListener(arg.Click);
        }
    }
}
