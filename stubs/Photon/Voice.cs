/*
 * Stand-in for Photon Voice (Photon.Voice): the local microphone's outgoing voice. The host calls
 * LocalVoiceFramed<short>.PushDataAsync with each frame; there is no encoder or network behind it here.
 */
using System.Runtime.CompilerServices;

namespace Photon.Voice
{
    /// <summary>The format of a voice stream.</summary>
    public partial struct VoiceInfo
    {
        public int SamplingRate { get; set; }
        public int Channels { get; set; }

        /// <summary>Samples per channel in one frame.</summary>
        public int FrameDurationSamples { get; set; }
    }

    /// <summary>An outgoing voice of the local client.</summary>
    public partial class LocalVoice
    {
        public VoiceInfo Info { get; set; }
    }

    /// <summary>An outgoing voice fed frame by frame.</summary>
    public partial class LocalVoiceFramed<T> : LocalVoice
    {
        /// <summary>Queues a frame for the encoder, which the stand-in does not have: the frame goes no further.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PushDataAsync(T[] buf)
        {
        }
    }
}
