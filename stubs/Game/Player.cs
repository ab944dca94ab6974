// Stand-in for the game's player classes: the avatar, its health and death head, its visuals, eyes,
// arms, camera, cosmetics, voice chat, flashlight and map tool. Only what the mod and the example use;
// the game's own code is not available here.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>A player in the level, the local one or another's, with the parts the game gave it.</summary>
public partial class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player's avatar.</summary>
    public static PlayerAvatar instance;

    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerVoiceChat voiceChat;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerLocalCamera localCamera;
    public MapToolController mapToolController;
    public PlayerCosmetics playerCosmetics;
    public FlashlightController flashlightController;
    public WorldSpaceUIPlayerName worldSpaceUIPlayerName;
    public PlayerDeathHead playerDeathHead;
    public Materials.MaterialTrigger materialTrigger = new();

    public bool isLocal;
    public string steamID;
    public string playerName;

    /// <summary>Where the avatar is and how it moves, which its visuals follow.</summary>
    public Vector3 clientPositionCurrent;
    public Quaternion clientRotationCurrent = Quaternion.identity;
    public Vector3 rbVelocity;
    public Vector3 rbVelocityRaw;
    public bool isMoving;
    public bool isSprinting;
    public bool isGrounded = true;
    public bool isCrouching;
    public bool isCrawling;

    /// <summary>Dead, and out of play since.</summary>
    public bool deadSet;
    public bool isDisabled;
    public bool spectating;

    /// <summary>The avatar this client owns is the local player's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        if (!photonView.IsMine) return;
        instance = this;
        isLocal = true;
    }

    /// <summary>Another player's avatar gets its name plate.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        var ui = WorldSpaceUIParent.instance;
        if (isLocal || !ui || !ui.playerNamePrefab) return;
        worldSpaceUIPlayerName = Instantiate(ui.playerNamePrefab, ui.transform).GetComponent<WorldSpaceUIPlayerName>();
        worldSpaceUIPlayerName.playerAvatar = this;
        worldSpaceUIPlayerName.text.text = playerName;
    }

    private void Update()
    {
        clientPositionCurrent = transform.position;
        clientRotationCurrent = transform.rotation;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this) instance = null;
        if (GameDirector.instance) GameDirector.instance.PlayerList.Remove(this);
        if (worldSpaceUIPlayerName) Destroy(worldSpaceUIPlayerName.gameObject);
    }

    /// <summary>A step on the floor under the avatar.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Footstep(Materials.SoundType soundType)
    {
        Materials.Instance.Impulse(transform.position, Vector3.down, soundType, true, true, materialTrigger,
            isLocal ? Materials.HostType.LocalPlayer : Materials.HostType.OtherPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StandToCrouch() => isCrouching = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CrouchToStand() => isCrouching = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CrouchToCrawl() => isCrawling = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CrawlToCrouch() => isCrawling = false;

    /// <summary>The player watches the others: the spectate camera takes over from the player's aim and zoom.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSpectate()
    {
        spectating = true;
        CameraAim.Instance.AimTargetActive = false;
        CameraZoom.Instance.OverrideActive = false;
    }

    /// <summary>Every client learns who the avatar's player is.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToStatsManagerRPC(string _playerName, string _steamID)
    {
        playerName = _playerName;
        steamID = _steamID;
    }

    /// <summary>The avatar is out of play and its head drops where it stood.</summary>
    public void PlayerDeath()
    {
        deadSet = true;
        isDisabled = true;
        if (!playerDeathHead)
        {
            playerDeathHead = new GameObject("Player Death Head").AddComponent<PlayerDeathHead>();
            playerDeathHead.playerAvatar = this;
        }
        playerDeathHead.transform.position = transform.position;
        playerDeathHead.gameObject.SetActive(true);
    }
}

public partial class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public int health = 100;

    private void Awake()
    {
        if (!playerAvatar) playerAvatar = GetComponent<PlayerAvatar>();
    }

    /// <summary>Lowers the health; the hit that empties it kills the player.</summary>
    public void Hurt(int damage, bool savingGrace, int enemyIndex)
    {
        if (playerAvatar.deadSet) return;
        health = Mathf.Max(health - damage, 0);
        if (health == 0) playerAvatar.PlayerDeath();
    }
}

/// <summary>A dead player's head, which the local player notices when it comes into view.</summary>
public partial class PlayerDeathHead : MonoBehaviour
{
    private const float SeenCooldown = 2f;
    private const float SeenDistance = 10f;
    private const float SeenAngle = 45f;

