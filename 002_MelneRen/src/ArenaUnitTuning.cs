/*
 * Tunes stats on shared unit blueprints and can undo every change. Apply checks each requested
 * stat against the card kind. The first time a blueprint is touched, it snapshots all of that
 * blueprint's current values. It then clamps each value and writes it through SetField. Targeting
 * components and Royale options are objects rather than floats, so SetField keeps first-write
 * copies of them in separate maps. RestoreAll writes all three kinds of snapshot back and empties
 * them, so the next Apply records fresh baselines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Tags;
using UnityEngine;
using MelneRenLocal;

internal static class ArenaUnitTuning
{
    /// <summary>
    /// Targeting and TowersAcrossBridge are on/off stats stored as 0 or 1; Clamp rounds them to
    /// whole numbers and Format reads them against a 0.5 threshold.
    /// </summary>
    internal static bool Choice(ArenaTuneStat stat) { return stat == ArenaTuneStat.Targeting || stat == ArenaTuneStat.TowersAcrossBridge; }
    internal static string Label(ArenaTuneStat stat)
    {
        switch (stat)
        {
            case ArenaTuneStat.Gold: return "GOLD COST";
            case ArenaTuneStat.AttackSpeed: return "ATTACK SPEED";
            case ArenaTuneStat.Targeting: return "TARGETS";
            case ArenaTuneStat.DeployDelay: return "DEPLOY DELAY";
            case ArenaTuneStat.TowersAcrossBridge: return "HIT TOWERS ACROSS BRIDGE";
        }
        return stat.ToString().ToUpperInvariant();
    }
    /// <summary>
    /// Gold applies to every kind. Spells are tested before buildings, so a kind carrying both the
    /// Spells and Buildings flags allows only Gold. A building-only kind allows Gold and Health,
    /// and anything else allows every stat.
    /// </summary>
    internal static bool Allowed(ArenaCardFactions kind, ArenaTuneStat stat)
    {
        if (stat == ArenaTuneStat.Gold) { return true; }
        if ((kind & ArenaCardFactions.Spells) != 0) { return false; }
        if ((kind & ArenaCardFactions.Buildings) != 0) { return stat == ArenaTuneStat.Health; }
        return true;
    }
    /// <summary>
    /// With Maximum this sets each stat's range: Size runs 0.1 to 10, Speed and AttackSpeed 0.05 to
    /// 20, and the on/off stats 0 to 1.
    /// </summary>
    internal static float Minimum(ArenaTuneStat stat)
    {
        if (stat == ArenaTuneStat.Gold || stat == ArenaTuneStat.Health) { return 1f; }
        if (stat == ArenaTuneStat.Damage || stat == ArenaTuneStat.Targeting || stat == ArenaTuneStat.DeployDelay || stat == ArenaTuneStat.TowersAcrossBridge) { return 0f; }
        if (stat == ArenaTuneStat.Size || stat == ArenaTuneStat.Balance) { return .1f; }
        return .05f;
    }
    internal static float Maximum(ArenaTuneStat stat)
    {
        if (stat == ArenaTuneStat.Gold) { return 10f; }
        if (stat == ArenaTuneStat.Health) { return 1000000f; }
        if (stat == ArenaTuneStat.Size) { return 10f; }
        if (stat == ArenaTuneStat.Targeting || stat == ArenaTuneStat.TowersAcrossBridge) { return 1f; }
        if (stat == ArenaTuneStat.DeployDelay) { return 10f; }
        if (stat == ArenaTuneStat.Speed || stat == ArenaTuneStat.AttackSpeed) { return 20f; }
        return 100f;
    }
    internal static float Clamp(ArenaTuneStat stat, float value)
    {
        // NaN and infinities fall to the minimum rather than being clamped, so Clamp(Health,
        // +infinity) gives 1, not 1000000.
        if (float.IsNaN(value) || float.IsInfinity(value)) { value = Minimum(stat); }
        value = Math.Max(Minimum(stat), Math.Min(Maximum(stat), value));
        // Health, Gold and the on/off stats round to integers with halves away from zero; the rest
        // round to two decimals. Clamp(Health, 2.5) is 3, Clamp(Size, 0.05) is 0.1 and
        // Clamp(Speed, 1.237) is 1.24.
        bool whole = stat == ArenaTuneStat.Health || stat == ArenaTuneStat.Gold || Choice(stat);
        return whole ? (float) Math.Round(value, MidpointRounding.AwayFromZero) : (float) Math.Round(value, 2);
    }
    internal static float Step(ArenaTuneStat stat, float basis)
    {
        if (stat == ArenaTuneStat.Gold || stat == ArenaTuneStat.Targeting || stat == ArenaTuneStat.TowersAcrossBridge) { return 1f; }
        // The Health step is a tenth of the basis, rounded and never below 1: basis 450 gives 45,
        // basis 4 gives 1.
        if (stat == ArenaTuneStat.Health) { return Math.Max(1f, (float) Math.Round(basis * .1f)); }
        if (stat == ArenaTuneStat.Mass || stat == ArenaTuneStat.Balance) { return .5f; }
        return .1f;
    }
    internal static string Format(ArenaTuneStat stat, float value)
    {
        // On/off stats read 0.5 or more as on; multiplier stats get an x suffix, so Damage 1.5
        // shows as 1.5x.
        if (stat == ArenaTuneStat.TowersAcrossBridge) { return value >= .5f ? "ON" : "OFF"; }
        if (stat == ArenaTuneStat.Targeting) { return value >= .5f ? "BUILDINGS ONLY" : "UNITS"; }
        if (stat == ArenaTuneStat.DeployDelay) { return value.ToString("0.##", CultureInfo.InvariantCulture) + " s"; }
        if (stat == ArenaTuneStat.Health) { return value.ToString("0", CultureInfo.InvariantCulture); }
        if (stat == ArenaTuneStat.Gold) { return value.ToString("0.##", CultureInfo.InvariantCulture); }
        return value.ToString("0.##", CultureInfo.InvariantCulture) + "x";
    }
    private static float Field(UnitBlueprint unit, ArenaTuneStat stat)
    {
        // Gold has no blueprint field and reads as 0; the two Royale stats come from
        // RoyaleUnitSettings rather than the blueprint.
        switch (stat)
        {
            case ArenaTuneStat.Health: return unit.health;
            case ArenaTuneStat.Damage: return unit.damageMultiplier;
            case ArenaTuneStat.Speed: return unit.movementSpeedMuiltiplier;
            case ArenaTuneStat.AttackSpeed: return unit.attackSpeedMultiplier;
            case ArenaTuneStat.Size: return unit.sizeMultiplier;
            case ArenaTuneStat.Mass: return unit.massMultiplier;
            case ArenaTuneStat.Balance: return unit.balanceMultiplier;
            case ArenaTuneStat.Targeting: return unit.TargetingComponent is BuildingsOnlyTargeting ? 1 : 0;
            case ArenaTuneStat.DeployDelay: return RoyaleUnitSettings.For(unit).DeploymentDelay;
            case ArenaTuneStat.TowersAcrossBridge: return RoyaleUnitSettings.For(unit).CrossBridgeTowerAttacks ? 1 : 0;
        }
        return 0;
    }
    private static void SetField(UnitBlueprint unit, ArenaTuneStat stat, float value)
    {
        if (stat == ArenaTuneStat.Health) { unit.health = value; }
        else if (stat == ArenaTuneStat.Damage) { unit.damageMultiplier = value; }
        else if (stat == ArenaTuneStat.Speed) { unit.movementSpeedMuiltiplier = value; }
        else if (stat == ArenaTuneStat.AttackSpeed) { unit.attackSpeedMultiplier = value; }
        else if (stat == ArenaTuneStat.Size) { unit.sizeMultiplier = value; }
        else if (stat == ArenaTuneStat.Mass) { unit.massMultiplier = value; }
        else if (stat == ArenaTuneStat.Balance) { unit.balanceMultiplier = value; }
        else if (stat == ArenaTuneStat.Targeting)
        {
            // Only the first change records the component, so repeated toggles still restore the
            // pre-tuning instance, and NormalTargeting can return to it.
            if (!targeting.ContainsKey(unit)) { targeting[unit] = unit.TargetingComponent; }
            unit.TargetingComponent = value >= .5f ? new BuildingsOnlyTargeting() : NormalTargeting(unit);
        }
        else if (stat == ArenaTuneStat.DeployDelay || stat == ArenaTuneStat.TowersAcrossBridge)
        {
            RoyaleUnitOptions current = RoyaleUnitSettings.For(unit);
            // Only the first options seen are kept for restoring. The new options copy the current
            // value of whichever Royale stat is not being set and carry AbilityStun over
            // unchanged.
            if (!options.ContainsKey(unit)) { options[unit] = current; }
            RoyaleUnitSettings.Set(unit, new RoyaleUnitOptions(stat == ArenaTuneStat.DeployDelay ? value : current.DeploymentDelay, stat == ArenaTuneStat.TowersAcrossBridge ? value >= .5f : current.CrossBridgeTowerAttacks, current.AbilityStun));
        }
    }
    private static ITargetingComponent NormalTargeting(UnitBlueprint unit)
    {
        // The recorded component is preferred because the live one may already be buildings-only
        // from an earlier toggle. If the candidate is null or buildings-only, the blueprint named
        // Club lends its component; without one, the candidate is returned as is.
        ITargetingComponent original; ITargetingComponent candidate = targeting.TryGetValue(unit, out original) ? original : unit.TargetingComponent;
        if (candidate != null && !(candidate is BuildingsOnlyTargeting)) { return candidate; }
        UnitBlueprint fallback = DM.ContentDatabase.Instance().GetAllUnitBlueprints().FirstOrDefault(b => b && b.name == "Club");
        return fallback ? fallback.TargetingComponent : candidate;
    }
    internal static float Original(UnitBlueprint unit, ArenaTuneStat stat)
    {
        // Indexing by (int) stat relies on each stat's integer value equalling its position in
        // Stats, which is how Apply fills the array.
        float[] values; return originals.TryGetValue(unit, out values) ? values[(int) stat] : Field(unit, stat);
    }
    internal static readonly ArenaTuneStat[] Stats = (ArenaTuneStat[]) Enum.GetValues(typeof(ArenaTuneStat));
    private static readonly Dictionary<UnitBlueprint, float[]> originals = new Dictionary<UnitBlueprint, float[]>();
    /// <summary>
    /// Holds the objects SetField replaces for Targeting; options does the same for the two Royale
    /// stats.
    /// </summary>
    private static readonly Dictionary<UnitBlueprint, ITargetingComponent> targeting = new Dictionary<UnitBlueprint, ITargetingComponent>();
    private static readonly Dictionary<UnitBlueprint, RoyaleUnitOptions> options = new Dictionary<UnitBlueprint, RoyaleUnitOptions>();
    internal static void Apply(UnitBlueprint unit, ArenaCardFactions kind, IDictionary<ArenaTuneStat, float> values)
    {
        // Unity's boolean check also rejects a destroyed blueprint.
        if (!unit || values == null) { return; }
        foreach (KeyValuePair<ArenaTuneStat, float> pair in values)
        {
            // Gold has no blueprint field to write, so it is skipped along with stats the kind
            // disallows.
            if (pair.Key == ArenaTuneStat.Gold || !Allowed(kind, pair.Key)) { continue; }
            // The snapshot is taken before the first write to this blueprint, so it keeps every
            // stat's pre-tuning value through later Apply calls; a call whose stats are all
            // skipped records nothing.
            if (!originals.ContainsKey(unit)) { originals[unit] = Stats.Select(stat => Field(unit, stat)).ToArray(); }
            SetField(unit, pair.Key, Clamp(pair.Key, pair.Value));
        }
    }
    internal static void RestoreAll()
    {
        foreach (KeyValuePair<UnitBlueprint, float[]> pair in originals)
        {
            if (!pair.Key) { continue; }
            // The three Royale and targeting stats come back from their own maps below; sending
            // them through SetField would build new components or options instead of reinstating
            // the saved ones.
            foreach (ArenaTuneStat stat in Stats)
                if (stat != ArenaTuneStat.Gold && stat != ArenaTuneStat.Targeting && stat != ArenaTuneStat.DeployDelay && stat != ArenaTuneStat.TowersAcrossBridge) { SetField(pair.Key, stat, pair.Value[(int) stat]); }
        }
        foreach (KeyValuePair<UnitBlueprint, ITargetingComponent> pair in targeting) { if (pair.Key) { pair.Key.TargetingComponent = pair.Value; } }
        foreach (KeyValuePair<UnitBlueprint, RoyaleUnitOptions> pair in options) { if (pair.Key) { RoyaleUnitSettings.Set(pair.Key, pair.Value); } }
        originals.Clear(); targeting.Clear(); options.Clear();
    }
}
