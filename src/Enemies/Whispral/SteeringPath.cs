/*
 * Holds a path's corners in fixed arrays and turns the Hallucination's position each tick into a point
 * to steer at, a lookahead distance ahead along the path. Clear and then Add build a path corner
 * by corner. Steer moves the next-corner index past corners already within lookahead, recomputes
 * the distance left, and intersects the lookahead circle with the current segment. OutsideOfTurn
 * is a separate helper that offsets a corner away from the inside of its turn.
 */
using System;

namespace NorveLin.Enemies.Whispral
{
    /// <summary>
    /// The path the Hallucination walks down, turned into the point it steers at.
    ///
    /// Steering at the waypoint it's walking toward makes very large, obvious turns at every corner.
    /// Steering at a point it projects ahead on the segment it's currently on instead gives a smoothly
    /// steering Hallucination that never has to stop at a waypoint to turn.
    ///
    /// Its corners are kept in arrays allocated once, so steering never allocates each tick.
    /// </summary>
    internal sealed class SteeringPath
    {
        private const float MinTurn = 0.1f;

        private readonly float[] _x;
        private readonly float[] _z;
        private int _count;
        /// <summary>
        /// Index of the corner the current segment ends at. The segment starts at _next - 1, so
        /// this is at least 1 whenever there are two corners.
        /// </summary>
        private int _next;
        /// <summary>
        /// Set by Add so that corners skipped on the first Steer of a new path, which the Hallucination
        /// may already stand past, aren't reported as rounded.
        /// </summary>
        private bool _isNew;

        /// <summary>One path, with room for the given number of corners.</summary>
        public SteeringPath(int capacity)
        {
            _x = new float[capacity];
            _z = new float[capacity];
        }

        /// <summary>Whether it has no path at all, or one with nothing left to follow.</summary>
        public bool IsEmpty => _count < 2;

        /// <summary>The last corner it rounded during the latest call to Steer, if any.</summary>
        public int? RoundedCorner { get; private set; }

        /// <summary>How much of its path it has left to walk, along it from where it stands.</summary>
        public float RemainingDistance { get; private set; }

        /// <summary>Drops its path, for a fresh one to be added.</summary>
        public void Clear()
        {
            _count = 0;
            _next = 1;
            RoundedCorner = null;
            RemainingDistance = 0f;
        }

        /// <summary>
        /// Its next corner, copied in without allocating. Corners past its capacity are ignored.
        /// </summary>
        public void Add(float x, float z)
        {
            if (_count == _x.Length) return;
            _x[_count] = x;
            _z[_count] = z;
            // While building, RemainingDistance holds the whole path length; Steer replaces it
            // with the distance measured from the Hallucination.
            if (_count > 0) RemainingDistance += SegmentLength(_count);
            _count++;
            _next = 1;
            _isNew = true;
        }

        /// <summary>
        /// Advances past any corners it is already within lookahead of, and returns a point lookahead away
        /// along the segment it is now on — its final corner once it stands within lookahead of it, and
        /// where it stands when it has no path.
        /// </summary>
        public (float X, float Z) Steer(float x, float z, float lookahead)
        {
            RoundedCorner = null;
            if (IsEmpty) { RemainingDistance = 0f; return (x, z); }

            // Never advances past the final corner, so the last segment is kept and steering ends
            // at the final corner.
            while (_next < _count - 1 && Distance(x, z, _next) <= lookahead)
            {
                if (!_isNew) RoundedCorner = _next;
                _next++;
            }

            _isNew = false;
            RemainingDistance = Distance(x, z, _next);
            // The distance to the next corner, plus the length of every segment after it.
            for (int i = _next + 1; i < _count; i++) RemainingDistance += SegmentLength(i);

            float fraction = SegmentFraction(x, z, lookahead);
            int from = _next - 1;
            return (_x[from] + (_x[_next] - _x[from]) * fraction, _z[from] + (_z[_next] - _z[from]) * fraction);
        }

        /// <summary>
        /// A point margin away from a corner, on the outside of its turn. Null where there is no turn to
        /// take: the two segments either side of the corner run (nearly) the same way, or one of them has
        /// no length at all.
        /// </summary>
        public static (float X, float Z)? OutsideOfTurn(float previousX, float previousZ,
            float x, float z, float nextX, float nextZ, float margin)
        {
            float previousLength = MathF.Sqrt(Square(x - previousX) + Square(z - previousZ));
            float nextLength = MathF.Sqrt(Square(nextX - x) + Square(nextZ - z));
            // A zero-length segment has no direction and would divide by zero below.
            if (previousLength <= 0f || nextLength <= 0f) return null;

            // The change in direction at the corner, taken from the two segments' unit directions so it
            // doesn't depend on how long either is.
            float turnX = (nextX - x) / nextLength - (x - previousX) / previousLength;
            float turnZ = (nextZ - z) / nextLength - (z - previousZ) / previousLength;
            float turn = MathF.Sqrt(Square(turnX) + Square(turnZ));
            // The turn vector's length is 2·sin(angle/2), so MinTurn of 0.1 drops bends under
            // about 6 degrees. For (0,0) to (10,0) to (10,10), the turn is (-1, 1) with length
            // 1.414, and with margin 1 the point is (10.71, -0.71), away from the left turn.
            if (turn < MinTurn) return null;

            return (x - turnX / turn * margin, z - turnZ / turn * margin);
        }

        /// <summary>
        /// How far along the current segment the point <c>lookahead</c> from <c>(x, z)</c> is: the second
        /// root of the line's intersection with a circle around the Hallucination, where lookahead is the
        /// circle's radius. The first root is behind it on a path it's already between corners of.
        /// </summary>
        private float SegmentFraction(float x, float z, float lookahead)
        {
            // Once the next corner is within lookahead, the target is the corner itself.
            if (Distance(x, z, _next) <= lookahead) return 1f;

            int from = _next - 1;
            float fX = _x[_next] - _x[from];
            float fZ = _z[_next] - _z[from];
            float dX = _x[from] - x;
            float dZ = _z[from] - z;

            // Points along the segment are from + t·f. Setting their distance from the Hallucination to
            // lookahead gives a·t² + 2b·t + c = 0, solved here with the halved-b form. Starting at
            // (0,0) on a segment to (10,0) with lookahead 3: a=100, b=0, c=-9, so t=0.3 and the
            // point is (3,0).
            float a = fX * fX + fZ * fZ;
            float b = dX * fX + dZ * fZ;
            float c = dX * dX + dZ * dZ - lookahead * lookahead;
            float discriminant = b * b - a * c;
            // A zero-length segment, or a circle that misses the line, falls back to aiming at the
            // next corner.
            if (a <= 0f || discriminant < 0f) return 1f;

            return Math.Clamp((-b + MathF.Sqrt(discriminant)) / a, 0f, 1f);
        }

        /// <summary>How far away its corner is from a point.</summary>
        private float Distance(float x, float z, int corner)
        {
            return MathF.Sqrt(Square(_x[corner] - x) + Square(_z[corner] - z));
        }

        /// <summary>How long the segment ending at a corner is.</summary>
        private float SegmentLength(int end)
        {
            return Distance(_x[end - 1], _z[end - 1], end);
        }

        private static float Square(float value) => value * value;
    }
}
