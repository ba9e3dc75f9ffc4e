/*
 * Postfix on Holdable.BatchedUpdate: while the holder's target is within the item's look-at range,
 * it sets forwardRotation to the target direction in the holder's forward-object space.
 */
using HarmonyLib;

[HarmonyPatch(typeof(Holdable), nameof(Holdable.BatchedUpdate))]
static class ArenaWeaponLookFrame
{
    /// <summary>
    /// A field accessor built once, so each call reads the private holderData without further
    /// reflection.
    /// </summary>
    static readonly AccessTools.FieldRef<Holdable, DataHandler> holder =
        AccessTools.FieldRefAccess<Holdable, DataHandler>("holderData");

    static void Postfix(Holdable __instance)
    {
        if (!MelneRen.Selected) return;
        var instance = __instance.holdableData;
        if (instance == null || instance.lookAtTargetWhenWithin == 0f) return;
        var data = holder(__instance);
        if (!data || !data.targetMainRig || !data.characterForwardObject ||
            data.distanceToTarget >= instance.lookAtTargetWhenWithin ||
            ArenaTowerDefender.Is(data.unit)) return;
        instance.forwardRotation = data.characterForwardObject.InverseTransformDirection(
            (data.targetMainRig.position - __instance.transform.position).normalized);
    }
}
