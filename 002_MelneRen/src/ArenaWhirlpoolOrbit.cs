/*
 * Gives the motion of units caught in a whirlpool: Strength turns a percentage into a factor, Ring
 * sets the innermost radius, Close shrinks a held radius toward it over time, and Velocity blends
 * a tangential swirl with a clamped radial pull toward the entry radius.
 */
using System;

/// <summary>Computes whirlpool orbit strength, angular pull, and entry velocity.</summary>
internal static class ArenaWhirlpoolOrbit
{
    internal const float DefaultPull = 100f;
    internal const float DefenderPull = 0.6f;
    internal const float Inflow = 1.4f;
    internal const float Grip = 18f;
    internal const float Acceleration = 60f;
    internal const float Rim = 1.5f;

    internal static float Strength(float percent)
    {
        return Math.Max(0f, percent) / DefaultPull;
    }

    internal static float Ring(float poolRadius)
    {
        // A pool of radius 3.3 gives a ring of 0.825, never below 0.6.
        return Math.Max(DefenderPull, poolRadius * 0.25f);
    }

    internal static float Close(float held, float poolRadius, float strength, float seconds)
    {
        float ring = Ring(poolRadius);
        // Closes at 1.4 × strength units per second, never past the ring.
        return held <= ring ? held : Math.Max(ring, held - Inflow * strength * seconds);
    }

    internal static void Velocity(float x, float z, float entryRadius, int identity, out float vx, out float vz)
    {
        Velocity(x, z, entryRadius, identity, 1f, out vx, out vz);
    }

    internal static void Velocity(float x, float z, float entryRadius, int identity, float strength, out float vx, out float vz)
    {
        float radius = (float)Math.Sqrt(x * x + z * z);
        float outX;
        float outZ;
        if (radius > 0.001f)
        {
            outX = x / radius;
            outZ = z / radius;
        }
        else
        {
            // At the centre there is no outward direction, so one is derived from identity to give
            // different units different angles.
            double angle = identity * 2.39996322972865332;
            outX = (float)Math.Cos(angle);
            outZ = (float)Math.Sin(angle);
        }
        float ring = Math.Max(DefenderPull, entryRadius);
        float tangent = Math.Min(6.5f, Math.Max(2.5f, ring * 2.5f));
        float reach = 4f * Math.Max(1f, strength);
        // With ring 1, radius 3 and strength 1, the pull (1 − 3) × 3.5 = −7 clamps to −4, inward.
        float radial = Math.Max(-reach, Math.Min(reach, (ring - radius) * 3.5f));
        // (outZ, −outX) is the outward direction turned a quarter, giving the swirl.
        vx = outZ * tangent + outX * radial;
        vz = -outX * tangent + outZ * radial;
    }
}
