/*
 * Keeps one cached set of boxes for solid buildings in the current arena session: damage colliders
 * of placed buildings, plus stationary building troops. All obstacle queries are answered from
 * this set. Every query except BlocksCrown calls Refresh first. Refresh rebuilds at most once per
 * frame and once per 0.1 s of unscaled time, and bumps Revision only when a unit, box position or
 * box size changed. Navigation compares Revision to spot stale routes. Turning the mode off or
 * switching session clears everything.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

// One shared physical view of solid buildings.
internal static class ArenaBuildingObstacles
{
    /// <summary>
    /// One box per collider, so a building can own several entries.
    /// </summary>
    internal struct Entry
    {
        internal Unit Unit;
        internal Bounds Bounds;
    }

    private static readonly List<Entry> entries = new List<Entry>();
    /// <summary>
    /// next is the scratch list for a rebuild; known holds one merged box per unit; seen stops a
    /// runtime troop from being added after its placed building.
    /// </summary>
    private static readonly List<Entry> next = new List<Entry>();
    private static readonly Dictionary<Unit, Bounds> known = new Dictionary<Unit, Bounds>();
    private static readonly HashSet<Unit> seen = new HashSet<Unit>();
    private static ArenaSession session;
    private static int revision;
    private static int frame = -1;
    private static float after;

    internal static int Revision { get { Refresh(); return revision; } }
    internal static int Count { get { Refresh(); return entries.Count; } }

    /// <summary>
    /// Forces the next Refresh to rebuild without changing the revision by itself.
    /// </summary>
    internal static void Invalidate()
    {
        frame = -1;
        after = 0f;
    }

    internal static void Clear()
    {
        entries.Clear(); next.Clear(); known.Clear(); seen.Clear();
        // The revision bump makes every route planned against the old set stale.
        session = null; Invalidate(); revision++;
    }

    private static void Refresh()
    {
        ArenaSession current = ArenaSession.Current;
        if (!MelneRen.Selected || !current)
        {
            // The guard clears only once. Repeated calls with the mode off then leave the revision
            // alone.
            if (session || entries.Count > 0) Clear();
            return;
        }
        if (session != current) { Clear(); session = current; }
        if (frame == UnityEngine.Time.frameCount || UnityEngine.Time.unscaledTime < after) return;
        frame = UnityEngine.Time.frameCount;
        after = UnityEngine.Time.unscaledTime + 0.1f;
        next.Clear(); seen.Clear();
        bool changed = false;

        foreach (ArenaPlaceableBuilding building in ArenaPlaceableBuilding.Active)
        {
            if (!building || !building.Alive || !building.gameObject.activeInHierarchy ||
                building.gameObject.scene != current.gameObject.scene) continue;
            foreach (UnityEngine.Collider collider in building.DamageBodies)
                if (collider && collider.enabled && collider.gameObject.activeInHierarchy)
                    Add(building.Unit, collider.bounds, current);
        }
        foreach (MelneRenLocal.BuildingRuntime runtime in MelneRenLocal.BuildingRuntime.Active)
        {
            Unit unit = runtime ? runtime.Troop : null;
            if (unit && unit.data && !unit.data.Dead && !seen.Contains(unit) && unit.data.mainRig && unit.gameObject.activeInHierarchy &&
                unit.gameObject.scene == current.gameObject.scene &&
                MelneRenLocal.BuildingKinds.Stationary(unit)) Add(unit, ArenaLargeUnitBody.Bounds(unit), current);
        }

        // Bump the revision only when the set of obstacles actually changed.
        if (next.Count != entries.Count) changed = true;
        else for (int i = 0; i < next.Count; i++)
        {
            if (next[i].Unit != entries[i].Unit || (next[i].Bounds.center - entries[i].Bounds.center).sqrMagnitude > 1e-4f ||
                (next[i].Bounds.size - entries[i].Bounds.size).sqrMagnitude > 1e-4f)
            {
                changed = true;
                break;
            }
        }
        if (!changed) return;
        // Merged per unit with Encapsulate. For example, colliders spanning x 0..2 and 3..5 give
        // one box spanning 0..5.
        entries.Clear(); entries.AddRange(next); known.Clear();
        foreach (Entry entry in entries)
        {
            if (known.TryGetValue(entry.Unit, out Bounds value)) { value.Encapsulate(entry.Bounds); known[entry.Unit] = value; }
            else known[entry.Unit] = entry.Bounds;
        }
        revision++;
    }

    private static void Add(Unit unit, Bounds bounds, ArenaSession current)
    {
        // Repeats the liveness and scene filters for every source and also drops sample previews.
        if (!unit || !unit.data || unit.data.Dead || !unit.gameObject.activeInHierarchy ||
            unit.gameObject.scene != current.gameObject.scene || ArenaPreviewNative.IsSample(unit)) return;
        seen.Add(unit);
        next.Add(new Entry { Unit = unit, Bounds = bounds });
    }

    internal static bool TryBounds(Unit unit, out Bounds bounds)
    {
        Refresh(); return known.TryGetValue(unit, out bounds);
    }

    /// <summary>
    /// Overlap test on the X and Z axes with a 0.5 margin. With extents.x 2 and halfX 1, overlap
    /// needs |dx| &lt; 3.5.
    /// </summary>
    internal static bool OverlapsPlacement(UnityEngine.Vector3 point, float halfX, float halfZ)
    {
        Refresh();
        foreach (Entry entry in entries)
        {
            Bounds bounds = entry.Bounds;
            if (Mathf.Abs(point.x - bounds.center.x) < bounds.extents.x + halfX + 0.5f &&
                Mathf.Abs(point.z - bounds.center.z) < bounds.extents.z + halfZ + 0.5f)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Each box except the actor's own is grown by clearance on both ground axes.
    /// </summary>
    internal static void Append(Unit actor, List<ArenaBarrierPolicy.Rect> boxes, float clearance)
    {
        Refresh();
        foreach (Entry entry in entries)
        {
            if (entry.Unit == actor) continue;
            Bounds b = entry.Bounds;
            boxes.Add(new ArenaBarrierPolicy.Rect(b.min.x - clearance, b.max.x + clearance,
                b.min.z - clearance, b.max.z + clearance));
        }
    }

    internal static void AppendBounds(Unit actor, List<UnityEngine.Bounds> boxes)
    {
        Refresh();
        foreach (Entry entry in entries) if (entry.Unit != actor) boxes.Add(entry.Bounds);
    }

    /// <summary>
    /// Tests the ground segment against each inflated box. The actor and except are skipped.
    /// </summary>
    internal static bool Blocks(Unit actor, Vector3 from, Vector3 to, float clearance, Unit except = null)
    {
        Refresh();
        ArenaBarrierPolicy.Point start = new ArenaBarrierPolicy.Point(from.x, from.z);
        ArenaBarrierPolicy.Point end = new ArenaBarrierPolicy.Point(to.x, to.z);
        foreach (Entry entry in entries)
        {
            if (entry.Unit == actor || entry.Unit == except) continue;
            Bounds b = entry.Bounds;
            if (!ArenaObstacleRoute.Clear(start, end,
                new ArenaBarrierPolicy.Rect(b.min.x - clearance, b.max.x + clearance,
                    b.min.z - clearance, b.max.z + clearance))) return true;
        }
        return false;
    }

    /// <summary>
    /// Reads live towers straight from the session. Destroyed towers and the target's own tower are
    /// skipped, and the crown shape comes from CrownObstacle with no extra clearance.
    /// </summary>
    internal static bool BlocksCrown(Unit actor, Unit target, Vector3 from, Vector3 to)
    {
        ArenaSession session = ArenaSession.Current;
        if (!session) return false;
        ArenaBarrierPolicy.Point start = new ArenaBarrierPolicy.Point(from.x, from.z);
        ArenaBarrierPolicy.Point end = new ArenaBarrierPolicy.Point(to.x, to.z);
        foreach (ArenaTower tower in session.Towers)
            if (tower && !tower.Destroyed && tower.Unit != target)
            {
                UnityEngine.Bounds bounds = ArenaIceGiantTowerPassage.CrownObstacle(actor,
                    tower.DamageBounds, ArenaBodyGeometry.Core(actor));
                if (!ArenaObstacleRoute.Clear(start, end,
                    new ArenaBarrierPolicy.Rect(bounds.min.x, bounds.max.x, bounds.min.z, bounds.max.z)))
                    return true;
            }
        return false;
    }
}
