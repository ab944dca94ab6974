/*
 * Runs a walking copy of a player that roams the NavMesh, sometimes stalks the local player, and
 * can replay that player's recorded voice. Create instantiates a prefab and removes its networked
 * and enemy components, and Initialize then sets up navigation, movement, pose, visuals, gaze,
 * face and nameplate in a fixed order before it registers the states. Each frame Update ticks the
 * state machine first and then movement and body animation, and LateUpdate refreshes gaze,
 * nameplate and face. Idle chooses between stalking, checking the map, walking and sprinting, and
 * stalking runs Approach, Stare, maybe Lunge, then Flee. Idle reads a static list of living
 * instances so it does not start a stalk while another Hallucination is stalking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.AI;
using NorveLin.Enemies.Whispral.Visuals;
using NorveLin.QuavavanFramework;
using NorveLin.QuavavanFramework.Structures.FSM;
using Random = UnityEngine.Random;

namespace NorveLin.Enemies.Whispral
{
    /// <summary>
    /// The machine is keyed by StateId. Its nested state classes reach this instance through
    /// Machine.Owner and read its private fields and helpers directly.
    /// </summary>
    public sealed class Hallucination : StateMachineComponent<Hallucination, Hallucination.StateId>
    {
        /// <summary>
        /// The nested states share this one logger as Hallucination.LOG.
        /// </summary>
        private static readonly QuavavanLogger LOG = QuavavanLogger.Create<Hallucination>(false);

        // Every living Hallucination
        private static readonly List<Hallucination> All = new();

        // Movement speeds (units/second)
        internal const float WalkSpeed = 2.0f;
        internal const float SprintSpeed = 5.0f; // Distinctly faster than walking
        /// <summary>
        /// Idle applies this only after the map roll fails. From a finished wait with no stalk, the
        /// odds are 0.75 × 0.5 = 37.5% for Sprint and 37.5% for Wander.
        /// </summary>
        internal const float SprintChance = 0.5f; // 50% chance to sprint after walking

        // Distance constraints for spawning and movement
        internal const float SpawnDistanceMin = 5.0f;
        internal const float SpawnDistanceMax = 15.0f;

        // Stalk behavior - rare encounter where it approaches player then attacks
        internal const float StalkMinDistance = 15.0f; // Only stalk if player is at least this far
        /// <summary>
        /// Idle rolls this only when its wait is over and the player is farther than
        /// StalkMinDistance. A forced roll set from the debug panel skips the dice but still needs
        /// that distance.
        /// </summary>
        internal const float StalkChance = 0.1f; // 10% chance per Idle cycle
        internal const float StalkArrivalDistance = 5.0f; // Stop approaching when this close to player
        internal const float StalkMinKeepDistance = 3.0f; // Maintain this minimum distance while staring
        internal const float StalkFleeDistance = 20.0f; // Flee this far away
        /// <summary>
        /// Timed from the first frame the gaze is on. The flee follows this many seconds later
        /// whether or not the gaze is still on.
        /// </summary>
        internal const float StalkStareBeforeFlee = 2.0f; // Only flee after Gaze has been on this long

        // Components
        private HallucinationFace _face;

        // Navigation components
        private CharacterController _charController;
        private HallucinationNameplate _nameplateController;
        private NavMeshAgent _navAgent;
        private Transform _rigidbodyTransform;
        private Animator _animator;

        // Body animation of the cloned visuals
        private HallucinationBody _body;
        private Transform _head;

        // NavMesh settings to preserve from parent
        private int _savedAgentTypeID;
        /// <summary>
        /// A mask of -1 sets every area bit. SaveNavMeshSettings overwrites it on every path before
        /// SetupNavigation reads it.
        /// </summary>
        private int _savedAreaMask = -1;

        // Debug: the next Idle's stalking roll passes
        private bool _stalkingRollForced = false;

        // The mimic: the imitated player's voice, played from an emitter under the Hallucination
        public const string MimicEmitterName = "Mimic";
        private const float MimicSpatialBlend = 1.0f;
        private const float MimicDopplerLevel = 0.5f;
        private const float MimicMinDistance = 5.0f;
        /// <summary>
        /// ConfigureMimicSource sets a custom rolloff curve whose keys are fractions of this
        /// distance. Full volume holds out to 0.2 × 25 = 5 units and falls linearly to silence at
        /// 25 units.
        /// </summary>
        private const float MimicMaxDistance = 25.0f;
        /// <summary>
        /// Combined with the config switch in RollVoiceFilter, so a mimic gets a filter only when
        /// the switch is on and this roll passes.
        /// </summary>
        private const float VoiceFilterProbability = 0.5f;
        /// <summary>
        /// With _mimicVoiceUntil, this forms a window of Time.time values that IsPlayingMimic
        /// tests. PlayOnNewEmitter opens the window or extends it for each clip it starts.
        /// </summary>
        private float _mimicVoiceFrom;
        private float _mimicVoiceUntil;

        // Debug: the next lunge's mimic finds no Voice Sample
        private static bool _nextLungeFindsNoVoiceSample;

        // The mimic that started with the lunge
        private AudioSource _lungeMimic;

        private readonly Materials.MaterialTrigger _materialTrigger = new();
        /// <summary>
        /// The state objects are created once, so these helpers live on the owner and keep their
        /// state from one entry to the next. Idle and the debug calls share _wait, and Wander and
        /// Sprint share _tripChain and _changeOfMind. Each helper draws its randomness through the
        /// function it is given.
        /// </summary>
        private readonly Wait _wait = new(() => Random.value);
        private readonly TripChain _tripChain = new(() => Random.value);
        private readonly ChangeOfMind _changeOfMind = new(() => Random.value);

        // The player the creature imitates
        public PlayerAvatar ImitatedPlayer { get; private set; }

        // The Controller transform the Hallucination moves with
        public Transform ControllerTransform { get; private set; }


        internal HallucinationMovement Movement { get; private set; }
        internal HallucinationGaze Gaze { get; private set; }
        /// <summary>
        /// Uses one unit above the controller when no head bone was found. The Lunge aims the
        /// victim's camera at this point and measures the camera's angle to it.
        /// </summary>
        internal Vector3 Face => _head != null ? _head.position : ControllerTransform.position + Vector3.up;
        internal HallucinationBodyPose BodyPose { get; private set; }
        internal DeadTeammateEffect DeadTeammateEffect { get; private set; }

        // Whether the Hallucination is stalking and has not yet fled
        public bool IsStalkingBeforeFlee => Fsm.CurrentStateStateId is
            StateId.StalkApproach or StateId.StalkStare or StateId.StalkLunge;

        // Whether another Hallucination is mid-Stalking: only one stalks its player at a time
        private Hallucination OtherStalker()
        {
            // StalkFlee counts as stalking here, unlike IsStalkingBeforeFlee, so a fleeing
            // Hallucination still stops another from starting. The first match in list order is
            // returned.
            foreach (var hallucination in All)
            {
                if (ReferenceEquals(hallucination, this)) continue;
                if (IsStalkingState(hallucination.Fsm.CurrentStateStateId))
                    return hallucination;
            }
            return null;
        }

        /// <summary>
        /// StalkingState also uses this test so that its start and end logs appear only when the
        /// machine crosses into or out of the stalking states.
        /// </summary>
        private static bool IsStalkingState(StateId state) => state is
            StateId.StalkApproach or StateId.StalkStare or StateId.StalkLunge or StateId.StalkFlee;

        /// <summary>
        /// Each Hallucination has one count, shared by two states. StalkStare resets and starts it,
        /// and StalkLunge keeps advancing it until it reports Kill.
        /// </summary>
        internal LungeCountdown LungeCountdown { get; } = new();

        // The debug panel's line on the current state
        public string DebugStateName => Fsm.CurrentStateStateId.ToString();

        /// <summary>
        /// The machine enters Idle first, and Idle is also where every fallback and finished
        /// behaviour returns.
        /// </summary>
        protected override StateId DefaultState => StateId.Idle;

        protected override void Awake()
        {
            // Create calls AddComponent, which runs this method before Initialize. The instance is
            // therefore in All before any of its setup runs.
            base.Awake();
            All.Add(this);
        }

        protected override void Update()
        {
            // When Movement is missing or reports being off the NavMesh, nothing below runs. The
            // state machine is not ticked either, so no state can decide anything.
            if (Movement == null || !Movement.IsOnNavMesh) return;
            if (ControllerTransform == null) return;

            // The state machine runs before movement so that a destination, speed or stop set by a
            // state this frame is applied by the movement step below.
            Fsm.Update();

            Movement.UpdateMovement();
            Movement.UpdateRotation();

            // Sync Rigidbody visual position and NavMeshAgent to controller position
            Movement.SyncRigidbodyToController();
            // The Rigidbody visuals and the NavMeshAgent follow the controller after it moves,
            // because the agent does not move the transform itself (see SetupNavigation).
            Movement.SyncNavAgentPosition();

            // _body is null when cloning the rig failed, and then body animation is skipped.
            _body?.Animate();
        }

        // Debug method to test stalking - forces immediate stalk state
        public Hallucination DebugStartStalking()
        {
            // Unlike Idle, this does not refuse when another Hallucination is stalking. It only
            // returns that one, or null, so the caller can report it.
            Fsm.NextStateStateId = StateId.StalkApproach;
            return OtherStalker(); // the one already stalking, if there is one
        }

        // Debug: the next Idle's 10% stalking roll passes
        public void DebugForceNextStalkingRoll()
        {
            // The next Idle consumes the flag only if its wait ends with the player beyond
            // StalkMinDistance. Until then the flag stays set across Idle entries.
            _stalkingRollForced = true;
        }

        // Debug methods for idle state transitions (separate buttons for test automation)
        public void DebugCheckMap()
        {
            // Jumps straight to the map check from whatever state is current.
            Fsm.NextStateStateId = StateId.CheckMap;
        }

        // Debug: the next Wait turns round first
        public void DebugTurnRoundNextWait()
        {
            _wait.TurnRoundNextWait();
        }

        // Debug: the next Wait's glance goes to its bound
        public void DebugGlanceToBoundNext()
        {
            _wait.GlanceToBoundNext();
        }

        // Debug: the next arrival chains a Trip
        public void DebugChainNextArrival()
        {
            _tripChain.ChainNextArrival();
        }

        // Debug: the Trip changes its mind now
        public void DebugChangeMindNow()
        {
            _changeOfMind.ChangeNow();
        }

        // Debug: head straight to a point the debug panel picked: redirected while walking or sprinting,
        // queued and walked to otherwise
        public void DebugWalkTo(Vector3 point)
        {
            // In Wander or Sprint the current walk is redirected in place. In any other state,
            // stalking ones included, the point is queued in Movement and the machine is sent to
            // Wander.
            if (Fsm.CurrentStateStateId is StateId.Wander or StateId.Sprint)
                Movement.DebugSetDestination(point);
            else
            {
                Movement.DebugQueueDestination(point);
                Fsm.NextStateStateId = StateId.Wander;
            }
        }

        // Teleports without walking there, writing the position straight to the controller
        public void DebugTeleport(Vector3 worldPosition)
        {
            if (ControllerTransform == null) return;

            // The CharacterController is turned off around the write because an enabled one can
            // overwrite a direct change of its transform's position.
            if (_charController != null) _charController.enabled = false;
            ControllerTransform.position = worldPosition;
            if (_charController != null) _charController.enabled = true;
        }

        // Factory method to instantiate a Hallucination from the prefab
        public static Hallucination Create(PlayerAvatar imitatedPlayer, Vector3 spawnPosition)
        {
            // Callers get null when the prefab is not loaded or when instantiation returns
            // nothing. imitatedPlayer must not be null, because its name is read before any check.
            if (!HallucinationPrefabLoader.IsAvailable)
            {
                LOG.Warning("Hallucination prefab not available");
                return null;
            }

            var instance = UnityEngine.Object.Instantiate(HallucinationPrefabLoader.Prefab, spawnPosition, Quaternion.identity);
            if (instance == null)
            {
                LOG.Error("Failed to instantiate Hallucination prefab");
                return null;
            }

            // The player's name in the object name is what the STALK and Idle logs print as name.
            instance.name = $"Hallucination_{imitatedPlayer.playerName}";

            // Adding the component runs Awake, which registers the instance in All, before
            // Initialize wires anything.
            var hallucination = instance.AddComponent<Hallucination>();
            hallucination.Initialize(imitatedPlayer);

            return hallucination;
        }

        // Initialization
        private void Initialize(PlayerAvatar imitatedPlayer)
        {
            // The order of the steps below matters. DisableEnemyComponents runs before Movement,
            // BodyPose and the other components are added, so they are not disabled, and before
            // the CharacterController exists, so it is not made a trigger. BodyPose is added
            // before SetupClonedVisuals, which initialises it. Gaze is built before
            // SetupNameplate, which receives it, and AddStates runs last.
            ImitatedPlayer = imitatedPlayer;

            // Find critical transforms
            FindCriticalTransforms();

            // Save NavMesh settings from parent before destroying
            SaveNavMeshSettings();

            // Disable enemy system components without destroying the hierarchy
            DisableEnemyComponents();

            // Setup navigation
            SetupNavigation();

            // Setup movement controller
            SetupMovementController();

            BodyPose = gameObject.AddComponent<HallucinationBodyPose>();

            DeadTeammateEffect = gameObject.AddComponent<DeadTeammateEffect>();

            // Setup cloned visuals
            SetupClonedVisuals();

            // Setup gaze controller
            SetupGaze();

            // Setup animation controller
            SetupAnimationController();

            // Setup nameplate controller
            SetupNameplate();

            // Add states
            AddStates();

            // This reads ControllerTransform, which FindCriticalTransforms always sets, so the log
            // works even when navigation setup failed.
            LOG.Debug($"Hallucination created for {imitatedPlayer.playerName} at {ControllerTransform.position}");
        }

        // Find the Controller (created if missing) and the Rigidbody transforms
        private void FindCriticalTransforms()
        {
            // The Controller is the transform that actually moves. When the prefab has none, a new
            // child at the root's local origin is created and used.
            var controller = HallucinationVisualsClone.FindChildByName(transform, "Controller");
            if (controller == null)
            {
                LOG.Warning("Controller transform not found, creating one");
                var controllerObject = new GameObject("Controller");
                controllerObject.transform.SetParent(transform);
                controllerObject.transform.localPosition = Vector3.zero;
                controller = controllerObject.transform;
            }

            ControllerTransform = controller;

            // This may stay null. It is passed to Movement as it is, and only a warning is logged.
            _rigidbodyTransform = HallucinationVisualsClone.FindChildByName(transform, "Rigidbody");
            if (_rigidbodyTransform == null)
                LOG.Warning("Rigidbody transform not found");
        }

        // Save the agent type and area mask of the prefab's NavMeshAgent
        private void SaveNavMeshSettings()
        {
            // The Controller's own agent is preferred, and any agent elsewhere under the root is
            // the second choice.
            NavMeshAgent agent = null;
            if (ControllerTransform != null)
                agent = ControllerTransform.GetComponent<NavMeshAgent>();
            if (agent == null)
                agent = GetComponentInChildren<NavMeshAgent>();

            if (agent != null)
            {
                _savedAgentTypeID = agent.agentTypeID;
                _savedAreaMask = agent.areaMask;
                return;
            }

            // With no agent anywhere, the fixed agent type id written here and area mask 1, the
            // lowest area bit alone, are used for sampling and for the new agent.
            _savedAgentTypeID = -334000983;
            _savedAreaMask = 1;
        }

        // Destroy the Photon and enemy components, disable every other behaviour, and make the physics inert
        private void DisableEnemyComponents()
        {
            // Every component under the root, inactive children included, is sorted into two
            // groups. Transforms, the Animator, renderers, mesh filters and the NavMeshAgent are
            // always kept. A type whose short or full name contains Photon or Enemy is destroyed.
            // Any other MonoBehaviour is only disabled. Other components, such as Rigidbodies and
            // Colliders, are handled at the end.
            var toDestroy = new List<Component>();
            var toDisable = new List<MonoBehaviour>();

            foreach (var component in GetComponentsInChildren<Component>(true))
            {
                if (component == null || component == this) continue;

                var typeName = component.GetType().Name;
                var fullName = component.GetType().FullName ?? "";

                if (component is Transform or Animator or Renderer or MeshFilter or SkinnedMeshRenderer or NavMeshAgent)
                    continue;

                if (fullName.Contains("Photon") || typeName.Contains("Photon")
                    || fullName.Contains("Enemy") || typeName.Contains("Enemy"))
                    toDestroy.Add(component);
                else if (component is MonoBehaviour behaviour)
                    toDisable.Add(behaviour);
            }

            // Several passes, until one destroys nothing
            for (var pass = 0; pass < 5; pass++)
            {
                // Each pass counts its successful destructions. An entry whose DestroyImmediate
                // threw is tried again in the next pass, and entries already destroyed compare
                // equal to null and are skipped. A pass that destroys nothing ends the loop, and
                // at most five passes run.
                var destroyed = 0;
                foreach (var component in toDestroy)
                {
                    if (component == null) continue;
                    try
                    {
                        UnityEngine.Object.DestroyImmediate(component);
                        destroyed++;
                    }
                    catch
                    {
                        // Left for the next pass
                    }
                }

                if (destroyed == 0) break;
            }

            // Disabling comes after destruction, and this instance is excluded, so the
            // Hallucination itself keeps running.
            foreach (var behaviour in toDisable)
            {
                if (behaviour != null && behaviour != this)
                    behaviour.enabled = false;
            }

            // Only active Rigidbodies are found. Each becomes kinematic with no gravity and zero
            // velocity, so physics no longer moves it and Movement can place it by syncing it to
            // the controller.
            foreach (var body in GetComponentsInChildren<Rigidbody>())
            {
                body.isKinematic = true;
                body.useGravity = false;
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }

            // Every active collider becomes a trigger. The CharacterController added later in
            // SetupNavigation does not exist yet, so it keeps its normal collision.
            foreach (var collider in GetComponentsInChildren<Collider>())
                collider.isTrigger = true;
        }

        // Clone the imitated player's rig, flashlight and map tool onto the prefab's Cube
        private void SetupClonedVisuals()
        {
            // If the player or the Cube is missing, the method returns early. BodyPose is then
            // never initialised and _body stays null.
            if (ImitatedPlayer == null)
            {
                LOG.Error("Cannot clone visuals: Imitated Player is null");
                return;
            }

            var cube = HallucinationVisualsClone.FindCube(transform);
            if (cube == null)
            {
                LOG.Error("Cannot clone visuals: MyDroid/Enable/Cube not found");
                return;
            }

            // The Cube is sanitised before its Animator is read and before the old rig is removed,
            // and only then is the player's rig cloned into it.
            HallucinationVisualsClone.SanitizeCube(cube);
            _animator = cube.GetComponent<Animator>();
            HallucinationVisualsClone.StripExistingRig(cube);

            // A failed clone returns without an Animator rebind or a _body, so Update skips body
            // animation for this Hallucination.
            if (!HallucinationVisualsClone.TryCloneRig(ImitatedPlayer, cube, out var rig, out var cosmetics))
            {
                LOG.Warning("Failed to clone Imitated Player [RIG]");
                return;
            }

            if (_animator != null && rig != null)
            {
                _animator.enabled = true;
                _animator.applyRootMotion = false;
                // Rebind followed by a zero-time Update ties the Animator to the newly cloned
                // bones and poses them at once, before the relay, flashlight and map tool are
                // attached.
                _animator.Rebind();
                _animator.Update(0f);

                HallucinationVisualsClone.AttachRelay(_animator, this, rig, cosmetics);
                HallucinationVisualsClone.TryCloneFlashlight(ImitatedPlayer, rig);
                HallucinationVisualsClone.TryCloneMapTool(ImitatedPlayer, rig, out var mapTool);

                // BodyPose gets the real player's visuals, the cloned rig and the cloned map tool,
                // and HallucinationBody is created after it on the same Animator.
                BodyPose.Initialize(ImitatedPlayer.playerAvatarVisuals, rig.transform, mapTool);
                _body = HallucinationBody.Create(this, cube, _animator);
                return;
            }

            // The warning is logged only when the Animator is missing. A successful clone that
            // returned a null rig falls through silently.
            if (_animator == null)
                LOG.Warning("Cube has no Animator after SanitizeCube");
        }

        // Place the controller on the NavMesh and configure its agent
        private void SetupNavigation()
        {
            if (ControllerTransform == null)
            {
                LOG.Error("Cannot setup navigation: Controller is null");
                return;
            }

            // An agent already on the Controller is reused. Otherwise one is added, so _navAgent
            // is set even if no NavMesh point is found below.
            _navAgent = ControllerTransform.GetComponent<NavMeshAgent>();
            if (_navAgent == null)
                _navAgent = ControllerTransform.gameObject.AddComponent<NavMeshAgent>();

            var position = ControllerTransform.position;
            var navPosition = position;
            var found = false;
            // Sampling uses the saved agent type and area mask, so the point found lies on the
            // NavMesh the agent will be configured for.
            var filter = new NavMeshQueryFilter { agentTypeID = _savedAgentTypeID, areaMask = _savedAreaMask };

            // The smallest radius that hits wins. A spawn 12 units from the mesh misses at 5 and
            // 10 and is placed from the 20 search. With no hit even at 50, the method returns, the
            // agent keeps its defaults, and no CharacterController is made.
            foreach (var radius in new[] { 5f, 10f, 20f, 50f })
            {
                if (NavMesh.SamplePosition(position, out var hit, radius, filter))
                {
                    navPosition = hit.position;
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                LOG.Error($"No NavMesh found near {position}");
                return;
            }

            // The agent is disabled while its type and settings change, and it is re-enabled only
            // after Warp has placed it at the sampled point.
            _navAgent.enabled = false;
            _navAgent.agentTypeID = _savedAgentTypeID;
            _navAgent.areaMask = _savedAreaMask;
            _navAgent.baseOffset = 0f;
            _navAgent.speed = WalkSpeed;
            _navAgent.angularSpeed = 999f;
            _navAgent.acceleration = 15f;
            _navAgent.stoppingDistance = 0f;
            _navAgent.autoBraking = true;
            // With both updates off, the agent only plans paths and steering. The controller is
            // moved elsewhere, and Update keeps the agent in step through SyncNavAgentPosition.
            _navAgent.updatePosition = false;
            _navAgent.updateRotation = false;
            _navAgent.radius = 0.7f;
            _navAgent.height = 2f;
            _navAgent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            _navAgent.avoidancePriority = 10;
            _navAgent.autoTraverseOffMeshLink = true;
            _navAgent.autoRepath = true;

            // The controller and the agent are both moved to the sampled point, so they start in
            // agreement.
            ControllerTransform.position = navPosition;
            _navAgent.Warp(navPosition);
            _navAgent.enabled = true;

            // The CharacterController is created only after a NavMesh point was found and the
            // controller was placed on it.
            SetupCharacterController();
        }

        // Replace any CharacterController on the controller with a freshly configured one
        private void SetupCharacterController()
        {
            if (ControllerTransform == null) return;

            // Any earlier CharacterController is removed at once, so the one configured below is
            // the only one on the Controller.
            var existing = ControllerTransform.GetComponent<CharacterController>();
            if (existing != null)
                UnityEngine.Object.DestroyImmediate(existing);

            _charController = ControllerTransform.gameObject.AddComponent<CharacterController>();
            _charController.height = 2f;
            _charController.radius = 0.5f;
            // With height 2 and the center 1 unit up, the capsule runs from the controller's
            // origin to 2 units above it.
            _charController.center = new Vector3(0f, 1f, 0f);
            _charController.slopeLimit = 45f;
            _charController.stepOffset = 0.3f;
            _charController.skinWidth = 0.08f;
            _charController.minMoveDistance = 0.001f;
        }

        // Initialize the movement controller
        private void SetupMovementController()
        {
            // Without a controller, Movement stays null, and Update then returns at its first
            // check every frame.
            if (ControllerTransform == null) return;

            Movement = gameObject.AddComponent<HallucinationMovement>();
            Movement.Initialize(ControllerTransform, _rigidbodyTransform, _navAgent, _charController, _savedAreaMask);
            // OnDestroy removes this subscription.
            Movement.OnNavMeshError += HandleNavMeshError;
        }

        // Handle NavMesh errors
        private void HandleNavMeshError()
        {
            // Any NavMesh error reported by Movement sends the machine to Idle, which stops, waits
            // and computes a fresh destination.
            Fsm.NextStateStateId = StateId.Idle;
        }

        // Setup the gaze controller with references to required transforms
        private void SetupGaze()
        {
            // Find the head transform (code_head_top)
            _head = HallucinationVisualsClone.FindChildByName(transform, "code_head_top");

            // Initialize gaze controller with the transforms found
            Gaze = new HallucinationGaze(
                transform,
                ControllerTransform,
                _head,
                HallucinationVisualsClone.FindChildByName(transform, "code_body_top_up"),
                ImitatedPlayer.playerName
            );
        }

        // Setup animation controller with talking and eyelids
        private void SetupAnimationController()
        {
            // The face is initialised before talking and eyelids are set up on it.
            _face = gameObject.AddComponent<HallucinationFace>();
            _face.Initialize(this);

            // When there is an Animator, the search is limited to the cloned visuals under it.
            // Otherwise the whole hierarchy is searched.
            var visualsRoot = _animator != null ? _animator.transform : transform;

            var talkBone = HallucinationVisualsClone.FindChildByName(visualsRoot, "code_head_top");
            if (talkBone != null)
                _face.SetupTalking(talkBone);

            SetupEyelidsFromClone(visualsRoot);
        }

        // Find the eyelids on the cloned visuals, reset their scale and hand them to the face
        private void SetupEyelidsFromClone(Transform visualsRoot)
        {
            try
            {
                var leftEyelid = HallucinationVisualsClone.FindChildByName(visualsRoot, "EYELIDS LEFT");
                var rightEyelid = HallucinationVisualsClone.FindChildByName(visualsRoot, "EYELIDS RIGHT");

                // If either eyelid root is missing, the face gets no eyelids at all; one side
                // alone is never set up.
                if (leftEyelid == null || rightEyelid == null)
                {
                    LOG.Warning("EYELIDS LEFT/RIGHT not found on cloned visuals");
                    return;
                }

                var leftScaleRoot = HallucinationVisualsClone.FindChildByName(leftEyelid, "eyelids_scale");
                var rightScaleRoot = HallucinationVisualsClone.FindChildByName(rightEyelid, "eyelids_scale");

                if (leftScaleRoot == null || rightScaleRoot == null)
                {
                    LOG.Warning("eyelids_scale not found under EYELIDS LEFT/RIGHT on cloned visuals");
                    return;
                }

                LOG.Debug($"Eyelids scale reset to 1 from left {leftScaleRoot.localScale.x:F2}, right {rightScaleRoot.localScale.x:F2}: "
                        + $"Hallucination of {ImitatedPlayer.playerName}");

                // The scale roots are forced to 1. The log above records the values they had
                // before the reset.
                leftScaleRoot.localScale = Vector3.one;
                rightScaleRoot.localScale = Vector3.one;

                // Each call returns the upper, upper-rotation and lower transforms of one eyelid,
                // and any of them may be null.
                FindEyelidRotations(leftEyelid,
                    out var leftUpperScale, out var leftUpperRotation, out var leftLowerRotation);
                FindEyelidRotations(rightEyelid,
                    out var rightUpperScale, out var rightUpperRotation, out var rightLowerRotation);

                // The eyelid objects are deactivated before the face receives them.
                leftEyelid.gameObject.SetActive(false);
                rightEyelid.gameObject.SetActive(false);

                _face.SetupEyelids(leftEyelid.gameObject, rightEyelid.gameObject,
                    leftUpperScale, leftUpperRotation, leftLowerRotation,
                    rightUpperScale, rightUpperRotation, rightLowerRotation);
            }
            catch (Exception ex)
            {
                // Exceptions are caught and logged, so a failure here leaves the face without
                // eyelids while Initialize carries on to the nameplate and the states.
                LOG.Error($"SetupEyelidsFromClone: Exception - {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Searches the whole subtree, inactive objects included. When a name appears more than
        /// once the last match wins, and a name that is never found leaves its output null.
        /// </summary>
        private static void FindEyelidRotations(Transform eyelidsRoot,
                                                 out Transform upperX, out Transform upperZ, out Transform lowerX)
        {
            upperX = null;
            upperZ = null;
            lowerX = null;

            foreach (var transform in eyelidsRoot.GetComponentsInChildren<Transform>(true))
            {
                switch (transform.name)
                {
                    case "eyelid_upper":
                        upperX = transform;
                        break;
                    case "eyelid_upper_rotation":
                        upperZ = transform;
                        break;
                    case "eyelid_lower":
                        lowerX = transform;
                        break;
                }
            }
        }

        // LateUpdate for gaze tracking and nameplate
        private void LateUpdate()
        {
            // LateUpdate runs after every Update, so gaze, nameplate and face work from this
            // frame's final position and pose.
            Gaze.Update();
            _nameplateController.UpdateNameplate();
            _face.UpdateAnimations();
        }

        // Whether a mimic is being heard now
        internal bool IsPlayingMimic => Time.time >= _mimicVoiceFrom && Time.time < _mimicVoiceUntil;

        /// <summary>
        /// The instance id tells apart several Hallucinations of the same player in the mimic logs.
        /// </summary>
        private string MimicLabel =>
            $"Mimic of {(ImitatedPlayer != null ? ImitatedPlayer.playerName : "?")} on Hallucination {GetInstanceID()}";

        // Whether a mimic gets a voice filter
        internal static bool RollVoiceFilter()
        {
            // With the config switch off, this always returns false. With it on, a mimic is
            // filtered half the time.
            return NorveLin.ConfigVoiceFilterEnabled.Value && Random.value < VoiceFilterProbability;
        }

        public static void DebugNextLungeFindsNoVoiceSample()
        {
            // The flag is static, so it applies to whichever Hallucination lunges next, not to a
            // particular one.
            _nextLungeFindsNoVoiceSample = true;
        }

        // The mimic spoken as the Hallucination lunges
        private void PlayLungeMimic()
        {
            // The flag is read and cleared before use, so it affects exactly one lunge.
            var withholdVoiceSamples = _nextLungeFindsNoVoiceSample;
            _nextLungeFindsNoVoiceSample = false;
            if (withholdVoiceSamples)
                LOG.Debug($"STALK: the dev tools withhold {name}'s Voice Samples for this Lunge");

            // _lungeMimic is null when no sample was played. LeaveLungeMimicInWorld then does
            // nothing on removal.
            _lungeMimic = PlayMimic(RollVoiceFilter(), withholdVoiceSamples);
            LOG.Debug(_lungeMimic == null
                ? "STALK: " + name + " lunges without a voice"
                : "STALK: " + name + " speaks a Mimic as it lunges");
        }

        // Plays a random Voice Sample of the imitated player from a new emitter; null when there is none
        public AudioSource PlayMimic(bool voiceFilter, bool withholdVoiceSamples = false)
        {
            // Returns null both when nothing was played and when the player or controller is
            // missing.
            if (ImitatedPlayer == null || ControllerTransform == null) return null;

            var key = VoiceBankKeys.VoiceBankKey(ImitatedPlayer);
            VoiceSample sample;
            try
            {
                // Only I/O, bad-data and access errors from the voice bank are caught and turned
                // into a null result. Any other exception reaches the caller.
                sample = withholdVoiceSamples ? null : NorveLin.VoiceBanks.PickRandom(key);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                LOG.Warning($"Unreadable Voice Sample in the Voice Bank of {key}: {ex.Message}");
                return null;
            }

            if (sample == null)
            {
                LOG.Debug($"No Voice Sample in the Voice Bank of {key}");
                return null;
            }

            // A 4500 Hz low-pass is always applied first, then the optional random voice filter,
            // and fade and padding come last, after every filter.
            var samples = AudioFilters.ApplyLowPassFilter(sample.Samples, sample.SampleRate, 4500f);
            var filter = "none";
            if (voiceFilter)
                samples = ApplyRandomVoiceFilter(samples, sample.SampleRate, out filter);
            samples = AudioFilters.ApplyFadeAndPadding(samples, sample.SampleRate);

            // The logged duration comes from the unfiltered sample, for example 66150 samples at
            // 44100 Hz gives 1.50s. The clip can differ in length after filtering and padding.
            LOG.Debug($"Mimic of {ImitatedPlayer.playerName}: Voice Sample of {key} "
                      + $"({(float)sample.Samples.Length / sample.SampleRate:F2}s, {sample.SampleRate} Hz), voice filter {filter}");

            // The clip is mono at the sample's rate, one frame per float. It is named after the
            // emitter name, which LogMimicsCutShort also matches.
            var clip = AudioClip.Create(MimicEmitterName, samples.Length, 1, sample.SampleRate, false);
            clip.SetData(samples, 0);
            return PlayOnNewEmitter(clip);
        }

        private static float[] ApplyRandomVoiceFilter(float[] samples, int sampleRate, out string filter)
        {
            // Random.Range with ints excludes the upper bound, so cases 0, 1 and default each come
            // up a third of the time.
            switch (Random.Range(0, 3))
            {
                case 0:
                    filter = "low pitch";
                    return AudioFilters.ApplyPitchShift(samples, 0.5f);
                case 1:
                    filter = "high pitch";
                    return AudioFilters.ApplyPitchShift(samples, 1.2f);
                default:
                    filter = "alien";
                    return AudioFilters.ApplyAlienFilter(samples, sampleRate);
            }
        }

        // Plays the clip on a new emitter under the controller, destroyed with its clip once it is over
        private AudioSource PlayOnNewEmitter(AudioClip clip)
        {
            var emitter = new GameObject(MimicEmitterName);
            // Parenting with worldPositionStays false leaves the new object's local position at
            // zero. The emitter sits on the controller and moves with it.
            emitter.transform.SetParent(ControllerTransform, false);

            var source = emitter.AddComponent<AudioSource>();
            ConfigureMimicSource(source, clip);

            var lowPass = emitter.AddComponent<AudioLowPassLogic>();
            lowPass.ForceStart = true;
            lowPass.AlwaysActive = true;
            lowPass.Fetch = true;
            lowPass.Setup();

            // Playback starts only after the source and the low-pass component are set up.
            source.Play();

            var now = Time.time;
            // The heard window is pushed 0.5 s in from each end of the clip. A 3 s clip at t=10
            // with nothing heard gives 10.5 to 12.5. A 2 s clip started at t=11 keeps the start at
            // 10.5, and its end of max(12.5, 12.5) changes nothing. A clip of 1 s or less started
            // alone gives an empty window.
            if (now >= _mimicVoiceUntil)
                _mimicVoiceFrom = now + 0.5f;
            _mimicVoiceUntil = Mathf.Max(_mimicVoiceUntil, now + clip.length - 0.5f);

            var label = MimicLabel;
            LOG.Debug($"{label} started ({clip.length:F2}s)");

            // The emitter and the clip are destroyed 0.1 s after the clip's length, unless the
            // Hallucination's own destruction takes the emitter sooner.
            var lifetime = clip.length + 0.1f;
            UnityEngine.Object.Destroy(emitter, lifetime);
            UnityEngine.Object.Destroy(clip, lifetime);
            // The end log runs as a coroutine on the emitter's own component, so it stops if the
            // emitter is destroyed before the clip ends.
            lowPass.StartCoroutine(LogMimicEnd(label, clip.length));

            return source;
        }

        private void ConfigureMimicSource(AudioSource source, AudioClip clip)
        {
            source.clip = clip;
            // The volume comes from the voice volume config each time a source is made, so a
            // config change affects only later mimics.
            source.volume = NorveLin.ConfigVoiceVolume.Value;
            source.spatialBlend = MimicSpatialBlend;
            source.dopplerLevel = MimicDopplerLevel;
            source.minDistance = MimicMinDistance;
            source.maxDistance = MimicMaxDistance;
            source.spread = 0f;
            // Priority 0 is the most important on Unity's scale, so other sounds are culled first
            // when voices run out.
            source.priority = 0;
            source.bypassEffects = false;
            source.bypassListenerEffects = false;
            source.bypassReverbZones = false;
            // With the custom curve, volume is 1 up to 0.2 of maxDistance and falls linearly to 0
            // at maxDistance.
            source.rolloffMode = AudioRolloffMode.Custom;
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                new AnimationCurve(new Keyframe(0.2f, 1f), new Keyframe(1f, 0f)));

            // When the player has voice chat, the mimic is routed to that player's microphone
            // mixer group. Otherwise it stays on the default output.
            if (ImitatedPlayer.voiceChat != null)
                source.outputAudioMixerGroup = ImitatedPlayer.voiceChat.mixerMicrophoneSound;
        }

        private static IEnumerator LogMimicEnd(string mimic, float length)
        {
            yield return new WaitForSeconds(length);
            LOG.Debug($"{mimic} ended ({length:F2}s)");
        }

        // The lunge mimic keeps playing where it is when the Hallucination is removed
        private void LeaveLungeMimicInWorld()
        {
            // Only a lunge mimic that is still playing is kept. One that has finished or was never
            // played is left to go with the Hallucination.
            if (_lungeMimic == null || !_lungeMimic.isPlaying) return;

            var emitter = _lungeMimic.transform;
            // Detaching keeps the world position. The Destroy calls already scheduled in
            // PlayOnNewEmitter still remove the emitter and clip when playback ends.
            emitter.SetParent(null, true);

            // For example, a 2.40 s clip at time 1.00 reports 1.40s still to play.
            LOG.Debug($"{MimicLabel} left in the world at {emitter.position} as the Hallucination is removed, "
                      + $"{_lungeMimic.clip.length - _lungeMimic.time:F2}s still to play");
        }

        /// <summary>
        /// Only direct children of the controller named like a mimic emitter with a source still
        /// playing are logged. A detached lunge mimic is no longer a child and is skipped.
        /// </summary>
        private void LogMimicsCutShort()
        {
            if (ControllerTransform == null) return;

            foreach (Transform child in ControllerTransform)
            {
                var source = child.GetComponent<AudioSource>();
                if (child.name != MimicEmitterName || source == null || !source.isPlaying) continue;

                LOG.Debug($"{MimicLabel} cut short: the Hallucination is removed");
            }
        }

        // Destroy the Hallucination
        public void Remove()
        {
            // The lunge mimic is detached first, so it survives the Destroy below and is not
            // logged as cut short.
            LeaveLungeMimicInWorld();
            LogMimicsCutShort();

            // Unity destroys the object at the end of the frame. OnDestroy then does the cleanup,
            // and any mimic still under the controller goes with it.
            UnityEngine.Object.Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The instance leaves All, so OtherStalker in other Hallucinations no longer sees it,
            // and its body visuals are released.
            All.Remove(this);
            _body?.Release();

            if (Movement != null)
                Movement.OnNavMeshError -= HandleNavMeshError;
        }

        // Footstep sound for normal walking
        public void PlayMediumFootstep()
        {
            // The footstep is placed 0.1 units above the controller's origin and goes through the
            // game's material impulse system as enemy-hosted.
            if (ControllerTransform == null) return;

            // Calculate footstep position (slightly below controller)
            var footstepPosition = ControllerTransform.position + Vector3.up * 0.1f;

            // Use game's material impulse system for footstep sounds
            Materials.Instance.Impulse(
                footstepPosition,
                Vector3.down,
                Materials.SoundType.Medium,
                true,
                true,
                _materialTrigger,
                Materials.HostType.Enemy
            );

            // Log how far from the imitated player the footstep was
            if (ImitatedPlayer)
            {
                // The Unity object test is false for a destroyed player as well as a null one, so
                // only the distance log is skipped in those cases.
                var distance = Vector3.Distance(footstepPosition, ImitatedPlayer.transform.position);
                LOG.Debug($"Footstep of the Hallucination of {ImitatedPlayer.playerName}, {distance:F1} m from them");
            }
        }
        // Setup nameplate controller
        private void SetupNameplate()
        {
            // Gaze must already exist, because the nameplate receives it here.
            _nameplateController = gameObject.AddComponent<HallucinationNameplate>();

            _nameplateController.Initialize(ControllerTransform, ImitatedPlayer, Gaze);
        }

        // Add FSM states
        private void AddStates()
        {
            // One object per StateId is created here and reused on every entry, which is why the
            // states reset their own fields in OnStateEnter.
            Fsm.AddState(StateId.Idle, new IdleState());
            Fsm.AddState(StateId.Wander, new WanderState());
            Fsm.AddState(StateId.Sprint, new SprintState());
            Fsm.AddState(StateId.CheckMap, new CheckMapState());
            Fsm.AddState(StateId.StalkApproach, new StalkApproachState());
            Fsm.AddState(StateId.StalkStare, new StalkStareState());
            Fsm.AddState(StateId.StalkLunge, new StalkLungeState());
            Fsm.AddState(StateId.StalkFlee, new StalkFleeState());
        }

        // Idle state: wait and glance about, then stalk, check the map, wander or sprint
        private sealed class IdleState : StateMachineBase<StateMachineComponent<Hallucination, StateId>.StateMachine, StateId>.StateBaseTimed
        {
            /// <summary>
            /// While Movement has no precomputed destination, Idle asks again at this interval.
            /// </summary>
            private const float PrecomputeRetryInterval = 1f;
            private const float CheckMapChance = 0.25f;

            /// <summary>
            /// Worked example for the glances: with _facing at 90 and a glance whose Head is 30,
            /// the head turns to 120. Glances are always measured from this stored facing, so they
            /// do not add up over time.
            /// </summary>
            private float _facing; // the body's facing the wait picked off, the origin of its glances
            private int _glances;
            private float _precomputeTimer;
            private Wait Wait => Machine.Owner._wait;

            public override void OnStateEnter(StateId previous)
            {
                base.OnStateEnter(previous);

                // The timer starts at zero. If the precompute started below is not ready, the
                // first update asks again at once and then once a second.
                _precomputeTimer = 0;
                _glances = 0;
                // Idle always starts from a standstill with the still gait, whatever state came
                // before.
                Machine.Owner.Movement.Stop();
                Machine.Owner.BodyPose.Move(Gait.Still);
                Machine.Owner.Movement.StartPrecomputeDestination();

                // The wait's reference facing is the yaw Movement is currently turning toward, not
                // the yaw it has actually reached.
                _facing = Machine.Owner.Movement.TargetRotation.eulerAngles.y;
                var turnsRound = Wait.Start();
                Hallucination.LOG.Debug($"IdleState: {Machine.Owner.name} waits {Wait.Duration:F1}s" + (turnsRound ? ", turning round first" : ""));
                if (!turnsRound) return;

                // Turn round first
                _facing += 180f;
                // When turning round, the body and head both go to the reversed facing, and later
                // glances are measured from it.
                Machine.Owner.Movement.Face(_facing);
                Machine.Owner.BodyPose.Glance(_facing);
            }

            public override void OnStateExit(StateId next)
            {
                base.OnStateExit(next);

                // The head glance is released so the next state starts with the head following the
                // body.
                Machine.Owner.BodyPose.Glance(null);

                Hallucination.LOG.Debug($"IdleState: {Machine.Owner.name} glanced {_glances} times in its wait of {Wait.Duration:F1}s");
            }

            public override void OnStateUpdate()
            {
                base.OnStateUpdate();

                // The body turns by glance.Body and the head by glance.Head, both added to the
                // facing picked at entry.
                if (Wait.Update(Time.deltaTime) is { } glance)
                {
                    _glances++;
                    Machine.Owner.Movement.Face(_facing + glance.Body);
                    Machine.Owner.BodyPose.Glance(_facing + glance.Head);
                    Hallucination.LOG.Debug($"IdleState: {Machine.Owner.name} glances {glance.Head:F0}° from its wait's facing, "
                                            + $"{glance.OffBody:F0}° off the body, "
                                            + (glance.BodyFollows ? $"the body following to {glance.Body:F0}°" : "the head alone"));
                }

                // Retry precomputing the next destination until one is ready
                if (!Machine.Owner.Movement.HasPrecomputedDestination)
                {
                    // Counts down by frame time and asks again when the timer reaches zero.
                    _precomputeTimer -= Time.deltaTime;
                    if (_precomputeTimer <= 0)
                    {
                        Machine.Owner.Movement.StartPrecomputeDestination();
                        _precomputeTimer = PrecomputeRetryInterval;
                    }
                }

                // Nothing is decided until the wait is over. Glances and precompute retries carry
                // on until then.
                if (!Wait.IsOver) return;


                var distanceToPlayer = Machine.Owner.Movement.GetDistanceToPlayer();
                var stalkingForced = Machine.Owner._stalkingRollForced;
                // Stalking is considered only beyond 15 units. Closer than that, a forced roll is
                // not consumed and waits for a later Idle.
                if (distanceToPlayer > StalkMinDistance)
                {
                    if (stalkingForced || Random.value < StalkChance)
                    {
                        // The forced flag is cleared as soon as the roll is taken, even when the
                        // stalk is refused just below.
                        Machine.Owner._stalkingRollForced = false;
                        var cause = stalkingForced ? "forced" : "rolled";
                        // No two Hallucinations stalk at once, and none while its Mimic is heard
                        if (Machine.Owner.OtherStalker() is { } other)
                            Hallucination.LOG.Debug($"IdleState: {Machine.Owner.name} refused the Stalking it {cause}: {other.name} is Stalking");
                        else if (Machine.Owner.IsPlayingMimic)
                            Hallucination.LOG.Debug($"IdleState: {Machine.Owner.name} refused the Stalking it {cause}: it speaks a Mimic");
                        else
                        {
                            // A stalk starts only if no other Hallucination is stalking and this
                            // one is not within its mimic window.
                            Machine.NextStateStateId = StateId.StalkApproach;
                            Hallucination.LOG.Debug($"IdleState: {Machine.Owner.name} -> StalkApproach, {cause} " +
                                              $"(dist={distanceToPlayer:F1})");
                            return;
                        }
                    }
                }

                // A refused stalk also ends up here. The map is checked 25% of the time, and
                // otherwise Sprint and Wander split the rest evenly.
                var rollMap = Random.value;
                if (rollMap < CheckMapChance)
                {
                    Machine.NextStateStateId = StateId.CheckMap;
                    Hallucination.LOG.Debug($"IdleState: {Machine.Owner.name} -> CheckMap (roll={rollMap:F2} < {CheckMapChance})");
                }
                else
                {
                    Machine.NextStateStateId = Random.value < SprintChance ? StateId.Sprint : StateId.Wander;
                    Hallucination.LOG.Debug($"IdleState: {Machine.Owner.name} -> {Machine.NextStateStateId}");
                }
            }
        }

        /// <summary>
        /// Wander and Sprint share all their behaviour here. They only supply durations, speed,
        /// gait and the gait they may switch to.
        /// </summary>
        private abstract class MovementState : StateMachineBase<StateMachineComponent<Hallucination, StateId>.StateMachine, StateId>.StateBaseTimed
        {
            private const float SwitchCheckInterval = 1; // Timer for periodic switch checks (in seconds)
            private const float SwitchChance = 0.2f; // Chance to switch at any check
            private const float PrecomputeForwardInterval = 0.5f; // Keep the forward destination ready

            /// <summary>
            /// An absolute deadline in TimeElapsed seconds, set by SetOff. Chaining a trip or
            /// changing course after a change of mind moves it.
            /// </summary>
            private float _duration;
            /// <summary>
            /// A countdown in seconds, unlike the two absolute times around it.
            /// </summary>
            private float _nextPrecomputeForward;
            private float _nextSwitchCheck;
            /// <summary>
            /// True when this walk began as a switch from the other gait. It blocks any further
            /// switch until the machine leaves the two movement states.
            /// </summary>
            private bool _enteredFromSwitch;
            private MindChange _mindChange = MindChange.None;
            private float _glanceEnd; // When this Trip's glance ends

            private TripChain TripChain => Machine.Owner._tripChain;
            private ChangeOfMind ChangeOfMind => Machine.Owner._changeOfMind;

            protected abstract float MinDuration { get; }
            protected abstract float MaxDuration { get; }
            protected abstract float Speed { get; }
            protected abstract StateId SwitchTargetState { get; }
            protected abstract Gait Gait { get; }

            public override void OnStateEnter(StateId previous)
            {
                base.OnStateEnter(previous);
                _mindChange = MindChange.None;
                // A switch keeps the current path and does not restart TripChain or ChangeOfMind,
                // so those continue from the walk before.
                _enteredFromSwitch = previous is StateId.Wander or StateId.Sprint;
                if (_enteredFromSwitch)
                {
                    // A switch keeps the destination it hasn't reached
                    Machine.Owner.Movement.TryExtendCurrentPath();
                }
                else
                {
                    // Without a reachable random destination, the walk never sets off and the
                    // machine goes straight back to Idle.
                    if (!Machine.Owner.Movement.TrySetRandomDestination())
                    {
                        Machine.NextStateStateId = StateId.Idle;
                        return;
                    }

                    // TripChain and ChangeOfMind restart only for a fresh walk that begins from a
                    // non-moving state.
                    TripChain.Start();
                    ChangeOfMind.Start();
                }

                SetOff();
            }

            private void SetOff()
            {
                // The end time counts from now. A Wander chained at TimeElapsed 8 gets a new
                // deadline between 13 and 23.
                _duration = TimeElapsed + Random.Range(MinDuration, MaxDuration);
                _nextSwitchCheck = TimeElapsed + SwitchCheckInterval;
                // Left at the full interval, so after the immediate precompute below the next one
                // comes 0.5 s later.
                _nextPrecomputeForward = PrecomputeForwardInterval;
                Machine.Owner.Movement.SetSpeed(Speed);
                Machine.Owner.BodyPose.Move(Gait);
                // SetOff also re-applies speed and gait, which lets it restart a walk after an
                // arrival or a change of mind.
                Machine.Owner.Movement.StartPrecomputeForwardDestination();
            }

            public override void OnStateExit(StateId next)
            {
                base.OnStateExit(next);
                // Any head glance left over from a change of mind is released on the way out.
                Machine.Owner.BodyPose.Glance(null);
                // The forward destination is kept only when switching to the other gait
                if (next is not (StateId.Wander or StateId.Sprint))
                    Machine.Owner.Movement.ClearPrecomputedForwardDestination();
            }

            public override void OnStateUpdate()
            {
                base.OnStateUpdate();

                // While the Hallucination is stopping or glancing, the arrival, deadline and
                // switch checks are all skipped, so the deadline can pass unnoticed until SetOff
                // sets a new one.
                if (_mindChange != MindChange.None)
                {
                    UpdateMindChange();
                    return;
                }

                // Arrival is checked before the deadline, so a walk that arrives on its last frame
                // can still chain.
                if (Machine.Owner.Movement.HasReachedDestination())
                {
                    if (!ChainsTrip())
                        Machine.NextStateStateId = StateId.Idle;
                    return;
                }

                if (TimeElapsed >= _duration)
                {
                    Machine.NextStateStateId = StateId.Idle;
                    return;
                }

                // When a change of mind starts, this frame ends here and the next frame continues
                // in UpdateMindChange.
                if (ChangesMind()) return;

                _nextPrecomputeForward -= Time.deltaTime;
                if (_nextPrecomputeForward <= 0)
                {
                    _nextPrecomputeForward = PrecomputeForwardInterval;
                    Machine.Owner.Movement.StartPrecomputeForwardDestination();
                }

                // Checks fall on whole seconds after SetOff. A 5 s Wander that was not entered by
                // a switch has five 20% checks, so it switches with odds 1 − 0.8⁵ ≈ 67%.
                if (!_enteredFromSwitch && TimeElapsed >= _nextSwitchCheck)
                {
                    // Adding to the previous check time keeps the checks on the one-second grid
                    // even when frames run late.
                    _nextSwitchCheck += SwitchCheckInterval;
                    if (Random.value < SwitchChance)
                    {
                        Machine.NextStateStateId = SwitchTargetState;
                    }
                }
            }

            // On arrival, the Trip may chain on to a nearby point.
            // Returns whether the walk keeps going; false leaves it to Idle
            private bool ChainsTrip()
            {
                // TripChain decides whether to chain, and the chain happens only if Movement also
                // finds a nearby point.
                var arrival = TripChain.Arrive();
                var chained = arrival.Chains && Machine.Owner.Movement.TrySetNearbyDestination();

                Hallucination.LOG.Debug($"{GetType().Name}: {Machine.Owner.name} reached its point, roll={arrival.Roll:F2}"
                                        + (arrival.Asked ? " (chain asked)" : "") + ", "
                                        + (chained ? "chains a Trip"
                                           : arrival.Capped ? "waits after two Trips in a row"
                                           : arrival.Chains ? "waits, no point to chain to"
                                           : "waits"));

                // When there is no chain, the caller sends the machine to Idle.
                if (!chained) return false;

                // Every Trip is given its chance to change its mind again
                ChangeOfMind.Start();
                // A chained trip restarts the deadline, the switch-check grid and the forward
                // precompute.
                SetOff();
                return true;
            }

            // Each Trip may change its mind once. Returns whether a change started this tick
            private bool ChangesMind()
            {
                // Nothing happens unless ChangeOfMind reports a change this tick.
                if (ChangeOfMind.Update(Time.deltaTime) is not { } change) return false;

                // A capped change does not stop this trip. The log says it is kept for the next
                // trip.
                if (change.Capped)
                {
                    Hallucination.LOG.Debug($"{GetType().Name}: {Machine.Owner.name} was asked to change its mind, "
                                            + "but already did on this Trip: kept for its next Trip");
                    return false;
                }

                Hallucination.LOG.Debug($"{GetType().Name}: {Machine.Owner.name} changes its mind"
                                        + (change.Asked ? " (asked)" : $", roll={change.Roll:F3}") + ", easing to a stop");

                // The walk eases to a stop with the still gait, and UpdateMindChange waits for
                // Movement to report it is still.
                _mindChange = MindChange.Stopping;
                Machine.Owner.Movement.Stop();
                Machine.Owner.BodyPose.Move(Gait.Still);
                return true;
            }

            // A changed mind: stop, glance, then head to a nearby point -- and where there is none, Idle
            private void UpdateMindChange()
            {
                // _mindChange moves from Stopping to Glancing to None. Stopping waits until
                // Movement reports it is still, and Glancing waits until its end time.
                var movement = Machine.Owner.Movement;

                switch (_mindChange)
                {
                    case MindChange.Stopping:
                        if (!movement.IsStill) return;

                        var facing = movement.TargetRotation.eulerAngles.y;
                        // The glance aims at a random offset within ±120° of the facing held when
                        // it stopped.
                        var glance = Wait.Toward(Random.Range(-120f, 120f), 0);

                        movement.Face(facing + glance.Body);
                        Machine.Owner.BodyPose.Glance(facing + glance.Head);

                        // The glance lasts 1 to 2 s, measured in the state's own TimeElapsed.
                        _glanceEnd = TimeElapsed + Random.Range(1f, 2f);
                        _mindChange = MindChange.Glancing;

                        Hallucination.LOG.Debug($"{GetType().Name}: {Machine.Owner.name} stopped, glances {glance.Head:F0}° from where "
                                                + "it faced, " + (glance.BodyFollows ? $"the body following to {glance.Body:F0}°" : "the head alone"));
                        break;

                    // Before the glance time is up, no case matches and the Hallucination keeps
                    // standing and glancing.
                    case MindChange.Glancing when TimeElapsed >= _glanceEnd:
                        _mindChange = MindChange.None;
                        Machine.Owner.BodyPose.Glance(null);

                        // Without a nearby point the walk ends in Idle. With one, SetOff starts it
                        // at this state's gait.
                        if (!movement.TrySetNearbyDestination())
                        {
                            Hallucination.LOG.Debug($"{GetType().Name}: {Machine.Owner.name} finds no other point to head to, waits");
                            Machine.NextStateStateId = StateId.Idle;
                        }
                        else
                        {
                            Hallucination.LOG.Debug($"{GetType().Name}: {Machine.Owner.name} heads to another point "
                                                    + $"{Vector3.Distance(Machine.Owner.ControllerTransform.position, movement.Destination):F1} m "
                                                    + $"away, at a {Gait}");
                            SetOff();
                        }
                        break;
                }
            }

            private enum MindChange
            {
                None,
                Stopping,
                Glancing
            }
        }

        // Wander state - walk to a random destination
        private sealed class WanderState : MovementState
        {
            /// <summary>
            /// A walk lasts 5 to 15 s unless it arrives first, and it may switch to Sprint.
            /// </summary>
            protected override float MinDuration => 5.0f;
            protected override float MaxDuration => 15.0f;
            protected override float Speed => WalkSpeed;
            protected override StateId SwitchTargetState { get; } = StateId.Sprint;
            protected override Gait Gait { get; } = Gait.Walk;
        }

        // Sprint state - run to a random destination
        private sealed class SprintState : MovementState
        {
            /// <summary>
            /// A sprint lasts 3 to 8 s unless it arrives first, and it may switch to Wander.
            /// </summary>
            protected override float MinDuration => 3.0f;
            protected override float MaxDuration => 8.0f;
            protected override float Speed => SprintSpeed;
            protected override StateId SwitchTargetState { get; } = StateId.Wander;
            protected override Gait Gait { get; } = Gait.Sprint;
        }

        // Check-map state: stop, raise the map, look at it, lower it
        private sealed class CheckMapState : StateMachineBase<StateMachineComponent<Hallucination, StateId>.StateMachine, StateId>.StateBaseTimed
        {
            /// <summary>
            /// The phase and timers are reset on each entry, so a second map check starts from
            /// Raise again.
            /// </summary>
            private Phase _currentPhase = Phase.Raise;
            private float _lookDuration;
            private float _phaseTimer;

            private const float RaiseDuration = 0.85f;
            private const float LowerDuration = 0.22f;

            // How long it looks at the map, chosen anew on each entry
            private const float MinLookDuration = 0.5f;
            private const float MaxLookDuration = 3f;

            public override void OnStateEnter(StateId previous)
            {
                base.OnStateEnter(previous);
                // Movement stops and the pose raises the map while the Raise phase times out.
                Machine.Owner.Movement.Stop();
                Machine.Owner.BodyPose.CheckMap();

                // The look time is picked anew on each entry, between 0.5 and 3 s.
                _lookDuration = Random.Range(MinLookDuration, MaxLookDuration);

                _currentPhase = Phase.Raise;
                _phaseTimer = 0;

                Hallucination.LOG.Debug($"CheckMapState: ENTER - LookDuration={_lookDuration:F1}s");
            }

            public override void OnStateUpdate()
            {
                base.OnStateUpdate();

                // Each phase counts from zero. Time past a phase's end is dropped when the next
                // phase begins.
                _phaseTimer += Time.deltaTime;

                switch (_currentPhase)
                {
                    // The three phases take between 0.85 + 0.5 + 0.22 = 1.57 s and 0.85 + 3 + 0.22
                    // = 4.07 s in total.
                    case Phase.Raise when _phaseTimer >= RaiseDuration:
                        _currentPhase = Phase.Look;
                        _phaseTimer = 0;
                        Hallucination.LOG.Debug("CheckMapState: -> Look");
                        break;

                    case Phase.Look when _phaseTimer >= _lookDuration:
                        // Setting the still gait is what ends the map pose, so the Lower phase
                        // only waits 0.22 s for it.
                        Machine.Owner.BodyPose.Move(Gait.Still);
                        _currentPhase = Phase.Lower;
                        _phaseTimer = 0;
                        Hallucination.LOG.Debug("CheckMapState: -> Lower");
                        break;

                    case Phase.Lower when _phaseTimer >= LowerDuration:
                        Hallucination.LOG.Debug("CheckMapState: Done, back to Idle");
                        // After Lower finishes, Idle is requested again on every update until the
                        // machine changes state.
                        Machine.NextStateStateId = StateId.Idle;
                        break;
                }
            }

            public override void OnStateExit(StateId next)
            {
                base.OnStateExit(next);
                Hallucination.LOG.Debug($"CheckMapState: EXIT -> {next}");
            }

            private enum Phase
            {
                Raise,
                Look,
                Lower
            }
        }

        // Base class for stalking states
        private abstract class StalkingState : StateMachineBase<StateMachineComponent<Hallucination, StateId>.StateMachine, StateId>.StateBaseTimed
        {
            /// <summary>
            /// A countdown in seconds until FollowVictim next re-points the destination at the
            /// player.
            /// </summary>
            private float _nextDestinationUpdate;

            public override void OnStateEnter(StateId previous)
            {
                base.OnStateEnter(previous);
                // Zeroed on each entry, so the first FollowVictim call of any stalking state
                // re-points at once.
                _nextDestinationUpdate = 0f;

                // The start log appears only when entering from a non-stalking state, not on moves
                // between the stalk stages.
                if(!IsStalkingState(previous))
                    Hallucination.LOG.Debug($"=== STALK: {Machine.Owner.name} starts Stalking ===");
            }

            public override void OnStateExit(StateId next)
            {
                base.OnStateExit(next);
                if(!IsStalkingState(next))
                    Hallucination.LOG.Debug($"=== STALK: {Machine.Owner.name} ends its Stalking, -> {next} ===");
            }

            // Re-point the NavMesh destination at the victim
            protected void FollowVictim(float interval)
            {
                // With an interval of 1, the destination is reset on the first call and then about
                // once a second of frame time.
                _nextDestinationUpdate -= Time.deltaTime;
                if (_nextDestinationUpdate > 0)
                    return;

                Machine.Owner.Movement.TrySetDestinationToPlayer();
                _nextDestinationUpdate = interval;
            }

            // Advance the lunge count with the victim's distance, whether it sees the Hallucination and
            // whether the gaze is on
            protected LungeCountdown.Event? UpdateLungeCount(float distance)
            {
                var gaze = Machine.Owner.Gaze;
                // Passes the frame time, the distance, whether Gaze.VisiblePart is null and
                // whether the gaze is on, and returns whatever event the count reports.
                return Machine.Owner.LungeCountdown.Update(Time.deltaTime, distance, gaze.VisiblePart == null, gaze.IsOn);
            }
        }

        // Stalk approach state - run towards the player until close enough, then switch to stare
        // Now uses waypoint-based pathfinding via the NavMeshAgent pathing system
        private sealed class StalkApproachState : StalkingState
        {
            /// <summary>
            /// Stalking ends after 30 s of approach, even if the player was never reached.
            /// </summary>
            private const float MaxApproachTime = 30f; // Safety timeout - longer for waypoint-based approach
            private const float DestinationUpdateInterval = 1.0f; // Update destination every second

            public override void OnStateEnter(StateId previous)
            {
                base.OnStateEnter(previous);

                Hallucination.LOG.Debug("=== STALK: Approach started - running towards player ===");
                // The approach runs at sprint speed and gait until Stare slows it to a walk.
                Machine.Owner.BodyPose.Move(Gait.Sprint);
                Machine.Owner.Movement.SetSpeed(SprintSpeed);

                // If no destination can be set on the player, the stalk ends in Idle right away.
                if (!Machine.Owner.Movement.TrySetDestinationToPlayer())
                {
                    Hallucination.LOG.Debug("STALK: Failed to set destination to player, aborting");
                    Machine.NextStateStateId = StateId.Idle;
                    return;
                }
            }

            public override void OnStateUpdate()
            {
                base.OnStateUpdate();

                // Check if close enough to start staring
                var distanceToPlayer = Machine.Owner.Movement.GetDistanceToPlayer();
                // Arrival is read before the checks below, and the timeout is tested first so that
                // it always wins.
                var reachedDestination = Machine.Owner.Movement.HasReachedDestination();
                if (TimeElapsed >= MaxApproachTime)
                {
                    Hallucination.LOG.Debug($"STALK: Approach timeout, dist={distanceToPlayer:F1}m, aborting");
                    Machine.NextStateStateId = StateId.Idle;
                    return;
                }

                // Being close enough to the player counts before reaching the nav destination.
                if (distanceToPlayer <= StalkArrivalDistance)
                {
                    Hallucination.LOG.Debug($"STALK: Arrived near player (distance={distanceToPlayer:F1}m)");
                    Machine.NextStateStateId = StateId.StalkStare;
                    return;
                }

                // Check if reached destination (waypoint path completed)
                if (reachedDestination)
                {
                    // A finished path also starts the stare, even with the player still beyond
                    // StalkArrivalDistance.
                    Hallucination.LOG.Debug($"STALK: Reached nav destination but player still at {distanceToPlayer:F1}m, starting stare anyway");
                    Machine.NextStateStateId = StateId.StalkStare;
                    return;
                }

                // Keep following the player's destination
                FollowVictim(DestinationUpdateInterval);
            }

            public override void OnStateExit(StateId next)
            {
                // Every exit stops movement, so Stare, Idle and any other next state start from a
                // standstill.
                base.OnStateExit(next);

                // Stop navigation
                Machine.Owner.Movement.Stop();
            }


        }

        // Stalk stare state - move to minimum distance then stare at player
        // After the gaze has landed for a while, switch to flee state
        private sealed class StalkStareState : StalkingState
        {
            private const float MaxStareTime = 30f;
            /// <summary>
            /// The Lunge state reuses this 0.5 s interval for following the victim.
            /// </summary>
            internal const float DestinationUpdateInterval = 0.5f; // Update destination every 0.5s

            // Whether the count was refused or stopped for this stare
            private bool _countRefused;

            // The farthest the victim was while the count ran
            private float _farthest;
            /// <summary>
            /// The TimeElapsed value when the gaze first came on in this stare, or null until then.
            /// </summary>
            private float? _gazeLandedAt;

            public override void OnStateEnter(StateId previous)
            {
                base.OnStateEnter(previous);

                Hallucination.LOG.Debug("=== STALK: Staring at player ===");

                // These fields reset on every entry, so a refusal from an earlier stare does not
                // carry over.
                _countRefused = false;
                _gazeLandedAt = null;
                Machine.Owner.LungeCountdown.Reset(); // no count left behind by the Stalking before

                // The stare starts at walking speed and gait, and switches to still when the gaze
                // lands.
                Machine.Owner.BodyPose.Stare(Gait.Walk);
                Machine.Owner.Movement.SetSpeed(WalkSpeed); // Slow when approaching/staring
            }

            public override void OnStateUpdate()
            {
                base.OnStateUpdate();

                // Keep facing the victim
                Machine.Owner.Movement.LookAtPlayer();

                // The distance is read once and used for following, for starting the count and for
                // updating the count.
                var distanceToPlayer = Machine.Owner.Movement.GetDistanceToPlayer();

                // The gaze landing stops it in place, fleeing shortly after
                if (Machine.Owner.Gaze.IsOn && _gazeLandedAt == null)
                {
                    // Only the first landing is recorded. The gaze going off afterwards does not
                    // undo it or bring back following.
                    _gazeLandedAt = TimeElapsed;
                    Hallucination.LOG.Debug($"=== STALK: Gaze landed, fleeing in {StalkStareBeforeFlee}s ===");
                    Machine.Owner.BodyPose.Stare(Gait.Still);
                    Machine.Owner.Movement.Stop();
                }

                if (_gazeLandedAt is { } landedAt)
                {
                    // For example, a landing at 4.2 s means the flee starts on the first update at
                    // 6.2 s or later.
                    var sinceLanded = TimeElapsed - landedAt;
                    if (sinceLanded >= StalkStareBeforeFlee)
                    {
                        Hallucination.LOG.Debug($"=== STALK: Fleeing {sinceLanded:F2}s after the Gaze landed, Gaze now "
                                                + $"{(Machine.Owner.Gaze.IsOn ? "on" : "off")} ===");
                        Machine.NextStateStateId = StateId.StalkFlee;
                        return;
                    }
                }
                else
                {
                    // Close in, but keep a minimum distance from the victim
                    if (distanceToPlayer > StalkMinKeepDistance)
                        FollowVictim(DestinationUpdateInterval);
                    else
                        Machine.Owner.Movement.Stop();

                    // Once in place, start the count
                    if (!_countRefused && Machine.Owner.LungeCountdown.Current == LungeCountdown.Phase.NotStarted
                        && Machine.Owner.Movement.HasReachedDestination())
                        StartCount(distanceToPlayer);
                }

                // This and the count update below run every frame, after the gaze has landed as
                // well.
                StopCountIfNotLethal();

                // A lunge on the same frame as the 30 s timeout wins, because this returns first.
                if (CountEndsInLunge(distanceToPlayer)) return;

                // If stared too long, flee anyway
                if (TimeElapsed >= MaxStareTime)
                {
                    Hallucination.LOG.Debug("STALK: Stare timeout, fleeing");
                    // Once the timeout is reached, the flee is requested on every update until the
                    // machine changes state.
                    Machine.NextStateStateId = StateId.StalkFlee;
                }
            }

            // Start the count; with Lethal Hallucinations off the count is refused for this stare
            private void StartCount(float distance)
            {
                // With Lethal Hallucinations off, the refusal holds until the next entry into
                // Stare.
                if (!LethalHallucinations.IsOn)
                {
                    _countRefused = true;
                    Hallucination.LOG.Debug($"STALK: {Machine.Owner.name} stopped {distance:F1} m from the Victim, no count: "
                                            + $"Lethal Hallucinations {LethalHallucinations.Summary}");
                    return;
                }

                Hallucination.LOG.Debug($"STALK: {Machine.Owner.name} stopped {distance:F1} m from the Victim, its count starts "
                                        + "once nothing stands between them: "
                                        + $"Lethal Hallucinations {LethalHallucinations.Summary}");
                // The count begins as NotStarted for this stare, because OnStateEnter reset it.
                Machine.Owner.LungeCountdown.Start();
            }

            // Lethal Hallucinations switched off mid count: the count stops and is not started again
            // in this stare
            private void StopCountIfNotLethal()
            {
                // Checked every frame, so switching Lethal Hallucinations off at any point in the
                // count stops it.
                var countdown = Machine.Owner.LungeCountdown;
                if (!countdown.IsCounting || LethalHallucinations.IsOn) return;

                Hallucination.LOG.Debug($"STALK: {Machine.Owner.name}'s count stops at {countdown.Elapsed:F1}s: Lethal Hallucinations "
                                        + $"switched {LethalHallucinations.Summary}");
                // The count returns to NotStarted, and the refusal flag keeps StartCount from
                // starting it again in this stare.
                countdown.Reset();
                _countRefused = true;
            }

            // Advance the count, tracking the farthest the victim was while it runs. Returns whether
            // the count ended in a Lunge
            private bool CountEndsInLunge(float distance)
            {
                var owner = Machine.Owner;
                var countdown = owner.LungeCountdown;

                // The count is advanced every frame, whatever phase it is in, and the farthest
                // distance is tracked only while it is Running or Paused.
                var lungeCount = UpdateLungeCount(distance);
                // On Started, the farthest distance restarts at the current one, and after that it
                // only grows.
                if (countdown.Current is LungeCountdown.Phase.Running or LungeCountdown.Phase.Paused)
                    _farthest = lungeCount == LungeCountdown.Event.Started
                        ? distance
                        : Mathf.Max(_farthest, distance);

                if (lungeCount is { } counted)
                    switch (counted)
                    {
                        case LungeCountdown.Event.Started:
                        case LungeCountdown.Event.Resumed:
                            // The dead-teammate effect plays each time the count starts or
                            // resumes, so a count paused three times plays it four times.
                            owner.DeadTeammateEffect.Play();
                            Hallucination.LOG.Debug($"STALK: {owner.name}'s count {(counted == LungeCountdown.Event.Started ? "starts" : "resumes")} "
                                                    + $"at {countdown.Elapsed:F1}s, {distance:F1} m from the Victim, the Victim sees the "
                                                    + "dead-teammate effect");
                            break;

                        case LungeCountdown.Event.Paused:
                            Hallucination.LOG.Debug($"STALK: {owner.name}'s count pauses at {countdown.Elapsed:F1}s, {distance:F1} m from "
                                                    + "the Victim: something stands between them");
                            break;

                        // The count being over while the victim is out of reach is only logged.
                        // The lunge waits for a later event.
                        case LungeCountdown.Event.OverOutOfReach:
                            Hallucination.LOG.Debug($"STALK: {owner.name}'s count is over, the Victim {distance:F1} m away is out of "
                                                    + "reach: the Lunge waits for them");
                            break;

                        case LungeCountdown.Event.Gazed:
                            Hallucination.LOG.Debug($"STALK: {owner.name}'s count ends at {countdown.Elapsed:F1}s: the Gaze landed");
                            break;

                        case LungeCountdown.Event.Lunge:
                            Hallucination.LOG.Debug($"=== STALK: {owner.name} lunges at the Victim {distance:F1} m away, after a count of "
                                                    + $"{countdown.Elapsed:F1}s with the Victim {_farthest:F1} m away at the farthest ===");
                            // Only the Lunge event leaves Stare. The Kill event is checked by the
                            // Lunge state.
                            Machine.NextStateStateId = StateId.StalkLunge;
                            return true;
                    }

                return false;
            }
        }

        // The Lunge: the Hallucination sprints at the victim, whose screen glitches while its camera is
        // turned onto the Hallucination's face and zoomed in, and it speaks a mimic. When the count ends in
        // a kill, the victim is dealt lethal damage; a victim that survives sees it flee.
        private sealed class StalkLungeState : StalkingState
        {
            // Damage above any health the Victim can have
            private const int DamageAboveAnyHealth = int.MaxValue / 2;

            // Over the Lunge: the closest distance, the narrowest zoom, and the smallest angle between the
            // Victim's camera and the face
            private float _closest;
            private float _narrowestView;
            /// <summary>
            /// All three trackers hold minimums over the whole Lunge and appear only in the kill
            /// log.
            /// </summary>
            private float _nearestToFace;

            public override void OnStateEnter(StateId previous)
            {
                base.OnStateEnter(previous);

                var hallucination = Machine.Owner;

                // Starting at float.MaxValue lets the first Mathf.Min take the first real value.
                _closest = float.MaxValue;
                _narrowestView = float.MaxValue;
                _nearestToFace = float.MaxValue;

                // The Lunge keeps the stare pose at sprint gait and sprint speed.
                hallucination.BodyPose.Stare(Gait.Sprint);
                hallucination.Movement.SetSpeed(SprintSpeed);

                // The glitch, camera aim and zoom all fire once, on entry.
                CameraGlitch.Instance.PlayShort();

                // Turn the Victim's camera onto the face and zoom in
                CameraAim.Instance.AimTargetSet(hallucination.Face, 0.75f, 2f, hallucination.gameObject, 90);
                CameraZoom.Instance.OverrideZoomSet(30f, 0.75f, 3f, 1f, hallucination.gameObject, 50);

                Hallucination.LOG.Debug($"STALK: the Victim's camera turns onto {hallucination.name}'s face "
                                        + $"{hallucination.Movement.GetDistanceToPlayer():F1} m away, zoom 30, the Victim's screen glitches");

                // The mimic starts as the Lunge begins and is remembered so it can outlive a
                // removal.
                hallucination.PlayLungeMimic();
            }

            public override void OnStateUpdate()
            {
                base.OnStateUpdate();

                var hallucination = Machine.Owner;

                // Keep the victim lined up
                hallucination.Movement.LookAtPlayer();

                // The same distance feeds the closest-distance tracker and the count.
                var distance = hallucination.Movement.GetDistanceToPlayer();

                _closest = Mathf.Min(_closest, distance);

                // zoomFinal is tracked as the field of view, so a smaller value means a narrower
                // view.
                _narrowestView = Mathf.Min(_narrowestView, CameraZoom.Instance.zoomFinal);

                // How far off the face the Victim's camera pointed, at its nearest
                if (Camera.main is { } victimCamera)
                {
                    // Vector3.Angle gives 0 to 180 degrees, and 0 means the camera points straight
                    // at the face.
                    var towardsFace = hallucination.Face - victimCamera.transform.position;
                    _nearestToFace = Mathf.Min(_nearestToFace, Vector3.Angle(victimCamera.transform.forward, towardsFace));
                }

                // The Lunge follows at the stare's 0.5 s interval, so it keeps closing on a moving
                // victim.
                FollowVictim(StalkStareState.DestinationUpdateInterval);

                // The shared count decides the kill
                if (UpdateLungeCount(distance) != LungeCountdown.Event.Kill) return;

                // The attack that kills
                var playerHealth = PlayerAvatar.instance.playerHealth;
                // The damage is 1,073,741,823 and goes to PlayerAvatar.instance. If that player's
                // health is still above zero afterwards, the Hallucination flees. Otherwise no
                // next state is set here.
                playerHealth.Hurt(DamageAboveAnyHealth, false, -1);
                Hallucination.LOG.Debug($"=== STALK: {hallucination.name} kills the Victim {distance:F1} m away, {_closest:F1} m at the "
                                        + $"closest; over the Lunge the Victim's camera came {_nearestToFace:F0}° from its face at the "
                                        + $"nearest, with a field of view of {_narrowestView:F0}° at the narrowest; the Victim's health "
                                        + $"now {playerHealth.health}; Lethal Hallucinations {LethalHallucinations.Summary} ===");

                // A Victim that survived sees the Hallucination flee
                if (playerHealth.health > 0)
                    Machine.NextStateStateId = StateId.StalkFlee;
            }
        }

        // Flee state - run away briefly, then go back to idle
        private sealed class StalkFleeState : StalkingState
        {
            /// <summary>
            /// The flee ends after 10 s even if its destination was never reached.
            /// </summary>
            private const float MaxFleeTime = 10f; // Safety timeout

            public override void OnStateEnter(StateId previous)
            {
                base.OnStateEnter(previous);
                Hallucination.LOG.Debug("=== STALK: Fleeing from player! ===");
                // The flee sprints to a destination StalkFleeDistance (20 units) away, and if none
                // can be set it falls back to Idle at once.
                Machine.Owner.BodyPose.Move(Gait.Sprint);
                Machine.Owner.Movement.SetSpeed(SprintSpeed);

                // Calculate and set flee destination
                if (!Machine.Owner.Movement.TrySetFleeDestination(StalkFleeDistance))
                {
                    Hallucination.LOG.Debug("STALK: Failed to set flee destination, going to idle");
                    Machine.NextStateStateId = StateId.Idle;
                    return;
                }
            }

            public override void OnStateUpdate()
            {
                base.OnStateUpdate();

                // Check if reached flee destination or timeout
                if (Machine.Owner.Movement.HasReachedDestination() || TimeElapsed >= MaxFleeTime)
                {
                    // Reaching the flee point or timing out both end the stalk. Idle is then free
                    // to roll for a new one after its wait.
                    Hallucination.LOG.Debug("=== STALK: Flee complete, returning to idle ===");
                    Machine.NextStateStateId = StateId.Idle;
                    return;
                }


            }
        }

        /// <summary>
        /// Idle is the default state. The four Stalk values are the set IsStalkingState checks, and
        /// IsStalkingBeforeFlee leaves out StalkFlee.
        /// </summary>
        public enum StateId
        {
            Idle,
            Wander,
            Sprint,
            CheckMap,
            StalkApproach,
            StalkStare,
            StalkLunge,
            StalkFlee
        }
    }
}
