// Stand-in for Unity's UnityEngine.Ray, written from the game's calls.
namespace UnityEngine
{
    public partial struct Ray
    {
        Vector3 m_origin;
        Vector3 m_direction;

        /// <summary>The direction is stored normalized.</summary>
        public Ray(Vector3 origin, Vector3 direction)
        {
            m_origin = origin;
            m_direction = direction.normalized;
        }

        public Vector3 origin => m_origin;
        public Vector3 direction => m_direction;

        public Vector3 GetPoint(float distance) => m_origin + m_direction * distance;

        public override string ToString() => "Origin: " + m_origin + ", Dir: " + m_direction;
    }
}
