using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NanIndustryVR
{
    /// <summary>
    /// The game's engine assets - prefabs, toolboxes, panels and scenes - in their plainest working
    /// form, built in code with blank art: empty meshes (a small cube where a mesh is read), plain
    /// materials, empty texts, silent sounds. Prefabs live, active, under one inactive root kept
    /// across scenes, so their copies come out active.
    /// </summary>
    public static partial class GameAssets
    {
        static Transform assets_root;
        static GamePrefabs prefabs;

        /// <summary>
        /// The scenes and the Resources entries. The scene builders use the prefabs, so
        /// CreateGamePrefabs must have run before a scene loads.
        /// </summary>
        public static void RegisterScenes()
        {
            UnityEngine.SceneManagement.SceneManager.RegisterScene("Intro", BuildIntroScene);
            foreach (var sky in SKIES)
            {
                var sky_name = sky.name;
                UnityEngine.SceneManagement.SceneManager.RegisterScene("Bkgnd " + sky_name,
                    () => BuildBackgroundScene(sky_name));
            }
            RegisterTextResources();
        }

        /// <summary>
        /// The game's text files under a Resources folder, embedded in the assembly, load as
        /// TextAssets by their name without extension: the embedded
        /// "Game.NanIndustryVR.Resources.Levels.json" is "Levels".
        /// </summary>
        static void RegisterTextResources()
        {
            const string FOLDER = ".Resources.";
            var assembly = typeof(GameAssets).Assembly;
            foreach (var resource in assembly.GetManifestResourceNames())
            {
                int start = resource.LastIndexOf(FOLDER) + FOLDER.Length;
                int end = resource.LastIndexOf('.');
                if (start < FOLDER.Length || end <= start)
                    continue;
                using (var stream = assembly.GetManifestResourceStream(resource))
                using (var reader = new System.IO.StreamReader(stream))
                    Resources.Register(resource.Substring(start, end - start), new TextAsset(reader.ReadToEnd()));
            }
        }

        public static GamePrefabs CreateGamePrefabs()
        {
            var p = prefabs = ScriptableObject.CreateInstance<GamePrefabs>();
            p.name = "GamePrefabs";
            CreateMaterials(p);
            CreateBlocks(p);
            CreateFrames(p);
            p.worldPrefab = CreateWorld();
            p.customizeController = CreateCustomizeController();
            var missing_tool = Prefab("missing tool");
            Model(missing_tool.transform, "model", Mesh("missing tool"), Mat("missing tool", new Color(0.9f, 0.1f, 0.1f)));
            p.missingToolPrefab = missing_tool.transform;
            p.eventSystemPrefab = Prefab("EventSystem").transform;
            p.soundEffectsPrefab = CreateSoundEffects();
            p.skyboxNames = Array.ConvertAll(SKIES, sky => sky.name);
            p.skyboxMaterials = Array.ConvertAll(SKIES, sky => Mat("sky " + sky.name, sky.color));
            p.tutorials = CreateTutorials();
            p.levelSettingsPrefab = CreateLevelSettings();
            p.levelSharingPrefab = CreateLevelSharing();
            p.levelSuccessPrefab = CreateLevelSuccess();
            p.toolSelectionUI = CreatePlayerToolbox();
            p.speedSelectionUI = CreateSpeedToolbox();
            p.worldEditorUI = CreateEditorToolbox();
            return p;
        }

        /* ---------- small builders ---------- */

        static Transform AssetsRoot()
        {
            if (assets_root == null)
            {
                var go = new GameObject("assets");
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                assets_root = go.transform;
            }
            return assets_root;
        }

        /// <summary>
        /// A prefab root. It is parented before any script is added, so no script wakes up on it.
        /// </summary>
        static GameObject Prefab(string name)
        {
            return Node(AssetsRoot(), name);
        }

        static GameObject Node(Transform parent, string name, bool ui = false)
        {
            var go = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        static GameObject Node(GameObject parent, string name, Vector3 local_position, bool ui = false)
        {
            var go = Node(parent.transform, name, ui);
            go.transform.localPosition = local_position;
            return go;
        }

        /// <summary>
        /// The object at the slash-separated path under root, made with its missing parents.
        /// </summary>
        static GameObject At(GameObject root, string path)
        {
            var tr = root.transform;
            foreach (var name in path.Split('/'))
            {
                var child = tr.Find(name);
                tr = child != null ? child : Node(tr, name, true).transform;
            }
            return tr.gameObject;
        }

        static T Add<T>(GameObject go) where T : Component
        {
            return go.AddComponent<T>();
        }

        static T Add<T>(GameObject root, string path) where T : Component
        {
            return At(root, path).AddComponent<T>();
        }

        static Material Mat(string name, Color color, Shader shader = null)
        {
            var mat = new Material(shader ?? Shader.Find("Standard"));
            mat.name = name;
            mat.color = color;
            return mat;
        }

        static Mesh Mesh(string name, int submeshes = 1)
        {
            var mesh = new Mesh();
            mesh.name = name;
            mesh.subMeshCount = submeshes;
            return mesh;
        }

        /// <summary>
        /// A cube of side 0.1 around the origin, its six faces dealt out to the submeshes.
        /// </summary>
        static Mesh CubeMesh(string name, int submeshes)
        {
            var mesh = Mesh(name, submeshes);
            var vertices = new List<Vector3>();
            var faces = new List<int>[submeshes];
            for (int i = 0; i < submeshes; i++)
                faces[i] = new List<int>();
            var axes = new[] { Vector3.right, Vector3.up, Vector3.forward };
            for (int f = 0; f < 6; f++)
            {
                var n = axes[f % 3] * (f < 3 ? 1 : -1);
                var a = axes[(f + 1) % 3];
                var b = axes[(f + 2) % 3];
                int v0 = vertices.Count;
                foreach (var corner in new[] { -a - b, a - b, a + b, -a + b })
                    vertices.Add((n + corner) * 0.05f);
                faces[f % submeshes].AddRange(new[] { v0, v0 + 1, v0 + 2, v0, v0 + 2, v0 + 3 });
            }
            mesh.SetVertices(vertices);
            for (int i = 0; i < submeshes; i++)
                mesh.SetTriangles(faces[i], i);
            return mesh;
        }

        /// <summary>
        /// A child that shows a mesh.
        /// </summary>
        static GameObject Model(Transform parent, string name, Mesh mesh, params Material[] mats)
        {
            var go = Node(parent, name);
            Add<MeshFilter>(go).sharedMesh = mesh;
            Add<MeshRenderer>(go).sharedMaterials = mats;
            return go;
        }

        /// <summary>
        /// A prefab root that shows a mesh itself, as the block and product prefabs do.
        /// </summary>
        static Transform MeshPrefab(string name, Mesh mesh, params Material[] mats)
        {
            var go = Prefab(name);
            Add<MeshFilter>(go).sharedMesh = mesh;
            Add<MeshRenderer>(go).sharedMaterials = mats;
            return go.transform;
        }

        static Text AddText(GameObject parent, string name, Vector3 local_position)
        {
            return Add<Text>(Node(parent, name, local_position, true));
        }

        /// <summary>
        /// A world-space canvas: UI units are millimetres.
        /// </summary>
        static GameObject Canvas(Transform parent, string name)
        {
            var go = Node(parent, name, true);
            Add<Canvas>(go).renderMode = RenderMode.WorldSpace;
            go.transform.localScale = Vector3.one * 0.001f;
            return go;
        }

        static Button AddButton(GameObject root, string path, Vector3 local_position)
        {
            var go = At(root, path);
            go.transform.localPosition = local_position;
            Add<Image>(go);
            var btn = Add<Button>(go);
            AddText(go, "Text", Vector3.zero);
            return btn;
        }

        static Toggle AddToggle(GameObject root, string path, Vector3 local_position)
        {
            var go = At(root, path);
            go.transform.localPosition = local_position;
            var toggle = Add<Toggle>(go);
            AddText(go, "Label", new Vector3(30, 0, 0));
            return toggle;
        }

        /// <summary>
        /// An evenly spread colour for entry i of n.
        /// </summary>
        static Color Hue(int i, int n, float saturation = 0.6f, float value = 0.9f)
        {
            float h = (i * 6f / n) % 6f;
            float c = value * saturation, x = c * (1 - Mathf.Abs(h % 2f - 1)), m = value - c;
            var rgb = h < 1 ? new Vector3(c, x, 0) : h < 2 ? new Vector3(x, c, 0) : h < 3 ? new Vector3(0, c, x)
                    : h < 4 ? new Vector3(0, x, c) : h < 5 ? new Vector3(x, 0, c) : new Vector3(c, 0, x);
            return new Color(rgb.x + m, rgb.y + m, rgb.z + m);
        }

        /* ---------- sounds ---------- */

        static readonly string[] SOUND_NAMES = {
            "Music", "Load Level", "Open Tool Selection", "Select Tool", "Select Command",
            "Place Block", "Remove Block", "Set Selection", "Pick Level", "Level Details", "Success",
        };

        /// <summary>
        /// One child per sound, named by it, holding an AudioSource with a tenth of a second of
        /// silence.
        /// </summary>
        static Transform CreateSoundEffects()
        {
            var root = Prefab("sound effects");
            var names = new List<string>(SOUND_NAMES);
            names.AddRange(Geometry.FX_NAMES);
            foreach (var name in names)
            {
                var source = Add<AudioSource>(Node(root.transform, name));
                source.playOnAwake = false;
                source.clip = AudioClip.Create(name, 4410, 1, 44100, false);
            }
            return root.transform;
        }
    }
}
