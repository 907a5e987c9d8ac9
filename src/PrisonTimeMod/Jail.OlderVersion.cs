/*
 * Runs an arrest-to-release loop for the local player from one static class that is driven by
 * per-frame calls to Update and Draw. NoticeOpened turns the arrest notice's crimes into a pending
 * Sentence. Once the notice closes, Begin either schedules an execution or starts a timed sentence
 * in a freshly built cell. From then on, Update counts served minutes, keeps the player inside and
 * offers the exits: bail, a one-time bribe, yard jobs that cut time, and digging through the wall
 * to a searchlit escape. Most transitions go through Fade, whose action runs only once the screen
 * is black. Save and Load keep the sentence as a comma-separated string, and Unload clears all
 * state between saves.
 */
using System;
using System.Globalization;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using UnityEngine;
using MelonLoader;
using FybCommon;
using S1API.Money;
using NPC = S1API.Entities.NPC;

namespace PrisonTimeMod;

/// <summary>
/// The sentence and the escape. Arrested: record the crimes, load the cell, sentence shown, then time
/// passes at the prison's rate: sleep to the next morning. Escape: break the loose brick at the wall,
/// cross the rocks, take a rowboat across the bay.
/// </summary>
internal static class Jail
{
    public static bool Serving => _serving;
    public static bool Escaping => _escaping;
    /// <summary>
    /// Set to null at the top of every Update and then filled by whichever step sets it last that
    /// frame.
    /// </summary>
    public static string Hint;

    /// <summary>
    /// Save-data key for the sentence in progress. Save writes an empty string here when nothing is
    /// being served, and Load reads that as no sentence.
    /// </summary>
    private const string Key = "Serving"; // this save's sentence.

    /// Real seconds per in-game hour of sentence.
    private static float SecondsPerHour => Mathf.Clamp(PrisonCore.SecondsPerHour?.Value ?? 2.5f, 0.25f, 60f);

    /// <summary>
    /// A fade is active while _fadeStart is positive. UpdateFade sets it back to -1 once the
    /// fade-out time has passed.
    /// </summary>
    private static bool Fading => _fadeStart > 0f;

    /// <summary>
    /// The bribe price comes from whole remaining hours and the murder flag. The formula itself is
    /// in Bribe.Cost.
    /// </summary>
    private static int BribeCost => Bribe.Cost(RemainingHours, _murder);

    /// <summary>
    /// A missing config entry counts as escape being allowed.
    /// </summary>
    private static bool CanEscape => PrisonCore.AllowEscape?.Value ?? true;

    /// True while Sgt. Marlowe is waiting at the bars in your cell.
    public static bool MarloweAtBars => _serving && !_escaping && _marloweHere && Cell.Built;

    /// <summary>
    /// Filled by Sleeper on the first successful lookup and cleared in Unload, so the next scene
    /// finds its own controller.
    /// </summary>
    private static Il2CppScheduleOne.GameTime.SleepController _sleeper;
    private static Sentence _pending;   // your haul, waiting for the busted notice to close.
    private static Sentence _shown;     // the sentence being announced on screen.
    /// <summary>
    /// Unscaled time until which Draw shows the sentence box: 11 s for a timed sentence, 9 s for a
    /// death sentence.
    /// </summary>
    private static float _shownUntil;
    /// <summary>
    /// When the notice opened. CheckNoticeClosed measures all of its waits from this moment.
    /// </summary>
    private static float _pendingAt;
    /// <summary>
    /// The notice being watched. It is set to null if reading isOpen throws, and the notice then
    /// counts as closed.
    /// </summary>
    private static ArrestNoticeScreen _notice;
    /// <summary>
    /// Earliest unscaled time the notice may be polled again, which spaces the checks 0.25 s apart.
    /// </summary>
    private static float _pendingCheck;
    /// <summary>
    /// Keeps the 12-second "still waiting" log line to once per arrest.
    /// </summary>
    private static bool _pendingTold;

    private static bool _serving;
    /// <summary>
    /// Sentences are kept in minutes, so hours from Sentence are multiplied by 60 in Begin. Update
    /// releases the player once _served reaches this.
    /// </summary>
    private static int _total;          // minutes in the sentence.
    private static int _served;         // minutes done.
    /// <summary>
    /// Fraction of a minute carried between frames when the game clock can't be read.
    /// </summary>
    private static float _guestMinutes; // guest fallback for the clock.
    /// <summary>
    /// Also where the player is parked while asleep, and the starting point Prison.FreedSpot gets
    /// on release.
    /// </summary>
    private static Vector3 _release;    // where you came in at the station.
    private static bool _murder;
    private static bool _sleptOut;      // already teleported out of the cell for this sleep.
    private static bool _wasSleeping;   // a sleep was in progress last frame (for catching when it ends).
    /// <summary>
    /// Next unscaled time the in-cell containment check runs; it runs every 0.5 s.
    /// </summary>
    private static float _nextHold;
    /// <summary>
    /// Next unscaled time the time-speed multiplier is reapplied; that happens once per second on
    /// the host.
    /// </summary>
    private static float _nextSpeed;
    /// <summary>
    /// Only one line is shown at a time: each Say call replaces the text and its expiry time.
    /// </summary>
    private static string _say;
    private static float _sayUntil;
    private static bool _walkOut;
    private static float _walkOutUntil;
    /// <summary>
    /// -1 means no resume is pending. A positive value is the unscaled time after a load when
    /// Update rebuilds the cell and puts the player back.
    /// </summary>
    private static float _resumeAt = -1f;

    /// <summary>
    /// Price of bail on a life sentence, and of commuting a death sentence.
    /// </summary>
    internal const int LifeBail = 1000000;

    /// <summary>
    /// Whole hours left, rounded up and never below 1. For example, 600 total and 541 served gives
    /// ceil(59/60) = 1. A fully served sentence also shows 1.
    /// </summary>
    private static int RemainingHours => Mathf.Max(1, Mathf.CeilToInt((_total - _served) / 60f));

    /// <summary>
    /// With the default of 7 days this is 168 hours. A configured value of 0 or less still gives
    /// 24.
    /// </summary>
    private static int MaxHours => Mathf.Max(1, PrisonCore.MaxDays?.Value ?? 7) * 24;

    /// <summary>
    /// At the defaults, a sentence of 10,080 minutes or more counts as life, and so does any
    /// murder.
    /// </summary>
    private static bool Life => _murder || _total >= MaxHours * 60;

    /// <summary>
    /// Applies the same test to a sentence that hasn't started yet, using its hours. A null
    /// sentence is never life.
    /// </summary>
    private static bool IsLife(Sentence s) => s != null && (s.Murders > 0 || s.Hours >= MaxHours);

    /// <summary>
    /// For example, 10 hours left at the default 150 per hour costs 1,500. A negative hourly rate
    /// is floored to 0. Life always costs LifeBail.
    /// </summary>
    private static int BailCost => Life ? LifeBail : Mathf.RoundToInt(RemainingHours * Mathf.Max(0f, PrisonCore.BailPerHour?.Value ?? 150f));

    private static bool CanBail => PrisonCore.AllowBail?.Value ?? true;

    // When to point out the loose bricks.
    private static float _noticeAt = -1f;

    // Fade to black.
    private static float _fadeStart = -1f;
    /// <summary>
    /// Until _fadeSwap, the alpha rises. From then on, the alpha is measured back from _fadeEnd.
    /// </summary>
    private static float _fadeSwap = -1f; // when the action runs (screen is black then).
    private static float _fadeEnd;
    private static float _fadeIn, _fadeOut;
    private static string _fadeText;
    /// <summary>
    /// The action to run at the swap. UpdateFade clears it before calling it.
    /// </summary>
    private static Action _fadeAction;
    /// <summary>
    /// True when no swap action is still waiting. It starts true so that Update isn't blocked
    /// before the first fade ever runs.
    /// </summary>
    private static bool _swapped = true;

    // --- the breakout ---
    private static bool _escaping;      // through the wall, on the rocks behind the north wall.
    /// <summary>
    /// Advanced with scaled frame time in Escape and fed, offset by 3.4, to Prison.EscapeSweep.
    /// </summary>
    private static float _escapeT;      // seconds on the rocks (drives the searchlight pan).
    private static float _spotted;      // how long the light has been on you.
    /// <summary>
    /// Unscaled time before which Escape does not measure _spotted at all.
    /// </summary>
    private static float _escapeGrace;   // no spotting just right after stepping out.
    /// <summary>
    /// Hours added when caught outside the walls. DevSentence also uses it as the size of its first
    /// charge line.
    /// </summary>
    private const int CaughtOutsideHours = 12;

    // --- Marlowe's visit ---
    private static bool _marloweHere;
    /// <summary>
    /// Unscaled time of his next arrival while he is away.
    /// </summary>
    private static float _marloweAt;
    /// <summary>
    /// Unscaled time he leaves; pressing the use key pushes it out to at least 15 s ahead.
    /// </summary>
    private static float _marloweUntil;
    /// <summary>
    /// End of the 12-second window in which a second press pays him. A value of -1 or any past time
    /// means no offer is open.
    /// </summary>
    private static float _offerUntil;


    /// <summary>
    /// Ignored while a sentence is already being served, so a notice then leaves the current
    /// sentence alone. Exceptions are only logged, so a failure here just means no pending
    /// sentence.
    /// </summary>
    public static void NoticeOpened(ArrestNoticeScreen screen)
    {
        try
        {
            if (_serving || screen == null) return;
            _pending = Sentence.For(screen.recordedCrimes);
            Wanted.Caught(_pending);
            _pendingAt = Time.unscaledTime;
            _notice = screen;
            _pendingCheck = 0f;
            _pendingTold = false;
            PrisonCore.Log?.Msg($"Prison Time: charged with {_pending.Lines.Count} thing(s), {Sentence.Span(_pending.Hours)}{(_pending.Death ? ", death penalty" : "")}.");
        }
        catch (Exception ex) { PrisonCore.Log?.Warning("Prison Time: " + ex.Message); }
    }

