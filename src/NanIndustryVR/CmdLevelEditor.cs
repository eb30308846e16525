/*
 * Switches from playing a level to editing its base model. The player's model is parked in a
 * static field, the world shows the base model, and undo history moves to a separate level-editor
 * stack that persists across visits.
 */
using BaroqueUI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NanIndustryVR
{
    public class CmdLevelEditor : MonoBehaviour, IExecuteCmd, IOptionalTool
    {
        public static Model player_model;
    
        public void Execute(Controller ctrl)
        {
            World.SaveModelChanges();
            if (SceneLoader.tsel_ui)
                SceneLoader.tsel_ui.AnimateFadeOutToolSelection(Vector3.right);  // move away in a direction
            OpenLevelEditor();
        }

        public static void OpenLevelEditor()
        {
            SceneLoader.AddToolSelectionUI(SceneLoader.game_prefabs.worldEditorUI, false);
            
            // CmdPlayLevel restores this model, or uses a new Model if it is null.
            player_model = World.model;
            World.model = World.model_base;
            if (World.level_editor_undo_redo == null)
                World.level_editor_undo_redo = new UndoRedo();
            World.undo_redo = World.level_editor_undo_redo;
            World.ReloadWorld();
        }
        
        public bool ShowTool()
        {
            // The tool is offered only for custom levels.
            return World.level_file.IsCustom;
        }
    }
}
