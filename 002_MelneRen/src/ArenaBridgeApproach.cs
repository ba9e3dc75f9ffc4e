/*
 * Pure helpers that narrow a bridge opening to a walkable width and decide whether a body stays
 * committed to a crossing.
 */
using System;

internal static class ArenaBridgeApproach
{
    // A walking body crosses the invisible board slightly ahead of its visible toes.
    internal static float WalkingWidth(float openingHalfWidth, float overhang, float skin)
    {
        if (float.IsNaN(openingHalfWidth) || float.IsInfinity(openingHalfWidth) ||
            float.IsNaN(overhang) || float.IsInfinity(overhang) ||
            float.IsNaN(skin) || float.IsInfinity(skin)) return .025f;
        // Any non-finite input, or a result below .025, yields .025, and negative overhang or skin
        // counts as zero; 2.75, .3 and .1 give 2.2.
        return Math.Max(.025f, openingHalfWidth - Math.Max(0, overhang) - Math.Max(0, skin) - .15f);
    }

    internal static bool Retain(bool committed, bool large, float x, float releaseDistance)
    {
        // True only for a committed, non-large body strictly inside the release distance.
        return committed && !large && Math.Abs(x) < releaseDistance;
    }
}
