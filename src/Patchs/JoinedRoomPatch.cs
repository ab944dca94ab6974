/*
 * After NetworkConnect.OnJoinedRoom runs, hands control to LethalHallucinations.OnJoinedRoom and
 * does nothing else.
 */
using HarmonyLib;
using UnityEngine;
using NorveLin.Enemies.Whispral;

namespace NorveLin.Patchs
{
    [HarmonyPatch(typeof(NetworkConnect), "OnJoinedRoom")]
    internal static class JoinedRoomPatch
    {
        static void Postfix() => LethalHallucinations.OnJoinedRoom();
    }
}
