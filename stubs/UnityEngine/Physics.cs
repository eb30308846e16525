// Stand-in for Unity's colliders and Physics.Raycast (against BoxColliders, oriented by their transforms),
// written from the game's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public abstract partial class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();

        internal override void OnBecameActive() { if (!all.Contains(this)) all.Add(this); }
        internal override void OnComponentRemoved() { all.Remove(this); }

        internal abstract bool Intersect(Ray ray, out RaycastHit hit);
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Intersect(Ray ray, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            var t = transform;
            // the ray in the box's own space: the same parameter t gives the same point
            Vector3 o = t.InverseTransformPoint(ray.origin) - center;
            Vector3 d = t.InverseTransformVector(ray.direction);
            Vector3 half = size * 0.5f;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            for (int a = 0; a < 3; a++) {
                float oa = o[a], da = d[a], h = Math.Abs(half[a]);
                if (Math.Abs(da) < 1e-12f) {
                    if (oa < -h || oa > h) return false;
                    continue;
                }
                float t1 = (-h - oa) / da, t2 = (h - oa) / da;
                if (t1 > t2) { var tmp = t1; t1 = t2; t2 = tmp; }
                if (t1 > tmin) tmin = t1;
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            // Unity does not report a collider whose inside the ray starts from; here such a box
            // is hit at distance 0.
            if (tmax < 0) return false;
            hit = new RaycastHit {
                distance = tmin >= 0 ? tmin : 0,
                collider = this,
            };
            return true;
        }
    }

    public partial struct RaycastHit
    {
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static partial class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            // Unity's default raycast layers skip colliders on the Ignore Raycast layer; this stub
            // tests every collider whatever its layer.
            foreach (var c in all_colliders()) {
                if (!c.gameObject.activeInHierarchy) continue;
                if (c.Intersect(ray, out var h) && (!found || h.distance < hitInfo.distance)) {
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