    /// Watch for the busted notice to close.
    private static void CheckNoticeClosed()
    {
        // Does nothing until a sentence is pending, at least 1 s has passed since the notice
        // opened, and the 0.25 s poll interval has elapsed.
        if (_pending == null || Time.unscaledTime - _pendingAt < 1f || Time.unscaledTime < _pendingCheck) return;
        _pendingCheck = Time.unscaledTime + 0.25f;
        bool open = false;
        // If the screen object is gone, isOpen throws, and the notice is then treated as closed.
        try { open = _notice != null && _notice.isOpen; }
        catch { _notice = null; } // the screen was destroyed.
        var me = Player.Local;
        if (me == null) return;
        bool arrested = me.IsArrested;

        // Seconds since the notice opened. This drives both the one-time log line and the timeouts
        // below.
        float shown = Time.unscaledTime - _pendingAt;
        if (open || arrested)
        {
            if (shown > 12f && !_pendingTold)
            {
                _pendingTold = true;
                PrisonCore.Log?.Msg($"Prison Time: still waiting to take you in (notice open {open}, arrested {arrested}).");
            }
            // While the notice is open or the player is arrested, the handover waits up to 25 s,
            // or up to 40 s if still arrested. After that it proceeds anyway.
            if (shown < 25f || (arrested && shown < 40f)) return;
        }
        // _pending is cleared before Begin, so the handover happens once. _noSleep is reset so
        // that only DevSentence can turn it on.
        var s = _pending;
        _pending = null;
        _notice = null;
        _noSleep = false;
        Begin(s, me);
    }

    /// <summary>
    /// A death sentence goes to BeginExecution. A sentence of zero or fewer hours does nothing.
    /// Anything else starts serving time at once, while the cell and teleport wait for the fade's
    /// black frame.
    /// </summary>
    private static void Begin(Sentence s, Player me)
    {
        if (s == null) return;
        if (s.Death) { BeginExecution(s); return; }
        if (s.Hours <= 0) return;

        // They're taken in. The cell comes after the fade, with the screen black.
        Record.Convictions++;
        Record.PendingMurders = 0; // paid off when the time is handed down; they should not count twice.
        _murder = s.Murders > 0;
        _shown = s;
        _shownUntil = Time.unscaledTime + 11f;
        // Position and rotation are captured before any teleport. Sleep, release and dev reload
        // all return the player here.
        _release = me.transform.position;
        _releaseRot = me.transform.rotation;
        _total = s.Hours * 60;
        _served = 0;
        _guestMinutes = 0f;
        // With -1, CountTime's first clock reading only sets a baseline and adds nothing.
        _lastSum = -1;
        _serving = true;
        _escaping = false;
        _walkOut = false;
        Prison.HoldGateOpen(false);
        ResetBreakout();
        // The loose-brick line comes 14 s in. Marlowe's first visit comes 9 s in.
        _noticeAt = Time.unscaledTime + 14f;
        FirstVisit(9f); // let them get their bearings.

        // A 0.01 s fade-in makes the screen black almost at once. The cell is built and the player
        // placed in it at the swap, with 1.4 s of hold and a 1.6 s fade-out after that.
        Fade("The prison bus takes you down to the harbor, and the launch carries you out to Hyland Point State Prison.",
            0.01f, 1.4f, 1.6f, () =>
            {
                Cell.Build();
                Cell.SetDig(0f);
                PutInCell();
            });

        FybCommon.FortifyApi.Notify("Prison Time", "Sentenced to " + Sentence.Span(s.Hours) + " at Hyland Point State Prison.");
        PrisonCore.Log?.Msg($"Prison Time: sentenced to {Sentence.Span(s.Hours)}. Conviction number {Record.Convictions}.");
    }

    /// <summary>
    /// Builds the cell on demand, so callers don't need to check Cell.Built first.
    /// </summary>
    private static void PutInCell()
    {
        if (!Cell.Built) Cell.Build();
        Prison.Teleport(Cell.Spawn, Cell.Facing); // looking down the cell at the bars.
    }

    /// <summary>
    /// Serving state ends at once, but the teardown and teleport wait for the fade's swap 0.6 s
    /// later. The message is shown with Say straight away.
    /// </summary>
    private static void Release(string why)
    {
        _serving = false;
        _escaping = false;
        _walkOut = false;
        // Only whole hours are added to the record: 150 minutes served adds 2.
        Record.HoursServed += _served / 60;
        SetSpeed(1f);
        ResetBreakout();
        _marloweHere = false;
        Prison.EscapeSweep(0f, false);
        Prison.HoldGateOpen(false);
        Fade("You collect your things. The prison launch carries you back across the bay and a squad car drops you off at home.",
            0.6f, 0.9f, 1.6f, () =>
            {
                Cell.TearDown();
                // The home flag is used only for the log line.
                Vector3 spot = Prison.FreedSpot(_release, _releaseRot, out Quaternion rot, out bool home);
                Prison.Teleport(spot + Vector3.up * 0.1f, rot);
                PrisonCore.Log?.Msg("Prison Time: released to " + (home ? "home" : "town") + " at " + spot.ToString("F1") + ".");
            });
        Say(why + " You're home.", 7f);
        FybCommon.FortifyApi.Notify("Prison Time", why);
        PrisonCore.Log?.Msg("Prison Time: " + why);
    }

    // --- the death penalty ---
    private static bool _executing;
    private static float _executeAt;
    private static float _blackStart = -1f;
    private static float _blackUntil = -1f;
    private static string _blackText;
    /// <summary>
    /// Also used on release and on sleep; stays identity until Begin or Load sets it.
    /// </summary>
    private static Quaternion _releaseRot = Quaternion.identity;

    /// <summary>
    /// Execution is delayed by 8 s. During that time Update lets B buy it off if the balance
    /// reaches 1,000,000, and the death sentence box stays up for 9 s.
    /// </summary>
    private static void BeginExecution(Sentence s)
    {
        _shown = s;
        _shownUntil = Time.unscaledTime + 9f;
        _executing = true;
        _executeAt = Time.unscaledTime + 8f;
        PrisonCore.Log?.Msg($"Prison Time: {Record.TotalMurders} murders on your record. The court hands down the death penalty.");
    }

    /// <summary>
    /// Every money call is wrapped in a try block. If reading a balance throws, that amount stays
    /// 0, and 0 is what the black screen reports.
    /// </summary>
    private static void Execute()
    {
        _executing = false;
        float cash = 0f, bank = 0f;
        try
        {
            cash = Money.GetCashBalance();
            if (cash > 0f) Money.ChangeCashBalance(-cash, true, false);
        }
        catch { } // nothing to take.
        try
        {
            // Only a share of the bank balance is taken, clamped to 0–1 with a default of 0.5. For
            // example, 12,345 at 0.5 takes 6,172 after flooring.
            bank = Mathf.Floor(Money.GetOnlineBalance() * Mathf.Clamp01(PrisonCore.EstateTaken?.Value ?? 0.5f));
            if (bank > 0f) Money.CreateOnlineTransaction("Court: estate seized", -bank, 1f, "Prison Time");
        }
        catch { }

        // The murder counts are cleared, so the next arrest starts from a clean record, while
        // Executions and Convictions keep counting up.
        Record.Executions++;
        Record.PendingMurders = 0;
        Record.TotalMurders = 0;
        Record.Convictions++;
        // Draw shows the black execution screen for 9 s from here.
        _blackStart = Time.unscaledTime;
        _blackUntil = Time.unscaledTime + 9f;
        _blackText = $"The state took ${cash:N0} in cash and ${bank:N0} from your account.";
        string d = $"Executed. The state took ${cash:N0} cash and ${bank:N0} from your account. Your record starts over.";

        Say("You come round. Your record starts over.", 6f);
        FybCommon.FortifyApi.Notify("Prison Time", "Executed. Your record starts over.");
        PrisonCore.Log?.Msg("Prison Time: " + d);
    }

    /// <summary>
    /// Bank plus cash. If either read throws, the result is 0.
    /// </summary>
    private static float Money2()
    {
        float total = 0f;
        try { total = Money.GetOnlineBalance() + Money.GetCashBalance(); } catch { }
        return total;
    }

    /// <summary>
    /// Pay re-checks the balance and shows its own message on failure; the execution stays
    /// scheduled in that case.
    /// </summary>
    private static void BuyOffDeath()
    {
        if (Pay(LifeBail, "Court: sentence commuted"))
        {
            _executing = false;
            _shown = null;
            Record.PendingMurders = 0;
            Record.Convictions++;
            Say("$1,000,000 changes hands in the judge's chambers. The sentence is commuted. You walk.", 7f);
            FybCommon.FortifyApi.Notify("Prison Time", "Paid $1,000,000. Death sentence commuted.");
            PrisonCore.Log?.Msg("Prison Time: paid $1,000,000 to get out of the death penalty.");
        }
    }

    /// Take a cost, bank money first.
    private static bool Pay(int cost, string what)
    {
        // Takes money from the bank first and the rest from cash. For example, a cost of 1,000,000
        // with 700,000 in the bank and 400,000 cash makes one 700,000 bank transaction and takes
        // 300,000 from cash.
        float bank = 0f, cash = 0f;
        try { bank = Money.GetOnlineBalance(); cash = Money.GetCashBalance(); } catch { }
        // A shortfall or a thrown payment call returns false with a message, and nothing is taken
        // on shortfall.
        if (bank + cash < cost) { Say($"That takes ${cost:N0}. You don't have that much.", 3f); return false; }
        try
        {
            float fromBank = Mathf.Min(bank, cost);
            if (fromBank > 0f) Money.CreateOnlineTransaction(what, -fromBank, 1f, "Prison Time");
            float fromCash = cost - fromBank;
            if (fromCash > 0f) Money.ChangeCashBalance(-fromCash, true, true);
        }
        catch (Exception ex) { Say("Couldn't pay (" + ex.Message + ").", 3f); return false; }
        return true;
    }

