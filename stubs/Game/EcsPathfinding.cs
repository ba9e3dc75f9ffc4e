// Stand-in for the A* Pathfinding Project API the game uses (Pathfinding): AstarPath, graphs, nodes, constraints, paths and Seeker.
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

    /// <summary>A point of a graph; graphs here make one node per query, at the queried point.</summary>
    public class GraphNode
    {
        internal GraphNode(uint graphIndex, bool walkable) { GraphIndex = graphIndex; Walkable = walkable; }
        public bool Walkable { get; set; }
        public uint GraphIndex { get; }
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
        internal abstract bool Contains(Vector3 position);
    }

    /// <summary>A navmesh over forced bounds; the obstacles are the colliders on the graph's layers.</summary>
    public abstract class NavmeshBase : NavGraph, IRaycastableGraph
    {
        public Vector3 forcedBoundsSize = new Vector3(100f, 40f, 100f);
        internal abstract Vector3 Center { get; }
        internal abstract int Obstacles { get; }
        internal override bool Contains(Vector3 position) =>
            Mathf.Abs(position.x - Center.x) <= forcedBoundsSize.x * 0.5f && Mathf.Abs(position.z - Center.z) <= forcedBoundsSize.z * 0.5f;
        /// <summary>True when the straight line is blocked (or leaves the graph).</summary>
        public bool Linecast(Vector3 start, Vector3 end, GraphNode hint) =>
            !Contains(start) || !Contains(end) || Physics.Linecast(start, end, Obstacles, QueryTriggerInteraction.Ignore);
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

        /// <summary>The route is the straight segment when it is clear; otherwise it ends where the way is blocked (partial).</summary>
        internal override void Calculate(AstarPath astar)
        {
            NNInfo from = astar.GetNearest(startPoint, nnConstraint), to = astar.GetNearest(endPoint, nnConstraint);
            if (from.node == null) { CompleteState = PathCompleteState.Error; return; }
            vectorPath.Clear();
            vectorPath.Add(from.position);
            var graph = astar.graphs[from.node.GraphIndex] as IRaycastableGraph;
            Vector3 end = to.node != null ? to.position : endPoint;
            if (to.node != null && (graph == null || !graph.Linecast(from.position, end, from.node)))
            {
                vectorPath.Add(end);
                CompleteState = PathCompleteState.Complete;
            }
            else CompleteState = PathCompleteState.Partial;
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
    private void OnDestroy() { if (active == this) active = null; }

    public Pathfinding.NNInfo GetNearest(Vector3 position) => GetNearest(position, Pathfinding.NNConstraint.None);
    public Pathfinding.NNInfo GetNearest(Vector3 position, Pathfinding.NNConstraint constraint)
    {
        for (uint i = 0; i < graphs.Length; i++)
        {
            if (graphs[i] == null || !graphs[i].Contains(position)) continue;
            var node = new Pathfinding.GraphNode(i, true);
            if (constraint == null || constraint.Suitable(node)) return new Pathfinding.NNInfo { node = node, position = position };
        }
        return default;
    }

    /// <summary>Graphs read the colliders at query time, so a scan or update has nothing to rebuild.</summary>
    public void Scan() { }
    public void UpdateGraphs(Pathfinding.GraphUpdateObject ob) { }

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
