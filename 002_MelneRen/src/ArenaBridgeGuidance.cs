/*
 * Picks intermediate waypoints so that units whose destination lies across the river reach it over
 * a lane deck instead of heading straight for it. Per-entity state lives in a static dictionary
 * keyed by ECS entity: the unit's bank side, its lane, whether it is committed to a crossing and,
 * for vehicles, a car bridge controller that takes over routing. Remember seeds an entry from a
 * placement point, and TryWaypoint creates or refreshes entries each time a path is built.
 * CarSteering and CarTurn forward to the car controller only when the stored actor is the calling
 * unit. Clear resets this dictionary together with ArenaCarPath and ArenaBuildingNavigation state.
 */
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using UnityEngine;
using Unity.Entities;

internal static class ArenaBridgeGuidance {
    private const float NearBankX = 3.672f;
    private const float NearBankThreshold = 4.4063997f;
    private const float FarBankX = 3.672f;
    private const float FarBankThreshold = 3.3047998f;
    private const float TargetBankMinX = 2.46024f;
    private const float DeckY = 12.088128f;
    private const float KingRearFlankX = 24.235199f;
    private const float KingFrontFlankX = 16.8912f;
    private const float KingFlankZ = 3.96576f;
    /// <summary>
    /// Absolute z of each lane centre; stored lanes are +LaneOffset or -LaneOffset, and deck
    /// waypoints use that value as their z.
    /// </summary>
    internal const float LaneOffset = 7.2705593f;
    private const float RiverHalfGap = 1.9755358f;
    private const float DeckWidth = 1.938816f;
    private const float DeckHalfDepth = 0.62424f;

    /// <summary>
    /// Side is -1 or +1 (the sign of x) and Lane is ±LaneOffset in every stored entry. Because this
    /// is a struct, any change to a copy must be written back to byUnit to persist.
    /// </summary>
    private struct Affinity {
        internal float Side;
        internal float Lane;
        internal Unit Actor;
        internal bool Crossing;
        internal ArenaCarBridge Car;
    }

    /// <summary>
    /// Entries can outlive their unit, so Actor and the Car methods check that the stored actor
    /// still matches before trusting it.
    /// </summary>
    private static readonly Dictionary<Entity, Affinity> byUnit = new Dictionary<Entity, Affinity>();
    // Written only while ArenaCarDrive.Diagnostics is on.
    internal static readonly Dictionary<Unit, string> CarStates = new Dictionary<Unit, string>();

    /// <summary>
    /// Returns false when the unit has no entity link. Otherwise it overwrites any existing entry,
    /// dropping its Car and Crossing state. An x or z of exactly 0 counts as positive.
    /// </summary>
    internal static bool Remember(Unit unit, Vector3 placement) {
        GameObjectEntity link = unit ? unit.GetComponent<GameObjectEntity>() : null;
        if (!link || link.Entity == Entity.Null) return false;
        byUnit[link.Entity] = new Affinity { Actor = unit,
            Side = placement.x < 0f ? -1f : 1f, Lane = placement.z < 0f ? -LaneOffset : LaneOffset };
        return true;
    }

    internal static void Clear() {
        byUnit.Clear();
        ArenaCarPath.ClearPending();
        ArenaBuildingNavigation.Clear();
    }

    /// <summary>
    /// If the direct distance minus margin is within range, the target is seen. A target on the
    /// viewer's own bank gets no second chance, and neither does one with x of 0. Otherwise sight
    /// is rechecked from the river centreline on the viewer's lane. For example, from.x = -5
    /// against a target at x = 3 gives -15, so the check is remeasured from (0, from.y,
    /// ±LaneOffset).
    /// </summary>
    internal static bool Seen(Unit target, Vector3 from, float attackRange, float margin = 0f) {
        // Towers are always in sight.
        if ((bool)target.GetComponent<ArenaTower>()) return true;

        Vector3 aim = ArenaBarrelRoller.Aim(target, from);
        if (ArenaSightPolicy.SeesBuilding(Vector3.Distance(from, aim) - margin, attackRange)) return true;
        if (target.data.mainRig.position.x * from.x >= 0f) return false;
        Vector3 crossing = new Vector3(0f, from.y, from.z < 0f ? -LaneOffset : LaneOffset);
        return ArenaSightPolicy.SeesBuilding(Vector3.Distance(crossing, ArenaBarrelRoller.Aim(target, crossing)), attackRange);
    }

