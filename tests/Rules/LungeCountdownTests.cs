/*
 * Drives LungeCountdown by Update(time step, a distance-like value, hidden, gazed): counting
 * starts in sight, pauses after a hidden grace, resumes after a sight hold, ends on gaze, and once
 * over lunges within reach and kills later.
 */
using NorveLin.Enemies.Whispral;
using Xunit;
using static NorveLin.Enemies.Whispral.LungeCountdown;

namespace Tests.Rules;

public class LungeCountdownTests
{
    [Fact]
    public void CountsInSightPausesAfterHiddenGraceAndResumesAfterSightHold()
    {
        var c = new LungeCountdown();
        // Before Start, Update returns nothing.
        Assert.Null(c.Update(1f, 1f, false, false));
        c.Start();
        Assert.Null(c.Update(1f, 1f, true, false));
        // Counting waits for sight: the hidden tick after Start gives nothing, and the first tick
        // in sight gives Started without counting its own 1 s.
        Assert.Equal(Event.Started, c.Update(1f, 1f, false, false));
        Assert.Equal(0f, c.Elapsed);
        Assert.Null(c.Update(0.5f, 1f, false, false));
        Assert.Null(c.Update(0.25f, 1f, true, false));
        // Hidden time inside the grace still counts: 0.5 s in sight plus two hidden 0.25 s ticks
        // makes Elapsed 1 when Paused comes.
        Assert.Equal(Event.Paused, c.Update(0.25f, 1f, true, false));
        Assert.Equal(1f, c.Elapsed);
        Assert.Null(c.Update(2f, 1f, true, false));
        Assert.Null(c.Update(0.25f, 1f, false, false));
        Assert.Null(c.Update(0.25f, 1f, true, false));
        Assert.Null(c.Update(0.25f, 1f, false, false));
        // Resuming needs unbroken sight: the hidden tick between two in-sight ticks restarts the
        // hold, and Resumed comes after two in-sight 0.25 s ticks in a row.
        Assert.Equal(Event.Resumed, c.Update(0.25f, 1f, false, false));
        Assert.Equal(Phase.Running, c.Current);
        Assert.Equal(1.75f, c.Elapsed);
    }

    [Fact]
    public void GazeEndsTheCountdownFromEveryCountingPhase()
    {
        for (int ticks = 0; ticks < 3; ticks++)
        {
            var c = new LungeCountdown();
            c.Start();
            if (ticks > 0) c.Update(1f, 1f, false, false);
            if (ticks > 1) { c.Update(1f, 1f, true, false); c.Update(1f, 1f, true, false); }
            // From waiting for sight, running and paused alike, a gaze gives Gazed, and the
            // countdown then stays Gazed even through a 10 s tick.
            Assert.Equal(Event.Gazed, c.Update(1f, 1f, false, true));
            Assert.Null(c.Update(10f, 1f, false, false));
            Assert.Equal(Phase.Gazed, c.Current);
        }
    }

    [Fact]
    public void OverOutOfReachIsSaidOnceThenLungesInReachAndKillsAfterDelay()
    {
        var c = new LungeCountdown();
        c.Start();
        c.Update(1f, 10f, false, false);
        Assert.Null(c.Update(4.5f, 10f, false, false));
        // Started counts 0, so 4.5 then 0.5 brings Elapsed to 5; at 10 that raises OverOutOfReach
        // once, and the next tick stays silent.
        Assert.Equal(Event.OverOutOfReach, c.Update(0.5f, 10f, false, false));
        Assert.Null(c.Update(1f, 10f, false, false));
        // Once over, a tick at 5 lunges at once where 10 did not.
        Assert.Equal(Event.Lunge, c.Update(0.1f, 5f, false, false));
        Assert.Null(c.Update(0.5f, 1f, true, true));
        // After Lunge the hidden and gaze flags are ignored, and Kill comes once two 0.5 s ticks
        // add to 1 s; nothing follows it.
        Assert.Equal(Event.Kill, c.Update(0.5f, 1f, false, false));
        Assert.Null(c.Update(1f, 1f, false, false));
        c.Start();
        c.Update(1f, 10f, false, false);
        // Start begins a new round; being over still allows Paused and Resumed, and the tick after
        // Resumed, at 1, lunges.
        Assert.Equal(Event.OverOutOfReach, c.Update(5f, 10f, false, false));
        c.Update(0.25f, 1f, true, false);
        Assert.Equal(Event.Paused, c.Update(0.25f, 1f, true, false));
        c.Update(0.25f, 1f, false, false);
        Assert.Equal(Event.Resumed, c.Update(0.25f, 1f, false, false));
        Assert.Equal(Event.Lunge, c.Update(0.25f, 1f, false, false));
    }
}
