/*
 * Stand-in for Photon PUN (Photon.Pun, Photon.Realtime): one local client in a room whose state the host
 * sets through the StandIn calls on PhotonNetwork. An RPC to All runs at once on this client; one to Others
 * goes to StandInOutbox for the host to read; PhotonView.ReceiveRpc hands in an RPC from another player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    /// <summary>A player in the room, as the host made them.</summary>
    public partial class Player
    {
        public Player(int actorNumber, string nickName, string userId)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            UserId = userId;
        }

        public int ActorNumber { get; }
        public string NickName { get; set; }
        public string UserId { get; }
    }

    /// <summary>The room: its players, its Master and its custom properties (a missing key reads null).</summary>
    public partial class Room
    {
        public Room(string name) => Name = name;

        public string Name { get; }
        public int MasterClientId { get; set; }
        public Dictionary<int, Player> Players { get; } = new();
        public Hashtable CustomProperties { get; } = new();

        public void SetCustomProperties(Hashtable properties)
        {
            foreach (DictionaryEntry entry in properties)
                CustomProperties[entry.Key] = entry.Value;
        }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others
    }

    /// <summary>Marks a method that an RPC may call.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    /// <summary>Who sent an RPC, appended as last argument when the method takes it.</summary>
    public partial struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender) => Sender = sender;

        public Player Sender { get; }
    }

    /// <summary>An RPC this client sent for other clients, waiting in the outbox for the host.</summary>
    public readonly struct StandInRpc
    {
        public StandInRpc(PhotonView view, string method, RpcTarget target, object[] args)
        {
            View = view;
            Method = method;
            Target = target;
            Args = args;
        }

        public PhotonView View { get; }
        public string Method { get; }
        public RpcTarget Target { get; }
        public object[] Args { get; }
    }

    public static partial class PhotonNetwork
    {
        public static Player LocalPlayer { get; private set; }
        public static Room CurrentRoom { get; private set; }
        public static bool IsConnectedAndReady { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : Array.Empty<Player>();

        /// <summary>The RPCs sent to other clients, oldest first; the host reads and clears it.</summary>
        public static readonly List<StandInRpc> StandInOutbox = new();

        /// <summary>Stand-in: the local client connects as the given player.</summary>
        public static void StandInConnect(Player local)
        {
            LocalPlayer = local;
            IsConnectedAndReady = true;
        }

        /// <summary>Stand-in: the local client joins the room (its first player becomes the Master), then
        /// every live callback hears OnJoinedRoom.</summary>
        public static void StandInJoinRoom(Room room)
        {
            CurrentRoom = room;
            if (room.Players.Count == 0) room.MasterClientId = LocalPlayer.ActorNumber;
            room.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            foreach (var callbacks in LiveCallbacks()) callbacks.OnJoinedRoom();
        }

        /// <summary>Stand-in: another player is in the room.</summary>
        public static void StandInAddPlayer(Player player) => CurrentRoom.Players[player.ActorNumber] = player;

        /// <summary>Stand-in: a player leaves the room; every live callback hears OnPlayerLeftRoom.</summary>
        public static void StandInRemovePlayer(Player player)
        {
            CurrentRoom.Players.Remove(player.ActorNumber);
            foreach (var callbacks in LiveCallbacks()) callbacks.OnPlayerLeftRoom(player);
        }

        private static IEnumerable<MonoBehaviourPunCallbacks> LiveCallbacks() =>
            UnityEngine.Object.FindObjectsOfType<MonoBehaviourPunCallbacks>().Where(c => c.enabled);

        /// <summary>Stand-in: the local client leaves the room and disconnects (tests).</summary>
        public static void StandInDisconnect()
        {
            CurrentRoom = null;
            LocalPlayer = null;
            IsConnectedAndReady = false;
            StandInOutbox.Clear();
        }
    }

    /// <summary>The network identity of an object: its View ID and owner, and the RPCs sent through it.</summary>
    public partial class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }

        /// <summary>The owning player; a view without one belongs to the room, which the Master runs.</summary>
        public Player Owner { get; set; }

        public bool IsMine => Owner == null ? !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient : Owner == PhotonNetwork.LocalPlayer;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.All)
                ReceiveRpc(PhotonNetwork.LocalPlayer, methodName, parameters);
            else
                PhotonNetwork.StandInOutbox.Add(new StandInRpc(this, methodName, target, parameters));
        }

        /// <summary>Stand-in: runs the [PunRPC] method of that name on this view's object, as sent by sender.</summary>
        public void ReceiveRpc(Player sender, string methodName, params object[] parameters)
        {
            foreach (var component in GetComponents<MonoBehaviour>())
            {
                var method = component.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.GetCustomAttribute<PunRPC>() != null);
                if (method == null) continue;
                var arguments = method.GetParameters().Length == parameters.Length + 1
                    ? parameters.Append(new PhotonMessageInfo(sender)).ToArray()
                    : parameters;
                try
                {
                    method.Invoke(component, arguments);
                }
                catch (TargetInvocationException exception)
                {
                    ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                }
            }
        }
    }

    /// <summary>A MonoBehaviour that hears the room's callbacks while it is live.</summary>
    public partial class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public virtual void OnJoinedRoom() { }

        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
    }
}
