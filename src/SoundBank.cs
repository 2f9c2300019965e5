using System;
using System.Collections.Generic;
using UnityEngine;

namespace DreadAmbience;

/// <summary>
/// Procedural Phasmophobia-style sound bank: dark drones, scrapes, knocks, whispers,
/// heartbeat, stings, footsteps, breaths and one-shot events. Everything is rendered
/// from noise and sine synthesis into AudioClips at load time - no audio assets are
/// shipped with the plugin.
/// </summary>
public static class SoundBank
{
    public const int SampleRate = 44100;
    private const float TwoPi = Mathf.PI * 2f;

    // Looping layers
    public static AudioClip Drone;        // low rumble that fills the base
    public static AudioClip Tension;      // close, dissonant swell (close to the enemy)
    public static AudioClip Heartbeat;    // doubled thump, volume-driven
    public static AudioClip Presence;     // rising presence swell

    // Stings and one-shots
    public static AudioClip[] Stings;
    public static AudioClip[] Events;

    // Spatial one-shots near the enemy
    public static AudioClip[] StepsSlow;  // walking footsteps
    public static AudioClip[] StepsRush;  // running footsteps
    public static AudioClip[] Breaths;

    // Close, unintelligible whispers
    public static AudioClip[] Whispers;

    // Loud reverberated bangs
    public static AudioClip[] Bangs;

    // Heavy hits built on a bang
    public static AudioClip[] JumpHits;

    /// <summary>Render a raw clip set off the main thread; safe to call from a Task.</summary>
    public static Raw GenerateAll()
    {
        return new Raw
        {
            Drone     = GenDrone(),
            Tension   = GenTension(),
            Heartbeat = GenHeartbeat(),
            Stings    = new[] { GenSting(11), GenSting(29) },
            Events    = new[]
            {
                GenGroan(3, 92f,  60f),
                GenGroan(8, 70f,  48f),
                GenThud(5),
                GenKnocks(17, 4),
                GenKnocks(23, 3),
                GenHiss(41),
                GenScrape(57),
            },
            Presence  = GenPresence(91),
            StepsSlow = new[] { GenFootsteps(101, false), GenFootsteps(102, false) },
            StepsRush = new[] { GenFootsteps(111, true),  GenFootsteps(112, true)  },
            Breaths   = new[] { GenBreath(121), GenBreath(122) },
            Whispers  = new[] { GenWhisper(131), GenWhisper(132), GenWhisper(133) },
            Bangs     = new[] { GenBang(141), GenBang(142) },
            JumpHits  = new[] { GenJumpHit(151), GenJumpHit(152) },
            Custom    = CustomSounds.LoadRaw(),
        };
    }

    /// <summary>Build an indexed set of clips ("prefix0", "prefix1", ...) for random pick.</summary>
    private static AudioClip[] MakeAll(string prefix, float[][] data)
    {
        var arr = new AudioClip[data.Length];
        for (var i = 0; i < arr.Length; i++)
            arr[i] = Make(prefix + i, data[i]);
        return arr;
    }

    /// <summary>Turn raw float buffers into AudioClips. Must run on the main thread.</summary>
    public static void CreateClips(Raw r)
    {
        Drone     = Make("DA_Drone", r.Drone);
        Tension   = Make("DA_Tension", r.Tension);
        Heartbeat = Make("DA_Heartbeat", r.Heartbeat);

        Stings = new AudioClip[r.Stings.Length];
        for (var i = 0; i < Stings.Length; i++) Stings[i] = Make("DA_Sting" + i, r.Stings[i]);

        Events = new AudioClip[r.Events.Length];
        for (var i = 0; i < Events.Length; i++) Events[i] = Make("DA_Event" + i, r.Events[i]);

        Presence  = Make("DA_Presence", r.Presence);
        StepsSlow = MakeAll("DA_StepsSlow", r.StepsSlow);
        StepsRush = MakeAll("DA_StepsRush", r.StepsRush);
        Breaths   = MakeAll("DA_Breath", r.Breaths);
        Whispers  = MakeAll("DA_Whisper", r.Whispers);
        Bangs     = MakeAll("DA_Bang", r.Bangs);
        JumpHits  = MakeAll("DA_JumpHit", r.JumpHits);

        // Custom recordings take priority over the procedural drone and tension layers.
        CustomSounds.CreateClips(r.Custom);
        Drone   = CustomSounds.Pick("drone")   ?? Drone;
        Tension = CustomSounds.Pick("tension") ?? Tension;
    }

