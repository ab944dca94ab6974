/*
 * The plug-in BepInEx loads. Awake binds the settings, creates the voice recorder and the Voice
 * Banks that the rest of the mod reaches through the static members here, applies every Harmony
 * patch of the assembly, and starts loading the Hallucination prefab in the background.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using NorveLin.Enemies.Whispral;
using NorveLin.QuavavanFramework;
using Vad;

namespace NorveLin
{
    [BepInPlugin(GUID, PluginName, Version)]
    public sealed class NorveLin : BaseUnityPlugin
    {
        public const string GUID = "NorveLin";
        public const string PluginName = "NorveLin";
        public const string Version = "1.0.0";

        private static readonly QuavavanLogger LOG = QuavavanLogger.Create<NorveLin>();

        private static ConfigEntry<float> _shareDelayMin;
        private static ConfigEntry<float> _shareDelayMax;
        private static ConfigEntry<int> _samplesPerPlayer;

        /// <summary>The local setting; in a room, the Master's value is the one in effect.</summary>
        public static ConfigEntry<bool> ConfigLethalHallucinations { get; private set; }

        public static ConfigEntry<float> ConfigAudioMinDuration { get; private set; }
        public static ConfigEntry<bool> ConfigVoiceFilterEnabled { get; private set; }
        public static ConfigEntry<float> ConfigVoiceVolume { get; private set; }

        /// <summary>Seconds between two capture requests, read from the settings at every request.</summary>
        public static (float Min, float Max) ShareDelay => (_shareDelayMin.Value, _shareDelayMax.Value);

        public static VoiceRecorder VoiceRecorder { get; private set; }
        public static VoiceBanks VoiceBanks { get; private set; }

        /// <summary>The voice-activity detection a Capture must pass, reporting how many frames held speech.</summary>
        public static SpeechCheck SpeechCheck { get; } = EnergyVad.Check;

        private void Awake()
        {
            ConfigLethalHallucinations = Config.Bind("General", "LethalHallucinations", true,
                "Whether a lunging Hallucination can kill. The Master's setting applies to the whole room.");
            ConfigAudioMinDuration = Config.Bind("Voice", "AudioMinDuration", 1f,
                "Shortest capture, in seconds, kept as a Voice Sample.");
            ConfigVoiceFilterEnabled = Config.Bind("Voice", "VoiceFilterEnabled", true,
                "Whether a Hallucination's voice may be pitched or distorted.");
            ConfigVoiceVolume = Config.Bind("Voice", "VoiceVolume", 1f, "Volume of a Hallucination's voice.");
            _shareDelayMin = Config.Bind("Voice", "ShareDelayMin", 15f, "Fewest seconds between two captures.");
            _shareDelayMax = Config.Bind("Voice", "ShareDelayMax", 45f, "Most seconds between two captures.");
            _samplesPerPlayer = Config.Bind("Voice", "SamplesPerPlayer", 20,
                "Voice Samples kept per player; the oldest go first.");

            VoiceRecorder = new VoiceRecorder(QuavavanLogger.Create<VoiceRecorder>().Debug);
            // The cap is read at every save, so a change applies without a restart.
            VoiceBanks = new VoiceBanks(Path.Combine(Paths.ConfigPath, "VoiceBanks"), () => _samplesPerPlayer.Value);
            LOG.Info($"{PluginName} {Version} created: Lethal Hallucinations {ConfigLethalHallucinations.Value}, "
                + $"min capture {ConfigAudioMinDuration.Value} s, voice filter {ConfigVoiceFilterEnabled.Value}, "
                + $"voice volume {ConfigVoiceVolume.Value}, captures every {ShareDelay.Min}-{ShareDelay.Max} s, "
                + $"{_samplesPerPlayer.Value} Voice Samples per player in {VoiceBanks.RootFolder}");

            // PatchAll takes every class marked [HarmonyPatch] and throws if one fails, so once it returns
            // each marked class is applied.
            var assembly = typeof(NorveLin).Assembly;
            new Harmony(GUID).PatchAll(assembly);
            foreach (var patchClass in assembly.GetTypes().Where(type => type.IsDefined(typeof(HarmonyPatch), false)))
                LOG.Debug($"Harmony patch {patchClass.Name} applied");

            LethalHallucinations.Init();
            StartCoroutine(HallucinationPrefabLoader.PreloadAsync());
        }
    }
}
