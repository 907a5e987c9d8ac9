/*
 * Holds a fixed roster of five prison people, a slot table of their spawned NPCs, and the code
 * that keeps those NPCs either at their posts or parked out of sight. Look feeds one Person's
 * appearance into an avatar builder, and Register stores each spawned NPC in the slot matching its
 * index in People. Update runs at most twice a second and, for each slot, calls Place or Hide.
 * Both of those record the chosen position in Spots, keyed by the game object's pointer.
 * LateUpdate then re-applies those stored positions every frame and hides any registered NPC that
 * has no record yet. Reset clears Spots so the next frames hide and place everyone again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FybCommon;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.NPCs.Behaviour;
using MelonLoader;
using S1API.Entities;
using UnityEngine;
using UnityEngine.AI;
using EldeLio.Compat;

namespace PrisonTimeMod
{
    /// <summary>
    /// Static state, so the slots and spot records are shared by every caller. Reset clears only
    /// Spots and the Update timer, not the slots.
    /// </summary>
    internal static class Crew
    {
        /// <summary>
        /// A null Beard, Head, Feet or Extra makes Look skip that layer, and a null Face falls back
        /// to the neutral face. Post is an offset from Prison.Origin and Yaw is in degrees about
        /// the vertical axis.
        /// </summary>
        internal sealed class Person
        {
            public string Id, First, Last, Hair, Face, Beard, Top, Bottom, Head, Feet, Extra;
            public Color Skin, HairColor, TopColor, BottomColor;
            public Color HeadColor = Color.black;
            public Color FeetColor = new Color(0.05f, 0.05f, 0.05f);
            /// <summary>
            /// No entry sets ExtraColor, so both guards' belts take this black default.
            /// </summary>
            public Color ExtraColor = Color.black;
            public float Gender, Height = 1f, Weight = 0.5f;
            /// <summary>
            /// Update reads only Inmate, to hide inmates at night; Guard is not consulted here.
            /// </summary>
            public bool Guard, Inmate;
            public Vector3 Post;
            public float Yaw;
        }

        /// <summary>
        /// Shared colours reused by several entries below.
        /// </summary>
        private static readonly Color Uniform = new Color(0.55f, 0.62f, 0.72f);
        private static readonly Color Navy = new Color(0.08f, 0.11f, 0.2f);
        private static readonly Color Jumpsuit = new Color(0.92f, 0.42f, 0.08f);

        // ORDER MATTERS
        public static readonly Person[] People =
        {
            // Vic Marlowe. Tall, heavy set, stubble, cap and belt.
            new Person
            {
                // Index 0 is also the one Update sends to Cell.AtBars while Jail.MarloweAtBars is
                // set, through its i == 0 check.
                Id = "pt_guard_marlowe", First = "Vic", Last = "Marlowe", Guard = true,
                Gender = 0f, Height = 1.02f, Weight = 0.65f,
                Skin = new Color32(214, 170, 136, 255), Hair = "Avatar/Hair/receding/Receding",
                HairColor = new Color(0.25f, 0.20f, 0.16f), Face = "Avatar/Layers/Face/Face_SmugPout",
                Beard = "Avatar/Layers/Face/FacialHair_Stubble",
                Top = "Avatar/Layers/Top/Buttonup", TopColor = Uniform,
                Bottom = "Avatar/Layers/Bottom/CargoPants", BottomColor = Navy,
                Head = "Avatar/Accessories/Head/Cap/Cap", HeadColor = Navy,
                Feet = "Avatar/Accessories/Feet/CombatBoots/CombatBoots",
                Extra = "Avatar/Accessories/Waist/Belt/Belt",
                Post = new Vector3(-6f, 0.05f, 9.5f), Yaw = 175f
            },

            // Ruth Kessler. Small and trim, low bun.
            new Person
            {
                Id = "pt_guard_kessler", First = "Ruth", Last = "Kessler", Guard = true,
                Gender = 1f, Height = 0.98f, Weight = 0.45f,
                Skin = new Color32(232, 196, 170, 255), Hair = "Avatar/Hair/lowbun/LowBun",
                HairColor = new Color(0.55f, 0.38f, 0.2f), Face = "Avatar/Layers/Face/Face_Neutral",
                Top = "Avatar/Layers/Top/Buttonup", TopColor = Uniform,
                Bottom = "Avatar/Layers/Bottom/CargoPants", BottomColor = Navy,
                Head = "Avatar/Accessories/Head/Cap/Cap", HeadColor = Navy,
                Feet = "Avatar/Accessories/Feet/CombatBoots/CombatBoots",
                Extra = "Avatar/Accessories/Waist/Belt/Belt",
                Post = new Vector3(3.9f, 0.05f, -16.9f), Yaw = 215f
            },

            // Marco Delgado. Tall, heavy build, goatee, agitated.
            new Person
            {
                Id = "pt_inmate_delgado", First = "Marco", Last = "Delgado", Inmate = true,
                Gender = 0f, Height = 1.06f, Weight = 0.95f,
                Skin = new Color32(176, 124, 92, 255), Hair = "Avatar/Hair/closebuzzcut/CloseBuzzCut",
                HairColor = new Color(0.08f, 0.07f, 0.06f), Face = "Avatar/Layers/Face/Face_Agitated",
                Beard = "Avatar/Layers/Face/FacialHair_Goatee",
                Top = "Avatar/Layers/Top/Buttonup", TopColor = Jumpsuit,
                Bottom = "Avatar/Layers/Bottom/CargoPants", BottomColor = Jumpsuit,
                Feet = "Avatar/Accessories/Feet/Sneakers/Sneakers",
                FeetColor = new Color(0.9f, 0.9f, 0.88f),
                Post = new Vector3(7.1f, 0.05f, -2.3f), Yaw = 160f
            },

            // Lenny Whitaker. Short and slight, balding, stubble, round glasses, white trainers.
            new Person
            {
                Id = "pt_inmate_whitaker", First = "Lenny", Last = "Whitaker", Inmate = true,
                Gender = 0f, Height = 0.95f, Weight = 0.35f,
                Skin = new Color32(222, 186, 160, 255), Hair = "Avatar/Hair/balding/Balding",
                HairColor = new Color(0.7f, 0.7f, 0.68f), Face = "Avatar/Layers/Face/Face_SlightSmile",
                Beard = "Avatar/Layers/Face/FacialHair_Stubble",
                Top = "Avatar/Layers/Top/Buttonup", TopColor = Jumpsuit,
                Bottom = "Avatar/Layers/Bottom/CargoPants", BottomColor = Jumpsuit,
                Head = "Avatar/Accessories/Head/SmallRoundGlasses/SmallRoundGlasses",
                HeadColor = new Color(0.15f, 0.12f, 0.1f),
                Feet = "Avatar/Accessories/Feet/Sneakers/Sneakers",
                FeetColor = new Color(0.9f, 0.9f, 0.88f),
                Post = new Vector3(-6.2f, 0.05f, -1.2f), Yaw = 15f
            },

            // Dre Okafor. Slim, afro, smiling.
            new Person
            {
                Id = "pt_inmate_okafor", First = "Dre", Last = "Okafor", Inmate = true,
                Gender = 0f, Height = 1.03f, Weight = 0.4f,
                Skin = new Color32(98, 66, 48, 255), Hair = "Avatar/Hair/afro/Afro",
                HairColor = new Color(0.05f, 0.04f, 0.04f), Face = "Avatar/Layers/Face/Face_Smile",
                Top = "Avatar/Layers/Top/Buttonup", TopColor = Jumpsuit,
                Bottom = "Avatar/Layers/Bottom/CargoPants", BottomColor = Jumpsuit,
                Feet = "Avatar/Accessories/Feet/Sneakers/Sneakers",
                FeetColor = new Color(0.9f, 0.9f, 0.88f),
                Post = new Vector3(14.3f, 0.05f, 6.6f), Yaw = 10f
            },
        };

        /// <summary>
        /// Indexed the same way as People, and Update reads People[i] for every i here, so the
        /// length 5 must match the number of People entries.
        /// </summary>
        private static readonly NPC[] Npcs = new NPC[5];

        internal static NPC At(int slot)
        {
            // Out-of-range slots and NPCs whose game object is gone both give null rather than an
            // exception.
            if (slot < 0 || slot >= Npcs.Length || !Alive(Npcs[slot])) return null;
            return Npcs[slot];
        }

        /// <summary>
        /// Has no range check, so a slot outside 0 to 4 throws. Slot 2, for example, gives
        /// Prison.Origin + (7.1, 0.05, -2.3).
        /// </summary>
        internal static Vector3 PostOf(int slot) { return Prison.Origin + People[slot].Post; }

        /// <summary>
        /// Eyelids reuse the skin colour, the beard takes the hair colour, and the face layer is
        /// drawn in black. The layers are added in the order of these calls.
        /// </summary>
        public static void Look(NPCPrefabBuilder.AvatarDefaultsBuilder av, Person d)
        {
            av.Gender = d.Gender;
            av.Height = d.Height;
            av.Weight = d.Weight;
            av.SkinColor = d.Skin;
            av.LeftEyeLidColor = d.Skin;
            av.RightEyeLidColor = d.Skin;
            av.HairPath = d.Hair;
            av.HairColor = d.HairColor;
            av.WithFaceLayer(d.Face ?? "Avatar/Layers/Face/Face_Neutral", Color.black);
            if (d.Beard != null) av.WithFaceLayer(d.Beard, d.HairColor);
            av.WithBodyLayer(d.Top, d.TopColor);
            av.WithBodyLayer(d.Bottom, d.BottomColor);
            if (d.Head != null) av.WithAccessoryLayer(d.Head, d.HeadColor);
            if (d.Feet != null) av.WithAccessoryLayer(d.Feet, d.FeetColor);
            if (d.Extra != null) av.WithAccessoryLayer(d.Extra, d.ExtraColor);
        }

        public static Vector3 SpawnSpot(int i)
        {
            // A grid three wide with 0.8 spacing. For i = 4: column 4 % 3 = 1, row 4 / 3 = 1,
            // giving (-10.9, 0.06, 35.4). Unlike PostOf, Prison.Origin is not added.
            return new Vector3(-11.7f + (i % 3) * 0.8f, 0.06f, 34.6f + (i / 3) * 0.8f);
        }

        /// <summary>
        /// Out-of-range slots are silently ignored, and a second call for the same slot replaces
        /// the earlier NPC.
        /// </summary>
        public static void Register(NPC n, int slot) { if (slot >= 0 && slot < Npcs.Length) Npcs[slot] = n; }

        private static bool Alive(NPC n)
        {
            // Any exception while reading the game object counts as not alive.
            try { return n != null && n.gameObject != null; } catch { return false; }
        }
        private static Il2CppScheduleOne.NPCs.NPC Native(NPC n)
        {
            // Fetches the game's own NPC component from the wrapper's GameObject. It is null when
            // the NPC is dead or the lookup throws.
            try { return Alive(n) ? n.gameObject.GetComponent<Il2CppScheduleOne.NPCs.NPC>() : null; } catch { return null; }
        }
        private static NavMeshAgent Agent(Il2CppScheduleOne.NPCs.NPC nat)
        {
            try { return nat?.Movement?._agent; } catch { return null; }
        }

        /// <summary>
        /// One record per NPC, holding the last spot Place or Hide chose. LateUpdate enforces these
        /// records every frame.
        /// </summary>
        private static readonly Dictionary<IntPtr, Spot> Spots = new Dictionary<IntPtr, Spot>();
        private sealed class Spot
        {
            public NPC N;
            public Vector3 Pos;
            public float Yaw;
            /// <summary>
            /// Tells a post placement apart from a hidden parking spot. Place and Hide each return
            /// early based on it.
            /// </summary>
            public bool Shown;
        }

        /// <summary>
        /// _next limits Update to twice a second, and _nextCheck limits LateUpdate's hidden-state
        /// checks to once a second.
        /// </summary>
        private static float _next;
        private static float _nextCheck;

        private static void Place(NPC n, Vector3 pos, float yaw)
        {
            var nat = Native(n);
            if (nat == null) return;

            Spot prev;
            // Skips the whole setup when the NPC is already shown within 0.1 units (squared
            // distance 0.01) of the target. A change in yaw alone does not get past this check.
            if (Spots.TryGetValue(n.gameObject.Pointer, out prev) && prev.Shown && (prev.Pos - pos).sqrMagnitude < 0.01f) return;

            // Each step sits in its own try, so one failing step does not stop the rest.
            try { if (!n.IsConscious) n.Revive(); } catch { }
            try { n.Schedule.Disable(); } catch { }
            FybCommon.FortifyApi.Pin(n.gameObject, true);

            var ag = Agent(nat);
            // An enabled NavMeshAgent moves the transform itself, so it is switched off before
            // teleporting. LateUpdate keeps it off afterwards.
            try { if (ag != null) ag.enabled = false; } catch { }

            try { n.gameObject.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f)); } catch { }
            try
            {
                // Turns the collider back on, since Hide switches it off.
                var cap = nat.Movement?.Cap();
                if (cap != null) cap.enabled = true;
            }
            catch { }
            try
            {
                // They run SetVisible(false) on a schedule, so asking for the renderers once
                // is not enough - they blink in and out. Keep them drawn.
                FybCommon.FortifyApi.KeepDrawn(nat);
                nat.SetVisible(true, false);
            }
            catch { }

            // Replaces any earlier record for this NPC, including a hidden one, so a later Hide
            // will act on it again.
            Spots[n.gameObject.Pointer] = new Spot { N = n, Pos = pos, Yaw = yaw, Shown = true };
        }

        private static void Hide(NPC n, int k)
        {
            var nat = Native(n);
            if (nat == null) return;
            // Hiding them again would reset their slide-down, and it would never finish.
            Spot already;
            if (Spots.TryGetValue(n.gameObject.Pointer, out already) && !already.Shown) return;
            // Kill off the fight scheduler before anything else - it reacts to dying.
            try
            {
                var cb = nat.Behaviour?.CombatBehaviour;
                if (cb != null && (cb.Active || cb.Enabled)) cb.Disable();
            }
            catch { }
            try { if (!n.IsConscious) n.Revive(); } catch { }
            try { n.Schedule.Disable(); } catch { }
            FybCommon.FortifyApi.Pin(n.gameObject, true);
            var ag = Agent(nat);
            try { if (ag != null) ag.enabled = false; } catch { }
            // Parked out of sight while they are hidden.
            var pos = Prison.W(-21.5f + (k % 3) * 0.9f, 0.05f, -16.5f + (k / 3) * 0.9f);
            // A parking grid three wide with 0.9 spacing. For k = 4 this is Prison.W(-20.6, 0.05,
            // -15.6). Each slot passes its own k, so no two NPCs share a parking spot.
            try { n.gameObject.transform.SetPositionAndRotation(pos, Quaternion.identity); } catch { }
            try
            {
                var cap = nat.Movement?.Cap();
                // The parked body stops colliding while it is hidden.
                if (cap != null) cap.enabled = false;
            }
            catch { }
            try { nat.SetVisible(false, false); } catch { }

            Spots[n.gameObject.Pointer] = new Spot { N = n, Pos = pos, Yaw = 0f, Shown = false };
        }

        public static void Update()
        {
            // unscaledTime ignores Time.timeScale, so the throttle keeps running when the game is
            // paused by time scale.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;

            // Off site, everyone is hidden; at night, only inmates are. Guards stay at their posts
            // at night.
            var onSite = Prison.Built && Prison.Near;
            var day = !Prison.Night;

            for (var i = 0; i < Npcs.Length; i++)
            {
                var n = Npcs[i];
                if (!Alive(n)) continue;
                var p = People[i];
                try
                {
                    // The try around each slot lets one failing NPC leave the others untouched.
                    if (!onSite || (p.Inmate && !day)) { Hide(n, i); continue; }

                    // Marlowe walks to the bars the moment someone actually stops at the cell.
                    if (i == 0 && Jail.MarloweAtBars)
                    {
                        // Checked before the normal post, so while the flag is set slot 0 stands
                        // at the bars. When the flag clears, the post differs by more than 0.1
                        // from the bars, so Place runs again.
                        Place(n, Cell.AtBars, Cell.AtBarsYaw);
                        continue;
                    }

                    // Place's early return keeps this repeat call cheap once the NPC is standing
                    // there.
                    Place(n, Prison.Origin + p.Post, p.Yaw);
                }
                catch { }
            }
        }

        // LateUpdate, not Update. Any component hiding or positioning an NPC in Update
        // is decided BEFORE us, and then whatever it decides is what is on screen.
        public static void LateUpdate()
        {
            // Computed once per frame, so every hidden record is checked on the same frame.
            var recheck = Time.unscaledTime >= _nextCheck;
            if (recheck) _nextCheck = Time.unscaledTime + 1f;

            // The Hide calls in the loop below add to Spots only after this enumeration ends, so
            // the dictionary is not changed while being iterated.
            foreach (var s in Spots.Values)
            {
                if (!Alive(s.N)) continue;
                var t = s.N.gameObject.transform;
                var nat = Native(s.N);

                var ag = Agent(nat);
                // Turns the agent off again if anything re-enabled it since the last frame.
                try { if (ag != null && ag.enabled) ag.enabled = false; }
                catch { }

                var down = false;
                // If reading consciousness throws, the NPC is treated as conscious and is held in
                // place.
                try { down = !s.N.IsConscious; }
                catch { }

                // Left free while they are down, or their slide-down is rewritten every frame.
                if (!down)
                {
                    // Re-applied every frame, this is what holds NPCs at their spots against the
                    // game's own movement.
                    try { t.SetPositionAndRotation(s.Pos, Quaternion.Euler(0f, s.Yaw, 0f)); }
                    catch { }
                }

                // A hidden NPC is kept invisible and without its collider, checked once a second
                // rather than every frame.
                if (!s.Shown && recheck)
                {
                    // Each check only writes when the state has drifted back.
                    try { if (nat != null && nat.isVisible) nat.SetVisible(false, false); }
                    catch { }
                    try
                    {
                        var cap = nat?.Movement?.Cap();
                        if (cap != null && cap.enabled) cap.enabled = false;
                    }
                    catch { }
                }

            }

            // Anyone not placed yet starts out hidden.
            for (var i = 0; i < Npcs.Length; i++)
            {
                var n = Npcs[i];
                // Hide uses the slot index as its parking index, matching Update.
                if (Alive(n) && !Spots.ContainsKey(n.gameObject.Pointer))
                    Hide(n, i);
            }

        }

        public static void Reset()
        {
            // The slots and _nextCheck are kept. The next LateUpdate hides every registered NPC
            // again, and the next Update places them.
            Spots.Clear();
            _next = 0f;
        }

        public static string Describe()
        {
            var n = 0;
            foreach (var c in Npcs) if (Alive(c)) n++;
            // For example "3 of 5 prison people".
            return n + " of " + Npcs.Length + " prison people";
        }

        public static bool IsOurs(NPC nat)
        {
            try
            {
                // Every Id in People starts with "pt_". A null ID or an exception gives false.
                var id = nat?.ID;
                return id != null && id.StartsWith("pt_", StringComparison.Ordinal);
            }
            catch { return false; }
        }
    }
}
