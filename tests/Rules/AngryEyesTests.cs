/*
 * Steps AngryEyes by 0.2 s: anger ends once a run of gaze passes a third of a second (0.4 s),
 * stalking keeps it angry, and a step without gaze restarts the run, so the next lone gaze step
 * stays angry.
 */
using NorveLin.Enemies.Whispral;
using Xunit;

namespace Tests.Rules;

public class AngryEyesTests
{
    [Fact]
    public void CalmsAfterAThirdOfASecondOfGazeUnlessStalking()
    {
        var e = new AngryEyes();
        var angry = new[]
        {
            Step(e, true, false), Step(e, true, false), Step(e, true, true),
            Step(e, true, false), Step(e, false, false), Step(e, true, false),
        };
        Assert.Equal(new[] { true, false, true, false, true, true }, angry);
    }

    static bool Step(AngryEyes e, bool gaze, bool stalking)
    {
        e.Update(gaze, stalking, 0.2f);
        return e.IsAngry;
    }
}
