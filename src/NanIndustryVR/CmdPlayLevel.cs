/*
 * Returns from the level editor to play. It saves edits and shows the normal tool panel, then
 * restores the model parked by CmdLevelEditor, or starts an empty one. It gives that model a fresh
 * undo history and reloads the world.
 */
using BaroqueUI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace NanIndustryVR
{
    public class CmdPlayLevel : MonoBehaviour, IExecuteCmd
    {
        public void Execute(Controller ctrl)
        {
            World.SaveModelChanges();
            if (SceneLoader.tsel_ui)
                SceneLoader.tsel_ui.AnimateFadeOutToolSelection(Vector3.left);  // move away in a direction
            
            SceneLoader.AddToolSelectionUI(SceneLoader.game_prefabs.toolSelectionUI, false);

            World.model = CmdLevelEditor.player_model ?? new Model();
            World.undo_redo = new UndoRedo();
            CmdLevelEditor.player_model = null;

            World.ReloadWorld();
        }
    }

}
