using UnityEngine;
using NorveLin.QuavavanFramework;

namespace NorveLin.Enemies.Whispral;

/// <summary>
/// The Hallucination's face: the eyelids over its eyes, and the jaw that opens while it talks.
///
/// Presentation only: nothing here moves the Hallucination.
/// </summary>
public sealed class HallucinationFace : MonoBehaviour
{
    private static readonly QuavavanLogger LOG = QuavavanLogger.Create<HallucinationFace>(false);

    /// <summary>How far the jaw opens at most, in degrees.</summary>
    private const float TalkRotationMaxAngle = 25f;
    private const int SampleDataLength = 256;

    /// <summary>The eyelid angles of the angry expression.</summary>
    private static class AngryExpression
    {
        public const float UpperLidAngleLeft = -34f;
        public const float UpperLidAngleRight = 34f;
        public const float UpperLidClosed = 83f;
        public const float LowerLidClosed = -83f;
    }

    private readonly AngryEyes _angryEyes = new AngryEyes();

    private Transform? _controllerTransform;
    private Hallucination? _hallucination;

    /// <summary>
    /// The two eyelid sets: shown when the expression turns angry, hidden again once the upper lids
    /// are back open.
    /// </summary>
    private GameObject? _eyelidsLeft;
    private GameObject? _eyelidsRight;

    /// <summary>The eyelid bones, eased toward the angry expression.</summary>
    private Transform? _leftUpperEyelidRotationX;
    private Transform? _leftUpperEyelidRotationZ;
    private Transform? _leftLowerEyelidRotationX;
    private Transform? _rightUpperEyelidRotationX;
    private Transform? _rightUpperEyelidRotationZ;
    private Transform? _rightLowerEyelidRotationX;

    /// <summary>The angry expression's previous state, so the log tells only of changes.</summary>
    private bool _wasAngry;

    /// <summary>
    /// The jaw bone, and the AudioSource of the Mimic whose output opens it. The source is released
    /// while it is not playing.
    /// </summary>
    private Transform? _headTopTransform;
    private float[]? _sampleData;
    private AudioSource? _talkingAudioSource;

    public void Initialize(Hallucination hallucination)
    {
        _hallucination = hallucination;
        _controllerTransform = hallucination.ControllerTransform;
    }

    /// <summary>The eyelid sets and the bones of each lid.</summary>
    public void SetupEyelids(GameObject eyelidsLeft, GameObject eyelidsRight,
        Transform? leftUpperX, Transform? leftUpperZ, Transform? leftLowerX,
        Transform? rightUpperX, Transform? rightUpperZ, Transform? rightLowerX)
    {
        _eyelidsLeft = eyelidsLeft;
        _eyelidsRight = eyelidsRight;

        _leftUpperEyelidRotationX = leftUpperX;
        _leftUpperEyelidRotationZ = leftUpperZ;
        _leftLowerEyelidRotationX = leftLowerX;
        _rightUpperEyelidRotationX = rightUpperX;
        _rightUpperEyelidRotationZ = rightUpperZ;
        _rightLowerEyelidRotationX = rightLowerX;
    }

    /// <summary>The bone the jaw turns through.</summary>
    public void SetupTalking(Transform headTopTransform)
    {
        _headTopTransform = headTopTransform;
    }

    public void UpdateAnimations()
    {
        UpdateAngryEyes();
        UpdateTalkingAnimation();
    }

