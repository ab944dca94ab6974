// The start: does the host's part, BepInEx's loader and the game (on the stand-ins in stubs/), and runs the
// mod through one session, printing the mod's log. `--client` joins as a client instead of the Master.
// The session's input is made here: players, a level, microphone frames, Voice Samples from the others.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using Example;
using NorveLin.Enemies.Whispral;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

internal static class Program
{
    private const float Frame = 0.02f;
    private const int Rate = GameHost.Rate;
    private static readonly LocalVoiceFramed<short> Microphone =
        new() { Info = new VoiceInfo { SamplingRate = Rate, Channels = 1, FrameDurationSamples = Rate / 50 } };
    private static readonly AudioClip Click = AudioClip.Create("Flashlight Click", Rate / 10, 1, Rate, false);
    private static float _micClock;

    private static int Main(string[] args)
    {
        bool client = args.Contains("--client");
        Random.InitState(53);
        var banks = Path.Combine(Paths.ConfigPath, "VoiceBanks");
        if (Directory.Exists(banks)) Directory.Delete(banks, true); // the previous run's
        Host($"session as {(client ? "a client" : "the Master")}; settings from {Path.GetFullPath(Paths.ConfigPath)}");

        // The game's scene
        var camera = GameHost.Level();

        // BepInEx's loader: finds the plug-in class and adds it to its manager object
        var pluginType = typeof(Hallucination).Assembly.GetTypes()
            .Single(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
        Host($"the loader creates {pluginType.FullName}");
        new GameObject("BepInEx_Manager").AddComponent(pluginType);
        Run(0.1f);

        // The network: three players in a room
        var ana = new Player(1, "Ana", "76561190000000001");
        var ben = new Player(2, "Ben", "76561190000000002");
        var cleo = new Player(3, "Cleo", "76561190000000003");
        PhotonNetwork.StandInConnect(ana);
        var room = new Room("Level");
        if (client)
        {
            room.Players[ben.ActorNumber] = ben;
            room.MasterClientId = ben.ActorNumber;
            room.CustomProperties["NorveLin.LethalHallucinations"] = false; // as Ben's mod published it
        }
        PhotonNetwork.StandInJoinRoom(room);
        PhotonNetwork.StandInAddPlayer(ben);
        PhotonNetwork.StandInAddPlayer(cleo);
        if (!client)
        {
            Host("the Master switches Lethal Hallucinations off, then on again");
            NorveLin.NorveLin.ConfigLethalHallucinations.Value = false;
            NorveLin.NorveLin.ConfigLethalHallucinations.Value = true;
        }

        // A Voice Bank kept under Ana's nickname before she had a Steam ID
        var legacy = Path.Combine(banks, "player_Ana");
        Directory.CreateDirectory(legacy);
        File.WriteAllBytes(Path.Combine(legacy, "sample_000000000000000001.wav"), WavCodec.Encode(new VoiceSample(Speech(1.2f, 180f), Rate)));

        // The avatars, announced to every client
        var anaAvatar = GameHost.Avatar(ana, Vector3.zero);
        var benAvatar = GameHost.Avatar(ben, new Vector3(40f, 0f, 0f));
        var cleoAvatar = GameHost.Avatar(cleo, new Vector3(-40f, 0f, 5f));
        camera.transform.SetParent(anaAvatar.transform, false);
        camera.transform.localPosition = Vector3.up * 1.6f;
        camera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        Run(0.5f);

        // The others' Voice Samples arrive in chunks from their owners; one chunk from someone else is ignored
        foreach (var (avatar, owner, pitch) in new[] { (benAvatar, ben, 120f), (cleoAvatar, cleo, 240f) })
        {
            var chunks = VoiceSampleChunks.Split(WavCodec.Encode(new VoiceSample(Speech(2f, pitch), Rate)));
            Host($"{owner.NickName}'s client shares a Voice Sample in {chunks.Count} chunks");
            for (int i = 0; i < chunks.Count; i++) avatar.photonView.ReceiveRpc(owner, "ReceiveVoiceSampleChunk", chunks[i], i, chunks.Count);
        }
        Host("Cleo's client sends a chunk for Ben's avatar: not its owner, so it is ignored");
        benAvatar.photonView.ReceiveRpc(cleo, "ReceiveVoiceSampleChunk", new byte[] { 1, 2, 3 }, 0, 1);
        Thread.Sleep(300); // the received samples are saved in the background
        Run(40f);
        Host($"Voice Banks: {string.Join(", ", Directory.GetDirectories(banks).Select(d => $"{Path.GetFileName(d)} {Directory.GetFiles(d).Length}"))}");

        GameHost.DressHallucinationPrefab();

        // A Whispral spawns near the local player and haunts her (on a client, as the Master's RPCs say)
        var whispral = GameHost.Whispral(new Vector3(4f, 0f, 3f));
        if (client) Master(whispral, EnemyWhispral.State.Attached, anaAvatar);
        Wait(() => anaAvatar.GetComponent<Haunting>() != null, 60f);
        Run(5f);
        Host("the debug panel asks each Hallucination to change its mind on its next trip");
        foreach (var hallucination in Object.FindObjectsOfType<Hallucination>()) hallucination.DebugChangeMindNow();
        Run(20f);
        Host("the debug panel asks for a Mimic outside a Lunge");
        Imitations.Local.PickMimicSpeaker()?.PlayMimic(voiceFilter: true);
        Run(3f);
        Host("Ben takes a step and his flashlight clicks, as the game plays them");
        benAvatar.Footstep(Materials.SoundType.Medium);
        new Sound { Sounds = new[] { Click } }.Play(benAvatar.flashlightController.transform);

        // A second Whispral jumps onto Ben
        var second = GameHost.Whispral(benAvatar.transform.position + Vector3.right);
        if (client) Master(second, EnemyWhispral.State.Attached, benAvatar);
        Run(3f);
        Host($"Ben's pupils seen from Ana's client: x{benAvatar.playerAvatarVisuals.playerEyes.pupilSizeMultiplier:F1}");

        // Ben dies meanwhile; his head's awareness is held while he is imitated
        benAvatar.playerHealth.Hurt(1000, false, -1);
        if (client) Master(second, EnemyWhispral.State.Despawn, benAvatar);
        Run(2f);
        var awareness = typeof(PlayerDeathHead).GetField("seenCooldownTimer", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Host($"Ben's head awareness timer, which the game counts down each frame, held at {awareness.GetValue(benAvatar.playerDeathHead):F2} after 2 s");

        // Cleo's Hallucination is sent where no path leads; then Cleo leaves the room in the middle of the Haunting
        Object.FindObjectsOfType<Hallucination>().Single(h => h.ImitatedPlayer == cleoAvatar).DebugWalkTo(new Vector3(0f, 50f, 0f));
        Run(1f);
        PhotonNetwork.StandInRemovePlayer(cleo);
        Object.Destroy(cleoAvatar.transform.root.gameObject);
        Run(2f);
        Host($"Hallucinations left: {string.Join(", ", Object.FindObjectsOfType<Hallucination>().Select(h => h.name))}");

        // Ben's Hallucination is made to stalk twice: Ana turns to look at it and it flees; then, unseen, it counts,
        // lunges with Ben's voice and, with Lethal Hallucinations on, kills
        var stalker = Object.FindObjectsOfType<Hallucination>().Single(h => h.ImitatedPlayer == benAvatar);
        stalker.DebugTeleport(new Vector3(0f, 0f, 20f));
        stalker.DebugStartStalking();
        Run(0.1f);
        Wait(() => stalker.DebugStateName == "StalkStare", 30f);
        Host("Ana turns round and looks at it");
        camera.transform.LookAt(stalker.ControllerTransform.position + Vector3.up * 1.5f);
        Wait(() => stalker.DebugStateName == "Idle", 30f);
        Host($"it stands {Vector3.Distance(stalker.ControllerTransform.position, anaAvatar.transform.position):F1} m from Ana; she turns away");
        camera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        stalker.DebugStartStalking();
        Run(0.1f);
        Wait(() => anaAvatar.deadSet || stalker.DebugStateName == "Idle", 60f);
        if (!anaAvatar.deadSet)
        {
            Host("Ana is still alive; she falls into a pit");
            anaAvatar.playerHealth.Hurt(1000, false, -1);
        }
        if (client) Master(whispral, EnemyWhispral.State.Despawn, anaAvatar);
        Run(3f);
        Host($"Ana dead: {anaAvatar.deadSet}; Whispral {whispral.GetComponent<PhotonView>().ViewID} now {whispral.CurrentState}");

        // The extraction completes and the victim watches the others
        RoundDirector.instance.ExtractionCompletedAllRPC();
        anaAvatar.SetSpectate();
        Run(1f);
        Host($"session over: {Engine.Errors.Count} exceptions");
        return Engine.Errors.Count == 0 ? 0 : 1;
    }

    private static void Host(string line) => Console.WriteLine($"[Host   :Example] {line}");

    /// <summary>Frames on the stand-in clock, with the local microphone fed one voice frame each.</summary>
    private static void Run(float seconds)
    {
        for (float t = 0f; t < seconds; t += Frame)
        {
            PushMicrophone();
            Engine.Step(Frame);
        }
        var sent = PhotonNetwork.StandInOutbox.GroupBy(r => r.Method).Select(g => $"{g.Count()} x {g.Key}").ToList();
        if (sent.Count > 0) Host($"sent to the others over {seconds:F1} s: {string.Join(", ", sent)}");
        PhotonNetwork.StandInOutbox.Clear();
    }

    private static void Wait(Func<bool> condition, float limit)
    {
        for (float t = 0f; !condition() && t < limit; t += 0.5f) Run(0.5f);
        if (!condition()) Host($"waited {limit} s in vain");
    }

    /// <summary>
    /// Ana's microphone, a 10.8 s loop: 2.5 s of speech, 1 s of silence, 2 s flagged as talking that holds no
    /// speech (a hum), 3 s of silence, 0.3 s of speech, 2 s of silence.
    /// </summary>
    private static void PushMicrophone()
    {
        float at = _micClock % 10.8f;
        _micClock += Frame;
        bool hum = at is >= 3.5f and < 5.5f;
        bool talking = at < 2.5f || hum || at is >= 8.5f and < 8.8f;
        float amplitude = hum ? 0.003f : talking ? 0.4f : 0f;
        if (PlayerVoiceChat.instance) PlayerVoiceChat.instance.isTalking = talking;
        var frame = new short[Rate / 50];
        for (int i = 0; i < frame.Length; i++)
            frame[i] = (short)(amplitude * short.MaxValue * Math.Sin(2 * Math.PI * 150 * (_micClock + i / (float)Rate)));
        Microphone.PushDataAsync(frame);
    }

    /// <summary>A voice-like tone with a syllable rhythm.</summary>
    private static float[] Speech(float seconds, float pitch)
    {
        var samples = new float[(int)(seconds * Rate)];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = 0.3f * (float)(Math.Sin(2 * Math.PI * pitch * i / Rate) * Math.Abs(Math.Sin(2 * Math.PI * 3 * i / Rate)));
        return samples;
    }

    /// <summary>What the Master's client tells this one of a Whispral.</summary>
    private static void Master(EnemyWhispral whispral, EnemyWhispral.State state, PlayerAvatar victim) =>
        whispral.GetComponent<PhotonView>().ReceiveRpc(PhotonNetwork.CurrentRoom.Players[2], nameof(EnemyWhispral.SetStateRPC),
            (int)state, victim.photonView.ViewID);
}