    private static AudioClip Make(string name, float[] data)
    {
        // Mono, non-streamed, one sample per array element at 44100Hz.
        var clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
        clip.SetData(data, 0);
        return clip;
    }

    private static void Normalize(float[] buf, float peak)
    {
        // Floor keeps the division finite; an all-silent buffer stays silent because zero times
        // any gain is zero.
        var max = 1e-6f;
        foreach (var s in buf)
            max = Math.Max(max, Math.Abs(s));
        var gain = peak / max;
        for (var i = 0; i < buf.Length; i++)
            buf[i] *= gain;
    }

    private static void FadeOut(float[] buf, float seconds)
    {
        // Linear ramp from silence at the last sample. Capped at the buffer length, so a short
        // buffer is faded over its whole span.
        var n = Math.Min(buf.Length, (int)(seconds * SampleRate));
        for (var i = 0; i < n; i++)
            buf[buf.Length - 1 - i] *= i / (float)n;
    }

    private static void FadeEdges(float[] buf, float seconds)
    {
        // Capped at half the buffer so the fade-in and fade-out never overlap.
        var n = Math.Min(buf.Length / 2, (int)(seconds * SampleRate));
        for (var i = 0; i < n; i++)
        {
            var g = i / (float)n;
            buf[i] *= g;
            buf[buf.Length - 1 - i] *= g;
        }
    }

    /// <summary>RBJ band-pass biquad with a per-sample centre frequency.</summary>
    private static void BandPass(float[] buf, Func<int, float> centreHz, float q)
    {
        float x1 = 0, x2 = 0, y1 = 0, y2 = 0;
        for (var i = 0; i < buf.Length; i++)
        {
            // The 20Hz floor keeps w0 positive, so alpha never reaches zero.
            var f = Math.Max(20f, centreHz(i));
            var w0 = TwoPi * f / SampleRate;
            var alpha = (float)Math.Sin(w0) / (2f * q);
            var cos = (float)Math.Cos(w0);
            var a0 = 1f + alpha;
            var b0 = alpha / a0;
            var b2 = -alpha / a0;
            var a1 = -2f * cos / a0;
            var a2 = (1f - alpha) / a0;
            var x = buf[i];
            var y = b0 * x + b2 * x2 - a1 * y1 - a2 * y2;
            x2 = x1;
            x1 = x;
            y2 = y1;
            y1 = y;
            buf[i] = y;
        }
    }

    private static void LowPass(float[] buf, float cutoffHz)
    {
        // One-pole smoothing factor. For 260Hz: 2π x 260 / 44100 ≈ 0.0370, so a ≈ 1 - e^-0.037 ≈
        // 0.036.
        var a = 1f - (float)Math.Exp(-TwoPi * cutoffHz / SampleRate);
        float y = 0;
        for (var i = 0; i < buf.Length; i++)
        {
            y += a * (buf[i] - y);
            buf[i] = y;
        }
    }

    private static float[] Noise(int n, int seed)
    {
        // System.Random with a fixed seed renders identical audio on every load and works off the
        // main thread, which UnityEngine.Random does not.
        var rng = new System.Random(seed);
        var buf = new float[n];
        for (var i = 0; i < n; i++)
            buf[i] = (float)(rng.NextDouble() * 2.0 - 1.0);
        return buf;
    }

    // ===================================================================
    // Clip generators - each returns mono float samples in [-1, 1]
    // ===================================================================

