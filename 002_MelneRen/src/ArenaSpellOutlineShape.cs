/*
 * Pure geometry and timing for a pulsing outline: either a full circle or two half circles joined
 * into a stadium by an offset along z.
 */
using UnityEngine;

internal static class ArenaSpellOutlineShape
{
    internal const int HalfSegments = 48;
    internal const float PulseSeconds = 2f;

    /// <summary>
    /// Pulses between 0.35 and 1.0 every PulseSeconds; for example, it is 1.0 at 0 s and 0.35 at 1
    /// s.
    /// </summary>
    internal static float Alpha(float seconds)
    {
        return (float)(0.35 + 0.325 * (1.0 + System.Math.Cos(
            seconds * System.Math.PI * 2.0 / PulseSeconds)));
    }

    internal static float Width(float radius)
    {
        return System.Math.Min(0.14f, radius * 0.22f);
    }

    /// <summary>
    /// Returns 96 points for a closed circle when distance is not positive, else 98: two half
    /// circles of 49 points each.
    /// </summary>
    internal static int Count(float distance)
    {
        return !(distance > 0f) ? HalfSegments * 2 : (HalfSegments + 1) * 2;
    }

    internal static void Point(int index, float radius, float distance,
        out float x, out float z)
    {
        double angle;
        float offset;
        if (distance <= 0f)
        {
            // Full circle, with angle stepping by pi/48 so 96 indices span 2 pi.
            angle = index * System.Math.PI / HalfSegments;
            offset = 0f;
        }
        else if (index <= HalfSegments)
        {
            angle = index * System.Math.PI / HalfSegments;
            offset = distance;
        }
        else
        {
            angle = System.Math.PI + (index - HalfSegments - 1) *
                System.Math.PI / HalfSegments;
            offset = 0f;
        }
        x = (float)System.Math.Cos(angle) * radius;
        z = offset + (float)System.Math.Sin(angle) * radius;
    }
}
