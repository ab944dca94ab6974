using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using NorveLin.QuavavanFramework;

namespace NorveLin.Enemies.Whispral;

// All imitation state of the Victim: one Imitation per other player, made by Begin and ended, which puts
// back everything the imitation hid, by End.
public sealed class Imitations : MonoBehaviourPunCallbacks
{
    // The component on the local PlayerAvatar.
    public static Imitations Local
        => PlayerAvatar.instance ? PlayerAvatar.instance.GetComponent<Imitations>() : null;

    private static readonly QuavavanLogger LOG = QuavavanLogger.Create<Imitations>();

    // GetFields on a component type builds a fresh array every call, and the set is fixed per type - so it
    // is built once per type and reused.
    private static readonly Dictionary<System.Type, System.Reflection.FieldInfo[]> SoundEmitterFields = new();

    // Spare scene-pass buffers, so walking the rig every frame allocates nothing in the steady state.
    private static readonly List<Renderer> RendererBuffer = new();
    private static readonly List<Light> LightBuffer = new();
    private static readonly List<AudioSource> AudioSourceBuffer = new();
    private static readonly List<Hallucination> SpeakerBuffer = new();

    // One other player the Victim imitates.
    private sealed class Imitation
    {
        public readonly List<(Light Light, int CullingMask)> HiddenLights = new();
        public readonly List<Renderer> HiddenRenderers = new();
        public readonly List<AudioSource> MutedSources = new();

        // Every sound emitter found under the Root, with the declaring type and field name it was found in.
        public readonly Dictionary<object, string> SoundEmitters = new();

        // The imitated player's MapToolController, hidden apart from the Root walk.
        public readonly MapToolController MapTool;

        // The Hallucination spawned for the imitated player.
        public Hallucination Hallucination;

        // The one parent every hidden piece of the imitated player is under.
        public readonly Transform Root;
        private readonly Transform _flashlight;
        private readonly Transform _rig;

        public Imitation(PlayerAvatar player, MapToolController mapTool)
        {
            MapTool = mapTool;

            Root = player.transform.parent ? player.transform.parent : player.transform;
            _rig = player.playerAvatarVisuals && player.playerAvatarVisuals.meshParent
                ? player.playerAvatarVisuals.meshParent.transform : null;
            _flashlight = player.flashlightController ? player.flashlightController.transform : null;
        }

        // A part of the rig, the flashlight or the MapToolController, which HideNewParts leaves alone.
        public bool IsCopiedByHallucination(Transform part)
            => (_rig && part.IsChildOf(_rig)) || (_flashlight && part.IsChildOf(_flashlight))
                || (MapTool && part.IsChildOf(MapTool.transform.parent));
    }

    private readonly Dictionary<PlayerAvatar, Imitation> _imitations = new();
    private PlayerAvatar _victim;
    private Coroutine _spawning;

    private const float SpawnRetryDelay = 1f;
    private const float SpawnRadiusMin = 5f;
    private const float SpawnRadiusMax = 15f;

    private void Awake()
    {
        _victim = GetComponent<PlayerAvatar>();
    }

    // Keeps the imitated players' flashlights and map tools hidden, and hides parts that appeared since the
    // last frame.
    private void LateUpdate()
    {
        foreach ((PlayerAvatar imitatedPlayer, Imitation imitation) in _imitations)
        {
            if (!imitatedPlayer)
                continue;
            FlashlightController flashlight = imitatedPlayer.flashlightController;

            if (flashlight
                && (flashlight.mesh.enabled || flashlight.meshShadows.enabled
                                            || flashlight.spotlight.enabled
                                            || (flashlight.halo && flashlight.halo.enabled)))
            {
                SetFlashlightVisible(imitatedPlayer, false);
            }

            MapToolController mapTool = imitation.MapTool;

            if (mapTool && mapTool.VisualTransform && mapTool.VisualTransform.gameObject.activeSelf)
                mapTool.VisualTransform.gameObject.SetActive(false);

            HideNewParts(imitatedPlayer, imitation);
        }
    }

    private void OnDestroy() => End();

