/*
 * Builds a prison cell out of Unity primitives under one root object, placed at the point given by
 * Prison.W and turned half a turn about the vertical axis. All geometry and public positions are
 * written in cell-local coordinates and turned into world space by L, so Spawn, DigSpot, AtBars
 * and Corridor are meaningful only after Build has set _origin. Build makes the materials, walls,
 * bars, furniture, a four-brick patch, lights and a switched-off spotlight, then registers Inside
 * as a shelter test. SetDig and Torch then move the bricks and the spotlight, and TearDown
 * destroys the root and clears the shared static state so Build can run again.
 */
using MelonLoader;
using UnityEngine;

namespace PrisonTimeMod;

/// <summary>
/// The cell: concrete box, iron bars, a cot, a pisser, a brick patch to dig through and
/// a barred window in the back wall.
/// </summary>
internal static class Cell
{
    /// <summary>
    /// Doubles as the built flag: Build returns early, Inside returns false and Built reports false
    /// by testing this for null.
    /// </summary>
    static GameObject? _root;
    static Vector3 _origin;
    static Light? _torch;
    /// <summary>
    /// Every local offset is turned by this half turn, so local (1, 0, 2) ends up at world offset
    /// (-1, 0, -2) from the origin.
    /// </summary>
    static readonly Quaternion Rot = Quaternion.Euler(0f, 180f, 0f);
    public const float HalfX = 1.6f;   // cell is 3.2 m wide
    public const float Back = -1.9f;   // the blind back wall
    public const float Front = 3.8f;   // the front wall
    public const float Height = 2.8f;
    /// <summary>
    /// Local coordinates shared by DigSpot, BrickHome and the dark hole box, so moving the patch
    /// only needs these two values.
    /// </summary>
    const float PatchX = -0.3f;        // the brick patch, left of the window
    const float PatchY = 0.34f;        //   height of its centre
    const float BrickW = 0.295f, BrickH = 0.225f, BrickD = 0.16f;

    public static Vector3 Origin { get { return _origin; } }
    public static Vector3 Spawn { get { return L(new Vector3(0.2f, 0.08f, -0.3f)); } }
    public static Quaternion Facing { get { return Rot; } }
    /// <summary>Where you kneel at the patch, back to the corridor.</summary>
    public static Vector3 DigSpot { get { return L(new Vector3(PatchX, PatchY, -1.87f)); } }
    /// <summary>At the bars, facing the yard.</summary>
    public static Vector3 AtBars { get { return L(new Vector3(-0.55f, 0.02f, 2.75f)); } }
    /// <summary>
    /// The cell's half turn plus another half turn is a full turn, so this yaw faces local +z
    /// toward the bars; eulerAngles reports it as about 0 degrees or just under 360.
    /// </summary>
    public static float AtBarsYaw { get { return (Rot * Quaternion.Euler(0f, 180f, 0f)).eulerAngles.y; } }

    static Vector3 L(Vector3 v) { return _origin + Rot * v; }
    /// <summary>A point in the corridor behind the bars, at the given x.</summary>
    public static Vector3 Corridor(float x) { return L(new Vector3(x, 1.2f, Front - 0.85f)); }

    public static bool Built { get { return _root != null; } }

    /// <summary>True when a point is inside the cell box.</summary>
    public static bool Inside(Vector3 p)
    {
        if (_root == null) return false;
        // Brings the point into the cell's local frame, then tests it against the box padded by
        // 0.5 m sideways and front to back and by 1.5 m vertically: x in (-2.1, 2.1), z in (-2.4,
        // 4.3), y in (-1.5, 4.3).
        Vector3 l = Quaternion.Inverse(Rot) * (p - _origin);
        return l.x > -HalfX - 0.5f && l.x < HalfX + 0.5f
            && l.z > Back - 0.5f && l.z < Front + 0.5f && l.y > -1.5f && l.y < Height + 1.5f;
    }

    static Vector3 Where()
    {
        return Prison.W(0f, 0.03f, 17.75f);
    }

