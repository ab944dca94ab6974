/*
 * Writes a debug line naming each EnemyParent passed to EnemyDirector.FirstSpawnPointAdd. The
 * Harmony prefix returns nothing, so the game method always runs unchanged afterwards.
 */
using HarmonyLib;
using NorveLin.QuavavanFramework;

namespace NorveLin.Patchs
{
    [HarmonyPatch(typeof(EnemyDirector), "FirstSpawnPointAdd")]
    public class EnemyLoggerPatch
    {
        [HarmonyPrefix]
        private static void Prefix(EnemyParent _enemyParent)
        {
            LOG.Debug($"EnemyDirector.FirstSpawnPointAdd: {_enemyParent} added as first spawn point.");
        }


        private static readonly QuavavanLogger LOG = QuavavanLogger.Create<EnemyLoggerPatch>(false);
    }
}