    public void Begin()
    {
        var mapTools = FindObjectsOfType<MapToolController>(true);

        foreach (PlayerAvatar other in GameDirector.instance.PlayerList)
        {
            if (!other || other == _victim)
                continue;
            MapToolController mapTool = null;

            foreach (MapToolController candidate in mapTools)
            {
                if (candidate.PlayerAvatar == other)
                    mapTool = candidate;
            }
            var imitation = new Imitation(other, mapTool);
            CollectSoundEmitters(imitation);
            _imitations[other] = imitation;

            SetVisible(other, imitation, false);
            LOG.Debug($"{other.playerName} is imitated for {_victim.playerName}");
        }

        _spawning = StartCoroutine(SpawnHallucinations(new List<PlayerAvatar>(_imitations.Keys)));
    }

    // Stops any spawning still under way, then ends every imitation.
    public void End()
    {
        if (_spawning != null)
        {
            StopCoroutine(_spawning);
            _spawning = null;
        }

        foreach ((PlayerAvatar imitatedPlayer, Imitation imitation) in _imitations)
            EndImitation(imitatedPlayer, imitation);
        _imitations.Clear();
    }

    public override void OnPlayerLeftRoom(Player otherPlayer)
    {
        PlayerAvatar imitatedPlayer = SemiFunc.PlayerAvatarGetFromPhotonPlayer(otherPlayer);
        if (!imitatedPlayer || !_imitations.TryGetValue(imitatedPlayer, out Imitation imitation))
            return;

        LOG.Debug($"{imitatedPlayer.playerName} left the game");
        EndImitation(imitatedPlayer, imitation);
        _imitations.Remove(imitatedPlayer);
    }

    // Picks at random, among the spawned Hallucinations that are not stalking and whose player has a Voice
    // Sample, the one the mimicked voice plays from.
    public Hallucination PickMimicSpeaker()
    {
        int spawned = 0;
        SpeakerBuffer.Clear();

        foreach ((PlayerAvatar imitatedPlayer, Imitation imitation) in _imitations)
        {
            if (!imitatedPlayer || !imitation.Hallucination)
                continue;
            spawned++;

            if (imitation.Hallucination.IsStalkingBeforeFlee)
            {
                LOG.Debug($"Mimic for {_victim.playerName}: Hallucination "
                          + $"{imitation.Hallucination.GetInstanceID()} is Stalking, left out.");
                continue;
            }

            if (!NorveLin.VoiceBanks.HasVoiceSample(VoiceBankKeys.VoiceBankKey(imitatedPlayer)))
                continue;

            SpeakerBuffer.Add(imitation.Hallucination);
        }

        if (SpeakerBuffer.Count == 0)
        {
            LOG.Debug(spawned == 0
                ? $"Mimic for {_victim.playerName}: no spawned Hallucination, nothing plays."
                : $"Mimic for {_victim.playerName}: none of the {spawned} Hallucinations both has a Voice "
                  + $"Sample and is not Stalking, nothing plays.");
            return null;
        }

        Hallucination speaker = SpeakerBuffer[UnityEngine.Random.Range(0, SpeakerBuffer.Count)];
        LOG.Debug($"Mimic for {_victim.playerName}: {SpeakerBuffer.Count} of {spawned} Hallucinations have a "
                  + $"Voice Sample, picked Hallucination {speaker.GetInstanceID()} of "
                  + $"{speaker.ImitatedPlayer.playerName}.");
        return speaker;
    }

    public bool IsImitatedPlayer(PlayerAvatar player)
        => _imitations.ContainsKey(player);

    // A Transform counts when it lies under an imitated player's Root, any other emitter when it was
    // collected from one of their components.
    public bool IsImitatedPlayerSound(object emitter)
    {
        foreach ((PlayerAvatar imitatedPlayer, Imitation imitation) in _imitations)
        {
            if (!imitatedPlayer)
                continue;
            string name = null;
            if (emitter is Transform copiedPart)
            {
                if (copiedPart && copiedPart.IsChildOf(imitation.Root))
                    name = copiedPart.name;
            }
            else
            {
                imitation.SoundEmitters.TryGetValue(emitter, out name);
            }

            if (name != null)
            {
                LOG.Debug($"{name} of {imitatedPlayer.playerName} muted for {_victim.playerName}");
                return true;
            }
        }
        return false;
    }

