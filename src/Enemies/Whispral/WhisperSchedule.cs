using System;

namespace NorveLin.Enemies.Whispral;

/// <summary>
/// Decides, each frame, how loud the Hallucination's whisper should be - and when
/// the occasional long silence falls away. Time- and RNG-driven, so it is kept
/// free of any game object and is testable with a fake clock.
/// </summary>
internal sealed class WhisperSchedule {
    private enum Phase { Idle, Playing, Releasing, Silent }

    internal const float MinSilence = 8f;

    internal const float MaxSilence = 15f;

    /// <summary>Full volume is only reached this long after the sound starts.</summary>
    internal const float FadeIn = 1f;

    /// <summary>The sound fades out over its own last moments, rather than cutting.</summary>
    internal const float FadeOut = 1.5f;

    /// <summary>How fast the end-of-haunt release fades back to silence.</summary>
    internal const float ReleaseFade = 1f;

    public enum Side { Left, Right, Behind, LeftEar, RightEar }

    public enum Step {
        None,
        Start, // a play just began: play `LastSide` with `Volume`
        End,   // the sound finished on its own
        Release, // haunted ended mid-sound
    }

    private static readonly int SideCount = Enum.GetValues(typeof(Side)).Length;
    private readonly Func<float> _roll;
    private bool _hasPlayed;
    private float _length;

    private Phase _phase = Phase.Idle;
    private float _releaseFrom;
    private float _releaseStart;
    private float _silenceEnd;
    private float _start;

    public WhisperSchedule(Func<float> roll) => _roll = roll;

    /// <summary>Which side the sound being played right now is on.</summary>
    public Side LastSide { get; private set; }

    /// <summary>The target volume to apply this frame, in [0, 1].</summary>
    public float Volume { get; private set; }

    public bool IsPlaying => _phase is Phase.Playing or Phase.Releasing;

    /// <summary>True while <see cref="Step.Release"/> is still ramping <see cref="Volume"/> down.</summary>
    public bool IsReleasing => _phase == Phase.Releasing;

    public float FadeLength { get; private set; }
    public float SilenceLeft { get; private set; }

    public Step Update(float time, bool haunted) {
        switch (_phase) {
            case Phase.Idle:
                return haunted ? Begin(time) : Step.None;

            case Phase.Silent:
                if (!haunted) {
                    _phase = Phase.Idle;
                    return Step.None;
                }

                SilenceLeft = _silenceEnd - time;
                return SilenceLeft <= 0f ? Begin(time) : Step.None;

            case Phase.Playing: {
                var elapsed = time - _start;
                if (elapsed >= _length) {
                    Volume = 0f;
                    FadeLength = Math.Min(FadeOut, _length);
                    SilenceLeft = MinSilence + ((MaxSilence - MinSilence) * _roll());
                    _silenceEnd = time + SilenceLeft;
                    _phase = Phase.Silent;
                    return Step.End;
                }

                Volume = Envelope(elapsed);
                if (!haunted) {
                    _releaseFrom = Volume;
                    _releaseStart = time;
                    _phase = Phase.Releasing;
                }

                return Step.None;
            }

            case Phase.Releasing: {
                var releaseElapsed = time - _releaseStart;
                if (releaseElapsed >= ReleaseFade || (time - _start) >= _length) {
                    Volume = 0f;
                    FadeLength = releaseElapsed;
                    _phase = Phase.Idle;
                    return Step.Release;
                }

                Volume = _releaseFrom * (1f - (releaseElapsed / ReleaseFade));
                return Step.None;
            }

            default:
                throw new InvalidOperationException($"Unknown phase {_phase}");
        }
    }

    /// <summary>
    /// The (x, up, z) displacement, in local units, of each <see cref="Side"/>.
    /// </summary>
    public static (float X, float Up, float Z) Offset(Side side) => side switch {
        Side.Left => (-0.35f, 0f, 0.35f),
        Side.Right => (0.35f, 0f, 0.35f),
        Side.Behind => (0f, 0f, -0.5f),
        Side.LeftEar => (-0.3f, 0f, 0f),
        Side.RightEar => (0.3f, 0f, 0f),
        _ => throw new ArgumentOutOfRangeException(nameof(side), side, null)
    };

    private Step Begin(float time) {
        LastSide = NextSide();
        _hasPlayed = true;
        _start = time;
        _length = float.PositiveInfinity; // unknown until Started() reports it
        Volume = 0f;
        _phase = Phase.Playing;
        return Step.Start;
    }

    /// <summary>
    /// Uniform over all sides for the first pick; afterwards uniform over the other
    /// sides, so the same side never plays twice in a row.
    /// </summary>
    private Side NextSide() {
        if (!_hasPlayed) {
            return (Side)Pick(SideCount);
        }

        var pick = Pick(SideCount - 1);
        return pick < (int)LastSide ? (Side)pick : (Side)(pick + 1);
    }

    /// <summary>
    /// Maps roll() ∈ [0, 1) onto 0..count-1. Uniform across the range; the
    /// `Math.Min` clamp is a guard against a random source returning exactly 1.0.
    /// </summary>
    private int Pick(int count) => Math.Min((int)(_roll() * count), count - 1);

    private float Envelope(float elapsed) => Math.Clamp(
        Math.Min(elapsed / FadeIn, (_length - elapsed) / FadeOut),
        0f,
        1f);

    /// <summary>
    /// The arriving sound, once its clip length is known. Does NOT change the phase,
    /// so if haunted ended while we were waiting it releases on the next Update.
    /// </summary>
    public void Started(float soundLength) => _length = soundLength;
}
