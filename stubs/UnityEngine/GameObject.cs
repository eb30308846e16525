// Stand-in for Unity's GameObject (components, active state, layer, tag), written from the game's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        [NonSerialized] internal Transform transform_;
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeSelf_ = true;
        [NonSerialized] internal bool live_active;     // activeInHierarchy as last announced to the components
        [NonSerialized] internal bool keep_on_load;
        /// <summary>
        /// Any int is accepted here, while Unity accepts only layers 0 to 31 and reports an error
        /// for any other value.
        /// </summary>
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false)
        {
            StubEngine.RegisterRoot(this);
            UpdateActiveState();
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components)
                AddComponent(t);
        }
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            transform_ = rect ? new RectTransform() : new Transform();
            transform_.go = this;
            this.components.Add(transform_);
        }

        public Transform transform => transform_;
        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy {
            get {
                // A destroyed object reads as inactive here, whereas Unity throws
                // MissingReferenceException when a destroyed GameObject is accessed.
                if (destroyed) return false;
                for (Transform t = transform_; t != null; t = t.parent_)
                    if (!t.go.activeSelf_) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (destroyed || activeSelf_ == value) return;
            activeSelf_ = value;
            UpdateActiveState();
        }

        /// <summary>Announces Awake/OnEnable or OnDisable to the components of this subtree whose
        /// activeInHierarchy changed.</summary>
        internal void UpdateActiveState()
        {
            if (destroyed) return;
            bool now = activeInHierarchy;
            if (now != live_active) {
                live_active = now;
                foreach (var c in components.ToArray()) {
                    if (c.destroyed || !ReferenceEquals(c.go, this)) continue;
                    if (now) c.OnBecameActive(); else c.OnBecameInactive();
                    if (live_active != now) return;   // a callback changed the state again and handled it
                }
            }
            foreach (var child in transform_.children.ToArray())
                child.go.UpdateActiveState();
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) || type == typeof(Transform)) {
                if (type == typeof(RectTransform) && !(transform_ is RectTransform))
                    transform_.ReplaceBy(new RectTransform());
                return transform_;
            }
            // components that the new one requires come first, as in Unity
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.m_Type0) == null)
                    AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb) StubEngine.RegisterBehaviour(mb);
            if (live_active) c.OnBecameActive();
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type)
        {
            foreach (var c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>() { return (T)(object)GetComponentInChildren(typeof(T)); }
        // The searched object itself always counts, and a child counts when it is active itself
        // (the game reads prefabs kept under an inactive parent this way).
        Component GetComponentInChildren(Type type)
        {
            var c = GetComponent(type);
            if (c != null) return c;
            foreach (var child in transform_.children) {
                if (!child.go.activeSelf_) continue;
                c = child.go.GetComponentInChildren(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive);
            return list.ToArray();
        }
        void CollectInChildren<T>(List<T> list, bool includeInactive)
        {
            foreach (var c in components)
                if (!c.destroyed && c is T t) list.Add(t);
            foreach (var child in transform_.children)
                if (includeInactive || child.go.activeSelf_)
                    child.go.CollectInChildren(list, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            // The search here ignores active state, while Unity's GetComponentInParent without
            // includeInactive returns components only from active GameObjects.
            for (Transform t = transform_; t != null; t = t.parent_) {
                var c = t.go.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default(T);
        }

        // ---- destruction ----

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // OnDisable for the whole subtree, then OnDestroy, then the objects go
            var all = transform_.GetComponentsInChildren<Transform>(true);
            if (live_active) {
                activeSelf_ = false;
                UpdateActiveState();
            }
            foreach (var t in all)
                foreach (var c in t.go.components.ToArray())
                    c.CallOnDestroy();
            transform_.SetParentNoNotify(null);
            StubEngine.UnregisterRoot(this);
            foreach (var t in all) {
                foreach (var c in t.go.components) {
                    c.destroyed = true;
                    if (c is MonoBehaviour mb) StubEngine.UnregisterBehaviour(mb);
                    c.OnComponentRemoved();
                }
                t.go.destroyed = true;
            }
        }
    }
}
