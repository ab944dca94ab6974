/*
 * The filters a Voice Sample goes through before a Hallucination speaks it. Each takes mono samples
 * in -1..1 and returns a new array, leaving the sample as the bank gave it.
 */
using System;

namespace NorveLin.Enemies.Whispral
{
    /// <summary>
    /// Pure audio filters on mono float samples.
    /// </summary>
    public static class AudioFilters
    {
        /// <summary>The carrier the alien voice is multiplied by: low enough to be heard as a warble.</summary>
        private const float AlienCarrierHz = 30f;

        private const float PaddingSeconds = 0.5f;
        private const float FadeSeconds = 0.02f;

        /// <summary>
        /// A one-pole low-pass: dulls the voice above <paramref name="cutoffHz"/>, as a voice heard over a
        /// radio or through a wall.
        /// </summary>
        public static float[] ApplyLowPassFilter(float[] samples, int sampleRate, float cutoffHz)
        {
            float dt = 1f / sampleRate;
            float alpha = dt / (1f / (2f * MathF.PI * cutoffHz) + dt);
            var result = new float[samples.Length];
            float previous = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                previous += alpha * (samples[i] - previous);
                result[i] = previous;
            }

            return result;
        }

        /// <summary>
        /// Resamples by <paramref name="factor"/>, played back at the same rate: 0.5 is an octave lower and
        /// twice as long, 1.2 higher and shorter. Samples in between are read by linear interpolation.
        /// </summary>
        public static float[] ApplyPitchShift(float[] samples, float factor)
        {
            var result = new float[(int)(samples.Length / factor)];
            for (int i = 0; i < result.Length; i++)
            {
                float position = i * factor;
                int index = (int)position;
                float next = index + 1 < samples.Length ? samples[index + 1] : samples[index];
                result[i] = samples[index] + (next - samples[index]) * (position - index);
            }

            return result;
        }

        /// <summary>
        /// A ring modulation: the voice multiplied by a low sine, which keeps the words but makes them metallic.
        /// </summary>
        public static float[] ApplyAlienFilter(float[] samples, int sampleRate)
        {
            var result = new float[samples.Length];
            float step = 2f * MathF.PI * AlienCarrierHz / sampleRate;
            for (int i = 0; i < samples.Length; i++)
                result[i] = samples[i] * MathF.Sin(step * i);

            return result;
        }

        /// <summary>
        /// Half a second of silence before and after the voice, which the emitter's start and end margins
        /// count on, and short fades at the voice's edges so that it neither starts nor stops with a click.
        /// </summary>
        public static float[] ApplyFadeAndPadding(float[] samples, int sampleRate)
        {
            int padding = (int)(PaddingSeconds * sampleRate);
            int fade = Math.Max(1, Math.Min((int)(FadeSeconds * sampleRate), samples.Length / 2));
            var result = new float[padding + samples.Length + padding];
            for (int i = 0; i < samples.Length; i++)
            {
                float gain = Math.Min(1f, Math.Min(i, samples.Length - 1 - i) / (float)fade);
                result[padding + i] = samples[i] * gain;
            }

            return result;
        }
    }
}
