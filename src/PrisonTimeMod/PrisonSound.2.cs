using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace PrisonTimeMod;

/// <summary>
/// Sounds for the escape: scraping, a brick coming away, and footsteps.
/// Synthesised in code (there's nothing to import), short, and played where the sound is.
/// </summary>
internal static class PrisonSound
{
    private static AudioClip _scrape, _brick, _step;
    /// <summary>
    /// The seed must never be zero, because xorshift stays at zero forever from there. The noise is
    /// the same sequence on every run.
    /// </summary>
    private static uint _seed = 2891336453u;

    private static float Noise()
    {
        // This is a 13/17/5 xorshift step. The low 16 bits map to roughly -1..1, so 0 gives -1 and
        // 65535 gives about 0.99997.
        _seed ^= _seed << 13; _seed ^= _seed >> 17; _seed ^= _seed << 5;
        return (_seed & 0xffff) / 32768f - 1f;
    }

    /// <summary>A clip of <paramref name="seconds"/>, filled by <paramref name="w"/> (seconds → amplitude), smoothed to knock the edge off it.</summary>
    private static AudioClip Make(string name, float seconds, System.Func<float, float> w, float smooth = 1f)
    {
        // The clips are mono at 22050 Hz. For example, 0.42 s makes 9261 samples.
        int rate = 22050, n = (int)(seconds * rate);
        var d = new float[n];
        float s = 0;
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / rate;
            float v = w(t);
            // With smooth = 1 the signal passes unchanged. With 0.28, each sample moves 28% of the
            // way toward the new value, which darkens the sound.
            s += (v - s) * smooth;             // one pole low pass
            d[i] = Mathf.Clamp(s, -1f, 1f);
        }
        var c = AudioClip.Create(name, n, 1, rate, false);
        c.SetData(new Il2CppStructArray<float>(d), 0);
        // This keeps the cached clips from being freed by an unused-asset sweep, since Ensure
        // builds them only once.
        c.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return c;
    }

    private static void Ensure()
    {
        // All three clips are built together on first use, so _scrape alone marks them as ready.
        if (_scrape != null) return;
        // Metal or concrete scraping: a shrill, gritty, uneven noise that fades out within half a second.
        _scrape = Make("PT_Scrape", 0.42f, t =>
        {
            float band = 0.55f + 0.45f * Mathf.Sin(t * 70f) * Mathf.Sin(t * 23f);
            // The sound fades in over the first 0.04 s (t·25 reaches 1). It fades out over the
            // last 1/9 s, about 0.11 s.
            float env = Mathf.Clamp01(t * 25f) * Mathf.Clamp01((0.42f - t) * 9f);
            return Noise() * band * env * 0.55f;
        }, 0.28f);
        // A brick coming away and the wall breaking around it: a low falling thunk with noise behind it.
        _brick = Make("PT_Brick", 0.5f, t =>
        {
            float env = Mathf.Exp(-t * 20f);
            // The pitch of the thunk falls from 120 Hz toward 90 Hz by the end of the 0.5 s clip.
            float thunk = Mathf.Sin(2f * Mathf.PI * (120f - 60f * t) * t) * 0.8f;
            return (thunk + Noise() * 0.5f) * env;
        }, 0.4f);
        // A footstep: a short soft thud and the scrape of rubber.
        _step = Make("PT_Step", 0.16f, t =>
        {
            float env = Mathf.Exp(-t * 38f);
            return (Mathf.Sin(2 * Mathf.PI * 85f * t) * 0.7f + Noise() * 0.45f) * env;
        }, 0.3f);
    }

    /// <summary>Plays a clip at a point, full volume within two metres and fading out by twenty-five. Cleans its source up after.</summary>
    private static void Play(Vector3 p, AudioClip c, float v, float spatial, float pitch)
    {
        try
        {
            var go = new GameObject("PT_Sound") { transform = { position = p } };
            var src = go.AddComponent<AudioSource>();
            src.spatialBlend = spatial; // 1 = in the world, 0 = with you wherever you are
            src.minDistance = 2f;
            src.maxDistance = 25f;
            // Every sound plays at half its requested volume.
            src.volume = v * 0.5f;
            src.pitch = pitch;
            src.PlayOneShot(c);
            // A lower pitch plays the clip longer, so its length is divided by the pitch, floored
            // at 0.3, plus a 0.2 s margin. For example, the 0.5 s brick at pitch 0.9 lives about
            // 0.76 s.
            UnityEngine.Object.Destroy(go, c.length / Mathf.Max(0.3f, pitch) + 0.2f);
        }
        catch { }
    }

    /// <summary>Metal scraping on concrete, where something is being cut or dragged.</summary>
    public static void Scrape(Vector3 p)
    {
        try { Ensure(); Play(p, _scrape, 0.75f, 0.5f, UnityEngine.Random.Range(0.85f, 1.15f)); }
        catch { }
    }

    /// <summary>A brick coming away in the wall.</summary>
    public static void Brick(Vector3 p)
    {
        try { Ensure(); Play(p, _brick, 0.9f, 0.5f, UnityEngine.Random.Range(0.9f, 1.05f)); }
        catch { }
    }

    /// <summary>A footfall: <paramref name="v"/> 0..1 for how loud the step is.</summary>
    public static void Step(Vector3 p, float v)
    {
        try { Ensure(); Play(p, _step, Mathf.Clamp01(v), 0.85f, UnityEngine.Random.Range(0.92f, 1.06f)); }
        catch { }
    }
}
