// The game's part of the host, on the stand-ins in stubs/: the scene of a level, the players' avatars and the
// Whispral, built as the game and its engine would build them from their prefabs (prefabs are not written
// here). Used by the example and by the job tests.
using System;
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
        MetaManager.instance.colors.AddRange(new[] { new Color(0.9f, 0.2f, 0.2f), new Color(0.2f, 0.7f, 0.3f),
            new Color(0.2f, 0.4f, 0.9f), new Color(0.9f, 0.8f, 0.2f) });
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
        Child(prefab, "Rigidbody");
    }

    /// <summary>A player's avatar as the game builds it: the avatar under a Root beside the map tool, both under the
    /// player's top object; its visuals with a rig (bones, hand anchors, eyes, eyelids, a cosmetic piece and a colored
    /// material), another part, a flashlight and a voice; then announced to every client by AddToStatsManagerRPC.</summary>
    public static PlayerAvatar Avatar(Player player, Vector3 position)
    {
        var top = new GameObject($"Player {player.NickName}");
        top.transform.position = position;
        var body = new GameObject("PlayerAvatar");
        body.SetActive(false);
        body.transform.SetParent(Child(top.transform, "Root"), false);
        var view = View(body, player);
        var avatar = body.AddComponent<PlayerAvatar>();
        avatar.playerName = player.NickName;
        avatar.photonView = view;
        avatar.playerHealth = body.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;
        avatar.playerCosmetics = body.AddComponent<PlayerCosmetics>();
        avatar.playerCosmetics.colorsEquipped = new int[7];
        Array.Fill(avatar.playerCosmetics.colorsEquipped, player.ActorNumber % MetaManager.instance.colors.Count);

        var visuals = Child(body.transform, "Visuals").gameObject.AddComponent<PlayerAvatarVisuals>();
        avatar.playerAvatarVisuals = visuals;
        visuals.playerAvatar = avatar;
        var other = Child(visuals.transform, "Mesh").gameObject;
        other.AddComponent<MeshRenderer>();
        other.AddComponent<Light>();
        var rig = Child(visuals.transform, "[RIG]");
        visuals.meshParent = rig.gameObject;
        visuals.leanTransform = Child(rig, "ANIM BODY BOT");
        visuals.tiltTransform = Child(rig, "ANIM BODY BOT/ANIM BODY TOP");
        visuals.legTwistTransform = Child(rig, "ANIM BOT");
        var chest = Child(rig, "ANIM BODY BOT/ANIM BODY TOP/code_body_top_up");
        chest.localPosition = Vector3.up * 1.2f;
        visuals.headSideTransform = Child(chest, "ANIM HEAD BOT");
        visuals.headLookAtTransform = Child(chest, "ANIM HEAD BOT/code_head_top");
        visuals.headLookAtTransform.localPosition = Vector3.up * 0.4f;
        var mesh = Child(rig, "ANIM BODY BOT/Mesh Body").gameObject;
        mesh.AddComponent<SkinnedMeshRenderer>();
        var material = mesh.AddComponent<PlayerMaterial>();
        material.material = new Material { name = "Player Body" };
        material.cosmeticType = SemiFunc.CosmeticType.BodyTop;
        var rightArm = visuals.gameObject.AddComponent<PlayerAvatarRightArm>();
        rightArm.rightArmTransform = Child(chest, "ANIM ARM R");
        rightArm.mapPose = new Vector3(-60f, 0f, 0f);
        rightArm.poseSpeed = 4f;
        Child(rightArm.rightArmTransform, "Map Tool Target Client");
        var leftArm = visuals.gameObject.AddComponent<PlayerAvatarLeftArm>();
        leftArm.leftArmTransform = Child(chest, "ANIM ARM L");
        leftArm.flashlightPose = new Vector3(-30f, 0f, 0f);
        leftArm.poseSpeed = 4f;
        Child(leftArm.leftArmTransform, "Flashlight Target Client");
        visuals.playerEyes = visuals.gameObject.AddComponent<PlayerEyes>();
        visuals.playerEyes.eyeLeft = Child(visuals.headLookAtTransform, "eye_left");
        visuals.playerEyes.eyeRight = Child(visuals.headLookAtTransform, "eye_right");
        visuals.playerEyes.targetIdle = Child(visuals.headLookAtTransform, "eye_target_idle");
        visuals.playerEyes.targetIdle.localPosition = Vector3.forward * 2f;
        foreach (var side in new[] { "EYELIDS LEFT", "EYELIDS RIGHT" })
        {
            Child(visuals.headLookAtTransform, $"{side}/eyelids_scale/eyelid_upper_rotation/eyelid_upper");
            Child(visuals.headLookAtTransform, $"{side}/eyelids_scale/eyelid_lower");
        }
        var cosmetic = Child(visuals.headLookAtTransform, "Cosmetic Hat").gameObject.AddComponent<Cosmetic>();
        Child(cosmetic.transform, "Springs").gameObject.AddComponent<CosmeticSprings>();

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

        var mapTool = Child(top.transform, "Map Tool/Controller").gameObject.AddComponent<MapToolController>();
        mapTool.PlayerAvatar = avatar;
        mapTool.VisualTransform = Child(mapTool.transform, "Visuals");
        mapTool.VisualTransform.gameObject.AddComponent<MeshRenderer>();
        Child(mapTool.VisualTransform, "Player Look Target");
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
