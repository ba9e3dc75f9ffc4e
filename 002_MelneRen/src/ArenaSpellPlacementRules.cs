/*
 * Accepts a spell position only if x, y and z are all finite and it lies within ±HalfLength on x
 * and ±HalfWidth on z; y's size is unchecked.
 */
using System;

/// <summary>Validates spell placement within arena bounds.</summary>
internal static class ArenaSpellPlacementRules
{
    internal const float HalfLength = 24.741934f;
    internal const float HalfWidth = 13.211855f;

    internal static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    internal static bool Allows(float x, float y, float z)
    {
        return Finite(x) && Finite(y) && Finite(z)
            && Math.Abs(x) <= HalfLength && Math.Abs(z) <= HalfWidth;
    }
}
