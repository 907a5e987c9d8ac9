/*
 * Keeps the player's criminal record. Attacked stamps the time for each NPC the local player hits.
 * Died turns a stamped death within 30 seconds into a pending and a lifetime murder, except for
 * cartel goons, IDs starting with pt_ and IDs that contain a self-defence word. Save and Load
 * round-trip the six counters as one comma-separated string in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace PrisonTimeMod;

/// <summary>The player's criminal record: murders not yet answered for, all murders,
/// convictions, hours served, executions and escapes.</summary>
internal static class Record
{
    public static int PendingMurders, TotalMurders, Convictions, HoursServed, Executions, Escapes;

    // A hit is only counted against you while it was recent: an old one
    // doesn't end up on a charge sheet.
    private static readonly Dictionary<IntPtr, float> AttackedAt = new Dictionary<IntPtr, float>();
    /// <summary>
    /// Matched as substrings anywhere in the lowercased NPC ID.
    /// </summary>
    private static readonly string[] SelfDefence =
        { "benzie", "goon", "cartel", "raider", "rival", "gang", "thug", "rojos", "tide", "fighter", "hitman" };

    public static void Attacked(NPCHealth h, Player by)
    {
        try
        {
            if (h == null || by == null || !by.IsLocalPlayer) return;
            // Past 500 entries the whole map is cleared, which keeps it bounded but also drops
            // recent hits.
            if (AttackedAt.Count > 500) AttackedAt.Clear();
            // Keyed by the native object pointer.
            AttackedAt[h.Pointer] = Time.time;
        }
        catch { }
    }

    public static void Died(NPCHealth h)
    {
        try
        {
            // 30-second window: a hit at time 100 counts for a death at 125 but not for one at
            // 131.
            if (h == null || !AttackedAt.TryGetValue(h.Pointer, out float t0) || Time.time - t0 > 30f) return;
            // The entry is removed so that a second Die call for the same NPC can't count twice.
            AttackedAt.Remove(h.Pointer);
            var npc = h._npc;
            string id = "", who = "someone";
            // If reading the NPC throws, the ID stays empty and the name stays "someone".
            try { id = (npc?.ID ?? "").ToLowerInvariant(); if (npc != null) who = npc.FirstName; } catch { }
            // Self-defence stays off the books.
            try { if (npc != null && npc.TryCast<Il2CppScheduleOne.Cartel.CartelGoon>() != null) return; } catch { }
            if (id.StartsWith("pt_", StringComparison.Ordinal)) return;
            foreach (var m in SelfDefence) if (id.Contains(m)) return;
            PendingMurders++;
            TotalMurders++;
            PrisonCore.Log?.Msg($"Prison Time: you killed {who}. Murders on your record: {TotalMurders} ({PendingMurders} not answered for yet).");
        }
        catch { }
    }

    private const string Key = "Record";

    public static void Load()
    {
        PendingMurders = TotalMurders = Convictions = HoursServed = Executions = Escapes = 0;
        AttackedAt.Clear();
        string s = FybCommon.FortifyApi.GetData(Key);
        if (!string.IsNullOrEmpty(s))
        {
            var p = s.Split(',');
            // A missing or non-numeric field reads as 0, so "2,5" loads 2 pending and 5 total
            // murders, and every other counter is 0.
            int Get(int i) => i < p.Length && int.TryParse(p[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
            PendingMurders = Get(0); TotalMurders = Get(1); Convictions = Get(2); HoursServed = Get(3); Executions = Get(4); Escapes = Get(5);
        }
    }

    /// <summary>
    /// Field order must match the indices Get reads in Load.
    /// </summary>
    public static void Save()
        => FybCommon.FortifyApi.SetData(Key, string.Join(",",
            PendingMurders, TotalMurders, Convictions, HoursServed, Executions, Escapes));
}
