using UnityEngine;
using NorveLin.Enemies.Whispral.Visuals;
using NorveLin.QuavavanFramework;

namespace NorveLin.Enemies.Whispral;

/// <summary>
/// How the cloned rig is mannered: the arms, the head, where the eyes go.
///
/// Everything here is presentation. The Hallucination decides which [Situation] it is in and at which
/// gait; the arms and the eyes take their poses from the body of the player it was made from.
/// </summary>
internal sealed class HallucinationBodyPose : MonoBehaviour
{
    private static readonly QuavavanLogger LOG = QuavavanLogger.Create<HallucinationBodyPose>(false);

    /// <summary>The cone, in degrees around the idle target, the eyes are clamped to.</summary>
    private const float EyeClampCone = 50f;

    /// <summary>The highest yaw of the eyes to one side; to the other side they stop at 330°.</summary>
    private const float EyeClampYaw = 30f;

    /// <summary>How fast the cloned eyes go back to rest when there is nothing to look at.</summary>
    private const float EyeReturnSpeed = 8f;

    private enum Situation
    {
        Moving,
        CheckingMap,
        Staring
    }

    /// <summary>The cloned map, shown only while checking it.</summary>
    private GameObject _mapTool;

    /// <summary>The right arm bone of the cloned rig, with its pose at rest and the one with the map.</summary>
    private ArmPose? _rightArm;
    private Vector3 _basePose;
    private Vector3 _mapPose;

    /// <summary>The left arm bone of the cloned rig, with its flashlight pose.</summary>
    private ArmPose? _leftArm;
    private Vector3 _flashlightPose;

    /// <summary>The cloned eyes, each following its bone; null when the source has none.</summary>
    private Eye? _eyeLeft;
    private Eye? _eyeRight;

    /// <summary>What the cloned eyes follow; null lets them ease back to rest.</summary>
    private Transform? _lookPoint;

    /// <summary>The look target on the cloned map, if it has one.</summary>
    public Transform? MapLookPoint { get; private set; }

    private Situation _situation = Situation.Moving;

    public Gait Gait { get; private set; }

    /// <summary>The yaw the head turns toward while glancing; null with nothing to glance at.</summary>
    public float? GlanceYaw { get; private set; }

    /// <summary>Yaw of the cloned eyes against the player's forward, both eyes averaged: 0 with the eyes at rest.</summary>
    public float EyeYaw => _eyeLeft != null && _eyeRight != null ? (_eyeLeft.Yaw + _eyeRight.Yaw) / 2f : 0f;

    /// <summary>Both eyes' turn and how far from rest, with the situation: for the diagnostics.</summary>
    public string DebugEyes => _eyeLeft != null && _eyeRight != null
        ? $"{_situation}: left {_eyeLeft}, right {_eyeRight}"
        : "no eyes";

    public bool IsCheckingMap => _situation == Situation.CheckingMap;
    public bool IsStaring => _situation == Situation.Staring;

    private void Update()
    {
        _rightArm?.Update(IsCheckingMap ? _mapPose : _basePose);
        _leftArm?.Update(_flashlightPose);
    }

    /// <summary>After the Animator, so what it sets on the eyes is not overwritten.</summary>
    private void LateUpdate()
    {
        if (_eyeLeft == null || _eyeRight == null)
            return;

        if (_lookPoint != null)
        {
            _eyeLeft.LookAt(_lookPoint.position);
            _eyeRight.LookAt(_lookPoint.position);
        }
        else
        {
            _eyeLeft.EaseToRest();
            _eyeRight.EaseToRest();
        }
    }

    /// <summary>Finds the arm and eye bones of the source on the cloned rig.</summary>
    public void Initialize(PlayerAvatarVisuals? source, Transform cloneRig, GameObject? mapTool)
    {
        _mapTool = mapTool;
        MapLookPoint = mapTool != null ? HallucinationVisualsClone.FindChildByName(mapTool.transform, "Player Look Target") : null;

        if (source == null)
        {
            LOG.Warning($"{name}: the Imitated Player has no visuals, its arms and eyes stay as cloned");
            return;
        }

        // Each bone found by the name of the one on the Imitated Player's body.
        var rightArm = source.GetComponent<PlayerAvatarRightArm>();
        var clonedRightArm = FindClonedBone(cloneRig, rightArm != null ? rightArm.rightArmTransform : null, "right arm");
        if (clonedRightArm is not null)
        {
            _rightArm = new ArmPose(clonedRightArm, rightArm!.basePose, rightArm.poseCurve, rightArm.poseSpeed);
            _basePose = rightArm.basePose;
            _mapPose = rightArm.mapPose;
        }

        var leftArm = source.GetComponent<PlayerAvatarLeftArm>();
        var clonedLeftArm = FindClonedBone(cloneRig, leftArm != null ? leftArm.leftArmTransform : null, "left arm");
        if (clonedLeftArm is not null)
        {
            _leftArm = new ArmPose(clonedLeftArm, leftArm!.basePose, leftArm.poseCurve, leftArm.poseSpeed);
            _flashlightPose = leftArm.flashlightPose;
        }

        var eyes = source.GetComponent<PlayerEyes>();
        var eyeLeft = FindClonedBone(cloneRig, eyes != null ? eyes.eyeLeft : null, "left eye");
        var eyeRight = FindClonedBone(cloneRig, eyes != null ? eyes.eyeRight : null, "right eye");
        var eyeIdle = FindClonedBone(cloneRig, eyes != null ? eyes.targetIdle : null, "eye idle target");

        if (eyeLeft != null && eyeRight != null && eyeIdle != null)
        {
            _eyeLeft = new Eye(eyeLeft, eyeIdle);
            _eyeRight = new Eye(eyeRight, eyeIdle);
        }
    }

