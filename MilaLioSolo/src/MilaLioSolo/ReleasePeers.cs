/*
 * Checks that players in the current Photon room run the same protocol and version. Each call
 * republishes this client's two-string record as a player property, at most every two seconds
 * while it does not match. The authority checks every active peer, and other clients check only
 * the master client. A mismatched record is reported at once. A missing record is reported only
 * when the island flag is set and the player has been seen for at least Grace seconds.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace MilaLioSolo;

internal static class ReleasePeers
{
    public const string Version = "1.0.7";
    private const string Protocol = "Mivanix/1";
    private const string Property = "TF_Release";
    private const float Grace = 15f;

    private static readonly Dictionary<int, float> firstSeen = new();
    private static Room room;
    private static float nextPublish;
    private static string previousNotice;

    internal static string Check(bool island)
    {
        if (!SharedWorld.Online) return null;
        var current = PhotonNetwork.CurrentRoom;
        var now = Time.unscaledTime;
        // A different room object resets the publish timer, first-seen times and the last notice.
        if (!ReferenceEquals(room, current))
        {
            room = current;
            nextPublish = 0f;
            firstSeen.Clear();
            previousNotice = null;
        }
        var self = PhotonNetwork.LocalPlayer;
        if (now >= nextPublish && !Matches(self.CustomProperties[Property] as string[]))
        {
            nextPublish = now + 2f;
            self.SetCustomProperties(new Hashtable { [Property] = new[] { Protocol, Version } });
        }

        var missing = new List<string>();
        foreach (var player in PhotonNetwork.PlayerList)
        {
            // Because && binds tighter than ||, a non-authority client skips everyone except the
            // master client.
            if (player.IsLocal || player.IsInactive || !SharedWorld.Authority &&
                player.ActorNumber != current.MasterClientId) continue;
            var record = player.CustomProperties[Property] as string[];
            if (Matches(record)) { firstSeen.Remove(player.ActorNumber); continue; }
            var name = string.IsNullOrWhiteSpace(player.NickName)
                ? "Player " + player.ActorNumber : player.NickName;
            // A two-entry record that failed Matches belongs to another release, and the check
            // returns at the first such player.
            if (record?.Length == 2)
                return Report(name + " uses Mivanix " + record[1] +
                       " (" + record[0] + "). This PC uses 1.0.7 (Mivanix/1). Match versions and rejoin.");
            if (!firstSeen.TryGetValue(player.ActorNumber, out var first))
                firstSeen[player.ActorNumber] = first = now;
            // For a player first seen at 100s, the name is listed from 115s on; timing starts even
            // while island is false.
            if (island && now - first >= Grace) missing.Add(name);
        }
        return Report(missing.Count == 0 ? null :
            "Mivanix 1.0.7 was not detected for " + string.Join(", ", missing) +
            ". Install the same release on every PC and rejoin.");
    }

    private static bool Matches(string[] record)
    {
        return record != null && record.Length == 2 &&
            record[0] == Protocol && record[1] == Version;
    }

    private static string Report(string message)
    {
        // The same message is logged only once until it changes or is cleared by a null.
        if (message != null && message != previousNotice) Debug.LogWarning(message);
        previousNotice = message;
        return message;
    }
}
