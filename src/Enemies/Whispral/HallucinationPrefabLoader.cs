/*
 * Loads one asset bundle per process and exposes the hallucination prefab and Whisper sound clips
 * from it. PreloadAsync runs as a Unity coroutine: it tries a bundle embedded in the assembly,
 * falls back to a file found by FindBundlePath, then loads the clips and finally the prefab.
 * IsLoading and LoadCompleted are shared by all callers, so a second caller waits for the first
 * load instead of starting another. Every exit path goes through FinishLoading, which marks the
 * load done even on failure, so later calls never retry and only report IsAvailable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using NorveLin.QuavavanFramework;

namespace NorveLin.Enemies.Whispral;

/// <summary>
/// Loads and manages the Hallucination prefab
/// </summary>
public static class HallucinationPrefabLoader
{
    private static readonly QuavavanLogger LOG = QuavavanLogger.Create(nameof(HallucinationPrefabLoader));

    /// The Whisper* clips from the prefab bundle. Empty until PreloadAsync has loaded them.
    public static AudioClip[] WhisperSounds { get; private set; } = Array.Empty<AudioClip>();

    const string BundleFileName = "norvelin_prefabs";
    const string PrefabName = "MyDroid";
    const string EmbeddedBundleResourceName = "NorveLin.Resources.norvelin_prefabs";
    const string WhisperSoundPrefix = "Whisper";

    public static GameObject Prefab { get; private set; }
    public static bool IsAvailable => Prefab != null;
    public static bool IsLoading { get; private set; }
    public static bool LoadCompleted { get; private set; }

    private static AssetBundle _bundle;

    public static IEnumerator PreloadAsync(Action<bool> onComplete = null)
    {
        // Re-entry guard: a caller arriving during or after a load gets no load of its own.
        if (LoadCompleted || IsLoading)
        {
            // Yields one frame at a time until the running load calls FinishLoading.
            while (IsLoading)
                yield return null;
            // Reports IsAvailable, not the first load's result, so a late caller learns only
            // whether the prefab exists.
            onComplete?.Invoke(IsAvailable);
            yield break;
        }

        // Set before the first yield, so another PreloadAsync started in the same frame takes the
        // waiting path.
        IsLoading = true;
        LOG.Debug("Starting async preload of Hallucination prefab...");

        // First try loading from embedded resource (DLL-embedded bundle)
        bool embeddedLoaded = false;
        using (var stream = typeof(HallucinationPrefabLoader).Assembly.GetManifestResourceStream(EmbeddedBundleResourceName))
        {
            if (stream != null)
            {
                LOG.Debug("Found embedded AssetBundle resource, loading from DLL...");

                // Read the bundle from the embedded resource
                using (var memoryStream = new MemoryStream())
                {
                    // LoadFromMemoryAsync needs a byte array, so the whole resource is copied into
                    // memory first.
                    stream.CopyTo(memoryStream);
                    byte[] bundleData = memoryStream.ToArray();

                    var bundleRequest = AssetBundle.LoadFromMemoryAsync(bundleData);
                    // The resource and memory streams stay open across this yield, because it sits
                    // inside both using blocks.
                    yield return bundleRequest;

                    _bundle = bundleRequest.assetBundle;
                    if (_bundle != null)
                    {
                        LOG.Debug("AssetBundle loaded successfully from embedded resource");
                        embeddedLoaded = true;
                    }
                    else
                    {
                        LOG.Warning("Failed to load AssetBundle from embedded resource, falling back to file...");
                    }
                }
            }
            else
            {
                LOG.Debug("No embedded AssetBundle found, falling back to file...");
            }
        }

        // Fall back to file-based loading if embedded loading failed
        if (!embeddedLoaded)
        {
            // Null or empty here means no directory search found a file named exactly
            // BundleFileName.
            string bundlePath = FindBundlePath();
            if (string.IsNullOrEmpty(bundlePath))
            {
                LOG.Warning("NorveLin AssetBundle not found - Hallucinations disabled");
                FinishLoading(false, onComplete);
                yield break;
            }

            var bundleRequest = AssetBundle.LoadFromFileAsync(bundlePath);
            yield return bundleRequest;
            _bundle = bundleRequest.assetBundle;

            if (_bundle == null)
            {
                LOG.Error($"Failed to load AssetBundle from {bundlePath}");
                FinishLoading(false, onComplete);
                yield break;
            }

            LOG.Debug($"AssetBundle loaded from file: {bundlePath}");
        }

        // Load sounds (any AudioClip starting with "Whisper")
        var soundsRequest = _bundle.LoadAllAssetsAsync<AudioClip>();
        yield return soundsRequest;

        var sounds = new List<AudioClip>();
        foreach (var asset in soundsRequest.allAssets)
        {
            // The prefix test is case-sensitive: a clip named "WhisperA" is kept and "whisperA" is
            // skipped.
            if (asset is AudioClip clip && clip.name.StartsWith(WhisperSoundPrefix))
                sounds.Add(clip);
        }

        WhisperSounds = sounds.ToArray();
        LOG.Info($"{WhisperSounds.Length} Whisper sounds loaded from the bundle");

        // Request the specific prefab asset directly
        var assetRequest = _bundle.LoadAssetAsync<GameObject>(PrefabName);
        yield return assetRequest;

        if (assetRequest.asset != null)
        {
            Prefab = assetRequest.asset as GameObject;
            LOG.Info("Hallucination prefab loaded directly from bundle");
            FinishLoading(true, onComplete);
        }
        else
        {
            // If direct asset loading fails, try to get all asset names to find the correct one
            string[] allAssetNames = _bundle.GetAllAssetNames();
            LOG.Debug($"Bundle contains {allAssetNames.Length} assets");

            // Try to find the asset by name matching
            foreach (string assetName in allAssetNames)
            {
                // Both sides are lowercased, so a path such as "assets/x/mydroid.prefab" matches
                // "MyDroid". The first match that loads wins, and a match that loads as null moves
                // on to the next name.
                if (assetName.ToLower().Contains(PrefabName.ToLower()) && assetName.EndsWith(".prefab"))
                {
                    var prefabRequest = _bundle.LoadAssetAsync<GameObject>(assetName);
                    yield return prefabRequest;

                    if (prefabRequest.asset != null)
                    {
                        Prefab = prefabRequest.asset as GameObject;
                        LOG.Info($"Hallucination prefab loaded from: {assetName}");
                        FinishLoading(true, onComplete);
                        yield break;
                    }
                }
            }

            // Final fallback
            LOG.Error("Failed to load Hallucination prefab from bundle - all methods exhausted");
            FinishLoading(false, onComplete);
        }
    }

    /// <summary>
    /// LoadCompleted becomes true on failure too, which is what stops later PreloadAsync calls from
    /// trying again.
    /// </summary>
    private static void FinishLoading(bool success, Action<bool> onComplete)
    {
        IsLoading = false;
        LoadCompleted = true;
        onComplete?.Invoke(success);
    }

    /// <summary>
    /// Searches four places in order and returns the first hit: the parent of the assembly's
    /// directory, the assembly's own directory, BepInEx/plugins under the game root, and the whole
    /// game root. Each search is recursive and matches the exact file name. When one place holds
    /// several copies, the one returned is whichever Directory.GetFiles lists first.
    /// </summary>
    private static string FindBundlePath()
    {
        string assemblyLocation = Assembly.GetExecutingAssembly().Location;
        if (!string.IsNullOrEmpty(assemblyLocation))
        {
            string pluginDirectory = Path.GetDirectoryName(assemblyLocation);
            if (!string.IsNullOrEmpty(pluginDirectory))
            {
                // Check the plugins directory for the bundle
                // The bundle might be at the root of plugins or anywhere in the plugins tree
                string pluginsRoot = Path.GetDirectoryName(pluginDirectory);
                // Path.GetDirectoryName returns null at a drive root, hence the null check before
                // the search.
                if (pluginsRoot != null && Directory.Exists(pluginsRoot))
                {
                    string[] bundlesInPlugins = Directory.GetFiles(pluginsRoot, BundleFileName, SearchOption.AllDirectories);
                    if (bundlesInPlugins.Length > 0)
                    {
                        return bundlesInPlugins[0];
                    }
                }

                // Check immediate directories
                string[] bundlesInDir = Directory.GetFiles(pluginDirectory, BundleFileName, SearchOption.AllDirectories);
                if (bundlesInDir.Length > 0)
                {
                    return bundlesInDir[0];
                }
            }
        }

        // Check game directories
        string gameDataDir = Path.Combine(Application.dataPath, "..", "BepInEx", "plugins");
        if (Directory.Exists(gameDataDir))
        {
            string[] bundles = Directory.GetFiles(gameDataDir, BundleFileName, SearchOption.AllDirectories);
            if (bundles.Length > 0)
            {
                return bundles[0];
            }
        }

        // Final root directory check
        string rootDir = Path.Combine(Application.dataPath, "..");
        if (Directory.Exists(rootDir))
        {
            string[] bundles = Directory.GetFiles(rootDir, BundleFileName, SearchOption.AllDirectories);
            if (bundles.Length > 0)
            {
                return bundles[0];
            }
        }

        // No match anywhere; PreloadAsync treats this as missing and finishes without a prefab.
        return null;
    }
}
