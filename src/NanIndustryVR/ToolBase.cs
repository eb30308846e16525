/*
 * Drives every tool through one shared trigger state machine. The state lives in static fields, so
 * only one tool is followed at a time across all controllers. Each frame ControllersUpdate records
 * which triggers are down and opens an overlay frame. If idle, it asks each controller's tool
 * whether hovering should start tracking; otherwise it advances the tracking state and calls the
 * followed tool's HandleDrag until the state returns to idle, when HandleAccept runs. Subclasses
 * customize behavior through the protected hooks, and ActivateOverlays must run before
 * ControllersUpdate because the overlay list is created there.
 */
using System.Linq;
using UnityEngine;
using BaroqueUI;

namespace NanIndustryVR {

    public abstract class ToolBase : MonoBehaviour {
        /// <summary>
        /// Called only while no tool is tracked, for each controller in turn; returning true starts
        /// tracking with that controller and stops the scan, so earlier controllers take
        /// precedence.
        /// </summary>
        protected abstract bool HandleHover(Controller ctrl);
        protected virtual void HandleAccept() { }
        protected virtual void HandleCancel() { }
        /// <summary>
        /// Asked right after HandleAccept; returning true restarts tracking on the same controller,
        /// in state 1 if its trigger is still held or state 4 otherwise.
        /// </summary>
        protected virtual bool ContinueDragAfterAccept(Controller follow_ctrl, Controller other_ctrl = null) { return false; }
        protected virtual void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null) { }
        /// <summary>
        /// When true, releasing the trigger before the press counts as a drag accepts at once
        /// instead of waiting for a second press.
        /// </summary>
        protected virtual bool AlwaysStopAfterTriggerRelease() { return false; }
        /// <summary>
        /// When true, the second press that completes a click may come from any controller, not
        /// only the followed one.
        /// </summary>
        protected virtual bool DragClickBothControllers() { return false; }
        public virtual void HandleClickToolBoxButton() { }


        private static ToolSelectionUI tsel_ui => SceneLoader.tsel_ui;

        /// <summary>
        /// Tracking state: 0 idle, 1 trigger held but not yet a drag, 2 dragging until release, 3
        /// clicked and waiting for a second press, 4 started with the trigger up and waiting for
        /// all triggers to be up, 5 waiting for a press that begins a drag. A drop to 0 inside
        /// TrackMovements leads to HandleAccept.
        /// </summary>
        private static int clicking_status = 0;
        /// <summary>
        /// Bitmask of triggers held in the previous frame, bit n for controller index n; -1 sets
        /// every bit, so right after ActivateOverlays no trigger counts as newly pressed.
        /// </summary>
        private static int pressing_status = -1;
        private static int pressing_status_next_frame = -1;

        private static Controller follow_ctrl = null;
        private static ToolBase follow_tb = null;
        private static OverlayList overlays = null;

        /// <summary>
        /// Movement in meters beyond which a held trigger becomes a drag; DISTANCE_MOVEMENT_TIME is
        /// the hold time in seconds with the same effect.
        /// </summary>
        protected const float DISTANCE_MOVEMENT_MIN = 0.05f;
        private const float DISTANCE_MOVEMENT_TIME = 0.7f;
        private const float DOUBLE_CLICK_DELAY = 0.9f;
        private static float track_start_time;
        private static Vector3 initial_ctrl_position;

        /// <summary>
        /// Resets the click state and sets every press bit, so a trigger already held when tools
        /// activate is not reported by PressDown.
        /// </summary>
        public static void ActivateOverlays() {
            clicking_status = 0;
            pressing_status = -1;
            overlays = new OverlayList();
        }

        public static void DeactivateOverlays() {
            // Pairs with ActivateOverlays; the overlay helpers below use this list, so they only
            // work between the two calls.
            overlays.Destroy();
            overlays = null;
        }

        public static void CancelFollowTool() {
            // Cancel puts the click state back to idle; clearing follow_tb keeps a later call from
            // cancelling the same tool twice.
            if (follow_tb != null) {
                follow_tb.Cancel();
                follow_tb = null;
            }
        }

        /// <summary>
        /// Returns to idle without HandleAccept, then lets the subclass undo its in-progress work.
        /// </summary>
        public void Cancel() {
            LeaveClickMode();
            clicking_status = 0;
            HandleCancel();
        }
        private static void LeaveClickMode() {
        }


        private static void OverlayStart() {
            overlays.Start();
        }

        private static void OverlayDone(Controller[] controllers) {
            overlays.Done();
        }

