/*
 * Fixed barrel rules plus two per-barrel trackers. Progress counts how many of three health
 * thresholds have been crossed and returns only the newly crossed ones. DecayClock drains health
 * over time and carries leftover drain from one call to the next.
 */
using System;
internal static class ArenaMysteriousBarrelsRules
{
    internal const int GoldCost = 2, Count = 3;
    internal const float Health = 200f, DecayPercent = 2f;
    internal const double LifeSeconds = 50.0;
    internal sealed class Progress
    {
        internal int Released { get; private set; }
        internal int Observe(double health, double maximum)
        {
            if (double.IsNaN(health) || double.IsInfinity(health) || double.IsNaN(maximum) || double.IsInfinity(maximum) || maximum <= 0) return 0;
            // Example: maximum 200 and health 100 give 1, because 100 is above 66.7 but at or
            // below 133.3; health 0 gives 3.
            int highest = health <= 0 ? 3 : health <= maximum / 3 ? 2 : health <= maximum * 2 / 3 ? 1 : 0;
            int released = Math.Max(0, highest - Released);
            Released += released; return released;
        }
    }
    internal sealed class DecayClock
    {
        double pending; internal double Elapsed { get; private set; }
        internal float Advance(float health, float maximum, float rate, bool fixedHealth, float dt)
        {
            if (!(dt > 0f) || float.IsInfinity(dt) || float.IsNaN(dt) || !(health > 0f) || !(maximum > 0f) || !(rate > 0f) || float.IsInfinity(rate) || float.IsNaN(rate)) return health;
            Elapsed += dt;
            pending += (fixedHealth ? rate : (double)maximum * rate / 100d) * dt;
            float result = (float)Math.Max(0d, health - pending);
            // Pending keeps only the drain that health could not absorb, so the overshoot carries
            // into the next call.
            pending -= health - result; return result;
        }
    }
}
