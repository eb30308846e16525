/*
 * Builds and drives the row of level platforms for the current category and the details panels of
 * the selected level. UpdateContents lays out one platform per level at local x = 0, 1, 2, …. It
 * merges every level's preview into one Model shown by previewWorld. ScrollBy moves the band along
 * world x between -max_x and 0. SelectLevel fills the details buttons for solutions and editing
 * and stores the scroll position. Picking a solution takes the level's preview and, over 0.75 s,
 * moves and scales it to where the level starts, then loads the level. UpdateScreenshots renders
 * missing previews of custom levels. Static fields keep the last selected level and the scroll
 * position for each category, and these outlive the band.
 */
using BaroqueUI;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;

namespace NanIndustryVR
{
    public class LevelPlatformsBand : MonoBehaviour
    {
        public PickLevelGroup pickLevelGroup;
        public LevelPlatform levelPlatformPrefab;
        public World previewWorld;
        public GameObject levelDetailsGobj;
        public GameObject levelStatsGobj;
        public Text levelDetailsTitle;
        public PanelStats ncyclesStats, nblocksStats;

        List<LevelPlatform> platforms;
        /// <summary>
        /// World x of the last platform, used as the scroll limit: the band can move left by at
        /// most this much.
        /// </summary>
        float max_x;
        LevelSharing lsharing;        // open sharing dialog, if any

        /// <summary>
        /// Static, so a later UpdateContents can reselect this level and reopen its details.
        /// </summary>
        private static string most_recent_selected_level;
        private static Dictionary<string, float> most_recent_scroll_x =
            new Dictionary<string, float>();
        internal Level.LevelFile selected_level;

        /// <summary>
        /// Running auto-scroll coroutine or null; while set, thumbstick scrolling is ignored.
        /// </summary>
        Coroutine auto_scroll;

        void Start()
        {
            UpdateContents();
        }

        /// <summary>
        /// Copies blocks inside [vmin, vmax] that are not removed, as duplicates moved by shift,
        /// into target_model; the source is left unchanged.
        /// </summary>
        void CopyModelPreview(Model target_model, Model source_model,
                              Vector3Int vmin, Vector3Int vmax,
                              Vector3Int shift)
        {
            foreach (var kv in source_model.blocks)
            {
                var vec = kv.Key;
                var b1 = kv.Value;
                if (vec.IsBetweenMinMax(vmin, vmax) && !b1.IsRemoved)
                {
                    var b2 = b1.Dup1();
                    b2.position = vec + shift;
                    b2.rotation = b1.rotation;
                    target_model.AddBlock(b2);
                }
            }
            target_model.MarkNoLongerModified();
        }

        void ClearContents()
        {
            // Destroys every platform and clears the selection and the World statics, so no
            // preview or level stays loaded.
            previewWorld.gameObject.SetActive(false);
            if (platforms != null)
            {
                foreach (var platform in platforms)
                {
                    Destroy(platform.transform.gameObject);
                }
            }
            platforms = new List<LevelPlatform>();
            selected_level = null;

            levelDetailsGobj.SetActive(false);
            levelStatsGobj.SetActive(false);
            World.model = null;
            World.model_base = null;
            World.level_file = null;
            World.solution_file = null;
        }

