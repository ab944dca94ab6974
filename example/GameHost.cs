// The game's part of the host, on the stand-ins in stubs/: the scene of a level, the players' avatars and the
// Whispral, built as the game and its engine would build them from their prefabs (prefabs are not written
// here). Used by the example and by the job tests.
using System.Reflection;
using NorveLin.Enemies.Whispral;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Example;

public static class GameHost
{
    public const int Rate = 48000;
    private static int _viewIds = 1000;

    /// <summary>The clip the game plays for a medium footstep.</summary>
    public static AudioClip FootstepClip { get; private set; }

    /// <summary>The scene of a level: the main camera, the game's directors and effects, a name plate, and level
    /// points every 5 m around the origin. Returns the camera.</summary>
    public static Camera Level()
    {
        var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        foreach (var type in new[] { typeof(GameDirector), typeof(RoundDirector), typeof(NetworkConnect), typeof(Materials),
                     typeof(CameraAim), typeof(CameraZoom), typeof(CameraGlitch), typeof(PostProcessing), typeof(EnemyDirector),
                     typeof(WorldSpaceUIParent), typeof(MetaManager) })
            new GameObject(type.Name).AddComponent(type);
        GameDirector.instance.CameraImpact = camera.gameObject.AddComponent<CameraShake>();
        GameDirector.instance.CameraShake = camera.gameObject.AddComponent<CameraShake>();
        FootstepClip = AudioClip.Create("Footstep", Rate / 4, 1, Rate, false);
        Materials.Instance.footstepMedium.Sounds = new[] { FootstepClip };
        var nameplate = new GameObject("Name Plate");
        nameplate.SetActive(false);
        nameplate.AddComponent<WorldSpaceUIPlayerName>().text = nameplate.AddComponent<TMPro.TextMeshProUGUI>();
        WorldSpaceUIParent.instance.playerNamePrefab = nameplate;
        for (int x = -15; x <= 15; x += 5)
            for (int z = -15; z <= 15; z += 5)
                new GameObject($"Level Point {x},{z}").AddComponent<LevelPoint>().transform.position = new Vector3(x, 0f, z);
        return camera;
    }

    /// <summary>The Hallucination prefab's parts that the engine would load with it (the bundle is a blank placeholder).</summary>
    public static void DressHallucinationPrefab()
    {
        var prefab = HallucinationPrefabLoader.Prefab.transform;
        if (!prefab.Find("MyDroid/Enable/Cube")) Child(prefab, "MyDroid/Enable/Cube").gameObject.AddComponent<Animator>();
        Child(prefab, "Controller");
    }

