/*
 * Checks Avoidance.Deflection, taking a heading and another player's offset: the push is only ever
 * sideways, zero for a player behind, beside or at distance 2, away from one ahead to either side.
 */
using NorveLin.Enemies.Whispral;
using Xunit;

namespace Tests.Rules;

public class AvoidanceTests
{
    [Theory]
    [InlineData(0f, 1f, 0f, -1f, 0f)]
    [InlineData(0f, 1f, 1f, 0f, 0f)]
    [InlineData(0f, 1f, 0f, 2f, 0f)]
    [InlineData(0f, 1f, 1f, 1f, -0.5857864f)]
    [InlineData(0f, 1f, -1f, 1f, 0.5857864f)]
    [InlineData(0f, 2f, 0f, 1f, 2f)]
    public void PushesSidewaysAwayFromAPlayerAheadWithinReach(float dx, float dz, float ox, float oz, float pushX)
    {
        var (x, z) = Avoidance.Deflection(dx, dz, ox, oz);
        Assert.Equal(pushX, x, 1e-5f);
        Assert.Equal(0f, z);
    }
}
