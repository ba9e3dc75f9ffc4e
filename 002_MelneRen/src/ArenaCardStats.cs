/*
 * Keeps per-blueprint stat overrides and works out each stat's effective value. Every getter
 * builds a default from the blueprint's unit family, native weapon and multipliers, then returns a
 * stored override when one exists, checked again by Normalize. ApplyNative runs the other way,
 * turning overrides for weapon-based blueprints back into blueprint multipliers. Other helpers
 * give model width and preview scaling from the same family checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

internal static class ArenaCardStats
{
    /// <summary>
    /// Weak keys let an entry disappear along with its blueprint; the stored Values are private
    /// copies.
    /// </summary>
    private static readonly ConditionalWeakTable<UnitBlueprint, Values> saved = new ConditionalWeakTable<UnitBlueprint, Values>();

    internal sealed class Values
    {
        internal readonly Dictionary<ArenaCardStat, float> Numbers = new Dictionary<ArenaCardStat, float>();
        /// <summary>
        /// Callers get a new dictionary, so editing it never changes the stored entry.
        /// </summary>
        internal Values Copy()
        {
            Values copy = new Values();
            foreach (KeyValuePair<ArenaCardStat, float> item in Numbers) copy.Numbers.Add(item.Key, item.Value);
            return copy;
        }
    }

    /// <summary>
    /// True for spells, building units, and blueprints with a building movement kind.
    /// </summary>
    internal static bool Applies(UnitBlueprint bp)
    {
        if (ArenaSpellUnits.Is(bp) || ArenaBuildingUnits.Is(bp)) return true;
        MelneRenLocal.BuildingMovement movement;
        return MelneRenLocal.BuildingKinds.TryMovement(bp, out movement);
    }
    internal static Values Copy(UnitBlueprint bp)
    {
        Values values;
        return bp && saved.TryGetValue(bp, out values) ? values.Copy() : new Values();
    }
    /// <summary>
    /// Null or empty values only remove existing overrides; otherwise a copy replaces the old
    /// entry.
    /// </summary>
    internal static void Set(UnitBlueprint bp, Values values)
    {
        if (!bp) return;
        saved.Remove(bp);
        if (values != null && values.Numbers.Count > 0) saved.Add(bp, values.Copy());
    }
    internal static void Copy(UnitBlueprint source, UnitBlueprint target)
    {
        Set(target, Copy(source));
    }

    internal static bool Has(UnitBlueprint bp, ArenaCardStat key)
    {
        Values values;
        return bp && saved.TryGetValue(bp, out values) && values.Numbers.ContainsKey(key);
    }

    internal static float Get(UnitBlueprint bp, ArenaCardStat key, float fallback)
    {
        Values values;
        // Stored numbers pass Normalize again on read, so an invalid entry throws instead of
        // returning the fallback.
        return bp && saved.TryGetValue(bp, out values) && values.Numbers.TryGetValue(key, out float value) ? Normalize(key, value) : fallback;
    }

    internal static float Normalize(ArenaCardStat key, float value)
    {
        if (!ArenaSpellPlacementRules.Finite(value)) throw new ArgumentException("Enter a finite number.");
        // Gold yield and tick count must also be whole: 2.5 gold or 0 ticks throws.
        if (key == ArenaCardStat.GoldYield && (value < 0 || value > 10 || value != Mathf.Round(value))) throw new ArgumentOutOfRangeException(nameof(value), "Gold yield must be a whole number from 0 to 10.");
        if (key == ArenaCardStat.TickCount && (value < 1 || value > 300 || value != Mathf.Round(value))) throw new ArgumentOutOfRangeException(nameof(value), "Tick count must be a whole number from 1 to 300.");
        // Bounds depend on the key, and unlisted keys run from 0 to 300. For example, Interval
        // 0.01 is below 0.02 and a Radius of 60 exceeds 50, so both throw.
        float minimum = key == ArenaCardStat.SoundPitch ? 25f :
            key == ArenaCardStat.ProductionInterval ? 1f :
            key == ArenaCardStat.Interval ? 0.02f :
            key == ArenaCardStat.GrabTime || key == ArenaCardStat.PullTime || key == ArenaCardStat.Fall ||
            key == ArenaCardStat.Speed || key == ArenaCardStat.Radius || key == ArenaCardStat.Fuse ? 0.05f : 0f;
        float maximum = key == ArenaCardStat.BurnDamage ? 1_000_000f :
            key == ArenaCardStat.PullStrength ? 1000f :
            key == ArenaCardStat.HealthDecayPercent || key == ArenaCardStat.MaxHealthDpsPercent ? 100f :
            key == ArenaCardStat.SlowPercent ? 100f :
            key == ArenaCardStat.Damage ? 1_000_000f :
            key == ArenaCardStat.Range || key == ArenaCardStat.AttackRange ? 200f :
            key == ArenaCardStat.Speed ? 100f :
            key == ArenaCardStat.Radius ? 50f : 300f;
        if (value < minimum || value > maximum) throw new ArgumentOutOfRangeException(nameof(value), "Enter a number from " + minimum.ToString("G", CultureInfo.InvariantCulture) + " to " + maximum.ToString("G", CultureInfo.InvariantCulture) + ".");
        return value;
    }

    internal static Weapon Weapon(UnitBlueprint bp)
    {
        // The right weapon wins over the left; the result is null when the blueprint or both
        // weapons are missing.
        return bp ? (bp.RightWeapon ? bp.RightWeapon.GetComponent<Weapon>() : bp.LeftWeapon ? bp.LeftWeapon.GetComponent<Weapon>() : null) : null;
    }

    internal static float WeaponDamage(UnitBlueprint bp)
    {
        Weapon weapon = Weapon(bp);
        if (!weapon) return 0;
        // Prefer the persisted projectile asset without instantiating it.
        // Fall back to prefab-only collision discovery for custom hitboxes.
        GameObject source = bp.rightProjectile ? bp.rightProjectile.gameObject : bp.leftProjectile ? bp.leftProjectile.gameObject : null;
        if (!source && weapon is RangeWeapon ranged) source = ranged.ObjectToSpawn;
        ProjectileHit projectile = source ? source.GetComponentInChildren<ProjectileHit>(true) : null;
        if (projectile) return Mathf.Max(0, projectile.damage);
        // Without a ProjectileHit, damage comes from a CollisionWeapon on that source or else on
        // the weapon; negative values become 0.
        CollisionWeapon collision = (source ? source : weapon.gameObject).GetComponentInChildren<CollisionWeapon>(true);
        return collision ? Mathf.Max(0, collision.damage) : 0;
    }

    internal static float Damage(UnitBlueprint bp)
    {
        // The first matching family sets the base damage; other units use their weapon's damage.
        float fallback = ArenaOrbitalUnits.Is(bp) ? 60f :
            ArenaRadioactiveUnits.Is(bp) ? 10f :
            ArenaLightningUnits.Is(bp) ? 300f :
            ArenaBombUnits.Is(bp) ? 75f :
            ArenaBoulderUnits.Is(bp) ? 60f :
            ArenaSpellUnits.Is(bp) ? 20f : WeaponDamage(bp);
        // Non-spell multipliers are floored at 0, so weapon damage 40 at multiplier 1.5 yields 60
        // unless a Damage override exists.
        return Get(bp, ArenaCardStat.Damage, fallback * (ArenaSpellUnits.Is(bp) ? ArenaBoulderRules.Multiplier(bp.damageMultiplier, 0, 1000) : Mathf.Max(0, bp.damageMultiplier)));
    }

    // Physical weapons' normal cadence is internalCooldown and its multiplier is
    // attackSpeedMultiplier. Spell bodies have no native weapon interval.
    internal static float Interval(UnitBlueprint bp)
    {
        Weapon weapon = Weapon(bp);
        float defaultInterval = ArenaOrbitalUnits.Is(bp) ? 0.4f :
            ArenaRadioactiveUnits.Is(bp) ? 1f :
            ArenaSpellUnits.Is(bp) ? 0.5f : weapon ? weapon.internalCooldown : 1f;
        float multiplier = ArenaSpellUnits.Is(bp) ? ArenaBoulderRules.Multiplier(bp.attackSpeedMultiplier, 0, 1000) : bp.attackSpeedMultiplier;
        // The base interval is divided by attack speed: cooldown 2 at multiplier 4 gives 0.5. A
        // multiplier of 0 or less gives 300, the Normalize maximum for Interval.
        return Get(bp, ArenaCardStat.Interval, multiplier > 0 ? defaultInterval / multiplier : 300f);
    }
    internal static float Radius(UnitBlueprint bp)
    {
        // Solar bodies use their asset radius scaled by size and never read an override.
        if (ArenaSolarUnits.Is(bp)) return ArenaSolarAssets.For(bp).Radius * NativeSize(bp);
        float fallback = ArenaOrbitalUnits.Is(bp) ? 3f : ArenaRadioactiveUnits.Is(bp) ? 3.4f : ArenaLightningUnits.Is(bp) ? 3.67f : ArenaBombUnits.Is(bp) ? 1.215f : ArenaBoulderUnits.Is(bp) ? ArenaBoulderAssets.Data.radius : 3.3f;
        return Get(bp, ArenaCardStat.Radius, fallback * NativeSize(bp));
    }
    internal static float NativeSize(UnitBlueprint bp)
    {
        float source = bp.sizeMultiplier;
        // Non-finite sizes read as 1; otherwise the magnitude is clamped to 0.1–4, so −2 gives 2
        // and 10 gives 4.
        return !ArenaSpellPlacementRules.Finite(source) ? 1f : Mathf.Clamp(Mathf.Abs(source), 0.1f, 4f);
    }

    internal static float Speed(UnitBlueprint bp)
    {
        // Boulders cover their rolling distance once per loop, scaled by size; other units use a
        // fixed base speed.
        float native = ArenaBoulderUnits.Is(bp) ? ArenaBoulderAssets.Data.rollingDistance / ArenaBoulderAssets.Data.loopSeconds * NativeSize(bp) : 14.688f;
        // Boulders pass a lower bound of 0 to Multiplier, other units 0.1.
        return Get(bp, ArenaCardStat.Speed, native * ArenaBoulderRules.Multiplier(bp.movementSpeedMuiltiplier, ArenaBoulderUnits.Is(bp) ? 0 : 0.1f, 4));
    }

    internal static float Range(UnitBlueprint bp, float defaultRange)
    {
        return Get(bp, ArenaCardStat.Range, defaultRange);
    }

    internal static float ModelWidth(UnitBlueprint bp)
    {
        // Checks run in order, so an earlier family wins for a blueprint matching several.
        if (ArenaSolarUnits.Is(bp)) return 2 * ArenaSolarAssets.For(bp).Radius;
        if (ArenaRadioactiveUnits.Is(bp)) return 6.8f;
        if (ArenaOrbitalUnits.Is(bp)) return 6f;
        if (ArenaLightningUnits.Is(bp)) return 1.75f;
        if (ArenaBombUnits.Is(bp)) return 0.79200006f;
        if (ArenaBoulderUnits.Is(bp)) return 2 * ArenaBoulderAssets.Data.radius * .88f;
        if (ArenaSpellUnits.Is(bp)) return 6.6f;

        ArenaPlaceableBuilding body = ArenaBuildingUnits.Body(bp);
        if (body) return Mathf.Max(.01f, body.LocalMax.x - body.LocalMin.x);

        if (bp && bp.UnitBase)
        {
            Unit unit = bp.UnitBase.GetComponent<Unit>();
            if (unit != null)
            {
                var placement = unit.PlacementSquare;
                // The footprint is read by reflection from PlacementSquare's private m_size field.
                Vector3 size = (Vector3)AccessTools.Field(typeof(PlacementSquare), "m_size").GetValue(placement);
                return Mathf.Max(.01f, size.x);
            }
        }
        return 1f;
    }

    internal static void ApplyNative(UnitBlueprint bp)
    {
        // Only non-spell blueprints with a weapon are changed, and only for stats that have an
        // override.
        if (!Applies(bp) || ArenaSpellUnits.Is(bp)) return;
        Weapon weapon = Weapon(bp); if (!weapon) return;
        if (Has(bp, ArenaCardStat.Damage))
        {
            float source = WeaponDamage(bp);
            // Damage returns the override here, so an override of 100 over weapon damage 40 sets
            // the multiplier to 2.5.
            if (source > 0) bp.damageMultiplier = Damage(bp) / source;
        }
        // Cooldown 2 with an Interval override of 0.5 sets attack speed to 4.
        if (Has(bp, ArenaCardStat.Interval) && weapon.internalCooldown > 0) bp.attackSpeedMultiplier = weapon.internalCooldown / Interval(bp);
        // The Range override divided by the weapon's native maximum range becomes the range
        // multiplier.
        if (Has(bp, ArenaCardStat.AttackRange) && weapon.maxRange > 0) bp.rangeMultiplier = Get(bp, ArenaCardStat.AttackRange, weapon.maxRange) / weapon.maxRange;
    }

    internal static string PreviewKey(UnitBlueprint bp)
    {
        // Round-trip formatting keeps distinct radii distinct as keys; every non-spell maps to the
        // same zero radius.
        return RadiusForKey(bp).ToString("R", CultureInfo.InvariantCulture);
    }

    private static float RadiusForKey(UnitBlueprint bp)
    {
        return ArenaSpellUnits.Is(bp) ? Radius(bp) : 0f;
    }

    internal static float PreviewScale(UnitBlueprint bp)
    {
        if (ArenaSolarUnits.Is(bp)) return ArenaSolarAssets.For(bp).CoreRadius * NativeSize(bp);
        // Area spells other than boulders, bombs and lightning scale by radius; the remaining
        // spells and buildings scale by size, and everything else by 1.
        if (ArenaSpellUnits.Is(bp) && !ArenaBoulderUnits.Is(bp) && !ArenaBombUnits.Is(bp) && !ArenaLightningUnits.Is(bp)) return Radius(bp);
        return ArenaSpellUnits.Is(bp) || ArenaBuildingPreviewRange.IsBuilding(bp) ? NativeSize(bp) : 1;
    }
}
