// Jobs of a Hallucination: its cloned body and footsteps, and its Stalking, lethal or not.
using Example;
using NorveLin.Enemies.Whispral;
using NorveLin.Enemies.Whispral.Visuals;
using UnityEngine;
using Xunit;
using Plugin = NorveLin.NorveLin;

namespace Tests.Jobs;

public class HallucinationJobs : JobTest
{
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
        var cube = HallucinationVisualsClone.FindCube(Hallucination.Create(ben, new Vector3(0f, 0f, -10f)).transform);
        var body = cube.Find("[RIG]/ANIM BODY BOT/Mesh Body").GetComponent<SkinnedMeshRenderer>();
        Assert.NotSame(ben.playerAvatarVisuals.transform.Find("[RIG]/ANIM BODY BOT/Mesh Body").GetComponent<SkinnedMeshRenderer>(), body);
        Assert.NotNull(cube.GetComponent<HallucinationVisualsRelay>());
        Host.Run(0.1f);

        int before = Host.FootstepsPlaying();
        cube.GetComponent<Animator>().FireEvent("Footstep");
        Assert.Equal(before + 1, Host.FootstepsPlaying());
    }

    [Fact]
    public void WithLethalHallucinationsItLungesAndKills()
    {
        var (victim, stalker) = Stalking();
        Assert.True(Host.RunUntil(() => victim.deadSet, 60f), $"alive, the stalker {stalker.DebugStateName}");
        Assert.Equal(0, victim.playerHealth.health);
        Assert.Equal("StalkLunge", stalker.DebugStateName);
    }

    [Fact]
    public void WithoutLethalHallucinationsItStaresWithoutCounting()
    {
        try
        {
            var (victim, stalker) = Stalking();
            Plugin.ConfigLethalHallucinations.Value = false;
            Assert.True(Host.RunUntil(() => stalker.DebugStateName == "StalkStare", 30f), stalker.DebugStateName);
            Host.Run(10f); // with a count, it would have lunged and killed by now
            Assert.Equal("StalkStare", stalker.DebugStateName);
            Assert.Equal(LungeCountdown.Phase.NotStarted, stalker.LungeCountdown.Current);
            Assert.Equal(100, victim.playerHealth.health);
        }
        finally
        {
            Plugin.ConfigLethalHallucinations.Value = true;
        }
    }
}
