/*
 * Stores each player's voice samples as WAV files in a per-player folder under one root, keyed by
 * Steam ID when available and by nickname otherwise. Save encodes and writes a new file, then
 * trims the bank to the configured size; PickRandom decodes one file at random; MigrateLegacyBank
 * folds a nickname bank into the Steam ID bank. Every file operation runs under one lock. File
 * names are zero-padded capture times, so ordinal name order lists a bank oldest first, which both
 * trimming and merging rely on.
 */
using System;
using System.IO;
using System.Linq;
using NorveLin.QuavavanFramework.Utils;

namespace NorveLin.Enemies.Whispral
{
    /// <summary>
    /// Keeps each player's recorded voice samples, one folder per player, for the enemies that imitate them
    /// later.
    ///
    /// Concurrent writes may race for the same file name, so samples are always written to a not-yet-existing
    /// file name and the folders are locked for the whole operation.
    ///
    /// The folder is named after the player's Steam ID where there is one, which links a sample to its
    /// player for good where a nickname's link lasts only until the nickname changes.
    /// </summary>
    public sealed class VoiceBanks
    {
        /// <summary>
        /// Called on every trim, rather than stored once as a number.
        /// </summary>
        private Func<int> _samplesPerPlayer;
        // Every player's bank lives under one of two prefixes, so a sample saved under a Steam ID can never
        // share a folder with one saved under a nickname that happens to match it.
        private const string SteamIdPrefix = "steam_";
        private const string NicknamePrefix = "player_";
        private const string SamplePattern = "*.wav";

        // Guards the folders, which both the game thread and the recorder thread read and write.
        private readonly object _lock;

        /// <summary>
        /// Which file a random sample is picked from. Random itself isn't thread-safe, so it too is only
        /// touched while holding _lock.
        /// </summary>
        private readonly Random _random;

        /// <summary>
        /// Where the banks live, and how many samples each player is kept — read each time a bank is capped,
        /// so it can be changed while running.
        /// </summary>
        public VoiceBanks(string rootFolder, Func<int> samplesPerPlayer)
        {
            _samplesPerPlayer = samplesPerPlayer;
            _lock = new object();
            _random = new Random();
            RootFolder = rootFolder;
        }

        /// <summary>Where every player's bank lives, one sub-folder per player.</summary>
        public string RootFolder { get; }

        /// <summary>Saves a sample to the player's bank, deleting the oldest samples past the configured cap.</summary>
        public void Save(PlayerKey player, VoiceSample sample)
        {
            // Encoding happens before the lock is taken, so only the file work is serialized.
            byte[] bytes = WavCodec.Encode(sample);
            lock (_lock)
            {
                string folder = BankFolder(player);
                Directory.CreateDirectory(folder);
                // The name comes from the current UTC time, bumped past any name already taken, so
                // a save never overwrites an earlier sample.
                File.WriteAllBytes(FreeSamplePath(folder, DateTime.UtcNow), bytes);
                // Trimming right after the write keeps the bank no larger than the cap after every
                // save.
                Cap(folder);
            }
        }

        /// <summary>Whether the player has at least one saved sample to imitate.</summary>
        public bool HasVoiceSample(PlayerKey player)
        {
            lock (_lock)
            {
                string folder = BankFolder(player);
                // Only .wav files count; other files in the folder don't make a sample.
                return Directory.Exists(folder) && Directory.EnumerateFiles(folder, SamplePattern).Any();
            }
        }

        /// <summary>
        /// Picks a random sample from the player's bank, for a whisper voice to replay, or null if the player
        /// has no saved sample.
        /// </summary>
        public VoiceSample PickRandom(PlayerKey player)
        {
            lock (_lock)
            {
                string[] files = SampleFiles(BankFolder(player));
                // An empty or missing folder gives null without touching the random generator.
                return files.Length == 0
                    ? null
                    : WavCodec.Decode(File.ReadAllBytes(files[_random.Next(files.Length)]));
            }
        }

