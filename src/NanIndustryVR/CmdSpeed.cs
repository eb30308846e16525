/*
 * A speed button that sets the speed CmdPlay's loop reads, stores its position as the panel's
 * initialShift and sets the touchpad icon. For the stop value -42 it also slides the panel away.
 */
using BaroqueUI;
using GameEvent = System.Action;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ETouchpadHighlight = NanIndustryVR.CustomizeController.ETouchpadHighlight;

namespace NanIndustryVR
{
    public class CmdSpeed : MonoBehaviour, IExecuteCmd
    {
        public float selectGameSpeed;
        public ETouchpadHighlight touchpadIcon;

        public void Execute(Controller ctrl)
        {
            CmdPlay.current_game_speed = selectGameSpeed;

            if (SceneLoader.tsel_ui != null) 
                SceneLoader.tsel_ui.initialShift = transform.localPosition;

            ToolBase.touchpad_override = touchpadIcon;

            if (selectGameSpeed == -42 && SceneLoader.tsel_ui != null)
                SceneLoader.tsel_ui.AnimateFadeOutToolSelection(Vector3.right);  // move away in a direction
        }
    }
}
