/*
 * Pure float helpers that clamp headbutt speed, accuracy, lead time and impact inputs into
 * bounded, finite values, falling back to neutral results when an input is NaN or infinite.
 */
using System;

namespace Tabs.PersistentHealth.Mod
{
    internal static class HeadbuttMotionPolicy
    {
        internal static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Speed falls back to 1 and has a floor of 0.01, and positiveSpeed only counts when curve
        /// is above zero. For example, (2, 1.5, 0.5) gives 3, (2, 1.5, 0) gives 2, and a NaN speed
        /// gives 1.
        /// </summary>
        internal static float Playback(float speed, float positiveSpeed, float curve)
        {
            float scalar = Math.Max(0.01f, Finite(speed) ? speed : 1f);
            if (!(curve > 0f))
                return scalar;

            return scalar * Math.Max(0.01f, Finite(positiveSpeed) ? positiveSpeed : 1f);
        }

        /// <summary>
        /// Returns the current playback rate relative to the authored one. A current rate of 3
        /// against an authored rate of 1.5 gives 2.
        /// </summary>
        internal static float ForceScale(
            float speed, float positiveSpeed,
            float authoredSpeed, float authoredPositiveSpeed, float curve)
        {
            float authored = Playback(authoredSpeed, authoredPositiveSpeed, curve);
            return Playback(speed, positiveSpeed, curve) / authored;
        }

        internal static float Accuracy(float value)
        {
            if (!Finite(value)) return 1f;
            // Clamps to the range 0 to 100 and then scales, so 50 gives 0.5 and 150 gives 1.
            return Math.Max(0f, Math.Min(100f, value)) * 0.01f;
        }

        internal static float LeadTime(float distance, float approachSpeed)
        {
            // Approach speed has a floor of 4, and the result is clamped to the range 0 to 0.2. A
            // distance of 0.4 at speed 10 gives 0.04, while a distance of 1 at speed 2 would give
            // 0.25 and is capped at 0.2.
            return Math.Max(0f, Math.Min(0.2f, distance / Math.Max(4f, approachSpeed)));
        }

        internal static float ImpactScale(float mass, float massMultiplier)
        {
            if (!Finite(mass) || !Finite(massMultiplier) || mass <= 0f || massMultiplier <= 1f)
                return 1f;

            // Mass 10 with multiplier 2 gives 20 / (5 + 10), which is about 1.33.
            return (mass + 10f) / (mass / massMultiplier + 10f);
        }
    }
}
