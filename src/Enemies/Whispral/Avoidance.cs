/*
 * Computes a stateless sideways steering vector on the XZ plane from a travel direction and the
 * offset to another player. The result scales with the length of the direction passed in, which is
 * not normalised here.
 */
using System;

namespace NorveLin.Enemies.Whispral
{
    /// <summary>
    /// Steering away from another player ahead: a sideways push perpendicular
    /// to the direction of travel, fading with the distance to the player.
    /// </summary>
    internal static class Avoidance
    {
        /// <summary>
        /// How far away a player is noticed.
        /// </summary>
        private const float Reach = 2f;

        /// <summary>
        /// The push applied at zero distance; it fades linearly with the
        /// distance to the player.
        /// </summary>
        private const float Strength = 2f;

        /// <summary>
        /// A deflection of <c>Strength</c> × (1 − distance / <c>Reach</c>),
        /// perpendicular to the direction of travel and signed by the side the
        /// other player is on; zero for a player behind, or farther than <c>Reach</c>.
        /// </summary>
        public static (float DirX, float DirZ) Deflection(float dirX, float dirZ, float toOtherX, float toOtherZ)
        {
            float distance = MathF.Sqrt((toOtherX * toOtherX) + (toOtherZ * toOtherZ));
            // A dot product of zero or less means the other player is level with or behind the
            // direction of travel.
            if (toOtherX * dirX + toOtherZ * dirZ <= 0f || distance >= Reach)
            {
                return (0f, 0f);
            }

            // The sign of the 2D cross product picks the side. For example, travelling (0, 1) with
            // the player at (1, 1) gives 0·1 − 1·1 = −1, so onLeftSide is true.
            bool onLeftSide = (dirX * toOtherZ) - (dirZ * toOtherX) < 0f;
            float turnRate = Strength * (1f - (distance / Reach)) * (onLeftSide ? -1f : 1f);
            // The vector (dirZ, −dirX) is the travel direction turned a quarter turn. Continuing
            // the example: distance √2 ≈ 1.414 gives turnRate 2 × (1 − 0.707) × −1 ≈ −0.586, so
            // the result is (−0.586, 0), pushing away from the player at +X.
            return (dirZ * turnRate, -dirX * turnRate);
        }
    }
}
