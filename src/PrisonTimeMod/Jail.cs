/*
 * Turns an arrest into a sentence counted in game minutes and runs everything that happens during
 * it, from one Update entry point plus Draw for what shows on screen. NoticeOpened stores the
 * charges as a pending Sentence, and CheckNoticeClosed later hands it to Begin, which either
 * starts the death-penalty countdown or fades the player into the cell. While the player is
 * serving, Update keeps them in the cell, counts time, and offers bail, the guard's bribe, digging
 * while a corridor guard makes his rounds, the yard with its crews, and the breakout to the
 * rowboat. Screen fades run one at a time and make their scene change at full dark. Save and Load
 * keep the running sentence as one comma-separated line, and crew trust is kept under a key of its
 * own.
 */
using System;
using System.Globalization;
using FybCommon;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.PlayerScripts;
using S1API.Entities;
using S1API.Money;
using UnityEngine;
using Player = Il2CppScheduleOne.PlayerScripts.Player;
using NPC = S1API.Entities.NPC;

namespace PrisonTimeMod
{
    /// <summary>Hyland Point State Prison: the sentence, the cell, digging to a breakout, and the yard.</summary>
    internal static class Jail
    {
        /// <summary>
        /// Cleared at the start of each Update call and set by whichever prompt applies during that
        /// call, so a prompt never outlives its condition.
        /// </summary>
        public static string Hint;
        public static bool Serving => _serving;
        /// <summary>True while the player is out of the cell digging a way out.</summary>
        public static bool Escaping => _escaping;
        /// <summary>
        /// True only while the player is serving in a built cell, is not out on the rocks, and
        /// Marlowe is present. Draw uses it to make the status bar taller for his line.
        /// </summary>
        public static bool MarloweAtBars => _serving && !_escaping && _marloweHere && Cell.Built;
        /// <summary>
        /// Guest counting adds Time.deltaTime * 60 / 60 minutes, so one real second serves one game
        /// minute. The host's speed multiplier works out to 60 / 60 = 1.
        /// </summary>
        static float SecondsPerHour => 60f; // one in-game hour per real minute

        /// <summary>
        /// At this pace sentence hours are also real minutes, so a 5-hour sentence reads as "5 real
        /// minutes".
        /// </summary>
        static string Mins(int hours) => hours == 1 ? "1 real minute" : hours + " real minutes";

        /// <summary>
        /// Bribe prices it from the whole hours still owed and from whether the sentence carries a
        /// murder charge.
        /// </summary>
        static int BribeCost => Bribe.Cost(RemainingHours, _murder);
        /// <summary>
        /// Escape and bail are both treated as allowed when their config entry is absent.
        /// </summary>
        static bool CanEscape => PrisonCore.AllowEscape?.Value ?? true;
        /// <summary>
        /// _total and _served are minutes. The remainder rounds up to whole hours and never drops
        /// below 1. Example: 600 total with 61 served leaves 539 minutes, which is 8.98, shown as 9
        /// hours.
        /// </summary>
        static int RemainingHours => Mathf.Max(1, Mathf.CeilToInt((_total - _served) / 60f));
        /// <summary>
        /// Cap in hours for an ordinary sentence: MaxDays (7 when unset, at least 1) times 24, so
        /// 168 by default.
        /// </summary>
        static int MaxHours => Mathf.Max(1, PrisonCore.MaxDays?.Value ?? 7) * 24;
        /// <summary>
        /// A murder charge, or a total that reaches MaxHours in minutes (168 * 60 = 10,080 by
        /// default), makes the sentence a life term.
        /// </summary>
        static bool Life => _murder || _total >= MaxHours * 60;
        /// <summary>
        /// A life term costs the flat LifeBail. Otherwise each remaining hour costs BailPerHour
        /// (150 when unset, never negative), so 9 hours at 150 is $1,350.
        /// </summary>
        static int BailCost => Life ? LifeBail : Mathf.RoundToInt(RemainingHours * Mathf.Max(0f, PrisonCore.BailPerHour?.Value ?? 150f));
        static bool CanBail => PrisonCore.AllowBail?.Value ?? true;
        /// <summary>
        /// Same test as Life, but on a Sentence's own hours and murders, so the judgement box can
        /// use it for any sentence it shows.
        /// </summary>
        static bool IsLife(Sentence s) => s != null && (s.Murders > 0 || s.Hours >= MaxHours);

        /// <summary>
        /// When the loose-bricks hint is due; -1 when none is pending.
        /// </summary>
        static float _noticeAt = -1f;
        /// <summary>
        /// Fade timeline in unscaled seconds: the start, the swap at full dark, and the end. A
        /// start above zero means a fade is running.
        /// </summary>
        static float _fadeStart = -1f, _fadeSwap, _fadeEnd;
        static float _fadeIn, _fadeOut;
        static string _fadeText;
        /// <summary>
        /// Runs once, at the swap. _swapped stays false until then, and Update holds back the cell
        /// logic while it is false.
        /// </summary>
        static Action _fadeAction;
        static bool _swapped = true;
        static bool Fading => _fadeStart > 0f;

        /// <summary>
        /// Last TimeManager minute sum seen on the host. -1 means the next reading only sets the
        /// baseline.
        /// </summary>
        static int _lastSum = -1;
        /// <summary>
        /// Charges read from the arrest screen, waiting for it to close.
        /// </summary>
        static Sentence _pending;
        /// <summary>
        /// The sentence shown in the judgement box until _shownUntil.
        /// </summary>
        static Sentence _shown;
        static float _shownUntil;
        static float _pendingAt;
        static ArrestNoticeScreen _notice;
        /// <summary>
        /// Next poll time for the notice check, and whether the still-waiting log line has been
        /// written.
        /// </summary>
        static float _pendingCheck;
        static bool _pendingTold;
        /// <summary>
        /// _murder holds for the whole sentence and is also the saved murder flag.
        /// </summary>
        static bool _serving, _murder;
        static int _total, _served;
        /// <summary>
        /// Fraction of a minute carried between calls while time follows the real-time pace.
        /// </summary>
        static float _guestMinutes;
        /// <summary>
        /// Where the player stood when sentenced. Release, the launch ride and sleep all use it.
        /// </summary>
        static Vector3 _release;
        static Quaternion _releaseRot = Quaternion.identity;
        /// <summary>
        /// Save-data key for the running sentence line.
        /// </summary>
        const string Key = "Serving";
        /// <summary>
        /// After a load, the time when the player is put back in the cell; -1 when nothing is
        /// waiting.
        /// </summary>
        static float _resumeAt = -1f;
        /// <summary>
        /// _sleptOut marks a sleep that moved the player to the release spot. _wasSleeping lets
        /// each call detect when a sleep starts and ends.
        /// </summary>
        static bool _sleptOut, _wasSleeping;
        /// <summary>
        /// Throttles: the in-cell position check runs every 0.5 s, and the host's speed is set
        /// every 1 s.
        /// </summary>
        static float _nextHold, _nextSpeed;
        /// <summary>
        /// Bottom-of-screen message and its expiry, both set through Say.
        /// </summary>
        static string _say;
        static float _sayUntil;
        /// <summary>
        /// A death sentence is pending. Execute runs at _executeAt unless the player buys it off
        /// first.
        /// </summary>
        static bool _executing;
        static float _executeAt;
        /// <summary>
        /// Execution blackout window and its text, painted by Draw.
        /// </summary>
        static float _blackStart = -1f, _blackUntil = -1f;
        static string _blackText;

        static bool _walkOut;
        static float _walkOutUntil;
        // Marlowe's one-man-only bribe and his next visit.
        static bool _marloweHere;
        /// <summary>
        /// When his next visit is due, when the current one ends, and until when his price offer
        /// stands (-1 for no offer).
        /// </summary>
        static float _marloweAt, _marloweUntil, _offerUntil;

        /// <summary>
        /// Flat price for bail on a life term. BuyOffDeath charges the same amount to commute a
        /// death sentence.
        /// </summary>
        internal const int LifeBail = 1000000;

        static SleepController Sleeper()
        {
            // The first SleepController found is cached. A failed lookup leaves the cache null, so
            // the next call searches again. Unload clears the cache.
            if (_sleeper != null) return _sleeper;
            try { _sleeper = UnityEngine.Object.FindObjectOfType<SleepController>(); } catch { }
            return _sleeper;
        }

        public static void NoticeOpened(ArrestNoticeScreen screen)
        {
            try
            {
                // A new arrest screen is ignored while the player is serving, so charges never
                // stack onto a running sentence.
                if (_serving || screen == null) return;
                // Sentence.For builds the charges, and Wanted.Caught hears of them at once, before
                // the player is taken in.
                _pending = Sentence.For(screen.recordedCrimes);
                Wanted.Caught(_pending);
                _pendingAt = Time.unscaledTime;
                _notice = screen;
                // Zero lets the first poll run as soon as the one-second grace in
                // CheckNoticeClosed has passed.
                _pendingCheck = 0f;
                _pendingTold = false;
                PrisonCore.Log?.Msg($"Prison Time: charged with {_pending.Lines.Count} thing(s), {Sentence.Span(_pending.Hours)}{(_pending.Death ? ", death penalty" : "")}.");
            }
            catch (Exception e) { PrisonCore.Log?.Warning("Prison Time: " + e.Message); }
        }

