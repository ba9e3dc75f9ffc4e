/*
 * Runs a whirlpool's timeline: an optional deployment delay, an active window that deals damage
 * ticks, then a fade-out of Duration minus ActiveEnd seconds. Advance moves the clock forward and
 * returns how many ticks fell in that step, computed from a cumulative tick count rather than a
 * running timer. VisualTime maps the real clock onto a fixed 8-second animation so that Opacity
 * and VisualScale fade and grow the effect the same way whatever the delay or active length.
 */
using System;

/// <summary>Tracks whirlpool lifecycle: warmup, active, and finished phases.</summary>
internal sealed class ArenaWhirlpoolClock
{
    internal const float Radius = 3.3f;
    internal const float DamagePerTick = 20f;
    internal const float TickInterval = 0.5f;
    internal const double Warmup = 1.1;
    internal const double ActiveEnd = 6.2;
    internal const double Duration = 8.0;

    internal readonly float Damage;
    internal readonly float Speed;
    internal readonly double ActiveSeconds;
    internal readonly double TickSeconds;
    internal readonly double DeploymentDelay;
    private double elapsed;

    internal double Elapsed => elapsed;
    internal bool Waiting => elapsed < DeploymentDelay;
    /// <summary>
    /// A zero delay reports full progress at once.
    /// </summary>
    internal float Progress => DeploymentDelay <= 0 ? 1f : (float)Math.Min(1.0, elapsed / DeploymentDelay);
    private double End => DeploymentDelay + ActiveSeconds;
    private double Lifetime => End + (Duration - ActiveEnd);
    internal bool Active => elapsed >= DeploymentDelay && elapsed < End;
    internal bool Finished => elapsed >= Lifetime;

    internal ArenaWhirlpoolClock(float damageMultiplier, float attackSpeedMultiplier, float deploymentDelay = 1.1f,
        float? damage = null, float? interval = null, float? duration = null)
    {
        // Non-finite multipliers count as 1 and others clamp to 0..1000; a speed of 0 makes ticks
        // infinitely far apart, so no damage is dealt.
        Damage = damage ?? DamagePerTick * Multiplier(damageMultiplier);
        Speed = Multiplier(attackSpeedMultiplier);
        TickSeconds = interval ?? (Speed > 0 ? (double)TickInterval / Speed : double.PositiveInfinity);
        ActiveSeconds = duration ?? ActiveEnd - Warmup;
        // NaN, infinite or negative delays fall back to Warmup.
        DeploymentDelay = ArenaSpellPlacementRules.Finite(deploymentDelay) && deploymentDelay >= 0
            ? deploymentDelay : Warmup;
    }

    private static float Multiplier(float value)
    {
        if (!ArenaSpellPlacementRules.Finite(value))
            return 1f;
        return Math.Max(0f, Math.Min(1000f, value));
    }

    /// <summary>
    /// Cumulative ticks up to time, with the first tick at activation. Defaults give End 6.2 and
    /// TickSeconds 0.5: Total(1.1) is 1 and Total(6.2) is 1 + floor(5.0999999 / 0.5) = 11. The
    /// epsilons count ticks landing exactly on a boundary and exclude one at End.
    /// </summary>
    private long Total(double time)
    {
        if (double.IsInfinity(TickSeconds) || ActiveSeconds <= 0 || time + 1e-7 < DeploymentDelay)
            return 0L;
        double work = Math.Max(0.0, Math.Min(time, End - 1e-7) - DeploymentDelay);
        return 1L + (long)Math.Floor(work / TickSeconds + 1e-7);
    }

    internal int Advance(float seconds)
    {
        if (!(seconds > 0f) || !ArenaSpellPlacementRules.Finite(seconds) || Finished)
            return 0;
        // Elapsed is clamped to Lifetime, so the difference counts each tick once even when a
        // large step overshoots.
        long before = elapsed == 0 ? 0L : Total(elapsed);
        elapsed = Math.Min(Lifetime, elapsed + seconds);
        return (int)(Total(elapsed) - before);
    }

    internal double VisualTime(float interpolation = 0f)
    {
        double time = elapsed + (ArenaSpellPlacementRules.Finite(interpolation)
            ? Math.Max(0f, interpolation) : 0f);
        // With delay 2.2, a real time of 1.1 maps to 0.55 of the warmup animation.
        if (DeploymentDelay > 0 && time < DeploymentDelay)
            return time / DeploymentDelay * Warmup;
        double work = Math.Max(0.0, time - DeploymentDelay);
        // The active window is stretched to fill Warmup..ActiveEnd, and the fade runs in real
        // seconds, capped at Duration.
        return Math.Min(Duration, work < ActiveSeconds
            ? Warmup + work / Math.Max(0.001, ActiveSeconds) * (ActiveEnd - Warmup)
            : ActiveEnd + work - ActiveSeconds);
    }

    private static float Smooth(double p)
    {
        p = Math.Max(0.0, Math.Min(1.0, p));
        return (float)(p * p * (3.0 - 2.0 * p));
    }

    internal static float Opacity(double time)
    {
        // Smoothstep fade-in over 0..1.1, fade-out over 6.2..8.0.
        return Smooth(time / Warmup) * (1f - Smooth((time - ActiveEnd) / (Duration - ActiveEnd)));
    }

    internal static float VisualScale(double time)
    {
        return time < Warmup
            ? 0.12f + 0.88f * Smooth(time / Warmup)
            : 1f + 0.12f * Smooth((time - ActiveEnd) / (Duration - ActiveEnd));
    }
}
