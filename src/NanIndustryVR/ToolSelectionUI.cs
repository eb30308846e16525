/*
 * Runs the touchpad-held tool menu and turns per-controller tools on and off. A touchpad press
 * cancels and deactivates the tools, then either picks a tool from the block under the controller
 * or opens GrayTools laid on an arc around the controller. Dragging highlights the nearest tool
 * with hysteresis. Releasing selects that tool or runs its command, then reactivates tools. Tool
 * choices live in static per-controller ToolController data, which ActivateTools and
 * DeactivateTools switch together with ToolBase's overlay state.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;
using BaroqueUI;

namespace NanIndustryVR
{

public class ToolSelectionUI : MonoBehaviour
{
    public GameObject textHint;
    public Vector3 initialShift;
    public ToolBase emptyTool;

    /// <summary>
    /// Used instead of initialShift for one menu opening when the touchpad is pressed before
    /// modifiedShiftTimeout; the timeout is cleared at each opening.
    /// </summary>
    internal Vector3 modifiedInitialShift;
    internal float modifiedShiftTimeout;

    public bool tools_activated { get; private set; }
    public bool deselect_any_tool { get; set; }

    GrayTool[] grayed_tools;
    /// <summary>
    /// Per-controller data shared by all instances and filled lazily through GetToolController.
    /// </summary>
    static ToolController[] ctrl_info;

    bool menu_open;
    int? selected_menu_option;

    /// <summary>
    /// Controller position in the toolbox's local space, projected onto the arc. At opening it also
    /// sets where the toolbox spawns relative to the controller.
    /// </summary>
    Vector3 shift;
    Vector3 previousControllerPos;

    /// <summary>
    /// Radius in meters of the arc the tools are laid on, and also the starting scale factor of the
    /// opening animation.
    /// </summary>
    const float CURVING_EFFECT = 0.5f;

    private void Start()
    {
        // Tools are placed on the arc once here; later code reads the tool_xyz and original_xyz
        // that AdjustGrayTool stores.
        grayed_tools = GetComponentsInChildren<GrayTool>();
        foreach (GrayTool gt in grayed_tools)
            AdjustGrayTool(gt);

        IGlobalControllerTracker gt_ = Controller.GlobalTracker(this);
        gt_.onTouchPressDown += Gt_onToolBoxDown;
        gt_.onTouchPressDrag += Gt_onToolBoxDrag;
        gt_.onTouchPressUp += Gt_onToolBoxUp;

        ToolBase.CancelFollowTool();
        HideGrayedTools();
        // The click state is cancelled and the menu hidden before tools are chosen and activated,
        // so startup begins idle.
        AutoSelectTools(deselect_any_tool);
        StartupActivate();
    }

    /// <summary>
    /// The vertical tweak enters only tool_xyz, the point used for hover matching, not the shown
    /// position.
    /// </summary>
    private void AdjustGrayTool(GrayTool grayedTool) {
        grayedTool.original_xyz = grayedTool.transform.localPosition;
        Quaternion quat;
        Vector3 v = GetCurvingEffect(grayedTool.original_xyz, out quat);
        Vector3 v2 = v;
        v2.y += grayedTool.tweakVerticalPosition;


        grayedTool.tool_xyz = v2;
        grayedTool.transform.localPosition = v;
        grayedTool.transform.localRotation *= quat;

        grayedTool.GetComponent<IStartTool>()?.StartTool();
    }

    private void Gt_onToolBoxDown(Controller controller) {
        // ToolCancel and DeactivateTools run before anything else, so any touchpad press ends the
        // running tool.
        ToolCancel();

        ToolController ctrl = GetToolController(controller);
        if (ctrl.tool != null)
            ctrl.tool.HandleClickToolBoxButton();

        DeactivateTools();

        // Check for pressing the touchpad on a block
        Vector3Int quick_pos = Vector3Int.RoundToInt(ToolBase.GetPos(controller));
        if(World.model.blocks.TryGetValue(quick_pos, out var block)) {

            // if the block is selected, then remove it from the selection
            if (SceneLoader.world && SceneLoader.world.selection_currently_displayed_mat == SceneLoader.game_prefabs.selectionActiveMaterial
             &&(SceneLoader.world.selection?.Contains(quick_pos) ?? false)) {

                // Tools are reactivated and the method returns without opening the menu, so the
                // matching touchpad release finds the menu closed and does nothing more.
                ActivateTools();

                T_Select.RemoveWholeSelection();

                SceneLoader.world.ManualPickEffect(quick_pos, 25);
                ToolBase.PlayAtBlock("Remove Block", quick_pos);

                return;
            }



            int tag = block.Tag;
            foreach (GrayTool gt in grayed_tools) {
                T_Block tb = gt.GetComponent<T_Block>();
                // Only switches to a block tool different from the current selection; picking the
                // block type already selected falls through to opening the menu.
                if (tb != null && tb.blockTag == tag && !ctrl.IsSelectedTool(gt) && gt.ShowTool()) {
                    ctrl.SetSelectedTool(gt);
                    ActivateTools();

                    if(SceneLoader.world)
                        SceneLoader.world.ManualPickEffect(quick_pos, 25);
                    ToolBase.PlayAtBlock("Select Tool", quick_pos);
                    return;
                }
            }
        }

        previousControllerPos = controller.position;

        // A timeout of 0 means unset.
        if (modifiedShiftTimeout != 0f && Time.time < modifiedShiftTimeout)
        {
            shift = modifiedInitialShift;
        }
        else {
            shift = initialShift;
        }

        modifiedShiftTimeout = 0f;
        ShowGrayedTools();
        ShowCursor(controller);
        // Recording the time makes since_pressed exactly 0 in the MoveToolbox call reached through
        // Gt_onToolBoxDrag below, which orients and places the toolbox once. ShowGrayedTools must
        // come first because the drag handler returns while the menu is closed.
        force_move_toolbox = Time.time;
        Gt_onToolBoxDrag(controller);

        SceneLoader.Play3D("Open Tool Selection", transform.position);

        Tutorial.MaybeStartTutorial(Tutorial.EContext.OpenMenu);
    }

    /// <summary>
    /// Returns a yaw in degrees for the toolbox: the controller's forward direction is turned by a
    /// rotation built from the head-to-controller direction, then its heading is taken.
    /// </summary>
    private float GetControllerMainEulerAngle(Controller controller) {
        // get the controller's forward direction          
        Vector3 dirInt = controller.transform.forward;
        
        // get the vector bewteen the head and the controller
        Vector3 displacement = controller.position - Baroque.GetHeadTransform().position;

        // Returns 0 when the controller sits at the head position, where the direction is
        // undefined.
        if (displacement.sqrMagnitude < 1e-9f) return 0.0f;


        // get direction opposite of displacement, applied within 60 deg of (0,0,1)
        Vector3 dirDir = new Vector3(0.0f, 1.2f, 0.0f) - displacement.normalized;        
        if (dirDir.sqrMagnitude < 1e-9f) return 0.0f;

        // for the rotation of the vector 'dirInt', use this rotation
        Quaternion cameraRotation = Quaternion.FromToRotation(dirDir, Vector3.up);

        // get euler angles from that rotation
        Vector3 euler = Quaternion.LookRotation(cameraRotation * dirInt).eulerAngles;

        // use the y component for toolbox's rotation
        return euler.y;
    }

    private float force_move_toolbox;

    /// <summary>
    /// At opening, the toolbox yaws toward the controller and is placed so the controller lands on
    /// shift in local space. Each call rescales the tools by f = Lerp(1, 0.5, e^(-30t)): 0.5 at t =
    /// 0 and about 0.975 at t = 0.1 s, growing toward full size.
    /// </summary>
    private void MoveToolbox(Controller controller)
    {
        float since_pressed = Time.time - force_move_toolbox;
        if (since_pressed == 0f) {
            // only when the menu just opened
            float eulerangle = GetControllerMainEulerAngle(controller);
            Quaternion rot = Quaternion.Euler(0, eulerangle, 0);
            transform.rotation = rot;
            transform.position = controller.position - rot * shift;
        }

        float f = Mathf.Lerp(1.0f, CURVING_EFFECT, Mathf.Exp(-since_pressed * 30.0f));
        foreach (GrayTool grayedTool in grayed_tools) {
            // An original_size of 0 marks an uncached scale, which is captured once from the
            // unscaled tool.
            if (grayedTool.original_size == 0)
                grayedTool.original_size = grayedTool.transform.localScale.y;
            grayedTool.transform.localScale = Vector3.one * (grayedTool.original_size * f);
        }
    }

    /// <summary>
    /// Projects the controller, in toolbox space, onto the arc of radius 0.5 centered 0.5 m behind
    /// the origin, keeping its height. Example: h = (0, 0.1, 0.1) is 0.6 from the center, so f =
    /// 0.833 and shift = (0, 0.1, 0). Controllers behind the center, or outside 0.25 to about 0.714
    /// m from it, leave shift at the far default, so no tool matches.
    /// </summary>
    private void ComputeShiftFromFixedToolbox(Controller controller)
    {
        shift = new Vector3(0f, 0f, -100f);
        Vector3 h = transform.InverseTransformPoint(controller.position);
        if (h.z < CURVING_EFFECT * (-0.99f))
            return;

        h.z += CURVING_EFFECT;
        float f = CURVING_EFFECT / new Vector2(h.x, h.z).magnitude;
        if (f < 0.7f || f > 2f)
            return;

        h.x *= f;
        h.z *= f;
        h.z -= CURVING_EFFECT;
        shift = h;
    }

    private void Gt_onToolBoxDrag(Controller controller)
    {
        if (!menu_open)
            return;

        MoveToolbox(controller);

        ComputeShiftFromFixedToolbox(controller);
                
        
        // Selection compares squared distances between shift and each tool's tool_xyz.
        int? nextSelectedTool = null;
        float closest2 = float.PositiveInfinity;
        float closest_to_visible2 = float.PositiveInfinity;
        // reduction_factor shrinks only the current option's distance, so a tool stays selected
        // against slightly nearer rivals. closest2 keeps 1% slack, so a later tool replaces an
        // earlier one unless it is more than 1% farther.
        void Compare(int n, float reduction_factor) {
            GrayTool another_tool = grayed_tools[n];
            Vector3 another_xyz = GetToolXYZ(another_tool);
            Vector3 disp = shift - another_xyz;
            float dist2 = disp.sqrMagnitude;

            if (dist2 < closest_to_visible2 && another_tool.gameObject.activeSelf)
                closest_to_visible2 = dist2;

            if (n == selected_menu_option)
                dist2 *= reduction_factor;


            // Tools beyond 5 cm, hidden or disabled are never candidates, though an active one
            // still counts toward closest_to_visible2.
            if (dist2 > 0.05f * 0.05f || !another_tool.ShowTool() || another_tool.ToolDisabled())
                return;

            if (dist2 < closest2) {
                nextSelectedTool = n;
                closest2 = dist2 * 1.01f;
            }
        }
        for (int i = 0; i < grayed_tools.Length; ++i) {
            Compare(i, 0.7f);
        }
        // With nothing within 5 cm, only the current option is retried with stronger factors. That
        // accepts it up to about 7.5 cm for commands (0.05/√0.45) or 12.9 cm otherwise
        // (0.05/√0.15). Failing that, it is still kept while any active tool lies within 7.5 cm.
        if (!nextSelectedTool.HasValue && selected_menu_option.HasValue) {
            GrayTool last_selected_tool = grayed_tools[selected_menu_option.Value];
            Compare(selected_menu_option.Value, last_selected_tool.HasCommand() ? 0.45f : 0.15f);
            if (!nextSelectedTool.HasValue && closest_to_visible2 < 0.075f * 0.075f)
                nextSelectedTool = selected_menu_option;
        }

        // On a change, the haptic pulse fires only when landing on a tool, not when leaving all of
        // them; the highlight and pointer are then refreshed.
        if (nextSelectedTool != selected_menu_option) {
            if (nextSelectedTool != null)
                controller.HapticPulse(500);
            selected_menu_option = nextSelectedTool;
            ShowGrayedTools();
            ShowCursor(controller);
        }

        if (selected_menu_option != null) {
            GrayTool selected_tool = grayed_tools[selected_menu_option.Value];

            if(selected_tool != null)
                selected_tool.HoverCmd(controller);
        }
    }


    void Gt_onToolBoxUp(Controller controller)
    {
        // The tutorial hook runs on every release, including one after a block pick that kept the
        // menu closed.
        Tutorial.MaybeStartTutorial(Tutorial.EContext.CloseMenu);

        if (!menu_open)
            return;

        GrayTool gray_tool = null;

        if (selected_menu_option.HasValue) {
            int i = selected_menu_option.Value;
            gray_tool = grayed_tools[i];
            // Command entries run once and do not become the controller's persistent tool.
            if (!gray_tool.HasCommand()) {
                GetToolController(controller).SetSelectedTool(gray_tool);
            }            
        }

        if (gray_tool != null) {
            string sound_name = gray_tool.soundName;
            if (string.IsNullOrEmpty(sound_name))
                sound_name = gray_tool.HasCommand() ? "Select Command" : "Select Tool";
            SceneLoader.Play3D(sound_name, gray_tool.transform.position);
        }

        if (gray_tool != null && gray_tool.HasCommand())
            gray_tool.ExecuteCmd(controller);

        HideGrayedTools();        
        // The selection is stored before ActivateTools, since activation resolves each
        // controller's tool from its selected name.
        ActivateTools();
    }

    /// <summary> Animate the current one out, but only if it is still visible (i.e. the menu is currently open as the result of some command). </summary>
    public void AnimateFadeOutToolSelection(Vector3 movement)
    {
        // Copies the children of each active tool, keeping their world placement, under a new
        // pivot 0.5 m behind the toolbox. AnimateFadeOut then turns the copies toward movement and
        // shrinks them; the pivot survives scene loads and destroys itself when done.
        Transform anim = new GameObject("toolbox anim").transform;
        anim.SetPositionAndRotation(transform.position - 0.5f * transform.forward, Quaternion.identity);
        
        foreach (GrayTool gr in grayed_tools) {
            if (!gr.ToolBoxIsActive())
                continue;
            Transform grt = gr.transform;
            for (int i = 0; i < grt.childCount; ++i)
                Instantiate(grt.GetChild(i).gameObject, anim, true);
        }


        AnimateFadeOut aos = anim.gameObject.AddComponent<AnimateFadeOut>();
        aos.q = Quaternion.LookRotation(movement);
        aos.start_time = Time.time;

        DontDestroyOnLoad(anim.gameObject);
    }
    public void StartupActivate()
    {
        ToolCancel();
        ActivateTools();
    }

    /// <summary> Select the appropriate grayed tools automatically </summary>
    public void AutoSelectTools(bool deselect)
    {
        // if deselect is false: select the most recently selected ones.
        if (ctrl_info != null)
            foreach (ToolController tool_controller in ctrl_info)
                tool_controller?.AutoSelectTool(grayed_tools, deselect);
    }


    private void ActivateTools()
    {
        // Pointers are cleared on every call. The rest runs only on the inactive-to-active
        // transition, resetting ToolBase's click state and resolving each controller's selected
        // tool.
        foreach (Controller ctrl in Baroque.GetControllers())
            ctrl.SetPointer(null);

        if (!tools_activated) {
            ToolBase.ActivateOverlays();

            foreach (var ctrl in GetToolControllers())
                ctrl.ActivateTool(grayed_tools);

            tools_activated = true;
        }
    }

    /// <summary>
    /// Shows the highlighted tool's overlay prefab on the controller as a 4 cm pointer turned to
    /// face back; with no highlight, SetPointer(null) puts back the default pointer.
    /// </summary>
    private void ShowCursor(Controller ctrl) {
        if (selected_menu_option == null) {
            // restore the default pointer
            ctrl.SetPointer(null);
            return;
        }
        GrayTool grayed_tool = grayed_tools[selected_menu_option.Value];
        GameObject pointer = null;
        Overlay overlay_prefab = grayed_tool.toolPrefab;
        if (overlay_prefab != null)
            pointer = overlay_prefab.gameObject;

        Transform pointer_transf = ctrl.SetPointer(pointer);
        if (pointer_transf != null)
        {
            pointer_transf.localScale = Vector3.one * 0.04f;
            pointer_transf.localRotation = Quaternion.LookRotation(Vector3.back, Vector3.up);
        }
    }

    private void DeactivateTools()
    {
        // Mirrors ActivateTools: overlays are destroyed and tools cancelled only when active,
        // while pointers and hints are always cleared.
        if (tools_activated) {
            tools_activated = false;

            ToolBase.DeactivateOverlays();
            ToolBase.CancelFollowTool();

            foreach (var ctrl in GetToolControllers())
                ctrl.DeactivateTool();
        }

        foreach (Controller ctrl in Baroque.GetControllers())
        {
            ctrl.SetPointer(null);
            ctrl.SetControllerHints(null, null, null, null, null);
        }
    }

    public void ControllersUpdate(Controller[] controllers) {
        // Frames are forwarded only while tools are active, because ToolBase's overlay list exists
        // only between activation and deactivation.
        if (tools_activated)
            ToolBase.ControllersUpdate(controllers);
    }

    private void OnDestroy() {
        ToolCancel();
    }

    public void ToolCancel() {
        ToolBase.CancelFollowTool();
        foreach (var ctrl in GetToolControllers())
            ctrl.Cancel();
    }

    /// <summary>
    /// index follows the order in which GetComponentsInChildren returned the tools in Start.
    /// </summary>
    public ToolBase GetTool(int index) {
        return grayed_tools[index].GetComponent<ToolBase>();
    }
    public ToolBase GetTool(Controller controller) {
        return GetToolController(controller).tool;
    }

    public IEnumerable<T> GetToolsOfType<T>() where T : ToolBase {
        for (int i = 0; i < grayed_tools.Length; ++i) {
            T t = grayed_tools[i].GetComponent<T>();
            if (t != null)
                yield return t;
        }
    }

    private void ShowGrayedTools() {
        // selected_menu_option resets only when the menu goes from closed to open; later calls
        // just refresh the highlight.
        if (!menu_open) {
            menu_open = true;
            selected_menu_option = null;
        }
        foreach(GrayTool gt in grayed_tools)
            gt.ToolBoxActivate();

        GrayTool selected_tool = selected_menu_option.HasValue ? grayed_tools[selected_menu_option.Value] : null;
        GrayTool.UpdateMaterialColorOnTopLevelTools(grayed_tools, selected_tool);

        if (selected_tool == null) {
            textHint.SetActive(false);
            return;
        }

        selected_tool.EnsureSelected();
        
        textHint.SetActive(selected_tool.toolName != null);
        if (selected_tool.toolName != null) {
            textHint.transform.localPosition = selected_tool.transform.localPosition;
            textHint.transform.localRotation = selected_tool.transform.localRotation;
            if (selected_tool.toolNameAlternatePosition) {
                // The alternate placement moves the hint 2 cm up and 5.2 cm forward in its own
                // frame and tilts it by 12 degrees.
                textHint.transform.localPosition += textHint.transform.localRotation * new Vector3(0, 0.02f, 0.052f);
                textHint.transform.localRotation *= Quaternion.Euler(-12, 0, 0);
            }
            textHint.GetComponentInChildren<UnityEngine.UI.Text>().text = selected_tool.toolName;
            textHint.GetComponentInChildren<UnityEngine.UI.Image>().color = selected_tool.textHintColor;

            // The coroutine captures the local position before the teleport below and restores it
            // after the next fixed update; the hint stays parked far away in the meantime.
            StartCoroutine(AdjustLocalPosition(textHint.transform, textHint.transform.localPosition));
            textHint.transform.position = new Vector3(0, 2000f, 0);
        }
    }

    private static System.Collections.IEnumerator AdjustLocalPosition(Transform tr, Vector3 localpos) {
        // wait for a few frames, so that when "textHint.transform.position" is accessed by UI raycasting, it's already teleported.
        yield return new WaitForFixedUpdate();
        tr.localPosition = localpos;
    }

    private void HideGrayedTools() {
        menu_open = false;
        foreach(GrayTool gt in grayed_tools)
            gt.ToolBoxDeactivate();
        textHint.SetActive(false);
    }

    internal static IEnumerable<ToolController> GetToolControllers() {
        // Slots that hold no ToolController yet are skipped.
        if(ctrl_info != null)
            foreach(var x in ctrl_info)
            if (x != null)
                yield return x;
    }


    ToolController GetToolController(Controller ctrl) {
        var tc = ctrl.GetAdditionalData<ToolController>(ref ctrl_info);
        // A ToolController with no ctrl is new: it is bound to the controller, and activated at
        // once when tools are active, so a controller that appears later still gets its tool.
        if(tc.ctrl == null) {
            tc.Initialize(ctrl);
            if (tools_activated)
                tc.ActivateTool(grayed_tools);
        }
        return tc;
    }


    /// <summary>
    /// Runs for 0.5 s, since t = 2 × elapsed. The pivot turns from identity toward q by half of √t,
    /// so t = 0.25 goes 0.25 of the way. Children shrink to 1 − t of their starting size, and
    /// dividing by prev_scale keeps the per-frame multiply cumulative; at t = 0.5 they are at half
    /// size.
    /// </summary>
    private class AnimateFadeOut : MonoBehaviour {
        internal Quaternion q;
        internal float start_time;
        private void Update() {
            float t = (Time.time - start_time) * 2;
            if (t >= 1) {
                Destroy(this.gameObject);
                return;
            }
            float t2 = Mathf.Pow(t, 0.5f);
            transform.rotation = Quaternion.Slerp(Quaternion.identity, q, t2 * 0.5f);
            float s = 1 - t;
            for (int i = 0; i < transform.childCount; ++i)
                transform.GetChild(i).localScale *= s / prev_scale;
            prev_scale = s;
        }
        internal float prev_scale = 1;
    }

    /// <summary>
    /// Bends a flat layout onto a circle of radius 0.5 m centered at (0, 0, -0.5), with x becoming
    /// arc length; the Vector2 parameter drops the z coordinate. Example: x = 0.25 gives an angle
    /// of 0.5 rad, a position of about (0.240, y, -0.061) and a yaw of about 28.6 degrees.
    /// </summary>
    private Vector3 GetCurvingEffect(Vector2 position, out Quaternion rotation) {
        float angle = position.x / CURVING_EFFECT;
        rotation = Quaternion.Euler(0, angle * Mathf.Rad2Deg, 0);
        return new Vector3(CURVING_EFFECT * Mathf.Sin(angle), position.y, CURVING_EFFECT * (Mathf.Cos(angle) - 1));
    }

    private Vector3 GetToolXYZ(GrayTool grayedTool)
    {
        return grayedTool.tool_xyz;
    }
}

}
