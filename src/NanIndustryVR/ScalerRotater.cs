/*
 * Lets the player move, turn and resize a target transform, which is 'follow' or else the world,
 * by holding grip buttons. The component's own transform is the target's goal pose. GripDown
 * records the anchor, GripDrag moves the goal with the hands, and GripUp restarts with the
 * remaining hand and clamps the scale. Each ControllersUpdate then eases the target toward the
 * goal. One grip translates; two grips also scale by hand distance and, when the starting grip
 * axis was horizontal, turn around the vertical. A line mesh on the same object can show feedback.
 */
using System.Collections.Generic;
using UnityEngine;


namespace NanIndustryVR {
public class ScalerRotater : MonoBehaviour {
    /// <summary>
    /// When null, SceneLoader.world's transform is the target.
    /// </summary>
    internal Transform follow;
    /// <summary>
    /// When set, the target's scale is never changed and the goal copies the target's scale
    /// instead.
    /// </summary>
    internal bool no_scale;
    BaroqueUI.Controller grip_first, grip_second;
    /// <summary>
    /// Null until the first two-hand drag frame stores the offset between the hands' heading and
    /// the current rotation.
    /// </summary>
    Quaternion? grip_rotation = null;
    Vector3 grip_globalcenter;
    /// <summary>
    /// Scale per meter of hand distance, taken when the second grip starts. For example, scale 0.2
    /// with hands 0.5 m apart stores 0.4, so hands 1 m apart later give scale 0.4.
    /// </summary>
    float grip_scale;
    Vector3 model_vector_up;
    /// <summary>
    /// Axis-aligned local direction between the hands at two-grip start; y == 0 marks a horizontal
    /// grip, which enables turning.
    /// </summary>
    Vector3 start_grip;

    enum RendererKind { None, Line, NinetyDegrees };
    RendererKind fb_rend_kind = RendererKind.None;
    Mesh mesh_line, mesh_ninety_degrees;


    /// <summary>
    /// Starting at the target's pose means the easing makes no jump on the first update.
    /// </summary>
    void Start() {
        Transform world = follow ?? SceneLoader.world.transform;
        transform.SetPositionAndRotation(world.position, world.rotation);
        transform.localScale = world.localScale;
    }

    /// <summary>
    /// New grips are handled first, then releases, then dragging, then easing. Releasing the second
    /// grip before the first lets a single remaining hand take over as grip_first.
    /// </summary>
    public void ControllersUpdate(BaroqueUI.Controller[] controllers) {
        foreach (var ctrl in controllers) {
            if (GripPressed(ctrl) && ctrl != grip_first && ctrl != grip_second) {
                GripDown(ctrl);
            }
        }
        if (grip_second != null && !GripPressed(grip_second))
            GripUp(grip_second);
        if (grip_first != null && !GripPressed(grip_first))
            GripUp(grip_first);

        var world = follow ?? SceneLoader.world.transform;

        if (grip_first != null) {
            GripDrag();
            if (grip_first == null) {
                // Preserve the global position and rotation of 'world', so that
                // the flat world doesn't accidentally change just because we're
                // tweaking its size and tilting
                transform.position = transform.position * 2 - world.position;
                transform.rotation = transform.rotation * Quaternion.Inverse(world.rotation) * transform.rotation;
                float scale = Mathf.Exp(2 * Mathf.Log(transform.localScale.y) - Mathf.Log(world.localScale.y));
                transform.localScale = Vector3.one * scale;
            }
        }

        // The factor is the fraction kept per frame, based on time rather than frame count. At 90
        // fps, 0.05^(1/90) ≈ 0.967, so the target moves about 3.3% of the way per frame while
        // gripping and about 2.5% (0.1^(1/90)) otherwise.
        float factor = Mathf.Pow(grip_first != null ? 0.05f : 0.1f, Time.unscaledDeltaTime);
        var tpos = Vector3.Lerp(transform.position, world.position, factor);
        var trot = Quaternion.Slerp(transform.rotation, world.rotation, factor);
        world.SetPositionAndRotation(tpos, trot);

        if (!no_scale) {
            // Interpolating in log space makes equal scale ratios, such as 2x up or 2x down, take
            // the same time.
            float tscale = Mathf.Exp(Mathf.Lerp(Mathf.Log(transform.localScale.y), Mathf.Log(world.localScale.y), factor));
            world.localScale = Vector3.one * tscale;
        }
        else {
            transform.localScale = world.localScale;
        }
    }

