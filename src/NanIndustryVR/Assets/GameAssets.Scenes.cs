using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NanIndustryVR
{
    /// <summary>
    /// The scenes: "Intro" with the band of levels, and one background scene "Bkgnd SKY" per sky
    /// that the level settings offer.
    /// </summary>
    public static partial class GameAssets
    {
        /// <summary>
        /// New levels get "Red" (Level.NewLevel), which is also the fallback of unknown skies.
        /// </summary>
        static readonly (string name, Color color)[] SKIES = {
            ("Red", new Color(0.6f, 0.25f, 0.2f)), ("Blue", new Color(0.3f, 0.45f, 0.7f)),
            ("Green", new Color(0.3f, 0.55f, 0.35f)), ("Night", new Color(0.05f, 0.05f, 0.15f)),
        };

        /// <summary>
        /// The lighting a scene brings with it: sky, ambient light and a sun.
        /// </summary>
        static GameObject Lighting(Material skybox)
        {
            RenderSettings.skybox = skybox;
            RenderSettings.ambientMode = AmbientMode.Skybox;
            RenderSettings.ambientIntensity = 1f;
            var sun = new GameObject("Directional Light");
            sun.transform.rotation = Quaternion.Euler(50, -30, 0);
            var light = sun.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1f;
            return sun;
        }

        static void BuildBackgroundScene(string sky_name)
        {
            int i = System.Array.IndexOf(prefabs.skyboxNames, sky_name);
            Lighting(prefabs.skyboxMaterials[i]);
        }

        static LevelPlatform level_platform_prefab;

        /// <summary>
        /// A platform of the band, one band unit wide. The collider takes the gaze over the
        /// platform and the preview standing on it.
        /// </summary>
        static LevelPlatform LevelPlatformPrefab()
        {
            if (level_platform_prefab != null)
                return level_platform_prefab;
            var root = Prefab("level platform");
            var platform = Add<LevelPlatform>(root);
            var collider = Add<BoxCollider>(root);
            collider.center = new Vector3(0, 0.2f, 0);
            collider.size = new Vector3(0.9f, 0.6f, 0.9f);

            var mat_names = new[] { "platform", "platform hover", "platform active", "platform selected",
                                    "platform in progress", "platform solved" };
            var mats = new Material[mat_names.Length];
            for (int i = 0; i < mats.Length; i++)
                mats[i] = Mat(mat_names[i], Hue(i, mats.Length, 0.3f, 0.6f));
            platform.platformMaterial = mats[0];
            platform.platformHoverMaterial = mats[1];
            platform.platformActiveMaterial = mats[2];
            platform.platformSelectedMaterial = mats[3];
            platform.platformMaterialInProgress = mats[4];
            platform.platformMaterialSolved = mats[5];
            var board = Model(root.transform, "platform", Mesh("platform"), mats[0]);
            board.transform.localPosition = new Vector3(0, -0.1f, 0);
            platform.platformMeshRenderer = board.GetComponent<MeshRenderer>();

            var canvas = Canvas(root.transform, "Title");
            canvas.transform.localPosition = new Vector3(0, -0.1f, -0.46f);
            platform.titleText = AddText(canvas, "Text", Vector3.zero);
            platform.textColor = Color.white;
            platform.textHoverColor = new Color(1, 1, 0.6f);
            platform.textActiveColor = new Color(1, 0.9f, 0);
            platform.textSelectedColor = new Color(0.6f, 1, 0.6f);
            return level_platform_prefab = platform;
        }

        /// <summary>
        /// The band lies in front of the player, its platforms one band unit (half a metre) apart;
        /// the preview world on it puts ten blocks to a platform. The details of the selected level
        /// (a button per solution slot, with copy or erase) and its statistics follow the selected
        /// platform above the band; the category buttons stand at the left. Everything is built
        /// inactive and woken up at the end, as a scene load does.
        /// </summary>
        static void BuildIntroScene()
        {
            var roots = new List<GameObject> { Lighting(prefabs.skyboxMaterials[0]) };
            GameObject Root(string name, Vector3 position, bool ui = false)
            {
                var go = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
                go.SetActive(false);
                go.transform.position = position;
                roots.Add(go);
                return go;
            }
            // A world-space canvas at the player's left, turned to face the player.
            GameObject LeftCanvas(string name, Vector3 position)
            {
                var go = Root(name, position, true);
                go.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
                go.transform.localScale = Vector3.one * 0.001f;
                go.transform.rotation = Quaternion.Euler(0, -30, 0);
                return go;
            }
            roots.Add(Object.Instantiate(prefabs.eventSystemPrefab).gameObject);

            var band_go = Root("level platforms band", new Vector3(0, 0.9f, 1.2f));
            band_go.transform.localScale = Vector3.one * 0.5f;
            var band = band_go.AddComponent<LevelPlatformsBand>();
            band.levelPlatformPrefab = LevelPlatformPrefab();
            band.previewWorld = Object.Instantiate(prefabs.worldPrefab, band_go.transform, false);
            band.previewWorld.name = "preview world";

            var details = Canvas(band_go.transform, "level details");
            details.transform.localScale = Vector3.one * 0.002f;
            details.transform.localPosition = new Vector3(0, 0.9f, 0);
            band.levelDetailsGobj = details;
            band.levelDetailsTitle = AddText(details, "Title", new Vector3(0, 2 * ROW, 0));
            for (int i = 1; i <= 3; i++)
            {
                AddButton(details, "Save " + i, new Vector3((i - 2) * 130, 0, 0));
                AddButton(details, "Copy " + i, new Vector3((i - 2) * 130, -ROW, 0));
            }

            var stats = Canvas(band_go.transform, "level stats");
            stats.transform.localScale = Vector3.one * 0.002f;
            stats.transform.localPosition = new Vector3(0, 1.5f, 0);
            band.levelStatsGobj = stats;
            band.ncyclesStats = AddStats(stats, "Stats Cycles", new Vector3(-130, 0, 0));
            band.nblocksStats = AddStats(stats, "Stats Blocks", new Vector3(130, 0, 0));

            // PickLevelGroup copies its first button once per category and wires the copies.
            var categories = LeftCanvas("level categories", new Vector3(-0.9f, 1.5f, 1.1f));
            var pick = categories.AddComponent<PickLevelGroup>();
            pick.levelPlatformsBand = band;
            AddButton(categories, "Category", Vector3.zero);
            band.pickLevelGroup = pick;

            var new_level = LeftCanvas("new level", new Vector3(-0.9f, 0.9f, 1.1f));
            AddButton(new_level, "New Level Button", Vector3.zero).onClick.AddPersistentListener(band.MakeNewLevel);

            Root("controllers dialog", Vector3.zero).AddComponent<ControllersDialog>();

            // The line-mesh component makes its one segment on an object of its own.
            var line_mesh = Root("line mesh", new Vector3(0, 0.5f, 1.2f));
            line_mesh.AddComponent<MeshFilter>();
            line_mesh.AddComponent<MeshRenderer>().sharedMaterial = Mat("line mesh", Color.white);
            line_mesh.AddComponent<TEMP3>();

            foreach (var go in roots)
                go.SetActive(true);
        }
    }
}