    /// <summary>
    /// Low rumble: a dissonant cluster of tones that beat slowly against each other,
    /// over a dense bed of quiet partials. Loops seamlessly (8s, every partial is
    /// quantised to a 0.125Hz grid).
    /// </summary>
    public static float[] GenDrone()
    {
        const float dur = 8.0f;
        var n = (int)(dur * SampleRate);
        var buf = new float[n];
        var rng = new System.Random(1234);

        // Audible tones: clustered so they beat against each other, each repeating
        // a whole number of times over the loop.
        float[] freqs = { 41.25f, 43.625f, 55f, 82.5f, 110.375f };
        // 41.25 and 43.625 stay loud so their beat survives.
        float[] amps  = { 0.35f, 0.30f, 0.20f, 0.10f, 0.05f };

        // Quiet partial bed: each a whole number of cycles over 8s
        var sub = new float[48];
        var subN = new float[48];
        var subP = new float[48];
        for (var k = 0; k < sub.Length; k++)
        {
            // 480..3199 cycles over 8s gives 60..399.875Hz partials. Amplitude 3.6 / f keeps the
            // bed quiet and falling with pitch: 0.06 at 60Hz.
            var cyc = rng.Next(480, 3200);
            sub[k] = cyc * 0.125f;
            subN[k] = 3.6f / sub[k];
            subP[k] = (float)(rng.NextDouble() * TwoPi);
        }

        for (var i = 0; i < n; i++)
        {
            var t = i / (float)SampleRate;
            float tones = 0;
            for (var k = 0; k < freqs.Length; k++)
                tones += amps[k] * (float)Math.Sin(TwoPi * freqs[k] * t + k);

            float subSum = 0;
            for (var k = 0; k < sub.Length; k++)
                subSum += subN[k] * (float)Math.Sin(TwoPi * sub[k] * t + subP[k]);

            // Two independent breathing cycles so the swell never loops in sync
            var breathe = 0.78f + 0.22f * (float)Math.Sin(TwoPi * 0.125f * t);
            var breathe2 = 0.70f + 0.30f * (float)Math.Sin(TwoPi * 0.375f * t + 1.3f);

            buf[i] = tones * breathe + subSum * breathe2;
        }

        Normalize(buf, 0.85f);
        return buf;
    }

    /// <summary>
    /// The close-range dread layer: dissonant beating tones plus a bed of drifting
    /// partials (8s loop). Each cluster tone is overtone-stacked on its whole-number
    /// harmonics, decaying, which makes it brighter and harsher.
    /// </summary>
    public static float[] GenTension()
    {
        const float dur = 8.0f;
        var n = (int)(dur * SampleRate);
        var buf = new float[n];

        // Same 0.125Hz grid as the drone (55 x 8 = 440, 58.25 x 8 = 466 cycles). Whole harmonics
        // of these stay on the grid, so the 8s loop stays seamless.
        float[] freqs = { 55f, 58.25f, 82.375f, 87.25f, 110f };
        float[] amps  = { 1.0f, 0.8f, 0.55f, 0.45f, 0.30f };
        // 0.125/0.25/0.375Hz make 1, 2 and 3 wobbles per loop.
        float[] rates = { 0.125f, 0.25f, 0.125f, 0.375f, 0.25f };

        var rng = new System.Random(77);
        var drift = new float[40];
        var driftN = new float[40];
        var driftP = new float[40];
        for (var k = 0; k < drift.Length; k++)
        {
            // 150..899.875Hz, still on the 0.125Hz grid.
            var cyc = rng.Next(1200, 7200);
            drift[k] = cyc * 0.125f;
            driftN[k] = 7.5f / drift[k];
            driftP[k] = (float)(rng.NextDouble() * TwoPi);
        }

        const int Harmonics = 14; // partials per cluster tone
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)SampleRate;
            float core = 0;
            for (var k = 0; k < freqs.Length; k++)
            {
                var wob = amps[k] * (0.55f + 0.45f * (float)Math.Sin(TwoPi * rates[k] * t + k * 1.7f));
                float cluster = 0;
                for (var h = 1; h <= Harmonics; h++) // overtone stack
                {
                    var fh = freqs[k] * h;
                    // The 1/h roll-off and exp(-f/350) damping tame the top partials: 55Hz x 14 =
                    // 770Hz gets about 0.008.
                    var amp = 1f / h * (float)Math.Exp(-fh / 350f);
                    cluster += amp * (float)Math.Sin(TwoPi * fh * t + k + h * 0.3f);
                }
                core += wob * cluster;
            }

            float d = 0;
            for (var k = 0; k < drift.Length; k++)
                d += driftN[k] * (float)Math.Sin(TwoPi * drift[k] * t + driftP[k]);

            // 0.25Hz gives exactly two swells per 8s loop.
            var swell = 0.5f + 0.5f * (float)Math.Sin(TwoPi * 0.25f * t - 1.2f);