    /// Time, the wall, the door, the sentence screen. Called every frame.
    public static void Update()
    {
        // Cleared first so that a hint only lasts for the frame that sets it.
        Hint = null;
        // The fade runs before everything else, so a swap action due this frame has already
        // happened when the checks below run.
        UpdateFade();
        CheckNoticeClosed();
        // B only does something during the 8-second execution wait, and only with at least
        // 1,000,000 across bank and cash.
        if (_executing && FybCommon.FortifyApi.KeyDown(KeyCode.B) && Money2() >= 1e6f) BuyOffDeath();
        if (_executing && Time.unscaledTime >= _executeAt) Execute();

        var me = Player.Local;
        if (me == null) return;

        // Outside a sentence, Free handles the island's launch and rowboat, but not while a fade
        // is playing.
        if (!_serving) { if (!Fading) Free(me); return; }

        // After a load, give the world a few seconds to settle, then put the player back in
        // their cell and let the clock run.
        if (_resumeAt > 0f)
        {
            // The resume waits 6 s after Load and then restores the saved dig progress along with
            // the cell.
            if (Time.unscaledTime < _resumeAt) return;
            _resumeAt = -1f;
            Cell.Build();
            Cell.SetDig(_dig);
            PutInCell();
            FirstVisit(8f);
            Say("Back in your cell at Hyland Point. " + Sentence.Span(RemainingHours) + " to go.", 5f);
        }
        // While the screen is still going dark, nothing below runs, so the player can't dig, bail
        // or be pulled back into the cell mid-fade.
        if (Fading && !_swapped) return;

        // Escaping and yard time each take over the frame, so the clock isn't counted during
        // either of them.
        if (_escaping) { Escape(me); return; }
        if (YardActive) { YardUpdate(me); return; }

        // Only the host changes game speed and reads the game clock. Guests count real time
        // instead.
        bool host = !FybCommon.FortifyApi.IsGuest;
        TimeManager tm = null;
        Il2CppScheduleOne.GameTime.SleepController sc = null;
        try { tm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<TimeManager>.Instance; } catch { }
        sc = Sleeper();
        bool sleeping = false;
        try { sleeping = sc != null && sc.IsSleepInProgress; } catch { }

        // Asleep: take them out to where they were picked up for the night, then put them back
        // when they wake.
        if (sleeping && !_wasSleeping)
        {
            // When sleep starts, the player is parked at the release spot. _sleptOut records this
            // so that waking puts them back.
            _sleptOut = true;
            Prison.Teleport(_release + Vector3.up * 0.1f, _releaseRot);
        }
        if (!sleeping && _wasSleeping && _sleptOut)
        {
            _sleptOut = false;
            PutInCell(); // back in the cell in the morning.
        }
        _wasSleeping = sleeping;

        // While asleep, any guard pass is cut off and the next one is pushed 15–25 s ahead, so
        // none starts the moment they wake.
        if (sleeping)
        {
            // No guard rounds while they sleep.
            if (_guard != 0) { _guard = 0; Cell.Torch(false, 0f); }
            _guardAt = Time.unscaledTime + UnityEngine.Random.Range(15f, 25f); // no instant pass when they wake up.
            CountTime(tm, host);
            return;
        }

        // Awake: keep them inside their cell.
        if (Time.unscaledTime >= _nextHold && !Fading)
        {
            // Every 0.5 s a player found outside the cell bounds is put back in.
            _nextHold = Time.unscaledTime + 0.5f;
            if (!Cell.Built) Cell.Build();
            if (!Cell.Inside(me.transform.position)) PutInCell();
        }

        // The clock runs at the prison's rate; at the end of the day they're put to sleep.
        if (host && Time.unscaledTime >= _nextSpeed)
        {
            _nextSpeed = Time.unscaledTime + 1f;
            // The multiplier is 60 / SecondsPerHour, so 24 at the default 2.5. It is reapplied
            // each second so that a speed change from elsewhere doesn't last.
            SetSpeed(60f / SecondsPerHour);
            try
            {
                // At the end of the game day the player is made to sleep. A developer sentence is
                // released instead.
                if (tm != null && tm.IsEndOfDay && sc != null && !sc.IsSleepInProgress)
                {
                    if (_noSleep) { Release("Released at the end of the day (developer test)."); return; }
                    sc.StartSleep();
                }
            }
            catch { }
        }
        CountTime(tm, host);

        // After release the frame ends, so no exit key is read on the same frame.
        if (_served >= _total)
        {
            Release("Released. You did " + Sentence.Span(Mathf.Max(1, _total / 60)) + ".");
            return;
        }

        // Pressing Y for the yard takes the whole frame.
        if (YardKey(me)) return;
        // The exits.
        if (CanBail && FybCommon.FortifyApi.KeyDown(KeyCode.B)) PostBail();
        if (!_serving) return;
        Marlowe();
        if (_serving) Breakout();
    }

    /// <summary>
    /// The controller is looked up with FindObjectOfType only until one is found; after that the
    /// cached one is returned.
    /// </summary>
    private static Il2CppScheduleOne.GameTime.SleepController Sleeper()
    {
        if (_sleeper != null) return _sleeper;
        try { _sleeper = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.GameTime.SleepController>(); } catch { }
        return _sleeper;
    }

    /// Out of prison: the gate hold, and the launch and the rowboat off the island.
    private static void Free(Player me)
    {
        // The gate stays held open until the walk-out time expires, the player leaves the island
        // or the player leaves the compound.
        if (_walkOut)
        {
            // Expired or left the island: lock the gate again.
            if (Time.unscaledTime > _walkOutUntil || !Prison.OnIsland(me.transform.position))
            {
                _walkOut = false;
                Prison.HoldGateOpen(false);
            }
        }
        if (_walkOut && !Prison.InCompound(me.transform.position)) Prison.HoldGateOpen(false);

        // Nothing is offered unless the prison is built and the player is near it.
        if (!Prison.Built || !Prison.Near) return;
        KeyCode key = FybCommon.FortifyApi.UseKey;
        // The launch within 3.2 m takes priority over the rowboat and returns, so only one hint
        // shows.
        if (Prison.At(Prison.LaunchSpot, 3.2f))
        {
            Hint = $"[{key}] Ride the prison launch back to town";
            if (FybCommon.FortifyApi.KeyDown(key))
            {
                _walkOut = false;
                Prison.HoldGateOpen(false);
                Fade("The prison launch takes you back across the bay, and a squad car drops you off at home.",
                    0.8f, 0.8f, 1.5f, () =>
                    {
                        Vector3 spot = Prison.FreedSpot(_release, _releaseRot, out Quaternion rot, out bool home);
                        Prison.Teleport(spot + Vector3.up * 0.1f, rot);
                    });
            }
            return;
        }
        if (Prison.NearBoat())
        {
            Hint = $"[{key}] Climb down to the rowboat and row to the mainland";
            if (FybCommon.FortifyApi.KeyDown(key))
            {
                // The shore position is taken now, and the teleport happens at the fade's swap.
                Vector3 shore = Prison.Shore(out Quaternion rot);
                Fade("You row across to the Northtown shore.", 0.8f, 0.8f, 1.5f, () =>
                {
                    Prison.Teleport(shore, rot);
                });
            }
        }
    }

    /// Schedule Marlowe's first visit.
    private static void FirstVisit(float inSeconds)
    {
        // Clears any current visit and open offer before setting the arrival time.
        _marloweHere = false;
        _offerUntil = -1f;
        _marloweAt = Time.unscaledTime + inSeconds;
    }

    /// Sgt. Marlowe comes around now and then and leans on your bars offering quiet help.
    private static void Marlowe()
    {
        // If bribes are off or there is no cell, he is never marked as present.
        if (!Bribe.Enabled || !Cell.Built) { _marloweHere = false; return; }
        float now = Time.unscaledTime;
        if (!_marloweHere)
        {
            // He only arrives while no guard pass is under way.
            if (now >= _marloweAt && _guard == 0)
            {
                _marloweHere = true;
                // Each visit lasts 45 s unless a key press extends it.
                _marloweUntil = now + 45f;
                _offerUntil = -1f;
                Say(Bribe.UsedByMe
                    ? "Sgt. Marlowe strolls up to your bars and looks you over."
                    : "Sgt. Marlowe leans on your bars. \"Psst. Got a minute?\"", 4.5f);
                PrisonSound.Step(Cell.Corridor(0f), 0.8f);
            }
            return;
        }
        if (now >= _marloweUntil)
        {
            _marloweHere = false;
            _offerUntil = -1f;
            // The next visit comes 90–140 s later, using YardCooldown as the lower bound. The
            // guard is kept away for at least 12 s after he leaves.
            _marloweAt = now + UnityEngine.Random.Range(YardCooldown, 140f);
            _guardAt = Mathf.Max(_guardAt, now + 12f);
            return;
        }
        Transform cam = Cam();
        if (cam == null) return;
        // The target is a point 1.55 m above the bars. The player must be within 5 m and looking
        // within about 35 degrees of it (a dot product of 0.82).
        Vector3 d = (Cell.AtBars + Vector3.up * 1.55f) - cam.position;
        float dist = d.magnitude;
        if (dist > 5f || Vector3.Dot(cam.forward, d / Mathf.Max(dist, 0.01f)) < 0.82f) return;
        KeyCode key = FybCommon.FortifyApi.UseKey;
        int cost = BribeCost;
        Hint = _offerUntil > now ? $"[{key}] Pay Sgt. Marlowe ${cost:N0} and walk out" : $"[{key}] Hear Sgt. Marlowe out";
        if (FybCommon.FortifyApi.KeyDown(key))
        {
            // Any press keeps him at the bars for at least 15 more seconds.
            _marloweUntil = Mathf.Max(_marloweUntil, now + 15f);
            // Once Bribe says a bribe has been used, he only refuses.
            if (Bribe.UsedByMe)
            {
                Say("Marlowe: \"Not a chance. I stuck my neck out for you once already. Never again.\"", 5.5f);
                PrisonCore.Log?.Msg("Prison Time: Marlowe won't take a second bribe.");
                return;
            }
            // The first press opens a 12 s offer. A second press inside that window pays.
            if (_offerUntil <= now)
            {
                _offerUntil = now + 12f;
                string hint = _murder ? " A murder rap costs double." : "";
                Say($"Marlowe: \"${cost:N0} and your paperwork disappears tonight. One time only, so don't come asking again.\"{hint} [{key}] again to pay.", 9f);
            }
            else PayMarlowe(cost);
        }
    }

