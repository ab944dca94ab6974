// Jobs of a Hallucination: its cloned body and footsteps, and its Stalking, lethal or not.
using Example;
using NorveLin.Enemies.Whispral;
using NorveLin.Enemies.Whispral.Visuals;
using UnityEngine;
using Random = UnityEngine.Random;
using Xunit;
using Plugin = NorveLin.NorveLin;

namespace Tests.Jobs;

public class HallucinationJobs : JobTest
{
    /// <summary>
    /// Builds the team and forces Ben's hallucination into stalking Ana. The hallucination is
    /// stepped for a tenth of a second before DebugStartStalking, so stalking is forced on one that
    /// has already run its first frames.
    /// </summary>
    private static (PlayerAvatar Victim, Hallucination Stalker) Stalking()
    {
        var (ana, ben, _) = Host.Team();
        var stalker = Hallucination.Create(ben, new Vector3(0f, 0f, 20f)); // behind Ana's camera
        Host.Run(0.1f);
        stalker.DebugStartStalking();
        return (ana, stalker);
    }

    [Fact]
    public void ItsBodyIsACloneOfThePlayersRigWhoseFootstepsAreHeard()
    {
        var (_, ben, _) = Host.Team();
        // At z = -10 the hallucination stands in front of Ana's camera, which looks toward -z. Its
        // body is found under the clone's cube by the same rig path as on Ben's own visuals, and
        // NotSame shows it is a separate renderer, not Ben's.
        var cube = HallucinationVisualsClone.FindCube(Hallucination.Create(ben, new Vector3(0f, 0f, -10f)).transform);
        var body = cube.Find("[RIG]/ANIM BODY BOT/Mesh Body").GetComponent<SkinnedMeshRenderer>();
        var source = ben.playerAvatarVisuals.transform.Find("[RIG]/ANIM BODY BOT/Mesh Body");
        Assert.NotSame(source.GetComponent<SkinnedMeshRenderer>(), body);
        Assert.NotNull(cube.GetComponent<HallucinationVisualsRelay>());
        Assert.NotNull(cube.Find("[RIG]/ANIM BODY BOT/ANIM BODY TOP/code_body_top_up/ANIM ARM L/Flashlight Target Client/Flashlight"));
        Assert.NotNull(cube.Find("[RIG]/ANIM BODY BOT/ANIM BODY TOP/code_body_top_up/ANIM ARM R/Map Tool Target Client/Map Tool"));
        var material = body.GetComponent<PlayerMaterial>();
        // The material is its own instance, yet its colour must match Ben's equipped colour for
        // the renderer's cosmetic type.
        Assert.NotSame(source.GetComponent<PlayerMaterial>().material, material.material);
        Assert.Equal(MetaManager.instance.colors[ben.playerCosmetics.colorsEquipped[(int)material.cosmeticType]], material.color);
        Host.Run(0.1f);

        // Measured as a difference because other footsteps may already be playing.
        // FootstepsPlaying skips muted sources, so a rise of one means the clone's footstep is
        // audible.
        int before = Host.FootstepsPlaying();
        cube.GetComponent<Animator>().FireEvent("Footstep");
        Assert.Equal(before + 1, Host.FootstepsPlaying());
    }

    [Fact]
    public void ItWalksToPointsAroundTheVictimEasingToAStopAndWaitsWhereNoWayLeads()
    {
        // A fixed seed makes the random choice of destinations repeat from run to run.
        Random.InitState(3);
        var (ana, ben, _) = Host.Team();
        var hallucination = Hallucination.Create(ben, new Vector3(0f, 0f, -10f));
        bool Travelling() => hallucination.DebugStateName is "Wander" or "Sprint";
        Assert.True(Host.RunUntil(Travelling, 30f));
        var destination = hallucination.Movement.Destination;
        // The bounds allow a tenth of a metre either side of 5 to 15 metres from Ana.
        Assert.InRange(Vector3.Distance(destination, ana.transform.position), 4.9f, 15.1f);
        Assert.True(Host.RunUntil(() => hallucination.DebugStateName == "Idle", 30f));
        Assert.True(Vector3.Distance(destination, hallucination.ControllerTransform.position) < 1f);
        // Reaching Idle is not enough: the movement must also come to rest within two seconds,
        // which is the easing to a stop.
        Assert.True(Host.RunUntil(() => hallucination.Movement.IsStill, 2f));

        Assert.True(Host.RunUntil(Travelling, 30f));
        // Fifty metres above the flat floor. Within a tenth of a second the hallucination must
        // drop back to Idle rather than keep travelling.
        hallucination.DebugWalkTo(new Vector3(0f, 50f, 0f));
        Host.Run(0.1f);
        Assert.Equal("Idle", hallucination.DebugStateName);
    }

    [Fact]
    public void WithLethalHallucinationsItLungesSpeakingInTheImitatedVoiceAndKills()
    {
        var (victim, stalker) = Stalking();
        // One second of silence at 48 kHz, saved under the imitated player's key, gives the
        // hallucination a voice to speak with.
        NorveLin.NorveLin.VoiceBanks.Save(stalker.ImitatedPlayer.VoiceBankKey(), new VoiceSample(new float[48000], 48000));
        Assert.True(Host.RunUntil(() => victim.deadSet, 60f), $"alive, the stalker {stalker.DebugStateName}");
        Assert.Equal(0, victim.playerHealth.health);
        Assert.Equal("StalkLunge", stalker.DebugStateName);
        var mimic = stalker.ControllerTransform.Find(Hallucination.MimicEmitterName).GetComponent<AudioSource>();
        Assert.True(mimic.isPlaying);
        // The one-second sample plus half a second of padding on each side gives at least 1.5 s.
        Assert.True(mimic.clip.length >= 1.5f, "the Voice Sample of a second, padded half a second before and after");
    }

    [Fact]
    public void WithoutLethalHallucinationsItStaresWithoutCounting()
    {
        // The plug-in and its config are started once for the whole process, so the finally block
        // restores the setting. Otherwise later tests would run without lethal hallucinations.
        try
        {
            var (victim, stalker) = Stalking();
            Plugin.ConfigLethalHallucinations.Value = false;
            Assert.True(Host.RunUntil(() => stalker.DebugStateName == "StalkStare", 30f), stalker.DebugStateName);
            Host.Run(10f); // with a count, it would have lunged and killed by now
            Assert.Equal("StalkStare", stalker.DebugStateName);
            // The countdown must never start, not merely be paused before a kill.
            Assert.Equal(LungeCountdown.Phase.NotStarted, stalker.LungeCountdown.Current);
            Assert.Equal(100, victim.playerHealth.health);
        }
        finally
        {
            Plugin.ConfigLethalHallucinations.Value = true;
        }
    }
}
