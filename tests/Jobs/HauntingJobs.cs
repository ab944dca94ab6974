// Jobs of the Haunting: a Whispral attaching to the local player or to another, a player leaving mid-Haunting,
// the Whispral leaving once its victim is dead, and a dead imitated player's head.
using Example;
using System.Reflection;
using NorveLin.Enemies.Whispral;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests.Jobs;

public class HauntingJobs : JobTest
{
    /// <summary>
    /// Hidden players have their mesh parent switched off.
    /// </summary>
    private static bool Shown(PlayerAvatar player) => player.playerAvatarVisuals.meshParent.activeSelf;

    /// <summary>
    /// Zero when the player's footsteps are muted, because FootstepsPlaying counts only unmuted
    /// sources.
    /// </summary>
    private static int FootstepsHeard(PlayerAvatar player)
    {
        int before = Host.FootstepsPlaying();
        player.Footstep(Materials.SoundType.Medium);
        return Host.FootstepsPlaying() - before;
    }

    /// <summary>
    /// Waits until hallucinations of both Ben and Cleo exist. HallucinationOf returns null when
    /// there is none, and Unity's bool conversion treats that as false.
    /// </summary>
    private static (PlayerAvatar Ana, PlayerAvatar Ben, PlayerAvatar Cleo, EnemyWhispral Whispral) HauntedAna()
    {
        var (ana, ben, cleo) = Host.Team();
        var whispral = Host.Haunt(ana);
        Assert.True(Host.RunUntil(() => Host.HallucinationOf(ben) && Host.HallucinationOf(cleo), 2f));
        return (ana, ben, cleo, whispral);
    }

    [Fact]
    public void AttachedToTheLocalPlayerItHidesAndMutesTheOthersBehindHallucinationsUntilItLeaves()
    {
        var (ana, ben, cleo, whispral) = HauntedAna();
        Assert.False(Shown(ben));
        Assert.False(Shown(cleo));
        Assert.True(Shown(ana));
        var other = ben.playerAvatarVisuals.transform.Find("Mesh"); // the part beyond the rig, flashlight and map tool
        // The rest of Ben's visuals are hidden too: rendering is forced off, and a culling mask of
        // 0 makes the light reach no layer.
        Assert.True(other.GetComponent<MeshRenderer>().forceRenderingOff);
        Assert.Equal(0, other.GetComponent<Light>().cullingMask);
        Assert.Contains(Object.FindObjectsOfType<AudioSource>(), s => s.isPlaying && s.clip.name.StartsWith("Whisper"));
        Assert.Equal(0, FootstepsHeard(ben));
        var click = AudioClip.Create("Click", 4800, 1, 48000, false);
        // A sound played from Ben's flashlight comes back muted while he is hidden.
        Assert.True(new Sound { Sounds = new[] { click } }.Play(ben.flashlightController.transform).mute);

        // Kept to show below that the hallucination is destroyed once the Whispral leaves; a
        // destroyed object converts to false.
        var bens = Host.HallucinationOf(ben);
        Object.Destroy(whispral.transform.parent.gameObject);
        Host.Run(0.1f);
        Assert.True(Shown(ben));
        Assert.True(Shown(cleo));
        Assert.False(other.GetComponent<MeshRenderer>().forceRenderingOff);
        // A culling mask of -1 sets every layer bit, so the light is restored to all layers.
        Assert.Equal(-1, other.GetComponent<Light>().cullingMask);
        Assert.False(bens);
        Assert.Equal(1, FootstepsHeard(ben));
    }

    [Fact]
    public void AMimicIsPickedOnlyFromAHallucinationWhosePlayerHasAVoiceSampleAndThatIsNotStalking()
    {
        var (ana, ben, cleo, _) = HauntedAna();
        var imitations = ana.GetComponent<Imitations>();
        // With no voice samples saved, there is nobody to mimic.
        Assert.Null(imitations.PickMimicSpeaker());

        NorveLin.NorveLin.VoiceBanks.Save(ben.VoiceBankKey(), new VoiceSample(new float[48000], 48000));
        // Eight repeated picks guard against a random pick passing by chance.
        for (int i = 0; i < 8; i++) Assert.Same(Host.HallucinationOf(ben), imitations.PickMimicSpeaker());

        NorveLin.NorveLin.VoiceBanks.Save(cleo.VoiceBankKey(), new VoiceSample(new float[48000], 48000));
        // Once Ben's hallucination is stalking it is excluded, leaving Cleo's as the only
        // candidate.
        Host.HallucinationOf(ben).DebugStartStalking();
        Host.Run(0.1f);
        for (int i = 0; i < 8; i++) Assert.Same(Host.HallucinationOf(cleo), imitations.PickMimicSpeaker());
    }

