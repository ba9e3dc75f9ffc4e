/*
 * A Harmony postfix on Holdable.BatchedUpdate that, when the holder is closer to its target than
 * the look-at distance, sets forwardRotation to the direction from the weapon to the target,
 * expressed in the holder's forward frame; tower defenders are skipped.
 */
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

[HarmonyPatch(typeof(Holdable), nameof(Holdable.BatchedUpdate))]
internal static class ArenaWeaponLookFrame
{
    /// <summary>
    /// Cached accessor for the private holderData field.
    /// </summary>
    static readonly AccessTools.FieldRef<Holdable, DataHandler> holder = AccessTools.FieldRefAccess<Holdable, DataHandler>("holderData");
    static void Postfix(Holdable __instance)
    {
        if (!MelneRen.Selected || __instance.holdableData == null || __instance.holdableData.lookAtTargetWhenWithin == 0f) return;
        var data = holder(__instance);
        if (!data || !data.targetMainRig || !data.characterForwardObject || data.distanceToTarget >= __instance.holdableData.lookAtTargetWhenWithin
            || ArenaTowerDefender.Is(data.unit)) return;
        __instance.holdableData.forwardRotation = data.characterForwardObject.InverseTransformDirection(
            (data.targetMainRig.position - __instance.transform.position).normalized);
    }
}
