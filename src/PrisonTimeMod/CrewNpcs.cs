/*
 * Binds each of the five NPC classes to the slot matching its person's position in Crew.People, so
 * reordering that array means changing these numbers.
 */
namespace PrisonTimeMod
{
    public sealed class GuardKessler : PrisonNpc { internal override int Slot { get { return 1; } } }
    public sealed class GuardMarlowe : PrisonNpc { internal override int Slot { get { return 0; } } }
    public sealed class InmateDelgado : PrisonNpc { internal override int Slot { get { return 2; } } }
    public sealed class InmateOkafor : PrisonNpc { internal override int Slot { get { return 4; } } }
    public sealed class InmateWhitaker : PrisonNpc { internal override int Slot { get { return 3; } } }
}
