// Stand-in for the game's camera effects: the aim and zoom overrides of the local camera, its glitch,
// its shakes and the post-processing overrides. Each override holds for its time unless renewed, the
// highest priority winning. Only what the mod and the example use; the game's own code is not available here.
using UnityEngine;

/// <summary>Turns the local camera toward a point for a while.</summary>
public partial class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;

    public bool AimTargetActive;

    private Vector3 _target;
    private float _time;
    private float _speed;
    private int _priority;
    private GameObject _requester;

    private void Awake() => Instance = this;

    public void AimTargetSet(Vector3 position, float time, float speed, GameObject obj, int priority)
    {
        if (AimTargetActive && priority < _priority) return;
        AimTargetActive = true;
        (_target, _time, _speed, _priority, _requester) = (position, time, speed, priority, obj);
    }

    private void Update()
    {
        if (!AimTargetActive) return;
        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(_target - transform.position),
            _speed * Time.deltaTime);
        _time -= Time.deltaTime;
        if (_time <= 0f || !_requester) AimTargetActive = false;
    }
}

/// <summary>The local camera's field of view: the player's own, or an override eased in and out.</summary>
public partial class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;

    public float playerZoomDefault = 70f;
    public float zoomFinal;
    public bool OverrideActive;

    private Camera _camera;
    private float _zoom;
    private float _time;
    private float _speedIn;
    private float _speedOut;
    private int _priority;
    private GameObject _requester;

    private void Awake()
    {
        Instance = this;
        _camera = GetComponentInChildren<Camera>();
        if (_camera) playerZoomDefault = _camera.fieldOfView;
        zoomFinal = playerZoomDefault;
    }

    public void OverrideZoomSet(float zoom, float time, float speedIn, float speedOut, GameObject obj, int priority)
    {
        if (OverrideActive && priority < _priority) return;
        OverrideActive = true;
        (_zoom, _time, _speedIn, _speedOut, _priority, _requester) = (zoom, time, speedIn, speedOut, priority, obj);
    }

    private void Update()
    {
        if (OverrideActive)
        {
            _time -= Time.deltaTime;
            if (_time <= 0f || !_requester) OverrideActive = false;
        }

        zoomFinal = OverrideActive
            ? Mathf.Lerp(zoomFinal, _zoom, _speedIn * Time.deltaTime)
            : Mathf.Lerp(zoomFinal, playerZoomDefault, _speedOut * Time.deltaTime);
        if (_camera) _camera.fieldOfView = zoomFinal;
    }
}

/// <summary>The glitch drawn over the local camera.</summary>
public partial class CameraGlitch : MonoBehaviour
{
    public static CameraGlitch Instance;

    public float shortDuration = 0.2f;

    /// <summary>Seconds of glitch left.</summary>
    public float glitchTimer;

    private void Awake() => Instance = this;

    public void PlayShort() => glitchTimer = Mathf.Max(glitchTimer, shortDuration);

    private void Update() => glitchTimer = Mathf.Max(glitchTimer - Time.deltaTime, 0f);
}

/// <summary>A shake of the local camera: the strongest one asked for, for the longest time asked for.</summary>
public partial class CameraShake : MonoBehaviour
{
    public float strength;
    public float timer;

    public void Shake(float time, float strength)
    {
        this.strength = timer > 0f ? Mathf.Max(this.strength, strength) : strength;
        timer = Mathf.Max(timer, time);
    }

    private void Update()
    {
        timer = Mathf.Max(timer - Time.deltaTime, 0f);
        if (timer == 0f) strength = 0f;
    }
}

/// <summary>The screen's post-processing: the overrides laid over it, as last asked for.</summary>
public partial class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;

    public Color vignetteColor;
    public float vignetteStarting;
    public float saturationOverride;
    public float contrastOverride;

    private void Awake() => Instance = this;

    public void VignetteOverride(Color color, float duration, float rotationSpeed, float scaleRate, float starting,
        float lerpSpeed, GameObject obj) => (vignetteColor, vignetteStarting) = (color, starting);

    public void SaturationOverride(float amount, float speedIn, float speedOut, float time, GameObject obj) =>
        saturationOverride = amount;

    public void ContrastOverride(float amount, float speedIn, float speedOut, float time, GameObject obj) =>
        contrastOverride = amount;
}
