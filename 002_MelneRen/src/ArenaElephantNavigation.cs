using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Unity.Entities;
using UnityEngine;

internal static class ArenaElephantSteering
{
    internal static float Forward(float alignment)
    {
        // Alignment at or below 0.1 (or NaN) gives no forward drive, at or above 0.75 full drive,
        // and a linear ramp between; e.g. 0.425 gives (0.425 - 0.1) / 0.65 = 0.5.
        return float.IsNaN(alignment) || alignment <= 0.1f
            ? 0f
            : alignment >= 0.75f ? 1f : (alignment - 0.1f) / 0.65f;
    }
}

[HarmonyPatch(typeof(UnitAPI), "SetMovementSpeed")]
internal static class ArenaElephantNavigationPatch
{
    [HarmonyPriority(-10)]
    private static void Postfix(UnitAPI __instance)
    {
        ArenaElephantNavigation.Advance(__instance);
    }
}

[HarmonyPatch(typeof(UnitAPI), "SetLookDirection")]
internal static class ArenaElephantLookPatch
{
    [HarmonyPriority(-10)]
    private static void Prefix(UnitAPI __instance, ref Vector3 localDirection)
    {
        Vector3 direction;
        if (ArenaElephantNavigation.TryDirection(__instance, out var _, out direction))
            localDirection = direction;
    }
}

internal sealed class ArenaElephantNavigation : MonoBehaviour
{
    private readonly List<ArenaBarrierPolicy.Point> seed = new List<ArenaBarrierPolicy.Point>(2);
    private readonly List<ArenaBarrierPolicy.Rect> boxes = new List<ArenaBarrierPolicy.Rect>();
    private List<ArenaBarrierPolicy.Point> route;
    private Vector3 destination;
    private float nextPlan;
    private int leg;
    private int steeringFrame = -1;
    private bool planned;
    private ArenaBarrierPolicy policy;
    private float drive = 1f;
    private float steeringFixed;
    private Vector3 steeringOrigin;
    private Vector3 steeringDirection;
    private bool steeringValid;
    private int obstacleRevision = -1;
    private bool direct;
    private float nextRefresh;
    private float progressAt;
    private float bestProgress;

    internal static void Advance(UnitAPI api)
    {
        Vector3 direction;
        Unit unit;
        if (!TryDirection(api, out unit, out direction)) return;
        api.SetLookDirection(direction, false);
        Vector3 facing = unit.data.characterForwardObject ? unit.data.characterForwardObject.forward
            : unit.Input.Direction.forward;
        facing.y = 0f;
        unit.Input.inputDirection = Vector3.forward * (unit.GetComponent<ArenaElephantNavigation>().drive
            * ArenaElephantSteering.Forward(Vector3.Dot(facing.normalized, direction)));
    }

