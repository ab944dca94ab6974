/*
 * Gives a Hallucination an animated player body by cloning the imitated player's
 * PlayerAvatarVisuals onto a cube and driving it from a fake, inactive PlayerAvatar. Create
 * refuses in singleplayer or when the source has no visuals. Otherwise the constructor builds the
 * fake, copies the visuals, repoints their references into the cube and registers the fake in the
 * static Fakes map. Each frame Animate runs Feed, which copies movement and pose state into the
 * fake and picks a look target, then runs the disabled visuals' Update by hand. Fakes also lets
 * BlocksCall recognise fakes and lets bodies hear each other; Release takes a body out of that
 * map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Animations;

using NorveLin.QuavavanFramework;

namespace NorveLin.Enemies.Whispral;

/// <summary>
/// The game's player model on a Hallucination, animated by the game's own <c>PlayerAvatarVisuals</c>.
/// 
/// The imitated player's component is cloned onto the cube, its references are repointed into the
/// cube's hierarchy, and it is driven from a fake, inactive PlayerAvatar that is fed every frame from the
/// Hallucination's movement: position, rotation, velocity, ground, sprint and map state, and a look
/// point for the eyes (a stare, the map, whoever talks nearby, or a glance).
/// </summary>
internal sealed class HallucinationBody
{
    private static readonly QuavavanLogger LOG
        = QuavavanLogger.Create<HallucinationBody>();

    /// <summary>
    /// Animator parameter hashes, read only by the debug fall check and pose log, hashed once
    /// instead of on every read.
    /// </summary>
    private static readonly int MovingKey = Animator.StringToHash("Moving");
    private static readonly int SprintingKey = Animator.StringToHash("Sprinting");
    private static readonly int TurningKey = Animator.StringToHash("Turning");
    private static readonly int GrabbingKey = Animator.StringToHash("Grabbing");
    private static readonly int FallingKey = Animator.StringToHash("Falling");

    /// <summary>Seconds between FINE pose traces.</summary>
    private const float LogInterval = 0.5f;

    /// <summary>
    /// Every live body, keyed by its fake avatar and shared by all instances. BlocksCall looks
    /// bodies up here and HearTalkers walks it to hear the other bodies. Entries are added in the
    /// constructor and removed only by Release.
    /// </summary>
    private static readonly Dictionary<PlayerAvatar, HallucinationBody> Fakes = [];

    private readonly Animator _animator;
    private readonly Transform _body;
    /// <summary>
    /// Picks which heard talker the eyes turn to, given Random.value as its source of randomness.
    /// </summary>
    private readonly TalkerLook<Transform> _talkerLook = new(() => UnityEngine.Random.value);
    private readonly PlayerAvatar _fake;
    private readonly PlayerEyes _fakeEyes;
    private readonly Hallucination _hallucination;
    private readonly PlayerAvatarVisuals _visuals;

    /// <summary>
    /// Footstep calls on the fake that BlocksCall skipped; only the logs read it.
    /// </summary>
    private int _footstepsBlocked;
    /// <summary>This glance's fixed world yaw - null between glances.</summary>
    private float? _glanceYaw;
    /// <summary>
    /// Start time, starting body yaw and widest signed offsets of the current glance, reset
    /// whenever the glance yaw changes and reported by TrackGlance when it ends.
    /// </summary>
    private float _glanceStart;
    private float _glanceBodyYawFrom;
    private float _glanceWidestLook;
    private float _glanceWidestHead;
    private float _glanceWidestEyes;

    /// <summary>The gait of the last movement, kept while the Hallucination idles, so the sprint flag
    /// follows the gait it last moved in.</summary>
    private Gait _lastGait;

    /// <summary>The talker the eyes currently look at, with the widest offsets seen while they do, for the
    /// debug log.</summary>
    private Transform _lookedAtTalker;
    /// <summary>
    /// Cached so the stop message can still name the talker after the looked-at transform has
    /// changed. The widest offsets below reset with each new talker.
    /// </summary>
    private string _lookedAtTalkerName;
    private float _talkerWidestLook;
    private float _talkerWidestOff;

    /// <summary>The distance a glance's look point floats in front of the head.</summary>
    private const float GlancePointDistance = 10f;
    /// <summary>
    /// A child of the Hallucination that LookPoint moves each frame, giving a glance a Transform
    /// the eyes and pose can aim at.
    /// </summary>
    private readonly Transform _glancePoint;

    /// <summary>
    /// Label of the look point's source, shown in the pose log.
    /// </summary>
    private string _lookSource = "none";
    /// <summary>
    /// Talkers heard last frame and this frame, so Hear logs a talker only when it starts being
    /// heard. Both are filled only while debug logging is on.
    /// </summary>
    private HashSet<Transform> _heard = [];
    private HashSet<Transform> _heardNow = [];
    private float _logTimer;
    /// <summary>
    /// The Falling value last logged, so only changes are reported.
    /// </summary>
    private bool _wasFalling;

    private HallucinationBody(Hallucination hallucination, PlayerAvatarVisuals source, Transform cube
        , Animator animator)
    {
        _hallucination = hallucination;
        _body = cube;
        _animator = animator;

        var players = GameDirector.instance.PlayerList;
        // Taken before the fake exists so the log shows whether creating it changed the PlayerList
        // count.
        int before = players.Count;
        _fake = CreateFake(hallucination.transform, hallucination.ImitatedPlayer,
            source, out _fakeEyes);
        // Registered at once so BlocksCall treats the fake as a fake from this point on.
        Fakes[_fake] = this;
        _glancePoint = new GameObject("Glance Point").transform;
        _glancePoint.SetParent(hallucination.transform, false);

        _visuals = cube.gameObject.AddComponent<PlayerAvatarVisuals>();
        // The JSON round trip copies the source's serialized field values onto the new component.
        // RepointIntoClone then moves any references that lead into the source player onto the
        // matching pieces of the cube.
        JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(source), _visuals);
        List<string> cleared = RepointIntoClone(_visuals, source.transform, cube);
        // Set after repointing so these player-bound fields are overwritten with the fake's parts,
        // whatever the repoint left in them.
        _visuals.isMenuAvatar = false;
        _visuals.playerAvatar = _fake;
        _visuals.playerCosmetics = _fake.playerCosmetics;
        _visuals.playerEyes = _fakeEyes;
        _visuals.playerAvatarRightArm = _fake.GetComponent<PlayerAvatarRightArm>();
        _visuals.animator = animator;
        _fake.playerAvatarVisuals = _visuals;
        _fake.PlayerVisionTarget.VisionTransform = _visuals.headLookAtTransform;
        // While disabled, Unity does not call Update on its own. Animate calls it once per frame,
        // right after Feed, so the visuals always read freshly fed state.
        _visuals.enabled = false;
        // A ParentConstraint would keep driving the cube's transform, so it is switched off.
        if (cube.TryGetComponent(out ParentConstraint constraint))
        {
            constraint.constraintActive = false;
        }

        // Feed runs once first, so the first visual position is the Hallucination's root position
        // rather than the fake's default.
        Feed();
        _visuals.visualPosition = _fake.clientPositionCurrent;

        PlayerAvatar imitated = hallucination.ImitatedPlayer;
        LOG.Debug($"Body of {hallucination.name}: fake PlayerAvatar "
            + $"active={_fake.gameObject.activeSelf}, "
            + $"isLocal={_fake.isLocal}, IsMine={_fake.photonView.IsMine}; PlayerList "
            + $"{before} -> {players.Count}, fake in it="
            + $"{players.Contains(_fake)}, {imitated.playerName} in it="
            + $"{players.Contains(imitated)}; PlayerAvatarVisuals references outside the Hallucination: "
            + $"{CountOutside(_visuals, hallucination.transform)}, cleared: "
            + $"{string.Join(", ", cleared)}");
    }

    public static HallucinationBody? Create(Hallucination hallucination, Transform cube, Animator animator)
    {
        // Both early returns give null, which callers must take as "no animated body".
        if (!GameManager.Multiplayer())
        {
            LOG.Warning(hallucination.name + ": in singleplayer the game's PlayerAvatarVisuals takes "
                + "the local player's path, which hides the body, so this Hallucination's body is not "
                + "animated. Test it with two instances.");
            return null;
        }

        PlayerAvatarVisuals source = hallucination.ImitatedPlayer.playerAvatarVisuals;
        if (source == null)
        {
            LOG.Warning($"{hallucination.name}: the Imitated Player has no visuals, the body is not animated");
            return null;
        }

        return new HallucinationBody(hallucination, source, cube, animator);
    }

    /// <summary>Whether a call on a PlayerAvatar must skip the original because the avatar is one of
    /// these fakes: footsteps are counted, anything else is logged.</summary>
    public static bool BlocksCall(PlayerAvatar avatar, string method)
    {
        // Avatars not in Fakes get false, so calls on real players go through untouched.
        if (!Fakes.TryGetValue(avatar, out var body))
        {
            return false;
        }

        // Compared by method name, so the caller must pass exactly the name of the method being
        // skipped.
        if (method == nameof(PlayerAvatar.Footstep))
        {
            body._footstepsBlocked++;
        }
        else
        {
            LOG.Warning($"{body.Name}: fake PlayerAvatar.{method} called, original skipped");
        }

        return true;
    }

    public void Animate()
    {
        // Feed comes before Update so the visuals read this frame's movement; everything after the
        // debug check is only tracing.
        Feed();
        _visuals.Update();

        if (!LOG.DebugEnabled) return;

        TrackGlance();
        TrackTalkerLook();

        bool falling = _animator.GetBool(FallingKey);
        // Logs only on a transition, once when the animator starts falling and once when it lands.
        if (falling != _wasFalling)
        {
            _wasFalling = falling;
            LOG.Debug($"Body of {Name}: {(falling ? "falls" : "lands")}, "
                + $"{_hallucination.Movement.VerticalVelocity:F1} m/s");
        }

        // The timer starts at zero, so the first call logs at once and later calls log about every
        // LogInterval, e.g. every 0.5 s.
        _logTimer -= Time.deltaTime;
        if (_logTimer > 0f) return;

        _logTimer = LogInterval;
        LogPose();
    }

    public void Release()
    {
        // From here on, BlocksCall no longer recognises this fake and other bodies no longer hear
        // this one.
        Fakes.Remove(_fake);

        // GameDirector may already be gone when this runs, so the count is left null then.
        var players = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
        PlayerAvatar imitated = _hallucination.ImitatedPlayer;
        LOG.Debug($"Body of {Name} gone after {_footstepsBlocked} footsteps blocked: "
            + $"PlayerList={players?.Count}, "
            + $"Imitated Player {(imitated != null ? imitated.playerName : "gone")} in it="
            + $"{imitated != null && players != null && players.Contains(imitated)}");
    }

    private string Name => _hallucination.name;

    /// <summary>An inactive PlayerAvatar with the components the game's visuals read, named after the
    /// imitated player.</summary>
    private static PlayerAvatar CreateFake(Transform parent, PlayerAvatar imitated, PlayerAvatarVisuals source
        , out PlayerEyes eyes)
    {
        var player = new GameObject("Fake PlayerAvatar");
        // Deactivated before any component is added, so none of them gets Awake or OnEnable while
        // being wired.
        player.SetActive(false);
        player.transform.SetParent(parent, false);

        var avatar = player.AddComponent<PlayerAvatar>();
        avatar.photonView = player.AddComponent<PhotonView>();
        avatar.playerHealth = player.AddComponent<PlayerHealth>();
        avatar.PlayerVisionTarget = player.AddComponent<PlayerVisionTarget>();
        avatar.localCamera = player.AddComponent<PlayerLocalCamera>();
        avatar.localCamera.playerAvatar = avatar;
        avatar.mapToolController = player.AddComponent<MapToolController>();
        avatar.playerCosmetics = player.AddComponent<PlayerCosmetics>();
        avatar.isLocal = false;
        // Identity is copied from the imitated player so the fake carries the same steamID and
        // name.
        avatar.steamID = imitated.steamID;
        avatar.playerName = imitated.playerName;

        eyes = player.AddComponent<PlayerEyes>();
        var arm = player.AddComponent<PlayerAvatarRightArm>();
        arm.mapToolController = avatar.mapToolController;
        var sourceArm = source.GetComponent<PlayerAvatarRightArm>();
        // When the source has no right arm component, fixed fallback poses are used.
        arm.grabberPose = sourceArm != null ? sourceArm.grabberPose : Vector3.one * 999f;
        arm.poseNew = sourceArm != null ? sourceArm.basePose : Vector3.zero;
        return avatar;
    }

    private void Feed()
    {
        Transform root = _hallucination.ControllerTransform;
        HallucinationMovement movement = _hallucination.Movement;
        HallucinationBodyPose pose = _hallucination.BodyPose;

        _fake.clientPositionCurrent = root.position;
        // The target rotation is fed rather than the root's current rotation; LogPose reports how
        // far the body lags behind it.
        _fake.clientRotationCurrent = movement.TargetRotation;

        Vector3 velocity = movement.CurrentVelocity;
        // Horizontal velocity goes into rbVelocity in the root's local space, e.g. 3 m/s along
        // world +z while facing +z gives (0, 0, 3). rbVelocityRaw stays in world space and carries
        // vertical speed only while airborne.
        velocity.y = 0f;
        _fake.rbVelocity = root.InverseTransformDirection(velocity);
        _fake.rbVelocityRaw = new Vector3(velocity.x, movement.IsGrounded ? 0f : movement.VerticalVelocity, velocity.z);

        // Still never overwrites the remembered gait. After sprinting and stopping, isSprinting is
        // false while idle and turns true again on moving, until the pose reports another moving
        // gait.
        if (pose.Gait != Gait.Still)
        {
            _lastGait = pose.Gait;
        }

        _fake.isMoving = movement.IsMoving;
        _fake.isSprinting = movement.IsMoving && _lastGait == Gait.Sprint;
        _fake.isGrounded = movement.IsGrounded;
        _fake.mapToolController.Active = pose.IsCheckingMap;
        // The fake camera faces where the root faces; HeadOffCamera and OffCamera measure against
        // it.
        _fake.localCamera.transform.rotation = root.rotation;

        // Talkers are heard before LookPoint, so the talker choice reflects this frame.
        HearTalkers(root.position);

        Transform look;
        (look, _lookSource) = LookPoint(pose);
        // While the map is checked the eyes' own look-at is off, but pose.LookAt still receives
        // the map point.
        _fakeEyes.lookAtActive = look != null && !pose.IsCheckingMap;
        _fakeEyes.lookAt = look;
        pose.LookAt(look);
    }

    /// <summary>What the eyes and the head aim at: the camera while staring, the map while checking it,
    /// whoever is talking, a point along the glance's yaw, or nothing (the game's own look-around).</summary>
    private (Transform Look, string Source) LookPoint(HallucinationBodyPose pose)
    {
        // Checked in priority order: stare, then map, then talker, then glance, then nothing.
        if (pose.IsStaring)
        {
            Camera camera = Camera.main;
            return (camera != null ? camera.transform : null, "stare");
        }

        if (pose.IsCheckingMap)
        {
            return (pose.MapLookPoint, "map");
        }

        Transform talker = _talkerLook.Talker;
        if (talker != null)
        {
            return (talker, "Talker");
        }

        if (pose.GlanceYaw is float glanceYaw)
        {
            // Set 10 m out along the glance's world yaw at head height, e.g. a yaw of 90 puts it
            // 10 m along world +x from the head.
            _glancePoint.position = _visuals.headLookAtTransform.position
                + Quaternion.Euler(0f, glanceYaw, 0f) * Vector3.forward * GlancePointDistance;
            return (_glancePoint, "Glance");
        }

        return (null, "none");
    }

    private void HearTalkers(Vector3 position)
    {
        // The local player is heard only while talking, as the main camera's transform, with the
        // distance measured to its avatar.
        PlayerAvatar me = PlayerAvatar.instance;
        var camera = Camera.main;
        if (me != null && me.voiceChat != null && me.voiceChat.isTalking && camera != null)
        {
            Hear(camera.transform, Vector3.Distance(position, me.transform.position));
        }

        foreach (var other in Fakes.Values)
        {
            // Other bodies count as talkers while playing a mimic, heard at their head transform.
            if (other != this
                && other._hallucination.IsPlayingMimic)
            {
                Hear(other._visuals.headLookAtTransform, Vector3.Distance(position,
                    other._hallucination.ControllerTransform.position));
            }
        }

        // Updated once, after every talker of this frame has been heard.
        _talkerLook.Update(Time.deltaTime);

        if (!LOG.DebugEnabled) return;

        // Swap the two sets instead of rebuilding the heard one.
        (_heard, _heardNow) = (_heardNow, _heard);
        _heardNow.Clear();
    }

    private void Hear(Transform talker, float distance)
    {
        _talkerLook.Hear(talker, distance);

        // Add succeeds only on a talker's first hearing this frame, and _heard rules out last
        // frame. A talker heard in frames 1 to 3, silent in 4 and heard in 5 logs in frames 1 and
        // 5.
        if (LOG.DebugEnabled && _heardNow.Add(talker) && !_heard.Contains(talker))
        {
            LOG.Debug($"Body of {Name}: hears {TalkerName(talker)} talk "
                + $"{distance:F1} m away, {OffCamera(talker.position):F0}° off its camera"
                + (TalkerLook<Transform>.InReach(distance)
                    ? (_hallucination.BodyPose.IsStaring ? ", the stare holds the head"
                        : _hallucination.BodyPose.IsCheckingMap ? ", the map holds the head"
                        : "")
                    : ", out of reach"));
        }
    }

    /// <summary>Logs when the eyes start and stop looking at a talker, and how far the head and the talker
    /// got off the camera meanwhile.</summary>
    private void TrackTalkerLook()
    {
        // A talker counts as looked at only while the eyes actually aim at the talker TalkerLook
        // chose.
        Transform active = _fakeEyes.lookAt != null && _fakeEyes.lookAt == _talkerLook.Talker
            ? _fakeEyes.lookAt
            : null;
        // ReferenceEquals compares identity, so a destroyed transform that Unity's equality would
        // call null still counts as a change.
        if (!ReferenceEquals(active, _lookedAtTalker))
        {
            // A null name means no talker was being looked at, so a stop is logged only after a
            // real look.
            if (_lookedAtTalkerName != null)
            {
                LOG.Debug($"Body of {Name}: stops looking at {_lookedAtTalkerName} "
                    + $"{_talkerLook.Silence:F1}s after the last talk heard; head looked up to "
                    + $"{_talkerWidestLook:F0}° off the camera, the "
                    + $"Talker up to {_talkerWidestOff:F0}° off it");
            }

            _lookedAtTalker = active;
            _lookedAtTalkerName = active != null ? TalkerName(active) : null;
            _talkerWidestLook = 0f;
            _talkerWidestOff = 0f;
            if (active != null)
            {
                LOG.Debug($"Body of {Name}: looks at {_lookedAtTalkerName}, "
                    + $"{OffCamera(active.position):F0}° off the camera, head at {HeadOffCamera():F0}° off it");
            }
        }

        if (active == null) return;

        _talkerWidestLook = Widest(_talkerWidestLook, HeadOffCamera(), 0f);
        _talkerWidestOff = Widest(_talkerWidestOff, OffCamera(active.position), 0f);
    }

    /// <summary>Who this head is turning toward named for the pose log.</summary>
    private static string TalkerName(Transform talker)
    {
        var camera = Camera.main;
        // The main camera stands for the local player; any other talker is named by its root
        // object.
        return camera != null && ReferenceEquals(talker, camera.transform) ? "the Victim" : talker.root.name;
    }

    /// <summary>How far the head's world yaw sits off the fake camera's world yaw, signed.</summary>
    private float HeadOffCamera()
    {
        var camera = _fake.localCamera.transform;
        var head = _visuals.headLookAtTransform;
        // Signed in degrees, e.g. camera yaw 350 and head yaw 10 give +20.
        return Mathf.DeltaAngle(camera.eulerAngles.y, head.eulerAngles.y);
    }

    /// <summary>How far a world point sits off the camera horizontally, seen from the head, signed the same way.</summary>
    private float OffCamera(Vector3 point)
    {
        var head = _visuals.headLookAtTransform;
        var camera = _fake.localCamera.transform;
        Vector3 offset = point - head.position;
        // Atan2(x, z) gives Unity's yaw with 0 along +z and 90 along +x, e.g. an offset of (1, 0,
        // 1) is 45.
        float yaw = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
        return Mathf.DeltaAngle(camera.eulerAngles.y, yaw);
    }

    private void TrackGlance()
    {
        float? intended = _hallucination.BodyPose.GlanceYaw;
        float bodyYaw = _body.eulerAngles.y;
        // Nullable comparison, so a glance starting, ending or changing yaw all count as a change;
        // null to null does not.
        if (intended != _glanceYaw)
        {
            if (_glanceYaw is float held)
            {
                LOG.Debug($"Body of {Name}: Glance at "
                    + $"{Mathf.Repeat(held, 360f):F0}° held "
                    + $"{Time.time - _glanceStart:F1}s, body turned "
                    + $"{Mathf.DeltaAngle(_glanceBodyYawFrom, bodyYaw):F0}°, head looked up to "
                    + $"{_glanceWidestLook:F0}° off the camera, head mesh up to "
                    + $"{_glanceWidestHead:F0}° off the body, "
                    + $"eyes up to {_glanceWidestEyes:F0}° off the head");
            }

            _glanceYaw = intended;
            _glanceStart = Time.time;
            _glanceBodyYawFrom = bodyYaw;
            _glanceWidestLook = 0f;
            _glanceWidestHead = 0f;
            _glanceWidestEyes = 0f;
        }

        // Offsets are measured only while the eyes really aim at the glance point, not while a
        // stare or talker overrides it.
        if (_glanceYaw == null || _fakeEyes.lookAt != _glancePoint) return;

        _glanceWidestLook = Widest(_glanceWidestLook, HeadOffCamera(), 0f);
        // The head mesh's yaw is measured against the body's yaw rather than against zero.
        _glanceWidestHead = Widest(_glanceWidestHead, _visuals.headSideTransform.eulerAngles.y, bodyYaw);
        _glanceWidestEyes = Widest(_glanceWidestEyes, _hallucination.BodyPose.EyeYaw, 0f);
    }

    /// <summary>The wider of a kept signed angular offset and the current one from a reference yaw.</summary>
    private static float Widest(float widest, float yaw, float fromYaw)
    {
        float offset = Mathf.DeltaAngle(fromYaw, yaw);
        // Keeps the sign of the larger offset, e.g. a kept -30 with current 20 stays -30, and with
        // current 40 becomes 40.
        return Mathf.Abs(offset) > Mathf.Abs(widest) ? offset : widest;
    }

    private void LogPose()
    {
        Vector3 camera = _fake.localCamera.transform.forward;
        var head = _visuals.headLookAtTransform;
        // Unsigned angle from 0 to 180 between the head's forward and the fake camera's forward.
        float adherence = Vector3.Angle(head.forward, camera);
        string looking = _fakeEyes.lookAt != null
            ? $"{_lookSource} {Vector3.Angle(_fakeEyes.lookAt.position - head.position, camera):F0}°"
            : "none";

        LOG.Debug($"Body of {Name} [{_hallucination.DebugStateName}]: "
            + $"lean {Euler(_visuals.leanTransform)}, "
            + $"sprint tilt {Euler(_visuals.tiltTransform)}, leg twist {Euler(_visuals.legTwistTransform)}, "
            + $"head side-steer {Euler(_visuals.headSideTransform)}, "
            + $"body {Quaternion.Angle(_body.rotation, _fake.clientRotationCurrent):F1}° behind its spring "
            + $"target, head look {adherence:F0}° from the camera (look point {looking}), "
            + $"eyes {_hallucination.BodyPose.DebugEyes} | "
            + $"Moving={_animator.GetBool(MovingKey)} Sprinting={_animator.GetBool(SprintingKey)} "
            + $"Turning={_animator.GetBool(TurningKey)} Grabbing={_animator.GetBool(GrabbingKey)} "
            + $"Falling={_animator.GetBool(FallingKey)} | footsteps blocked {_footstepsBlocked}");
    }

    private static string Euler(Transform transform)
    {
        var angles = transform.localEulerAngles;
        // DeltaAngle from 0 maps Unity's 0 to 360 angles into -180 to 180, e.g. 350 prints as -10.
        return $"({Mathf.DeltaAngle(0f, angles.x):F1}, " +
               $"{Mathf.DeltaAngle(0f, angles.y):F1}, {Mathf.DeltaAngle(0f, angles.z):F1})";
    }

    /// <summary>
    /// Selects every instance field whose type is a UnityEngine.Object or an array of them; other
    /// collection types are not included.
    /// </summary>
    private static IEnumerable<FieldInfo> ReferenceFields() =>
        typeof(PlayerAvatarVisuals)
            .GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
            .Where(field => typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType) ||
                field.FieldType.IsArray &&
                typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType.GetElementType()));

    /// <summary>
    /// Redirects every reference that points into the source player onto the clone. The hierarchies
    /// are identical, so a component reference becomes the one of the same type on the transform at
    /// the same relative path, and a game object reference becomes that transform's.
    /// Scene objects outside the source hierarchy are cleared, and references that are not scene
    /// objects are kept as they are.
    /// </summary>
    private static List<string> RepointIntoClone(PlayerAvatarVisuals visuals, Transform sourceRoot
        , Transform cube)
    {
        var cleared = new List<string>();
        foreach (var field in ReferenceFields())
        {
            if (field.FieldType.IsArray)
            {
                // A null array is left as it is.
                if (field.GetValue(visuals) is not Array array) continue;

                // Written into a new array, so the source's array is never changed in place.
                var repointed = Array.CreateInstance(field.FieldType.GetElementType()!, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    var element = (UnityEngine.Object) array.GetValue(i);
                    var target = Repoint(element, sourceRoot, cube);
                    // Only non-null elements that came back null are reported as cleared.
                    if (element != null && target == null) cleared.Add($"{field.Name}[{i}]");
                    repointed.SetValue(target, i);
                }

                field.SetValue(visuals, repointed);
                continue;
            }

            var reference = (UnityEngine.Object) field.GetValue(visuals);
            if (reference == null) continue;

            var repointedReference = Repoint(reference, sourceRoot, cube);
            if (repointedReference == null) cleared.Add(field.Name);
            field.SetValue(visuals, repointedReference);
        }

        return cleared;
    }

    private static UnityEngine.Object Repoint(UnityEngine.Object reference, Transform sourceRoot, Transform cube)
    {
        var transform = TransformOf(reference);
        // Objects without a transform, or outside any loaded scene such as assets, are kept
        // unchanged.
        if (transform == null || !transform.gameObject.scene.IsValid())
        {
            return reference;
        }

        // Scene objects outside the source player are cleared, not left pointing at it.
        if (!transform.IsChildOf(sourceRoot))
        {
            return null;
        }

        string path = PathUnder(sourceRoot, transform);
        // IsChildOf is also true for the root itself, whose path is empty and maps to the cube;
        // "Body/Head" maps to cube.Find("Body/Head").
        var target = path.Length == 0 ? cube : cube.Find(path);

        // A referenced piece the clone does not have must not keep the source's.
        return target == null
            ? null
            : reference is GameObject
                ? target.gameObject
                : reference is Transform
                    ? target
                    : target.GetComponent(reference.GetType());
    }

    /// <summary>
    /// Counts references that still lead to scene objects outside the Hallucination, for the
    /// constructor's log.
    /// </summary>
    private static int CountOutside(PlayerAvatarVisuals visuals, Transform root) =>
        ReferenceFields()
            .SelectMany(field => field.GetValue(visuals) is Array array
                ? array.Cast<UnityEngine.Object>()
                : [(UnityEngine.Object) field.GetValue(visuals)])
            .Select(TransformOf)
            .Count(transform => transform != null && transform.gameObject.scene.IsValid() &&
                                !transform.IsChildOf(root));

    /// <summary>
    /// The "!= null" guards use Unity's equality, so destroyed objects map to null too.
    /// </summary>
    private static Transform TransformOf(UnityEngine.Object reference) => reference switch
    {
        Component component when component != null => component.transform,
        GameObject gameObject when gameObject != null => gameObject.transform,
        _ => null
    };

    private static string PathUnder(Transform root, Transform transform)
    {
        var parts = new List<string>();
        // Walks up from the transform to the root, so the transform must lie under it; Repoint
        // checks this first. For R/A/B the parts are B, A, reversed into "A/B".
        for (var node = transform; node != root; node = node.parent)
        {
            parts.Add(node.name);
        }

        parts.Reverse();
        return string.Join("/", parts);
    }
}
