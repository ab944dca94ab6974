/*
 * Chooses one talker per tick from the candidates reported through Hear, and holds on to them
 * through short pauses in their speech. Each tick the caller reports every heard talker with its
 * distance, then calls Update once; Update promotes the nearest candidate and forgets the rest. A
 * fresh hold time is rolled each time a talker is heard, so silence is timed from the last tick
 * they spoke.
 */
using System;

namespace NorveLin.Enemies.Whispral
{
    /// <summary>
    /// Who the Hallucination is currently listening to, and when to stop listening to them.
    ///
    /// A talker has to be within reach for it to be heard at all. The nearest talker heard in a tick is
    /// listened to, and kept for two to four seconds of silence after they were last heard.
    /// </summary>
    internal sealed class TalkerLook<T> where T : class
    {
        private const float Reach = 6f;
        private const float MinHold = 2f;
        private const float MaxHold = 4f;

        private readonly Func<float> _roll;

        private float _hold;
        private T _nearest;
        private float _nearestDistance;

        /// <summary>The roll gives a value in 0..1 that picks how long a silent talker is kept.</summary>
        public TalkerLook(Func<float> roll)
        {
            _roll = roll;
        }

        /// <summary>Who it is listening to right now, if anyone.</summary>
        public T Talker { get; private set; }

        /// <summary>Whether a talker that far away is within reach to be heard.</summary>
        public static bool InReach(float distance) => distance < Reach;

        /// <summary>How long they have been silent, for as long as they are the one being listened to.</summary>
        public float Silence { get; private set; }

        /// <summary>
        /// A talker the Hallucination heard this tick. Only the nearest one keeps its place for the tick, rather
        /// than whoever it happened to hear first.
        /// </summary>
        public void Hear(T talker, float distance)
        {
            // Reach is strict: a talker at exactly 6 is not heard. A tie with the nearest so far
            // keeps the one heard first.
            if (!InReach(distance) || _nearest is not null && distance >= _nearestDistance) return;
            _nearest = talker;
            _nearestDistance = distance;
        }

        /// <summary>
        /// Ends one tick: the nearest talker becomes the one being listened to, or — with nobody in reach —
        /// whoever was is let go of once they have been silent for the hold time picked when they were last
        /// heard.
        /// </summary>
        public void Update(float deltaTime)
        {
            if (_nearest is not null)
            {
                Talker = _nearest;
                _nearest = null;
                // A roll of 0.25 gives a 2.5 s hold.
                _hold = MinHold + (MaxHold - MinHold) * _roll();
                Silence = 0f;
                return;
            }
            if (Talker is null) return;
            Silence += deltaTime;
            // Silence only counts up while someone is held. Hearing anyone in reach, even a
            // different talker, restarts it.
            if (Silence >= _hold) Talker = null;
        }
    }
}
