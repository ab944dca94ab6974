/*
 * Checks VoiceBanks against a real temporary folder: samples are WAV files in a folder named from
 * the Steam id, or the nickname when the id is "0" or empty; saves trim to the newest within a cap
 * read on every save; only .wav counts; nickname banks move once; names are sanitized.
 */
using System;
using System.IO;
using System.Linq;
using NorveLin.Enemies.Whispral;
using Xunit;

namespace Tests.Rules;

public sealed class VoiceBanksTests : IDisposable
{
    /// <summary>
    /// A fresh random folder under the system temp path; xUnit makes a new instance per test, so
    /// each test has its own and Dispose deletes it.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "voicebanks-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Read through the delegate passed to VoiceBanks, so changing it mid-test changes the cap for
    /// the next Save.
    /// </summary>
    int _cap = 2;

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    static VoiceSample Sample(float value) => new(new[] { value }, 8000);

    /// <summary>
    /// Each saved sample holds one value, so the sorted first values tell which samples the folder
    /// holds.
    /// </summary>
    float[] Bank(string folder) => Directory.GetFiles(Path.Combine(_root, folder))
        .Select(f => WavCodec.Decode(File.ReadAllBytes(f)).Samples[0]).OrderBy(v => v).ToArray();

    [Fact]
    public void SaveKeepsTheNewestUpToTheCapReadOnEverySave()
    {
        var banks = new VoiceBanks(_root, () => _cap);
        var player = new PlayerKey("765", "Bob");
        Assert.False(banks.HasVoiceSample(player));
        Assert.Null(banks.PickRandom(player));
        foreach (var v in new[] { 0.25f, 0.5f, 0.75f }) banks.Save(player, Sample(v));
        // With cap 2 the oldest, 0.25, is dropped on the third save.
        Assert.Equal(new[] { 0.5f, 0.75f }, Bank("steam_765"));
        _cap = 1;
        // The lowered cap applies to this save and trims the bank to the newest sample alone.
        banks.Save(player, Sample(0.125f));
        Assert.Equal(new[] { 0.125f }, Bank("steam_765"));
        Assert.Equal(0.125f, banks.PickRandom(player).Samples[0]);
        Assert.True(banks.HasVoiceSample(player));
    }

    [Fact]
    public void OnlyWavFilesAreSamples()
    {
        var banks = new VoiceBanks(_root, () => _cap);
        Directory.CreateDirectory(Path.Combine(_root, "steam_1"));
        File.WriteAllText(Path.Combine(_root, "steam_1", "notes.txt"), "x");
        Assert.False(banks.HasVoiceSample(new PlayerKey("1", "Ann")));
        Assert.Null(banks.PickRandom(new PlayerKey("1", "Ann")));
    }

    [Fact]
    public void MigrationMovesTheNicknameBankToTheSteamIdOnce()
    {
        var banks = new VoiceBanks(_root, () => _cap);
        var steam = new PlayerKey("765", "Bob");
        Assert.Null(banks.MigrateLegacyBank(steam));
        banks.Save(new PlayerKey("0", "Bob"), Sample(0.25f));
        // Ids "0" and "" both save under the nickname folder, player_Bob.
        banks.Save(new PlayerKey("", "Bob"), Sample(0.5f));
        Assert.Equal(new[] { 0.25f, 0.5f }, Bank("player_Bob"));
        Assert.Null(banks.MigrateLegacyBank(new PlayerKey(null, "Bob")));
        banks.Save(steam, Sample(0.75f));
        // Migration returns 2, matching the two legacy files; with cap 2 the merged bank keeps the
        // newest, 0.5 and 0.75, and 0.25 goes.
        Assert.Equal(2, banks.MigrateLegacyBank(steam));
        Assert.False(Directory.Exists(Path.Combine(_root, "player_Bob")));
        Assert.Equal(new[] { 0.5f, 0.75f }, Bank("steam_765"));
        // A second migration finds nothing to move.
        Assert.Null(banks.MigrateLegacyBank(steam));
    }

    [Fact]
    public void FolderNamesAreSanitized()
    {
        var banks = new VoiceBanks(_root, () => _cap);
        banks.Save(new PlayerKey("0", "a/b:c*"), Sample(0.5f));
        banks.Save(new PlayerKey("..", "x"), Sample(0.5f));
        // Nickname characters a filesystem refuses become underscores, and an id of ".." falls
        // back to steam_unknown.
        Assert.Equal(new[] { "player_a_b_c_", "steam_unknown" },
            Directory.GetDirectories(_root).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
    }
}
