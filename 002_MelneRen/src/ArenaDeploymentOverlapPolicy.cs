/*
 * PushDistance is the sum of both radii plus 0.04 minus the distance, kept between 0.08 and 0.65;
 * it is 0 for no overlap or an invalid distance. Radii 0.4 and 0.4 at distance 0.5 give a push of
 * 0.34. Progress eases out quadratically over 0.14 s.
 */
using System;

internal static class ArenaDeploymentOverlapPolicy
{
    internal const float MaximumPush = .65f;
    internal const float Duration = .14f;

    internal static float PushDistance(float distance, float placedRadius, float occupantRadius)
    {
        if (float.IsNaN(distance) || float.IsInfinity(distance) || distance < 0) return 0;
        float required = Math.Max(0, placedRadius) + Math.Max(0, occupantRadius) + .04f;
        float overlap = required - distance;
        return overlap <= 0 ? 0 : Math.Min(MaximumPush, Math.Max(.08f, overlap));
    }

    internal static float Progress(float elapsed)
    {
        var normalized = Math.Max(0, Math.Min(1, elapsed / Duration));
        return 1 - (1 - normalized) * (1 - normalized);
    }
}
