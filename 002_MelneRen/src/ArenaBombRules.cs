/*
 * Holds the bomb's fixed tuning numbers and an ArenaBombClock for each bomb. The clock's timeline
 * is: deployment delay, then the fall, then a fuse that starts at touchdown, then the burst, then
 * a tail. Advance moves elapsed time forward by fixed steps and flags the single step that crosses
 * the burst. VisualAge and the two SourceSeconds methods turn that time into a display age and
 * into authored animation time.
 */
using System;

internal static class ArenaBombRules
{
	internal const float
		BaseDamage = 75f,
		Radius = 1.215f,
		BodyRadius = 1.1f,
		ModelScale = 0.36f;

	internal const double AuthoredFallSeconds = 1.4333333333333333;
	internal const double FallSeconds = 2.0;
	// Fuse starts at touchdown, then explodes.
	internal const double FuseSeconds = 1.7333333333333334;
	internal const double TailSeconds = 2.5;

	/// <summary>
	/// A flat XZ circle test on squared distances; a point exactly on the edge counts as inside.
	/// </summary>
	internal static bool Inside(float dx, float dz, float radius) => dx * dx + dz * dz <= radius * radius;
}

// Ticked by the fixed step; not advanced while the simulation is not playing.
internal sealed class ArenaBombClock
{
	internal readonly float Damage, Delay, AttackSpeed;
	internal readonly double FallSeconds, FuseSeconds;
	internal double Elapsed { get; private set; }
	internal double Contact => Delay + FallSeconds;
	internal double Burst => Contact + FuseSeconds;
	internal bool BurstThisStep { get; private set; }
	internal bool Exploded => Elapsed >= Burst;
	internal bool Finished => Elapsed >= Burst + ArenaBombRules.TailSeconds;

	internal ArenaBombClock(float damageMultiplier, float attackSpeed, float delay,
		float? damage = null, float? fall = null, float? fuse = null)
	{
		// An explicit card damage wins; otherwise the base 75 is scaled by the damage multiplier.
		Damage = damage ?? ArenaBombRules.BaseDamage * ArenaBoulderRules.Multiplier(damageMultiplier, 0f, 1000f);
		FallSeconds = fall ?? ArenaBombRules.FallSeconds;
		// Normal control: native fuse, one-tenth to 10x.
		FuseSeconds = fuse ?? ArenaBombRules.FuseSeconds / ArenaBoulderRules.Multiplier(attackSpeed, 0.1f, 10f);
		// Derived back from the final fuse, so an explicit fuse also sets the speed: a fuse of
		// 0.8667 gives 1.7333 / 0.8667 = 2.
		AttackSpeed = (float)(ArenaBombRules.FuseSeconds / FuseSeconds);
		// A non-finite delay falls back to 1.3 seconds, and a negative one clamps to zero.
		Delay = ArenaSpellPlacementRules.Finite(delay) ? Math.Max(0f, delay) : 1.3f;
	}

	internal void Advance(float dt)
	{
		BurstThisStep = false;
		// Zero, negative, NaN or infinite steps, or a finished clock, only clear the burst flag.
		if (!(dt > 0f) || !ArenaSpellPlacementRules.Finite(dt) || Finished) return;
		double Before = Elapsed;
		Elapsed = Math.Min(Burst + ArenaBombRules.TailSeconds, Elapsed + dt);
		// True on exactly one step, so the burst damage can be applied once.
		BurstThisStep = Before < Burst && Elapsed >= Burst;
	}

	internal double VisualAge(float interpolation)
	{
		// Before the burst, interpolation is added but capped just below Burst, so the explosion
		// is never shown before Advance reaches it.
		return Math.Min(Exploded ? Elapsed : Math.Min(Elapsed + Math.Max(0f, interpolation), Burst - 1e-6), Burst + ArenaBombRules.TailSeconds);
	}

	internal double SourceSeconds(double age)
	{
		double ms = Math.Max(0d, age - Delay);
		// Example: with a 2-second fall, an age of 1.0 past the delay maps to 1.0 × 1.4333 / 2 ≈
		// 0.717 authored seconds. After landing, time runs at AttackSpeed, whereas
		// BodySourceSeconds runs it at 1x.
		return ms <= FallSeconds
			? ms * ArenaBombRules.AuthoredFallSeconds / FallSeconds
			: ArenaBombRules.AuthoredFallSeconds + (ms - FallSeconds) * AttackSpeed;
	}

	internal double BodySourceSeconds(double age)
	{
		double ms = Math.Max(0d, age - Delay);
		return ms <= FallSeconds
			? ms * ArenaBombRules.AuthoredFallSeconds / FallSeconds
			: ArenaBombRules.AuthoredFallSeconds + ms - FallSeconds;
	}
}