        // The sentence starts once the arrest notice is closed and the player is no longer arrested,
        // or after a timeout if either hangs on.
        static void CheckNoticeClosed()
        {
            // Waits at least one second after the notice opened, then polls every 0.25 s.
            if (_pending == null || Time.unscaledTime - _pendingAt < 1f || Time.unscaledTime < _pendingCheck) return;
            _pendingCheck = Time.unscaledTime + 0.25f;
            bool open = false;
            // Reading the notice can throw once its object is gone. That counts as closed and
            // drops the reference.
            try { open = _notice != null && _notice.isOpen; } catch { _notice = null; }
            Player me = Player.Local;
            // Without a local player the sentence stays pending and is tried again on a later
            // poll.
            if (me == null) return;
            bool arrested = me.IsArrested;
            float t = Time.unscaledTime - _pendingAt;
            if (open || arrested)
            {
                // The log line is written once, after 12 s of waiting.
                if (t > 12f && !_pendingTold)
                {
                    _pendingTold = true;
                    PrisonCore.Log?.Msg($"Prison Time: still waiting to take you in (notice open {open}, arrested {arrested}).");
                }
                // Timeouts: an open notice is waited on for up to 25 s, and a player who is still
                // arrested for up to 40 s. Example: notice closed but still arrested at 30 s
                // returns here; at 40 s the sentence begins anyway.
                if (t < 25f || (arrested && t < 40f)) return;
            }
            // Pending is cleared before Begin so the sentence cannot start twice, and a developer
            // sentence's end-of-day flag does not carry into a real one.
            Sentence s = _pending;
            _pending = null;
            _notice = null;
            _noSleep = false;
            Begin(s, me);
        }

        static void Begin(Sentence s, Player me)
        {
            if (s == null) return;
            // A death sentence skips the cell entirely and starts the execution countdown.
            if (s.Death) { BeginExecution(s); return; }
            // A zero-hour sentence without death does nothing, and the pending charges are already
            // gone by now.
            if (s.Hours > 0)
            {
                // Sentences over ten hours are scaled.
                if (s.Hours > 10) s.Hours = Sentence.Scale(s.Hours);
                // Convictions go up here, on execution and on a commuted death sentence.
                Record.Convictions++;
                // The murders are handed to this sentence, so pending murders restart from zero.
                Record.PendingMurders = 0;   // this sentence takes them; the next murders count again
                _murder = s.Murders > 0;
                _shown = s;
                _shownUntil = Time.unscaledTime + 11f;
                // Position and facing at sentencing are kept for the ride home and for sleeping.
                _release = me.transform.position;
                _releaseRot = me.transform.rotation;
                // From here on the sentence is tracked in minutes, so 9 hours becomes 540.
                _total = s.Hours * 60;
                _served = 0;
                _guestMinutes = 0f;
                _lastSum = -1;
                _serving = true;
                _escaping = false;
                _walkOut = false;
                Prison.HoldGateOpen(false);
                // Resets digging and schedules the first guard round 14 to 22 s out.
                ResetBreakout();
                // The loose-bricks hint comes 14 s in, after the 11 s judgement box has gone.
                _noticeAt = Time.unscaledTime + 14f;
                // Marlowe's first visit is due 9 s from now.
                FirstVisit(9f);
                // A 0.01 s fade-in goes almost straight to black. At full dark the cell is built
                // with an untouched wall and the player is moved in.
                Fade("The prison bus takes you down to the harbor, and the launch carries you out to Hyland Point State Prison.", 0.01f, 1.4f, 1.6f,
                    () => { Cell.Build(); Cell.SetDig(0f); PutInCell(); });
                FortifyApi.Notify("Prison Time", "Sentenced to " + Sentence.Span(s.Hours) + " at Hyland Point State Prison (" + Mins(s.Hours) + ").");
                PrisonCore.Log?.Msg($"Prison Time: sentenced to {Sentence.Span(s.Hours)}. Conviction number {Record.Convictions}.");
            }
        }
        static void PutInCell()
        {
            // Builds the cell on demand, so any path that needs the player inside still works
            // after a teardown.
            if (!Cell.Built) Cell.Build();
            Prison.Teleport(Cell.Spawn, Cell.Facing);
        }

        static void Release(string why)
        {
            _serving = false;
            _escaping = false;
            _walkOut = false;
            // Integer division adds only whole hours served to the record, so 119 minutes counts
            // as 1.
            Record.HoursServed += _served / 60;
            // Puts the host's clock back to normal speed.
            SetSpeed(1f);
            ResetBreakout();
            _marloweHere = false;
            // Switches the searchlight sweep off in case the release comes mid-breakout.
            Prison.EscapeSweep(0f, false);
            Prison.HoldGateOpen(false);
            Fade("You collect your things. The prison launch carries you back across the bay and a squad car drops you off at home.", 0.6f, 0.9f, 1.6f,
                () =>
                {
                    // The cell is torn down only at full dark, so the player never sees it vanish.
                    Cell.TearDown();
                    // FreedSpot picks the drop-off from the sentencing spot and reports whether it
                    // is home.
                    Vector3 spot = Prison.FreedSpot(_release, _releaseRot, out Quaternion face, out bool home);
                    Prison.Teleport(spot + Vector3.up * 0.1f, face);
                    PrisonCore.Log?.Msg("Prison Time: released to " + (home ? "home" : "town") + " at " + spot.ToString("F1") + ".");
                });
            // Said at once. Draw paints the message after the fade, so it stays readable over the
            // black.
            Say(why + " You're home.", 7f);
            FortifyApi.Notify("Prison Time", why);
            PrisonCore.Log?.Msg("Prison Time: " + why);
        }

        // ---------- The death sentence ----------

        static void BeginExecution(Sentence s)
        {
            // The judgement box, which tells the player about B, stays up across the whole 8 s
            // countdown.
            _shown = s;
            _shownUntil = Time.unscaledTime + 9f;
            _executing = true;
            _executeAt = Time.unscaledTime + 8f;
            PrisonCore.Log?.Msg($"Prison Time: {Record.TotalMurders} murders on your record. The court hands down the death penalty.");
        }

        // The execution: cash taken, estate taken, a fresh start.
        static void Execute()
        {
            // Cleared first, so Update cannot run the execution twice.
            _executing = false;
            float cash = 0f, bank = 0f;
            // All cash is taken. A failed read leaves cash at 0, and the message then says $0.
            try { cash = Money.GetCashBalance(); if (cash > 0f) Money.ChangeCashBalance(-cash, true, false); } catch { }
            try
            {
                // EstateTaken (0.5 when unset) is clamped to 0..1, and the bank share is floored:
                // 12,345 at 0.5 takes 6,172.
                float frac = Mathf.Clamp01(PrisonCore.EstateTaken?.Value ?? 0.5f);
                bank = Mathf.Floor(Money.GetOnlineBalance() * frac);
                if (bank > 0f) Money.CreateOnlineTransaction("Court: estate seized", -bank, 1f, "Prison Time");
            } catch { }
            // Both murder counts go to zero as part of the record starting over.
            Record.Executions++;
            Record.PendingMurders = 0;
            Record.TotalMurders = 0;
            Record.Convictions++;
            // Starts the 9 s blackout that Draw paints over everything else.
            _blackStart = Time.unscaledTime;
            _blackUntil = Time.unscaledTime + 9f;
            _blackText = $"The state took ${cash:N0} in cash and ${bank:N0} from your account.";
            string msg = $"Executed. The state took ${cash:N0} cash and ${bank:N0} from your account. Your record starts over.";
            Say("You come round. Your record starts over.", 6f);
            FortifyApi.Notify("Prison Time", "Executed. Your record starts over.");
            PrisonCore.Log?.Msg("Prison Time: " + msg);
        }

        static float TotalMoney()
        {
            // Bank plus cash, or 0 if either read fails. This gates the B key and the wording of
            // the death box.
            float b = 0f;
            try { b = Money.GetOnlineBalance() + Money.GetCashBalance(); } catch { }
            return b;
        }

        static void BuyOffDeath()
        {
            // $1,000,000 to the judge: the death sentence goes away.
            if (!Pay(LifeBail, "Court: sentence commuted")) return;
            // Reached only once Pay has taken the money. The countdown stops and the judgement box
            // closes.
            _executing = false;
            _shown = null;
            // Pending murders are cleared but TotalMurders is kept, unlike on an execution.
            Record.PendingMurders = 0;
            Record.Convictions++;
            Say("$1,000,000 changes hands in the judge's chambers. The sentence is commuted. You walk.", 7f);
            FortifyApi.Notify("Prison Time", "Paid $1,000,000. Death sentence commuted.");
            PrisonCore.Log?.Msg("Prison Time: paid $1,000,000 to get out of the death penalty.");
        }

        /// <summary>Take money from bank and pocket, online first. False (and a line) if there is not enough.</summary>
        static bool Pay(int cost, string what)
        {
            float bank = 0f, cash = 0f;
            // A failed balance read leaves both at 0, which reads as not enough money.
            try { bank = Money.GetOnlineBalance(); cash = Money.GetCashBalance(); } catch { }
            if (bank + cash < cost) { Say($"That takes ${cost:N0}. You don't have that much.", 3f); return false; }
            try
            {
                // Online balance first, then the rest from cash: a cost of 1,000,000 with 700,000
                // in the bank takes 300,000 in cash.
                float fromBank = Mathf.Min(bank, cost);
                if (fromBank > 0f) Money.CreateOnlineTransaction(what, -fromBank, 1f, "Prison Time");
                float rest = cost - fromBank;
                if (rest > 0f) Money.ChangeCashBalance(-rest, true, true);
            }
            catch (Exception e) { Say("Couldn't pay (" + e.Message + ").", 3f); return false; }
            return true;
        }

        // ---------- Update ----------

