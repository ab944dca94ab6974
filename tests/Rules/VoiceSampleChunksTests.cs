/*
 * Tests VoiceSampleChunks, which splits a byte array into 8192-byte chunks. Add(chunk, index,
 * count) returns null until the last chunk of a well-ordered transmission arrives, then returns
 * the whole array. The same receiver is reused across transmissions.
 */
using System.Linq;
using NorveLin.Enemies.Whispral;
using Xunit;

namespace Tests.Rules;

public class VoiceSampleChunksTests
{
    /// <summary>
    /// 2 * 8192 + 5 bytes, so Split gives two full chunks and a 5-byte tail.
    /// </summary>
    static readonly byte[] Wav = Enumerable.Range(0, 2 * 8192 + 5).Select(i => (byte)(i * 7)).ToArray();
    static readonly byte[][] Chunks = VoiceSampleChunks.Split(Wav).ToArray();

    [Fact]
    public void SplitsAndReassembles()
    {
        Assert.Equal(new[] { 8192, 8192, 5 }, Chunks.Select(c => c.Length));
        var receiver = new VoiceSampleChunks();
        for (int round = 0; round < 2; round++)
        {
            Assert.Null(receiver.Add(Chunks[0], 0, 3));
            Assert.Null(receiver.Add(Chunks[1], 1, 3));
            Assert.Equal(Wav, receiver.Add(Chunks[2], 2, 3));
        }
        // A repeated index 0 restarts the transmission rather than spoiling it.
        Assert.Null(receiver.Add(Chunks[0], 0, 3));
        Assert.Null(receiver.Add(Chunks[0], 0, 3));
        Assert.Null(receiver.Add(Chunks[1], 1, 3));
        Assert.Equal(Wav, receiver.Add(Chunks[2], 2, 3));
        // A one-chunk transmission is returned as soon as it arrives.
        Assert.Equal(Chunks[1], receiver.Add(Chunks[1], 0, 1));
    }

    [Theory]
    [InlineData(new[] { 1, 2 }, new[] { 3, 3 })]
    [InlineData(new[] { 0, 2, 1, 2 }, new[] { 3, 3, 3, 3 })]
    [InlineData(new[] { 0, 1, 2 }, new[] { 3, 4, 3 })]
    [InlineData(new[] { 0, 1, 2 }, new[] { 0, 0, 0 })]
    public void DropsATransmissionThatSkipsAheadLacksItsStartOrChangesCount(int[] indexes, int[] counts)
    {
        var receiver = new VoiceSampleChunks();
        // The cases are: no start, a skip from 0 to 2 that later chunks cannot repair, a count
        // changed partway, and a count of zero.
        for (int i = 0; i < indexes.Length; i++) Assert.Null(receiver.Add(Chunks[indexes[i]], indexes[i], counts[i]));
    }
}
