using FybCommon;
using S1API.Entities;
using S1API.Zones;
using UnityEngine;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.NPCs;

namespace PrisonTimeMod;

/// <summary>A prisoner or a guard. S1API does the rest: the NPC is made, named, given a body and written into the save.
/// The crew move them themselves, so the schedule is switched off.</summary>
public abstract class PrisonNpc : S1API.Entities.NPC
{
    /// <summary>
    /// This indexes Crew.People and picks the spawn spot, so each subclass must return a distinct,
    /// valid slot.
    /// </summary>
    internal abstract int Slot { get; }

    public override bool IsPhysical => true;

    protected override void ConfigurePrefab(NPCPrefabBuilder builder)
    {
        var p = Crew.People[Slot];
        var spot = Crew.SpawnSpot(Slot);
        builder
            .WithIdentity(p.Id, p.First, p.Last)
            .WithSpawnPosition(spot)
            .WithAppearanceDefaults(av => Crew.Look(av, p))
            // The schedule is switched off the moment the NPC exists (below); this one only walks to the spawn spot.
            .WithSchedule(plan => plan.WalkTo(spot, 700));
    }

    protected override void OnCreated()
    {
        base.OnCreated();
        // The NPC is registered before its schedule is switched off. If Disable throws, the error
        // is ignored and the NPC stays registered.
        Crew.Register(this, Slot);
        // The crew walk themselves, so park the schedule.
        try { Schedule.Disable(); } catch { }
    }
}
