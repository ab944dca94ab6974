/*
 * Turns whispral attach and detach calls for one player into haunting effects. Attachments records
 * each whispral's view ID and returns a transition, and Apply starts or stops effects only on the
 * BecameHaunted and StoppedBeingHaunted values. On the victim's own client the effects are
 * Imitations and local Whispers; on every other client only DilatedPupils is applied. OnDestroy
 * stops effects that are still running.
 */
using Unity.VisualScripting;
using UnityEngine;
using NorveLin.QuavavanFramework;

namespace NorveLin.Enemies.Whispral;

public sealed class Haunting : MonoBehaviour
{
    private static readonly QuavavanLogger LOG = QuavavanLogger.Create<Haunting>();

    private readonly Attachments _attachments = new();
    private PlayerAvatar _victim;

    private void Awake()
    {
        // Must sit on the same GameObject as the victim's PlayerAvatar, because the log lines and
        // effects read _victim.
        _victim = GetComponent<PlayerAvatar>();
    }

    private void OnDestroy()
    {
        if (_attachments.IsHaunted)
            StopEffects();
    }

    public void Attach(int whispralViewID)
    {
        // A second whispral attaching to a player who is already haunted gives a transition that
        // Apply ignores.
        var transition = _attachments.Attach(whispralViewID);
        LOG.Debug($"Whispral {whispralViewID} attached to {_victim.playerName}: {transition}");
        Apply(transition);
    }

    public void Detach(int whispralViewID)
    {
        var transition = _attachments.Detach(whispralViewID);
        LOG.Debug($"Whispral {whispralViewID} detached from {_victim.playerName}: {transition}");
        Apply(transition);
    }

    private void Apply(HauntedTransition transition)
    {
        switch (transition)
        {
            case HauntedTransition.BecameHaunted: StartEffects(); break;
            // Any other transition value leaves the running effects unchanged.
            case HauntedTransition.StoppedBeingHaunted: StopEffects(); break;
        }
    }

    // In multiplayer, only the client that owns the victim's avatar counts as the victim's client
    private bool IsVictimsClient()
        => !SemiFunc.IsMultiplayer() || (_victim && _victim.photonView && _victim.photonView.IsMine);

    private void StartEffects()
    {
        LOG.Debug($"{_victim.playerName} is Haunted.");
        if (IsVictimsClient())
        {
            gameObject.GetOrAddComponent<Imitations>().Begin();
            Whispers.Local.Begin(_victim);
        }
        else
        {
            gameObject.GetOrAddComponent<DilatedPupils>().Apply(true);
        }
    }

    private void StopEffects()
    {
        LOG.Debug($"{_victim.playerName} is no longer Haunted.");
        if (IsVictimsClient())
        {
            // Either component may be absent if its start path never ran on this client, hence the
            // null checks.
            var imitations = GetComponent<Imitations>();
            if (imitations) imitations.End();
            Whispers.Local.End();
        }
        else
        {
            var pupils = GetComponent<DilatedPupils>();
            if (pupils) pupils.Apply(false);
        }
    }
}
