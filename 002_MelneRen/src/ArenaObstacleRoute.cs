/*
 * Finds a route on the XZ plane between the two ends of a native path that crosses no rectangle
 * interior. Try first moves each end to a passable spot with Anchor. It then gathers candidate
 * nodes: the two ends, every native path point, the corners of each rectangle pushed slightly
 * outward, and the policy's corners. A dense Dijkstra search then runs from node 0 to node 1. An
 * edge counts only if the rectangle test Clear, the policy's Constrain and the caller's
 * nativeClear all accept it. Clear checks one rectangle by narrowing the segment's parameter range
 * with Axis on X and then on Z.
 */
using System;
using System.Collections.Generic;

static class ArenaObstacleRoute
{
    /// <summary>
    /// Returns true only if the segment misses every rectangle in the list, so an empty list always
    /// gives true.
    /// </summary>
    internal static bool Clear(ArenaBarrierPolicy.Point a, ArenaBarrierPolicy.Point b,
        IList<ArenaBarrierPolicy.Rect> boxes)
    {
        foreach (var r in boxes)
        {
            if (!Clear(a, b, r)) return false;
        }
        return true;
    }

    /// <summary>
    /// Narrows [enter, exit] to the part of the line that lies inside one slab. For example, origin
    /// 0, delta 10, low 2 and high 4 give a=0.2 and b=0.4, which shrinks [0,1] to [0.2,0.4] and
    /// returns true. A near-zero delta means the segment runs parallel to the slab, so enter and
    /// exit stay unchanged and only the origin is tested. The small tolerances treat a segment
    /// lying on the slab's boundary as outside it.
    /// </summary>
    static bool Axis(float origin, float delta, float low, float high,
        ref float enter, ref float exit)
    {
        if (Math.Abs(delta) < 0.000001f) return origin > low + 0.00001f && origin < high - 0.00001f;
        float a = (low - origin) / delta, b = (high - origin) / delta;
        enter = Math.Max(enter, Math.Min(a, b));
        exit = Math.Min(exit, Math.Max(a, b));
        return exit >= enter;
    }

