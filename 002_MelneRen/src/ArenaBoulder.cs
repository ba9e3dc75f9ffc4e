/*
 * Holds the numeric rules and the per-boulder timer for a rolling boulder. The static rules clamp
 * values, scale the hit radius and turn counts, and test a swept hit. The clock waits for Delay,
 * rolls Distance at Speed, and then sinks over SinkSeconds. Advance must be called once per step;
 * its one-step flags and PreviousTravel describe only the latest call.
 */
using System;

internal static class ArenaBoulderRules
{
	internal const float BaseDamage = 60f, HeavyWeight = 3f, HeavyStun = .5f, Slow = .1f, SlowSeconds = 3f,
		StunSeconds = 1.2f, SinkSeconds = .26f, ModelScale = .88f;
	/// <summary>
	/// Pads the radius by .3, so radius 1 hits within 1.3.
	/// </summary>
	internal static float HitRadius(float radius) => radius + .3f;
	/// <summary>
	/// Example: distance 10, rollingDistance 2 and size 1 give 10 / 1.76 ≈ 5.68 turns.
	/// </summary>
	internal static float VisualTurns(float distance, float rollingDistance, float size)
		=> distance / (rollingDistance * size * ModelScale);
	/// <summary>
	/// A non-finite value falls back to the neutral 1; anything else is clamped, so 5000 becomes
	/// 1000.
	/// </summary>
	internal static float Multiplier(float value, float min = 0f, float max = 1000f)
		=> !ArenaSpellPlacementRules.Finite(value) ? 1f : Math.Max(min, Math.Min(max, value));
	internal static bool Heavy(float weight) => ArenaSpellPlacementRules.Finite(weight) && weight >= HeavyWeight;
	/// <summary>
	/// Remaining 1.5 gives 1 - .1 * .5 = .95; 3 or more gives .9; 0 or less gives 1.
	/// </summary>
	internal static float SlowFactor(float remaining) => 1f - Slow * Math.Max(0f, Math.Min(1f, remaining / SlowSeconds));
	internal static float Distance(float enemyTowerFront, float bridgeHalfLength, float baseRadius)
		=> Math.Max(0f, enemyTowerFront + bridgeHalfLength - baseRadius);
	/// <summary>
	/// Direction is +1 or -1, and the .05 margin keeps the end inside halfLength. Example: range
	/// 20, startX 10, direction 1, halfLength 24.74 gives min(20, 14.69) = 14.69.
	/// </summary>
	internal static float ClippedDistance(float range, float startX, int direction, float halfLength)
		=> Math.Min(range, Math.Max(0f, halfLength - .05f - direction * startX));
	internal static bool Swept(float x, float z, float fromX, float toX, float centerZ, float radius)
	{
		// Nearest point on the x segment between fromX and toX at centerZ; the test is a capsule
		// swept along x.
		float nearest = Math.Max(Math.Min(fromX, toX), Math.Min(Math.Max(fromX, toX), x));
		float dx = x - nearest, dz = z - centerZ;
		return dx * dx + dz * dz <= radius * radius;
	}
}

internal sealed class ArenaBoulderClock
{
	internal readonly float Delay, Distance, Speed, Damage;
	double elapsed;
	internal double Elapsed => elapsed;
	/// <summary>
	/// With zero speed the roll phase lasts a fixed 3 seconds.
	/// </summary>
	internal double End => Delay + (Speed > 0 ? Distance / Speed : 3f);
	internal bool Waiting => elapsed < Delay;
	internal bool Ended => elapsed >= End;
	internal bool Finished => elapsed >= End + ArenaBoulderRules.SinkSeconds;
	internal float Travel => TravelAt(elapsed);
	internal float PreviousTravel { get; private set; }
	internal bool SweptThisStep { get; private set; }
	internal bool EndedThisStep { get; private set; }
	internal float Sink => (float)Math.Max(0, Math.Min(1, (elapsed - End) / ArenaBoulderRules.SinkSeconds));
	internal ArenaBoulderClock(float distance, float speed, float damage, float delay)
	{
		Distance = Math.Max(0, distance); Speed = Math.Max(0, speed); Damage = Math.Max(0, damage);
		// A non-finite delay becomes 1.3 seconds.
		Delay = ArenaSpellPlacementRules.Finite(delay) ? Math.Max(0, delay) : 1.3f;
	}
	float TravelAt(double time) => (float)Math.Max(0, Math.Min(Distance, (time - Delay) * Speed));
	/// <summary>
	/// Extrapolates for rendering between steps without advancing elapsed.
	/// </summary>
	internal float VisualTravel(float interpolation) => TravelAt(elapsed + Math.Max(0d, interpolation));
	internal float VisualSink(float interpolation)
		=> (float)Math.Max(0, Math.Min(1, (elapsed + Math.Max(0d, interpolation) - End) / ArenaBoulderRules.SinkSeconds));

	internal void Advance(float dt)
	{
		// Taken before any early return, so the caller can sweep from PreviousTravel to Travel,
		// which is empty when nothing advanced.
		PreviousTravel = Travel;
		SweptThisStep = EndedThisStep = false;
		if (!(dt > 0) || !ArenaSpellPlacementRules.Finite(dt) || Finished) return;
		double before = elapsed;
		elapsed = Math.Min(End + ArenaBoulderRules.SinkSeconds, elapsed + dt);
		// Sweeps on each step that reaches Delay and began before End. A zero-distance boulder
		// also sweeps when the step began exactly at Delay.
		SweptThisStep = elapsed >= Delay && (before < End || Distance == 0 && before <= Delay);
		// Fires once, on the step that crosses End. The zero-distance clause covers a clock first
		// advanced from 0 past Delay.
		EndedThisStep = before < End && elapsed >= End || Distance == 0 && before == 0 && elapsed >= Delay;
	}
}
