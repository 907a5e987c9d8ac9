using System;
using System.Collections.Generic;
using UnityEngine;

namespace PrisonTimeMod;

/// <summary>What an arrest costs, in in-game hours.
/// Three things decide the figure. The offences on the game's charge sheet, each with its own hours. The murders not answered for yet,
/// two days each. And priors: each past conviction adds a fifth, up to double.
/// The whole thing can be scaled in the mod settings, and a sentence is never longer than the longest one allowed.</summary>
internal sealed class Sentence
{
    public const int MurderHours = 48;
    public readonly List<(string Name, int Hours)> Lines = new();
    public int Hours;
    public int Murders;
    /// <summary>With enough murders on a character's record, the arrest ends in the death penalty.</summary>
    public bool Death;
    public float PriorsBoost;
    /// <summary>The hours before Scale squeezed them.</summary>
    public int Raw;

    /// <summary>Pairs of game crime id → (name, hours). Keys are the game's crime type names.</summary>
    private static readonly Dictionary<string, (string, int)> Book = new(StringComparer.OrdinalIgnoreCase)
    {
        { "PossessingControlledSubstances", ("Possession of controlled substances", 2) },
        { "PossessingLowSeverityDrug", ("Possession (low severity)", 3) },
        { "PossessingModerateSeverityDrug", ("Possession (moderate severity)", 6) },
        { "PossessingHighSeverityDrug", ("Possession (high severity)", 12) },
        { "DrugTrafficking", ("Drug trafficking", 24) },
        { "AttemptingToSell", ("Attempting to sell drugs", 8) },
        { "TransportingIllicitItems", ("Transporting illicit items", 6) },
        { "Assault", ("Assault", 8) },
        { "DeadlyAssault", ("Assault with a deadly weapon", 24) },
        { "VehicularAssault", ("Vehicular assault", 12) },
        { "Evading", ("Evading arrest", 4) },
        { "FailureToComply", ("Failure to comply", 2) },
        { "ViolatingCurfew", ("Violating curfew", 1) },
        { "Vandalism", ("Vandalism", 2) },
        { "Theft", ("Theft", 4) },
        { "BrandishingWeapon", ("Brandishing a weapon", 4) },
        { "DischargeFirearm", ("Discharging a firearm", 6) },
    };

    /// <summary>The arrest → a sentence. <paramref name="crimes"/> is the game's own charge sheet (crime → times committed).</summary>
    public static Sentence For(Il2CppSystem.Collections.Generic.Dictionary<Il2CppScheduleOne.Law.Crime, int> crimes)
    {
        var s = new Sentence();
        // A negative multiplier is treated as 0.
        float mult = Mathf.Max(0f, PrisonCore.TimeMultiplier?.Value ?? 1f);

        int offenceHours = 0;
        if (crimes != null)
        {
            try
            {
                // The keys are copied into a managed list first, and each count is then looked up
                // by key.
                var keys = new List<Il2CppScheduleOne.Law.Crime>();
                foreach (var k in crimes.Keys) keys.Add(k);
                foreach (var c in keys)
                {
                    if (c == null) continue;
                    int n = 1;
                    // A count below 1, or one that can't be read, is taken as 1.
                    try { n = Math.Max(1, crimes[c]); } catch { }
                    string cid = "";
                    try { cid = c.GetIl2CppType().Name; } catch { }
                    string name; int h;
                    // A crime not in the book costs 3 hours. It is labelled with the game's name
                    // for it, or else its type name.
                    if (Book.TryGetValue(cid, out var b)) { name = b.Item1; h = b.Item2; }
                    else { name = SafeName(c) ?? cid; h = 3; }
                    // Repeats count, up to three times.
                    int commits = Math.Min(n, 3);
                    // For example, theft committed 5 times costs 4 × 3 = 12 hours.
                    int chargeHours = h * commits;
                    s.Lines.Add((commits > 1 ? $"{name} (x{commits})" : name, chargeHours));
                    offenceHours += chargeHours;
                }
            }
            catch (Exception e) { PrisonCore.Log?.Warning($"Prison Time: couldn't read the charges ({e.Message})."); }
        }

        // The murders not answered for yet.
        s.Murders = Record.PendingMurders;
        if (s.Murders > 0)
        {
            // For example, 2 unanswered murders add 96 hours.
            int mh = MurderHours * s.Murders;
            s.Lines.Add((s.Murders == 1 ? "Murder" : $"Murder (x{s.Murders})", mh));
            offenceHours += mh;
        }

        // Priors: each conviction on the book adds a fifth of the offence time, up to double.
        s.PriorsBoost = Mathf.Min(1f, 0.2f * Record.Convictions);
        if (s.PriorsBoost > 0f && offenceHours > 0)
            s.Lines.Add(($"Prior convictions ({Record.Convictions}): +{Mathf.RoundToInt(s.PriorsBoost * 100f)}%", Mathf.RoundToInt(offenceHours * s.PriorsBoost)));

        // For example, 30 offence hours with 2 convictions at ×1 gives 30 × 1.4 = 42.
        float raw = offenceHours * (1f + s.PriorsBoost) * mult;
        // A MaxDays below 1 is treated as 1, which caps the sentence at 24 hours. The default of 7
        // gives 168.
        int maxHours = Math.Max(1, PrisonCore.MaxDays?.Value ?? 7) * 24;
        // At least an hour when there are charges; 0 hours only when there are none.
        s.Hours = Mathf.Clamp(Mathf.RoundToInt(raw), offenceHours > 0 ? 1 : 0, maxHours);

        // The death penalty: enough killings on the whole record, regardless of which charges the arrest was for.
        int penalty = PrisonCore.DeathPenaltyMurders?.Value ?? 10;
        var pen = PrisonCore.DeathPenalty;
        // This doesn't depend on Hours. A missing setting counts as on, and a threshold of 0 or
        // less never triggers.
        s.Death = (pen == null || pen.Value) && penalty > 0 && Record.TotalMurders >= penalty;
        return s;
    }

    /// <summary>Adds a charge to the sentence, never beyond the longest sentence allowed.</summary>
    public void Add(string charge, int hours)
    {
        // Charges of zero or negative hours are dropped without a line.
        if (hours <= 0) return;
        Lines.Add((charge, hours));
        int maxHours = Math.Max(1, PrisonCore.MaxDays?.Value ?? 7) * 24;
        // Once a charge is added, the sentence is at least 1 hour.
        Hours = Mathf.Clamp(Hours + hours, 1, maxHours);
    }

    /// <summary>Every sentence is served in 1 to 10 in-game hours: longer ones are cut to 10.</summary>
    public static int Scale(int hours) => Math.Clamp(hours, 1, 10);

    private static string SafeName(Il2CppScheduleOne.Law.Crime c)
    {
        try { return c.CrimeName; } catch { return null; }
    }

    public static string Span(int hours)
    {
        // For example, 50 gives "2 days 2 h", 24 gives "1 day", and 0 gives "0 hours".
        int days = hours / 24, h = hours % 24;
        string d = days == 0 ? "" : days == 1 ? "1 day" : $"{days} days";
        if (days == 0) return h == 1 ? "1 hour" : $"{h} hours";
        return h == 0 ? d : $"{d} {h} h";
    }
}