        /// <summary>
        /// Moves a bank saved under the player's nickname into the one their Steam ID names, and returns how
        /// many samples the Steam ID's bank then holds — or null if there's nothing to move: no Steam ID, or
        /// no bank under the nickname.
        ///
        /// The nickname's folder is deleted once its samples have been moved.
        /// </summary>
        public int? MigrateLegacyBank(PlayerKey player)
        {
            // Without a Steam ID, BankFolder would be the nickname folder itself, so there is
            // nowhere to move to.
            if (player.SteamId is null) return null;
            lock (_lock)
            {
                string from = NicknameFolder(player);
                if (!Directory.Exists(from)) return null;

                string to = BankFolder(player);
                Directory.CreateDirectory(to);
                foreach (string file in SampleFiles(from))
                    File.Move(file, FreeSamplePath(to, File.GetLastWriteTimeUtc(file)));
                // Recursive, so anything else left in the nickname folder goes with it.
                Directory.Delete(from, recursive: true);
                Cap(to);
                return SampleFiles(to).Length;
            }
        }

        /// <summary>
        /// Deletes the folder's oldest samples past the configured amount, so the player is always imitated
        /// on roughly their most recent voice.
        /// </summary>
        private void Cap(string folder)
        {
            string[] files = SampleFiles(folder);
            // files is oldest first. With 7 files and a cap of 5, count starts at 2 and deletes
            // files[1] then files[0], the two oldest. A cap at or above the file count deletes
            // nothing.
            for (int count = files.Length - _samplesPerPlayer(); count > 0; count--)
            {
                File.Delete(files[count - 1]);
            }
        }

        /// <summary>
        /// Where the player's samples live: under the Steam ID when the player has one, else under the
        /// nickname.
        /// </summary>
        private string BankFolder(PlayerKey player)
        {
            // The two prefixes keep a Steam ID bank and a nickname bank apart, even when the
            // sanitized names match.
            if (player.SteamId is { } steamId)
                return Path.Combine(RootFolder, SteamIdPrefix + FileSystemSanitizer.Sanitize(steamId, "unknown"));
            return NicknameFolder(player);
        }

        /// <summary>Where the player's samples live when banked by nickname.</summary>
        private string NicknameFolder(PlayerKey player) =>
            Path.Combine(RootFolder, NicknamePrefix + FileSystemSanitizer.Sanitize(player.Nickname, "unknown"));

        /// <summary>
        /// The first not-yet-existing file name at or after the given UTC time, in a fixed-width name: the
        /// sorted list of files is what decides which samples count as the player's most recent voice, and a
        /// bank only holds a handful of files per player, so a plain scan is all this needs.
        /// </summary>
        private static string FreeSamplePath(string folder, DateTime savedAtUtc)
        {
            long ticks = savedAtUtc.Ticks;
            while (true)
            {
                // D18 zero-pads the tick count so names share one width and ordinal order matches
                // time order. On a collision the tick is bumped by one, a 100-nanosecond step,
                // until a free name is found.
                string path = Path.Combine(folder, $"sample_{ticks:D18}.wav");
                if (!File.Exists(path)) return path;
                ticks++;
            }
        }

        /// <summary>
        /// The folder's sample files, oldest first. Ordinal (ASCII) order puts captures from an earlier
        /// (older) moment before later ones, and is the same on every platform and locale.
        /// </summary>
        private static string[] SampleFiles(string folder)
        {
            // A missing folder reads as empty, so callers need no existence check.
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, SamplePattern).OrderBy(file => file, StringComparer.Ordinal).ToArray()
                : Array.Empty<string>();
        }
    }

    /// <summary>Identifies the player a voice bank belongs to.</summary>
    public readonly struct PlayerKey
    {
        /// <summary>
        /// An empty Steam ID or "0" is treated as none, so such players aren't all banked in the same folder.
        /// </summary>
        public PlayerKey(string steamId, string nickname)
        {
            // A null nickname becomes empty, so ToString and the nickname folder never see null.
            SteamId = string.IsNullOrEmpty(steamId) || steamId == "0" ? null : steamId;
            Nickname = nickname ?? "";
        }

        /// <summary>The player's Steam ID, or null for a player without a usable one.</summary>
        public string SteamId { get; }

        /// <summary>The player's nickname.</summary>
        public string Nickname { get; }

        /// <summary>The player as a log line shows them.</summary>
        public override string ToString() =>
            SteamId is null ? Nickname + " (no Steam ID)" : Nickname + " (Steam ID " + SteamId + ")";
    }
    
    internal static class VoiceBankKeys
    {
        /// <summary>
        /// Built from the avatar's steamID and playerName, so the constructor's Steam ID rules
        /// apply here too.
        /// </summary>
        public static PlayerKey VoiceBankKey(this PlayerAvatar player) => new(player.steamID, player.playerName);
    }
}