        public static void ControllersUpdate(Controller[] controllers) {

            // update the pressing states for every controller
            pressing_status_next_frame = -1;
            // Starting from all bits set, the bit of each controller whose trigger is up is
            // cleared. The mask becomes pressing_status only at the end, so PressDown compares
            // against the previous frame throughout this update.
            foreach (Controller ctrl in controllers)
                if (!ctrl.triggerPressed)
                    pressing_status_next_frame &= ~(1 << ctrl.index);


            // Brackets all overlay requests made by tools during this update.
            OverlayStart();

            Tutorial.AddOverlays();

            if (clicking_status == 0) {

                // if nothing is being followed, check if we hover over any controller

                foreach (Controller ctrl in controllers) {
                    // The state is idle here, so this resolves to the controller's selected tool;
                    // controllers without one fall back to emptyTool, and are skipped if that is
                    // unset too.
                    ToolBase tb = GetToolBaseForController(ctrl);
                    if(tb == null) {
                        tb = tsel_ui.emptyTool;
                        if(tb == null)
                            continue;
                    }


                    if (tb.HandleHover(ctrl)) {

                        StartUsingTool(tb, ctrl);

                        // Only one tool starts tracking per frame; its first TrackMovements
                        // happens on the next frame.
                        break;
                    }
                }

            } else if (!controllers.Contains(follow_ctrl))
                tsel_ui.ToolCancel();
            else {

                // track movements of controllers for cases 1, 2, 4
                ToolBase tb = follow_tb;
                // Runs first so the accept-or-drag choice below sees this frame's state. Example:
                // a press released after 0.3 s with 1 cm of movement moves state 1 to 3 and
                // HandleDrag keeps running; the next press brings it to 0 and HandleAccept fires.
                TrackMovements(controllers, tb);


                // otherwise, we have to continue following a controller
                Controller other_ctrl = OtherController(follow_ctrl, controllers);

                // The state just fell to 0, meaning the click or drag completed.
                if (clicking_status == 0) {
                    LeaveClickMode();
                    if (tb != null) {
                        tb.HandleAccept();

                        if (tb.ContinueDragAfterAccept(follow_ctrl, other_ctrl)) {
                            // keep on dragging after a double-click
                            InitiateTracking(tb, follow_ctrl);
                        }

                    }
                } else
                    if (tb != null)
                    tb.HandleDrag(follow_ctrl, other_ctrl);
            }

            OverlayDone(controllers);

            // follow_tb is kept while tracking, including a restart from ContinueDragAfterAccept,
            // and dropped once idle.
            if (clicking_status == 0)
                follow_tb = null;

            pressing_status = pressing_status_next_frame;
        }

        /// <summary>
        /// Returns the first controller that is not follow_ctrl, or null when only one is present;
        /// hooks receive it as other_ctrl.
        /// </summary>
        private static Controller OtherController(Controller follow_ctrl, Controller[] controllers) {
            foreach (Controller o_ctrl in controllers)
                if (o_ctrl != follow_ctrl)
                    return o_ctrl;
            return null;
        }

        /// <summary>
        /// True only on the first frame of a press: the trigger is down now and its bit was clear
        /// in the previous frame's mask.
        /// </summary>
        protected static bool PressDown(Controller controller) {
            return (controller.triggerPressed) && (pressing_status & (1 << controller.index)) == 0;
        }

        /// <summary>
        /// Converts the controller position into the world object's local space; GetRot does the
        /// same for rotation.
        /// </summary>
        public static Vector3 GetPos(Controller controller) {
            return SceneLoader.world.transform.InverseTransformPoint(controller.position);
        }

        public static Quaternion GetRot(Controller controller) {
            return Quaternion.Inverse(SceneLoader.world.transform.rotation) * controller.rotation;
        }

        /// <summary>
        /// pos is a block cell in world-local space, so it is transformed back to scene space
        /// before the sound plays.
        /// </summary>
        public static void PlayAtBlock(string sound_name, Vector3Int pos) {
            World world = SceneLoader.world;
            SceneLoader.Play3D(sound_name, world.transform.TransformPoint(pos), 1f);
        }

        public void OverlayPointerFade(Vector3 position, Quaternion rotation) {
            Overlay tool_pref = GetComponent<GrayTool>().GetToolPrefabFade();
            OverlayPointer(position, rotation, tool_pref);
        }

        /// <summary>
        /// Takes the next overlay instance for prefab from this frame's list and places it; valid
        /// only while overlays are active.
        /// </summary>
        public static void OverlayPointer(Vector3 position, Quaternion rotation, Overlay prefab) {
            Overlay o = overlays.NextOverlay(prefab);
            o.SetPosition(position, rotation);
        }

        /// <summary>
        /// The overlay is placed at the bounds center with no rotation and the bounds size as its
        /// scale.
        /// </summary>
        public static void OverlayBoxEdges(Bounds bounds, Overlay prefab) {
            Overlay o = overlays.NextOverlay(prefab);
            o.SetPositionScale(bounds.center, Quaternion.identity, bounds.size);
        }

