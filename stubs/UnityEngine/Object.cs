// Stand-in for Unity's UnityEngine.Object (names, Instantiate, Destroy, the "destroyed object equals
// null" rule), written from the game's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] internal bool destroy_queued;
        [NonSerialized] string _name = "";
        static int next_id;
        [NonSerialized] int instance_id = ++next_id;

        public virtual string name { get { return _name; } set { _name = value ?? ""; } }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return instance_id; }
        public override string ToString() { return IsNull(this) ? "null" : $"{name} ({GetType().FullName})"; }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Clone(original, null, (clone, t) => {
                clone.localPosition = t.position;
                clone.localRotation = t.rotation;
                clone.localScale = t.localScale;
            });
        }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object
        {
            return (T)Clone(original, parent, (clone, t) => {
                if (worldPositionStays && parent != null) {
                    clone.position = t.position;
                    clone.rotation = t.rotation;
                    clone.localScale = Transform.Div(t.lossyScale, parent.lossyScale);
                } else {
                    clone.localPosition = t.localPosition;
                    clone.localRotation = t.localRotation;
                    clone.localScale = t.localScale;
                }
            });
        }

        static GameObject SourceObject(Object original)
        {
            if (original is GameObject g) return g;
            if (original is Component c) return c.gameObject;
            return null;
        }

        /// <summary>Copy of an object that is not part of a hierarchy (Mesh, Material, ScriptableObject...).</summary>
        internal virtual Object CloneAsset()
        {
            Object copy;
            try { copy = (Object)Activator.CreateInstance(GetType(), true); }
            catch (MissingMethodException) { copy = (Object)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(GetType()); }
            CopyFields(this, copy, new Dictionary<Object, Object>());
            copy.instance_id = ++next_id;
            copy._name = _name + "(Clone)";
            return copy;
        }

        /// <summary>A copy of an asset, or of the hierarchy holding original, placed by place(copy, source).</summary>
        static Object Clone(Object original, Transform parent, Action<Transform, Transform> place)
        {
            if (IsNull(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = SourceObject(original);
            if (src == null)
                return original.CloneAsset();
            var map = new Dictionary<Object, Object>();
            GameObject root = CreateClones(src, map);
            root.name = src.name + "(Clone)";
            // fields are copied once every clone exists, so references inside the hierarchy can be remapped
            foreach (var kv in map)
                if (kv.Key is Component sc && !(kv.Key is Transform))
                    CopyFields(sc, (Component)kv.Value, map);
            root.transform.SetParentNoNotify(parent);
            place(root.transform, src.transform);
            StubEngine.RegisterRoot(root);
            root.UpdateActiveState();
            return map[original];
        }

        static GameObject CreateClones(GameObject src, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name, src.transform is RectTransform);
            dst.activeSelf_ = src.activeSelf;
            dst.layer = src.layer;
            map[src] = dst;
            map[src.transform] = dst.transform;
            var st = src.transform;
            dst.transform.localPosition = st.localPosition;
            dst.transform.localRotation = st.localRotation;
            dst.transform.localScale = st.localScale;
            foreach (var c in src.components) {
                if (c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.go = dst;
                dst.components.Add(nc);
                if (nc is MonoBehaviour mb) StubEngine.RegisterBehaviour(mb);
                map[c] = nc;
            }
            foreach (var child in st.children) {
                var cgo = CreateClones(child.gameObject, map);
                cgo.transform.SetParentNoNotify(dst.transform);
                cgo.transform.localPosition = child.localPosition;
                cgo.transform.localRotation = child.localRotation;
                cgo.transform.localScale = child.localScale;
            }
            return dst;
        }

        // ---- reflection field copy ----

        static readonly Dictionary<Type, FieldInfo[]> fields_cache = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] CopiedFields(Type type)
        {
            lock (fields_cache) {
                if (fields_cache.TryGetValue(type, out var result))
                    return result;
                var list = new List<FieldInfo>();
                // Unity copies only public fields and fields marked [SerializeField], never
                // readonly ones; this stub copies every instance field not marked [NonSerialized],
                // private and readonly ones included, so private state that Unity would reset to
                // its constructed value carries over to the copy here.
                for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsDefined(typeof(NonSerializedAttribute), false))
                            list.Add(f);
                result = list.ToArray();
                fields_cache[type] = result;
                return result;
            }
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (var f in CopiedFields(src.GetType())) {
                object v = f.GetValue(src);
                if (CopyValue(v, map, 0, out object nv))
                    f.SetValue(dst, nv);
            }
        }

        /// <summary>Value for the copy's field; false keeps the copy's own (constructed) value, as for
        /// the plain references Unity does not serialize (dictionaries, delegates...).</summary>
        internal static bool CopyValue(object v, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = v;
            if (v == null || v is string) return true;
            if (v is Object uo) {
                if (map.TryGetValue(uo, out var mapped)) result = mapped;
                return true;
            }
            Type t = v.GetType();
            if (t.IsValueType) return true;
            if (depth > 8) { result = null; return true; }
            if (v is Array arr) {
                var et = t.GetElementType();
                if (!IsCopiedElementType(et)) return false;
                var na = (Array)arr.Clone();
                if (!et.IsValueType)
                    for (int i = 0; i < na.Length; i++)
                        if (CopyValue(arr.GetValue(i), map, depth + 1, out var e)) na.SetValue(e, i);
                result = na;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) {
                if (!IsCopiedElementType(t.GetGenericArguments()[0])) return false;
                var src = (IList)v;
                var nl = (IList)Activator.CreateInstance(t, src.Count);
                foreach (var e in src)
                    nl.Add(CopyValue(e, map, depth + 1, out var ne) ? ne : null);
                result = nl;
                return true;
            }
            if (v is Events.UnityEventBase ev) {
                result = ev.CloneFor(map);
                return true;
            }
            if (v is Delegate) return false;
            if (t.IsDefined(typeof(SerializableAttribute), false) && !IsSystemType(t)) {
                object copy;
                try { copy = Activator.CreateInstance(t, true); }
                catch (MissingMethodException) { copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
                foreach (var f in CopiedFields(t))
                    if (CopyValue(f.GetValue(v), map, depth + 1, out var fv)) f.SetValue(copy, fv);
                result = copy;
                return true;
            }
            return false;
        }

        /// <summary>Arrays and lists are copied when their elements are: values, strings, engine
        /// objects (or interfaces and object, which may hold them), events and [Serializable] classes;
        /// a container of other classes is, as in Unity, not copied.</summary>
        static bool IsCopiedElementType(Type et)
        {
            if (et.IsValueType || et == typeof(string) || et.IsInterface || et == typeof(object)) return true;
            if (typeof(Object).IsAssignableFrom(et) || typeof(Events.UnityEventBase).IsAssignableFrom(et)) return true;
            if (et.IsArray) return IsCopiedElementType(et.GetElementType());
            if (et.IsGenericType && et.GetGenericTypeDefinition() == typeof(List<>)) return IsCopiedElementType(et.GetGenericArguments()[0]);
            return et.IsDefined(typeof(SerializableAttribute), false) && !IsSystemType(et);
        }

        static bool IsSystemType(Type t)
        {
            var ns = t.Namespace ?? "";
            return ns == "System" || ns.StartsWith("System.");
        }

        // ---- destruction ----

        /// <summary>The object goes at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            StubEngine.QueueDestroy(obj);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() { destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = SourceObject(target);
            if (go == null) return;
            // Unity warns when target is not a root object or a component on one; this stub marks
            // the root of target's hierarchy without a warning.
            go.transform.root.gameObject.keep_on_load = true;
        }

        // ---- finding ----

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var o in StubEngine.AllActiveComponentsAndObjects())
                if (o is T t) return t;
            return null;
        }
    }
}
