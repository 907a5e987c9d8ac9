using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.PlayerScripts;
using FybCommon;

namespace PrisonTimeMod;

/// <summary>One bribe per player per save. This mod supplies the Bribe
/// key and the prices.
///
/// The once-per-save flag is per PLAYER and rides Fortify Build's shared
/// state: a guest sends its player code as a request, the host keeps the
/// list in the save and shares it with everyone.</summary>
internal static class Bribe
{
    /// <summary>Players who have used their one bribe this save, by player code
    /// ("host" for the host's own game).</summary>
    private static readonly HashSet<string> Used = new();
    /// <summary>
    /// Set by MarkUsed so a guest counts its bribe as used before the host's shared list comes
    /// back.
    /// </summary>
    private static bool _usedHere;
    private const string Key = "Bribe";
    private const string Shared = "pt_bribes";
    private const string Request = "pt_bribe";

    public static bool Enabled => PrisonCore.AllowBribe?.Value ?? true;

    /// <summary>Has THIS player used their bribe already? The host reads its
    /// own list; a guest reads the shared list.</summary>
    public static bool UsedByMe
    {
        get
        {
            if (_usedHere) return true;   // my own bribe, the instant it is marked
            string me = Me();
            if (!FortifyApi.IsGuest) return Used.Contains(me);
            string? shared = FortifyApi.SharedState(Shared);
            // Exact match within the comma list. A missing shared state counts as not used.
            return shared != null && System.Array.IndexOf(shared.Split(','), me) >= 0;
        }
    }

    /// <summary>The host is "host"; a guest bribes as its own player code.
    /// Commas and pipes are the shared state's joiners.</summary>
    private static string Me()
    {
        if (!FortifyApi.IsGuest) return "host";
        try
        {
            string? pc = Il2CppScheduleOne.PlayerScripts.Player.Local?.PlayerCode;
            // Stripping the joiners keeps a code from splitting into several entries.
            if (!string.IsNullOrEmpty(pc)) return pc!.Replace(",", "").Replace("|", "");
        }
        catch { }
        // Every guest without a player code shares the code "guest".
        return "guest";
    }

    /// <summary>
    /// What the bribe costs, in dollars: the remaining hours at the hourly
    /// rate, never below the minimum, doubled for murder, rounded to the
    /// nearest 500 and at least 500.
    /// </summary>
    public static int Cost(int remainingHours, bool murder)
    {
        float hourly = Mathf.Max(0f, PrisonCore.BribePerHour?.Value ?? 400f);
        // For example, 30 hours at 400 is 12000, above the 10000 minimum, and murder doubles it to
        // 24000. At 20 hours, 8000 is raised to 10000.
        float raw = Mathf.Max(Mathf.Max(0f, PrisonCore.BribeMinimum?.Value ?? 10000f), remainingHours * hourly);
        float price = raw * (murder ? 2f : 1f);
        // For example, 12300 / 500 = 24.6, which rounds to 25, giving 12500. The 500 floor matters
        // only when the minimum and hours give zero.
        return Mathf.Max(500, Mathf.RoundToInt(price / 500f) * 500);
    }

    /// <summary>Mark the ONE bribe spent - locally at once, and for everyone
    /// through the shared state. A host keeps its list in the save; a guest
    /// sends its request and the host folds it in.</summary>
    public static void MarkUsed()
    {
        _usedHere = true;
        string me = Me();
        // A guest does not add to Used itself. The host records the code and shares it back.
        if (FortifyApi.IsGuest) { FortifyApi.SendRequest(Request, me); return; }
        Used.Add(me);
        Share();
    }

    private static void Share() =>
        FortifyApi.ShareState(Shared, string.Join(",", Used));

    private static float _next;
    private static bool _helloSent;
    public static void Update()
    {
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;
        try
        {
            if (FortifyApi.IsGuest)
            {
                // A guest sends "hello" once per load, and the host skips it.
                if (!_helloSent) { _helloSent = true; FortifyApi.SendRequest(Request, "hello"); }
                return;
            }
            bool added = false;
            foreach (string code in FortifyApi.TakeRequests(Request))
            {
                // Empty and "hello" requests are skipped. Add returns false for a code already
                // present, so a re-sent code is neither logged nor shared again.
                if (string.IsNullOrEmpty(code) || code == "hello") continue;
                if (Used.Add(code))
                {
                    added = true;
                    PrisonCore.Log?.Msg("Prison Time: a co-op player has used their one bribe.");
                }
            }
            if (added) Share();
        }
        catch { }
    }

    /// <summary>Take the flag set from the save, and share it when hosting.</summary>
    public static void Load()
    {
        // All per-session flags reset, so no earlier save's bribe carries over and a guest greets
        // again.
        Used.Clear(); _usedHere = false; _helloSent = false;
        string? data = FortifyApi.GetData(Key);
        if (!string.IsNullOrEmpty(data))
            foreach (string code in data.Split(','))
                if (code.Length > 0) Used.Add(code);
        if (!FortifyApi.IsGuest) Share();   // guests see their own bribes on arrival
    }
    /// <summary>
    /// Stored as comma-joined player codes, the same form Load splits.
    /// </summary>
    public static void Save() => FortifyApi.SetData(Key, string.Join(",", Used));
    public static void Unload() { Used.Clear(); _usedHere = false; _helloSent = false; }

    /// <summary>Dev: this player's bribe becomes available again, and is shared.</summary>
    public static void DevForget()
    {
        _usedHere = false;
        Used.Remove(Me());
        if (!FortifyApi.IsGuest) Share();
        PrisonCore.Log?.Msg("Prison Time: dev - the one bribe is available again.");
    }
}
