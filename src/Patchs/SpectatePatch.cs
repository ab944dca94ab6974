/*
 * After PlayerAvatar.SetSpectate runs, logs at debug level whether the CameraAim target and the
 * CameraZoom override are active. Both singletons are read directly, so they must exist when
 * spectating starts.
 */
using HarmonyLib;
using UnityEngine;
using NorveLin.QuavavanFramework;

namespace NorveLin.Patchs
{
    [HarmonyPatch(typeof(PlayerAvatar), "SetSpectate")]
    internal static class SpectatePatch
    {
        private static void Postfix()
        {
            LOG.Debug($"Spectate starts: camera aim override {(CameraAim.Instance.AimTargetActive ? "on" : "off")}, " +
                $"zoom override {(CameraZoom.Instance.OverrideActive ? "on" : "off")}");
        }

        static readonly QuavavanLogger LOG = QuavavanLogger.Create("SpectatePatch", false);
    }
}