    /// <summary>
    /// Outputs stay zero whenever this returns false.
    /// </summary>
    internal static bool CarSteering(Unit actor, out Vector3 movement, out Vector3 facing) {
        facing = movement = Vector3.zero;
        var link = actor.GetComponent<GameObjectEntity>();
        // Seeding calls TryWaypoint, which creates and stores a Car when the actor is a vehicle.
        if (link && (!byUnit.TryGetValue(link.Entity, out var peek) || peek.Car == null)) {
            var data = actor.data.targetData;
            // Seed units without a car controller from their current target
            // ground position so that vehicles join the route.
            if (data) TryWaypoint(link.Entity, actor.data.mainRig.position, data.groundPosition, out _);
        }
        // The entry is read again because `peek` is a stale copy taken before TryWaypoint may have
        // stored a new Car.
        if (!link || !byUnit.TryGetValue(link.Entity, out var affinity) || affinity.Actor != actor
            || affinity.Car == null) {
            if (ArenaCarDrive.Diagnostics) CarStates[actor] = "no controller (link=" + (link != null) + ")";
            return false;
        }
        bool steered = affinity.Car.Steering(actor, out movement, out facing);
        if (ArenaCarDrive.Diagnostics) CarStates[actor] = "steered=" + steered + " " + affinity.Car.State;
        return steered;
    }

    internal static void CarTurn(Unit actor, Vector3 facing) {
        var link = actor.GetComponent<GameObjectEntity>();
        if (link && byUnit.TryGetValue(link.Entity, out var affinity) && affinity.Actor == actor
            && affinity.Car != null) affinity.Car.Turn(actor, facing);
    }

    /// <summary>
    /// The fast path returns the stored actor only while its link still maps to this entity.
    /// Otherwise every unit in TeamSystem is scanned.
    /// </summary>
    internal static Unit Actor(Entity entity) {
        if (entity == Entity.Null) return null;
        if (byUnit.TryGetValue(entity, out var affinity) && affinity.Actor
            && affinity.Actor.GetComponent<GameObjectEntity>()?.Entity == entity)
            return affinity.Actor;
        var units = World.Active?.GetExistingManager<TeamSystem>();
        if (units != null) foreach (var unit in units.GetAllUnits()) {
            if (!unit) continue;
            var link = unit.GetComponent<GameObjectEntity>();
            if ((object)link == null || link.Entity != entity) continue;
            // Only entries that already carry a side are refreshed.
            if (affinity.Side != 0f) { affinity.Actor = unit; byUnit[entity] = affinity; }
            return unit;
        }
        return null;
    }

