// Stand-in for the game's directors and helpers: the GameDirector and its player list, the RoundDirector
// of a level, the NetworkConnect that joins the room, the GameManager, the level's LevelPoints and the
// SemiFunc helpers. Only what the mod and the example use; the game's own code is not available here.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

/// <summary>The game's players and the local camera's shakes.</summary>
public partial class GameDirector : MonoBehaviour
{
    public static GameDirector instance;

    /// <summary>Every player's avatar in the level, which the host fills.</summary>
    public List<PlayerAvatar> PlayerList = new();

    public CameraShake CameraImpact;
    public CameraShake CameraShake;

    private void Awake() => instance = this;
}

/// <summary>The round played in a level: its extraction points.</summary>
public partial class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;

    public bool allExtractionPointsCompleted;

    private void Awake() => instance = this;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractionCompletedAllRPC() => allExtractionPointsCompleted = true;
}

/// <summary>Connects to the network and hears when the room is joined.</summary>
public partial class NetworkConnect : MonoBehaviourPunCallbacks
{
    public bool joinedRoom;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnJoinedRoom() => joinedRoom = true;
}

public partial class GameManager : MonoBehaviour
{
    /// <summary>Whether the game is played in a room with others.</summary>
    public static bool Multiplayer() => PhotonNetwork.InRoom;
}

/// <summary>A point of the level's navigation, where things may go or appear.</summary>
public partial class LevelPoint : MonoBehaviour { }

public static partial class SemiFunc
{
    /// <summary>The parts of a player's rig that cosmetics and colors go on.</summary>
    public enum CosmeticType
    {
        Head,
        BodyTop,
        BodyBottom,
        ArmLeft,
        ArmRight,
        LegLeft,
        LegRight
    }

    /// <summary>The canvas the world-space UI is laid on, in its units.</summary>
    private static readonly Vector2 CanvasSize = new(720f, 405f);

    public static bool IsMultiplayer() => GameManager.Multiplayer();

    /// <summary>Whether a level is being played: a level is where a round runs.</summary>
    public static bool RunIsLevel() => RoundDirector.instance;

    /// <summary>A random LevelPoint between the two distances from the position; null when there is none.</summary>
    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance)
    {
        var inRange = Object.FindObjectsOfType<LevelPoint>()
            .Where(point => Vector3.Distance(point.transform.position, position) is var distance
                            && distance >= minDistance && distance <= maxDistance)
            .ToList();
        return inRange.Count == 0 ? null : inRange[Random.Range(0, inRange.Count)];
    }

    /// <summary>The avatar of that player, the one whose view they own.</summary>
    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Player player) =>
        GameDirector.instance.PlayerList.FirstOrDefault(avatar => avatar && avatar.photonView.Owner == player);

    public static void SetCurrentRoomProperty(string key, object value) =>
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [key] = value });

    /// <summary>The layers that block a line of sight.</summary>
    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "Player");

    /// <summary>The direction, turned toward forward until it is at most maxAngle degrees from it.</summary>
    public static Vector3 ClampDirection(Vector3 direction, Vector3 forward, float maxAngle)
    {
        float angle = Vector3.Angle(forward, direction);
        if (angle <= maxAngle) return direction;

        Vector3 axis = Vector3.Cross(forward, direction);
        if (axis.sqrMagnitude < 1e-8f) axis = Vector3.Cross(forward, Vector3.up);
        return Quaternion.AngleAxis(maxAngle, axis.normalized) * forward.normalized * direction.magnitude;
    }

    /// <summary>Where a world point shows on the canvas, seen by the main camera, from its bottom left corner.</summary>
    public static Vector3 UIWorldToCanvasPosition(Vector3 worldPosition)
    {
        var camera = Camera.main;
        Vector3 local = camera.transform.InverseTransformPoint(worldPosition);
        float halfHeight = local.z * Mathf.Sin(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Cos(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float halfWidth = halfHeight * CanvasSize.x / CanvasSize.y;
        return new Vector3((0.5f + local.x / (2f * halfWidth)) * CanvasSize.x, (0.5f + local.y / (2f * halfHeight)) * CanvasSize.y, local.z);
    }
}
