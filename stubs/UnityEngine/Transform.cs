// Stand-in for Unity's Transform and RectTransform (hierarchy, local and world pose), written from the game's calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parent_;
        [NonSerialized] internal List<Transform> children = new List<Transform>();
        [NonSerialized] Vector3 local_position = Vector3.zero;
        [NonSerialized] Quaternion local_rotation = Quaternion.identity;
        [NonSerialized] Vector3 local_scale = Vector3.one;

        internal Transform() { }

        internal static Vector3 Mul(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        internal static Vector3 Div(Vector3 a, Vector3 b)
        {
            return new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
        }

        public Vector3 localPosition { get { return local_position; } set { local_position = value; } }
        public Quaternion localRotation { get { return local_rotation; } set { local_rotation = Quaternion.Normalize(value); } }
        public Vector3 localScale { get { return local_scale; } set { local_scale = value; } }

        public Vector3 position {
            get { return parent_ == null ? local_position : parent_.TransformPoint(local_position); }
            set { local_position = parent_ == null ? value : parent_.InverseTransformPoint(value); }
        }
        public Quaternion rotation {
            get { return parent_ == null ? local_rotation : parent_.rotation * local_rotation; }
            set { localRotation = parent_ == null ? value : Quaternion.Inverse(parent_.rotation) * value; }
        }
        /// <summary>
        /// lossyScale here multiplies the parents' scales axis by axis and ignores rotation,
        /// whereas Unity derives it from the world matrix, so under a rotated parent with
        /// non-uniform scale the two give different values.
        /// </summary>
        public Vector3 lossyScale => parent_ == null ? local_scale : Mul(parent_.lossyScale, local_scale);

        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 r = local_position + local_rotation * Mul(local_scale, p);
            return parent_ == null ? r : parent_.TransformPoint(r);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parent_ != null) p = parent_.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(local_rotation) * (p - local_position), local_scale);
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            if (parent_ != null) v = parent_.InverseTransformVector(v);
            return Div(Quaternion.Inverse(local_rotation) * v, local_scale);
        }

        public Matrix4x4 localToWorldMatrix {
            get {
                var m = Matrix4x4.TRS(local_position, local_rotation, local_scale);
                return parent_ == null ? m : parent_.localToWorldMatrix * m;
            }
        }

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude < 1e-12f) return;
            rotation = Quaternion.LookRotation(d, Vector3.up);
        }

        // ---- hierarchy ----

        public Transform parent => parent_;
        public Transform root {
            get {
                Transform t = this;
                while (t.parent_ != null) t = t.parent_;
                return t;
            }
        }
        public int childCount => children.Count;
        /// <summary>
        /// An index out of range throws the List's ArgumentOutOfRangeException here, where Unity
        /// throws a UnityException.
        /// </summary>
        public Transform GetChild(int index) { return children[index]; }
        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/')) {
                if (part.Length == 0) continue;
                Transform found = null;
                foreach (var c in t.children)
                    if (c.go.name == part) { found = c; break; }
                if (found == null) return null;
                t = found;
            }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (ReferenceEquals(p, null) == false && p.destroyed) p = null;
            if (p == parent_) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            bool was_root = parent_ == null;
            SetParentNoNotify(p);
            if (worldPositionStays) {
                position = pos;
                rotation = rot;
                local_scale = p == null ? scale : Div(scale, p.lossyScale);
            }
            if (p == null) StubEngine.RegisterRoot(go);
            else if (was_root) StubEngine.UnregisterRoot(go);
            go.UpdateActiveState();
        }

        internal void SetParentNoNotify(Transform p)
        {
            if (parent_ != null) parent_.children.Remove(this);
            parent_ = p;
            if (p != null) {
                p.children.Add(this);
                StubEngine.UnregisterRoot(go);
            }
        }

        /// <summary>AddComponent&lt;RectTransform&gt;: the new transform takes this one's place.</summary>
        internal void ReplaceBy(Transform t)
        {
            t.go = go;
            t.parent_ = parent_;
            t.children = children;
            t.local_position = local_position;
            t.local_rotation = local_rotation;
            t.local_scale = local_scale;
            if (parent_ != null) parent_.children[parent_.children.IndexOf(this)] = t;
            foreach (var c in children) c.parent_ = t;
            go.components[go.components.IndexOf(this)] = t;
            go.transform_ = t;
            destroyed = true;
        }
    }

    /// <summary>The transform of UI objects (the game only tells it apart from a plain Transform).</summary>
    public partial class RectTransform : Transform { }
}
