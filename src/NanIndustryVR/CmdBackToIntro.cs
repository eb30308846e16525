/*
 * Saves pending model edits, slides any tool selection panel away forward, then loads the Intro
 * scene; CmdSettings also calls the static BackToIntro.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NanIndustryVR
{
    public class CmdBackToIntro : MonoBehaviour, IExecuteCmd
    {
        public void Execute(BaroqueUI.Controller ctrl)
        {
            BackToIntro();
        }

        public static void BackToIntro()
        {
            World.SaveModelChanges();
            if (SceneLoader.tsel_ui)
                SceneLoader.tsel_ui.AnimateFadeOutToolSelection(Vector3.forward);  // move away in a direction
            SceneManager.LoadScene("Intro");
        }
    }
}
