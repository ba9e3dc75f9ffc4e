// Stand-in for the StayCombatFix mod's barrel-roller death logic (reached by 002 through reflection).
using System.Collections.Generic;
using UnityEngine;

namespace StayCombatFix
{
    /// <summary>A barrel explodes once: repeats from the same barrel within a short window are blocked.</summary>
    public static class BarrelRollerDeathLogic
    {
        private const float Window = 0.25f;
        private static readonly Dictionary<Transform, float> recent = new Dictionary<Transform, float>();
        private static readonly Dictionary<Transform, string> scheduled = new Dictionary<Transform, string>();

        private static void MarkRecentBarrelExplosion(Transform barrel)
        {
            if (barrel) recent[barrel] = Time.time;
        }

        private static bool TryBlockDuplicateBarrelExplosion(Explosion explosion)
        {
            Transform barrel = explosion ? explosion.transform.root : null;
            if (!barrel) return false;
            bool duplicate = recent.TryGetValue(barrel, out float at) && Time.time - at < Window;
            if (!duplicate) MarkRecentBarrelExplosion(barrel);
            return duplicate;
        }

        private static void TryScheduleFromScope(Transform scope, string reason)
        {
            if (scope && !scheduled.ContainsKey(scope)) scheduled[scope] = reason;
        }
    }
}
