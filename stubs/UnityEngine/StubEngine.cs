// The stand-in engine's own control surface and frame loop: it plays the part of Unity's player loop
// (Awake/OnEnable/Start/Update/OnGUI/OnDisable/OnDestroy, coroutines, cameras, delayed
// Destroy, scene loads). Not a Unity API: the host drives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class StubEngine
    {
        static readonly List<GameObject> roots = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> destroy_queue = new List<Object>();
        static List<string> current_draws = new List<string>();
        internal static readonly object console_lock = new object();

        /// <summary>Raised at the start of each frame, before Start and Update (BaroqueUI raises its
        /// tracker events from it).</summary>
        public static event Action BeforeUpdate;

        /// <summary>One line per draw of the last completed frame.</summary>
        public static List<string> LastFrameDraws { get; private set; } = new List<string>();

        /// <summary>The frame phases in which coroutines resume.</summary>
        internal const int PHASE_FIXED = 1, PHASE_UPDATE = 2;

        // ---- registries ----

        internal static void RegisterRoot(GameObject go)
        {
            if (go.transform_.parent_ == null && !roots.Contains(go))
                roots.Add(go);
        }
        internal static void UnregisterRoot(GameObject go) { roots.Remove(go); }
        internal static void RegisterBehaviour(MonoBehaviour mb) { behaviours.Add(mb); }
        internal static void UnregisterBehaviour(MonoBehaviour mb) { behaviours.Remove(mb); }

        /// <summary>All live root objects, active or not.</summary>
        public static IEnumerable<GameObject> RootObjects() { return roots.ToArray(); }

        internal static IEnumerable<Object> AllActiveComponentsAndObjects()
        {
            foreach (var r in roots.ToArray()) {
                if (!r.activeSelf) continue;
                foreach (var t in r.GetComponentsInChildren<Transform>(false)) {
                    yield return t.go;
                    foreach (var c in t.go.components.ToArray())
                        if (!c.destroyed) yield return c;
                }
            }
        }

        // ---- messages ----

        static readonly Dictionary<(Type, string), MethodInfo> message_cache = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo FindMessage(Type type, string name)
        {
            lock (message_cache) {
                if (message_cache.TryGetValue((type, name), out var m)) return m;
                m = null;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType) {
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                    null, Type.EmptyTypes, null);
                    if (m != null) break;
                }
                message_cache[(type, name)] = m;
                return m;
            }
        }

        /// <summary>Calls a message method (private or public) by name; exceptions are logged as
        /// Unity does and the frame goes on.</summary>
        internal static void SendMessage(Object target, string name)
        {
            var m = FindMessage(target.GetType(), name);
            if (m == null) return;
            object r;
            try {
                r = m.Invoke(target, null);
            } catch (TargetInvocationException e) {
                Debug.LogException(e.InnerException ?? e);
                return;
            }
            if (r is IEnumerator en && target is MonoBehaviour mb && !mb.destroyed && mb.gameObject.activeInHierarchy)
                mb.StartCoroutine(en);
        }

        // ---- destroy queue ----

        internal static void QueueDestroy(Object obj)
        {
            if (obj.destroy_queued) return;
            obj.destroy_queued = true;
            destroy_queue.Add(obj);
        }


        internal static void AddDraw(string line) { current_draws.Add(line); }

        // ---- frame loop ----

        /// <summary>Runs one frame.</summary>
        public static void RunFrame(float deltaTime)
        {
            SceneManagement.SceneManager.ApplyPendingLoad();
            Time.Advance(deltaTime);

            // physics step: WaitForFixedUpdate resumes here
            Coroutine.ResumeAll(PHASE_FIXED);

            BeforeUpdate?.Invoke();

            foreach (var mb in behaviours.ToArray())
                if (!mb.started && mb.isActiveAndEnabled) {
                    mb.started = true;
                    SendMessage(mb, "Start");
                }
            foreach (var mb in behaviours.ToArray())
                if (mb.started && mb.isActiveAndEnabled)
                    SendMessage(mb, "Update");

            Coroutine.ResumeAll(PHASE_UPDATE);

            foreach (var cam in Camera.Enabled())
                if (cam.isActiveAndEnabled) cam.Render();

            GUILayout.BeginFrame();
            foreach (var mb in behaviours.ToArray())
                if (mb.isActiveAndEnabled)
                    SendMessage(mb, "OnGUI");
            GUILayout.EndFrame();

            foreach (var obj in destroy_queue.ToArray()) {
                destroy_queue.Remove(obj);
                if (!obj.destroyed) obj.DestroyNow();
            }
            LastFrameDraws = current_draws;
            current_draws = new List<string>();
        }

        /// <summary>OnApplicationQuit on all behaviours, then every object goes (OnDisable, OnDestroy).</summary>
        public static void Quit()
        {
            foreach (var mb in behaviours.ToArray())
                if (!mb.destroyed && mb.gameObject.activeInHierarchy)
                    SendMessage(mb, "OnApplicationQuit");
            foreach (var r in roots.ToArray())
                if (r) r.DestroyNow();
            SceneManagement.SceneManager.CancelPendingLoad();
            destroy_queue.Clear();
        }

        /// <summary>The next frame's GUILayout.Button(label) returns true.</summary>
        public static void ClickGuiButton(string label) { GUILayout.pending_click = label; }

        /// <summary>Drops every root object that is not kept with DontDestroyOnLoad (scene change).</summary>
        internal static void DropSceneObjects()
        {
            foreach (var r in roots.ToArray())
                if (r && !r.keep_on_load) r.DestroyNow();
        }
    }
}
