/*
 * Drop curve for a landing unit: Height falls from drop to 0 quadratically until LandTime, then
 * makes a small decaying sine bounce until EndTime. Squash compresses the unit by up to 7.5%
 * during that bounce and eases back to 1.
 */
using System;
using Landfall.TABS;
using UnityEngine;

internal static class ArenaDeploymentMotion
{
    internal const float LandTime = .18f;
    internal const float EndTime = .38f;

    internal static float Height(float t, float drop)
    {
        if (t <= 0) return drop;
        if (t < LandTime) { float a = t / LandTime; return drop * (1 - a * a); }
        if (t >= EndTime) return 0;
        float bounce = (t - LandTime) / (EndTime - LandTime);
        return (float)Math.Sin(bounce * Math.PI) * .1f * (1 - bounce);
    }

    internal static float Squash(float t)
    {
        if (t < LandTime || t >= EndTime) return 1;
        float a = (t - LandTime) / (EndTime - LandTime);
        return 1 - .075f * (1 - a) * (1 - a);
    }
}
