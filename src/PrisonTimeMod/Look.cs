/*
 * Snapshots a player's visible appearance (hair style and colour, facial hair, and what is in each
 * of the first ten clothing slots) so it can be compared with a later snapshot, turned into a
 * poster line, or saved as text. Of reads the live player, with each read in its own try block so
 * one failing read leaves only that field at its default. Changes counts the differences between
 * two snapshots, and Describe builds an upper-case sentence from the display names. Save and Load
 * round-trip a snapshot through one "~"-separated line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Il2CppScheduleOne.Avatar.Player;
using Il2CppScheduleOne.Clothing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace PrisonTimeMod
{
    // What you could see of a man: the clothes on him, his hair, his beard, his glasses.
    internal sealed class Look
    {
        /// <summary>
        /// Slot indices 0 to Slots-1 are cast straight to EClothingSlot in Of; the named constants
        /// pick slots for Describe's order and for Changes.
        /// </summary>
        private const int Slots = 10;
        const int Feet = 0, Bottom = 1,
                  Top = 3, Outer = 4,
                  Eyes = 7, Head = 8;

        public string Hair = "";                       // the hair's own id, not the colour
        public string Beard = "";
        public Color HairColor = Color.black;
        /// <summary>
        /// Empty slots hold "". When the item is not a ClothingInstance, the part after the colon
        /// is -1.
        /// </summary>
        public readonly string[] Worn = new string[Slots];   // "itemid:variant"
        public readonly string[] Names = new string[Slots];  // "white heavy duty sneakers"

        /// <summary>
        /// Every entry starts as "" so Changes, Describe and Save never meet a null from a fresh
        /// Look.
        /// </summary>
        public Look() { for (int i = 0; i < Slots; i++) { Worn[i] = ""; Names[i] = ""; } }

        public static Look Of(Player p)
        {
            var l = new Look();
            // A null player gives an all-empty look rather than null.
            if (p == null) return l;
            try
            {
                var a = p.CurrentAppearance;
                if (a != null) { l.Hair = a.HairStyleId ?? ""; l.HairColor = a.HairColor; l.Beard = a.FacialHairId ?? ""; }
            }
            catch { }
            try
            {
                var pc = p.Clothing;
                for (int i = 0; pc != null && i < Slots; i++)
                {
                    ItemSlot sl = null;
                    // A slot that throws stays empty and the loop moves on to the next index.
                    try { sl = pc.GetClothingSlot((EClothingSlot)i); } catch { }
                    var inst = sl?.ItemInstance;
                    // Nothing is recorded for a missing item or a zero quantity, so that slot
                    // keeps "".
                    if (inst == null || sl.Quantity <= 0) continue;
                    string id = inst.ID ?? "";
                    if (id.Length == 0) continue;
                    int col = -1; string cw = "";
                    try
                    {
                        var ci = inst.TryCast<ClothingInstance>();
                        // The colour enum is stored as its number for exact comparison and as
                        // spaced words for display.
                        if (ci != null) { col = (int)ci.Color; cw = Words(ci.Color.ToString()); }
                    }
                    catch { }
                    l.Worn[i] = id + ":" + col.ToString(CultureInfo.InvariantCulture);
                    string nm = "";
                    try { nm = inst.Name ?? ""; } catch { }
                    // Strips every bracketed part and the spaces before it, e.g. "Cap (Worn)"
                    // becomes "Cap".
                    nm = Regex.Replace(nm, @"\s*\([^)]*\)", "").Trim();
                    if (nm.Length == 0) nm = id;
                    // The colour words go first, e.g. "dark blue" + "cap" gives "dark blue cap".
                    // Clean then removes the characters Save uses as separators.
                    l.Names[i] = Clean((cw + " " + nm).Trim().ToLowerInvariant());
                }
            }
            catch { }
            return l;
        }

        // How different two sets of clothes are. Hair colour is allowed to drift a little,
        // because it does; everything else is discrete and exact.
        public int Changes(Look now)
        {
            // A null "now" reports no changes.
            if (now == null) return 0;
            int n = 0;
            Color a = HairColor, b = now.HairColor;
            // Hair style and colour count as one change together. Colour counts only when the
            // summed channel difference exceeds 0.15, so a drift of 0.05 in each of r, g and b
            // (0.15) is not a change.
            if (now.Hair != Hair || Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) > 0.15f) n++;
            if (now.Beard != Beard) n++;
            for (int i = 0; i < Slots; i++)
            {
                string a0 = Worn[i] ?? "", b0 = now.Worn[i] ?? "";
                if (a0 == b0) continue;
                // Any slot whose new value is non-empty counts, including a swap from one item to
                // another.
                if (b0.Length > 0) n++;                // put something on
                else if (i == Eyes || i == Head) n++;  // took something off, but only glasses and hats
                // taking off a T-shirt and pulling on another is one change, not two.
            }
            return n;
        }

        public string Describe()
        {
            var parts = new List<string>();
            int[] order = { Top, Outer, Bottom, Feet, Head, Eyes };
            // At most four names are taken, in the fixed order top, outer, bottom, feet, head,
            // eyes.
            foreach (int i in order) if (!string.IsNullOrEmpty(Names[i]) && parts.Count < 4) parts.Add(Names[i]);
            if (parts.Count == 0) return "CONSIDERED DANGEROUS. DO NOT APPROACH.";
            // Two parts give "A and B"; three give "A, B and C".
            string s = parts.Count == 1 ? parts[0]
                     : string.Join(", ", parts.GetRange(0, parts.Count - 1)) + " and " + parts[parts.Count - 1];
            return "LAST SEEN WEARING " + s.ToUpperInvariant();
        }

        // A look as one line of text, and back.
        public string Save()
        {
            // Five fields (hair, r, g, b, beard), then ten Worn and ten Names, 25 in all; Clean
            // keeps "~" out of every field.
            var parts = new List<string> { Clean(Hair), F(HairColor.r), F(HairColor.g), F(HairColor.b), Clean(Beard) };
            foreach (string x in Worn) parts.Add(Clean(x));
            foreach (string x in Names) parts.Add(Clean(x));
            return string.Join("~", parts);
        }
        public static Look Load(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            string[] f = s.Split('~');
            // An unparsable colour channel reads as 0 rather than failing the load.
            float P(int i) { return float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f; }
            // Text with fewer than 25 fields is rejected with null.
            if (f.Length < 5 + Slots + Slots) return null;
            var l = new Look { Hair = f[0], Beard = f[4], HairColor = new Color(P(1), P(2), P(3), 1f) };
            for (int i = 0; i < Slots; i++) { l.Worn[i] = f[5 + i]; l.Names[i] = f[5 + Slots + i]; }
            return l;
        }

        /// <summary>
        /// Invariant culture with up to three decimals, e.g. 0.12345 becomes "0.123", so Load's
        /// invariant parse reads it back.
        /// </summary>
        private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        private static string Clean(string s) { return (s ?? "").Replace("~", " ").Replace("|", " ").Replace(",", " "); }
        private static string Words(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var b = new System.Text.StringBuilder();
            // Puts a space before each upper-case letter after the first and lowers everything,
            // e.g. "DarkBlue" becomes "dark blue".
            for (int i = 0; i < s.Length; i++) { if (i > 0 && char.IsUpper(s[i])) b.Append(' '); b.Append(char.ToLowerInvariant(s[i])); }
            return b.ToString();
        }
    }
}