    internal static bool Try(IList<ArenaBarrierPolicy.Point> native,
        IList<ArenaBarrierPolicy.Rect> boxes, ArenaBarrierPolicy policy,
        Func<ArenaBarrierPolicy.Point, ArenaBarrierPolicy.Point, bool> nativeClear,
        out List<ArenaBarrierPolicy.Point> route)
    {
        route = null;
        // At least two points are needed to have a start and an end.
        if (native == null || native.Count < 2) return false;

        var nodes = new List<ArenaBarrierPolicy.Point>();
        var start = Anchor(native[0], native[native.Count - 1]);
        // The end is anchored against the already-anchored start, so these two lines must stay in
        // this order.
        var end = Anchor(native[native.Count - 1], start);
        if (!PassableNode(start) || !PassableNode(end)) return false;
        // When the ends coincide, the search is skipped and a two-point route is returned.
        if (Distance(start, end) < 0.001f) { route = new List<ArenaBarrierPolicy.Point> { start, end }; return true; }
        AddNode(start); AddNode(end);
        foreach (var p in native) AddNode(p);
        foreach (var r in boxes)
        {
            // The 0.02 margin places each corner node outside the rectangle rather than on its
            // edge.
            const float m = 0.02f;
            AddNode(new ArenaBarrierPolicy.Point(r.MinX - m, r.MinZ - m));
            AddNode(new ArenaBarrierPolicy.Point(r.MinX - m, r.MaxZ + m));
            AddNode(new ArenaBarrierPolicy.Point(r.MaxX + m, r.MinZ - m));
            AddNode(new ArenaBarrierPolicy.Point(r.MaxX + m, r.MaxZ + m));
        }
        foreach (var c in policy.Corners()) AddNode(c);

        int n = nodes.Count;
        float[] cost = new float[n];
        int[] previous = new int[n];
        bool[] done = new bool[n];
        for (int i = 0; i < n; i++) { cost[i] = float.PositiveInfinity; previous[i] = -1; }
        cost[0] = 0;
        for (int step = 0; step < n; step++)
        {
            int current = -1;
            float best = float.PositiveInfinity;
            for (int i = 0; i < n; i++)
                if (!done[i] && cost[i] < best) { current = i; best = cost[i]; }
            // The loop stops when no unfinished node is reachable, or once the end node is settled
            // and its cost is final.
            if (current < 0 || current == 1) break;
            done[current] = true;
            for (int next = 0; next < n; next++)
            {
                if (done[next] || next == current) continue;
                float increment = best + Distance(nodes[current], nodes[next]);
                // Only reconsider improving edges.
                if (increment >= cost[next]) continue;
                if (!Clear(nodes[current], nodes[next], boxes)) continue;
                ArenaBarrierPolicy.Point constrained;
                // The edge is rejected if the policy cannot move from current to next, or if its
                // constrained result lands more than 0.001 away from next.
                if (!policy.Constrain(nodes[current], nodes[next], 0f, 0f, out constrained)
                    || Distance(constrained, nodes[next]) > 0.001f) continue;
                if (!nativeClear(nodes[current], nodes[next])) continue;
                cost[next] = increment; previous[next] = current;
            }
        }
        // A predecessor of -1 means the end was never reached. The end cannot be node 0 because
        // coincident ends returned early.
        if (previous[1] < 0) return false;
        route = new List<ArenaBarrierPolicy.Point>();
        // The loop follows predecessors back from the end and stops at the start, whose
        // predecessor stays -1. Reversing then gives start-to-end order.
        for (int index = 1; index >= 0; index = previous[index]) route.Add(nodes[index]);
        route.Reverse();
        return true;

        // A point is passable if the policy allows it and no rectangle contains it.
        bool PassableNode(ArenaBarrierPolicy.Point p)
        {
            if (!policy.Allows(p, 0f, 0f)) return false;
            foreach (var r in boxes) if (r.Contains(p)) return false;
            return true;
        }

        void AddNode(ArenaBarrierPolicy.Point p)
        {
            // Points that are impassable, or within 0.001 of an existing node, are dropped, so
            // repeated path points and corners collapse into one node.
            if (!PassableNode(p)) return;
            foreach (var existing in nodes) if (Distance(existing, p) < 0.001f) return;
            nodes.Add(p);
        }

        ArenaBarrierPolicy.Point Anchor(ArenaBarrierPolicy.Point p,
            ArenaBarrierPolicy.Point reference)
        {
            ArenaBarrierPolicy.Point fitted;
            if (policy.Constrain(p, p, 0f, 0f, out fitted)) p = fitted;
            if (PassableNode(p)) return p;
            var candidates = new List<ArenaBarrierPolicy.Point>();
            const float step = 0.02f;
            foreach (var r in boxes)
            {
                float x = Math.Max(r.MinX, Math.Min(r.MaxX, p.X));
                float z = Math.Max(r.MinZ, Math.Min(r.MaxZ, p.Z));
                candidates.Add(new ArenaBarrierPolicy.Point(r.MinX - step, z));
                candidates.Add(new ArenaBarrierPolicy.Point(r.MaxX + step, z));
                candidates.Add(new ArenaBarrierPolicy.Point(x, r.MinZ - step));
                candidates.Add(new ArenaBarrierPolicy.Point(x, r.MaxZ + step));
                candidates.Add(new ArenaBarrierPolicy.Point(r.MinX - step, r.MinZ - step));
                candidates.Add(new ArenaBarrierPolicy.Point(r.MaxX + step, r.MinZ - step));
                candidates.Add(new ArenaBarrierPolicy.Point(r.MinX - step, r.MaxZ + step));
                candidates.Add(new ArenaBarrierPolicy.Point(r.MaxX + step, r.MaxZ + step));
            }
            float bestCost = float.PositiveInfinity, bestReference = float.PositiveInfinity;
            var best = p;
            foreach (var candidate in candidates)
            {
                if (!PassableNode(candidate)) continue;
                float candidateCost = Distance(p, candidate);
                float candidateReference = Distance(reference, candidate);
                if (candidateCost < bestCost - 0.0001f
                    || (Math.Abs(candidateCost - bestCost) < 0.0001f && candidateReference < bestReference))
                { bestCost = candidateCost; bestReference = candidateReference; best = candidate; }
            }
            return best;
        }
    }

    static float Distance(ArenaBarrierPolicy.Point a, ArenaBarrierPolicy.Point b)
    {
        float dx = a.X - b.X, dz = a.Z - b.Z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Clips the parameter range [0,1] against both slabs. The segment is clear if either axis
    /// misses, or if the overlap is 0.00001 or less, meaning it only touches an edge or corner. For
    /// example, (0,0)→(10,0) against X 2..4, Z -1..1 gives [0.2,0.4] on X, and on Z the origin lies
    /// strictly inside, so an overlap of 0.2 blocks the segment.
    /// </summary>
    internal static bool Clear(ArenaBarrierPolicy.Point a, ArenaBarrierPolicy.Point b,
        ArenaBarrierPolicy.Rect r)
    {
        float enter = 0f, exit = 1f;
        return !Axis(a.X, b.X - a.X, r.MinX, r.MaxX, ref enter, ref exit)
            || !Axis(a.Z, b.Z - a.Z, r.MinZ, r.MaxZ, ref enter, ref exit)
            || exit - enter <= 0.00001f;
    }
}
