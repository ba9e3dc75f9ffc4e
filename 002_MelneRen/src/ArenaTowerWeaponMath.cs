/*
 * Computes launch velocities that hit a moving target under gravity and optional drag, steers a
 * velocity in flight toward a needed one, and converts center distances into surface ranges.
 * Intercept finds the earliest flight time whose required velocity, from FlightVelocity, fits
 * within the launch speed.
 */
using System;
using UnityEngine;

// Projectile intercept and guidance arithmetic under gravity and drag.
static class ArenaTowerWeaponMath
{
    /// <summary>
    /// Steps through flight times 0.025 s apart, up to 6 s. At the first step where the needed
    /// speed fits, it bisects 24 times between the previous step and that one to find the earliest
    /// fitting time. Returns false for non-finite input, a speed at or below 0.01, or no fit within
    /// 6 s.
    /// </summary>
    internal static bool Intercept(Vector3 origin, Vector3 target, Vector3 targetVelocity,
        float speed, float gravity, float drag, bool yDrag,
        out Vector3 velocity, out float duration)
    {
        velocity = Vector3.zero;
        duration = 0f;
        if (!Finite(speed) || speed <= .01f || !Finite(gravity) || !Finite(drag) ||
            !Finite(origin) || !Finite(target) || !Finite(targetVelocity)) { return false; }
        var low = .001f;
        for (int i = 1; i <= 240; i++)
        {
            var high = i * .025f;
            var early = FlightVelocity(target - origin + targetVelocity * high, high, gravity, drag, yDrag);
            if (early.magnitude <= speed)
            {
                for (int iteration = 0; iteration < 24; iteration++)
                {
                    var mid = (low + high) * .5f;
                    var fast = FlightVelocity(target - origin + targetVelocity * mid, mid, gravity, drag, yDrag).magnitude > speed;
                    if (fast) { low = mid; } else { high = mid; }
                }
                duration = high;
                velocity = FlightVelocity(target - origin + targetVelocity * duration, duration, gravity, drag, yDrag);
                return Finite(velocity);
            }
            low = high;
        }
        return false;
    }

    /// <summary>
    /// Gravity is a downward magnitude added to the needed rise. With drag above 0.01, horizontal
    /// travel follows (1 - e^(-drag·t)) / drag, and vertical travel too when yDrag is set.
    /// Otherwise the path is plain ballistic: (10, 0, 0) in 1 s with gravity 9.81 needs (10, 4.905,
    /// 0).
    /// </summary>
    internal static Vector3 FlightVelocity(Vector3 displacement, float time, float gravity, float drag, bool yDrag)
    {
        time = Mathf.Max(.001f, time);
        drag = Mathf.Max(0f, drag);
        float travel = drag > .01f ? (1f - Mathf.Exp(-drag * time)) / drag : time;
        float drop = yDrag && drag > .01f ? gravity * (time - travel) / drag : gravity * time * time * .5f;
        return new Vector3(displacement.x / travel,
            (displacement.y + drop) / (yDrag ? travel : time), displacement.z / travel);
    }

    /// <summary>
    /// Turns current toward needed by at most 360·delta degrees and moves its speed toward
    /// needed's, capped at 1.75 × launchSpeed, by a fraction of delta × 30. At delta 0.02 that is
    /// 7.2° and 60% of the gap. A near-zero current returns needed uncapped.
    /// </summary>
    internal static Vector3 Guide(Vector3 current, Vector3 needed, float launchSpeed, float delta)
    {
        if (!Finite(current) || !Finite(needed) || needed.sqrMagnitude < .0001f || delta <= 0f) { return current; }
        if (current.sqrMagnitude < .0001f) { return needed; }
        var rotation = Quaternion.RotateTowards(Quaternion.identity,
            Quaternion.FromToRotation(current, needed), 360f * delta);
        var speed = Mathf.Lerp(current.magnitude, Mathf.Min(needed.magnitude, launchSpeed * 1.75f),
            Mathf.Clamp01(delta * 30f));
        return rotation * current.normalized * speed;
    }

    internal static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
    internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
}

// Range is measured center-to-center; the target's body radius and a small contact allowance
// are subtracted from it.
static class ArenaTroopRange
{
    internal const float ContactAllowance = .3f;

    /// <summary>
    /// Centers 5 apart with radius 0.8 give a range of 3.9. A negative radius counts as 0, and
    /// overlapping bodies give a negative result.
    /// </summary>
    internal static float Distance(float centers, float targetRadius)
    { return centers - Math.Max(0f, targetRadius) - ContactAllowance; }
}
