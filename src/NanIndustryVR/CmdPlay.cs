/*
 * Runs a level simulation as a coroutine whose speed is set by CmdSpeed buttons on the speed
 * panel. Execute swaps in that panel, resets the static cycle count and speed, then starts
 * RunGame. A GeomThread produces successive geometries, and one is shown for each whole unit of
 * accumulated shift_time. Negative speed walks back through the stored past geometries, stopping
 * and discarding the thread. A speed of -42 stops the run, and a valid complete solution runs the
 * CompletedLevel fade first. The finally block then picks the success panel, the Intro scene or a
 * return to the editing tools.
 */
using BaroqueUI;
using GameEvent = System.Action;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace NanIndustryVR
{
    public class CmdPlay : MonoBehaviour, IExecuteCmd
    {
        /// <summary>
        /// Incremented on each forward step and decremented on each backward step, so it always
        /// matches the shown geometry; stored as solved_cycles on completion.
        /// </summary>
        public static int current_cycles;
        /// <summary>
        /// Cycles per second added to shift_time each frame: negative plays backwards, 0 pauses,
        /// and -42 is the stop signal checked at the top of the loop.
        /// </summary>
        public static float current_game_speed;
        /// <summary>
        /// Index of the CmdSpeed child pressed at start; an index past the end selects none.
        /// </summary>
        public int speedItem = 0;

        public void Execute(Controller ctrl)
        {
            if (SceneLoader.tsel_ui)
                SceneLoader.tsel_ui.AnimateFadeOutToolSelection(Vector3.left);  // move away in a direction
            SceneLoader.AddToolSelectionUI(SceneLoader.game_prefabs.speedSelectionUI, false);

            current_cycles = 0;
            current_game_speed = 0;
            // Deferred because the speed panel added above may not yet be reachable through
            // tsel_ui.
            SceneLoader.OneShotEvent(() => SetInitialSpeed(ctrl));
            SceneLoader.StartCustomCoroutine(RunGame());
        }

        void SetInitialSpeed(Controller ctrl)
        {
            if (SceneLoader.tsel_ui == null)
            {
                SceneLoader.OneShotEvent(() => SetInitialSpeed(ctrl));   // wait until tsel_ui changes
                return;
            }
            var speeds = SceneLoader.tsel_ui.GetComponentsInChildren<CmdSpeed>();
            if (speedItem < speeds.Length)
                speeds[speedItem].Execute(ctrl);
        }

        const int MAX_PAST_GEOMETRIES = 500;      // limit of how far back the user can go

        static IEnumerator RunGame()
        {
            GeomThread geom_thr = null;
            bool is_right_solution = false,
                is_solution_level = false;

            try
            {
                World.SaveModelChanges();
                World.ReloadWorld();
                var world = SceneLoader.world;
                while (!world.FinishedLoading) yield return null;

                var pending_geom = world.StartPlaying();
                geom_thr = new GeomThread(pending_geom);
                float shift_time = 1;       // starting 1-cycle delay for the first cycle to finish

                // Oldest first; the last entry is the geometry currently shown, so stepping back
                // drops it and redisplays the new last one.
                var past_geoms = new LinkedList<Geometry>();
                past_geoms.AddLast(pending_geom);

                float start_warp_out = 1;       // number used to make the ambient sounds fade out when transitioning between runs

                Tutorial.MaybeStartTutorial(Tutorial.EContext.CmdPlay);

                while (true)
                {
                    yield return null;
                    if (current_game_speed == -42) // stopped state
                        break;
                    // Time advances only while the tool panel is absent or has tools_activated
                    // set.
                    if (SceneLoader.tsel_ui == null || SceneLoader.tsel_ui.tools_activated)
                    {
                        shift_time += Time.deltaTime * current_game_speed;

                        // The thread is discarded when stepping back, so resuming forward restarts
                        // it from the geometry now shown.
                        if (current_game_speed > 0 && geom_thr == null)
                            geom_thr = new GeomThread(past_geoms.Last.Value);

                        if (current_game_speed >= 0)        // reduce / restore background music
                        {
                            // Rises by 1 per second, e.g. from 0.4 to 1 over 0.6 s, and full music
                            // volume is restored once it reaches 1.
                            if (start_warp_out < 1)
                            {
                                start_warp_out = Mathf.Min(1f, start_warp_out + Time.deltaTime);
                                if (start_warp_out < 1)
                                    SceneLoader.ReduceMusicVolume(start_warp_out);
                                else
                                    SceneLoader.RestoreMusicVolume();
                                
                            }
                        }
                        else
                        {
                            if (start_warp_out > 0.4f)              // warp out, when deleting steps
                            {
                                start_warp_out = Mathf.Max(0.4f, start_warp_out - Time.deltaTime);
                                SceneLoader.ReduceMusicVolume(start_warp_out);
                            }
                        }
                    }
                    
                    // Each whole unit of shift_time consumes one new geometry; e.g. speed 2 shows
                    // about two cycles per second.
                    if (shift_time >= 1)
                    {
                        // If no geometry is ready yet, the else branch holds shift_time at 1, so
                        // the next frame retries instead of piling up time.
                        if (geom_thr != null && geom_thr.TryGetNextGeometry(out pending_geom))
                        {
                            current_cycles++;
                            world.UpdateBlocks(pending_geom, true);
                            world.PlayGeometrySounds(pending_geom);

                            if (pending_geom.ValidCompleteSolution)
                            {
                                // Same value that the last line of the loop passes for a
                                // shift_time of 0, i.e. the new geometry at the start of its
                                // cycle.
                                world.SetShiftTime(-1);
                                foreach (var step in CompletedLevel())
                                    yield return step;
                                if (World.solution_file != null)
                                {
                                    // A solution file on a built-in level leads to the success
                                    // panel; on a custom level it leads back to Intro.
                                    is_right_solution = PickLevelGroup.IsCodeOfNonCustomLevel(World.level_file.codename);
                                    is_solution_level = !is_right_solution;
                                }
                                break;
                            }

                            // Removing before adding keeps the list at no more than
                            // MAX_PAST_GEOMETRIES + 1 entries.
                            if (past_geoms.Count > MAX_PAST_GEOMETRIES)
                                past_geoms.RemoveFirst();
                            past_geoms.AddLast(pending_geom);
                            // Keeps the remainder but caps it at 0.5, so a long frame never causes
                            // more than half a cycle of catch-up; e.g. 1.8 becomes 0.8, then 0.5.
                            shift_time -= 1;
                            if (shift_time > 0.5f)
                                shift_time = 0.5f;
                            if (current_cycles == 7)
                                Tutorial.MaybeStartTutorial(Tutorial.EContext.MiddleRun);
                        }
                        else
                            shift_time = 1;     // skip the rest of the backward work, and continue anyway
                    }
                    else if (shift_time < 0)
                    {
                        // Precomputed forward geometries no longer follow from what is shown, so
                        // the thread is stopped.
                        if (geom_thr != null)
                        {
                            geom_thr.Stop();
                            geom_thr = null;
                        }
                        // The first geometry is never removed; at the oldest entry shift_time is
                        // clamped at 0, so reverse play halts there.
                        if (past_geoms.Count > 1)
                        {
                            past_geoms.RemoveLast();
                            var g = past_geoms.Last.Value;
                            current_cycles--;
                            world.UpdateBlocks(g, false);
                            // Mirror of the forward clamp: e.g. -0.9 becomes 0.1, then 0.5.
                            shift_time += 1;
                            if (shift_time < 0.5f)
                                shift_time = 0.5f;
                        }
                        else
                            shift_time = 0;
                    }

                    // Passes progress within the current cycle as a value from -1 to 0 while
                    // shift_time is within 0 to 1.
                    world.SetShiftTime(shift_time - 1);
                }
            }
            finally
            {
                // back to the main menu
                SceneLoader.RestoreMusicVolume();
                // Runs after a stop or a completed level, so the thread does not keep computing.
                if (geom_thr != null)
                    geom_thr.Stop();
                // Clears the touchpad icon set by CmdSpeed.
                SceneLoader.OneShotEvent(() => ToolBase.touchpad_override = null);
                
                if (is_right_solution)
                    SceneLoader.StartCustomCoroutine(LevelSuccess.ShowSuccessPanel());
                else if (is_solution_level)
                    SceneManager.LoadScene("Intro");
                else
                {
                    // Normal stop: restores the editing tool panel and rebuilds the world from the
                    // saved model, discarding the run's displayed state.
                    SceneLoader.AddToolSelectionUI(SceneLoader.game_prefabs.toolSelectionUI, false);
                    World.ReloadWorld();
                    SceneLoader.RestoreMusicVolume();       // will start loading music
                    Tutorial.MaybeStartTutorial(Tutorial.EContext.CmdStop);     // will start loading tutorial music
                }
            }
        }

        /// <summary>
        /// Iterated inside RunGame's loop. It saves the cycle count into the solution file only if
        /// it changed, and starts a score upload for built-in levels. It then fades ambient light,
        /// sun and music for at least 1.5 s and until any upload finishes.
        /// </summary>
        static IEnumerable CompletedLevel()
        {
            if (World.solution_file != null && World.solution_file.solved_cycles != current_cycles)
            {
                World.solution_file.solved_cycles = current_cycles;
                Level.SaveSolution(World.solution_file);
            }
            PickLevelGroup.FinishToken token = null;
            if (PickLevelGroup.IsCodeOfNonCustomLevel(World.level_file.codename))
            {
                token = PickLevelGroup.StartSendingScore(World.level_file, false);
            }
            var intensity1 = RenderSettings.ambientIntensity;
            var intensity2 = RenderSettings.sun.intensity;
            var t_start = Time.time;
            var t_end = t_start + 1.5f;

            while (Time.time <= t_end || (token != null && !token.finished))
            {
                // a falls from 1 as exp(-3.5 t); after 1.5 s it is about 0.005, and it keeps
                // shrinking while waiting on the upload.
                var a = Mathf.Exp((t_start - Time.time) * 3.5f);
                RenderSettings.ambientIntensity = Mathf.Lerp(0, intensity1, a);
                RenderSettings.sun.intensity = Mathf.Lerp(0, intensity2, a);
                SceneLoader.ReduceMusicVolume(a);
                yield return null;
            }
            // Original light levels are put back through a deferred event rather than right away,
            // so the dark end state lasts until then.
            SceneLoader.OneShotEvent(delegate {
                RenderSettings.ambientIntensity = intensity1;
                RenderSettings.sun.intensity = intensity2;
            });
        }
    }
}
