// Stand-in for Unity's Resources and RenderSettings, written from the game's calls. Resources.Register is
// the stand-in's own addition: the game's built-in assets are registered under their path.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>Stand-in extra: makes Resources.Load(path) return obj.</summary>
        public static void Register(string path, Object obj) { assets[path] = obj; }

        public static T Load<T>(string path) where T : Object
        {
            assets.TryGetValue(path, out var o);
            if (!o) return null;
            if (o is GameObject g && typeof(Component).IsAssignableFrom(typeof(T)))
                return g.GetComponent<T>();
            return o as T;
        }
    }

    public static partial class RenderSettings
    {
        public static Material skybox { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Rendering.AmbientMode ambientMode { get; set; } = Rendering.AmbientMode.Skybox;

        /// <summary>As Unity picks it: the brightest active directional light.</summary>
        public static Light sun {
            get {
                Light best = null;
                foreach (var l in Light.all)
                    if (l && l.type == LightType.Directional && l.gameObject.activeInHierarchy && (best == null || l.intensity > best.intensity))
                        best = l;
                return best;
            }
        }

        /// <summary>Each scene starts with its own settings.</summary>
        internal static void Reset()
        {
            skybox = null;
            ambientIntensity = 1f;
            ambientLight = new Color(0.212f, 0.227f, 0.259f, 1f);
            ambientMode = Rendering.AmbientMode.Skybox;
        }
    }
}

namespace UnityEngine
{
    /// <summary>Stand-in for Unity's TextAsset: a text resource (registered with Resources.Register).</summary>
    public partial class TextAsset : Object
    {
        readonly string _text;
        public TextAsset(string text) { _text = text ?? ""; }
        public string text => _text;
    }
}