    [Fact]
    public void AttachedToAnotherPlayerItDilatesTheirPupilsAndImitatesNobody()
    {
        var (ana, ben, _) = Host.Team();
        var whispral = Host.Haunt(ben);
        Host.Run(1f);
        // On a player other than the local one, the only effect checked is doubled pupils; they
        // return to 1 once the Whispral is gone.
        Assert.Equal(2f, ben.playerAvatarVisuals.playerEyes.pupilSizeMultiplier);
        Assert.Empty(Object.FindObjectsOfType<Hallucination>());
        Assert.Null(ana.GetComponent<Imitations>());
        Assert.True(Shown(ben));

        Object.Destroy(whispral.transform.parent.gameObject);
        Host.Run(0.1f);
        Assert.Equal(1f, ben.playerAvatarVisuals.playerEyes.pupilSizeMultiplier);
    }

    [Fact]
    public void APlayerLeavingMidHauntingEndsTheirImitationOnly()
    {
        var (ana, ben, cleo, _) = HauntedAna();
        var cleos = Host.HallucinationOf(cleo);
        PhotonNetwork.StandInRemovePlayer(Host.Cleo);
        Host.Run(0.1f);
        // Only Cleo's hallucination ends and she is shown again; Ben stays imitated and hidden.
        Assert.False(cleos);
        Assert.True(Shown(cleo));
        Assert.False(ana.GetComponent<Imitations>().IsImitatedPlayer(cleo));
        Assert.True(Host.HallucinationOf(ben));
        Assert.False(Shown(ben));
    }

    [Fact]
    public void TheWhispralDespawnsForTwoToThreeMinutesOnceItsVictimIsDead()
    {
        var (ana, _, _) = Host.Team();
        var whispral = Host.Haunt(ana);
        var parent = whispral.GetComponentInParent<EnemyParent>();
        // A thousand damage kills Ana outright.
        ana.playerHealth.Hurt(1000, false, -1);
        Assert.True(Host.RunUntil(() => whispral.CurrentState == EnemyWhispral.State.Despawn, 1f));
        Assert.False(parent.Spawned);
        Assert.False(whispral.gameObject.activeSelf);
        // The despawn timer is between 120 and 180 seconds, that is, two to three minutes.
        Assert.InRange(parent.DespawnedTimer, 120f, 180f);
    }

    [Fact]
    public void AttachedItKeepsItsSpawnTimerUpAndLeavesOnceItsVictimIsGone()
    {
        var (_, ben, _) = Host.Team();
        var whispral = Host.Haunt(ben);
        var parent = whispral.GetComponentInParent<EnemyParent>();
        parent.SpawnedTimer = 0.5f;
        Host.Run(0.1f);
        // After a tenth of a second the timer, set to half a second, is back above 19, so the
        // attached Whispral keeps refilling it.
        Assert.True(parent.SpawnedTimer > 19f);

        PhotonNetwork.StandInRemovePlayer(Host.Ben);
        // Ben leaves the room and his avatar is destroyed, so the victim the Whispral holds no
        // longer exists.
        Object.Destroy(ben.transform.root.gameObject);
        Assert.True(Host.RunUntil(() => whispral.CurrentState == EnemyWhispral.State.Despawn, 1f));
    }

    [Fact]
    public void HurtToDeathItLetsGoOfItsVictim()
    {
        var (ana, ben, _, whispral) = HauntedAna();
        var health = whispral.GetComponent<EnemyHealth>();
        // Damage equal to its whole health kills it.
        health.Hurt(health.health, Vector3.forward);
        Host.Run(0.1f);
        Assert.Equal(EnemyWhispral.State.Despawn, whispral.CurrentState);
        Assert.True(Shown(ben));
        Assert.False(ana.GetComponent<Imitations>().IsImitatedPlayer(ben));
    }

    [Fact]
    public void ADeadImitatedPlayersHeadStaysUnnoticed()
    {
        var (_, ben, _, _) = HauntedAna();
        ben.playerHealth.Hurt(1000, false, -1);
        Host.Run(1f);
        // The private field is read by reflection. It must be at least 1 - 2 × 0.02 = 0.96, so the
        // cooldown is still held near full a second after Ben's death.
        var timer = typeof(PlayerDeathHead).GetField("seenCooldownTimer", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.True((float)timer.GetValue(ben.playerDeathHead) >= 1f - 2 * Host.Frame);
    }
}
