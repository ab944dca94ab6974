/*
 * Decides when a Trip changes its mind. After Start, each Update either consumes a queued
 * ChangeNow request or, once per accumulated second, draws from the injected roll and triggers
 * below the chance. At most one change fires per Trip. Further requests stay queued until
 * Start rearms, and only the first refused request is reported as capped.
 */
using System;

namespace NorveLin.Enemies.Whispral
{
    /// <summary>
    /// The rare, timed change of mind of a Trip: rolled by the Hallucination
    /// once per interval, or asked for from the debug panel.
    /// </summary>
    internal sealed class ChangeOfMind
    {
        /// <summary>
        /// Chance per roll that the Trip changes its mind.
        /// </summary>
        private const float Chance = 0.03f;

        /// <summary>
        /// Seconds between rolls.
        /// </summary>
        private const float RollInterval = 1f;

        private readonly System.Func<float> _roll;
        /// <summary>
        /// Counts requests not yet consumed. Start does not clear it, which is how a request made
        /// after the change carries over to the next Trip.
        /// </summary>
        private int _changesAsked;
        private bool _changed;
        /// <summary>
        /// Limits the capped report to once per Trip, however many requests are waiting.
        /// </summary>
        private bool _refusalReported;
        private float _sinceRoll;

        /// <summary>
        /// Every roll is a call to <c>roll</c>, which must return a number in
        /// [0, 1): the source is injected so tests can force an outcome.
        /// </summary>
        public ChangeOfMind(System.Func<float> roll) => _roll = roll;

        /// <summary>
        /// Rearm the roll for a new Trip.
        /// </summary>
        public void Start()
        {
            _changed = false;
            _refusalReported = false;
            _sinceRoll = 0f;
        }

        /// <summary>
        /// Ask for a change right now — the debug panel's path. It lands on
        /// the next update, or on the next Trip if this one already changed.
        /// </summary>
        public void ChangeNow() => _changesAsked++;

        /// <summary>
        /// One frame of the Trip. Returns a change when one happens; once the
        /// Trip has changed, a pending request is reported once as capped.
        /// </summary>
        public Change? Update(float deltaTime)
        {
            if (_changed)
            {
                if (_changesAsked == 0 || _refusalReported)
                {
                    return null;
                }

                _refusalReported = true;
                return new Change(null, asked: true, capped: true);
            }

            // A queued request takes priority over the timer and consumes one count, so two
            // ChangeNow calls change this Trip and the next one.
            if (_changesAsked > 0)
            {
                _changesAsked--;
                _changed = true;
                return new Change(null, asked: true, capped: false);
            }

            _sinceRoll += deltaTime;
            if (_sinceRoll < RollInterval)
            {
                return null;
            }

            // Subtracting rather than zeroing keeps the leftover time: 0.7 s then 0.5 s
            // accumulates 1.2, rolls once and carries 0.2 forward. A frame spanning several
            // intervals still rolls only once.
            _sinceRoll -= RollInterval;
            float roll = _roll();
            // A draw of 0.02 changes the Trip; a draw of 0.03 or more does not.
            if (roll >= Chance)
            {
                return null;
            }

            _changed = true;
            return new Change(roll, asked: false, capped: false);
        }

        /// <summary>
        /// A change of mind: <c>Roll</c> is the draw it came from (null when asked);
        /// <c>Capped</c> marks a request refused because the Trip already changed.
        /// </summary>
        public readonly struct Change
        {
            public readonly float? Roll;
            public readonly bool Asked;
            public readonly bool Capped;

            public Change(float? roll, bool asked, bool capped)
            {
                Roll = roll;
                Asked = asked;
                Capped = capped;
            }
        }
    }
}
