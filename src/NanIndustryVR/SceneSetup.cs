/*
 * Sets up the level's base model and player model and saves the player's edits back. LoadLevel
 * fills the shared World fields: a fresh undo history, the base model from one of three sources,
 * and the player model from the chosen solution. It then starts loading the background scene and
 * defers the rest of the scene setup to a one-shot event. SaveSingleModel writes either the base
 * model (in the level editor) or the player model back to the file it came from.
 */
using UnityEngine;


namespace NanIndustryVR {
    public static class SceneSetup
    {
        static void SetupHardCodedModel()
        {
            // Fallback base model: a 17 by 17 floor of Wall blocks at height -1, since i and j
            // both run from -8 to 8 inclusive, which makes 289 blocks.
            var bb = new Model();

            for (int j = -8; j <= +8; j++)
                for (int i = -8; i <= +8; i++)
                    bb.AddBlock(new Wall { position = new Vector3Int(i, -1, j), kind = 0 });

            // Marked as unmodified before being stored as World.model_base.
            bb.MarkNoLongerModified();
            World.model_base = bb;
        }

        public static Vector3 InitialLocationOfCenter(Model model_base)
        {
            Transform tr = SceneLoader.world.transform;
            Vector3 world_location = new Vector3(0.0f, 1.0f, 0.0f);
            return world_location - tr.TransformPoint(model_base.LocateCenter());
        }

        public static void LoadLevel(Level.LevelFile level_file, int sol_num, Model model_base = null,
                                     bool level_editor = false)
        {
            // Every load starts with a new undo history and no level-editor history.
            World.undo_redo = new UndoRedo();
            World.level_editor_undo_redo = null;

            /* base model: either hard-coded or loaded */

            World.level_file = level_file;
            // Base model source: an empty level file gives the hard-coded floor, a model passed by
            // the caller is used as given, and otherwise the model is deserialized from the level
            // file.
            if (level_file.IsEmpty)
            {
                SetupHardCodedModel();
            }
            else if (model_base != null)
            {
                World.model_base = model_base;          /* from editor */
            }
            else
            {
                World.model_base = new Model();
                World.model_base.Deserialize(level_file);
            }

            /* model: loaded from the solution file */

            World.model = new Model();
            // The player model always comes from solution number sol_num, whichever source the
            // base model used.
            World.solution_file = Level.LoadSolution(level_file, sol_num);
            World.model.Deserialize(World.solution_file);

            World.StartLoadingBackgroundScene();
            // Runs after the background scene starts loading; it rebuilds the world, positions it
            // and then opens either the game's tool UI and tutorial or the level editor.
            SceneLoader.OneShotEvent(delegate ()
            {
                World.ReloadWorld();
                World wwww = SceneLoader.world;
                wwww.transform.position = InitialLocationOfCenter(World.model_base);
                SceneLoader.AddScalerRotater();

                if (!level_editor)
                {
                    SceneLoader.AddToolSelectionUI(SceneLoader.game_prefabs.toolSelectionUI, oculusui_master: true);
                    Tutorial.MaybeStartTutorial(Tutorial.EContext.LoadLevel);
                }
                else
                {
                    CmdLevelEditor.OpenLevelEditor();
                }
            });
            SceneLoader.Play2D("Load Level");
        }


        public static void SaveSingleModel(bool solutions_remain_valid)
        {
            // With no level loaded there is nothing to save.
            if (World.level_file == null)
                return;

            if (World.IsInLevelEditor)
            {
                /* A custom level saved from the editor: save here the wall blocks of the model,
                 * ignoring the blocks */
                World.model_base.Serialize(World.level_file, false);
                Level.SaveCustomLevelFromEditor(World.level_file);
                // When solutions are invalidated, every solved mark of the level is removed.
                if (!solutions_remain_valid)
                    Level.RemoveAllSolvedMarks(World.level_file);
            }
            else if (World.solution_file != null)
            {
                /* Saving blocks for a level with a known solution file */
                World.model.Serialize(World.solution_file, false);
                // Resetting solved_cycles to 0 drops the recorded result of a solution that is no
                // longer valid; outside the editor with no solution file, nothing is saved.
                if (!solutions_remain_valid)
                    World.solution_file.solved_cycles = 0;
                Level.SaveSolution(World.solution_file);
            }
        }
    }
}