    /// <summary>Moving at the given gait, with the arms at rest.</summary>
    public void Move(Gait gait)
    {
        Set(Situation.Moving, gait);
    }

    /// <summary>Standing still with the map out.</summary>
    public void CheckMap()
    {
        Set(Situation.CheckingMap, Gait.Still);
    }

    /// <summary>Staring, at the given gait.</summary>
    public void Stare(Gait gait)
    {
        Set(Situation.Staring, gait);
    }

    /// <summary>What the cloned eyes follow; null lets them go back to rest.</summary>
    public void LookAt(Transform? point)
    {
        _lookPoint = point;
    }

    /// <summary>The yaw to glance toward, or null.</summary>
    public void Glance(float? yaw)
    {
        GlanceYaw = yaw;
    }

    private void Set(Situation situation, Gait gait)
    {
        if (situation == _situation && gait == Gait)
            return;

        _situation = situation;
        Gait = gait;

        if (_mapTool != null)
            _mapTool.SetActive(situation == Situation.CheckingMap);

        LOG.Debug($"Body pose of {name}: {situation}, {gait}");
    }

    private Transform? FindClonedBone(Transform cloneRig, Transform? sourceBone, string part)
    {
        var found = sourceBone != null ? HallucinationVisualsClone.FindChildByName(cloneRig, sourceBone.name) : null;

        if (found == null)
            LOG.Warning($"{name}: no {part} bone on the cloned rig, it stays as cloned");

        return found;
    }

    /// <summary>
    /// An arm bone, eased in Euler angles toward a target pose, along the source's curve and at its speed.
    /// </summary>
    private sealed class ArmPose
    {
        private readonly Transform _bone;
        private readonly AnimationCurve _curve;
        private readonly float _speed;

        private Vector3 _current;
        private Vector3 _from;
        private Vector3 _to;
        private float _lerp = 1f;

        public ArmPose(Transform bone, Vector3 start, AnimationCurve curve, float speed)
        {
            _bone = bone;
            _curve = curve;
            _speed = speed;
            _current = _from = _to = start;
        }

        public void Update(Vector3 target)
        {
            if (target != _to)
            {
                _from = _current;
                _to = target;
                _lerp = 0f;
            }

            if (_lerp < 1f)
            {
                _lerp += _speed * Time.deltaTime;
                var eased = _curve != null ? _curve.Evaluate(_lerp) : Mathf.Clamp01(_lerp);
                _current = Vector3.LerpUnclamped(_from, _to, eased);
            }
            else
            {
                _current = _to;
            }

            _bone.localEulerAngles = _current;
        }
    }

    /// <summary>
    /// An eye that follows a point, clamped to a cone around the idle target and to a range of yaw.
    /// </summary>
    private sealed class Eye
    {
        private readonly Transform _bone;
        private readonly Transform _idleTarget;
        private readonly Quaternion _rest;

        public Eye(Transform bone, Transform idleTarget)
        {
            _bone = bone;
            _idleTarget = idleTarget;
            _rest = bone.localRotation;
        }

        public void LookAt(Vector3 target)
        {
            Vector3 direction = target - _bone.position;

            if (direction.sqrMagnitude < 0.0001f)
                return;

            _bone.rotation = Quaternion.LookRotation(SemiFunc.ClampDirection(direction, _idleTarget.forward, EyeClampCone));
            Vector3 euler = _bone.localEulerAngles;

            if (euler.y > EyeClampYaw && euler.y < 180f)
                euler.y = EyeClampYaw;
            else if (euler.y < 330f && euler.y > 180f)
                euler.y = 330f;

            _bone.localEulerAngles = euler;
        }

        /// <summary>How far, in degrees from the player's straight ahead, the eye turns: negative to the player's left.</summary>
        public float Yaw => Mathf.DeltaAngle(0f, _bone.localEulerAngles.y);

        public void EaseToRest()
        {
            _bone.localRotation = Quaternion.Slerp(_bone.localRotation, _rest, EyeReturnSpeed * Time.deltaTime);
        }

        /// <summary>Its angles and how far from rest, for the diagnostics.</summary>
        public override string ToString()
        {
            Vector3 angles = _bone.localEulerAngles;

            return $"(x {Mathf.DeltaAngle(0f, angles.x):F0}°, y {Mathf.DeltaAngle(0f, angles.y):F0}°) "
                + $"{Quaternion.Angle(_bone.localRotation, _rest):F0}° from rest";
        }
    }
}
