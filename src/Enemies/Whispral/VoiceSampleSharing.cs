using System;
using System.Collections;
using System.Threading.Tasks;
using Photon.Pun;
using UnityEngine;
using NorveLin.QuavavanFramework;

namespace NorveLin.Enemies.Whispral {
/// <summary>
/// Keeps spoken Captures as Voice Samples for the Whispral and shares them with
/// the other players. On every client, attached to each player avatar: on the
/// owner's client it takes the Captures, saves them and shares them; on the
/// other clients (it does not matter alive or dead) it receives them and saves
/// them.
/// </summary>
public sealed class VoiceSampleSharing : MonoBehaviour
{
    private static readonly QuavavanLogger LOG = QuavavanLogger.Create<VoiceSampleSharing>(true);

    /// Chunks are spaced out to stay below Photon's rate limits.
    private static readonly WaitForSeconds ChunkDelay = new WaitForSeconds(0.125f);

    private readonly VoiceSampleChunks _received = new VoiceSampleChunks();

    private PhotonView _photonView = null!;
    private PlayerAvatar _playerAvatar = null!;

    private void Awake()
    {
        _photonView = GetComponent<PhotonView>();
        _playerAvatar = GetComponent<PlayerAvatar>();
    }

    private IEnumerator Start()
    {
        if (!_photonView.IsMine)
        {
            yield break;
        }

        while (!_playerAvatar.voiceChat)
        {
            yield return null;
        }

        if (!SemiFunc.RunIsLevel())
        {
            yield break;
        }

        LOG.Info(
            $"Voice Sample sharing started for the local player {VoiceBankKeys.VoiceBankKey(_playerAvatar)}.");
        StartCoroutine(RequestCaptures());
        yield return SaveAndShareCaptures();
    }

    /// Asks the recorder for a Capture now and then, each one within the chosen
    /// range after the previous one.
    private static IEnumerator RequestCaptures()
    {
        while (true)
        {
            yield return new WaitForSeconds(
                UnityEngine.Random.Range(NorveLin.ShareDelay.Min, NorveLin.ShareDelay.Max));
            NorveLin.VoiceRecorder.RequestCapture();
        }
    }

    /// <summary>
    /// Takes the Captures, validates them, saves them in the local owner's Voice
    /// Bank and shares them with the other players.
    /// </summary>
    private IEnumerator SaveAndShareCaptures()
    {
        // Clear anything that piled up on the client while the level loaded: the
        // Photon avatar only exists once the level is fully loaded.
        NorveLin.VoiceRecorder.Clear();

        var player = VoiceBankKeys.VoiceBankKey(_playerAvatar);
        while (true)
        {
            if (!NorveLin.VoiceRecorder.TryTakeCapture(out var capture))
            {
                yield return null;
                continue;
            }

            // The configuration is read on the main thread; the work on the
            // float samples runs in the background.
            var minDuration = NorveLin.ConfigAudioMinDuration.Value;
            var saving = Task.Run(() => ValidateAndSave(capture, player, minDuration));
            while (!saving.IsCompleted)
            {
                yield return null;
            }

            var (result, wav) = saving.Result;
            if (wav is not null)
            {
                yield return Share(wav, player);
            }
        }
    }

    /// <summary>
    /// Validates a Capture and saves it as a Voice Sample. Pure runtime work, so
    /// it runs in the background: no Unity API is called here.
    /// </summary>
    /// <returns>The validation summary and, if the capture was accepted, the WAV.</returns>
    private static (string Result, byte[]? Wav) ValidateAndSave(
        Capture capture, PlayerKey player, float minDuration)
    {
        var result = "not validated";
        try
        {
            var (accepted, reason) = CaptureValidation.Validate(capture, minDuration, NorveLin.SpeechCheck);
            result = (accepted ? "accepted" : "rejected")
                + $" ({capture.DurationSeconds:F2} s at {capture.Sample.SampleRate} Hz): {reason}";
            if (!accepted)
            {
                LOG.Debug($"Capture {result}");
                return (result, null);
            }

            NorveLin.VoiceBanks.Save(player, capture.Sample);
            var wav = WavCodec.Encode(capture.Sample);
            LOG.Debug($"Capture {result}. Voice Sample saved in the Voice Bank of {player}.");
            return (result, wav);
        }
        catch (Exception exception)
        {
            LOG.Error($"Error validating or saving a Capture of {player}: {exception.Message}");
            return (result, null);
        }
    }

    private IEnumerator Share(byte[] wav, PlayerKey player)
    {
        var chunks = VoiceSampleChunks.Split(wav);
        LOG.Debug($"Sharing a Voice Sample of {player}: {wav.Length} bytes in {chunks.Count} chunks.");

        for (var index = 0; index < chunks.Count; index++)
        {
            if (!PhotonNetwork.IsConnectedAndReady)
            {
                LOG.Warning("Photon not connected, Voice Sample sharing aborted.");
                yield break;
            }

            _photonView.RPC(nameof(ReceiveVoiceSampleChunk), RpcTarget.Others,
                chunks[index], index, chunks.Count);
            yield return ChunkDelay;
        }

        LOG.Debug($"Voice Sample of {player} shared: {chunks.Count} chunks sent.");
    }

    [PunRPC] // Executed on every client except the sender.
    public void ReceiveVoiceSampleChunk(byte[] chunk, int chunkIndex, int chunkCount,
        PhotonMessageInfo info)
    {
        if (info.Sender != _photonView.Owner)
        {
            return; // Only the owner of the avatar shares its Voice Samples.
        }

        var wav = _received.Add(chunk, chunkIndex, chunkCount);
        if (wav is null)
        {
            return;
        }

        var player = VoiceBankKeys.VoiceBankKey(_playerAvatar);
        LOG.Debug($"Voice Sample received from {player}: {wav.Length} bytes in {chunkCount} chunks.");
        SaveReceived(wav, player);
    }

    private static async void SaveReceived(byte[] wav, PlayerKey player)
    {
        try
        {
            await Task.Run(() => NorveLin.VoiceBanks.Save(player, WavCodec.Decode(wav)));
            LOG.Debug($"Voice Sample received from {player} saved in their Voice Bank.");
        }
        catch (Exception exception)
        {
            LOG.Error($"Error saving the Voice Sample received from {player}: {exception.Message}");
        }
    }
}
}
