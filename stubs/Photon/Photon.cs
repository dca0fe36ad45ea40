// Stand-in for Photon PUN and its game server. No message leaves this process: the room is the
// one the host sits the local player in, RaiseEvent keeps each sent event for the host to read,
// and the host hands incoming events to NetworkingClient.OnEvent.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;

        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte
    {
        Others,
        All,
        MasterClient,
    }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
    }

    public sealed class Player
    {
        internal Player(int actorNumber)
        {
            ActorNumber = actorNumber;
        }

        public int ActorNumber { get; }
    }

    public sealed class Room
    {
        internal Room(Player[] players)
        {
            Players = players;
        }

        public int PlayerCount => Players.Length;
        internal Player[] Players { get; }
    }

    public sealed class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        /// <summary>Delivers an event that a teammate sent.</summary>
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static bool _isMasterClient;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; } = new Player(-1);
        public static Player[] PlayerList => CurrentRoom?.Players ?? new Player[0];
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && _isMasterClient;

        /// <summary>Every event raised in a room, in order.</summary>
        public static List<(byte Code, object Content, ReceiverGroup Receivers, bool Reliable)> SentEvents { get; } =
            new List<(byte, object, ReceiverGroup, bool)>();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                return false;
            }

            SentEvents.Add((eventCode, eventContent, raiseEventOptions.Receivers, sendOptions.Reliability));
            return true;
        }

        /// <summary>Sits the local player in a room of actors 1 to playerCount, as the given actor.</summary>
        public static void JoinRoom(int playerCount, int localActorNumber, bool isMasterClient)
        {
            CurrentRoom = new Room(Enumerable.Range(1, playerCount).Select(n => new Player(n)).ToArray());
            LocalPlayer = CurrentRoom.Players.First(p => p.ActorNumber == localActorNumber);
            _isMasterClient = isMasterClient;
        }

        public static void LeaveRoom()
        {
            CurrentRoom = null;
            LocalPlayer = new Player(-1);
            _isMasterClient = false;
        }
    }
}
