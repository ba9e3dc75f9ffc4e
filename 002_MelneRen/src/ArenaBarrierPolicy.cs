/*
 * Decides where an axis-aligned body may stand and move on a rectangular arena floor. The floor is
 * an open interior rectangle minus a list of forbidden boxes, all in X/Z. Create builds the
 * unpadded layout at a given scale; ForBody and RebuildLarge turn it into a layout for one body
 * size by shrinking the interior and growing each box by the body's half extents. The resulting
 * policy then tests points (Allows, NearBarrier), checks straight segments (Traversable), and
 * clips a desired move into a legal slide (Constrain). Constrain uses Sweep for moving hits and
 * Nearest to recover a position.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Rectangular barrier rules for the arena floor: an open interior and a set of forbidden boxes.
/// </summary>
internal sealed class ArenaBarrierPolicy
{
    /// <summary>
    /// Extra padding added to every half extent in Allows, NearBarrier and Constrain; Traversable
    /// uses it as the only padding.
    /// </summary>
    internal const float Skin = 0.035f;
    /// <summary>
    /// Unscaled half extents of the open interior that Create uses: 35.1 in X and 18.855 in Z at
    /// scale 1.
    /// </summary>
    internal const float PerimeterHalfX = 36f - 0.9f;
    internal const float PerimeterHalfZ = 19.7f - 0.845f;
    internal const float PerimeterThickness = 0.6f;

    /// <summary>
    /// Tolerance for boundary comparisons and for merging contacts that happen at nearly the same
    /// time.
    /// </summary>
    private const float Epsilon = 0.00001f;
    private ArenaBarrierPolicy.Rect interior;
    /// <summary>
    /// Only the first forbiddenCount entries are live. The array can be longer after Add doubles it
    /// or when RebuildLarge allocates 24 slots.
    /// </summary>
    private ArenaBarrierPolicy.Rect[] forbidden;
    private int forbiddenCount;
    /// <summary>
    /// Scratch buffers that RebuildLarge swaps between while it cuts strips out of a box. They are
    /// kept on the instance so a reused workspace does not allocate again.
    /// </summary>
    private ArenaBarrierPolicy.Rect[] subtractionA;
    private ArenaBarrierPolicy.Rect[] subtractionB;
    /// <summary>
    /// Candidate coordinates for Nearest. They grow on demand and are reused by later calls on the
    /// same instance.
    /// </summary>
    private float[] recoveryX;
    private float[] recoveryZ;

    /// <summary>
    /// Keeps the caller's array itself rather than a copy, and treats every entry as live.
    /// </summary>
    internal ArenaBarrierPolicy(ArenaBarrierPolicy.Rect interior, ArenaBarrierPolicy.Rect[] forbidden)
    {
        this.interior = interior;
        this.forbidden = forbidden;
        forbiddenCount = forbidden.Length;
    }

    /// <summary>
    /// At scale 1: hx=2.69, hz=1.61, ds=6.01, dl=7.26, peakS=13.79 and peakL=12.54. The interior
    /// spans ±35.1 by ±18.855.
    /// </summary>
    internal static ArenaBarrierPolicy Create(float scale)
    {
        var outer = new ArenaBarrierPolicy.Rect(
            -PerimeterHalfX * scale, PerimeterHalfX * scale,
            -PerimeterHalfZ * scale, PerimeterHalfZ * scale);

        float hx = 2.6899998f * scale;
        float hz = 1.61f * scale;
        float x = 7.1499996f;
        float z = 12.65f;
        float m = 0.11f;
        float ds = (x - 1.25f + m) * scale;
        float dl = (x + m) * scale;
        float peakS = (z + 1.25f - m) * scale;
        float peakL = (z - m) * scale;

        // There are two central boxes centred on the origin, one wider and one longer. The other
        // four boxes rise from ±peakS or ±peakL and run 1 unit past the interior's Z edges, so no
        // gap is left at the wall.
        var obstacles = new ArenaBarrierPolicy.Rect[]
        {
            new ArenaBarrierPolicy.Rect(-hx, hx, -ds, ds),
            new ArenaBarrierPolicy.Rect(-hz, hz, -dl, dl),
            new ArenaBarrierPolicy.Rect(-hx, hx, peakS, outer.MaxZ + 1f),
            new ArenaBarrierPolicy.Rect(-hx, hx, outer.MinZ - 1f, -peakS),
            new ArenaBarrierPolicy.Rect(-hz, hz, peakL, outer.MaxZ + 1f),
            new ArenaBarrierPolicy.Rect(-hz, hz, outer.MinZ - 1f, -peakL)
        };
        return new ArenaBarrierPolicy(outer, obstacles);
    }

    /// <summary>
    /// Builds a fresh basis and a fresh workspace in one call.
    /// </summary>
    internal static ArenaBarrierPolicy ForLargeBody(float scale, float halfX, float halfZ, float offsetX, float offsetZ, float support)
    {
        return ArenaBarrierPolicy.RebuildLarge(null, ArenaBarrierPolicy.Create(scale), scale, halfX, halfZ, offsetX, offsetZ, support);
    }

    /// <summary>
    /// Rewrites reuse in place, or makes a new policy when reuse is null. It grows and shifts each
    /// basis box by the body's size and offset, then cuts two Z strips out of each grown box. The
    /// strips are centred at ±9.9*scale with half-width 2.64*scale minus support.
    /// </summary>
    internal static ArenaBarrierPolicy RebuildLarge(ArenaBarrierPolicy reuse, ArenaBarrierPolicy basis, float scale,
        float halfX, float halfZ, float offsetX, float offsetZ, float support)
    {
        // Reuse's forbidden array is cleared and refilled while basis is being read. If both were
        // the same object, the boxes would be overwritten mid-loop.
        if (object.ReferenceEquals(reuse, basis))
        {
            throw new System.ArgumentException("A large-body workspace cannot overwrite its basis.");
        }

        // A body centred at p+offset stays inside when p >= MinX+halfX-offsetX, so the policy
        // tests the reference point p directly.
        var interior = new ArenaBarrierPolicy.Rect(
            basis.interior.MinX + halfX - offsetX, basis.interior.MaxX - halfX - offsetX,
            basis.interior.MinZ + halfZ - offsetZ, basis.interior.MaxZ - halfZ - offsetZ);
        // The constructor sets the count to 24 for the new empty array, so the next line resets it
        // to 0 before anything is appended.
        var large = reuse ?? new ArenaBarrierPolicy(interior, new ArenaBarrierPolicy.Rect[24]);
        large.interior = interior;
        large.forbiddenCount = 0;

        float rampOffset = 9.9f * scale;
        float crossing = (2.64f * scale) - support;
        for (int source = 0; source < basis.forbiddenCount; source++)
        {
            ArenaBarrierPolicy.Rect raw = basis.forbidden[source];
            ArenaBarrierPolicy.Rect full = raw.Expand(halfX, halfZ);
            full = new ArenaBarrierPolicy.Rect(
                full.MinX - offsetX, full.MaxX - offsetX,
                full.MinZ - offsetZ, full.MaxZ - offsetZ);
            // When crossing is positive and no larger than rampOffset, the negative strip lies
            // wholly below the positive one, so one upward cursor walk is enough. With scale 1 and
            // support 0 the strips are [-12.54,-7.26] and [7.26,12.54]. A box spanning Z -20..20
            // becomes -20..-12.54, -7.26..7.26 and 12.54..20.
            if (crossing > 0f && rampOffset >= crossing && full.MinZ < full.MaxZ)
            {
                float cursor = full.MinZ;
                large.AppendBeforeStrip(full, ref cursor, -rampOffset - crossing, -rampOffset + crossing);
                large.AppendBeforeStrip(full, ref cursor, rampOffset - crossing, rampOffset + crossing);
                if (cursor < full.MaxZ)
                {
                    large.Add(new ArenaBarrierPolicy.Rect(full.MinX, full.MaxX, cursor, full.MaxZ));
                }
            }
            else
            {
                // This general path handles overlapping or inverted strips and empty boxes. Each
                // box yields at most two pieces per strip, so four slots hold the result of both
                // strips.
                if (large.subtractionA == null)
                {
                    large.subtractionA = new ArenaBarrierPolicy.Rect[4];
                    large.subtractionB = new ArenaBarrierPolicy.Rect[4];
                }
                ArenaBarrierPolicy.Rect[] a = large.subtractionA, b = large.subtractionB;
                int count = 1;
                a[0] = full;
                for (int side = 0; side < 2; side++)
                {
                    float sign = side == 0 ? -1f : 1f;
                    int output = 0;
                    float offset = sign * rampOffset;
                    for (int i = 0; i < count; i++)
                    {
                        ArenaBarrierPolicy.Rect box = a[i];
                        float low = offset - crossing;
                        float high = offset + crossing;
                        // A piece that misses the strip is passed through unchanged. Otherwise
                        // only the parts below low and above high survive.
                        if (high <= box.MinZ || low >= box.MaxZ)
                        {
                            b[output++] = box;
                            continue;
                        }
                        if (box.MinZ < low) b[output++] = new ArenaBarrierPolicy.Rect(box.MinX, box.MaxX, box.MinZ, low);
                        if (box.MaxZ > high) b[output++] = new ArenaBarrierPolicy.Rect(box.MinX, box.MaxX, high, box.MaxZ);
                    }
                    // After the swap, a holds the output of this strip and becomes the input for
                    // the next one.
                    ArenaBarrierPolicy.Rect[] swap = a;
                    a = b;
                    b = swap;
                    count = output;
                }
                for (int i = 0; i < count; i++) large.Add(a[i]);
            }
        }
        return large;
    }

    /// <summary>
    /// Doubles capacity when the array is full, with a minimum of 4, so an empty array can also
    /// grow.
    /// </summary>
    private void Add(ArenaBarrierPolicy.Rect box)
    {
        if (forbiddenCount == forbidden.Length)
        {
            System.Array.Resize(ref forbidden, System.Math.Max(4, forbidden.Length * 2));
        }
        forbidden[forbiddenCount++] = box;
    }

    /// <summary>
    /// Emits the part of the box between the cursor and the strip start, then moves the cursor past
    /// the strip. Strips wholly behind the cursor or beyond the box are ignored.
    /// </summary>
    private void AppendBeforeStrip(ArenaBarrierPolicy.Rect full, ref float cursor, float low, float high)
    {
        if (high <= cursor || low >= full.MaxZ) return;
        if (cursor < low) Add(new ArenaBarrierPolicy.Rect(full.MinX, full.MaxX, cursor, low));
        cursor = System.Math.Max(cursor, high);
    }

    /// <summary>
    /// Yields four corners for each live box after pushing it out by 0.055. The corners are
    /// produced lazily and read the current count while enumerating.
    /// </summary>
    internal System.Collections.Generic.IEnumerable<ArenaBarrierPolicy.Point> Corners()
    {
        for (int i = 0; i < forbiddenCount; i++)
        {
            ArenaBarrierPolicy.Rect r = forbidden[i].Expand(0.055f, 0.055f);
            yield return new ArenaBarrierPolicy.Point(r.MinX, r.MinZ);
            yield return new ArenaBarrierPolicy.Point(r.MinX, r.MaxZ);
            yield return new ArenaBarrierPolicy.Point(r.MaxX, r.MinZ);
            yield return new ArenaBarrierPolicy.Point(r.MaxX, r.MaxZ);
        }
    }

    /// <summary>
    /// Returns a new policy that shares this interior and has its own array. This instance and its
    /// scratch buffers are left as they are.
    /// </summary>
    internal ArenaBarrierPolicy WithObstacles(System.Collections.Generic.IList<ArenaBarrierPolicy.Rect> obstacles)
    {
        var copy = new ArenaBarrierPolicy.Rect[forbiddenCount + obstacles.Count];
        System.Array.Copy(forbidden, copy, forbiddenCount);
        for (int i = 0; i < obstacles.Count; i++)
        {
            copy[forbiddenCount + i] = obstacles[i];
        }
        return new ArenaBarrierPolicy(interior, copy);
    }

    /// <summary>
    /// Appends in place, growing the array through Add.
    /// </summary>
    internal void AppendObstacles(System.Collections.Generic.IList<ArenaBarrierPolicy.Rect> obstacles)
    {
        for (int i = 0; i < obstacles.Count; i++)
        {
            Add(obstacles[i]);
        }
    }

    /// <summary>
    /// The point must be finite and lie in the padded interior, with an Epsilon of tolerance. It
    /// must also not be strictly inside any padded box. If the padding is larger than the interior,
    /// the interior inverts and the point is rejected.
    /// </summary>
    internal bool Allows(ArenaBarrierPolicy.Point p, float halfX, float halfZ)
    {
        float x = System.Math.Max(0f, halfX) + ArenaBarrierPolicy.Skin;
        float z = System.Math.Max(0f, halfZ) + ArenaBarrierPolicy.Skin;
        ArenaBarrierPolicy.Rect i = Interior(x, z);
        return ArenaBarrierPolicy.Finite(p.X) && ArenaBarrierPolicy.Finite(p.Z) && i.MinX <= i.MaxX && i.MinZ <= i.MaxZ
            && p.X >= i.MinX - ArenaBarrierPolicy.Epsilon && p.X <= i.MaxX + ArenaBarrierPolicy.Epsilon
            && p.Z >= i.MinZ - ArenaBarrierPolicy.Epsilon && p.Z <= i.MaxZ + ArenaBarrierPolicy.Epsilon && Outside(p, x, z);
    }

    /// <summary>
    /// Reports contact with a wider band that also includes margin. Both the wall and box tests
    /// include their edges and use no Epsilon. NaN coordinates fail every comparison and give
    /// false.
    /// </summary>
    internal bool NearBarrier(ArenaBarrierPolicy.Point p, float halfX, float halfZ, float margin)
    {
        float x = System.Math.Max(0f, halfX) + Skin + System.Math.Max(0f, margin);
        float z = System.Math.Max(0f, halfZ) + Skin + System.Math.Max(0f, margin);
        if (p.X <= interior.MinX + x || p.X >= interior.MaxX - x || p.Z <= interior.MinZ + z || p.Z >= interior.MaxZ - z)
        {
            return true;
        }
        for (int i = 0; i < forbiddenCount; i++)
        {
            ArenaBarrierPolicy.Rect r = forbidden[i].Expand(x, z);
            if (p.X >= r.MinX && p.X <= r.MaxX && p.Z >= r.MinZ && p.Z <= r.MaxZ) return true;
        }
        return false;
    }

    /// <summary>
    /// Shrinks the interior by the padding. If the padding is larger than half the interior's size,
    /// Min ends up above Max.
    /// </summary>
    private ArenaBarrierPolicy.Rect Interior(float x, float z)
    {
        return new ArenaBarrierPolicy.Rect(interior.MinX + x, interior.MaxX - x, interior.MinZ + z, interior.MaxZ - z);
    }

    /// <summary>
    /// Uses the strict Contains test, so a point resting exactly on a padded edge counts as
    /// outside.
    /// </summary>
    private bool Outside(ArenaBarrierPolicy.Point p, float x, float z)
    {
        for (int i = 0; i < forbiddenCount; i++)
        {
            if (forbidden[i].Expand(x, z).Contains(p)) return false;
        }
        return true;
    }

    /// <summary>
    /// Moves from previous toward desired and slides along whatever blocks the way. The result is
    /// written to safe, and the method returns whether safe passes Allows. If the padded interior
    /// is empty, safe stays the raw previous point and the method returns false.
    /// </summary>
    internal bool Constrain(ArenaBarrierPolicy.Point previous, ArenaBarrierPolicy.Point desired, float halfX, float halfZ,
        out ArenaBarrierPolicy.Point safe)
    {
        float x = System.Math.Max(0f, halfX) + Skin;
        float z = System.Math.Max(0f, halfZ) + Skin;
        ArenaBarrierPolicy.Rect bounds = Interior(x, z);
        safe = previous;
        if (bounds.MinX > bounds.MaxX || bounds.MinZ > bounds.MaxZ)
        {
            return false;
        }
        // Non-finite input is replaced rather than rejected. A bad start becomes (bounds.MinX, 0),
        // and a bad target becomes no motion.
        if (!ArenaBarrierPolicy.Finite(previous.X) || !ArenaBarrierPolicy.Finite(previous.Z))
            previous = new ArenaBarrierPolicy.Point(bounds.MinX, 0f);
        if (!ArenaBarrierPolicy.Finite(desired.X) || !ArenaBarrierPolicy.Finite(desired.Z))
            desired = previous;

        // Projects the start onto a legal spot first, so the sweep begins outside every padded
        // box.
        ArenaBarrierPolicy.Point p = Nearest(previous, previous, bounds, x, z);
        ArenaBarrierPolicy.Point d = new ArenaBarrierPolicy.Point(desired.X - p.X, desired.Z - p.Z);
        // Up to eight sliding passes. For example, p=(0,0), d=(10,5) against MaxX=4 hits at 0.4
        // and blocks X. The body stops at (4,2), and the remaining (0,3) slides along the wall in
        // the next pass.
        for (int guard = 0; guard < 8; guard++)
        {
            float hit = 1f;
            bool blockX = false, blockZ = false;
            // Keeps the earliest contact time in [0,1]. Contacts within Epsilon of that time add
            // their blocked axes, so hitting a corner can block both axes.
            void Contact(float time, bool bx, bool bz)
            {
                if (time < 0f || time > 1f) return;
                if (time < hit - ArenaBarrierPolicy.Epsilon)
                {
                    hit = time; blockX = bx; blockZ = bz;
                }
                else if (System.Math.Abs(time - hit) <= ArenaBarrierPolicy.Epsilon)
                {
                    blockX |= bx; blockZ |= bz;
                }
            }
            // A wall counts only if the full step would cross it. The time is the fraction of d at
            // which it would be reached.
            if (d.X < 0f && p.X + d.X < bounds.MinX) Contact((bounds.MinX - p.X) / d.X, true, false);
            if (d.X > 0f && p.X + d.X > bounds.MaxX) Contact((bounds.MaxX - p.X) / d.X, true, false);
            if (d.Z < 0f && p.Z + d.Z < bounds.MinZ) Contact((bounds.MinZ - p.Z) / d.Z, false, true);
            if (d.Z > 0f && p.Z + d.Z > bounds.MaxZ) Contact((bounds.MaxZ - p.Z) / d.Z, false, true);
            for (int i = 0; i < forbiddenCount; i++)
            {
                float time; bool bx, bz;
                if (ArenaBarrierPolicy.Sweep(p, d, forbidden[i].Expand(x, z), out time, out bx, out bz)) Contact(time, bx, bz);
            }

            p = new ArenaBarrierPolicy.Point(p.X + d.X * hit, p.Z + d.Z * hit);
            if (!blockX && !blockZ) break;
            // Blocked axes stop, and the other axis keeps only the unused fraction of its motion.
            d = new ArenaBarrierPolicy.Point(blockX ? 0f : d.X * (1f - hit), blockZ ? 0f : d.Z * (1f - hit));
            if (System.Math.Abs(d.X) + System.Math.Abs(d.Z) < ArenaBarrierPolicy.Epsilon) break;
        }
        // Snaps the slide result back to a legal spot and uses the start as the tie-breaker.
        safe = Nearest(p, previous, bounds, x, z);
        return Allows(safe, halfX, halfZ);
    }

    /// <summary>
    /// Returns point clamped into bounds if that spot is clear. Otherwise it searches a grid built
    /// from the bounds, the clamped values and each padded box's edges pushed out by 0.0001. The
    /// clear candidate nearest the clamped point wins, and near ties go to the one closer to
    /// reference. If no candidate is clear, the clamped point is returned.
    /// </summary>
    private ArenaBarrierPolicy.Point Nearest(ArenaBarrierPolicy.Point point, ArenaBarrierPolicy.Point reference,
        ArenaBarrierPolicy.Rect bounds, float x, float z)
    {
        ArenaBarrierPolicy.Point clamped = new ArenaBarrierPolicy.Point(
            ArenaBarrierPolicy.Clamp(point.X, bounds.MinX, bounds.MaxX), ArenaBarrierPolicy.Clamp(point.Z, bounds.MinZ, bounds.MaxZ));
        if (Outside(clamped, x, z)) return clamped;

        // Three shared values per axis plus two edges per box. With 6 boxes that gives 15 values
        // and a 15×15 grid.
        int count = 3 + forbiddenCount * 2;
        if (recoveryX == null || recoveryX.Length < count)
        {
            int next = System.Math.Max(count, recoveryX == null ? 16 : recoveryX.Length * 2);
            recoveryX = new float[next];
            recoveryZ = new float[next];
        }
        float[] xs = recoveryX, zs = recoveryZ;
        xs[0] = clamped.X; xs[1] = bounds.MinX; xs[2] = bounds.MaxX;
        zs[0] = clamped.Z; zs[1] = bounds.MinZ; zs[2] = bounds.MaxZ;
        for (int i = 0; i < forbiddenCount; i++)
        {
            var h = forbidden[i].Expand(x, z);
            xs[3 + i * 2] = ArenaBarrierPolicy.Clamp(h.MinX - 0.0001f, bounds.MinX, bounds.MaxX);
            xs[4 + i * 2] = ArenaBarrierPolicy.Clamp(h.MaxX + 0.0001f, bounds.MinX, bounds.MaxX);
            zs[3 + i * 2] = ArenaBarrierPolicy.Clamp(h.MinZ - 0.0001f, bounds.MinZ, bounds.MaxZ);
            zs[4 + i * 2] = ArenaBarrierPolicy.Clamp(h.MaxZ + 0.0001f, bounds.MinZ, bounds.MaxZ);
        }
        float safeDistance = float.PositiveInfinity, referenceDistance = float.PositiveInfinity;
        ArenaBarrierPolicy.Point safe = clamped;
        for (int j = 0; j < count; j++)
        {
            for (int k = 0; k < count; k++)
            {
                float cx = xs[j], cz = zs[k];
                var q = new ArenaBarrierPolicy.Point(cx, cz);
                if (Outside(q, x, z))
                {
                    float ad = ArenaBarrierPolicy.Squared(q, clamped), rd = ArenaBarrierPolicy.Squared(q, reference);
                    if (ad < safeDistance - ArenaBarrierPolicy.Epsilon || (System.Math.Abs(ad - safeDistance) <= ArenaBarrierPolicy.Epsilon && rd < referenceDistance))
                    {
                        safeDistance = ad; referenceDistance = rd; safe = q;
                    }
                }
            }
        }
        return safe;
    }

    /// <summary>
    /// Slab test of the segment p..p+d against box. A hit is reported only for entry times between
    /// 0 and 1. A start already inside the box (entry below -Epsilon) or a box that is only touched
    /// at the start gives no hit, so motion out of an overlap is not blocked.
    /// </summary>
    private static bool Sweep(ArenaBarrierPolicy.Point p, ArenaBarrierPolicy.Point d, ArenaBarrierPolicy.Rect box,
        out float time, out bool blockX, out bool blockZ)
    {
        time = 0f; blockX = blockZ = false;
        float xe, xx, ze, zx;
        if (!ArenaBarrierPolicy.Interval(p.X, d.X, box.MinX, box.MaxX, out xe, out xx)
            || !ArenaBarrierPolicy.Interval(p.Z, d.Z, box.MinZ, box.MaxZ, out ze, out zx)) return false;
        float entry = System.Math.Max(xe, ze), exit = System.Math.Min(xx, zx);
        if (exit <= ArenaBarrierPolicy.Epsilon || entry > exit || entry > 1f || entry < -ArenaBarrierPolicy.Epsilon) return false;
        time = System.Math.Max(0f, entry);
        // The axis whose slab is entered last decides the blocking face. Both axes are flagged
        // when the entries are within Epsilon of each other.
        blockX = xe >= entry - ArenaBarrierPolicy.Epsilon;
        blockZ = ze >= entry - ArenaBarrierPolicy.Epsilon;
        return true;
    }

    private static bool Interval(float p, float d, float min, float max, out float entry, out float exit)
    {
        entry = float.NegativeInfinity;
        exit = float.PositiveInfinity;
        // With no motion on this axis, the slab is hit only if p lies strictly inside it. In that
        // case entry stays -∞, so this axis never blocks.
        if (System.Math.Abs(d) < ArenaBarrierPolicy.Epsilon) return p > min + ArenaBarrierPolicy.Epsilon && p < max - ArenaBarrierPolicy.Epsilon;
        float a = (min - p) / d, b = (max - p) / d;
        entry = System.Math.Min(a, b);
        exit = System.Math.Max(a, b);
        return true;
    }

    private static float Squared(ArenaBarrierPolicy.Point a, ArenaBarrierPolicy.Point b)
    {
        float dx = a.X - b.X, dz = a.Z - b.Z;
        return dx * dx + dz * dz;
    }

    private static float Clamp(float value, float min, float max)
    {
        return System.Math.Max(min, System.Math.Min(max, value));
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Checks a straight segment with only Skin padding, regardless of body size.
    /// </summary>
    internal bool Traversable(ArenaBarrierPolicy.Point from, ArenaBarrierPolicy.Point to)
    {
        if (!ArenaBarrierPolicy.Finite(from.X) || !ArenaBarrierPolicy.Finite(from.Z) || !ArenaBarrierPolicy.Finite(to.X) || !ArenaBarrierPolicy.Finite(to.Z)) return false;
        ArenaBarrierPolicy.Rect i = Interior(ArenaBarrierPolicy.Skin, ArenaBarrierPolicy.Skin);
        // An endpoint past a padded wall is rejected unless the start was already past that wall
        // and the step moves back inward by more than Epsilon.
        if ((to.X < i.MinX && (from.X >= i.MinX || to.X <= from.X + ArenaBarrierPolicy.Epsilon)) ||
            (to.X > i.MaxX && (from.X <= i.MaxX || to.X >= from.X - ArenaBarrierPolicy.Epsilon)) ||
            (to.Z < i.MinZ && (from.Z >= i.MinZ || to.Z <= from.Z + ArenaBarrierPolicy.Epsilon)) ||
            (to.Z > i.MaxZ && (from.Z <= i.MaxZ || to.Z >= from.Z - ArenaBarrierPolicy.Epsilon))) return false;
        var d = new ArenaBarrierPolicy.Point(to.X - from.X, to.Z - from.Z);
        for (int j = 0; j < forbiddenCount; j++)
        {
            ArenaBarrierPolicy.Rect s = forbidden[j].Expand(ArenaBarrierPolicy.Skin, ArenaBarrierPolicy.Skin);
            // Starting inside a box is allowed when the move leaves it. A move that stays inside
            // must end closer to the box's nearest edge than it started, by more than Epsilon.
            if (s.Contains(from))
            {
                if (s.Contains(to))
                {
                    float b0 = System.Math.Min(System.Math.Min(from.X - s.MinX, s.MaxX - from.X),
                        System.Math.Min(from.Z - s.MinZ, s.MaxZ - from.Z));
                    float b1 = System.Math.Min(System.Math.Min(to.X - s.MinX, s.MaxX - to.X),
                        System.Math.Min(to.Z - s.MinZ, s.MaxZ - to.Z));
                    if (b1 >= b0 - ArenaBarrierPolicy.Epsilon) return false;
                }
                continue;
            }
            float time; bool bx, bz;
            if (s.Contains(to) || ArenaBarrierPolicy.Sweep(from, d, s, out time, out bx, out bz)) return false;
        }
        return true;
    }

    /// <summary>
    /// Square body centred on the reference point.
    /// </summary>
    internal static ArenaBarrierPolicy ForBody(float scale, float radius)
    {
        return ArenaBarrierPolicy.ForBody(scale, radius, radius, 0f, 0f);
    }

    /// <summary>
    /// Same shift-and-grow as RebuildLarge, but negative half extents are clamped to zero here and
    /// no strips are cut from the boxes.
    /// </summary>
    internal static ArenaBarrierPolicy ForBody(float scale, float halfX, float halfZ, float offsetX, float offsetZ)
    {
        var basis = ArenaBarrierPolicy.Create(scale);
        halfX = System.Math.Max(0f, halfX);
        halfZ = System.Math.Max(0f, halfZ);
        ArenaBarrierPolicy.Rect bounds = basis.interior;
        bounds = new ArenaBarrierPolicy.Rect(
            bounds.MinX + halfX - offsetX, bounds.MaxX - halfX - offsetX,
            bounds.MinZ + halfZ - offsetZ, bounds.MaxZ - halfZ - offsetZ);
        var shifted = new ArenaBarrierPolicy.Rect[basis.forbiddenCount];
        for (int i = 0; i < shifted.Length; i++)
        {
            ArenaBarrierPolicy.Rect grown = basis.forbidden[i].Expand(halfX, halfZ);
            shifted[i] = new ArenaBarrierPolicy.Rect(
                grown.MinX - offsetX, grown.MaxX - offsetX,
                grown.MinZ - offsetZ, grown.MaxZ - offsetZ);
        }
        return new ArenaBarrierPolicy(bounds, shifted);
    }

    /// <summary>
    /// Horizontal floor position; Y is not stored.
    /// </summary>
    internal struct Point
    {
        internal float X;
        internal float Z;
        internal Point(float x, float z) { X = x; Z = z; }
    }

    internal struct Rect
    {
        internal float MinX;
        internal float MaxX;
        internal float MinZ;
        internal float MaxZ;
        internal Rect(float minX, float maxX, float minZ, float maxZ)
        {
            MinX = minX; MaxX = maxX; MinZ = minZ; MaxZ = maxZ;
        }
        /// <summary>
        /// Negative amounts shrink the box.
        /// </summary>
        internal ArenaBarrierPolicy.Rect Expand(float x, float z)
        {
            return new ArenaBarrierPolicy.Rect(MinX - x, MaxX + x, MinZ - z, MaxZ + z);
        }
        /// <summary>
        /// Strict test that ignores an Epsilon band inside each edge, so points on the boundary
        /// count as outside.
        /// </summary>
        internal bool Contains(ArenaBarrierPolicy.Point p)
        {
            return p.X > MinX + ArenaBarrierPolicy.Epsilon && p.X < MaxX - ArenaBarrierPolicy.Epsilon
                && p.Z > MinZ + ArenaBarrierPolicy.Epsilon && p.Z < MaxZ - ArenaBarrierPolicy.Epsilon;
        }
    }
}
