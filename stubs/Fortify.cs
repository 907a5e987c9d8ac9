// Working replacement for FybCommon.FortifyApi, the API of another mod that this mod builds on and
// that is not served here. Written from its callers only: save events and per-save data, keys,
// materials and parts, shelters and tree clearings, a host/guest share, and messages and drawing
// kept in lists for the example host to print. The host drives it with Load, Save and Quit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MelonLoader;
using UnityEngine;

namespace FybCommon
{
    public static class FortifyApi
    {
        public static event Action AfterLoad, BeforeSave, Unloaded;
        public static bool InGame { get; private set; }
        public static bool DevKeys { get; set; }
        public static bool IsGuest { get; set; }
        public static KeyCode UseKey { get; set; } = KeyCode.E;
        /// <summary>When set, each save's data is also kept in this folder as save-name.json.</summary>
        public static string SaveFolder { get; set; }

        public static readonly List<string> Hinted = new(), Notified = new();
        public static readonly Dictionary<string, Func<Vector3, bool>> Shelters = new();
        public static readonly Dictionary<string, (Vector3 at, float radius)> TreeClearings = new();
        public static readonly HashSet<GameObject> Pinned = new();

        private static MelonMod _mod;
        private static string _save, _hint;
        private static Dictionary<string, string> _data = new();
        private static readonly Dictionary<string, Dictionary<string, string>> Saves = new();
        private static readonly Dictionary<string, string> Shared = new();
        private static readonly Dictionary<string, Queue<string>> Requests = new();
        private static readonly List<Il2CppScheduleOne.NPCs.NPC> Drawn = new();

        public static void Init(MelonMod mod, string id, string title) => _mod = mod;

        /// <summary>The game loads a save: its data comes back, the mod's NPCs come, AfterLoad runs.</summary>
        public static void Load(string save)
        {
            if (InGame) Quit();
            _save = save;
            string file = SaveFolder == null ? null : Path.Combine(SaveFolder, save + ".json");
            if (!Saves.TryGetValue(save, out var kept) && file != null && File.Exists(file))
                kept = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file));
            _data = new Dictionary<string, string>(kept ?? new());
            InGame = true;
            if (_mod != null) S1API.Entities.NPC.Spawn(_mod.GetType().Assembly);
            AfterLoad?.Invoke();
        }

        /// <summary>The game saves: BeforeSave writes the mod's data, which is then kept for the save.</summary>
        public static void Save()
        {
            if (!InGame) return;
            BeforeSave?.Invoke();
            Saves[_save] = new Dictionary<string, string>(_data);
            if (SaveFolder == null) return;
            Directory.CreateDirectory(SaveFolder);
            File.WriteAllText(Path.Combine(SaveFolder, _save + ".json"), JsonSerializer.Serialize(_data));
        }

        /// <summary>The player quits to the menu: Unloaded runs and the scene's NPCs go.</summary>
        public static void Quit()
        {
            if (!InGame) return;
            Unloaded?.Invoke();
            InGame = false;
            foreach (var n in S1API.Entities.NPC.All) UnityEngine.Object.Destroy(n.gameObject);
            S1API.Entities.NPC.All.Clear();
            Drawn.Clear(); Pinned.Clear();
        }

        public static void Frame()
        {
            foreach (var n in Drawn)
                if (n) foreach (var r in n.gameObject.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
        }

        public static bool KeyHeld(KeyCode k) => Input.GetKey(k);
        public static bool KeyDown(KeyCode k) => Input.GetKeyDown(k);

        public static string GetData(string key) => _data.TryGetValue(key, out var v) ? v : null;
        public static void SetData(string key, string value) => _data[key] = value;

        public static string SharedState(string key) => Shared.TryGetValue(key, out var v) ? v : null;
        public static void ShareState(string key, string value) => Shared[key] = value;
        public static void SendRequest(string key, string value)
        {
            if (!Requests.TryGetValue(key, out var q)) Requests[key] = q = new Queue<string>();
            q.Enqueue(value);
        }
        public static IEnumerable<string> TakeRequests(string key)
        {
            var taken = new List<string>();
            if (Requests.TryGetValue(key, out var q)) while (q.Count > 0) taken.Add(q.Dequeue());
            return taken;
        }

        public static Material Mat(string name, Color color, float metallic, float smooth)
        {
            var m = new Material(Shader.Find("Standard")) { name = name, color = color };
            m.SetFloat("_Metallic", metallic);
            m.SetFloat("_Glossiness", smooth);
            return m;
        }

        public static Material Emissive(string name, Color color, Color emission, float smooth)
        {
            var m = Mat(name, color, 0f, smooth);
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", emission);
            return m;
        }

        public static GameObject Part(Transform parent, PrimitiveType type, Vector3 localPos, Vector3 scale, Material mat)
        {
            var g = GameObject.CreatePrimitive(type);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = localPos;
            g.transform.localScale = scale;
            g.GetComponent<Renderer>().sharedMaterial = mat;
            return g;
        }

        public static void AddShelter(string key, Func<Vector3, bool> inside) => Shelters[key] = inside;
        public static void RemoveShelter(string key) => Shelters.Remove(key);
        public static void AddTreeClearing(string key, Vector3 at, float radius) => TreeClearings[key] = (at, radius);
        public static void RemoveTreeClearing(string key) => TreeClearings.Remove(key);

        public static void Pin(GameObject go, bool on) { if (on) Pinned.Add(go); else Pinned.Remove(go); }
        public static void KeepDrawn(Il2CppScheduleOne.NPCs.NPC npc) { if (!Drawn.Contains(npc)) Drawn.Add(npc); }

        /// <summary>The hint line; each new non-empty hint is kept in Hinted.</summary>
        public static void Hint(string text)
        {
            if (text == _hint) return;
            _hint = text;
            if (!string.IsNullOrEmpty(text)) Hinted.Add(text);
        }

        public static void Notify(string title, string msg) => Notified.Add(title + ": " + msg);

        public static void UiFill(Rect r, Color c) { }
        public static void UiFrame(Rect r, Color c, float width) { }
        public static void UiText(Rect r, string text, int size, Color c, TextAnchor anchor, bool outline) => GUI.Drawn.Add(text);
    }
}
