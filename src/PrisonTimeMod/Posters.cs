/*
 * Builds wanted posters at runtime and pins them in the world: first on walls near the station
 * found through Wanted.Station, then at fixed spots around town, with a standing board as a
 * fallback at the station. Every placement is tracked in Up so that Clear, Count and DevGoTo can
 * find it. Positions already used are shared across the whole Build call, which keeps any two wall
 * posters at least six metres apart. The paper texture and its material are made once in code, mip
 * levels included, and shared by every sheet; the text is TextMeshPro placed in front of the
 * paper.
 */
using System;
using System.Collections.Generic;
using FybCommon;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppTMPro;
using UnityEngine;

namespace PrisonTimeMod
{
    // Wanted posters, drawn in code and pinned to walls near the station and around town.
    internal static class Posters
    {
        /// <summary>
        /// W and H are the sheet's size in world units; Fits checks corners at 0.34 and 0.44, just
        /// beyond these half-extents.
        /// </summary>
        public const float W = 0.6f, H = 0.8f;        // metres, a poster is a poster
        /// <summary>
        /// Holds the root object of every poster or board Build made, so that Clear can destroy
        /// them all.
        /// </summary>
        private static readonly List<GameObject> Up = new List<GameObject>();
        /// <summary>
        /// Cached by Paper() and never rebuilt while it is alive.
        /// </summary>
        private static Material _paper;

        public static int Count { get { return Up.Count; } }

        // Up to two sheets on walls around the station, a free-standing board if none fit
        // there, then up to two in each cluster of spots around town.
        public static void Build(string name, int reward, string lastSeen)
        {
            // Rebuilding removes any earlier posters first, so Up only ever holds the current set.
            Clear();
            try
            {
                var spots = new List<Vector3>();

                // Around the station first.
                var anchor = Wanted.Station();
                if (anchor != null)
                {
                    int made = 0;
                    Vector3 c = anchor.position;
                    for (int i = 0; i < 16 && made < 2; i++)
                    {
                        // Each step turns 67.5° and the radius cycles through 6, 10 and 14 m, so
                        // sixteen tries spread around the station at three distances.
                        float a = i * 67.5f * Mathf.Deg2Rad, r = 6f + (i % 3) * 4f;
                        // Candidates are snapped to the navmesh within 3 m. Ones with no walkable
                        // ground nearby are skipped, so TryWall searches from where people can
                        // stand.
                        if (!UnityEngine.AI.NavMesh.SamplePosition(c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r, out var hit, 3f, UnityEngine.AI.NavMesh.AllAreas)) continue;
                        if (TryWall(hit.position, spots, out var pos, out var rot))
                        {
                            Make(pos, rot, name, reward, lastSeen);
                            // Each placed point joins spots, so later wall searches, the town ones
                            // included, keep six metres away from it.
                            spots.Add(pos);
                            made++;
                        }
                    }
                    // No wall found: a board standing in front of the station instead.
                    if (made == 0)
                    {
                        // The forward vector is flattened; if it is almost vertical, world forward
                        // is used instead so normalisation never divides by near zero.
                        Vector3 fwd = anchor.forward; fwd.y = 0;
                        fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
                        // The board goes 9 m in front of the station and is turned to face back
                        // toward it. It is not added to spots.
                        if (UnityEngine.AI.NavMesh.SamplePosition(c + fwd * 9f, out var hit, 6f, UnityEngine.AI.NavMesh.AllAreas))
                            Board(hit.position, Quaternion.LookRotation(-fwd, Vector3.up), name, reward, lastSeen);
                    }
                }

                // Then the town proper.
                foreach (var cluster in Town)
                {
                    int made = 0;
                    foreach (var ask in cluster)
                    {
                        // Spots within a cluster are tried in array order, so the first two that
                        // find a wall win.
                        if (made >= 2) break;                 // at most two per cluster
                        if (TryWall(ask, spots, out var p, out var r)) { Make(p, r, name, reward, lastSeen); spots.Add(p); made++; }
                    }
                }
                PrisonCore.Log?.Msg("Prison Time: " + Up.Count + " wanted posters are up around town.");
                // With dev keys on, each poster's position is logged to one decimal.
                if (FortifyApi.DevKeys)
                    foreach (var go in Up) if (go != null)
                        PrisonCore.Log?.Msg("  poster at (" + go.transform.position.x.ToString("0.0")
                                            + ", " + go.transform.position.y.ToString("0.0") + ", " + go.transform.position.z.ToString("0.0") + ")");
            }
            catch (Exception ex) { PrisonCore.Log?.Warning("Prison Time: the wanted posters (" + ex.Message + ")."); }
        }