        public static void Update()
        {
            Hint = null;
            // The fade advances first, so its at-dark action has run before any state below is
            // read.
            UpdateFade();
            CheckNoticeClosed();
            // The death penalty can still be bought off: the $1,000,000 is explained in the judgement screen.
            if (_executing && FortifyApi.KeyDown(KeyCode.B) && TotalMoney() >= LifeBail) BuyOffDeath();
            // Uses unscaled time, so the countdown runs whatever the time scale.
            if (_executing && Time.unscaledTime >= _executeAt) Execute();
            Player me = Player.Local;
            if (me == null) return;
            if (!_serving)
            {
                // Outside a sentence only the launch and rowboat prompts run, and not during a
                // fade.
                if (!Fading) Free(me);
                return;
            }
            // After a load, waits out the 6 s delay, then rebuilds the cell with the saved dig
            // progress and resumes.
            if (_resumeAt > 0f)
            {
                if (Time.unscaledTime < _resumeAt) return;
                _resumeAt = -1f;
                Cell.Build();
                Cell.SetDig(_dig);
                PutInCell();
                FirstVisit(8f);
                Say("Back in your cell at Hyland Point. " + Sentence.Span(RemainingHours) + " to go.", 5f);
            }
            if (Fading && !_swapped) return;       // the world behind the curtain is off now
            // The breakout skips everything below: no cell hold, no time counting, no bail.
            if (_escaping) { Escape(me); return; }

            // The yard before anything else: the race check and the lockouts would undo the scene.
            try { YardGym.Ensure(); } catch { }
            // The yard also returns before CountTime, so the sentence does not run down while the
            // player is out there.
            if (YardActive) { YardUpdate(me); return; }

            // Time: on the host it follows the TimeManager's minute count, on a guest the real-time pace.
            // A player who sleeps waits it out at the release spot and goes back to the cell on waking.
            bool host = !FortifyApi.IsGuest;
            // Either lookup may fail. A null manager sends counting to the real-time pace.
            TimeManager tm = null;
            SleepController sc = null;
            try { tm = NetworkSingleton<TimeManager>.Instance; } catch { }
            sc = Sleeper();
            bool sleeping = false;
            try { sleeping = sc != null && sc.IsSleepInProgress; } catch { }
            // On falling asleep the player is moved out to the release spot once, and on waking
            // they go back to the cell.
            if (sleeping && !_wasSleeping)
            {
                _sleptOut = true;
                Prison.Teleport(_release + Vector3.up * 0.1f, _releaseRot);
            }
            if (!sleeping && _wasSleeping && _sleptOut) { _sleptOut = false; PutInCell(); }
            _wasSleeping = sleeping;
            if (sleeping)
            {
                // A guard mid-round is called off and his torch put out.
                if (_guard != 0) { _guard = 0; Cell.Torch(false, 0f); }
                // The guard waits out the sleep.
                _guardAt = Time.unscaledTime + UnityEngine.Random.Range(15f, 25f);
                // Time still counts during sleep, but the sentence-end check below waits until the
                // player wakes.
                CountTime(tm, host);
                return;
            }

            // Every 0.5 s a player found outside the cell bounds is moved back in, though not
            // during a fade.
            if (Time.unscaledTime >= _nextHold && !Fading)
            {
                _nextHold = Time.unscaledTime + 0.5f;
                if (!Cell.Built) Cell.Build();
                if (!Cell.Inside(me.transform.position)) PutInCell();
            }

            if (host && Time.unscaledTime >= _nextSpeed)
            {
                // Applied every second on the host. With 60 seconds per hour the multiplier is 1.
                _nextSpeed = Time.unscaledTime + 1f;
                SetSpeed(60f / SecondsPerHour);
                // Developer sentences end at the end of the day.
                try { if (_noSleep && tm != null && tm.IsEndOfDay) { Release("Released at the end of the day (developer test)."); return; } } catch { }
            }
            CountTime(tm, host);
            // Checked right after counting. The span shows whole hours, at least 1.
            if (_served >= _total) { Release("Released. You did " + Sentence.Span(Math.Max(1, _total / 60)) + "."); return; }

            // A Y press that opens the yard ends this call.
            if (YardKey(me)) return;

            // If the payment fails, the player keeps serving and the rest of the call runs.
            if (CanBail && FortifyApi.KeyDown(KeyCode.B)) { PostBail(); if (!_serving) return; }
            Marlowe();
            // Marlowe's bribe may have released the player, and digging is skipped then.
            if (_serving) Breakout();
        }

        /// <summary>Outside the cell (and not in the yard): ride the launch back to town, or row to
        /// the mainland.</summary>
        static void Free(Player me)
        {
            if (_walkOut)
            {
                if (Time.unscaledTime > _walkOutUntil || !Prison.OnIsland(me.transform.position)) { _walkOut = false; Prison.HoldGateOpen(false); }
            }
            if (_walkOut && !Prison.InCompound(me.transform.position)) Prison.HoldGateOpen(false);
            // Prompts appear only near a built prison.
            if (!Prison.Built || !Prison.Near) return;
            KeyCode key = FortifyApi.UseKey;
            // The launch prompt comes first; the rowboat is offered only away from the launch
            // spot.
            if (Prison.At(Prison.LaunchSpot, 3.2f))
            {
                Hint = $"[{key}] Ride the prison launch back to town";
                if (FortifyApi.KeyDown(key))
                {
                    _walkOut = false;
                    Prison.HoldGateOpen(false);
                    // The launch drops the player at FreedSpot, the same place a release uses.
                    Fade("The prison launch takes you back across the bay, and a squad car drops you off at home.", 0.8f, 0.8f, 1.5f,
                        () => { Prison.Teleport(Prison.FreedSpot(_release, _releaseRot, out Quaternion f, out _) + Vector3.up * 0.1f, f); });
                }
            }
            else if (Prison.NearBoat())
            {
                Hint = $"[{key}] Climb down to the rowboat and row to the mainland";
                if (FortifyApi.KeyDown(key))
                {
                    // The shore spot is chosen now, and the teleport happens at full dark.
                    Vector3 shore = Prison.Shore(out Quaternion face);
                    Fade("You row across to the Northtown shore.", 0.8f, 0.8f, 1.5f,
                        () => Prison.Teleport(shore, face));
                }
            }
        }

        // ---------- Marlowe ----------

        static void FirstVisit(float inSeconds) { _marloweHere = false; _offerUntil = -1f; _marloweAt = Time.unscaledTime + inSeconds; }

        /// <summary>Sgt. Marlowe strolls up to your bars every now and then. While he's there you can't dig.
        /// Hand over his money and he walks you out. One time only.</summary>
        static void Marlowe()
        {
            // With bribes disabled or no cell, he never appears.
            if (!Bribe.Enabled || !Cell.Built) { _marloweHere = false; return; }
            float now = Time.unscaledTime;
            if (!_marloweHere)
            {
                // He arrives no earlier than _marloweAt and waits while a guard round is under
                // way.
                if (now < _marloweAt || _guard != 0) return;
                _marloweHere = true;
                // Each visit lasts 45 s unless talking extends it.
                _marloweUntil = now + 45f;
                _offerUntil = -1f;
                Say(Bribe.UsedByMe ? "Sgt. Marlowe strolls up to your bars and looks you over."
                                   : "Sgt. Marlowe leans on your bars. \"Psst. Got a minute?\"", 4.5f);
                PrisonSound.Step(Cell.Corridor(0f), 0.8f);
                return;
            }
            if (now >= _marloweUntil)
            {
                // After he leaves, the next visit is 90 to 140 s away and the guard is held back
                // for at least 12 s.
                _marloweHere = false;
                _offerUntil = -1f;
                _marloweAt = now + UnityEngine.Random.Range(90f, 140f);
                _guardAt = Mathf.Max(_guardAt, now + 12f);
                return;
            }
            Transform t = Cam();
            // If no camera is found, there is no prompt.
            if (t == null) return;
            // Aims at a point 1.55 m above the bars. The player must be within 5 m and facing
            // within about 35 degrees (dot 0.82).
            Vector3 toBars = (Cell.AtBars + Vector3.up * 1.55f) - t.position;
            float d = toBars.magnitude;
            if (d > 5f || Vector3.Dot(t.forward, toBars / Mathf.Max(d, 0.01f)) < 0.82f) return;
            KeyCode key = FortifyApi.UseKey;
            int cost = BribeCost;
            // The prompt shows the price while an offer stands.
            Hint = _offerUntil > now ? $"[{key}] Pay Sgt. Marlowe ${cost:N0} and walk out" : $"[{key}] Hear Sgt. Marlowe out";
            if (FortifyApi.KeyDown(key))
            {
                // He stays while you talk.
                _marloweUntil = Mathf.Max(_marloweUntil, now + 15f);
                // Once a bribe has been paid in this save, he only refuses.
                if (Bribe.UsedByMe)
                {
                    Say("Marlowe: \"Not a chance. I stuck my neck out for you once already. Never again.\"", 5.5f);
                    PrisonCore.Log?.Msg("Prison Time: Marlowe won't take a second bribe.");
                    return;
                }
                // The first press makes the offer, good for 12 s, and a second press in that
                // window pays.
                if (_offerUntil <= now)
                {
                    _offerUntil = now + 12f;
                    string death = _murder ? " A murder rap costs double." : "";
                    Say($"Marlowe: \"${cost:N0} and your paperwork disappears tonight. One time only, so don't come asking again.\"{death} [{key}] again to pay.", 9f);
                    return;
                }
                PayMarlowe(cost);
            }
        }

