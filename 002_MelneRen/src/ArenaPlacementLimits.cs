/*
 * Decides where each side may build and describes the blocked area as a grid. Allows mirrors side
 * 0 onto positive x and folds z by absolute value. It then accepts a point in any of three boxes,
 * each with its own height window. ArenaPlacementMask.Create gathers the territory's restricted
 * field, fixed strips along the centre line and closed ledge pockets. Union splits these on one
 * shared grid into covered cells and outline edges, and Height gives a floor height for a cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Allowed build spots at each spawn, after applying x'=side==0?-x:x: the open field,
// the ground floor outside the ledge band, and the keep roof.
internal static class ArenaPlacementLimits
{
    internal static bool Allows(int side, Vector3 point)
    {
        if (side < 0 || side > 1
            || point.y < ArenaMapScale.Height(11.8f)
            || point.y > ArenaMapScale.Height(12.5f))
            return false;
        // Mirroring lets one set of bounds serve both sides: a side 0 point at x -5, z -3 is
        // tested as x 5, z 3.
        float x = side == 0 ? -point.x : point.x, z = Mathf.Abs(point.z);

        const float scale = .7344f;
        // Only the outer height window applies here; scaled, x must lie in (2.23992, 23.72112] and
        // z be at most 12.852.
        if (x > 3.05f * scale && x <= 32.3f * scale && z <= 17.5f * scale) return true;

        if (x >= 2.71f * scale && x <= 33.29f * scale && z <= 17.99f * scale)
        {
            // Inside the wider box, points whose scaled z falls strictly between 7.2 and 12.6 are
            // refused; the rest must also meet the narrower height window.
            if (z <= 7.2f * scale || z >= 12.6f * scale)
            {
                if (point.y >= ArenaMapScale.Height(11.93f) && point.y <= ArenaMapScale.Height(12.14f)) return true;
            }
        }
        // The last case is a thin strip at scaled x 33.24 to 33.69, with its own height window.
        return x >= 33.24f * scale && x <= 33.69f * scale && z <= 17.97f * scale
            && point.y >= ArenaMapScale.Height(12.2f)
            && point.y <= ArenaMapScale.Height(12.4f);
    }
}

// Union of a side's blocked rectangles, as filled cells and border edges.
internal sealed class ArenaPlacementMask
{
    internal struct Edge
    {
        internal float X1, Z1, X2, Z2;
        internal Edge(float x1, float z1, float x2, float z2)
        {
            X1 = x1; Z1 = z1; X2 = x2; Z2 = z2;
        }
    }

    internal readonly List<ArenaPlacementSearch.Region> Fill = new List<ArenaPlacementSearch.Region>();
    internal readonly List<Edge> Border = new List<Edge>();

    internal static ArenaPlacementMask Create(ArenaDeploymentTerritory territory, int side)
    {
        List<ArenaPlacementSearch.Region> rectangles
            = new List<ArenaPlacementSearch.Region>(territory.RestrictedField(side));
        // Blocks three strips within ±1.990224 of x = 0: z from -5.331744 to 5.331744, and
        // 9.209375 to 13.211855 on either side.
        const float xMax = 1.990224f, xMin = 5.331744f;
        const float inner = 9.209375f, fieldZ = 13.211855f;
        rectangles.Add(new ArenaPlacementSearch.Region(-xMax, xMax, -fieldZ, -inner));
        rectangles.Add(new ArenaPlacementSearch.Region(-xMax, xMax, -xMin, xMin));
        rectangles.Add(new ArenaPlacementSearch.Region(-xMax, xMax, inner, fieldZ));
        const float ledgeX = 2.23992f, ledgeMin = 5.2876797f;
        const float ledgeMax = 9.25344f;
        // Each ledge pocket is blocked only when the territory reports it closed.
        if (!territory.PocketOpen(side, true)) rectangles.Add(new ArenaPlacementSearch.Region(-ledgeX, ledgeX, -ledgeMax, -ledgeMin));
        if (!territory.PocketOpen(side, false)) rectangles.Add(new ArenaPlacementSearch.Region(-ledgeX, ledgeX, ledgeMin, ledgeMax));
        return Union(rectangles);
    }

    internal static ArenaPlacementMask Union(IEnumerable<ArenaPlacementSearch.Region> rectangles)
    {
        // Empty or inverted rectangles are dropped; if none remain, the mask is empty.
        ArenaPlacementSearch.Region[] rectangle = rectangles.Where(r => r.MaxX > r.MinX && r.MaxZ > r.MinZ).ToArray();
        ArenaPlacementMask result = new ArenaPlacementMask();
        if (rectangle.Length == 0) return result;
        SortedSet<float> x = new SortedSet<float>(), z = new SortedSet<float>();
        foreach (ArenaPlacementSearch.Region r in rectangle) { x.Add(r.MinX); x.Add(r.MaxX); z.Add(r.MinZ); z.Add(r.MaxZ); }
        // These positions also become cut lines when they fall strictly inside the covered span,
        // so cell edges also fall on them.
        foreach (float v in new[] { -4.05f, -2.7f, -1.35f, 0f, 1.35f, 2.7f, 4.05f, -33.29f, 33.29f }.Select(ArenaMapScale.Horizontal))
            if (v > x.Min && v < x.Max) x.Add(v);
        foreach (float v in new[] { -12.6f, -7.2f, 7.2f, 12.6f }.Select(ArenaMapScale.Horizontal))
            if (v > z.Min && v < z.Max) z.Add(v);

        float[] xs = x.ToArray(), zs = z.ToArray();
        int columns = xs.Length - 1, rows = zs.Length - 1;
        bool[,] covered = new bool[columns, rows];
        for (int c = 0; c < columns; c++) for (int row = 0; row < rows; row++)
        {
            float midX = (xs[c] + xs[c + 1]) * .5f, midZ = (zs[row] + zs[row + 1]) * .5f;
            // Every rectangle edge is a grid line, so a cell lies wholly inside or outside each
            // rectangle, and its midpoint decides which; for [0,2]×[0,1] and [1,3]×[0,1], the
            // cells x 0–1, 1–2 and 2–3 are all covered.
            covered[c, row] = rectangle.Any(r => Contains(r, midX, midZ));
            if (covered[c, row]) result.Fill.Add(new ArenaPlacementSearch.Region(xs[c], xs[c + 1], zs[row], zs[row + 1]));
        }
        // An edge is added only where a covered cell meets the grid boundary or an uncovered
        // neighbour; in that example this gives the left and right ends plus three top and three
        // bottom edges, with none inside.
        for (int c = 0; c < columns; c++) for (int row = 0; row < rows; row++) if (covered[c, row])
        {
            float x0 = xs[c], x1 = xs[c + 1], z0 = zs[row], z1 = zs[row + 1];
            if (c == 0 || !covered[c - 1, row]) result.Border.Add(new Edge(x0, z0, x0, z1));
            if (c == columns - 1 || !covered[c + 1, row]) result.Border.Add(new Edge(x1, z0, x1, z1));
            if (row == 0 || !covered[c, row - 1]) result.Border.Add(new Edge(x0, z0, x1, z0));
            if (row == rows - 1 || !covered[c, row + 1]) result.Border.Add(new Edge(x0, z1, x1, z1));
        }
        return result;
    }
    internal static bool Contains(ArenaPlacementSearch.Region r, float x, float z)
        => x >= r.MinX && x <= r.MaxX && z >= r.MinZ && z <= r.MaxZ;
    /// <summary>
    /// The test is inclusive, so a point on a cell's edge counts as covered.
    /// </summary>
    internal bool Covers(float x, float z) { return Fill.Any(r => Contains(r, x, z)); }
    internal static float Height(float x, float midX, float midZ)
    {
        // Heights are looked up in unscaled map units.
        midX /= .7344f; midZ /= .7344f;
        float z = Math.Abs(midZ);
        // Within 4.05 of the centre on x and strictly between 7.2 and 12.6 on z gives 12.12;
        // beyond 33.29 on x gives 12.3; anything else gives 12.075.
        return Math.Abs(midX) < 4.05f && z > 7.2f && z < 12.6f ? ArenaMapScale.Height(12.12f)
            : ArenaMapScale.Height(Math.Abs(midX) > 33.29f ? 12.3f : 12.075f);
    }
}
