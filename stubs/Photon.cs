// Stand-in fuer Photon PUN 2 (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): offline ohne Raum, im Raum ein Postfach pro Actor wie beim Server.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    /// <summary>Ein empfangenes Ereignis.</summary>
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public Player(int actor, string nick) { ActorNumber = actor; NickName = nick; }
        public override string ToString() => $"#{ActorNumber} '{NickName}'";
    }

    public class Room
    {
        public string Name { get; set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; set; }

        /// <summary>Raum mit Spielern; der erste ist Master.</summary>
        public Room(string name, params Player[] players)
        {
            Name = name;
            foreach (var p in players) Players[p.ActorNumber] = p;
            if (players.Length > 0) MasterClientId = players[0].ActorNumber;
        }
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Dispatch(EventData ev) => EventReceived?.Invoke(ev);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        static readonly Dictionary<int, List<EventData>> Inboxes = new Dictionary<int, List<EventData>>();
        static Room _room;

        /// <summary>Der aktuelle Raum; null = offline. Ein Raumwechsel leert alle Postfaecher.</summary>
        public static Room CurrentRoom
        {
            get => _room;
            // In PUN, CurrentRoom and LocalPlayer are read-only and change only by joining or
            // leaving; in this stub they are set directly, and changing the room also drops every
            // event not yet delivered.
            set { if (!ReferenceEquals(_room, value)) Inboxes.Clear(); _room = value; }
        }

        public static Player LocalPlayer { get; set; } = new Player(-1, "");
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && LocalPlayer != null && LocalPlayer.ActorNumber == CurrentRoom.MasterClientId;
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        /// <summary>Legt das Ereignis in die Postfaecher der Empfaenger; offline wird nichts gesendet.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            // sendOptions is ignored here, so every event is queued and kept in order; in PUN it
            // decides whether the event is sent reliably.
            if (!InRoom) return false;
            int me = LocalPlayer != null ? LocalPlayer.ActorNumber : -1;
            var to = new List<int>();
            if (options?.TargetActors != null)
            {
                foreach (int a in options.TargetActors)
                    if (CurrentRoom.Players.ContainsKey(a) && !to.Contains(a)) to.Add(a);
            }
            else
            {
                var group = options != null ? options.Receivers : ReceiverGroup.Others;
                foreach (int a in CurrentRoom.Players.Keys)
                {
                    if (group == ReceiverGroup.All || (group == ReceiverGroup.Others && a != me)
                        || (group == ReceiverGroup.MasterClient && a == CurrentRoom.MasterClientId))
                        to.Add(a);
                }
            }
            foreach (int a in to)
            {
                if (!Inboxes.TryGetValue(a, out var box)) Inboxes[a] = box = new List<EventData>();
                box.Add(new EventData { Code = eventCode, CustomData = eventContent, Sender = me });
            }
            return true;
        }

        /// <summary>Einmal pro Frame: liefert das Postfach des lokalen Actors an EventReceived aus.</summary>
        internal static void DeliverInbox()
        {
            // Events reach EventReceived only when this runs, and only for the actor who is
            // LocalPlayer at that moment; in PUN they arrive from the server through the client's
            // network loop.
            if (!InRoom || LocalPlayer == null) return;
            if (!Inboxes.TryGetValue(LocalPlayer.ActorNumber, out var box) || box.Count == 0) return;
            Inboxes[LocalPlayer.ActorNumber] = new List<EventData>();
            foreach (var ev in box) NetworkingClient.Dispatch(ev);
        }
    }
}
