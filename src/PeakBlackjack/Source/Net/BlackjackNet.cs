using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using PeakBlackjack.Placement;
using PeakBlackjack.Table;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakBlackjack.Net;

/// <summary>
/// Netzwerk der Tische ueber Photon-Ereignisse: Clients schicken Anfragen an den
/// Master, der Master verteilt Einsaetze, Austeilung, Aktionen und den Aufbau.
/// Ausserhalb eines Raums wird nichts gesendet, dort ist der Spieler selbst Authority.
/// </summary>
public static class BlackjackNet
{
    private const byte BetRequestCode = 150;
    private const byte BetCode = 151;
    private const byte DealCode = 152;
    private const byte ActionRequestCode = 153;
    private const byte ActionCode = 154;
    private const byte LayoutRequestCode = 155;
    private const byte LayoutCode = 156;

    private static bool _registered;

    /// <summary>Entscheidet der lokale Spieler? Offline immer, im Raum nur der Master.</summary>
    public static bool IsAuthority => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    /// <summary>Actor-Nummer des lokalen Spielers; 0 ausserhalb eines Raums, nie negativ.</summary>
    public static int LocalActor =>
        PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null ? Math.Max(0, PhotonNetwork.LocalPlayer.ActorNumber) : 0;

    /// <summary>Name des lokalen Spielers, null wenn er keinen hat.</summary>
    public static string LocalName
    {
        get
        {
            var nick = PhotonNetwork.LocalPlayer?.NickName;
            return string.IsNullOrEmpty(nick) ? null : nick;
        }
    }

    /// <summary>Meldet den Empfaenger an (einmalig).</summary>
    public static void Register()
    {
        if (_registered) return;
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        _registered = true;
    }

    /// <summary>Client: Einsatz beim Master anfragen.</summary>
    public static void SendBetRequest(int table, int seat, string name) =>
        Raise(BetRequestCode, new object[] { table, seat, name }, ReceiverGroup.MasterClient);

    /// <summary>Master: angenommenen Einsatz an alle anderen.</summary>
    public static void SendBet(int table, int seat, int actor, string name) =>
        Raise(BetCode, new object[] { table, seat, actor, name }, ReceiverGroup.Others);

    /// <summary>Master: Austeilen mit Seed an alle anderen.</summary>
    public static void SendDeal(int table, int seed) =>
        Raise(DealCode, new object[] { table, seed }, ReceiverGroup.Others);

    /// <summary>Client: Aktion beim Master anfragen.</summary>
    public static void SendActionRequest(int table, int seat, PlayerAction action) =>
        Raise(ActionRequestCode, new object[] { table, seat, (byte)action }, ReceiverGroup.MasterClient);

    /// <summary>Master: angenommene Aktion an alle anderen.</summary>
    public static void SendAction(int table, int seat, PlayerAction action) =>
        Raise(ActionCode, new object[] { table, seat, (byte)action }, ReceiverGroup.Others);

    /// <summary>Master: Aufbau an alle anderen (actor 0) oder an einen Actor.</summary>
    public static void SendLayout(string scene, IReadOnlyList<TablePlacer.Placement> layout, int actor)
    {
        var ids = new int[layout.Count];
        var data = new float[layout.Count * 7];
        for (int i = 0; i < layout.Count; i++)
        {
            var p = layout[i];
            ids[i] = p.Id;
            int o = i * 7;
            data[o] = p.Point.x; data[o + 1] = p.Point.y; data[o + 2] = p.Point.z;
            data[o + 3] = p.Rotation.x; data[o + 4] = p.Rotation.y; data[o + 5] = p.Rotation.z; data[o + 6] = p.Rotation.w;
        }
        Raise(LayoutCode, new object[] { scene, ids, data }, ReceiverGroup.Others, actor != 0 ? new[] { actor } : null);
    }

    /// <summary>Client: Aufbau der Szene beim Master anfragen.</summary>
    public static void RequestLayout(string scene) =>
        Raise(LayoutRequestCode, new object[] { scene }, ReceiverGroup.MasterClient);

    private static void Raise(byte code, object[] content, ReceiverGroup group, int[] targets = null)
    {
        if (!PhotonNetwork.InRoom) return;
        var options = new RaiseEventOptions { Receivers = group, TargetActors = targets };
        PhotonNetwork.RaiseEvent(code, content, options, SendOptions.SendReliable);
    }

    private static void OnEvent(EventData ev)
    {
        if (ev.Code < BetRequestCode || ev.Code > LayoutCode) return;
        var d = ev.CustomData as object[];
        if (ev.Code == LayoutRequestCode && d?.Length == 1 && d[0] is string wanted)
        {
            if (IsAuthority) TablePlacer.SendLayoutTo(wanted, ev.Sender);
            return;
        }
        if (ev.Code == LayoutCode && d?.Length == 3 && d[0] is string scene && d[1] is int[] ids && d[2] is float[] data)
        {
            TablePlacer.ApplyLayout(scene, ReadLayout(ids, data));
            return;
        }
        if (d == null || d.Length < 2 || !(d[0] is int id) || !(d[1] is int seat))
        {
            BlackjackLog.Debug($"[Net] Ereignis {ev.Code} nicht lesbar - verworfen.");
            return;
        }
        if (!BlackjackTable.Registry.TryGetValue(id, out var table) || table == null)
        {
            BlackjackLog.Debug($"[Net] Ereignis {ev.Code} fuer unbekannten Tisch {id} - verworfen.");
            return;
        }
        // Bei Einsaetzen und Aktionen ist d[1] der Platz, beim Austeilen der Seed.
        switch (ev.Code)
        {
            case BetRequestCode when d.Length == 3:
                if (IsAuthority) table.MasterBet(seat, ev.Sender, d[2] as string);
                return;
            case BetCode when d.Length == 4 && d[2] is int actor:
                table.ApplyBet(seat, actor, d[3] as string);
                return;
            case DealCode:
                table.ApplyDeal(seat);
                return;
            case ActionRequestCode when d.Length == 3 && d[2] is byte a:
                if (IsAuthority) table.MasterAction(seat, ev.Sender, (PlayerAction)a);
                return;
            case ActionCode when d.Length == 3 && d[2] is byte a:
                table.ApplyAction(seat, (PlayerAction)a);
                return;
        }
        BlackjackLog.Debug($"[Net] Ereignis {ev.Code} nicht lesbar - verworfen.");
    }

    private static List<TablePlacer.Placement> ReadLayout(int[] ids, float[] data)
    {
        var list = new List<TablePlacer.Placement>(ids.Length);
        for (int i = 0; i < ids.Length && i * 7 + 6 < data.Length; i++)
        {
            int o = i * 7;
            list.Add(new TablePlacer.Placement(ids[i],
                new Vector3(data[o], data[o + 1], data[o + 2]),
                new Quaternion(data[o + 3], data[o + 4], data[o + 5], data[o + 6])));
        }
        return list;
    }
}