        public void UpdateContents()
        {
            ClearContents();

            var list = pickLevelGroup.GetCurrentLevels();
            max_x = 0;
            float x = 0;
            var model = new Model();
            LevelPlatform most_recent_selected = null;

            foreach (var level in list)
            {
                // Grid cell under this platform; with a preview scale of 0.1, platform 3 sits at
                // grid x 30.
                int x_grid = Mathf.RoundToInt(x / previewWorld.transform.localScale.x);
                var platform = Instantiate(levelPlatformPrefab, transform);
                platform.level = level;
                if (level.codename == most_recent_selected_level)
                    most_recent_selected = platform;
                platform.transform.localPosition = new Vector3(x, 0, 0);
                platform.transform.localRotation = Quaternion.identity;
                // Overwritten on each pass, so it ends as the x of the last platform in world
                // units.
                max_x = x * transform.localScale.x;
                x += 1;
                var model1 = new Model();
                model1.Deserialize(level);
                model1.LocatePreviewBounds(out var vmin, out var vmax);
                // Centres the preview on x_grid in x, centres it on 0 in z, and lifts its lowest
                // row to y 0; bounds (2,1,4)-(6,5,8) give center (4,3,6) and shift (x_grid-4, -1,
                // -6).
                var center = Vector3Int.FloorToInt(0.5f * (Vector3)(vmin + vmax));
                var shift = new Vector3Int(x_grid - center.x, -vmin.y, -center.z);
                platform.model_center = new Vector3Int(x_grid, 0, 0);
                platform.local_null_position = shift;
                CopyModelPreview(model, model1, vmin, vmax, shift);
                platforms.Add(platform);
            }

            World.model = model;
            previewWorld.gameObject.SetActive(true);
            previewWorld.ReloadPreviewWorld();

            float most_recent_x;
            // A category not yet seen gives 0, which puts the first platform at the start of the
            // band.
            most_recent_scroll_x.TryGetValue(pickLevelGroup.GetCurrentCategory(),
                                             out most_recent_x);
            var pos = transform.position;
            pos.x = most_recent_x;
            transform.position = pos;

            // A remembered level missing from this category is forgotten, so it is not looked up
            // again.
            if (most_recent_selected != null)
                SelectLevel(most_recent_selected, false);
            else
                most_recent_selected_level = null;
        }

        public void UpdateScreenshots()
        {
            // ReadPixels reads from RenderTexture.active, so the source is made active for the
            // copy and the previous one is restored.
            Texture2D CopyTexture(RenderTexture source)
            {
                var result = new Texture2D(source.width, source.height, TextureFormat.RGB24, false);
                var previous_active = RenderTexture.active;
                RenderTexture.active = source;
                result.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
                result.Apply();
                RenderTexture.active = previous_active;
                return result;
            }

            var list = pickLevelGroup.GetCurrentLevels();
            float x = 0;

            foreach (var level in list)
            {
                // Only custom levels that have no saved screenshot get one; x still advances for
                // every level so camera positions match platform positions.
                if (level.IsCustom && !Level.ScreenshotFileExists(level))
                {
                    void set_layer(int lay)
                    {
                        foreach (var tr in previewWorld.GetComponentsInChildren<Transform>(true))
                            tr.gameObject.layer = lay;
                    }
                    // Puts the whole preview world on layer 10, which is the only layer the camera
                    // below renders.
                    set_layer(10);
                    LevelPlatform[] children = GetComponentsInChildren<LevelPlatform>();
                    foreach (var child in children)
                        child.TemporarilyChangeMaterial();
                    var original_skybox = RenderSettings.skybox;
                    try
                    {
                        var game_prefabs = SceneLoader.game_prefabs;
                        // Uses the skybox whose name matches the level's background; with no
                        // match, the current skybox stays.
                        for (int j = 0; j < game_prefabs.skyboxNames.Length; j++)
                        {
                            if (game_prefabs.skyboxNames[j] == level.background)
                                RenderSettings.skybox = game_prefabs.skyboxMaterials[j];
                        }

                        // Camera sits slightly right of, above and in front of the platform,
                        // looking at a point 0.3 above it, in the band's local space.
                        var pos_view = new Vector3(x, 0, 0);
                        var pos_cam = pos_view + new Vector3(0.1f, 0.52f, -0.6f);
                        var cam_gobj = new GameObject {
                            transform = {
                                position = transform.TransformPoint(pos_cam),
                            },
                        };
                        cam_gobj.transform.LookAt(transform.TransformPoint(
                            pos_view + new Vector3(0, 0.3f, 0)));
                        var cam = cam_gobj.AddComponent<Camera>();
                        var rt = new RenderTexture(640, 480, 0, RenderTextureFormat.ARGB32);
                        cam.targetTexture = rt;
                        cam.cullingMask = 1 << 10;
                        cam.Render();
                        var final = CopyTexture(rt);
                        var data = final.EncodeToPNG();
                        Destroy(final);
                        DestroyImmediate(cam_gobj);
                        Destroy(rt);
                        Level.SaveScreenshotFile(level, data);
                    }
                    finally
                    {
                        // Runs even when rendering or saving throws, so the skybox and the
                        // platform materials are always restored.
                        RenderSettings.skybox = original_skybox;
                        foreach (var child in children)
                            child.RestoreChangedMaterial();
                    }
                }
                x += 1;
            }
        }