        // Dev keys only: take a step back from the nearest poster so the next screenshot
        // shows the sheet and the place together.
        public static void DevGoTo()
        {
            try
            {
                var me = Player.Local;
                // With no player or no posters, it only logs the count.
                if (me == null || Up.Count == 0) { PrisonCore.Log?.Msg("Prison Time: " + Up.Count + " posters up."); return; }
                GameObject best = null; float bd = float.MaxValue;
                foreach (var go in Up)
                {
                    if (go == null) continue;
                    float d = (go.transform.position - me.transform.position).sqrMagnitude;
                    if (d < bd) { bd = d; best = go; }
                }
                if (best == null) return;
                var t = best.transform;
                // Steps 1.7 m away from the poster's face. The sheets face along the object's
                // -forward, so this is the side they are read from.
                Vector3 back = -t.forward; back.y = 0; back.Normalize();
                Vector3 at = t.position + back * 1.7f;
                // Drops the stand point onto whatever lies under it within 4 m of a point 1 m
                // above it; with no hit, the unadjusted point is used.
                if (Physics.Raycast(at + Vector3.up * 1.0f, Vector3.down, out var h, 4f, ~0, QueryTriggerInteraction.Ignore)) at = h.point;
                // Lands 0.1 m above the ground, turned to face the poster.
                PlayerSingleton<PlayerMovement>.Instance?.Teleport(at + Vector3.up * 0.1f, Quaternion.LookRotation(-back, Vector3.up), true);
                PrisonCore.Log?.Msg("Prison Time: at the poster by (" + t.position.x.ToString("0.0") + ", " + t.position.y.ToString("0.0") + ", " + t.position.z.ToString("0.0") + ").");
            }
            catch (Exception ex) { PrisonCore.Log?.Warning("Prison Time: dev poster (" + ex.Message + ")."); }
        }

        public static void Clear()
        {
            // Entries already destroyed elsewhere compare equal to null and are skipped; the list
            // is emptied either way.
            foreach (var go in Up) if (go != null) UnityEngine.Object.Destroy(go);
            Up.Clear();
        }

        // The nearest solid, upright wall around a point that has room for a sheet and is
        // not within six metres of one already up.
        private static bool TryWall(Vector3 ground, List<Vector3> placed, out Vector3 pos, out Quaternion rot)
        {
            pos = default; rot = Quaternion.identity;
            // Rays leave from 1.5 m above the ground point, about the height the sheet's centre
            // ends up at.
            Vector3 from = ground + Vector3.up * 1.5f;
            const float MaxReach = 4.5f;
            // best starts as the reach and shrinks to each accepted hit's distance, so later rays
            // only accept closer walls; the result is the nearest valid one.
            float best = MaxReach; bool found = false;
            RaycastHit ok = default;
            for (int k = 0; k < 16; k++)
            {
                float a = k * 22.5f * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                // The hit mask is ~0: every layer, triggers ignored.
                if (!Physics.Raycast(from, dir, out var h, best, ~0, QueryTriggerInteraction.Ignore)) continue;
                // Surfaces whose normal has a vertical part over 0.12 are rejected as floors or
                // ceilings.
                if (Mathf.Abs(h.normal.y) > 0.12f) continue;          // a floor or a ceiling, not a wall
                if (!Solid(h)) continue;
                Vector3 n = Flat(h.normal);
                if (!Fits(h.point, n)) continue;
                bool near = false;
                // 36 is six metres squared.
                foreach (var other in placed) if ((other - h.point).sqrMagnitude < 36f) { near = true; break; }
                if (near) continue;
                best = h.distance; ok = h; found = true;
            }
            if (!found) return false;
            Vector3 normal = Flat(ok.normal);
            // Sits 1.2 cm off the wall so the paper does not flicker against it.
            pos = ok.point + normal * 0.012f;
            // Forward points into the wall. The quad and the text both face local -Z, so they face
            // out toward the reader.
            rot = Quaternion.LookRotation(-normal, Vector3.up);
            return true;
        }

