/*
 * Pure helpers for the Whispral's comings and goings. They only compute values and pick among
 * candidates, leaving the caller to apply them to its spawn timer and roaming.
 */
namespace NorveLin.Enemies.Whispral
{
    /// <summary>
    /// When the Whispral's spawn timer is topped up, how long it waits before returning, and where it
    /// picks a place to roam from.
    /// </summary>
    internal static class Presence
    {
        private const float RefillBelow = 1f;
        private const float RefilledTimer = 20f;
        private const float MinReturnDelay = 120f;
        private const float MaxReturnDelay = 180f;

        /// <summary>
        /// The spawn timer putting it back up, if its own is about to run out — otherwise null.
        /// </summary>
        public static float? RefilledSpawnTimer(float spawnTimer)
        {
            // A timer of exactly zero, or of one second or more, is left alone. Any other value
            // below one second, such as 0.4, becomes 20.
            return spawnTimer == 0f || spawnTimer >= RefillBelow ? null : RefilledTimer;
        }

        /// <summary>A value of the spawn timer between two and three minutes, picked by a roll in 0..1.</summary>
        public static float ReturnDelay(float roll)
        {
            // Linear in the roll: 0 gives 120, 0.5 gives 150 and 1 gives 180. A roll outside 0..1
            // lands outside that range.
            return MinReturnDelay + (MaxReturnDelay - MinReturnDelay) * roll;
        }

        /// <summary>
        /// Where a place to roam is to be taken from: near the team if there is one, else around itself,
        /// else anywhere; null if none of them is given.
        /// </summary>
        public static (T Point, RoamPointSource Source)? RoamPoint<T>(T nearTheTeam, T aroundItself, T anywhere)
            where T : class
        {
            // Candidates are tried in a fixed order of preference, and the returned source tells
            // the caller which one was used.
            if (nearTheTeam is not null) return (nearTheTeam, RoamPointSource.NearTheTeam);
            if (aroundItself is not null) return (aroundItself, RoamPointSource.AroundItself);
            if (anywhere is not null) return (anywhere, RoamPointSource.Anywhere);
            return null;
        }

        /// <summary>What a place to roam was taken from.</summary>
        internal enum RoamPointSource
        {
            NearTheTeam,
            AroundItself,
            Anywhere,
        }
    }
}
