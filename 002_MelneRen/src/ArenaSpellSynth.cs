/*
 * Builds sound effects as raw mono sample arrays at 44100 samples per second, with one method per
 * effect that takes a length in seconds. Each effect mixes tones and Gaussian noise, shapes them
 * with the shared band filter, envelopes and tanh saturation, and then scales the whole buffer to
 * a fixed peak. Each effect seeds its own System.Random with a fixed value, so the same length
 * gives the same samples. Noise, spark and flare calls draw from that one generator in turn, so
 * changing their order changes the sound.
 */
using System;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using Object = UnityEngine.Object;
internal static class ArenaSpellSynth
{
    internal const int Rate = 44100;
    // The falling bomb's whistle, dropping in pitch under a rising crack.
    internal static float[] BombFall(float seconds)
    {
        int n = (int)(seconds * Rate);
        var random = new System.Random(4041);
        float[] crack = Band(Noise(n, random), 250f, 3000f);
        var x = new float[n];
        double phase = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate, u = t / seconds;
            // Pitch glides exponentially from 2300 Hz at u = 0 to 2300 × 2.6/9.2 = 650 Hz at u =
            // 1, with a small ±1.2% wobble.
            float f = 2300f * Mathf.Pow(2.6f / 9.2f, u) * (1f + 0.012f * Mathf.Sin(34.55752f * t));
            phase += 2 * Math.PI * f / Rate;
            // A fundamental plus a slightly detuned second harmonic, whose level rises from 0.15
            // to 1 along u^1.8.
            float body = (float)(Math.Sin(phase) + 0.3 * Math.Sin(phase * 2.003))
                         * (0.15f + 0.85f * Mathf.Pow(u, 1.8f));
            // The crack fades in late along u^2.2. The envelope ramps in over 0.25 s and out over
            // the last 0.04 s.
            x[i] = (body * 0.6f + crack[i] * Mathf.Pow(u, 2.2f) * 0.7f) * Env(i, n, 0.25f, 0.04f);
        }
        return Peak(x, Amp);
    }
    // The burn: hissy noise and popcorn pops, a flare of hiss as it lights and ticks that quicken as it burns down.
    internal static float[] BombFuse(float seconds)
    {
        int n = (int)(seconds * Rate);
        var random = new System.Random(4042);
        float[] hiss = Band(Noise(n, random), 2500f, 8000f),
                hisshigh = Band(Noise(n, random), 1000f, 6000f);
        var x = new float[n];
        // Spark density climbs from 15 to 90 pops a second over the burn, and the pops are
        // band-limited before mixing.
        Sparks(x, seconds, random, u => 15f + 75f * Mathf.Pow(u, 1.5f), 1f);
        x = Band(x, 1800f, 8000f);
        // The flare lasts at most Rate / 5 = 8820 samples (0.2 s) and decays as e^(-14t), down to
        // about a quarter of its level by 0.1 s.
        float[] flare = Band(Noise(Math.Min(n, Rate / 5), random), 1500f, 8000f);
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate, u = t / seconds;
            // The base hiss rises from 0.35 to 0.8. The high hiss stays silent until u = 0.85 and
            // then grows quadratically to full.
            x[i] = hiss[i] * (0.35f + 0.45f * u)
                   + x[i] * 0.9f
                   + hisshigh[i] * Mathf.Pow(Mathf.Clamp01((u - 0.85f) / 0.15f), 2f) * 0.8f;
            if (i < flare.Length) x[i] += flare[i] * Mathf.Exp(-t * 14f) * 0.9f;
        }
        // Each tick is 529 samples of a Hann-windowed 2600 Hz tone. Gaps start at the smaller of
        // 0.35 s and 20% of the length, then shrink by 14% each time down to 0.05 s; for 3 s they
        // run 0.35, 0.301, 0.259 and so on.
        int tick = (int)(0.012 * Rate);
        double at = 0.08, gap = Math.Min(0.35, seconds * 0.2);
        while (at < seconds - 0.05)
        {
            int start = (int)(at * Rate);
            float gain = 0.35f + 0.4f * (float)(at / seconds);
            for (int t = 0; t < tick && start + t < n; t++)
                x[start + t] += Mathf.Sin(2 * Mathf.PI * 2600f * t / Rate)
                                * (0.5f - 0.5f * Mathf.Cos(2 * Mathf.PI * t / (tick - 1))) * gain;
            at += gap;
            gap = Math.Max(0.05, gap * 0.86);
        }
        // Soft maps ±1 exactly to ±1 and rounds off anything louder.
        for (int i = 0; i < n; i++) x[i] = Soft(x[i], 1.3f);
        return Peak(x, Amp);
    }
    // Electrocute's crackle over a buzzing sizzle, the sparks at a steady fifty a second.
    internal static float[] Electrocute(float seconds)
    {
        int n = (int)(seconds * Rate);
        var random = new System.Random(3033);
        var sparks = new float[n];
        Sparks(sparks, seconds, random, u => 50f, 0.6f);
        sparks = Band(sparks, 1200f, 8000f);
        var sizzle = new float[n];
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float phase = 2 * Mathf.PI * 95 * t;
            float saw = 0;
            // Odd harmonics 1 to 13 of 95 Hz, each weighted by 1/k.
            for (int k = 1; k < 14; k += 2) saw += Mathf.Sin(phase * k) / k;
            // The 23 Hz sign gate switches the buzz between 1.0 and 0.4 of its level.
            sizzle[i] = saw * 0.8f * (0.7f + 0.3f * Mathf.Sign(Mathf.Sin(2 * Mathf.PI * 23f * t)))
                        * Env(i, n, 0.01f, 0.2f);
        }
        sizzle = Band(sizzle, 60f, 3500f);
        var x = new float[n];
        for (int i = 0; i < n; i++) x[i] = Soft(sizzle[i] + sparks[i] * 0.4f, 1.6f);
        return Peak(x, Amp);
    }

    // The beam's rising hum under a run of beeps that quicken toward the end, closed by one higher, longer beep.
    internal static float[] OrbitalCharge(float seconds)
    {
        int n = (int)(seconds * Rate);
        var hum = new float[n];
        double phase = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate, u = t / seconds;
            // Pitch climbs from 260 Hz to 260 × 75/13 = 1500 Hz.
            float f = 260f * Mathf.Pow(75f / 13f, u);
            phase += 2 * Math.PI * f / Rate;
            float saw = 0;
            // These harmonics are built on half the running phase, so they sit an octave below the
            // main tone.
            for (int k = 1; k <= 5; k++) saw += (float)Math.Sin(phase * 0.5 * k) / k;
            // The main tone carries a 6 Hz vibrato of ±0.4%. Its loudness goes from about 0.05 at
            // the start to 1 at the end.
            hum[i] = ((float)Math.Sin(phase * (1 + 0.004 * Math.Sin(2 * Math.PI * 6 * t))) + 0.25f * saw * 0.6f)
                     * Mathf.Pow(0.15f + 0.85f * u, 1.6f);
        }
        hum = Band(hum, 120f, 6000f);
        var x = new float[n];
        // Adds a Hann-windowed sine into x. The start check skips negative positions, which the
        // closing beep reaches when seconds is under 0.12.
        void Beep(double at, float freq, float length, float gain)
        {
            int start = (int)(at * Rate), len = (int)(length * Rate);
            for (int t = 0; t < len && start + t < n; t++)
                if (start + t >= 0)
                    x[start + t] += Mathf.Sin(2 * Mathf.PI * freq * t / Rate)
                                    * (0.5f - 0.5f * Mathf.Cos(2 * Mathf.PI * t / (len - 1))) * gain;
        }
        // This must run before any Beep, because it overwrites x rather than adding to it.
        for (int i = 0; i < n; i++) x[i] = hum[i] * 0.45f;
        // Beeps start at 0.05 s with a 0.36 s gap that shrinks by 18% each time down to 0.07 s.
        // They stop before the last 0.12 s, which the closing beep fills.
        double at1 = 0.05, gap = 0.36;
        while (at1 < seconds - 0.12)
        {
            Beep(at1, 1850f, 0.045f, 0.5f);
            at1 += gap;
            gap = Math.Max(0.07, gap * 0.82);
        }
        Beep(seconds - 0.12, 2100f, 0.12f, 0.55f);
        return Peak(x, SpellPeak);
    }

    /// <summary>
    /// Box–Muller: each pair of uniforms yields two standard Gaussian samples. Using 1 − NextDouble
    /// keeps u1 in (0, 1], so the log stays finite. When n is odd, the last sine value is dropped.
    /// </summary>
    private static float[] Noise(int n, System.Random random)
    {
        var noise = new float[n];
        for (int i = 0; i < n; i += 2)
        {
            double u1 = 1 - random.NextDouble(), u2 = random.NextDouble();
            double r = Math.Sqrt(-2 * Math.Log(u1));
            noise[i] = (float)(r * Math.Cos(2 * Math.PI * u2));
            if (i + 1 < n) noise[i + 1] = (float)(r * Math.Sin(2 * Math.PI * u2));
        }
        return noise;
    }
    internal const float Amp = 0.54f;
    internal const float SpellPeak = 0.64f;

    /// <summary>A biquad low- or high-pass, the coefficients from the RBJ cookbook.</summary>
    private sealed class Biquad
    {
        /// <summary>
        /// The coefficients are stored already divided by a0, so Run needs no division.
        /// </summary>
        private readonly float b0, b1, b2, a1, a2;
        /// <summary>
        /// This history makes each instance fit for only one signal stream.
        /// </summary>
        private float x1, x2, y1, y2;
        private Biquad(float b0, float b1, float b2, float a0, float a1, float a2)
        { this.b0 = b0 / a0; this.b1 = b1 / a0; this.b2 = b2 / a0; this.a1 = a1 / a0; this.a2 = a2 / a0; }
        internal static Biquad Low(float f, float q = 0.707f)
        { var w = 2 * Mathf.PI * f / Rate; float c = Mathf.Cos(w), s = Mathf.Sin(w) / (2 * q);
          return new Biquad((1 - c) / 2, 1 - c, (1 - c) / 2, 1 + s, -2 * c, 1 - s); }
        internal static Biquad High(float f, float q = 0.707f)
        { var w = 2 * Mathf.PI * f / Rate; float c = Mathf.Cos(w), s = Mathf.Sin(w) / (2 * q);
          return new Biquad((1 + c) / 2, -(1 + c), (1 + c) / 2, 1 + s, -2 * c, 1 - s); }
        internal float Run(float x)
        {
            var y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
            x2 = x1; x1 = x; y2 = y1; y1 = y;
            return y;
        }
    }
    private static float[] Band(float[] x, float low, float high)
    {
        // Two high-pass stages in series, and two low-pass ones, give steeper edges. Each stage
        // needs its own instance because each holds state. A bound of zero or less skips that
        // side.
        var lowFilter = low > 0 ? Biquad.High(low) : null; var lowStage = low > 0 ? Biquad.High(low) : null;
        var highFilter = high > 0 ? Biquad.Low(high) : null; var highStage = high > 0 ? Biquad.Low(high) : null;
        var y = new float[x.Length];
        for (int i = 0; i < x.Length; i++)
        {
            float v = x[i];
            if (lowFilter != null) v = lowStage.Run(lowFilter.Run(v));
            if (highFilter != null) v = highStage.Run(highFilter.Run(v));
            y[i] = v;
        }
        return y;
    }
    /// <summary>One gain for the whole sound, never a per-sample clip.</summary>
    private static float[] Peak(float[] x, float peak)
    {
        // Scales the buffer in place and returns the same array. An all-zero buffer comes back
        // unchanged.
        float top = 0;
        foreach (var v in x) top = Math.Max(top, Math.Abs(v));
        if (top > 0)
            for (int i = 0; i < x.Length; i++) x[i] *= peak / top;
        return x;
    }
    private static float Soft(float x, float drive) => (float)(Math.Tanh(x * drive) / Math.Tanh(drive));
    private static float Env(int i, int n, float attack, float release)
    {
        // The attack is a square-law ramp: with 0.25 s (11025 samples), sample 5512 gets about
        // 0.25. The release fades over the last r samples along left^1.5.
        float a = attack * Rate, r = release * Rate, k = 1;
        if (a > 0 && i < a) k *= (i / a) * (i / a);
        if (r > 0 && i > n - r) { float left = (n - i) / r; k *= (float)Math.Pow(Math.Max(0, left), 1.5); }
        return k;
    }
    /// <summary>Poisson-spaced decaying pops, like a fire. <paramref name="rate"/> gives the pops per second
    /// at each point of the sound's life, from 0 to 1.</summary>
    private static void Sparks(float[] x, float seconds, System.Random random,
        System.Func<float, float> rate, float gain)
    {
        // Gaps are exponential draws with mean 1/rate, which gives Poisson timing. The rate is
        // read at the current position and held at 1 or more, so each gap stays finite.
        for (double at = 0; at < seconds - 0.01;
             at += -Math.Log(1 - random.NextDouble()) / Math.Max(1, rate((float)(at / seconds))))
        {
            // Each pop lasts 1 to 4 ms (44 to 176 samples) at 0.4 to 1.2 times the gain and decays
            // linearly. Pops are cut off at the buffer's end.
            int len = (int)((0.001 + random.NextDouble() * 0.003) * Rate);
            int start = (int)(at * Rate);
            float amp = (float)(0.4 + random.NextDouble() * 0.8) * gain;
            for (int t = 0; t < len && start + t < x.Length; t++)
            {
                double u1 = 1 - random.NextDouble(), u2 = random.NextDouble();
                float noise = (float)(Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2));
                x[start + t] += noise * (1 - (float)t / len) * amp;
            }
        }
    }
}
