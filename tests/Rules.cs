// The rules the jobs rest on: pricing a sentence, squeezing it, counting murders, bail and bribe
// prices and refusals, the disguise and the end of a manhunt.
using Il2CppScheduleOne.Law;
using MelonLoader;
using PrisonTimeMod;
using UnityEngine;
using Xunit;
using static Jobs;
using Money = S1API.Money.Money;
using Record = PrisonTimeMod.Record;

public class Jaywalking : Crime { }

public class Rules
{
    private static Sentence For(params (Crime crime, int times)[] sheet)
    {
        var d = new Il2CppSystem.Collections.Generic.Dictionary<Crime, int>();
        foreach (var (c, n) in sheet) d[c] = n;
        return Sentence.For(d);
    }

    [Fact]
    public void A_sentence_prices_its_charges_murders_and_priors_within_the_cap()
    {
        Fresh();
        // Book hours, repeats counted up to three, a crime not in the book at 3 hours.
        var s = For((new Theft(), 5), (new Assault(), 1), (new Jaywalking(), 2));
        Assert.Equal(4 * 3 + 8 + 3 * 2, s.Hours);
        Assert.Contains(("Theft (x3)", 12), s.Lines);
        Assert.Contains(("Jaywalking (x2)", 6), s.Lines);
        Assert.Equal(0, For().Hours);
        // Two murders not answered for add 48 hours each; three priors add 60 %.
        Record.PendingMurders = 2; Record.Convictions = 3;
        Assert.Equal((int)Math.Round((4 + 96) * 1.6), For((new Theft(), 1)).Hours);
        // Priors stop at double.
        Record.PendingMurders = 0; Record.Convictions = 9;
        Assert.Equal(8, For((new Theft(), 1)).Hours);
        Record.Convictions = 0;
        PrisonCore.TimeMultiplier.Value = 0.5f;
        Assert.Equal(4, For((new DrugTrafficking(), 1)).Hours / 3);
        // At least an hour with charges, never past MaxDays.
        PrisonCore.TimeMultiplier.Value = 0.01f;
        Assert.Equal(1, For((new Theft(), 1)).Hours);
        PrisonCore.TimeMultiplier.Value = 10f; PrisonCore.MaxDays.Value = 2;
        Assert.Equal(48, For((new DrugTrafficking(), 1)).Hours);
        PrisonCore.TimeMultiplier.Value = 1f; PrisonCore.MaxDays.Value = 7;
    }

    [Fact]
    public void A_sentence_is_served_in_one_to_ten_hours()
    {
        Assert.Equal((1, 7, 10), (Sentence.Scale(0), Sentence.Scale(7), Sentence.Scale(24)));
    }

    [Fact]
    public void Self_defence_late_deaths_and_the_crew_stay_off_the_record()
    {
        Fresh();
        H.Do("kill ann");                            // never attacked
        H.Do("attack bob"); H.Frames(31f); H.Do("kill bob");   // too long ago
        H.Do("attack cartel_goon"); H.Do("kill cartel_goon");
        var crew = UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.NPCs.NPC>().First(n => n.ID.StartsWith("pt_"));
        H.Do("attack " + crew.ID); H.Do("kill " + crew.ID);
        Assert.Equal(0, Record.TotalMurders);
        H.Do("attack cal"); H.Do("kill cal"); H.Do("kill cal");
        Assert.Equal(1, Record.TotalMurders);
    }

    [Fact]
    public void Bail_is_priced_by_the_hours_a_life_sentence_costs_a_million_and_it_can_be_off()
    {
        Fresh(cash: 100f);
        Arrest("Theft");
        H.Do("key B");
        Assert.True(Jail.Serving);
        // A murder charge is a life sentence: only $1,000,000 buys it off.
        Fresh(cash: 999999f);
        H.Do("attack sam"); H.Do("kill sam");
        Arrest("Theft");
        H.Do("key B");
        Assert.True(Jail.Serving);
        Money.Cash = 1000000f;
        H.Do("key B");
        Assert.False(Jail.Serving);
        Assert.Equal(0f, Money.Cash);
        Fresh(cash: 5000f);
        H.Do("pref AllowBail false");
        Arrest("Theft");
        H.Do("key B");
        Assert.True(Jail.Serving);
    }

    [Fact]
    public void A_bribe_costs_the_hours_left_at_least_the_minimum_and_double_for_murder()
    {
        _ = H;
        Assert.Equal((10000, 12000, 24000, 12500), (Bribe.Cost(20, false), Bribe.Cost(30, false), Bribe.Cost(30, true), Bribe.Cost(31, false)));
        Fresh(cash: 5000f);
        Arrest("Theft");
        FaceMarlowe();
        H.Do("key E"); H.Do("key E");
        Assert.True(Jail.Serving);
        Assert.Equal(5000f, Money.Cash);
    }

    [Fact]
    public void The_manhunt_ends_after_the_wanted_days()
    {
        Fresh();
        H.Do("pref WantedDays 1");
        Wanted.Begin(5, H.Me);
        H.Clock.AddMinutes(1430);
        H.Frames(3f);
        Assert.True(Wanted.Active);
        H.Clock.AddMinutes(20);
        H.Frames(3f);
        Assert.False(Wanted.Active);
        Assert.Contains(MelonLogger.Lines, l => l.Contains("The search for you has been called off."));
    }

    [Fact]
    public void A_disguise_of_two_changes_gets_past_officers_and_a_hat_taken_off_counts()
    {
        Fresh();
        H.Do("hair buzz"); H.Do("wear Head cap Red");
        Wanted.Begin(5, H.Me);
        H.Do("hair long"); H.Do("wear Head");
        H.Do("goto 0 0 60");
        H.Frames(22f);
        Assert.Contains("An officer looks right past you. The disguise works.", GUI.Drawn);
        Assert.False(Logged("recognized by an officer"));
        // The old hair back, the cap still off: one change slows the officer but does not stop him.
        H.Do("hair buzz");
        H.Frames(4f);
        Assert.True(Logged("recognized by an officer (disguise 1)."));
        // The cap back on too: no change, known at once.
        StandDown();
        H.Do("wear Head cap Red");
        H.Frames(2f);
        Assert.True(Logged("recognized by an officer (disguise 0)."));
        StandDown();
        H.Do("wear Head");

        static void StandDown()
        {
            H.Me.CrimeData.SetPursuitLevel(Il2CppScheduleOne.PlayerScripts.PlayerCrimeData.EPursuitLevel.None);
            Il2CppScheduleOne.Police.PoliceOfficer.Officers[0].PursuitTarget = null;
        }
    }
}
