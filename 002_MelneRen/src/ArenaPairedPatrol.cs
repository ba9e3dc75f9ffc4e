/*
 * Keeps two units patrolling one square half a lap apart. Slot 0 heads for corner Corner and slot
 * 1 for the corner two further on. Advance latches each unit's arrival while idle and moves Corner
 * on only once both have arrived. Speeds slows whichever unit is further along its edge, and
 * Heading steers each unit back onto its edge line.
 */
using System;

// Walks two units around a square from opposite corners; the one ahead waits for the other.
internal sealed class ArenaPairedPatrol
{
    internal readonly struct Point
    {
        internal readonly float X;
        internal readonly float Z;

        internal Point(float x, float z) { X = x; Z = z; }
    }

    internal const int Count = 2;
    internal const float Arrival = 0.1f;
    internal const float ProgressTolerance = 0.15f;
    internal readonly float Half;
    internal int Corner { get; private set; } = 1;
    /// <summary>
    /// Arrival latch per slot; it is cleared by any non-idle update and whenever Corner moves on.
    /// </summary>
    private readonly bool[] arrived = new bool[Count];

    internal ArenaPairedPatrol(float half)
    {
        if (float.IsNaN(half) || float.IsInfinity(half) || half <= Arrival)
            throw new ArgumentOutOfRangeException(nameof(half));
        Half = half;
    }

    private Point At(int corner)
    {
        // Masking with 3 wraps any index, negatives included: Corner - 1 with Corner 0 gives -1,
        // and -1 & 3 is 3.
        switch (corner & 3)
        {
            case 0:  return new Point(-Half, -Half);
            case 1:  return new Point(Half, -Half);
            case 2:  return new Point(Half, Half);
            default: return new Point(-Half, Half);
        }
    }

    /// <summary>
    /// Slot 0 starts at corner 0 (-Half, -Half) and slot 1 at corner 2 (Half, Half), diagonally
    /// opposite.
    /// </summary>
    internal Point Start(int slot) => At(slot * 2);
    internal Point Goal(int slot) => At(Corner + slot * 2);
    private Point Tangent(int slot)
    {
        Point a = At(Corner - 1 + slot * 2), b = Goal(slot);
        // The previous corner and the goal are always one edge of length 2·Half apart, so this is
        // a unit vector along the current edge.
        return new Point((b.X - a.X) / (Half * 2f), (b.Z - a.Z) / (Half * 2f));
    }

    private bool Reached(Point point, int slot)
    {
        Point b = Goal(slot), t = Tangent(slot);
        float dx = b.X - point.X, dz = b.Z - point.Z;
        // Works in edge coordinates: the distance still ahead must be at most Arrival (an
        // overshoot is negative and passes), and the sideways offset at most ProgressTolerance.
        return dx * t.X + dz * t.Z <= Arrival
            && Math.Abs(dx * t.Z - dz * t.X) <= ProgressTolerance;
    }

    internal void Advance(Point first, Point second, bool idle)
    {
        if (!idle)
        {
            arrived[0] = arrived[1] = false;
            return;
        }
        // Because of |=, an arrival stays recorded even if the unit later drifts out of the goal
        // zone.
        arrived[0] |= Reached(first, 0);
        arrived[1] |= Reached(second, 1);
        if (!arrived[0] || !arrived[1]) return;
        Corner = (Corner + 1) & 3;
        arrived[0] = arrived[1] = false;
    }

    private float Progress(Point point, int slot)
    {
        Point a = At(Corner - 1 + slot * 2), b = Goal(slot);
        float dx = b.X - a.X, dz = b.Z - a.Z;
        // Distance along the edge from its start corner, clamped to [0, 2·Half]; with Half 2, a
        // point halfway along reads 2.
        return Math.Max(0f, Math.Min(Half * 2f, ((point.X - a.X) * dx + (point.Z - a.Z) * dz) / (Half * 2f)));
    }

    // The unit that is ahead slows down; neither moves until both face their goal.
    internal void Speeds(Point first, Point second, bool idle, bool firstFacing, bool secondFacing,
        out float firstSpeed, out float secondSpeed)
    {
        firstSpeed = secondSpeed = 0f;
        bool firstDone = arrived[0] || Reached(first, 0), secondDone = arrived[1] || Reached(second, 1);
        // Nothing moves unless idle, and not while any unit that is still travelling faces away
        // from its goal.
        if (!idle || (!firstDone && !firstFacing || !secondDone && !secondFacing)) return;
        float lead = Progress(first, 0) - Progress(second, 1);
        // Each scale falls linearly with the lead: a lead of 0.075 gives the first unit 0.5 and
        // the second 1 (1.5 clamped); at a lead of 0.15 the first unit stops.
        firstSpeed = firstDone ? 0f : Math.Max(0f, Math.Min(1f, 1f - lead / ProgressTolerance)) * Approach(first, 0);
        secondSpeed = secondDone ? 0f : Math.Max(0f, Math.Min(1f, 1f + lead / ProgressTolerance)) * Approach(second, 1);
    }

    private float Approach(Point point, int slot)
    {
        // Full speed until within Half/2 of the goal, then linear down to a floor of 0.2; with
        // Half 2 and progress 3.5 the factor is 0.5.
        return Math.Max(0.2f, Math.Min(1f, (Half * 2f - Progress(point, slot)) / (Half * 0.5f)));
    }

    // Steer along the edge while pulling back onto its line.
    internal Point Heading(Point point, int slot)
    {
        Point tangent = Tangent(slot);
        if (arrived[slot] || Reached(point, slot)) return tangent;
        Point start = At(Corner - 1 + slot * 2);
        float dx = point.X - start.X, dz = point.Z - start.Z;
        float along = dx * tangent.X + dz * tangent.Z;
        float gain = Math.Max(0.25f, Math.Min(0.5f, Half));
        // Tangent times gain minus the sideways offset; with gain 0.5 and offset 0.5 it points 45
        // degrees back toward the line.
        dx = tangent.X * gain - (dx - along * tangent.X);
        dz = tangent.Z * gain - (dz - along * tangent.Z);
        // The sideways part is perpendicular to the unit tangent, so length is at least gain and
        // never zero.
        float length = (float)Math.Sqrt(dx * dx + dz * dz);
        return new Point(dx / length, dz / length);
    }
}
