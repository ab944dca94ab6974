/*
 * Silences the sounds of a player that Imitations.Local reports as imitated, and holds up that
 * player's severed-head awareness timer. Material impulses and slides are skipped outright by
 * prefixes. The Sound.Play overloads are allowed to run, and the AudioSource they return is muted
 * afterwards. Every check goes through Imitations.Local and does nothing when it is null, so
 * without a local Imitations component the game behaves unchanged.
 */
using HarmonyLib;
using UnityEngine;
using NorveLin.Enemies.Whispral;

namespace NorveLin.Patchs
{
    /// <summary>
    /// Hides an imitated player's sounds and holds its severed head's
    /// awareness timer.
    /// </summary>
    [HarmonyPatch]
    internal static class ImitationsPatch
    {
        /// <summary>
        /// The floor for the head's seenCooldownTimer, in the same units as that timer.
        /// </summary>
        private const float SeenCooldownHold = 1f;

        /// <summary>
        /// Footsteps and slides of an imitated player are skipped before they play.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Materials), nameof(Materials.Impulse))]
        static bool Impulse_Prefix(Materials.MaterialTrigger materialTrigger) =>
            !IsImitatedPlayerSound(materialTrigger);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Materials), nameof(Materials.Slide))]
        static bool Slide_Prefix(Materials.MaterialTrigger materialTrigger) =>
            !IsImitatedPlayerSound(materialTrigger);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Materials), nameof(Materials.SlideLoop))]
        static bool SlideLoop_Prefix(Materials.MaterialTrigger materialTrigger) =>
            !IsImitatedPlayerSound(materialTrigger);

        /// <summary>
        /// This overload has no follow target, so the Sound itself is the emitter that gets tested.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Sound), nameof(Sound.Play), new[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) })]
        static void Play_Postfix(Sound __instance, AudioSource __result) =>
            MuteIfImitated(__instance, __result, __instance);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Sound), nameof(Sound.Play), new[] { typeof(Transform), typeof(float), typeof(float), typeof(float), typeof(float) })]
        static void PlayFollowing_Postfix(Sound __instance, AudioSource __result, Transform followTarget) =>
            MuteIfImitated(__instance, __result, followTarget);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Sound), nameof(Sound.Play), new[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) })]
        static void PlayFollowingAtContact_Postfix(Sound __instance, AudioSource __result, Transform followTarget) =>
            MuteIfImitated(__instance, __result, followTarget);

        /// <summary>
        /// Keeps the awareness timer of an imitated player's severed head at
        /// least at <see cref="SeenCooldownHold"/>.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerDeathHead), "Update")]
        static void DeathHeadUpdate_Prefix(PlayerDeathHead __instance, ref float ___seenCooldownTimer)
        {
            // Returns early when the timer is already at or above the floor, or when the head has
            // no avatar. For example, an imitated player's head at 0.4 is raised to 1 before the
            // original Update runs, while a value of 2.5 is left alone.
            if (___seenCooldownTimer >= SeenCooldownHold || !__instance.playerAvatar)
            {
                return;
            }

            Imitations imitations = Imitations.Local;
            if (imitations && imitations.IsImitatedPlayer(__instance.playerAvatar))
            {
                ___seenCooldownTimer = SeenCooldownHold;
            }
        }

        /// <summary>
        /// Mutes only an AudioSource that was returned and is not already muted, and only when
        /// sound.Source is unset. Because this runs after Play, the clip still plays, only
        /// silently.
        /// </summary>
        private static void MuteIfImitated(Sound sound, AudioSource played, object emitter)
        {
            if (played && !played.mute && !sound.Source
                && IsImitatedPlayerSound(emitter))
            {
                played.mute = true;
            }
        }

        /// <summary>
        /// Unity's bool conversion treats a destroyed Imitations like null, so this yields false
        /// until a live local instance exists.
        /// </summary>
        static bool IsImitatedPlayerSound(object emitter)
        {
            Imitations imitations = Imitations.Local;
            return imitations && imitations.IsImitatedPlayerSound(emitter);
        }
    }
}
