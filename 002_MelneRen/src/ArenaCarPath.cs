/*
 * Plans a car route from a start pose to a goal point that must be reached facing along road, and
 * spreads the work over frames. Begin resets a planner and queues it. Service runs once a frame
 * and advances each queued planner by one step, within about a millisecond of Stopwatch time and
 * 256 steps, requeueing any planner still pending. A planner first checks SimpleRoutes candidates
 * step by step, then falls back to an A* search over short driving moves that ends with a Connect
 * link. Follow and Deviated read the finished Steps through Index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

/// <summary>Route across one arena: straight travel and bounded arcs, forward or reversing.</summary>
internal sealed class ArenaCarPath
{
    /// <summary>
    /// Found is set only by Complete, so Pending and Found both false means the search gave up or
    /// was cancelled.
    /// </summary>
    internal bool Pending { get; private set; }
    internal bool Found { get; private set; }
    /// <summary>
    /// Steps[Index - 1] to Steps[Index] is the segment being driven; Begin sets it to 1, so a
    /// usable route needs at least two steps.
    /// </summary>
    internal int Index;

    private readonly List<Node> nodes = new List<Node>();
    /// <summary>
    /// Indices into nodes kept as a binary min-heap on Score; Parent links also index nodes.
    /// </summary>
    private readonly List<int> heap = new List<int>();
    /// <summary>
    /// Lowest known cost per Key cell, used to skip worse arrivals and stale heap entries.
    /// </summary>
    private readonly Dictionary<long, float> costs = new Dictionary<long, float>();
    private readonly List<Step> connectionSteps = new List<Step>();
    internal readonly List<Step> Steps = new List<Step>();
    private Vector3 start, startForward, goal, road;
    /// <summary>
    /// queued stops a planner entering waiting twice; trialBlocked makes the rest of a failed
    /// simple candidate be ignored until the next Gear 0 marker.
    /// </summary>
    private bool reverse, queued, trialBlocked;
    private int expanded;
    /// <summary>
    /// Arguments are from position, from forward, to position, to forward; returns whether that
    /// single move is passable.
    /// </summary>
    private Func<Vector3, Vector3, Vector3, Vector3, bool> clear;
    private Func<bool> alive;
    private IEnumerator<Step> simple;
    private readonly List<Step> trial = new List<Step>();
    private static readonly Queue<ArenaCarPath> waiting = new Queue<ArenaCarPath>();
    private static int budgetFrame = -1, work;
    private static long spent;
    /// <summary>
    /// Stopwatch.Frequency / 1000 ticks is one millisecond; Max keeps it at least one tick.
    /// </summary>
    private static readonly long frameBudget = Math.Max(1L, Stopwatch.Frequency / 1000L);

    private static readonly float[] radii = { 2.15f, 1.8518518f };
    /// <summary>
    /// Heading change per unit travelled for A* moves; .54 equals the turn limit checked for simple
    /// routes and Connect.
    /// </summary>
    private static readonly float[] curves = { 0f, .36f, -.36f, .54f, -.54f };
    /// <summary>
    /// Fraction of spare straight distance driven before the swerve.
    /// </summary>
    private static readonly float[] shares = { 0f, .5f, 1f };

    /// <summary>
    /// Cancels every queued planner and resets the frame budget; queued is cleared so Begin can
    /// queue each planner again.
    /// </summary>
    internal static void ClearPending()
    {
        while (waiting.Count > 0)
        {
            var path = waiting.Dequeue();
            path.queued = false;
            path.Cancel();
        }
        budgetFrame = -1;
        spent = 0;
        work = 0;
    }

    /// <summary>
    /// Leaves the planner in waiting; Service drops a dequeued planner whose Pending is false.
    /// </summary>
    internal void Cancel()
    {
        Pending = Found = false;
        simple?.Dispose();
        simple = null;
        Steps.Clear();
    }

    internal static void Service()
    {
        if (budgetFrame != Time.frameCount)
        {
            budgetFrame = Time.frameCount;
            spent = 0;
            work = 0;
        }
        // The budget is checked before each advance, so the last advance of a frame can overrun
        // it.
        while (waiting.Count > 0 && spent < frameBudget && work < 256)
        {
            var path = waiting.Dequeue();
            path.queued = false;
            if (path.Pending)
            {
                var at = Stopwatch.GetTimestamp();
                if (path.alive != null && !path.alive()) path.Cancel();
                else path.AdvanceOne();
                spent += Stopwatch.GetTimestamp() - at;
                work++;
                if (path.Pending) path.Enqueue();
            }
        }
    }

    private void Enqueue()
    {
        if (queued) return;
        waiting.Enqueue(this);
        queued = true;
    }

    /// <summary>
    /// Reports true when position is more than .8 units from the current segment, with the
    /// projection clamped to the segment's ends, and always with fewer than two steps. Example:
    /// segment (0,0,0) to (1,0,0) and position (.5,0,1) give along .5 and an offset of 1, so true.
    /// </summary>
    internal bool Deviated(Vector3 position)
    {
        if (Steps.Count < 2) return true;
        var start = Steps[Index - 1].Position;
        var span = Steps[Index].Position - start;
        var along = span.sqrMagnitude > .001f ? Mathf.Clamp01(Vector3.Dot(position - start, span) / span.sqrMagnitude) : 1f;
        var course = position - start - span * along;
        return course.sqrMagnitude > .8f * .8f;
    }

    internal void Begin(Vector3 start, Vector3 forward, Vector3 goal, Vector3 road, bool reverse,
        Func<Vector3, Vector3, Vector3, Vector3, bool> clear, Func<bool> alive)
    {
        Cancel();
        this.start = start;
        startForward = forward;
        this.goal = goal;
        this.road = road;
        this.reverse = reverse;
        this.clear = clear;
        this.alive = alive;
        nodes.Clear();
        heap.Clear();
        costs.Clear();
        Steps.Clear();
        Index = 1;
        expanded = 0;
        Pending = true;
        trialBlocked = false;
        // The root costs nothing; its Score is the straight distance to the goal, the heuristic
        // every later node also uses.
        var root = Key(start, forward, 1f);
        costs[root] = 0f;
        Add(new Node { Position = start, Forward = forward, Gear = 1f,
            Parent = -1, Score = (goal - start).magnitude, Key = root });
        simple = SimpleRoutes().GetEnumerator();
        Enqueue();
    }

    /// <summary>
    /// Each call does one unit of work: one step of a simple candidate or one A* expansion.
    /// </summary>
    private void AdvanceOne()
    {
        if (simple != null)
        {
            if (simple.MoveNext())
            {
                var step = simple.Current;
                // A Gear 0 step starts a fresh candidate seeded with the start pose.
                if (step.Gear == 0f)
                {
                    trial.Clear();
                    trial.Add(new Step { Position = start, Forward = startForward, Gear = 1f });
                    trialBlocked = false;
                }
                else if (!trialBlocked)
                {
                    var last = trial[trial.Count - 1];
                    var span = step.Position - last.Position;
                    var distance = span.magnitude;
                    // Signed heading change from the cross and dot products; at most .54 radians
                    // per unit travelled is allowed, e.g. .135 for a .25 step.
                    var turned = Mathf.Abs((float)Math.Atan2(last.Forward.x * step.Forward.z - last.Forward.z * step.Forward.x,
                        Vector3.Dot(last.Forward, step.Forward)));
                    if (turned > distance * .54f + .001f ||
                        !clear(last.Position, last.Forward, step.Position, step.Forward))
                    {
                        trialBlocked = true;
                        return;
                    }
                    // Gear 2 marks the candidate's goal step; it is stored as forward and the
                    // whole candidate, start included, becomes the route.
                    var finish = step.Gear == 2f;
                    step.Gear = 1f;
                    trial.Add(step);
                    if (finish)
                    {
                        Steps.AddRange(trial);
                        Complete();
                    }
                }
                return;
            }
            // With every candidate failed, this same call continues into the search.
            simple.Dispose();
            simple = null;
        }

        if (expanded++ >= 4500 || heap.Count == 0) { Pending = false; return; }
        var index = Pop();
        var current = nodes[index];
        // A node whose cell has since been reached more cheaply is stale and skipped.
        if (costs.TryGetValue(current.Key, out var known) && current.Cost > known + .001f) return;
        var towGap = goal - current.Position;
        towGap.y = 0f;
        var distanceToGoal = towGap.magnitude;
        var ahead = Vector3.Dot(towGap, current.Forward);
        // Whether the goal lies ahead of or behind the nose; it becomes Connect's gear.
        var facement = ahead < 0f ? -1f : 1f;
        // Goal test: within 4 units horizontally, goal ahead unless reversing is allowed, heading
        // within about 26 degrees of road, and goal nearly in line with the heading or very close;
        // only then is Connect tried.
        if (distanceToGoal < 4f && (reverse || facement > 0f) && Vector3.Dot(current.Forward, road) > .9f &&
            (distanceToGoal < .12f || Mathf.Abs(ahead) / distanceToGoal > .9f) &&
            Connect(current.Position, current.Forward, goal, road, facement, clear))
        {
            // Parent links run goal to root, hence the reverse before the connection is appended.
            for (var at = index; at >= 0; at = nodes[at].Parent)
                Steps.Add(new Step { Position = nodes[at].Position, Forward = nodes[at].Forward, Gear = nodes[at].Gear });
            Steps.Reverse();
            Steps.AddRange(connectionSteps);
            Complete();
            return;
        }

        for (var gear = 1; gear >= -1; gear -= 2)
        {
            if (gear < 0 && !reverse) continue;
            foreach (var curve in curves)
            {
                var position = current.Position;
                var heading = current.Forward;
                var legal = true;
                // Each move is three .25-unit parts, each turning by gear * curve * .25 and
                // travelling along the mean of old and new heading; one blocked part discards the
                // move.
                for (var part = 0; part < 3 && legal; part++)
                {
                    var after = Rotate(heading, gear * curve * .25f);
                    var end = position + (heading + after).normalized * (gear * .25f);
                    if (!clear(position, heading, end, after)) legal = false;
                    else { position = end; heading = after; }
                }
                if (!legal) continue;
                // Example: a reverse move after a forward parent with curve .54 adds .9375 + .8 +
                // .0162 = 1.7537.
                var cost = current.Cost + .75f * (gear < 0 ? 1.25f : 1f) + (gear != current.Gear ? .8f : 0f) +
                    Mathf.Abs(curve) * .03f;
                var key = Key(position, heading, gear);
                if (costs.TryGetValue(key, out known) && known <= cost + .001f) continue;
                costs[key] = cost;
                // Score adds straight distance to the goal plus up to .8 for facing away from
                // road: 0 when aligned, .8 when opposite.
                Add(new Node { Position = position, Forward = heading, Gear = gear, Cost = cost,
                    Score = cost + (goal - position).magnitude +
                            .4f * (1f - Vector3.Dot(heading, road)),
                    Parent = index, Key = key });
            }
        }
    }

    private void Complete()
    {
        Pending = false;
        Found = true;
        simple?.Dispose();
        simple = null;
    }

    private IEnumerable<Step> SimpleRoutes()
    {
        // Only tried when the start already faces road and the goal lies ahead with at least .1
        // lateral offset.
        if (Vector3.Dot(startForward, road) < .999f) yield break;
        // right equals Rotate(startForward, π/2), the side positive arc angles move toward, so
        // lateral's sign picks the swerve side.
        var right = new Vector3(-startForward.z, 0f, startForward.x);
        var span = goal - start;
        var ahead = Vector3.Dot(span, startForward);
        var lateral = Vector3.Dot(span, right);
        var width = Mathf.Abs(lateral);
        if (ahead <= 0f || width < .1f) yield break;
        foreach (var radius in radii)
        {
            // Two opposite arcs of angle a each shift the car r(1 − cos a) sideways, so cos a = 1
            // − width / 2r; beyond 2r the arcs are capped at a quarter turn and a straight middle
            // covers the rest. Example: width 1 and radius 2.15 give a ≈ .696 rad and run ≈ 2.76.
            var angle = width >= 2f * radius ? Mathf.PI / 2f :
                (float)Math.Acos(1f - width / (2f * radius));
            var run = 2f * radius * (float)Math.Sin(angle);
            var middle = Mathf.Max(0f, width - 2f * radius);
            if (ahead < run + .05f) continue;
            foreach (var share in shares)
            {
                yield return new Step { Gear = 0f };
                var position = start;
                var heading = startForward;
                var sign = lateral < 0f ? -1f : 1f;
                foreach (var step in Line(position, heading, (ahead - run) * share)) { yield return step; position = step.Position; }
                foreach (var step in Arc(position, heading, angle * sign, radius)) { yield return step; position = step.Position; }
                heading = Rotate(heading, angle * sign);
                foreach (var step in Line(position, heading, middle)) { yield return step; position = step.Position; }
                foreach (var step in Arc(position, heading, -angle * sign, radius)) { yield return step; position = step.Position; }
                heading = startForward;
                var remainder = (ahead - run) * (1f - share);
                // The final up to 1.5 units become a Bézier blend into the goal; a blend of .1 or
                // less is bridged by the goal step alone.
                var blend = Mathf.Min(1.5f, remainder);
                foreach (var step in Line(position, heading, remainder - blend)) { yield return step; position = step.Position; }
                if (blend > .1f)
                    foreach (var step in Blend(position, heading, goal, road)) yield return step;
                yield return new Step { Position = goal, Forward = road, Gear = 2f };
            }
        }
    }

    /// <summary>
    /// Equal steps of at most .25 ending exactly at length; zero or negative length yields nothing.
    /// Example: .6 gives three steps of .2.
    /// </summary>
    private static IEnumerable<Step> Line(Vector3 from, Vector3 heading, float length)
    {
        var count = (int)Math.Ceiling(length / .25f);
        for (var i = 1; i <= count; i++)
            yield return new Step { Position = from + heading * (length * i / count), Forward = heading, Gear = 1f };
    }

    /// <summary>
    /// Points on a circle tangent to heading, at most .25 of arc apart; angle's sign picks the
    /// side. Example: .696 rad at radius 2.15 is about 1.5 units, so six points.
    /// </summary>
    private static IEnumerable<Step> Arc(Vector3 from, Vector3 heading, float angle, float radius)
    {
        var right = new Vector3(-heading.z, 0f, heading.x);
        var sign = angle < 0f ? -1f : 1f;
        var count = (int)Math.Ceiling(Math.Abs(angle) * radius / .25f);
        for (var i = 1; i <= count; i++)
        {
            var a = Math.Abs(angle) * i / count;
            yield return new Step {
                Position = from + heading * (radius * (float)Math.Sin(a)) +
                    right * (sign * radius * (1f - (float)Math.Cos(a))),
                Forward = Rotate(heading, sign * a), Gear = 1f
            };
        }
    }

    /// <summary>
    /// Cubic Bézier whose inner control points lie a third of the distance along heading and back
    /// along road, so it leaves along heading and arrives along road; Forward is the normalized
    /// derivative.
    /// </summary>
    private static IEnumerable<Step> Blend(Vector3 start, Vector3 heading, Vector3 end, Vector3 road)
    {
        var distance = (end - start).magnitude;
        var near = start + heading * (distance / 3f);
        var far = end - road * (distance / 3f);
        var count = Math.Max(1, (int)Math.Ceiling(distance / .2f));
        for (var i = 1; i <= count; i++)
        {
            var amount = i / (float)count;
            var back = 1f - amount;
            yield return new Step {
                Position = start * (back * back * back) + near * (3f * back * back * amount) +
                    far * (3f * back * amount * amount) + end * (amount * amount * amount),
                Forward = ((near - start) * (3f * back * back) + (far - near) * (6f * back * amount) +
                    (end - far) * (3f * amount * amount)).normalized,
                Gear = 1f
            };
        }
    }

    /// <summary>
    /// Returns false with fewer than two steps; otherwise gives a look point, the current gear and
    /// the distance left before a gear change or the route end.
    /// </summary>
    internal bool Follow(Vector3 position, float speed, out Vector3 look, out float gear, out float remaining)
    {
        look = position;
        gear = 1f;
        remaining = 0f;
        if (Steps.Count < 2) return false;
        while (Index < Steps.Count - 1)
        {
            var start = Steps[Index - 1].Position;
            var end = Steps[Index].Position;
            var span = end - start;
            var along = span.sqrMagnitude > .001f
                ? Vector3.Dot(position - start, span) / span.sqrMagnitude : 1f;
            var changing = Steps[Index + 1].Gear != Steps[Index].Gear;
            // && binds tighter than ||: before a gear change the car must be nearly stopped and
            // within .6 units or 85% along; otherwise within .3 units or past the end counts.
            var reached = changing && Mathf.Abs(speed) <= .25f &&
                          ((position - end).sqrMagnitude < .6f * .6f || along > 17f / 20f) ||
                          (position - end).sqrMagnitude <= .3f * .3f || along >= 1f;
            // Above .25 speed at a gear change Index holds even when reached, so the car stops
            // before switching.
            if (!reached || (changing && Mathf.Abs(speed) > .25f)) break;
            Index++;
        }
        gear = Steps[Index].Gear;
        var begin = Steps[Index - 1].Position;
        var finish = Steps[Index].Position;
        var motion = finish - begin;
        var progress = motion.sqrMagnitude > .001f
            ? Mathf.Clamp01(Vector3.Dot(position - begin, motion) / motion.sqrMagnitude) : 1f;
        // The look point is carried 1.05 units onward through same-gear steps, stopping at a gear
        // change.
        look = begin + motion * progress;
        var carry = 1.05f;
        for (var i = Index; i < Steps.Count && Steps[i].Gear == gear; i++)
        {
            var delta = Steps[i].Position - look;
            var distance = delta.magnitude;
            if (distance >= carry) { look += delta * (carry / distance); carry = 0f; break; }
            look = Steps[i].Position;
            carry -= distance;
        }
        remaining = Mathf.Max(0f, Vector3.Dot(finish - position, motion.normalized));
        for (var i = Index + 1; i < Steps.Count && Steps[i].Gear == gear; i++)
            remaining += (Steps[i].Position - Steps[i - 1].Position).magnitude;
        return true;
    }

    /// <summary>
    /// As Blend, but with gear -1 the control points lie behind the start and beyond the end and
    /// the tangent is flipped, so Forward keeps the car's facing while backing. Each sample must
    /// pass the turn limit and clear.
    /// </summary>
    private bool Connect(Vector3 start, Vector3 heading, Vector3 end, Vector3 road, float gear,
        Func<Vector3, Vector3, Vector3, Vector3, bool> clear)
    {
        connectionSteps.Clear();
        var distance = (end - start).magnitude;
        var near = start + heading * (distance * gear / 3f);
        var far = end - road * (distance * gear / 3f);
        var count = Math.Max(1, (int)Math.Ceiling(distance / .2f));
        var position = start;
        var old = heading;
        for (var i = 1; i <= count; i++)
        {
            var amount = i / (float)count;
            var back = 1f - amount;
            var point = start * (back * back * back) + near * (3f * back * back * amount) +
                far * (3f * back * amount * amount) + end * (amount * amount * amount);
            var after = ((near - start) * (3f * back * back) + (far - near) * (6f * back * amount) +
                (end - far) * (3f * amount * amount)).normalized * gear;
            var span = (point - position).magnitude;
            if (Mathf.Abs((float)Math.Atan2(old.x * after.z - old.z * after.x, Vector3.Dot(old, after))) > span * .54f + .001f ||
                !clear(position, old, point, after))
                return false;
            connectionSteps.Add(new Step { Position = point, Forward = after, Gear = gear });
            position = point;
            old = after;
        }
        return true;
    }

    /// <summary>
    /// Cell key: .35-unit squares keeping the low 16 bits of each index, 24 heading bins of 15
    /// degrees, reverse flag lowest. Example: (1,0,.7) facing +z forward gives x 3, z 2, bin 6, so
    /// (3 &lt;&lt; 32) | (2 &lt;&lt; 16) | 12.
    /// </summary>
    private static long Key(Vector3 p, Vector3 f, float gear)
    {
        var x = (int)Math.Round(p.x / .35f);
        var z = (int)Math.Round(p.z / .35f);
        var direction = ((int)Math.Round(Math.Atan2(f.z, f.x) / (Math.PI / 12.0)) + 24) % 24;
        return ((long)(x & 0xffff) << 32) | ((long)(z & 0xffff) << 16) |
               (uint)(direction * 2 + (gear < 0f ? 1 : 0));
    }

    /// <summary>
    /// Sifts the new index up while its Score is below its parent's; ties stay below earlier
    /// entries.
    /// </summary>
    private void Add(Node node)
    {
        var id = nodes.Count;
        nodes.Add(node);
        heap.Add(id);
        var at = heap.Count - 1;
        while (at > 0)
        {
            var parent = (at - 1) / 2;
            if (nodes[heap[parent]].Score <= node.Score) break;
            heap[at] = heap[parent];
            at = parent;
        }
        heap[at] = id;
    }

    /// <summary>
    /// Removes the lowest-Score index and sifts the last entry down from the root; the heap must
    /// not be empty.
    /// </summary>
    private int Pop()
    {
        var result = heap[0];
        var last = heap[heap.Count - 1];
        heap.RemoveAt(heap.Count - 1);
        if (heap.Count == 0) return result;
        var at = 0;
        while (at * 2 + 1 < heap.Count)
        {
            var child = at * 2 + 1;
            if (child + 1 < heap.Count && nodes[heap[child + 1]].Score < nodes[heap[child]].Score) child++;
            if (nodes[last].Score <= nodes[heap[child]].Score) break;
            heap[at] = heap[child];
            at = child;
        }
        heap[at] = last;
        return result;
    }

    /// <summary>
    /// Rotates about y in radians and flattens y to 0; a positive angle turns +x toward +z.
    /// </summary>
    internal static Vector3 Rotate(Vector3 forward, float angle)
    {
        var sine = (float)Math.Sin(angle);
        var cosine = (float)Math.Cos(angle);
        return new Vector3(forward.x * cosine - forward.z * sine, 0f,
                           forward.x * sine + forward.z * cosine);
    }

    private struct Node
    {
        internal Vector3 Position, Forward;
        internal float Gear, Cost, Score;
        internal int Parent;
        internal long Key;
    }

    /// <summary>
    /// Gear is 1 forward, -1 reversing; within SimpleRoutes 0 starts a candidate and 2 marks its
    /// goal.
    /// </summary>
    internal struct Step
    {
        internal Vector3 Position, Forward;
        internal float Gear;
    }
}
