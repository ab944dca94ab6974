/*
 * Plays the local player's Whispers from a lazily created instance that survives scene loads.
 * Begin and End only set or clear the haunted flag. Each frame, Update passes the time and that
 * flag to the WhisperSchedule and acts on the step it returns. On Start, Play picks a clip, places
 * it beside the camera on the drawn side, and reports the clip's playing time back through
 * Started. On Release, the source is destroyed. While a source exists, the schedule volume times
 * 0.35 is pushed to it every frame.
 */
using UnityEngine;
using NorveLin.QuavavanFramework;

namespace NorveLin.Enemies.Whispral {
/// <summary>
/// Plays the Whispers heard by the local player while Haunted, following a
/// <see cref="WhisperSchedule"/>. One per client, kept across scenes.
/// </summary>
public sealed class Whispers : MonoBehaviour
{
    private static readonly QuavavanLogger LOG = QuavavanLogger.Create<Whispers>(false);

    /// <summary>
    /// The `!_local` checks use Unity's null, so a destroyed instance counts as missing and is
    /// recreated.
    /// </summary>
    private static Whispers? _local;

    private const float WhisperVolume = 0.35f;

    private readonly WhisperSchedule _schedule = new WhisperSchedule(() => Random.value);

    /// <summary>
    /// The single clip slot is refilled on every Play; the real volume is set each frame in Update.
    /// </summary>
    private readonly Sound _sound = new Sound
    {
        Sounds = new AudioClip[1],
        Volume = 0f,
        VolumeRandom = 0f,
        Pitch = 1f,
        PitchRandom = 0.1f,
        Doppler = 0f
    };

    private bool _haunted;
    private float _hauntedSince;
    /// <summary>
    /// This is null until the first Whisper of the current Haunting ends, and is used only for the
    /// gap in the start log.
    /// </summary>
    private float? _lastEnd;
    private string _victimName = "";
    private AudioLowPassLogic? _lowPass;
    private AudioSource? _source;

    public static Whispers Local
    {
        get
        {
            if (!_local)
            {
                var gameObject = new GameObject("Whispers");
                DontDestroyOnLoad(gameObject);
                _local = gameObject.AddComponent<Whispers>();
            }
            return _local!;
        }
    }

    /// What the local Whispers are doing right now, for debugging.
    public static string Summary
    {
        get
        {
            // This reports "not Haunted" only when the flag is cleared and nothing is still
            // playing or fading out.
            if (!_local || !_local!._haunted && !_local._schedule.IsPlaying)
            {
                return "not Haunted";
            }

            var schedule = _local._schedule;
            if (!schedule.IsPlaying)
            {
                return $"silence, next Whisper in {schedule.SilenceLeft:F1} s";
            }

            return $"{SoundName(_local._sound)} from the {schedule.LastSide}, volume {schedule.Volume:F2}"
                + (schedule.IsReleasing ? ", released" : "");
        }
    }

    private string WhisperName =>
        $"Whisper {SoundName(_sound)} from the {_schedule.LastSide} of {_victimName}";

    private void Update()
    {
        // With no clips, the schedule is not advanced at all, so its silence does not count down.
        if (HallucinationPrefabLoader.WhisperSounds.Length == 0)
        {
            return;
        }

        // The schedule sees the haunted flag every frame, which is how End leads to a Release
        // step.
        switch (_schedule.Update(Time.time, _haunted))
        {
            case WhisperSchedule.Step.Start:
                Play();
                break;
            case WhisperSchedule.Step.End:
                // Unlike Release, a natural end leaves the source in place; it is replaced on the
                // next Play.
                _lastEnd = Time.time;
                LOG.Debug(
                    $"{WhisperName} ended on its own, faded out over {_schedule.FadeLength:F2} s; silence of {_schedule.SilenceLeft:F1} s drawn");
                break;
            case WhisperSchedule.Step.Release:
                LOG.Debug(
                    $"{WhisperName} released by the end of the Haunting, faded out over {_schedule.FadeLength:F2} s");
                StopSource();
                break;
        }

        if (!_source)
        {
            return;
        }

        // For example, a schedule volume of 0.5 gives 0.175.
        var volume = WhisperVolume * _schedule.Volume;
        // When the source carries AudioLowPassLogic, the volume is set through that component
        // instead of on the source.
        if (_lowPass)
        {
            _lowPass!.Volume = volume;
            return;
        }
        _source!.volume = volume;
    }

    private void OnDestroy()
    {
        StopSource();
    }

    /// <summary>
    /// The local player becomes Haunted: Whispers start after a silence.
    /// </summary>
    public void Begin(PlayerAvatar victim)
    {
        _victimName = victim.playerName;
        _haunted = true;
        _hauntedSince = Time.time;
        // Clearing this stops the first Whisper of a new Haunting from reporting a gap back to the
        // previous Haunting.
        _lastEnd = null;
        if (HallucinationPrefabLoader.WhisperSounds.Length == 0)
        {
            LOG.Warning($"No Whisper sound in the bundle: {_victimName} hears no Whisper.");
        }
    }

    /// <summary>
    /// The Haunting ends; the schedule decides what becomes of the Whisper playing.
    /// </summary>
    public void End()
    {
        _haunted = false;
    }

    /// Plays a random Whisper sound on the side the schedule drew, relative to
    /// the camera.
    private void Play()
    {
        var sounds = HallucinationPrefabLoader.WhisperSounds;
        _sound.Sounds[0] = sounds[Random.Range(0, sounds.Length)];

        var (x, y, z) = WhisperSchedule.Offset(_schedule.LastSide);
        var camera = Camera.main;
        _source = camera
            ? _sound.Play(camera.transform, camera.transform.TransformPoint(new Vector3(x, y, z)), 1f, 1f, 1f, 1f)
            : null;
        if (!_source)
        {
            LOG.Warning($"{WhisperName} failed to play: no camera or no audio source.");
            // Reporting a length of zero keeps the schedule from waiting on a sound that never
            // plays.
            _schedule.Started(0f);
            return;
        }

        _lowPass = _source!.GetComponent<AudioLowPassLogic>();
        // The playing time is the clip length divided by pitch: a 3 s clip at pitch 1.1 lasts
        // about 2.73 s.
        _schedule.Started(_source.clip.length / _source.pitch);

        if (_lastEnd.HasValue)
        {
            LOG.Debug(
                $"{WhisperName} starts, {Time.time - _hauntedSince:F1} s into the Haunting, {Time.time - _lastEnd.Value:F1} s after the previous one ended");
            return;
        }
        LOG.Debug($"{WhisperName} starts, {Time.time - _hauntedSince:F1} s into the Haunting");
    }

    private void StopSource()
    {
        if (_source)
        {
            // This destroys the whole GameObject that holds the source, not just the AudioSource.
            Destroy(_source!.gameObject);
        }
        _source = null;
        _lowPass = null;
    }

    private static string SoundName(Sound sound)
    {
        // This returns "none" when no clip is in the slot yet, since Unity's null check on the
        // clip fails.
        return sound.Sounds[0] ? sound.Sounds[0].name : "none";
    }
}
}
