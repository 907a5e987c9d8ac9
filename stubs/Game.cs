// Stand-in for the game's own Il2Cpp assemblies: the player, NPCs and police, the clock, money,
// the arrest notice and the law's crimes, with only the members the mod calls. The host (stubs/Host
// or a test) creates the scene objects and drives them; nothing here simulates the game's world.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public class Singleton<T> : MonoBehaviour where T : class { public static T Instance { get; set; } }
    public class NetworkSingleton<T> : MonoBehaviour where T : class { public static T Instance { get; set; } }
    public class PlayerSingleton<T> : MonoBehaviour where T : class { public static T Instance { get; set; } }
}

namespace Il2CppScheduleOne.Law
{
    public class Crime : Il2CppSystem.Object { public virtual string CrimeName => GetType().Name; }
    public class PossessingControlledSubstances : Crime { }
    public class PossessingLowSeverityDrug : Crime { }
    public class PossessingModerateSeverityDrug : Crime { }
    public class PossessingHighSeverityDrug : Crime { }
    public class DrugTrafficking : Crime { }
    public class AttemptingToSell : Crime { }
    public class TransportingIllicitItems : Crime { }
    public class Assault : Crime { }
    public class DeadlyAssault : Crime { }
    public class VehicularAssault : Crime { }
    public class Evading : Crime { }
    public class FailureToComply : Crime { }
    public class ViolatingCurfew : Crime { }
    public class Vandalism : Crime { }
    public class Theft : Crime { }
    public class BrandishingWeapon : Crime { }
    public class DischargeFirearm : Crime { }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player Local { get; set; }
        public bool IsLocalPlayer = true, IsArrested, IsInVehicle;
        public string PlayerCode = "76561190000000001", PlayerName = "Player";
        public PlayerCrimeData CrimeData = new();
        public PlayerClothing Clothing = new();
        public Il2CppScheduleOne.AvatarFramework.BasicAvatarSettings CurrentAppearance = new();
        public Il2CppScheduleOne.Property.Property LastVisitedProperty;
    }

    public class PlayerCrimeData
    {
        public enum EPursuitLevel { None, Investigating, Arresting, NonLethal, Lethal }
        public EPursuitLevel CurrentPursuitLevel;
        public readonly Il2CppSystem.Collections.Generic.Dictionary<Crime, int> Crimes = new();
        public void AddCrime(Crime c, int n = 1) => Crimes[c] = n;
        public void ClearCrimes() => Crimes.Clear();
        public void SetPursuitLevel(EPursuitLevel l) => CurrentPursuitLevel = l;
    }

    public class PlayerClothing
    {
        public readonly Dictionary<Il2CppScheduleOne.Clothing.EClothingSlot, Il2CppScheduleOne.ItemFramework.ItemSlot> Slots = new();
        public Il2CppScheduleOne.ItemFramework.ItemSlot GetClothingSlot(Il2CppScheduleOne.Clothing.EClothingSlot s) => Slots.TryGetValue(s, out var v) ? v : null;
    }

    /// <summary>Moves the local player's transform.</summary>
    public class PlayerMovement : MonoBehaviour
    {
        public void Teleport(Vector3 at, Quaternion facing, bool resetVelocity)
        {
            var p = Player.Local;
            if (p != null) p.transform.SetPositionAndRotation(at, facing);
        }
    }

    public class PlayerCamera : MonoBehaviour { public Camera Camera; }
}

namespace Il2CppScheduleOne.PlayerScripts.Health { public class PlayerHealth : MonoBehaviour { } }

namespace Il2CppScheduleOne.AvatarFramework
{
    public class BasicAvatarSettings { public string HairStyleId = "", FacialHairId = ""; public Color HairColor = Color.black; }
}

namespace Il2CppScheduleOne.Avatar.Player { internal static class Imported { } }

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemInstance : Il2CppSystem.Object { public string ID = "", Name = ""; }
    public class ItemSlot { public ItemInstance ItemInstance; public int Quantity; }
}