    /// <summary>
    /// Unlike Pay and PostBail, this takes cash first and the rest from the bank as a "Cash
    /// withdrawal". For example, a cost of 5,000 with 1,200 cash takes the 1,200 and then 3,800
    /// from the bank.
    /// </summary>
    private static void PayMarlowe(int cost)
    {
        float bank = 0f, cash = 0f;
        try { bank = Money.GetOnlineBalance(); cash = Money.GetCashBalance(); } catch { }
        // Being short closes the offer, so the next press starts the conversation over.
        if (bank + cash < cost) { Say($"Marlowe: \"${cost:N0}. Come back when you've got it.\" (You don't have that much.)", 4.5f); _offerUntil = -1f; return; }
        try
        {
            float fromCash = Mathf.Min(cash, cost);
            if (fromCash > 0f) Money.ChangeCashBalance(-fromCash, true, true);
            float fromBank = cost - fromCash;
            if (fromBank > 0f) Money.CreateOnlineTransaction("Cash withdrawal", -fromBank, 1f, "Prison Time");
        }
        catch (Exception ex) { Say("Couldn't pay (" + ex.Message + ").", 3f); return; }
        // The bribe is marked as used before Release runs.
        Bribe.MarkUsed();
        PrisonCore.Log?.Msg($"Prison Time: paid Sgt. Marlowe ${cost:N0} (the one bribe in this save).");
        Release($"Sgt. Marlowe pockets the ${cost:N0} and walks you out. Your paperwork is gone.");
    }

    /// <summary>
    /// Wall progress from 0 to 1. At 1 the escape starts. A saved value is capped at 0.99.
    /// </summary>
    private static float _dig;
    /// <summary>
    /// True only on frames when the key is held in reach of the wall. Guard reads it to catch the
    /// player.
    /// </summary>
    private static bool _digging;
    /// <summary>
    /// Makes the first "quietly now" line appear once per breakout reset.
    /// </summary>
    private static bool _toldDig;
    private static float _nextScrape;
    private const float DigSeconds = 35f;

    private static int _guard;       // 0 nothing, 1 guard walking up the corridor, 2 passing, 3 walking away.
    /// <summary>
    /// Unscaled time the next guard pass starts while _guard is 0.
    /// </summary>
    private static float _guardAt;
    /// <summary>
    /// Start of the current guard phase; positions are interpolated from here.
    /// </summary>
    private static float _guardPhaseAt;
    private static float _nextStep;
    /// <summary>
    /// Counts the spoken warnings up to 2. Nothing in this class resets it, so the warning is
    /// spoken at most twice while the class stays loaded.
    /// </summary>
    private static int _guardWarned;
    /// <summary>
    /// Lengths in seconds of the guard's approach, pass and departure phases.
    /// </summary>
    private const float GuardComing = 2.8f;
    private const float GuardPassing = 4.2f;
    private const float GuardGoing = 2.6f;

    /// <summary>
    /// Besides clearing wall progress, this schedules the first guard pass 14–22 s out and cancels
    /// the loose-brick line.
    /// </summary>
    private static void ResetBreakout()
    {
        _dig = 0f;
        _digging = false;
        _toldDig = false;
        _guard = 0;
        _guardAt = Time.unscaledTime + UnityEngine.Random.Range(14f, 22f);
        _noticeAt = -1f;
        _escaping = false;
        _spotted = 0f;
        Hint = null;
    }

    /// <summary>
    /// Prefers the player camera, falls back to Camera.main, and returns null if neither exists.
    /// </summary>
    private static Transform Cam()
    {
        try
        {
            var pc = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerCamera>.Instance;
            if (pc != null && pc.Camera != null) return pc.Camera.transform;
        }
        catch { }
        return Camera.main != null ? Camera.main.transform : null;
    }

    private static void Breakout()
    {
        if (!CanEscape || !Cell.Built) return;
        // The loose-brick line is said once per sentence, and only if more than 6 hours remain.
        if (_noticeAt > 0f && Time.unscaledTime >= _noticeAt)
        {
            _noticeAt = -1f;
            if (RemainingHours > 6) Say("Low on the back wall, a few bricks look loose...", 5f);
        }
        // Dig runs before Guard, so the guard sees this frame's _digging value.
        Dig();
        Guard();
    }

    private static void Dig()
    {
        // Reset every frame, so _digging is only true while the key is actually held in reach.
        _digging = false;
        Transform cam = Cam();
        if (cam == null) return;
        Vector3 d = Cell.DigSpot - cam.position;
        float dist = d.magnitude;
        // The player must be within 2.2 m and looking within about 37 degrees of the dig spot (a
        // dot product of 0.8).
        if (dist > 2.2f || Vector3.Dot(cam.forward, d / Mathf.Max(dist, 0.01f)) < 0.8f) return;
        KeyCode key = FybCommon.FortifyApi.UseKey;
        if (_marloweHere) { Hint = "Not with Marlowe standing at the bars."; return; }
        // The footsteps hint doesn't stop digging. Holding the key while the guard passes gets the
        // player caught.
        if (_guard == 1 || _guard == 2) Hint = "Footsteps in the corridor. Keep still...";
        else Hint = _dig <= 0f ? $"[Hold {key}] Work the loose bricks free" : $"[Hold {key}] Work the loose bricks free ({Mathf.FloorToInt(_dig * 100f)}%)";
        if (FybCommon.FortifyApi.KeyHeld(key))
        {
            _digging = true;
            if (!_toldDig) { _toldDig = true; Say("Quietly now. Stop when you hear the guard coming.", 4f); }
            // Uses unscaled time, so game speed doesn't matter. A full wall takes 35 s of holding
            // at boost 1, or about 23.3 s at 1.5.
            _dig = Mathf.Min(1f, _dig + Time.unscaledDeltaTime / DigSeconds * DigBoost);
            if (Time.unscaledTime >= _nextScrape) { _nextScrape = Time.unscaledTime + 0.42f; PrisonSound.Scrape(Cell.DigSpot); }
            // A positive return from Cell.SetDig plays the brick-sliding sound.
            if (Cell.SetDig(_dig) > 0) PrisonSound.Brick(Cell.DigSpot + Vector3.up * -0.2f); // a loose brick sliding out.
            if (_dig >= 1f) StartEscape();
        }
    }

    /// <summary>
    /// Runs in four states: 0 waits for _guardAt, 1 approaches for 2.8 s, 2 passes the bars for 4.2
    /// s with the torch, and 3 leaves for 2.6 s. The pass then returns to 0 with the next one 22–45
    /// s later.
    /// </summary>
    private static void Guard()
    {
        float now = Time.unscaledTime;
        if (_guard == 0)
        {
            // A guard doesn't start a pass while Marlowe is at the bars.
            if (now >= _guardAt && !_marloweHere)
            {
                _guard = 1;
                _guardPhaseAt = now;
                _nextStep = now;
                if (_guardWarned < 2)
                {
                    _guardWarned++;
                    Say("Footsteps in the corridor. A guard is coming: leave the wall alone.", 3f);
                }
            }
            return;
        }
        float t = now - _guardPhaseAt;
        float x;
        if (_guard == 1)
        {
            // Lerp clamps its input, so x stays between -5 and -1.6 even if a frame overshoots.
            x = Mathf.Lerp(-5f, -1.6f, t / GuardComing);
            if (t >= GuardComing) { _guard = 2; _guardPhaseAt = now; }
        }
        else if (_guard == 2)
        {
            x = Mathf.Lerp(-1.6f, 1.6f, t / GuardPassing);
            Cell.Torch(true, x);
            // Only the passing phase catches digging. Caught changes the phase, so the rest of
            // this frame is skipped.
            if (_digging) { Caught(); return; }
            if (t >= GuardPassing) { _guard = 3; _guardPhaseAt = now; Cell.Torch(false, 0f); }
        }
        else
        {
            x = Mathf.Lerp(1.6f, 5f, t / GuardGoing);
            // The return skips the footstep on the frame the guard finishes leaving.
            if (t >= GuardGoing) { _guard = 0; _guardAt = now + UnityEngine.Random.Range(22f, 45f); return; }
        }
        if (now >= _nextStep)
        {
            _nextStep = now + 0.56f;
            // Volume falls off with corridor position: 1 at x = 0, and about 0.24 at x = 5.
            PrisonSound.Step(Cell.Corridor(x), Mathf.Clamp01(1.15f - Mathf.Abs(x) / 5.5f));
        }
    }

    /// More time on the sentence, capped at the longest sentence (an already longer one stays).
    private static void AddHours(int hours)
    {
        // The cap is in minutes, 10,080 at the default 7 days. A sentence already above the cap
        // keeps its length instead of shrinking, and at least one hour always stays to serve. For
        // example, 600 total with 100 served plus 6 hours gives 960.
        int cap = Mathf.Max(1, PrisonCore.MaxDays?.Value ?? 7) * 24 * 60;
        _total = Math.Max(_served + 60, Math.Min(_total + hours * 60, Math.Max(cap, _total)));
    }