        private static Vector3 Flat(Vector3 n) { n.y = 0; return n.sqrMagnitude > 1e-4f ? n.normalized : Vector3.forward; }

        // Not a trigger, not a moving body, and not part of an NPC or a player.
        private static bool Solid(RaycastHit h)
        {
            var col = h.collider;
            // Triggers and any collider with a Rigidbody are rejected.
            if (col == null || col.isTrigger || col.attachedRigidbody != null) return false;
            try
            {
                // A failing component lookup is ignored, and the collider then counts as solid.
                if (col.GetComponentInParent<NPC>() != null) return false;
                if (col.GetComponentInParent<Player>() != null) return false;
            }
            catch { }
            return true;
        }

        // Flat wall behind all four corners of the sheet.
        private static bool Fits(Vector3 p, Vector3 n)
        {
            // side is the horizontal axis along the wall; with n pointing out of it, side and up
            // span the sheet's plane.
            Vector3 side = Vector3.Cross(Vector3.up, n).normalized;
            for (int k = 0; k < 4; k++)
            {
                // The four corners are (±0.34, ±0.44) around the hit point, a little outside the
                // 0.6 × 0.8 sheet.
                float s = (k % 2 == 0 ? -1f : 1f) * 0.34f, v = (k < 2 ? 1f : -1f) * 0.44f;
                // Each ray starts 0.3 m out from the wall and casts back 0.6 m. A miss means a
                // corner hangs over empty space.
                if (!Physics.Raycast(p + n * 0.3f + side * s + Vector3.up * v, -n, out var h, 0.6f, ~0, QueryTriggerInteraction.Ignore)) return false;
                // The hit must come 0.26–0.34 m along, so every corner is within 4 cm of the
                // centre's wall plane.
                if (Mathf.Abs(h.distance - 0.3f) > 0.04f) return false;   // not flush with the wall
                if (Vector3.Dot(h.normal, n) < 0.94f) return false;       // an edge our rays straddle
                if (!Solid(h)) return false;
            }
            // And nothing just in front of it between it and whoever reads it.
            return !Physics.Raycast(p + n * 0.05f, n, 1.2f, ~0, QueryTriggerInteraction.Ignore);
        }

        private static void Make(Vector3 pos, Quaternion rot, string name, int reward, string lastSeen)
        {
            // The root takes the wall position and rotation, and the sheet sits at its origin.
            var go = new GameObject("pt_WantedPoster");
            go.transform.SetPositionAndRotation(pos, rot);
            Sheet(go.transform, Vector3.zero, name, reward, lastSeen);
            Up.Add(go);
        }

        // A free-standing noticeboard: a slanted board on each side, a sheet on each.
        private static void Board(Vector3 ground, Quaternion rot, string name, int reward, string lastSeen)
        {
            // Only the host is added to Up, so Clear and DevGoTo treat the whole board as one
            // poster.
            var host = new GameObject("pt_WantedBoard");
            host.transform.SetPositionAndRotation(ground, rot);
            var cork = FortifyApi.Mat("pt_board", new Color(0.20f, 0.17f, 0.14f), 0f, 0.2f);
            for (int i = 0; i < 2; i++)   // both faces, so it reads whichever way you walk
            {
                var side = new GameObject("pt_BoardSide").transform;
                side.SetParent(host.transform, false);
                // Faces sit 0.11 m either side of the centre, 0.52 m up. Each tips 12°, and the
                // second is turned 180° first, so they lean back to back like an A-frame.
                side.localPosition = new Vector3(0f, 0.52f, i == 0 ? -0.11f : 0.11f);
                side.localRotation = i == 0 ? Quaternion.Euler(12f, 0f, 0f)
                                            : Quaternion.Euler(0f, 180f, 0f) * Quaternion.Euler(12f, 0f, 0f);
                FortifyApi.Part(side, PrimitiveType.Cube, Vector3.zero, new Vector3(0.68f, 1.04f, 0.03f), cork);
                // The cube is 0.03 deep, so its face is at -0.015; the sheet at -0.0165 sits 1.5
                // mm in front of it.
                Sheet(side, new Vector3(0f, 0.04f, -0.0165f), name, reward, lastSeen);
            }
            Up.Add(host);
        }