        static void PayMarlowe(int cost)
        {
            // Unlike Pay and bail, Marlowe takes cash first and the bank covers the rest: 5,000
            // with 2,000 in the pocket takes 3,000 from the account.
            float bank = 0f, cash = 0f;
            try { bank = Money.GetOnlineBalance(); cash = Money.GetCashBalance(); } catch { }
            // If the player is short, the offer is withdrawn, so the next press hears it again.
            if (bank + cash < cost) { Say($"Marlowe: \"${cost:N0}. Come back when you've got it.\" (You don't have that much.)", 4.5f); _offerUntil = -1f; return; }
            try
            {
                float fromCash = Mathf.Min(cash, cost);
                if (fromCash > 0f) Money.ChangeCashBalance(-fromCash, true, true);
                float fromBank = cost - fromCash;
                if (fromBank > 0f) Money.CreateOnlineTransaction("Cash withdrawal", -fromBank, 1f, "Prison Time");
            }
            catch (Exception e) { Say("Couldn't pay (" + e.Message + ").", 3f); return; }
            // Marked used only after the money has moved, so a failed payment does not use up the
            // one bribe.
            Bribe.MarkUsed();
            PrisonCore.Log?.Msg($"Prison Time: paid Sgt. Marlowe ${cost:N0} (the one bribe in this save).");
            Release($"Sgt. Marlowe pockets the ${cost:N0} and walks you out. Your paperwork is gone.");
        }

        // ---------- The breakout ----------

        static void ResetBreakout()
        {
            // Clears the dig and guard state and schedules the next round 14 to 22 s out. It also
            // clears _escaping and the hint.
            _dig = 0f; _digging = false; _toldDig = false;
            _guard = 0; _guardAt = Time.unscaledTime + UnityEngine.Random.Range(14f, 22f);
            _noticeAt = -1f; _escaping = false; _spotted = 0f;
            Hint = null;
        }

        static Transform Cam()
        {
            // Prefers the player camera. Any failure falls back to Camera.main, then to null.
            try
            {
                PlayerCamera pc = PlayerSingleton<PlayerCamera>.Instance;
                if (pc != null && pc.Camera != null) return pc.Camera.transform;
            }
            catch { }
            return Camera.main != null ? Camera.main.transform : null;
        }

        /// <summary>Digging from inside the cell, and the guard on his rounds.</summary>
        static void Breakout()
        {
            // Nothing happens with escape disabled or no cell.
            if (!CanEscape || !Cell.Built) return;
            if (_noticeAt > 0f && Time.unscaledTime >= _noticeAt)
            {
                _noticeAt = -1f;
                // The hint is given only when more than 6 hours remain.
                if (RemainingHours > 6) Say("Low on the back wall, a few bricks look loose...", 5f);
            }
            // Dig runs before Guard, so the guard sees this call's key state.
            Dig();
            Guard();
        }

        static void Dig()
        {
            // Reset on each call: only a call that holds the key while facing the wall counts as
            // digging.
            _digging = false;
            Transform cam = Cam();
            if (cam == null) return;
            Vector3 to = Cell.DigSpot - cam.position;
            float dist = to.magnitude;
            // The dig spot must be within 2.2 m and in view within about 37 degrees (dot 0.8).
            if (dist > 2.2f || Vector3.Dot(cam.forward, to / Mathf.Max(dist, 0.01f)) < 0.8f) return;
            KeyCode key = FortifyApi.UseKey;
            // Marlowe at the bars blocks digging entirely.
            if (_marloweHere) { Hint = "Not with Marlowe standing at the bars."; return; }
            // While the guard is coming or passing, the prompt warns instead. Holding the key
            // still digs, and doing so while he passes gets the player caught.
            if (_guard == 1 || _guard == 2) Hint = "Footsteps in the corridor. Keep still...";
            else Hint = _dig <= 0f ? $"[Hold {key}] Work the loose bricks free"
                              : $"[Hold {key}] Work the loose bricks free ({Mathf.FloorToInt(_dig * 100f)}%)";
            if (FortifyApi.KeyHeld(key))
            {
                _digging = true;
                if (!_toldDig) { _toldDig = true; Say("Quietly now. Stop when you hear the guard coming.", 4f); }
                // A full wall takes DigSeconds / DigBoost of holding: 35 s, or about 23.3 s with a
                // crew's 1.5 boost.
                _dig = Mathf.Min(1f, _dig + Time.unscaledDeltaTime / DigSeconds * DigBoost);
                // The scrape sound plays at most every 0.42 s.
                if (Time.unscaledTime >= _nextScrape) { _nextScrape = Time.unscaledTime + 0.42f; PrisonSound.Scrape(Cell.DigSpot); }
                // A bigger bite comes loose with a thud; smaller ones register only on the timer above
                if (Cell.SetDig(_dig) > 0) PrisonSound.Brick(Cell.DigSpot + Vector3.up * -0.2f);
                // Reaching 1 starts the escape. The fade then holds Update back, so this fires
                // only once.
                if (_dig >= 1f) StartEscape();
            }
        }

        // ---------- Guards on the corridor ----------

        // A guard walks past the cell: his footsteps come closer, his torch shows as he passes the bars,
        // and anyone caught at the wall then pays for it.
        const float DigSeconds = 35f;
        /// <summary>
        /// _dig runs from 0 to 1 and is what the cell wall and the save line show.
        /// </summary>
        static float _dig, _nextScrape;
        static bool _digging, _toldDig;
        /// <summary>
        /// Round phase: 0 idle, 1 coming, 2 passing the bars, 3 going.
        /// </summary>
        static int _guard;
        static float _guardAt, _guardPhaseAt, _nextStep;
        /// <summary>
        /// The spoken warning is given only on the first two rounds.
        /// </summary>
        static int _guardWarned;
        /// <summary>
        /// Phase lengths in seconds: a full round takes 2.8 + 4.2 + 2.6 = 9.6 s.
        /// </summary>
        const float GuardComing = 2.8f, GuardPassing = 4.2f, GuardGoing = 2.6f;

        static void Guard()
        {
            float now = Time.unscaledTime;
            if (_guard == 0)
            {
                if (now < _guardAt || _marloweHere) return;   // he's at the bars: nobody comes down the corridor
                // Phase start times drive his position, and the first footstep sounds at once.
                _guard = 1; _guardPhaseAt = now; _nextStep = now;
                if (_guardWarned < 2) { _guardWarned++; Say("Footsteps in the corridor. A guard is coming: leave the wall alone.", 3f); }
                return;
            }
            // Position along the corridor: negative while approaching, positive while leaving,
            // with the bars between -1.6 and 1.6.
            float t = now - _guardPhaseAt;
            float y;
            if (_guard == 1)
            {
                y = Mathf.Lerp(-5f, -1.6f, t / GuardComing);
                if (t >= GuardComing) { _guard = 2; _guardPhaseAt = now; }
            }
            else if (_guard == 2)
            {
                y = Mathf.Lerp(-1.6f, 1.6f, t / GuardPassing);
                Cell.Torch(true, y);
                // Caught only while the torch passes; digging during the coming or going phases
                // goes unseen.
                if (_digging) { Caught(); return; }
                if (t >= GuardPassing) { _guard = 3; _guardPhaseAt = now; Cell.Torch(false, 0f); }
            }
            else
            {
                y = Mathf.Lerp(1.6f, 5f, t / GuardGoing);
                // The next round comes 22 to 45 s later, and no step plays on this call.
                if (t >= GuardGoing) { _guard = 0; _guardAt = now + UnityEngine.Random.Range(22f, 45f); return; }
            }
            if (now >= _nextStep)
            {
                _nextStep = now + 0.56f;
                // Volume falls with distance: about 1 at the bars, and 1.15 - 5/5.5, about 0.24,
                // at either end.
                PrisonSound.Step(Cell.Corridor(y), Mathf.Clamp01(1.15f - Mathf.Abs(y) / 5.5f));
            }
        }

        static void AddHours(int hours)
        {
            int cap = 600;
            // Works in minutes. The total can grow to 600 (10 hours) or to its current value if
            // that is larger, and always ends at least an hour past what is served. Example: total
            // 300, served 200, plus 6 hours gives min(660, 600) = 600. A total of 900 gets nothing
            // added.
            _total = Math.Max(_served + 60, Math.Min(_total + hours * 60, Math.Max(cap, _total)));
        }

        static void Caught()
        {
            // Two fifths of the progress survive: 0.75 becomes 0.3.
            _dig *= 0.4f;
            Cell.SetDig(_dig);
            Cell.Torch(false, 0f);
            AddHours(6);
            // The guard moves straight on to leaving.
            _guard = 3;
            _guardPhaseAt = Time.unscaledTime;
            Say("The guard caught you at the wall! The bricks are mortared back in, and you get 6 more hours.", 5f);
            FortifyApi.Notify("Prison Time", "Caught working at the wall: 6 more hours on your sentence.");
            PrisonCore.Log?.Msg("Prison Time: caught working at the wall (6 hours added).");
        }

        // ---------- Breakout, part two: out on the rocks ----------

        static bool _escaping;
        /// <summary>
        /// _escapeT drives the searchlight, _spotted is seconds spent in the light, and
        /// _escapeGrace marks the end of the safe start.
        /// </summary>
        static float _escapeT, _spotted, _escapeGrace;

        static void StartEscape()
        {
            Cell.Torch(false, 0f);
            Hint = null;
            _marloweHere = false;
            // At full dark the cell comes down, the breakout starts and the player lands outside
            // the hole facing 270 degrees.
            Fade("You squeeze through the hole and drop onto the rocks behind the north wall.", 0.9f, 0.6f, 1.6f,
                () =>
                {
                    Cell.TearDown();
                    _escaping = true;
                    _escapeT = 0f;
                    _spotted = 0f;
                    _escapeGrace = Time.unscaledTime + 3.5f;
                    SetSpeed(1f);
                    // The searchlight starts at sweep time 3.4, which Escape continues from.
                    Prison.EscapeSweep(3.4f, true);
                    Prison.Teleport(Prison.W(Prison.HoleOut.x, Prison.HoleOut.y + 0.1f, Prison.HoleOut.z), Quaternion.Euler(0f, 270f, 0f));
                    Say("Out! A rowboat is tied up on the north-west rocks. Keep out of the searchlight.", 6f);
                    PrisonCore.Log?.Msg("Prison Time: through the wall, out on the rocks.");
                });
        }