    /// <summary>
    /// Caught at the wall: 40% of the progress stays (for example 0.8 becomes 0.32), six hours are
    /// added, and the guard switches straight to walking away.
    /// </summary>
    private static void Caught()
    {
        _dig *= 0.4f; // they lose most of the night's work when the bricks go back in.
        Cell.SetDig(_dig);
        Cell.Torch(false, 0f);
        AddHours(6);
        _guard = 3;
        _guardPhaseAt = Time.unscaledTime;
        Say("The guard caught you at the wall! The bricks are mortared back in, and you get 6 more hours.", 5f);
        FybCommon.FortifyApi.Notify("Prison Time", "Caught working at the wall: 6 more hours on your sentence.");
        PrisonCore.Log?.Msg("Prison Time: caught working at the wall (6 hours added).");
    }

    /// <summary>
    /// Only the torch, hint and Marlowe are cleared now. Everything else changes at the fade's
    /// swap, after the cell is torn down.
    /// </summary>
    private static void StartEscape()
    {
        Cell.Torch(false, 0f);
        Hint = null; // no stale "work the loose bricks" line once the wall's through.
        _marloweHere = false;
        Fade("You squeeze through the hole and drop onto the rocks behind the north wall.",
            0.9f, 0.6f, 1.6f, () =>
            {
                // Out through the hole: the cell goes, and they land on the rocks.
                Cell.TearDown();
                _escaping = true;
                _escapeT = 0f;
                _spotted = 0f;
                // The player isn't checked against the light for 3.5 s after landing.
                _escapeGrace = Time.unscaledTime + 3.5f;
                SetSpeed(1f);
                Prison.EscapeSweep(3.4f, true);
                // The player lands at the hole's outside point, 0.1 m up and facing a yaw of 270
                // degrees.
                Prison.Teleport(Prison.W(Prison.HoleOut.x, Prison.HoleOut.y + 0.1f, Prison.HoleOut.z),
                    Quaternion.Euler(0f, 270f, 0f));
                Say("Out! A rowboat is tied up on the north-west rocks. Keep out of the searchlight.", 6f);
                PrisonCore.Log?.Msg("Prison Time: through the wall, out on the rocks.");
            });
    }

    private static void Escape(Player me)
    {
        _escapeT += Time.deltaTime;
        // The sweep is driven with the same 3.4 s offset that StartEscape began it at, so the
        // light keeps moving smoothly.
        Vector3 cast = Prison.EscapeSweep(_escapeT + 3.4f, true);
        Vector3 p = me.transform.position;
        Vector3 rel = p - Prison.Origin;
        KeyCode key = FybCommon.FortifyApi.UseKey;

        // The rowboat is checked before the light, so the player can row away even while lit.
        if (Prison.NearBoat())
        {
            Hint = $"[{key}] Climb down into the rowboat and row for the mainland";
            if (FybCommon.FortifyApi.KeyDown(key)) { RowAway(me); return; }
        }

        // Stay in the searchlight too long and you're caught.
        if (Time.unscaledTime >= _escapeGrace)
        {
            Vector2 flat = new Vector2(p.x - cast.x, p.z - cast.z);
            // The player counts as lit only north of 20.2 m from the prison origin, within 3.1 m
            // of the light's spot horizontally and within 3 m vertically.
            bool lit = rel.z > 20.2f && flat.magnitude < 3.1f && Mathf.Abs(rel.y) < 3f;
            // Time in the light builds up while lit and drains at the same rate otherwise. More
            // than 0.35 s in total means capture.
            _spotted = lit ? _spotted + Time.deltaTime : Mathf.Max(0f, _spotted - Time.deltaTime);
            if (_spotted > 0.35f) CaughtOutside("The searchlight picks you out on the rocks.");
        }
    }

    /// You fell off the rocks while getting out: fished back.
    public static void FellIn()
    {
        // Ignored outside a sentence or during a fade. A fall while escaping counts as capture;
        // inside, the player is just put back in the cell.
        if (!_serving || Fading) return;
        if (_escaping) CaughtOutside("You slip into the sea and the guards fish you out.");
        else PutInCell(); // on the inside there's nothing to fall into.
    }

    /// <summary>
    /// Unlike being caught at the wall, all dig progress is lost here and 12 hours are added. The
    /// guard schedule restarts 14–22 s out.
    /// </summary>
    private static void CaughtOutside(string how)
    {
        _escaping = false;
        _spotted = 0f;
        Prison.EscapeSweep(0f, false);
        _dig = 0f;
        AddHours(CaughtOutsideHours);
        Fade(how + " The guards drag you back to your cell.", 0.35f, 1f, 1.6f, () =>
        {
            Cell.Build();
            Cell.SetDig(0f);
            PutInCell();
        });
        _guard = 0;
        _guardAt = Time.unscaledTime + UnityEngine.Random.Range(14f, 22f);
        Say($"Caught! The wall is patched up and you get {CaughtOutsideHours} more hours.", 6f);
        FybCommon.FortifyApi.Notify("Prison Time", $"Caught breaking out: {CaughtOutsideHours} more hours on your sentence.");
        PrisonCore.Log?.Msg($"Prison Time: caught outside the walls ({CaughtOutsideHours} hours added).");
    }

    private static void RowAway(Player me)
    {
        // Taken before the sentence state is cleared, since RemainingHours reads _total and
        // _served.
        int owed = RemainingHours; // what's left when you step off the rowboat (also the Wanted level).
        Prison.EscapeSweep(0f, false);
        _escaping = false;
        _serving = false;
        Record.HoursServed += _served / 60;
        Record.Escapes++;
        SetSpeed(1f);
        ResetBreakout();
        Vector3 shore = Prison.Shore(out Quaternion rot);
        Fade("You row for the mainland, keeping low, and wade ashore on the Northtown point.",
            0.9f, 1f, 1.8f, () =>
            {
                Prison.Teleport(shore, rot);
                // The wanted state starts only after the player has reached the shore, with the
                // hours they still owed.
                Wanted.Begin(owed, me);
            });
        PrisonCore.Log?.Msg("Prison Time: broke out with " + Sentence.Span(owed) + " still to serve.");
    }

    // --- the yard crews ---

    private const int HoursOffPerJob = 4;

    /// <summary>
    /// When the current offer was made. Both Talk branches treat an offer older than 10 s as gone.
    /// </summary>
    private static float _offerAt;
    private static bool _inYard;
    private static bool _trustLoaded;
    private static float _yardUntil;
    /// <summary>
    /// Unscaled time before which the yard can't be used again; EndYard sets it 90 s ahead.
    /// </summary>
    private static float _yardReadyAt;
    private static bool YardActive => _inYard;
    private const float YardSeconds = 120f;
    private const float YardCooldown = 90f;

    /// <summary>
    /// The yard is offered only with the prison built, the cooldown over, no Marlowe, no guard
    /// pass, no digging and at least 2 hours left.
    /// </summary>
    private static bool YardBase => Prison.Built && Time.unscaledTime >= _yardReadyAt && !_marloweHere
        && _guard == 0 && !_digging && RemainingHours >= 2;

    private static bool YardHours
    {
        get
        {
            if (Prison.Night) return false;
            try
            {
                var tm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance;
                // Clock values from 600 up to just under 1700, matching the "6 AM-5 PM" text. A
                // missing TimeManager or an exception allows yard time.
                return tm == null || (tm.CurrentTime >= 600 && tm.CurrentTime < 1700);
            }
            catch { return true; }
        }
    }

    /// <summary>
    /// The [Y] key works only while this is true. YardBarText shows the hours instead when only the
    /// time of day is wrong.
    /// </summary>
    private static bool YardReady => YardBase && YardHours;

    /// The yard's part of the status strip.
    private static string YardBarText => YardReady ? "    [Y] Yard" : YardBase ? "    Yard 6 AM-5 PM" : "";

    /// <summary>
    /// Counts whole seconds left, rounded up and never below 0.
    /// </summary>
    private static string YardBar => "PRISON YARD  -  "
        + Mathf.Max(0, Mathf.CeilToInt(_yardUntil - Time.unscaledTime)) + "s left    [Y] Back to your cell";

    /// Digging goes half again as fast once a crew trusts you enough.
    private static float DigBoost
    {
        // Any one crew at trust 3 or more is enough for the 1.5 boost. The trust values are loaded
        // lazily on first use.
        get { LoadTrust(); for (int i = 0; i < 3; i++) if (_trust[i] >= 3) return 1.5f; return 1f; }
    }

    // The three crews: their slot in the crew list, their name, their rival, and how far they trust you.
    private static readonly int[] _trust = new int[3];
    /// <summary>
    /// Index 0–2 is a gang. Its inmate sits in crew slot 2, 3 or 4.
    /// </summary>
    private static readonly int[] GangSlot = { 2, 3, 4 };
    private static readonly string[] GangName = { "Los Rojos", "The Benzies", "Blue Tide" };
    /// <summary>
    /// Each gang's rival: 0 targets 2, 1 targets 0, 2 targets 1. Every gang is some other gang's
    /// target.
    /// </summary>
    private static readonly int[] GangTarget = { 2, 0, 1 };
    /// <summary>
    /// -1 means no job has been taken.
    /// </summary>
    private static int _job = -1;
    /// <summary>
    /// -1 means no offer is open. Otherwise it is the gang that offered.
    /// </summary>
    private static int _offer = -1;
    /// <summary>
    /// Whether each gang's inmate was down last frame, so CheckFights reacts only when someone goes
    /// down.
    /// </summary>
    private static readonly bool[] _wasDown = new bool[3];

