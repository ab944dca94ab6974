/*
 * When PlayerAvatar.AddToStatsManagerRPC completes, builds the avatar's Voice Bank key and asks
 * VoiceBanks.MigrateLegacyBank to fold any nickname-keyed bank into the Steam ID one, then logs
 * the outcome.
 */
using System;
using HarmonyLib;
using NorveLin.Enemies.Whispral;
using NorveLin.QuavavanFramework;

namespace NorveLin.Patchs
{
    /// <summary>
    /// Migrates a same-nickname Voice Bank when a PlayerAvatar is announced.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatar), "AddToStatsManagerRPC")]
    class VoiceBankMigrationPatch
    {
        private static readonly QuavavanLogger LOG = QuavavanLogger.Create<VoiceBankMigrationPatch>(false);

        private static void Postfix(PlayerAvatar __instance)
        {
            PlayerKey key = VoiceBankKeys.VoiceBankKey(__instance);
            try
            {
                // A null count means there was no legacy bank to migrate; otherwise the count is
                // the number of Voice Samples after the merge.
                int? sampleCount = NorveLin.VoiceBanks.MigrateLegacyBank(key);
                LOG.Debug(sampleCount is null
                    ? $"No legacy Voice Bank to migrate for {key}."
                    : $"Legacy Voice Bank of nickname {key.Nickname} migrated to Steam ID {key.SteamId}: {sampleCount} Voice Samples after merge.");
            }
            catch (Exception exception)
            {
                // An exception from the migration or the log call is reported as a warning and
                // swallowed, so it never escapes into the game's RPC handling.
                LOG.Warning($"Could not migrate the legacy Voice Bank of {key}: {exception.Message}");
            }
        }
    }
}
