/*
 * Two prefixes share one rule. While MelneRen is selected, StopAttacksFor is cancelled on any
 * weapon handler under an ArenaTowerDefender, because returning false from a Harmony prefix skips
 * the original. In every other case the original runs.
 */
using HarmonyLib;
using UnityEngine;

// Tower defenders never have their attacks stopped in the arena.
[HarmonyPatch(typeof(WeaponHandler), "StopAttacksFor")]
internal static class ArenaDefenderNoStopAttacks
{
    private static bool Prefix(WeaponHandler __instance)
    {
        return !MelneRen.Selected || !__instance ||
            !__instance.GetComponentInParent<ArenaTowerDefender>();
    }
}

[HarmonyPatch(typeof(MultipleWeaponHandler), "StopAttacksFor")]
internal static class ArenaDefenderNoStopAttacksMulti
{
    private static bool Prefix(MultipleWeaponHandler __instance)
    {
        return !MelneRen.Selected || !__instance ||
            !__instance.GetComponentInParent<ArenaTowerDefender>();
    }
}