    /// <summary>
    /// The angry expression, from the gaze on the Hallucination and whether it stalks before fleeing;
    /// the lids are eased toward it.
    /// </summary>
    private void UpdateAngryEyes()
    {
        if (_eyelidsLeft == null || _eyelidsRight == null)
            return;

        if (_leftUpperEyelidRotationX == null || _rightUpperEyelidRotationX == null)
            return;

        _angryEyes.Update(_hallucination!.Gaze.IsOn, _hallucination.IsStalkingBeforeFlee, Time.deltaTime);
        var angry = _angryEyes.IsAngry;

        if (angry != _wasAngry)
        {
            LOG.Debug($"Angry eyes {(angry ? "on" : "off")}: Hallucination of {_hallucination.ImitatedPlayer.playerName} "
                + $"in {_hallucination.DebugStateName}");
            _wasAngry = angry;
        }

        if (angry && !_eyelidsLeft.activeSelf)
        {
            _eyelidsLeft.SetActive(true);
            _eyelidsRight.SetActive(true);
        }

        float upperTarget = angry ? AngryExpression.UpperLidClosed : 0f;
        float lowerTarget = angry ? AngryExpression.LowerLidClosed : 0f;
        float leftTiltTarget = angry ? AngryExpression.UpperLidAngleLeft : 0f;
        float rightTiltTarget = angry ? AngryExpression.UpperLidAngleRight : 0f;
        float lerpSpeed = Time.deltaTime * 8f;

        _leftUpperEyelidRotationX.localRotation = Quaternion.Slerp(
            _leftUpperEyelidRotationX.localRotation, Quaternion.Euler(upperTarget, 0f, 0f), lerpSpeed);
        _rightUpperEyelidRotationX.localRotation = Quaternion.Slerp(
            _rightUpperEyelidRotationX.localRotation, Quaternion.Euler(upperTarget, 0f, 0f), lerpSpeed);

        if (_leftUpperEyelidRotationZ != null)
            _leftUpperEyelidRotationZ.localRotation = Quaternion.Slerp(
                _leftUpperEyelidRotationZ.localRotation, Quaternion.Euler(0f, 0f, leftTiltTarget), lerpSpeed);
        if (_rightUpperEyelidRotationZ != null)
            _rightUpperEyelidRotationZ.localRotation = Quaternion.Slerp(
                _rightUpperEyelidRotationZ.localRotation, Quaternion.Euler(0f, 0f, rightTiltTarget), lerpSpeed);

        if (_leftLowerEyelidRotationX != null)
            _leftLowerEyelidRotationX.localRotation = Quaternion.Slerp(
                _leftLowerEyelidRotationX.localRotation, Quaternion.Euler(lowerTarget, 0f, 0f), lerpSpeed);
        if (_rightLowerEyelidRotationX != null)
            _rightLowerEyelidRotationX.localRotation = Quaternion.Slerp(
                _rightLowerEyelidRotationX.localRotation, Quaternion.Euler(lowerTarget, 0f, 0f), lerpSpeed);

        if (!angry && _eyelidsLeft.activeSelf)
        {
            float currentUpperAngle = Mathf.Abs(_leftUpperEyelidRotationX.localEulerAngles.x);

            if (currentUpperAngle < 10f || currentUpperAngle > 350f)
            {
                _eyelidsLeft.SetActive(false);
                _eyelidsRight.SetActive(false);
            }
        }
    }

    /// <summary>
    /// The jaw, opened by the level of the Mimic's output while it plays.
    /// </summary>
    private void UpdateTalkingAnimation()
    {
        if (_headTopTransform == null)
            return;

        float targetAngle = 0f;

        if (_talkingAudioSource == null && _controllerTransform != null)
        {
            var mimicTransform = _controllerTransform.Find(Hallucination.MimicEmitterName);
            if (mimicTransform != null)
                _talkingAudioSource = mimicTransform.GetComponent<AudioSource>();
        }

        if (_talkingAudioSource != null && _talkingAudioSource.isPlaying)
        {
            _sampleData ??= new float[SampleDataLength];
            _talkingAudioSource.GetOutputData(_sampleData, 0);

            float sum = 0f;
            for (int i = 0; i < SampleDataLength; i++)
                sum += Mathf.Abs(_sampleData[i]);
            sum /= SampleDataLength;

            if (sum > 0.01f)
                targetAngle = Mathf.Lerp(0f, -TalkRotationMaxAngle, sum * 10f);
        }
        else
        {
            _talkingAudioSource = null;
        }

        _headTopTransform.localRotation = Quaternion.Slerp(
            _headTopTransform.localRotation, Quaternion.Euler(targetAngle, 0f, 0f), Time.deltaTime * 20f);
    }
}
