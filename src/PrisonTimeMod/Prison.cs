/*
 * Builds and runs a prison compound on an island at a fixed world point, and picks where a player
 * is put down when moved away from it. Load only schedules the build, and Update performs it two
 * unscaled seconds later. The build loads the embedded models, adds box colliders read from
 * embedded JSON, creates flood and search spot lights, clears trees and may add a map marker.
 * After that, each Update refreshes proximity and night, switches and sweeps the lights, eases the
 * gate, and lifts a player out of the water. Unload destroys the root and resets state so Load can
 * build again.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using S1API.Map;
using ZenroLix;

namespace PrisonTimeMod;

/// <summary>
/// Hyland Point State Prison on its island in the north bay: the models and their colliders, the floodlights
/// and searchlights at night, the gate, the fall into the water, and where a freed player is sent.
/// </summary>
internal static class Prison
{
    /// <summary>
    /// The root object is placed here with no rotation, so model and light local positions and the
    /// public spot offsets below all measure from this point.
    /// </summary>
    public static readonly Vector3 Origin = new(50f, -3f, 228f);
    public const float SeaY = -6.5f;

    public static readonly Vector3 OfficeDoor = new(-10.6f, 0.06f, -14.3f);   // outer gates, office side
    public static readonly Vector3 LaunchSpot = new(0.6f, 0.05f, -41.2f);     // on the jetty
    public static readonly Vector3 BoatSpot = new(-22f, 0.05f, 25f);           // beside the boat
    public static readonly Vector3 HoleOut = new(0.3f, 0.06f, 21.4f);          // tunnel hole in the bank

    private static readonly Vector3 GateMid = new(0, 0, -20f);
    /// <summary>
    /// Models load in this order. The names also key the collider JSON, and Build gives pt_island,
    /// pt_interior and pt_gate extra handling by name, so renaming one breaks that handling.
    /// </summary>
    private static readonly string[] ModelNames =
        { "pt_island", "pt_walls", "pt_gate", "pt_towers", "pt_cellblock", "pt_office", "pt_yard", "pt_outside", "pt_interior" };

    // Tower heads (local) and flood lamps over the yard.
    private static readonly Vector3[] Towers = { new(-26f, 12.2f, -20f), new(26f, 12.2f, -20f), new(-26f, 12.2f, 20f), new(26f, 12.2f, 20f) };
    /// <summary>
    /// Local lamp heads over the yard; MakeLights aims each one mostly downward, leaning toward the
    /// yard.
    /// </summary>
    private static readonly Vector3[] Floods = { new(-18f, 8.8f, -12f), new(18f, 8.8f, -12f), new(-18f, 8.8f, 6f), new(18f, 8.8f, 6f) };
    /// <summary>
    /// Local centre of the boat that NearBoat measures against, within 7 units across and 6 up or
    /// down.
    /// </summary>
    public static readonly Vector3 BoatHull = new(-28.3f, -3.2f, 33.2f);

    private static GameObject _root;
    private static Transform _gate;
    /// <summary>
    /// Gate travel from 0 (shut) to 1 (open), eased a little each frame by Gate.
    /// </summary>
    private static float _gateOpen;
    /// <summary>
    /// _nextLights is the unscaled time of the next night check; _sweepT collects frame time to
    /// drive the search sweep.
    /// </summary>
    private static float _nextLights, _sweepT;
    private static bool _gateWanted;
    /// <summary>
    /// _lightsOn mirrors the lights' current switched state; _warned makes Update log only its
    /// first exception.
    /// </summary>
    private static bool _lightsOn, _warned;
    /// <summary>
    /// A value of -1 means no build is pending; Load sets it to a time two seconds ahead.
    /// </summary>
    private static float _buildAt = -1f;
    private static readonly List<Light> _floods = new(), _search = new();
    private static Light _escapeLight;
    private static MapPOI _poi;
    public static bool Built => _root != null;
    public static Transform RootT => _root != null ? _root.transform : null;
    /// <summary>
    /// True within 170 units of Origin, refreshed by Update.
    /// </summary>
    public static bool Near { get; private set; }

    /// <summary>Night out here, from the game's clock.</summary>
    public static bool Night { get; private set; }

    /// <summary>
    /// Example: W(0, 0, -20) gives (50, -3, 208), the point where the map marker goes.
    /// </summary>
    public static Vector3 W(float x, float y, float z) => Origin + new Vector3(x, y, z);

    public static bool InCompound(Vector3 p)
    {
        var c = p - Origin;
        // Local box of ±25.7 in x, ±19.7 in z and -2 to 8 in height. Example: p = (60, 0, 228)
        // gives c = (10, 3, 0), which is inside.
        return c.x > -25.7f && c.x < 25.7f && c.z > -19.7f && c.z < 19.7f && c.y > -2f && c.y < 8f;
    }

    /// <summary>On the island: the oval, or the bank running down to the south shore.</summary>
    public static bool OnIsland(Vector3 p)
    {
        // An ellipse with half-widths 41 in x and 37 in z, centred at local z = -1, plus a strip 7
        // wide either side of x = 0 for z between -45 and -30. Example: c = (0, 0, -40) gives f² ≈
        // 1.11, which is outside the oval, but the point lies in the bank strip, so it counts as
        // on the island.
        var c = p - Origin;
        var e = c.x / 41f;
        var f = (c.z + 1f) / 37f;
        var bank = Mathf.Abs(c.x) < 7f && c.z > -45f && c.z < -30f;
        return (e * e + f * f < 1f || bank) && c.y > -6f && c.y < 30f;
    }

    /// <summary>
    /// Only schedules the build; it runs from Update once the time passes.
    /// </summary>
    public static void Load() => _buildAt = Time.unscaledTime + 2f;   // let the scene settle first

    private static void Build()
    {
        // Guards against building twice. Because _root is set before the models load, a build that
        // fails partway is not retried until Unload.
        if (_root != null) return;
        try
        {
            ZenroLix.Kit.ModelResourcePrefix = "PrisonTimeMod.models.";
            ZenroLix.Kit.Log ??= PrisonCore.Log;
            // The parsed colliders stay cached across Unload and Load, since Unload does not clear
            // them.
            _cols ??= ReadColliders();
            _root = new GameObject("pt_Prison");
            _root.transform.position = Origin;

            foreach (var name in ModelNames)
            {
                GameObject go;
                // A model that fails to load is logged and skipped while the rest continue. A
                // missing pt_gate leaves _gate null, and Gate then does nothing.
                try { go = GltfLoader.LoadEmbedded(name + ".glb", _root.transform); }
                catch (System.Exception e) { PrisonCore.Log?.Warning($"Prison Time: couldn't load {name} ({e.Message})."); continue; }
                // Zeroing the local pose makes every model share the root's frame.
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                foreach (var r in go.GetComponentsInChildren<Renderer>(true)) foreach (var m in r.sharedMaterials) PtTex.Dress(m, m.name);
                if (_cols != null && _cols.TryGetValue(name, out var boxes))
                {
                    foreach (var b in boxes)
                    {
                        // Each entry is the centre xyz followed by the size xyz. Entries that are
                        // null or shorter than six are skipped, and extra numbers are ignored.
                        // Every box goes on the model's top object.
                        if (b == null || b.Length < 6) continue;
                        var box = go.AddComponent<BoxCollider>();
                        box.center = new Vector3(b[0], b[1], b[2]);
                        box.size = new Vector3(b[3], b[4], b[5]);
                    }
                }
                if (name == "pt_island") Models.MeshColliders(go, "pt_ground", "pt_rock");
                if (name == "pt_interior") Interior.Build(go);
                // Kept so Gate can slide this transform.
                if (name == "pt_gate") _gate = go.transform;
            }

            MakeLights();
            // The gate starts shut; its position only changes once Gate moves it.
            _gateOpen = 0f;
            // Trees are cleared within 45 units of Origin under the key that Unload removes.
            FybCommon.FortifyApi.AddTreeClearing("pt_prison", Origin, radius: 45f);
            var show = PrisonCore.ShowOnMap;
            // A missing setting counts as on.
            if (show == null || show.Value)
            {
                try { _poi = new MapPOIBuilder("eldelio.prisontime:prison").WithLabel("Hyland Point State Prison").WithPosition(W(0, 0, -20f)).Build(); }
                catch (System.Exception e) { PrisonCore.Log?.Msg("Prison Time: no map marker (" + e.Message + ")."); }
            }
            PrisonCore.Log?.Msg("Prison Time: Hyland Point State Prison is out on its island in the north bay.");
        }
        catch (System.Exception e) { PrisonCore.Log?.Warning("Prison Time: couldn't build the prison (" + e.Message + ")."); }
    }

    /// <summary>
    /// Box colliders for each model (centre and size), from the embedded models.json.
    /// </summary>
    private static Dictionary<string, float[][]> _cols;
    private static Dictionary<string, float[][]> ReadColliders()
    {
        try
        {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PrisonTimeMod.models.models.json");
            // A missing resource returns null, so no box colliders are added to any model.
            if (s == null) return null;
            using var r = new StreamReader(s);
            // The expected JSON maps each model name to an array of number arrays.
            return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, float[][]>>(r.ReadToEnd());
        }
        catch (System.Exception e) { PrisonCore.Log?.Warning("Prison Time: the prison's walls (" + e.Message + ")."); return null; }
    }

    private static Light Spot(string name, Vector3 local, float range, float angle, float intensity, Color c)
    {
        var go = new GameObject(name);
        // Passing false keeps the given position relative to the root rather than the world.
        go.transform.SetParent(_root.transform, false);
        go.transform.localPosition = local;
        var l = go.AddComponent<Light>();
        l.type = LightType.Spot;
        l.range = range;
        l.spotAngle = angle;
        l.intensity = intensity;
        l.color = c;
        l.shadows = LightShadows.None;
        // Every spot starts disabled with no shadows; Update switches the flood and search lists
        // on at night.
        l.enabled = false;          // off until the sun goes down
        return l;
    }

    private static void MakeLights()
    {
        _floods.Clear(); _search.Clear();
        var warm = new Color(1f, 0.93f, 0.78f);
        foreach (var p in Floods)
        {
            var l = Spot("pt_Flood", p, range: 26f, angle: 120f, intensity: 2.6f, warm);
            // Points down with a 0.35 lean toward local (x 0, z -3). Example: the lamp at (-18,
            // 8.8, -12) leans along (18, 0, 9) normalised, giving a direction of about (0.31, -1,
            // 0.16).
            l.transform.localRotation = Quaternion.LookRotation(Vector3.down + (new Vector3(-p.x, 0, -p.z - 3f)).normalized * 0.35f);
            _floods.Add(l);
        }
        foreach (var t in Towers)
            _search.Add(Spot("pt_Search", t, range: 70f, angle: 9f, intensity: 9f, new Color(0.95f, 0.97f, 1f)));
        // Shares the head of Towers[3] but has a narrower, longer beam. It is kept out of _search,
        // so the night toggle leaves it alone and only EscapeSweep switches it.
        _escapeLight = Spot("pt_SearchNE", Towers[3], range: 80f, angle: 10f, intensity: 14f, new Color(0.95f, 0.97f, 1f));
    }

    public static void Unload()
    {
        // Destroying the root also removes its lights and models, so the lists are cleared to drop
        // stale references. _cols and _gateWanted are not reset.
        if (_root != null) Object.Destroy(_root);
        _root = null; _gate = null; _escapeLight = null;
        _floods.Clear();
        _search.Clear();
        _buildAt = -1f; _lightsOn = false; Near = false;
        // The outside calls are wrapped so that Unload always finishes clearing state.
        try { FybCommon.FortifyApi.RemoveTreeClearing("pt_prison"); } catch { }
        try { _poi?.Remove(); } catch { }
        _poi = null;
    }

    // ---------------- life ----------------

    public static void Update()
    {
        // The deferred build fires once, then the pending mark is cleared.
        if (_buildAt > 0 && Time.unscaledTime >= _buildAt) { _buildAt = -1f; Build(); }
        if (_root == null) return;
        var me = Player.Local;
        if (me == null) return;
        var p = me.transform.position;
        Near = (p - Origin).sqrMagnitude < 170f * 170f;
        // Interior errors are swallowed so they cannot stop the lights, gate or water check.
        try { Interior.Update(); } catch { }

        try
        {
            // The floodlights come on at dusk and go off at dawn, and only out here where they are wanted.
            if (Time.unscaledTime >= _nextLights)
            {
                // Night and proximity are re-checked once per unscaled second, not every frame.
                _nextLights = Time.unscaledTime + 1f;
                var night = false;
                try
                {
                    var tm = NetworkSingleton<TimeManager>.Instance;
                    // Night if the game says so or the clock reads 1900 or later, or before 600.
                    // For example, 1930 and 559 both count as night. A missing or throwing
                    // TimeManager leaves it false.
                    night = tm != null && (tm.IsNight || tm.CurrentTime >= 1900 || tm.CurrentTime < 600);
                }
                catch { }
                Night = night;
                var want = night && Near;
                // Lights switch only when the wanted state changes. Sweep handles per-light
                // switching every frame between these changes.
                if (want != _lightsOn)
                {
                    _lightsOn = want;
                    foreach (var l in _floods) if (l != null) l.enabled = want;
                    foreach (var l in _search) if (l) l.enabled = want;
                }
            }

            // Gate and Safety run every frame whether or not the lights are on.
            if (_lightsOn) Sweep();
            Gate(p);
            Safety(me, p);
        }
        catch (System.Exception e) { if (!_warned) { _warned = true; PrisonCore.Log?.Warning("Prison Time: the prison (" + e.Message + ")."); } }
    }

    /// <summary>The tower searchlights sweep the ground round the walls; the NE one gives way while the escape lamp is on.</summary>
    private static void Sweep()
    {
        // This uses scaled frame time, so the sweep slows or stops with the game's time scale.
        _sweepT += Time.deltaTime;
        var escapeLit = _escapeLight != null && _escapeLight.enabled;
        for (int i = 0; i < _search.Count; i++)
        {
            var l = _search[i];
            if (l == null) continue;
            // Search light 3 goes dark while the escape lamp is lit, since both sit on the same
            // tower head.
            var on = _lightsOn && !(escapeLit && i == 3);
            if (l.enabled != on) l.enabled = on;
            if (!on) continue;
            var t = Towers[i];
            // The base angle is the tower's bearing from the centre, so the beam faces outward.
            // The sine then swings it ±1.1 rad over about 25 s, offset by 1.7 rad per tower, aimed
            // 24 units out at local height -3.5.
            var ang = Mathf.Atan2(t.z, t.x);
            ang += Mathf.Sin(_sweepT * 0.25f + i * 1.7f) * 1.1f;
            var target = new Vector3(t.x + Mathf.Cos(ang) * 24f, -3.5f, t.z + Mathf.Sin(ang) * 24f);
            l.transform.localRotation = Quaternion.LookRotation(target - t);
        }
    }

    /// <summary>The NE escape lamp swinging to and fro at time t; returns the spot it is looking at.</summary>
    public static Vector3 EscapeSweep(float t, bool on)
    {
        // Eases from -16 to 25 and back every 12 s. At t = 0 the offset is -16; at t = 6 it is -16
        // + 41 = 25.
        var off = -16f + 41f * (0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * t / 12f));
        var target = new Vector3(off, 0f, 24f);
        if (_escapeLight != null)
        {
            // Set on every call, so passing false switches the lamp off.
            _escapeLight.enabled = on;
            if (on)
            {
                var d = target - Towers[3];
                _escapeLight.transform.localRotation = Quaternion.LookRotation(d);
                // Widens the cone so it is about 3.2 units in radius at the target. Example: the
                // target (25, 0, 24) gives d ≈ (-1, -12.2, 4), so |d| ≈ 12.9 and the angle is
                // about 27.9°, inside the 5–40 clamp.
                _escapeLight.spotAngle = Mathf.Clamp(2f * Mathf.Atan(3.2f / d.magnitude) * Mathf.Rad2Deg, 5f, 40f);
                // The lamp is brighter by day so it still shows.
                _escapeLight.intensity = Night ? 14f : 30f;
            }
        }
        // Returns a world point, not a local one.
        return Origin + target;
    }

    /// <summary>The gate: opens for a free player inside the compound, or while another mod holds it open.</summary>
    private static void Gate(Vector3 p)
    {
        if (_gate == null) return;
        var free = !Jail.Serving;                       // shut while serving
        // The conditional binds after ||, so the gate opens if it is held open, or if a free
        // player is inside the compound.
        var want = _gateWanted || (free && InCompound(p)) ? 1f : 0f;   // another mod holds it open at any hour
        if (!Mathf.Approximately(_gateOpen, want))
        {
            // A full swing takes 5.5 seconds of frame time.
            _gateOpen = Mathf.MoveTowards(_gateOpen, want, Time.deltaTime / 5.5f);
            // Slides up to 7.3 units along local x, with SmoothStep easing both ends. At _gateOpen
            // 0.5 it sits at 3.65.
            _gate.localPosition = new Vector3(7.3f * Mathf.SmoothStep(0f, 1f, _gateOpen), 0f, 0f);
        }
    }

    /// <summary>Another mod can hold the gate open.</summary>
    public static void HoldGateOpen(bool on) => _gateWanted = on;

    /// <summary>Fallen into the water round the island: back up onto the jetty, or handed to Jail while serving.</summary>
    private static void Safety(Player me, Vector3 p)
    {
        var c = p - Origin;
        // Acts only within 60 units of Origin in x and of local z -4, and with world height at or
        // below -7.1.
        if (Mathf.Abs(c.x) > 60f || Mathf.Abs(c.z + 4f) > 60f || p.y > -7.1f) return;
        if (Jail.Serving) { Jail.FellIn(); return; }
        // Lands 0.1 higher and 2 further along z than the jetty spot, at world (50.6, -2.85,
        // 188.8).
        Teleport(W(LaunchSpot.x, LaunchSpot.y + 0.1f, LaunchSpot.z + 2f), Quaternion.Euler(0, 0, 0));
        Jail.Say("You haul yourself back up onto the jetty.", 4f);
    }

    public static void Teleport(Vector3 at, Quaternion facing)
    {
        // A failure is logged rather than thrown; a missing movement instance does nothing.
        try { PlayerSingleton<PlayerMovement>.Instance?.Teleport(at, facing, true); }
        catch (System.Exception e) { PrisonCore.Log?.Warning("Prison Time: couldn't move you (" + e.Message + ")."); }
    }

    public static bool NearBoat()
    {
        // Near if within 5 units of the boat spot, or within 7 units across the hull (49 = 7²) and
        // 6 units up or down.
        if (At(BoatSpot, 5f)) return true;
        var me = Player.Local;
        if (me == null) return false;
        var d = me.transform.position - (Origin + BoatHull);
        return Mathf.Abs(d.y) < 6f && d.x * d.x + d.z * d.z < 49f;
    }

    public static bool At(Vector3 local, float radius)
    {
        var me = Player.Local;
        if (me == null) return false;
        var d = me.transform.position - (Origin + local);
        // A horizontal radius check inside a 2.5-unit vertical band.
        return Mathf.Abs(d.y) < 2.5f && d.x * d.x + d.z * d.z < radius * radius;
    }

    /// <summary>
    /// Where a freed player goes home: the last property visited if it is owned, else the first owned one,
    /// as long as its spawn point is off the island. Zero when there is none.
    /// </summary>
    public static Vector3 HomeSpot(out Quaternion facing)
    {
        facing = Quaternion.identity;
        try
        {
            Property best = null;
            try
            {
                var lv = Player.Local != null ? Player.Local.LastVisitedProperty : null;
                // The last visited property must be owned, have a spawn point, and spawn off the
                // island. An error here falls through to the owned list.
                if (lv != null && lv.IsOwned && lv.SpawnPoint != null && !OnIsland(lv.SpawnPoint.position)) best = lv;
            }
            catch { }
            if (best == null)
            {
                var owned = Property.OwnedProperties;
                // Picks the first owned property in list order whose spawn point exists and lies
                // off the island.
                for (int i = 0; owned != null && i < owned.Count; i++)
                {
                    var p = owned[i];
                    if (p == null || p.SpawnPoint == null || OnIsland(p.SpawnPoint.position)) continue;
                    best = p;
                    break;
                }
            }
            if (best != null) { facing = best.SpawnPoint.rotation; return best.SpawnPoint.position; }
        }
        catch (System.Exception e) { PrisonCore.Log?.Warning("Prison home spot: " + e.Message); }
        // Callers read Vector3.zero as meaning there is no home.
        return Vector3.zero;
    }

    /// <summary>Home if there is one, else where he was picked up, else in front of the police station.</summary>
    public static Vector3 FreedSpot(Vector3 pickedUp, Quaternion pickedRot, out Quaternion facing, out bool home)
    {
        var h = HomeSpot(out facing);
        home = h != Vector3.zero;
        if (home) return h;
        // The pickup point is used if it is more than 1 unit from the world origin, off the island
        // and below height 100.
        if (pickedUp.sqrMagnitude > 1f && !OnIsland(pickedUp) && pickedUp.y < 100f) { facing = pickedRot; return pickedUp; }
        return StationFront(out facing);
    }

    /// <summary>In front of the police station, facing away from it.</summary>
    public static Vector3 StationFront(out Quaternion facing)
    {
        facing = Quaternion.identity;
        var s = Wanted.Station();
        if (s != null)
        {
            var basePos = s.position;
            // Tries front, right, left, then back, taking the first spot 10 units out that has
            // navmesh within 4 units.
            var dirs = new[] { s.forward, s.right, -s.right, -s.forward };
            foreach (var d in dirs)
            {
                var fwd = new Vector3(d.x, 0, d.z).normalized;
                if (NavMesh.SamplePosition(basePos + fwd * 10f, out var h, 4f, -1))
                {
                    facing = Quaternion.LookRotation(fwd, Vector3.up);
                    return h.position;
                }
            }
            // With no navmesh hit, the player is put half a unit above the station, facing
            // identity.
            return basePos + Vector3.up * 0.5f;
        }
        // With no station found, this fixed world point is used.
        return new Vector3(15f, 0.5f, 34f);
    }

    /// <summary>A spot on the shore south of the island.</summary>
    public static Vector3 Shore(out Quaternion facing)
    {
        facing = Quaternion.Euler(0, 270, 0);
        // Casts down from height 4 for up to 20 units on all layers, ignoring triggers. It falls
        // back to navmesh within 6 units, then to a fixed point.
        if (Physics.Raycast(new Vector3(-6f, 4f, 136f), Vector3.down, out var hit, 20f, ~0, QueryTriggerInteraction.Ignore))
            return hit.point + Vector3.up * 0.1f;
        if (NavMesh.SamplePosition(new Vector3(-8f, -3.9f, 136f), out var h, 6f, -1))
            return h.position;
        return new Vector3(-6f, -3.8f, 136f);
    }

    /// <summary>
    /// Each call toggles: the first saves the player's place and goes to the gate approach, and the
    /// next returns to the saved place.
    /// </summary>
    public static void DevGoTo()
    {
        var me = Player.Local;
        if (me == null) return;
        if (_devAway)
        {
            _devAway = false;
            Teleport(_devBack, _devBackRot);
            return;
        }
        _devBack = me.transform.position + Vector3.up * 0.1f;
        _devBackRot = me.transform.rotation;
        _devAway = true;
        Teleport(W(0, 0.1f, -30f), Quaternion.Euler(0, 0, 0));
        PrisonCore.Log?.Msg($"Prison Time: at the prison gate (built {Built}, lights {_lightsOn}, night {Night}).");
    }

    /// <summary>
    /// The place DevGoTo returns to; _devAway says which way the next call goes.
    /// </summary>
    private static Vector3 _devBack;
    private static Quaternion _devBackRot;
    private static bool _devAway;
}
