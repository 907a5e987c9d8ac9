// Stand-in for EldeLio.Compat, a shared helper library of the mod's maker that is not served: the
// one extension the mod calls, NPCMovement.Cap(), giving the NPC's capsule collider.
using UnityEngine;

namespace EldeLio.Compat
{
    public static class MovementCompat
    {
        public static CapsuleCollider Cap(this Il2CppScheduleOne.NPCs.NPCMovement m) => m.GetComponent<CapsuleCollider>();
    }
}
