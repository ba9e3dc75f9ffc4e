/*
 * Harmony prefixes that shut off camera possession while MelneRen.Selected is set, since a false
 * prefix return skips the original method. EnterUnit and FixedUpdate are skipped outright.
 * LateUpdate also leaves any current possession and hides the private possessUI object each frame.
 */
using HarmonyLib;
using UnityEngine;

internal static class ArenaNoPossession
{
    internal static bool Block(CameraAbilityPossess controller)
    {
        if (!MelneRen.Selected) return false;
        if (controller.IsPossessing) controller.ExitUnit();
        Component possess = AccessTools.Field(typeof(CameraAbilityPossess), "possessUI").GetValue(controller) as Component;
        if (possess) possess.gameObject.SetActive(false);
        return true;
    }
}

[HarmonyPatch(typeof(CameraAbilityPossess), "EnterUnit")]
internal static class ArenaBlockPossessEntry
{
    private static bool Prefix() { return !MelneRen.Selected; }
}

[HarmonyPatch(typeof(CameraAbilityPossess), "LateUpdate")]
internal static class ArenaBlockPossessInput
{
    private static bool Prefix(CameraAbilityPossess __instance) { return !ArenaNoPossession.Block(__instance); }
}

[HarmonyPatch(typeof(CameraAbilityPossess), "FixedUpdate")]
internal static class ArenaBlockPossessMovement
{
    private static bool Prefix() { return !MelneRen.Selected; }
}
