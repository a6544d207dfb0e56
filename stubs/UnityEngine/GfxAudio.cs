// Stand-in for Unity's AudioClip, AudioSource, AudioLowPassFilter, AudioListener and AudioSettings:
// no sound is made; a clip keeps its samples, a source keeps its settings and knows from the audio
// clock whether (and where) it is playing.
namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1
    }

    public static class AudioSettings
    {
        // The audio clock in seconds; it runs with the frame loop's unscaled time.
        public static double dspTime
        {
            get { return Time.unscaledTime; }
        }
    }

    public static class AudioListener
    {
        public static float volume = 1f;
    }

    public sealed class AudioClip : Object
    {
        private float[] data = new float[0];

        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        public float length
        {
            get { return frequency > 0 ? (float)samples / frequency : 0f; }
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            AudioClip c = new AudioClip();
            c.name = name;
            c.samples = lengthSamples;
            c.channels = channels;
            c.frequency = frequency;
            c.data = new float[lengthSamples * channels];
            return c;
        }

        // Interleaved samples, written from the frame offsetSamples on.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null)
            {
                return false;
            }
            int start = offsetSamples * channels;
            int n = System.Math.Min(data.Length, this.data.Length - start);
            if (n <= 0)
            {
                return false;
            }
            System.Array.Copy(data, 0, this.data, start, n);
            return true;
        }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;

        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        // Audio-clock time at which the clip position was offset seconds (-1: not playing).
        private double startedAt = -1.0;
        private float offset;

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool mute { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public AudioRolloffMode rolloffMode { get; set; }

        public float dopplerLevel { get; set; } = 1f;

        public int priority { get; set; } = 128;

        public float spread { get; set; }

        public float reverbZoneMix { get; set; } = 1f;

        // Seconds into the clip; a looping clip wraps, a finished one stops.
        public float time
        {
            get
            {
                if (startedAt < 0.0 || clip == null || clip.length <= 0f)
                {
                    return offset;
                }
                double t = offset + System.Math.Max(0.0, AudioSettings.dspTime - startedAt) * pitch;
                if (loop)
                {
                    t %= clip.length;
                }
                return (float)System.Math.Min(t, clip.length);
            }
            set
            {
                offset = value;
                if (startedAt >= 0.0)
                {
                    startedAt = System.Math.Max(startedAt, AudioSettings.dspTime);
                }
            }
        }

        public bool isPlaying
        {
            get
            {
                if (startedAt < 0.0 || clip == null)
                {
                    return false;
                }
                if (loop || pitch <= 0f)
                {
                    return true;
                }
                return offset + (AudioSettings.dspTime - startedAt) * pitch < clip.length;
            }
        }

        public void Play()
        {
            startedAt = AudioSettings.dspTime;
        }

        // Starts at the given audio-clock time.
        public void PlayScheduled(double time)
        {
            startedAt = System.Math.Max(time, AudioSettings.dspTime);
        }

        public void Stop()
        {
            startedAt = -1.0;
            offset = 0f;
        }

        // A one-shot plays over whatever the source is doing and is not tracked by it; with no
        // sound output there is nothing more to do.
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }
    }
}
