/*
 * Finds the usable position nearest a requested X/Z point, with usability and height decided by a
 * caller-supplied probe. Find first snaps the request onto the nearest rectangular region and
 * tries the caller's edge points. It then runs a best-first search over a 0.25-unit grid in each
 * region, ordered by a min-heap on squared distance, and stops once no queued cell can beat the
 * best probed hit. Finally it probes a 0.05 grid around that hit and nudges it up to 0.36 units
 * toward the request.
 */
using System;
using System.Collections.Generic;

internal static class ArenaPlacementSearch {
    internal struct Point {
        internal float X, Z, Y;
        /// <summary>
        /// Y stays 12 until a successful probe overwrites it with the returned height.
        /// </summary>
        internal Point(float x, float z, float y = 12f) {
            X = x; Z = z; Y = y;
        }
    }
    internal struct Region {
        internal float MinX, MaxX, MinZ, MaxZ;
        internal Region(float minX, float maxX, float minZ, float maxZ) {
            MinX = minX; MaxX = maxX; MinZ = minZ; MaxZ = maxZ;
        }
    }
    /// <summary>
    /// A grid cell of one region, addressed by integer step offsets from that region's origin and
    /// ranked by squared distance to the target.
    /// </summary>
    private struct Node {
        internal int Region, X, Z;
        internal float Distance;
    }
    private const float Step = 0.25f;
    private static float Clamp(float value, float min, float max) {
        return Math.Max(min, Math.Min(max, value));
    }
    /// <summary>
    /// Returns squared X/Z distance and ignores Y; callers mostly compare values, so no square root
    /// is taken here.
    /// </summary>
    private static float Distance(Point a, Point b) {
        float dx = a.X - b.X, dz = a.Z - b.Z;
        return dx * dx + dz * dz;
    }
    internal delegate bool Probe(float x, float z, out float y);
    internal static bool Find(Point desired, Region[] regions, IEnumerable<Point> edges, Probe probe, out Point result) {
        result = default(Point);
        // A non-finite request can't be clamped or ranked, so it fails before any probing.
        if (float.IsNaN(desired.X) || float.IsNaN(desired.Z) || float.IsInfinity(desired.X) || float.IsInfinity(desired.Z))
            return false;
        float anchorBest = float.PositiveInfinity;
        Point anchorDesired = desired;
        // Snaps the request to the closest point of any region; with no regions it stays as given
        // and only edges are tried.
        foreach (Region r in regions) {
            Point anchor = new Point(Clamp(desired.X, r.MinX, r.MaxX), Clamp(desired.Z, r.MinZ, r.MaxZ));
            float d = Distance(anchor, desired);
            if (d < anchorBest) {
                anchorBest = d;
                anchorDesired = anchor;
            }
        }
        desired = anchorDesired;
        List<Node> heap = new List<Node>();
        HashSet<long> seen = new HashSet<long>();
        Point[] origins = new Point[regions.Length];
        float best = float.PositiveInfinity;
        Point chosen = default(Point);
        // Probes only points strictly closer than the current best, so fewer probes run as the
        // best improves.
        Action<Point> consider = delegate (Point p) {
            float candidate = Distance(p, desired);
            float y;
            if (candidate >= best || !probe(p.X, p.Z, out y))
                return;
            p.Y = y;
            best = candidate;
            chosen = p;
        };
        foreach (Point p in edges) consider(p);
        Func<int, int, int, Point> point = delegate (int r, int x, int z) {
            return new Point(
                Clamp(origins[r].X + x * Step, regions[r].MinX, regions[r].MaxX),
                Clamp(origins[r].Z + z * Step, regions[r].MinZ, regions[r].MaxZ));
        };
        Action<int, int, int> push = delegate (int r, int x, int z) {
            Region bounds = regions[r];
            Point o = origins[r];
            // Allows one index past each bound so that overshooting cells clamp onto the edge:
            // bounds 0..10 with origin 3.1 allow x from floor(-12.4)=-13 to ceil(27.6)=28, and
            // x=-13 gives -0.15, clamped to 0.
            if (x < Math.Floor((bounds.MinX - o.X) / Step) || x > Math.Ceiling((bounds.MaxX - o.X) / Step) ||
                z < Math.Floor((bounds.MinZ - o.Z) / Step) || z > Math.Ceiling((bounds.MaxZ - o.Z) / Step))
                return;
            // Offsets are shifted by 32768 to make them non-negative, then packed with the region
            // into one key so each cell is queued once.
            long id = ((long)r << 48) | (long)(x + 32768) << 16 | (uint)(z + 32768);
            if (!seen.Add(id)) return;
            Node node = new Node { Region = r, X = x, Z = z, Distance = Distance(point(r, x, z), desired) };
            heap.Add(node);
            int i = heap.Count - 1;
            // Sift-up: parents move down until the new node's distance is no smaller than its
            // parent's.
            while (i > 0) {
                int parent = (i - 1) / 2;
                if (heap[parent].Distance <= node.Distance) break;
                heap[i] = heap[parent];
                i = parent;
            }
            heap[i] = node;
        };
        for (int r = 0; r < regions.Length; r++) {
            origins[r] = new Point(Clamp(desired.X, regions[r].MinX, regions[r].MaxX), Clamp(desired.Z, regions[r].MinZ, regions[r].MaxZ));
            push(r, 0, 0);
        }
        while (heap.Count > 0) {
            Node current = heap[0];
            // Every queued cell is at least as far as the root, so once the root can't beat the
            // best hit, no other queued cell can.
            if (current.Distance >= best) break;
            // Pop: the last node moves into the root slot and sinks past any smaller child.
            Node last = heap[heap.Count - 1];
            heap.RemoveAt(heap.Count - 1);
            if (heap.Count > 0) {
                int i = 0;
                while (i * 2 + 1 < heap.Count) {
                    int child = i * 2 + 1;
                    if (child + 1 < heap.Count && heap[child + 1].Distance < heap[child].Distance) child++;
                    if (heap[child].Distance >= last.Distance) break;
                    heap[i] = heap[child];
                    i = child;
                }
                heap[i] = last;
            }
            // Neighbours are pushed even when the probe fails, so the search spreads through
            // unusable cells.
            consider(point(current.Region, current.X, current.Z));
            push(current.Region, current.X - 1, current.Z);
            push(current.Region, current.X + 1, current.Z);
            push(current.Region, current.X, current.Z - 1);
            push(current.Region, current.X, current.Z + 1);
        }
        // Neither the edges nor any grid cell passed the probe.
        if (float.IsPositiveInfinity(best)) return false;
        Point frontier = chosen;
        const float Micro = 0.05f;
        // The 11 by 11 samples at 0.05 cover ±0.25 around the hit, one coarse step each way; they
        // aren't clamped to regions.
        for (int x = -5; x <= 5; x++)
            for (int z = -5; z <= 5; z++)
                consider(new Point(frontier.X + x * Micro, frontier.Z + z * Micro));
        float distance = (float)Math.Sqrt(best);
        if (distance > 0f) {
            // Moves at most 0.36 toward the request: at distance 0.9, length is 0.4, a 0.36 move;
            // at 0.2 the target is the request itself.
            float length = Math.Min(1f, 0.36f / distance);
            Point cursor = chosen;
            Point target = new Point(
                cursor.X + (desired.X - cursor.X) * length,
                cursor.Z + (desired.Z - cursor.Z) * length);
            float y = 0f;
            if (probe(target.X, target.Z, out y)) {
                target.Y = y;
                chosen = target;
            } else {
                // Bisection keeps cursor on a passing point and target on a failing one; nine
                // halvings shrink a 0.36 gap to about 0.0007.
                for (int i = 0; i < 9; i++) {
                    Point m = new Point((cursor.X + target.X) * 0.5f, (cursor.Z + target.Z) * 0.5f);
                    if (probe(m.X, m.Z, out y)) { m.Y = y; cursor = m; } else target = m;
                    chosen = cursor;
                }
            }
        }
        result = chosen;
        return true;
    }
}