        static void Escape(Player me)
        {
            // Uses scaled frame time, unlike the unscaled timers elsewhere in this class.
            _escapeT += Time.deltaTime;
            Vector3 lamp = Prison.EscapeSweep(_escapeT + 3.4f, true);   // where the searchlight is now
            Vector3 p = me.transform.position;
            Vector3 rel = p - Prison.Origin;
            KeyCode key = FortifyApi.UseKey;

            // The boat can be boarded even before the grace period ends.
            if (Prison.NearBoat())
            {
                Hint = $"[{key}] Climb down into the rowboat and row for the mainland";
                if (FortifyApi.KeyDown(key)) { RowAway(me); return; }
            }
            // No spotting for 3.5 s after landing.
            if (Time.unscaledTime < _escapeGrace) return;
            // Spotted: standing in the lamp circle on the rocks or in the water.
            Vector2 inCircle = new Vector2(p.x - lamp.x, p.z - lamp.z);
            // The player is exposed when more than 20.2 m along z from Prison.Origin, within 3.1 m
            // of the lamp across the ground, and within 3 m of the origin in height.
            bool exposed = rel.z > 20.2f && inCircle.magnitude < 3.1f && Mathf.Abs(rel.y) < 3f;
            // Time in the light builds up and drains at the same rate, and past 0.35 s the player
            // is caught. Example: 0.2 s in and 0.1 s out leaves 0.1; another 0.3 s in reaches 0.4
            // and is caught.
            _spotted = exposed ? _spotted + Time.deltaTime : Mathf.Max(0f, _spotted - Time.deltaTime);
            if (_spotted > 0.35f) CaughtOutside("The searchlight picks you out on the rocks.");
        }

        /// <summary>Slipping in the sea. Out on the rocks that is a catch; in the cell the player is
        /// put back in the cell.</summary>
        public static void FellIn()
        {
            // Ignored during a fade and when the player is not serving.
            if (_serving && !Fading)
            {
                if (_escaping) { CaughtOutside("You slip into the sea and the guards fish you out."); return; }
                // Any other fall while serving puts the player back in the cell.
                PutInCell();
            }
        }

        static void CaughtOutside(string how)
        {
            _escaping = false;
            _spotted = 0f;
            Prison.EscapeSweep(0f, false);
            _dig = 0f;   // the wall is patched up: the digging starts over
            // Twelve more hours, subject to the limits in AddHours.
            AddHours(CaughtOutsideHours);
            // The cell is rebuilt with an intact wall at full dark.
            Fade(how + " The guards drag you back to your cell.", 0.35f, 1f, 1.6f,
                () => { Cell.Build(); Cell.SetDig(0f); PutInCell(); });
            // Guard rounds restart 14 to 22 s out.
            _guard = 0;
            _guardAt = Time.unscaledTime + UnityEngine.Random.Range(14f, 22f);
            Say($"Caught! The wall is patched up and you get {CaughtOutsideHours} more hours.", 6f);
            FortifyApi.Notify("Prison Time", $"Caught breaking out: {CaughtOutsideHours} more hours on your sentence.");
            PrisonCore.Log?.Msg($"Prison Time: caught outside the walls ({CaughtOutsideHours} hours added).");
        }

        static void RowAway(Player me)
        {
            // Owed hours are read before the state is cleared, and handed to Wanted once the
            // player is ashore.
            int owed = RemainingHours;
            Prison.EscapeSweep(0f, false);
            _escaping = false;
            _serving = false;
            // Whole hours served go on the record, as on a release.
            Record.HoursServed += _served / 60;
            Record.Escapes++;
            SetSpeed(1f);
            ResetBreakout();
            Vector3 shore = Prison.Shore(out Quaternion face);
            Fade("You row for the mainland, keeping low, and wade ashore on the Northtown point.", 0.9f, 1f, 1.8f,
                () => { Prison.Teleport(shore, face); Wanted.Begin(owed, me); });
            PrisonCore.Log?.Msg("Prison Time: broke out with " + Sentence.Span(owed) + " still to serve.");
        }

        // ---------- Helpers ----------

        static void CountTime(TimeManager tm, bool host)
        {
            // On the host, served time follows the game's total minute count.
            if (host && tm != null)
            {
                int sum = -1;
                // Stays -1 if the read fails, which falls through to the real-time pace below.
                try { sum = tm.GetTotalMinSum(); } catch { }
                bool endOfDay = false;
                try { endOfDay = tm.IsEndOfDay; } catch { }
                if (sum >= 0 && !endOfDay)
                {
                    // Adds the minutes since the last reading, at most 1440 (one day) per step; an
                    // equal or lower reading adds nothing. Example: 500 then 503 serves 3 minutes.
                    if (_lastSum >= 0 && sum > _lastSum) _served += Math.Min(sum - _lastSum, 1440);
                    _lastSum = sum;
                    return;
                }
                // At end of day the baseline is still updated, so the next reading does not add
                // the whole gap. That call counts real time instead.
                if (sum >= 0)
                    _lastSum = sum;
            }
            // Real-time pace: one minute per real second. Whole minutes move into _served and the
            // fraction is kept.
            _guestMinutes += Time.deltaTime * 60f / SecondsPerHour;
            if (_guestMinutes >= 1f) { int whole = (int)_guestMinutes; _served += whole; _guestMinutes -= whole; }
        }

        static void SetSpeed(float x)
        {
            // Guests return at once.
            if (FortifyApi.IsGuest) return;
            // Only the host has a TimeManager.
            try { NetworkSingleton<TimeManager>.Instance?.SetTimeSpeedMultiplier(x); } catch { }
        }

        static void PostBail()
        {
            // Priced when B is pressed: remaining whole hours times the hourly rate, or the flat
            // life price.
            int cost = BailCost;
            float bank = 0f, cash = 0f;
            try { bank = Money.GetOnlineBalance(); cash = Money.GetCashBalance(); } catch { }
            if (bank + cash < cost) { Say($"Bail is ${cost:N0}. You don't have that much.", 3f); return; }
            try
            {
                // Bank first, then cash, as in Pay.
                float fromBank = Mathf.Min(bank, cost);
                if (fromBank > 0f) Money.CreateOnlineTransaction("Bail", -fromBank, 1f, "Prison Time");
                float fromCash = cost - fromBank;
                if (fromCash > 0f) Money.ChangeCashBalance(-fromCash, true, true);
            }
            catch (Exception e) { Say("Couldn't post bail (" + e.Message + ").", 3f); return; }
            Release(Life ? $"You paid ${cost:N0} and the life sentence went away. You're out." : $"You posted ${cost:N0} bail. You're out.");
        }

        // ---------- Fading ----------

        static void Fade(string text, float fadeIn, float hold, float fadeOut, Action atDark)
        {
            // A new fade replaces any running one, including an at-dark action that has not yet
            // run.
            float now = Time.unscaledTime;
            _fadeStart = now;
            // Minimums are 0.01 s in and 0.2 s out, and the hold is never negative. Example: 0.8,
            // 0.8, 1.5 is fully dark at 0.8 s and ends at 3.1 s.
            _fadeIn = Mathf.Max(0.01f, fadeIn);
            _fadeSwap = now + _fadeIn;
            _fadeOut = Mathf.Max(0.2f, fadeOut);
            _fadeEnd = _fadeSwap + Mathf.Max(0f, hold) + _fadeOut;
            _fadeText = text;
            _fadeAction = atDark;
            _swapped = false;
        }

        static void UpdateFade()
        {
            if (!Fading) return;
            float now = Time.unscaledTime;
            if (!_swapped && now >= _fadeSwap)
            {
                _swapped = true;
                // The action is taken and cleared before it runs, so it runs once even if it
                // throws or starts another fade.
                Action a = _fadeAction;
                _fadeAction = null;
                try { a?.Invoke(); } catch (Exception e) { PrisonCore.Log?.Warning("Prison Time: " + e.Message); }
            }
            // Fading turns false at the end time.
            if (now >= _fadeEnd) _fadeStart = -1f;
        }

        // ---------- Save ----------

        public static void Load()
        {
            _serving = false;
            _pending = null;
            _executing = false;
            _shown = null;
            // A sentence from the last game must not carry into this one: clear everything the saved
            // line is about to (maybe) put back, so a save with no prison data means walking free.
            _escaping = false;
            _walkOut = false;
            _resumeAt = -1f;
            _noSleep = false;
            _fadeStart = -1f;
            _fadeAction = null;
            _swapped = true;
            _marloweHere = false;
            ResetBreakout();
            // The saved line holds total minutes, served minutes, release x, y and z, the murder
            // flag and the dig. Fewer than six fields means no sentence.
            string bits = FortifyApi.GetData(Key);
            if (string.IsNullOrEmpty(bits)) return;
            string[] f = bits.Split(',');
            if (f.Length < 6) return;
            // Fields that do not parse read as 0. Invariant culture matches Save.
            float Num(int i) => float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
            _total = (int)Num(0);
            _served = (int)Num(1);
            _release = new Vector3(Num(2), Num(3), Num(4));
            // Only "1" means murder.
            _murder = f[5] == "1";
            // Dig is kept below 1, so a reload restores the wall short of fully open.
            _dig = f.Length > 6 ? Mathf.Clamp(Num(6), 0f, 0.99f) : 0f;
            // A finished or zero sentence loads as free.
            if (_total > 0 && _served < _total)
            {
                // Never drop a player back on the island after a reload
                if (_release.y > 100f || Prison.OnIsland(_release)) _release = Prison.StationFront(out _releaseRot);
                _serving = true;
                _lastSum = -1;
                _guestMinutes = 0f;
                // The player goes back to the cell 6 s after loading. The facing is not part of
                // the saved line.
                _resumeAt = Time.unscaledTime + 6f;
                PrisonCore.Log?.Msg("Prison Time: still serving (" + Sentence.Span(Mathf.CeilToInt((_total - _served) / 60f)) + " left).");
            }
        }

