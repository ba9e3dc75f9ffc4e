/*
 * Runs after Explosion.Explode in an arena spell simulation scene with MelneRen selected, and
 * stuns enemy units inside the blast sphere for the attacker's AbilityStun seconds. The attacker
 * is the unit that owns the TeamHolder's spawner, or else the explosion's own parent unit. The
 * shared struck set makes each unit count once per blast, even when several of its colliders
 * overlap, and it is cleared before and after each pass.
 */
using System.Collections.Generic;

using HarmonyLib;

using UnityEngine;

using Landfall.TABS;



[HarmonyPatch(typeof(Explosion), "Explode")]

internal static class ArenaAbilityStun {

    private static readonly HashSet<Unit> struck = new HashSet<Unit>();



    private static void Postfix(Explosion __instance, bool __runOriginal) {

        if (!__runOriginal || !MelneRen.Selected || !__instance || !ArenaSpellSimulation.Active(__instance.gameObject.scene)) return;

        TeamHolder team = __instance.GetComponentInParent<TeamHolder>();

        Unit attacker = team && team.spawner ? team.spawner.GetComponentInParent<Unit>()
            : __instance.GetComponentInParent<Unit>();

        if (!attacker) return;

        float seconds = MelneRenLocal.RoyaleUnitSettings.For(attacker.unitBlueprint).AbilityStun;

        // The negated comparison turns away zero, negative and NaN durations alike.
        if (!(seconds > 0f)) return;



        struck.Clear();

        foreach (Collider c in Physics.OverlapSphere(__instance.transform.position,

                                                     __instance.radius, (int)__instance.layerMask)) {

            Unit unit = c.GetComponentInParent<Unit>();

            if (!unit || unit.Team == attacker.Team || !struck.Add(unit)

                || !unit.data || unit.data.Dead || !unit.data.mainRig

                || ArenaHealingTargets.IsBuilding(unit) || ArenaTowerDefender.Is(unit)

                || ArenaMummyCaptive.Is(unit) || ArenaPreviewNative.IsSample(unit)

                || unit.GetComponent<ArenaSpellBody>()) continue;

            var bodyRigs = new List<Rigidbody>();

            // Inactive bodies are included, but only those whose nearest Unit is this one are
            // kept, so rigidbodies of units nested inside it are left out.
            foreach (Rigidbody b in unit.GetComponentsInChildren<Rigidbody>(true))

                if (b.GetComponentInParent<Unit>() == unit) bodyRigs.Add(b);

            ArenaBoulderStatus.Get(unit, bodyRigs.ToArray()).Stun(seconds);

        }

        struck.Clear();

    }

}