        // One sheet: the paper, and the text just in front of it.
        private static void Sheet(Transform parent, Vector3 at, string name, int reward, string lastSeen)
        {
            var sheet = GameObject.CreatePrimitive(PrimitiveType.Quad);
            sheet.name = "pt_PosterPaper";
            // The paper carries no collider of its own.
            UnityEngine.Object.Destroy(sheet.GetComponent<Collider>());
            sheet.transform.SetParent(parent, false);
            sheet.transform.localPosition = at;
            sheet.transform.localScale = new Vector3(W, H, 1f);
            sheet.GetComponent<Renderer>().sharedMaterial = Paper();

            // The text sits 3 mm nearer the reader than the paper. Line offsets are from the
            // sheet's centre, whose half-height is 0.4.
            var head = at + new Vector3(0f, 0f, -0.003f);
            Text(parent, "WANTED",                     head + new Vector3(0f, 0.315f, 0f), new Vector2(0.54f, 0.115f), Ink, true, false);
            Text(parent, "ESCAPED FROM CUSTODY",       head + new Vector3(0f, 0.237f, 0f), new Vector2(0.50f, 0.028f), Ink, true, false);
            Text(parent, (name ?? "UNKNOWN").ToUpperInvariant(), head + new Vector3(0f, -0.123f, 0f), new Vector2(0.52f, 0.050f), Ink, true, false);
            // Only the last-seen line wraps; the others shrink to fit on one line.
            Text(parent, lastSeen ?? "",               head + new Vector3(0f, -0.200f, 0f), new Vector2(0.50f, 0.072f), Ink, false, true);
            // "N0" groups digits by the current culture, e.g. 5000 gives "5,000" under English
            // formats.
            Text(parent, "REWARD  $" + reward.ToString("N0"), head + new Vector3(0f, -0.312f, 0f), new Vector2(0.50f, 0.058f), Red, true, false);
        }

        private static void Text(Transform parent, string s, Vector3 local, Vector2 size, Color col, bool bold, bool wrap)
        {
            try
            {
                var go = new GameObject("pt_PosterText");
                go.transform.SetParent(parent, false);
                // The text is parented to the given transform, not the paper, and moves with it.
                go.transform.localPosition = local;            // takes the host's slant
                go.transform.localRotation = Quaternion.identity;
                var t = go.AddComponent<TextMeshPro>();
                t.text = s;
                // Autosizing fits each string into its box; sizeDelta is that box in the parent's
                // local units.
                t.enableAutoSizing = true;
                t.fontSizeMin = 0.05f;
                t.fontSizeMax = 30f;
                t.enableWordWrapping = wrap;
                t.alignment = TextAlignmentOptions.Center;
                t.color = col;
                t.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
                t.rectTransform.sizeDelta = size;
            }
            catch (Exception ex) { PrisonCore.Log?.Msg("Prison Time: poster text skipped (" + ex.Message + ")."); }
        }

        // One material every poster shares.
        private static Material Paper()
        {
            // The first call builds the texture and material; every later sheet reuses this one
            // instance.
            if (_paper != null) return _paper;
            var tex = PaperTexture();
            var m = new Material(FortifyApi.Mat("pt_paper_src", Color.white, 0f, 0.05f));
            m.name = "pt_Paper";
            m.color = Color.white;
            // Colour and texture are set under both the legacy names and _BaseColor/_BaseMap, for
            // whichever ones the shader reads.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            m.mainTexture = tex;
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            // Kept out of unused-asset unloading, since the cached reference outlives any scene.
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _paper = m;
            return m;
        }

