/*
 * Widens the explosion's sphere overlap so that arena towers and placeable buildings in the
 * current arena are hit when their nearest surface, not only their pivot, is inside the blast. The
 * transpiler redirects the one static Physics.OverlapSphere(Vector3, float, int) call in
 * Explosion.Explode to Query. Query runs the native overlap first and then appends at most one
 * extra collider per live tower and per building. Every result, extended or not, passes through
 * ArenaSolarDamage.Filter and then ArenaBarrelDamage.Filter.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(Explosion), "Explode")]
internal static class ArenaTowerAreaDamage
{
    internal static Collider[] Query(Vector3 position, float radius, int mask)
    {
        Collider[] colliders = Physics.OverlapSphere(position, radius, mask);
        // The extension is skipped, and the native result is only filtered, unless the mod is
        // selected, a session exists, the mask includes layer 14 and the radius is positive.
        if (!MelneRen.Selected ||
            !ArenaSession.Current ||
            (mask & (1 << 14)) == 0 ||
            radius <= 0f)
        {
            return ArenaBarrelDamage.Filter(ArenaSolarDamage.Filter(colliders));
        }
        // Stays null until the first addition, so a blast that adds nothing returns the native
        // array itself rather than a copy.
        List<Collider> targeted = null;
        foreach (ArenaTower t in ArenaSession.Current.Towers)
        {
            if (!t || t.Destroyed)
            {
                continue;
            }
            BoxCollider c = t.DamageCollider;
            // The IndexOf check stops a tower collider that the native overlap already found from
            // being added a second time.
            if (c && c.enabled && c.gameObject.activeInHierarchy &&
                Array.IndexOf(colliders, c) < 0)
            {
                Vector3 nearest = c.ClosestPoint(position);
                // Squared distances avoid a square root: with radius 3, a tower whose nearest
                // point is 2.5 away gives 6.25 <= 9 and is added.
                if ((nearest - position).sqrMagnitude <= radius * radius)
                {
                    if (targeted == null)
                    {
                        targeted = new List<Collider>(colliders);
                    }
                    targeted.Add(c);
                }
            }
        }
        // Coexisting arenas must not damage one another.
        foreach (ArenaPlaceableBuilding building in ArenaPlaceableBuilding.Active)
        {
            if (!building || !building.Alive ||
                building.gameObject.scene !=
                    ArenaSession.Current.gameObject.scene)
            {
                continue;
            }
            Collider primary = null;
            // Starting from radius squared means only bodies within the blast qualify, and the
            // closest one becomes the building's single damage target; with <=, the last of
            // several equally close colliders wins.
            float nearestDistance = radius * radius;
            foreach (Collider collider in building.DamageBodies)
            {
                if (!collider || !collider.enabled ||
                    !collider.gameObject.activeInHierarchy)
                {
                    continue;
                }
                float distance =
                    (collider.ClosestPoint(position) - position).sqrMagnitude;
                if (distance <= nearestDistance)
                {
                    nearestDistance = distance;
                    primary = collider;
                }
            }
            if (!primary)
            {
                continue;
            }
            Rigidbody body = primary.attachedRigidbody;
            bool alreadyNative = false;
            // A building already counts as hit if the native result holds the chosen collider or
            // any collider on the same rigidbody, so it is never damaged twice.
            foreach (Collider existing in colliders)
            {
                if (existing &&
                    (existing == primary ||
                        (body && existing.attachedRigidbody == body)))
                {
                    alreadyNative = true;
                    break;
                }
            }
            if (!alreadyNative)
            {
                if (targeted == null)
                {
                    targeted = new List<Collider>(colliders);
                }
                targeted.Add(primary);
            }
        }
        return ArenaBarrelDamage.Filter(ArenaSolarDamage.Filter(targeted?.ToArray() ?? colliders));
    }

    private static System.Collections.Generic.IEnumerable<CodeInstruction>
        Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        var original = AccessTools.Method(
            typeof(Physics), nameof(Physics.OverlapSphere),
            new[] { typeof(Vector3), typeof(float), typeof(int) });
        var replacement = AccessTools.Method(
            typeof(ArenaTowerAreaDamage), nameof(Query));
        // The count must be exactly one; if there are zero or several matches, the thrown
        // exception makes the patch fail instead of leaving some calls unredirected.
        int found = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(original))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                found++;
            }
            yield return instruction;
        }
        if (found != 1)
        {
            throw new InvalidOperationException(
                "Native explosion tower query could not be installed safely.");
        }
    }
}
