/*
 * Checks AudioFilters on synthetic signals: a 300 Hz low-pass, a pitch shift by interpolation,
 * multiplication by a 30 Hz carrier, and half-second padding with faded edges.
 */
using System;
using System.Linq;
using NorveLin.Enemies.Whispral;
using Xunit;

namespace Tests.Rules;

public class AudioFiltersTests
{
    /// <summary>
    /// One second of a sine at hz, rate samples long, with unit amplitude.
    /// </summary>
    static float[] Tone(float hz, int rate) => Enumerable.Range(0, rate).Select(i => MathF.Sin(2f * MathF.PI * hz * i / rate)).ToArray();

    [Fact]
    public void LowPassDullsAHighToneAndKeepsALowOne()
    {
        // Skipping the first 4000 samples, half a second at 8000 Hz, keeps the filter's start-up
        // out of the peak.
        float Peak(float hz) => AudioFilters.ApplyLowPassFilter(Tone(hz, 8000), 8000, 300f).Skip(4000).Max(Math.Abs);
        Assert.True(Peak(3000f) < 0.2f);
        Assert.True(Peak(50f) > 0.9f);
    }

    [Fact]
    public void PitchShiftByHalfDoublesTheLengthInterpolating()
    {
        // A factor of 0.5 turns 4 samples into 8: odd outputs are midpoints of neighbours, and the
        // last repeats −1 since nothing follows it.
        Assert.Equal(new[] { 0f, 0.5f, 1f, 0.5f, 0f, -0.5f, -1f, -1f },
            AudioFilters.ApplyPitchShift(new[] { 0f, 1f, 0f, -1f }, 0.5f));
    }

    [Fact]
    public void AlienFilterMultipliesByAThirtyHertzCarrier()
    {
        // At 120 samples per second a 30 Hz carrier has a 4-sample period, so a constant 1 becomes
        // 0, 1, 0, −1, 0.
        var result = AudioFilters.ApplyAlienFilter(Enumerable.Repeat(1f, 5).ToArray(), 120);
        Assert.Equal(5, result.Length);
        var expected = new[] { 0f, 1f, 0f, -1f, 0f };
        for (int i = 0; i < 5; i++) Assert.Equal(expected[i], result[i], 1e-5f);
    }

    [Fact]
    public void PadsHalfASecondEitherSideAndFadesTheEdges()
    {
        // At rate 100 half a second is 50 samples each side, so 100 samples become 200, and the
        // fade ramps over the first and last three of the original.
        var result = AudioFilters.ApplyFadeAndPadding(Enumerable.Repeat(1f, 100).ToArray(), 100);
        Assert.Equal(200, result.Length);
        Assert.All(result.Take(50).Concat(result.Skip(150)), s => Assert.Equal(0f, s));
        Assert.Equal(new[] { 0f, 0.5f, 1f }, result.Skip(50).Take(3));
        Assert.Equal(new[] { 1f, 0.5f, 0f }, result.Skip(147).Take(3));
        Assert.All(result.Skip(52).Take(96), s => Assert.Equal(1f, s));
    }
}