    public static void Build()
    {
        if (_root != null) return;
        _origin = Where();
        _root = new GameObject("pt_Cell");
        _root.transform.SetPositionAndRotation(_origin, Rot);

        Material concrete = FybCommon.FortifyApi.Mat("pt_concrete", new Color(0.55f, 0.55f, 0.53f), 0f, 0.1f);
        Material floor = FybCommon.FortifyApi.Mat("pt_floor", new Color(0.36f, 0.37f, 0.38f), 0f, 0.2f);
        Material paint = FybCommon.FortifyApi.Mat("pt_paint", new Color(0.62f, 0.66f, 0.6f), 0f, 0.15f);
        Material steel = FybCommon.FortifyApi.Mat("pt_steel", new Color(0.32f, 0.33f, 0.35f), 0.8f, 0.45f);
        Material dark = FybCommon.FortifyApi.Mat("pt_bars", new Color(0.2f, 0.21f, 0.23f), 0.85f, 0.5f);
        Material mattress = FybCommon.FortifyApi.Mat("pt_mattress", new Color(0.32f, 0.4f, 0.52f), 0f, 0.05f);
        Material sheet = FybCommon.FortifyApi.Mat("pt_sheet", new Color(0.85f, 0.84f, 0.8f), 0f, 0.05f);
        Material china = FybCommon.FortifyApi.Mat("pt_china", new Color(0.86f, 0.87f, 0.86f), 0.3f, 0.6f);
        Material hole = FybCommon.FortifyApi.Mat("pt_mark", new Color(0.12f, 0.12f, 0.13f), 0f, 0.05f);
        // Only the five structural materials are passed to PtTex.Dress; the rest keep their flat
        // colours.
        foreach (var m in new[] { concrete, floor, paint, steel, dark }) PtTex.Dress(m, m.name, cube: true);

        Material lamp = FybCommon.FortifyApi.Emissive("pt_lamp", new Color(1f, 0.97f, 0.88f),
            new Color(2.6f, 2.5f, 2.2f), 0.4f);
        Material window = FybCommon.FortifyApi.Emissive("pt_window", new Color(0.7f, 0.8f, 0.95f),
            new Color(0.9f, 1.05f, 1.3f), 0.4f);

        Transform t = _root.transform;
        // dep is 3.8 - (-1.9) = 5.7 m and cx 0.95 is the midpoint of Back and Front; floor and
        // ceiling are 0.4 m oversize so they overlap the 0.2 m walls.
        float w = HalfX * 2f, dep = Front - Back, cx = 0.95f;
        // floor, ceiling
        Box(t, new Vector3(0, -0.1f, cx), new Vector3(w + 0.4f, 0.2f, dep + 0.4f), floor);
        Box(t, new Vector3(0, Height + 0.1f, cx), new Vector3(w + 0.4f, 0.2f, dep + 0.4f), concrete);
        // the four walls
        Box(t, new Vector3(-HalfX - 0.1f, Height / 2f, cx), new Vector3(0.2f, Height, dep + 0.4f), paint);
        Box(t, new Vector3(HalfX + 0.1f, Height / 2f, cx), new Vector3(0.2f, Height, dep + 0.4f), paint);
        Box(t, new Vector3(0, Height / 2f, Back - 0.1f), new Vector3(w + 0.4f, Height, 0.2f), paint);
        Box(t, new Vector3(0, Height / 2f, Front + 0.1f), new Vector3(w + 0.4f, Height, 0.2f), concrete);
        // a dark stripe along each side wall
        Box(t, new Vector3(-HalfX + 0.005f, 1.0f, cx), new Vector3(0.01f, 0.12f, dep), hole, false);
        Box(t, new Vector3(HalfX - 0.005f, 1.0f, cx), new Vector3(0.01f, 0.12f, dep), hole, false);

        // the bars: tall bars every sixteen centimetres and three hoops
        float barZ = 1.8f;
        // x runs -1.5, -1.34, … up to 1.54, which gives twenty bars; the cylinder is scaled by
        // Height / 2 because Unity's cylinder primitive is 2 units tall.
        for (float x = -1.5f; x < HalfX; x += 0.16f)
            Part(t, PrimitiveType.Cylinder, new Vector3(x, Height / 2f, barZ),
                new Vector3(0.05f, Height / 2f, 0.05f), dark, false);
        foreach (float hy in new[] { 0.12f, 1.1f, 2.7f })
            Box(t, new Vector3(0, hy, barZ), new Vector3(w, 0.06f, 0.08f), dark, false);
        // The bars themselves have no colliders; this single invisible box, 0.12 m deep, blocks
        // the whole barred wall.
        GameObject gate = new GameObject("pt_BarsWall");
        gate.transform.SetParent(t, false);
        gate.transform.localPosition = new Vector3(0, Height / 2f, barZ);
        gate.AddComponent<BoxCollider>().size = new Vector3(w, Height, 0.12f);

        // cot against the left wall (west side): steel frame, blue mattress, sheet
        Box(t, new Vector3(-1.15f, 0.42f, -0.5f), new Vector3(0.85f, 0.06f, 2.0f), steel);
        foreach (float bz in new[] { -1.45f, 0.45f })
            Box(t, new Vector3(-0.8f, 0.2f, bz), new Vector3(0.06f, 0.4f, 0.06f), steel);
        Box(t, new Vector3(-1.15f, 0.5f, -0.5f), new Vector3(0.8f, 0.1f, 1.95f), mattress, false);
        Box(t, new Vector3(-1.15f, 0.56f, -0.25f), new Vector3(0.78f, 0.025f, 1.3f), sheet, false);
        Box(t, new Vector3(-1.15f, 0.6f, -1.3f), new Vector3(0.55f, 0.09f, 0.32f), sheet, false);
        // pisser in the back corner
        Part(t, PrimitiveType.Cylinder, new Vector3(1.25f, 0.22f, -1.45f), new Vector3(0.42f, 0.22f, 0.48f), china);
        Box(t, new Vector3(1.25f, 0.55f, -1.78f), new Vector3(0.42f, 0.5f, 0.2f), china);
        Box(t, new Vector3(1.35f, 0.85f, -0.7f), new Vector3(0.45f, 0.08f, 0.4f), china);
        Box(t, new Vector3(1.48f, 0.95f, -0.7f), new Vector3(0.05f, 0.14f, 0.05f), steel, false);

        // the tally on the left wall: seven groups of four strokes crossed by a fifth
        for (int group = 0; group < 7; group++)
        {
            // Four groups per row, 0.22 m apart; z here is the stroke height, so groups 0 to 3 sit
            // at 1.55 m and groups 4 to 6 at 1.29 m. For example, group 5 starts at s = 0.02.
            float s = -0.2f + (group % 4) * 0.22f;
            float z = 1.55f - (group / 4) * 0.26f;
            for (int i = 0; i < 4; i++) Box(t, new Vector3(-HalfX + 0.003f, z, s + i * 0.035f - 1.2f),
                new Vector3(0.004f, 0.16f, 0.012f), hole, false);
            // The crossing stroke is tilted 30 degrees about local x so that it cuts across its
            // four strokes.
            Box(t, new Vector3(-HalfX + 0.004f, z, s + 0.05f - 1.2f), new Vector3(0.004f, 0.012f, 0.19f), hole, false)
                .transform.localRotation = Quaternion.Euler(30f, 0, 0);
        }

        // the brick patch on the back wall: a dark hole, four bricks in front of it and cracks around it
        Material holeMat = FybCommon.FortifyApi.Mat("pt_hole", new Color(0.015f, 0.015f, 0.017f), 0f, 0f);
        Material brick = FybCommon.FortifyApi.Mat("pt_brick", new Color(0.53f, 0.56f, 0.5f), 0f, 0.08f);
        // The hole sits 2 mm in front of the back wall's inner face, so it shows over the wall's
        // surface behind the bricks.
        Box(t, new Vector3(PatchX, PatchY, Back + 0.002f), new Vector3(0.62f, 0.48f, 0.004f), holeMat, false);
        for (int k = 0; k < 4; k++)
        {
            // The brick transforms are kept for SetDig, and each brick starts out not dropped.
            _bricks[k] = Box(t, BrickHome(k), new Vector3(BrickW, BrickH, BrickD), brick, false).transform;
            _down[k] = false;
        }
        // Each crack is (local x, local y, length, roll in degrees), drawn as a thin dark strip 3
        // mm off the back wall.
        foreach (var (ox, oy, len, ang) in new (float, float, float, float)[]
        {
            (0.07f, 0.60f, 0.22f, 64f), (-0.68f, 0.52f, 0.18f, 128f), (0.10f, 0.12f, 0.16f, 20f),
            (-0.72f, 0.20f, 0.12f, 160f), (0.16f, 0.48f, 0.10f, 35f)
        })
            Box(t, new Vector3(ox, oy, Back + 0.003f), new Vector3(len, 0.006f, 0.004f), hole, false)
                .transform.localRotation = Quaternion.Euler(0, 0, ang);

        // lit window high on the back wall, 70 cm wide, with five iron bars
        Box(t, new Vector3(0f, 2.25f, Back + 0.005f), new Vector3(0.7f, 0.22f, 0.01f), window, false);
        for (int i = 0; i < 5; i++)
            Part(t, PrimitiveType.Cylinder, new Vector3(-0.28f + i * 0.14f, 2.25f, Back + 0.03f),
                new Vector3(0.025f, 0.12f, 0.025f), dark, false);

        // two ceiling lamp panels, each with its light
        Box(t, new Vector3(0, Height - 0.04f, 0f), new Vector3(0.18f, 0.05f, 1.1f), lamp, false);
        Light(t, new Vector3(0, Height - 0.35f, 0f), 7f, 1.7f, new Color(1f, 0.95f, 0.85f));
        Box(t, new Vector3(0, Height - 0.04f, 2.8f), new Vector3(0.15f, 0.05f, 0.7f), lamp, false);
        Light(t, new Vector3(0, Height - 0.35f, 2.8f), 5f, 0.9f, new Color(0.9f, 0.95f, 1f));

        // a hand torch, off, held up and to one side facing the blind wall
        GameObject to = new GameObject("pt_Torch");
        to.transform.SetParent(t, false);
        // The torch is created switched off with no set pose; Torch places and aims it each time
        // it is turned on.
        _torch = to.AddComponent<Light>();
        _torch.type = LightType.Spot;
        _torch.range = 9f;
        _torch.spotAngle = 36f;
        _torch.intensity = 7f;
        _torch.color = new Color(1f, 0.95f, 0.82f);
        _torch.shadows = LightShadows.Hard;
        _torch.enabled = false;

        // Inside is registered under the key "pt_cell", the same key TearDown removes.
        FybCommon.FortifyApi.AddShelter("pt_cell", Inside);
    }

