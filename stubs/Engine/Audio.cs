// Stand-in for UnityEngine's audio: clips hold their samples, sources keep play state against the clock; nothing is heard.
using System;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        private float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels < 1 || frequency < 1 || lengthSamples < 0) throw new ArgumentException("Invalid AudioClip parameters.");
            // The stream flag is ignored and every clip holds all its samples in memory, whereas
            // Unity streams such a clip.
            var clip = new AudioClip { samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
            clip.name = name;
            Assets.Loaded.Add(clip);
            return clip;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (this.data.Length == 0) return false;
            // Offsets past the end wrap round the sample buffer here instead of failing; an empty
            // clip returns false.
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(offsetSamples * channels + i) % this.data.Length];
            return true;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (this.data.Length == 0) return false;
            for (int i = 0; i < data.Length; i++) this.data[(offsetSamples * channels + i) % this.data.Length] = data[i];
            return true;
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public class AudioSource : Behaviour
    {
        [NonSerialized] private bool playing, paused;
        [NonSerialized] private float position, mark, oneShotEnd = float.NegativeInfinity;
        private AudioClip clipField;

        public AudioClip clip { get => clipField; set { clipField = value; position = 0f; } }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool ignoreListenerPause { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        private bool Held => paused || AudioListener.pause && !ignoreListenerPause;
        private float Advance()
        {
            if (playing && !Held) position += (Time.unscaledTime - mark) * pitch;
            mark = Time.unscaledTime;
            float length = clipField ? clipField.length : 0f;
            if (playing && position >= length) { if (loop && length > 0f) position %= length; else { playing = false; position = 0f; } }
            return position;
        }
        public bool isPlaying { get { Advance(); return (playing && !paused || Time.unscaledTime < oneShotEnd) && isActiveAndEnabled; } }
        public float time { get => Advance(); set { Advance(); position = Mathf.Max(0f, value); } }
        public int timeSamples
        {
            get => clipField ? (int)(time * clipField.frequency) : 0;
            set => time = clipField ? (float)value / clipField.frequency : 0f;
        }

        public void Play()
        {
            if (Advance() > 0f && playing && !paused) position = 0f;
            playing = clipField;
            paused = false;
        }
        /// <summary>A one-shot plays over the source's own clip; the source counts as playing until it ends.</summary>
        public void PlayOneShot(AudioClip clip) { if (clip) oneShotEnd = Mathf.Max(oneShotEnd, Time.unscaledTime + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch))); }
        public void Stop() { playing = paused = false; position = 0f; oneShotEnd = float.NegativeInfinity; }
        public void Pause() { Advance(); paused = true; }
        public void UnPause() { Advance(); paused = false; }

        private void Awake() { if (playOnAwake && clipField) Play(); }
    }
}
