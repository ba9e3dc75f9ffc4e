/*
 * Computes a shortest path between two points around axis-aligned boxes and the limits of an
 * ArenaBarrierPolicy, spread across calls. The constructor only copies the inputs and creates the
 * enumerator. The caller calls Step until Pending is false and then reads Route, which stays null
 * when no route exists or the search was cancelled. Start and goal are first moved to legal
 * points, the policy corners are added as graph nodes, and Dijkstra runs over straight legs that
 * pass Clear. The static helpers let a caller walk a finished route leg by leg.
 */
using System.Collections.Generic;

/// <summary>Exact shortest path through walkable tower corners and their bumper offsets.</summary>
internal sealed class ArenaBuildingRouteSearch
{
  private readonly ArenaBarrierPolicy.Point start;
  private readonly ArenaBarrierPolicy.Point goal;
  private readonly List<ArenaBarrierPolicy.Rect> boxes;
  private readonly ArenaBarrierPolicy policy;
  private readonly IEnumerator<bool> work;

  internal List<ArenaBarrierPolicy.Point> Route { get; private set; }
  internal bool Pending { get; private set; } = true;

  internal ArenaBuildingRouteSearch(ArenaBarrierPolicy.Point start, ArenaBarrierPolicy.Point goal, IList<ArenaBarrierPolicy.Rect> boxes, ArenaBarrierPolicy policy)
  {
    this.start = start;
    this.goal = goal;
    // The boxes are copied so that changes to the caller's list during the search cannot affect
    // it.
    this.boxes = new List<ArenaBarrierPolicy.Rect>(boxes);
    this.policy = policy;
    work = Find().GetEnumerator();
  }

  internal void Step()
  {
    // Each Step advances the search by one yield; once it finishes, further calls do nothing.
    if (Pending && !work.MoveNext()) { Pending = false; work.Dispose(); }
  }

  internal void Cancel()
  {
    // Route is assigned only in the final iteration, so a search cancelled while pending leaves
    // Route null.
    if (!Pending) return;
    Pending = false;
    work.Dispose();
  }

  private bool Legal(ArenaBarrierPolicy.Point p)
  {
    // A point is legal when the policy allows it with zero margins and it lies inside no box.
    if (!policy.Allows(p, 0f, 0f)) return false;
    foreach (ArenaBarrierPolicy.Rect box in boxes) if (box.Contains(p)) return false;
    return true;
  }

  private ArenaBarrierPolicy.Point Project(ArenaBarrierPolicy.Point p, ArenaBarrierPolicy.Point reference)
  {
    // Candidates are the policy's constrained point plus, for each box, four side points and four
    // corners pushed 0.06 outside.
    if (Legal(p)) return p;
    var candidates = new List<ArenaBarrierPolicy.Point>();
    if (policy.Constrain(p, p, 0f, 0f, out ArenaBarrierPolicy.Point sideCandidate)) candidates.Add(sideCandidate);
    foreach (ArenaBarrierPolicy.Rect box in boxes)
    {
      float x = System.Math.Max(box.MinX, System.Math.Min(box.MaxX, p.X));
      float z = System.Math.Max(box.MinZ, System.Math.Min(box.MaxZ, p.Z));
      candidates.Add(new ArenaBarrierPolicy.Point(box.MinX - 0.06f, z));
      candidates.Add(new ArenaBarrierPolicy.Point(box.MaxX + 0.06f, z));
      candidates.Add(new ArenaBarrierPolicy.Point(x, box.MinZ - 0.06f));
      candidates.Add(new ArenaBarrierPolicy.Point(x, box.MaxZ + 0.06f));
      candidates.Add(new ArenaBarrierPolicy.Point(box.MinX - 0.06f, box.MinZ - 0.06f));
      candidates.Add(new ArenaBarrierPolicy.Point(box.MaxX + 0.06f, box.MinZ - 0.06f));
      candidates.Add(new ArenaBarrierPolicy.Point(box.MinX - 0.06f, box.MaxZ + 0.06f));
      candidates.Add(new ArenaBarrierPolicy.Point(box.MaxX + 0.06f, box.MaxZ + 0.06f));
    }
    float best = float.PositiveInfinity, tie = float.PositiveInfinity;
    ArenaBarrierPolicy.Point chosen = p;
    foreach (ArenaBarrierPolicy.Point candidate in candidates)
    {
      if (!Legal(candidate)) continue;
      float distance = Distance(p, candidate);
      float coherence = Distance(reference, candidate);
      // The nearest legal candidate wins, and near-ties within 0.001 go to the one closer to
      // reference. For a box spanning X 0 to 2, point X 0.5 picks X −0.06 (0.56 away) over X 2.06
      // (1.56 away). If no candidate is legal, p comes back unchanged and Find rejects it.
      if (distance < best - 0.001f || (System.Math.Abs(distance - best) <= 0.001f && coherence < tie))
      { best = distance; tie = coherence; chosen = candidate; }
    }
    return chosen;
  }

