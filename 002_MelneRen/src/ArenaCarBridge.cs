/*
 * Steers a vehicle unit from one side of x = 0 to the other along one of two lanes at plus or
 * minus LaneZ, and feeds that steering into the game's native look and movement code. ArenaCarBase
 * adds a Car unit base to the content database once and latches on success or failure. An
 * ArenaCarBridge instance keeps one car's state. TryWaypoint picks the side, lane, bank distance
 * and alignment stage, and decides when the car commits to crossing; Steering turns that state
 * into each frame's movement and facing through ArenaCarDrive. Two Harmony patches pass the look
 * direction and the movement force through ArenaCarBridge.Directions, which checks the actor and
 * then calls ArenaBridgeGuidance.CarSteering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;

internal static class ArenaCarBase
{
    internal static readonly DatabaseID Id = new DatabaseID(-2, 1450592326);
    private static bool registered;
    private static bool failed;
    internal static bool Registered => registered;

    /// <summary>
    /// Runs until it either succeeds or fails once, because registered and failed both latch. A
    /// null database, or one without a LandfallContentDatabase, returns without latching, so a
    /// later call can try again.
    /// </summary>
    internal static void Ensure(DM.ContentDatabase database)
    {
        if (registered || failed || database?.LandfallContentDatabase == null) return;
        try
        {
            // The private unit-base map is read by reflection. If the field is missing or has
            // another type, the call or the cast throws, and the catch latches failed.
            var bases = (Dictionary<DatabaseID, GameObject>)AccessTools.Field(
                typeof(DM.LandfallContentDatabase), "m_unitBases").GetValue(database.LandfallContentDatabase);
            if (bases.TryGetValue(Id, out GameObject existing))
            {
                // Unity's Object-to-bool conversion makes this true only when the stored prefab is
                // a live object.
                registered = existing;
                return;
            }
            var car = LandfallUnitDatabase.GetDatabase().UnitBaseList.FirstOrDefault(basePrefab =>
                basePrefab && string.Equals(basePrefab.name, "Car", StringComparison.OrdinalIgnoreCase));
            var unit = car ? car.GetComponent<Unit>() : null;
            // Ensures the prefab named Car really carries Id, so bases.Add never files a different
            // unit under that key.
            if (!unit || unit.Entity == null || unit.Entity.GUID != Id)
                throw new InvalidOperationException("The Car UnitBase is unavailable or has an unexpected ID (it comes from the BeeCreative mod).");
            bases.Add(Id, car);
            var assets = (Dictionary<DatabaseID, UnityEngine.Object>)AccessTools.Field(
                typeof(DM.AssetLoader), "m_nonStreamableAssets").GetValue(database.AssetLoader);
            // ContainsKey keeps Add from throwing when the asset loader already holds an entry for
            // Id.
            if (!assets.ContainsKey(Id)) assets.Add(Id, car);
            registered = true;
            MelneRen.Instance?.LogBuilding("Registered the Car UnitBase for shipped R. The car.", false);
        }
        catch (Exception ex)
        {
            failed = true;
            MelneRen.Instance?.LogBuilding("Car base registration failed: " + ex, true);
        }
    }
}

internal sealed class ArenaCarBridge
{
    private const float Bank = 1.9755358f;
    private const float Margin = 0.30f;
    private const int MaxRealigns = 4;
    private const float LaneZ = 7.2705593f;
    private const float RigHeight = 12.088128f;
    private const float RoadLimit = 25.777437f;
    private const float RoadHalfWidth = 2.0196f;
    private const float LaneHalfWidth = 1.938816f;
    private const float TurnRadius = 2.15f;
    private const float LaneTolerance = 0.14688f;
    private const float MinBankX = 3.672f;
    private const float CrossingX = 2.46024f;
    private readonly ArenaCarDrive drive = new ArenaCarDrive();
    private readonly List<Bounds> placed = new List<Bounds>();
    private readonly List<Bounds> exitObstacles = new List<Bounds>();
    /// <summary>
    /// side is +1 or -1 for the x half the car starts on, lane is the z of the lane it uses, and
    /// bankX is the outward distance from x = 0 where it lines up before crossing.
    /// </summary>
    private float side, lane, bankX;
    /// <summary>
    /// crossing means the car is committed to driving to the far side, and required means the
    /// current destination lies across. uncommitted is set by the first crossing abort in Steering
    /// and is never cleared, so that abort happens at most once per instance.
    /// </summary>
    private bool initialized, crossing, required, kingFlank, kingCleared, flankStaging, flankBacking, uncommitted;
    private bool alignmentChecked, alignmentBacking, forceRealign;
    private int realigns = 0, exitRevision = -1, detourRevision = -1;
    private bool lined;
    private Vector3 lastDestination;
    private float flankZ, flankEnd, flankStage, flankStartZ;
    private float alignmentStage, alignmentZ;
    private float exitX, exitAfter, exitSide, exitLane;
    private Unit detourTarget;
    private Vector3 detourGoal, detourRoad;
    private float detourAfter;
    private bool buildingDetour;
    internal string State = "";

    /// <summary>
    /// Returns false when the destination needs no crossing. Otherwise it returns a flank point, an
    /// alignment backing point, the bank point on the lane, or, once committed, the far-side exit.
    /// start is replaced by the rig position, and lastDestination is kept so Steering can call this
    /// again.
    /// </summary>
    internal bool TryWaypoint(Unit actor, Vector3 start, Vector3 destination, out Vector3 waypoint)
    {
        waypoint = default;
        if (!actor || !actor.data || !actor.data.mainRig) return false;
        start = actor.data.mainRig.position; lastDestination = destination;
        var body = ArenaBodyGeometry.Read(actor, false).Bounds;
        // Body edges measured along the side's outward axis: for side +1 near is body.min.x and
        // far is body.max.x, and for side -1 both are mirrored by negation.
        var footprintNear = side > 0f ? body.min.x : -body.max.x;
        var footprintFar = side > 0f ? body.max.x : -body.min.x;
        if (crossing)
        {
            // The crossing ends once the whole body is past the far bank, or once it is still
            // wholly on the start side beyond the bank and off the lane by more than
            // RoadHalfWidth. Clearing initialized makes side and lane be read again below.
            var crossed = footprintFar < -Bank - Margin || (footprintNear > Bank + Margin &&
                Mathf.Abs(start.z - lane) > RoadHalfWidth);
            if (crossed) { crossing = false; initialized = false; }
        }
        if (!crossing)
        {
            var currentSide = start.x < 0 ? -1f : 1f;
            // z > 0 picks +LaneZ and z < 0 picks -LaneZ. At exactly z = 0 the current lane is kept
            // if there is one; otherwise the destination's z sign decides, with zero counted as
            // positive.
            var currentLane = start.z > 0 ? LaneZ : start.z < 0
                ? -LaneZ : initialized ? lane : destination.z >= 0
                ? LaneZ : -LaneZ;
            // A fresh start or a change of side resets every flank and alignment flag and the
            // realign count.
            if (!initialized || side != currentSide)
            {
                side = currentSide; lane = currentLane; initialized = true;
                kingFlank = kingCleared = flankStaging = flankBacking = false; alignmentChecked = alignmentBacking = false; realigns = 0;
                var bankPosition = actor.data.mainRig.position;
                var halfX = body.extents.x + Mathf.Abs(body.center.x - bankPosition.x);
                var halfZ = body.extents.z + Mathf.Abs(body.center.z - bankPosition.z);
                // bankX clears the bank by the body's half-diagonal about the rig plus margins,
                // and is never less than MinBankX. Example: extents of 1.5 by 2.0 centred on the
                // rig give a diagonal of 2.5, so bankX = 1.9755 + 2.5 + 0.3 + 0.2 = 4.9755.
                bankX = Mathf.Max(MinBankX,
                    Bank + Mathf.Sqrt(halfX * halfX + halfZ * halfZ) + Margin + 0.2f);
            }
        }
        // No crossing is required while the destination lies on the car's own side or no more than
        // CrossingX past x = 0. For side -1, only a destination with x > CrossingX requires one.
        required = !(side < 0f ? destination.x <= CrossingX : destination.x >= -CrossingX);
        if (!required) return false;
        if (KingFlank(actor, body, start, out waypoint)) return true;
        // Runs once after each reset or forced realign. It picks an x on the own side far enough
        // out to swing into the lane, then narrows it by the road limit and by towers and
        // buildings that overlap the body's z span.
        if (!alignmentChecked)
        {
            alignmentChecked = true;
            var longitudinal = Mathf.Abs(start.z - lane);
            var turnRadius = TurnRadius;
            // arc is the turn needed to shift the z offset over two arcs of TurnRadius, capped at
            // a quarter turn. Example: an offset of 2.15 gives acos(0.5) = 60 degrees, so
            // requiredX = bankX + 4.3 * 0.866 + 0.9, about bankX + 4.62.
            var arc = longitudinal >= 2f * turnRadius ? Mathf.PI * 0.5f
                : (float)Math.Acos(1f - longitudinal / (2f * turnRadius));
            var requiredX = bankX + 2f * turnRadius * (float)Math.Sin(arc) + 0.9f;
            var centerX = start.x;
            var near = body.extents.x + side * (body.center.x - centerX);
            // near is how far the body reaches outward from the rig; limit keeps that outer edge
            // 0.25 inside RoadLimit.
            var limit = RoadLimit - near - 0.25f;
            foreach (var tower in ArenaSession.Current.Towers)
            {
                if (!tower || tower.Destroyed) continue;
                var bounds = tower.DamageBounds;
                if (bounds.max.z < body.min.z - 0.2f || bounds.min.z > body.max.z + 0.2f) continue;
                var towerNear = side > 0f ? bounds.min.x : -bounds.max.x;
                // Only obstacles whose inner face lies outward of the body centre narrow the
                // limit.
                if (towerNear <= body.center.x * side) continue;
                limit = Mathf.Min(limit, towerNear - near - 0.25f);
            }
            placed.Clear(); ArenaBuildingObstacles.AppendBounds(actor, placed);
            foreach (var building in placed)
            {
                if (building.max.z < body.min.z - 0.2f || building.min.z > body.max.z + 0.2f) continue;
                var buildingNear = side > 0f ? building.min.x : -building.max.x;
                if (buildingNear <= body.center.x * side) continue;
                limit = Mathf.Min(limit, buildingNear - near - 0.25f);
            }
            alignmentStage = side * Mathf.Min(requiredX, limit);
            alignmentZ = start.z;
            if (forceRealign) { alignmentStage = side * Mathf.Min(bankX + 1.2f, limit); alignmentZ = lane; }
            // Backing starts only when the car is off the lane by more than 0.4, or a realign is
            // forced, and the car sits more than 0.35 inward of the stage.
            alignmentBacking = (longitudinal > 0.4f || forceRealign) && start.x * side < alignmentStage * side - 0.35f;
            forceRealign = false;
        }
        // Backing ends 0.20 short of the stage, closer than the 0.35 that started it, so the state
        // does not flip every frame.
        if (alignmentBacking && start.x * side >= alignmentStage * side - 0.20f) alignmentBacking = false;
        if (alignmentBacking) { waypoint = new Vector3(alignmentStage, RigHeight, alignmentZ); return true; }
        var clearance = ArenaLargeUnitBody.Clearance(actor);
        var hull = ArenaLargeUnitBody.Support(clearance);
        var longAllowance = LaneHalfWidth - hull - 0.035f;
        // zAcceptance is half the room left beside the hull inside the lane, held between 0.01 and
        // LaneTolerance.
        var zAcceptance = Mathf.Min(LaneTolerance, Mathf.Max(0.01f, longAllowance * 0.5f));
        var xAcceptance = 1.903816f;
        var forward = actor.data.mainRig.transform.forward; forward.y = 0f;
        // Aligned means the body's z span lies within xAcceptance of the lane and the car faces
        // the far side to within about 14 degrees (cosine above 0.97).
        var laneAligned = Mathf.Abs(body.center.z - lane) + body.extents.z <= xAcceptance &&
            -side * forward.normalized.x > 0.97f;
        lined = laneAligned;
        if (!crossing && laneAligned && start.x * side <= bankX + Margin &&
            Mathf.Abs(start.z - lane) <= zAcceptance) crossing = true;
        waypoint = new Vector3(crossing ? -side * Exit(actor) : side * bankX, RigHeight, lane);
        return true;
    }

    /// <summary>
    /// Applies only to a car on its own team's half (team 0 on negative x) that is not crossing and
    /// has not yet cleared. Towers are grouped three per team by Index: Index % 3 == 0 is the
    /// central one, and king is the other tower on the lane's z half. Once the car has passed
    /// king's front, kingCleared latches until the next reset.
    /// </summary>
    private bool KingFlank(Unit actor, Bounds body, Vector3 start, out Vector3 waypoint)
    {
        waypoint = default;
        if (crossing || kingCleared || !ArenaSession.Current || side != (actor.Team == 0 ? -1 : 1)) return false;
        ArenaTower central = null, king = null;
        foreach (var candidate in ArenaSession.Current.Towers)
        {
            if (!candidate || candidate.Destroyed || candidate.Index / 3 != (int)actor.Team) continue;
            if (candidate.Index % 3 == 0) central = candidate;
            else if (candidate.DamageBounds.center.z * lane > 0f) king = candidate;
        }
        if (!central || !king) { kingFlank = false; return false; }
        var northSide = lane > 0f ? 1f : -1f; var centralBounds = central.DamageBounds; var kingBounds = king.DamageBounds;
        var frontX = side > 0f ? kingBounds.min.x : -kingBounds.max.x;
        var outerX = side > 0f ? body.max.x : -body.min.x;
        var forward = actor.data.mainRig.transform.forward; forward.y = 0f; forward.Normalize();
        if (ArenaCarTowerApproach.PassedFront(start.x * side, outerX, frontX, -side * forward.x))
        { kingFlank = flankStaging = flankBacking = false; kingCleared = true; return false; }
        // The plan is built once. flankZ lies just beyond king when the car is already past king's
        // near edge or the gap is too narrow for the body; otherwise it lies midway in the gap
        // between the two towers. flankStage lies outward of king's outer edge, and flankEnd lies
        // in front of king.
        if (!kingFlank)
        {
            var near = northSide > 0f ? kingBounds.min.z : -kingBounds.max.z;
            var far = northSide > 0f ? centralBounds.max.z : -centralBounds.min.z;
            // A car that has not yet reached the central tower's far z edge gets no flank.
            if (start.z * northSide < far) return false;
            var beyondGap = start.z * northSide > near || near - far < body.size.z + 0.16f;
            var inFrontCell = northSide > 0f ? body.min.z > kingBounds.max.z + 0.12f
                                            : body.max.z < kingBounds.min.z - 0.12f;
            flankStaging = beyondGap && !inFrontCell;
            flankZ = beyondGap ? (northSide > 0f ? kingBounds.max.z : kingBounds.min.z) + northSide * (body.extents.z + 0.20f)
                : northSide * (near + far) * 0.5f;
            var currentX = actor.data.mainRig.position.x;
            var near2 = body.extents.x + side * (body.center.x - currentX);
            var leaveNear = body.extents.x - side * (body.center.x - currentX);
            var outerEdge = side > 0f ? kingBounds.max.x : -kingBounds.min.x;
            var limit = RoadLimit - near2 - 0.25f;
            flankStage = side * Mathf.Min(limit, Mathf.Max(currentX * side, outerEdge + leaveNear + 2.5f));
            flankStartZ = start.z;
            flankBacking = flankStaging && start.x * side < flankStage * side - 0.25f;
            flankEnd = side * (frontX - near2 - 1.4f); kingFlank = true;
        }
        if (flankBacking && start.x * side >= flankStage * side - 0.25f) flankBacking = false;
        // The flank only yields waypoints while backing. Otherwise it is dropped and marked
        // cleared, and the car goes to the normal lane logic.
        if (!flankBacking) { kingFlank = false; kingCleared = true; return false; }
        if (flankStaging && (northSide > 0f ? body.min.z > kingBounds.max.z + 0.12f
                : body.max.z < kingBounds.min.z - 0.12f)) flankStaging = false;
        waypoint = new Vector3(flankBacking ? flankStage : flankEnd, RigHeight,
            flankBacking ? flankStartZ : flankZ);
        return true;
    }

    /// <summary>
    /// Turns the state set by TryWaypoint into this frame's movement and facing; returning false
    /// leaves native control in place. When no crossing is required, it falls back to the building
    /// detour.
    /// </summary>
    internal bool Steering(Unit actor, out Vector3 movement, out Vector3 facing)
    {
        facing = movement = Vector3.zero;
        if (ArenaCarDrive.Diagnostics) State = "init=" + initialized + " required=" + required + " crossing=" + crossing
            + " lined=" + lined + " backing=" + alignmentBacking + " realigns=" + realigns
            + " bankX=" + bankX.ToString("0.0") + " side=" + side + " lane=" + lane.ToString("0.0") + " flank=" + kingFlank;
        if (!initialized) return false;
        if (!required)
        {
            return BuildingDetour(actor, out movement, out facing);
        }
        buildingDetour = false;
        drive.Stopping = crossing; drive.LaneSide = crossing ? 0f : Mathf.Sign(lane);
        var position = actor.data.mainRig.position;
        if (kingFlank) return drive.Directions(actor,
            new Vector3(flankBacking ? flankStage : flankEnd, RigHeight, flankBacking ? flankStartZ : flankZ),
            new Vector3(-side, 0f, 0f), true, out movement, out facing);
        var latitudeLimit = RoadHalfWidth;
        float _, hullHalf, __;
        var hullKnown = drive.Hull(out _, out hullHalf, out __);
        // latitudeLimit is how far the rig may sit from the lane z while the hull stays on the
        // road, and it never goes below Margin. Example: a hull half of 0.8 gives 2.0196 - 0.8 -
        // 0.15 = 1.0696.
        if (hullKnown) latitudeLimit = Mathf.Max(Margin, latitudeLimit - hullHalf - 0.15f);
        // One-time abort of a commitment: the car is not lined up, is still more than 1.3755 out
        // on its own side, and is off the lane. Capping realigns leaves at least one realign for
        // the retry.
        if (crossing && hullKnown && !uncommitted && !lined && position.x * side > 1.3755357f
            && Mathf.Abs(position.z - lane) > latitudeLimit)
        { crossing = false; uncommitted = true; realigns = Mathf.Min(realigns, MaxRealigns - 1); }
        // A car already inside the bank and on the lane commits directly, which cancels any
        // alignment backing.
        if (!crossing && hullKnown && position.x * side < Bank && Mathf.Abs(position.z - lane) <= latitudeLimit)
        { crossing = true; alignmentBacking = false; }
        // A car outside the bank that is not lined up drives to the bank point first.
        if (!crossing && !alignmentBacking && !lined && position.x * side > bankX + Margin)
            return drive.Directions(actor, new Vector3(side * bankX, RigHeight, lane),
                new Vector3(-side, 0f, 0f), true, out movement, out facing);
        // Clearing alignmentChecked and setting forceRealign make this TryWaypoint call recompute
        // the stage. Only the state it sets is used; its waypoint is discarded.
        if (!crossing && !alignmentBacking && !lined && realigns < MaxRealigns)
        { realigns++; alignmentChecked = false; forceRealign = true; TryWaypoint(actor, position, lastDestination, out var ignored); }
        if (alignmentBacking)
            return drive.Directions(actor, new Vector3(alignmentStage, RigHeight, alignmentZ),
                new Vector3(-side, 0f, 0f), true, out movement, out facing);
        return drive.Directions(actor, new Vector3(-side * Exit(actor), RigHeight, lane),
            new Vector3(-side, 0f, 0f), !crossing, out movement, out facing);
    }

    // A committed forward corridor must stay clear of every rectangle.
    private float Exit(Unit actor)
    {
        // Returns bankX when the hull is unknown. Otherwise the result is cached for 0.25 s while
        // the obstacle revision, side and lane stay the same. It scans inward from bankX in steps
        // of 0.25 and keeps the first exit whose hull box, measured by hullLength and hullHalf,
        // stays 0.15 off every obstacle. Example: bankX 4.0 with a floor of 2.2755 tries 4.0, 3.75
        // and so on down to 2.5; if all are blocked, the floor is returned.
        if (!drive.Hull(out var hullLength, out var hullHalf, out var hullOffset)) return bankX;
        var revision = ArenaBuildingObstacles.Revision;
        if (revision == exitRevision && Time.time < exitAfter && exitSide == side && exitLane == lane) return exitX;
        exitRevision = revision; exitAfter = Time.time + 0.25f; exitSide = side; exitLane = lane;
        exitObstacles.Clear();
        foreach (var tower in ArenaSession.Current.Towers) if (tower && !tower.Destroyed) exitObstacles.Add(tower.DamageBounds);
        ArenaBuildingObstacles.AppendBounds(actor, exitObstacles);
        var lowest = Mathf.Min(bankX, Bank + Margin);
        exitX = lowest;
        for (var exit = bankX; exit >= lowest - 0.001f; exit -= 0.25f)
        {
            var centerX = -side * (exit + hullOffset);
            var clear = true;
            foreach (var bounds in exitObstacles)
            {
                if (Mathf.Abs(bounds.center.x - centerX) >= bounds.extents.x + hullLength + 0.15f
                    || Mathf.Abs(bounds.center.z - lane) >= bounds.extents.z + hullHalf + 0.15f)
                    continue;
                clear = false; break;
            }
            if (clear) { exitX = exit; break; }
        }
        return exitX;
    }

    /// <summary>
    /// Applies when the target is a live building the car is not in range of and the straight aim
    /// is blocked. The car then drives to the nearest point on the target's bounds, grown by twice
    /// the clearance plus Margin, while facing the bounds centre. The blocking test reruns every
    /// 0.12 s. The goal is rebuilt only when a detour starts or the target or obstacle revision
    /// changes.
    /// </summary>
    private bool BuildingDetour(Unit actor, out Vector3 movement, out Vector3 facing)
    {
        movement = facing = Vector3.zero;
        var target = actor.data.targetData ? actor.data.targetData.GetComponentInParent<Unit>() : null;
        if (!target || !target.data || target.data.Dead || actor.data.inRange || !ArenaBarrelRoller.Building(target))
        { buildingDetour = false; return false; }
        var revision = ArenaBuildingObstacles.Revision;
        if (target != detourTarget || revision != detourRevision || Time.time >= detourAfter)
        {
            var changed = target != detourTarget || revision != detourRevision;
            detourAfter = Time.time + 0.12f; detourRevision = revision; detourTarget = target;
            var position = actor.data.mainRig.position;
            var aim = ArenaBarrelRoller.Aim(target, position);
            var blocked = ArenaBuildingObstacles.Blocks(
                actor, position, aim, ArenaLargeUnitBody.Clearance(actor) + 0.12f, target);
            if (blocked && (!buildingDetour || changed))
            {
                var tower = target.GetComponent<ArenaTower>();
                Bounds bounds;
                // Bounds are taken from the tower's damage bounds, else from the obstacle
                // registry, else from the unit's body.
                bounds = tower ? tower.DamageBounds : ArenaBuildingObstacles.TryBounds(target, out bounds)
                    ? bounds : ArenaLargeUnitBody.Bounds(target);
                bounds.Expand(Vector3.one * (ArenaLargeUnitBody.Clearance(actor) * 2f + Margin));
                detourGoal = bounds.ClosestPoint(position);
                detourGoal.y = RigHeight;
                detourRoad = bounds.center - detourGoal; detourRoad.y = 0f; detourRoad.Normalize();
            }
            buildingDetour = blocked;
        }
        drive.Stopping = true; drive.LaneSide = 0f;
        return buildingDetour && detourRoad.sqrMagnitude > 0.001f
            && drive.Directions(actor, detourGoal, detourRoad, true, out movement, out facing);
    }
    internal void Turn(Unit actor, Vector3 facing) { drive.Turn(actor, facing); }

    /// <summary>
    /// Gate for both patches. It returns false, leaving native behaviour alone, unless the arena is
    /// ready and the actor is an active, locally controlled, live vehicle in the arena's scene that
    /// has a target, is not in range and is not waiting to deploy.
    /// </summary>
    internal static bool Directions(Unit actor, out Vector3 movement, out Vector3 facing)
    {
        movement = facing = Vector3.zero;
        if (!MelneRen.Selected || !ArenaSession.Current ||
            !ArenaSession.Current.Ready || !ArenaLargeUnitBody.IsVehicle(actor) ||
            actor.gameObject.scene != ArenaSession.Current.gameObject.scene ||
            !actor.data || actor.data.Dead || !actor.data.mainRig ||
            !actor.data.targetMainRig || !actor.api || !actor.api.Active ||
            actor.api.IsRemotelyControlled || actor.data.inRange) return false;
        var deployment = actor.GetComponent<ArenaUnitDeployment>();
        if (deployment && deployment.Waiting) return false;
        return ArenaBridgeGuidance.CarSteering(actor, out movement, out facing);
    }
}

[HarmonyPatch(typeof(UnitAPI), "SetLookDirection")]
internal static class ArenaCarBridgeHeading
{
    /// <summary>
    /// Replaces the look direction requested by the native AI with the steering facing whenever
    /// Directions takes control.
    /// </summary>
    private static void Prefix(UnitAPI __instance, ref Vector3 localDirection)
    {
        if (!MelneRen.Selected || !__instance) return;
        var actor = ArenaUnitAccess.Actor(__instance);
        if (ArenaCarBridge.Directions(actor, out _, out var facing)) localDirection = facing;
    }
}

// Keep the native horizontal speed and vertical force, redirected along the car's steering.
[HarmonyPatch(typeof(MovementHandler), "Move")]
internal static class ArenaCarBridgeMotion
{
    /// <summary>
    /// After each load of the private force field, it inserts this.data and a call to Steer, so
    /// Steer receives the loaded vector and its result replaces it on the stack. Any count other
    /// than two throws, so the patch fails instead of applying partly.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var force = AccessTools.Field(typeof(MovementHandler), "force");
        var data = AccessTools.Field(typeof(MovementHandler), "data");
        var steer = AccessTools.Method(typeof(ArenaCarBridgeMotion), nameof(Steer));
        var replaced = 0;
        foreach (var instruction in instructions)
        {
            yield return instruction;
            if (instruction.opcode != OpCodes.Ldfld || !Equals(instruction.operand, force)) continue;
            yield return new CodeInstruction(OpCodes.Ldarg_0);
            yield return new CodeInstruction(OpCodes.Ldfld, data);
            yield return new CodeInstruction(OpCodes.Call, steer);
            replaced++;
        }
        if (replaced != 2) throw new InvalidOperationException("Expected two native body movement force reads.");
    }

    /// <summary>
    /// Keeps the native horizontal magnitude and vertical component but points the horizontal part
    /// along the steering movement. Example: force (3, 1, 4) with movement (1, 0, 0) becomes (5, 1,
    /// 0). The car is turned toward facing only when that magnitude is above zero.
    /// </summary>
    internal static Vector3 Steer(Vector3 original, DataHandler data)
    {
        if (!MelneRen.Selected || !data) return original;
        if (!ArenaCarBridge.Directions(data.unit, out var horizontal, out var facing)) return original;
        var speed = Mathf.Sqrt(original.x * original.x + original.z * original.z);
        if (speed > 0f) ArenaBridgeGuidance.CarTurn(data.unit, facing);
        return new Vector3(horizontal.x * speed, original.y, horizontal.z * speed);
    }
}
