using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Il2CppScheduleOne.UI;

namespace ZenroLix;

/// <summary>
/// The storage grid for things with more slots than the panel was built for.
///
/// While one of ours is open the screen's grid is switched to a fixed
/// column count and the close button is moved below the last row; both are
/// put back the moment any storage screen opens or closes.
/// </summary>
internal static class StorageGrid
{
    /// <summary>
    /// The saved originals are captured only on the first change. Repeated Columns calls therefore
    /// never overwrite the vanilla values with ours.
    /// </summary>
    private static bool _changed, _btnMoved, _patched;
    private static GridLayoutGroup.Constraint _was;
    private static int _countWas;
    private static Vector2 _btnWas;

    public static void Patch(Harmony? h)
    {
        // Patching happens once. A null Harmony returns without marking the class as patched.
        if (_patched || h == null) return;
        _patched = true;
        try
        {
            // Open, Close and CloseMenu all put the vanilla layout back first.
            var pre = new HarmonyMethod(typeof(StorageGrid), nameof(Before));
            var hooked = 0;
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Il2CppScheduleOne.UI.StorageMenu)))
            {
                if (m.Name != "Open" && m.Name != "Close" && m.Name != "CloseMenu") continue;
                h.Patch(m, prefix: pre);
                hooked++;
            }
            if (hooked == 0)
                Kit.Log?.Warning("Storage screen: nothing to hook, so its layout is put back when ours closes only.");
        }
        catch (Exception ex) { Kit.Log?.Warning("Storage screen: " + ex.Message); }
    }

    /// <summary>
    /// A new screen never inherits a grid from the last one, this mod's
    /// included.
    /// </summary>
    private static void Before() => Restore();

    public static void Columns(StorageMenu menu, int cols, int slots)
    {
        var g = menu?.SlotGridLayout;
        if (g == null || cols < 1) return;
        if (!_changed) { _was = g.constraint; _countWas = g.constraintCount; _changed = true; }

        // For example, 10 slots in 4 columns gives 3 rows.
        int rowsOf = Mathf.CeilToInt(slots / (float)cols);
        g.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        g.constraintCount = cols;

        // Move the close button down with the grid's bottom row; it is put
        // back when the screen closes.
        var c = menu!.CloseButtonContainer;
        if (c == null) return;
        if (!_btnMoved) { _btnWas = c.anchoredPosition; _btnMoved = true; }
        // The button drops by one cell height plus spacing for each row past the first. With 3
        // rows, cell 80 and spacing 10, it moves down 180.
        c.anchoredPosition = _btnWas - new Vector2(0f, Mathf.Max(0, rowsOf - 1) * (g.cellSize.y + g.spacing.y));
    }

    public static void Restore()
    {
        // With nothing saved there is nothing to put back. This keeps the prefix cheap on every
        // vanilla open and close.
        if (!_changed && !_btnMoved) return;
        try
        {
            var m = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.StorageMenu>.Instance;
            var g = m != null ? m.SlotGridLayout : null;
            if (_changed && g != null)
            {
                g.constraint = _was;
                g.constraintCount = _countWas;
            }
            var c = m != null ? m.CloseButtonContainer : null;
            if (_btnMoved && c != null) c.anchoredPosition = _btnWas;
        }
        catch { }
        // The flags clear even if restoring threw, so the next Columns call saves fresh originals.
        _changed = false;
        _btnMoved = false;
    }
}
