/*
 * Checks CaptureValidation.Validate: the minimum duration is tested first, then the speech check,
 * if any, decides, and a check that throws accepts with its message in the reason.
 */
using System;
using NorveLin.Enemies.Whispral;
using Xunit;

namespace Tests.Rules;

public class CaptureValidationTests
{
    /// <summary>
    /// At 100 Hz, 100 samples last one second; trailing is the count passed for silence at the end.
    /// </summary>
    static Capture Capture(int length, int trailing) => new(new VoiceSample(new float[length], 100), trailing);

    [Fact]
    public void DurationThenVadDecide()
    {
        SpeechCheck throws = (_, _) => throw new InvalidOperationException("boom");
        // 99 samples fall short of 1 s; the throwing check would have turned this into acceptance,
        // so it was never called.
        Assert.False(CaptureValidation.Validate(Capture(99, 0), 1f, throws).Accepted);
        Assert.Equal((true, "no VAD"), CaptureValidation.Validate(Capture(100, 0), 1f, null));
        Assert.Equal((false, "VAD quiet"), CaptureValidation.Validate(Capture(100, 0), 1f, (_, _) => (false, "quiet")));
        Assert.Equal((true, "VAD loud"), CaptureValidation.Validate(Capture(100, 0), 1f, (_, _) => (true, "loud")));
        var (accepted, reason) = CaptureValidation.Validate(Capture(100, 0), 1f, throws);
        Assert.True(accepted);
        Assert.Contains("boom", reason);
    }

    /// <summary>
    /// With 190 trailing, the 10 samples left are checked; with 195 only 5 would be left, and the
    /// whole 200 are checked instead.
    /// </summary>
    [Theory]
    [InlineData(200, 0, 200)]
    [InlineData(200, 50, 150)]
    [InlineData(200, 190, 10)]
    [InlineData(200, 195, 200)]
    public void VadHearsOnlyTheSpeechBeforeTrailingSilence(int length, int trailing, int checkedLength)
    {
        int seen = -1;
        // A minimum of 0 lets every length through to the check, which records the length it was
        // given.
        CaptureValidation.Validate(Capture(length, trailing), 0f, (s, rate) => { seen = s.Length; return (true, ""); });
        Assert.Equal(checkedLength, seen);
    }
}
