// Stand-in for Unity's audio: a device that keeps clip, volume, pitch, loop, 3D settings and whether it plays; nothing is
// heard. A source plays on the unscaled clock: a clip that does not loop stops once its length (over the pitch) has
// passed. AudioListener.volume is the master volume.
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public sealed partial class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>A clip of silence (the Player's placeholders are made this way).</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
    }

    public sealed partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public sealed partial class AudioSource : Behaviour
    {
        bool playing;
        float startedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        float Elapsed => (Time.unscaledTime - startedAt) * Mathf.Abs(pitch);

        public bool isPlaying => playing && clip != null && isActiveAndEnabled && (loop || Elapsed < clip.length);

        public void Play() { if (clip == null) return; playing = true; startedAt = Time.unscaledTime; }
        public void Stop() { playing = false; }
    }
}
