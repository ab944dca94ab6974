/*
 * Checks StripOrder.DependentsFirst, whose predicate tells whether the first item requires the
 * second: joint needs body and body needs collider, so they come out joint, body, collider while
 * light and sound keep their places.
 */
using NorveLin.Enemies.Whispral;
using Xunit;

namespace Tests.Rules;

public class StripOrderTests
{
    [Fact]
    public void DependentsGoBeforeWhatTheyRequireOthersKeepTheirOrder()
    {
        var order = StripOrder.DependentsFirst(new[] { "light", "body", "sound", "collider", "joint" },
            (a, b) => (a, b) is ("joint", "body") or ("body", "collider"));
        Assert.Equal(new[] { "light", "joint", "body", "sound", "collider" }, order);
        // When every item requires every other, the two come out reversed.
        Assert.Equal(new[] { "b", "a" }, StripOrder.DependentsFirst(new[] { "a", "b" }, (x, y) => x != y));
    }
}
