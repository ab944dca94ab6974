/*
 * Steps the Hallucination's lunge countdown through its phases one tick at a time, and returns an event
 * only on the tick a phase changes, so the caller reacts once. Start arms it, Update is then
 * called every tick with the Victim's distance, whether the Victim is hidden and whether the Gaze
 * is on it, and Reset parks it again. Time is counted only while the Victim is in sight, or during
 * the short spells while sight is being lost or regained. Once the count has run out it lunges as
 * soon as the Victim is within reach, and the kill follows a fixed delay later.
 */
namespace NorveLin.Enemies.Whispral
{
    /// <summary>
    /// The Hallucination's countdown to Lunging at the Victim.
    ///
    /// The count, its reach, the delay before the kill and how long sight has to be lost or regained before
    /// the countdown pauses or resumes are all fixed.
    /// </summary>
    internal sealed class LungeCountdown
    {
        private const float Count = 5f;
        private const float Reach = 5f;
        private const float KillDelay = 1f;
        private const float SightHold = 0.3f;

        /// <summary>
        /// Unbroken time hidden while Running, and unbroken time in sight while Paused. Each is
        /// zeroed whenever the other condition holds, so only a continuous stretch of SightHold
        /// flips the phase.
        /// </summary>
        private float _hiddenFor;
        private float _inSightFor;
        /// <summary>
        /// Makes OverOutOfReach fire once per Start, rather than on every tick the count stays
        /// over.
        /// </summary>
        private bool _overOutOfReachSaid;
        private float _sinceLunge;

        /// <summary>Where the countdown stands.</summary>
        public Phase Current { get; private set; }

        /// <summary>Seconds counted so far.</summary>
        public float Elapsed { get; private set; }

        /// <summary>Whether the count has run out.</summary>
        public bool IsOver => Elapsed >= Count;

        /// <summary>Whether its countdown has started and not yet ended.</summary>
        public bool IsCounting => Current is Phase.AwaitingSight or Phase.Running or Phase.Paused;

        /// <summary>Puts it back to before its countdown is beginning.</summary>
        public void Reset()
        {
            Current = Phase.NotStarted;
            Elapsed = 0f;
        }

        /// <summary>Starts its countdown, waiting for the Victim to be seen.</summary>
        public void Start()
        {
            Current = Phase.AwaitingSight;
            Elapsed = 0f;
            _overOutOfReachSaid = false;
        }

        /// <summary>
        /// One tick of its countdown. Returns what changed, or null if nothing did.
        /// </summary>
        public Event? Update(float deltaTime, float distance, bool isHidden, bool isGazeOn)
        {
            // Phases that wait on nothing (NotStarted, Gazed, Killed) ignore sight and distance
            // entirely. Lunging only waits out KillDelay, so hiding or the Gaze after the lunge
            // changes nothing.
            switch (Current)
            {
                case Phase.NotStarted:
                case Phase.Gazed:
                case Phase.Killed:
                    return null;
                case Phase.Lunging:
                    _sinceLunge += deltaTime;
                    if (_sinceLunge >= KillDelay)
                    {
                        Current = Phase.Killed;
                        return Event.Kill;
                    }
                    return null;
            }

            // The Gaze is checked before sight, so it ends the countdown from AwaitingSight,
            // Running or Paused alike. Gazed then stays put until Start or Reset.
            if (isGazeOn)
            {
                Current = Phase.Gazed;
                return Event.Gazed;
            }

            if (isHidden)
            {
                _inSightFor = 0f;
                // Being hidden while AwaitingSight or Paused changes nothing. While Running, the
                // count keeps going through the grace spell: with 0.2 s ticks, the first hidden
                // tick makes _hiddenFor 0.2 and returns null, and the second makes it 0.4 and
                // pauses.
                if (Current != Phase.Running) return null;
                Elapsed += deltaTime;
                _hiddenFor += deltaTime;
                if (_hiddenFor < SightHold) return null;
                Current = Phase.Paused;
                return Event.Paused;
            }

            _hiddenFor = 0f;
            switch (Current)
            {
                // The first tick in sight only moves the countdown to Running; that tick's time
                // isn't counted.
                case Phase.AwaitingSight:
                    Current = Phase.Running;
                    return Event.Started;
                case Phase.Paused:
                    // Time spent regaining sight counts toward the total, whereas hidden ticks in
                    // Paused added nothing.
                    Elapsed += deltaTime;
                    _inSightFor += deltaTime;
                    if (_inSightFor < SightHold) return null;
                    Current = Phase.Running;
                    return Event.Resumed;
            }

            // Only Running reaches here. Once over and out of reach, it stays Running and keeps
            // adding time, then lunges on the first later tick the Victim is seen within Reach. A
            // tick that resumes from Paused never lunges itself.
            Elapsed += deltaTime;
            if (!IsOver) return null;
            if (distance <= Reach)
            {
                Current = Phase.Lunging;
                _sinceLunge = 0f;
                return Event.Lunge;
            }
            if (_overOutOfReachSaid) return null;
            _overOutOfReachSaid = true;
            return Event.OverOutOfReach;
        }

        /// <summary>One line describing where its countdown stands.</summary>
        public override string ToString() => Current switch
        {
            Phase.NotStarted => "not started",
            Phase.AwaitingSight => "not started, waiting for sight",
            Phase.Running => IsOver ? "over, the Victim out of reach" : $"running {Elapsed:F1}s",
            Phase.Paused => $"paused {Elapsed:F1}s" + (IsOver ? ", over" : ""),
            Phase.Gazed => $"ended by the Gaze at {Elapsed:F1}s",
            Phase.Lunging => "Lunge",
            Phase.Killed => "kill",
            _ => Current.ToString(),
        };

        /// <summary>What the countdown did, for the caller to act on.</summary>
        public enum Event
        {
            Started,
            Paused,
            Resumed,
            OverOutOfReach,
            Gazed,
            Lunge,
            Kill,
        }

        /// <summary>Where the countdown stands.</summary>
        public enum Phase
        {
            /// <summary>Its countdown hasn't begun.</summary>
            NotStarted,

            /// <summary>Started, waiting for the Victim to be seen.</summary>
            AwaitingSight,

            /// <summary>Counting down its time to Lunge.</summary>
            Running,

            /// <summary>Sight of the Victim lost; the count waits until it is regained.</summary>
            Paused,

            /// <summary>The Gaze has cut its countdown off before it lunges.</summary>
            Gazed,

            /// <summary>Lunged, waiting out the delay before the kill.</summary>
            Lunging,

            /// <summary>The Victim has been killed.</summary>
            Killed,
        }
    }
}
