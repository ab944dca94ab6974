/*
 * Checks SteeringPath: a steer point the look-ahead distance along the path, corners rounded by
 * cutting onto the next leg, the remaining distance, and OutsideOfTurn, which moves a corner away
 * from the turn or gives null.
 */
using NorveLin.Enemies.Whispral;
using Xunit;

namespace Tests.Rules;

public class SteeringPathTests
{
    [Fact]
    public void SteersAheadRoundsCornersAndMeasuresWhatIsLeft()
    {
        var p = new SteeringPath(8);
        p.Clear();
        // An empty path steers to the position it is given.
        Assert.Equal((5f, 5f), p.Steer(5f, 5f, 2f));
        p.Add(0f, 0f); p.Add(10f, 0f); p.Add(10f, 10f);
        // A fresh path's remaining distance is both legs, 10 + 10.
        Assert.Equal(20f, p.RemainingDistance);
        Assert.Equal((3f, 0f), p.Steer(0f, 0f, 3f));
        Assert.Null(p.RoundedCorner);
        // From (9, 0) with look-ahead 2 the corner at index 1 is rounded: (10, √3 ≈ 1.732) on the
        // next leg lies exactly 2 away, since 1² + 3 = 4.
        var (x, z) = p.Steer(9f, 0f, 2f);
        Assert.Equal(1, p.RoundedCorner);
        Assert.Equal(10f, x, 1e-5f);
        Assert.Equal(1.7320508f, z, 1e-5f);
        // While rounding, the remaining distance runs straight from the position to the end: √(1²
        // + 10²) = √101 ≈ 10.049876.
        Assert.Equal(10.049876f, p.RemainingDistance, 1e-5f);
        // Near the end the point is clamped to the last point, no corner is rounded, and 1 unit is
        // left.
        Assert.Equal((10f, 10f), p.Steer(10f, 9f, 2f));
        Assert.Null(p.RoundedCorner);
        Assert.Equal(1f, p.RemainingDistance);
    }

    [Fact]
    public void CornersAlreadyPassedOnANewPathAreNotRounded()
    {
        var p = new SteeringPath(8);
        p.Clear();
        p.Add(0f, 0f); p.Add(1f, 0f); p.Add(1f, 10f);
        // (1, 0.5) is already past the corner (1, 0), so steering runs 2 along the second leg to
        // (1, 2.5) without rounding it.
        Assert.Equal((1f, 2.5f), p.Steer(1f, 0.5f, 2f));
        Assert.Null(p.RoundedCorner);
    }

    /// <summary>
    /// With offset 1 the corner at (10, 0) moves 1 along the bisector away from the turn, to
    /// (10.707, −0.707) when the path turns toward +z, mirrored for −z; a straight line, a bend of
    /// 0.5 over 10, or a zero-length leg give null.
    /// </summary>
    [Theory]
    [InlineData(0f, 0f, 10f, 0f, 10f, 10f, 10.707107f, -0.707107f)]
    [InlineData(0f, 0f, 10f, 0f, 10f, -10f, 10.707107f, 0.707107f)]
    [InlineData(0f, 0f, 10f, 0f, 20f, 0f, float.NaN, float.NaN)]
    [InlineData(0f, 0f, 10f, 0f, 20f, 0.5f, float.NaN, float.NaN)]
    [InlineData(0f, 0f, 0f, 0f, 10f, 0f, float.NaN, float.NaN)]
    [InlineData(0f, 0f, 10f, 0f, 10f, 0f, float.NaN, float.NaN)]
    public void OutsideOfTurnMovesTheCornerAwayFromTheTurnOrGivesNull(
        float px, float pz, float x, float z, float nx, float nz, float ex, float ez)
    {
        var point = SteeringPath.OutsideOfTurn(px, pz, x, z, nx, nz, 1f);
        if (float.IsNaN(ex)) { Assert.Null(point); return; }
        Assert.Equal(ex, point.Value.X, 1e-5f);
        Assert.Equal(ez, point.Value.Z, 1e-5f);
    }
}
