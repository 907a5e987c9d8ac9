// Stand-ins for the Il2Cpp bridge the game's assemblies are seen through: Il2CppInterop's object
// base, arrays, types and class injector, the Il2CppSystem collections, Il2CppTMPro and
// Il2CppFishNet. Here every object is a plain managed one.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x1000;
        private IntPtr _ptr;
        /// <summary>The native object pointer: a number unique to each object.</summary>
        public IntPtr Pointer => _ptr != IntPtr.Zero ? _ptr : _ptr = new IntPtr(System.Threading.Interlocked.Add(ref _next, 16));
        public T TryCast<T>() where T : class => this as T;
        public T Cast<T>() where T : class => this as T ?? throw new InvalidCastException(GetType().Name + " is not " + typeof(T).Name);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : struct
    {
        public readonly T[] Items;
        public Il2CppStructArray(T[] items) { Items = items; }
        public Il2CppStructArray(long n) { Items = new T[n]; }
        public int Length => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
        public static implicit operator Il2CppStructArray<T>(T[] a) => new(a);
        public static implicit operator T[](Il2CppStructArray<T> a) => a?.Items;
    }

    public class Il2CppReferenceArray<T> where T : class
    {
        public readonly T[] Items;
        public Il2CppReferenceArray(T[] items) { Items = items; }
        public int Length => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => new(a);
        public static implicit operator T[](Il2CppReferenceArray<T> a) => a?.Items;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();
        public static bool IsTypeRegisteredInIl2Cpp<T>() => Registered.Contains(typeof(T));
        /// <summary>
        /// Only adds the type to a set, so IsTypeRegisteredInIl2Cpp turns true, whereas
        /// Il2CppInterop's injector also builds a native Il2Cpp class for the type.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() => Registered.Add(typeof(T));
    }
}

namespace Il2CppSystem
{
    public class Type
    {
        private readonly System.Type _t;
        public Type(System.Type t) { _t = t; }
        public string Name => _t.Name;
        public string FullName => _t.FullName;
    }

    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType() => new(GetType());
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> { }
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List() { }
        public List(System.Collections.Generic.IEnumerable<T> e) : base(e) { }
    }
}

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions { Center = 514, Left = 513, TopLeft = 257, Top = 258 }
    public enum FontStyles { Normal = 0, Bold = 1 }
    public class TextMeshPro : UnityEngine.Renderer
    {
        public string text;
        public float fontSize = 36f;
        public UnityEngine.Color color = UnityEngine.Color.white;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;
        public bool enableWordWrapping;
        public UnityEngine.Vector4 margin;
        public bool enableAutoSizing;
        public float fontSizeMin, fontSizeMax;
        public UnityEngine.RectTransform rectTransform => gameObject.GetComponent<UnityEngine.RectTransform>() ?? gameObject.AddComponent<UnityEngine.RectTransform>();
    }
}

namespace Il2CppFishNet
{
    /// <summary>Networking: one player alone is both server and client.</summary>
    public static class InstanceFinder
    {
        /// <summary>
        /// All three are fixed to true, whereas FishNet's InstanceFinder reports the state of the
        /// running network manager.
        /// </summary>
        public static bool IsServer => true;
        public static bool IsClient => true;
        public static bool IsHost => true;
    }
}
