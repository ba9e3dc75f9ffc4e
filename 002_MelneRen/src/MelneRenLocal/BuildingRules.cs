/*
 * Pure helpers for building decay: finite checks, rate clamping and parsing, and turning a rate
 * and a duration into health lost.
 */
using System;
using System.Globalization;

namespace MelneRenLocal
{
    internal static class BuildingRules
    {
        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        internal static float Normalize(float value, DecayMode mode)
        {
            if (!Finite(value) || value < 0) return 0f;
            return mode == DecayMode.Damaging ? Math.Min(100f, value) : value;
        }
        internal static bool TryRate(string text, DecayMode mode, out float rate)
        {
            // The invariant culture is tried first, so "2.5" always parses. "2,5" fails there and
            // is retried with the current culture.
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out rate) &&
                !float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out rate)) return false;
            return Finite(rate) && rate >= 0f && (mode != DecayMode.Damaging || rate <= 100f);
        }
        internal static float HealthAfter(float health, float maxHealth, float rate, DecayMode mode, float seconds)
        {
            // Invalid or nonpositive inputs return health unchanged, and the result never drops
            // below zero.
            if (!Finite(health) || !Finite(maxHealth) || !Finite(seconds) || health <= 0f || maxHealth <= 0f || seconds <= 0f) return health;
            return (float)Math.Max(0d, health - Loss(maxHealth, rate, mode, seconds));
        }
        internal static double Loss(float maxHealth, float rate, DecayMode mode, float seconds)
        {
            if (!Finite(maxHealth) || maxHealth <= 0f || !Finite(seconds) || seconds <= 0f) return 0d;
            double percent = Normalize(rate, mode);
            // Damaging rates are percent of max health per second: max 200, rate 5 and 2 seconds
            // lose 20. In other modes the rate is health per second.
            if (mode == DecayMode.Damaging) percent *= maxHealth / 100d;
            return percent * seconds;
        }
        internal static bool Eligible(bool building, bool alive, bool enemy, bool sample, bool roofGuard, bool pooled)
        {
            return building && alive && enemy && !sample && !roofGuard && !pooled;
        }
    }
}
