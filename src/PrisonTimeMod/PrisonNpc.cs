/*
 * Base for the prison's NPCs: a subclass supplies only Slot, which indexes Crew's people and spawn
 * spots to build the prefab's identity, looks and walk-to-spawn schedule. Once created, the NPC
 * registers with Crew under that slot, and its schedule is switched off.
 */
using S1API.Entities;
using S1API.Entities.Schedule;
using UnityEngine;

namespace PrisonTimeMod;

/// <summary>Shared shape for every prison NPC: its identity, its look, and where it spawns.</summary>
public abstract class PrisonNpc : NPC
{
    internal abstract int Slot { get; }

    public override bool IsPhysical => true;

    protected override void ConfigurePrefab(NPCPrefabBuilder builder)
    {
        var p = Crew.People[Slot];
        Vector3 at = Crew.SpawnSpot(Slot);
        builder.WithIdentity(p.Id, p.First, p.Last)
            .WithSpawnPosition(at)
            .WithAppearanceDefaults(av => Crew.Look(av, p))
            .WithSchedule(plan => plan.WalkTo(at, 700, true));
    }

    protected override void OnCreated()
    {
        base.OnCreated();
        Crew.Register(this, Slot);
        try { Schedule.Disable(); } catch { }
    }
}
