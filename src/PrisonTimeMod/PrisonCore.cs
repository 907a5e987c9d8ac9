/*
 * Sets up the preferences, hooks three game methods with Harmony postfixes and wires the save
 * lifecycle of the other static modules. The hooks send the arrest notice to Jail, and player
 * attacks and NPC deaths to Record. After a load, Crew is reset first, then Record, Bribe, Prison,
 * Jail and Wanted load in that order. Before a save, Record, Jail, Wanted and Bribe write their
 * data. Each frame, Update, LateUpdate and OnGUI pass control to the modules, but only once setup
 * has finished and a game is running.
 */
using System;
using HarmonyLib;
using MelonLoader;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using UnityEngine;

namespace PrisonTimeMod;

/// <summary>Get arrested, do time.</summary>
public sealed class PrisonCore : MelonMod
{
    /// <summary>
    /// Assigned before anything else in setup, so the other modules can log; they reach it through
    /// PrisonCore.Log?.
    /// </summary>
    internal static MelonLogger.Instance Log;

    internal static MelonPreferences_Entry<float> TimeMultiplier, SecondsPerHour, BailPerHour, EstateTaken, BribePerHour, BribeMinimum;
    internal static MelonPreferences_Entry<int> MaxDays, DeathPenaltyMurders, WantedDays;
    internal static MelonPreferences_Entry<bool> DeathPenalty, AllowBail, AllowEscape, AllowBribe, ShowOnMap;

