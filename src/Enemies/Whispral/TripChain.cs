/*
 * Decides at each arrival whether the Hallucination sets off on another trip, using a trip counter that
 * Start sets to one and a count of requested chains. ChainNextArrival queues a guaranteed chain.
 * Arrive uses up one queued request if the cap allows, otherwise falls back to a one-in-three
 * roll, and reports how the decision was reached.
 */
using System;

namespace NorveLin.Enemies.Whispral
{
    /// <summary>
    /// Whether the Hallucination goes again once it has arrived, and only once.
    ///
    /// After an arrival it may start a second trip: always if a chain was asked for, otherwise with a
    /// one-in-three chance. It never makes more than two trips.
    /// </summary>
    internal sealed class TripChain
    {
        private const float ChainChance = 1f / 3f;
        private const int MaxTrips = 2;

        private readonly Func<float> _roll;

        /// <summary>
        /// Requests not yet used by an arrival. Several can be queued, and each arrival uses at
        /// most one.
        /// </summary>
        private int _chainsAsked;
        private int _trips;

        /// <summary>The roll gives a value in 0..1 that each arrival is decided by.</summary>
        public TripChain(Func<float> roll)
        {
            _roll = roll;
        }

        /// <summary>Its first trip, from where it was sent.</summary>
        public void Start()
        {
            _trips = 1;
        }

        /// <summary>
        /// Asks for the next arrival to chain into another trip, unless the trips are capped.
        /// </summary>
        public void ChainNextArrival()
        {
            _chainsAsked++;
        }

        /// <summary>
        /// One arrival. Roll is the roll the arrival was made against, for a line to say what it beat the
        /// chance by. Asked records whether the arrival was one a chain had already been asked for, so the
        /// caller gives it its own line.
        /// </summary>
        public Arrival Arrive()
        {
            // A roll is drawn on every arrival, even a capped or chained one, so the reported roll
            // is always a fresh one.
            float roll = _roll();
            bool capped = _trips >= MaxTrips;
            // A capped arrival leaves requests queued rather than using them up, and reports Asked
            // as false.
            bool chained = !capped && _chainsAsked > 0;
            if (chained) _chainsAsked--;
            // On the first trip with nothing asked, a roll of 0.2 is under 1/3 and chains, making
            // _trips 2. The next arrival is then capped, whatever it rolls.
            bool chains = !capped && (chained || roll < ChainChance);
            if (chains) _trips++;
            return new Arrival(roll, chained, capped, chains);
        }

        /// <summary>What one arrival decided, for the caller to log and act on.</summary>
        public readonly struct Arrival
        {
            /// <summary>The roll the arrival was made against, whether it counted or not.</summary>
            public readonly float Roll;

            /// <summary>Whether a chain had already been asked for this arrival.</summary>
            public readonly bool Asked;

            /// <summary>Whether no more trips were allowed.</summary>
            public readonly bool Capped;

            /// <summary>Whether it sent the Hallucination out on another trip.</summary>
            public readonly bool Chains;

            public Arrival(float roll, bool asked, bool capped, bool chains)
            {
                Roll = roll;
                Asked = asked;
                Capped = capped;
                Chains = chains;
            }
        }
    }
}
