// Stand-in for the A* Pathfinding Project API the game uses (Pathfinding): AstarPath, graphs, nodes, constraints, paths and Seeker.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pathfinding
{
    public enum PathCompleteState { NotCalculated, Error, Complete, Partial }
    public delegate void OnPathDelegate(Path p);

    public class NNConstraint
    {
        public bool constrainWalkability = true;
        public bool walkable = true;
        public static NNConstraint None => new NNConstraint { constrainWalkability = false };
        public virtual bool Suitable(GraphNode node) => node != null && (!constrainWalkability || node.Walkable == walkable);
    }

    public class PathNNConstraint : NNConstraint
    {
        public static new PathNNConstraint Default => new PathNNConstraint();
    }

    /// <summary>A walkable cell of a scanned graph, at its floor.</summary>
    public class GraphNode
    {
        internal GraphNode(uint graphIndex, int index, Vector3 position) { GraphIndex = graphIndex; Index = index; Position = position; }
        public bool Walkable { get; set; } = true;
        public uint GraphIndex { get; }
        internal int Index { get; }
        internal Vector3 Position { get; }
    }

    public struct NNInfo
    {
        public GraphNode node;
        public Vector3 position;
    }

    public interface IRaycastableGraph
    {
        bool Linecast(Vector3 start, Vector3 end, GraphNode hint);
    }

    public abstract class NavGraph
    {
        internal abstract bool Scanned { get; }
        internal abstract void Scan(Bounds? area);
        internal abstract NNInfo Nearest(uint index, Vector3 position, NNConstraint constraint);
    }

    /// <summary>
    /// A navmesh over forced bounds, kept as a grid of cells. A scan rasterizes the colliders on the graph's layers: a cell's
    /// floor is the highest top with head room above it, and the cell is walkable when no missing floor or step higher than
    /// a climb lies within the character radius. Neighbouring walkable cells connect when their floors are a climb apart.
    /// </summary>
    public abstract class NavmeshBase : NavGraph, IRaycastableGraph
    {
        private const float Climb = 0.5f, Headroom = 2f;
        public Vector3 forcedBoundsSize = new Vector3(100f, 40f, 100f);
        internal abstract Vector3 Center { get; }
        internal abstract int Obstacles { get; }
        internal abstract float Cell { get; }
        internal abstract float Radius { get; }
        private float cell;
        private int width, depth;
        private Vector3 min;
        private float[] floor, cost;
        private bool[] open;
        private int[] from;

        internal override bool Scanned => floor != null;
        private Vector3 At(int i) => new Vector3(min.x + (i % width + 0.5f) * cell, floor[i], min.z + (i / width + 0.5f) * cell);
        private int Index(Vector3 p)
        {
            int x = Mathf.FloorToInt((p.x - min.x) / cell), z = Mathf.FloorToInt((p.z - min.z) / cell);
            return x < 0 || z < 0 || x >= width || z >= depth ? -1 : z * width + x;
        }

        internal override void Scan(Bounds? area)
        {
            if (area == null)
            {
                (cell, min) = (Cell, Center - forcedBoundsSize * 0.5f);
                (width, depth) = (Mathf.CeilToInt(forcedBoundsSize.x / cell), Mathf.CeilToInt(forcedBoundsSize.z / cell));
                (floor, open, cost, from) = (new float[width * depth], new bool[width * depth], new float[width * depth], new int[width * depth]);
            }
            else if (floor == null) return;
            Bounds region = area ?? new Bounds(Center, forcedBoundsSize);
            int x0 = Mathf.Max(0, Mathf.FloorToInt((region.min.x - min.x) / cell)), x1 = Mathf.Min(width - 1, Mathf.FloorToInt((region.max.x - min.x) / cell));
            int z0 = Mathf.Max(0, Mathf.FloorToInt((region.min.z - min.z) / cell)), z1 = Mathf.Min(depth - 1, Mathf.FloorToInt((region.max.z - min.z) / cell));
            var solids = new List<(Collider, Bounds)>();
            foreach (Collider c in Physics.Candidates(Obstacles, QueryTriggerInteraction.Ignore)) solids.Add((c, c.bounds));
            var spans = new List<Vector2>();
            float top = min.y + forcedBoundsSize.y;
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                {
                    float px = min.x + (x + 0.5f) * cell, pz = min.z + (z + 0.5f) * cell, best = float.NaN;
                    spans.Clear();
                    foreach ((Collider c, Bounds b) in solids)
                        if (px >= b.min.x && px <= b.max.x && pz >= b.min.z && pz <= b.max.z
                            && c.Raycast(new Ray(new Vector3(px, b.max.y + 1f, pz), Vector3.down), out RaycastHit hit, b.size.y + 2f))
                            spans.Add(new Vector2(b.min.y, hit.point.y));
                    foreach (Vector2 span in spans)
                        if (span.y >= min.y && span.y <= top && !(span.y <= best) && !spans.Exists(o => o.x < span.y + Headroom && o.y > span.y + 0.01f)) best = span.y;
                    floor[z * width + x] = best;
                }
            // erosion: a ledge, a wall or the graph's edge within the character radius closes a cell
            int r = Mathf.CeilToInt(Radius / cell - 0.5f);
            for (int z = Mathf.Max(0, z0 - r); z <= Mathf.Min(depth - 1, z1 + r); z++)
                for (int x = Mathf.Max(0, x0 - r); x <= Mathf.Min(width - 1, x1 + r); x++)
                {
                    int i = z * width + x;
                    bool walkable = !float.IsNaN(floor[i]);
                    for (int dz = -r; dz <= r && walkable; dz++)
                        for (int dx = -r; dx <= r && walkable; dx++)
                        {
                            if (dx * dx + dz * dz > r * r) continue;
                            int n = Index(At(i) + new Vector3(dx * cell, 0f, dz * cell));
                            walkable = n >= 0 && Mathf.Abs(floor[n] - floor[i]) <= Climb;
                        }
                    open[i] = walkable;
                }
        }

        /// <summary>The walkable cell nearest the point (by distance to its floor), and the point put onto that cell.</summary>
        internal override NNInfo Nearest(uint index, Vector3 position, NNConstraint constraint)
        {
            var found = new NNInfo();
            if (floor == null) return found;
            int cx = Mathf.Clamp(Mathf.FloorToInt((position.x - min.x) / cell), 0, width - 1), cz = Mathf.Clamp(Mathf.FloorToInt((position.z - min.z) / cell), 0, depth - 1);
            float best = float.PositiveInfinity;
            for (int ring = 0; ring < Mathf.Max(width, depth) && (ring - 1) * cell * (ring - 1) * cell < best; ring++)
                for (int z = cz - ring; z <= cz + ring; z++)
                    for (int x = cx - ring; x <= cx + ring; x += z == cz - ring || z == cz + ring ? 1 : 2 * ring)
                    {
                        int i = z * width + x;
                        if (x < 0 || z < 0 || x >= width || z >= depth || !open[i]) continue;
                        Vector3 c = At(i), on = new Vector3(Mathf.Clamp(position.x, c.x - cell * 0.5f, c.x + cell * 0.5f), c.y, Mathf.Clamp(position.z, c.z - cell * 0.5f, c.z + cell * 0.5f));
                        float distance = (on - position).sqrMagnitude;
                        if (distance >= best) continue;
                        var node = new GraphNode(index, i, c);
                        if (constraint == null || constraint.Suitable(node)) (best, found.node, found.position) = (distance, node, on);
                    }
            return found;
        }

        /// <summary>True when the straight line leaves the walkable cells or climbs too steep a step; a start off the mesh starts from the hint node.</summary>
        public bool Linecast(Vector3 start, Vector3 end, GraphNode hint)
        {
            if (floor == null) return true;
            int previous = Index(start);
            if (previous < 0 || !open[previous])
            {
                if (hint == null) return true;
                (previous, start) = (hint.Index, hint.Position);
            }
            Vector3 step = end - start;
            step.y = 0f;
            int count = Mathf.CeilToInt(step.magnitude / (cell * 0.5f));
            for (int k = 1; k <= count; k++)
            {
                int i = Index(start + step * ((float)k / count));
                if (i < 0 || !open[i] || Mathf.Abs(floor[i] - floor[previous]) > Climb) return true;
                previous = i;
            }
            return false;
        }

        /// <summary>
        /// A* over the cells (eight neighbours, no corner cutting); the route is cut to its corners, keeping a cell only where the
        /// straight line from the last kept point no longer passes. An unreachable end gives the route to the reached cell nearest it.
        /// </summary>
        internal bool Search(NNInfo start, NNInfo end, List<Vector3> path)
        {
            int goal = end.node.Index, closest = start.node.Index;
            float H(int i) => (At(i) - At(goal)).magnitude;
            Array.Fill(cost, float.PositiveInfinity);
            cost[closest] = 0f;
            from[closest] = -1;
            var queue = new PriorityQueue<int, float>();
            queue.Enqueue(closest, H(closest));
            while (queue.TryDequeue(out int i, out float f))
            {
                if (f > cost[i] + H(i) + 0.001f) continue;
                if (H(i) < H(closest)) closest = i;
                if (i == goal) break;
                for (int dz = -1; dz <= 1; dz++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int x = i % width + dx, z = i / width + dz, n = z * width + x;
                        if ((dx == 0 && dz == 0) || x < 0 || z < 0 || x >= width || z >= depth || !open[n] || Mathf.Abs(floor[n] - floor[i]) > Climb
                            || (dx != 0 && dz != 0 && (!open[i + dx] || !open[i + dz * width]))) continue;
                        float g = cost[i] + (At(n) - At(i)).magnitude;
                        if (g >= cost[n]) continue;
                        (cost[n], from[n]) = (g, i);
                        queue.Enqueue(n, g + H(n));
                    }
            }
            var cells = new List<int>();
            for (int i = closest; i >= 0; i = from[i]) cells.Insert(0, i);
            path.Add(start.position);
            Vector3 anchor = start.position;
            for (int k = 1; k < cells.Count - 1; k++)
                if (Linecast(anchor, At(cells[k + 1]), start.node)) path.Add(anchor = At(cells[k]));
            path.Add(closest == goal ? end.position : At(closest));
            return closest == goal;
        }
    }

    public class RecastGraph : NavmeshBase
    {
        public LayerMask mask = -1;
        public bool rasterizeColliders;
        public bool rasterizeMeshes = true;
        public bool rasterizeTerrain = true;
        public Vector3 forcedBoundsCenter;
        public float characterRadius = 0.5f;
        public float cellSize = 0.5f;
        public float contourMaxError = 2f;
        internal override Vector3 Center => forcedBoundsCenter;
        internal override int Obstacles => mask;
        internal override float Cell => cellSize;
        internal override float Radius => characterRadius;
    }

    public class GraphUpdateObject
    {
        public Bounds bounds;
        public bool updatePhysics = true;
        public GraphUpdateObject(Bounds b) { bounds = b; }
    }

    public abstract class Path
    {
        private static ushort nextId;
        public ushort pathID = ++nextId == 0 ? ++nextId : nextId;
        public List<Vector3> vectorPath = new List<Vector3>();
        public NNConstraint nnConstraint = PathNNConstraint.Default;
        internal OnPathDelegate callback;
        public PathCompleteState CompleteState { get; protected internal set; }
        internal abstract void Calculate(AstarPath astar);
    }

    public class ABPath : Path
    {
        public Vector3 startPoint, endPoint;
        public static ABPath Construct(Vector3 start, Vector3 end, OnPathDelegate callback = null) =>
            new ABPath { startPoint = start, endPoint = end, callback = callback };

        /// <summary>The shortest walkable route between the cells nearest the two points (partial when the end can't be reached).</summary>
        internal override void Calculate(AstarPath astar)
        {
            NNInfo from = astar.GetNearest(startPoint, nnConstraint), to = astar.GetNearest(endPoint, nnConstraint);
            vectorPath.Clear();
            if (from.node == null || to.node == null || from.node.GraphIndex != to.node.GraphIndex) { CompleteState = PathCompleteState.Error; return; }
            CompleteState = ((NavmeshBase)astar.graphs[from.node.GraphIndex]).Search(from, to, vectorPath) ? PathCompleteState.Complete : PathCompleteState.Partial;
        }
    }

    public class Seeker : MonoBehaviour
    {
        public enum ModifierPass { PreProcess, PostProcess }
        /// <summary>Runs the path modifiers attached to the seeker; the game's seeker has none, so the path stays as found.</summary>
        public void RunModifiers(ModifierPass pass, Path path) { }
    }
}