namespace Il2CppScheduleOne.Clothing
{
    public enum EClothingSlot { Feet, Bottom, Slot2, Top, Outer, Slot5, Slot6, Eyes, Head, Slot9 }
    public enum EClothingColor { White, Black, Red, Orange, Yellow, Green, Blue, Purple, DarkGrey, LightGrey, Navy, Tan }
    public class ClothingInstance : Il2CppScheduleOne.ItemFramework.ItemInstance { public EClothingColor Color; }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public string ID = "", FirstName = "";
        public NPCMovement Movement;
        public Il2CppScheduleOne.NPCs.Behaviour.NPCBehaviour Behaviour = new();
        public Il2CppScheduleOne.Vision.NPCAwareness Awareness = new();
        public bool isVisible = true;
        public bool IsConscious => Health == null || !Health.IsDead;
        public NPCHealth Health;
        public void SetVisible(bool on, bool network) => isVisible = on;
    }

    public class NPCMovement : MonoBehaviour { public UnityEngine.AI.NavMeshAgent _agent; }

    public class NPCHealth : MonoBehaviour
    {
        public NPC _npc;
        public bool IsDead;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NotifyAttackedByPlayer(Player player) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die() { IsDead = true; }

        public void Revive() => IsDead = false;
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    public class NPCBehaviour { public CombatBehaviour CombatBehaviour = new(); }
    public class CombatBehaviour { public bool Active, Enabled; public void Disable() { Active = Enabled = false; } }
}

namespace Il2CppScheduleOne.Combat { internal static class Imported { } }

namespace Il2CppScheduleOne.Vision
{
    public class NPCAwareness { public VisionCone VisionCone = new(); }

    /// <summary>Sees a point within its range and half-angle of the owner's forward.</summary>
    public class VisionCone
    {
        public Transform Eyes;
        public float Range = 30f, HalfAngle = 60f;
        public bool IsPointWithinSight(Vector3 p, bool ignoreLoS, object ignore)
        {
            if (Eyes == null) return false;
            var d = p - Eyes.position;
            return d.magnitude <= Range && Vector3.Dot(Eyes.forward, d.normalized) >= Mathf.Cos(HalfAngle * Mathf.Deg2Rad);
        }
    }
}

namespace Il2CppScheduleOne.Police
{
    public class PoliceOfficer : Il2CppScheduleOne.NPCs.NPC
    {
        public static Il2CppSystem.Collections.Generic.List<PoliceOfficer> Officers = new();
        public bool IsInVehicle;
        public Player PursuitTarget;
        public void BeginFootPursuit_Networked(string playerCode, bool includeColleagues)
        {
            PursuitTarget = Player.Local;
            if (Player.Local != null) Player.Local.CrimeData.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.Arresting);
        }
    }
}

namespace Il2CppScheduleOne.Cartel { public class CartelGoon : Il2CppScheduleOne.NPCs.NPC { } }

namespace Il2CppScheduleOne.Map
{
    public class PoliceStation : MonoBehaviour { public static Il2CppSystem.Collections.Generic.List<PoliceStation> PoliceStations = new(); }
}

namespace Il2CppScheduleOne.Property
{
    public class Property : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Property> OwnedProperties = new();
        public bool IsOwned;
        public Transform SpawnPoint;
    }
}

namespace Il2CppScheduleOne.GameTime
{
    /// <summary>The game clock: hhmm time of day and a running count of minutes, advanced by the host.</summary>
    public class TimeManager : MonoBehaviour
    {
        public int CurrentTime = 900, ElapsedDays;
        public float TimeSpeedMultiplier = 1f;
        public bool IsNight => CurrentTime >= 1800 || CurrentTime < 600;
        public bool IsEndOfDay => CurrentTime >= 400 && CurrentTime < 600;
        public int GetTotalMinSum() => ElapsedDays * 1440 + CurrentTime / 100 * 60 + CurrentTime % 100;
        public void SetTimeSpeedMultiplier(float x) => TimeSpeedMultiplier = x;
        public void SetTime(int hhmm) => CurrentTime = hhmm;
        /// <summary>Adds whole game minutes, rolling over to the next day at midnight.</summary>
        public void AddMinutes(int min)
        {
            int sum = GetTotalMinSum() + min;
            ElapsedDays = sum / 1440;
            int day = sum % 1440;
            CurrentTime = day / 60 * 100 + day % 60;
        }
    }

    public class SleepController : MonoBehaviour { public bool IsSleepInProgress; }
}

namespace Il2CppScheduleOne.UI
{
    public class ArrestNoticeScreen : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.Dictionary<Crime, int> recordedCrimes = new();
        public bool isOpen;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open() { isOpen = true; }

        public void Close() => isOpen = false;
    }

    public class PauseMenu : MonoBehaviour { public bool IsPaused; }
    public class DailySummary : MonoBehaviour { public void Close() => gameObject.SetActive(false); }
}

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : MonoBehaviour { }
}
