/*
 * Lets one level platform in a scrolling band of level previews react to gaze and a controller's
 * trigger. Through IControllerDialog, Enter, Hover and Leave set its colours, and TriggerDown and
 * TriggerUp select it. Between the two trigger events, moving the view more than 8 degrees turns
 * the press into a drag that scrolls the shared band. Without a trigger press, Hover plays a pick
 * effect on this level's preview. Every method reaches the band through one static field, set in
 * Start, so the static HandleScroll can reach it as well.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace NanIndustryVR
{
    public class LevelPlatform : MonoBehaviour, IControllerDialog
    {
        private enum State
        {
            Inactive, Hover, Active, Selected,
        }
        public MeshRenderer platformMeshRenderer;
        public Text titleText;
        public Material platformMaterial;
        public Material platformHoverMaterial;
        public Material platformActiveMaterial;
        public Material platformSelectedMaterial;
        public Material platformMaterialInProgress;
        public Material platformMaterialSolved;
        public Color textColor;
        public Color textHoverColor;
        public Color textActiveColor;
        public Color textSelectedColor;

        /// <summary>
        /// Filled in by LevelPlatformsBand.UpdateContents right after Instantiate, so it is already
        /// set when Start reads it.
        /// </summary>
        internal Level.LevelFile level;
        /// <summary>
        /// Grid point under this platform in the shared preview model, where Hover aims the pick
        /// effect.
        /// </summary>
        internal Vector3Int model_center;
        /// <summary>
        /// Block shift that moved this level's preview into place, later used to find where the
        /// preview sits in the world.
        /// </summary>
        internal Vector3 local_null_position;
        Level.SolvedState solved_state;
        /// <summary>
        /// Static, so every platform shares one band, and the last platform to run Start sets it.
        /// </summary>
        static LevelPlatformsBand band;
        /// <summary>
        /// Last state SetColor applied, so RestoreChangedMaterial can put it back.
        /// </summary>
        State _current_color;

        void Start()
        {
            band = GetComponentInParent<LevelPlatformsBand>();
            titleText.text = Level.GetDisplayNameAndMark(level, out solved_state);
            SetColor(State.Inactive);
        }

        void SetColor(State state)
        {
            // The band's selected level shows as Selected during hover or rest; only the Active
            // (pressed) look overrides that.
            if (state != State.Active && level == band.selected_level)
                state = State.Selected;

            switch (state)
            {
                case State.Inactive:
                    // At rest the material reflects progress; a solved state other than these
                    // three leaves the current material unchanged.
                    switch (solved_state)
                    {
                    case Level.SolvedState.NotStarted:
                        platformMeshRenderer.sharedMaterial = platformMaterial;
                        break;
                    case Level.SolvedState.InProgress:
                        platformMeshRenderer.sharedMaterial = platformMaterialInProgress;
                        break;
                    case Level.SolvedState.Solved:
                        platformMeshRenderer.sharedMaterial = platformMaterialSolved;
                        break;
                    }
                    titleText.color = textColor;
                    break;
                case State.Hover:
                    platformMeshRenderer.sharedMaterial = platformHoverMaterial;
                    titleText.color = textHoverColor;
                    break;
                case State.Active:
                    platformMeshRenderer.sharedMaterial = platformActiveMaterial;
                    titleText.color = textActiveColor;
                    break;
                case State.Selected:
                    platformMeshRenderer.sharedMaterial = platformSelectedMaterial;
                    titleText.color = textSelectedColor;
                    break;
            }
            _current_color = state;
        }

        public void TemporarilyChangeMaterial()
        {
            platformMeshRenderer.sharedMaterial = platformMaterial;
            titleText.color = textColor;
        }

        public void RestoreChangedMaterial()
        {
            SetColor(_current_color);
        }

        /// <summary>
        /// Raycasts along the gaze and returns the hit distance with the hit collider's dialog, or
        /// Infinity and null target when nothing is hit.
        /// </summary>
        public static float FindDistanceTarget(Camera camera, out IControllerDialog target)
        {
            if (!Physics.Raycast(new Ray(camera.transform.position, camera.transform.forward),
                                 out var hit))
            {
                target = null;
                return Mathf.Infinity;
            }

            target = hit.collider.GetComponent<IControllerDialog>();
            return hit.distance;
        }

        public float FindDistance(Camera cam, bool force = false)
        {
            // Unity's destroyed-object check; platforms destroyed by the band can still receive
            // calls, and those return early.
            if (!this) return Mathf.Infinity;

            if (!Physics.Raycast(new Ray(cam.transform.position, cam.transform.forward),
                                 out var hit))
            {
                // With force, a missed ray falls back to the straight distance to this platform,
                // so the result is finite.
                if (force)
                    return Vector3.Distance(cam.transform.position, transform.position);
                return Mathf.Infinity;
            }
            return hit.distance;
        }

        public void Enter(ControllersDialog.Track track)
        {
            if (!this) return;
            SetColor(State.Hover);
        }

        public void Hover(ControllersDialog.Track track, BaroqueUI.Controller controller, Camera cam)
        {
            // Whole pick-effect particles due by the given time at a fixed 70 per second.
            int TotalCountUpTo(float time)
            {
                return (int)(time * 70);
            }

            if (!this) return;
            // A trigger press is in progress; grab_position is the gaze point recorded in
            // TriggerDown.
            if (track.grab_position != null)
            {
                var self_pos = (Vector3)track.grab_position;
                if (!track.grab_move)
                {
                    // The press becomes a drag only once the gaze leaves the grab point by more
                    // than 8 degrees; before that, small head motion does nothing.
                    if (Vector3.Angle(self_pos - cam.transform.position, cam.transform.forward) > 8)
                        track.grab_move = true;
                    else
                        return;
                }
                // Zeroing x gives a plane that runs along the band's axis, so the gaze ray meets
                // it at a point whose x shows how far to scroll.
                var plane_normal = cam.transform.forward;
                plane_normal.x = 0;
                var plane = new Plane(plane_normal.normalized, self_pos);
                var ray = new Ray(cam.transform.position, cam.transform.forward);
                if (plane.Raycast(ray, out var dist))
                {
                    var new_pos = ray.GetPoint(dist);
                    // ScrollBy returns the clamped amount it actually moved, so the grab point
                    // follows the band and stops at the ends.
                    self_pos.x += band.ScrollBy(new_pos.x - self_pos.x);
                    track.grab_position = self_pos;
                }
            }
            else
            {
                // Difference of floors gives this frame's share; at time 1.0 with a 0.02 s frame,
                // 70 - 68 = 2 particles.
                int count = (TotalCountUpTo(Time.time) -
                             TotalCountUpTo(Time.time - Time.deltaTime));
                band.previewWorld.ManualPickEffect(model_center, count, UnityEngine.Random.Range(8f, 14f));
            }
        }

        /// <summary>
        /// Thumbstick x scrolls the band 20 units per second per full deflection, reversed, and is
        /// ignored while an auto-scroll runs.
        /// </summary>
        public static void HandleScroll(Vector2 scroll_delta)
        {
            if (scroll_delta.x != 0 && band && !band.AutoScrolling())
            {
                band.ScrollBy(scroll_delta.x * Time.deltaTime * -20);
            }
        }

        public void Leave(ControllersDialog.Track track)
        {
            if (!this) return;
            SetColor(State.Inactive);
        }

        public void TriggerDown(ControllersDialog.Track track, Camera cam)
        {
            if (!this) return;
            // Forced distance, so grab_position is always finite even when the gaze ray hits
            // nothing.
            float dist = FindDistance(cam, force: true);
            track.grab_position = cam.transform.position + dist * cam.transform.forward;
            track.grab_move = false;

            // Clears the selection and resets every sibling first, so only this platform shows
            // Active.
            band.SelectLevel(null, false);
            foreach (var platform in transform.parent.GetComponentsInChildren<LevelPlatform>())
                platform.SetColor(State.Inactive);
            SetColor(State.Active);
            SceneLoader.Play3D("Pick Level", transform.position, 1f, 0);
        }

        public void TriggerUp(ControllersDialog.Track track, Camera cam)
        {
            // Cleared before the destroyed check, so the grab is released even when the platform
            // is gone.
            track.grab_position = null;
            if (!this) return;

            band.SelectLevel(this, true);
            SetColor(State.Hover);
            // A plain click without a drag centres the platform; after a drag the band stays where
            // it was dropped.
            if (!track.grab_move)
                band.AutoScroll(this);
        }
    }
}