    internal static bool TryDirection(UnitAPI api, out Unit unit, out Vector3 direction)
    {
        unit = null;
        direction = Vector3.zero;
        if (!MelneRen.Selected || !ArenaSession.Current || !ArenaSession.Current.Ready || !api || !api.Active
            || api.IsRemotelyControlled) return false;
        unit = ArenaUnitAccess.Actor(api);
        if (!ArenaIceGiantTowerPassage.Elephant(unit) || !unit.data || unit.data.Dead || !unit.data.mainRig
            || !unit.Input) return false;
        ArenaUnitDeployment deployment = unit.GetComponent<ArenaUnitDeployment>();
        if (deployment && deployment.Waiting) return false;
        ArenaTower target = unit.data.targetData ? unit.data.targetData.GetComponentInParent<ArenaTower>()
            : unit.data.targetMainRig ? unit.data.targetMainRig.GetComponentInParent<ArenaTower>() : null;
        if (!target || target.Destroyed || !target.Ready) return false;
        // A unit already inside its attack range is left where it stands.
        if (target.CanBeAttackedBy(unit) && unit.data.inRange) return false;
        Vector3 from = unit.data.mainRig.position;
        ArenaElephantNavigation state = unit.GetComponent<ArenaElephantNavigation>();
        if (!state)
            state = unit.gameObject.AddComponent<ArenaElephantNavigation>();
        // The result is cached per frame, fixed step and origin, because both the movement-speed
        // postfix and the look-direction prefix ask for it; a repeat call in the same step reuses
        // the direction and validity.
        if (state.steeringFrame == Time.frameCount && state.steeringFixed == Time.fixedTime
            && state.steeringOrigin == from)
        {
            direction = state.steeringDirection;
            return state.steeringValid;
        }
        Vector3 tower = target.GroundPosition;
        GameObjectEntity owner = unit.GetComponent<GameObjectEntity>();
        Vector3 goal;
        if (!ArenaBridgeGuidance.TryWaypoint(owner ? owner.Entity : Entity.Null, from, tower, out goal))
            goal = ArenaIceGiantTowerPassage.CrownObstacle(unit, target.DamageBounds, null).ClosestPoint(from);
        // Goal height is pinned to a fixed value so that goals compared across frames differ only
        // in the horizontal plane.
        goal.y = 12.088128f;
        state.steeringFrame = Time.frameCount;
        state.steeringFixed = Time.fixedTime;
        state.steeringOrigin = from;
        state.steeringValid = state.Direction(unit, from, goal, out direction);
        state.steeringDirection = direction;
        return state.steeringValid;
    }

    private bool Direction(Unit unit, Vector3 from, Vector3 goal, out Vector3 direction)
    {
        direction = Vector3.zero;
        drive = 1f;
        int revision = ArenaBuildingObstacles.Revision;
        // A replan is forced when buildings changed, the goal crossed the x = 0 side, or moved
        // more than 0.8 in z or more than 2 overall (squared distance 4).
        bool cornerChanged = planned && (revision != obstacleRevision
            || Mathf.Sign(goal.x) != Mathf.Sign(destination.x)
            || Mathf.Abs(goal.z - destination.z) > 0.8f
            || (goal - destination).sqrMagnitude > 4f);
        bool needPlan = !planned || Time.time >= nextRefresh || cornerChanged;
        if (needPlan)
        {
            ArenaBodyGeometry.Sample body = ArenaBodyGeometry.Read(unit, false);
            obstacleRevision = revision;
            ArenaLargeUnitNavigation.FillObstacles(unit, boxes, body);
            policy = ArenaLargeUnitBody.Policy(unit, body.Bounds).WithObstacles(boxes);
            seed.Clear();
            seed.Add(new ArenaBarrierPolicy.Point(from.x, from.z));
            seed.Add(new ArenaBarrierPolicy.Point(goal.x, goal.z));
            // Obstacles and policy are rebuilt at most every 0.1 seconds unless the goal or
            // obstacles change.
            nextRefresh = Time.time + 0.1f;
            ArenaBarrierPolicy.Point at = seed[0], far = seed[1], fastPath;
            // The straight line counts as direct only if no box blocks it and the policy lets the
            // full move through, ending within 0.001 of the goal.
            direct = ArenaObstacleRoute.Clear(at, far, boxes)
                && policy.Constrain(at, far, 0f, 0f, out fastPath)
                && Distance(fastPath, far) < 0.001f;
            if (direct)
            {
                route = null;
                destination = goal;
                planned = true;
            }
            else if (!planned || cornerChanged || (Time.time >= nextPlan
                && (route == null || Time.time - progressAt > 0.8f)))
            {
                destination = goal;
                nextPlan = Time.time + 0.8f;
                planned = true;
                List<ArenaBarrierPolicy.Point> found;
                if (ArenaObstacleRoute.Try(seed, boxes, policy, delegate { return true; }, out found))
                {
                    route = found;
                    leg = 1;
                    bestProgress = 0f;
                    progressAt = Time.time;
                }
                else if (cornerChanged)
                    route = null;
            }
        }
        if (direct || route == null) return Steer(from, goal, goal, out direction);
        Vector3 velocity = unit.data.mainRig.velocity;
        float speed = velocity.magnitude;
        float progress;
        ArenaBarrierPolicy.Point wanted = ArenaElephantRoute.Ahead(route,
            new ArenaBarrierPolicy.Point(from.x, from.z), ref leg,
            Mathf.Clamp(0.6f + speed * 0.5f, 0.9f, 1.6f), 0.65f, out progress);
        // Progress only counts as new when it beats the best by more than 0.08, so jitter in place
        // does not reset the stall timer.
        if (progress > bestProgress + 0.08f)
        {
            bestProgress = progress;
            progressAt = Time.time;
        }
        return Steer(from, new Vector3(wanted.X, from.y, wanted.Z), goal, out direction);
    }

