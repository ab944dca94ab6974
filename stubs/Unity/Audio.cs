/*
 * Stand-in for Unity's engine audio (UnityEngine, UnityEngine.Audio): clips hold their samples, and a
 * playing source advances through its clip on the engine clock. Nothing sounds.
 */
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed partial class AudioClip : Object
    {
        private float[] _data;

        private AudioClip() { }

        /// <summary>Sample frames per channel.</summary>
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        /// <summary>Writes interleaved samples from the frame offsetSamples on, wrapping round at the end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) _data[(offsetSamples * channels + i) % _data.Length] = data[i];
            return true;
        }

        internal float Sample(int frame, int channel) => frame >= 0 && frame < samples ? _data[frame * channels + channel] : 0f;
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public sealed partial class AudioSource : Behaviour
    {
        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>The playing position in the clip, in seconds.</summary>
        public float time { get; set; }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[type] = curve;

        /// <summary>Plays the clip from its start.</summary>
        public void Play()
        {
            time = 0f;
            isPlaying = clip != null;
        }

        public void Stop()
        {
            isPlaying = false;
            time = 0f;
        }

        /// <summary>Advances through the clip on the engine clock, stopping at its end.</summary>
        private void Update()
        {
            if (!isPlaying) return;
            time += Time.deltaTime * pitch;
            if (clip == null || time >= clip.length) Stop();
        }

        /// <summary>The last samples of the channel played up to now, times the volume; silence when muted or stopped.</summary>
        public void GetOutputData(float[] samples, int channel)
        {
            bool heard = isPlaying && !mute && clip != null;
            int end = heard ? (int)(time * clip.frequency) : 0;
            for (int i = 0; i < samples.Length; i++)
                samples[i] = heard ? clip.Sample(end - samples.Length + i, channel) * volume : 0f;
        }
    }

    public sealed partial class AudioLowPassFilter : Behaviour { }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object { }
}