        public static void Save()
        {
            // Writes an empty string when not serving, which Load reads as free. A save made
            // during the breakout keeps the sentence, and loading puts the player back in the cell
            // with the wall at most 99% open.
            FortifyApi.SetData(Key, _serving
                ? string.Join(",", _total.ToString(CultureInfo.InvariantCulture), _served.ToString(CultureInfo.InvariantCulture),
                    _release.x.ToString("0.00", CultureInfo.InvariantCulture), _release.y.ToString("0.00", CultureInfo.InvariantCulture), _release.z.ToString("0.00", CultureInfo.InvariantCulture),
                    _murder ? "1" : "0", Mathf.Min(_dig, 0.99f).ToString("0.000", CultureInfo.InvariantCulture))
                : "");
        }

        // ---------- Reset ----------

        public static void Unload()
        {
            // Yard state and the sleep cache are cleared. The host's speed is reset only if a
            // sentence was running.
            ResetYard();
            _sleeper = null;
            if (_serving) SetSpeed(1f);
            _serving = false;
            _pending = null;
            _executing = false;
            _shown = null;
            _fadeStart = -1f;
            _fadeAction = null;
            _swapped = true;
            _escaping = false;
            _walkOut = false;
            _marloweHere = false;
            Cell.TearDown();
            ResetBreakout();
        }

        // ---------- Drawing ----------

        public static void Say(string s, float secs) { _say = s; _sayUntil = Time.unscaledTime + secs; }

        public static void Draw()
        {
            float sw = Screen.width, sh = Screen.height;
            // The execution blackout is drawn alone and returns, hiding everything else for its 9
            // s.
            if (_blackUntil > 0f && Time.unscaledTime < _blackUntil)
            {
                float since = Time.unscaledTime - _blackStart;
                float left = _blackUntil - Time.unscaledTime;
                // Fades in over 0.6 s and out over the last 2 s. The title appears from 0.8 s and
                // the details from 1.8 s, each over 0.8 s.
                float alpha = Mathf.Clamp01(since / 0.6f) * Mathf.Clamp01(left / 2f);
                FortifyApi.UiFill(new Rect(0f, 0f, sw, sh), new Color(0f, 0f, 0f, alpha));
                Color red = new Color(0.9f, 0.15f, 0.15f, alpha * Mathf.Clamp01((since - 0.8f) / 0.8f));
                FortifyApi.UiText(new Rect(0f, sh / 2f - 70f, sw, 60f), "EXECUTED", 46, red, TextAnchor.MiddleCenter, true);
                Color pale = new Color(0.85f, 0.85f, 0.88f, alpha * Mathf.Clamp01((since - 1.8f) / 0.8f));
                FortifyApi.UiText(new Rect(0f, sh / 2f, sw, 30f), _blackText ?? "", 20, pale, TextAnchor.MiddleCenter, true);
                FortifyApi.UiText(new Rect(0f, sh / 2f + 34f, sw, 30f), "Your record starts over.", 20, pale, TextAnchor.MiddleCenter, true);
                return;
            }
            if (Fading)
            {
                float now = Time.unscaledTime;
                // Darkness rises over the fade-in, stays full through the hold because the time
                // left still exceeds the fade-out, then falls. Example with 0.8/0.8/1.5: at 2.35
                // s, 0.75 / 1.5 = 0.5.
                float dark = now < _fadeSwap ? Mathf.Clamp01((now - _fadeStart) / _fadeIn) : Mathf.Clamp01((_fadeEnd - now) / _fadeOut);
                FortifyApi.UiFill(new Rect(0f, 0f, sw, sh), new Color(0f, 0f, 0f, dark));
                if (!string.IsNullOrEmpty(_fadeText))
                    FortifyApi.UiText(new Rect(sw * 0.1f, sh / 2f - 30f, sw * 0.8f, 60f), _fadeText, 20, new Color(0.88f, 0.88f, 0.9f, dark), TextAnchor.MiddleCenter, true);
            }
            // The judgement box waits for the fade's swap, so it appears over the new scene.
            if (_shown != null && Time.unscaledTime < _shownUntil && (!Fading || _swapped))
            {
                bool death = _shown.Death;
                // The box grows 26 px per charge, so three charges make it 228 px tall.
                float boxH = 150f + _shown.Lines.Count * 26f;
                float boxW = 620f;
                Rect box = new Rect(sw / 2f - boxW / 2f, sh / 2f - boxH / 2f - 40f, boxW, boxH);
                FortifyApi.UiFill(box, new Color(0.05f, 0.05f, 0.06f, 0.92f));
                FortifyApi.UiFrame(box, death ? new Color(0.8f, 0.1f, 0.1f) : new Color(0.75f, 0.75f, 0.78f), 2f);
                FortifyApi.UiText(new Rect(box.x, box.y + 12f, boxW, 34f), death ? "SENTENCED TO DEATH" : "SENTENCED", 28,
                    death ? new Color(1f, 0.3f, 0.3f) : Color.white, TextAnchor.MiddleCenter, true);
                float lineY = box.y + 56f;
                foreach (var line in _shown.Lines)
                {
                    FortifyApi.UiText(new Rect(box.x + 24f, lineY, boxW - 48f, 24f), line.Item1, 16, new Color(0.85f, 0.85f, 0.88f), TextAnchor.MiddleLeft, false);
                    lineY += 26f;
                }
                string total = death ? $"{Record.TotalMurders} killings on your record: the court shows no mercy."
                                     : "Total: " + Sentence.Span(_shown.Hours) + " at Hyland Point State Prison (" + Mins(_shown.Hours) + ")";
                FortifyApi.UiText(new Rect(box.x, box.y + boxH - 70f, boxW, 30f), total, 20,
                    death ? new Color(1f, 0.45f, 0.4f) : new Color(1f, 0.85f, 0.5f), TextAnchor.MiddleCenter, true);
                string orEscape = CanEscape ? " Or find a way out." : "";
                string way;
                // The death text depends on whether the player can afford the million right now.
                if (death) way = TotalMoney() >= LifeBail ? "Press B now to pay $1,000,000 and walk." : "Only $1,000,000 could change the judge's mind.";
                else if (!CanBail) way = "No bail." + orEscape;
                else if (IsLife(_shown)) way = "A life sentence: $1,000,000 gets you out (press B in your cell)." + orEscape;
                else way = "Serve your time, or press B in your cell to post bail." + orEscape;
                FortifyApi.UiText(new Rect(box.x, box.y + boxH - 38f, boxW, 24f), way, 14,
                    death ? new Color(1f, 0.75f, 0.5f) : new Color(0.7f, 0.7f, 0.72f), TextAnchor.MiddleCenter, true);
            }
            // The status bar shows only once the player is actually in the cell, not while waiting
            // after a load or out on the rocks.
            if (_serving && _resumeAt < 0f && !_escaping)
            {
                bool marlowe = MarloweAtBars;
                // Taller when Marlowe's line is added.
                Rect bar = new Rect(sw / 2f - 300f, 14f, 600f, marlowe ? 62f : 40f);
                FortifyApi.UiFill(bar, new Color(0.08f, 0.08f, 0.09f, 0.82f));
                string left = Sentence.Span(RemainingHours);
                string options = (!CanBail ? "    No bail" : Life ? $"    [B] Pay ${BailCost:N0} (life)" : $"    [B] Post bail ${BailCost:N0}") + YardBarText;
                // In the yard the bar shows the yard countdown instead.
                FortifyApi.UiText(new Rect(bar.x, bar.y, bar.width, 40f), YardActive ? YardBar : "PRISON  -  " + left + " left" + options, 18,
                    new Color(1f, 0.88f, 0.55f), TextAnchor.MiddleCenter, true);
                if (marlowe)
                    FortifyApi.UiText(new Rect(bar.x, bar.y + 36f, bar.width, 22f),
                        Bribe.UsedByMe ? "Sgt. Marlowe is at your bars." : "Sgt. Marlowe is at your bars. Look at him and press " + FortifyApi.UseKey + " to hear him out.",
                        14, new Color(0.85f, 0.85f, 0.88f), TextAnchor.MiddleCenter, true);
            }
            if (_escaping && !Fading)
            {
                Rect strip = new Rect(sw / 2f - 330f, 14f, 660f, 40f);
                FortifyApi.UiFill(strip, new Color(0.1f, 0.05f, 0.04f, 0.84f));
                // Turns red as soon as any spotting time has built up.
                bool lit = _spotted > 0f;
                FortifyApi.UiText(strip, lit ? "THE LIGHT IS ON YOU - MOVE!" : "BREAKOUT  -  get to the rowboat on the north-west rocks. Stay out of the light.", 17,
                    lit ? new Color(1f, 0.35f, 0.3f) : new Color(1f, 0.75f, 0.5f), TextAnchor.MiddleCenter, true);
            }
            if (_say != null && Time.unscaledTime < _sayUntil)
            {
                Rect line = new Rect(sw / 2f - 560f, sh * 0.765f, 1120f, 48f);
                // Drawn twice: a dark copy offset by 2 px acts as a shadow.
                FortifyApi.UiText(new Rect(line.x + 2f, line.y + 2f, line.width, line.height), _say, 21, new Color(0f, 0f, 0f, 0.75f), TextAnchor.MiddleCenter, true);
                FortifyApi.UiText(line, _say, 21, new Color(1f, 0.92f, 0.75f), TextAnchor.MiddleCenter, true);
            }
        }

        // ---------- Development tools ----------

