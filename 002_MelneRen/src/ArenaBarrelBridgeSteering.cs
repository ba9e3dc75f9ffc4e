/*
 * Postfix on DodgeMove.GetDirection that, for barrel-scoped actors in a ready arena session, swaps
 * the dodge vector for the heading from ArenaBarrelNavigation.Direction. It touches only moves
 * whose forceDirection is the raw value 12 or 13. When no heading is available, the native result
 * stands.
 */
using HarmonyLib;

using UnityEngine;

using Landfall.TABS;



[HarmonyPatch(typeof(DodgeMove), "GetDirection")]

internal static class ArenaBarrelBridgeSteering {

    private const CombatMoveDataInstance.ForceDirection WorldSidestep = (CombatMoveDataInstance.ForceDirection)12;

    private const CombatMoveDataInstance.ForceDirection BodyRotation = (CombatMoveDataInstance.ForceDirection)13;



    private static void Postfix(DodgeMove __instance, CombatMoveDataInstance move, Rigidbody ownRig,

                                DataHandler ___data, ref Vector3 __result) {

        if (!MelneRen.Selected || !ArenaSession.Current || !ArenaSession.Current.Ready

            || !__instance || __instance.IsRemotelyControlled || !ownRig

            || !___data || ___data.Dead || !___data.mainRig || !___data.targetMainRig

            || move == null

            || (move.forceDirection != WorldSidestep && move.forceDirection != BodyRotation)) return;

        Landfall.TABS.Unit actor = ___data.unit;

        if (!ArenaBarrelRoller.Scoped(actor) || !ArenaBarrelDamage.IsBarrel(__instance)) return;

        Vector3 direction;

        if (!ArenaBarrelNavigation.Direction(actor, ___data.lookDirectionIntent, out direction)) return;

        if (move.forceDirection == WorldSidestep) {

            __result = direction;

            return;

        }

        // Returns a turn vector: the normalized cross product gives the axis, and the angle in
        // degrees scales it, so forward (0,0,1) and direction (1,0,0) give (0,90,0). Parallel or
        // opposite vectors give a zero axis and so a zero result.
        __result = Vector3.Cross(ownRig.transform.forward, direction).normalized

                   * Vector3.Angle(ownRig.transform.forward, direction);

    }

}
