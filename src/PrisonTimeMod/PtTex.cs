/*
 * Textures the prison's materials with albedo and normal maps embedded in the assembly; a
 * material's name key picks the texture, tiling and bump strength. Textures are loaded on first
 * use through ResGz, with the normal map taken from the same name plus "_n", and cached by name.
 * Each material instance is handled at most once, tracked by instance ID. Only keys containing pt_
 * or pti_ are touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace PrisonTimeMod;

/// <summary>Turns the prison's materials into textured ones.</summary>
internal static class PtTex
{
    /// <summary>
    /// Failed loads are cached too; Get reloads an entry only when its albedo is missing.
    /// </summary>
    private static readonly Dictionary<string, Tex> Loaded = new Dictionary<string, Tex>();
    /// <summary>
    /// An ID is added before any work is done, so a material that is skipped (emissive, no matching
    /// key) or throws is not tried again.
    /// </summary>
    private static readonly HashSet<int> Dressed = new HashSet<int>();

    private sealed class Tex { public Texture2D A, N; }

    private static Texture2D Img(string name, bool linear)
    {
        try
        {
            // A missing resource gives a null stream, and the method returns null.
            using var s = ResGz.Open(typeof(PtTex).Assembly, "PrisonTimeMod.tex." + name + ".jpg");
            if (s == null) return null;
            var m = new MemoryStream();
            s.CopyTo(m);
            // The 2x2 size is replaced by LoadImage; mipmaps are on, and normal maps are created
            // linear so they are not colour-converted.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            if (!ImageConversion.LoadImage(t, new Il2CppStructArray<byte>(m.ToArray()), false)) return null;
            t.name = "pt_tex_" + name;
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 8;
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return t;
        }
        catch (Exception e)
        {
            PrisonCore.Log?.Warning("Prison Time texture " + name + ": " + e.Message);
            return null;
        }
    }

    private static Tex Get(string name)
    {
        if (Loaded.TryGetValue(name, out var have) && have != null && have.A != null) return have;
        return Loaded[name] = new Tex { A = Img(name, false), N = Img(name + "_n", true) };
    }

    private static bool Is(string k, params string[] names)
    {
        // Ordinal suffix match on the lowercased key; the first name that matches wins.
        foreach (var n in names) if (k.EndsWith(n, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>cube = a straight cuboid of the mod's own; its texture is tiled a whole
    /// number of times.</summary>
    internal static void Dress(Material m, string key, bool cube = false)
    {
        // The key is lowercased before any match, so the checks below ignore case.
        if (m == null || key == null) return;
        string k = key.ToLowerInvariant();
        if (!k.Contains("pt_") && !k.Contains("pti_")) return;
        if (!Dressed.Add(m.GetInstanceID())) return;
        try
        {
            if (m.IsKeywordEnabled("_EMISSION")) return;
            string tex = null;
            float tile = 1f, bump = 0.6f;
            // Branch order matters: pt_paint takes concrete unless cube is set, and then falls
            // through to the block texture in the next branch.
            if (Is(k, "pt_concrete", "pt_concrete_dark") || (!cube && Is(k, "pt_paint")))
            { tex = "pt_concrete"; tile = 2f; bump = 0.5f; }
            else if (Is(k, "pt_paint", "pti_wall", "pti_wainscot"))
            { tex = "pt_block"; tile = 1.2f; bump = 0.8f; }
            else if (Is(k, "pti_floor", "pti_ceiling", "pt_floor"))
            { tex = "pt_concrete"; tile = 2f; bump = 0.35f; }
            else if (Is(k, "pti_tile")) { tex = "pt_tile"; tile = 1.2f; bump = 0.7f; }
            else if (Is(k, "pt_asphalt")) { tex = "pt_asphalt"; tile = 4f; bump = 0.6f; }
            else if (Is(k, "pt_ground")) { tex = "pt_grass"; tile = 4f; bump = 0.7f; }
            else if (Is(k, "pt_rock", "pt_rock_dark")) { tex = "pt_rock"; tile = 3f; bump = 1f; }
            else if (Is(k, "pt_steel", "pt_steel_dark", "pti_steel", "pti_bars", "pti_door", "pt_hull", "pt_bars"))
            { tex = "pt_steel"; tile = 1f; bump = 0.25f; }
            if (tex == null) return;
            var t = Get(tex);
            if (t == null || t.A == null) return;

            // The colour is read from _BaseColor, else _Color, else white.
            Color col = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : (m.HasProperty("_Color") ? m.color : Color.white);
            // Each channel is divided by 0.86 and clamped, for example 0.43 becomes 0.5 and 0.9
            // becomes 1; alpha is kept.
            col = new Color(Mathf.Clamp01(col.r / 0.86f), Mathf.Clamp01(col.g / 0.86f), Mathf.Clamp01(col.b / 0.86f), col.a);
            // For a cube, the tiling is rounded to whole repeats: tile 2 gives 5.5/2 = 2.75,
            // rounded to 3, and tile 4 gives 1.375, rounded to 1. Otherwise it is 1/tile, for
            // example 0.5 for tile 2.
            float repeats = cube ? Mathf.Max(1f, Mathf.Round(5.5f / tile)) : 1f / tile;
            var scale = new Vector2(repeats, repeats);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", col);
            m.color = col;
            // Sets both the _BaseMap property and the legacy main texture, so either kind of
            // shader picks it up.
            if (m.HasProperty("_BaseMap")) { m.SetTexture("_BaseMap", t.A); m.SetTextureScale("_BaseMap", scale); }
            m.mainTexture = t.A; m.mainTextureScale = scale;
            // The normal map is applied only when it loaded and the shader has a _BumpMap slot,
            // and then the _NORMALMAP keyword is switched on.
            if (t.N != null && m.HasProperty("_BumpMap"))
            {
                m.SetTexture("_BumpMap", t.N); m.SetTextureScale("_BumpMap", scale);
                if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", bump);
                m.EnableKeyword("_NORMALMAP");
            }
        }
        catch (Exception e) { PrisonCore.Log?.Warning("Prison Time texture " + key + ": " + e.Message); }
    }
}
