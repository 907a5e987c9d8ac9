// Stand-in for S1API, the modding API the mod builds its NPCs, money and map marker on. Its NPC base
// makes, when a save loads (Spawn, called by the FortifyApi replacement after AfterLoad), one
// instance of each NPC subclass in a mod assembly: a scene object carrying the game's native NPC,
// then ConfigurePrefab with a builder, then OnCreated. Money keeps two balances; the map keeps
// its markers in a list.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace S1API.Entities
{
    public abstract class NPC
    {
        /// <summary>Every NPC made since the last save load.</summary>
        public static readonly List<NPC> All = new();

        public GameObject gameObject { get; private set; }
        public NPCSchedule Schedule { get; } = new();
        public virtual bool IsPhysical => false;
        public bool IsConscious => Native.IsConscious;
        public string ID => Native.ID;
        public void Revive() => Native.Health.Revive();
        private Il2CppScheduleOne.NPCs.NPC Native => gameObject.GetComponent<Il2CppScheduleOne.NPCs.NPC>();

        protected virtual void ConfigurePrefab(NPCPrefabBuilder builder) { }
        protected virtual void OnCreated() { }

        /// <summary>Makes each concrete NPC subclass of the assembly, as a save load does.</summary>
        public static void Spawn(Assembly mod)
        {
            All.Clear();
            foreach (var t in mod.GetTypes().Where(t => typeof(NPC).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var n = (NPC)Activator.CreateInstance(t, true);
                var b = new NPCPrefabBuilder();
                n.ConfigurePrefab(b);
                var go = new GameObject(b.Id);
                go.transform.position = b.SpawnPosition;
                var nat = go.AddComponent<Il2CppScheduleOne.NPCs.NPC>();
                nat.ID = b.Id; nat.FirstName = b.First;
                nat.Movement = go.AddComponent<Il2CppScheduleOne.NPCs.NPCMovement>();
                nat.Movement._agent = go.AddComponent<UnityEngine.AI.NavMeshAgent>();
                nat.Health = go.AddComponent<Il2CppScheduleOne.NPCs.NPCHealth>();
                nat.Health._npc = nat;
                go.AddComponent<CapsuleCollider>();
                n.gameObject = go;
                All.Add(n);
                n.OnCreated();
            }
        }
    }

    public sealed class NPCSchedule
    {
        public bool Enabled = true;
        public readonly List<Vector3> Stops = new();
        public void Disable() => Enabled = false;
        public NPCSchedule WalkTo(Vector3 at, int time, bool faceDestination) { Stops.Add(at); return this; }
    }

    public sealed class NPCPrefabBuilder
    {
        public string Id, First, Last;
        public Vector3 SpawnPosition;
        public readonly AvatarDefaultsBuilder Avatar = new();
        public readonly NPCSchedule Plan = new();

        public NPCPrefabBuilder WithIdentity(string id, string first, string last) { Id = id; First = first; Last = last; return this; }
        public NPCPrefabBuilder WithSpawnPosition(Vector3 at) { SpawnPosition = at; return this; }
        public NPCPrefabBuilder WithAppearanceDefaults(Action<AvatarDefaultsBuilder> set) { set(Avatar); return this; }
        public NPCPrefabBuilder WithSchedule(Action<NPCSchedule> plan) { plan(Plan); return this; }

        public sealed class AvatarDefaultsBuilder
        {
            public float Gender, Height, Weight;
            public Color SkinColor, LeftEyeLidColor, RightEyeLidColor, HairColor;
            public string HairPath;
            public readonly List<(string Path, Color Tint)> Layers = new();
            public AvatarDefaultsBuilder WithFaceLayer(string path, Color tint) { Layers.Add((path, tint)); return this; }
            public AvatarDefaultsBuilder WithBodyLayer(string path, Color tint) { Layers.Add((path, tint)); return this; }
            public AvatarDefaultsBuilder WithAccessoryLayer(string path, Color tint) { Layers.Add((path, tint)); return this; }
        }
    }
}

namespace S1API.Entities.Schedule { internal static class Imported { } }

namespace S1API.Money
{
    public static class Money
    {
        public static float Cash, Online;
        public static readonly List<string> Transactions = new();
        public static float GetCashBalance() => Cash;
        public static float GetOnlineBalance() => Online;
        /// <summary>
        /// Only adds change to Cash, with visualize and playSound ignored, whereas S1API hands
        /// these flags on to the game, which shows the change and plays the cash sound.
        /// </summary>
        public static void ChangeCashBalance(float change, bool visualize, bool playSound) => Cash += change;
        public static void CreateOnlineTransaction(string name, float unitAmount, float quantity, string note)
        {
            Online += unitAmount * quantity;
            Transactions.Add(name + " " + unitAmount * quantity);
        }
    }
}

namespace S1API.Map
{
    public sealed class MapPOI
    {
        public static readonly List<MapPOI> Shown = new();
        public string Id, Label;
        public Vector3 Position;
        public void Remove() => Shown.Remove(this);
    }

    public sealed class MapPOIBuilder
    {
        private readonly MapPOI _poi;
        public MapPOIBuilder(string id) { _poi = new MapPOI { Id = id }; }
        public MapPOIBuilder WithLabel(string label) { _poi.Label = label; return this; }
        public MapPOIBuilder WithPosition(Vector3 at) { _poi.Position = at; return this; }
        public MapPOI Build() { MapPOI.Shown.Add(_poi); return _poi; }
    }
}
