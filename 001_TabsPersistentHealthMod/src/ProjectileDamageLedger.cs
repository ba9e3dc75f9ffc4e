/*
 * Records which target ids have taken damage since Begin, so each target is hit at most once. It
 * also holds a flat blast hit back so it can be merged with the percentage hit that follows for
 * the same blast id.
 */
using System.Collections.Generic;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class ProjectileDamageLedger
    {
        private readonly HashSet<int> _damaged = new HashSet<int>();
        private readonly Dictionary<int, (int Target, float Damage)> _pending =
            new Dictionary<int, (int, float)>();

        internal void Begin()
        {
            _damaged.Clear();
            _pending.Clear();
        }

        internal bool Contains(int target)
        {
            return _damaged.Contains(target);
        }

        /// <summary>
        /// Repeat targets get false. Zero or non-finite damage still returns true but is not
        /// recorded, so a later real hit on that target can land.
        /// </summary>
        internal bool TryDamage(int target, float damage)
        {
            if (_damaged.Contains(target)) return false;
            if (FormationMember.Finite(damage) && damage != 0f) _damaged.Add(target);
            return true;
        }

        internal bool TryBlastDamage(int blast, int target, float damage,
            bool percentageDamage, bool hasPercentage, out float combined)
        {
            combined = damage;
            // With a percentage part to come, a flat hit of 10 is parked and returns false. A
            // following percentage hit of 5 on the same target then applies 15. If the target
            // differs, the parked entry is discarded and only 5 is applied.
            if (!percentageDamage && hasPercentage)
            {
                _pending[blast] = (target, damage);
                return false;
            }
            if (percentageDamage && _pending.TryGetValue(blast, out var pending))
            {
                _pending.Remove(blast);
                if (pending.Target == target) combined += pending.Damage;
            }
            return TryDamage(target, combined);
        }
    }
}
