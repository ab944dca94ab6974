/*
 * Cuts voice frames into finished captures. RequestCapture arms a capture, and PushFrame fills a
 * reusable buffer from the first talking frame until there has been half a second of silence or
 * six seconds of audio. End then copies the result into a Capture queued for TryTakeCapture. The
 * request flag and the queue are the only state shared across threads; the buffer and the capture
 * fields are touched only from PushFrame and the methods it calls.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using NorveLin.QuavavanFramework.Utils;

namespace NorveLin.Enemies.Whispral
{
    /// <summary>
    /// Records what a player says, and delivers it as a finished capture the next time one is taken.
    ///
    /// A capture runs from the first speech detected after a request and ends once the player has been
    /// silent for half a second or the capture reaches six seconds. Frames that arrive while no capture has
    /// been requested are ignored.
    ///
    /// Frames arrive on the recorder's thread (PushFrame), while requests may come from the game thread —
    /// hence the ConcurrentQueue and the Interlocked request flag.
    /// </summary>
    public sealed class VoiceRecorder
    {
        private Action<string> _logDebug;
        private const float SilenceTimeoutSeconds = 0.5f;
        private const int MaxDurationSeconds = 6;
        private readonly ConcurrentQueue<Capture> _captures;

        /// <summary>1 while a capture has been asked for that no speech has come along to start yet.</summary>
        private int _requested;

        /// <summary>
        /// Reused across captures and sized at MaxDurationSeconds of mono samples; only the first
        /// _length entries hold the current capture.
        /// </summary>
        private float[] _buffer;
        private bool _capturing;
        private int _length;
        private int _sampleRate;
        private int _channels;
        /// <summary>
        /// Unbroken sample frames since the player last talked, compared against _silenceLimit,
        /// which Start sets to half a second at the capture's rate.
        /// </summary>
        private int _silenceLength;
        private int _silenceLimit;

        /// <summary>
        /// What the recorder logs to while capturing; it may be called from any thread.
        /// </summary>
        public VoiceRecorder(Action<string> logDebug)
        {
            _logDebug = logDebug;
            _captures = new ConcurrentQueue<Capture>();
            _buffer = Array.Empty<float>();
        }

        /// <summary>
        /// Asks for a capture to be taken from the next period of speech. Requesting again before the
        /// capture has ended waits for the next one, instead of cutting the first one down.
        /// </summary>
        public void RequestCapture() => Interlocked.Exchange(ref _requested, 1);

        /// <summary>
        /// Looks at one frame of a player's audio, whether they were talking or not. Once a capture has been
        /// asked for, the first frame of speech starts one, and it ends after the configured silence or when
        /// the length runs out.
        /// </summary>
        public void PushFrame(bool isTalking, short[] pcm, int sampleRate, int channels)
        {
            if (!_capturing)
            {
                // Silent frames leave the request armed. The Exchange takes the request atomically
                // on the first talking frame, so a request made from another thread starts exactly
                // one capture.
                if (!isTalking || Interlocked.Exchange(ref _requested, 0) == 0) return;
                Start(sampleRate, channels);
            }

            int frames = Append(pcm);
            // A talking frame resets the silence count, so only trailing silence is left counted
            // when End runs.
            _silenceLength = isTalking ? 0 : _silenceLength + frames;

            // At 48000 Hz, silence ends a capture after 24000 frames, and the 288000-sample buffer
            // caps it at six seconds. The part of the frame that would overfill the buffer is
            // dropped by Append.
            if (_silenceLength >= _silenceLimit || _length == _buffer.Length) End();
        }

        /// <summary>Takes the oldest capture that has ended, if there is one.</summary>
        public bool TryTakeCapture(out Capture capture) => _captures.TryDequeue(out capture);

        /// <summary>
        /// Drops any pending request and any finished capture nobody has taken — called when recording
        /// stops.
        /// </summary>
        public void Clear()
        {
            Interlocked.Exchange(ref _requested, 0);
            // A capture already in progress isn't stopped here; it still ends and is queued.
            _captures.Clear();
        }

        private void Start(int sampleRate, int channels)
        {
            _capturing = true;
            _sampleRate = sampleRate;
            _channels = channels;
            _length = 0;
            _silenceLength = 0;
            // The rate and channel count are fixed here for the whole capture, and later frames
            // are read with them.
            _silenceLimit = (int)(SilenceTimeoutSeconds * sampleRate);

            // Reallocated only when the rate changes, so repeated captures at one rate reuse the
            // buffer.
            if (_buffer.Length != sampleRate * MaxDurationSeconds)
                _buffer = new float[sampleRate * MaxDurationSeconds];

            _logDebug($"Capture started ({sampleRate} Hz, {channels} ch).");
        }

        /// <summary>
        /// Copies one frame of audio into the buffer, and returns how many sample frames it added —
        /// which the silence timeout in PushFrame counts by.
        /// </summary>
        private int Append(short[] pcm)
        {
            // Interleaved frames of one or more channels are averaged into one mono sample each,
            // scaled to the -1..1 range the AudioClip will be built from, and anything beyond the
            // capture's remaining length is simply dropped.
            int frames = Math.Min(pcm.Length / _channels, _buffer.Length - _length);

            // Dividing pcm.Length by the channel count counts whole interleaved frames only, so an
            // incomplete trailing frame is ignored.
            for (int frame = 0; frame < frames; frame++) {
                float sum = 0f;
                for (int channel = 0; channel < _channels; channel++) {
                    sum += pcm[frame * _channels + channel];
                }

                // A stereo frame of 16384 and 0 sums to 16384 and becomes 16384 / 65536 = 0.25.
                _buffer[_length + frame] = sum / (_channels * 32768f);
            }

            _length += frames;
            return frames;
        }

        private void End()
        {
            _capturing = false;

            // An exact-length copy, so the next capture can overwrite the buffer while this one is
            // still queued.
            float[] samples = new float[_length];
            Array.Copy(_buffer, samples, _length);
            // The trailing silence stays in the samples, and its length is recorded alongside
            // them.
            Capture capture = new Capture(new VoiceSample(samples, _sampleRate), _silenceLength);
            _captures.Enqueue(capture);

            _logDebug($"Capture ended: {capture.DurationSeconds:F2} s at {_sampleRate} Hz, " +
            $"{(float)_silenceLength / _sampleRate:F2} s of trailing silence.");
        }
    }

    /// <summary>
    /// A finished capture: its sample, and how much of its tail was silence recorded after the player
    /// stopped talking.
    /// </summary>
    public sealed class Capture
    {
        public Capture(VoiceSample sample, int trailingSilenceLength)
        {
            Sample = sample;
            TrailingSilenceLength = trailingSilenceLength;
        }

        /// <summary>The capture itself, as the samples and rate a player's bank stores.</summary>
        public VoiceSample Sample { get; }

        /// <summary>How many sample frames of the end of the capture were silence.</summary>
        public int TrailingSilenceLength { get; }

        /// <summary>How long the capture lasted, in seconds.</summary>
        public float DurationSeconds => (float)Sample.Samples.Length / Sample.SampleRate;
    }
}
