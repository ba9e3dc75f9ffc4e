/*
 * When a vehicle unit's explosion goes off while it targets a living enemy tower or building, the
 * prefix moves the explosion to the point on the vehicle's own colliders that lies closest to the
 * target's damage surface. Explode then runs from that point. The finalizer puts the original
 * position back afterwards, even if Explode throws. Surface finds the target point for each
 * candidate, from a tower's damage collider, a building's damage bodies or the unit's bounds.
 */
using System;
using HarmonyLib;
using InControl;
using Landfall.TABS;
using UnityEngine;

// Make the ordinary explosion evaluate a surface point on the attacking vehicle's side
// nearest to the targeted tower or building.
[HarmonyPatch(typeof(Explosion), "Explode")]
internal static class ArenaCarHeadbuttContact
{
    /// <summary>
    /// Harmony runs prefixes with higher priority first, so prefixes that run after this one see
    /// the moved position.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Explosion __instance, out Vector3? __state)
    {
        // A null state tells the finalizer there is nothing to restore.
        __state = null;
        if (!MelneRen.Selected || !ArenaSession.Current || !__instance) return;

        var source = __instance.GetComponentInParent<Unit>();
        if (!ArenaLargeUnitBody.IsVehicle(source) || !source.data || source.data.Dead) return;
        var target = source.data.targetData ? source.data.targetData.GetComponentInParent<Unit>() : null;
        if (!target || target.Team == source.Team || !ArenaBarrelRoller.Building(target) ||
            !target.data || target.data.Dead) return;

        Vector3 explosion = __instance.transform.position;
        if (!Surface(target, explosion, out Vector3 fallback)) return;

        Vector3 best = explosion;
        // A collider point wins only if it is closer to the target than the explosion itself is.
        float bestDistance = (fallback - explosion).sqrMagnitude;
        foreach (var collider in source.GetComponentsInChildren<Collider>())
        {
            // Unity's ClosestPoint works only on convex mesh colliders, so non-convex ones are
            // skipped. Colliders of nested units and held items are skipped too.
            if (!collider.enabled || collider.isTrigger ||
                collider.GetComponentInParent<Unit>() != source ||
                collider.GetComponentInParent<Holdable>() ||
                (collider is MeshCollider mesh && !mesh.convex)) continue;
            // The vehicle is probed toward the surface point nearest the explosion, and then the
            // target surface is measured again from that probed point.
            Vector3 point = collider.ClosestPoint(fallback);
            if (!Surface(target, point, out Vector3 tower)) continue;
            float distance = (tower - point).sqrMagnitude;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = point;
            }
        }
        // If no collider beat the explosion, the position stays as it is and the state stays null.
        if (best == explosion) return;

        __state = __instance.transform.position;
        __instance.transform.position = best;
    }

    /// <summary>
    /// Returning the exception unchanged rethrows it after the position is restored.
    /// </summary>
    private static Exception Finalizer(Explosion __instance, Vector3? __state, Exception __exception)
    {
        if (__state.HasValue && __instance) __instance.transform.position = __state.Value;
        return __exception;
    }

    private static bool Surface(Unit target, Vector3 from, out Vector3 point)
    {
        // If Surface returns false, callers skip the point.
        point = from;
        bool found = false;
        float nearest = float.PositiveInfinity;

        var tower = target.GetComponent<ArenaTower>();
        if (tower)
        {
            if (tower.Destroyed || !tower.DamageCollider) return false;
            point = tower.DamageCollider.ClosestPoint(from);
            return true;
        }
        var building = target.GetComponent<ArenaPlaceableBuilding>();
        if (building)
        {
            if (!building.Alive) return false;
            foreach (var collider in building.DamageBodies)
            {
                if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                Vector3 candidate = collider.ClosestPoint(from);
                float distance = (candidate - from).sqrMagnitude;
                if (distance >= nearest) continue;
                nearest = distance;
                point = candidate;
                found = true;
            }
            return found;
        }

        // If the target is neither a tower nor a building, its bounds are used. A point inside the
        // bounds comes back unchanged, so its distance is zero.
        point = ArenaLargeUnitBody.Bounds(target).ClosestPoint(from);
        return true;
    }
}
