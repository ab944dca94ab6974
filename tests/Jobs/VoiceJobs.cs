// Jobs of the Voice Samples: sharing added to avatars, legacy banks migrated on announcing, the local microphone
// captured, validated, saved and shared, and the others' chunks received.
using Example;
using System;
using System.IO;
using System.Linq;
using NorveLin.Enemies.Whispral;
using Photon.Pun;
using Photon.Voice;
using UnityEngine;
using Xunit;

namespace Tests.Jobs;

public class VoiceJobs : JobTest
{
    /// <summary>
    /// Sample rate for every sample here; microphone frames are Rate / 50 = 960 samples, 20 ms
    /// each.
    /// </summary>
    private const int Rate = 48000;

    /// <summary>
    /// The folder the plug-in saves a player's samples in: Session.Banks plus "steam_" and the
    /// player's UserId.
    /// </summary>
    private static string Bank(Photon.Realtime.Player player) => Path.Combine(Session.Banks, "steam_" + player.UserId);

    /// <summary>
    /// A 150 Hz sine at amplitude 0.3, seconds × Rate samples long; 1 s gives 48000 samples.
    /// </summary>
    private static float[] Speech(float seconds) =>
        Enumerable.Range(0, (int)(seconds * Rate)).Select(i => 0.3f * (float)Math.Sin(2 * Math.PI * 150 * i / Rate)).ToArray();

    /// <summary>Whether the bank holds a whole sample of that length (a file being written reads short or throws).</summary>
    private static bool Holds(string bank, int samples)
    {
        try
        {
            // Catching every exception, not only IO ones, turns a partly written file into false
            // for this poll instead of failing the test.
            return Directory.GetFiles(bank).Any(f => WavCodec.Decode(File.ReadAllBytes(f)).Samples.Length == samples);
        }
        catch (Exception)
        {
            return false;
        }
    }

    [Fact]
    public void AnAvatarAwakeGetsVoiceSampleSharingOnlyWhenConnected()
    {
        // Ana's avatar awakens before Join and Ben's after it; only the one created while
        // connected may carry the sharing component.
        Host.Level();
        var offline = GameHost.Avatar(Host.Ana, Vector3.zero);
        Host.Join();
        var online = GameHost.Avatar(Host.Ben, Vector3.right);
        Assert.Null(offline.GetComponent<VoiceSampleSharing>());
        Assert.NotNull(online.GetComponent<VoiceSampleSharing>());
    }

    [Fact]
    public void AnnouncingMigratesTheNicknameBankToTheSteamIdBank()
    {
        // Legacy banks are named "player_" plus the nickname; the plug-in must move this one when
        // Ana's avatar announces itself.
        var legacy = Path.Combine(Session.Banks, "player_Ana");
        Directory.CreateDirectory(legacy);
        var wav = WavCodec.Encode(new VoiceSample(Speech(1f), Rate));
        File.WriteAllBytes(Path.Combine(legacy, "sample_000000000000000001.wav"), wav);
        Host.Level();
        Host.Join();
        GameHost.Avatar(Host.Ana, Vector3.zero);
        Assert.False(Directory.Exists(legacy));
        // The legacy folder is gone and its single file arrives byte for byte in the Steam-id
        // bank.
        Assert.Equal(wav, File.ReadAllBytes(Assert.Single(Directory.GetFiles(Bank(Host.Ana)))));
    }