  /// <summary>True when the straight leg avoids every box and the policy lets it reach its end.</summary>
  internal static bool Clear(ArenaBarrierPolicy.Point a, ArenaBarrierPolicy.Point b, IList<ArenaBarrierPolicy.Rect> boxes, ArenaBarrierPolicy policy)
  {
    // The leg must miss every box, and the policy's constrained endpoint must land within 0.001 of
    // b, meaning the policy does not cut the leg short.
    return ArenaObstacleRoute.Clear(a, b, boxes) && policy.Constrain(a, b, 0f, 0f, out ArenaBarrierPolicy.Point end) && Distance(end, b) < 0.001f;
  }

  private IEnumerable<bool> Find()
  {
    // The goal is projected toward the already projected start, which keeps the two endpoints on a
    // consistent side.
    ArenaBarrierPolicy.Point p = Project(start, goal), g = Project(goal, p);
    if (!Legal(p) || !Legal(g)) yield break;
    // The Dijkstra loop relies on the start being node 0 and the goal node 1.
    var nodes = new List<ArenaBarrierPolicy.Point> { p, g };
    foreach (ArenaBarrierPolicy.Point corner in policy.Corners())
    {
      AddNode(corner, nodes);
      yield return true;
    }

    int count = nodes.Count;
    var distance = new float[count];
    var previous = new int[count];
    var visited = new bool[count];
    for (int i = 0; i < count; i++) { distance[i] = float.PositiveInfinity; previous[i] = -1; }
    distance[0] = 0f;

    // The search selects nodes by linear scan, so it costs O(n²) node picks plus up to n² edge
    // tests.
    for (int pass = 0; pass < count; pass++)
    {
      int current = -1; float best = float.PositiveInfinity;
      for (int i = 0; i < count; i++) if (!visited[i] && distance[i] < best) { current = i; best = distance[i]; }
      // No reachable unvisited node is left, so the search ends with Route still null.
      if (current < 0) break;
      if (current == 1)
      {
        Route = new List<ArenaBarrierPolicy.Point>();
        // The route is rebuilt by following previous links from the goal until the start's −1.
        for (int node = 1; node >= 0; node = previous[node]) Route.Add(nodes[node]);
        Route.Reverse();
        yield break;
      }
      visited[current] = true;
      for (int next = 0; next < count; next++)
      {
        yield return true;  // Bound the pure C# edge test work per frame.
        if (visited[next]) continue;
        float length = best + Distance(nodes[current], nodes[next]);
        // Clear is tested only when the leg would shorten the path, because it is the costly
        // check.
        if (length >= distance[next] || !Clear(nodes[current], nodes[next], boxes, policy)) continue;
        distance[next] = length;
        previous[next] = current;
      }
    }
  }

  private void AddNode(ArenaBarrierPolicy.Point p, List<ArenaBarrierPolicy.Point> nodes)
  {
    if (!Legal(p)) return;
    // Corners closer than 0.001 to an existing node are treated as duplicates.
    foreach (ArenaBarrierPolicy.Point node in nodes) if (Distance(node, p) < 0.001f) return;
    nodes.Add(p);
  }

  internal static float Distance(ArenaBarrierPolicy.Point a, ArenaBarrierPolicy.Point b)
  {
    float dx = a.X - b.X, dz = a.Z - b.Z;
    return (float)System.Math.Sqrt(dx * dx + dz * dz);
  }

  /// <summary>Advances along the route, falling back to the current leg's point when the look-ahead aim is blocked.</summary>
  internal static bool Follow(IList<ArenaBarrierPolicy.Point> route, ArenaBarrierPolicy.Point position, ref int leg, IList<ArenaBarrierPolicy.Rect> boxes, ArenaBarrierPolicy policy, out ArenaBarrierPolicy.Point aim, out float progress)
  {
    // Ahead may advance leg; if its look-ahead aim is blocked, leg is restored and the aim falls
    // back to route[leg], clamped to the last point. The method returns false when even that is
    // blocked.
    int saved = leg;
    aim = ArenaElephantRoute.Ahead(route, position, ref leg, 0.65f, 0.22f, out progress);
    if (Clear(position, aim, boxes, policy)) return true;
    leg = saved;
    aim = route[System.Math.Min(leg, route.Count - 1)];
    return Clear(position, aim, boxes, policy);
  }

  /// <summary>True when the position is allowed and already close to the exit point.</summary>
  internal static bool Recovered(ArenaBarrierPolicy.Point position, ArenaBarrierPolicy.Point exit, ArenaBarrierPolicy policy)
  {
    // Within 0.15 of the exit counts as arrived.
    return policy.Allows(position, 0f, 0f) && Distance(position, exit) < 0.15f;
  }

  /// <summary>First leg to follow for a freshly issued route, past one the robot already stands on.</summary>
  internal static int StartLeg(ArenaBarrierPolicy.Point position, IList<ArenaBarrierPolicy.Point> route, ArenaBarrierPolicy policy)
  {
    // A null route gives leg 0; standing on an allowed point within 0.15 of route[0] skips it.
    return route != null && Recovered(position, route[0], policy) ? 1 : 0;
  }
}
