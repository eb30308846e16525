// Stand-in for Unity's SceneManager, written from the game's calls. Scenes are built by code:
// SceneManager.RegisterScene is the stand-in's own addition, and a load takes effect at the next frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager
    {
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static string pending;

        /// <summary>Stand-in extra: the code that builds the scene NAME (its objects and RenderSettings).</summary>
        public static void RegisterScene(string name, Action build) { builders[name] = build; }

        /// <summary>Takes effect at the start of the next frame.</summary>
        public static void LoadScene(string sceneName)
        {
            if (!builders.ContainsKey(sceneName)) {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return;
            }
            pending = sceneName;
        }

        internal static void CancelPendingLoad() { pending = null; }

        /// <summary>At the start of a frame: drops the objects not kept with DontDestroyOnLoad, then
        /// builds the new scene (whose new root objects belong to it).</summary>
        internal static void ApplyPendingLoad()
        {
            if (pending == null) return;
            string name = pending;
            pending = null;
            StubEngine.DropSceneObjects();
            RenderSettings.Reset();
            lock (StubEngine.console_lock) {
                Console.Out.WriteLine("scene loaded: " + name);
                Console.Out.Flush();
            }
            try {
                builders[name]();
            } catch (Exception e) {
                Debug.LogException(e);
            }
        }
    }
}
