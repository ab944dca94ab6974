/*
 * Checks TalkerLook: only voices heard within reach are considered, the nearest becomes the
 * talker, and after enough silence it is let go.
 */
using NorveLin.Enemies.Whispral;
using Xunit;

namespace Tests.Rules;

public class TalkerLookTests
{
    [Fact]
    public void ListensToTheNearestInReachAndLetsGoAfterTheHold()
    {
        var t = new TalkerLook<string>(() => 0.25f);
        // Distance 6 is out of reach, while 5.99 later counts.
        t.Hear("edge", 6f);
        t.Update(0.1f);
        Assert.Null(t.Talker);
        t.Hear("a", 3f); t.Hear("b", 2f); t.Hear("c", 2f); t.Hear("d", 5.99f);
        t.Update(0.1f);
        // The nearest wins, and of b and c, both at 2, the first heard is kept.
        Assert.Equal("b", t.Talker);
        t.Update(2f);
        t.Hear("d", 5.99f);
        t.Update(0.1f);
        Assert.Equal(("d", 0f), (t.Talker, t.Silence));
        // With the delegate returning 0.25, d stays the talker through 2.25 s of silence and is
        // let go at 2.5 s.
        t.Update(2f); t.Update(0.25f);
        Assert.Equal("d", t.Talker);
        t.Update(0.25f);
        Assert.Null(t.Talker);
    }
}
