// The example host: does MelonLoader's and the game's part so the mod runs outside the game, and no
// more. It builds a plain scene (the player with a camera, the clock, the arrest notice, a police
// station with an officer), creates PrisonCore as MelonLoader would, runs frames, and plays
// commands, one a line. What the mod logs is printed as it happens; `print` shows the rest.
using HarmonyLib;
using Il2CppScheduleOne.Clothing;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.UI;
using FybCommon;
using MelonLoader;
using UnityEngine;
using Money = S1API.Money.Money;

public sealed class Host
{
    public readonly Player Me;
    public readonly TimeManager Clock;
    public readonly ArrestNoticeScreen Notice;
    private readonly MelonMod _mod;
    private readonly Transform _camera;
    private int _notified, _hinted;

    /// <summary>Saves are kept in <paramref name="saveFolder"/> when given, so a later run goes on with them.</summary>
    public Host(string saveFolder = null)
    {
        FortifyApi.SaveFolder = saveFolder;
        Me = Thing<Player>("Player", Vector3.zero);
        Player.Local = Me;
        PlayerSingleton<PlayerMovement>.Instance = Me.gameObject.AddComponent<PlayerMovement>();
        var cam = Thing<Camera>("Camera", new Vector3(0f, 1.6f, 0f));
        cam.gameObject.tag = "MainCamera";
        cam.transform.SetParent(Me.transform, true);
        _camera = cam.transform;
        PlayerSingleton<PlayerCamera>.Instance = Me.gameObject.AddComponent<PlayerCamera>();
        PlayerSingleton<PlayerCamera>.Instance.Camera = cam;
        Clock = NetworkSingleton<TimeManager>.Instance = Thing<TimeManager>("Clock", Vector3.zero);
        Notice = Thing<ArrestNoticeScreen>("ArrestNotice", Vector3.zero);
        Singleton<PauseMenu>.Instance = Thing<PauseMenu>("PauseMenu", Vector3.zero);
        // The town: flat ground south of the bay, the police station with a wall, and one officer.
        Thing<BoxCollider>("Ground", new Vector3(0f, -5f, 0f)).size = new Vector3(400f, 10f, 300f);
        Il2CppScheduleOne.Map.PoliceStation.PoliceStations.Add(Thing<Il2CppScheduleOne.Map.PoliceStation>("Station", new Vector3(0f, 0f, 60f)));
        Thing<BoxCollider>("StationWall", new Vector3(0f, 3f, 66f)).size = new Vector3(20f, 6f, 1f);
        var cop = Thing<PoliceOfficer>("Officer", new Vector3(0f, 0f, 55f));
        cop.ID = "officer_doyle"; cop.FirstName = "Doyle";
        cop.Awareness.VisionCone.Eyes = cop.transform;
        PoliceOfficer.Officers.Add(cop);

        _mod = new PrisonTimeMod.PrisonCore { LoggerInstance = new MelonLogger.Instance("PrisonTime"), HarmonyInstance = new Harmony("PrisonTime") };
        _mod.OnInitializeMelon();
    }

    private static T Thing<T>(string name, Vector3 at) where T : Component, new()
    {
        var go = new GameObject(name);
        go.transform.position = at;
        return go.AddComponent<T>();
    }

    /// <summary>One frame: time and the game clock (a game minute a real second at speed 1), keys, the mod.</summary>
    public void Frame(float seconds, params KeyCode[] pressed)
    {
        Time.Advance(seconds);
        Clock.AddMinutes((int)(Time.time * Clock.TimeSpeedMultiplier) - (int)((Time.time - seconds) * Clock.TimeSpeedMultiplier));
        foreach (var k in pressed) Input.Press(k);
        _mod.OnUpdate(); _mod.OnLateUpdate(); _mod.OnGUI();
        foreach (var k in pressed) Input.Release(k);
    }

    public void Frames(float seconds, float each = 0.1f)
    {
        for (float t = 0f; t < seconds - 1e-4f; t += each) Frame(each);
    }

