using UnityEngine;
using NorveLin.QuavavanFramework;

namespace NorveLin.Enemies.Whispral;

/// <summary>
/// Nameplate for Hallucination that appears separately from the model
/// </summary>
public sealed class HallucinationNameplate : MonoBehaviour
{
    private static readonly QuavavanLogger LOG = QuavavanLogger.Create<HallucinationNameplate>();

    // Configuration constants
    private const float NameplateHeight = 1.9f;
    private const float MaxVisibleDistance = 8f;
    private const float FadeSpeed = 25f;
    private const float MinFontSize = 8f;
    private const float MaxFontSize = 20f;

    // Upper limit of the nameplate's opacity
    private const float PeakAlpha = .2f;

    private Transform _controllerTransform;
    private HallucinationGaze _gaze;
    private WorldSpaceUIPlayerName _nameplate;
    private PlayerAvatar _imitatedPlayer;

    bool _wasVisible;

    internal void Initialize(Transform controllerTransform, PlayerAvatar imitatedPlayer, HallucinationGaze gaze)
    {
        _controllerTransform = controllerTransform;
        _imitatedPlayer = imitatedPlayer;
        _gaze = gaze;
        CreateNameplate();
    }

    public void UpdateNameplate()
    {
        if (_nameplate == null || _controllerTransform == null || Camera.main == null)
            return;

        // Calculate nameplate position (fixed height above controller)
        Vector3 nameplatePosition = _controllerTransform.position + Vector3.up * NameplateHeight;

        // Get camera position
        Vector3 cameraPosition = Camera.main.transform.position;

        // Calculate distance
        float distance = Vector3.Distance(nameplatePosition, cameraPosition);

        string visiblePart = _gaze.VisiblePart;
        bool visibleNow = visiblePart is not null;

        // transitions logged once (per-frame polling)
        if (visibleNow != _wasVisible)
        {
            LOG.Debug($"Nameplate of the Hallucination of {_imitatedPlayer.playerName} {(visibleNow ? $"shown, {visiblePart} visible" : "hidden")}");
            _wasVisible = visibleNow;
        }

        // Fades in only while the hallucination is visible, stronger when closer
        float peak = Mathf.Clamp01(1f - (distance / MaxVisibleDistance));
        float targetAlpha = visibleNow ? peak * PeakAlpha : 0f;

        // Apply smooth fade
        Color currentColor = _nameplate.text.color;
        float lerpedAlpha = Mathf.Lerp(currentColor.a, targetAlpha, Time.deltaTime * FadeSpeed);
        _nameplate.text.color = new Color(1f, 1f, 1f, lerpedAlpha);

        // Update UI position
        Vector3 uiPosition = SemiFunc.UIWorldToCanvasPosition(nameplatePosition);
        RectTransform uiTransform = _nameplate.GetComponent<RectTransform>();
        if (uiTransform != null)
        {
            uiTransform.anchoredPosition = uiPosition;
        }

        // Dynamic font sizing based on distance
        _nameplate.text.fontSize = Mathf.Clamp(MaxFontSize - distance, MinFontSize, MaxFontSize);
    }

    private void CreateNameplate()
    {
        // Check if we have the required components
        if (_imitatedPlayer == null || WorldSpaceUIParent.instance == null)
            return;

        // Get the original nameplate prefab from the game
        var nameplatePrefab = WorldSpaceUIParent.instance.playerNamePrefab;
        if (nameplatePrefab == null)
            return;

        // Instantiate as a child of the UI parent
        var nameplateObject = Instantiate(nameplatePrefab, WorldSpaceUIParent.instance.transform);

        // Get the WorldSpaceUIPlayerName component
        _nameplate = nameplateObject.GetComponent<WorldSpaceUIPlayerName>();
        if (_nameplate != null)
        {
            // Disabled so that UpdateNameplate alone drives it
            _nameplate.enabled = false;

            // Set the displayed name
            _nameplate.text.text = _imitatedPlayer.playerName;
        }
    }

    private void OnDestroy()
    {
        if (_nameplate != null)
        {
            Destroy(_nameplate.gameObject);
        }
    }
}
