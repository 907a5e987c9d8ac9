// Stand-in for MelonLoader, the mod loader that hosts the mod inside the game: the MelonMod base
// with its logger and a real HarmonyLib instance, a console logger, and in-memory preferences.
using System;
using System.Collections.Generic;

namespace MelonLoader
{
    public abstract class MelonBase
    {
        public MelonLogger.Instance LoggerInstance { get; set; }
        public HarmonyLib.Harmony HarmonyInstance { get; set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
    }

    public abstract class MelonMod : MelonBase { }

    public static class MelonLogger
    {
        /// <summary>Every line logged, for a host or a test to read.</summary>
        public static readonly List<string> Lines = new();

        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            /// <summary>
            /// Writes only to the console and to Lines, whereas MelonLoader's logger also writes
            /// each line to its log file.
            /// </summary>
            private void Write(string level, object o)
            {
                string line = $"[{_name}]{level} {o}";
                Lines.Add(line);
                Console.WriteLine(line);
            }
            public void Msg(object o) => Write("", o);
            public void Warning(object o) => Write(" [Warning]", o);
            public void Error(object o) => Write(" [Error]", o);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier, DisplayName, Description;
        public abstract object BoxedValue { get; set; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value, DefaultValue;
        public override object BoxedValue { get => Value; set => Value = (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
    }

    public class MelonPreferences_Category
    {
        public string Identifier, DisplayName;
        public readonly List<MelonPreferences_Entry> Entries = new();
        public MelonPreferences_Entry<T> CreateEntry<T>(string id, T value, string display = null, string description = null)
        {
            if (GetEntry(id) is MelonPreferences_Entry<T> old) return old;
            var e = new MelonPreferences_Entry<T> { Identifier = id, Value = value, DefaultValue = value, DisplayName = display, Description = description };
            Entries.Add(e);
            return e;
        }
        public MelonPreferences_Entry GetEntry(string id) => Entries.Find(e => e.Identifier == id);
    }

    public static class MelonPreferences
    {
        /// <summary>
        /// Categories and entries live only in memory and are never loaded or saved, unlike
        /// MelonLoader, which keeps them in its preferences file.
        /// </summary>
        public static readonly List<MelonPreferences_Category> Categories = new();
        public static MelonPreferences_Category GetCategory(string id) => Categories.Find(c => c.Identifier == id);
        public static MelonPreferences_Category CreateCategory(string id, string display)
        {
            var c = new MelonPreferences_Category { Identifier = id, DisplayName = display };
            Categories.Add(c);
            return c;
        }
    }
}
