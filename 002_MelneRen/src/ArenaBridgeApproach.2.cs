/*
 * Small numeric helpers for the bridge approach: a clamped walking width and a test for keeping a
 * committed run.
 */
using System;

internal static class ArenaBridgeApproach
{
    private const float minimum = 0.025f;
    private const float walkerHalfWidth = 0.15f;

    internal static float WalkingWidth(float openingHalfWidth, float overhang, float skin)
    {
        // Any NaN or infinite input returns the 0.025 minimum instead of spreading through the
        // arithmetic.
        if (float.IsNaN(openingHalfWidth) || float.IsInfinity(openingHalfWidth) ||
            float.IsNaN(overhang) || float.IsInfinity(overhang) ||
            float.IsNaN(skin) || float.IsInfinity(skin)) return minimum;

        // Negative overhang or skin is ignored. For example, 1.0 − 0.2 − 0.05 − 0.15 gives 0.6,
        // and any result below 0.025 becomes 0.025.
        return Math.Max(minimum,
            openingHalfWidth - Math.Max(0f, overhang) - Math.Max(0f, skin) - walkerHalfWidth);
    }

    /// <summary>Small shifted bodies keep a committed run.</summary>
    internal static bool Retain(bool committed, bool large, float x, float releaseDistance) =>
        committed && !large && Math.Abs(x) < releaseDistance;
}