    private static float Distance(ArenaBarrierPolicy.Point a, ArenaBarrierPolicy.Point b)
    {
        return new Vector2(a.X - b.X, a.Z - b.Z).magnitude;
    }

    private bool Steer(Vector3 from, Vector3 aim, Vector3 goal, out Vector3 direction)
    {
        direction = Vector3.zero;
        if (policy == null) return false;
        ArenaBarrierPolicy.Point origin = new ArenaBarrierPolicy.Point(from.x, from.z);
        ArenaBarrierPolicy.Point wanted = new ArenaBarrierPolicy.Point(aim.x, aim.z), move;
        if (policy.Constrain(origin, wanted, 0f, 0f, out move))
        {
            direction = new Vector3(move.X - from.x, 0f, move.Z - from.z);
            if (direction.sqrMagnitude > 0.01f)
            {
                direction.Normalize();
                return true;
            }
        }
        // When the policy blocks the aimed move, drive drops to zero so the unit turns toward the
        // goal without walking forward.
        drive = 0f;
        direction = goal - from;
        direction.y = 0f;
        // Returns false when the goal is within 0.1 horizontally, since no heading can be formed.
        if (direction.sqrMagnitude < 0.01f) return false;
        direction.Normalize();
        return true;
    }
}

internal static class ArenaElephantRoute
{
    internal static ArenaBarrierPolicy.Point Ahead(IList<ArenaBarrierPolicy.Point> route,
        ArenaBarrierPolicy.Point position, ref int leg, float ahead, float reach, out float progress)
    {
        progress = 0f;
        // With fewer than two points there is no leg, so the current position is the aim and
        // progress stays 0.
        if (route == null || route.Count < 2) return position;
        // Leg is clamped to 1..Count-1 so route[leg - 1] and route[leg] are always valid indices.
        leg = Math.Max(1, Math.Min(route.Count - 1, leg));
        while (leg < route.Count - 1)
        {
            ArenaBarrierPolicy.Point from = route[leg - 1], to = route[leg];
            float dx = to.X - from.X, dz = to.Z - from.Z;
            float fromX = position.X - to.X, fromZ = position.Z - to.Z;
            // Advancing stops at the first leg whose end is still more than reach away and still
            // ahead along the leg; the final leg is never skipped.
            if (fromX * fromX + fromZ * fromZ > reach * reach && fromX * dx + fromZ * dz < 0f) break;
            leg++;
        }
        for (int i = 1; i < leg; i++)
            progress += Distance(route[i - 1], route[i]);
        ArenaBarrierPolicy.Point start = route[leg - 1], end = route[leg];
        float length = Distance(start, end);
        // A zero-length leg would divide by zero below, so its end is returned directly.
        if (length < 0.0001f) return end;
        float forwardX = (end.X - start.X) / length, forwardZ = (end.Z - start.Z) / length;
        float along = Math.Max(0f, Math.Min(length,
            (position.X - start.X) * forwardX + (position.Z - start.Z) * forwardZ));
        progress += along;
        // The aim stays at least 0.1 ahead of the projected position but never past the leg's end.
        float distance = Math.Min(length, along + Math.Max(0.1f, ahead));
        return new ArenaBarrierPolicy.Point(start.X + forwardX * distance, start.Z + forwardZ * distance);
    }

    private static float Distance(ArenaBarrierPolicy.Point from, ArenaBarrierPolicy.Point to)
    {
        float dx = from.X - to.X, dz = from.Z - to.Z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }
}