    static Vector3 BrickHome(int k)
    {
        // Lays the bricks out in a 2×2 grid with 1 cm gaps: even k on the left, k < 2 on the top
        // row. For k = 3: x = -0.3 + 0.1525 = -0.1475, y = 0.34 - 0.1175 = 0.2225, z = -1.974, so
        // the 0.16 m brick stands 6 mm proud of the wall face at -1.9.
        float x = PatchX + (k % 2 == 0 ? -1f : 1f) * (BrickW * 0.5f + 0.005f);
        float y = PatchY + (k < 2 ? 1f : -1f) * (BrickH * 0.5f + 0.005f);
        return new Vector3(x, y, Back - 0.074f);
    }

    /// <summary>Advance the dig: 0..1 moves the four bricks down. Returns how many just dropped.</summary>
    public static int SetDig(float p)
    {
        int n = 0;
        for (int k = 0; k < 4; k++)
        {
            Transform b = _bricks[k];
            // Bricks are null before Build and after TearDown, so SetDig then returns 0.
            if (b == null) continue;
            // Each brick uses its own quarter of p. For p = 0.6, p * 4 = 2.4: bricks 0 and 1 are
            // down, brick 2 is 40% worked loose and brick 3 is untouched.
            float e = Mathf.Clamp01(p * 4f - k);      // they come out in sequence
            bool down = e >= 1f;
            if (down)
            {
                // Only a change from not down to down is counted, so calling again with the same p
                // returns 0; a lower p puts a brick back and lets it count again later.
                if (!_down[k]) n++;
                // A dropped brick lies on the floor, shifted sideways and spread along z by its
                // index, with the fixed yaw from _yaw.
                b.localPosition = new Vector3(BrickHome(k).x + (k % 2 == 0 ? -0.12f : 0.10f), 0.08f,
                    Back + 0.3f + 0.13f * k);
                // lying flat on the floor
                b.localRotation = Quaternion.Euler(90f, _yaw[k], 0f);
            }
            else
            {
                // pulled out and tilted while it is being worked loose
                Vector3 home = BrickHome(k);
                // While loosening, a brick slides up to 0.11 m into the room and tilts up to 4° in
                // pitch and 6° in yaw, the signs set by its row and column.
                b.localPosition = home + new Vector3(0, 0, e * 0.11f);
                b.localRotation = Quaternion.Euler(e * 4f * (k < 2 ? 1f : -1f), e * 6f * (k % 2 == 0 ? 1f : -1f), 0);
            }
            _down[k] = down;
        }
        return n;
    }