        /// <summary>
        /// Clamps the band's world x to [-max_x, 0] and returns the movement actually applied; at x
        /// -0.5, a delta of +1 stops at 0 and returns 0.5.
        /// </summary>
        public float ScrollBy(float delta)
        {
            var pos = transform.position;
            float old_x = pos.x;
            pos.x += delta;
            if (pos.x > 0)
                pos.x = 0;
            else if (pos.x < -max_x)
                pos.x = -max_x;
            transform.position = pos;
            return pos.x - old_x;
        }

        /// <summary>
        /// A destroyed or null platform clears the selection and hides both panels.
        /// </summary>
        public void SelectLevel(LevelPlatform platform, bool sound)
        {
            if (platform)
            {
                SelectLevel(platform.level, platform.transform.localPosition.x,
                            platform.local_null_position, sound);
            }
            else
            {
                SelectLevel(null, 0, Vector3.zero, false);
            }
        }

        void SelectLevel(Level.LevelFile level, float pos_x, Vector3 local_null_position, bool sound)
        {
            // Stops any auto-scroll and closes any open sharing dialog before the panels are
            // rebuilt.
            AutoScroll(null);

            if (lsharing)
                lsharing.CloseDialog();

            selected_level = level;

            if (level == null)
            {
                levelDetailsGobj.SetActive(false);
                levelStatsGobj.SetActive(false);
                return;
            }
            most_recent_selected_level = level.codename;

            string cat = pickLevelGroup.GetCurrentCategory();
            // Remembers the scroll position for this category, so returning from a level restores
            // the view.
            most_recent_scroll_x[cat] = transform.position.x;

            string s = level.title;
            if (level.category != "Custom" && !string.IsNullOrWhiteSpace(level.author))
                s += " (" + level.author + ")";
            levelDetailsTitle.text = s;
            // Bit i is set when solution slot i is empty; the copy buttons read it below.
            int bits = 0;

            for (int k = 1; k <= 3; k++)
            {
                int i = k;
                var tr_btn = levelDetailsGobj.transform.Find("Save " + i);
                string text = null;
                UnityEngine.Events.UnityAction action = null;
                // For custom levels, button 1 opens the editor, button 3 shares, and button 2
                // shows solution slot 1.
                if (level.IsCustom)
                {
                    switch (k)
                    {
                    case 1:
                        text = "<b>Open Editor</b>";
                        action = () => OpenEditor(level);
                        break;
                    case 2:
                        // i is a fresh copy on each pass, so changing it here affects only button
                        // 2's label and closure.
                        i = 1;
                        break;
                    case 3:
                        text = "<b>Share on Workshop</b>";
                        action = ShareLevel;
                        break;
                    default: break;
                    }
                }
                if (text == null)
                {
                    var sol = Level.LoadSolution(level, i);
                    // A solution with cycles counts as solved, one with no blocks counts as empty,
                    // and anything else counts as in progress.
                    if (sol.solved_cycles > 0)
                    {
                        text = string.Format(
                            "<b>Solved</b>\n{0} cycles, {1} blocks",
                            sol.solved_cycles, sol.BlockCount);
                    }
                    else if (sol.BlockCount == 0)
                    {
                        text = "<b>Start New Solution</b>";
                        bits |= 1 << i;
                    }
                    else
                    {
                        text = string.Format(
                            "<b>In-Progress</b>\n{0} blocks", sol.BlockCount);
                    }
                }
                tr_btn.GetComponentInChildren<Text>().text = text;
                var btn = tr_btn.GetComponent<Button>();
                btn.onClick.RemoveAllListeners();
                // Listeners are cleared first because SelectLevel runs again on the same buttons;
                // the click also saves the scroll position before leaving.
                btn.onClick.AddListener(delegate
                {
                    most_recent_scroll_x[cat] = transform.position.x;
                    SceneLoader.Play3D("Pick Level", tr_btn.position, 1f, 0);
                    if (action != null)
                        action();
                    else
                        BringLevelCloserAndEventuallyOpenIt(level, i, local_null_position);
                });
            }
            // Copy buttons: with no empty slot, all of them erase. Otherwise a used slot offers
            // copy and an empty slot offers un-erase when a backup exists. Solutions 1 solved, 2
            // empty, 3 in progress give bits 4, so buttons 1 and 3 show copy.
            for (int r = 1; r <= 3; r++)
            {
                int i = r;
                var tr_btn = levelDetailsGobj.transform.Find("Copy " + i);
                if (level.IsCustom)
                    i = 1;
                var btn = tr_btn.GetComponent<Button>();
                btn.onClick.RemoveAllListeners();
                string t;
                if (bits == 0)
                {
                    t = "erase";
                    // Each action runs SelectLevel again through OneShotEvent, so the labels
                    // refresh after the files change.
                    btn.onClick.AddListener(delegate {
                        Level.EraseSolution(level, i);
                        SceneLoader.OneShotEvent(() => SelectLevel(level, pos_x,
                                                                   local_null_position,
                                                                   true));
                    });
                }
                else if ((bits & (1 << i)) == 0)
                {
                    // Slot i has a solution while some slot is empty; the copy goes to
                    // Level.DuplicateSolution.
                    t = "copy";
                    btn.onClick.AddListener(delegate {
                        Level.DuplicateSolution(level, i);
                        SceneLoader.OneShotEvent(() => SelectLevel(level, pos_x,
                                                                   local_null_position,
                                                                   true));
                    });
                }
                else if (Level.SolutionHasBackupFile(level, i))
                {
                    // Empty slot with a backup file offers to bring it back.
                    t = "<size=8><color=#777>un-\nerase</color></size>";
                    btn.onClick.AddListener(delegate {
                        Level.RestoreBackupSolution(level, i);
                        SceneLoader.OneShotEvent(() => SelectLevel(level, pos_x,
                                                                   local_null_position,
                                                                   true));
                    });
                }
                else
                {
                    // Empty slot with no backup: the button is hidden.
                    t = null;
                }
                // Custom levels keep only the middle copy button, which acts on solution 1.
                if (level.IsCustom && r != 2)
                    t = null;
                tr_btn.gameObject.SetActive(t != null);
                if (t != null)
                    tr_btn.GetComponentInChildren<Text>().text = t;
            }

            // Moves the details panel to the selected platform's x in local space.
            var pos = levelDetailsGobj.transform.localPosition;
            pos.x = pos_x;
            levelDetailsGobj.transform.localPosition = pos;
            levelDetailsGobj.SetActive(true);

            if (sound)
                SceneLoader.Play3D("Level Details", levelDetailsGobj.transform.position,
                                   1f, 0);

            // Stats show only when the level has score statistics and the player has solved it.
            if (string.IsNullOrEmpty(level.score_stats) ||
                !Level.WasSolved(level, out var best_cycles, out var best_nblocks))
            {
                levelStatsGobj.SetActive(false);
                return;
            }
            pos = levelStatsGobj.transform.localPosition;
            pos.x = pos_x;
            levelStatsGobj.transform.localPosition = pos;
            levelStatsGobj.SetActive(true);
            ncyclesStats.UpdateStats(level, 0, best_cycles);
            nblocksStats.UpdateStats(level, 1, best_nblocks);
        }

