/*
 * Tracks the wanted state that follows a breakout. Begin stores the hours still owed, a deadline
 * in total in-game minutes, a reward and the player's look, then puts up posters. Update runs each
 * frame while the player is not serving time: it rebuilds posters after a load, ends the search at
 * the deadline, re-scores the disguise once a second and runs Lookout four times a second. Lookout
 * builds recognition progress per officer in Seen until one officer reaches 1 and Recognized
 * starts a chase. Caught adds the escape and the owed hours to a Sentence, Draw renders the banner
 * from the same fields, and Save and Load keep them as "until,owed,reward|look".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;

namespace PrisonTimeMod
{
    /// <summary>
    /// After a breakout we are wanted for a number of in-game days. Wanted
    /// posters show the look we escaped in, and an officer who gets a good look
    /// at us starts a chase, unless we have changed enough about that look.
    /// Caught again, the escape and the rest of the old sentence are added.
    /// </summary>
    internal static class Wanted
    {
        /// <summary>
        /// Data key under which Save writes the state and Load reads it back through the FortifyApi
        /// data store.
        /// </summary>
        private const string Key = "Wanted";
        /// <summary>
        /// Hours charged for escaping before the time multiplier. Caught scales them, so a
        /// multiplier of 1.5 adds 36 hours.
        /// </summary>
        public const int EscapeHours = 24;

        private static bool _active;
        /// <summary>
        /// Deadline in total in-game minutes, on the same scale as Now().
        /// </summary>
        private static int _until;
        private static int _owed;
        private static int _reward;
        private static Look _look;
        /// <summary>
        /// Count of changes that Look.Changes reports between the poster look and the current one.
        /// Zero, one, or two and more pick how fast officers recognize the player.
        /// </summary>
        private static int _score;
        /// <summary>
        /// Unscaled time before which Lookout ignores officers and drops all progress.
        /// </summary>
        private static float _graceUntil;
        private static float _next;
        private static float _nextLook;
        /// <summary>
        /// Highest recognition progress from the last Lookout pass, from 0 to 1. It drives the
        /// warning bar in Draw.
        /// </summary>
        private static float _watching;
        /// <summary>
        /// Set to -1 when no rebuild is pending. Otherwise it holds the unscaled time at which
        /// posters go back up, and until then Update and Draw do nothing else.
        /// </summary>
        private static float _rebuildAt = -1f;
        /// <summary>
        /// Starts at -100, so the first "looks past you" line can appear at once, since unscaled
        /// time minus -100 already exceeds 60.
        /// </summary>
        private static float _toldPastAt = -100f;
        /// <summary>
        /// Recognition progress per officer, keyed by native pointer. It climbs toward 1 while that
        /// officer sees the player and fades while he doesn't.
        /// </summary>
        private static readonly Dictionary<nint, float> Seen = new Dictionary<nint, float>();

        public static bool Active => _active;

        /// <summary>
        /// Falls back to 3 days when the setting is missing and is kept between 1 and 14.
        /// </summary>
        private static int WantedDays => Mathf.Clamp( PrisonCore.WantedDays?.Value ?? 3, 1, 14 );

        /// <summary>
        /// Returns total in-game minutes, or -1 when the TimeManager is absent or throws. Callers
        /// treat -1 as time unknown.
        /// </summary>
        private static int Now()
        {
            try
            {
                var time = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance;
                if ( time != null )
                {
                    return time.GetTotalMinSum();
                }
            }
            catch
            {
            }
            return -1;
        }

        // -------------------------------------------------------------------
        // starting it

        public static void Begin( int owedHours, Il2CppScheduleOne.PlayerScripts.Player me )
        {
            _active = true;
            _owed = Mathf.Max( 0, owedHours );
            int now = Now();
            // If the time is unknown the deadline counts from zero. With 3 wanted days it lies
            // 4320 minutes ahead.
            _until = ( now >= 0 ? now : 0 ) + WantedDays * 24 * 60;
            // Pays 120 per owed hour, rounded to a multiple of 500 and clamped to 1000–50000. For
            // example, 30 hours gives 3600, then 7 × 500 = 3500. Five hours gives 600, which
            // rounds to 500 and is clamped up to 1000.
            _reward = Mathf.Clamp( Mathf.RoundToInt( _owed * 120f / 500f ) * 500, 1000, 50000 );
            _look = Look.Of( me );
            _score = 0;
            // For 20 seconds of real time after the breakout, officers cannot begin recognizing
            // the player.
            _graceUntil = Time.unscaledTime + 20f;
            Seen.Clear();

            Posters.Build( Name( me ), _reward, _look.Describe() );

            string days = WantedDays == 1 ? "a day" : WantedDays + " days";
            FybCommon.FortifyApi.Notify( "Prison Time", "You broke out! The police have your picture: change your look (hair, a hat, " +
                "glasses, new clothes) and stay free for " + days + "." );
            Jail.Say( "You're out. Change your look before an officer sees you.", 6f );
            // The owed time is shown as at least one hour.
            PrisonCore.Log?.Msg( $"Prison Time: on the run ({Sentence.Span( Mathf.Max( 1, _owed ) )} owed, reward ${_reward:N0})" +
                $". Seen in: {_look.Describe()}" );
        }

        /// <summary>They caught us anyway. The run costs us our time.</summary>
        public static void Caught( Sentence s )
        {
            // Does nothing unless the player is wanted, so an ordinary arrest adds neither charge.
            if ( !_active || s == null )
            {
                return;
            }
            // A negative multiplier counts as 0, yet the escape still costs at least one hour.
            float mult = Mathf.Max( 0f, PrisonCore.TimeMultiplier?.Value ?? 1f );
            s.Add( "Escaping custody", Mathf.Max( 1, Mathf.RoundToInt( EscapeHours * mult ) ) );
            if ( _owed > 0 )
            {
                s.Add( "The rest of your old sentence", _owed );
            }
            PrisonCore.Log?.Msg( "Prison Time: caught on the run. The escape and " + Sentence.Span( Mathf.Max( 1, _owed ) ) + " of the old sentence are added." );
            // A null reason ends the state without any message.
            End( null );
        }

        /// <summary>
        /// Resets the runtime state and takes the posters down. A non-null reason is also shown on
        /// screen, sent as a notification and logged.
        /// </summary>
        private static void End( string why )
        {
            _active = false;
            _rebuildAt = -1f;
            _watching = 0f;
            Seen.Clear();
            Posters.Clear();
            if ( why != null )
            {
                Jail.Say( why, 6f );
                FybCommon.FortifyApi.Notify( "Prison Time", why );
                PrisonCore.Log?.Msg( "Prison Time: " + why );
            }
        }

        // -------------------------------------------------------------------
        // where we are set down: a spot on the navmesh around the police
        // station, under open sky and at about the height of the given point,
        // facing away from the station. Without one, the given point itself.

        public static Transform Station()
        {
            // Returns the first police station's transform, or null when there is none or the
            // lookup throws.
            try
            {
                var stations = Il2CppScheduleOne.Map.PoliceStation.PoliceStations;
                if ( stations != null && stations.Count > 0 && stations[0] != null )
                {
                    return stations[0].transform;
                }
            }
            catch
            {
            }
            return null;
        }

        public static Vector3 DropPoint( Vector3 front, out Quaternion facing )
        {
            // Samples 12 directions 30° apart around the station. A spot counts only if it lies on
            // the navmesh within 3 m, within 4 m of the height of front, and has 25 m of open sky
            // above. Otherwise front is returned with identity facing.
            facing = Quaternion.identity;
            try
            {
                Transform st = Station();
                if ( st != null )
                {
                    Vector3 c = st.position;
                    Vector3 best = front;
                    float bestScore = float.MinValue;
                    bool found = false;
                    for ( int i = 0; i < 12; i++ )
                    {
                        float angle = i * 30f * Mathf.Deg2Rad;
                        Vector3 dir = new Vector3( Mathf.Cos( angle ), 0f, Mathf.Sin( angle ) );
                        // Radius takes the values 9, 15 and 21.
                        for ( float r = 9f; r <= 21f; r += 6f )
                        {
                            if ( !NavMesh.SamplePosition( c + dir * r, out NavMeshHit hit, 3f, NavMesh.AllAreas ) )
                            {
                                continue;
                            }
                            Vector3 spot = hit.position;
                            // Rejects spots on a different floor or level from the given point.
                            if ( Mathf.Abs( spot.y - front.y ) > 4f )
                            {
                                continue;
                            }
                            // a roof overhead means we'd be inside
                            if ( Physics.Raycast( spot + Vector3.up * 0.6f, Vector3.up, 25f, -1, QueryTriggerInteraction.Ignore ) )
                            {
                                continue;
                            }
                            // Favors spots far from front, with a small penalty for a ring away
                            // from 14 m. A spot 20 m from front on the 9 m ring scores 20 − 1.25 =
                            // 18.75.
                            float score = ( spot - front ).magnitude - Mathf.Abs( r - 14f ) * 0.25f;
                            if ( score > bestScore )
                            {
                                bestScore = score;
                                best = spot;
                                found = true;
                            }
                        }
                    }
                    if ( found )
                    {
                        Vector3 away = best - c;
                        away.y = 0f;
                        // Faces away from the station center, or along world forward when the spot
                        // sits almost on the center.
                        facing = Quaternion.LookRotation( away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward, Vector3.up );
                        return best;
                    }
                }
            }
            catch
            {
            }
            return front;
        }

        // -------------------------------------------------------------------
        // outside the prison: keep the clock, and watch for officers

        public static void Update()
        {
            // Nothing advances while the player is serving time in jail.
            if ( !_active || Jail.Serving )
            {
                return;
            }
            float t = Time.unscaledTime;

            // after a load, the posters go back up once the world has settled
            if ( _rebuildAt > 0f )
            {
                // While a rebuild is pending, the deadline check, the disguise score and the
                // officer watch all wait as well.
                if ( t < _rebuildAt )
                {
                    return;
                }

                _rebuildAt = -1f;
                // Uses the stored look's description, or an empty string if there is none.
                Posters.Build( Name( Il2CppScheduleOne.PlayerScripts.Player.Local ), _reward, _look?.Describe() ?? "" );
            }

            int now = Now();
            // The deadline is checked only when game time is known.
            if ( now >= 0 && now >= _until )
            {
                End( "The search for you has been called off. You're in the clear." );
                return;
            }

            Il2CppScheduleOne.PlayerScripts.Player me = Il2CppScheduleOne.PlayerScripts.Player.Local;
            if ( me == null )
            {
                return;
            }

            // Re-scores the disguise at most once a second. If scoring throws, the previous score
            // stays.
            if ( t >= _nextLook )
            {
                _nextLook = t + 1f;
                try
                {
                    _score = _look != null ? _look.Changes( Look.Of( me ) ) : 0;
                }
                catch
                {
                }
            }

            if ( t < _next )
            {
                return;
            }
            // The dt passed to Lookout equals this quarter-second interval, so progress rates work
            // per real second.
            _next = t + 0.25f;
            Lookout( me, 0.25f );
        }

        private static void Lookout( Il2CppScheduleOne.PlayerScripts.Player me, float dt )
        {
            // Cleared first so the bar disappears whenever this pass returns early.
            _watching = 0f;
            // While the player is arrested, in a vehicle, already pursued, or inside the grace
            // period, progress is dropped rather than paused.
            if ( NotNow( me ) || Time.unscaledTime < _graceUntil )
            {
                Seen.Clear();
                return;
            }

            // with no disguise an officer knows us in about a second; one
            // change slows him down, and two does the job.
            float need = _score >= 2 ? -1f : _score == 1 ? 4f : 1.2f;
            Vector3 eyes;
            Vector3 body;
            {
                Vector3 at = me.transform.position;
                // Eye height and chest height are both tested, and either one in sight counts.
                eyes = at + Vector3.up * 1.55f;
                body = at + Vector3.up * 1.05f;
            }

            var officers = Il2CppScheduleOne.Police.PoliceOfficer.Officers;
            if ( officers == null )
            {
                return;
            }
            // the nearest eye that is still on us, so the bar under the banner
            // is about the officer who is closest to making this an arrest.
            float worst = 0f;
            for ( int i = 0; i < officers.Count; i++ )
            {
                Il2CppScheduleOne.Police.PoliceOfficer o = officers[i];
                if ( o == null )
                {
                    continue;
                }
                // The native pointer keys progress to the same officer object across passes.
                nint key = o.Pointer;
                bool sees = false;
                float dist = 999f;
                try
                {
                    // Officers who are unconscious, in a vehicle, or already chasing someone are
                    // skipped. Only those within 20 m are checked against their vision cone, and
                    // any exception leaves sees false.
                    if ( o.IsConscious && !o.IsInVehicle && o.PursuitTarget == null )
                    {
                        dist = Vector3.Distance( o.transform.position, me.transform.position );
                        if ( dist < 20f )
                        {
                            Il2CppScheduleOne.Vision.VisionCone cone = o.Awareness != null ? o.Awareness.VisionCone : null;
                            sees = cone != null && ( cone.IsPointWithinSight( eyes, false, null ) || cone.IsPointWithinSight( body, false, null ) );
                        }
                    }
                }
                catch
                {
                }

                if ( !sees )
                {
                    if ( Seen.TryGetValue( key, out float fade ) )
                    {
                        // Fades at 0.5 per second, 0.125 each pass. Progress of 0.6 is gone after
                        // five passes, or 1.25 s.
                        fade -= dt * 0.5f;
                        if ( fade <= 0f )
                        {
                            Seen.Remove( key );
                        }
                        else
                        {
                            Seen[key] = fade;
                        }
                    }
                    continue;
                }

                // A disguise score of two or more leaves need at -1, so being seen builds no
                // progress.
                if ( need < 0f )
                {
                    // with everything changed: nothing happens, and we say so
                    // occasionally so that it never feels broken.
                    if ( dist < 9f && Time.unscaledTime - _toldPastAt > 60f )
                    {
                        _toldPastAt = Time.unscaledTime;
                        Jail.Say( "An officer looks right past you. The disguise works.", 3.5f );
                    }
                    continue;
                }

                // close by and plainly on us counts for more than one passing
                // at the edge of his view.
                float weight = dist < 6f ? 1.6f : dist < 12f ? 1.0f : 0.55f;
                // With no disguise, an officer 6–12 m away adds 0.25/1.2 ≈ 0.21 per pass and
                // recognizes on the fifth pass, 1.25 s. With one change he adds 0.0625 per pass
                // and needs 16 passes, or 4 s.
                Seen.TryGetValue( key, out float study );
                study += dt * weight / need;
                if ( study >= 1f )
                {
                    // The first officer to reach 1 ends the whole pass.
                    Recognized( o, me );
                    return;
                }
                Seen[key] = study;
                if ( study > worst )
                {
                    worst = study;
                }
            }
            // Only officers who saw the player this pass can raise the bar. Fading officers do
            // not.
            _watching = worst;
        }

        private static bool NotNow( Il2CppScheduleOne.PlayerScripts.Player me )
        {
            try
            {
                // Any exception counts as "not now", so a failing check never lets progress build.
                if ( me.IsArrested || me.IsInVehicle )
                {
                    return true;
                }
                var crime = me.CrimeData;
                // Any pursuit level other than None means a chase is already running.
                return crime != null && crime.CurrentPursuitLevel != Il2CppScheduleOne.PlayerScripts.PlayerCrimeData.EPursuitLevel.None;
            }
            catch
            {
                return true;
            }
        }

        private static void Recognized( Il2CppScheduleOne.Police.PoliceOfficer o, Il2CppScheduleOne.PlayerScripts.Player me )
        {
            // Clears all progress, so after the chase every officer starts again from zero.
            Seen.Clear();
            _watching = 0f;

            try
            {
                // Each step has its own try, so a failure in one does not skip the rest. The steps
                // add an Evading crime, set the pursuit level to Arresting, then start the
                // officer's foot pursuit. Only the last step logs a failure.
                me.CrimeData.AddCrime( new Il2CppScheduleOne.Law.Evading(), 1 );
            }
            catch
            {
            }

            try
            {
                me.CrimeData.SetPursuitLevel( Il2CppScheduleOne.PlayerScripts.PlayerCrimeData.EPursuitLevel.Arresting );
            }
            catch
            {
            }

            try
            {
                o.BeginFootPursuit_Networked( me.PlayerCode, true );
            }
            catch ( Exception ex )
            {
                PrisonCore.Log?.Warning( "Prison Time: the chase didn't start (" + ex.Message + ")." );
            }

            Jail.Say( "An officer recognized you from the wanted posters!", 4f );
            FybCommon.FortifyApi.Notify( "Prison Time", "An officer recognized you from the wanted posters. Run!" );
            PrisonCore.Log?.Msg( $"Prison Time: recognized by an officer (disguise {_score})." );
        }

        /// <summary>
        /// Returns the trimmed player name, or "Unknown" when it is null, blank or throws.
        /// </summary>
        private static string Name( Il2CppScheduleOne.PlayerScripts.Player me )
        {
            try
            {
                string n = me?.PlayerName;
                if ( !string.IsNullOrWhiteSpace( n ) )
                {
                    return n.Trim();
                }
            }
            catch
            {
            }
            return "Unknown";
        }

        public static void Draw()
        {
            // The banner is hidden while posters are still waiting to be rebuilt after a load.
            if ( !_active || Jail.Serving || _rebuildAt > 0f )
            {
                return;
            }

            float w = Screen.width;
            // Draws a 660 by 58 banner centered at the top of the screen.
            Rect bar = new Rect( w / 2f - 330f, 14f, 660f, 58f );
            FybCommon.FortifyApi.UiFill( bar, new Color( 0.10f, 0.05f, 0.04f, 0.84f ) );

            int now = Now();
            // Unknown time shows 0 minutes left. Span rounds minutes up to whole hours, at least
            // 1, so 61 minutes shows as 2 hours.
            int left = now >= 0 ? Mathf.Max( 0, _until - now ) : 0;
            int span = Mathf.Max( 1, Mathf.CeilToInt( left / 60f ) );
            FybCommon.FortifyApi.UiText( new Rect( bar.x, bar.y + 4f, bar.width, 26f ),
                "WANTED  -  the search ends in " + Sentence.Span( span ),
                18, new Color( 1f, 0.55f, 0.40f ), TextAnchor.MiddleCenter, outline: true );

            string score = _score >= 2 ? "Disguise: good. Officers won't recognize you."
                         : _score == 1 ? "Disguise: halfway. One more change and they won't know you."
                         : "Disguise: none. Change two things about your look: hair, a hat, glasses, clothes.";
            FybCommon.FortifyApi.UiText( new Rect( bar.x, bar.y + 30f, bar.width, 22f ), score,
                14, _score >= 2 ? new Color( 0.6f, 1f, 0.65f ) : new Color( 0.9f, 0.88f, 0.84f ),
                TextAnchor.MiddleCenter, outline: true );

            // The warning appears only above 0.12 progress. Its red strip fills in proportion to
            // the progress of the officer closest to recognition.
            if ( _watching > 0.12f )
            {
                Rect w2 = new Rect( w / 2f - 180f, bar.yMax + 8f, 360f, 30f );
                FybCommon.FortifyApi.UiFill( w2, new Color( 0f, 0f, 0f, 0.6f ) );
                FybCommon.FortifyApi.UiFill( new Rect( w2.x, w2.yMax - 4f, w2.width * Mathf.Clamp01( _watching ), 4f ),
                    new Color( 1f, 0.35f, 0.25f, 0.95f ) );
                FybCommon.FortifyApi.UiText( w2, "An officer is looking at you...",
                    16, new Color( 1f, 0.6f, 0.5f ), TextAnchor.MiddleCenter, outline: true );
            }
        }

        // -------------------------------------------------------------------
        // save

        public static void Load()
        {
            // Clears state the same way Unload does, so an empty or unreadable save leaves the
            // player not wanted.
            _active = false;
            _rebuildAt = -1f;
            _watching = 0f;
            Seen.Clear();
            Posters.Clear();

            string d = FybCommon.FortifyApi.GetData( Key );
            if ( string.IsNullOrEmpty( d ) )
            {
                return;
            }

            var parts = d.Split( '|' );
            var main = parts[0].Split( ',' );
            int I( int i )
            {
                return int.TryParse( main[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v ) ? v : 0;
            }

            // The save is ignored with fewer than three numbers. It becomes active only when
            // Look.Load returns a look.
            if ( main.Length >= 3 )
            {
                _until = I( 0 );
                _owed = I( 1 );
                _reward = I( 2 );
                _look = parts.Length > 1 ? Look.Load( parts[1] ) : null;
                if ( _look != null )
                {
                    _active = true;
                    _score = 0;
                    // Posters go back up 8 s after loading, and officers stay blind until 18 s.
                    // The score is 0 until Update re-scores the disguise.
                    _rebuildAt = Time.unscaledTime + 8f;
                    _graceUntil = Time.unscaledTime + 18f;
                    PrisonCore.Log?.Msg( "Prison Time: still on the run." );
                }
            }
        }

        public static void Save()
        {
            // Writes an empty string when the player is not wanted or has no look, which Load
            // reads as nothing saved. Grace time, score and progress are not kept.
            FybCommon.FortifyApi.SetData( Key, ( !_active || _look == null )
                ? ""
                : string.Join( ",", new[]
                {
                    _until.ToString( CultureInfo.InvariantCulture ),
                    _owed.ToString( CultureInfo.InvariantCulture ),
                    _reward.ToString( CultureInfo.InvariantCulture ),
                } ) + "|" + _look.Save() );
        }

        public static void Unload()
        {
            // Leaves the deadline, owed hours, reward and look in place. With the state inactive,
            // they go unused until Load overwrites or ignores them.
            _active = false;
            _rebuildAt = -1f;
            _watching = 0f;
            Seen.Clear();
            Posters.Clear();
        }

        public static void DevEnd()
        {
            // Ends the search with a message only if one is running.
            if ( _active )
            {
                End( "The search was called off (developer)." );
            }
        }

        public static void DevReport()
        {
            // Logs the wanted state, the disguise score, the poster and officer counts, the
            // nearest officer's distance and eye-height sight check, and the player's current
            // look.
            Il2CppScheduleOne.PlayerScripts.Player me = Il2CppScheduleOne.PlayerScripts.Player.Local;
            if ( me == null )
            {
                return;
            }
            string where = "no officers";
            try
            {
                // Starts far out, so any officer found is nearer.
                float near = 1e9f;
                Il2CppScheduleOne.Police.PoliceOfficer who = null;
                var officers = Il2CppScheduleOne.Police.PoliceOfficer.Officers;
                for ( int i = 0; officers != null && i < officers.Count; i++ )
                {
                    Il2CppScheduleOne.Police.PoliceOfficer o = officers[i];
                    if ( o == null )
                    {
                        continue;
                    }
                    float d = Vector3.Distance( o.transform.position, me.transform.position );
                    if ( d < near )
                    {
                        near = d;
                        who = o;
                    }
                }
                if ( who != null )
                {
                    var cone = who.Awareness?.VisionCone;
                    bool sees = cone != null && cone.IsPointWithinSight( me.transform.position + Vector3.up * 1.55f, false, null );
                    where = $"nearest officer {near:0.0} m ({who.FirstName}), sees you: {sees}, conscious: {who.IsConscious}, chasing: {who.PursuitTarget != null}";
                }
            }
            catch ( Exception ex )
            {
                where = "officer check: " + ex.Message;
            }
            string look = "";
            try { look = Look.Of( me ).Describe(); } catch { }
            PrisonCore.Log?.Msg( $"Prison Time: wanted {_active}, disguise {_score}, posters {Posters.Count}, {OfficerCount()} officers; {where}. You now: {look}" );
        }

        private static int OfficerCount()
        {
            try
            {
                // Returns 0 when the officer list is missing or reading it throws.
                return Il2CppScheduleOne.Police.PoliceOfficer.Officers?.Count ?? 0;
            }
            catch
            {
                return 0;
            }
        }
    }
}
