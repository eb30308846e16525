/*
 * Runs the level-complete sequence as a coroutine. ShowSuccessPanel saves the world's pose and the
 * head pose, then starts loading the background scene. It places the success panel 1.2 m in front
 * of the head, level with the ground, and 0.8 m below it. It then waits until Finished stores a
 * nonzero choice. The finally block either loads the Intro scene or reloads the world and restores
 * the saved pose once a one-shot event fires. Start on the panel fills in the results text and
 * stats, lowers the music volume and plays the success sound.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;
using UnityEngine.SceneManagement;


namespace NanIndustryVR {
public class LevelSuccess : MonoBehaviour {
    public Text text;
    public Text titleText;
    public PanelStats ncyclesStats, nblocksStats;
    /// <summary>
    /// Zero means still waiting. 1 leads to the Intro scene; any other nonzero value reloads the
    /// current world.
    /// </summary>
    int finished;

    Level.LevelFile level;
    Level.SolutionFile solution;

    void Start() {
        Level.SolvedState state;
        titleText.text = Level.GetDisplayNameAndMark(level, out state);
        text.text = "<b>Solved!</b>\n" + solution.solved_cycles + " cycles, "
                        + solution.BlockCount + " blocks";
        ncyclesStats.UpdateStats(level, 0, solution.solved_cycles);
        nblocksStats.UpdateStats(level, 1, solution.BlockCount);
        SceneLoader.ReduceMusicVolume(0.0f);
        SceneLoader.Play2D("Success");
    }

    public void Finished(int f) {
        finished = f;
    }

    public static IEnumerator ShowSuccessPanel() {
        var world_pos = SceneLoader.world.transform.position;
        var world_rot = SceneLoader.world.transform.rotation;
        var world_scale = SceneLoader.world.transform.localScale;
        var main_pos = Baroque.GetHeadTransform().position;
        // Removing the vertical part of the gaze keeps the panel upright and level even when the
        // player looks up or down.
        var alt_dir = Baroque.GetHeadTransform().forward; alt_dir.y = 0; alt_dir = alt_dir.normalized;
        var alt_pos = main_pos + alt_dir * 1.2f + Vector3.down * 0.8f;
        var alt_rot = Quaternion.LookRotation(alt_dir);
        bool has_finished_on_next_level = false;

        // The finally block runs on every exit from the try, including an exception, so the scene
        // is always either left or restored.
        try {
            World.StartLoadingBackgroundScene();
            yield return null;

            LevelSuccess ls = null;
            yield return null;

            var go = Instantiate(SceneLoader.game_prefabs.eventSystemPrefab);
            ls = Instantiate(SceneLoader.game_prefabs.levelSuccessPrefab);
            ls.level = World.level_file;
            ls.solution = World.solution_file;
            ls.transform.SetPositionAndRotation(alt_pos, alt_rot);

            // The rotater follows the panel instead of the world, and no_scale keeps the player
            // from resizing the panel.
            SceneLoader.AddScalerRotater();
            SceneLoader.scaler_rotater.follow = ls.transform;
            SceneLoader.scaler_rotater.no_scale = true;
            yield return null;
            // This is set one frame later, after the rotater's Start has copied the panel's pose.
            // Because ControllersUpdate eases the followed transform toward the rotater's own
            // pose, the panel then drifts from alt_pos toward the head position.
            SceneLoader.scaler_rotater.transform.position = main_pos;

            while (ls.finished == 0)
                yield return null;
            has_finished_on_next_level = ls.finished == 1;
            ls = null;
        }
        finally {
            // Reloads the world and puts back the position, rotation and scale saved at the start.
            // It also adds a fresh rotater and the tool selection UI.
            void ps() {
                World.ReloadWorld();
                Transform obj = SceneLoader.world.transform;
                obj.SetPositionAndRotation(world_pos, world_rot);
                obj.localScale = world_scale;
                SceneLoader.AddScalerRotater();
                SceneLoader.AddToolSelectionUI(SceneLoader.game_prefabs.toolSelectionUI, false);
            }
            if (has_finished_on_next_level) {
                SceneManager.LoadScene("Intro");
            }
            else {
                World.StartLoadingBackgroundScene();
                SceneLoader.OneShotEvent(ps);
            }
        }
    }
}

}
