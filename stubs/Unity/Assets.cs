/*
 * Stand-in for Unity's engine asset bundles (UnityEngine). The bundle is a blank placeholder: a text
 * file listing asset paths one a line. It gives a blank GameObject named after each .prefab and a
 * silent clip named after each .wav. Requests are done at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public sealed partial class AssetBundle : Object
    {
        private const int SilentClipFrequency = 44100;
        private const int SilentClipSeconds = 3;

        private readonly List<(string Path, Object Asset)> _assets = new();

        private AssetBundle() { }

        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary) => Load(Encoding.UTF8.GetString(binary));

        /// <summary>A missing file gives no bundle.</summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) =>
            File.Exists(path) ? Load(File.ReadAllText(path)) : new AssetBundleCreateRequest { isDone = true };

        private static AssetBundleCreateRequest Load(string listing)
        {
            var bundle = new AssetBundle();
            foreach (var line in listing.Split('\n'))
            {
                string path = line.Trim(), name = Path.GetFileNameWithoutExtension(path);
                Object asset = Path.GetExtension(path).ToLowerInvariant() switch
                {
                    ".prefab" => GameObject.CreateAsset(name),
                    ".wav" => AudioClip.Create(name, SilentClipSeconds * SilentClipFrequency, 1, SilentClipFrequency, false),
                    _ => null
                };
                if (asset != null) bundle._assets.Add((path, asset));
            }
            return new AssetBundleCreateRequest { assetBundle = bundle, isDone = true };
        }

        /// <summary>The first asset of type T whose name or path is the given one, in any case.</summary>
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object =>
            Request(_assets.Where(a => a.Asset is T && (Same(a.Asset.name, name) || Same(a.Path, name))).Take(1));

        public AssetBundleRequest LoadAllAssetsAsync<T>() where T : Object => Request(_assets.Where(a => a.Asset is T));

        /// <summary>The assets' paths, in lower case.</summary>
        public string[] GetAllAssetNames() => _assets.Select(a => a.Path.ToLowerInvariant()).ToArray();

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static AssetBundleRequest Request(IEnumerable<(string Path, Object Asset)> found) =>
            new() { allAssets = found.Select(a => a.Asset).ToArray(), isDone = true };
    }

    public sealed partial class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public sealed partial class AssetBundleRequest : AsyncOperation
    {
        public Object asset => allAssets.FirstOrDefault();
        public Object[] allAssets { get; internal set; }
    }
}
