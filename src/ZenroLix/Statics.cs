using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;

namespace ZenroLix;

/// <summary>
/// Whether a native field of an Il2Cpp class may be written as a static:
/// it has to be static and must not be a literal constant.
/// </summary>
internal static class Statics
{
    /// <summary>
    /// These are the standard ECMA-335 FieldAttributes bits: Static is 0x10 and Literal is 0x40.
    /// </summary>
    private const int FieldStatic = 0x10;
    private const int FieldLiteral = 0x40;

    public static bool Writable<T>(string field)
    {
        try
        {
            nint klass = Il2CppClassPointerStore<T>.NativeClassPtr;
            // Returns false if the class has no native pointer, the field does not exist, or the
            // lookup throws.
            if (klass == IntPtr.Zero) return false;
            nint f = IL2CPP.GetIl2CppField(klass, field);
            if (f == IntPtr.Zero) return false;
            int flags = IL2CPP.il2cpp_field_get_flags(f);
            return (flags & FieldStatic) != 0 && (flags & FieldLiteral) == 0;
        }
        catch { return false; }
    }
}
