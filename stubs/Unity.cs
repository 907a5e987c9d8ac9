// Stand-in for the Unity engine (UnityEngine and UnityEngine.AI): a plain scene of GameObjects,
// components and transforms, with the vector, colour and rect maths computed for real. Nothing is
// drawn; time and input are fed by the host (stubs/Host or a test). Called members only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public float sqrMagnitude => x * x + y * y;
        public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? new Vector2(x / m, y / m) : default; } }
        public static Vector2 zero => default;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) { this.x = x; this.y = y; z = 0f; }
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;
        public static Vector3 zero => default;
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public static Vector3 back => new(0f, 0f, -1f);
        public static Vector3 right => new(1f, 0f, 0f);
        public static Vector3 left => new(-1f, 0f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        /// <summary>
        /// Compares with the tolerant == above, whereas Unity's Vector3.Equals needs x, y and z to
        /// be exactly equal.
        /// </summary>
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 MoveTowards(Vector3 a, Vector3 b, float d) { var v = b - a; float m = v.magnitude; return m <= d || m == 0f ? b : a + v / m * d; }
        public override string ToString() => ToString("F2");
        public string ToString(string f) => $"({x.ToString(f)}, {y.ToString(f)}, {z.ToString(f)})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0f, 0f, 0f, 1f);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
        public static Quaternion AngleAxis(float deg, Vector3 axis)
        {
            axis = axis.normalized; float h = deg * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
        }
        // Unity's order: z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        /// <summary>
        /// Ignores up and builds the rotation from the yaw and pitch of f with no roll, whereas
        /// Unity turns it about f so that its up lies as near to up as it can.
        /// </summary>
        public static Quaternion LookRotation(Vector3 f, Vector3 up)
        {
            f = f.normalized;
            if (f.sqrMagnitude < 1e-8f) return identity;
            float yaw = MathF.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            float pitch = -MathF.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg;
            return Euler(pitch, yaw, 0f);
        }
        public Vector3 eulerAngles
        {
            get
            {
                // Read from the forward direction alone, so z is always 0, whereas Unity returns
                // the roll in z: Euler(0, 90, 30) reads back here as (0, 90, 0).
                var f = this * Vector3.forward;
                float yaw = MathF.Atan2(f.x, f.z) * Mathf.Rad2Deg, pitch = -MathF.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg;
                return new Vector3((pitch + 360f) % 360f, (yaw + 360f) % 360f, 0f);
            }
        }
        public override string ToString() => $"({x:F3}, {y:F3}, {z:F3}, {w:F3})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public static Color black => new(0f, 0f, 0f);
        public static Color clear => new(0f, 0f, 0f, 0f);
        public static Color Lerp(Color a, Color b, float t) { t = Mathf.Clamp01(t); return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t); }
        public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
        public static Color operator *(Color a, Color b) => new(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x; public float yMin => y; public float xMax => x + width; public float yMax => y + height;
        public Vector2 center => new(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public override string ToString() => $"(x:{x:F0}, y:{y:F0}, w:{width:F0}, h:{height:F0})";
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public static class Mathf
    {
        public const float PI = MathF.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
        public static float Abs(float v) => MathF.Abs(v);
        public static int Abs(int v) => Math.Abs(v);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
        public static float MoveTowards(float a, float b, float d) => Abs(b - a) <= d ? b : a + MathF.Sign(b - a) * d;
        public static float SmoothStep(float a, float b, float t) { t = Clamp01(t); t = t * t * (3f - 2f * t); return a + (b - a) * t; }
        public static float Floor(float v) => MathF.Floor(v);
        public static float Round(float v) => MathF.Round(v, MidpointRounding.ToEven);
        public static int RoundToInt(float v) => (int)MathF.Round(v, MidpointRounding.ToEven);
        public static int FloorToInt(float v) => (int)MathF.Floor(v);
        public static int CeilToInt(float v) => (int)MathF.Ceiling(v);
        public static float Sin(float v) => MathF.Sin(v);
        public static float Cos(float v) => MathF.Cos(v);
        public static float Atan(float v) => MathF.Atan(v);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Exp(float v) => MathF.Exp(v);
        public static float Sqrt(float v) => MathF.Sqrt(v);
        public static float Sign(float v) => v >= 0f ? 1f : -1f;
        public static float Repeat(float t, float len) => Clamp(t - Floor(t / len) * len, 0f, len);
        public static float PingPong(float t, float len) { t = Repeat(t, len * 2f); return len - Abs(t - len); }
        /// <summary>
        /// The floor of the tolerance is 1e-6 here, not Unity's eight times float epsilon, so 0 and
        /// 5e-7 count as equal here but not in Unity.
        /// </summary>
        public static bool Approximately(float a, float b) => Abs(b - a) < Max(1e-6f * Max(Abs(a), Abs(b)), 1e-6f);
    }

    public static class Random
    {
        /// <summary>
        /// Seeded with 1, so each run repeats the same sequence, unlike Unity, which seeds its
        /// generator differently on each start.
        /// </summary>
        public static System.Random Source = new(1);
        public static float value => (float)Source.NextDouble();
        public static float Range(float lo, float hi) => lo + (hi - lo) * value;
        public static int Range(int lo, int hi) => hi <= lo ? lo : Source.Next(lo, hi);
    }

    /// <summary>The host advances the clocks once a frame.</summary>
    public static class Time
    {
        public static float time, deltaTime = 1f / 30f, unscaledTime, unscaledDeltaTime = 1f / 30f, timeScale = 1f;
        public static int frameCount;
        /// <summary>
        /// Each call counts as one frame, and objects given to Destroy(o, t) are destroyed only
        /// here, once time reaches their deadline: Destroy(o, 1) at time 0, then Advance(0.5)
        /// twice, destroys o on the second call.
        /// </summary>
        public static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds; unscaledTime += seconds;
            deltaTime = seconds * timeScale; time += deltaTime;
            foreach (var d in Object.Doomed.Where(d => d.Value <= time).ToList()) { Object.Doomed.Remove(d.Key); Object.Destroy(d.Key); }
        }
    }

    public static class Screen { public static int width = 1920, height = 1080; }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    /// <summary>Keys held now and the frame each went down; the host presses and releases them.</summary>
    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> Down = new();
        public static Vector3 mousePosition;
        public static void Press(KeyCode k) { if (!Down.ContainsKey(k)) Down[k] = Time.frameCount; }
        public static void Release(KeyCode k) => Down.Remove(k);
        public static void ReleaseAll() => Down.Clear();
        public static bool GetKey(KeyCode k) => Down.ContainsKey(k);
        public static bool GetKeyDown(KeyCode k) => Down.TryGetValue(k, out int f) && f == Time.frameCount;
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { RGBA32 = 4, RGB24 = 3, ARGB32 = 5 }
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class Object : Il2CppObjectBase
    {
        public string name = "";
        public HideFlags hideFlags;
        internal bool destroyed;
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (a is null || a.destroyed) && (b is null || b.destroyed);
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Reference equality only, whereas Unity's Object.Equals, like its ==, also treats a
        /// destroyed object as equal to null.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Takes effect at once, whereas Unity finishes destroying objects after the current Update
        /// loop, so there they still compare non-null until then.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null || o.destroyed) return;
            o.destroyed = true;
            if (o is GameObject g)
            {
                g.transform.SetParent(null);
                GameObject.All.Remove(g);
                foreach (var c in g.transform.Children.ToArray()) Destroy(c.gameObject);
                foreach (var c in g.Components) c.destroyed = true;
            }
            else if (o is Component c) c.gameObject.Components.Remove(c);
        }
        internal static readonly Dictionary<Object, float> Doomed = new();
        public static void Destroy(Object o, float t) { if (o is not null) Doomed[o] = Time.time + t; }
        public int GetInstanceID() => RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// Does nothing, whereas Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
        /// <summary>
        /// Only a Material is copied; any other object comes back as the same instance, whereas
        /// Unity's Instantiate always makes a clone.
        /// </summary>
        public static T Instantiate<T>(T o) where T : Object => o is Material m ? (T)(Object)new Material(m) : o;
        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> Components = new();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public int layer;
        public string tag = "Untagged";
        public GameObject gameObject => this;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; transform = new Transform(this); Components.Add(transform); All.Add(this); }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool on) => activeSelf = on;
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.Attach(this);
            return c;
        }
        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>().FirstOrDefault();
        /// <summary>
        /// The all flag is passed down but never read, so components on inactive children are
        /// included, whereas Unity skips them unless includeInactive is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool all = false) where T : class =>
            Components.OfType<T>().Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(all))).ToArray();
        public T GetComponentInParent<T>() where T : class => GetComponent<T>() ?? transform.parent?.gameObject.GetComponentInParent<T>();
        /// <summary>
        /// Matches whole names only, whereas Unity's GameObject.Find also takes slash-separated
        /// paths.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            // The mesh is empty and the renderer has no material, whereas Unity supplies the
            // built-in mesh and a default material, and gives a cylinder a CapsuleCollider rather
            // than a MeshCollider.
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            g.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) g.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) g.AddComponent<CapsuleCollider>();
            else if (type == PrimitiveType.Cube) g.AddComponent<BoxCollider>();
            else g.AddComponent<MeshCollider>();
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        internal void Attach(GameObject g) { gameObject = g; name = g.name; g.Components.Add(this); }
        internal void SetOwner(GameObject g) { gameObject = g; name = g.name; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool all = false) where T : class => gameObject.GetComponentsInChildren<T>(all);
        public T AddComponent<T>() where T : Component, new() => gameObject.AddComponent<T>();
    }

    public class Behaviour : Component { public bool enabled = true; public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy; }
    public class MonoBehaviour : Behaviour { }

    /// <summary>
    /// Not a Transform here, whereas Unity's RectTransform derives from Transform and takes its
    /// place on the object.
    /// </summary>
    public class RectTransform : Component { public Vector2 sizeDelta; }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        internal Transform(GameObject g) { SetOwner(g); }
        public Transform() { }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        /// <summary>
        /// Matches a direct child's whole name only, whereas Unity's Transform.Find also follows
        /// paths like "a/b".
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.name == n);
        public Transform root => parent == null ? this : parent.root;
        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// Keeps world position and rotation but not world scale, which Unity also keeps by
        /// adjusting localScale.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(rotation) * (p - position); var s = lossyScale;
            return new Vector3(s.x != 0 ? l.x / s.x : 0, s.y != 0 ? l.y / s.y : 0, s.z != 0 ? l.z / s.z : 0);
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void LookAt(Vector3 at) => rotation = Quaternion.LookRotation(at - position);
        public void Rotate(float x, float y, float z) => localRotation = localRotation * Quaternion.Euler(x, y, z);
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>();
        public Vector3[] normals = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public int[] triangles = Array.Empty<int>();
        public int subMeshCount = 1;
        public Bounds bounds;
        /// <summary>
        /// Appends to one shared list and ignores sub, whereas Unity replaces the triangles of that
        /// submesh.
        /// </summary>
        public void SetTriangles(int[] t, int sub) => triangles = triangles.Concat(t).ToArray();
        /// <summary>
        /// Empty, whereas Unity computes the normals from the triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (var v in vertices)
            {
                lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Never returns null, whereas Unity returns null for a name no shader has.
        /// </summary>
        public static Shader Find(string n) => new Shader { name = n };
    }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int anisoLevel;
    }

    public class Texture2D : Texture
    {
        public Color[] Pixels;
        public Texture2D(int w, int h) { width = w; height = h; Pixels = new Color[w * h]; }
        private readonly bool _mips;
        public int mipmapCount => _mips ? 1 + (int)Math.Log2(Math.Max(width, height)) : 1;
        public byte[] Raw;
        public Texture2D(int w, int h, TextureFormat f, bool mips) : this(w, h) { _mips = mips; }
        public Texture2D(int w, int h, TextureFormat f, bool mips, bool linear) : this(w, h, f, mips) { }
        /// <summary>
        /// Only stores the bytes in Raw; Pixels stay as they were, whereas Unity fills the texture
        /// from the data.
        /// </summary>
        public void LoadRawTextureData(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> d) => Raw = d;
        internal void Resize(int w, int h) { width = w; height = h; Pixels = new Color[w * h]; }
        public void SetPixel(int x, int y, Color c) => Pixels[y * width + x] = c;
        public Color GetPixel(int x, int y) => Pixels[y * width + x];
        public void SetPixels(Color[] c) => Array.Copy(c, Pixels, Math.Min(c.Length, Pixels.Length));
        public void Apply() { }
        public void Apply(bool mips, bool noLonger) { }
        public static Texture2D whiteTexture => new(1, 1) { Pixels = new[] { Color.white } };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> props = new();
        private readonly HashSet<string> keywords = new();
        public Shader shader;
        public int renderQueue;
        public Material(Shader s) { shader = s; name = s?.name ?? ""; }
        /// <summary>
        /// Keywords and renderQueue are not copied, whereas Unity's copy constructor keeps them.
        /// </summary>
        public Material(Material m) { shader = m.shader; name = m.name; foreach (var kv in m.props) props[kv.Key] = kv.Value; }
        public Color color { get => GetColor("_Color"); set { SetColor("_Color", value); SetColor("_BaseColor", value); } }
        public Texture mainTexture { get => GetTexture("_MainTex"); set { SetTexture("_MainTex", value); SetTexture("_BaseMap", value); } }
        public Vector2 mainTextureScale { get => props.TryGetValue("_MainTex_ST", out var v) ? (Vector2)v : new Vector2(1f, 1f); set => SetTextureScale("_MainTex", value); }
        public void SetColor(string p, Color c) => props[p] = c;
        public Color GetColor(string p) => props.TryGetValue(p, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string p, float f) => props[p] = f;
        public float GetFloat(string p) => props.TryGetValue(p, out var v) && v is float f ? f : 0f;
        public void SetTexture(string p, Texture t) => props[p] = t;
        public Texture GetTexture(string p) => props.TryGetValue(p, out var v) ? v as Texture : null;
        public bool HasProperty(string p) => true;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetTextureScale(string p, Vector2 s) => props[p + "_ST"] = s;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        private Material[] mats = Array.Empty<Material>();
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = value == null ? Array.Empty<Material>() : new[] { value }; }
        /// <summary>
        /// Gives the shared material itself, whereas Unity's material gives the renderer its own
        /// copy on first read.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value ?? Array.Empty<Material>(); }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        /// <summary>
        /// A box at the position sized by lossyScale whatever the mesh, whereas Unity uses the
        /// mesh's world-space bounds; Collider.bounds works the same way.
        /// </summary>
        public Bounds bounds => new(transform.position, transform.lossyScale);
        public bool forceRenderingOff;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new(transform.position, transform.lossyScale);
    }
    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        /// <summary>
        /// Ignores rotation, whereas Unity's bounds grows to enclose a rotated box.
        /// </summary>
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, size));
    }
    public class SphereCollider : Collider { public Vector3 center; public float radius = 0.5f; }
    public class CapsuleCollider : Collider { public Vector3 center; public float radius = 0.5f, height = 2f; }
    public class MeshCollider : Collider { public Mesh sharedMesh; public bool convex; }
    public class Rigidbody : Component { public bool isKinematic, useGravity = true; public Vector3 velocity; }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }

    /// <summary>Rays hit the boxes of enabled box colliders (axis-aligned, in world space).</summary>
    public static class Physics
    {
        /// <summary>
        /// Only BoxColliders are hit, mask is ignored and normal is always -dir, and a ray starting
        /// inside a box hits it at distance 0, which Unity would not report. From (0, 0, -5) along
        /// +z to a unit cube at the origin, t0 is 4.5, so the hit is at (0, 0, -0.5).
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float max = float.PositiveInfinity, int mask = -1)
        {
            hit = default; bool any = false; dir = dir.normalized;
            foreach (var c in Object.FindObjectsOfType<BoxCollider>())
            {
                // Triggers are always skipped, whereas Unity hits them by default; the
                // QueryTriggerInteraction argument is ignored.
                if (!c.enabled || c.isTrigger) continue;
                var b = c.bounds; Vector3 lo = b.min, hi = b.max;
                float t0 = 0f, t1 = max;
                if (!Slab(origin.x, dir.x, lo.x, hi.x, ref t0, ref t1) || !Slab(origin.y, dir.y, lo.y, hi.y, ref t0, ref t1) || !Slab(origin.z, dir.z, lo.z, hi.z, ref t0, ref t1)) continue;
                if (any && t0 >= hit.distance) continue;
                any = true;
                hit = new RaycastHit { point = origin + dir * t0, distance = t0, collider = c, normal = -dir };
            }
            return any;
        }
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float max, int mask, QueryTriggerInteraction q) => Raycast(origin, dir, out hit, max, mask);
        public static bool Raycast(Vector3 origin, Vector3 dir, float max, int mask, QueryTriggerInteraction q) => Raycast(origin, dir, out _, max, mask);
        public static bool Raycast(Ray r, out RaycastHit hit, float max = float.PositiveInfinity, int mask = -1) => Raycast(r.origin, r.direction, out hit, max, mask);
        private static bool Slab(float o, float d, float lo, float hi, ref float t0, ref float t1)
        {
            if (MathF.Abs(d) < 1e-8f) return o >= lo && o <= hi;
            float a = (lo - o) / d, b = (hi - o) / d;
            if (a > b) (a, b) = (b, a);
            t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
            return t0 <= t1;
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 o, Vector3 d) { origin = o; direction = d.normalized; }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Disabled cameras count here, whereas Unity's Camera.main needs an enabled one.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.gameObject.tag == "MainCamera");
        public float fieldOfView = 60f;
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f, spotAngle = 30f, shadowStrength = 1f;
        public LightShadows shadows;
    }

    public class AudioClip : Object
    {
        public float[] Data;
        public int samples, channels, frequency;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int samples, int channels, int frequency, bool stream)
            => new() { name = name, samples = samples, channels = channels, frequency = frequency, Data = new float[samples * channels] };
        public bool SetData(float[] data, int offset) { Array.Copy(data, 0, Data, offset, Math.Min(data.Length, Data.Length - offset)); return true; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public bool loop, playOnAwake = true, isPlaying;
        public AudioRolloffMode rolloffMode;
        /// <summary>Every clip played, newest last, so a host can tell what was heard.</summary>
        public static readonly List<string> Played = new();
        public void Play() { isPlaying = true; Played.Add(clip?.name); }
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip c, float v = 1f) => Played.Add(c?.name);
        public static void PlayClipAtPoint(AudioClip c, Vector3 at, float v = 1f) => Played.Add(c?.name);
    }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool wordWrap, richText;
        public GUIStyleState normal = new();
        public GUIStyle() { }
        /// <summary>
        /// richText and normal are not copied, unlike Unity's copy constructor.
        /// </summary>
        public GUIStyle(GUIStyle o) { fontSize = o.fontSize; alignment = o.alignment; fontStyle = o.fontStyle; wordWrap = o.wordWrap; }
    }
    public class GUIStyleState { public Color textColor = Color.white; public Texture2D background; }
    public class GUISkin { public GUIStyle label = new(), box = new(), button = new(); }

    /// <summary>What was drawn this frame, as text lines, for the host to print.</summary>
    public static class GUI
    {
        public static readonly List<string> Drawn = new();
        public static Color color = Color.white;
        public static GUISkin skin = new();
        public static void Label(Rect r, string text) => Drawn.Add(text);
        public static void Label(Rect r, string text, GUIStyle s) => Drawn.Add(text);
        public static void Box(Rect r, string text) => Drawn.Add(text);
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m) { }
    }

    public static class Graphics
    {
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, Material m) { }
    }

    public static class RenderSettings { public static Color ambientLight = Color.white; public static bool fog; }
    public static class Application { public static bool isPlaying = true; public static string persistentDataPath = "."; }
    public static class Debug { public static void Log(object o) => Console.WriteLine(o); }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public static class Physics2D { }

    /// <summary>Reads a PNG's or JPEG's size from its header and sizes the texture; no pixels are decoded.</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D t, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> data, bool noLonger)
        {
            byte[] b = data;
            if (b == null || b.Length < 24) return false;
            // Resize clears Pixels, so the image reads as transparent black, whereas Unity decodes
            // it. PNG width and height are big-endian at offsets 16 and 20, so bytes 00 00 01 E0
            // give 480.
            if (b[0] == 0x89 && b[1] == (byte)'P') { t.Resize(Big(b, 16, 4), Big(b, 20, 4)); return true; }
            if (b[0] != 0xFF || b[1] != 0xD8) return false;
            for (int i = 2; i + 9 < b.Length && b[i] == 0xFF; i += 2 + Big(b, i + 2, 2))
                if (b[i + 1] == 0xC0 || b[i + 1] == 0xC2) { t.Resize(Big(b, i + 7, 2), Big(b, i + 5, 2)); return true; }
            return false;
        }
        private static int Big(byte[] b, int at, int n) { int v = 0; for (int i = 0; i < n; i++) v = v << 8 | b[at + i]; return v; }
    }
    /// <summary>
    /// Always -1, every layer, and always 0, whereas Unity looks the names up and gives -1 for an
    /// unknown layer name.
    /// </summary>
    public static class LayerMask { public static int GetMask(params string[] n) => -1; public static int NameToLayer(string n) => 0; }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f, baseOffset, radius = 0.5f, height = 2f;
        public Vector3 destination;
        public bool isStopped, updatePosition = true, updateRotation = true;
        public bool isOnNavMesh => enabled;
        public bool Warp(Vector3 p) { transform.position = p; return true; }
        /// <summary>
        /// Only stores the point; the agent never walks there, whereas Unity's agent follows its
        /// path each frame.
        /// </summary>
        public bool SetDestination(Vector3 p) { destination = p; return true; }
        public void ResetPath() { }
    }

    public struct NavMeshHit { public Vector3 position; public bool hit; public float distance; }

    /// <summary>The whole world counts as walkable: a sample gives the point itself.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 p, out NavMeshHit hit, float max, int mask)
        {
            hit = new NavMeshHit { position = p, hit = true };
            return true;
        }
    }
}

namespace UnityEngine.EventSystems { public class EventSystem : MonoBehaviour { public static EventSystem current; } }
namespace UnityEngine.UI { public class Text : Behaviour { public string text; } public class Image : Behaviour { public Color color; } }
namespace UnityEngine.InputSystem { internal static class Imported { } }
