/*
 * Tests WhisperSchedule, which is polled with Update(time, haunting) and answers with a Step. The
 * caller reports each sound's length through Started, and the schedule fades Volume in and out. It
 * then waits a rolled silence and picks a side other than the last one. When haunting stops, a
 * playing sound is released and any remaining silence is dropped.
 */
using System;
using NorveLin.Enemies.Whispral;
using Xunit;
using static NorveLin.Enemies.Whispral.WhisperSchedule;

namespace Tests.Rules;

public class WhisperScheduleTests
{
    [Theory]
    [InlineData(0f, 8f, 0, 1)]
    [InlineData(0.5f, 11.5f, 2, 3)]
    [InlineData(1f, 15f, 4, 3)]
    public void PlaysFadesFallsSilentForTheRolledSpellOnANewSide(float roll, float silence, int first, int second)
    {
        // From the data, silence is 8 s at roll 0, 11.5 at 0.5 and 15 at 1. With roll 0.5 the
        // first side is 2, and the next, which cannot repeat it, is 3.
        var s = new WhisperSchedule(() => roll);
        Assert.Equal(Step.None, s.Update(0f, false));
        Assert.Equal(Step.Start, s.Update(1f, true));
        Assert.Equal(first, (int)s.LastSide);
        s.Started(10f);
        // A sound started at 1 with length 10 ends at 11. Volume is 0.5 half a second in, full in
        // the middle, and 0.5 three-quarters of a second before the end.
        s.Update(1.5f, true);
        Assert.Equal(0.5f, s.Volume);
        s.Update(6f, true);
        Assert.Equal(1f, s.Volume);
        s.Update(10.25f, true);
        Assert.Equal(0.5f, s.Volume, 1e-5f);
        Assert.Equal(Step.End, s.Update(11f, true));
        Assert.Equal(0f, s.Volume);
        Assert.Equal(1.5f, s.FadeLength);
        Assert.Equal(silence, s.SilenceLeft);
        // Silence counts from the End at 11.
        Assert.Equal(Step.None, s.Update(11f + silence - 0.01f, true));
        Assert.Equal(Step.Start, s.Update(11f + silence, true));
        Assert.Equal(second, (int)s.LastSide);
    }

    [Fact]
    public void NeverPlaysTheSameSideTwiceInARow()
    {
        var random = new Random(7);
        // Seeded so the run repeats; over 2000 one-second steps all five sides must appear.
        var s = new WhisperSchedule(() => (float)random.NextDouble());
        var seen = new bool[5];
        int last = -1;
        for (float t = 0f; t < 2000f; t += 1f)
        {
            if (s.Update(t, true) != Step.Start) continue;
            Assert.NotEqual(last, (int)s.LastSide);
            last = (int)s.LastSide;
            seen[(int)s.LastSide] = true;
            s.Started(0.5f);
        }
        Assert.All(seen, Assert.True);
    }

    [Fact]
    public void EndOfHauntingReleasesTheSoundOverASecondOrItsEnd()
    {
        var s = new WhisperSchedule(() => 0.5f);
        s.Update(0f, true);
        s.Started(10f);
        // Haunting stops half a second in and the release runs one second, so at 1 the volume is
        // half of the 0.5 it had.
        Assert.Equal(Step.None, s.Update(0.5f, false));
        Assert.True(s.IsReleasing);
        s.Update(1f, false);
        Assert.Equal(0.25f, s.Volume);
        Assert.Equal(Step.Release, s.Update(1.5f, false));
        Assert.Equal((0f, 1f, false), (s.Volume, s.FadeLength, s.IsPlaying));
        Assert.Equal(Step.None, s.Update(2f, false));
        Assert.Equal(Step.Start, s.Update(2f, true));
        s.Started(1f);
        s.Update(2.5f, false);
        // Only 0.5 s of the one-second sound is left, so the release shortens to that.
        Assert.Equal(Step.Release, s.Update(3f, false));
        Assert.Equal(0.5f, s.FadeLength);
        // After a release the next Start comes without a silence.
        Assert.Equal(Step.Start, s.Update(4f, true));
        s.Started(1f);
        Assert.Equal(Step.End, s.Update(5f, true));
        // Stopping during silence discards it, so the new haunting starts at once.
        Assert.Equal(Step.None, s.Update(6f, false));
        Assert.Equal(Step.Start, s.Update(6f, true));
    }
}
