/*
 * Stops selected PlayerAvatar methods from running on avatars that HallucinationBody.BlocksCall
 * picks out, using Harmony prefixes that return the negation of that check. A Harmony prefix that
 * returns false skips the original method. A blocked avatar therefore runs none of the game's
 * Awake, Start, OnDestroy, Footstep or stance-change code, while every other avatar runs them as
 * usual. Each prefix passes its method's name, so BlocksCall can decide per method.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using NorveLin.Enemies.Whispral;

namespace NorveLin.Patchs
{
    [HarmonyPatch]
    internal static class FakePlayerAvatarPatch
    {
        /// <summary>
        /// Blocking Awake and Start together means none of the game's own initialisation for that
        /// avatar takes place.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerAvatar), "Awake")]
        static bool Awake_Prefix(PlayerAvatar __instance)
        {
            return !HallucinationBody.BlocksCall(__instance, "Awake");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerAvatar), "Start")]
        static bool Start_Prefix(PlayerAvatar __instance)
        {
            return !HallucinationBody.BlocksCall(__instance, "Start");
        }

        /// <summary>
        /// Skipping OnDestroy also skips the game's cleanup for a blocked avatar when its object is
        /// destroyed.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerAvatar), "OnDestroy")]
        static bool OnDestroy_Prefix(PlayerAvatar __instance)
        {
            return !HallucinationBody.BlocksCall(__instance, "OnDestroy");
        }

        /// <summary>
        /// Footstep and the four stance transitions below are blocked the same way, so the game's
        /// footstep and crouch or crawl handling never runs for a blocked avatar.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerAvatar), "Footstep")]
        static bool Footstep_Prefix(PlayerAvatar __instance)
        {
            return !HallucinationBody.BlocksCall(__instance, "Footstep");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerAvatar), "StandToCrouch")]
        static bool StandToCrouch_Prefix(PlayerAvatar __instance)
        {
            return !HallucinationBody.BlocksCall(__instance, "StandToCrouch");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerAvatar), "CrouchToStand")]
        static bool CrouchToStand_Prefix(PlayerAvatar __instance)
        {
            return !HallucinationBody.BlocksCall(__instance, "CrouchToStand");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerAvatar), "CrouchToCrawl")]
        static bool CrouchToCrawl_Prefix(PlayerAvatar __instance)
        {
            return !HallucinationBody.BlocksCall(__instance, "CrouchToCrawl");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerAvatar), "CrawlToCrouch")]
        static bool CrawlToCrouch_Prefix(PlayerAvatar __instance)
        {
            return !HallucinationBody.BlocksCall(__instance, "CrawlToCrouch");
        }
    }
}
