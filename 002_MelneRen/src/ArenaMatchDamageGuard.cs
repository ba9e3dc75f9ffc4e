using HarmonyLib;
using UnityEngine;

// While the match locks combat, towers in the arena scene take no damage.
[HarmonyPatch(typeof(HealthHandler), "TakeDamage")]
internal static class ArenaMatchDamageGuard
{
    /// <summary>
    /// Prefix returning false skips TakeDamage; any missing session, unlocked combat or non-tower
    /// target lets damage through.
    /// </summary>
    [HarmonyPriority(800)]
    private static bool Prefix(HealthHandler __instance)
    {
        ArenaSession session = ArenaSession.Current;
        return !MelneRen.Selected
            || !session
            || !session.MatchCombatLocked
            || !__instance
            || __instance.gameObject.scene != session.gameObject.scene
            || !__instance.GetComponentInParent<ArenaTower>();
    }
}
