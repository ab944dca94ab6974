/*
 * Checks that Attachments reports a change only when its set of attached ids turns non-empty or
 * becomes empty again; detaching an unknown id or attaching another id gives NoChange.
 */
using NorveLin.Enemies.Whispral;
using Xunit;

namespace Tests.Rules;

public class AttachmentsTests
{
    [Fact]
    public void ReportsOnlyTheEmptyNonEmptyBoundary()
    {
        var a = new Attachments();
        Assert.Equal(HauntedTransition.NoChange, a.Detach(7));
        Assert.Equal(HauntedTransition.BecameHaunted, a.Attach(7));
        Assert.Equal(HauntedTransition.NoChange, a.Attach(9));
        // A second Attach(7) is not counted twice: the single Detach(7) below is enough to end the
        // haunting.
        Assert.Equal(HauntedTransition.NoChange, a.Attach(7));
        Assert.Equal(HauntedTransition.NoChange, a.Detach(5));
        Assert.Equal(HauntedTransition.NoChange, a.Detach(9));
        Assert.True(a.IsHaunted);
        Assert.Equal(HauntedTransition.StoppedBeingHaunted, a.Detach(7));
        Assert.False(a.IsHaunted);
        Assert.Equal(HauntedTransition.NoChange, a.Detach(7));
        Assert.Equal(HauntedTransition.BecameHaunted, a.Attach(9));
    }
}
