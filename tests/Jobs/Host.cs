// The host's part for the job tests, on the stand-ins in stubs/: BepInEx's loader starting the plug-in once for the
// whole run (its Harmony patches and statics are process-wide), then per test the game's scene, the room, the
// avatars and the Whisprals, built as example/Program.cs builds them.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Example;
using NorveLin.Enemies.Whispral;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests.Jobs;

internal static class Session
{
    public static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), $"norvelin-jobs-{Environment.ProcessId}");
    public static string Banks => Path.Combine(ConfigPath, "VoiceBanks");
    private static bool _started;

    /// <summary>The loader: the settings file, then the plug-in class found and added to its manager object.</summary>
    public static void Start()
    {
        if (_started) return;
        _started = true;
        Directory.CreateDirectory(ConfigPath);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(ConfigPath, true);
        File.WriteAllText(Path.Combine(ConfigPath, "NorveLin.cfg"),
            "[Voice]\nVoiceVolume = 0.5\nShareDelayMin = 0.1\nShareDelayMax = 0.2\n");
        Paths.ConfigPath = ConfigPath;
        var plugin = typeof(Hallucination).Assembly.GetTypes()
            .Single(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
        new GameObject("BepInEx_Manager").AddComponent(plugin);
        Engine.Step(0.02f);
    }

    public static void Reset()
    {
        Engine.Reset();
        PhotonNetwork.StandInDisconnect();
        if (Directory.Exists(Banks)) Directory.Delete(Banks, true);
    }
}

/// <summary>Each job test starts from an empty scene after the plug-in started, and ends without an engine error.</summary>
public abstract class JobTest : IDisposable
{
    protected JobTest()
    {
        Session.Start();
        Session.Reset();
    }

    public void Dispose()
    {
        var errors = Engine.Errors.Select(e => e.ToString()).ToList();
        Session.Reset();
        Assert.Empty(errors);
    }
}

internal static class Host
{
    public const float Frame = 0.02f;
    public static readonly Player Ana = new(1, "Ana", "76561190000000001");
    public static readonly Player Ben = new(2, "Ben", "76561190000000002");
    public static readonly Player Cleo = new(3, "Cleo", "76561190000000003");

    /// <summary>The game's scene of a level, with the Hallucination prefab's parts the engine would load with it.</summary>
    public static Camera Level()
    {
        var camera = GameHost.Level();
        GameHost.DressHallucinationPrefab();
        return camera;
    }

    /// <summary>The local player Ana connects and joins a room with Ben and Cleo, as its Master unless the room has one.</summary>
    public static Room Join(Room room = null)
    {
        room ??= new Room("Level");
        PhotonNetwork.StandInConnect(Ana);
        PhotonNetwork.StandInJoinRoom(room);
        PhotonNetwork.StandInAddPlayer(Ben);
        PhotonNetwork.StandInAddPlayer(Cleo);
        return room;
    }

    /// <summary>A level with Ana (the local player, at the origin, the camera on her looking toward -z), Ben and Cleo.</summary>
    public static (PlayerAvatar Ana, PlayerAvatar Ben, PlayerAvatar Cleo) Team()
    {
        var camera = Level();
        Join();
        var ana = GameHost.Avatar(Ana, Vector3.zero);
        camera.transform.SetParent(ana.transform, false);
        camera.transform.localPosition = Vector3.up * 1.6f;
        camera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        return (ana, GameHost.Avatar(Ben, new Vector3(40f, 0f, 0f)), GameHost.Avatar(Cleo, new Vector3(-40f, 0f, 5f)));
    }

    public static void Run(float seconds)
    {
        for (float t = 0f; t < seconds; t += Frame) Engine.Step(Frame);
    }

    public static bool RunUntil(Func<bool> done, float limit, bool realTime = false)
    {
        for (float t = 0f; !done() && t < limit; t += Frame)
        {
            Engine.Step(Frame);
            if (realTime) System.Threading.Thread.Sleep(5); // the mod saves Voice Samples in the background
        }
        return done();
    }

    public static int FootstepsPlaying() =>
        Object.FindObjectsOfType<AudioSource>().Count(s => s.clip == GameHost.FootstepClip && s.isPlaying && !s.mute);

    /// <summary>A Whispral spawned beside the player, run until it has jumped onto them.</summary>
    public static EnemyWhispral Haunt(PlayerAvatar victim)
    {
        var whispral = GameHost.Whispral(victim.transform.position + Vector3.right);
        Assert.True(RunUntil(() => victim.GetComponent<Haunting>(), 5f), "the Whispral never attached");
        return whispral;
    }

    public static Hallucination HallucinationOf(PlayerAvatar player) =>
        Object.FindObjectsOfType<Hallucination>().SingleOrDefault(h => h.ImitatedPlayer == player);
}
