// Stand-in for Unity's Component, Behaviour, MonoBehaviour and ScriptableObject, written from the game's calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        [NonSerialized] internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go?.transform_;
        public override string name { get { return go != null ? go.name : base.name; } set { if (go != null) go.name = value; else base.name = value; } }

        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return go.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return go.GetComponentInParent<T>(); }

        // engine hooks
        internal virtual void OnBecameActive() { }
        internal virtual void OnBecameInactive() { }
        internal virtual void CallOnDestroy() { }
        internal virtual void OnComponentRemoved() { }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject, unlike Unity, which
            // refuses to destroy a Transform and logs an error instead.
            if (this is Transform) { go.DestroyNow(); return; }
            if (go.live_active) OnBecameInactive();
            CallOnDestroy();
            destroyed = true;
            go.components.Remove(this);
            if (this is MonoBehaviour mb) StubEngine.UnregisterBehaviour(mb);
            OnComponentRemoved();
        }
    }

    public partial class Behaviour : Component
    {
        bool m_Enabled = true;
        [NonSerialized] internal bool enable_called;

        public bool enabled {
            get { return m_Enabled; }
            set {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (go != null && go.live_active && !destroyed) {
                    if (value) OnBecameActive(); else if (enable_called) { enable_called = false; OnDisableHook(); }
                }
            }
        }
        public bool isActiveAndEnabled => !destroyed && m_Enabled && go != null && go.live_active && enable_called;

        internal override void OnBecameActive()
        {
            if (m_Enabled && !enable_called) {
                enable_called = true;
                OnEnableHook();
            }
        }
        internal override void OnBecameInactive()
        {
            if (enable_called) {
                enable_called = false;
                OnDisableHook();
            }
        }
        internal virtual void OnEnableHook() { }
        internal virtual void OnDisableHook() { }
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;
        [NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal override void OnBecameActive()
        {
            if (!awoken) {
                awoken = true;
                StubEngine.SendMessage(this, "Awake");
                if (destroyed || !go.live_active) return;
            }
            base.OnBecameActive();
        }
        internal override void OnBecameInactive()
        {
            base.OnBecameInactive();
            StopAllCoroutines();
        }
        internal override void OnEnableHook() { StubEngine.SendMessage(this, "OnEnable"); }
        internal override void OnDisableHook() { StubEngine.SendMessage(this, "OnDisable"); }
        internal override void CallOnDestroy()
        {
            StopAllCoroutines();
            if (awoken) StubEngine.SendMessage(this, "OnDestroy");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (destroyed || go == null || !go.activeInHierarchy) {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
            coroutines.Remove(routine);
        }
        public void StopAllCoroutines()
        {
            foreach (var co in coroutines.ToArray())
                co.Stop();
            coroutines.Clear();
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            StubEngine.SendMessage(so, "Awake");
            StubEngine.SendMessage(so, "OnEnable");
            return so;
        }
    }
}
