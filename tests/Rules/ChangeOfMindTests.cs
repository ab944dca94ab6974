/*
 * Checks ChangeOfMind, which rolls its chance once for each full second fed to Update and, once
 * per Start, returns a change when a roll falls below the chance or when ChangeNow asked, asks
 * coming first.
 */
using NorveLin.Enemies.Whispral;
using Xunit;

namespace Tests.Rules;

public class ChangeOfMindTests
{
    [Fact]
    public void RollsOncePerSecondCarryingTheRestAndChangesOnceBelowChance()
    {
        int rolls = 0;
        float roll = 0.03f;
        var c = new ChangeOfMind(() => { rolls++; return roll; });
        c.Start();
        // Time carries over: 0.75 s rolls nothing, 0.5 s more passes 1 s for one roll with 0.25 s
        // left, and another 0.75 s completes the next second.
        Assert.Null(c.Update(0.75f));
        Assert.Equal(0, rolls);
        Assert.Null(c.Update(0.5f));
        Assert.Equal(1, rolls);
        Assert.Null(c.Update(0.75f));
        Assert.Equal(2, rolls);
        // A 5 s step still rolls once; the rest is carried, so the Update(0) below rolls again
        // without time passing.
        Assert.Null(c.Update(5f));
        Assert.Equal(3, rolls);
        // 0.03 left the mind unchanged and 0.02 changes it, so the chance lies between them.
        roll = 0.02f;
        var change = c.Update(0f).Value;
        Assert.Equal(((float?)0.02f, false, false), (change.Roll, change.Asked, change.Capped));
        // After one change, even 10 s brings no further roll.
        Assert.Null(c.Update(10f));
        Assert.Equal(4, rolls);
    }

    [Fact]
    public void AskedChangesComeFirstAndARefusalIsReportedOnce()
    {
        var c = new ChangeOfMind(() => 0f);
        c.Start();
        c.ChangeNow();
        var change = c.Update(0f).Value;
        // An asked change needs no roll, so Roll is null.
        Assert.Equal(((float?)null, true, false), (change.Roll, change.Asked, change.Capped));
        c.ChangeNow();
        c.ChangeNow();
        // Two more asks after that change: the first update reports the refusal as Capped, after
        // which updates give nothing, even for a new ask.
        change = c.Update(0f).Value;
        Assert.Equal((true, true), (change.Asked, change.Capped));
        Assert.Null(c.Update(0f));
        c.ChangeNow();
        Assert.Null(c.Update(0f));
        // Refused asks stay queued: after each Start one is served uncapped, the first Start's
        // next update reports the cap again, and after three Starts none are left and 0.5 s is too
        // short to roll.
        c.Start();
        Assert.False(c.Update(0f).Value.Capped);
        Assert.True(c.Update(0f).Value.Capped);
        c.Start();
        Assert.False(c.Update(0f).Value.Capped);
        c.Start();
        Assert.False(c.Update(0f).Value.Capped);
        c.Start();
        Assert.Null(c.Update(0.5f));
    }
}
