/*
 * Reroutes finished A* paths of large units. The unit's current position and the path points go to
 * an obstacle router together with padded tower and building rectangles and the unit's barrier
 * policy. A route that is found replaces the path's points. Graph linecasts at a fixed height
 * decide whether each straight leg is walkable.
 */
using System;
using System.Collections.Generic;
using Pathfinding;
using UnityEngine;

/// <summary>
/// Large unit routes are rechecked against padded towers and buildings and
/// replaced with an obstacle-free route when one is found.
/// </summary>
internal static class ArenaLargeUnitNavigation {
    private const float RouteHeight = 12.088128f;

    internal static void Repair(Path path, Dictionary<int, Unity.Entities.Entity> identities) {
        // Nothing changes unless the arena is selected and ready and the path is complete or
        // partial with at least two points. Its id must also map to a living large unit in the
        // arena's scene.
        if (!MelneRen.Selected || !ArenaSession.Current || !ArenaSession.Current.Ready || !AstarPath.active
            || path.vectorPath == null || path.vectorPath.Count < 2
            || (path.CompleteState != PathCompleteState.Complete && path.CompleteState != PathCompleteState.Partial)
            || !identities.TryGetValue(path.pathID, out Unity.Entities.Entity entity)) {
            return;
        }
        Landfall.TABS.Unit unit = ArenaBridgeGuidance.Actor(entity);
        if (!unit || !unit.data || unit.data.Dead
            || unit.gameObject.scene != ArenaSession.Current.gameObject.scene
            || !ArenaLargeUnitBody.IsLarge(unit)) {
            return;
        }
        List<ArenaBarrierPolicy.Rect> boxes = Obstacles(unit, null);
        List<ArenaBarrierPolicy.Point> original = new List<ArenaBarrierPolicy.Point>();
        foreach (Vector3 point in path.vectorPath) {
            original.Add(new ArenaBarrierPolicy.Point(point.x, point.z));
        }
        // Prepending the unit's own position makes the first leg start where the body is now, not
        // at the path's first node.
        original.Insert(0, new ArenaBarrierPolicy.Point(unit.data.mainRig.position.x, unit.data.mainRig.position.z));
        ArenaBarrierPolicy policy = ArenaLargeUnitBody.Policy(unit, ArenaLargeUnitBody.Bounds(unit)).WithObstacles(boxes);
        // A leg is clear when the graph holding the node nearest its start reports no linecast
        // hit. A missing node or a graph that cannot be raycast counts as blocked.
        Func<ArenaBarrierPolicy.Point, ArenaBarrierPolicy.Point, bool> clear = (a, b) => {
            Vector3 from = new Vector3(a.X, RouteHeight, a.Z);
            Vector3 to = new Vector3(b.X, RouteHeight, b.Z);
            GraphNode node = AstarPath.active.GetNearest(from, path.nnConstraint).node;
            if (node == null || node.GraphIndex >= AstarPath.active.graphs.Length) {
                return false;
            }
            IRaycastableGraph graph = AstarPath.active.graphs[(int)node.GraphIndex] as IRaycastableGraph;
            return graph != null && !graph.Linecast(from, to, node);
        };
        // When no route is found the seeker's path is kept unchanged.
        if (!ArenaObstacleRoute.Try(original, boxes, policy, clear, out List<ArenaBarrierPolicy.Point> route)) {
            return;
        }
        // Every new point sits at RouteHeight, so the path's original heights are discarded.
        path.vectorPath.Clear();
        foreach (ArenaBarrierPolicy.Point point in route) {
            path.vectorPath.Add(new Vector3(point.X, RouteHeight, point.Z));
        }
    }

    internal static List<ArenaBarrierPolicy.Rect> Obstacles(Landfall.TABS.Unit unit,
        ArenaBodyGeometry.Sample measured = null) {
        List<ArenaBarrierPolicy.Rect> boxes = new List<ArenaBarrierPolicy.Rect>();
        FillObstacles(unit, boxes, measured);
        return boxes;
    }

    internal static void FillObstacles(Landfall.TABS.Unit unit,
        List<ArenaBarrierPolicy.Rect> boxes, ArenaBodyGeometry.Sample measured = null) {
        // Clearing first lets callers refill a reused list.
        boxes.Clear();
        ArenaBodyGeometry.Sample sample = measured ?? ArenaBodyGeometry.Read(unit, false);
        // Buildings are padded by the body clearance plus 0.12, while towers get only the crown
        // obstacle's growth.
        float clearance = sample.Clearance + 0.12f;
        Bounds crown = ArenaIceGiantTowerPassage.CrownObstacle(unit, new Bounds(Vector3.zero, Vector3.zero), sample);
        foreach (ArenaTower tower in ArenaSession.Current.Towers) {
            if (tower && !tower.Destroyed) {
                Bounds bounds = tower.DamageBounds;
                // Each tower's damage bounds grow by the crown obstacle's full size and shift by
                // its centre.
                bounds.Expand(crown.size);
                bounds.center += crown.center;
                Add(boxes, bounds, 0.0f);
            }
        }
        ArenaBuildingObstacles.Append(unit, boxes, clearance);
    }

    private static void Add(List<ArenaBarrierPolicy.Rect> boxes, Bounds bounds, float clearance) {
        // Pads both sides of each axis: x from 1 to 3 with clearance 0.5 becomes 0.5 to 3.5.
        boxes.Add(new ArenaBarrierPolicy.Rect(bounds.min.x - clearance, bounds.max.x + clearance,
            bounds.min.z - clearance, bounds.max.z + clearance));
    }
}
