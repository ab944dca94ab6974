/*
 * Works out the sample rate and channel count of a frame pushed to Photon Voice. The frame itself is
 * bare samples; the encoder's VoiceInfo knows the rate and how many samples one channel has per frame.
 */
using Photon.Voice;

namespace NorveLin.Enemies.Whispral
{
    public static class VoiceFormatResolver
    {
        /// <summary>
        /// The voice's sampling rate, and the channel count as the frame's length over one channel's
        /// samples per frame: a 1920-sample frame at 960 samples per channel is stereo.
        /// </summary>
        public static (int SampleRate, int Channels) Resolve(LocalVoiceFramed<short> voice, int frameLength) =>
            (voice.Info.SamplingRate, frameLength / voice.Info.FrameDurationSamples);
    }
}
