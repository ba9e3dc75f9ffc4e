/*
 * Tracks which damage stage a tower has reached and times its 1.8-second break playback. Observe
 * records the deepest stage that health has earned. Advance plays the earned stages one at a time.
 */
using System;

internal sealed class ArenaTowerDamageClock
{
    internal const float Duration = 1.8f;

    internal int Stage { get; private set; }
    internal int Requested { get; private set; }
    internal bool Playing { get; private set; }
    internal float Elapsed { get; private set; }

    internal void Reset()
    {
        Stage = Requested = 0;
        Playing = false;
        Elapsed = 0f;
    }

    internal void Observe(float health, float maximum)
    {
        if (maximum <= 0f || health <= 0f || float.IsNaN(health) ||
            float.IsNaN(maximum) || float.IsInfinity(health) ||
            float.IsInfinity(maximum))
        {
            return;
        }
        // With a maximum of 1000, health 400 requests stage 1 and health 200 requests stage 2; the
        // request never decreases.
        Requested = Math.Max(Requested,
            health <= maximum * .25f ? 2 :
                health <= maximum * .5f ? 1 : 0);
    }

    internal void Advance(float delta, bool blocked, bool dead)
    {
        if (dead)
        {
            Playing = false;
            return;
        }
        if (blocked || delta <= 0f || float.IsNaN(delta) ||
            float.IsInfinity(delta))
        {
            return;
        }
        // A stage starts without consuming delta. If health jumps from full to a quarter, stage 1
        // plays for 1.8 s and then stage 2 plays.
        if (!Playing && Stage < Requested)
        {
            Stage++;
            Playing = true;
            Elapsed = 0f;
            return;
        }
        if (!Playing)
        {
            return;
        }
        Elapsed = Math.Min(Duration, Elapsed + delta);
        if (Elapsed >= Duration)
        {
            Playing = false;
        }
    }
}
