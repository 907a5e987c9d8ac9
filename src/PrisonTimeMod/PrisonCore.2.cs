using System;
using FybCommon;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace PrisonTimeMod;

/// <summary>
/// The mod's entry point. It registers the settings, patches the game, wires the load, save and
/// unload hooks, and drives every part of the mod each frame.
/// </summary>
public sealed class PrisonCore : MelonMod
{
    internal static MelonLogger.Instance Log;

    // How long a sentence is.
    internal static MelonPreferences_Entry<float> TimeMultiplier;
    internal static MelonPreferences_Entry<float> SecondsPerHour;
    internal static MelonPreferences_Entry<int> MaxDays;

    // Bail.
    internal static MelonPreferences_Entry<bool> AllowBail;
    internal static MelonPreferences_Entry<float> BailPerHour;

    // The death penalty.
    internal static MelonPreferences_Entry<bool> DeathPenalty;
    internal static MelonPreferences_Entry<int> DeathPenaltyMurders;

    // Breaking out.
    internal static MelonPreferences_Entry<bool> AllowEscape;
    internal static MelonPreferences_Entry<int> WantedDays;
    internal static MelonPreferences_Entry<float> EstateTaken;

    // The bribe.
    internal static MelonPreferences_Entry<bool> AllowBribe;
    internal static MelonPreferences_Entry<float> BribePerHour;
    internal static MelonPreferences_Entry<float> BribeMinimum;

    // The cell block.
    internal static MelonPreferences_Entry<bool> ShowOnMap;

    /// <summary>
    /// This is set only once setup has finished without throwing. Every per-frame callback returns
    /// early while it is false, so a failed start leaves the mod inert.
    /// </summary>
    private static bool _ok;
    /// <summary>
    /// Starting at -100 lets the first warning through at once. The 30 s throttle compares against
    /// real time, which begins near 0.
    /// </summary>
    private static float _warnedAt = -100f;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        try
        {
            FortifyApi.Init(this, "PrisonTime", "Prison Time");

            // An existing category is reused, so the settings already saved in it are kept.
            var cfg = MelonPreferences.GetCategory("PrisonTime")
                      ?? MelonPreferences.CreateCategory("PrisonTime", "Prison Time");

            TimeMultiplier = cfg.CreateEntry("SentenceMultiplier", 1.0f, "Sentence length",
                "Multiplies every sentence (1 = normal, 0.5 = half as long, 2 = twice as long).");
            MaxDays = cfg.CreateEntry("MaxDays", 7, "Longest sentence (days)",
                "No sentence is longer than this many in-game days.");
            SecondsPerHour = cfg.CreateEntry("SecondsPerHour", 2.5f, "Real seconds per hour inside",
                "How fast time goes while you're inside: real seconds for each in-game hour (2.5 = a day in a minute).");
            AllowBail = cfg.CreateEntry("AllowBail", true, "Bail",
                "You can post bail from your cell (never on a murder charge).");
            BailPerHour = cfg.CreateEntry("BailPerHour", 150.0f, "Bail per hour",
                "What bail costs for each hour of your sentence still to go.");
            DeathPenalty = cfg.CreateEntry("DeathPenalty", true, "Death penalty",
                "With enough murders on your record, an arrest ends in the death penalty instead of a cell.");
            DeathPenaltyMurders = cfg.CreateEntry("DeathPenaltyMurders", 10, "Murders for the death penalty",
                "How many murders on your character's record (over its whole life) bring the death penalty.");
            AllowEscape = cfg.CreateEntry("AllowEscape", true, "Breaking out",
                "A few bricks in the back wall of the cell are loose: hold E at them to break out (and go on the run).");
            WantedDays = cfg.CreateEntry("WantedDays", 3, "Days on the run",
                "After a breakout, how many in-game days the police keep looking for you before they call the search off.");
            EstateTaken = cfg.CreateEntry("EstateTaken", 0.5f, "Estate seized on execution",
                "The share of your bank balance the state takes when you're executed (0.5 = half). All the cash you carry is taken too.");
            AllowBribe = cfg.CreateEntry("AllowBribe", true, "Bribe (once per save)",
                "Sgt. Marlowe will let you walk once per save, for a price. It works on a murder charge too (bail doesn't), at double the price.");
            BribePerHour = cfg.CreateEntry("BribePerHour", 400.0f, "Bribe per hour",
                "What Marlowe wants for each hour of your sentence still to go.");
            BribeMinimum = cfg.CreateEntry("BribeMinimum", 10000.0f, "Smallest bribe",
                "Marlowe never takes less than this.");
            ShowOnMap = cfg.CreateEntry("ShowOnMap", true, "Prison on the map",
                "Show Hyland Point State Prison on the phone's map.");

            var h = HarmonyInstance;

            // The "you've been arrested" screen is up: the sentence is decided and you're taken in.
            var openNotice = AccessTools.Method(typeof(Il2CppScheduleOne.UI.ArrestNoticeScreen), "Open");
            // If a game method can't be found, its patch is skipped, and only the feature that
            // relies on it goes quiet.
            if (openNotice != null)
                h.Patch(openNotice, postfix: new HarmonyMethod(typeof(PrisonCore), nameof(NoticeOpen)));

            // Who the player hits, and who dies soon after: that is how murders are counted.
            var npcAttack = AccessTools.Method(typeof(Il2CppScheduleOne.NPCs.NPCHealth), "NotifyAttackedByPlayer");
            if (npcAttack != null)
                h.Patch(npcAttack, postfix: new HarmonyMethod(typeof(PrisonCore), nameof(Attacked)));
            var npcDie = AccessTools.Method(typeof(Il2CppScheduleOne.NPCs.NPCHealth), "Die");
            if (npcDie != null)
                h.Patch(npcDie, postfix: new HarmonyMethod(typeof(PrisonCore), nameof(Died)));

            // Crew is reset before anything loads, so nothing from the save that was open before
            // carries over. Each part then reads its own state from the new save.
            FortifyApi.AfterLoad += () =>
            {
                Crew.Reset();
                Record.Load();
                Bribe.Load();
                Prison.Load();
                Jail.Load();
                Wanted.Load();
                Log.Msg($"Prison Time: {Crew.Describe()}.");
            };
            // Crew and Prison aren't saved here. Only these four parts write data into the save.
            FortifyApi.BeforeSave += () =>
            {
                Record.Save();
                Jail.Save();
                Wanted.Save();
                Bribe.Save();
            };
            // This clears the live state when the game unloads, so the next load starts empty.
            FortifyApi.Unloaded += () =>
            {
                Jail.Unload();
                Wanted.Unload();
                Prison.Unload();
                Bribe.Unload();
                Crew.Reset();
            };

            _ok = true;
            Log.Msg("Prison Time loaded. Get arrested and you'll do time for it at Hyland Point State Prison.");
        }
        catch (Exception ex)
        {
            Log.Error($"Prison Time couldn't start: {ex.Message}. It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
        }
    }