        public void MakeNewLevel()
        {
            var new_level = Level.NewLevel();
            OpenEditor(new_level);
        }

        /// <summary>
        /// Levels that are not custom are ignored; a custom level loads solution slot 1 with no
        /// base model and true as the last argument.
        /// </summary>
        public void OpenEditor(Level.LevelFile new_level)
        {
            if (!new_level.IsCustom)
                return;
            SceneSetup.LoadLevel(new_level, 1, null, true);
            most_recent_selected_level = new_level.codename;
        }

        /// <summary>
        /// Any open dialog is closed first, so at most one exists; it opens at the details panel's
        /// pose.
        /// </summary>
        public void ShareLevel()
        {
            if (lsharing)
                lsharing.CloseDialog();
            if (selected_level == null || !selected_level.IsCustom)
                return;
            lsharing = Instantiate(SceneLoader.game_prefabs.levelSharingPrefab, transform);
            lsharing.level_file = selected_level;
            lsharing.transform.SetPositionAndRotation(levelDetailsGobj.transform.position,
                                                      levelDetailsGobj.transform.rotation);
        }

        public bool AutoScrolling()
        {
            return auto_scroll != null;
        }

        public void AutoScroll(LevelPlatform target = null)
        {
            if (auto_scroll != null)
            {
                StopCoroutine(auto_scroll);
                auto_scroll = null;
            }
            auto_scroll = null;
            // A target already near the centre starts none: that coroutine would end before
            // StartCoroutine returns, leaving auto_scroll set and the thumbsticks ignored.
            if (target != null && Mathf.Abs(target.transform.position.x) > 0.6f)
                auto_scroll = StartCoroutine(_AutoScroll());

            IEnumerator _AutoScroll()
            {
                // Moves the band by the fraction 1 - 0.5^(dt/0.3) of the target's offset from
                // world x 0, so the offset halves every 0.3 s; the loop stops within 0.6 or once
                // the target is destroyed.
                while (target && Mathf.Abs(target.transform.position.x) > 0.6f)
                {
                    float f = Time.deltaTime / 0.3f;
                    ScrollBy(-target.transform.position.x * (1 - Mathf.Pow(0.5f, f)));
                    yield return null;
                }
                auto_scroll = null;
            }
        }