    bool GripPressed(BaroqueUI.Controller ctrl) {
        // A disabled controller counts as released even while its button is held.
        return ctrl.gripPressed && ctrl.isActiveAndEnabled;
    }

    public static bool ModelIsStraightUp() {
        // CurrentModelVectorUp always returns Vector3.up, so this is always true.
        return CurrentModelVectorUp().y > 0;
    }

    static Vector3 CurrentModelVectorUp() {
        return Vector3.up;
    }

    static bool VectorIsMoreVerticalThanHorizontal(Vector3 v, float factor = 1f) {
        // Compares squared lengths, so with factor 1 it is true above 45° from horizontal; for
        // example (1,2,0) gives 4 > 1.
        return v.y * v.y > (v.x * v.x + v.z * v.z) * factor;
    }

    static Vector3 AxisAlignedVertical(Vector3 v) {
        return new Vector3(0, v.y > 0 ? 1 : -1, 0);
    }

    static Vector3 AxisAlignedHorizontal(Vector3 v) {
        // Picks the dominant horizontal axis with its sign; a tie between |x| and |z| goes to z.
        return Mathf.Abs(v.x) > Mathf.Abs(v.z) ? (v.x > 0 ? Vector3.right : -Vector3.right) :
                                                 (v.z > 0 ? Vector3.forward : -Vector3.forward);
    }

    void GripDown(BaroqueUI.Controller controller) {
        Transform tr = transform;

        Vector3 center;
        // A first grip, or the same controller again, makes a single-hand grip anchored at that
        // controller.
        if (controller == grip_first || grip_first == null) {
            grip_first = controller;
            grip_second = null;
            center = controller.position;
        }
        else {
            grip_second = controller;
            center = (grip_first.position + grip_second.position) * 0.5f;
            model_vector_up = CurrentModelVectorUp();
            Vector3 g1d = grip_second.position - grip_first.position;
            Vector3 g1d_unscaled = tr.InverseTransformVector(g1d);       // the up->world transformation
            // The vertical test uses the world-space hand vector, while the snapped axis comes
            // from the local one.
            if (VectorIsMoreVerticalThanHorizontal(g1d))
                start_grip = AxisAlignedVertical(g1d_unscaled);
            else
                start_grip = AxisAlignedHorizontal(g1d_unscaled);
            // Clearing this makes GripDrag record the new offset on its first frame instead of
            // rotating.
            grip_rotation = null;
            grip_scale = tr.localScale.y / g1d.magnitude;
        }
        grip_globalcenter = center;
    }

    void ChangeModelVectorUp(Vector3 mod_up) {
        // Pulses both controllers, so both grips must be non-null when the value changes.
        if (mod_up != model_vector_up) {
            model_vector_up = mod_up;
            grip_first.HapticPulse();
            grip_second.HapticPulse();
        }
    }