    [Fact]
    public void MicrophoneSpeechIsSavedAndSharedAndTalkWithoutSpeechIsRejected()
    {
        Host.Level();
        Host.Join();
        var ana = GameHost.Avatar(Host.Ana, Vector3.zero);
        var view = ana.photonView;
        var microphone = new LocalVoiceFramed<short> { Info = new VoiceInfo { SamplingRate = Rate, Channels = 1, FrameDurationSamples = Rate / 50 } };
        float clock = 0f;
        // Pushes one 960-sample frame per Host.Frame of simulated time, setting isTalking before
        // each push and stepping the engine after it; clock carries the sine phase across calls so
        // the tone runs on unbroken.
        void Talk(float seconds, float amplitude, bool talking)
        {
            for (int n = (int)Math.Round(seconds / Host.Frame); n > 0; n--, clock += Host.Frame)
            {
                PlayerVoiceChat.instance.isTalking = talking;
                var frame = new short[Rate / 50];
                for (int i = 0; i < frame.Length; i++)
                    frame[i] = (short)(amplitude * short.MaxValue * Math.Sin(2 * Math.PI * 150 * (clock + i / (float)Rate)));
                microphone.PushDataAsync(frame);
                Engine.Step(Host.Frame);
            }
        }

        Talk(0.3f, 0f, false); // the first capture request comes within ShareDelayMax (0.2 s in the settings file)
        Talk(2f, 0.003f, true); // talking, but a hum below speech
        Talk(0.6f, 0f, false);
        Talk(1.2f, 0.4f, true); // speech
        Talk(0.6f, 0f, false);

        var chunks = PhotonNetwork.StandInOutbox;
        // The third argument of each chunk is the total count, so the wait ends, within 10 s of
        // real time, once every chunk of the sample has been sent.
        Assert.True(Host.RunUntil(() => chunks.Count > 0 && chunks.Count == (int)chunks[0].Args[2], 10f, realTime: true));
        var saved = File.ReadAllBytes(Assert.Single(Directory.GetFiles(Bank(Host.Ana))));
        // Only one file exists, so the hum take was rejected; 1.7 × 48000 = 81600 samples.
        Assert.Equal((int)(1.7f * Rate), WavCodec.Decode(saved).Samples.Length); // the speech and half a second of silence
        Assert.All(chunks, rpc => Assert.True(rpc.View == view && rpc.Method == "ReceiveVoiceSampleChunk" && rpc.Target == RpcTarget.Others));
        var received = new VoiceSampleChunks();
        // Chunk arguments are data, index and count; fed in order into a fresh VoiceSampleChunks,
        // the last Add yields the whole file, which must equal the saved bytes.
        Assert.Equal(saved, chunks.Select(rpc => received.Add((byte[])rpc.Args[0], (int)rpc.Args[1], (int)rpc.Args[2])).ToArray()[^1]);
    }

    [Fact]
    public void ChunksFromTheOwnerAreSavedInTheirBankAndFromSomeoneElseIgnored()
    {
        Host.Level();
        Host.Join();
        var ben = GameHost.Avatar(Host.Ben, new Vector3(5f, 0f, 0f));
        var bens = VoiceSampleChunks.Split(WavCodec.Encode(new VoiceSample(Speech(1f), Rate)));
        var cleos = VoiceSampleChunks.Split(WavCodec.Encode(new VoiceSample(Speech(0.5f), Rate)));
        // Delivers chunks from through to − 1 to Ben's view as ReceiveVoiceSampleChunk calls from
        // the given sender.
        void Send(Photon.Realtime.Player sender, System.Collections.Generic.List<byte[]> chunks, int from, int to)
        {
            for (int i = from; i < to; i++) ben.photonView.ReceiveRpc(sender, "ReceiveVoiceSampleChunk", chunks[i], i, chunks.Count);
        }

        // Cleo's whole sample in the middle of Ben's: taken, it would be saved and cut Ben's short.
        Send(Host.Ben, bens, 0, bens.Count / 2);
        Send(Host.Cleo, cleos, 0, cleos.Count);
        Send(Host.Ben, bens, bens.Count / 2, bens.Count);

        // 48000 samples is Ben's one-second sample; Cleo's half second would hold 24000.
        Assert.True(Host.RunUntil(() => Holds(Bank(Host.Ben), Rate), 20f, realTime: true)); // saved in the background
        // A single file: Cleo's chunks were not saved here, and Ben's sample still arrived whole.
        Assert.Single(Directory.GetFiles(Bank(Host.Ben)));
    }
}
