// Stand-in for Photon PUN 2 and its realtime client, whose servers cannot be reached here. The
// host creates and leaves a room, adds and removes players, changes the master client, reads the
// events sent and delivers other players' events through NetworkingClient.OnEvent.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static readonly List<(byte Code, object Content, ReceiverGroup Receivers)> SentEvents = new List<(byte, object, ReceiverGroup)>();
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer { get; } = new Player(1);
        public static Player MasterClient => CurrentRoom?.Master;
        public static bool IsMasterClient => MasterClient == LocalPlayer;
        public static Player[] PlayerList => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.ToArray();
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        /// <summary>
        /// Joins at once with the local player as master; PUN's CreateRoom only starts an
        /// asynchronous request.
        /// </summary>
        public static void CreateRoom(string roomName)
        {
            LocalPlayer.CustomProperties.Clear();
            CurrentRoom = new Room { Master = LocalPlayer };
            CurrentRoom.Players.Add(LocalPlayer);
        }

        public static void LeaveRoom() => CurrentRoom = null;

        public static void SetMasterClient(Player player) => CurrentRoom.Master = player;

        /// <summary>
        /// Only records the event in SentEvents and returns true; unlike PUN, nothing is sent and
        /// no connection or room is needed.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            SentEvents.Add((eventCode, eventContent, raiseEventOptions.Receivers));
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public readonly List<(string Method, RpcTarget Target, object[] Parameters)> Calls = new List<(string, RpcTarget, object[])>();
        public int ViewID;
        public Player Owner;

        /// <summary>
        /// Only records the call; unlike PUN, no method is invoked on any client.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters) => Calls.Add((methodName, target, parameters));
    }

    public enum RpcTarget { Others }

    public struct PhotonMessageInfo
    {
        public Player Sender;
    }
}

namespace Photon.Realtime
{
    public sealed class Room
    {
        public readonly List<Player> Players = new List<Player>();
        public Player Master;
    }

    public sealed class Player
    {
        public Player(int actorNumber) { ActorNumber = actorNumber; }

        public int ActorNumber { get; }
        public bool IsInactive { get; set; }
        public bool IsLocal => this == Pun.PhotonNetwork.LocalPlayer;
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties, WebFlags webFlags)
        {
            foreach (var pair in propertiesToSet)
                CustomProperties[pair.Key] = pair.Value;
            return true;
        }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public enum ReceiverGroup { Others, MasterClient }

    public class WebFlags
    {
    }
}

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}
