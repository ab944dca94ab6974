using System;
using System.Collections.Generic;
using System.Linq;

namespace NorveLin.Enemies.Whispral {
/// <summary>
/// Re-assembly of a Voice Sample received chunk by chunk, since Photon caps the
/// size of an event. Pure, so it is testable without Photon; the RPC relaying
/// the chunks lives in <see cref="VoiceSampleSharing"/>.
/// </summary>
public sealed class VoiceSampleChunks
{
    /// Chunk size in bytes.
    public const int ChunkSizeBytes = 8192;

    /// Splits a WAV payload into chunks.
    public static List<byte[]> Split(byte[] wav)
    {
        var chunks = new List<byte[]>();
        for (var offset = 0; offset < wav.Length; offset += ChunkSizeBytes)
        {
            chunks.Add(wav.AsSpan(offset, Math.Min(ChunkSizeBytes, wav.Length - offset)).ToArray());
        }
        return chunks;
    }

    private List<byte[]>? _received;
    private int _expectedCount;

    /// <summary>
    /// Receives chunk <paramref name="index"/> of a <paramref name="count"/>
    /// payload sent by one other player.
    /// </summary>
    /// <returns>The whole payload once it is complete, <c>null</c> until then.</returns>
    /// <remarks>
    /// A chunk that skips ahead of the ones already received, or that arrives
    /// without the first one, throws away the part received so far.
    /// </remarks>
    public byte[]? Add(byte[] chunk, int index, int count)
    {
        if (index == 0)
        {
            // A new transmission; whatever was being received is abandoned.
            _received = new List<byte[]>();
            _expectedCount = count;
        }

        if (_received is null || count <= 0 || count != _expectedCount
            || index != _received.Count)
        {
            _received = null;
            return null;
        }

        _received.Add(chunk);
        if (_received.Count < _expectedCount)
        {
            return null;
        }

        var payload = _received.SelectMany(c => c).ToArray();
        _received = null;
        return payload;
    }
}
}