        /// <summary>Developer command: sentence the player now, as if from the arrest screen, so the
        /// in-game path can be tested without a robbery and the police.</summary>
        public static void DevSentence(int hours, bool death)
        {
            Player me = Player.Local;
            // Ignored while the player is already serving.
            if (me == null || _serving) return;
            _noSleep = true;   // developer sentences end at the end of the day
            // Hours are scaled and the raw hours kept. The first 12 hours are listed as possession
            // and the rest as trafficking, so 20 gives 12 and 8.
            Sentence s = new Sentence { Hours = Sentence.Scale(hours), Raw = hours, Death = death };
            s.Lines.Add(("Possession (high severity)", Math.Min(hours, 12)));
            if (hours > 12) s.Lines.Add(("Drug trafficking", hours - 12));
            Begin(s, me);
            _noSleep = true;
        }

        /// <summary>Developer command: a developer sentence no longer ends at the end of the day.</summary>
        public static string DevReal()
        {
            _noSleep = false;
            return "real end-of-day handling on";
        }

        /// <summary>Set the clock, so the night can be tested at any time of day.</summary>
        public static string DevTime(int hhmm)
        {
            // Takes hhmm, the same form the yard's opening hours compare against.
            try { NetworkSingleton<TimeManager>.Instance.SetTime(hhmm); }
            catch (Exception e) { return "settime failed " + e.Message; }
            return "time set " + hhmm;
        }

        /// <summary>Close today's summary screen.</summary>
        public static string DevContinue()
        {
            try
            {
                var ds = UnityEngine.Object.FindObjectOfType<DailySummary>();
                if (ds == null) return "no summary";
                ds.Close();
                return "summary closed";
            }
            catch (Exception e) { return "continue failed " + e.Message; }
        }

        /// <summary>One-line state of the prison and the clock, for developer checks.</summary>
        public static string DevState()
        {
            TimeManager tm = null;
            try { tm = NetworkSingleton<TimeManager>.Instance; } catch { }
            SleepController sc = Sleeper();
            bool sleeping = false;
            try { sleeping = sc != null && sc.IsSleepInProgress; } catch { }
            // Reads the clock directly; a missing manager shows -1.
            return $"serving {_serving} served {_served}/{_total} left {RemainingHours}h | " +
                $"time {(tm != null ? tm.CurrentTime : -1)} sum {(tm != null ? tm.GetTotalMinSum() : -1)} last {_lastSum} " +
                $"endOfDay {tm != null && tm.IsEndOfDay} speed {(tm != null ? tm.TimeSpeedMultiplier : -1f):F2} | " +
                $"sleeping {sleeping} sleptOut {_sleptOut} noSleep {_noSleep} | inCell {Player.Local != null && Cell.Inside(Player.Local.transform.position)}";
        }

        /// <summary>Developer command: go straight to the yard for ten minutes.</summary>
        public static string DevYard()
        {
            // Skips the Y checks, the fade and the knockdown reset, and opens the yard for 600 s.
            if (!Prison.Built) return "not in prison";
            LoadTrust();
            _inYard = true;
            _yardUntil = Time.unscaledTime + 600f;
            _job = -1; _offer = -1;
            Vector3 spot = YardSpot();
            Prison.Teleport(spot, Quaternion.Euler(0f, 90f, 0f));
            return "yard " + spot.ToString("F1") + " | " + YardGym.DevInfo();
        }

        /// <summary>Developer /free: let the sentence run out right now, by the ordinary release path.</summary>
        public static void DevRelease()
        {
            if (_serving) Release("Released (developer).");
        }

        /// <summary>Developer /escape: start the breakout without digging the wall down first; while
        /// escaping, go straight to the rowboat.</summary>
        public static void DevEscape()
        {
            if (!_serving || Fading) return;
            // While already escaping, jumps straight to the boat spot instead.
            if (_escaping) { Prison.Teleport(Prison.W(Prison.BoatSpot.x, Prison.BoatSpot.y + 0.1f, Prison.BoatSpot.z), Quaternion.Euler(0f, 270f, 0f)); return; }
            if (!Cell.Built) return;
            _marloweHere = false;
            // Sets the wall fully dug so StartEscape runs just as after real digging.
            _dig = 1f;
            Cell.SetDig(1f);
            StartEscape();
        }

        /// <summary>Developer /reload: save the sentence, leave the cell and load it back, to see what a
        /// reload does to everything the sentence builds.</summary>
        public static void DevReload()
        {
            if (!_serving || _escaping || Fading) { PrisonCore.Log?.Msg("Prison Time: dev reload only works while you're in your cell."); return; }
            Save();
            // Load clears the developer flag, so it is kept across the reload.
            bool noSleep = _noSleep;
            // Read back only for the log line.
            string bits = FortifyApi.GetData(Key);
            Cell.TearDown();
            _serving = false;
            _marloweHere = false;
            // The player waits at the release spot until the 6 s resume.
            Prison.Teleport(_release + Vector3.up * 0.1f, _releaseRot);
            Load();
            _noSleep = noSleep;
            PrisonCore.Log?.Msg($"Prison Time: dev reload from \"{bits}\": serving {_serving}, {Sentence.Span(RemainingHours)} left, back in the cell in 6 s.");
        }

        // ---------- The yard and the crews ----------
        // About two minutes out of the cell with three crews. Put someone down on a job for another
        // crew and that crew trusts you more, and a guard "loses" an hour of your time.

        static readonly int[] GangSlot = { 2, 3, 4 };              // Crew indices: Los Rojos, The Benzies, Blue Tide
        static readonly string[] GangName = { "Los Rojos", "The Benzies", "Blue Tide" };
        static readonly int[] GangTarget = { 2, 0, 1 };            // the gang each gang holds its grudge against
        /// <summary>
        /// Trust per crew, from -5 to 5, saved under its own key across sentences.
        /// </summary>
        static readonly int[] _trust = new int[3];
        /// <summary>
        /// Loaded once when first needed, and loaded again after ResetYard.
        /// </summary>
        static bool _trustLoaded;
        static bool _inYard;
        /// <summary>
        /// _yardReadyAt is the end of the cooldown, and _offerAt is when the standing offer was
        /// made.
        /// </summary>
        static float _yardUntil, _yardReadyAt, _offerAt;
        /// <summary>
        /// _job is the crew whose job was taken, _offer the crew whose offer is open; -1 for none.
        /// </summary>
        static int _job = -1, _offer = -1;
        /// <summary>
        /// Consciousness last seen for each crew, so each knockdown is counted once.
        /// </summary>
        static readonly bool[] _wasDown = new bool[3];

        internal static void ResetYard()
        {
            YardGym.Stop();
            _trustLoaded = false;
            _inYard = false;
            _job = -1; _offer = -1;
            _yardReadyAt = 0f;
        }

