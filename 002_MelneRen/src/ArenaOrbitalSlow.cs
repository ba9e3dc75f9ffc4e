/*
 * Caps the speed of units caught by the orbital slow, working one frame at a time. Begin clears
 * the touched set, Mark registers each unit inside the effect, and End scales down horizontal
 * velocity and drops units that were not marked that frame. Observe keeps a smoothed normal speed
 * for unslowed units, which becomes the base speed once slowing starts. Clear resets all state.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

/// <summary>Owns the per-pulse reduction so direct commands or abilities cannot restore a unit to full speed mid-pulse.</summary>
static class ArenaOrbitalSlow
{
    internal const float DefaultWalk = 2.4f;
    /// <summary>
    /// Base is fixed when slowing starts. Fraction only grows while the unit stays slowed.
    /// </summary>
    private sealed class Hold { internal float Fraction, Base; }
    private static readonly Dictionary<Unit, Hold> slowed = new Dictionary<Unit, Hold>();
    private static readonly Dictionary<Unit, float> normal = new Dictionary<Unit, float>();
    private static readonly List<Unit> stale = new List<Unit>();
    private static readonly HashSet<Unit> touched = new HashSet<Unit>();
    internal static int Count { get { return slowed.Count; } }

    internal static bool Slowed(Unit unit)
    { return slowed.Count > 0 && unit && slowed.ContainsKey(unit); }

    internal static void Begin() { touched.Clear(); }

    /// <summary>Continuously track normal speed while unslowed.</summary>
    internal static void Observe(Unit unit, float speed)
    {
        if (!unit || slowed.ContainsKey(unit)) return;
        float previous;
        // The first sample is at least 1.2. Each later one moves 10% toward the new speed, so
        // previous 2 and speed 4 give 2.2.
        normal[unit] = normal.TryGetValue(unit, out previous)
            ? Mathf.Lerp(previous, speed, .10f) : Mathf.Max(speed, 1.2f);
    }

    internal static void Mark(Unit unit, float fraction)
    {
        if (!unit || !unit.data || !unit.data.mainRig) return;
        fraction = Mathf.Clamp01(fraction); touched.Add(unit);
        Hold hold;
        if (!slowed.TryGetValue(unit, out hold))
        {
            float b; Vector3 v = unit.data.mainRig.velocity;
            // The base is the observed normal speed, or DefaultWalk if none, raised to at least
            // the current horizontal speed and to at least 0.5.
            b = normal.TryGetValue(unit, out b) ? b : DefaultWalk; v.y = 0;
            b = Mathf.Max(b, v.magnitude);
            hold = new Hold { Base = Mathf.Max(.5f, b) };
            slowed.Add(unit, hold);
        }
        // When marks overlap, the strongest fraction is kept.
        hold.Fraction = Mathf.Max(hold.Fraction, fraction);
    }

    internal static void End()
    {
        foreach (var pair in slowed)
        {
            Unit unit = pair.Key; Hold hold = pair.Value;
            if (!unit || !touched.Contains(unit) || !unit.data || !unit.data.mainRig) continue;
            Vector3 velocity = unit.data.mainRig.velocity; velocity.y = 0f;
            // For example, base 3 and fraction 0.8 give a limit of 0.6. A speed of 2 then gives
            // scale 0.3, which scales each non-kinematic body's X and Z velocity while Y is left
            // unchanged.
            float speed = velocity.magnitude, limit = hold.Base * (1 - hold.Fraction);
            if (speed <= limit || speed < .001f) continue;
            float scale = limit / speed;
            foreach (Rigidbody body in unit.GetComponentsInChildren<Rigidbody>())
            {
                if (!body || body.isKinematic) continue;
                Vector3 current = body.velocity;
                body.velocity = new Vector3(current.x * scale, current.y, current.z * scale);
            }
        }
        // Removal is collected first because the dictionary cannot be changed while it is being
        // enumerated. Destroyed units and units not marked this frame are removed.
        stale.Clear();
        foreach (var pair in slowed)
            if (!pair.Key || !touched.Contains(pair.Key)) stale.Add(pair.Key);
        foreach (Unit unit in stale) slowed.Remove(unit);
        stale.Clear(); touched.Clear();
    }

    internal static void Clear()
    {
        slowed.Clear(); touched.Clear(); stale.Clear(); normal.Clear();
    }
}