            buf[i] = core + d * swell * swell;
        }

        Normalize(buf, 0.80f);
        return buf;
    }

    /// <summary>Two low thumps (lub-dub), tonal around 50Hz. Drives a loop with volume over tension.</summary>
    public static float[] GenHeartbeat()
    {
        const float dur = 0.7f;
        var buf = new float[(int)(dur * SampleRate)];
        AddThump(buf, 0.00f, 56f, 1.0f);
        AddThump(buf, 0.16f, 47f, 0.65f);
        LowPass(buf, 260f);
        FadeOut(buf, 0.1f);
        Normalize(buf, 0.9f);
        return buf;
    }

    private static void AddThump(float[] buf, float start, float f0, float amp)
    {
        var startIdx = (int)(start * SampleRate);
        double phase = 0;
        for (var i = startIdx; i < buf.Length; i++)
        {
            var t = (i - startIdx) / (float)SampleRate;
            // 8ms linear attack to avoid a click, then exponential decay. The loop runs to the
            // buffer end, so later thumps add onto earlier tails.
            var env = Math.Min(1f, t / 0.008f) * (float)Math.Exp(-t * 16f);
            // Pitch drops from f0 to 0.6 x f0 (56Hz to 33.6Hz). The phase accumulates so the glide
            // stays continuous.
            var f = f0 * (0.6f + 0.4f * (float)Math.Exp(-t * 25f));
            phase += TwoPi * f / SampleRate;
            var sample = (float)(Math.Sin(phase) + 0.18 * Math.Sin(2 * phase));
            buf[i] += amp * env * sample;
        }
    }

    /// <summary>Sting: noise swept downward through a resonant band over a falling tone (3s).</summary>
    public static float[] GenSting(int seed)
    {
        const float dur = 3.0f;
        var n = (int)(dur * SampleRate);
        var buf = new float[n];
        var rng = new System.Random(seed);
        var noise = Noise(n, seed + 1);

        // Centre between 2300 and 2800Hz. The sweep below settles at 55% of it.
        var centre = 2300f + (float)rng.NextDouble() * 500f;
        BandPass(noise, i =>
        {
            var t = i / (float)SampleRate;
            return centre * (0.55f + 0.45f * (float)Math.Exp(-t * 1.5f))
                   + 70f * (float)Math.Sin(6f * TwoPi * t); // throat flutter
        }, 14f);
        // Noise is brought to unit peak before its 0.35 mix, so the Q 14 filter's level does not
        // change the blend.
        Normalize(noise, 1.0f);

        // Falling dissonant tone cluster underneath: 73/97/131/186/247Hz.
        float[] core = { 73f, 97.4f, 131.2f, 186.5f, 247.3f };
        double phase = 0;
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)SampleRate;
            var attack = Math.Min(1f, t / 0.012f);
            // 34Hz falling to 24Hz over the first 1.5s, then held.
            var toneFreq = 34f - 10f * Math.Min(1f, t / 1.5f); // falling "kreaaah"
            phase += TwoPi * toneFreq / SampleRate;
            float s = 0.9f * (float)Math.Sin(phase) * (float)Math.Exp(-t * 1.4f);
            float c = 0;
            for (var k = 0; k < core.Length; k++)
                c += (float)Math.Sin(TwoPi * core[k] * t * (1f - 0.02f * t) + k);
            s += 0.12f * c * (float)Math.Exp(-t * 1.1f);
            var burst = Math.Min(1f, t / 0.03f);
            s += 0.35f * noise[i] * burst * (float)Math.Exp(-t * 2f);
            buf[i] = s * attack;
        }

        LowPass(buf, 5000f);
        FadeOut(buf, 0.6f);
        Normalize(buf, 0.9f);
        return buf;
    }

    /// <summary>Long low groan (3.8s) with a slow pitch glide.</summary>
    public static float[] GenGroan(int seed, float fStart, float fEnd)
    {
        const float dur = 3.8f;
        var n = (int)(dur * SampleRate);
        var buf = new float[n];
        var rng = new System.Random(seed);
        // Vibrato rate between 0.6 and 1.6Hz, ±2.5Hz deep.
        var wobble = 0.6f + (float)rng.NextDouble();
        var breath = Noise(n, seed + 7);
        BandPass(breath, _ => 300f, 2f);

        double phase = 0;
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)SampleRate;
            var p = t / dur;
            var f = fStart + (fEnd - fStart) * p + 2.5f * (float)Math.Sin(TwoPi * wobble * t);
            phase += TwoPi * f / SampleRate;
            // 0.7s rise, then a power curve that reaches exactly zero at the clip end.
            var env = Math.Min(1f, t / 0.7f) * (float)Math.Pow(1 - p, 1.3);
            var tone = (float)(Math.Sin(phase) + 0.6 * Math.Sin(2 * phase + 0.3) + 0.35 * Math.Sin(3 * phase)
                               + 0.2 * Math.Sin(5 * phase));
            buf[i] = env * (tone + 0.8f * breath[i]);
        }

        LowPass(buf, 900f);
        Normalize(buf, 0.9f);
        return buf;
    }

    /// <summary>A deep impact with decaying repeats - something heavy hitting the wall.</summary>
    public static float[] GenThud(int seed)
    {
        const float dur = 2.6f;
        var buf = new float[(int)(dur * SampleRate)];
        // One 0.6s impact, copied four times below at falling levels.
        var one = new float[(int)(0.6f * SampleRate)];
        var noise = Noise(one.Length, seed);
        LowPass(noise, 220f);
        double phase = 0;
        for (var i = 0; i < one.Length; i++)
        {
            var t = i / (float)SampleRate;
            phase += TwoPi * (48f * (0.7f + 0.3f * (float)Math.Exp(-t * 12f))) / SampleRate;
            one[i] = (float)Math.Exp(-t * 9f) * (1.2f * noise[i] * 6f + 0.8f * (float)Math.Sin(phase));
        }

        float[] when = { 0f, 0.23f, 0.51f, 0.83f };
        float[] amp = { 1f, 0.38f, 0.17f, 0.07f };
        for (var k = 0; k < when.Length; k++)
        {
            var start = (int)(when[k] * SampleRate);
            // The bound check clips any repeat that would run past the 2.6s buffer.
            for (var i = 0; i < one.Length && start + i < buf.Length; i++)
                buf[start + i] += amp[k] * one[i];
        }

        LowPass(buf, 600f);
        FadeOut(buf, 0.3f);
        Normalize(buf, 0.95f);
        return buf;
    }

    /// <summary>Knocking on a distant surface: sharp metallic resonances at scattered intervals.</summary>
    public static float[] GenKnocks(int seed, int count)
    {
        const float dur = 3.2f;
        var buf = new float[(int)(dur * SampleRate)];
        var rng = new System.Random(seed);
        float[] ratios = { 1f, 2.76f, 5.4f, 8.93f }; // metallic inharmonic partials
        // Fundamental between 260 and 420Hz, shared by every knock in this clip.
        var f0 = 260f + (float)rng.NextDouble() * 160f;

        float t0 = 0.05f;
        for (var k = 0; k < count; k++)
        {
            var start = (int)(t0 * SampleRate);
            var amp = 0.6f + 0.4f * (float)rng.NextDouble();
            for (var i = start; i < buf.Length; i++)
            {
                var t = (i - start) / (float)SampleRate;
                if (t > 0.6f) break;
                float v = 0;
                for (var r = 0; r < ratios.Length; r++)
                    v += (float)Math.Sin(TwoPi * f0 * ratios[r] * t)
                         * (float)Math.Exp(-t * (14f + 9f * r))
                         / (r + 1);
                // 1.5ms attack keeps the start of each strike from clicking.
                buf[i] += amp * v * Math.Min(1f, t / 0.0015f);
            }

            // Irregular gaps, like someone actually tapping
            t0 += 0.28f + (float)rng.NextDouble() * 0.55f;
            // Strikes stop after 2.5s, so count is only an upper limit.
            if (t0 > 2.5f) break;
        }

        LowPass(buf, 2200f);

        // Generous distant reverb: comb repeats.
        var d1 = 8379;
        // Runs backwards so every read of buf[i - d1] still sees the dry signal: one echo 0.19s
        // later (8379 / 44100) at 30%, never a feeding-back chain.
        for (var i = buf.Length - 1; i >= d1; i--)
            buf[i] += buf[i - d1] * 0.30f;

        Normalize(buf, 0.85f);
        return buf;
    }

    /// <summary>Pipe hiss / radiator hiss: white noise around 0.7-1.2kHz with a slow shimmer.</summary>
    public static float[] GenHiss(int seed)
    {
        const float dur = 3.2f;
        var n = (int)(dur * SampleRate);
        var buf = Noise(n, seed);
        BandPass(buf, i =>
        {
            // t is 0..1 over the clip here, not seconds. The centre rises from 700 to 1200Hz and
            // back.
            var t = i / (float)n;
            return 700f + 500f * (float)Math.Sin(Math.PI * t);
        }, 1.4f);

        for (var i = 0; i < n; i++)
        {
            var t = i / (float)n;
            var env = (float)Math.Pow(Math.Sin(Math.PI * t), 1.5);
            // Multiplying by dur turns normalised t back into seconds, so the shimmer runs at
            // 5.5Hz.
            var shimmer = 0.8f + 0.2f * (float)Math.Sin(TwoPi * 5.5f * t * dur);
            buf[i] *= env * shimmer;
        }

        Normalize(buf, 0.45f);
        return buf;
    }

    // ===================================================================
    // Spatial one-shot generators - played near the enemy during a hunt
    // ===================================================================

    /// <summary>Heavy footfalls: a stone-on-stone crack plus a deep decaying thud per step,
    /// followed by a hall reflection.</summary>
    public static float[] GenFootsteps(int seed, bool rushing)
    {
        var rng = new System.Random(seed);
        var steps = rushing ? 9 : 5;
        var interval = rushing ? 0.24f : 0.62f;
        // Slow: 5 x 0.62 + 0.8 = 3.9s. Rushing: 9 x 0.24 + 0.8 = 2.96s.
        var dur = steps * interval + 0.8f; // + a long tail for the facility reverb
        var buf = new float[(int)(dur * SampleRate)];

        var t = 0.05f;
        for (var s = 0; s < steps; s++)
        {
            // Soft start, then it gets louder
            var f = (s + 1) / (float)steps;
            // Rushing swells quadratically from about 0.26 to 1. Walking rises linearly from 0.48
            // to 1.
            var gain = rushing ? 0.25f + 0.75f * f * f : 0.35f + 0.65f * f;
            var start = (int)(t * SampleRate);
            var len = (int)(0.18f * SampleRate);

            // A distinct seed per step, so no two cracks share a noise pattern.
            var crack = Noise(len, seed * 31 + s);
            // This draws from rng on every sample, so the centre jumps randomly between 650 and
            // 900Hz. The draws also advance the rng that sets the step timing.
            BandPass(crack, _ => 650f + 250f * (float)rng.NextDouble(), 1.2f);

            double phase = 0;
            for (var i = 0; i < len && start + i < buf.Length; i++)
            {
                var tt = i / (float)SampleRate;
                var env = (float)Math.Exp(-tt * 60f);
                var thudEnv = (float)Math.Exp(-tt * 28f);
                phase += TwoPi * (85f + 30f * (float)Math.Exp(-tt * 40f)) / SampleRate;
                var sample = 0.9f * crack[i] * 3f * env + 0.7f * (float)Math.Sin(phase) * thudEnv;
                buf[start + i] += gain * sample * Math.Min(1f, tt / 0.002f);
            }

            // Each gap varies ±12% around the nominal interval.
            t += interval * (0.88f + 0.24f * (float)rng.NextDouble());
        }

        LowPass(buf, rushing ? 3500f : 2600f);

        var d = 3087; // distant hall reply
        // Backwards again, so this is a single 0.07s reply (3087 / 44100) at 25%, not a repeating
        // echo.
        for (var i = buf.Length - 1; i >= d; i--)
            buf[i] += buf[i - d] * 0.25f;

        FadeOut(buf, 0.1f);
        Normalize(buf, 0.9f);
        return buf;
    }

    /// <summary>Exhaled breath through a mask: filtered noise with an inhale and an exhale swell.</summary>
    public static float[] GenBreath(int seed)
    {
        const float dur = 2.4f;
        var n = (int)(dur * SampleRate);
        var inhale = Noise(n, seed);
        var exhale = Noise(n, seed + 1);
        BandPass(inhale, i => 1800f + 600f * i / n, 1.6f);
        BandPass(exhale, i => 900f - 250f * i / n, 1.1f);

        var buf = new float[n];
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)SampleRate;
            // Inhale is a single bump over 0..0.7s peaking at 0.35.
            float inEnv = t < 0.7f ? (float)Math.Sin(Math.PI * t / 0.7f) * 0.35f : 0f;
            var ph = (t - 0.8f) / 1.5f;
            // Exhale spans 0.8..2.3s. The sqrt moves its peak early, to ph = 0.25 (t ≈ 1.18s).
            float exEnv = ph > 0 && ph < 1 ? (float)Math.Pow(Math.Sin(Math.PI * Math.Sqrt(ph)), 1.2) : 0f;
            var wobble = 0.75f + 0.25f * (float)Math.Sin(7.5f * TwoPi * t);
            buf[i] = inEnv * inhale[i] + exEnv * wobble * exhale[i];
        }

        LowPass(buf, 4000f);
        Normalize(buf, 0.85f);
        return buf;
    }

    /// <summary>Close unintelligible "whisper". Strongly formant-shaped (vocal-tract bands
    /// swept across the envelope like crossing syllables) with aspirated gaps between
    /// syllables, so it reads as someone murmuring - but never resolves to words.</summary>
    public static float[] GenWhisper(int seed)
    {
        const float dur = 2.8f;
        var n = (int)(dur * SampleRate);
        var rng = new System.Random(seed);

        // Synthesis data: six vowel-like vocal-tract formant pairs (f1,f2 in Hz) that the
        // "voice" squeezes through while syllabling along.
        float[,] vowels =
        {
            { 300, 2300 }, // ee
            { 600, 1000 }, // oh
            { 750, 1200 }, // ah
            { 400, 800  }, // oo
            { 500, 1700 }, // eh
            { 350, 1900 }, // ih
        };

        // Next(5) returns 0..4, so 9 to 13 syllables.
        var syll = 9 + rng.Next(5);
        var f1 = new float[syll];
        var f2 = new float[syll];
        var amp = new float[syll];
        for (var s = 0; s < syll; s++)
        {
            var v = rng.Next(vowels.GetLength(0));
            f1[s] = vowels[v, 0];
            f2[s] = vowels[v, 1];
            amp[s] = 0.4f + 0.6f * (float)rng.NextDouble();
        }
        var sylLen = dur / syll;

        // The clamp keeps rounding at the final samples from indexing one past the last syllable.
        int idx(int i) => Math.Min(syll - 1, (int)(i / (float)SampleRate / sylLen));

        // Two formant bands + a breathy hiss layer
        var a = Noise(n, seed + 5);
        var b = Noise(n, seed + 6);
        var c = Noise(n, seed + 7);
        BandPass(a, i => f1[idx(i)], 5f);
        BandPass(b, i => f2[idx(i)], 7f);
        BandPass(c, _ => 4500f, 1.5f);

        var buf = new float[n];
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)SampleRate;
            var s = idx(i);
            // Position inside the current syllable, 0..1. It is clamped below before the sine.
            var st = (t - s * sylLen) / sylLen;
            var syl = amp[s] * (float)Math.Pow(Math.Sin(Math.PI * Math.Min(1, Math.Max(0, st))), 0.8);
            var fade = Math.Min(1f, t / 0.3f) * Math.Min(1f, (dur - t) / 0.4f);
            // The first 18% of each syllable carries hiss that fades to zero.
            var gap = st < 0.18f ? 1f - st / 0.18f : 0f; // aspirated H between syllables
            buf[i] = fade * (syl * (a[i] + 0.7f * b[i]) + 0.35f * gap * amp[s] * c[i]);
        }

        Normalize(buf, 0.7f);
        return buf;
    }

    /// <summary>Loud reverberated bang with a distant low rumble.</summary>
    public static float[] GenBang(int seed)
    {
        const float dur = 1.8f;
        var n = (int)(dur * SampleRate);
        var buf = new float[n];
        var rng = new System.Random(seed);
        var noise = Noise(n, seed);
        LowPass(noise, 2500f);
        float[] modes = { 1f, 1.59f, 2.14f, 2.83f, 3.9f, 5.4f };
        // Base frequency between 110 and 160Hz; modes above it are inharmonic ratios.
        var f0 = 110f + (float)rng.NextDouble() * 50f;

        for (var i = 0; i < n; i++)
        {
            var t = i / (float)SampleRate;
            float body = 0;
            for (var k = 0; k < modes.Length; k++)
                body += (float)Math.Sin(TwoPi * f0 * modes[k] * t + k)
                        * (float)Math.Exp(-t * (3.5f + 2.5f * k)) / (1f + 0.4f * k);
            body *= 0.5f;
            body += 1.4f * noise[i] * (float)Math.Exp(-t * 18f);
            body += 0.8f * (float)Math.Sin(TwoPi * 48f * t) * (float)Math.Exp(-t * 6f); // low rumble
            buf[i] = body * Math.Min(1f, t / 0.0015f);
        }

        // Generous reverb of a hollow room.
        var d1 = 4851;
        var d2 = 11907;
        // Runs backwards, so both taps read dry samples: echoes at 0.11s (4851) and 0.27s (11907).
        // Starting at d2 means samples before 0.27s get no echo at all.
        for (var i = buf.Length - 1; i >= d2; i--)
            buf[i] += buf[i - d1] * 0.30f + buf[i - d2] * 0.15f;

        FadeOut(buf, 0.3f);
        Normalize(buf, 0.97f);
        return buf;
    }

    /// <summary>Heavy hit built on the bang: a deep detonation thump layered with a metal
    /// creak - "BAM!" followed by something giving under weight.</summary>
    public static float[] GenJumpHit(int seed)
    {
        const float dur = 2.4f;
        var n = (int)(dur * SampleRate);
        var buf = new float[n];
        // The bang is 1.8s and this buffer is 2.4s, hence the bounds check below.
        var bang = GenBang(seed); // reuse the detonation we already have (1.8s)

        // Creak: a narrow noise band gliding down.
        var creak = Noise(n, seed + 9);
        BandPass(creak, i =>
        {
            var tt = i / (float)SampleRate;
            return 3200f * (0.5f + 0.5f * (float)Math.Exp(-tt * 2.5f)) + 160f * (float)Math.Sin(9f * TwoPi * tt);
        }, 9f);

        var drop = Noise(n, seed + 10);
        BandPass(drop, i => 2100f + 120f * (float)Math.Sin(7f * TwoPi * i / SampleRate + 1f), 11f);

        double phase = 0;
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)SampleRate;
            var env = Math.Min(1f, t / 0.01f) * (float)Math.Exp(-t * 1.6f);
            // Glides from 55Hz down to 24.75Hz over 1.2s, then holds.
            phase += TwoPi * (55f * (1f - 0.55f * Math.Min(1f, t / 1.2f))) / SampleRate; // falling wood thud
            var sample = (i < bang.Length ? 0.8f * bang[i] : 0f)
                         + 2.2f * env * (creak[i] + 0.8f * drop[i])
                         + 0.7f * (float)Math.Sin(phase) * (float)Math.Exp(-t * 1.3f);
            buf[i] = sample;
        }

        LowPass(buf, 7000f);
        FadeOut(buf, 0.5f);
        Normalize(buf, 0.98f);
        return buf;
    }

    /// <summary>Low presence/arrival rumble - movement toward the player.</summary>
    public static float[] GenPresence(int seed)
    {
        const float dur = 2.2f;
        var n = (int)(dur * SampleRate);
        var noise = Noise(n, seed);
        // Centre rises quadratically from 180Hz to 880Hz.
        BandPass(noise, i => 180f + 700f * (float)Math.Pow(i / (float)n, 2), 2.5f);

        double phase = 0;
        for (var i = 0; i < n; i++)
        {
            var p = i / (float)n;
            // Slow p^1.8 build, then a drop to zero over the last 12%.
            var env = (float)Math.Pow(p, 1.8) * Math.Min(1f, (1 - p) / 0.12f);
            phase += TwoPi * (40f + 25f * p) / SampleRate;
            noise[i] = env * (noise[i] * 2.5f + 0.6f * (float)Math.Sin(phase));
        }

        Normalize(noise, 0.8f);
        return noise;
    }

    /// <summary>Scrape / drag - something being dragged, slightly granular.</summary>
    public static float[] GenScrape(int seed)
    {
        const float dur = 3f;
        var n = (int)(dur * SampleRate);
        var buf = Noise(n, seed);
        var rng = new System.Random(seed + 3);
        BandPass(buf, i => 850f - 450f * i / n, 6f);

        // Granular grain gain
        var gain = 0f;
        for (var i = 0; i < n; i++)
        {
            // A new grain gain every 400 samples (about 9ms). i = 0 sets it before first use.
            if (i % 400 == 0) gain = 0.4f + 0.6f * (float)rng.NextDouble();
            var p = i / (float)n;
            var env = Math.Min(1f, p / 0.15f) * Math.Min(1f, (1 - p) / 0.3f);
            buf[i] *= env * gain;
        }

        LowPass(buf, 1800f);
        // 20ms (882 samples) smooths the stepped grain gain at both ends.
        FadeEdges(buf, 0.02f);
        Normalize(buf, 0.75f);
        return buf;
    }

    /// <summary>Raw sample buffers produced by <see cref="GenerateAll"/>.</summary>
    public class Raw
    {
        public float[] Drone;
        public float[] Tension;
        public float[] Heartbeat;
        public float[] Presence;
        public float[][] Stings;
        public float[][] Events;
        public float[][] StepsSlow;
        public float[][] StepsRush;
        public float[][] Breaths;
        public float[][] Whispers;
        public float[][] Bangs;
        public float[][] JumpHits;
        public List<CustomSounds.RawClip> Custom;
    }
}
