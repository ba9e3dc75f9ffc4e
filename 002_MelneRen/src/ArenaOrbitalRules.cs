/*
 * Holds the orbital strike's tuning constants and a circle test, and ArenaOrbitalClock turns frame
 * time into pulse counts. With the defaults, pulses fall every 0.4 after a 2.5 delay, so the beam
 * ends at 2.5 + 0.4×8 = 5.7. The lifetime then ends at 5.7 + 0.6 + 9 + 0.67 = 15.97.
 */
using System;

static class ArenaOrbitalRules
{
    internal const float Damage = 60f, Interval = 0.4f, Radius = 3f, SlowPercent = 80f;
    internal const float StrikeDelay = 2.5f;
    internal const int Pulses = 8; internal const float BurnDamage = 200f, BurnSeconds = 4f;
    internal const double LaserOn = 0.36666666666666664;
    internal const double Drop = .1, Fade = .6, StainSeconds = 9, StainFade = .67;
    internal const int Cost = 600;
    /// <summary>
    /// Takes coordinates relative to the centre and compares squares to avoid a square root. Points
    /// on the boundary count as inside.
    /// </summary>
    internal static bool Inside(float x, float z, float radius)
    { return x * x + z * z <= radius * radius; }
}

/// <summary>Pure beam/pulse timing.</summary>
sealed class ArenaOrbitalClock
{
    internal readonly double Delay, Interval;
    internal readonly int Pulses;
    internal double Elapsed { get; private set; }
    internal int Delivered { get; private set; }
    internal double Active { get { return Interval * Pulses; } }
    internal double BeamEnd { get { return Delay + Active; } }
    internal double Lifetime { get { return BeamEnd + ArenaOrbitalRules.Fade + ArenaOrbitalRules.StainSeconds + ArenaOrbitalRules.StainFade; } }
    internal bool Firing { get { return Elapsed >= Delay && Elapsed <= BeamEnd; } }
    internal bool Finished { get { return Elapsed >= Lifetime; } }

    /// <summary>
    /// Throws unless interval is finite and at least 0.02 and pulses is between 1 and 300. A NaN or
    /// infinite delay falls back to StrikeDelay; any other delay is clamped to 0..300.
    /// </summary>
    internal ArenaOrbitalClock(float delay, float interval, int pulses)
    {
        if (float.IsNaN(interval) || float.IsInfinity(interval) || interval < .02f
            || pulses < 1 || pulses > 300) throw new ArgumentOutOfRangeException("interval");
        Delay = float.IsNaN(delay) || float.IsInfinity(delay) ? ArenaOrbitalRules.StrikeDelay : Math.Max(0, Math.Min(300, delay));
        Interval = interval; Pulses = pulses;
    }

    /// <summary>Returns the number of pulses whose scheduled time was newly crossed.</summary>
    internal int Advance(float dt)
    {
        if (!(dt > 0) || float.IsNaN(dt) || float.IsInfinity(dt) || Finished) return 0;
        Elapsed = Math.Min(Lifetime, Elapsed + dt);
        // The first pulse comes one Interval after Delay, and the last comes at BeamEnd. The 1e-6
        // lets a pulse falling exactly on a boundary count despite rounding. For example, elapsed
        // 3.3 with delay 2.5 and interval 0.4 gives 2 pulses, and a large dt can return several
        // pulses at once.
        int total = Elapsed < Delay ? 0 : Math.Min(Pulses, (int)Math.Floor((Elapsed - Delay + 1e-6) / Interval));
        int delta = total - Delivered; Delivered = total; return delta;
    }
}
