// Stand-in for Unity's UnityEngine.Vector3Int (grid cells; used as a dictionary key),
// written from the game's calls.
using System;
using System.Globalization;

namespace UnityEngine
{
    public partial struct Vector3Int : IEquatable<Vector3Int>
    {
        /// <summary>
        /// Public fields here; in Unity x, y and z are properties over private fields, so code that
        /// passes them by ref builds only against this stub.
        /// </summary>
        public int x;
        public int y;
        public int z;

        public Vector3Int(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3Int zero => new Vector3Int(0, 0, 0);
        public static Vector3Int up => new Vector3Int(0, 1, 0);
        public static Vector3Int down => new Vector3Int(0, -1, 0);
        public static Vector3Int left => new Vector3Int(-1, 0, 0);
        public static Vector3Int right => new Vector3Int(1, 0, 0);

        public static Vector3Int Min(Vector3Int lhs, Vector3Int rhs)
            => new Vector3Int(Math.Min(lhs.x, rhs.x), Math.Min(lhs.y, rhs.y), Math.Min(lhs.z, rhs.z));

        public static Vector3Int Max(Vector3Int lhs, Vector3Int rhs)
            => new Vector3Int(Math.Max(lhs.x, rhs.x), Math.Max(lhs.y, rhs.y), Math.Max(lhs.z, rhs.z));

        /// <summary>Each component through Mathf.RoundToInt (halves go to the even integer).</summary>
        public static Vector3Int RoundToInt(Vector3 v)
            => new Vector3Int(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.y), Mathf.RoundToInt(v.z));

        public static Vector3Int FloorToInt(Vector3 v)
            => new Vector3Int(Mathf.FloorToInt(v.x), Mathf.FloorToInt(v.y), Mathf.FloorToInt(v.z));

        public static Vector3Int operator +(Vector3Int a, Vector3Int b) => new Vector3Int(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3Int operator -(Vector3Int a, Vector3Int b) => new Vector3Int(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3Int operator *(Vector3Int a, int d) => new Vector3Int(a.x * d, a.y * d, a.z * d);

        public static bool operator ==(Vector3Int lhs, Vector3Int rhs) => lhs.x == rhs.x && lhs.y == rhs.y && lhs.z == rhs.z;
        public static bool operator !=(Vector3Int lhs, Vector3Int rhs) => !(lhs == rhs);

        public static implicit operator Vector3(Vector3Int v) => new Vector3(v.x, v.y, v.z);

        public bool Equals(Vector3Int other) => this == other;
        public override bool Equals(object other) => other is Vector3Int v && this == v;

        public override int GetHashCode()
        {
            // Spreads nearby cells apart so grid dictionaries stay balanced.
            unchecked {
                int h = x * 73856093;
                h ^= y * 19349663;
                h ^= z * 83492791;
                return h;
            }
        }

        public override string ToString()
        {
            var inv = CultureInfo.InvariantCulture;
            return "(" + x.ToString(inv) + ", " + y.ToString(inv) + ", " + z.ToString(inv) + ")";
        }
    }
}