    private void EndImitation(PlayerAvatar imitatedPlayer, Imitation imitation)
    {
        if (imitation.Hallucination)
            imitation.Hallucination.Remove();

        if (imitatedPlayer)
        {
            SetVisible(imitatedPlayer, imitation, true);
            LOG.Debug($"{imitatedPlayer.playerName} is no longer imitated for {_victim.playerName}");
        }
    }

    // One Hallucination per imitated player, spawned a frame after its position is found and retried every
    // SpawnRetryDelay seconds while it fails and the imitation lasts.
    private IEnumerator SpawnHallucinations(List<PlayerAvatar> imitatedPlayers)
    {
        foreach (PlayerAvatar imitatedPlayer in imitatedPlayers)
        {
            while (imitatedPlayer && _imitations.TryGetValue(imitatedPlayer, out Imitation imitation))
            {
                Vector3? spawnPosition = FindSpawnPosition();
                yield return null;

                // The imitation can end while this waits.
                if (!_imitations.ContainsKey(imitatedPlayer))
                    break;

                Hallucination spawned = spawnPosition is not { } position ? null : Hallucination.Create(imitatedPlayer, position);

                if (spawned)
                {
                    imitation.Hallucination = spawned;

                    float separation = Vector3.Distance(spawnPosition.Value, _victim.transform.position);
                    LOG.Debug($"Hallucination of {imitatedPlayer.playerName} spawned {separation:F1} m from the Victim");
                    break;
                }

                LOG.Warning($"Hallucination of {imitatedPlayer.playerName} failed to spawn, retrying");
                yield return new WaitForSeconds(SpawnRetryDelay);
            }
        }

        _spawning = null;
    }

    // A LevelPoint within the spawn radius of the Victim, or any LevelPoint when none is in that range.
    private Vector3? FindSpawnPosition()
    {
        Vector3 victimPosition = _victim.transform.position;
        LevelPoint spawnPoint = SemiFunc.LevelPointGet(victimPosition, SpawnRadiusMin, SpawnRadiusMax);

        if (!spawnPoint)
            spawnPoint = SemiFunc.LevelPointGet(victimPosition, 0f, 999f);

        if (!spawnPoint)
        {
            LOG.Warning("No LevelPoint found for a Hallucination spawn");
            return null;
        }
        return spawnPoint.transform.position;
    }

    private static void SetVisible(PlayerAvatar player, Imitation imitation, bool visible)
    {
        if (player.playerAvatarVisuals && player.playerAvatarVisuals.meshParent)
            player.playerAvatarVisuals.meshParent.SetActive(visible);

        if (player.worldSpaceUIPlayerName)
            player.worldSpaceUIPlayerName.gameObject.SetActive(visible);

        SetFlashlightVisible(player, visible);

        // The MapToolController sits outside the Root every other piece above is under.
        MapToolController mapTool = imitation.MapTool;

        if (mapTool && mapTool.VisualTransform)
            mapTool.VisualTransform.gameObject.SetActive(visible);

        if (visible)
        {
            RestoreParts(player, imitation);
            return;
        }

        HideNewParts(player, imitation);
    }

    // Every non-null Sound or Materials.MaterialTrigger field of the components under the Root, named by its
    // declaring type and field name.
    private static void CollectSoundEmitters(Imitation imitation)
    {
        foreach (MonoBehaviour instance in imitation.Root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (!instance)
                continue;

            foreach (System.Reflection.FieldInfo field in SoundEmitterFieldsOf(instance.GetType()))
            {
                object emitter = field.GetValue(instance);

                if (emitter != null)
                    imitation.SoundEmitters[emitter] = field.DeclaringType.Name + "." + field.Name;
            }
        }
    }