        // 300x400. Aged paper darker at the edges, a stain and a crease, a double border,
        // a photo frame with a height chart and a silhouette, and tape on the top corners.
        private static UnityEngine.Texture2D PaperTexture()
        {
            // Each pixel gets 4 bytes of RGBA. The fixed seed makes the grain the same on every
            // build.
            const int w = 300, h = 400;
            var px = new byte[w * h * 4];
            var rng = new System.Random(1977);
            for (int y = 0; y < h; y++)
            {
                // Raw texture rows run from the bottom up; fy counts from the top, so the layout
                // below reads top-down.
                int fy = h - 1 - y;
                for (int x = 0; x < w; x++)
                {
                    // The 0–1 ramp covers 26 px from the nearest edge; g runs from 0.78 at the rim
                    // to 1.0 inside, minus up to 0.045 of grain.
                    float edge = Mathf.Clamp01(Mathf.Min(Mathf.Min(x, w - 1 - x), Mathf.Min(fy, h - 1 - fy)) / 26f);
                    float grain = (float)rng.NextDouble() * 0.045f;
                    float g = 0.78f + 0.22f * edge - grain;           // background goes down at the edges
                    // Round darkenings fade to nothing at about 39 px (√1500) for the stain and 30
                    // px for the crease.
                    float stain = Mathf.Clamp01(1f - (Sq(x - 232) + Sq(fy - 330)) / 1500f);
                    float crease = Mathf.Clamp01(1f - (Sq(x - 52) + Sq(fy - 60)) / (30f * 30f));
                    g -= stain * 0.08f + crease * 0.06f;

                    Color c = new Color(0.95f * g, 0.89f * g, 0.74f * g);
                    // A 3 px rule 7–9 px in and a 1 px rule at 13 px make the double border.
                    int border = Mathf.Min(Mathf.Min(x, w - 1 - x), Mathf.Min(fy, h - 1 - fy));
                    if (border >= 7 && border <= 9) c = Mix(c, Ink, 0.85f);                    // double rule
                    else if (border == 13) c = Mix(c, Ink, 0.6f);                              // rules, not a picture frame

                    // A head and shoulders in paper silhouette: who we are asking after.
                    if (x >= 80 && x <= 220 && fy >= 108 && fy <= 246)
                    {
                        // The photo box spans x 80–220 and fy 108–246, with a 2 px frame.
                        if (x <= 81 || x >= 219 || fy <= 109 || fy >= 245) c = Ink;            // the photo's frame
                        else
                        {
                            c = new Color(0.74f, 0.76f, 0.77f) * (0.97f + grain);              // glossy paper, not this paper
                            // d counts up from the box's bottom edge; a line every 12 px, with
                            // every 48 px heavier.
                            int d = 246 - fy;
                            if (d % 12 == 0) c = Mix(c, Ink, d % 48 == 0 ? 0.7f : 0.35f);      // height lines, every fourth heavier
                            if (x <= 89 && d % 12 == 0) c = Mix(c, Ink, 0.8f);                 // tape measure up the side
                            float dx = x - 150, dy = fy - 156;
                            // Head ellipse at (150, 156), radii 24 × 29; neck 22 px wide. The
                            // shoulder ellipse centres below the box, so only its top shows.
                            bool head = (dx * dx) / (24f * 24f) + (dy * dy) / (29f * 29f) <= 1f;
                            bool stem = Mathf.Abs(dx) <= 11 && fy >= 178 && fy <= 204;
                            float ex = x - 150, ey = fy - 254;
                            bool shoulders = (ex * ex) / (64f * 64f) + (ey * ey) / (50f * 50f) <= 1f;
                            if (head || stem || shoulders) c = new Color(0.12f, 0.12f, 0.14f);
                        }
                    }

                    // Tape across the two top corners.
                    if (InTape(x - 18, fy - 16) || InTape(w - 1 - x - 18, fy - 16)) c = Mix(c, new Color(0.86f, 0.84f, 0.74f), 0.55f);

                    int i = (y * w + x) * 4;
                    px[i + 0] = (byte)(Mathf.Clamp01(c.r) * 255f);
                    px[i + 1] = (byte)(Mathf.Clamp01(c.g) * 255f);
                    px[i + 2] = (byte)(Mathf.Clamp01(c.b) * 255f);
                    px[i + 3] = 255;
                }
            }

            // Mipmapped, so the sheet stays clean when read from a distance.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "pt_WantedPoster", anisoLevel = 4, wrapMode = TextureWrapMode.Clamp };
            // The raw data must hold every mip level the texture declares, which WithMips
            // supplies.
            tex.LoadRawTextureData(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(WithMips(px, w, h, tex.mipmapCount)));
            // Our mips are kept, not regenerated, and the CPU-side copy is released.
            tex.Apply(false, true);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return tex;
        }