    /// <summary>
    /// A true result means the path should aim at `waypoint` instead of `destination`, and false
    /// means go direct. A Null source is still routed but never stored.
    /// </summary>
    internal static bool TryWaypoint(Entity source, Vector3 start, Vector3 destination, out Vector3 waypoint) {
        waypoint = default;
        if (source == Entity.Null || !byUnit.TryGetValue(source, out var stored)) {
            stored = new Affinity {
                Actor = Actor(source),
                Side = start.x < 0f ? -1f : 1f,
                Lane = start.z > 0.1f ? LaneOffset
                    : start.z < -0.1f ? -LaneOffset
                    : destination.z >= 0f ? LaneOffset : -LaneOffset
            };
            if (source != Entity.Null) byUnit[source] = stored;
        }
        // Vehicles are routed by their own car bridge controller.
        if (ArenaLargeUnitBody.IsVehicle(stored.Actor)) {
            // The controller is created lazily and written back so that later calls reuse it.
            if (stored.Car == null) stored.Car = new ArenaCarBridge();
            if (source != Entity.Null) byUnit[source] = stored;
            return stored.Car.TryWaypoint(stored.Actor, start, destination, out waypoint);
        }
        float side = stored.Side;
        float lane = stored.Lane;
        Unit actor = stored.Actor;
        // This flag is set by IsLarge, which is distinct from the IsVehicle check above; large
        // non-vehicles take the deck path below with wider thresholds.
        bool isVehicle = actor && ArenaLargeUnitBody.IsLarge(actor);
        bool barrelRoller = ArenaBarrelRoller.Scoped(actor);
        float bridgeX = NearBankX;
        float nearThreshold = NearBankThreshold;
        float crossedThreshold = FarBankThreshold;
        if (isVehicle) {
            // Keep the whole body rectangle clear, not only the central
            // probe, when moving large bodies onto the deck.
            Bounds vehicle = ArenaLargeUnitBody.Bounds(actor);
            float lengthwise = vehicle.extents.x + Mathf.Abs(vehicle.center.x - actor.data.mainRig.position.x);
            // With extents.x = 2 and a centre 0.5 off the rig, the edge is 1.9755 + 2.5 + 0.25 =
            // 4.7255. That exceeds 3.672, so the near threshold becomes 5.0927 and the crossed
            // threshold 4.5787.
            float vehicleEdge = RiverHalfGap + lengthwise + 0.25f;
            bridgeX = Mathf.Max(bridgeX, vehicleEdge);
            nearThreshold = bridgeX + 0.3672f;
            crossedThreshold = bridgeX - 0.14688f;
        }
        // Once committed to a deck, remain on that bank until the real
        // position clearly leaves it.
        bool stayingBanked = stored.Crossing;
        if (stayingBanked && actor && actor.data && actor.data.mainRig
            && Mathf.Abs(start.z - lane) > 2.0196f) {
            // A unit far off its lane whose body has left the deck ends
            // its crossing.
            Bounds body = ArenaLargeUnitBody.Bounds(actor);
            float lengthwise = body.extents.x + Mathf.Abs(body.center.x - actor.data.mainRig.position.x);
            float endpoint = RiverHalfGap + lengthwise + 0.035f;
            if (Mathf.Abs(start.x) >= endpoint) stayingBanked = false;
        }
        // When not committed, or once clearly on a bank, side and lane are recomputed from the
        // real position. The fresh entry also resets Crossing to false.
        if (!stayingBanked || Mathf.Abs(start.x) >= crossedThreshold) {
            side = start.x < 0f ? -1f : 1f;
            if (barrelRoller && Mathf.Abs(start.z) <= 0.3672f) {
                // Near the centreline a barrel follows its destination's lane.
                if (Mathf.Abs(destination.z) > 0.07344f) lane = destination.z < 0f ? -LaneOffset : LaneOffset;
            } else if (start.z != 0f) lane = start.z < 0f ? -LaneOffset : LaneOffset;
            stored = new Affinity { Actor = actor, Side = side, Lane = lane };
            if (source != Entity.Null) byUnit[source] = stored;
        }
        // No guidance unless the destination lies clearly on the far bank.
        if (side < 0f ? destination.x <= TargetBankMinX : destination.x >= -TargetBankMinX) return false;

        // Distance from the river centre toward the unit's own bank; it becomes negative once the
        // unit is past the centre.
        float lateral = start.x * side;
        float laneSign = Mathf.Sign(lane);
        // The maximum z distance from the lane centre that still counts as aligned with the deck.
        float footprintClearance = barrelRoller ? 0.29376f : 2.0196f;
        if (barrelRoller) {
            Bounds barrel = ArenaLargeUnitBody.Bounds(actor);
            float transverse = barrel.extents.z + Mathf.Abs(barrel.center.z - start.z);
            // For example, a transverse extent of 0.5 gives 1.938816 - 0.5 - 0.185 = 1.2538, which
            // is then capped to 0.62424.
            float safeAccessSpan = DeckWidth - transverse - 0.035f - 0.15f;
            footprintClearance = Mathf.Min(DeckHalfDepth,
                Mathf.Max(0.025f, safeAccessSpan));
        } else if (actor && actor.data && actor.data.mainRig && !isVehicle) {
            // Other bodies reserve their transverse width on the deck.
            Bounds body = ArenaBodyGeometry.Read(actor, false).Bounds;
            float transverse = body.extents.z + Mathf.Abs(body.center.z - start.z);
            footprintClearance = ArenaBridgeApproach.WalkingWidth(
                DeckWidth, transverse, 0.035f);
        }
        // A unit close to the river and aligned with its lane starts the crossing.
        bool bankedTraverse = lateral <= nearThreshold
            && Mathf.Abs(start.z - lane) <= footprintClearance;
        if (lateral < nearThreshold) {
            // Units already committed may finish the crossing short of the
            // handoff.
            if ((barrelRoller && stayingBanked) || ArenaBridgeApproach.Retain(
                stayingBanked, isVehicle, start.x, crossedThreshold)) bankedTraverse = true;
        }
        // Crossing is persisted so that later calls keep the unit banked through stayingBanked.
        if (bankedTraverse) {
            stored.Crossing = true;
            if (source != Entity.Null) byUnit[source] = stored;
        }

        // Units far back on their bank first go round the king tower's flanks.
        if (!isVehicle && lateral > 24.01488f && Mathf.Abs(start.z) < FarBankThreshold) {
            waypoint = new Vector3(side * KingRearFlankX, DeckY, laneSign * KingFlankZ);
            return true;
        }
        if (!isVehicle && lateral > KingFrontFlankX && Mathf.Abs(start.z) < 5.1408f) {
            waypoint = new Vector3(side * KingFrontFlankX, DeckY, laneSign * KingFlankZ);
            return true;
        }
        // Before the traverse the unit heads for its own bank's deck entry; during it, the target
        // moves to the far bank. For example, a normal unit with side -1 goes to (-3.672, DeckY,
        // lane) and then to (3.672, DeckY, lane).
        waypoint = !bankedTraverse ? new Vector3(side * bridgeX, DeckY, lane)
            : new Vector3(-side * (isVehicle ? bridgeX : NearBankX), DeckY, lane);
        return true;
    }
}