    public PlayerAvatar playerAvatar;

    /// <summary>The local player has noticed it.</summary>
    public bool seen;

    private float seenCooldownTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (seenCooldownTimer > 0f)
        {
            seenCooldownTimer -= Time.deltaTime;
            return;
        }

        var camera = Camera.main;
        if (!camera) return;
        Vector3 toHead = transform.position - camera.transform.position;
        if (toHead.magnitude > SeenDistance || Vector3.Angle(camera.transform.forward, toHead) > SeenAngle) return;
        seen = true;
        seenCooldownTimer = SeenCooldown;
    }
}

/// <summary>The avatar's body: it stands where the avatar is and turns its head toward what the eyes look at.</summary>
public partial class PlayerAvatarVisuals : MonoBehaviour
{
    private static readonly int MovingKey = Animator.StringToHash("Moving");
    private static readonly int SprintingKey = Animator.StringToHash("Sprinting");
    private static readonly int FallingKey = Animator.StringToHash("Falling");

    public bool isMenuAvatar;
    public PlayerAvatar playerAvatar;
    public PlayerCosmetics playerCosmetics;
    public PlayerEyes playerEyes;
    public PlayerAvatarRightArm playerAvatarRightArm;
    public Animator animator;
    public GameObject meshParent;
    public Transform headLookAtTransform;
    public Transform headSideTransform;
    public Transform leanTransform;
    public Transform tiltTransform;
    public Transform legTwistTransform;
    public Vector3 visualPosition;

    public void Update()
    {
        if (!playerAvatar) return;
        visualPosition = playerAvatar.clientPositionCurrent;
        transform.SetPositionAndRotation(visualPosition, playerAvatar.clientRotationCurrent);

        if (animator)
        {
            animator.SetBool(MovingKey, playerAvatar.isMoving);
            animator.SetBool(SprintingKey, playerAvatar.isSprinting);
            animator.SetBool(FallingKey, !playerAvatar.isGrounded);
        }

        if (!headLookAtTransform) return;
        if (playerEyes && playerEyes.lookAtActive && playerEyes.lookAt)
            headLookAtTransform.LookAt(playerEyes.lookAt.position);
        else
            headLookAtTransform.localRotation = Quaternion.identity;
    }

    /// <summary>The footstep event of the body's walk.</summary>
    public void Footstep()
    {
        if (playerAvatar) playerAvatar.Footstep(Materials.SoundType.Medium);
    }
}

public partial class PlayerEyes : MonoBehaviour
{
    public Transform eyeLeft;
    public Transform eyeRight;
    public Transform targetIdle;
    public Transform lookAt;
    public bool lookAtActive;
}

/// <summary>What the enemies look at to see the player.</summary>
public partial class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public partial class PlayerLocalCamera : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

/// <summary>The colors the player picked, one per cosmetic type.</summary>
public partial class PlayerCosmetics : MonoBehaviour
{
    public int[] colorsEquipped;
}

public partial class PlayerAvatarRightArm : MonoBehaviour
{
    public MapToolController mapToolController;
    public Transform rightArmTransform;
    public Vector3 basePose;
    public Vector3 mapPose;
    public Vector3 grabberPose;
    public Vector3 poseNew;
    public AnimationCurve poseCurve;
    public float poseSpeed;
}

public partial class PlayerAvatarLeftArm : MonoBehaviour
{
    public Transform leftArmTransform;
    public Vector3 basePose;
    public Vector3 flashlightPose;
    public AnimationCurve poseCurve;
    public float poseSpeed;
}

/// <summary>A player's voice; the local player's is the instance, talking while the microphone hears speech.</summary>
public partial class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;

    public bool isTalking;
    public AudioMixerGroup mixerMicrophoneSound;

    private void Awake()
    {
        var view = GetComponent<PhotonView>();
        if (!view || view.IsMine) instance = this;
    }
}

public partial class FlashlightController : MonoBehaviour
{
    public enum State
    {
        Hidden,
        Equipped
    }

    public MeshRenderer mesh;
    public MeshRenderer meshShadows;
    public Light spotlight;
    public Behaviour halo;
    public State currentState;
    public bool LightActive;
}

/// <summary>The map a player holds up: shown while Active.</summary>
public partial class MapToolController : MonoBehaviour
{
    public PlayerAvatar PlayerAvatar;
    public Transform VisualTransform;
    public bool Active;

    private void Update()
    {
        if (VisualTransform) VisualTransform.gameObject.SetActive(Active);
    }
}