        // Raw texture data carries every mip level, so each is filled here, averaging down
        // from the one above it.
        private static byte[] WithMips(byte[] top, int w, int h, int levels)
        {
            // Capacity is about the size of a full mip chain, which is 4/3 of the top level.
            var all = new List<byte>(top.Length * 4 / 3 + 64);
            all.AddRange(top);
            byte[] prev = top; int pw = w, ph = h;
            for (int lvl = 1; lvl < levels; lvl++)
            {
                // Each level halves the base size, down to a minimum of 1.
                int nw = Math.Max(1, w >> lvl), nh = Math.Max(1, h >> lvl);
                var m = new byte[nw * nh * 4];
                for (int y = 0; y < nh; y++)
                    for (int x = 0; x < nw; x++)
                    {
                        // Clamping keeps the 2×2 source block inside the level above when it has
                        // only one row or column.
                        int x0 = Math.Min(pw - 1, x * 2), x1 = Math.Min(pw - 1, x * 2 + 1);
                        int y0 = Math.Min(ph - 1, y * 2), y1 = Math.Min(ph - 1, y * 2 + 1);
                        for (int c = 0; c < 4; c++)
                        {
                            int s = prev[(y0 * pw + x0) * 4 + c] + prev[(y0 * pw + x1) * 4 + c]
                                  + prev[(y1 * pw + x0) * 4 + c] + prev[(y1 * pw + x1) * 4 + c];
                            // Box average with rounding: adding 2 before dividing by 4 rounds
                            // halves up.
                            m[(y * nw + x) * 4 + c] = (byte)((s + 2) / 4);
                        }
                    }
                all.AddRange(m);
                prev = m; pw = nw; ph = nh;
            }
            return all.ToArray();
        }

        private static float Sq(float v) { return v * v; }
        private static Color Mix(Color a, Color b, float t) { return Color.Lerp(a, b, t); }

        // A strip of tape laid at 45 degrees.
        private static bool InTape(int dx, int dy)
        {
            // Rotates the offset by 45°; the strip is 44 px long and 14 px wide, centred on the
            // given offset.
            float u = (dx + dy) * 0.7071f, v = (dx - dy) * 0.7071f;
            return Mathf.Abs(u) <= 22f && Mathf.Abs(v) <= 7f;
        }

        private static readonly Color Ink = new Color(0.10f, 0.08f, 0.06f);
        private static readonly Color Red = new Color(0.62f, 0.07f, 0.05f);
        /// <summary>
        /// Shorthand that keeps the town table compact.
        /// </summary>
        private static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }
        // Spots around town, in clusters; each cluster gets at most two posters.
        private static readonly Vector3[][] Town = new[]
        {
            new[] { V(-55.8f, 0.1f, 104.3f), V(-30.8f, 0f, 112.7f), V(-35.2f, 0f, 84.7f), V(-45.1f, 0.1f, 74.2f), V(-3.5f, -4.01f, 118.9f), V(-79.2f, -3.9f, 131.8f), V(-22.5f, -3.9f, 145.9f), V(-25.6f, -4f, 158.6f), V(-47.3f, -5f, 164.3f) },
            new[] { V(-62.2f, -2.5f, 41.9f), V(-75.2f, -2.5f, 40.5f), V(-85.1f, -5.4f, 66.7f), V(-110.4f, -4f, 54.9f), V(-136.8f, -3.9f, 41.5f), V(-136.8f, -5.3f, 19.9f), V(-142.2f, -3.3f, 106.2f), V(-143.4f, -3.9f, 114.3f), V(-177.3f, -3.8f, 92.0f) },
            new[] { V(8.1f, 0.1f, 93.0f), V(-10.1f, 0.0f, 88.5f), V(46.7f, 0.0f, 101.5f), V(46.0f, 0.09f, 67.2f), V(-11.7f, 0.06f, 34.6f), V(0.9f, 0f, -5.3f), V(-32.7f, -2.4f, 16.8f) },
            new[] { V(-73.3f, -2.4f, -49.6f), V(-97.3f, -2.5f, -37.2f), V(-54.6f, -2.4f, -85.2f), V(-10.4f, 0f, -115.6f), V(-11.3f, -4.46f, -2.3f) },
            new[] { V(80.3f, 0f, -21f), V(47.4f, 0f, -4.9f), V(39.8f, 0f, -42.2f), V(19.6f, 0f, -83.4f), V(75.7f, 4f, -77.9f), V(83.4f, 4f, -122.3f), V(111.1f, 4f, -112.5f) },
            new[] { V(80f, 0f, 36.6f), V(71.7f, 0.09f, 24.6f), V(81.2f, 0.09f, 67f), V(108.4f, 0f, 69.5f), V(123.7f, 0.1f, 22.8f), V(136.1f, 0f, 31.1f) },
        };
    }
}
