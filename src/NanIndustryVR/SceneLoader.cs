using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using BaroqueUI;

namespace NanIndustryVR
{
    /// <summary>
    /// The boot object's script, kept across every scene: it prepares the prefabs, opens the Intro
    /// scene and, each frame, feeds the controllers to the current toolbox and to the grip
    /// scaler-rotater. The level's world and these two live in the scene and go with it.
    /// </summary>
    public class SceneLoader : MonoBehaviour
    {
        /// <summary>
        /// Set on the boot object before it becomes active; copied to game_prefabs in Awake.
        /// </summary>
        public GamePrefabs gamePrefabs;

        public static GamePrefabs game_prefabs;
        public static World world;
        public static ToolSelectionUI tsel_ui;
        public static ScalerRotater scaler_rotater;

        static SceneLoader instance;

        /// <summary>
        /// A new toolbox starts only once the one-shot events of the frame after its creation have
        /// run, so that they still see all its entries active (CmdPlay picks its first speed so).
        /// </summary>
        static ToolSelectionUI starting_tsel_ui;
        static int starting_tsel_ui_frame;

        struct PendingEvent
        {
            internal int frame;
            internal Action action;
        }
        /// <summary>
        /// Each event runs once, on the first frame after the one it was added in, so a scene
        /// load asked for in the same frame has taken effect by then.
        /// </summary>
        static List<PendingEvent> one_shot_events = new List<PendingEvent>();

        CustomizeController[] customize_controllers = new CustomizeController[0];
        AudioSource effects_source, music_source;

        void Awake()
        {
            instance = this;
            // A new start forgets what an earlier one left.
            one_shot_events.Clear();
            starting_tsel_ui = null;
            world = null;
            tsel_ui = null;
            scaler_rotater = null;
            if (gamePrefabs != null)
                game_prefabs = gamePrefabs;
            DontDestroyOnLoad(gameObject);

            // First, so that an error in the rest of the start shows on screen.
            ScreenLog.Initialize();
            game_prefabs.Initialize();

            effects_source = gameObject.AddComponent<AudioSource>();
            music_source = gameObject.AddComponent<AudioSource>();
            music_source.loop = true;
            music_source.clip = FindClip("Music");
            RestoreMusicVolume();
            if (music_source.clip != null)
                music_source.Play();

            SceneManager.LoadScene("Intro");
        }

        void Update()
        {
            var controllers = Baroque.GetControllers();
            if (tsel_ui)
                tsel_ui.ControllersUpdate(controllers);
            if (scaler_rotater)
                scaler_rotater.ControllersUpdate(controllers);

            foreach (var ctrl in controllers)
                GiveCustomizeController(ctrl);

            // After the controllers, so that what an event makes is started before it is fed.
            RunOneShotEvents();
            if (!ReferenceEquals(starting_tsel_ui, null) && starting_tsel_ui_frame < Time.frameCount)
            {
                if (starting_tsel_ui)
                    starting_tsel_ui.enabled = true;
                starting_tsel_ui = null;
            }
        }

        void RunOneShotEvents()
        {
            int frame = Time.frameCount;
            var due = one_shot_events.FindAll(ev => ev.frame < frame);
            if (due.Count == 0)
                return;
            one_shot_events.RemoveAll(ev => ev.frame < frame);
            foreach (var ev in due)
                ev.action();
        }

        void GiveCustomizeController(Controller ctrl)
        {
            if (ctrl.index >= customize_controllers.Length)
                Array.Resize(ref customize_controllers, ctrl.index + 1);
            var cc = customize_controllers[ctrl.index];
            if (cc == null)
            {
                cc = Instantiate(game_prefabs.customizeController, ctrl.transform, false);
                cc.controller = ctrl;
                customize_controllers[ctrl.index] = cc;
            }
        }

        public static void OneShotEvent(Action action)
        {
            one_shot_events.Add(new PendingEvent { frame = Time.frameCount, action = action });
        }

        /// <summary>
        /// Runs the coroutine on the boot object, so it goes on across scene loads.
        /// </summary>
        public static Coroutine StartCustomCoroutine(IEnumerator routine)
        {
            return instance.StartCoroutine(routine);
        }

        /// <summary>
        /// A new grip handler for the current scene, following the world unless told otherwise.
        /// </summary>
        public static void AddScalerRotater()
        {
            if (scaler_rotater)
                Destroy(scaler_rotater.gameObject);
            var go = new GameObject("scaler rotater");
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().enabled = false;
            scaler_rotater = go.AddComponent<ScalerRotater>();
        }

        /// <summary>
        /// Replaces the current toolbox. The master one, opened with a level, starts with no tool
        /// in hand; the others give back the tools used most recently. It starts on a coming
        /// frame (see starting_tsel_ui).
        /// </summary>
        public static void AddToolSelectionUI(ToolSelectionUI prefab, bool oculusui_master)
        {
            if (tsel_ui)
                Destroy(tsel_ui.gameObject);
            tsel_ui = Instantiate(prefab);
            tsel_ui.name = prefab.name;
            tsel_ui.deselect_any_tool = oculusui_master;
            tsel_ui.enabled = false;
            starting_tsel_ui = tsel_ui;
            starting_tsel_ui_frame = Time.frameCount;
        }

        AudioClip FindClip(string sound_name)
        {
            // The sounds are the children of the prefab, each an AudioSource named by its sound.
            var tr = game_prefabs.soundEffectsPrefab.Find(sound_name);
            var source = tr != null ? tr.GetComponent<AudioSource>() : null;
            if (source == null || source.clip == null)
            {
                Debug.LogWarning("unknown sound: " + sound_name);
                return null;
            }
            return source.clip;
        }

        public static void Play2D(string sound_name)
        {
            var clip = instance.FindClip(sound_name);
            if (clip != null)
                instance.effects_source.PlayOneShot(clip, Level.GetLocalFile().effects_volume);
        }

        public static void Play3D(string sound_name, Vector3 position, float volume = 1f, float delay = 0f)
        {
            var clip = instance.FindClip(sound_name);
            if (clip == null)
                return;
            volume *= Level.GetLocalFile().effects_volume;
            if (delay > 0f)
                instance.StartCoroutine(PlayDelayed(clip, position, volume, delay));
            else
                AudioSource.PlayClipAtPoint(clip, position, volume);
        }

        static IEnumerator PlayDelayed(AudioClip clip, Vector3 position, float volume, float delay)
        {
            yield return new WaitForSeconds(delay);
            AudioSource.PlayClipAtPoint(clip, position, volume);
        }

        /// <summary>
        /// The music plays at this fraction of the player's music volume.
        /// </summary>
        public static void ReduceMusicVolume(float fraction)
        {
            instance.music_source.volume = Level.GetLocalFile().music_volume * Mathf.Clamp01(fraction);
        }

        public static void RestoreMusicVolume()
        {
            instance.music_source.volume = Level.GetLocalFile().music_volume;
        }
    }
}
