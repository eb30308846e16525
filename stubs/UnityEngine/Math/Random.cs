// Stand-in for Unity's UnityEngine.Random, written from the game's calls.
// One shared generator.
using System;

namespace UnityEngine
{
    public static partial class Random
    {
        static readonly System.Random generator = new System.Random();
        static readonly object lock_obj = new object();

        /// <summary>Uniform in [0, 1).</summary>
        public static float value {
            get { lock (lock_obj) return (float)generator.NextDouble(); }
        }

        /// <summary>Uniform float from minInclusive up to maxInclusive.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>Uniform int in [minInclusive, maxExclusive); returns min if max &lt;= min.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            lock (lock_obj) return generator.Next(minInclusive, maxExclusive);
        }

        /// <summary>A uniformly distributed point on the sphere of radius 1.</summary>
        public static Vector3 onUnitSphere {
            get {
                lock (lock_obj) {
                    double z = generator.NextDouble() * 2.0 - 1.0;
                    double phi = generator.NextDouble() * 2.0 * Math.PI;
                    double r = Math.Sqrt(1.0 - z * z);
                    return new Vector3((float)(r * Math.Cos(phi)), (float)(r * Math.Sin(phi)), (float)z);
                }
            }
        }
    }
}