        void BringLevelCloserAndEventuallyOpenIt(Level.LevelFile level_file, int sol_num,
                                                 Vector3 local_null_position)
        {
            // World pose of the selected preview, taken before ClearContents hides previewWorld.
            var target_position = previewWorld.transform.TransformPoint(local_null_position);
            var target_scale = previewWorld.transform.lossyScale;

            // Disables ControllersDialog so no pointer input reaches the band during the
            // transition.
            FindObjectOfType<ControllersDialog>().enabled = false;
            ClearContents();

            var model_base = new Model();
            model_base.Deserialize(level_file);
            model_base.LocatePreviewBounds(out var vmin, out var vmax);
            var model = new Model();
            CopyModelPreview(model, model_base, vmin, vmax, Vector3Int.zero);
            World.model = model;
            World.ReloadWorld();

            // Final pose: the level's own starting location and the normal world scale.
            Vector3 target_position2 = SceneSetup.InitialLocationOfCenter(model_base);
            Vector3 target_scale2 = SceneLoader.game_prefabs.worldPrefab.transform.localScale;
            var wtr = SceneLoader.world.transform;
            // The world starts where the preview was, so the level appears to grow out of its
            // platform.
            wtr.SetPositionAndRotation(target_position, Quaternion.identity);
            wtr.localScale = target_scale;

            SceneLoader.StartCustomCoroutine(Coincidences());
            IEnumerator Coincidences()
            {
                // Transition lasts 0.75 s of scaled time, while the easing below uses unscaled
                // frame time.
                float stop = Time.time + 0.75f;
                while (true)
                {
                    // Keeps 3% of the remaining gap per second; at 1/90 s per frame that is about
                    // 0.962, closing about 3.8% per frame.
                    float f0 = Mathf.Pow(0.03f, Time.unscaledDeltaTime);
                    Vector3 pos = Vector3.Lerp(target_position2, wtr.position, f0);
                    wtr.transform.position = pos;

                    // Scale is interpolated in log space, so zooming changes by equal ratios
                    // rather than equal steps.
                    float f = Mathf.Exp(Mathf.Lerp(Mathf.Log(target_scale2.y),
                                                   Mathf.Log(wtr.localScale.y), f0));
                    wtr.localScale = Vector3.one * f;

                    // Ambient and sun light fade toward 0 at the same rate during the zoom.
                    RenderSettings.ambientIntensity = Mathf.Lerp(
                        0, RenderSettings.ambientIntensity, f0);
                    RenderSettings.sun.intensity = Mathf.Lerp(
                        0, RenderSettings.sun.intensity, f0);

                    if (Time.time >= stop)
                        break;
                    yield return null;
                }

                // Loads the chosen solution slot, passing model_base so the level is not read
                // again.
                SceneSetup.LoadLevel(level_file, sol_num, model_base, false);
            }
        }
    }
}
