/*
 * Tracks how far a deployment delay has run. Advance adds only positive, finite time. SetDuration
 * falls back to 1.3 s for negative, NaN or infinite input. Progress rises from 0 to 1, and reads 1
 * at once when the duration is zero.
 */
using System;

internal sealed class ArenaDeploymentClock
{
    internal const float DelaySeconds = 1.3f;
    internal float Duration { get; private set; } = DelaySeconds;

    private double elapsed;

    internal bool Waiting { get { return elapsed < Duration; } }
    internal float Elapsed { get { return (float)elapsed; } }
    internal float Progress
    {
        get { return Duration <= 0f ? 1f : (float)Math.Min(1.0, elapsed / Duration); }
    }

    internal void SetDuration(float seconds)
    {
        Duration = seconds >= 0f && !float.IsNaN(seconds) && !float.IsInfinity(seconds)
            ? seconds : DelaySeconds;
    }

    internal void Advance(float seconds)
    {
        if (seconds > 0f && !float.IsNaN(seconds) && !float.IsInfinity(seconds))
        {
            elapsed += seconds;
        }
    }
}
