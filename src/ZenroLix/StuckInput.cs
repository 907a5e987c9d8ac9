using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppTMPro;
using Il2CppUI = UnityEngine.UI;

namespace ZenroLix;

/// <summary>
/// Clears the typing flags when something has stopped releasing them.
///
/// It stands down for a typing field that really is focused, an open panel,
/// and a visible or unlocked cursor. It only acts once the game has stayed
/// stuck for a short while, and reports the first few times it acts.
/// </summary>
internal static class StuckInput
{
    private static float _next;
    private static int _fixed;

    public static void Update()
    {
        if (Time.unscaledTime < _next) return;
        // Checked at most twice a second.
        _next = Time.unscaledTime + 0.5f;
        try
        {
            PlayerCamera? cam = PlayerSingleton<PlayerCamera>.Instance;
            bool frozen = GameInput.IsTyping || FybCommon.Keys.Suppressed;
            // Any sign of real input resets the timer: an open UI element, a free or visible
            // cursor, or a focused field. Only an unbroken stuck stretch counts.
            if (!frozen || cam == null || cam.ActiveUIElementCount != 0 ||
                Cursor.lockState != CursorLockMode.Locked || Cursor.visible || TextBoxInUse())
            { _since = -1f; return; }

            // Only act once it has stayed stuck for Arm seconds.
            if (_since < 0f) { _since = Time.unscaledTime; return; }
            // With checks every 0.5 s and Arm at 2 s, the flags clear about 2 to 2.5 s after the
            // stuck state begins.
            if (Time.unscaledTime - _since < Arm) return;
            // Reset, so a new stuck stretch has to arm again.
            _since = -1f;

            var released = new List<string>();
            if (frozen)
            {
                GameInput.IsTyping = false;
                FybCommon.Keys.Suppressed = false;
                // Fortify Build keeps its own copy of the flag.
                try { if (FybCommon.FybLink.Present) FybCommon.FybLink.Suppress(false); } catch { }
                released.Add("typing");
            }
            // Only the first five clears are reported.
            if (released.Count > 0 && ++_fixed <= 5)
                Kit.Log?.Msg("Input: something left the game thinking you were still typing (" +
                    string.Join(", ", released) + "); cleared so you can use things again.");
        }
        catch { }
    }

    // A text field that really has focus.
    private static bool TextBoxInUse()
    {
        try
        {
            EventSystem? es = EventSystem.current;
            GameObject? sel = es != null ? es.currentSelectedGameObject : null;
            if (sel == null) return false;
            var tmp = sel.GetComponent<TMP_InputField>();
            if (tmp != null && tmp.isFocused) return true;
            var legacy = sel.GetComponent<Il2CppUI.InputField>();
            if (legacy != null && legacy.isFocused) return true;
        }
        catch { }
        return false;
    }

    // When the current run of stuck-ness began, and how long it must last.
    private static float _since = -1f;
    private const float Arm = 2f;
}
