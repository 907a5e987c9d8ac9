using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Cartel;
using FybCommon;

namespace PrisonTimeMod;

/// <summary>The player's murders and their time in the system.
/// A murder is counted when an NPC dies within thirty seconds of the local player attacking it,
/// unless it's cartel muscle, one of the prison crew, or an NPC whose ID marks it as a fighter of some kind.
/// The counts go into the save and last the whole playthrough.</summary>
internal static class Record
{
    private const string Key = "Record";

    // nativePointer -> when the player last hit this NPC. Cleared when it grows past 500 entries.
    private static readonly Dictionary<nint, float> AttackedAt = new();
    // Killing an NPC whose lowercased ID contains any of these isn't murder.
    private static readonly string[] SelfDefence = { "benzie", "goon", "cartel", "raider", "rival", "gang", "thug", "rojos", "tide", "fighter", "hitman" };

    /// <summary>Murders not answered for yet. The death penalty is taken from the whole count, not just this figure.</summary>
    public static int PendingMurders;
    public static int TotalMurders;
    public static int Convictions;
    public static int HoursServed;
    public static int Executions;
    public static int Escapes;

    public static void Attacked(NPCHealth h, Player by)
    {
        try
        {
            // Only hits by the local player are recorded.
            if (h == null || by == null || !by.IsLocalPlayer) return;
            // Keep the table from growing without end.
            if (AttackedAt.Count > 500) AttackedAt.Clear();
            // A new hit overwrites the old time, so the 30 s window runs from the most recent hit.
            AttackedAt[h.Pointer] = UnityEngine.Time.time;
        }
        catch { }
    }

    public static void Died(NPCHealth h)
    {
        try
        {
            // A death more than 30 s after the last hit is not a murder. Its stale entry stays in
            // the table until the next clear.
            if (h == null || !AttackedAt.TryGetValue(h.Pointer, out var at) || UnityEngine.Time.time - at > 30f) return;
            AttackedAt.Remove(h.Pointer);

            var npc = h._npc;
            string id = "", first = "someone";
            try { id = (npc?.ID ?? "").ToLowerInvariant(); if (npc != null) first = npc.FirstName; } catch { }
            // A failed cast is ignored, and the NPC then goes on to the ID checks.
            try { if (npc != null && npc.TryCast<CartelGoon>() != null) return; } catch { }
            // IDs starting with "pt_" are never counted.
            if (id.StartsWith("pt_", StringComparison.Ordinal)) return;
            // This is a substring match, so any ID containing one of the words anywhere is
            // excluded.
            foreach (var s in SelfDefence) if (id.Contains(s)) return;

            PendingMurders++;
            TotalMurders++;
            PrisonCore.Log?.Msg($"Prison Time: you killed {first}. Murders on your record: {TotalMurders} ({PendingMurders} not answered for yet).");
        }
        catch { }
    }

    public static void Load()
    {
        // Everything is zeroed first, so a save with no record starts from nothing.
        PendingMurders = TotalMurders = Convictions = HoursServed = Executions = Escapes = 0;
        AttackedAt.Clear();
        string s = FortifyApi.GetData(Key);
        if (string.IsNullOrEmpty(s)) return;
        var p = s.Split(',');
        // A missing or unparsable field reads as 0, so a shorter saved string still loads.
        int Get(int i) => i < p.Length && int.TryParse(p[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        PendingMurders = Get(0);
        TotalMurders = Get(1);
        Convictions = Get(2);
        HoursServed = Get(3);
        Executions = Get(4);
        Escapes = Get(5);
    }

    /// <summary>
    /// The field order must match the indices that Load reads.
    /// </summary>
    public static void Save() =>
        FortifyApi.SetData(Key, string.Join(",", PendingMurders, TotalMurders, Convictions, HoursServed, Executions, Escapes));
}
