/*
 * Turns a clone of an imitated player's rig into a lifeless, fully visible body under the
 * Hallucination's Cube. TryCloneRig copies the source rig and records each spring's cosmetic type.
 * It then strips every component ShouldKeep rejects, sets up and colours the player materials,
 * forces renderers on and poses the bones. The flashlight and map tool clones hang on anchors
 * found by name inside that clone, so they need TryCloneRig's result first, and the anchor bones
 * must survive stripping. AttachRelay then hands the rig and the captured spring types to a relay
 * component on the animator.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Rendering;
using NorveLin.QuavavanFramework;
using Object = UnityEngine.Object;
using static System.FormattableString;

namespace NorveLin.Enemies.Whispral.Visuals;

/// <summary>
/// Dresses the Hallucination's <c>Cube</c> in a clone of an imitated player's <c>[RIG]</c>,
/// stripped of the behaviour scripts that would act on the game, and optionally hangs
/// copies of that player's flashlight and map tool on the clone's hand anchors.
/// </summary>
internal static class HallucinationVisualsClone {
    private static readonly QuavavanLogger LOG = QuavavanLogger.Create("HallucinationVisualsClone", true);
    /// <summary>
    /// Used both to find the source rig and to name the clone, so StripExistingRig can later find
    /// it with a direct-child lookup.
    /// </summary>
    private const string RigName = "[RIG]";
    private const string FlashlightAnchorName = "Flashlight Target Client";
    private const string MapToolAnchorName = "Map Tool Target Client";
    /// <summary>
    /// Same string as the anchor name: ForceStandingPose poses this bone, and TryCloneMapTool later
    /// parents the map tool copy under it.
    /// </summary>
    private const string MapToolAnchorBone = "Map Tool Target Client";

    /// <summary>
    /// Matched against the component's exact runtime type name, without namespace, so any type with
    /// one of these names is kept.
    /// </summary>
    private static readonly HashSet<string> KeepTypeNames = new() { "PlayerMaterial", "PlayerSpringImpulse" };

    /// <summary>
    /// Checked before the "Cosmetic" prefix rule in ShouldKeep, so these two types are destroyed
    /// while other Cosmetic-prefixed types such as CosmeticSprings survive.
    /// </summary>
    private static readonly HashSet<string> DestroyCosmeticTypeNames = new() { "Cosmetic", "CosmeticBlocked" };

    /// <summary>
    /// Local positions that ResetFlashlightInternals writes on these named nodes, together with
    /// identity rotation and unit scale; nodes absent from the clone are skipped.
    /// </summary>
    private static readonly (string Name, Vector3 Position)[] FlashlightNeutralNodes =
    {
        ("Back Away Offset", new Vector3(0f, 0f, -0.044f)),
        ("Back Away", new Vector3(0f, 0f, 0.044f)),
        ("Flashlight Sprint", Vector3.zero),
        ("Flashlight Hide", Vector3.zero),
        ("Flashlight Click", Vector3.zero)
    };

    /// <summary>
    /// Bones that ForceStandingPose sets to zero position, identity rotation and unit scale.
    /// </summary>
    private static readonly HashSet<string> IdentityResetBones = new()
    {
        "ANIM ARM L", "ANIM ARM R", "ANIM ARM R SCALE", "ANIM BODY BOT", "ANIM BODY TOP", "ANIM BOT",
        "ANIM HEAD BOT", "ANIM LEG L BOT", "ANIM LEG L TOP", "ANIM LEG R BOT", "ANIM LEG R TOP",
        "Cosmetic Parent - Head Bottom Mesh", "Player Spring Impulse - Body Bottom",
        "Player Spring Impulse - Body Top", "code_arm_l"
    };

    private static readonly HashSet<string> ActivateParents = new()
    {
        "Cosmetic Parent - Body Bottom Mesh", "Cosmetic Parent - Body Top Mesh"
    };

    /// <summary>
    /// Pose applied to the map tool anchor bone in ForceStandingPose in place of the identity
    /// reset.
    /// </summary>
    private static readonly Vector3 MapToolAnchorPos = new(0.007999987f, -0.084999986f, 0.4980001f);

    private static readonly Quaternion MapToolAnchorRot = new(-0.58078414f, -0.22498398f, 0.48120198f, 0.6168604f);

    /// <summary>
    /// Returns null, after a warning, when no transform named Cube exists anywhere under root,
    /// inactive ones included.
    /// </summary>
    public static Transform FindCube(Transform root) {
        var cube = FindChildByName(root, "Cube");
        if (cube == null) {
            LOG.Warning("FindCube: Cube transform not found under the Hallucination root");
        }

        return cube;
    }

    /// <summary>
    /// Searches root itself and every descendant, inactive ones included, and returns the first
    /// name match, so later duplicates are never reached; a null root gives null.
    /// </summary>
    public static Transform FindChildByName(Transform root, string name) {
        if (root == null) {
            return null;
        }

        foreach (var child in root.GetComponentsInChildren<Transform>(true)) {
            if (child.name == name) {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// Only components on the cube's own GameObject are filtered, not those on its children.
    /// </summary>
    public static void SanitizeCube(Transform cube) {
        if (cube == null) {
            return;
        }

        Strip(
            cube.GetComponents<Component>(),
            ShouldKeep);
    }

    /// <summary>
    /// DestroyImmediate removes the old rig at once, so a clone added in the same frame is not
    /// joined by a second child named [RIG].
    /// </summary>
    public static void StripExistingRig(Transform cube) {
        if (cube == null) {
            return;
        }

        var existing = cube.Find(RigName);
        if (existing != null) {
            Object.DestroyImmediate(existing.gameObject);
        }
    }

    public static bool TryCloneRig(
        PlayerAvatar imitatedPlayer,
        Transform cube,
        out GameObject cloneRig,
        out Dictionary<CosmeticSprings, SemiFunc.CosmeticType> springTypes)
    {
        // Both outs are set before any early return, so a failed call still yields an empty,
        // non-null dictionary.
        cloneRig = null;
        springTypes = new Dictionary<CosmeticSprings, SemiFunc.CosmeticType>();
        if (imitatedPlayer == null || cube == null) {
            LOG.Warning("TryCloneRig: imitatedPlayer or cube is null");
            return false;
        }

        var avatarVisuals = imitatedPlayer.playerAvatarVisuals;
        if (avatarVisuals == null) {
            LOG.Warning(Invariant($"TryCloneRig: imitatedPlayer {imitatedPlayer.playerName} has no playerAvatarVisuals"));
            return false;
        }

        var sourceRig = avatarVisuals.transform.Find(RigName);
        if (sourceRig == null) {
            LOG.Warning(Invariant($"TryCloneRig: source [RIG] not found under {imitatedPlayer.playerName}.playerAvatarVisuals"));
            return false;
        }

        var rig = Object.Instantiate(sourceRig.gameObject, cube);
        rig.name = RigName;
        // Resetting the local transform puts the clone at the Cube's origin whatever offset the
        // source rig had under its own parent.
        rig.transform.localPosition = Vector3.zero;
        rig.transform.localRotation = Quaternion.identity;
        rig.transform.localScale = Vector3.one;
        rig.SetActive(true);

        // Must run before Sanitize: Sanitize destroys the Cosmetic components whose type is read
        // here.
        springTypes = CaptureSpringTypes(rig);
        Sanitize(rig);
        // Setup runs on every PlayerMaterial before ApplyColors, which skips any whose material is
        // still null.
        OwnMaterials(rig);
        ApplyColors(rig, imitatedPlayer);
        NormalizeRendering(rig);
        ForceStandingPose(rig);
        cloneRig = rig;

        var renderers = cloneRig.GetComponentsInChildren<Renderer>(true).Length;
        LOG.Debug(Invariant($"Cloned [RIG] from {imitatedPlayer.playerName}: cubePos={cube.position}, ")
            + Invariant($"rigLocalPos={cloneRig.transform.localPosition}, cubeLossy={cube.lossyScale}, ")
            + Invariant($"rigLossy={cloneRig.transform.lossyScale}, renderers={renderers}, ")
            + Invariant($"lowPassAudio={CountLowPassAudio(cloneRig)}, isLocal={imitatedPlayer.isLocal}"));
        return true;
    }

    public static bool TryCloneFlashlight(PlayerAvatar imitatedPlayer, GameObject cloneRig) {
        if (imitatedPlayer == null || cloneRig == null) {
            return false;
        }

        var source = imitatedPlayer.flashlightController;
        if (source == null) {
            // Falls back to a search of the player's hierarchy, inactive objects included.
            source = imitatedPlayer.GetComponentInChildren<FlashlightController>(true);
        }

        if (source == null) {
            LOG.Warning(Invariant($"TryCloneFlashlight: no FlashlightController on {imitatedPlayer.playerName}"));
            return false;
        }

        var anchor = FindChildByName(cloneRig.transform, FlashlightAnchorName);
        if (anchor == null) {
            LOG.Warning("TryCloneFlashlight: anchor 'Flashlight Target Client' not found in clone rig (Player Spring Impulse - Arm Left peut-être strippé par Sanitize)");
            return false;
        }

        // The whole source GameObject is copied, then reduced to visuals by Strip below.
        var flashlight = Object.Instantiate(source.gameObject, anchor);
        flashlight.name = "Flashlight";
        flashlight.transform.localPosition = Vector3.zero;
        flashlight.transform.localRotation = Quaternion.identity;
        flashlight.transform.localScale = Vector3.one;

        // Mesh, shadow mesh, spotlight and halo are read before Strip, because Strip destroys the
        // FlashlightController and its fields become unreachable.
        var controller = flashlight.GetComponent<FlashlightController>();
        var mesh = controller != null ? controller.mesh : null;
        var meshShadows = controller != null ? controller.meshShadows : null;
        var spotlight = controller != null ? controller.spotlight : null;
        Behaviour halo = controller != null ? controller.halo : null;

        Strip(
            flashlight.GetComponentsInChildren<Component>(true),
            comp => comp is Transform || comp is MeshFilter || comp is MeshRenderer || comp is Light || comp == halo);

        if (mesh != null) {
            mesh.enabled = true;
        }

        if (meshShadows != null) {
            meshShadows.enabled = true;
        }

        if (spotlight != null) {
            spotlight.enabled = true;
        }

        if (halo != null) {
            halo.enabled = true;
        }

        // Runs after Strip, so only the surviving transforms are repositioned.
        ResetFlashlightInternals(flashlight);

        // NameToLayer returns -1 when no layer has that name; the clone then falls back to layer
        // 0.
        var layer = LayerMask.NameToLayer("PlayerVisuals");
        if (layer < 0) {
            layer = 0;
        }

        foreach (var t in flashlight.GetComponentsInChildren<Transform>(true)) {
            if (t != null) {
                t.gameObject.layer = layer;
            }
        }

        flashlight.SetActive(true);

        LOG.Debug(Invariant(
            $"Flashlight cloned under '{FlashlightAnchorName}' (renderers={flashlight.GetComponentsInChildren<Renderer>(true).Length})"));
        return true;
    }

    private static void ResetFlashlightInternals(GameObject clone) {
        foreach (var (name, position) in FlashlightNeutralNodes) {
            var node = FindChildByName(clone.transform, name);
            if (node == null) {
                continue;
            }

            node.localPosition = position;
            node.localRotation = Quaternion.identity;
            node.localScale = Vector3.one;
        }
    }

    public static bool TryCloneMapTool(PlayerAvatar imitatedPlayer, GameObject cloneRig, out GameObject clonedMapTool) {
        clonedMapTool = null;
        if (imitatedPlayer == null || cloneRig == null) {
            return false;
        }

        // Only direct children of the player's hierarchy root are searched.
        var source = imitatedPlayer.transform.root.Find("Map Tool");
        if (source == null) {
            LOG.Warning(imitatedPlayer.isLocal
                ? "TryCloneMapTool: " + imitatedPlayer.playerName +
                  " is the local player, whose map tool sits under the first-person camera: this Hallucination has none"
                : "TryCloneMapTool: 'Map Tool' not found under root of " + imitatedPlayer.playerName);
            return false;
        }

        var anchor = FindChildByName(cloneRig.transform, MapToolAnchorName);
        if (anchor == null) {
            LOG.Warning("TryCloneMapTool: anchor 'Map Tool Target Client' not found in clone rig (Player Spring Impulse - Arm Right peut-être strippé par Sanitize)");
            return false;
        }

        var mapTool = Object.Instantiate(source.gameObject, anchor);
        mapTool.name = "Map Tool";
        mapTool.transform.localPosition = Vector3.zero;
        mapTool.transform.localRotation = Quaternion.identity;
        mapTool.transform.localScale = Vector3.one;

        Strip(
            mapTool.GetComponentsInChildren<Component>(true),
            comp => comp is Transform || comp is MeshFilter || comp is MeshRenderer ||
                    comp is SkinnedMeshRenderer || comp is Light);

        // Renderers are enabled one by one, since the source may have had them switched off.
        foreach (var renderer in mapTool.GetComponentsInChildren<Renderer>(true)) {
            if (renderer != null) {
                renderer.enabled = true;
            }
        }

        var visuals = FindChildByName(mapTool.transform, "Visuals");
        if (visuals != null) {
            visuals.gameObject.SetActive(true);
        }

        // Only rotation and scale of the Hide node are reset; its local position is left as
        // copied.
        var hide = FindChildByName(mapTool.transform, "Hide");
        if (hide != null) {
            hide.localRotation = Quaternion.identity;
            hide.localScale = Vector3.one;
        }

        var layer = LayerMask.NameToLayer("PlayerVisuals");
        if (layer < 0) {
            layer = 0;
        }

        foreach (var t in mapTool.GetComponentsInChildren<Transform>(true)) {
            if (t != null) {
                t.gameObject.layer = layer;
            }
        }

        var renderers = mapTool.GetComponentsInChildren<Renderer>(true).Length;
        LOG.Debug(Invariant($"MapTool cloned under '{MapToolAnchorName}' (renderers={renderers}, ")
            + Invariant($"lowPassAudio={CountLowPassAudio(mapTool)}, visualsFound={visuals != null}, hideFound={hide != null})"));

        // Returned inactive; turning it on is left to the caller.
        mapTool.SetActive(false);
        clonedMapTool = mapTool;
        return true;
    }

    /// <summary>
    /// Does nothing for a null animator; the other arguments are passed to the relay's Initialize
    /// unchecked.
    /// </summary>
    public static void AttachRelay(
        Animator animator,
        Hallucination hallucination,
        GameObject cloneRig,
        Dictionary<CosmeticSprings, SemiFunc.CosmeticType> springTypes)
    {
        if (animator == null)
        {
            return;
        }

        var relay = animator.gameObject.AddComponent<HallucinationVisualsRelay>();
        relay.Initialize(hallucination, cloneRig, springTypes);
    }

    /// <summary>
    /// Maps every CosmeticSprings under each Cosmetic to that cosmetic's type; a spring nested
    /// under two cosmetics keeps the type of whichever is visited last, since the indexer
    /// overwrites.
    /// </summary>
    private static Dictionary<CosmeticSprings, SemiFunc.CosmeticType> CaptureSpringTypes(GameObject clone) {
        var springTypes = new Dictionary<CosmeticSprings, SemiFunc.CosmeticType>();
        foreach (var cosmetic in clone.GetComponentsInChildren<Cosmetic>(true)) {
            if (cosmetic == null) {
                continue;
            }

            var type = cosmetic.type;
            foreach (var spring in cosmetic.GetComponentsInChildren<CosmeticSprings>(true)) {
                if (spring != null) {
                    springTypes[spring] = type;
                }
            }
        }

        return springTypes;
    }

    private static void Sanitize(GameObject clone) =>
        Strip(clone.GetComponentsInChildren<Component>(true), ShouldKeep);

    /// <summary>
    /// Drops nulls and kept components, groups the rest by GameObject, and destroys each group with
    /// dependents before what they require. Unity refuses to remove a component that another
    /// component on the same object requires, so the wrong order would leave components behind.
    /// </summary>
    private static void Strip(Component[] components, System.Func<Component, bool> keep) {
        var groups = components
            .Where(comp => comp != null && !keep(comp))
            .GroupBy(comp => comp.gameObject);

        foreach (var group in groups) {
            foreach (var comp in StripOrder.DependentsFirst(group.ToList(), Requires)) {
                Object.DestroyImmediate(comp);
            }
        }
    }

    /// <summary>
    /// True when any RequireComponent on the dependent's type, inherited ones included, names a
    /// type that the candidate is or derives from; empty type slots are ignored.
    /// </summary>
    private static bool Requires(Component dependent, Component required) =>
        dependent.GetType().GetCustomAttributes(typeof(RequireComponent), true)
            .OfType<RequireComponent>()
            .SelectMany(rc => new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
            .Any(t => t != null && t.IsAssignableFrom(required.GetType()));

    /// <summary>
    /// Diagnostic count used only in debug logs: low-pass logic, low-pass filters and audio sources
    /// summed.
    /// </summary>
    private static int CountLowPassAudio(GameObject clone) =>
        clone.GetComponentsInChildren<AudioLowPassLogic>(true).Length
        + clone.GetComponentsInChildren<AudioLowPassFilter>(true).Length
        + clone.GetComponentsInChildren<AudioSource>(true).Length;

    /// <summary>
    /// Rules apply in order. A CosmeticSprings is not in the destroy set but has the Cosmetic
    /// prefix, so it is kept. A Cosmetic is destroyed. A PlayerMaterial is kept by the name set.
    /// Any other unlisted type is destroyed.
    /// </summary>
    private static bool ShouldKeep(Component comp)
    {
        if (comp is Transform || comp is Animator || comp is Renderer or MeshFilter ||
            comp is ParticleSystem || comp is Light || comp is IConstraint)
        {
            return true;
        }

        var typeName = comp.GetType().Name;
        if (DestroyCosmeticTypeNames.Contains(typeName))
        {
            return false;
        }

        if (typeName.StartsWith("Cosmetic"))
        {
            return true;
        }

        return KeepTypeNames.Contains(typeName);
    }

    private static void OwnMaterials(GameObject clone)
    {
        foreach (var pm in clone.GetComponentsInChildren<PlayerMaterial>(true))
        {
            pm.Setup();
        }
    }

    /// <summary>
    /// Returns quietly when the player's equipped colours or the global colour list are missing or
    /// empty.
    /// </summary>
    private static void ApplyColors(GameObject clone, PlayerAvatar imitatedPlayer)
    {
        var pc = imitatedPlayer.playerCosmetics;
        if (pc == null || pc.colorsEquipped == null)
        {
            return;
        }

        if (MetaManager.instance == null || MetaManager.instance.colors == null)
        {
            return;
        }

        int colorCount = MetaManager.instance.colors.Count;
        if (colorCount == 0)
        {
            return;
        }

        int idAlbedo = Shader.PropertyToID("_AlbedoColor");
        int idEmission = Shader.PropertyToID("_EmissionColor");
        int idFresnel = Shader.PropertyToID("_FresnelColor");
        var colors = pc.colorsEquipped;

        foreach (var pm in clone.GetComponentsInChildren<PlayerMaterial>(true))
        {
            if (pm.material == null)
            {
                continue;
            }

            // Two lookups, each bounds-checked. With cosmeticType 2, colorsEquipped {0, 5, 3} and
            // 4 global colours, colour index 3 is applied. Had colorsEquipped[2] been 7, that
            // material would be skipped.
            int typeIdx = (int)pm.cosmeticType;
            if (typeIdx < 0 || typeIdx >= colors.Length)
            {
                continue;
            }

            int colorIdx = colors[typeIdx];
            if (colorIdx < 0 || colorIdx >= colorCount)
            {
                continue;
            }

            pm.ColorSet(idAlbedo, idEmission, idFresnel, colorIdx);
        }
    }

    /// <summary>
    /// Names are compared exactly. The sphere and flat meshes, and the activated parents, continue
    /// past the bone resets, so they never get a pose change here.
    /// </summary>
    private static void ForceStandingPose(GameObject clone) {
        foreach (var t in clone.GetComponentsInChildren<Transform>(true)) {
            if (t == null) {
                continue;
            }

            switch (t.name) {
                case "Mesh Sphere":
                    t.gameObject.SetActive(true);
                    continue;
                case "Mesh Flat":
                    t.gameObject.SetActive(false);
                    continue;
            }

            if (ActivateParents.Contains(t.name)) {
                t.gameObject.SetActive(true);
                continue;
            }

            // The map tool anchor is tested before the identity set, so it always gets its fixed
            // pose.
            if (t.name == MapToolAnchorBone) {
                t.localPosition = MapToolAnchorPos;
                t.localRotation = MapToolAnchorRot;
                t.localScale = Vector3.one;
            } else if (IdentityResetBones.Contains(t.name)) {
                t.localPosition = Vector3.zero;
                t.localRotation = Quaternion.identity;
                t.localScale = Vector3.one;
            }
        }
    }

    /// <summary>
    /// Every renderer, inactive ones included, gets shadows on, is enabled and is moved to the
    /// PlayerVisuals layer, or to layer 0 if that layer is absent.
    /// </summary>
    private static void NormalizeRendering(GameObject clone) {
        var layer = LayerMask.NameToLayer("PlayerVisuals");
        if (layer < 0) {
            layer = 0;
        }

        foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true)) {
            if (renderer == null) {
                continue;
            }

            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.enabled = true;
            renderer.gameObject.layer = layer;
        }

        foreach (var skinned in clone.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
            if (skinned != null) {
                // Skinned meshes keep being skinned while their bounds are off screen.
                skinned.updateWhenOffscreen = true;
            }
        }
    }
}
