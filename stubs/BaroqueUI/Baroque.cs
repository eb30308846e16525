// Stand-in for the BaroqueUI VR controller library (Baroque: the head and the two controllers), written
// from the game's calls. There is no headset: the host sets the head's and the controllers' poses and
// buttons, and the touchpad events are raised at the start of each frame (StubEngine.BeforeUpdate).
using System.Collections.Generic;
using UnityEngine;

namespace BaroqueUI
{
    public static partial class Baroque
    {
        static GameObject rig;
        static Transform head;
        static Controller[] controllers;

        /// <summary>The rig (head with its camera, two controllers) lives across scene loads.</summary>
        static void EnsureRig()
        {
            if (rig) return;
            rig = new GameObject("BaroqueUI");
            Object.DontDestroyOnLoad(rig);
            var head_go = new GameObject("Head");
            head_go.transform.SetParent(rig.transform, false);
            head_go.transform.localPosition = new Vector3(0, 1.6f, 0);
            head_go.AddComponent<Camera>();
            head = head_go.transform;

            controllers = new Controller[2];
            for (int i = 0; i < 2; i++) {
                var go = new GameObject(i == 0 ? "Controller Left" : "Controller Right");
                go.transform.SetParent(rig.transform, false);
                go.transform.localPosition = new Vector3(i == 0 ? -0.2f : 0.2f, 1.2f, 0.3f);
                var ctrl = go.AddComponent<Controller>();
                ctrl.index = i;
                controllers[i] = ctrl;
            }
            StubEngine.BeforeUpdate -= Controller.RaiseTrackerEvents;
            StubEngine.BeforeUpdate += Controller.RaiseTrackerEvents;
        }

        public static Controller[] GetControllers()
        {
            EnsureRig();
            return controllers;
        }

        public static Transform GetHeadTransform()
        {
            EnsureRig();
            return head;
        }
    }
}
