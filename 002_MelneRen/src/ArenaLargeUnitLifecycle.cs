/*
 * Decides which arena units count as large and derives their barrier data from body bounds and
 * clearance. A second helper disables collisions between a large unit and the river walls while it
 * is in a bridge passage. It records only the pairs it changed, so leaving the passage re-enables
 * just those.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Classifies oversized arena units and describes their bodies for barrier checks.
/// </summary>
internal static class ArenaLargeUnitBody {
    internal static bool IsVehicle(Landfall.TABS.Unit unit) {
        Landfall.TABS.UnitBlueprint blueprint = unit ? unit.unitBlueprint : null;
        return IsVehicleBase(blueprint ? blueprint.UnitBase : null);
    }

    internal static bool IsVehicleBase(GameObject prefab) {
        return prefab && string.Equals(prefab.name, "Car", StringComparison.OrdinalIgnoreCase);
    }

    internal static float Clearance(Landfall.TABS.Unit unit) {
        // Without data or a main rig the clearance is zero, so such a unit can only count as large
        // through thickness.
        if (!unit || !unit.data || !unit.data.mainRig) {
            return 0.0f;
        }
        return ArenaBodyGeometry.Core(unit).Clearance;
    }

    internal static bool IsLarge(Landfall.TABS.Unit unit) {
        return IsLarge(unit, null);
    }

    internal static bool IsLarge(Landfall.TABS.Unit unit, ArenaBodyGeometry.Sample measured) {
        // Towers, placeable buildings, tower defenders and stationary buildings are never large. A
        // measured sample avoids reading the body again.
        return unit && !unit.GetComponent<ArenaTower>() && !unit.GetComponent<ArenaPlaceableBuilding>()
            && !ArenaTowerDefender.Is(unit) && !MelneRenLocal.BuildingKinds.Stationary(unit)
            && (unit.thickness > 1.0f
            || (measured != null ? measured.Clearance : Clearance(unit)) > 1.0f);
    }

    internal static float Support(float clearance) {
        return Mathf.Min(clearance, 1.5422399f);
    }

    internal static bool InPassage(Vector3 point, float halfX, float support) {
        float bridgeZ = 7.2705593f;
        // A higher support narrows the z window: at the 1.5422399 cap the slack is 1.938816 -
        // 1.5422399 - 0.035 ≈ 0.3616. The absolute z lets one test cover both signs of z.
        float slack = 1.938816f - support - 0.035f;
        return Mathf.Abs(point.x) < 1.9755358f + halfX + 0.5f
            && Mathf.Abs(Mathf.Abs(point.z) - bridgeZ) <= slack + 0.001f;
    }

    internal static Bounds Bounds(Landfall.TABS.Unit unit) {
        return ArenaBodyGeometry.Read(unit, false).Bounds;
    }

    internal static ArenaBarrierPolicy Policy(Landfall.TABS.Unit unit, Bounds bounds) {
        Vector3 offset = bounds.center - unit.data.mainRig.position;
        return ArenaBarrierPolicy.ForLargeBody(
            0.7344f, bounds.extents.x, bounds.extents.z, offset.x, offset.z,
            Support(Clearance(unit)));
    }
}

/// <summary>
/// While a large unit is in a bridge passage, its colliders ignore the river
/// guards and the water collider; leaving the passage restores them.
/// </summary>
internal sealed class ArenaLargeUnitBridgeCollisions {
    /// <summary>
    /// Pairs already ignored before Apply are never recorded, so Restore leaves collisions ignored
    /// by other code untouched.
    /// </summary>
    private readonly List<KeyValuePair<Collider, Collider>> owned = new List<KeyValuePair<Collider, Collider>>();
    private readonly List<Collider> bodies = new List<Collider>();

    internal void Apply(Landfall.TABS.Unit actor, ArenaNativeWater environment, bool passage) {
        if (!passage) {
            Restore();
            return;
        }
        // The list is reused as a buffer. Colliders that are disabled, inactive or belong to a
        // nested unit are skipped.
        actor.GetComponentsInChildren(true, bodies);
        foreach (Collider body in bodies) {
            if (!body || !body.enabled || !body.gameObject.activeInHierarchy
                || body.GetComponentInParent<Landfall.TABS.Unit>() != actor) {
                continue;
            }
            foreach (Collider guard in environment.RiverGuards) {
                Ignore(body, guard);
            }
            Ignore(body, environment.WaterCollider);
        }
    }

    private void Ignore(Collider body, Collider wall) {
        // Skipping pairs that are already ignored keeps repeated Apply calls from adding duplicate
        // entries.
        if (!wall || !wall.enabled || !wall.gameObject.activeInHierarchy
            || Physics.GetIgnoreCollision(body, wall)) {
            return;
        }
        Physics.IgnoreCollision(body, wall, true);
        owned.Add(new KeyValuePair<Collider, Collider>(body, wall));
    }

    internal void Restore() {
        foreach (KeyValuePair<Collider, Collider> pair in owned) {
            // Either collider may have been destroyed since it was recorded.
            if (pair.Key && pair.Value) {
                Physics.IgnoreCollision(pair.Key, pair.Value, false);
            }
        }
        owned.Clear();
        bodies.Clear();
    }
}
