/*
 * Turns a goal position and road direction into per-step drive and facing commands for one
 * car-like unit, and applies its steering by editing rigidbody velocities. On the first call,
 * Directions measures the body. It then starts or refreshes a path search through path.Begin,
 * handing over the Clear step test and the CanPlan liveness check, and steers along the result
 * with pure-pursuit curvature. Escaping overrides that control with a short forced manoeuvre when
 * the car stays idle too long. Turn reads the curve and found state that Directions left behind,
 * so Directions must run earlier in the same fixed step.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

internal sealed class ArenaCarDrive
{
    /// <summary>
    /// Both delegates are built once in the constructor, so every path.Begin call receives the same
    /// step test and liveness test instances.
    /// </summary>
    private readonly Func<Vector3, Vector3, Vector3, Vector3, bool> clear;
    private readonly Func<bool> alive;
    internal string State = "";
    internal ArenaCarDrive() { clear = Clear; alive = CanPlan; }
    /// <summary>
    /// A plan stays valid only while the owner exists and is not dead, MelneRen.Selected holds, a
    /// session is current, and the owner sits in that session's scene.
    /// </summary>
    private bool CanPlan() { return owner && owner.data && !owner.data.Dead && MelneRen.Selected && ArenaSession.Current && owner.gameObject.scene == ArenaSession.Current.gameObject.scene; }
    /// <summary>
    /// Filled only when Diagnostics is on at the moment a car first initializes; nothing here
    /// removes entries.
    /// </summary>
    internal static readonly Dictionary<Unit, ArenaCarDrive> Cars = new Dictionary<Unit, ArenaCarDrive>();
    internal static bool Diagnostics;
    private Unit owner;
    private bool initialized, planned, found, lastReverse;
    private float halfLength, halfWidth, offsetLength, offsetWidth, referenceLength, referenceWidth;
    private float plannedAt, progressAt, lastControlTime, curve, throttle, gear = 1f, lastTorqueTime = float.NegativeInfinity;
    private Vector3 command, lastGoal, lastRoad, plannedPosition, progressPosition;
    private const float IdleLimit = 2.5f, EscapeSeconds = 1.6f, EscapeSpeed = 1.5f;
    private float idleAt, escapeUntil;
    private Vector3 idlePosition;
    internal float LaneSide;   // Nonzero: this body may not cross the local river.
    private const float KeepSide = 2f;
    private bool replan;
    private int escapes;
    internal bool Stopping;    // Near its goal, a stopping body does not try to escape.
    private readonly ArenaBarrierPolicy ground = ArenaBarrierPolicy.Create(0.7344f);
    private readonly List<Bounds> obstacles = new List<Bounds>();
    private int obstacleRevision = -1;
    private readonly List<Rigidbody> rigs = new List<Rigidbody>();
    private readonly ArenaCarPath path = new ArenaCarPath();

    internal bool Directions(Unit actor, Vector3 goal, Vector3 road, bool reverse, out Vector3 movement, out Vector3 facing)
    {
        if (ArenaBoulderStatus.Blocks(actor)) { facing = movement = Vector3.zero; return true; }
        Rigidbody rig = actor.data.mainRig;
        Vector3 center = rig.worldCenterOfMass; center.y = 12.088128f;
        Vector3 forward = rig.transform.forward; forward.y = 0; movement = facing = Vector3.zero;
        if (forward.sqrMagnitude < .01f) return true; forward.Normalize();
        // The first call measures the body in the car's own frame by projecting the axis-aligned
        // bounds extents onto forward and its perpendicular, with a floor of 0.25. Example:
        // extents x 1, z 2 while facing +z give halfLength 2 and halfWidth 1.
        if (!initialized) { owner = actor; if (Diagnostics) Cars[actor] = this; Bounds body = ArenaBodyGeometry.Read(actor, false).Bounds; Vector3 rightEdge = Right(forward);
            halfLength = Mathf.Max(.25f, Mathf.Abs(forward.x) * body.extents.x + Mathf.Abs(forward.z) * body.extents.z);
            halfWidth = Mathf.Max(.25f, Mathf.Abs(rightEdge.x) * body.extents.x + Mathf.Abs(rightEdge.z) * body.extents.z);
            // offsetLength/offsetWidth place the bounds center relative to the mass center;
            // referenceLength/referenceWidth place the mass center relative to the rig position.
            Vector3 from = body.center - center;
            offsetLength = Vector3.Dot(from, forward); offsetWidth = Vector3.Dot(from, rightEdge);
            Vector3 drivePoint = center - rig.position;
            referenceLength = Vector3.Dot(drivePoint, forward); referenceWidth = Vector3.Dot(drivePoint, rightEdge);
            // Only non-kinematic rigidbodies owned by this unit and not under a Holdable go into
            // the list that Turn steers.
            foreach (var child in actor.GetComponentsInChildren<Rigidbody>(true))
                if (child.GetComponentInParent<Unit>() == actor && !child.GetComponentInParent<Holdable>() && !child.isKinematic) rigs.Add(child);
            command = forward; idleAt = progressAt = Time.fixedTime; idlePosition = progressPosition = center; initialized = true; }
        // The goal names where the rig position should end, so the stored rig-to-mass-center
        // offset, laid out along the road, shifts it into the same frame as center.
        goal += road * referenceLength + Right(road) * referenceWidth;
        goal.y = center.y; float speed = Vector3.Dot(rig.velocity, forward);
        // Any move over 0.1 m restarts the progress clock that blockedBoulder reads.
        if ((center - progressPosition).sqrMagnitude > .01f) { progressPosition = center; progressAt = Time.fixedTime; }
        // Stuck means no progress for over a second, near-zero speed, and either more than 0.2 m
        // from the goal or not yet lined up with the road.
        bool blockedBoulder = Time.fixedTime - progressAt > 1f && Mathf.Abs(speed) < .1f && ((goal - center).sqrMagnitude > .04f || Vector3.Dot(forward, road) < .998f);
        bool wasFound = found; found = path.Found;
        // A new plan is forced on first use, when the obstacle revision changes, when the goal
        // moves about 0.14 m, when the road turns, or when reverse flips.
        bool changed = !planned || obstacleRevision != ArenaBuildingObstacles.Revision || (goal - lastGoal).sqrMagnitude > .02f || Vector3.Dot(road, lastRoad) < .999f || lastReverse != reverse;
        // Otherwise, a missing path is retried after the car moves 0.5 m. An idle planner also
        // searches again after 0.5 s (path found) or 2 s (none) if there is no path, the car is
        // stuck, or it has left the path.
        if (changed || (!found && (center - plannedPosition).sqrMagnitude > .25f) || (!path.Pending && Time.fixedTime - plannedAt > (found ? .5f : 2f) && (!found || blockedBoulder || path.Deviated(center)))) {
            RefreshObstacles(actor);
            plannedAt = Time.fixedTime;
            plannedPosition = center;
            // Obstacles are rebuilt first because Clear reads them while the search runs.
            lastGoal = goal; lastRoad = road; lastReverse = reverse; planned = true; path.Begin(center, forward, goal, road, reverse, clear, alive);
            // Resetting progress gives a new plan a full second before it can count as stuck.
            progressAt = Time.fixedTime; progressPosition = center;
        }
        bool wasPending = path.Pending;
        if (wasPending) ArenaCarPath.Service();
        found = path.Found;
        if (wasPending && !path.Pending) { progressAt = Time.fixedTime; progressPosition = center; }
        // Control is recomputed at most once per fixed step unless the plan changed or a path
        // appeared or vanished.
        if (changed || found != wasFound || lastControlTime != Time.fixedTime) {
            lastControlTime = Time.fixedTime;
            throttle = 0; curve = 0; float heldGear = gear;
            if (found && path.Follow(center, speed, out var target, out gear, out var remaining)) {
                Vector3 vector = target - center; vector.y = 0;
                // Curvature of the arc tangent to forward through the target is 2·cross/distance².
                // With forward +z and target offset (1, 0, 2), cross is −1 and distance² is 5, so
                // curve is −0.4, inside the ±0.54 clamp.
                if (vector.sqrMagnitude > .01f) curve = Mathf.Clamp(2f * (forward.x * vector.z - forward.z * vector.x) / vector.sqrMagnitude, -.54f, .54f);
                // Corner speed is .715/|curve| capped at 3, or 4 on near-straight paths, and at
                // most 1.3 in reverse. A curve of 0.4 gives about 1.79.
                float cornerSpeed = Mathf.Abs(curve) > .1f ? Mathf.Min(3f, .715f / Mathf.Abs(curve)) : 4f; if (gear < 0) cornerSpeed = Mathf.Min(cornerSpeed, 1.3f);
                cornerSpeed *= ArenaBoulderStatus.SpeedScale(actor);
                // The braking cap is sqrt(4·(remaining − 0.06)); with 1.06 m left, speed may not
                // exceed 2.
                cornerSpeed = Mathf.Min(cornerSpeed, Mathf.Sqrt(Mathf.Max(0, remaining - .06f) * 4f));
                // Multiplying by gear makes reverse travel count as positive speed, so the same
                // error formula works both ways.
                throttle = Mathf.Clamp((cornerSpeed - speed * gear) * .8f, -1, 1);
                command = ArenaCarPath.Rotate(forward, curve * .55f);
            }
            // During an escape window, the gear chosen by Escaping replaces the one Follow
            // returned.
            if (Time.fixedTime < escapeUntil) gear = heldGear;
        }
        // Without a path the car brakes toward zero speed and points straight ahead.
        if (!found) { throttle = Mathf.Clamp(-speed * gear * .8f, -1, 1); command = forward; }
        if (Escaping(center, forward, goal)) { Vector3 toGoal = goal - center; toGoal.y = 0;
            // Escape steering aims at the goal and is mirrored by gear when reversing. It is
            // divided by at least 1 and kept to a magnitude of at least 0.2, so the car always
            // turns.
            curve = gear * Mathf.Clamp(2 * (forward.x * toGoal.z - forward.z * toGoal.x) / Mathf.Max(1, toGoal.sqrMagnitude), -.54f, .54f);
            if (Mathf.Abs(curve) < .2f) curve = curve < 0 ? -.2f : .2f;
            throttle = Mathf.Clamp((EscapeSpeed - speed * gear) * .8f, -1, 1);
            command = ArenaCarPath.Rotate(forward, curve * .55f); }
        movement = forward * (gear * throttle); facing = command;
        if (Diagnostics) State = "t=" + Time.fixedTime.ToString("0.0") + " found=" + found + " pending=" + path.Pending + " escaping=" + (Time.fixedTime < escapeUntil) + " escapes=" + escapes + " gear=" + gear + " throttle=" + throttle.ToString("0.00") + " stopping=" + Stopping + " speed=" + speed.ToString("0.00") + " halfWidth=" + halfWidth.ToString("0.00");
        return true;
    }
    /// <summary>
    /// Reports the half-length and half-width, plus the forward offset of the bounds center from
    /// the rig position; returns false until Directions has measured them.
    /// </summary>
    internal bool Hull(out float length, out float width, out float offset)
    {
        length = halfLength; width = halfWidth;
        offset = referenceLength + offsetLength;
        return initialized;
    }
    /// <summary>
    /// Returns true while an escape window is open. It opens a new 1.6 s window after 2.5 s of
    /// moving under 0.2 m with no search pending, unless Stopping within 1 m of the goal.
    /// </summary>
    private bool Escaping(Vector3 position, Vector3 forward, Vector3 goal)
    {
        float now = Time.fixedTime;
        if ((position - idlePosition).sqrMagnitude > .04f) { idlePosition = position; idleAt = now; }
        if (now < escapeUntil) return true;
        // An escape taken while a path existed set replan; once its window ends, clearing planned
        // forces a fresh search on the next Directions call.
        if (replan) { replan = false; planned = false; }
        if (path.Pending || now - idleAt < IdleLimit) return false;
        if (Stopping && (goal - position).sqrMagnitude < 1f) return false;
        Vector3 toGoal = goal - position; toGoal.y = 0;
        // Gear alternates with escape parity. With a path, the first escape backs away from a goal
        // ahead; without one, it drives toward it. Example: goal ahead, escapes 0, found gives
        // gear −1.
        if (found) { gear = Vector3.Dot(forward, toGoal) >= 0 == (escapes % 2 == 0) ? -1 : 1; replan = true; }
        else gear = Vector3.Dot(forward, toGoal) >= 0 == (escapes % 2 == 0) ? 1 : -1;
        escapes++; idleAt = now; escapeUntil = now + EscapeSeconds;
        return true;
    }
    private float steeringRate;
    /// <summary>
    /// Runs at most once per fixed step, and only while a path exists or an escape is running.
    /// </summary>
    internal void Turn(Unit actor, Vector3 facing)
    {
        if (ArenaBoulderStatus.Blocks(actor)) return;
        if (lastTorqueTime == Time.fixedTime) return; lastTorqueTime = Time.fixedTime;
        Rigidbody main = actor.data.mainRig;
        if (main.isKinematic || (!found && Time.fixedTime >= escapeUntil)) return;
        Vector3 forward = main.transform.forward; forward.y = 0; forward.Normalize();
        float speed = Vector3.Dot(main.velocity, forward);
        // Desired yaw rate is curvature times speed, negated so a positive curve turns toward the
        // side Right returns, capped at ±0.99. steeringRate then approaches it by at most 1.98·dt
        // per step.
        float target = Mathf.Clamp(-curve * speed, -.99f, .99f);
        steeringRate += Mathf.Clamp(target - steeringRate, -1.98f * Time.fixedDeltaTime, 1.98f * Time.fixedDeltaTime);
        float change = steeringRate - main.angularVelocity.y;
        Vector3 pivot = Vector3.zero, velocity = Vector3.zero; float weight = 0;
        // The mass-weighted center and velocity of the steered rigs give the pivot the whole body
        // turns about.
        foreach (Rigidbody r in rigs) if (r && !r.isKinematic) { pivot += r.worldCenterOfMass * r.mass; velocity += r.velocity * r.mass; weight += r.mass; }
        if (weight <= 0) return; pivot /= weight; velocity /= weight;
        Vector3 leap = new Vector3(0, change, 0);
        Vector3 side = Right(forward);
        Vector3 bodyOffset = side * Mathf.Clamp(-Vector3.Dot(velocity, side), -8f * Time.fixedDeltaTime, 8f * Time.fixedDeltaTime);
        // Each rig gets the same yaw change plus the matching tangential velocity about the pivot,
        // so the parts turn as one. bodyOffset cancels sideways drift by at most 8·dt per step.
        foreach (Rigidbody r in rigs) if (r && !r.isKinematic) { r.angularVelocity += leap; r.velocity += Vector3.Cross(leap, r.worldCenterOfMass - pivot) + bodyOffset; }
    }
    /// <summary>
    /// Runs only when a plan starts; the stored revision lets Directions detect later building
    /// changes.
    /// </summary>
    private void RefreshObstacles(Unit actor)
    {
        obstacles.Clear();
        obstacleRevision = ArenaBuildingObstacles.Revision;
        foreach (ArenaTower source in ArenaSession.Current.Towers) if (source && !source.Destroyed) obstacles.Add(source.DamageBounds);
        ArenaBuildingObstacles.AppendBounds(actor, obstacles);
    }
    /// <summary>
    /// Step test for the path search. It rejects a step that breaks the lane rule, pushes deeper
    /// into an obstacle, or crosses ground the policy blocks at a corner or at the center.
    /// </summary>
    private bool Clear(Vector3 from, Vector3 fromHeading, Vector3 to, Vector3 heading)
    {
        // With LaneSide set, a step ending less than 2 m on its own side of z = 0 may not move
        // further toward that line; holding level or moving away is allowed.
        if (LaneSide != 0 && to.z * LaneSide < KeepSide && to.z * LaneSide < from.z * LaneSide - .001f) return false;
        Vector3 nextSide = Right(heading), currentSide = Right(fromHeading);
        Vector3 nextCenter = to + heading * offsetLength + nextSide * offsetWidth;
        Vector3 currentCenter = from + fromHeading * offsetLength + currentSide * offsetWidth;
        // A car already overlapping a tower may exit it (or bind against it),
        // but a step may never increase its penetration of that tower.
        foreach (Bounds b in obstacles)
        {
            float next = Penetration(nextCenter, heading, nextSide, b);
            if (next <= 0) continue;
            float current = Penetration(currentCenter, fromHeading, currentSide, b);
            if (current <= 0 || next >= current - .002f) return false;
        }
        // Samples 0–3 are the corners (bit 0 picks the length sign, bit 1 the width sign) and
        // sample 4 is the center; each is checked from its current to its next position.
        for (int sample = 0; sample < 5; sample++)
        {
            float length = sample == 4 ? 0 : (sample & 1) == 0 ? -halfLength : halfLength;
            float width = sample == 4 ? 0 : (sample & 2) == 0 ? -halfWidth : halfWidth;
            Vector3 currentPoint = currentCenter + fromHeading * length + currentSide * width;
            Vector3 point = nextCenter + heading * length + nextSide * width;
            if (!ground.Traversable(new ArenaBarrierPolicy.Point(currentPoint.x, currentPoint.z), new ArenaBarrierPolicy.Point(point.x, point.z))) return false;
        }
        return true;
    }
    // Directional overlap depth; > 0 is penetration, <= 0 is clearance.
    private float Penetration(Vector3 center, Vector3 forward, Vector3 right, Bounds box)
    {
        // Separating-axis test over world x, world z and the car's two axes, each with a 0.1
        // margin. The smallest overlap is returned, so any separating axis makes the result
        // non-positive.
        Vector3 d = box.center - center, e = box.extents;
        float x = e.x + Mathf.Abs(forward.x) * halfLength + Mathf.Abs(right.x) * halfWidth + .1f - Mathf.Abs(d.x);
        float z = e.z + Mathf.Abs(forward.z) * halfLength + Mathf.Abs(right.z) * halfWidth + .1f - Mathf.Abs(d.z);
        float axisA = halfLength + Mathf.Abs(forward.x) * e.x + Mathf.Abs(forward.z) * e.z + .1f - Mathf.Abs(Vector3.Dot(d, forward));
        float axisB = halfWidth + Mathf.Abs(right.x) * e.x + Mathf.Abs(right.z) * e.z + .1f - Mathf.Abs(Vector3.Dot(d, right));
        return Mathf.Min(Mathf.Min(x, z), Mathf.Min(axisA, axisB));
    }
    /// <summary>
    /// Quarter turn in the ground plane; forward +z gives −x.
    /// </summary>
    private static Vector3 Right(Vector3 forward) { return new Vector3(-forward.z, 0, forward.x); }
}
