/*
 * Attaches a Whispral VoiceSampleSharing component to every PlayerAvatar just after its Awake, but
 * only while Photon is connected and ready. For the locally owned avatar it also logs the nickname
 * and whether this client is master.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using Photon.Voice;
using UnityEngine.EventSystems;
using NorveLin.Enemies.Whispral;
using NorveLin.QuavavanFramework;
using Object = UnityEngine.Object;

namespace NorveLin.Patchs
{
    /// <summary>
    /// Adds Voice Sample sharing to every PlayerAvatar once connected.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatar), "Awake")]
    class PlayerAvatarPatch
    {
        private static readonly QuavavanLogger LOG = QuavavanLogger.Create<PlayerAvatarPatch>(false);

        private static void Postfix(PlayerAvatar __instance)
        {
            // An avatar that wakes before the connection is ready gets no sharing component from
            // this patch.
            if(!PhotonNetwork.IsConnectedAndReady)
                return;
            if(__instance.photonView.IsMine)
            {
                LOG.Info(
                $"Local player {PhotonNetwork.LocalPlayer.NickName}, " +
                $"Master: {PhotonNetwork.IsMasterClient}");
            }

            // Local and remote avatars alike receive the component; only the log above depends on
            // ownership.
            __instance.gameObject.AddComponent<VoiceSampleSharing>();
            LOG.Debug($"Voice Sample sharing added to PlayerAvatar: {__instance.name}");

        }
    }
}
