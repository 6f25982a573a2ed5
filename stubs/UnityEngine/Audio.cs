// Stand-in for Unity's audio (AudioSource, AudioClip) as Freeze Ray Plus uses it: clips keep their samples,
// sources record what they play. Not Unity's code; nothing is heard.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AudioClip
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels, n = Mathf.Min(data.Length, this.data.Length - start);
            if (n <= 0) return false;
            System.Array.Copy(data, 0, this.data, start, n);
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels, n = Mathf.Min(data.Length, this.data.Length - start);
            if (n <= 0) return false;
            System.Array.Copy(this.data, start, data, 0, n);
            return true;
        }
    }

    public partial class AudioSource
    {
        // Stand-in only: every Play/PlayOneShot of every source, in order, for tests to read.
        public static readonly List<(AudioSource source, AudioClip clip, float volume, float pitch)> PlayedStandIn =
            new List<(AudioSource, AudioClip, float, float)>();

        bool playing;
        float startedAt;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        // Playing until the clip's length (at this pitch) has passed in game time.
        public bool isPlaying => playing && clip != null &&
            (loop || (Time.time - startedAt) * Mathf.Abs(pitch) < clip.length);

        public void Play()
        {
            playing = true;
            startedAt = Time.time;
            PlayedStandIn.Add((this, clip, volume, pitch));
        }
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => PlayedStandIn.Add((this, clip, volume * volumeScale, pitch));
        public void Stop() => playing = false;
    }
}
