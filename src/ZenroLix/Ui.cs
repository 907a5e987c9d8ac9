using System;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Il2CppTMPro;
using Il2CppUI = UnityEngine.UI;

namespace ZenroLix;

/// <summary>
/// A small immediate-mode GUI: solid fills, frames, text, images and buttons.
///
/// Capture reads the mouse once per frame; a press is latched for a frame so
/// the GUI passes of that frame can still see it, and a click is consumed by
/// the first button it lands on.
/// </summary>
internal static class Ui
{
    private static Vector2 _mouse;
    private static bool _click;
    private static int _clickFrame;

    /// <summary>Mouse in OnGUI space (origin top-left). Refresh at the top of OnGUI.</summary>
    public static Vector2 MousePos => _mouse;

    public static void Capture()
    {
        _mouse = MouseGui();
        // A press sets the latch and records its frame. The latch survives the next frame and
        // drops once more than one frame has passed, unless a button consumed it first.
        if (InputUtil.MouseDown(0)) { _click = true; _clickFrame = Time.frameCount; }
        else if (_click && Time.frameCount - _clickFrame > 1) _click = false;
    }

    private static Vector2 MouseGui()
    {
        var pos = new Vector2();
        bool ok = false;
        // Falls back to the Input System mouse when the legacy call fails.
        try { pos = Input.mousePosition; ok = true; } catch { } // new Input System backends throw
        if (!ok)
        {
            try { var m = Mouse.current; if (m != null) pos = m.position.ReadValue(); } catch { }
        }
        // Flips Y from the bottom-left screen origin to OnGUI's top-left. For example, y 100 on a
        // 1080-high screen becomes 980.
        return new Vector2(pos.x, Screen.height - pos.y);
    }

    public static bool Hover(Rect r) => r.Contains(_mouse);

    public static bool Click(Rect r)
    {
        if (!_click || !r.Contains(_mouse)) return false;
        _click = false; // one click, one button, one activity
        return true;
    }

    private static readonly System.Collections.Generic.Dictionary<int, GUIStyle> Styles = new();
    private static readonly System.Collections.Generic.Dictionary<int, GUIStyle> Solid = new();

    /// <summary>One reusable texture per colour: no per-frame allocations.</summary>
    private static GUIStyle SolidStyle(Color c)
    {
        // Channels are clamped and rounded to 0-255, so near-identical colours share one texture.
        // For example, 0.5 becomes 128.
        int r = (int)(Mathf.Clamp01(c.r) * 255f + 0.5f);
        int g = (int)(Mathf.Clamp01(c.g) * 255f + 0.5f);
        int b = (int)(Mathf.Clamp01(c.b) * 255f + 0.5f);
        int a = (int)(Mathf.Clamp01(c.a) * 255f + 0.5f);
        // One byte per channel, red in the top byte, so each 8-bit colour has its own key.
        int k = r << 24 | g << 16 | b << 8 | a;
        // A cached style whose texture no longer exists is rebuilt.
        if (Solid.TryGetValue(k, out GUIStyle s) && s != null && s.normal.background != null) return s;
        // Past 600 colours, every cached texture is destroyed and the cache starts empty, which
        // bounds memory.
        if (Solid.Count > 600)
        {
            foreach (var v in Solid.Values)
                if (v != null && v.normal.background != null) UnityEngine.Object.Destroy(v.normal.background);
            Solid.Clear();
        }
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
        var px = new Color32((byte)r, (byte)g, (byte)b, (byte)a);
        tex.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(new[] { px, px, px, px }));
        tex.Apply();
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        s = new GUIStyle();
        s.normal.background = tex;
        s.border = new RectOffset();
        s.padding = new RectOffset();
        s.margin = new RectOffset();
        Solid[k] = s;
        return s;
    }

    public static void Fill(Rect r, Color c)
    {
        // Alpha at most 0.003 is under one 8-bit step, so the fill is skipped rather than given a
        // texture.
        if (c.a <= 0.003f) return;
        GUI.Label(r, "", SolidStyle(c));
    }

    private static readonly System.Collections.Generic.Dictionary<IntPtr, GUIStyle> Pictures = new();

    /// <summary>A texture drawn as a label background, one cached style per texture.</summary>
    public static void Image(Rect r, Texture2D tex)
    {
        if (tex == null) return;
        // Keyed by native pointer, so each underlying texture gets one style.
        if (!Pictures.TryGetValue(tex.Pointer, out GUIStyle st) || st == null)
        {
            st = new GUIStyle();
            st.normal.background = tex;
            st.border = new RectOffset();
            st.padding = new RectOffset();
            Pictures[tex.Pointer] = st;
        }
        GUI.Label(r, "", st);
    }

    /// <summary>
    /// A texture drawn directly, only during the Repaint event.
    /// </summary>
    public static void Picture(Rect r, Texture tex)
    {
        if (tex == null) return;
        // Graphics.DrawTexture only during Repaint. Other events draw nothing.
        if (Event.current != null && Event.current.type == EventType.Repaint)
            Graphics.DrawTexture(r, tex);
    }

    /// <summary>Unity GUI has no rounded rects: a frame as four strips.</summary>
    public static void Frame(Rect r, Color c, float t = 2f)
    {
        // The top and bottom strips span the full width and the sides span the full height. The
        // corners are therefore drawn twice, which shows with translucent colours.
        Fill(new Rect(r.x, r.y, r.width, t), c);
        Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
        Fill(new Rect(r.x, r.y, t, r.height), c);
        Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
    }

    public static void Text(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true, bool wrap = true)
    {
        // Key is size*64 + anchor*4 + bold*2 + wrap. Anchors 0-8 fill at most 35 of each 64, so
        // distinct looks never share a key.
        int k = size * 64 + (int)a * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
        if (!Styles.TryGetValue(k, out GUIStyle st) || st == null)
        {
            st = new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                alignment = a,
                fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                wordWrap = wrap,
            };
            Styles[k] = st; // one style per distinct look, not per string
        }
        // Colour is set on the shared style every call, which is why it is not part of the key.
        st.normal.textColor = c;
        GUI.Label(r, s ?? "", st);
    }

    /// <summary>A button: fill, frame and label.</summary>
    public static bool Button(Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
    {
        bool hover = enabled && Hover(r);
        Color fill = !enabled ? new Color(0.18f, 0.18f, 0.20f, 0.9f)
            : selected ? new Color(0.85f, 0.65f, 0.2f, 0.97f)
            : hover ? new Color(0.36f, 0.32f, 0.46f, 0.97f)
            : new Color(0.24f, 0.22f, 0.30f, 0.95f);
        Fill(r, fill);
        Frame(r, enabled ? new Color(1f, 1f, 1f, hover ? 0.55f : 0.25f) : new Color(1f, 1f, 1f, 0.08f), 2f);
        Text(r, label, size, !enabled ? new Color(0.5f, 0.5f, 0.55f) : selected ? Color.black : Color.white);
        // A disabled button never consumes a click.
        return enabled && Click(r);
    }
}
