/*
 * Keeps a damage-over-time effect's self-removal timer in step with its rewritten duration, and
 * stores a per-object friendly explosion damage multiplier that defaults to 1.
 */
using System;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class WeaponEffectTiming
    {
        /// <summary>
        /// Without a RemoveAfterSeconds component, the writer is returned unchanged. For example,
        /// seconds 5, effectTime 2 and duration 1.5 give a tail of 2; after a write makes
        /// effectTime 3, the timer becomes 3 × 1.5 + 2 = 6.5.
        /// </summary>
        internal static Action<float> Bind(DamageOverTimeEffect effect, Action<float> write)
        {
            var cleanup = effect.GetComponent<RemoveAfterSeconds>();
            if (cleanup == null) return write;
            // Keeps the part of the cleanup delay beyond effectTime * effectDuration fixed.
            var tail = Math.Max(0d, cleanup.seconds - (double)effect.effectTime * effect.effectDuration);
            return value =>
            {
                write(value);
                var remaining = (double)effect.effectTime * effect.effectDuration + tail;
                // Negative totals and totals too large for a float leave the timer unchanged.
                if (cleanup != null && remaining >= 0d && remaining <= float.MaxValue)
                    cleanup.seconds = (float)remaining;
            };
        }
    }
    internal sealed class WeaponExplosionDamageState : MonoBehaviour
    {
        public float friendlyMultiplier = 1f;
    }
}
