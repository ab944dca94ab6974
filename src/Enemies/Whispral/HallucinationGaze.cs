using System;
using UnityEngine;
using NorveLin.QuavavanFramework;
using Object = UnityEngine.Object;

namespace NorveLin.Enemies.Whispral;

/// <summary>
/// Whether the main camera has the Hallucination in sight: inside its cone, closer than 30 m, with
/// the head or the chest in a clear line from the camera.
/// </summary>
internal sealed class HallucinationGaze
{
    private static readonly QuavavanLogger LOG = QuavavanLogger.Create<HallucinationGaze>(false);

    /// <summary>The cone and the reach of the camera's view.</summary>
    private const float MaxAngle = 50f;
    private const float MaxDistance = 30f;
    private static readonly float MinDot = Mathf.Cos(MaxAngle * Mathf.Deg2Rad);
    private static int? _obstructionMask;

    private readonly Transform _chest;
    private readonly Transform _controller;
    private readonly Transform _head;
    private readonly string _name;
    private readonly Transform _root;

    // For the log: Update comes every frame, a line only when this changes.
    private string _sight = OutOfView;

    public HallucinationGaze(Transform root, Transform controller, Transform head, Transform chest, string name)
    {
        _root = root;
        _controller = controller;
        _head = head;
        _chest = chest;
        _name = name;
    }

    private static int ObstructionMask =>
        _obstructionMask ??= (int)SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("Player");

    /// <summary>On while the camera sees the Hallucination's head or chest within its view.</summary>
    public bool IsOn { get; private set; }

    /// <summary>Which part of the Hallucination has a clear line from the camera: "head" or "chest", or null.</summary>
    public string? VisiblePart { get; private set; }

    private const string OutOfView = "out of view";
    private const string Hidden = "hidden";
    private const string Head = "head";
    private const string Chest = "chest";

    public void Update()
    {
        Camera? camera = Camera.main;
        VisiblePart = camera != null ? FindVisiblePart(camera.transform.position) : null;

        string phase = camera != null && IsInView(camera.transform)
            ? VisiblePart ?? Hidden
            : OutOfView;

        if (phase != _sight)
        {
            LOG.Debug($"Gaze on the Hallucination of {_name}: {phase}");
            _sight = phase;
        }

        IsOn = phase == Head || phase == Chest;
    }

    /// <remarks>The head first, the chest second.</remarks>
    private string? FindVisiblePart(Vector3 eye)
    {
        if (_head != null && CanSee(eye, _head.position))
            return Head;
        if (_chest != null && CanSee(eye, _chest.position))
            return Chest;
        return null;
    }

    private bool IsInView(Transform camera)
    {
        Vector3 toController = _controller.position + Vector3.up - camera.position;
        float distance = toController.magnitude;
        return distance <= MaxDistance && Vector3.Dot(camera.forward, toController / distance) >= MinDot;
    }

    private bool CanSee(Vector3 eye, Vector3 part)
    {
        // A hit on the Hallucination's own colliders doesn't block the view.
        return !Physics.Linecast(eye, part, out RaycastHit hit, ObstructionMask, QueryTriggerInteraction.Ignore)
            || hit.transform.IsChildOf(_root);
    }
}