    /// <summary>
    /// Reads trust once per load. ResetYard clears the flag so the next save reads its own value.
    /// </summary>
    private static void LoadTrust()
    {
        if (_trustLoaded) return;
        _trustLoaded = true;
        // Cleared first so that missing or bad entries count as 0.
        Array.Clear(_trust, 0, 3);
        string raw = FybCommon.FortifyApi.GetData("PrisonCrews");
        if (string.IsNullOrEmpty(raw)) return;
        var p = raw.Split(',');
        // The format is "a,b,c" in invariant culture. If parsing fails, TryParse writes 0 for that
        // gang.
        for (int i = 0; i < 3 && i < p.Length; i++)
            int.TryParse(p[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out _trust[i]);
    }

    /// <summary>
    /// Written every time trust changes, in the same three-number form that LoadTrust reads.
    /// </summary>
    private static void SaveTrust() => FybCommon.FortifyApi.SetData("PrisonCrews",
        _trust[0].ToString(CultureInfo.InvariantCulture) + "," + _trust[1].ToString(CultureInfo.InvariantCulture)
        + "," + _trust[2].ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Sets _yardReadyAt to 0, so the yard is available straight away after a reset.
    /// </summary>
    internal static void ResetYard() { _trustLoaded = false; _inYard = false; _job = -1; _offer = -1; _yardReadyAt = 0; }

    /// Press Y in the cell: a guard opens your door and you get two minutes in the yard.
    private static bool YardKey(Player me)
    {
        // Returns true when the player goes out, which makes Update skip bail, Marlowe and digging
        // that frame.
        if (!YardReady || !FybCommon.FortifyApi.KeyDown(KeyCode.Y)) return false;
        LoadTrust();
        _inYard = true;
        // Two seconds are added to the 120 to cover the fade into the yard.
        _yardUntil = Time.unscaledTime + YardSeconds + 2f;
        _job = -1;
        _offer = -1;
        // Cleared so that every crew inmate starts this visit counted as standing.
        Array.Clear(_wasDown, 0, 3);
        SetSpeed(1f);
        Vector3 spot = YardSpot();
        Fade("A guard buzzes your door open. Yard time.", 0.4f, 0.4f, 0.8f, () =>
        {
            Prison.Teleport(spot, Quaternion.Euler(0f, YardCooldown, 0f));
        });
        Say("Yard time: about two minutes. The crews hang out here. Look at one of them and press " + FybCommon.FortifyApi.UseKey.ToString() + " to talk.", 7f);
        PrisonCore.Log?.Msg("Prison Time: out in the yard.");
        return true;
    }

    /// <summary>
    /// Aims at the average of the three crew posts. It raycasts down 12 m from 6 m above that
    /// point, against every layer except layer 2, and ignores triggers.
    /// </summary>
    private static Vector3 YardSpot()
    {
        // The middle of the block, where the crews sit.
        Vector3 mid = (Crew.PostOf(2) + Crew.PostOf(3) + Crew.PostOf(4)) / 3f;
        Vector3 fallback = mid + Vector3.up * 0.1f;
        try { if (Physics.Raycast(mid + Vector3.up * 6f, Vector3.down, out RaycastHit hit, 12f, ~4, QueryTriggerInteraction.Ignore)) fallback = hit.point + Vector3.up * 0.1f; }
        catch { }
        // If the ray misses or throws, the unadjusted midpoint, 0.1 m up, is used.
        return fallback;
    }

    private static void YardUpdate(Player me)
    {
        float now = Time.unscaledTime;
        // Hold the police off: clear wanted levels and crimes while you're out here.
        try
        {
            // Each frame in the yard, any crimes and pursuit are wiped, so fights out here don't
            // bring the police.
            var crime = me.CrimeData;
            if (crime != null && (crime.CurrentPursuitLevel != PlayerCrimeData.EPursuitLevel.None
                || (crime.Crimes != null && crime.Crimes.Count > 0)))
            {
                crime.ClearCrimes();
                crime.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.None);
            }
        }
        catch { }

        // Fights are checked before the yard can end, so a knockdown on the last frame still
        // counts.
        CheckFights();
        if (Prison.Night) { EndYard("Lights out. Back to your cell."); return; }
        // Y ends the visit early, and so does the timer running out.
        if (now >= _yardUntil || FybCommon.FortifyApi.KeyDown(KeyCode.Y)) { EndYard("Yard time's over. Back to your cell."); return; }
        if (!Fading) Talk(now);
    }

    /// <summary>
    /// Looks for the first crew inmate in gang order who is standing, within 3.2 m and within about
    /// 32 degrees of the camera's view (a dot product of 0.85).
    /// </summary>
    private static void Talk(float now)
    {
        Transform cam = Cam();
        if (cam == null) return;
        int target = -1;
        for (int g = 0; g < 3; g++)
        {
            if (Crew.At(GangSlot[g]) is NPC npc && !Down(npc))
            {
                Vector3 d = npc.gameObject.transform.position + Vector3.up * 1.5f - cam.position;
                float dist = d.magnitude;
                if (dist > 3.2f || Vector3.Dot(cam.forward, d / Mathf.Max(dist, 0.01f)) < 0.85f) continue;
                target = g;
                break;
            }
        }
        // With no one in view, the hint becomes a reminder of the current job, or disappears.
        if (target < 0) { Hint = _job >= 0 ? "Job for " + GangName[_job] + ": put " + Who(GangTarget[_job]) + " on the ground before yard time ends." : null; return; }

        KeyCode key = FybCommon.FortifyApi.UseKey;
        Hint = _offer == target && now - _offerAt < 10f ? $"[{key}] Take the job" : $"[{key}] Talk to {Who(target)} ({GangName[target]})";
        if (!FybCommon.FortifyApi.KeyDown(key)) return;

        // The checks run in this order: a grudge of -2 or worse refuses, the job giver nags,
        // another gang's job blocks, and an open offer is accepted. Anything else makes a new
        // offer.
        if (_trust[target] <= -2) { Say(Who(target) + ": \"Walk away. " + GangName[target] + " don't forget.\"", 5f); return; }
        if (_job == target) { Say(Who(target) + ": \"Well? " + Who(GangTarget[target]) + " is right there.\"", 4f); return; }
        if (_job >= 0) { Say(Who(target) + ": \"Heard you're running errands for " + GangName[_job] + ". Finish that first.\"", 5f); return; }
        if (_offer == target && now - _offerAt < 10f)
        {
            _job = target;
            _offer = -1;
            Say(Who(target) + ": \"Good. " + Who(GangTarget[target]) + ", " + GangName[GangTarget[target]] + ". Put him down before the guards call us in.\"", 6f);
            PrisonCore.Log?.Msg("Prison Time: took a job for " + GangName[target] + ".");
            return;
        }
        // A fresh offer lasts 10 s. The same inmate has to be pressed again inside that window to
        // take the job.
        _offer = target;
        _offerAt = now;
        string trust = _trust[target] > 0 ? " (" + GangName[target] + " trust you: " + _trust[target] + ")" : "";
        Say(Who(target) + ": \"" + Who(GangTarget[target]) + " over there runs with " + GangName[GangTarget[target]] + ". Put him on the ground and " + GangName[target] + " will make your time easier.\"" + trust + $" [{key}] again to take the job.", 9f);
    }

    /// Someone they know goes down in the yard.
    private static void CheckFights()
    {
        // Reacts only to standing-to-down changes. Anyone's knockdown counts, whoever caused it.
        for (int g = 0; g < 3; g++)
        {
            bool down = Crew.At(GangSlot[g]) is NPC npc && Down(npc);
            if (down && !_wasDown[g]) Knocked(g);
            _wasDown[g] = down;
        }
    }

    /// <summary>
    /// When the knocked inmate is the current job's target, the job giver's trust rises and the
    /// victim's falls. Any other knockdown only lowers the victim's trust.
    /// </summary>
    private static void Knocked(int gang)
    {
        if (_job >= 0 && GangTarget[_job] == gang)
        {
            int by = _job;
            _job = -1;
            // Trust is kept within -5 to 5.
            _trust[by] = Math.Min(5, _trust[by] + 1);
            _trust[gang] = Math.Max(-5, _trust[gang] - 1);
            SaveTrust();
            // Up to 4 hours off, but at least one hour always stays, and life gets nothing. For
            // example, 600 total with 0 served gives min(240, 540) = 240 minutes off.
            int off = Life ? 0 : Math.Min(HoursOffPerJob * 60, Math.Max(0, _total - _served - 60)); // minutes.
            _total -= off;
            string cut = off > 0 ? $" A guard \"loses\" {off / 60} hours of your sentence." : Life ? " Nobody can lose a life sentence, but they'll remember it." : "";
            // The back-watching line is shown only on the job that brings trust to exactly 3, when
            // DigBoost switches on.
            string watch = _trust[by] == 3 ? " " + GangName[by] + " will watch your back while you dig from now on." : "";
            Say(GangName[by] + " saw that." + cut + watch, 7f);
            FybCommon.FortifyApi.Notify("Prison Time", GangName[by] + " trust you more (" + _trust[by] + "). " + GangName[gang] + " won't forget.");
            PrisonCore.Log?.Msg("Prison Time: did a job for " + GangName[by] + " (trust " + _trust[by] + "), " + off / 60 + " hours off.");
            return;
        }
        _trust[gang] = Math.Max(-5, _trust[gang] - 1);
        SaveTrust();
        Say("You put " + Who(gang) + " on the ground. " + GangName[gang] + " will remember that.", 5f);
    }

    /// Back to the cell, inmates back on their feet.
    private static void EndYard(string why)
    {
        // Starts the 90 s cooldown. An unfinished job is dropped, and the message says so.
        _inYard = false;
        _yardReadyAt = Time.unscaledTime + YardCooldown;
        if (_job >= 0) { why += " " + GangName[_job] + " are disappointed."; _job = -1; }
        _offer = -1;
        // The inmates are revived and the player is returned to the cell at the fade's swap, out
        // of sight.
        Fade(why, 0.5f, 0.5f, 0.9f, () => { ReviveInmates(); PutInCell(); });
        PrisonCore.Log?.Msg("Prison Time: back from the yard.");
    }

    private static void ReviveInmates()
    {
        for (int g = 0; g < 3; g++)
            try { if (Crew.At(GangSlot[g]) is NPC npc && !npc.IsConscious) npc.Revive(); } catch { }
    }

    /// <summary>
    /// If the check throws, the inmate is treated as standing.
    /// </summary>
    private static bool Down(NPC n) { try { return !n.IsConscious; } catch { return false; } }

    private static string Who(int gang)
    {
        var p = Crew.People[GangSlot[gang]];
        return p.First + " " + p.Last;
    }

    // Developer sentences release at the end of the day instead of sleeping.
    private static bool _noSleep;
    /// <summary>
    /// -1 means no baseline yet. The next reading only records the value.
    /// </summary>
    private static int _lastSum = -1; // last seen TotalMinSum (the game day's running clock).

    /// Minutes served: the game clock on the host, real time at the prison's rate otherwise.
    private static void CountTime(TimeManager tm, bool host)
    {
        // The host counts the rise in the game's running minute total. For example, going from 500
        // to 530 adds 30. A jump is capped at one day (1440), and a drop adds nothing but resets
        // the baseline.
        if (host && tm != null)
        {
            int sum = -1;
            try { sum = tm.GetTotalMinSum(); } catch { }
            if (sum >= 0)
            {
                if (_lastSum >= 0 && sum > _lastSum) _served += Math.Min(sum - _lastSum, 1440);
                _lastSum = sum;
                return;
            }
        }
        // Otherwise, real frame time is converted at the prison rate. At 2.5 s per hour that is 24
        // minutes per second, and whole minutes are moved into _served while the fraction carries
        // over.
        _guestMinutes += Time.deltaTime * 60f / SecondsPerHour;
        if (_guestMinutes >= 1f)
        {
            int whole = (int)_guestMinutes;
            _served += whole;
            _guestMinutes -= whole;
        }
    }

    /// <summary>
    /// Guests never change the game speed. Failures are ignored.
    /// </summary>
    private static void SetSpeed(float x) { if (!FybCommon.FortifyApi.IsGuest) try { Il2CppScheduleOne.DevUtilities.NetworkSingleton<TimeManager>.Instance?.SetTimeSpeedMultiplier(x); } catch { } }

    /// <summary>
    /// Takes the online balance first and then cash, after the same affordability check that Pay
    /// makes.
    /// </summary>
    private static void PostBail()
    {
        int cost = BailCost;
        float online = 0f, cash = 0f;
        try { online = Money.GetOnlineBalance(); cash = Money.GetCashBalance(); } catch { }
        if (online + cash < cost) { Say($"Bail is ${cost:N0}. You don't have that much.", 3f); return; }
        try
        {
            float fromOnline = Mathf.Min(online, cost);
            if (fromOnline > 0f) Money.CreateOnlineTransaction("Bail", -fromOnline, 1f, "Prison Time");
            float fromCash = cost - fromOnline;
            if (fromCash > 0f) Money.ChangeCashBalance(-fromCash, true, true);
        }
        catch (Exception ex) { Say("Couldn't post bail (" + ex.Message + ").", 3f); return; }
        Release(Life ? $"You paid ${cost:N0} and the life sentence went away. You're out." : $"You posted ${cost:N0} bail. You're out.");
    }

    // --- fade to black ---
    private static void Fade(string text, float fadeIn, float hold, float fadeOut, Action atDark)
    {
        // Sets the timeline: the swap comes after fadeIn (at least 0.01 s), and the end after the
        // hold plus fadeOut (at least 0.2 s). For example, Release's 0.6, 0.9 and 1.6 put the swap
        // at 0.6 s and the end at 3.1 s. A new fade replaces any action still waiting.
        float now = Time.unscaledTime;
        _fadeStart = now;
        _fadeIn = Mathf.Max(0.01f, fadeIn);
        _fadeSwap = now + _fadeIn;
        _fadeOut = Mathf.Max(0.2f, fadeOut);
        _fadeEnd = _fadeSwap + Mathf.Max(0f, hold) + _fadeOut;
        _fadeText = text;
        _fadeAction = atDark;
        _swapped = false;
    }

    /// <summary>
    /// The action is cleared before it is called, so it runs once even if it throws; the exception
    /// is only logged.
    /// </summary>
    private static void UpdateFade()
    {
        if (!Fading) return;
        float now = Time.unscaledTime;
        if (!_swapped && now >= _fadeSwap)
        {
            _swapped = true;
            var a = _fadeAction;
            _fadeAction = null;
            try { if (a != null) a(); }
            catch (Exception ex) { PrisonCore.Log?.Warning("Prison Time: " + ex.Message); }
        }
        // During the hold the alpha stays at 1, because Draw measures it back from _fadeEnd.
        if (now >= _fadeEnd) _fadeStart = -1f; // fade finished.
    }

    /// <summary>
    /// Clears all sentence, fade and breakout state before reading the save, so a missing or empty
    /// entry leaves the player free.
    /// </summary>
    public static void Load()
    {
        _serving = false;
        _pending = null;
        _executing = false;
        _shown = null;
        _escaping = false; _walkOut = false; _resumeAt = -1f; _noSleep = false;
        _fadeStart = -1f;
        _fadeAction = null;
        _swapped = true;
        _marloweHere = false;
        ResetBreakout();

        string raw = FybCommon.FortifyApi.GetData(Key);
        if (string.IsNullOrEmpty(raw)) return;
        // Save strings round-trip in invariant culture: ',' and the OS list separator were colliding.
        var p = raw.Split(',');
        // A field that doesn't parse reads as 0.
        float F(int i) => float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
        // Entries with fewer than six fields are ignored. The seventh field, the dig progress, is
        // optional.
        if (p.Length >= 6)
        {
            _total = (int)F(0);
            _served = (int)F(1);
            _release = new Vector3(F(2), F(3), F(4));
            _murder = p[5] == "1";
            _dig = p.Length > 6 ? Mathf.Clamp(F(6), 0f, 0.99f) : 0f; // below 1, so a load never drops them straight through the wall.
            // A sentence that is already fully served is dropped. The release rotation isn't
            // saved, so it keeps its current value unless the station spot replaces it.
            if (_total > 0 && _served < _total)
            {
                // A release spot up in the air or on the island won't do: they're let out at the station instead.
                if (_release.y > 100f || Prison.OnIsland(_release)) _release = Prison.StationFront(out _releaseRot);
                _serving = true;
                _lastSum = -1;
                _guestMinutes = 0f;
                // The cell isn't built here. Update does that when _resumeAt passes.
                _resumeAt = Time.unscaledTime + 6f; // give the world time to load.
                PrisonCore.Log?.Msg("Prison Time: still serving (" + Sentence.Span(Mathf.CeilToInt((_total - _served) / 60f)) + " left).");
            }
        }
    }

    /// <summary>
    /// Writes "total,served,x,y,z,murder,dig" in invariant culture, for example
    /// "600,120,12.50,3.00,-40.25,0,0.350", or an empty string when not serving.
    /// </summary>
    public static void Save()
    {
        FybCommon.FortifyApi.SetData(Key, _serving
            ? (_total.ToString(CultureInfo.InvariantCulture) + "," + _served.ToString(CultureInfo.InvariantCulture)
                + "," + _release.x.ToString("0.00", CultureInfo.InvariantCulture)
                + "," + _release.y.ToString("0.00", CultureInfo.InvariantCulture)
                + "," + _release.z.ToString("0.00", CultureInfo.InvariantCulture)
                + "," + (_murder ? "1" : "0")
                + "," + Mathf.Min(_dig, 0.99f).ToString("0.000", CultureInfo.InvariantCulture))
            : "");
    }

    /// <summary>
    /// Restores normal game speed if a sentence was running, then clears everything, so the next
    /// save starts clean until its own Load.
    /// </summary>
    public static void Unload()
    {
        ResetYard();
        _sleeper = null;
        if (_serving) SetSpeed(1f);
        _serving = false;          // the next save loads its own sentence.
        _pending = null;
        _executing = false;
        _shown = null;
        _fadeStart = -1f;
        _fadeAction = null;
        _swapped = true;
        _escaping = false; _walkOut = false; _marloweHere = false;
        Cell.TearDown();
        ResetBreakout();
    }

    /// A line of text near the bottom of the screen for a few seconds.
    public static void Say(string s, float secs) { _say = s; _sayUntil = Time.unscaledTime + secs; }

    /// Everything the mod draws: execution, fade, sentence, status strip, breakout and lines.
    public static void Draw()
    {
        // Draws in order: execution screen, fade, sentence box, status strip, breakout bar and
        // spoken line. The execution screen returns early and hides everything else.
        float w = Screen.width, h = Screen.height;

        // Execution: black, "EXECUTED", record reset, then blank.
        if (_blackUntil > 0f && Time.unscaledTime < _blackUntil)
        {
            float t = Time.unscaledTime - _blackStart;
            float left = _blackUntil - Time.unscaledTime;
            // Ramps in over 0.6 s and out over the last 2 s. The red title appears from 0.8 s and
            // the grey lines from 1.8 s, each over 0.8 s.
            float a = Mathf.Clamp01(t / 0.6f) * Mathf.Clamp01(left / 2f);
            FybCommon.FortifyApi.UiFill(new Rect(0, 0, w, h), new Color(0f, 0f, 0f, a));
            var red = new Color(0.9f, 0.15f, 0.15f, a * Mathf.Clamp01((t - 0.8f) / 0.8f));
            FybCommon.FortifyApi.UiText(new Rect(0, h / 2f - 70f, w, 60f), "EXECUTED", 46, red, TextAnchor.MiddleCenter, true);
            var g = new Color(0.85f, 0.85f, 0.88f, a * Mathf.Clamp01((t - 1.8f) / 0.8f));
            FybCommon.FortifyApi.UiText(new Rect(0, h / 2f, w, 30f), _blackText ?? "", 20, g, TextAnchor.MiddleCenter, true);
            FybCommon.FortifyApi.UiText(new Rect(0, h / 2f + 34f, w, 30f), "Your record starts over.", 20, g, TextAnchor.MiddleCenter, true);
            return;
        }

        // Fade to black.
        if (Fading)
        {
            float now = Time.unscaledTime;
            // Before the swap the alpha rises over _fadeIn. After it, the alpha falls over the
            // final _fadeOut.
            float a = now < _fadeSwap
                ? Mathf.Clamp01((now - _fadeStart) / _fadeIn)
                : Mathf.Clamp01((_fadeEnd - now) / _fadeOut);
            FybCommon.FortifyApi.UiFill(new Rect(0, 0, w, h), new Color(0f, 0f, 0f, a));
            if (!string.IsNullOrEmpty(_fadeText))
                FybCommon.FortifyApi.UiText(new Rect(w * 0.1f, h / 2f - 30f, w * 0.8f, 60f), _fadeText, 20, new Color(0.88f, 0.88f, 0.9f, a), TextAnchor.MiddleCenter, true);
        }

        // The sentence, shown when they're taken in.
        if (_shown != null && Time.unscaledTime < _shownUntil && !(Fading && !_swapped))
        {
            // The box grows 26 px for each charge line, starting at 150 px.
            int n = _shown.Lines.Count;
            float bh = 150f + n * 26f, bw = 620f;
            var box = new Rect(w / 2f - bw / 2f, h / 2f - bh / 2f - 40f, bw, bh);
            FybCommon.FortifyApi.UiFill(box, new Color(0.05f, 0.05f, 0.06f, 0.92f));
            FybCommon.FortifyApi.UiFrame(box, _shown.Death ? new Color(0.8f, 0.1f, 0.1f) : new Color(0.75f, 0.75f, 0.78f), 2f);
            FybCommon.FortifyApi.UiText(new Rect(box.x, box.y + 12f, bw, 34f), _shown.Death ? "SENTENCED TO DEATH" : "SENTENCED", 28, _shown.Death ? new Color(1f, 0.3f, 0.3f) : Color.white, TextAnchor.MiddleCenter, true);
            float y = box.y + 56f;
            foreach (var (name, hrs) in _shown.Lines)
            {
                FybCommon.FortifyApi.UiText(new Rect(box.x + 24f, y, bw - 200f, 24f), name, 16, new Color(0.85f, 0.85f, 0.88f), TextAnchor.MiddleLeft, false);
                FybCommon.FortifyApi.UiText(new Rect(box.x + bw - 180f, y, 156f, 24f), Sentence.Span(hrs), 16, new Color(0.85f, 0.85f, 0.88f), TextAnchor.MiddleRight, false);
                y += 26f;
            }
            // A death sentence shows the murder count. Otherwise the total time is shown.
            string total = _shown.Death ? $"{Record.TotalMurders} killings on your record: the court shows no mercy." : "Total: " + Sentence.Span(_shown.Hours) + " at Hyland Point State Prison";
            FybCommon.FortifyApi.UiText(new Rect(box.x, box.y + bh - 70f, bw, 30f), total, 20, _shown.Death ? new Color(1f, 0.45f, 0.4f) : new Color(1f, 0.85f, 0.5f), TextAnchor.MiddleCenter, true);
            string orOut = CanEscape ? " Or find a way out." : "";
            string opts = _shown.Death
                ? (Money2() >= 1e6f ? "Press B now to pay $1,000,000 and walk." : "Only $1,000,000 could change the judge's mind.")
                : !CanBail ? "No bail." + orOut
                : IsLife(_shown) ? "A life sentence: $1,000,000 gets you out (press B in your cell)." + orOut
                : "Serve your time, or press B in your cell to post bail." + orOut;
            FybCommon.FortifyApi.UiText(new Rect(box.x, box.y + bh - 38f, bw, 24f), opts, 14, _shown.Death ? new Color(1f, 0.75f, 0.5f) : new Color(0.7f, 0.7f, 0.72f), TextAnchor.MiddleCenter, true);
        }

        // In-cell strip: time left, post bail, the yard, and Marlowe when he's at the bars.
        if (_serving && _resumeAt < 0f && !_escaping)
        {
            // Hidden during the post-load wait and while escaping. It grows to 62 px to add a
            // Marlowe line.
            bool marlowe = MarloweAtBars;
            var bar = new Rect(w / 2f - 300f, 14f, 600f, marlowe ? 62f : 40f);
            FybCommon.FortifyApi.UiFill(bar, new Color(0.08f, 0.08f, 0.09f, 0.82f));
            string left = Sentence.Span(RemainingHours);
            string opt = (CanBail ? Life ? $"    [B] Pay ${BailCost:N0} (life)" : $"    [B] Post bail ${BailCost:N0}" : "    No bail") + YardBarText;
            // While in the yard, the strip shows the yard countdown instead of the sentence time.
            FybCommon.FortifyApi.UiText(new Rect(bar.x, bar.y, bar.width, 40f), YardActive ? YardBar : $"PRISON  -  {left} left" + opt, 18, new Color(1f, 0.88f, 0.55f), TextAnchor.MiddleCenter, true);
            if (marlowe)
                FybCommon.FortifyApi.UiText(new Rect(bar.x, bar.y + 36f, bar.width, 22f), Bribe.UsedByMe ? "Sgt. Marlowe is at your bars." : "Sgt. Marlowe is at your bars. Look at him and press " + FybCommon.FortifyApi.UseKey + " to hear him out.", 14, new Color(0.85f, 0.85f, 0.88f), TextAnchor.MiddleCenter, true);
        }

        // Breakout in progress.
        if (_escaping && !Fading)
        {
            // Switches to a red warning as soon as any time in the light has built up.
            var bar = new Rect(w / 2f - 330f, 14f, 660f, 40f);
            FybCommon.FortifyApi.UiFill(bar, new Color(0.1f, 0.05f, 0.04f, 0.84f));
            FybCommon.FortifyApi.UiText(bar, _spotted > 0f ? "THE LIGHT IS ON YOU - MOVE!" : "BREAKOUT  -  get to the rowboat on the north-west rocks. Stay out of the light.", 17, _spotted > 0f ? new Color(1f, 0.35f, 0.3f) : new Color(1f, 0.75f, 0.5f), TextAnchor.MiddleCenter, true);
        }

        // The current line, with a drop shadow.
        if (_say != null && Time.unscaledTime < _sayUntil)
        {
            // The same text is drawn 2 px down and right in translucent black first, as a shadow.
            var box = new Rect(w / 2f - 560f, h * 0.765f, 1120f, 48f);
            FybCommon.FortifyApi.UiText(new Rect(box.x + 2f, box.y + 2f, box.width, box.height), _say, 21, new Color(0f, 0f, 0f, 0.75f), TextAnchor.MiddleCenter, true);
            FybCommon.FortifyApi.UiText(box, _say, 21, new Color(1f, 0.92f, 0.75f), TextAnchor.MiddleCenter, true);
        }
    }

    // --- developer testing ---
    public static void DevSentence(int hours, bool death)
    {
        // Builds a sentence without an arrest. The hours are split into a first line of up to 12
        // and a second line with the rest; for example, 30 becomes 12 and 18. _noSleep makes the
        // end of the day release the player instead of sleeping.
        var me = Player.Local;
        if (me == null || _serving) return;
        _noSleep = true;
        var s = new Sentence { Hours = hours, Death = death };
        s.Lines.Add(("Possession (high severity)", Math.Min(hours, CaughtOutsideHours)));
        if (hours > CaughtOutsideHours) s.Lines.Add(("Drug trafficking", hours - CaughtOutsideHours));
        Begin(s, me);
        _noSleep = true;
    }

    /// <summary>
    /// Only acts during a sentence.
    /// </summary>
    public static void DevRelease() { if (_serving) Release("Released (developer)."); }

    /// Straight through the wall, or into the boat if already out.
    public static void DevEscape()
    {
        // Ignored outside a sentence or mid-fade. Once outside, the player is moved straight to
        // the rowboat.
        if (!_serving || Fading) return;
        if (_escaping)
        {
            // Already out: step into the boat.
            Prison.Teleport(Prison.W(Prison.BoatSpot.x, Prison.BoatSpot.y + 0.1f, Prison.BoatSpot.z), Quaternion.Euler(0f, 270f, 0f));
            return;
        }
        if (!Cell.Built) return;
        _marloweHere = false;
        // Sets full progress so StartEscape runs without any digging.
        _dig = 1f; // no work needed this once
        Cell.SetDig(1f);
        StartEscape();
    }

    /// Dev: save, tear the cell down and load the sentence back from the save,
    /// logging what the save held.
    public static void DevReload()
    {
        // Refused unless the player is in the cell and no fade is running.
        if (!_serving || _escaping || Fading)
        {
            PrisonCore.Log?.Msg("Prison Time: dev reload only works while you're in your cell.");
            return;
        }
        // Saves first and keeps the raw string for the log line. Load clears _noSleep, so it is
        // restored afterwards.
        Save();
        bool wasNoSleep = _noSleep;
        string raw = FybCommon.FortifyApi.GetData(Key);
        Cell.TearDown();
        _serving = false;
        _marloweHere = false;
        // The player is moved out before Load, and Load's 6 s resume puts them back in the cell.
        Prison.Teleport(_release + Vector3.up * 0.1f, _releaseRot);
        Load(); // puts them back in the cell a few seconds later.
        _noSleep = wasNoSleep;
        PrisonCore.Log?.Msg($"Prison Time: dev reload from \"{raw}\": serving {_serving}, {Sentence.Span(RemainingHours)} left, back in the cell in 6 s.");
    }
}
