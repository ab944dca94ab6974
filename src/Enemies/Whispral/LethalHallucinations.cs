/*
 * Reports whether Lethal Hallucinations are on, and publishes the Master client's local setting.
 * Init makes the Master republish whenever its setting changes. OnJoinedRoom publishes if this
 * client is the Master; any other client only logs the value it reads.
 */
using Photon.Pun;
using Photon.Realtime;
using NorveLin.QuavavanFramework;

namespace NorveLin.Enemies.Whispral;

// The Master client's setting decides Lethal Hallucinations for the whole room, published as a room
// property; outside a room the local setting applies.
internal static class LethalHallucinations
{
    private static readonly QuavavanLogger LOG = QuavavanLogger.Create("LethalHallucinations");

    private const string RoomPropertyKey = "NorveLin.LethalHallucinations";

    public static bool IsOn
    {
        get
        {
            Room room = PhotonNetwork.CurrentRoom;

            // Only a stored false turns the feature off, so a missing key counts as on: a room
            // where the Master has not yet published reads true.
            return room == null ? NorveLin.ConfigLethalHallucinations.Value
                : room.CustomProperties[RoomPropertyKey] is not false;
        }
    }

    // The value in effect, next to the local setting.
    public static string Summary => $"{OnOff(IsOn)} as the Master set it, local value "
        + $"{OnOff(NorveLin.ConfigLethalHallucinations.Value)}";

    public static void Init()
    {
        NorveLin.ConfigLethalHallucinations.SettingChanged +=
            (_, _) => PublishIfMaster("its setting changed");
    }

    public static void OnJoinedRoom()
    {
        if (PhotonNetwork.IsMasterClient)
        {
            PublishIfMaster("it joined the room");
            return;
        }
        LOG.Debug($"Lethal Hallucinations read on joining the room: {Summary}");
    }

    private static void PublishIfMaster(string reason)
    {
        // Other clients, and play outside a room, never write the property, so their local setting
        // changes nothing in the room.
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            return;
        bool on = NorveLin.ConfigLethalHallucinations.Value;

        SemiFunc.SetCurrentRoomProperty(RoomPropertyKey, on);
        LOG.Debug($"The Master publishes Lethal Hallucinations {OnOff(on)}: {reason}");
    }

    private static string OnOff(bool value) => value ? "on" : "off";
}
