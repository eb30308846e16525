// Stand-in for Unity's UnityEngine.Plane, written from the game's calls.
// Points p on the plane satisfy Dot(normal, p) + distance == 0.
using System;

namespace UnityEngine
{
    public partial struct Plane
    {
        Vector3 m_normal;
        float m_distance;

        /// <summary>Plane through inPoint with normal inNormal (normalized here).</summary>
        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            m_normal = inNormal.normalized;
            m_distance = -Vector3.Dot(m_normal, inPoint);
        }

        /// <summary>Distance along the ray to the plane. False when the ray is parallel to the plane
        /// (enter = 0) or meets it behind its origin (enter is then negative).</summary>
        public bool Raycast(Ray ray, out float enter)
        {
            float vdot = Vector3.Dot(ray.direction, m_normal);
            float ndot = -Vector3.Dot(ray.origin, m_normal) - m_distance;
            if (Math.Abs(vdot) < 1e-6f) {
                enter = 0f;
                return false;
            }
            enter = ndot / vdot;
            return enter > 0f;
        }

        public override string ToString() => "(normal:" + m_normal + ", distance:" + Mathf.Fmt(m_distance, "F1") + ")";
    }
}