        /// <summary>
        /// A held trigger gives state 1, with a click or drag pending; a released one gives state
        /// 4, which waits for all triggers to be up before treating the next press as a click.
        /// </summary>
        private static void InitiateTracking(ToolBase tb, Controller ctrl) {
            follow_ctrl = ctrl;
            track_start_time = Time.unscaledTime;
            initial_ctrl_position = ctrl.position;
            clicking_status = ctrl.triggerPressed ? 1 : 4;
            follow_tb = tb;
        }
        public static void StartUsingTool(ToolBase tb, Controller ctrl, bool wait_for_press_and_release = false) {
            InitiateTracking(tb, ctrl);
            // State 5 ignores the current trigger and starts a drag on the first frame the trigger
            // is seen down.
            if (wait_for_press_and_release)
                clicking_status = 5;
        }
        /// <summary>
        /// Advances clicking_status by one step per frame from the trigger states; tb only supplies
        /// the optional hooks, and a null tb makes a release accept at once.
        /// </summary>
        private static void TrackMovements(Controller[] controllers, ToolBase tb = null) {
            switch (clicking_status) {
                case 1:
                    if (follow_ctrl.triggerPressed) {
                        // Example: moving more than 0.05 m from the press point, or holding longer
                        // than 0.7 s, turns the press into a drag.
                        if (Vector3.Distance(initial_ctrl_position, follow_ctrl.position) > DISTANCE_MOVEMENT_MIN
                         || Time.unscaledTime - track_start_time > DISTANCE_MOVEMENT_TIME) {
                            clicking_status = 2;
                        }
                    } else {
                        clicking_status = 3;
                        if(tb == null || tb.AlwaysStopAfterTriggerRelease())
                            clicking_status = 0;
                    }
                    break;
                case 2:
                    if (!follow_ctrl.triggerPressed)
                        clicking_status = 0;
                    break;
                case 3:
                    // Either controller can finish the click when the tool asks for it; otherwise
                    // only the followed one can.
                    if (tb != null && tb.DragClickBothControllers()) {
                        foreach (Controller ctrl in controllers)
                            if (ctrl.triggerPressed)
                                clicking_status = 0;
                    }
                    else if (follow_ctrl.triggerPressed)
                        clicking_status = 0;
                    break;
                case 4:
                    // Waits until no trigger is held, so the next press starts a fresh click.
                    if (controllers.All(ctrl => !ctrl.triggerPressed))
                        clicking_status = 3;
                    break;
                case 5:
                    if (follow_ctrl.triggerPressed)
                        clicking_status = 2;
                    break;
            }
        }

        /// <summary>
        /// Builds or reuses an Overlay prefab named after the tag under the shared prefab parent;
        /// for example tag 3 gives toolPrefab3, so every tool with that tag shares it. An in-range
        /// tag clones the block prefab and copies its mesh onto this tool's own MeshFilter. Any
        /// other tag, such as a negative one, clones this tool's first child instead.
        /// </summary>
        protected void InitializeFromBlockType(int tag) {
            GamePrefabs game_prefabs = SceneLoader.game_prefabs;
            Transform parent = game_prefabs.GetPrefabParent();
            string tool_name = "toolPrefab" + tag;
            Transform child = parent.Find(tool_name);
            Overlay overlay;
            if (child == null) {
                Transform block_prefab;
                if (tag >= 0 && tag < game_prefabs.blockPrefabs.Length)
                    block_prefab = game_prefabs.blockPrefabs[tag];
                else
                    block_prefab = transform.GetChild(0);

                child = Instantiate(block_prefab, parent);
                child.gameObject.name = tool_name;
                overlay = child.gameObject.AddComponent<Overlay>();
            } else
                overlay = child.gameObject.GetComponent<Overlay>();

            if (tag >= 0 && tag < game_prefabs.blockPrefabs.Length) {
                MeshFilter mf = game_prefabs.blockPrefabs[tag].GetComponent<MeshFilter>();
                GetComponentInChildren<MeshFilter>().sharedMesh = mf.sharedMesh;
            }

            GetComponent<GrayTool>().toolPrefab = overlay;
        }

        public static CustomizeController.ETouchpadHighlight IsCurrentlyTracking(Controller ctrl) {
            // An override, when set, wins over the computed highlight.
            if (touchpad_override.HasValue)
                return touchpad_override.Value;

            // Any active tracking shows the cancel highlight, since a touchpad press runs
            // ToolCancel.
            if (clicking_status != 0) {
                return CustomizeController.ETouchpadHighlight.Cancel;
            } else if (tsel_ui && tsel_ui.tools_activated)
                return CustomizeController.ETouchpadHighlight.MenuIcon;
            else
                return CustomizeController.ETouchpadHighlight.Plain;
        }

        public static ToolBase GetCurrentlyUsedTool() {
            if (clicking_status == 0) return null;
            return follow_tb;
        }

        /// <summary>
        /// While tracking, every controller maps to the followed tool; otherwise each maps to its
        /// own selection.
        /// </summary>
        static private ToolBase GetToolBaseForController(Controller ctrl) {
            ToolBase tb = GetCurrentlyUsedTool();
            if (tb != null) return tb;
            return tsel_ui.GetTool(ctrl);
        }

        /// <summary>
        /// Set from outside to force a highlight; null restores the computed one.
        /// </summary>
        public static CustomizeController.ETouchpadHighlight? touchpad_override;
    }
}
