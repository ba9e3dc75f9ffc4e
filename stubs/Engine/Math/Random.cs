// Stand-in for UnityEngine's Random (engine maths): a seedable xorshift128 generator.
using System;

namespace UnityEngine;

public static class Random
{
    [Serializable]
    public struct State
    {
        internal uint s0, s1, s2, s3;
    }

    /// <summary>
    /// This generator always starts from seed 0, so every run of the host draws the same sequence.
    /// Unity seeds its generator differently at each launch, so its sequences differ between runs
    /// unless InitState is called.
    /// </summary>
    static State current = Seeded(0);

    // Starts from seed 0 so that runs of the host repeat; InitState picks another sequence.
    public static State state { get => current; set => current = value; }

    public static void InitState(int seed) => current = Seeded(seed);

    static State Seeded(int seed)
    {
        State s;
        s.s0 = (uint)seed;
        s.s1 = s.s0 * 1812433253u + 1u;
        s.s2 = s.s1 * 1812433253u + 1u;
        s.s3 = s.s2 * 1812433253u + 1u;
        return s;
    }

    static uint Next()
    {
        uint t = current.s0 ^ (current.s0 << 11);
        current.s0 = current.s1;
        current.s1 = current.s2;
        current.s2 = current.s3;
        current.s3 = current.s3 ^ (current.s3 >> 19) ^ t ^ (t >> 8);
        return current.s3;
    }

    // 0 and 1 both included.
    public static float value => (Next() & 0x7FFFFFu) / 8388607f;

    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

    public static int Range(int minInclusive, int maxExclusive)
    {
        if (minInclusive < maxExclusive) return (int)(minInclusive + Next() % (uint)((long)maxExclusive - minInclusive));
        if (minInclusive > maxExclusive) return (int)(minInclusive - Next() % (uint)((long)minInclusive - maxExclusive));
        return minInclusive;
    }

    public static Vector2 insideUnitCircle
    {
        get
        {
            float angle = value * 2f * Mathf.PI, radius = Mathf.Sqrt(value);
            return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
        }
    }

    public static Vector3 onUnitSphere
    {
        get
        {
            float z = Range(-1f, 1f), angle = value * 2f * Mathf.PI, r = Mathf.Sqrt(Math.Max(0f, 1f - z * z));
            return new Vector3(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r, z);
        }
    }

    public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Pow(value, 1.0 / 3.0);

    public static Quaternion rotation
    {
        get
        {
            float u1 = value, u2 = value * 2f * Mathf.PI, u3 = value * 2f * Mathf.PI;
            float a = Mathf.Sqrt(1f - u1), b = Mathf.Sqrt(u1);
            return new Quaternion(a * Mathf.Sin(u2), a * Mathf.Cos(u2), b * Mathf.Sin(u3), b * Mathf.Cos(u3));
        }
    }
}
