/*
 * Checks TripChain: each Arrive chains on a roll below a third or on a queued ask, at most once
 * between Starts, reporting the roll, whether an ask was used and whether the cap refused it.
 */
using NorveLin.Enemies.Whispral;
using Xunit;

namespace Tests.Rules;

public class TripChainTests
{
    [Fact]
    public void ChainsOnARollUnderAThirdAtMostOnce()
    {
        float roll = 1f / 3f;
        var t = new TripChain(() => roll);
        t.Start();
        // A roll of exactly one third does not chain; 0.2 does.
        Assert.False(t.Arrive().Chains);
        roll = 0.2f;
        var a = t.Arrive();
        Assert.Equal((0.2f, false, false, true), (a.Roll, a.Asked, a.Capped, a.Chains));
        // After one chain the cap is reached: this arrival is Capped and does not chain.
        a = t.Arrive();
        Assert.Equal((true, false), (a.Capped, a.Chains));
    }

    [Fact]
    public void AskedChainsAreUsedOnePerArrivalAndWaitOutTheCap()
    {
        var t = new TripChain(() => 0.9f);
        t.Start();
        // Two asks are queued: the first arrival uses one, the cap refuses the second arrival, and
        // the leftover ask chains the first arrival after the next Start.
        t.ChainNextArrival();
        t.ChainNextArrival();
        var a = t.Arrive();
        Assert.Equal((true, false, true), (a.Asked, a.Capped, a.Chains));
        a = t.Arrive();
        Assert.Equal((false, true, false), (a.Asked, a.Capped, a.Chains));
        t.Start();
        a = t.Arrive();
        Assert.Equal((true, true), (a.Asked, a.Chains));
        t.Start();
        // With no asks left and rolls of 0.9, nothing chains.
        Assert.False(t.Arrive().Chains);
    }
}
