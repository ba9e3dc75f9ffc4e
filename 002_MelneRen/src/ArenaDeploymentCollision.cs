/*
 * Pushes nearby units out of the way when a unit is placed during an arena session. OnPlaced
 * starts from the placed unit's main rig and checks every unit from the TeamSystem, using clamped
 * radii for both vertical and horizontal overlap. Each unit it overlaps gets an
 * ArenaDeploymentBump, which picks a direction that has a clear path and floor under its end, then
 * eases the offset in over fixed steps. The bump moves all of the unit's rigidbodies together and
 * tells same-team units in its group to shift their deployment floor and retarget.
 */
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;

internal static class ArenaDeploymentCollision
{
    /// <summary>
    /// True for a live unit that has an ArenaTower or ArenaPlaceableBuilding, or that
    /// MelneRenLocal.BuildingKinds reports as a building; OnPlaced never pushes such units.
    /// </summary>
    internal static bool BlocksPlacement(Unit occupant) => (bool)occupant &&
        (occupant.GetComponent<ArenaTower>() || occupant.GetComponent<ArenaPlaceableBuilding>() || MelneRenLocal.BuildingKinds.IsBuilding(occupant));

    /// <summary>
    /// Keeps the overlap radius between 0.25 and 0.65, so a thickness of 1.0 is treated as 0.65 and
    /// a thickness of 0.1 as 0.25.
    /// </summary>
    internal static float Radius(Unit unit) => Mathf.Clamp(unit.thickness, .25f, .65f);

    /// <summary>
    /// The unit's own object plus its spawnedObjects, without destroyed entries or duplicates; a
    /// null spawnedObjects array counts as empty.
    /// </summary>
    internal static IEnumerable<GameObject> Roots(Unit unit) => new[] { unit.gameObject }
        .Concat(unit.spawnedObjects ?? System.Array.Empty<GameObject>())
        .Where(root => (bool)root)
        .Distinct();

    internal static void OnPlaced(Unit placed)
    {
        // The placed unit's main rig is the origin every overlap is measured from, so nothing
        // happens without it.
        if (!MelneRen.Selected || !ArenaSession.Current || !placed || !placed.data || !placed.data.mainRig) return;
        var teams = Unity.Entities.World.Active?.GetExistingManager<Landfall.TABS.AI.Systems.TeamSystem>();
        if (teams == null) return;
        var origin = placed.data.mainRig.position;
        float placedRadius = Radius(placed);
        // Seeded with the placed unit's own bodies, so neither it nor anything it spawned is
        // pushed away from itself.
        var carriedBodies = new HashSet<Rigidbody>(Roots(placed).SelectMany(root => root.GetComponentsInChildren<Rigidbody>()));
        foreach (var occupant in teams.GetAllUnits())
        {
            if (!occupant || !occupant.data || occupant.data.Dead || !occupant.data.mainRig || ArenaDeploymentCollision.BlocksPlacement(occupant) ||
                occupant.gameObject.scene != placed.gameObject.scene) continue;
            float occupantRadius = Radius(occupant);
            // Units too far apart in height cannot touch: radii 0.5 and 0.5 allow a height gap of
            // up to 1.4. Units whose main rig is already in the carried set are skipped too.
            if (Mathf.Abs(occupant.data.mainRig.position.y - origin.y) > placedRadius + occupantRadius + .4f ||
                carriedBodies.Contains(occupant.data.mainRig)) continue;
            var awayFlat = occupant.data.mainRig.position - origin;
            // Flattened so that only horizontal distance decides overlap and the push never lifts
            // or sinks a unit.
            awayFlat.y = 0;
            float push = ArenaDeploymentOverlapPolicy.PushDistance(awayFlat.magnitude, placedRadius, occupantRadius);
            if (push <= 0) continue;
            // Adding every body under this occupant's roots makes later units in the loop that
            // belong to the same occupant fail the carried check, so one group is bumped only once
            // per placement.
            foreach (var root in Roots(occupant))
                foreach (var body in root.GetComponentsInChildren<Rigidbody>())
                    carriedBodies.Add(body);
            var bump = occupant.GetComponent<ArenaDeploymentBump>();
            // An existing bump is reused; Begin resets its timers and replaces its movement with
            // the new request.
            if (!bump) bump = occupant.gameObject.AddComponent<ArenaDeploymentBump>();
            // When the two rigs sit on top of each other there is no away direction, so the push
            // falls back to +x if the placed unit is Red and to -x otherwise.
            var direction = awayFlat.sqrMagnitude > .0001f ? awayFlat.normalized : Vector3.right * (placed.Team == Team.Red ? 1 : -1);
            bump.Begin(occupant, direction * push);
        }
    }
}

/// <summary>
/// Lives on the pushed unit only until its push finishes or can no longer continue, then destroys
/// itself.
/// </summary>
internal sealed class ArenaDeploymentBump : MonoBehaviour
{
    private Unit victim;
    private Rigidbody[] bodies;
    private Unit[] group;
    /// <summary>
    /// Total offset chosen when the push begins; applied is the fraction of it already moved and
    /// elapsed is the time since Begin.
    /// </summary>
    private Vector3 movement;
    private float elapsed;
    private float applied;