    // The sentence is decided on the arrest notice.
    private static void NoticeOpen(Il2CppScheduleOne.UI.ArrestNoticeScreen __instance) =>
        Jail.NoticeOpened(__instance);

    /// <summary>
    /// Harmony binds __instance and player by name. The name player must match the patched method's
    /// own parameter name, or the patch fails to apply.
    /// </summary>
    private static void Attacked(Il2CppScheduleOne.NPCs.NPCHealth __instance, Il2CppScheduleOne.PlayerScripts.Player player) =>
        Record.Attacked(__instance, player);

    private static void Died(Il2CppScheduleOne.NPCs.NPCHealth __instance) =>
        Record.Died(__instance);

    /// <summary>
    /// Nothing here runs outside a loaded game. An exception from any part skips the rest of this
    /// frame's updates.
    /// </summary>
    public override void OnUpdate()
    {
        if (!_ok || !FortifyApi.InGame) return;
        FortifyApi.Frame();
        try
        {
            Prison.Update();
            Jail.Update();
            Wanted.Update();
            Bribe.Update();
            Crew.Update();

            // The test keys work only when DevKeys is on and Left Alt is held.
            if (FortifyApi.DevKeys && FortifyApi.KeyHeld(KeyCode.LeftAlt))
            {
                if (FortifyApi.KeyDown(KeyCode.X))
                {
                    // X while serving: break out.
                    // If there's nothing to escape from, it puts you on a 3 hour sentence for a test.
                    if (Jail.Serving) Jail.DevEscape();
                    else Jail.DevSentence(3, death: false);
                }
                // J gives a 24-hour sentence. V gives a 1-hour sentence that ends in the death
                // penalty.
                if (FortifyApi.KeyDown(KeyCode.J)) Jail.DevSentence(24);
                if (FortifyApi.KeyDown(KeyCode.V)) Jail.DevSentence(1, death: true);
                if (FortifyApi.KeyDown(KeyCode.Q))
                {
                    if (Jail.Serving) Jail.DevRelease(); else Wanted.DevEnd();
                }
                if (FortifyApi.KeyDown(KeyCode.R)) Wanted.DevReport();
                if (FortifyApi.KeyDown(KeyCode.P)) Posters.DevGoTo();
                // Z reloads the jail state. M goes to the prison and O forgets the bribe.
                if (FortifyApi.KeyDown(KeyCode.Z)) Jail.DevReload();
                if (FortifyApi.KeyDown(KeyCode.M)) Prison.DevGoTo();
                if (FortifyApi.KeyDown(KeyCode.O)) Bribe.DevForget();
            }
        }
        catch (Exception ex)
        {
            // This logs at most one warning per 30 s of real time, so an error that repeats every
            // frame doesn't flood the log.
            if (Time.unscaledTime - _warnedAt > 30f) { _warnedAt = Time.unscaledTime; Log.Warning($"Prison Time: {ex.Message}"); }
        }
    }

    public override void OnLateUpdate()
    {
        if (!_ok || !FortifyApi.InGame) return;
        // Errors in LateUpdate are swallowed without logging.
        try { Crew.LateUpdate(); } catch { }
    }

    /// <summary>
    /// If the pause menu can't be read, the game is treated as not paused, so the overlays still
    /// draw.
    /// </summary>
    private static bool Paused()
    {
        try
        {
            var pause = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.PauseMenu>.Instance;
            return pause != null && pause.IsPaused;
        }
        catch { return false; }
    }

    public override void OnGUI()
    {
        if (!_ok || !FortifyApi.InGame) return;
        if (Paused()) return; // behind the pause menu
        // Each overlay has its own try, so one that fails doesn't hide the others.
        try { Wanted.Draw(); } catch { }
        try { Jail.Draw(); } catch { }
        try { FortifyApi.Hint(Jail.Hint); } catch { }
    }
}
