/*
 * Checks Presence: of the rows, timers 0.4 and 0.99 are refilled to 20 while 0, 1 and 5 are left;
 * ReturnDelay maps 0, 0.5 and 1 to 120, 150 and 180 s; RoamPoint takes the first non-null source,
 * tagged, or null.
 */
using NorveLin.Enemies.Whispral;
using Xunit;

namespace Tests.Rules;

public class PresenceTests
{
    [Theory]
    [InlineData(0f, null)]
    [InlineData(0.4f, 20f)]
    [InlineData(0.99f, 20f)]
    [InlineData(1f, null)]
    [InlineData(5f, null)]
    public void RefillsOnlyATimerAboutToRunOut(float timer, float? refilled)
    {
        Assert.Equal(refilled, Presence.RefilledSpawnTimer(timer));
    }

    [Fact]
    public void ReturnsAfterTwoToThreeMinutesAndRoamsFromThePreferredSource()
    {
        Assert.Equal((120f, 150f, 180f), (Presence.ReturnDelay(0f), Presence.ReturnDelay(0.5f), Presence.ReturnDelay(1f)));
        Assert.Equal(("team", Presence.RoamPointSource.NearTheTeam), Presence.RoamPoint("team", "self", "any"));
        Assert.Equal(("self", Presence.RoamPointSource.AroundItself), Presence.RoamPoint(null, "self", "any"));
        Assert.Equal(("any", Presence.RoamPointSource.Anywhere), Presence.RoamPoint<string>(null, null, "any"));
        Assert.Null(Presence.RoamPoint<string>(null, null, null));
    }
}
