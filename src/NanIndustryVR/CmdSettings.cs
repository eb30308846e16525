/*
 * Opens the level settings panel in front of the user while the world scene is unloaded. The loop
 * waits on the panel's finished value, and a negative value rebuilds the panel where the user
 * moved it. Closing either returns to Intro when finished is 3, or reloads the world with its
 * saved position, rotation and scale and reopens the editor tools.
 */
using BaroqueUI;
using GameEvent = System.Action;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace NanIndustryVR
{
    public class CmdSettings : MonoBehaviour, IExecuteCmd
    {
        public void Execute(global::BaroqueUI.Controller ctrl)
        {
            World.SaveModelChanges();
            var head_position = Baroque.GetHeadTransform().position;
            SceneLoader.StartCustomCoroutine(ShowSettings(head_position, ctrl.position));
        }

        IEnumerator ShowSettings(Vector3 head_position, Vector3 ctrl_position)
        {
            // Saved so the finally block can put the reloaded world back where the user left it.
            var world_pos = SceneLoader.world.transform.position;
            var world_rot = SceneLoader.world.transform.rotation;
            var world_scale = SceneLoader.world.transform.localScale;

            // Flattened to horizontal; e.g. a controller straight ahead puts the panel 1.2 units
            // ahead and 0.3 below the head, facing away from the user.
            var head_dir = ctrl_position - head_position;
            head_dir.y = 0;
            head_dir = head_dir.normalized;

            var end_position = head_position + head_dir * 1.2f + Vector3.down * 0.3f;
            var end_rotation = Quaternion.LookRotation(head_dir);

            var back_to_intro = false;
            try
            {
                while (true)
                {
                    World.StartLoadingBackgroundScene();
                    yield return null;

                    Instantiate(SceneLoader.game_prefabs.eventSystemPrefab);
                    var s = Instantiate(SceneLoader.game_prefabs.levelSettingsPrefab);
                    s.transform.SetPositionAndRotation(end_position, end_rotation);
                    
                    SceneLoader.AddScalerRotater();
                    SceneLoader.scaler_rotater.follow = s.transform;
                    SceneLoader.scaler_rotater.no_scale = true;
                    yield return null;

                    // Centres the scaler-rotater on the head a frame after it was added and set to
                    // follow the panel.
                    SceneLoader.scaler_rotater.transform.position = head_position;

                    while (s.finished == 0)
                        yield return null;      // wait for the control panels to be made / undone, destroying this script

                    // finished is 0 while open, positive when closed (3 means back to Intro), and
                    // negative to rebuild the panels.
                    if (s.finished > 0)
                    {
                        back_to_intro = s.finished == 3;
                        break;
                    }

                    // undo panels to reposition them
                    end_position = s.transform.position;
                    end_rotation = s.transform.rotation;
                    // The next pass centres the scaler-rotater at the panel's moved place.
                    head_position = end_position;

                    s = null;
                }

                World.SaveModelChanges();
            }
            finally
            {
                // Otherwise it reloads the world one event later and restores its saved transform
                // before the tools return.
                if (back_to_intro)
                    CmdBackToIntro.BackToIntro();
                else
                {
                    World.StartLoadingBackgroundScene();
                    SceneLoader.OneShotEvent(delegate ()
                    {
                        World.ReloadWorld();
                        var t = SceneLoader.world.transform;
                        t.SetPositionAndRotation(world_pos, world_rot);
                        t.localScale = world_scale;

                        SceneLoader.AddScalerRotater();
                        SceneLoader.AddToolSelectionUI(SceneLoader.game_prefabs.worldEditorUI, false);
                    });
                }
            }
        }
    }

}
