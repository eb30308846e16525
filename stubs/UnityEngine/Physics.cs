// Stand-in for Unity's colliders and Physics.Raycast (against BoxColliders, oriented by their transforms),
// written from the game's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        bool _enabled = true;
        public bool enabled { get { return _enabled; } set { _enabled = value; } }

        internal override void OnBecameActive() { if (!all.Contains(this)) all.Add(this); }
        internal override void OnComponentRemoved() { all.Remove(this); }

        internal virtual bool Intersect(Ray ray, float max_distance, out RaycastHit hit) { hit = default(RaycastHit); return false; }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Intersect(Ray ray, float max_distance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            var t = transform;
            // the ray in the box's own space: the same parameter t gives the same point
            Vector3 o = t.InverseTransformPoint(ray.origin) - center;
            Vector3 d = t.InverseTransformVector(ray.direction);
            Vector3 half = size * 0.5f;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis_min = -1;
            float sign_min = 0;
            for (int a = 0; a < 3; a++) {
                float oa = o[a], da = d[a], h = Math.Abs(half[a]);
                if (Math.Abs(da) < 1e-12f) {
                    if (oa < -h || oa > h) return false;
                    continue;
                }
                float t1 = (-h - oa) / da, t2 = (h - oa) / da;
                float s = -1;
                if (t1 > t2) { var tmp = t1; t1 = t2; t2 = tmp; s = 1; }
                if (t1 > tmin) { tmin = t1; axis_min = a; sign_min = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmax < 0) return false;
            float dist = tmin >= 0 ? tmin : 0;
            if (dist > max_distance) return false;
            Vector3 n_local = Vector3.zero;
            if (axis_min >= 0) n_local[axis_min] = sign_min;
            hit = new RaycastHit {
                point = ray.origin + ray.direction * dist,
                normal = tmin >= 0 ? t.TransformDirection(n_local).normalized : -ray.direction,
                distance = dist,
                collider = this,
            };
            return true;
        }
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider ? collider.transform : null;
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (var c in all_colliders()) {
                if (!c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.Intersect(ray, maxDistance, out var h) && (!found || h.distance < hitInfo.distance)) {
                    hitInfo = h;
                    found = true;
                }
            }
            return found;
        }

        static Collider[] all_colliders()
        {
            Collider.all.RemoveAll(c => !c);
            return Collider.all.ToArray();
        }
    }
}