    /// <summary>
    /// Gathers every body and unit under the victim's roots and adds the victim to its own group if
    /// needed. A first 0.02 s step runs at once so the push starts in the same frame as the
    /// placement.
    /// </summary>
    internal void Begin(Unit unit, Vector3 requested)
    {
        victim = unit;
        var roots = ArenaDeploymentCollision.Roots(unit).ToArray();
        bodies = roots.SelectMany(root => root.GetComponentsInChildren<Rigidbody>()).Distinct().ToArray();
        group = roots.SelectMany(root => root.GetComponentsInChildren<Unit>()).Distinct().ToArray();
        if (!group.Contains(unit)) group = group.Concat(new[] { unit }).ToArray();
        elapsed = applied = 0;
        // No direction had both a path and a floor, so the unit stays where it is.
        if (!TryMovement(requested, out movement)) { Destroy(this); return; }
        Advance(.02f);
    }

    /// <summary>
    /// Tries the request turned about the vertical axis by 0, ±45, ±90, ±135 and 180 degrees, in
    /// that order. Each try is a sphere cast of the victim's radius that stops 0.035 short of the
    /// first hit that is not a unit, or is a tower; other units never block. The first shortened
    /// try with floor under its end wins, so the result can be shorter than the request or turned
    /// away from it.
    /// </summary>
    private bool TryMovement(Vector3 requested, out Vector3 result)
    {
        result = Vector3.zero;
        var start = victim.data.mainRig.position;
        foreach (float skew in new[] { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f })
        {
            var candidate = Quaternion.Euler(0, skew, 0) * requested;
            float distance = candidate.magnitude;
            foreach (var hit in Physics.SphereCastAll(start, ArenaDeploymentCollision.Radius(victim), candidate.normalized,
                distance, 512, QueryTriggerInteraction.Ignore))
            {
                var unit = hit.collider.GetComponentInParent<Unit>();
                if (!unit || unit.GetComponent<ArenaTower>())
                    distance = Mathf.Min(distance, Mathf.Max(0, hit.distance - .035f));
            }
            // This direction is blocked right at the start, so the next angle is tried.
            if (distance < .0001f) continue;
            candidate = candidate.normalized * distance;
            if (HasFloor(start + candidate)) { result = candidate; return true; }
        }
        return false;
    }

    private static bool HasFloor(Vector3 point)
    {
        // Casts 45 units straight down from a height of 50, and sorts the hits nearest first
        // because RaycastAll returns them in no set order.
        var hits = Physics.RaycastAll(new Ray(new Vector3(point.x, 50, point.z), Vector3.down), 45, 512, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits)
        {
            var unit = hit.collider.GetComponentInParent<Unit>();
            if (unit && !unit.GetComponent<ArenaTower>()) continue;
            // The first hit that is not an ordinary unit decides: it must be nearly flat (normal.y
            // at least 0.8) and lie between the scaled heights 11.8 and 12.5.
            return hit.normal.y >= .8f && hit.point.y >= ArenaMapScale.Height(11.8f) && hit.point.y <= ArenaMapScale.Height(12.5f);
        }
        return false;
    }

    private void FixedUpdate()
    {
        // The push stops as soon as the mode or session ends or the victim dies or loses its rig.
        if (!MelneRen.Selected || !ArenaSession.Current || !victim || !victim.data || victim.data.Dead || !victim.data.mainRig)
        { Destroy(this); return; }
        Advance(Time.fixedDeltaTime);
    }

    private void Advance(float deltaTime)
    {
        elapsed += Mathf.Max(0, deltaTime);
        float progress = ArenaDeploymentOverlapPolicy.Progress(elapsed);
        // Moves only the part of the progress gained since the last step. With a movement of 0.5
        // and progress going from 0.3 to 0.6, this step asks for 0.15.
        var delta = movement * (progress - applied);
        if (delta.sqrMagnitude > 0)
        {
            // Every step checks its path again, so a unit that meets an obstacle partway through
            // stops early.
            if (!TryMovement(delta, out var actual)) { Destroy(this); return; }
            var starts = new Vector3[bodies.Length];
            // All start positions are read before any body is moved, and every body gets the same
            // offset, so the ragdoll keeps its shape.
            for (int bodyIndex = 0; bodyIndex < bodies.Length; bodyIndex++) if (bodies[bodyIndex]) starts[bodyIndex] = bodies[bodyIndex].position;
            bool moved = false;
            for (int bodyIndex = 0; bodyIndex < bodies.Length; bodyIndex++) if (bodies[bodyIndex]) { bodies[bodyIndex].position = starts[bodyIndex] + actual; moved = true; }
            if (moved)
            {
                // Pushes the new body positions into the transforms so that later casts and reads
                // in this step see the unit where it now is.
                Physics.SyncTransforms();
                foreach (var teammate in group)
                    if (teammate && teammate.data && !teammate.data.Dead && teammate.Team == victim.Team && !teammate.GetComponent<ArenaTower>())
                    {
                        teammate.GetComponent<ArenaUnitDeployment>()?.ShiftFloor(actual);
                        ArenaSightRange.RequestDeploymentRetarget(teammate);
                    }
            }
        }
        // The progress is recorded even when no movement was due, and the component removes itself
        // once progress reaches 1.
        applied = progress;
        if (progress >= 1) Destroy(this);
    }
}
