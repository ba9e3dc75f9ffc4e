/*
 * Steers barrel-scoped units in a straight line toward their target when the pathfinding graph
 * shows that line is clear; otherwise they keep their current heading. Direction is the shared
 * query behind the look-direction and movement-speed prefixes here and the dodge postfix. A
 * per-unit Route caches the clearance result between checks.
 */
using System.Runtime.CompilerServices;

using HarmonyLib;

using Pathfinding;

using Unity.Entities;

using UnityEngine;

using Landfall.TABS;

using Landfall.TABS.AI;



internal static class ArenaBarrelNavigation {

    private sealed class Route {

        internal Landfall.TABS.Unit Target;

        internal Vector3 From, Goal;

        internal float NextCheck;

        internal bool Clear;

    }

    /// <summary>
    /// ConditionalWeakTable holds its keys weakly, so a route entry goes away with its unit and
    /// never keeps the unit alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Landfall.TABS.Unit, Route> routes

        = new ConditionalWeakTable<Landfall.TABS.Unit, Route>();



    internal static bool Direction(Landfall.TABS.Unit actor, Vector3 current, out Vector3 direction) {

        direction = Vector3.zero;

        if (!ArenaBarrelRoller.Scoped(actor) || !actor.data || actor.data.Dead

            || !actor.data.mainRig || !actor.api || !actor.api.Active || actor.api.IsRemotelyControlled)

            return false;

        if (ArenaBoulderStatus.Blocks(actor)) return false;

        ArenaUnitDeployment deployment = actor.GetComponent<ArenaUnitDeployment>();

        if (deployment && deployment.Waiting) return false;

        Landfall.TABS.Unit target = actor.data.targetData

            ? actor.data.targetData.GetComponentInParent<Landfall.TABS.Unit>() : null;

        if (!ArenaBarrelRoller.Approaching(actor, target)) return false;

        Landfall.TABS.Unit occluder;

        // Building navigation takes precedence; its direction is used whenever it is not near
        // zero.
        if (ArenaBuildingNavigation.Direction(actor.api, out occluder, out direction))

            return direction.sqrMagnitude > 0.001f;



        Vector3 from = actor.data.mainRig.position;

        Vector3 aim = ArenaBarrelRoller.Aim(target, from);

        GameObjectEntity waypointEntity = actor.GetComponent<GameObjectEntity>();

        bool waypoint = ArenaBridgeGuidance.TryWaypoint(

            waypointEntity ? waypointEntity.Entity : Entity.Null, from, aim, out Vector3 guidedAim);

        if (waypoint) aim = guidedAim;

        Vector3 delta = aim - from; delta.y = 0f;

        Route route = routes.GetValue(actor, _ => new Route());

        // Rechecks when the target changes, 0.12 s has passed, the actor has moved more than 0.35,
        // or the aim has shifted more than 0.2. A move of 0.3 within the interval reuses the
        // cached result.
        if (route.Target != target || Time.time >= route.NextCheck

            || (from - route.From).sqrMagnitude > 0.35f * 0.35f

            || (aim - route.Goal).sqrMagnitude > 0.2f * 0.2f) {

            route.Target = target; route.From = from; route.Goal = aim;

            route.NextCheck = Time.time + 0.12f;

            // Without a waypoint, the linecast end is pulled back by min(1.2, half the distance):
            // 4 units away checks only 2.8, and 1 unit away checks 0.5. delta was taken before
            // this, so steering still heads for the full aim.
            if (!waypoint) aim -= delta.normalized * Mathf.Min(1.2f, delta.magnitude * 0.5f);

            route.Clear = Clear(from, aim);

        }

        current.y = 0f;

        // A clear path steers along the flat delta; otherwise the unit keeps its own flattened
        // heading.
        direction = route.Clear ? delta : current;

        if (direction.sqrMagnitude < 0.001f) return false;

        direction.Normalize();

        return true;

    }



    /// <summary>
    /// Both ends are set to one fixed height. The nearest node must be walkable and its graph
    /// raycastable, and the result is true only when the linecast hits nothing; with no active
    /// graph the answer is false.
    /// </summary>
    private static bool Clear(Vector3 from, Vector3 to) {

        AstarPath graph = AstarPath.active;

        if (!graph) return false;

        from.y = to.y = 12.088128f;

        GraphNode node = graph.GetNearest(from).node;

        if (node == null || !node.Walkable || node.GraphIndex >= graph.graphs.Length) return false;

        IRaycastableGraph raycast = graph.graphs[(int)node.GraphIndex] as IRaycastableGraph;

        return raycast != null && !raycast.Linecast(from, to, node);

    }

}



[HarmonyPatch(typeof(UnitAPI), nameof(UnitAPI.SetLookDirection))]

internal static class ArenaBarrelHeadingPatch {

    /// <summary>
    /// Running last among prefixes lets the navigation heading override earlier changes to
    /// localDirection.
    /// </summary>
    [HarmonyPriority(Priority.Last)]

    private static void Prefix(UnitAPI __instance, ref Vector3 localDirection) {

        if (!MelneRen.Selected || !__instance) return;

        Landfall.TABS.Unit actor = ArenaUnitAccess.Actor(__instance);

        Vector3 direction;

        if (ArenaBarrelNavigation.Direction(actor, localDirection, out direction))

            localDirection = direction;

    }

}



[HarmonyPatch(typeof(UnitAPI), nameof(UnitAPI.SetMovementSpeed))]

internal static class ArenaBarrelAdvancePatch {

    [HarmonyPriority(Priority.Last)]

    private static void Prefix(UnitAPI __instance, ref float __0) {

        if (!MelneRen.Selected || !__instance) return;

        Landfall.TABS.Unit actor = ArenaUnitAccess.Actor(__instance);

        // Forces full speed whenever Direction yields a heading.
        if (actor && actor.data && ArenaBarrelNavigation.Direction(

                actor, actor.data.lookDirectionIntent, out _)) __0 = 1f;

    }

}
