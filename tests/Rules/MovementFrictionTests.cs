/*
 * Checks MovementFriction, which moves Speed toward the target of each Update(target, time step)
 * and returns an Ease when it reports a change: two-stage easing from rest, snapping to rest when
 * braking, and a threshold for moving.
 */
using NorveLin.Enemies.Whispral;
using Xunit;

namespace Tests.Rules;

public class MovementFrictionTests
{
    [Fact]
    public void EasesInTwoStagesAndClosesTheEaseWithinFivePercent()
    {
        var m = new MovementFriction();
        // A target of 1 with 0.02 s ticks: the first two ticks reach 0.04 and 0.104, IsMoving is
        // already true at 0.04, and no Ease is returned yet.
        Assert.Null(m.Update(1f, 0.02f));
        Assert.Equal(0.04f, m.Speed, 1e-6f);
        Assert.True(m.IsMoving);
        Assert.Null(m.Update(1f, 0.02f));
        Assert.Equal(0.104f, m.Speed, 1e-6f);
        MovementFriction.Ease? ease = null;
        float before = 0f;
        int ticks = 2;
        // ticks counts every tick so far, the two above included, until Update returns an Ease.
        while (ease is null) { before = m.Speed; ease = m.Update(1f, 0.02f); ticks++; }
        // The Ease comes on the tick that first brings speed within 5% of the target, 0.95 or more
        // here, and spans the whole ease-in from 0.
        Assert.True(1f - before > 0.05f && 1f - m.Speed <= 0.05f);
        Assert.Equal((0f, 1f), (ease.Value.From, ease.Value.To));
        Assert.Equal(ticks * 0.02f, ease.Value.Duration, 1e-4f);
        Assert.Null(m.Update(1f, 0.02f));
        // This new target with a 0.1 s tick is taken at once: speed becomes 3 and the Ease reports
        // it over that 0.1 s.
        ease = m.Update(3f, 0.1f);
        Assert.Equal(3f, m.Speed);
        Assert.Equal((3f, 0.1f), (ease.Value.To, ease.Value.Duration));
    }

    [Fact]
    public void BrakingSnapsToRestButASlowTargetIsKept()
    {
        var m = new MovementFriction();
        m.Update(3f, 0.1f);
        for (int i = 0; i < 100 && m.Speed > 0f; i++) m.Update(0f, 0.02f);
        Assert.Equal(0f, m.Speed);
        Assert.False(m.IsMoving);
        // IsMoving stays false at 0.01 though it was true at 0.04, so a very slow target is kept
        // as speed without counting as motion.
        m.Update(0.01f, 0.1f);
        Assert.Equal(0.01f, m.Speed);
        Assert.False(m.IsMoving);
    }
}