    public void Do(string line)
    {
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith('#')) return;
        float F(int i) => float.Parse(a[i], System.Globalization.CultureInfo.InvariantCulture);
        KeyCode K(int i) => Enum.Parse<KeyCode>(a[i], true);
        switch (a[0])
        {
            case "load": FortifyApi.Load(a[1]); break;
            case "save": FortifyApi.Save(); break;
            case "quit": FortifyApi.Quit(); break;
            case "wait": Frames(F(1), a.Length > 2 ? F(2) : 0.1f); break;
            case "key": Frame(0.1f, a.Skip(1).Select(k => Enum.Parse<KeyCode>(k, true)).ToArray()); break;
            case "hold": Input.Press(K(1)); Frames(F(2)); Input.Release(K(1)); break;
            case "goto": Me.transform.position = new Vector3(F(1), F(2), F(3)); break;
            case "look": _camera.rotation = Quaternion.LookRotation(new Vector3(F(1), F(2), F(3)) - _camera.position); break;
            case "time": Clock.SetTime((int)F(1)); break;
            case "cash": Money.Cash = F(1); break;
            case "bank": Money.Online = F(1); break;
            case "hair": Me.CurrentAppearance.HairStyleId = a[1]; break;
            case "wear":
                Me.Clothing.Slots[Enum.Parse<EClothingSlot>(a[1], true)] = a.Length < 4 ? new ItemSlot()
                    : new ItemSlot { ItemInstance = new ClothingInstance { ID = a[2], Name = a[2], Color = Enum.Parse<EClothingColor>(a[3], true) }, Quantity = 1 };
                break;
            case "dev": FortifyApi.DevKeys = a[1] == "on"; break;
            case "pref": MelonPreferences.GetCategory("PrisonTime").GetEntry(a[1]).BoxedValue = a[2]; break;
            case "arrest":
                Notice.recordedCrimes.Clear();
                foreach (var c in a.Skip(1))
                {
                    var p = c.Split(':');
                    var crime = (Crime)Activator.CreateInstance(typeof(Crime).Assembly.GetType("Il2CppScheduleOne.Law." + p[0], true));
                    Notice.recordedCrimes[crime] = p.Length > 1 ? int.Parse(p[1]) : 1;
                }
                Notice.Open();
                break;
            case "close": Notice.Close(); break;
            case "attack": Person(a[1]).Health.NotifyAttackedByPlayer(Me); break;
            case "kill": Person(a[1]).Health.Die(); break;
            case "print": Console.WriteLine(Print()); break;
            default: throw new ArgumentException("unknown command: " + line);
        }
    }

    /// <summary>The NPC with this ID; a townsperson of that name is made for it when there is none.</summary>
    private NPC Person(string id)
    {
        var n = UnityEngine.Object.FindObjectsOfType<NPC>().FirstOrDefault(x => x.ID == id);
        if (n != null) return n;
        n = Thing<NPC>(id, Me.transform.position + Vector3.forward * 2f);
        n.ID = id; n.FirstName = id;
        n.Health = n.gameObject.AddComponent<NPCHealth>();
        n.Health._npc = n;
        return n;
    }

    /// <summary>Where the player is, money and time, and what the mod drew, hinted, notified and played since the last print.</summary>
    public string Print()
    {
        var s = new System.Text.StringBuilder();
        s.AppendLine($"player {Me.transform.position} cash {Money.Cash:0} bank {Money.Online:0} day {Clock.ElapsedDays} time {Clock.CurrentTime:0000}");
        foreach (var n in FortifyApi.Notified.Skip(_notified)) s.AppendLine("notified: " + n);
        foreach (var h in FortifyApi.Hinted.Skip(_hinted)) s.AppendLine("hint: " + h);
        foreach (var d in GUI.Drawn.Distinct()) s.AppendLine("drawn: " + d.Replace('\n', ' '));
        if (AudioSource.Played.Count > 0) s.AppendLine("heard: " + string.Join(", ", AudioSource.Played.Distinct()));
        _notified = FortifyApi.Notified.Count; _hinted = FortifyApi.Hinted.Count;
        GUI.Drawn.Clear(); AudioSource.Played.Clear();
        return s.ToString().TrimEnd();
    }
}
