/*
 * Sits on the Hallucination body's Animator object, where the imitated player's animation sends its
 * events. The cloned PlayerAvatarVisuals there hands its footsteps to a fake avatar that the patches
 * silence, so this relay is what makes the Hallucination's steps heard. It also gives the cloned
 * cosmetic springs the type their Cosmetic held before the clone was stripped of it.
 */
using System.Collections.Generic;
using UnityEngine;
using NorveLin.QuavavanFramework;

namespace NorveLin.Enemies.Whispral.Visuals;

/// <summary>
/// Carries what the cloned body's Animator sends to the Hallucination it belongs to.
/// </summary>
internal sealed class HallucinationVisualsRelay : MonoBehaviour
{
    private static readonly QuavavanLogger LOG = QuavavanLogger.Create<HallucinationVisualsRelay>(false);

    private Hallucination _hallucination;
    private GameObject _cloneRig;
    private Dictionary<CosmeticSprings, SemiFunc.CosmeticType> _springTypes;

    /// <summary>
    /// The Hallucination, its cloned [RIG], and the type of each cloned spring, captured before the
    /// Cosmetic components they read it from were stripped.
    /// </summary>
    public void Initialize(Hallucination hallucination, GameObject cloneRig,
        Dictionary<CosmeticSprings, SemiFunc.CosmeticType> springTypes)
    {
        _hallucination = hallucination;
        _cloneRig = cloneRig;
        _springTypes = springTypes;
    }

    /// <summary>The springs get their types before their first update, as they would from their Cosmetic.</summary>
    private void Start()
    {
        foreach (var (spring, type) in _springTypes)
            spring.cosmeticType = type;

        LOG.Debug($"{_hallucination.name}: {_springTypes.Count} of the "
            + $"{_cloneRig.GetComponentsInChildren<CosmeticSprings>(true).Length} cosmetic springs of its clone given their type");
    }

    /// <summary>The walk's footstep animation event, named as the player's visuals name it.</summary>
    private void Footstep() => _hallucination.PlayMediumFootstep();
}
