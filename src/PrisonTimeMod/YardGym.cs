/*
 * Builds a small gym of Home Gym machines in the prison yard and drives it entirely through
 * reflection. Find locates the assembly once and caches its members. Ensure runs once the prison
 * is built: it grounds each machine, lays two mats beside it and pairs it with a Placed record.
 * Tick picks the nearest machine the player faces and asks TryUse for its hint, while Stop and
 * Working end and query a lift. Any reflection failure clears _hg, which keeps the gym off for the
 * rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using MelonLoader;
using UnityEngine;

namespace PrisonTimeMod
{
    static class YardGym
    {
        // One gym to work out on, in the yard. The machines are Home Gym's,
        // built by that mod and reached by reflection; with no Home Gym
        // loaded the yard has no gym.
        static bool _looked;
        /// <summary>
        /// With _looked, Find searches only once. _hg also acts as the on switch, because every
        /// failure path in Find, Ensure and Tick sets it to null.
        /// </summary>
        static System.Reflection.Assembly _hg;             // Home Gym's assembly, if it's loaded
        static System.Reflection.MethodInfo _build;        // GymModels.Bench
        static System.Reflection.MethodInfo _mat;          // GymModels.Mat
        static System.Reflection.MethodInfo _tryUse;       // Workout.TryUse(machine, hit, out hint)
        static System.Reflection.MethodInfo _end;          // Workout.End
        static System.Reflection.PropertyInfo _active;     // Workout.Active
        /// <summary>
        /// Ensure creates one Placed per machine and fills its Go and Spec fields; that record is
        /// what TryUse and Begin receive.
        /// </summary>
        static System.Type _placedType;
        /// <summary>
        /// Parent under the prison root for all machines and mats. It is dropped together with _set
        /// when the bench is found destroyed.
        /// </summary>
        static GameObject _floor;
        // Where each machine goes, from the prison's origin.
        static readonly (string mode, float lx, float lz)[] Layout =
        {
            ("gym_bench", -23f, -2f),
            ("gym_bag", -19f, -2f),
            ("gym_treadmill", -15f, -2f),
        };
        // The machines built in the yard.
        static readonly List<(GameObject go, object placed)> _set = new List<(GameObject, object)>();

        /// <summary>
        /// Returns true only when the assembly is loaded and all seven members resolve. A missing
        /// type turns its members into null through ?. instead of throwing, so the null check below
        /// logs the failure and disables the gym.
        /// </summary>
        static bool Find()
        {
            if (_looked) return _hg != null;
            _looked = true;
            try
            {
                const System.Reflection.BindingFlags P = System.Reflection.BindingFlags.Public
                                           | System.Reflection.BindingFlags.NonPublic
                                           | System.Reflection.BindingFlags.Static;
                foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "EldeLio.HomeGym") { _hg = a; break; }
                if (_hg == null) return false;
                var gm = _hg.GetType("HomeGymMod.GymModels");
                var wo = _hg.GetType("HomeGymMod.Workout");
                var cat = _hg.GetType("ZenroLix.Catalog");
                _placedType = _hg.GetType("ZenroLix.Placement+Placed");
                // Mat must have no parameters. The other lookups take the method by name alone,
                // and GetMethod throws AmbiguousMatchException on overloads, which lands in the
                // catch.
                _mat = gm?.GetMethod("Mat", P, null, System.Type.EmptyTypes, null);
                _tryUse = wo?.GetMethod("TryUse", P);
                _end = wo?.GetMethod("End", P);
                _active = wo?.GetProperty("Active", P);
                _get = cat?.GetMethod("Get", P);
                _build = gm?.GetMethod("Bench", P);
                if (_mat == null || _tryUse == null || _end == null || _active == null
                    || _get == null || _placedType == null || _build == null)
                {
                    PrisonCore.Log?.Warning("Prison Time: found Home Gym but couldn't hook into it, so the yard has no gym this time.");
                    _hg = null;
                    return false;
                }
                PrisonCore.Log?.Msg("Prison Time: Home Gym found, the yard gets a gym.");
                return true;
            }
            catch (System.Exception e)
            {
                PrisonCore.Log?.Warning("Prison Time: yard gym off (" + e.Message + ").");
                _hg = null;
                return false;
            }
        }

        /// <summary>
        /// True only after Ensure placed at least one machine and no failure has cleared _hg since.
        /// </summary>
        internal static bool Has => _set.Count > 0 && _hg != null;

        // Builds the yard gym once the prison is built, and again if the machines went.
        internal static void Ensure()
        {
            // Unity's == reports a destroyed GameObject as null. Only the first entry is checked,
            // and resetting lets the next call rebuild everything.
            if (_set.Count > 0 && _set[0].go == null)   // the bench went: back to building
            { _set.Clear(); _floor = null; }
            // Returns at once while machines exist or the prison isn't built, so repeated calls do
            // nothing.
            if (_set.Count > 0 || !Prison.Built) return;
            if (!Find()) return;
            var root = Prison.RootT;
            if (root == null) return;
            try
            {
                const System.Reflection.BindingFlags P = System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                _floor = new GameObject("pt_YardGym");
                _floor.transform.SetParent(root, true);
                foreach (var (mode, lx, lz) in Layout)
                {
                    // Example: the bench targets Origin + (-23, 0, -2), then moves to whatever
                    // ground the raycast finds there.
                    var ground = Ground(Prison.Origin + new Vector3(lx, 0f, lz));
                    // gym_bench maps to Bench, gym_bag to Bag, and any other mode to Treadmill. A
                    // null result skips that machine and its mats.
                    var go = (GameObject)_hg.GetType("HomeGymMod.GymModels")
                        .GetMethod(mode == "gym_bench" ? "Bench" : mode == "gym_bag" ? "Bag" : "Treadmill", P)
                        .Invoke(null, null);
                    if (go == null) continue;
                    go.name = "pt_" + mode;
                    go.transform.SetParent(_floor.transform, false);
                    // Sets world values: 0.03 above the ground, turned 90° about Y.
                    go.transform.SetPositionAndRotation(ground + Vector3.up * 0.03f,
                                                        Quaternion.Euler(0f, 90f, 0f));
                    go.SetActive(true);
                    // A mat either side
                    foreach (float s in new[] { -1f, 1f })
                    {
                        var mat = (GameObject)_mat.Invoke(null, null);
                        if (mat == null) continue;
                        mat.name = "pt_gym_mat";
                        mat.transform.SetParent(_floor.transform, false);
                        // Each mat sits 1 m along world X on one side, 0.005 up.
                        mat.transform.SetPositionAndRotation(ground + new Vector3(s, 0.005f, 0f),
                                                             Quaternion.Euler(0f, 90f, 0f));
                        mat.SetActive(true);
                    }
                    // true lets Activator use a non-public parameterless constructor.
                    var placed = Activator.CreateInstance(_placedType, true);
                    _placedType.GetField("Go").SetValue(placed, go);
                    // Spec is the catalog entry for the same mode string.
                    _placedType.GetField("Spec").SetValue(placed, _get.Invoke(null, new object[] { mode }));
                    _set.Add((go, placed));
                }
                PrisonCore.Log?.Msg($"Prison Time: yard gym set up ({_set.Count} machines).");
            }
            catch (System.Exception e)
            {
                PrisonCore.Log?.Warning("Prison Time: yard gym couldn't be set up (" + e.Message + ").");
                // Machines already added stay in _set, but with _hg null, Has and Tick treat the
                // gym as off.
                _hg = null;
            }
        }

        // Floor height where a machine goes: the terrain isn't flat
        static Vector3 Ground(Vector3 p)
        {
            try
            {
                // Casts from 6 m above over 14 m, so ground from 6 m above to 8 m below the target
                // is found. Triggers are ignored.
                if (Physics.Raycast(p + Vector3.up * 6f, Vector3.down, out var h, 14f,
                                    ~4, QueryTriggerInteraction.Ignore)) return h.point;
            }
            catch { }
            // A miss or an exception falls back to the prison origin's height plus 0.05.
            return new Vector3(p.x, Prison.Origin.y + 0.05f, p.z);
        }

        static MethodInfo _get;              // Catalog.Get
        // The nearest machine in reach, and in front of the camera unless the
        // player stands right beside it, gets its hint and can be used.
        internal static bool Tick(Vector3 me, Transform cam, out string hint)
        {
            hint = null;
            if (_set.Count == 0 || _hg == null) return false;
            if (Working) return true;                      // someone lifting: the hint for that lift belongs to it
            // bd starts at 2.2, so only machines under 2.2 m away on the flat plane count. Each
            // closer match shrinks bd, which leaves the nearest.
            object best = null; float bd = 2.2f;
            foreach (var (go, placed) in _set)
            {
                if (go == null) continue;
                var to = go.transform.position - me; to.y = 0f;
                float d = to.magnitude;
                if (d >= bd) continue;
                // Beyond 0.8 m, the machine must lie within about 72° of the camera's flat forward
                // (dot above 0.3). Example: at 1.5 m with dot 0.2 it is skipped, while at 0.6 m it
                // counts whatever the view. A null cam skips this test.
                if (cam != null && d >= 0.8f
                    && Vector3.Dot(new Vector3(cam.forward.x, 0f, cam.forward.z).normalized, to / d) <= 0.3f) continue;
                bd = d; best = placed;
            }
            if (best == null) return false;
            try
            {
                // TryUse's third parameter is an out hint, which reflection writes back into a[2].
                // A default RaycastHit fills the hit argument.
                var a = new object[] { best, default(RaycastHit), null };
                _tryUse.Invoke(null, a);
                hint = a[2] as string;
                // Cut the key prompt off the hint
                int stop = hint != null ? hint.IndexOf("    [Hold Right Click]", StringComparison.Ordinal) : -1;
                // Example: "Bench    [Hold Right Click]" becomes "Bench". A missing prompt, or one
                // at index 0, leaves the hint whole.
                if (stop > 0) hint = hint.Substring(0, stop);
            }
            catch (System.Exception e)
            {
                // Invoke wraps the callee's exception, so the inner one carries the real message.
                PrisonCore.Log?.Warning("Prison Time: yard gym " + (e.InnerException ?? e).Message);
                _hg = null;
                return false;
            }
            return true;
        }

        // Ends a lift in progress
        internal static void Stop()
        {
            // Returns when no lift is running. Exceptions from End are swallowed.
            if (!Working) return;
            try
            {
                _end.Invoke(null, null);
            }
            catch { }
        }

        internal static bool Working
        {
            get
            {
                try
                {
                    // Any exception while reading Active counts as not working.
                    return _hg != null && (bool)_active.GetValue(null);
                }
                catch
                {
                    return false;
                }
            }
        }

        // Dev console: start a lift on machine i.
        public static string DevUse(int i)
        {
            // i indexes _set. An out-of-range index reports the build count and whether the hooks
            // are live.
            if (i < 0 || i >= _set.Count)
                return "no machine " + i + " (" + _set.Count + " built, Home Gym " + (_hg != null) + ")";
            try
            {
                var wo = _hg.GetType("HomeGymMod.Workout");
                const System.Reflection.BindingFlags P = System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                // StatOf turns the mode into a spec. Begin then starts the lift on that Placed
                // record without Tick's reach and facing checks.
                // A skipped machine leaves no entry in _set, so the mode comes from the machine's
                // own name ("pt_" + mode), not from Layout[i].
                string mode = _set[i].go.name.Substring("pt_".Length);
                var spec = wo.GetMethod("StatOf", P).Invoke(null, new object[] { mode });
                wo.GetMethod("Begin", P).Invoke(null, new object[] { _set[i].placed, spec });
                return "started " + mode + ", working " + Working;
            }
            catch (System.Exception e) { return "failed: " + (e.InnerException ?? e).Message; }
        }
        public static string DevInfo()
        {
            // Lists each live machine and its position to one decimal.
            string s = "Home Gym " + (_hg != null) + ", machines " + _set.Count + ", working " + Working;
            foreach (var (go, _) in _set)
                if (go != null) s += " | " + go.name + " " + go.transform.position.ToString("F1");
            // What Tick says at the player
            try
            {
                var pp = Il2CppScheduleOne.PlayerScripts.Player.Local;
                // A null cam leaves only the reach test. During a lift, Tick returns true with a
                // null hint, so the hint entry is empty.
                if (pp != null && Tick(pp.transform.position, null, out string hh))
                    s += " | hint: " + hh;
            }
            catch { }
            return s;
        }
        public static void DevStop() => Stop();
    }
}
