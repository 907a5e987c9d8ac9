/*
 * Builds three short mono clips in code (a scrape, a falling-pitch brick thud and a footstep) the
 * first time any sound is asked for. Each clip is a shaped waveform fed by a shared xorshift noise
 * source. Each play spawns a temporary GameObject with an AudioSource at the given point, plays
 * the clip once with a slightly random pitch, and destroys the object once the clip has ended.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace PrisonTimeMod;

internal static class PrisonSound
{
    private static AudioClip _scrape, _brick, _step;
    /// <summary>
    /// Fixed starting seed, so the noise, and with it the clips, come out the same each run; the
    /// three clips draw from it in the order they are built.
    /// </summary>
    private static uint _seed = 2891336453u;

    /// <summary>
    /// Three xorshift steps, then the low 16 bits are mapped onto -1..1: 0 gives -1 and 65535 gives
    /// about 0.99997.
    /// </summary>
    private static float Noise()
    {
        _seed ^= _seed << 13; _seed ^= _seed >> 17; _seed ^= _seed << 5;
        return (_seed & 0xFFFF) / 32768f - 1f;
    }

    /// <summary>
    /// Samples at 22050 Hz, so 0.42 s gives 9261 samples. smooth is a one-pole low-pass: y moves
    /// that fraction of the way toward each raw sample, so 1 passes the raw signal through and 0.28
    /// softens it.
    /// </summary>
    private static AudioClip Make(string name, float seconds, System.Func<float, float> w, float smooth = 1f)
    {
        int r = 22050, n = (int)(seconds * r);
        float[] d = new float[n]; float y = 0f;
        for (int i = 0; i < n; i++) { float raw = w(i / (float)r); y += (raw - y) * smooth; d[i] = Mathf.Clamp(y, -1f, 1f); }
        var clip = AudioClip.Create(name, n, 1, r, false); clip.SetData(new Il2CppStructArray<float>(d), 0);
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset; return clip;
    }

    private static void Ensure()
    {
        // Only _scrape is checked because all three clips are built together in one pass.
        if (_scrape != null) return;
        _scrape = Make("PT_Scrape", 0.42f, t =>
        {
            float rough = 0.55f + 0.45f * Mathf.Sin(t * 70f) * Mathf.Sin(t * 23f);
            // The envelope rises to full over the first 0.04 s (t*25 reaches 1) and fades from
            // about 0.309 s, where (0.42-t)*9 drops below 1, to silence at 0.42 s.
            float env = Mathf.Clamp01(t * 25f) * Mathf.Clamp01((0.42f - t) * 9f);
            return Noise() * rough * env * 0.55f;
        }, 0.28f);
        // A low thud whose pitch falls away.
        _brick = Make("PT_Brick", 0.50f, t =>
        {
            return Mathf.Exp(-t * 20f) * (Mathf.Sin(Mathf.PI * 2f * (120f - 60f * t) * t) * 0.8f + Noise() * 0.5f);
        }, 0.4f);
        _step = Make("PT_Step", 0.16f, t =>
        {
            // sin(170πt) is an 85 Hz tone, which the exponential cuts to e^-38 of its level within
            // a second.
            return Mathf.Exp(-t * 38f) * (Mathf.Sin(170f * Mathf.PI * t) * 0.7f + Noise() * 0.45f);
        }, 0.3f);
    }

    private static void Play(Vector3 p, AudioClip c, float v, float spatial, float pitch)
    {
        try
        {
            var go = new GameObject("PT_Sound") { transform = { position = p } };
            var s = go.AddComponent<AudioSource>();
            s.spatialBlend = spatial; s.minDistance = 2f; s.maxDistance = 25f;
            s.volume = v * 0.5f; s.pitch = pitch; s.PlayOneShot(c);
            // Lower pitch makes a clip play longer, so the lifetime is its length divided by pitch
            // (floored at 0.3) plus 0.2 s; for example, the 0.5 s brick at pitch 0.9 lives about
            // 0.756 s.
            Object.Destroy(go, c.length / Mathf.Max(0.3f, pitch) + 0.2f);
        }
        catch { }
    }

    /// <summary>
    /// Each public call is wrapped on its own, so a failed clip build or play never reaches the
    /// caller.
    /// </summary>
    public static void Scrape(Vector3 p) { try { Ensure(); Play(p, _scrape, 0.75f, 0.5f, Random.Range(0.85f, 1.15f)); } catch { } }
    public static void Brick(Vector3 p) { try { Ensure(); Play(p, _brick, 0.9f, 0.5f, Random.Range(0.9f, 1.05f)); } catch { } }
    public static void Step(Vector3 p, float v) { try { Ensure(); Play(p, _step, Mathf.Clamp01(v), 0.85f, Random.Range(0.92f, 1.06f)); } catch { } }
}
