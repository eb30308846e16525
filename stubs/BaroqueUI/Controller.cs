// Stand-in for BaroqueUI's Controller and its global tracker, written from the game's calls. The host sets
// position, rotation, triggerPressed, gripPressed, touchpadPressed and touchpadPosition; the touchpad
// press-down, drag and up events of each global tracker are raised once per frame from them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BaroqueUI
{
    public delegate void ControllerEvent(Controller controller);

    public partial interface IGlobalControllerTracker
    {
        event ControllerEvent onTouchPressDown;
        event ControllerEvent onTouchPressDrag;
        event ControllerEvent onTouchPressUp;
    }

    public partial class Controller : MonoBehaviour
    {
        /// <summary>The controller hardware; the tutorial words its hints for it.</summary>
        public enum Model { OculusTouch, HTCVive }

        /// <summary>0 for the left hand, 1 for the right.</summary>
        public int index { get; internal set; }
        public Model controllerModel = Model.OculusTouch;

        public bool triggerPressed;
        public bool gripPressed;
        public bool touchpadPressed;
        /// <summary>Finger on the touchpad (or thumbstick), each axis in -1..1.</summary>
        public Vector2 touchpadPosition;

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        GameObject pointer_prefab;
        Transform pointer_instance;

        /// <summary>No vibration device: nothing happens.</summary>
        public void HapticPulse(int durationMicroSec = 500) { }

        /// <summary>Shows a copy of the pointer prefab at the tip of the controller (null: the default
        /// pointer) and returns its transform.</summary>
        public Transform SetPointer(GameObject pointer)
        {
            if (pointer == pointer_prefab && (pointer == null || pointer_instance))
                return pointer_instance;
            if (pointer_instance) Destroy(pointer_instance.gameObject);
            pointer_instance = null;
            pointer_prefab = pointer;
            if (pointer == null) return null;
            var copy = Instantiate(pointer, transform, false);
            copy.SetActive(true);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            pointer_instance = copy.transform;
            return pointer_instance;
        }

        /// <summary>The hints float next to the buttons of the controller model, which the stand-in
        /// does not show: nothing happens.</summary>
        public void SetControllerHints(string trigger, string grip, string touchpadTouched, string touchpadPressed, string menu) { }

        /// <summary>Per-controller data kept by the caller in 'array', created on first use.</summary>
        public T GetAdditionalData<T>(ref T[] array) where T : new()
        {
            int n = Math.Max(index + 1, 2);
            if (array == null) array = new T[n];
            else if (array.Length < n) Array.Resize(ref array, n);
            if (array[index] == null) array[index] = new T();
            return array[index];
        }

        // ---- global trackers ----

        partial class GlobalTracker_ : IGlobalControllerTracker
        {
            internal MonoBehaviour owner;
            public event ControllerEvent onTouchPressDown, onTouchPressDrag, onTouchPressUp;
            internal void Raise(int which, Controller c)
            {
                var e = which == 0 ? onTouchPressDown : which == 1 ? onTouchPressDrag : onTouchPressUp;
                e?.Invoke(c);
            }
        }

        static readonly List<GlobalTracker_> trackers = new List<GlobalTracker_>();
        [NonSerialized] bool touch_press_state;

        /// <summary>A tracker whose events fire while 'owner' is active and enabled.</summary>
        public static IGlobalControllerTracker GlobalTracker(MonoBehaviour owner)
        {
            Baroque.GetControllers();   // the rig raises the events
            var t = new GlobalTracker_ { owner = owner };
            trackers.Add(t);
            return t;
        }

        internal static void RaiseTrackerEvents()
        {
            trackers.RemoveAll(t => !t.owner);
            foreach (var c in Baroque.GetControllers()) {
                if (!c) continue;
                bool pressed = c.touchpadPressed && c.isActiveAndEnabled;
                int which;
                if (pressed && !c.touch_press_state) which = 0;
                else if (pressed) which = 1;
                else if (c.touch_press_state) which = 2;
                else continue;
                c.touch_press_state = pressed;
                foreach (var t in trackers.ToArray()) {
                    if (!t.owner || (which != 2 && !t.owner.isActiveAndEnabled)) continue;
                    try {
                        t.Raise(which, c);
                    } catch (Exception e) {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
