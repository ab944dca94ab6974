using System;

namespace NorveLin.Enemies.Whispral {
/// <summary>
/// The Hallucination waiting in place: how long it waits, whether it turns round
/// first, and the glances it throws around meanwhile. Pure, driven by a roll.
/// </summary>
internal sealed class Wait
{
    private const float MinDuration = 2f;
    private const float MaxDuration = 4f;
    private const float TurnRoundChance = 0.25f;
    internal const float MinGlanceInterval = 1f;
    internal const float MaxGlanceInterval = 2f;
    internal const float MaxGlanceAngle = 120f;

    /// How far the head turns off the body before the body follows.
    private const float HeadReach = 40f;

    private readonly Func<float> _roll;
    private float _bodyAngle;
    private float _elapsed;
    private float _nextGlance;
    private bool _turnRoundNext;
    private bool _glanceToBoundNext;

    /// <param name="roll">A draw between 0 (inclusive) and 1 (exclusive).</param>
    public Wait(Func<float> roll)
    {
        _roll = roll;
    }

    public float Duration { get; private set; }

    public bool IsOver => _elapsed >= Duration;

    /// <summary>
    /// Starts a new wait.
    /// </summary>
    /// <returns>Whether the Hallucination turns round first.</returns>
    public bool Start()
    {
        Duration = Between(MinDuration, MaxDuration);
        _elapsed = 0f;
        _bodyAngle = 0f;
        _nextGlance = Between(MinGlanceInterval, MaxGlanceInterval);
        var turnRound = _turnRoundNext || _roll() < TurnRoundChance;
        _turnRoundNext = false;
        return turnRound;
    }

    public void TurnRoundNextWait()
    {
        _turnRoundNext = true;
    }

    /// The next glance goes to the bound opposite the body.
    public void GlanceToBoundNext()
    {
        _glanceToBoundNext = true;
    }

    /// <summary>
    /// Advances the wait by <paramref name="deltaTime"/>.
    /// </summary>
    /// <returns>The glance due now, <c>null</c> if none.</returns>
    public Glance? Update(float deltaTime)
    {
        _elapsed += deltaTime;
        if (IsOver || _elapsed < _nextGlance)
        {
            return null;
        }

        _nextGlance += Between(MinGlanceInterval, MaxGlanceInterval);
        var head = Between(-MaxGlanceAngle, MaxGlanceAngle);
        if (_glanceToBoundNext)
        {
            head = _bodyAngle > 0f ? -MaxGlanceAngle : MaxGlanceAngle;
            _glanceToBoundNext = false;
        }

        var glance = Toward(head, _bodyAngle);
        _bodyAngle = glance.Body;
        return glance;
    }

    /// <summary>
    /// Turns the head to <paramref name="head"/>; the body follows when the head
    /// would be more than <see cref="HeadReach"/> off it.
    /// </summary>
    public static Glance Toward(float head, float body)
    {
        var offBody = head - body;
        var bodyFollows = Math.Abs(offBody) > HeadReach;
        if (bodyFollows)
        {
            body = head - Math.Sign(offBody) * HeadReach;
        }
        return new Glance(head, offBody, body, bodyFollows);
    }

    private float Between(float min, float max) => min + (max - min) * _roll();

    public readonly struct Glance
    {
        public readonly float Head;
        public readonly float OffBody;
        public readonly float Body;
        public readonly bool BodyFollows;

        public Glance(float head, float offBody, float body, bool bodyFollows)
        {
            Head = head;
            OffBody = offBody;
            Body = body;
            BodyFollows = bodyFollows;
        }
    }
}
}
