/*
 * Shows tutorial text prefabs as children of the world, chosen by the level's codename and by game
 * events. MaybeStartTutorial dispatches each event: one level gets a dynamic tutorial that reacts
 * to conveyor placement and play state, and the listed others get fixed texts through FullLevel.
 * Static fields carry the tutorial's progress across events. Each spawned text carries a Tutorial
 * component holding its prefab number, animated by a coroutine that either bobs it or makes it
 * follow the tool selection UI. AddOverlays draws a blinking placement hint chosen by add_overlay.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;


namespace NanIndustryVR {

    public class Tutorial : MonoBehaviour
    {
        public enum EContext {
            LoadLevel, OpenMenu, CloseMenu,
            MiddleRun, CmdPlay, CmdStop,
            PlaceBlock,
        }

        /// <summary>
        /// Lets RemoveAllTexts skip the scene scan when nothing has been spawned since the last
        /// removal.
        /// </summary>
        static bool any_text_spawned;
        /// <summary>
        /// Target poses for the first and second conveyor in the dynamic tutorial; used both to
        /// check the model and to place the overlay.
        /// </summary>
        static readonly Vector3Int lvl1_pos1 = new Vector3Int(0, 0, -1);
        static readonly RotationInt lvl1_rot1 = new RotationInt(UnitVector3Int.forward, UnitVector3Int.right);
        static readonly Vector3Int lvl1_pos2 = new Vector3Int(0, 0, 2);
        static readonly RotationInt lvl1_rot2 = new RotationInt(UnitVector3Int.right, UnitVector3Int.back);
        /// <summary>
        /// 0 means no overlay, 1 the first target and 2 the second.
        /// </summary>
        static int add_overlay;
        /// <summary>
        /// The conveyor tool found among the tool controllers; overlays are drawn through it.
        /// </summary>
        static T_Block t_block_conveyor;
        /// <summary>
        /// Set once a run happened with an empty model; it selects texts 6, 4 and 5.
        /// </summary>
        static bool saw_blocks_going_into_wall;
        /// <summary>
        /// Set when a level loads with blocks already placed; it blocks every event until the next
        /// LoadLevel.
        /// </summary>
        static bool tutorial_deactivated;

        const float TEXT_SCALE = 0.027f;
        const float BOB_AMPLITUDE = 0.1f;
        const float BOB_SPEED = 3.0f;

        /// <summary>
        /// Index into game_prefabs.tutorials; also used to find texts and as the bob phase.
        /// </summary>
        private int number;


        public static void MaybeStartTutorial(EContext ctx)
        {
            // Reset on every event, so an overlay stays only if this event's handling sets it
            // again.
            add_overlay = 0;        /* can be changed below */

            if (World.IsInLevelEditor)
            {
                RemoveAllTexts();
                return;
            }

            string codename = World.level_file.codename;
            // An unknown codename shows no tutorial.
            switch (codename)
            {
                case "C-CKWECZAUBSL":
                    // The dynamic tutorial is evaluated later, in a one-shot event.
                    SceneLoader.OneShotEvent(delegate () { StartDynamicTutorial(ctx); });
                    break;

                case "C-WSVXVOEBUCP":
                    // Arguments are the first and second text numbers (-1 for none), and false
                    // disables bobbing.
                    FullLevel(ctx, 10, 18);
                    break;

                case "C-KWAOBNAZGZS":
                    FullLevel(ctx, 17, -1, false);
                    break;

                case "C-BUKFSHXVWAU":
                    FullLevel(ctx, 11, 19);
                    break;

                case "C-BSTXOOMFSZL":
                    FullLevel(ctx, 12, 20, false);
                    break;

                case "C-IRQWMPBSFCH":
                    FullLevel(ctx, 13, -1, false);
                    break;

                case "C-BFNOXYLOMXV":
                    FullLevel(ctx, 14, -1, false);
                    break;

                case "C-UGPCDXLFJPR":
                    FullLevel(ctx, 15, -1, false);
                    break;

                default:
                    break;
            }
        }

        static void RemoveAllTexts()
        {
            if (any_text_spawned)
            {
                // Finds every Tutorial under the world, so all spawned texts are destroyed.
                foreach (var tutorial in SceneLoader.world.GetComponentsInChildren<Tutorial>())
                    Destroy(tutorial.gameObject);
                any_text_spawned = false;
            }
        }

        static void RemoveSingleText(int number)
        {
            // Destroys every text with this number, including duplicates.
            foreach (var tutorial in SceneLoader.world.GetComponentsInChildren<Tutorial>())
                if (tutorial.number == number)
                    Destroy(tutorial.gameObject);
        }

        static bool HasText(int number)
        {
            foreach (var tutorial in SceneLoader.world.GetComponentsInChildren<Tutorial>())
                if (tutorial.number == number)
                    return true;
            return false;
        }

        static Tutorial SpawnText(int number, bool bob=true, bool place_near_menu=false)
        {
            World wappa = SceneLoader.world;
            var prefab = SceneLoader.game_prefabs.tutorials[number];
            // Passing false keeps the prefab's local pose relative to the world.
            var go = Instantiate(prefab, wappa.transform, false);

            var tutorial = go.gameObject.AddComponent<Tutorial>();
            tutorial.number = number;

            // Following the menu takes precedence over bobbing; with neither, the text stays
            // still.
            if (place_near_menu)
                tutorial.StartCoroutine(tutorial.PlaceNearMenu());
            else if (bob)
                tutorial.StartCoroutine(tutorial.Bob());

            any_text_spawned = true;
            return tutorial;
        }

        static void StartDynamicTutorial(EContext ctx)
        {
            World wappa = SceneLoader.world;
            // Nothing can be evaluated until both the world and the model exist.
            if (wappa == null || World.model == null)
                return;
            // After deactivation, only a new LoadLevel re-evaluates the tutorial.
            if (tutorial_deactivated && ctx != EContext.LoadLevel)
                return;

            bool has_conveyor_tool = false;

            // Looks for the conveyor tool and remembers its T_Block for the overlays.
            foreach (var tc in ToolSelectionUI.GetToolControllers())
            {
                if (tc.selected_tool_name == "conveyor")
                {
                    has_conveyor_tool = true;
                    if (tc.tool is T_Block)
                        t_block_conveyor = (T_Block)tc.tool;
                }
            }

            // Once the conveyor tool exists, any event except LoadLevel redraws the texts from the
            // model's state; while playing, none are shown.
            if (has_conveyor_tool && ctx != EContext.LoadLevel)
            {
                RemoveAllTexts();
                if (wappa.is_playing)
                    return;

                // ok1 is true for a conveyor at pos1 with rot1, any_at_pos1 for any conveyor at
                // pos1, and ok2 for a conveyor at pos2 with rot2.
                bool ok1 = false, ok2 = false, any_at_pos1 = false;
                foreach (var block in World.model.blocks.Values)
                {
                    if (block is ConveyorBlock)
                    {
                        any_at_pos1 |= block.position == lvl1_pos1;
                        ok1 |= block.position == lvl1_pos1 && block.rotation == lvl1_rot1;
                        ok2 |= block.position == lvl1_pos2 && block.rotation == lvl1_rot2;
                    }
                }

                // No conveyor at pos1 shows text 7 with overlay 1; a wrong rotation at pos1 shows
                // 21 with no overlay; first correct but second not shows 8 with overlay 2; both
                // correct shows 9.
                if (!ok1)
                {
                    if (!any_at_pos1)
                    {
                        SpawnText(7);
                        add_overlay = 1;
                    }
                    else
                        SpawnText(21);
                }
                else if (!ok2)
                {
                    SpawnText(8);
                    add_overlay = 2;
                }
                else
                    SpawnText(9);
                // Skips the event switch below once the conveyor tool is available.
                return;
            }

            switch (ctx)
            {
                case EContext.LoadLevel:
                {
                    RemoveAllTexts();
                    saw_blocks_going_into_wall = false;
                    has_conveyor_tool = false;
                    // A level loaded with blocks turns the tutorial off.
                    if (World.model.blocks.Count > 0)
                    {
                        tutorial_deactivated = true;
                        return;
                    }
                    SpawnText(0);
                    SpawnText(1);
                    SpawnText(16);
                    tutorial_deactivated = false;
                    break;
                }

                case EContext.OpenMenu:
                    if (World.model.blocks.Count == 0)
                    {
                        if (!wappa.is_playing) {
                            // With an empty model and not playing, text 6 appears if a run was
                            // already seen, otherwise 2; while playing, text 4 appears only after
                            // such a run.
                            SpawnText(saw_blocks_going_into_wall ?  6 : 2,
                                      place_near_menu:true);
                        }
                        else if (saw_blocks_going_into_wall) {
                            SpawnText(4, place_near_menu: true);
                        }
                    }
                    break;

                case EContext.CloseMenu:
                    // Closing the menu removes only the menu-anchored texts.
                    RemoveSingleText(2);
                    RemoveSingleText(4);
                    RemoveSingleText(6);
                    break;

                case EContext.CmdPlay:
                    RemoveAllTexts();
                    break;

                case EContext.MiddleRun:
                    RemoveAllTexts();
                    // A run reaching its middle with an empty model shows text 3 and records that
                    // fact.
                    if (World.model.blocks.Count == 0)
                    {
                        SpawnText(3);
                        saw_blocks_going_into_wall = true;
                    }
                    break;

                case EContext.CmdStop:
                    RemoveAllTexts();
                    // Stopping after such a run shows text 5.
                    if (World.model.blocks.Count == 0 && saw_blocks_going_into_wall)
                        SpawnText(5);
                    break;
            }
        }

        /// <summary>
        /// Hides texts while running, leaves them alone on menu events, and spawns them after the
        /// current event in all other contexts, unless they are already there.
        /// </summary>
        static void FullLevel(EContext ctx, int number, int number2 = -1, bool bob = true)
        {
            if (ctx == EContext.CmdPlay || ctx == EContext.MiddleRun)
            {
                RemoveAllTexts();
                return;
            }
            if (ctx == EContext.OpenMenu || ctx == EContext.CloseMenu)
                return;

            /* It is infinitely easier with a linear tutorial. Here we check in a one-shot event,
             * once the model base is loaded.
             */
            SceneLoader.OneShotEvent(delegate()
            {
                // The HasText checks avoid duplicates; for example, CmdPlay removes the texts and
                // a later CmdStop spawns them again once.
                if (!HasText(number))
                    SpawnText(number, bob: bob);
                if (number2 >= 0 && !HasText(number2))
                    SpawnText(number2, bob: bob);
            });
        }

        public static void AddOverlays()
        {
            // Nothing is drawn without an overlay choice or a known conveyor tool.
            if (add_overlay == 0 || t_block_conveyor == null)
                return;

            /* Fade-in / fade-out */
            if (Time.time % 1.35f > 0.75f)
                return;

            // Reached only in the first 0.75 s of each 1.35 s cycle, so the pointer blinks; for
            // example, Time.time 2.0 gives 0.65 and draws, while 2.2 gives 0.85 and skips.
            switch (add_overlay)
            {
                case 1:
                    t_block_conveyor.OverlayPointerFade(lvl1_pos1 + new Vector3(0.05f, BOB_AMPLITUDE, 0.05f),
                                                        lvl1_rot1);
                    break;
                case 2:
                    t_block_conveyor.OverlayPointerFade(lvl1_pos2 + new Vector3(0.05f, BOB_AMPLITUDE, 0.05f),
                                                        lvl1_rot2);
                    break;
            }
        }

        void Start()
        {
            // Applies a uniform scale of 0.027, replacing the prefab's scale.
            transform.localScale = TEXT_SCALE * Vector3.one;

            /* The original text disagrees with the controller pictures, which in this case are the
             * ones for HTC Vive.  When using Oculus, the game displays the Oculus controller
             * pictures with the correct texts.
             */
            if (BaroqueUI.Baroque.GetControllers().Any(ctrl => ctrl.controllerModel == BaroqueUI.Controller.Model.HTCVive))
            {
                // Rewrites every Text under this object, applying the replacements in order.
                foreach (var text in GetComponentsInChildren<Text>())
                {
                    text.text = text.text.Replace("A button", "touchpad")
                                         .Replace("Press A again", "Press the touchpad")
                                         .Replace("Press “A”", "“Touchpad”")
                                         .Replace("Use the thumbstick to help you", "Move your finger on the touchpad");
                }
            }
        }

        Vector3 GetBobVector()
        {
            // sin + 1 spans 0 to 2, so the lift runs from 0 to 0.2; adding number shifts the phase
            // so texts don't move in step, and the period is 2π/3, about 2.09 s.
            float ampl = (Mathf.Sin(Time.time * BOB_SPEED + number) + 1.0f) * BOB_AMPLITUDE;
            return new Vector3(0.0f, ampl, 0.0f);
        }

        IEnumerator Bob()
        {
            // The origin is captured once, so the offset stays relative to the spawn position; the
            // loop runs every frame until the object is destroyed.
            var origin = transform.localPosition;
            while (true)
            {
                transform.localPosition = origin + GetBobVector();
                yield return null;
            }
        }

        IEnumerator PlaceNearMenu()
        {
            // The prefab's local pose is reused each frame as an offset from the tool selection
            // UI; while that UI is null, the text stays where it is.
            var local_pos = transform.localPosition;
            var local_rot = transform.localRotation;

            while (true)
            {
                if (SceneLoader.tsel_ui != null)
                {
                    var tsel = SceneLoader.tsel_ui.transform;
                    transform.SetPositionAndRotation(tsel.position + tsel.rotation * local_pos,
                                                     tsel.rotation * local_rot);
                }
                yield return null;
            }
        }
    }
}
