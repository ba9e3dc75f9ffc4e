/*
 * Steers a unit around solid buildings and towers when its straight path to its chase target is
 * blocked. Direction resolves the target and an aim point, tests for obstruction, then plans a
 * route with an incremental ArenaBuildingRouteSearch and follows that route leg by leg. Searches
 * from all units are stepped from one shared queue under a per-frame time budget. Per-unit State
 * sits in a weak table keyed by Unit and caches each result per frame and fixed step, so repeated
 * calls agree. Harmony patches on UnitAPI feed it: SetAttackTarget reports visibility,
 * SetLookDirection is redirected to the waypoint, and SetMovementSpeed calls Advance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using UnityEngine;

internal static class ArenaBuildingNavigation
{
    /// <summary>
    /// Per-unit navigation memory. Frame, Fixed and Origin key the cached Direction and Valid
    /// result. Revision ties the route to one obstacle revision. Route and Leg are the path being
    /// followed, Search is a plan still running, and Queued marks membership in the waiting queue.
    /// </summary>
    private sealed class State
    {
        internal UnityEngine.Vector3 Goal;
        internal UnityEngine.Vector3 Origin;
        internal UnityEngine.Vector3 Direction;
        internal List<ArenaBarrierPolicy.Point> Route;
        /// <summary>
        /// A value of -1 can never equal a frame count, so it means nothing is cached yet.
        /// </summary>
        internal int Frame = -1;
        internal int Leg;
        internal float Fixed;
        internal float RefreshAt;
        internal float PlanAt;
        internal int Revision = -1;
        /// <summary>
        /// ProgressAt is when Progress last rose by more than 0.06; a refresh drops a route that
        /// has not gained progress for 1.2 s.
        /// </summary>
        internal float ProgressAt;
        internal float Progress;
        internal bool Blocked;
        internal readonly List<ArenaBarrierPolicy.Rect> Boxes = new List<ArenaBarrierPolicy.Rect>();
        internal bool Queued;
        internal bool Valid;
        internal bool CanSee;
        internal bool InRange;
        internal Unit Target;
        internal Unit VisibleTarget;
        internal Unit IntentTarget;
        internal Unit Actor;
        internal GameObjectEntity Link;
        internal int IntentFrame = -1;
        internal ArenaBarrierPolicy Policy;
        internal ArenaBuildingRouteSearch Search;
        /// <summary>
        /// Leaves Queued set. A queued state stays in the queue until Service dequeues it, finds
        /// Search null and does not re-enqueue it.
        /// </summary>
        internal void Cancel()
        {
            Search?.Cancel();
            Search = null;
            Route = null;
        }
    }

    /// <summary>
    /// Entries are released along with their Unit, so states are never removed explicitly.
    /// </summary>
    private static readonly ConditionalWeakTable<Unit, State> states =
        new ConditionalWeakTable<Unit, State>();
    // All searches share one global time budget per frame; an incremental
    // job continues on later frames instead of postponing all.
    private static readonly Queue<State> waiting = new Queue<State>();
    private static int budgetFrame = -1;
    private static int work;
    /// <summary>
    /// Stopwatch.Frequency is ticks per second, so times 6/10000 gives 0.6 ms of ticks; Max keeps
    /// the budget at least one tick.
    /// </summary>
    private static readonly long budget = Math.Max(1L, Stopwatch.Frequency * 6 / 10000);
    private static long spent;

    /// <summary>
    /// States outside the queue keep their data, but the obstacle Clear bumps Revision, so their
    /// next Direction call treats the goal as changed and replans.
    /// </summary>
    internal static void Clear()
    {
        while (waiting.Count > 0) { State state = waiting.Dequeue(); state.Cancel(); state.Queued = false; }
        budgetFrame = -1; spent = 0L; work = 0;
        ArenaBuildingObstacles.Clear();
    }

    /// <summary>
    /// Steps queued searches round-robin until the queue is empty, 0.6 ms has been spent, or 192
    /// steps ran this frame. The budget is checked before each step, so the last step can overrun
    /// it.
    /// </summary>
    private static void Service()
    {
        if (budgetFrame != UnityEngine.Time.frameCount)
        {
            budgetFrame = UnityEngine.Time.frameCount;
            spent = 0L; work = 0;
        }
        while (waiting.Count > 0 && spent < budget && work < 192)
        {
            State state = waiting.Dequeue();
            state.Queued = false;
            long started = Stopwatch.GetTimestamp();
            // Dead or missing actors, mode off, wrong scene, or an obstacle revision newer than
            // the one the search was built on all cancel the search instead of stepping it.
            if (!state.Actor || !state.Actor.data || state.Actor.data.Dead || !MelneRen.Selected ||
                !ArenaSession.Current || state.Actor.gameObject.scene !=
                    ArenaSession.Current.gameObject.scene || state.Revision != ArenaBuildingObstacles.Revision)
            {
                state.Cancel();
            }
            else
            {
                state.Search?.Step();
            }
            spent += Stopwatch.GetTimestamp() - started;
            work++;
            // A search still pending goes to the back of the queue, so each unit gets one step
            // before any unit gets a second.
            if (state.Search != null && state.Search.Pending) Enqueue(state);
        }
    }

    private static void Enqueue(State state)
    {
        if (!state.Queued) { state.Queued = true; waiting.Enqueue(state); }
    }

    /// <summary>
    /// Only locally driven, live units in the session scene qualify. Sample previews are excluded,
    /// and so are bodies with their own movement rules: spell bodies, barrel rollers, tower
    /// defenders, vehicle bases, carriers, boulder-blocked units, and units still waiting in
    /// deployment.
    /// </summary>
    private static bool Eligible(UnitAPI api, Unit unit)
    {
        if (!MelneRen.Selected || !ArenaSession.Current || !ArenaSession.Current.Ready || !api || !api.Active ||
            api.IsRemotelyControlled || !unit || !unit.data || unit.data.Dead || !unit.data.mainRig || !unit.Input ||
            !unit.Input.Direction || unit.gameObject.scene != ArenaSession.Current.gameObject.scene ||
            ArenaPreviewNative.IsSample(unit))
        {
            return false;
        }
        UnitBlueprint blueprint = unit.unitBlueprint;
        UnityEngine.GameObject baseObject = blueprint ? blueprint.UnitBase : null;
        if (baseObject && baseObject.GetComponent<ArenaSpellBody>() ||
            ArenaBarrelRoller.Building(unit) || ArenaTowerDefender.Is(unit) ||
            ArenaLargeUnitBody.IsVehicleBase(baseObject) || ArenaMountedBody.Carrier(unit) ||
            ArenaBoulderStatus.Blocks(unit))
        {
            return false;
        }
        ArenaUnitDeployment deployment = unit.GetComponent<ArenaUnitDeployment>();
        return !deployment || !deployment.Waiting;
    }

    /// <summary>
    /// Navigation yields once the target is in attack range and visible. A tower that cannot be
    /// attacked by this actor keeps it navigating.
    /// </summary>
    private static bool Fighting(Unit actor, Unit target, State state)
    {
        if (!state.InRange || !state.CanSee) return false;
        ArenaTower tower = target.GetComponent<ArenaTower>();
        return !tower || tower.CanBeAttackedBy(actor);
    }

    /// <summary>
    /// Prefers the ECS HasTargetTag and maps its entity to a Unit through TeamSystem, reading range
    /// and sight from the TargetData and CanSeeTarget flags (value 1). When the tag exists but its
    /// entity is gone it returns null. With no entity link, manager or tag, it falls back to the
    /// DataHandler target fields.
    /// </summary>
    private static Unit ResolveTarget(Unit actor, State state)
    {
        // A command may query the target several times within one frame.
        if (state.IntentFrame == UnityEngine.Time.frameCount) return state.IntentTarget;
        // The frame is stamped before resolving, so every later query in this frame returns the
        // same IntentTarget.
        state.IntentFrame = UnityEngine.Time.frameCount;
        if (!state.Link) state.Link = actor.GetComponent<GameObjectEntity>();
        World world = World.Active;
        EntityManager manager = world?.GetExistingManager<EntityManager>();
        TeamSystem teams = world?.GetExistingManager<TeamSystem>();
        if (state.Link && manager != null && teams != null && manager.Exists(state.Link.Entity) &&
            manager.HasComponent<HasTargetTag>(state.Link.Entity))
        {
            Entity entity = manager.GetComponentData<HasTargetTag>(state.Link.Entity).Target;
            if (entity != Entity.Null && manager.Exists(entity))
            {
                DataHandler data = teams.GetDataHandler(entity);
                Unit resolved = data ? data.unit : null;
                state.InRange = manager.HasComponent<TargetData>(state.Link.Entity) &&
                    manager.GetComponentData<TargetData>(state.Link.Entity).TargetInAttackRange == 1;
                state.CanSee = manager.HasComponent<CanSeeTarget>(state.Link.Entity) &&
                    manager.GetComponentData<CanSeeTarget>(state.Link.Entity).CanSee == 1;
                state.VisibleTarget = resolved;
                return state.IntentTarget = resolved;
            }
            // A stale API destination is not a game chase target.
            state.IntentTarget = null;
            return null;
        }
        Unit visible = actor.data.targetData ? actor.data.targetData.GetComponentInParent<Unit>() : null;
        state.InRange = actor.data.inRange;
        state.CanSee = actor.data.CanSeeTarget;
        state.VisibleTarget = visible;
        return state.IntentTarget = visible;
    }

    /// <summary>
    /// Called after SetAttackTarget. A change of visible target or of sight resets both the
    /// Direction and target caches, so the next query in this same frame recomputes.
    /// </summary>
    internal static void Visibility(UnitAPI api, DataHandler target, bool canSee)
    {
        if (!MelneRen.Selected || !api) return;
        Unit actor = ArenaUnitAccess.Actor(api);
        if (!actor) return;
        State state = states.GetValue(actor, delegate { return new State { Actor = actor }; });
        Unit visible = target ? target.unit : null;
        if (state.VisibleTarget != visible || state.CanSee != canSee)
        {
            state.Frame = state.IntentFrame = -1; state.Valid = false;
        }
        state.VisibleTarget = visible;
        state.CanSee = canSee;
    }

    /// <summary>
    /// True only when Direction produced a valid result in this exact frame and fixed step.
    /// </summary>
    internal static bool UsingRoute(Unit actor)
    {
        State state;
        return actor && states.TryGetValue(actor, out state) && state.Valid &&
            state.Frame == UnityEngine.Time.frameCount && state.Fixed == UnityEngine.Time.fixedTime;
    }

    /// <summary>
    /// Returns true when navigation takes over. A zero direction with true means hold still while
    /// planning, or after a route was lost. False hands steering back to the game.
    /// </summary>
    internal static bool Direction(UnitAPI api, out Unit actor, out UnityEngine.Vector3 direction)
    {
        actor = null;
        direction = UnityEngine.Vector3.zero;
        if (!MelneRen.Selected || !api) return false;
        actor = ArenaUnitAccess.Actor(api);
        if (!Eligible(api, actor)) return false;
        State state = states.GetValue(actor, key => new State { Actor = key });
        Unit target = ResolveTarget(actor, state);
        if (!target || !target.data || target.data.Dead || !target.data.mainRig || Fighting(actor, target, state))
        {
            state.Valid = false; return false;
        }
        // For actors that ArenaIceGiantTowerPassage.Elephant accepts, a tower target is left to
        // their own steering.
        if (ArenaIceGiantTowerPassage.Elephant(actor) && target.GetComponent<ArenaTower>()) return false;

        UnityEngine.Vector3 origin = actor.data.mainRig.position;
        int revision = ArenaBuildingObstacles.Revision;
        bool goalChanged = state.Target != target || state.Revision != revision;
        // A cache hit needs the same target and revision, the same frame and fixed time, and an
        // identical rig position.
        if (!goalChanged && state.Frame == UnityEngine.Time.frameCount && state.Fixed == UnityEngine.Time.fixedTime &&
            state.Origin == origin)
            { direction = state.Direction; return state.Valid; }
        state.Frame = UnityEngine.Time.frameCount; state.Fixed = UnityEngine.Time.fixedTime; state.Origin = origin;
        state.Valid = false;
        UnityEngine.Vector3 goal = target.data.mainRig.position;
        ArenaTower tower = target.GetComponent<ArenaTower>();
        // Towers and placed buildings supply an AimPoint seen from the origin. Other obstacle
        // units use the nearest point of their merged bounds, and anything else uses its rig
        // position.
        if (tower) goal = tower.AimPoint(origin);
        else
        {
            ArenaPlaceableBuilding placed = target.GetComponent<ArenaPlaceableBuilding>();
            if (placed) goal = placed.AimPoint(origin);
            else if (ArenaBuildingObstacles.TryBounds(target, out UnityEngine.Bounds targeted)) goal = targeted.ClosestPoint(origin);
        }
        // Height is pinned to one value; only X and Z reach the planner through P.
        goal.y = 12.088128f;
        // Replans when the target or revision changes or the goal drifts more than 2 units
        // (squared 4). Zeroing RefreshAt and PlanAt forces an immediate recheck and plan.
        if (goalChanged || (goal - state.Goal).sqrMagnitude > 4f)
        {
            state.Cancel();
            state.RefreshAt = state.PlanAt = 0f;
            state.Target = target;
            state.Revision = revision;
            state.Goal = goal;
        }
        // Rechecked at most every 0.12 s. Three segments are tested: to the goal, to the bridge
        // waypoint (the goal if none), and 4 units ahead along the look intent.
        if (UnityEngine.Time.time >= state.RefreshAt)
        {
            state.RefreshAt = UnityEngine.Time.time + 0.12f;
            float body = ArenaLargeUnitBody.Clearance(actor) + 0.12f;
            UnityEngine.Vector3 guideTarget = goal;
            GameObjectEntity guideLink = actor.GetComponent<GameObjectEntity>();
            if (ArenaBridgeGuidance.TryWaypoint(guideLink ? guideLink.Entity : Entity.Null, origin, goal,
                out UnityEngine.Vector3 guideWaypoint)) guideTarget = guideWaypoint;
            UnityEngine.Vector3 facing = actor.data.lookDirectionIntent; facing.y = 0f;
            state.Blocked = Obstructed(actor, target, origin, goal, body) ||
                Obstructed(actor, target, origin, guideTarget, body) ||
                (facing.sqrMagnitude > 0.001f && Obstructed(actor, target, origin, origin + facing.normalized * 4f, body));
            // An open path drops any route and returns false, so ordinary game steering resumes.
            if (!state.Blocked) { state.Cancel(); state.Direction = UnityEngine.Vector3.zero; return false; }
            ArenaBodyGeometry.Sample geometry = ArenaBodyGeometry.Read(actor, false);
            UnityEngine.Vector3 correction = geometry.Bounds.center - origin;
            ArenaLargeUnitNavigation.FillObstacles(actor, state.Boxes, geometry);
            // Large units get their own policy. Others use a body policy from the bounds extents
            // plus the offset of the bounds centre from the rig. Either way the policy carries the
            // boxes filled just above.
            state.Policy = (ArenaLargeUnitBody.IsLarge(actor, geometry)
                ? ArenaLargeUnitBody.Policy(actor, geometry.Bounds)
                : ArenaBarrierPolicy.ForBody(0.7344f,
                    geometry.Bounds.extents.x, geometry.Bounds.extents.z,
                    correction.x, correction.z)).WithObstacles(state.Boxes);
            if (state.Route != null && UnityEngine.Time.time - state.ProgressAt > 1.2f) state.Cancel();
        }
        // Between refreshes the last Blocked verdict still applies.
        if (!state.Blocked) { direction = UnityEngine.Vector3.zero; return false; }

        // A finished search is adopted here, before Service runs. A search that finishes during
        // this call is picked up on a later call.
        if (state.Search != null && !state.Search.Pending)
        {
            state.Route = state.Search.Route; state.Search = null;
            state.Leg = ArenaBuildingRouteSearch.StartLeg(P(origin), state.Route, state.Policy);
            state.ProgressAt = UnityEngine.Time.time; state.Progress = 0f;
        }
        // A new search starts at most every 0.6 s and is queued for the shared budget.
        if (state.Route == null && state.Search == null && UnityEngine.Time.time >= state.PlanAt)
        {
            state.Goal = goal; state.PlanAt = UnityEngine.Time.time + 0.6f;
            state.Search = new ArenaBuildingRouteSearch(P(origin), P(goal), state.Boxes, state.Policy);
            Enqueue(state);
        }
        Service();
        // With no route yet the unit holds: a zero direction with a true result makes Advance zero
        // its input.
        if (state.Route == null)
        {
            state.Direction = UnityEngine.Vector3.zero;
            state.Valid = true;
            return true;
        }

        ArenaBarrierPolicy.Point point = P(origin);
        ArenaBarrierPolicy.Point waypoint;
        // Leg 0 means the route starts with a recovery point. Reaching it moves on to leg 1. If it
        // cannot be reached in a straight line, the route is dropped and the unit holds.
        if (state.Leg == 0)
        {
            waypoint = state.Route[0];
            if (ArenaBuildingRouteSearch.Recovered(point, waypoint, state.Policy)) state.Leg = 1;
            else if (!state.Policy.Traversable(point, waypoint))
            {
                state.Cancel(); state.Direction = UnityEngine.Vector3.zero; state.Valid = true; return true;
            }
            else
            {
                direction = new UnityEngine.Vector3(waypoint.X - origin.x, 0f, waypoint.Z - origin.z).normalized;
                state.Direction = direction; state.Valid = true;
                return true;
            }
        }
        if (!ArenaBuildingRouteSearch.Follow(state.Route, point, ref state.Leg, state.Boxes, state.Policy,
            out waypoint, out float progress))
        {
            state.Cancel(); state.Direction = UnityEngine.Vector3.zero; state.Valid = true;
            return true;
        }
        // Only gains above 0.06 over the best so far reset the stall timer, so small jitter does
        // not keep a stuck route alive.
        if (progress > state.Progress + 0.06f) { state.Progress = progress; state.ProgressAt = UnityEngine.Time.time; }
        // Within 0.15 of the final waypoint counts as arrival, and control returns to the game.
        if (state.Leg == state.Route.Count - 1 &&
            ArenaBuildingRouteSearch.Distance(point, waypoint) < 0.15f)
        {
            state.Direction = UnityEngine.Vector3.zero; return false;
        }
        direction = new UnityEngine.Vector3(waypoint.X - origin.x, 0f, waypoint.Z - origin.z).normalized;
        state.Direction = direction; state.Valid = true;
        return true;
    }

    /// <summary>
    /// Projects onto the ground plane; Y is discarded.
    /// </summary>
    private static ArenaBarrierPolicy.Point P(UnityEngine.Vector3 v)
    {
        return new ArenaBarrierPolicy.Point(v.x, v.z);
    }

    /// <summary>
    /// Building boxes are inflated by radius. Tower crowns other than the target's own are checked
    /// too.
    /// </summary>
    private static bool Obstructed(Unit actor, Unit target, UnityEngine.Vector3 from, UnityEngine.Vector3 to,
        float radius)
    {
        return ArenaBuildingObstacles.Blocks(actor, from, to, radius, null) ||
            ArenaBuildingObstacles.BlocksCrown(actor, target, from, to);
    }

    /// <summary>
    /// Runs after SetMovementSpeed. Input is scaled by alignment: factor = clamp01((dot + 0.1) /
    /// 0.8). A dot of 0.7 or more gives full speed, 0.3 gives 0.5, and -0.1 or less gives 0.
    /// </summary>
    internal static void Advance(UnitAPI api)
    {
        Unit actor; UnityEngine.Vector3 direction;
        if (!Direction(api, out actor, out direction) || !actor) return;
        if (actor.Input.inputDirection.z <= 0f)
        {
            // Deliberate retreat must not be cancelled; only a stationary wait
            // on an unseen in-range target becomes forward.
            State state;
            // Zero input turns forward only when the target is in range but unseen and is still
            // the tracked target.
            if (actor.Input.inputDirection.z < 0f || !states.TryGetValue(actor, out state) || !state.InRange ||
                state.VisibleTarget != state.Target || state.CanSee)
                return;
            actor.Input.inputDirection = UnityEngine.Vector3.forward;
        }
        if (direction.sqrMagnitude < 0.001f)
        {
            actor.Input.inputDirection = UnityEngine.Vector3.zero;
            return;
        }
        // This goes through the heading prefix, which calls Direction again. With unchanged frame,
        // fixed time and origin, that call returns the cached result.
        api.SetLookDirection(direction, false);
        UnityEngine.Vector3 forward = actor.data.characterForwardObject
            ? actor.data.characterForwardObject.forward
            : actor.Input.Direction.forward;
        forward.y = 0f;
        actor.Input.inputDirection *= Mathf.Clamp01((UnityEngine.Vector3.Dot(forward.normalized, direction) + 0.1f) / 0.8f);
    }
}

/// <summary>
/// Replaces the requested look direction with the route direction whenever navigation is active and
/// that direction is non-zero. Priority -20 and the HarmonyAfter list place this prefix late among
/// the prefixes.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(UnitAPI), "SetLookDirection")]
internal static class ArenaBuildingNavigationHeading
{
    [HarmonyLib.HarmonyPriority(-20)]
    [HarmonyLib.HarmonyAfter("ixmeren.tabs.better_tracing", "prinolin.staycombatfix", "ixmeren.melneren.unit_runtime")]
    private static void Prefix(UnitAPI __instance, ref UnityEngine.Vector3 localDirection)
    {
        Unit actor; UnityEngine.Vector3 direction;
        if (ArenaBuildingNavigation.Direction(__instance, out actor, out direction) && direction.sqrMagnitude > 0.001f)
            localDirection = direction;
    }
}

/// <summary>
/// After the speed is set, Advance reshapes the unit's input toward the route.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(UnitAPI), "SetMovementSpeed")]
internal static class ArenaBuildingNavigationMovement
{
    [HarmonyLib.HarmonyPriority(-20)]
    private static void Postfix(UnitAPI __instance) { ArenaBuildingNavigation.Advance(__instance); }
}

/// <summary>
/// Passes the new attack target and its sight flag on to Visibility.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(UnitAPI), "SetAttackTarget")]
internal static class ArenaBuildingNavigationVisibility
{
    [HarmonyLib.HarmonyPriority(-20)]
    private static void Postfix(UnitAPI __instance, DataHandler unitData, bool canSeeTarget)
    {
        ArenaBuildingNavigation.Visibility(__instance, unitData, canSeeTarget);
    }
}