        static void LoadTrust()
        {
            if (_trustLoaded) return;
            _trustLoaded = true;
            // Starts from zeros, so a missing or short line leaves the remaining crews at 0.
            Array.Clear(_trust, 0, 3);
            string s = FortifyApi.GetData("PrisonCrews");
            if (string.IsNullOrEmpty(s)) return;
            string[] f = s.Split(',');
            // A field that does not parse becomes 0.
            for (int i = 0; i < 3 && i < f.Length; i++) int.TryParse(f[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out _trust[i]);
        }

        /// <summary>
        /// Three invariant integers, in the same order as GangName.
        /// </summary>
        static void SaveTrust() => FortifyApi.SetData("PrisonCrews", string.Join(",", _trust[0].ToString(CultureInfo.InvariantCulture),
            _trust[1].ToString(CultureInfo.InvariantCulture), _trust[2].ToString(CultureInfo.InvariantCulture)));

        // ---------- Entering ----------

        static bool YardActive => _inYard;
        /// <summary>
        /// Closed during the 90 s cooldown, while Marlowe is at the bars, during a guard round or
        /// digging, or when fewer than 2 hours remain.
        /// </summary>
        static bool YardBase => Prison.Built && Time.unscaledTime >= _yardReadyAt && !_marloweHere && _guard == 0 && !_digging && RemainingHours >= 2;
        // The yard is open from 6 AM to 5 PM game time, and never at night. Y opens it.
        static bool YardReady => YardBase && YardHours;
        static bool YardHours
        {
            get
            {
                if (Prison.Night) return false;
                // CurrentTime is hhmm, so 600 up to 1659 is open. A missing manager or a failed
                // read leaves it open unless it is night.
                try { TimeManager tm = NetworkSingleton<TimeManager>.Instance; return tm == null || (tm.CurrentTime >= 600 && tm.CurrentTime < 1700); }
                catch { return true; }
            }
        }
        /// <summary>
        /// Shows the key when the yard is open, the hours when only the clock stands in the way,
        /// and nothing otherwise.
        /// </summary>
        static string YardBarText => YardReady ? "    [Y] Yard" : YardBase ? "    Yard 6 AM-5 PM" : "";
        /// <summary>
        /// Whole seconds left, never below zero.
        /// </summary>
        static string YardBar => "PRISON YARD  -  " + Mathf.Max(0, Mathf.CeilToInt(_yardUntil - Time.unscaledTime)) + "s left    [Y] Back to your cell";
        // A crew that trusts you enough helps you dig faster.
        static float DigBoost
        {
            get
            {
                LoadTrust();
                // Any single crew at trust 3 or more gives the 1.5 boost; boosts from several
                // crews do not add up.
                for (int g = 0; g < 3; g++)
                    if (_trust[g] >= 3) return 1.5f;
                return 1f;
            }
        }
        /// <summary>
        /// Yard length, and the wait before it can open again, in seconds.
        /// </summary>
        const float YardSeconds = 120f, YardCooldown = 90f;
        const int CaughtOutsideHours = 12;                            // back in the cell: the wall is patched up
        // Developer sentences set this: the sentence ends at the end of the day
        static bool _noSleep;
        const int HoursOffPerJob = 4;
        // Sleeping: the player waits at the release spot and goes back to the cell on waking.
        static SleepController _sleeper;
        static bool YardKey(Player me)
        {
            // Opening needs YardReady and a Y press on this call.
            if (!YardReady || !FortifyApi.KeyDown(KeyCode.Y)) return false;
            LoadTrust();
            _inYard = true;
            // Two extra seconds cover the fade into the yard.
            _yardUntil = Time.unscaledTime + YardSeconds + 2f;
            _job = -1; _offer = -1;
            // Knockdown tracking starts fresh.
            Array.Clear(_wasDown, 0, 3);
            // Normal clock speed in the yard, on the host.
            SetSpeed(1f);
            Vector3 spot = YardSpot();
            Fade("A guard buzzes your door open. Yard time.", 0.4f, 0.4f, 0.8f,
                () => Prison.Teleport(spot, Quaternion.Euler(0f, 90f, 0f)));
            Say("Yard time: about two minutes. The crews hang out here. Look at one of them and press " +
                FortifyApi.UseKey + " to talk." + (YardGym.Has ? " There's gym gear in the yard." : ""), 7f);
            PrisonCore.Log?.Msg("Prison Time: out in the yard.");
            return true;
        }

        /// <summary>Centre of the crews' posts, snapped down to the ground so nobody spawns inside
        /// the concrete.</summary>
        static Vector3 YardSpot()
        {
            // Averages the posts of crew slots 2, 3 and 4, the same slots as GangSlot.
            Vector3 guess = (Crew.PostOf(2) + Crew.PostOf(3) + Crew.PostOf(4)) / 3f;
            Vector3 spot = guess + Vector3.up * 0.1f;
            try
            {
                // Casts from 6 m above, 12 m down. The mask ~4 skips layer 2, Unity's Ignore
                // Raycast layer. Without a hit, the centre plus 0.1 m is used.
                if (Physics.Raycast(guess + Vector3.up * 6f, Vector3.down, out RaycastHit hit, 12f, ~4, QueryTriggerInteraction.Ignore))
                    spot = hit.point + Vector3.up * 0.1f;
            }
            catch { }
            return spot;
        }

        static void YardUpdate(Player me)
        {
            float now = Time.unscaledTime;
            // No police pursuit in the yard: clear crimes and pursuit on the player.
            try
            {
                PlayerCrimeData cd = me.CrimeData;
                if (cd != null && (cd.CurrentPursuitLevel != PlayerCrimeData.EPursuitLevel.None ||
                    (cd.Crimes != null && cd.Crimes.Count > 0)))
                {
                    // Clearing happens only when there is something to clear.
                    cd.ClearCrimes();
                    cd.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.None);
                }
            }
            catch { }
            // Fights are checked before the exits below, so a knockdown on the last call still
            // counts.
            CheckFights();
            // Night ends the yard early.
            if (Prison.Night) { EndYard("Lights out. Back to your cell."); return; }
            // Y leaves the yard as well as opening it.
            if (now >= _yardUntil || FortifyApi.KeyDown(KeyCode.Y)) { EndYard("Yard time's over. Back to your cell."); return; }
            if (!Fading)
            {
                // The gym's prompt comes first; otherwise the crews can be talked to.
                if (YardGym.Tick(me.transform.position, Cam(), out string gymHint)) { Hint = gymHint; return; }
                Talk(now);
            }
        }

        // ---------- Talking and the jobs ----------

        static void Talk(float now)
        {
            Transform cam = Cam();
            if (cam == null) return;
            int seen = -1;
            // The first crew in array order within 3.2 m and about 32 degrees (dot 0.85) of its
            // head height is the one addressed. Crews already down are skipped.
            for (int g = 0; g < 3; g++)
            {
                NPC n = Crew.At(GangSlot[g]);
                if (n == null || Down(n)) continue;
                Vector3 to = (n.gameObject.transform.position + Vector3.up * 1.5f) - cam.position;
                float d = to.magnitude;
                if (d > 3.2f || Vector3.Dot(cam.forward, to / Mathf.Max(d, 0.01f)) < 0.85f) continue;
                seen = g;
                break;
            }
            if (seen < 0)
            {
                // With nobody in view, the running job is shown as a reminder, or there is no
                // hint.
                Hint = _job >= 0 ? "Job for " + GangName[_job] + ": put " + Who(GangTarget[_job]) + " on the ground before yard time ends." : null;
                return;
            }
            KeyCode key = FortifyApi.UseKey;
            // An offer stays open for 10 s.
            Hint = _offer == seen && now - _offerAt < 10f ? $"[{key}] Take the job" : $"[{key}] Talk to {Who(seen)} ({GangName[seen]})";
            if (!FortifyApi.KeyDown(key)) return;
            // Replies come in this order: a crew at -2 or lower refuses; the job's own crew points
            // at the target; another crew waits for the job to finish; an open offer is taken;
            // otherwise a new offer is made.
            if (_trust[seen] <= -2) { Say(Who(seen) + ": \"Walk away. " + GangName[seen] + " don't forget.\"", 5f); return; }
            if (_job == seen) { Say(Who(seen) + ": \"Well? " + Who(GangTarget[seen]) + " is right there.\"", 4f); return; }
            if (_job >= 0) { Say(Who(seen) + ": \"Heard you're running errands for " + GangName[_job] + ". Finish that first.\"", 5f); return; }
            if (_offer == seen && now - _offerAt < 10f)
            {
                _job = seen; _offer = -1;
                Say(Who(seen) + ": \"Good. " + Who(GangTarget[seen]) + ", " + GangName[GangTarget[seen]] + ". Put him down before the guards call us in.\"", 6f);
                PrisonCore.Log?.Msg("Prison Time: took a job for " + GangName[seen] + ".");
                return;
            }
            // A new offer replaces any other crew's open one.
            _offer = seen; _offerAt = now;
            string standing = _trust[seen] > 0 ? " (" + GangName[seen] + " trust you: " + _trust[seen] + ")" : "";
            Say(Who(seen) + ": \"" + Who(GangTarget[seen]) + " over there runs with " + GangName[GangTarget[seen]] +
                ". Put him on the ground and " + GangName[seen] + " will make your time easier.\"" + standing + $" [{key}] again to take the job.", 9f);
        }

        /// <summary>
        /// A failed read counts as standing.
        /// </summary>
        static bool Down(NPC n) { try { return !n.IsConscious; } catch { return false; } }

        static string Who(int gang)
        {
            // Names come from Crew.People by slot.
            Crew.Person p = Crew.People[GangSlot[gang]];
            return p.First + " " + p.Last;
        }

        /// <summary>_wasDown tracks consciousness, so each knockdown counts once;
        /// the NPCs are revived when the player leaves the yard.</summary>
        static void CheckFights()
        {
            for (int g = 0; g < 3; g++)
            {
                NPC n = Crew.At(GangSlot[g]);
                // A missing NPC counts as standing.
                bool down = n != null && Down(n);
                if (down && !_wasDown[g]) Knocked(g);
                _wasDown[g] = down;
            }
        }

        static void Knocked(int gang)
        {
            // Only the job crew's target counts as the job. Any other knockdown just costs trust
            // with the victim's crew.
            if (_job >= 0 && GangTarget[_job] == gang)
            {
                int job = _job;
                _job = -1;
                // Trust moves by one and is held to -5..5, and it is saved at once.
                _trust[job] = Math.Min(5, _trust[job] + 1);
                _trust[gang] = Math.Max(-5, _trust[gang] - 1);
                SaveTrust();
                // Up to 60 minutes off, never taking the remainder under an hour, and nothing on a
                // life term. Example: 600 total with 500 served gives 100 - 60 = 40 minutes off.
                int off = Life ? 0 : Math.Min(60, Math.Max(0, _total - _served - 60));
                _total -= off;
                string cut = off > 0 ? " A guard \"loses\" an hour of your sentence." : Life ? " Nobody can lose a life sentence, but they'll remember it." : "";
                // The dig-boost notice shows only when trust reaches exactly 3.
                string proud = _trust[job] == 3 ? " " + GangName[job] + " will watch your back while you dig from now on." : "";
                Say(GangName[job] + " saw that." + cut + proud, 7f);
                FortifyApi.Notify("Prison Time", GangName[job] + " trust you more (" + _trust[job] + "). " + GangName[gang] + " won't forget.");
                // The log counts whole hours, so 40 minutes reads as 0.
                PrisonCore.Log?.Msg($"Prison Time: did a job for {GangName[job]} (trust {_trust[job]}), {off / 60} hours off.");
            }
            else
            {
                _trust[gang] = Math.Max(-5, _trust[gang] - 1);
                SaveTrust();
                Say("You put " + Who(gang) + " on the ground. " + GangName[gang] + " will remember that.", 5f);
            }
        }

        // ---------- Leaving ----------

        static void EndYard(string why)
        {
            YardGym.Stop();
            _inYard = false;
            // The 90 s cooldown starts when the player leaves.
            _yardReadyAt = Time.unscaledTime + YardCooldown;
            // An unfinished job is dropped, with a line about it.
            if (_job >= 0) { why = why + " " + GangName[_job] + " are disappointed."; _job = -1; }
            _offer = -1;
            // Knocked-out inmates are revived at full dark, then the player goes back to the cell.
            Fade(why, 0.5f, 0.5f, 0.9f, () => { ReviveInmates(); PutInCell(); });
            PrisonCore.Log?.Msg("Prison Time: back from the yard.");
        }

        static void ReviveInmates()
        {
            for (int g = 0; g < 3; g++)
            {
                NPC n = Crew.At(GangSlot[g]);
                // A failure on one NPC does not stop the others from being revived.
                try { if (n != null && !n.IsConscious) n.Revive(); } catch { }
            }
        }
    }
}
