// Stand-in for Unity's AudioClip and AudioSource, written from the game's calls.
// There is no audio device: a played sound prints "sound: NAME" on standard output.
using System;

namespace UnityEngine
{
    public sealed partial class AudioClip : Object
    {
        /// <summary>
        /// Unity makes a clip with the given length, channels and frequency; this stub keeps only
        /// the name.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name };
        }
    }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        internal override void OnEnableHook()
        {
            if (playOnAwake && clip != null) Play();
        }

        internal static void Print(AudioClip clip)
        {
            if (clip == null) return;
            lock (StubEngine.console_lock) {
                Console.Out.WriteLine("sound: " + clip.name);
                Console.Out.Flush();
            }
        }

        public void Play()
        {
            if (!isActiveAndEnabled || clip == null) return;
            Print(clip);
        }
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!isActiveAndEnabled) return;
            Print(clip);
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { Print(clip); }
    }
}
