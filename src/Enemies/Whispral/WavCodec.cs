/*
 * Converts a VoiceSample to and from a 16-bit PCM mono WAV. Encode writes a fixed 44-byte header
 * and then the samples as little-endian shorts, clamped to the short range. Decode checks the
 * RIFF/WAVE tags and walks the chunks in order. It takes the sample rate from a fmt chunk and
 * returns at the first data chunk, so fmt must come before data. Any malformed input raises
 * InvalidDataException.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace NorveLin.Enemies.Whispral {
/// <summary>
/// Conversion between a <see cref="VoiceSample"/> and a 16-bit PCM mono WAV
/// file. Pure.
/// </summary>
public static class WavCodec
{
    /// <summary>
    /// The header is 12 bytes of RIFF/WAVE, 24 bytes of fmt chunk and 8 bytes of data chunk header;
    /// the samples follow directly.
    /// </summary>
    private const int HeaderSize = 44;
    private const short PcmFormat = 1;
    private const short Channels = 1;
    private const short BitsPerSample = 16;
    private const short BytesPerSample = 2;
    /// <summary>
    /// Scaling by 32768 maps -1.0 exactly to -32768, while +1.0 gives 32768 and is clamped to
    /// 32767.
    /// </summary>
    internal const float FullScale = 32768f;

    public static byte[] Encode(VoiceSample sample)
    {
        var dataSize = sample.Samples.Length * BytesPerSample;
        var wav = new byte[HeaderSize + dataSize];
        var span = wav.AsSpan();

        WriteId(span, 0, "RIFF");
        // The RIFF size counts everything after its own 8 bytes: for 1000 samples it is 36 + 2000
        // = 2036.
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(4), HeaderSize - 8 + dataSize);
        WriteId(span, 8, "WAVE");
        WriteId(span, 12, "fmt ");
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(span.Slice(20), PcmFormat);
        BinaryPrimitives.WriteInt16LittleEndian(span.Slice(22), Channels);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(24), sample.SampleRate);
        // Byte rate is the sample rate times the 2-byte block of one mono 16-bit sample, so 48000
        // Hz gives 96000.
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(28), sample.SampleRate * BytesPerSample);
        BinaryPrimitives.WriteInt16LittleEndian(span.Slice(32), BytesPerSample);
        BinaryPrimitives.WriteInt16LittleEndian(span.Slice(34), BitsPerSample);
        WriteId(span, 36, "data");
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(40), dataSize);

        for (var i = 0; i < sample.Samples.Length; i++)
        {
            // For example, 0.5 becomes 16384, and 1.2 becomes 39322, which is clamped to 32767
            // before the cast so it cannot wrap round.
            var value = Math.Clamp((int)Math.Round(sample.Samples[i] * FullScale), short.MinValue, short.MaxValue);
            BinaryPrimitives.WriteInt16LittleEndian(span.Slice(HeaderSize + i * BytesPerSample), (short)value);
        }
        return wav;
    }

    /// <summary>
    /// Reads a 16-bit PCM mono WAV file, walking its chunks up to the data one.
    /// </summary>
    /// <exception cref="InvalidDataException">The file is not such a WAV.</exception>
    public static VoiceSample Decode(byte[] wav)
    {
        // Twelve bytes hold the RIFF tag, its size and the WAVE tag; the RIFF size field itself is
        // never checked.
        if (wav.Length < 12 || ReadId(wav, 0) != "RIFF" || ReadId(wav, 8) != "WAVE")
        {
            throw new InvalidDataException("Not a WAV file.");
        }

        int? sampleRate = null;
        var offset = 12;
        // Each chunk needs an 8-byte header; any chunk that is neither fmt nor data is skipped.
        while (offset + 8 <= wav.Length)
        {
            var id = ReadId(wav, offset);
            var size = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(offset + 4));
            var start = offset + 8;
            // Comparing the size with the bytes left, instead of adding start and size, keeps a
            // huge declared size from overflowing int.
            if (size < 0 || size > wav.Length - start)
            {
                throw new InvalidDataException($"WAV chunk '{id}' runs past the end of the file.");
            }

            var body = wav.AsSpan(start, size);
            if (id == "fmt ")
            {
                // A later fmt chunk overrides the sample rate from an earlier one.
                sampleRate = ReadFormat(body);
            }
            else if (id == "data")
            {
                if (sampleRate is null)
                {
                    throw new InvalidDataException("WAV data chunk before its fmt chunk.");
                }
                // Anything after the first data chunk is ignored.
                return new VoiceSample(ReadSamples(body), sampleRate.Value);
            }

            // Chunks are padded to an even size.
            offset = start + size + (size & 1);
        }

        // This is also reached when the last chunk's even padding pushes the offset past the end.
        throw new InvalidDataException("WAV file without a data chunk.");
    }

    private static int ReadFormat(ReadOnlySpan<byte> fmt)
    {
        if (fmt.Length < 16)
        {
            throw new InvalidDataException("WAV fmt chunk too short.");
        }

        var format = BinaryPrimitives.ReadInt16LittleEndian(fmt);
        var channels = BinaryPrimitives.ReadInt16LittleEndian(fmt.Slice(2));
        var sampleRate = BinaryPrimitives.ReadInt32LittleEndian(fmt.Slice(4));
        // Bytes 8 to 13 of fmt, the byte rate and block align, are not checked.
        var bits = BinaryPrimitives.ReadInt16LittleEndian(fmt.Slice(14));
        if (format != PcmFormat || channels != Channels || bits != BitsPerSample || sampleRate <= 0)
        {
            throw new InvalidDataException(
                $"Not a 16-bit PCM mono WAV (format {format}, {channels} channels, {bits} bits, {sampleRate} Hz).");
        }
        return sampleRate;
    }

    private static float[] ReadSamples(ReadOnlySpan<byte> data)
    {
        // An odd trailing data byte is dropped by the integer division.
        var samples = new float[data.Length / BytesPerSample];
        for (var i = 0; i < samples.Length; i++)
        {
            samples[i] = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(i * BytesPerSample)) / FullScale;
        }
        return samples;
    }

    private static void WriteId(Span<byte> wav, int offset, string id)
    {
        Encoding.ASCII.GetBytes(id.AsSpan(), wav.Slice(offset));
    }

    private static string ReadId(byte[] wav, int offset)
    {
        // A byte outside ASCII decodes as '?', so a tag containing one never matches.
        return Encoding.ASCII.GetString(wav, offset, 4);
    }
}
}
