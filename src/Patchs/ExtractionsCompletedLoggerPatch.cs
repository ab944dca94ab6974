/*
 * After RoundDirector.ExtractionCompletedAllRPC runs, writes a debug line when the round's
 * allExtractionPointsCompleted flag is set. The game method itself is left untouched.
 */
using HarmonyLib;
using NorveLin.QuavavanFramework;

namespace NorveLin.Patchs
{
    [HarmonyPatch(typeof(RoundDirector), "ExtractionCompletedAllRPC")]
    public class ExtractionsCompletedLoggerPatch
    {
        [HarmonyPostfix]
        private static void Postfix(RoundDirector __instance)
        {
            // As a postfix, this reads the flag after the game method has run, so it sees the
            // value that call left behind.
            if (__instance.allExtractionPointsCompleted)
            {
                LOG.Debug("RoundDirector: every extraction point is completed, the end-of-level rule now moves every enemy.");
            }
        }


        private static readonly QuavavanLogger LOG = QuavavanLogger.Create<ExtractionsCompletedLoggerPatch>(false);
    }
}
