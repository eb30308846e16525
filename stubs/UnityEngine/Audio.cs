// Stand-in for Unity's AudioClip and AudioSource, written from the game's calls.
// There is no audio device: a played sound prints "sound: NAME" on standard output.
using System;

namespace UnityEngine
{
    public sealed partial class AudioClip : Object
    {
        int samples, frequency;
        internal float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
        }
    }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        [NonSerialized] float play_start = float.NegativeInfinity;
        [NonSerialized] bool playing;

        internal bool isPlaying => playing && clip != null && (loop || Time.unscaledTime - play_start < clip.length);

        internal override void OnEnableHook()
        {
            if (playOnAwake && clip != null) Play();
        }
        internal override void OnDisableHook() { playing = false; }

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
            playing = true;
            play_start = Time.unscaledTime;
            Print(clip);
        }
        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!isActiveAndEnabled) return;
            Print(clip);
        }
        public void Stop() { playing = false; }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { Print(clip); }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { Print(clip); }
    }
}
