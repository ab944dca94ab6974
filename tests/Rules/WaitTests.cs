/*
 * Tests Wait, which draws every random roll from the injected function. Wait.Toward turns the head
 * to an angle and drags the body along only when the head would sit more than 40 degrees off it.
 */
using System.Collections.Generic;
using NorveLin.Enemies.Whispral;
using Xunit;

namespace Tests.Rules;

public class WaitTests
{
    [Fact]
    public void WaitsTurnsRoundAndGlancesUntilOver()
    {
        var rolls = new Queue<float>(new[] { 0.5f, 0f, 0f, 1f, 0f, 0.5f });
        var w = new Wait(() => rolls.Dequeue());
        w.TurnRoundNextWait();
        // Only this Start, made after TurnRoundNextWait, returns true; the later one returns
        // false.
        Assert.True(w.Start());
        Assert.Equal(3f, w.Duration);
        Assert.Null(w.Update(0.5f));
        var g = w.Update(0.5f).Value;
        // Toward(120, 0) moves the body to 80, which is 40 behind the head.
        Assert.Equal((120f, 120f, 80f, true), (g.Head, g.OffBody, g.Body, g.BodyFollows));
        w.GlanceToBoundNext();
        g = w.Update(1f).Value;
        // After GlanceToBoundNext the head swings to -120, and the body at 80 follows to -80.
        Assert.Equal((-120f, -80f), (g.Head, g.Body));
        Assert.Null(w.Update(1f));
        // All six rolls are used by a wait that ran its full three seconds.
        Assert.Empty(rolls);
        rolls.Enqueue(0f); rolls.Enqueue(0f); rolls.Enqueue(0.25f);
        Assert.False(w.Start());
        Assert.Equal(2f, w.Duration);
    }

    [Theory]
    [InlineData(100f, 0f, 60f, true)]
    [InlineData(-100f, 0f, -60f, true)]
    [InlineData(40f, 0f, 0f, false)]
    [InlineData(30f, 50f, 50f, false)]
    [InlineData(-120f, 80f, -80f, true)]
    public void BodyFollowsOnlyBeyondHeadReach(float head, float body, float newBody, bool follows)
    {
        // Head 100 over body 0 puts the body at 60, while head 40 is exactly at reach and leaves
        // it.
        var g = Wait.Toward(head, body);
        Assert.Equal((head - body, newBody, follows), (g.OffBody, g.Body, g.BodyFollows));
    }
}