    /// <summary>
    /// Set only as the last step of the setup try block, so if any step throws, every per-frame and
    /// GUI hook stays idle for the session.
    /// </summary>
    private static bool _ok;
    /// <summary>
    /// Starts at -100 so the very first error is logged at once (unscaledTime minus -100 is already
    /// over 30); after that, errors are logged at most once per 30 real seconds.
    /// </summary>
    private static float _warnedAt = -100f;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        try
        {
            FybCommon.FortifyApi.Init(this, "PrisonTime", "Prison Time");
            // An existing category is reused, so it is not created a second time.
            var cfg = MelonPreferences.GetCategory("PrisonTime") ?? MelonPreferences.CreateCategory("PrisonTime", "Prison Time");
            TimeMultiplier = cfg.CreateEntry("SentenceMultiplier", 1f, "Sentence length", "Multiplies every sentence (1 = normal, 0.5 = half as long, 2 = twice as long).");
            MaxDays = cfg.CreateEntry("MaxDays", 7, "Longest sentence (days)", "Not used any more: every sentence is 1 to 10 in-game hours (1 to 10 real minutes).");
            SecondsPerHour = cfg.CreateEntry("SecondsPerHour", 2.5f, "Real seconds per hour inside", "Not used any more: inside, an in-game hour is one real minute.");
            AllowBail = cfg.CreateEntry("AllowBail", true, "Bail", "You can post bail from your cell (never on a murder charge).");
            BailPerHour = cfg.CreateEntry("BailPerHour", 150f, "Bail per hour", "What bail costs for each hour of your sentence still to go.");
            DeathPenalty = cfg.CreateEntry("DeathPenalty", true, "Death penalty", "With enough murders on your record, an arrest ends in the death penalty instead of a cell.");
            DeathPenaltyMurders = cfg.CreateEntry("DeathPenaltyMurders", 10, "Murders for the death penalty", "How many murders on your character's record (over its whole life) bring the death penalty.");
            AllowEscape = cfg.CreateEntry("AllowEscape", true, "Breaking out", "A few bricks in the back wall of the cell are loose: hold E at them to break out (and go on the run).");
            WantedDays = cfg.CreateEntry("WantedDays", 3, "Days on the run", "After a breakout, how many in-game days the police keep looking for you before they call the search off.");
            EstateTaken = cfg.CreateEntry("EstateTaken", 0.5f, "Estate seized on execution", "The share of your bank balance the state takes when you're executed (0.5 = half). All the cash you carry is taken too.");
            AllowBribe = cfg.CreateEntry("AllowBribe", true, "Bribe (once per save)", "Sgt. Marlowe will let you walk once per save, for a price. It works on a murder charge too (bail doesn't), at double the price.");
            BribePerHour = cfg.CreateEntry("BribePerHour", 400f, "Bribe per hour", "What Marlowe wants for each hour of your sentence still to go.");
            BribeMinimum = cfg.CreateEntry("BribeMinimum", 10000f, "Smallest bribe", "Marlowe never takes less than this.");
            ShowOnMap = cfg.CreateEntry("ShowOnMap", true, "Prison on the map", "Show Hyland Point State Prison on the phone's map.");

            // AccessTools.Method gives null when the method can't be found, and each patch is then
            // skipped on its own, so one missing method doesn't stop the other hooks.
            var open = AccessTools.Method(typeof(ArrestNoticeScreen), "Open");
            if (open != null)
                HarmonyInstance.Patch(open, postfix: new HarmonyMethod(typeof(PrisonCore), nameof(NoticeOpen)));
            var attacked = AccessTools.Method(typeof(NPCHealth), "NotifyAttackedByPlayer");
            if (attacked != null)
                HarmonyInstance.Patch(attacked, postfix: new HarmonyMethod(typeof(PrisonCore), nameof(Attacked)));
            var died = AccessTools.Method(typeof(NPCHealth), "Die");
            if (died != null)
                HarmonyInstance.Patch(died, postfix: new HarmonyMethod(typeof(PrisonCore), nameof(Died)));

            // Crew.Reset runs before any module loads, and the banner line is logged only after
            // all six handlers have run.
            FybCommon.FortifyApi.AfterLoad += () => { Crew.Reset(); Record.Load(); Bribe.Load(); Prison.Load(); Jail.Load(); Wanted.Load(); Log.Msg("Prison Time: " + Crew.Describe() + "."); };
            // Only these four modules write data; Prison and Crew save nothing here.
            FybCommon.FortifyApi.BeforeSave += () => { Record.Save(); Jail.Save(); Wanted.Save(); Bribe.Save(); };
            FybCommon.FortifyApi.Unloaded += () => { Jail.Unload(); Wanted.Unload(); Prison.Unload(); Bribe.Unload(); Crew.Reset(); };
            _ok = true;
            Log.Msg("Prison Time loaded. Get arrested and you'll do time for it at Hyland Point State Prison.");
        }
        catch (Exception e) { Log.Error("Prison Time couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer."); }
    }

    /// <summary>
    /// Harmony binds postfix arguments by name: __instance is the patched object, and a parameter
    /// must keep the patched method's parameter name (player below) to be filled.
    /// </summary>
    private static void NoticeOpen(ArrestNoticeScreen __instance) => Jail.NoticeOpened(__instance);

    private static void Attacked(NPCHealth __instance, Player player) => Record.Attacked(__instance, player);

    // A death we didn't cause doesn't go on your record.
    private static void Died(NPCHealth __instance) => Record.Died(__instance);

    public override void OnUpdate()
    {
        // FortifyApi.Frame runs once per frame before any module updates.
        if (!_ok || !FybCommon.FortifyApi.InGame) return;
        FybCommon.FortifyApi.Frame();
        try
        {
            // All five updates share one try, so an exception in one of them skips the ones after
            // it for that frame.
            Prison.Update(); Jail.Update(); Wanted.Update(); Bribe.Update(); Crew.Update();
            // Dev keys work only with DevKeys on and Left Alt held; without both, nothing below
            // runs.
            if (!FybCommon.FortifyApi.DevKeys || !FybCommon.FortifyApi.KeyHeld(KeyCode.LeftAlt)) return;
            // The same key does two things: X breaks out while serving and otherwise starts a test
            // sentence; Q below releases while serving and otherwise ends the manhunt.
            if (FybCommon.FortifyApi.KeyDown(KeyCode.X)) { if (Jail.Serving) Jail.DevEscape(); else Jail.DevSentence(3, false); }
            if (FybCommon.FortifyApi.KeyDown(KeyCode.J)) Jail.DevSentence(24, false);
            if (FybCommon.FortifyApi.KeyDown(KeyCode.V)) Jail.DevSentence(1, true);
            if (FybCommon.FortifyApi.KeyDown(KeyCode.Q)) { if (Jail.Serving) Jail.DevRelease(); else Wanted.DevEnd(); }
            if (FybCommon.FortifyApi.KeyDown(KeyCode.R)) Wanted.DevReport();
            if (FybCommon.FortifyApi.KeyDown(KeyCode.P)) Posters.DevGoTo();
            if (FybCommon.FortifyApi.KeyDown(KeyCode.Z)) Jail.DevReload();
            if (FybCommon.FortifyApi.KeyDown(KeyCode.M)) Prison.DevGoTo();
            if (FybCommon.FortifyApi.KeyDown(KeyCode.O)) Bribe.DevForget();
        }
        catch (Exception e)
        {
            if (Time.unscaledTime - _warnedAt > 30f) { _warnedAt = Time.unscaledTime; Log.Warning("Prison Time: " + e.Message); }
        }
    }

    public override void OnLateUpdate()
    {
        if (!_ok || !FybCommon.FortifyApi.InGame) return;
        // Errors from Crew.LateUpdate are dropped without a log.
        try { Crew.LateUpdate(); } catch { }
    }

    private static bool Paused()
    {
        // If the pause menu can't be read, the game counts as not paused, so the GUI still draws.
        try { var pm = Singleton<PauseMenu>.Instance; return pm != null && pm.IsPaused; } catch { return false; }
    }

    public override void OnGUI()
    {
        // Nothing is drawn while paused; each draw call has its own try, so one failing doesn't
        // hide the others.
        if (!_ok || !FybCommon.FortifyApi.InGame || Paused()) return;
        try { Wanted.Draw(); } catch { }
        try { Jail.Draw(); } catch { }
        try { FybCommon.FortifyApi.Hint(Jail.Hint); } catch { }
    }
}