    // Every field of the component's inheritance chain up to MonoBehaviour that is a Sound or a
    // Materials.MaterialTrigger - GetFields with DeclaredOnly reports only the fields declared directly on
    // the type it is handed, so the chain is walked type by type - cached per type.
    private static System.Reflection.FieldInfo[] SoundEmitterFieldsOf(System.Type type)
    {
        if (SoundEmitterFields.TryGetValue(type, out var fields))
            return fields;

        var found = new List<System.Reflection.FieldInfo>();

        for (var current = type; current != null && current != typeof(MonoBehaviour); current = current.BaseType)
        {
            foreach (System.Reflection.FieldInfo field in current.GetFields(System.Reflection.BindingFlags.DeclaredOnly
                         | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic
                         | System.Reflection.BindingFlags.Public))
            {
                if (field.FieldType != typeof(Sound) && field.FieldType != typeof(Materials.MaterialTrigger))
                    continue;
                found.Add(field);
            }
        }
        return SoundEmitterFields[type] = found.ToArray();
    }

    // Hides every renderer and light and mutes every audio source not yet hidden or muted, leaving alone the
    // parts the Victim's Hallucination copies.
    private static void HideNewParts(PlayerAvatar player, Imitation imitation)
    {
        if (!imitation.Root)
            return;
        var rendererCount = 0;
        var lightCount = 0;

        imitation.Root.GetComponentsInChildren(true, RendererBuffer);

        foreach (Renderer renderer in RendererBuffer)
        {
            if (renderer.forceRenderingOff || imitation.IsCopiedByHallucination(renderer.transform))
                continue;
            renderer.forceRenderingOff = true;
            imitation.HiddenRenderers.Add(renderer);
            rendererCount++;
        }

        imitation.Root.GetComponentsInChildren(true, LightBuffer);

        foreach (Light lightComponent in LightBuffer)
        {
            if (lightComponent.cullingMask == 0 || imitation.IsCopiedByHallucination(lightComponent.transform))
                continue;
            imitation.HiddenLights.Add((lightComponent, lightComponent.cullingMask));
            lightComponent.cullingMask = 0;
            lightCount++;
        }

        int sources = MuteNewSources(imitation, imitation.Root);

        if (player.voiceChat)
            sources += MuteNewSources(imitation, player.voiceChat.transform);

        if (rendererCount + lightCount + sources > 0)
        {
            LOG.Debug($"{player.playerName}: {rendererCount} renderers and {lightCount} lights hidden, "
                      + $"{sources} audio sources muted");
        }
    }

    private static int MuteNewSources(Imitation imitation, Transform root)
    {
        var count = 0;
        root.GetComponentsInChildren(true, AudioSourceBuffer);

        foreach (AudioSource source in AudioSourceBuffer)
        {
            if (source.mute)
                continue;
            source.mute = true;
            imitation.MutedSources.Add(source);
            count++;
        }
        return count;
    }

    // Only what the imitation itself changed flips back.
    private static void RestoreParts(PlayerAvatar player, Imitation imitation)
    {
        foreach (Renderer renderer in imitation.HiddenRenderers)
        {
            if (renderer)
                renderer.forceRenderingOff = false;
        }

        foreach ((Light lightComponent, int cullingMask) in imitation.HiddenLights)
        {
            if (lightComponent)
                lightComponent.cullingMask = cullingMask;
        }

        foreach (AudioSource source in imitation.MutedSources)
        {
            if (source)
                source.mute = false;
        }

        LOG.Debug($"{player.playerName}: {imitation.HiddenRenderers.Count} renderers, "
                  + $"{imitation.HiddenLights.Count} lights and {imitation.MutedSources.Count} audio sources "
                  + "restored");
        imitation.HiddenRenderers.Clear();
        imitation.HiddenLights.Clear();
        imitation.MutedSources.Clear();
    }

    private static void SetFlashlightVisible(PlayerAvatar player, bool visible)
    {
        FlashlightController controller = player.flashlightController;

        if (!controller)
            return;
        bool equipped = visible && controller.currentState != default;
        bool lit      = visible && controller.LightActive;

        controller.mesh.enabled        = equipped;
        controller.meshShadows.enabled = equipped;
        controller.spotlight.enabled   = lit;

        if (controller.halo)
            controller.halo.enabled = lit;
    }
}
