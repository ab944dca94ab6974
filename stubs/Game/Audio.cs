// Stand-in for the game's sound classes: Sound (clips played on a new emitter, or on its own Source),
// the Materials that play the sound of a step or a slide, and the low-pass logic that drives a
// source's volume. Only what the mod and the example use; the game's own code is not available here.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

/// <summary>A sound: one of its clips, played at a point or following a transform.</summary>
[Serializable]
public partial class Sound
{
    public AudioClip[] Sounds = Array.Empty<AudioClip>();

    /// <summary>The source it plays on; unset, each play gets a new emitter.</summary>
    public AudioSource Source;

    public float Volume = 0.5f;
    public float VolumeRandom;
    public float Pitch = 1f;
    public float PitchRandom;
    public float Doppler = 1f;
    public float SpatialBlend = 1f;
    public float MinDistance = 1f;
    public float MaxDistance = 30f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float pitchMultiplier = 1f,
        float minDistanceMultiplier = 1f, float maxDistanceMultiplier = 1f) =>
        PlayAt(null, position, volumeMultiplier, pitchMultiplier, minDistanceMultiplier, maxDistanceMultiplier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource Play(Transform followTarget, float volumeMultiplier = 1f, float pitchMultiplier = 1f,
        float minDistanceMultiplier = 1f, float maxDistanceMultiplier = 1f) =>
        PlayAt(followTarget, followTarget.position, volumeMultiplier, pitchMultiplier, minDistanceMultiplier, maxDistanceMultiplier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource Play(Transform followTarget, Vector3 position, float volumeMultiplier = 1f, float pitchMultiplier = 1f,
        float minDistanceMultiplier = 1f, float maxDistanceMultiplier = 1f) =>
        PlayAt(followTarget, position, volumeMultiplier, pitchMultiplier, minDistanceMultiplier, maxDistanceMultiplier);

    /// <summary>A random clip on the Source or on a new emitter at the position (under the follow target, if any),
    /// which goes once the clip is over; null without a clip.</summary>
    private AudioSource PlayAt(Transform followTarget, Vector3 position, float volumeMultiplier, float pitchMultiplier,
        float minDistanceMultiplier, float maxDistanceMultiplier)
    {
        AudioClip clip = Sounds.Length > 0 ? Sounds[Random.Range(0, Sounds.Length)] : null;
        if (!clip) return null;

        AudioSource source = Source;
        if (!source)
        {
            var emitter = new GameObject("Sound " + clip.name);
            emitter.transform.position = position;
            if (followTarget) emitter.transform.SetParent(followTarget, true);
            source = emitter.AddComponent<AudioSource>();
        }

        source.clip = clip;
        source.volume = (Volume + Random.Range(-VolumeRandom, VolumeRandom)) * volumeMultiplier;
        source.pitch = (Pitch + Random.Range(-PitchRandom, PitchRandom)) * pitchMultiplier;
        source.dopplerLevel = Doppler;
        source.spatialBlend = SpatialBlend;
        source.minDistance = MinDistance * minDistanceMultiplier;
        source.maxDistance = MaxDistance * maxDistanceMultiplier;
        source.Play();

        if (source != Source)
        {
            var lowPass = source.gameObject.AddComponent<AudioLowPassLogic>();
            lowPass.Fetch = true;
            lowPass.Setup();
            Object.Destroy(source.gameObject, clip.length / source.pitch);
        }
        return source;
    }
}

/// <summary>The sounds of what touches the floor: steps and slides, by weight.</summary>
public partial class Materials : MonoBehaviour
{
    public enum SoundType
    {
        Light,
        Medium,
        Heavy
    }

    public enum HostType
    {
        LocalPlayer,
        OtherPlayer,
        Enemy
    }

    /// <summary>What touches the floor: a player's feet, an enemy's, an object.</summary>
    [Serializable]
    public partial class MaterialTrigger { }

    public static Materials Instance;

    public Sound footstepLight = new();
    public Sound footstepMedium = new();
    public Sound footstepHeavy = new();
    public Sound slide = new();

    private AudioSource _slideLoop;

    private void Awake() => Instance = this;

    /// <summary>The step of that weight, heard at the position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Impulse(Vector3 position, Vector3 rotation, SoundType soundType, bool footstep, bool footstepParticles,
        MaterialTrigger materialTrigger, HostType hostType)
    {
        Sound sound = soundType switch
        {
            SoundType.Light => footstepLight,
            SoundType.Medium => footstepMedium,
            _ => footstepHeavy
        };
        sound.Play(position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Slide(Vector3 position, MaterialTrigger materialTrigger, HostType hostType) => slide.Play(position);

    /// <summary>A slide that goes on: one sound kept playing, moved to the position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlideLoop(Vector3 position, MaterialTrigger materialTrigger, HostType hostType)
    {
        if (_slideLoop && _slideLoop.isPlaying)
            _slideLoop.transform.position = position;
        else
            _slideLoop = slide.Play(position);
    }
}

/// <summary>Drives its source's volume; a muffled source would be filtered, but nothing stands in the way here.</summary>
public partial class AudioLowPassLogic : MonoBehaviour
{
    public bool ForceStart;
    public bool AlwaysActive;

    /// <summary>Whether Setup takes the volume from the source.</summary>
    public bool Fetch;

    public float Volume;

    private AudioSource _source;

    public void Setup()
    {
        _source = GetComponent<AudioSource>();
        if (Fetch) Volume = _source.volume;
    }

    private void Update()
    {
        if (_source) _source.volume = Volume;
    }
}
