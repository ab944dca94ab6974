/*
 * Stands in for the voice-activity detection library the mod's SpeechCheck hands captures to, which
 * can't be had here. It tells speech from silence by the energy of short frames.
 */
using System;

namespace Vad
{
    /// <summary>
    /// Cuts the samples into 20 ms frames and counts those loud enough to be speech.
    /// </summary>
    public static partial class EnergyVad
    {
        private const float FrameSeconds = 0.02f;

        /// <summary>RMS of a speech frame, in -1..1 samples: about -34 dBFS, well above a quiet room.</summary>
        private const float SpeechRms = 0.02f;

        /// <summary>Speech frames a capture needs: a tenth of a second of voice.</summary>
        private const int MinSpeechFrames = 5;

        /// <summary>Whether the samples hold speech, explained as how many frames held it.</summary>
        public static (bool ContainsSpeech, string Explanation) Check(float[] samples, int sampleRate)
        {
            int frameLength = Math.Max(1, (int)(FrameSeconds * sampleRate));
            int frames = samples.Length / frameLength;
            int speech = 0;
            for (int frame = 0; frame < frames; frame++)
            {
                double energy = 0;
                for (int i = frame * frameLength; i < (frame + 1) * frameLength; i++)
                    energy += samples[i] * samples[i];
                if (Math.Sqrt(energy / frameLength) >= SpeechRms) speech++;
            }

            return (speech >= MinSpeechFrames, $"{speech}/{frames} frames of speech");
        }
    }
}