/// <summary>The pathfinding core: graphs, nearest-node queries and the path queue (paths return on the next frame).</summary>
public class AstarPath : MonoBehaviour
{
    public static AstarPath active;
    public Pathfinding.NavGraph[] graphs = new Pathfinding.NavGraph[0];
    private readonly Queue<Pathfinding.Path> queue = new Queue<Pathfinding.Path>();

    private void Awake() { active = this; }
    /// <summary>Scans on startup: a graph that no one scanned yet is rasterized on the first frame.</summary>
    private void Start() { foreach (Pathfinding.NavGraph graph in graphs) if (graph != null && !graph.Scanned) graph.Scan(null); }
    private void OnDestroy() { if (active == this) active = null; }

    public Pathfinding.NNInfo GetNearest(Vector3 position) => GetNearest(position, Pathfinding.NNConstraint.None);
    public Pathfinding.NNInfo GetNearest(Vector3 position, Pathfinding.NNConstraint constraint)
    {
        var best = new Pathfinding.NNInfo();
        for (uint i = 0; i < graphs.Length; i++)
        {
            Pathfinding.NNInfo near = graphs[i] != null ? graphs[i].Nearest(i, position, constraint) : default;
            if (near.node != null && (best.node == null || (near.position - position).sqrMagnitude < (best.position - position).sqrMagnitude)) best = near;
        }
        return best;
    }

    /// <summary>Rasterizes every graph from the colliders there now; an update redoes the cells inside its bounds.</summary>
    public void Scan() { foreach (Pathfinding.NavGraph graph in graphs) graph?.Scan(null); }
    public void UpdateGraphs(Pathfinding.GraphUpdateObject ob) { foreach (Pathfinding.NavGraph graph in graphs) graph?.Scan(ob.bounds); }

    public static void StartPath(Pathfinding.Path path)
    {
        if (!active) { path.CompleteState = Pathfinding.PathCompleteState.Error; path.callback?.Invoke(path); return; }
        active.queue.Enqueue(path);
    }

    private void Update()
    {
        int count = queue.Count;
        for (int i = 0; i < count; i++)
        {
            Pathfinding.Path path = queue.Dequeue();
            path.Calculate(this);
            path.callback?.Invoke(path);
        }
    }
}
