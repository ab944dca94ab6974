/*
 * Smooths the Hallucination's speed toward a target through two chained exponential blends, so it
 * speeds up and brakes along an S-shaped curve instead of jumping. Update is called each tick with
 * the target speed. Changing the target opens an ease, which Update closes and returns once the
 * speed has come within five percent of the change.
 */
namespace NorveLin.Enemies.Whispral
{
    /// <summary>
    /// How fast the Hallucination can be moving, and how long it takes for its speed to change.
    ///
    /// Its speed is blended toward its target twice each tick, so it eases in and out of a change rather
    /// than starting and stopping at once.
    /// </summary>
    internal sealed class MovementFriction
    {
        private const float Friction = 10f;
        private const float MovingSpeed = 0.1f;
        private const float RestSpeed = 0.02f;
        private const float SettledFraction = 0.05f;

        /// <summary>
        /// The first blend stage: it chases the target and Speed chases it, which is why IsMoving
        /// and StoppingDistance read it as the leading value of the two.
        /// </summary>
        private float _firstLerpSpeed;
        private float _target;
        private float _easeFrom;
        private float _easeTime;
        private bool _isEasing;

        /// <summary>How fast it is moving right now.</summary>
        public float Speed { get; private set; }

        /// <summary>Whether it is moving faster than a crawl.</summary>
        public bool IsMoving => _firstLerpSpeed > MovingSpeed;

        /// <summary>Roughly how far it will travel before stopping, at the speed it is moving.</summary>
        public float StoppingDistance => (Speed + _firstLerpSpeed) / Friction;

        /// <summary>
        /// One tick of its movement: told where its speed is going, it returns the ease it just finished a
        /// change in — null while its speed is only on its way there.
        /// </summary>
        public Ease? Update(float target, float deltaTime)
        {
            if (target != _target)
            {
                _target = target;
                _easeFrom = Speed;
                _easeTime = 0f;
                _isEasing = true;
            }

            // At 0.02 s ticks, blend is 0.2: from rest toward 1, the first stage goes 0.2 then
            // 0.36, while Speed goes 0.04 then 0.104. Ticks of 0.1 s or longer make blend 1, and
            // both stages jump straight to the target.
            float blend = System.Math.Min(1f, Friction * deltaTime);
            _firstLerpSpeed += (target - _firstLerpSpeed) * blend;
            Speed += (_firstLerpSpeed - Speed) * blend;
            // Snaps both stages to zero when braking, since the blends only approach zero and
            // would otherwise leave a creep that never ends.
            if (target == 0f && Speed < RestSpeed) Speed = _firstLerpSpeed = 0f;

            if (!_isEasing) return null;
            _easeTime += deltaTime;
            // The ease settles once Speed is within 5% of the change: easing from 0 to 2 closes
            // once Speed is within 0.1 of 2. Duration counts every tick since the target changed.
            if (System.Math.Abs(Speed - target) > SettledFraction * System.Math.Abs(target - _easeFrom)) return null;
            _isEasing = false;
            return new Ease(_easeFrom, target, _easeTime);
        }

        /// <summary>One change to the Hallucination's speed, closed the moment the speed has settled.</summary>
        public readonly struct Ease
        {
            /// <summary>The speed the change began at.</summary>
            public readonly float From;

            /// <summary>The speed it settled at.</summary>
            public readonly float To;

            /// <summary>How long it took to settle.</summary>
            public readonly float Duration;

            /// <summary>One change to its speed.</summary>
            public Ease(float from, float to, float duration)
            {
                From = from;
                To = to;
                Duration = duration;
            }
        }
    }
}
