/// <summary>
/// This is the entire deterministic timing contract in its simplest form.
/// If the tick count changes, this property's length changes too.
/// </summary>
internal sealed class ArenaRadioactiveClock
{
    internal readonly double Delay, Interval, Duration;
    internal readonly int TickCount;
    internal double Elapsed { get; private set; }
    internal int Delivered { get; private set; }
    internal double Age => Elapsed - Delay;
    /// <summary>
    /// Finished holds for a fixed .65 seconds after the last tick so the fade-out can complete;
    /// Elapsed is clamped to this same end.
    /// </summary>
    internal bool Finished => Elapsed >= Delay + Duration + .65;

    internal ArenaRadioactiveClock(float delay, float interval, int ticks)
    {
        // Intervals under .02, non-finite intervals, or tick counts outside 1 to 300 are rejected
        // outright, while a bad delay falls back to 1.3 seconds.
        if (float.IsNaN(interval) || float.IsInfinity(interval) || interval < .02f || ticks < 1 || ticks > 300)
            throw new System.ArgumentOutOfRangeException();
        Delay = float.IsNaN(delay) || float.IsInfinity(delay) ? 1.3 : System.Math.Max(0, delay);
        Interval = interval;
        TickCount = ticks;
        // Duration covers every tick, e.g. interval 1 with 5 ticks gives 5 seconds, so the last
        // tick lands exactly at the end.
        Duration = interval * ticks;
    }

    /// <summary>
    /// Advance the visual clock by a real fixed frame and return how many
    /// authored damage intervals became due. The final tick is not delayed by
    /// the clock drift epsilon; the epsilon merely makes the three “one second”
    /// floats produce tick three instead of requiring a fourth simulation step.
    /// </summary>
    internal int Advance(float dt)
    {
        if (!(dt > 0) || float.IsNaN(dt) || float.IsInfinity(dt) || Finished) return 0;
        Elapsed = System.Math.Min(Delay + Duration + .65, Elapsed + dt);
        // The 1e-6 guards against float sums landing just under a whole interval; the count is
        // capped at TickCount, so each tick is delivered once.
        int due = Age < 0 ? 0 : System.Math.Min(TickCount,
            (int)System.Math.Floor((Age + 1e-6) / Interval));
        // Returns only the ticks newly due, so one large dt can deliver several ticks at once.
        int delivered = due - Delivered;
        Delivered = due;
        return delivered;
    }

    internal float Opacity(double age)
    {
        if (age < 0) return 0;
        // Fades in over .35 seconds, then fades out over the final .65 seconds of the tail. For
        // example, age .175 gives half opacity.
        return (float)System.Math.Min(1, age / .35)
            * (float)System.Math.Max(0, System.Math.Min(1, (Duration + .65 - age) / .65));
    }

    // Age can sit slightly before a genuine 0 in the fixed frame in which this
    // Update's Time.time lies.
    internal double VisualAge(float interpolation)
    {
        return System.Math.Min(Duration + .65, Age + System.Math.Max(0, interpolation));
    }
}
