using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>A body colour region ("c:&lt;path&gt;/&lt;surface&gt;"): sRGB 0xRRGGBB for red, and for blue when team is set.</summary>
    [Serializable]
    public sealed class BaseColorValue
    {
        public string key;
        public int red;
        public int blue;
        public bool team;

        internal BaseColorValue Clone() => new BaseColorValue { key = key, red = red, blue = blue, team = team };
    }

    /// <summary>Settings of one unit base: effect values and colour regions, valid only for that base.</summary>
    [Serializable]
    public sealed class UnitBaseSettings
    {
        public int version = 1;
        public int baseMod;
        public int baseId;
        public List<WeaponSettingValue> values = new List<WeaponSettingValue>();
        public List<BaseColorValue> colors = new List<BaseColorValue>();

        internal bool HasValues => values?.Count > 0 || colors?.Count > 0;

        internal bool Matches(DatabaseID id) => id == new DatabaseID(baseMod, baseId);

        /// <summary>Drops empty keys and non-finite numbers and keeps the last entry per key, as weapon slots do.</summary>
        internal UnitBaseSettings Clone() => new UnitBaseSettings
        {
            baseMod = baseMod,
            baseId = baseId,
            values = new WeaponSlotSettings { values = values ?? new List<WeaponSettingValue>() }.Clone().values,
            colors = (colors ?? new List<BaseColorValue>()).Where(color => color != null && !string.IsNullOrEmpty(color.key))
                .GroupBy(color => color.key).Select(group => group.Last().Clone()).ToList()
        };
    }

    /// <summary>Parallel arrays for JsonUtility, one entry per value and per colour.</summary>
    [Serializable]
    public sealed class SerializedUnitBaseSettings
    {
        public int version = 1;
        public int baseMod;
        public int baseId;
        public string[] keys;
        public float[] numbers;
        public string[] colorKeys;
        public int[] reds;
        public int[] blues;
        public bool[] teams;

        internal static SerializedUnitBaseSettings From(UnitBaseSettings data)
        {
            UnitBaseSettings clean = data.Clone();
            return new SerializedUnitBaseSettings
            {
                baseMod = clean.baseMod, baseId = clean.baseId,
                keys = clean.values.Select(value => value.key).ToArray(),
                numbers = clean.values.Select(value => value.number).ToArray(),
                colorKeys = clean.colors.Select(color => color.key).ToArray(),
                reds = clean.colors.Select(color => color.red).ToArray(),
                blues = clean.colors.Select(color => color.blue).ToArray(),
                teams = clean.colors.Select(color => color.team).ToArray()
            };
        }

        /// <summary>Ragged arrays are read up to the shortest; Clone then filters what was saved.</summary>
        internal UnitBaseSettings Restore()
        {
            UnitBaseSettings data = new UnitBaseSettings { baseMod = baseMod, baseId = baseId };
            for (int index = 0; index < Math.Min(keys?.Length ?? 0, numbers?.Length ?? 0); index++)
                data.values.Add(new WeaponSettingValue { key = keys[index], number = numbers[index] });
            int colorCount = Math.Min(colorKeys?.Length ?? 0, Math.Min(reds?.Length ?? 0, Math.Min(blues?.Length ?? 0, teams?.Length ?? 0)));
            for (int index = 0; index < colorCount; index++)
                data.colors.Add(new BaseColorValue { key = colorKeys[index], red = reds[index] & 0xFFFFFF, blue = blues[index] & 0xFFFFFF, team = teams[index] });
            return data.Clone();
        }
    }

    /// <summary>
    /// Effect values of a unit base applied to one live effect object ("b:&lt;path&gt;/&lt;member&gt;").
    /// Each Apply first restores the authored values taken from the original prefab.
    /// </summary>
    internal sealed class UnitBaseRuntimeState : MonoBehaviour
    {
        private List<WeaponParameter> _parameters;
        private List<WeaponSettingValue> _original;

        internal void Apply(UnitBaseSettings data, GameObject original)
        {
            if (_parameters == null)
            {
                _parameters = UnitWeaponCatalog.Scan(gameObject, "b", 0, false);
                var authored = UnitWeaponCatalog.Scan(original != null ? original : gameObject, "b", 0, false)
                    .GroupBy(parameter => parameter.Key).ToDictionary(group => group.Key, group => group.First().Value());
                _original = _parameters.Select(parameter => authored.TryGetValue(parameter.Key, out var value) ? value : parameter.Value()).ToList();
            }
            for (int index = 0; index < _parameters.Count; index++) _parameters[index].Apply(_original[index]);
            if (data?.values?.Count > 0)
                UnitWeaponRuntime.ApplyValues(_parameters, new WeaponSlotSettings { values = data.values }.Clone());
        }
    }

    internal static class UnitBaseStatCatalog
    {
        /// <summary>
        /// A renderer belongs to the body itself when no weapon, prop, nested unit or template holder
        /// lies between it and the root.
        /// </summary>
        internal static bool Owned(Transform root, Renderer renderer)
        {
            if (root == null || renderer == null) return false;
            for (Transform current = renderer.transform; current != null; current = current.parent)
            {
                if (current == root) return true;
                if (current.GetComponent<Weapon>() != null || current.GetComponent<CharacterItem>() != null || current.GetComponent<Unit>() != null ||
                    current.GetComponent<UnitBaseTemplateMarker>() != null || current.GetComponent<AbilityTemplateMarker>() != null) return false;
            }
            return false;
        }
    }

    /// <summary>
    /// The creator's extra stats (balance, arm movement) in this mod's own form, the top-level field
    /// "betterTracingStats" of the unit JSON (UnitJsonKey.Stats); without StayCombatFix it replaces the
    /// extended-save entry. Units at the native 1 and 1 save no field.
    /// </summary>
    internal static class StandaloneUnitData
    {
        internal const string JsonKey = "betterTracingStats";

        [Serializable]
        public sealed class SerializedStandaloneStats
        {
            public int version = 1;
            public float balance = 1f;
            public float armMovement = 1f;
        }

        internal static bool HasModern(SerializedUnitBlueprint serialized) => UnitJsonKey.Stats.Has(serialized);

        /// <summary>StayCombatFix's extended save carries balance but not arm movement, so an edited arm movement always writes the field.</summary>
        internal static object Capture(UnitBlueprint unit) =>
            unit.ArmLimitMultiplier == 1f && (!StandaloneCreatorStats.Standalone || unit.balanceMultiplier == 1f) ? null
                : new SerializedStandaloneStats { balance = unit.balanceMultiplier, armMovement = unit.ArmLimitMultiplier };

        internal static void Restore(UnitBlueprint unit, object value)
        {
            if (!(value is SerializedStandaloneStats stats) || stats.version != 1) return;
            if (FormationMember.Finite(stats.balance)) unit.balanceMultiplier = stats.balance;
            if (FormationMember.Finite(stats.armMovement)) unit.ArmLimitMultiplier = stats.armMovement;
        }
    }

    /// <summary>
    /// The creator's extra stats when StayCombatFix is absent: the chosen balance is kept per
    /// blueprint, since no extended save carries it.
    /// </summary>
    internal static class StandaloneCreatorStats
    {
        private static readonly ConditionalWeakTable<UnitBlueprint, StandaloneUnitData.SerializedStandaloneStats> Blueprints =
            new ConditionalWeakTable<UnitBlueprint, StandaloneUnitData.SerializedStandaloneStats>();

        internal static bool Standalone => HarmonyLib.AccessTools.TypeByName("StayCombatFix.UnitMarker") == null;

        /// <summary>
        /// The creator's own stats are added without a value; before the next use each one starts
        /// at its default instead of zero.
        /// </summary>
        internal static void Ensure(UnitEditorManager manager)
        {
            foreach (UnitEditorManager.StatsWrapper stat in manager?.Stats ?? Array.Empty<UnitEditorManager.StatsWrapper>())
                if (stat != null && (stat.unitStat == UnitCreatorArmMovementStatSupport.ArmMovementStat || stat.unitStat == UnitCreatorArmMovementStatSupport.BalanceStat)
                    && !(manager.GetStatValue(stat.unitStat) >= stat.minValue)) stat.Initialize();
        }

        internal static void Write(UnitEditorManager manager, UnitBlueprint blueprint)
        {
            if (blueprint == null || !Standalone) return;
            Blueprints.Remove(blueprint);
            Blueprints.Add(blueprint, new StandaloneUnitData.SerializedStandaloneStats { balance = blueprint.balanceMultiplier });
        }

        internal static void Load(UnitEditorManager manager, UnitBlueprint blueprint)
        {
            if (manager == null || blueprint == null || !Blueprints.TryGetValue(blueprint, out var stats)) return;
            manager.SetStatValue(UnitCreatorArmMovementStatSupport.BalanceStat, stats.balance);
        }

        /// <summary>The native cells label themselves; returning false leaves the labels to the caller.</summary>
        internal static bool Label(UnitEditorStatCell cell, UnitEditorManager.StatsWrapper stat) => false;
    }
}
