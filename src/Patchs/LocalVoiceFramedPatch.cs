/*
 * Before Photon Voice pushes each outgoing frame of short samples, copies it into VoiceRecorder.
 * The copy is tagged with the local talking flag and with the sample rate and channel count
 * resolved from the encoder and the frame length.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine.SceneManagement;
using HarmonyLib;
using Photon.Voice;
using UnityEngine;
using NorveLin.Enemies.Whispral;

namespace NorveLin.Patchs
{
    [HarmonyPatch(typeof(LocalVoiceFramed<short>), "PushDataAsync")]
    class LocalVoiceFramedPatch
    {
        private static void Prefix(short[] buf, LocalVoiceFramed<short> __instance)
        {
            PlayerVoiceChat voiceChat = PlayerVoiceChat.instance;
            // No frame is recorded until a PlayerVoiceChat instance exists.
            if (voiceChat is null)
                return;

            (int sampleRate, int channels) = VoiceFormatResolver.Resolve(__instance, buf.Length);
            NorveLin.VoiceRecorder.PushFrame(voiceChat.isTalking, buf, sampleRate, channels);
        }
    }
}