    /// <summary>
    /// Keeps the content under the hands. The last grip center is stored in local coordinates,
    /// rotation and scale are applied, and the transform is then shifted so that local point lands
    /// on the new grip center.
    /// </summary>
    void GripDrag() {
        Transform tr = transform;

        // old world position of the center after scaling over grip_globalcenter
        var old_center = tr.InverseTransformPoint(grip_globalcenter);

        Vector3 grip_center;
        if (grip_second == null) {
            grip_center = grip_first.position;
        }
        else {
            grip_center = (grip_first.position + grip_second.position) * 0.5f;
            Vector3 g1d = grip_second.position - grip_first.position;
            float g1d_mod = g1d.magnitude;
            g1d /= g1d_mod;
            ChangeModelVectorUp(CurrentModelVectorUp());
            float scale = g1d_mod * grip_scale;
            if (start_grip.y == 0) {
                // Only the horizontal part of the hand vector is used, so turning is around the
                // vertical axis only.
                Quaternion new_grip = Quaternion.LookRotation(new Vector3(g1d.x, 0, g1d.z));
                if (grip_rotation == null)
                    grip_rotation = Quaternion.Inverse(new_grip) * tr.rotation;
                else
                    tr.rotation = new_grip * grip_rotation.Value;
            }
            tr.localScale = scale * Vector3.one;
        }

        Vector3 new_center = tr.TransformPoint(old_center);
        tr.position += grip_center - new_center;
        grip_globalcenter = grip_center;
    }

    float DoSnap(float target, float snap_dist) {
        return 0f;
    }

    void GripUp(BaroqueUI.Controller controller) {
        // The released controller's grip is handed to the other one, which GripDown restarts as a
        // single-hand grip.
        HideVisualFeedback();

        if (controller == grip_first) {
            grip_first = grip_second;
        }
        grip_second = null;

        if (grip_first != null) {    /* mostly restart a drag, but run some checks */
            // Saved before GripDown overwrites grip_globalcenter with the remaining hand's
            // position.
            Vector3 ppoint = grip_globalcenter;
            GripDown(grip_first);

            const float min_altitude = 0.01f;
            const float max_altitude = 0.5f;
            float expected_scale;
            // Scale is clamped to [0.01, 0.5]; for example, 0.8 becomes 0.5.
            if (transform.localScale.y < min_altitude)
                expected_scale = min_altitude;
            else if (transform.localScale.y > max_altitude)
                expected_scale = max_altitude;
            else
                return;    /* correct */

            // Rescales about ppoint, so the point under the last grip center stays in place.
            Vector3 old_relative_point = transform.InverseTransformPoint(ppoint);
            transform.localScale = expected_scale * Vector3.one;
            Vector3 new_point = transform.TransformPoint(old_relative_point);
            transform.position += ppoint - new_point;
        }
    }

    void ApplyTilting(Vector3 new_vector_up, Vector3 center) {
    }

    void EnableFbRend(RendererKind kind) {
        // Skipping an unchanged kind avoids reassigning the mesh every call.
        if (kind == fb_rend_kind)
            return;
        fb_rend_kind = kind;

        Mesh mesh = null;
        if (kind == RendererKind.Line) {
            mesh = mesh_line;
            if (mesh == null) {
                mesh = mesh_line = new Mesh();
                // A unit-length segment along local z from -0.5 to 0.5, so the object's scale
                // equals the drawn length.
                mesh.SetVertices(new List<Vector3> {
                    new Vector3(0, 0, -0.5f),
                    new Vector3(0, 0, 0.5f),
                });
                mesh.SetIndices(new int[] { 0, 1 }, MeshTopology.Lines, 0, true);
            }
        }
        if (mesh != null)
            gameObject.GetComponent<MeshFilter>().sharedMesh = mesh;
        // Kinds without a mesh, None and NinetyDegrees, leave the renderer disabled.
        gameObject.GetComponent<MeshRenderer>().enabled = mesh != null;
    }

    void HideText() {
    }

    void ShowVisualFeedback(Vector3 start, Vector3 end, string text) {
        if (start == end) {     /* may occur when we click twice :-(  */
            HideVisualFeedback();
            return;
        }

        EnableFbRend(RendererKind.Line);
        // Example: from (0,0,0) to (0,0,2) gives center (0,0,1) and scale 2, so the mesh spans z
        // from 0 to 2.
        transform.position = (start + end) * 0.5f;
        transform.rotation = Quaternion.LookRotation(end - start);
        transform.localScale = (end - start).magnitude * Vector3.one;
    }

    void HideVisualFeedback() {
        EnableFbRend(RendererKind.None);
        HideText();
    }
}

}
