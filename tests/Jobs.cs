// One test a job, driven as the program joins the mod: PrisonCore set up by the example host, the
// save events of the FortifyApi replacement, the patched game methods, keys and frames.
using FybCommon;
using HarmonyLib;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI;
using MelonLoader;
using PrisonTimeMod;
using UnityEngine;
using Xunit;
using Money = S1API.Money.Money;
using Record = PrisonTimeMod.Record;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Jobs
{
    // MelonLoader loads a mod once a process, so one host serves every test.
    internal static readonly Host H = new();
    /// <summary>
    /// Incremented before each load, so every Fresh call opens a new save name (save1, save2, …).
    /// The resume test reloads the current number without incrementing, which brings back the save
    /// it just wrote.
    /// </summary>
    private static int _saves;

    /// <summary>A fresh save, loaded and built (the prison builds 2 s after a load).</summary>
    internal static void Fresh(float cash = 0f, float bank = 0f)
    {
        // Quitting first makes the next load build the prison again rather than keep the previous
        // test's world.
        H.Do("quit");
        // Every PrisonTime entry goes back to its default, so a pref that one test changed does
        // not carry into the next. Examples are DeathPenaltyMurders, AllowBail and WantedDays.
        foreach (var e in MelonPreferences.GetCategory("PrisonTime").Entries) e.BoxedValue = ((dynamic)e).DefaultValue;
        H.Do("load save" + ++_saves);
        H.Me.transform.position = Vector3.zero;
        Money.Cash = cash; Money.Online = bank;
        H.Clock.SetTime(900);
        // Three seconds of frames cover the two-second delay before the prison builds after a
        // load.
        H.Frames(3f);
        // The log is emptied last, so Logged only sees lines written by the test itself.
        MelonLogger.Lines.Clear();
    }

    /// <summary>Arrested on these charges, the notice closed, and taken in.</summary>
    internal static void Arrest(string crimes)
    {
        H.Do("arrest " + crimes);
        H.Do("close");
        // Twelve seconds of frames let the intake finish before a test checks Serving or the cell.
        H.Frames(12f);
    }

    /// <summary>
    /// This is a substring match over every line logged since the last clear, so a message counts
    /// wherever it appears in a line.
    /// </summary>
    internal static bool Logged(string part) => MelonLogger.Lines.Any(l => l.Contains(part));

    [Fact]
    public void Start_makes_the_settings_patches_the_game_and_logs()
    {
        // Touching H runs the static host setup, which starts the mod; the settings and patch
        // checks below depend on that.
        _ = H;
        Assert.Equal(14, MelonPreferences.GetCategory("PrisonTime").Entries.Count);
        // Assert.Single means each of these three game methods carries exactly one postfix, not
        // just at least one.
        foreach (var m in new[] { AccessTools.Method(typeof(ArrestNoticeScreen), "Open"), AccessTools.Method(typeof(NPCHealth), "NotifyAttackedByPlayer"), AccessTools.Method(typeof(NPCHealth), "Die") })
            Assert.Single(Harmony.GetPatchInfo(m).Postfixes);
        Fresh();
        Assert.True(Prison.Built);
    }

    [Fact]
    public void Load_builds_the_prison_from_its_models_and_brings_the_crew()
    {
        H.Do("quit");
        // The log is cleared after the quit but before the load, because the crew count checked
        // next is logged during the load itself, before any frame runs.
        MelonLogger.Lines.Clear();
        H.Do("load built");
        Assert.True(Logged("Prison Time: 5 of 5 prison people."));
        H.Frames(3f);
        var root = GameObject.Find("pt_Prison").transform;
        foreach (var n in new[] { "pt_walls", "pt_gate", "pt_towers", "pt_cellblock", "pt_office", "pt_yard", "pt_outside", "pt_interior" })
            Assert.NotNull(root.Find(n));
        Assert.NotNull(root.Find("pt_interior").Find("CenterCell"));
        var island = root.Find("pt_island");
        Assert.Single(island.gameObject.GetComponentsInChildren<BoxCollider>());
        Assert.Equal(2, island.GetComponentsInChildren<MeshCollider>().Length);
        Assert.Equal("pt_tex_pt_grass", island.Find("pt_ground").GetComponent<Renderer>().sharedMaterial.mainTexture.name);
        // Lights are counted only if they sit directly under the root, inactive ones included,
        // because of the true argument.
        Assert.Equal(9, root.GetComponentsInChildren<Light>(true).Count(l => l.transform.parent == root));
        Assert.Contains("pt_prison", FortifyApi.TreeClearings.Keys);
        Assert.Single(S1API.Map.MapPOI.Shown);
    }

    [Fact]
    public void An_arrest_is_sentenced_scaled_served_in_the_cell_and_released()
    {
        Fresh();
        Arrest("Theft:5 Assault");
        // Theft five times counts as three repeats at 4 hours, giving 12, and Assault adds 8, so
        // 20 hours are charged. Those 20 are then scaled to the 10 hours actually served.
        Assert.True(Logged("charged with 2 thing(s), 20 hours"));
        Assert.True(Logged("sentenced to 10 hours"));
        Assert.True(Jail.Serving);
        Assert.True(Cell.Inside(H.Me.transform.position));
        H.Frames(601f, 1f);
        Assert.False(Jail.Serving);
        Assert.True(Logged("Released. You did 10 hours."));
        Assert.Equal(1, Record.Convictions);
    }

    [Fact]
    public void A_kill_after_an_attack_counts_a_murder_and_is_saved()
    {
        Fresh();
        // The kill comes five seconds after the attack, inside the window in which a death counts
        // as a murder. An attack 31 seconds earlier is too old.
        H.Do("attack sam");
        H.Frames(5f);
        H.Do("kill sam");
        Assert.Equal((1, 1), (Record.PendingMurders, Record.TotalMurders));
        H.Do("save");
        // Saving writes the record through the FortifyApi data under the "Record" key, and the
        // murder count shows up in it.
        Assert.Contains("1", FortifyApi.GetData("Record"));
    }

    [Fact]
    public void Bail_with_B_pays_for_the_hours_left_and_releases()
    {
        Fresh(cash: 2000f, bank: 1000f);
        Arrest("Theft");
        H.Do("key B");
        Assert.False(Jail.Serving);
        // 4 hours at 150 a hour, from the bank first.
        Assert.True(Logged("You posted $600 bail."));
        // The full $600 comes out of the $1,000 bank, leaving $400, and the $2,000 cash is
        // untouched.
        Assert.Equal((400f, 2000f), (Money.Online, Money.Cash));
    }

    /// <summary>Stands at the bars and looks at where Marlowe leans, as the player would.</summary>
    internal static void FaceMarlowe()
    {
        H.Me.transform.position = Cell.Spawn;
        // The point 1.55 above AtBars is looked at. Invariant formatting keeps a dot as the
        // decimal separator under any culture, so the command always parses.
        H.Do(FormattableString.Invariant($"look {Cell.AtBars.x} {Cell.AtBars.y + 1.55f} {Cell.AtBars.z}"));
    }

    [Fact]
    public void Marlowe_takes_a_bribe_once_a_save()
    {
        Fresh(cash: 12000f);
        Arrest("Theft");
        FaceMarlowe();
        H.Do("key E");
        H.Do("key E");
        // The bribe is the minimum of $10,000, so $12,000 cash leaves the $2,000 checked below.
        Assert.True(Logged("paid Sgt. Marlowe $10,000"));
        Assert.False(Jail.Serving);
        Assert.Equal(2000f, Money.Cash);
        // The second arrest happens in the same save, so Marlowe refuses even though the player
        // now has $20,000.
        Money.Cash = 20000f;
        Arrest("Theft");
        FaceMarlowe();
        H.Do("key E");
        Assert.True(Logged("Marlowe won't take a second bribe."));
        Assert.True(Jail.Serving);
    }

    /// <summary>Works the loose bricks with the use key, keeping still while a guard passes, until the wall gives.</summary>
    internal static void DigOut()
    {
        H.Me.transform.position = Cell.DigSpot + new Vector3(0f, -0.3f, -0.7f);
        H.Do(FormattableString.Invariant($"look {Cell.DigSpot.x} {Cell.DigSpot.y} {Cell.DigSpot.z}"));
        // The loop allows at most 1,200 frames of 0.1 s, or 120 seconds, and stops as soon as the
        // breakout is logged.
        for (int i = 0; i < 1200 && !Logged("out on the rocks"); i++)
        {
            // While the hint reads "Footsteps…" a guard is passing, so E is let go and the player
            // keeps still; otherwise the use key is held.
            bool guard = Jail.Hint != null && Jail.Hint.StartsWith("Footsteps");
            if (guard) Input.Release(KeyCode.E); else Input.Press(KeyCode.E);
            H.Frame(0.1f);
        }
        // E is released after the loop so it is not left held for whatever runs next.
        Input.Release(KeyCode.E);
        H.Frames(3f);
    }

    [Fact]
    public void A_breakout_starts_the_manhunt_and_being_caught_adds_the_escape()
    {
        Fresh();
        Arrest("DrugTrafficking");
        DigOut();
        Assert.True(Logged("through the wall, out on the rocks."));
        H.Me.transform.position = Prison.W(Prison.BoatSpot.x, Prison.BoatSpot.y, Prison.BoatSpot.z);
        H.Do("key E");
        H.Frames(5f);
        Assert.True(Wanted.Active);
        Assert.True(Logged("on the run ("));
        Assert.False(Prison.OnIsland(H.Me.transform.position));
        // Being arrested while wanted ends the manhunt, and the escape is added to the new
        // charges.
        Arrest("Theft");
        Assert.False(Wanted.Active);
        Assert.True(Logged("caught on the run."));
        Assert.True(Jail.Serving);
    }

    [Fact]
    public void Enough_murders_bring_the_death_penalty_which_takes_the_estate()
    {
        Fresh(cash: 300f, bank: 10000f);
        // A threshold of one lets the single murder below bring the death penalty.
        H.Do("pref DeathPenaltyMurders 1");
        H.Do("attack sam");
        H.Do("kill sam");
        Arrest("Assault");
        Assert.True(Logged("The court hands down the death penalty."));
        H.Frames(20f);
        // Cash drops from 300 to 0 and the bank from 10,000 to 5,000.
        Assert.Equal((0f, 5000f), (Money.Cash, Money.Online));
        Assert.Equal(0, Record.TotalMurders);
    }

    [Fact]
    public void Y_in_the_cell_takes_the_player_to_the_yard_and_back()
    {
        Fresh();
        Arrest("Theft");
        H.Clock.SetTime(800);
        GUI.Drawn.Clear();
        // The yard opens once Marlowe's visit and any guard round are over.
        for (int i = 0; i < 1200 && !GUI.Drawn.Any(d => d.EndsWith("[Y] Yard")); i++) { GUI.Drawn.Clear(); H.Frame(0.1f); }
        H.Do("key Y");
        H.Frames(3f);
        Assert.True(Logged("out in the yard."));
        Assert.False(Cell.Inside(H.Me.transform.position));
        H.Do("key Y");
        H.Frames(3f);
        Assert.True(Logged("back from the yard."));
        Assert.True(Cell.Inside(H.Me.transform.position));
    }

    [Fact]
    public void A_saved_game_resumes_serving_with_its_record()
    {
        Fresh();
        Arrest("Theft");
        H.Do("save");
        H.Do("quit");
        // After quitting, the prison and its map marker are gone, so their return after the reload
        // must come from the save.
        Assert.False(Prison.Built);
        Assert.Empty(S1API.Map.MapPOI.Shown);
        H.Do("load save" + _saves);
        H.Frames(5f);
        Assert.True(Jail.Serving);
        Assert.Equal(1, Record.Convictions);
        Assert.True(Prison.Built);
    }

    [Fact]
    public void Each_frame_lights_the_prison_at_night_and_nothing_draws_while_paused()
    {
        Fresh();
        H.Clock.SetTime(2100);
        H.Frames(12f);
        Assert.Contains(GameObject.Find("pt_Prison").GetComponentsInChildren<Light>(true), l => l.enabled);
        Arrest("Theft");
        Il2CppScheduleOne.DevUtilities.Singleton<PauseMenu>.Instance.IsPaused = true;
        GUI.Drawn.Clear();
        H.Frame(0.1f);
        // Pause is switched off before the assert, so a failing check does not leave later tests
        // paused.
        Il2CppScheduleOne.DevUtilities.Singleton<PauseMenu>.Instance.IsPaused = false;
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void Dev_keys_work_only_with_the_setting_on_and_left_alt_held()
    {
        Fresh();
        // With the dev setting off, Alt+J does nothing.
        H.Do("key LeftAlt J");
        H.Frames(12f);
        Assert.False(Jail.Serving);
        H.Do("dev on");
        // J without Alt is pressed first. It must not sentence anyone, because a second sentence
        // would add a log line the test never checks against.
        H.Do("key J");
        H.Do("key LeftAlt J");
        H.Frames(12f);
        // Dev mode is turned off before the asserts, so a failure still leaves it off.
        H.Do("dev off");
        Assert.True(Logged("sentenced to 10 hours"));
        Assert.True(Jail.Serving);
    }

    [Fact]
    public void Footsteps_in_the_corridor_play_a_clip_made_in_code()
    {
        Fresh();
        // The list of played clips is emptied first, so the step clip found below can only have
        // come from this arrest.
        AudioSource.Played.Clear();
        Arrest("Theft");
        Assert.Contains("PT_Step", AudioSource.Played);
    }
}
