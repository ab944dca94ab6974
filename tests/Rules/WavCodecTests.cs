/*
 * Tests WavCodec. Encode writes a 44-byte RIFF header plus 16-bit samples, and Decode reads that
 * back and skips unknown chunks. Decode throws InvalidDataException for anything but a 16-bit mono
 * PCM WAV.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using NorveLin.Enemies.Whispral;
using Xunit;

namespace Tests.Rules;

public class WavCodecTests
{
    static readonly float[] Samples = { 0f, 0.5f, -1f, 1f, -0.25f, 0.3f };

    [Fact]
    public void RoundTripsAndSkipsPaddedUnknownChunks()
    {
        var wav = WavCodec.Encode(new VoiceSample(Samples, 22050));
        // 44 header bytes plus two bytes per sample.
        Assert.Equal(44 + 2 * Samples.Length, wav.Length);
        // A LIST chunk of odd size 3 plus one pad byte, inserted at 36, right after the 12-byte
        // RIFF header and the 24-byte fmt chunk.
        var list = Encoding.ASCII.GetBytes("LIST").Concat(new byte[] { 3, 0, 0, 0, 1, 2, 3, 0 });
        var withList = wav.Take(36).Concat(list).Concat(wav.Skip(36)).ToArray();
        foreach (var bytes in new[] { wav, withList })
        {
            var decoded = WavCodec.Decode(bytes);
            Assert.Equal(22050, decoded.SampleRate);
            Assert.Equal(Samples.Length, decoded.Samples.Length);
            // The tolerance is one 16-bit step.
            for (int i = 0; i < Samples.Length; i++) Assert.Equal(Samples[i], decoded.Samples[i], 1f / 32768f);
        }
    }

    [Theory]
    [InlineData("short")]
    [InlineData("not RIFF")]
    [InlineData("data before fmt")]
    [InlineData("stereo")]
    [InlineData("8-bit")]
    [InlineData("not PCM")]
    [InlineData("chunk past end")]
    [InlineData("no data")]
    public void RejectsWhatIsNotA16BitMonoPcmWav(string fault)
    {
        var wav = WavCodec.Encode(new VoiceSample(Samples, 8000));
        // "short" leaves 11 bytes, too few for the RIFF header. "data before fmt" moves the fmt
        // chunk (bytes 12 to 35) behind the data chunk.
        wav = fault switch
        {
            "short" => wav.Take(11).ToArray(),
            "not RIFF" => Encoding.ASCII.GetBytes("RIFX").Concat(wav.Skip(4)).ToArray(),
            "data before fmt" => wav.Take(12).Concat(wav.Skip(36)).Concat(wav.Skip(12).Take(24)).ToArray(),
            "no data" => wav.Take(36).ToArray(),
            _ => wav,
        };
        // In the standard header, offset 20 is the format code, 22 the channel count, 34 the bits
        // per sample, and 40 the data chunk size, so adding one makes that chunk run past the end.
        if (fault == "stereo") wav[22] = 2;
        if (fault == "8-bit") wav[34] = 8;
        if (fault == "not PCM") wav[20] = 3;
        if (fault == "chunk past end") wav[40] += 1;
        Assert.Throws<InvalidDataException>(() => WavCodec.Decode(wav));
    }
}