    public static void Torch(bool on, float x)
    {
        // Does nothing before Build, since the spotlight doesn't exist yet.
        if (_torch == null) return;
        _torch.enabled = on;
        if (on)
        {
            _torch.transform.localPosition = new Vector3(x, 1.65f, 2.95f);
            // The torch sits near the front at the given x and aims down toward the back wall,
            // skewed toward the centre. For x = 0.5, the direction is (-0.15, -0.5, -1).
            _torch.transform.localRotation = Quaternion.LookRotation(new Vector3(-x * 0.3f, -0.5f, -1f));
        }
    }

    static GameObject Box(Transform t, Vector3 c, Vector3 s, Material m, bool collider = true)
    {
        return Part(t, PrimitiveType.Cube, c, s, m, collider);
    }
    static GameObject Part(Transform t, PrimitiveType type, Vector3 c, Vector3 s, Material m, bool collider = true)
    {
        GameObject g = GameObject.CreatePrimitive(type);
        g.name = "pt_Part";
        // Parts that should not block movement lose the collider that CreatePrimitive adds.
        if (!collider) Object.Destroy(g.GetComponent<Collider>());
        g.transform.SetParent(t, false);
        g.transform.localPosition = c;
        g.transform.localScale = s;
        // sharedMaterial is set so parts using one material all share the same instance.
        g.GetComponent<Renderer>().sharedMaterial = m;
        return g;
    }
    static void Light(Transform t, Vector3 c, float range, float intensity, Color col)
    {
        GameObject go = new GameObject("pt_Light");
        go.transform.SetParent(t, false);
        go.transform.localPosition = c;
        Light l = go.AddComponent<Light>();
        l.type = LightType.Point;
        l.range = range;
        l.intensity = intensity;
        l.color = col;
        l.shadows = LightShadows.None;
    }

    public static void TearDown()
    {
        // Any failure while removing the shelter is swallowed, so the root is still destroyed and
        // the state is still reset.
        try { FybCommon.FortifyApi.RemoveShelter("pt_cell"); } catch { }
        if (_root != null) Object.Destroy(_root);
        _root = null;
        _torch = null;
        // Clears the brick slots so SetDig does nothing until the next Build fills them again.
        for (int k = 0; k < 4; k++) { _bricks[k] = null; _down[k] = false; }
    }

    /// <summary>
    /// Indexed by brick number k, 0 to 3, in the same order as BrickHome's grid.
    /// </summary>
    static readonly Transform[] _bricks = new Transform[4];
    static readonly bool[] _down = new bool[4];
    /// <summary>
    /// The fixed yaw in degrees each brick has when it lies flat on the floor.
    /// </summary>
    static readonly float[] _yaw = { 17f, -24f, 61f, -8f };
}