    /// <summary>A player's avatar as the game builds it: the avatar under its player object, its visuals with a rig,
    /// flashlight, voice and map tool; then announced to every client by AddToStatsManagerRPC.</summary>
    public static PlayerAvatar Avatar(Player player, Vector3 position)
    {
        var root = new GameObject($"Player {player.NickName}");
        root.transform.position = position;
        var body = new GameObject("PlayerAvatar");
        body.SetActive(false);
        body.transform.SetParent(root.transform, false);
        var view = View(body, player);
        var avatar = body.AddComponent<PlayerAvatar>();
        avatar.playerName = player.NickName;
        avatar.photonView = view;
        avatar.playerHealth = body.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;
        avatar.playerCosmetics = body.AddComponent<PlayerCosmetics>();

        var visuals = Child(body.transform, "Visuals").gameObject.AddComponent<PlayerAvatarVisuals>();
        avatar.playerAvatarVisuals = visuals;
        visuals.playerAvatar = avatar;
        visuals.meshParent = Child(visuals.transform, "Mesh").gameObject;
        visuals.meshParent.AddComponent<MeshRenderer>();
        var rig = Child(visuals.transform, "[RIG]");
        visuals.leanTransform = Child(rig, "ANIM BODY BOT");
        visuals.tiltTransform = Child(rig, "ANIM BODY BOT/ANIM BODY TOP");
        visuals.legTwistTransform = Child(rig, "ANIM BOT");
        var chest = Child(rig, "ANIM BODY BOT/ANIM BODY TOP/code_body_top_up");
        chest.localPosition = Vector3.up * 1.2f;
        visuals.headSideTransform = Child(chest, "ANIM HEAD BOT");
        visuals.headLookAtTransform = Child(chest, "ANIM HEAD BOT/code_head_top");
        visuals.headLookAtTransform.localPosition = Vector3.up * 0.4f;
        Child(rig, "ANIM BODY BOT/Mesh Body").gameObject.AddComponent<SkinnedMeshRenderer>();
        visuals.playerEyes = visuals.gameObject.AddComponent<PlayerEyes>();

        var flashlight = Child(body.transform, "Flashlight").gameObject.AddComponent<FlashlightController>();
        flashlight.mesh = flashlight.gameObject.AddComponent<MeshRenderer>();
        flashlight.meshShadows = Child(flashlight.transform, "Shadows").gameObject.AddComponent<MeshRenderer>();
        flashlight.spotlight = flashlight.gameObject.AddComponent<Light>();
        flashlight.LightActive = true;
        avatar.flashlightController = flashlight;

        var voice = Child(body.transform, "Voice").gameObject;
        View(voice, player);
        voice.AddComponent<AudioSource>();
        avatar.voiceChat = voice.AddComponent<PlayerVoiceChat>();

        var mapTool = Child(root.transform, "Map Tool").gameObject.AddComponent<MapToolController>();
        mapTool.PlayerAvatar = avatar;
        mapTool.VisualTransform = Child(mapTool.transform, "Visuals");
        avatar.mapToolController = mapTool;

        body.SetActive(true);
        GameDirector.instance.PlayerList.Add(avatar);
        if (PhotonNetwork.InRoom) view.RPC(nameof(PlayerAvatar.AddToStatsManagerRPC), RpcTarget.All, player.NickName, player.UserId);
        return avatar;
    }

    /// <summary>A Whispral as the engine would build it from its prefab: the enemy under its parent, with its components
    /// and serialized fields; the Master adds it as a spawn point and spawns it.</summary>
    public static EnemyWhispral Whispral(Vector3 position)
    {
        var root = new GameObject("Enemy - Whispral");
        root.transform.position = position;
        var parent = root.AddComponent<EnemyParent>();
        var enemyObject = new GameObject("Enemy");
        enemyObject.SetActive(false);
        enemyObject.transform.SetParent(root.transform, false);
        View(enemyObject, null);
        var enemy = enemyObject.AddComponent<Enemy>();
        parent.Enemy = enemy;
        enemyObject.AddComponent<EnemyJump>();
        enemyObject.AddComponent<EnemyHealth>();
        var whispral = enemyObject.AddComponent<EnemyWhispral>();
        var anim = enemyObject.AddComponent<EnemyWhispralAnim>();
        Serialized(whispral, "anim", anim);
        Serialized(anim, "enemy", enemy);
        Serialized(anim, "enemyWhispral", whispral);
        Serialized(anim, "soundHurt", new Sound());
        Serialized(anim, "soundDeath", new Sound());
        Serialized(anim, "visuals", Child(enemyObject.transform, "Visuals").gameObject);
        Serialized(anim, "rigidBody", Child(enemyObject.transform, "Rigidbody").gameObject);
        EnemyDirector.instance.FirstSpawnPointAdd(parent);
        parent.Spawn();
        return whispral;
    }

    /// <summary>The child at the path of names, made where missing.</summary>
    public static Transform Child(Transform parent, string path)
    {
        foreach (var name in path.Split('/'))
        {
            var child = parent.Find(name) ?? new GameObject(name).transform;
            child.SetParent(parent, false);
            parent = child;
        }
        return parent;
    }

    private static PhotonView View(GameObject owner, Player player)
    {
        var view = owner.AddComponent<PhotonView>();
        view.ViewID = ++_viewIds;
        view.Owner = player;
        return view;
    }

    private static void Serialized(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(target, value);
}
