/*
 * Moves a Hallucination's controller along NavMesh paths. SteeringPath turns the path into a point
 * to steer at, MovementFriction eases its speed, Avoidance steers it aside from the Victim, and the
 * CharacterController carries the move with gravity. It also picks the destinations its states ask
 * for and turns the body toward TargetRotation.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using NorveLin.QuavavanFramework;
using Random = UnityEngine.Random;

namespace NorveLin.Enemies.Whispral
{
    /// <summary>
    /// A Hallucination's legs. The NavMeshAgent only keeps its place on the mesh (it neither moves nor
    /// turns the controller): paths are asked of the NavMesh and followed here, so that the speed eases
    /// in and out and corners are cut smoothly the way a player walks, not snapped the way an agent does.
    /// </summary>
    internal sealed class HallucinationMovement : MonoBehaviour
    {
        private static readonly QuavavanLogger LOG = QuavavanLogger.Create<HallucinationMovement>(false);

        private const int MaxCorners = 64;
        private const float LookAhead = 1.5f; // How far ahead along the path it steers
        private const float CornerMargin = 0.5f; // How far corners are moved out of their turn
        private const float ArrivalDistance = 0.2f; // Arrived this close, even when it barely moves
        private const float TurnSpeed = 360f; // Degrees per second
        private const float Gravity = -9.81f;
        private const float GroundedVelocity = -1f; // Keeps the controller pressed onto the floor
        private const float SampleRadius = 2f; // How far a point may be moved onto the NavMesh
        private const int PickTries = 10;
        private const float NearbyMin = 3f;
        private const float NearbyMax = 8f;
        private const float FleeSpread = 60f; // Degrees a flee point may stray from straight away

        private readonly SteeringPath _path = new(MaxCorners);
        private readonly MovementFriction _friction = new();
        private NavMeshPath _navPath;

        private Transform _controller;
        private Transform _rigidbody;
        private NavMeshAgent _agent;
        private CharacterController _characterController;
        private int _areaMask;

        private float _targetSpeed = Hallucination.WalkSpeed;
        private Vector3 _heading = Vector3.forward; // The way it travels, on the floor's plane
        private bool _following; // Whether it heads down its path, rather than braking or standing
        private string _kind = "no"; // The kind of its destination, for the log
        private bool _lookingAtPlayer; // Set by LookAtPlayer for this frame

        // Destinations picked ahead of need
        private Vector3? _precomputed;
        private Vector3? _precomputedForward;
        private Vector3? _debugQueued;

        /// <summary>Raised when no path can be had, so that the Hallucination gives up and idles.</summary>
        public event Action OnNavMeshError;

        /// <summary>Where it faces, or is turning to face: the way it travels, or where it was told to look.</summary>
        public Quaternion TargetRotation { get; private set; } = Quaternion.identity;

        /// <summary>Where its current (or last) path ends.</summary>
        public Vector3 Destination { get; private set; }

        /// <summary>Its velocity on the floor's plane.</summary>
        public Vector3 CurrentVelocity => _heading * _friction.Speed;

        public float VerticalVelocity { get; private set; }

        public bool IsGrounded => _characterController != null && _characterController.isGrounded;

        public bool IsMoving => _friction.IsMoving;

        /// <summary>Whether it has come to a full halt, not merely slowed to a crawl.</summary>
        public bool IsStill => _friction.Speed <= 0f;

        /// <summary>Whether its agent was placed on the NavMesh; off it, nothing moves.</summary>
        public bool IsOnNavMesh => _agent != null && _agent.isOnNavMesh;

        public bool HasPrecomputedDestination => _precomputed.HasValue;

        private Vector3 Victim => PlayerAvatar.instance.transform.position;

        public void Initialize(Transform controller, Transform rigidbody, NavMeshAgent agent,
            CharacterController characterController, int areaMask)
        {
            _controller = controller;
            _rigidbody = rigidbody;
            _agent = agent;
            _characterController = characterController;
            _areaMask = areaMask;
            _navPath = new NavMeshPath();

            _heading = Flat(controller.forward, Vector3.forward);
            TargetRotation = Quaternion.LookRotation(_heading);
            Destination = controller.position;
        }

        // Each frame: steer down the path, ease the speed, fall, and move
        public void UpdateMovement()
        {
            var deltaTime = Time.deltaTime;
            var position = _controller.position;

            if (_following) Steer(position);

            if (_friction.Update(_following ? _targetSpeed : 0f, deltaTime) is { } ease)
                LOG.Debug($"{name} eased from {ease.From:F1} to {ease.To:F1} m/s in {ease.Duration:F2}s");

            VerticalVelocity = IsGrounded ? GroundedVelocity : VerticalVelocity + Gravity * deltaTime;
            if (_characterController != null)
                _characterController.Move((CurrentVelocity + Vector3.up * VerticalVelocity) * deltaTime);
        }

        // Head for the path's look-ahead point, aside from the Victim ahead; brake on arrival
        private void Steer(Vector3 position)
        {
            var (x, z) = _path.Steer(position.x, position.z, LookAhead);
            if (_path.RoundedCorner is { } corner)
                LOG.Debug($"{name} rounded corner {corner} of its {_kind} path at ({position.x:F1}, {position.z:F1}), "
                          + $"{_path.RemainingDistance:F1} m left");

            if (_path.RemainingDistance <= Mathf.Max(_friction.StoppingDistance, ArrivalDistance))
            {
                _following = false;
                LOG.Debug($"{name} arrived at its {_kind} destination, {_path.RemainingDistance:F2} m short, "
                          + $"braking from {_friction.Speed:F1} m/s");
                return;
            }

            var toward = new Vector3(x - position.x, 0f, z - position.z);
            if (toward.sqrMagnitude < 0.0001f) return;
            _heading = toward.normalized;

            var toVictim = Victim - position;
            var (asideX, asideZ) = Avoidance.Deflection(_heading.x, _heading.z, toVictim.x, toVictim.z);
            _heading = Flat(new Vector3(_heading.x + asideX, 0f, _heading.z + asideZ), _heading);

            if (!_lookingAtPlayer) TargetRotation = Quaternion.LookRotation(_heading);
        }

        // Each frame, after UpdateMovement: turn toward TargetRotation
        public void UpdateRotation()
        {
            _controller.rotation = Quaternion.RotateTowards(_controller.rotation, TargetRotation, TurnSpeed * Time.deltaTime);
            _lookingAtPlayer = false;
        }

        // The visual body follows the controller
        public void SyncRigidbodyToController()
        {
            if (_rigidbody == null) return;
            _rigidbody.position = _controller.position;
            _rigidbody.rotation = _controller.rotation;
        }

        // The agent, which does not move itself, is kept where the controller stands on the mesh
        public void SyncNavAgentPosition()
        {
            if (IsOnNavMesh) _agent.nextPosition = _controller.position;
        }

        /// <summary>The speed it eases to while it follows a path; kept across stops.</summary>
        public void SetSpeed(float speed)
        {
            _targetSpeed = speed;
        }

        /// <summary>Leaves its path and brakes to a halt.</summary>
        public void Stop()
        {
            _following = false;
        }

        /// <summary>Whether it no longer heads anywhere: arrived, stopped, or never sent.</summary>
        public bool HasReachedDestination() => !_following;

        public float GetDistanceToPlayer() => Vector3.Distance(_controller.position, Victim);

        /// <summary>Faces the Victim for this frame, over the way it travels.</summary>
        public void LookAtPlayer()
        {
            TargetRotation = Quaternion.LookRotation(Flat(Victim - _controller.position, _heading));
            _lookingAtPlayer = true;
        }

        /// <summary>Turns to a world yaw. While it follows a path the way it travels wins.</summary>
        public void Face(float yaw)
        {
            TargetRotation = Quaternion.Euler(0f, yaw, 0f);
        }

        /// <summary>
        /// A queued debug point first, then the precomputed one, else a fresh point
        /// SpawnDistanceMin..Max from the Victim.
        /// </summary>
        public bool TrySetRandomDestination()
        {
            if (_debugQueued is { } queued)
            {
                _debugQueued = null;
                return TryHeadTo("queued debug", queued) || Fail("queued debug");
            }

            if (_precomputed is { } next)
            {
                _precomputed = null;
                if (TryHeadTo("precomputed random", next)) return true;
            }

            return TryPick("random", _ => AroundVictim()) || Fail("random");
        }

        // A point NearbyMin..NearbyMax around itself
        public bool TrySetNearbyDestination()
        {
            return TryPick("nearby", _ => Around(_controller.position, NearbyMin, NearbyMax)) || Fail("nearby");
        }

        public bool TrySetDestinationToPlayer()
        {
            return TryHeadTo("Victim", Victim) || Fail("Victim");
        }

        // A point distance from the Victim, straight away from it first, then straying to either side
        public bool TrySetFleeDestination(float distance)
        {
            var victim = Victim;
            var away = Flat(_controller.position - victim, -_heading);
            return TryPick("flee", i => victim
                + Quaternion.Euler(0f, i == 0 ? 0f : Random.Range(-FleeSpread, FleeSpread), 0f) * away * distance)
                   || Fail("flee");
        }

        /// <summary>
        /// On a switch of gait: the path carries on past the destination to the forward one, so the
        /// switch doesn't end the trip where it was about to end. False, keeping the path, when no
        /// forward destination is ready or no path reaches it.
        /// </summary>
        public bool TryExtendCurrentPath()
        {
            if (_precomputedForward is not { } forward) return false;
            _precomputedForward = null;
            if (!_following) return TryHeadTo("forward", forward);

            if (!TryReach(_controller.position, Destination, out _)) return false;
            var toDestination = _navPath.corners;
            if (!TryReach(Destination, forward, out _)) return false;
            var onward = _navPath.corners;

            var corners = new Vector3[toDestination.Length + onward.Length - 1];
            toDestination.CopyTo(corners, 0);
            Array.Copy(onward, 1, corners, toDestination.Length, onward.Length - 1);
            SetPath("forward", corners);
            return true;
        }

        // The next random destination, ready for the next TrySetRandomDestination
        public void StartPrecomputeDestination()
        {
            _precomputed = TryFind(_controller.position, _ => AroundVictim(), out var point) ? point : null;
        }

        // A point beyond the destination, the way it travels, for a switch of gait to carry on to
        public void StartPrecomputeForwardDestination()
        {
            var from = _following ? Destination : _controller.position;
            var ahead = Flat(Destination - _controller.position, _heading);
            _precomputedForward = TryFind(from, _ => from
                + Quaternion.Euler(0f, Random.Range(-FleeSpread, FleeSpread), 0f) * ahead * Random.Range(NearbyMin, NearbyMax),
                out var point) ? point : null;
        }

        public void ClearPrecomputedForwardDestination()
        {
            _precomputedForward = null;
        }

        // Debug: redirected there now
        public void DebugSetDestination(Vector3 point)
        {
            if (!TryHeadTo("debug", point)) Fail("debug");
        }

        // Debug: taken by the next TrySetRandomDestination
        public void DebugQueueDestination(Vector3 point)
        {
            _debugQueued = point;
        }

        private Vector3 AroundVictim() => Around(Victim, Hallucination.SpawnDistanceMin, Hallucination.SpawnDistanceMax);

        private static Vector3 Around(Vector3 center, float min, float max)
        {
            var angle = Random.Range(0f, 2f * Mathf.PI);
            return center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Random.Range(min, max);
        }

        // Tries candidate points until a path reaches one, and follows it
        private bool TryPick(string kind, Func<int, Vector3> candidate)
        {
            for (var i = 0; i < PickTries; i++)
                if (TryHeadTo(kind, candidate(i)))
                    return true;
            return false;
        }

        // The first candidate point a path from origin reaches, without following it
        private bool TryFind(Vector3 origin, Func<int, Vector3> candidate, out Vector3 point)
        {
            for (var i = 0; i < PickTries; i++)
                if (TryReach(origin, candidate(i), out point))
                    return true;
            point = default;
            return false;
        }

        private bool TryHeadTo(string kind, Vector3 point)
        {
            if (!TryReach(_controller.position, point, out _)) return false;
            SetPath(kind, _navPath.corners);
            return true;
        }

        // Whether a complete path reaches the point, moved onto the NavMesh; the path is left in _navPath
        private bool TryReach(Vector3 origin, Vector3 point, out Vector3 onMesh)
        {
            onMesh = point;
            if (!NavMesh.SamplePosition(point, out var hit, SampleRadius, _areaMask)) return false;
            onMesh = hit.position;
            return NavMesh.CalculatePath(origin, onMesh, _areaMask, _navPath)
                   && _navPath.status == NavMeshPathStatus.PathComplete;
        }

        // Follows the corners, each moved out of its turn so the Hallucination doesn't clip it
        private void SetPath(string kind, Vector3[] corners)
        {
            _path.Clear();
            for (var i = 0; i < corners.Length; i++)
            {
                var corner = corners[i];
                var outside = i == 0 || i == corners.Length - 1
                    ? null
                    : SteeringPath.OutsideOfTurn(corners[i - 1].x, corners[i - 1].z, corner.x, corner.z,
                        corners[i + 1].x, corners[i + 1].z, CornerMargin);
                if (outside is { } moved) _path.Add(moved.X, moved.Z);
                else _path.Add(corner.x, corner.z);
            }

            _kind = kind;
            _following = true;
            Destination = corners[corners.Length - 1];
            LOG.Debug($"{name} set a {kind} destination {Vector3.Distance(_controller.position, Destination):F1} m away, "
                      + $"{Vector3.Distance(Victim, Destination):F1} m from the Victim ({_path.RemainingDistance:F1} m of path, "
                      + $"{corners.Length} corners)");
        }

        // Raises the error for a destination no path reaches
        private bool Fail(string kind)
        {
            LOG.Debug($"{name} found no path to a {kind} destination");
            OnNavMeshError?.Invoke();
            return false;
        }

        // The direction on the floor's plane, or the fallback where it has none
        private static Vector3 Flat(Vector3 direction, Vector3 fallback)
        {
            direction.y = 0f;
            return direction.sqrMagnitude > 0.0001f ? direction.normalized : fallback;
        }
    }
}
