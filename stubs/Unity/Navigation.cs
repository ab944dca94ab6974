/*
 * Stand-in for Unity's engine navigation (UnityEngine.AI): the NavMesh is a flat floor at y = 0, walkable
 * area 0, where every path is the straight line between its ends.
 */
using System;

namespace UnityEngine.AI
{
    public static partial class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The floor's area, the only one: its bit in an area mask.</summary>
        private const int FloorArea = 1;

        internal static Vector3 OnFloor(Vector3 point) => new(point.x, 0f, point.z);

        /// <summary>The point on the floor straight above or below, when within maxDistance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            float distance = Math.Abs(sourcePosition.y);
            bool found = (areaMask & FloorArea) != 0 && distance <= maxDistance;
            hit = found ? new NavMeshHit { position = OnFloor(sourcePosition), distance = distance, hit = true } : default;
            return found;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        /// <summary>The straight path between the two points put on the floor.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            if ((areaMask & FloorArea) == 0) return false;
            path.Set(OnFloor(sourcePosition), OnFloor(targetPosition));
            return true;
        }
    }

    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public partial struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance,
        GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance
    }

    public sealed partial class NavMeshPath
    {
        private Vector3[] _corners = Array.Empty<Vector3>();

        public Vector3[] corners => (Vector3[])_corners.Clone();
        public NavMeshPathStatus status { get; private set; } = NavMeshPathStatus.PathInvalid;

        public void ClearCorners()
        {
            _corners = Array.Empty<Vector3>();
            status = NavMeshPathStatus.PathInvalid;
        }

        internal void Set(Vector3 start, Vector3 end)
        {
            _corners = new[] { start, end };
            status = NavMeshPathStatus.PathComplete;
        }
    }

    /// <summary>
    /// An agent on the floor. It is placed when it wakes, is warped or is enabled within its height of the
    /// floor, and then stays on it. With a destination it walks the straight path there at its speed,
    /// carrying its transform when updatePosition is set.
    /// </summary>
    public sealed partial class NavMeshAgent : Behaviour
    {
        private Vector3 _position;
        private bool _placed;

        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public float baseOffset { get; set; }
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public int avoidancePriority { get; set; } = 50;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public bool autoRepath { get; set; } = true;

        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy && _placed;

        /// <summary>The agent's own position; set, it moves along the floor once placed.</summary>
        public Vector3 nextPosition
        {
            get => _position;
            set
            {
                if (_placed) _position = NavMesh.OnFloor(value);
                else Place(value);
            }
        }

        private void Awake() => Place(transform.position);

        private void OnEnable()
        {
            if (!_placed) Place(transform.position);
        }

        private bool Place(Vector3 point)
        {
            _placed = NavMesh.SamplePosition(point, out var hit, height, areaMask);
            if (_placed) _position = hit.position;
            return _placed;
        }

        public bool Warp(Vector3 newPosition)
        {
            if (!Place(newPosition)) return false;
            transform.position = _position + Vector3.up * baseOffset;
            return true;
        }
    }
}
