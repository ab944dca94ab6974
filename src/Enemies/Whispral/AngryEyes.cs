/*
 * Tracks how long a Hallucination has been continuously under gaze and derives IsAngry from that time.
 * Callers feed it through Update once per frame with that frame's delta time.
 */
namespace NorveLin.Enemies.Whispral
{
    /// <summary>
    /// Reports whether a Hallucination's eyes are angry, with a short delay before
    /// a new gaze calms them.
    /// </summary>
    internal sealed class AngryEyes
    {
        /// <summary>
        /// How long a gaze must last before it calms the eyes.
        /// </summary>
        private const float CalmDelay = 0.3f;

        private float _gazeTime;

        public bool IsAngry { get; private set; }

        /// <summary>
        /// Advances the seconds of sustained gaze; the eyes are angry unless a
        /// gaze has lasted <see cref="CalmDelay"/> while not stalking before fleeing.
        /// </summary>
        public void Update(bool isUnderGaze, bool isStalkingBeforeFlee, float deltaTime)
        {
            _gazeTime = isUnderGaze ? _gazeTime + deltaTime : 0f;
            // For example, with a gaze held over frames of 0.2 s, _gazeTime reads 0.2 and then
            // 0.4, and the eyes calm on the second frame unless the Hallucination is stalking before
            // fleeing. Any frame without gaze resets the count and makes the eyes angry again.
            IsAngry = !isUnderGaze || isStalkingBeforeFlee || _gazeTime < CalmDelay;
        }
    }
}
