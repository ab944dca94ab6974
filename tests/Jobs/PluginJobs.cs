// Jobs of the plug-in itself: its start as the loader makes it, and the room-wide Lethal Hallucinations setting.
using Example;
using System.Linq;
using HarmonyLib;
using NorveLin.Enemies.Whispral;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Xunit;
using Plugin = NorveLin.NorveLin;

namespace Tests.Jobs;

public class PluginJobs : JobTest
{
    /// <summary>
    /// Room custom-property key under which the lethal-hallucinations setting is shared; the tests
    /// read the room's table with it directly.
    /// </summary>
    private const string LethalKey = "NorveLin.LethalHallucinations";

    [Fact]
    public void StartBindsSettingsAppliesPatchesAndLoadsTheBundle()
    {
        // These are the values the test settings give the plug-in when the loader starts it;
        // ShareDelay is checked as a pair, here 0.1 and 0.2 seconds.
        Assert.True(Plugin.ConfigLethalHallucinations.Value);
        Assert.Equal(1f, Plugin.ConfigAudioMinDuration.Value);
        Assert.True(Plugin.ConfigVoiceFilterEnabled.Value);
        Assert.Equal(0.5f, Plugin.ConfigVoiceVolume.Value);
        Assert.Equal((0.1f, 0.2f), Plugin.ShareDelay);
        Assert.NotNull(Plugin.VoiceRecorder);
        Assert.Equal(Session.Banks, Plugin.VoiceBanks.RootFolder);

        // GetAllPatchedMethods lists methods patched by any Harmony instance in the process, so
        // Contains is used and unrelated patches cannot fail the check.
        var patched = Harmony.GetAllPatchedMethods().ToList();
        Assert.Contains(AccessTools.Method(typeof(PlayerAvatar), "Awake"), patched);
        Assert.Contains(AccessTools.Method(typeof(PlayerAvatar), nameof(PlayerAvatar.AddToStatsManagerRPC)), patched);
        Assert.Contains(AccessTools.Method(typeof(LocalVoiceFramed<short>), nameof(LocalVoiceFramed<short>.PushDataAsync)), patched);
        Assert.Contains(AccessTools.Method(typeof(Materials), nameof(Materials.Impulse)), patched);
        Assert.Contains(AccessTools.Method(typeof(NetworkConnect), nameof(NetworkConnect.OnJoinedRoom)), patched);

        Assert.Equal("MyDroid", HallucinationPrefabLoader.Prefab.name);
        Assert.Equal(new[] { "Whisper1", "Whisper2", "Whisper3" }, HallucinationPrefabLoader.WhisperSounds.Select(c => c.name));
    }

    [Fact]
    public void TheMasterPublishesLethalHallucinationsOnJoiningAndOnChange()
    {
        // The property is read right after Join with no frame stepped, so the master must publish
        // the setting while joining.
        Host.Level();
        var room = Host.Join();
        Assert.Equal(true, room.CustomProperties[LethalKey]);
        // The setting is static and shared by every test; the finally puts back true, the value
        // the start test expects.
        try
        {
            // Setting the config value alone, again with no step, must update both the room
            // property and LethalHallucinations.IsOn.
            Plugin.ConfigLethalHallucinations.Value = false;
            Assert.Equal(false, room.CustomProperties[LethalKey]);
            Assert.False(LethalHallucinations.IsOn);
        }
        finally
        {
            Plugin.ConfigLethalHallucinations.Value = true;
        }
        Assert.Equal(true, room.CustomProperties[LethalKey]);
    }

    [Fact]
    public void AClientFollowsTheMastersLethalHallucinations()
    {
        Host.Level();
        var room = new Room("Level") { MasterClientId = Host.Ben.ActorNumber };
        room.Players[Host.Ben.ActorNumber] = Host.Ben;
        // The room already says false while this client's own config stays true: the client adopts
        // the room's value and leaves the property as the master set it.
        room.CustomProperties[LethalKey] = false;
        Host.Join(room);
        Assert.False(PhotonNetwork.IsMasterClient);
        Assert.True(Plugin.ConfigLethalHallucinations.Value);
        Assert.Equal(false, room.CustomProperties[LethalKey]);
        Assert.False(LethalHallucinations.IsOn);
    }
}
