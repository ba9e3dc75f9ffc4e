/*
 * Decides whether the weapon whose DatabaseID is held in Slingshot spreads a multi-shot volley
 * over time, and computes the gap between its shots.
 */
using System;
using Landfall.TABS;
namespace Tabs.PersistentHealth.Mod
{
    internal static class WeaponVolleyTiming
    {
        internal static readonly DatabaseID Slingshot = new DatabaseID(1739210401, 108);
        internal static bool ShouldStagger(DatabaseID id,
            bool randomCooldown, int shots, int projectilesPerFrame, float shotDelay)
        {
            return id == Slingshot && randomCooldown && shots > 1
                && (projectilesPerFrame <= 0 || !(shotDelay > 0));
        }
        internal static float Gap(float cooldown, float attackSpeed, int shots, float sample)
        {
            if (shots < 2) return 0f;
            if (!Finite(cooldown) || cooldown < 0) cooldown = 0f;
            if (!Finite(attackSpeed) || attackSpeed <= 0) attackSpeed = 1f;
            if (!Finite(sample)) sample = 0.5f;
            sample = Math.Max(0f, Math.Min(1f, sample));
            // Example: cooldown 2, sample 0.5, shots 3 and attack speed 1 give 2 × 0.625 / 2 =
            // 0.625.
            double value = (double)cooldown * (0.45f + 0.35f * sample) / (shots - 1) / attackSpeed;
            // The 0.001 floor keeps a zero cooldown from producing a zero gap.
            return (float)Math.Max(0.001, Math.Min(float.MaxValue, value));
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
