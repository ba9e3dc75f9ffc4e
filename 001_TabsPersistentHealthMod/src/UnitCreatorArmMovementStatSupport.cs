/*
 * Adds two extra stats, arm movement and balance, to the unit editor's stat list and moves their
 * values between the editor and a UnitBlueprint. On save the stats are read into
 * ArmLimitMultiplier and balanceMultiplier. On load, or on a base switch during a load, those
 * values are written back into the stats. Every value passes through the Normalize helpers, so
 * non-finite or non-positive input becomes 1 and the rest is clamped to 0.1–100. Balance also
 * travels through an extended save: CaptureSerializedBalance stores a pending value,
 * AddBalanceToExtendedSave writes it as a string entry during JSON serialization, and
 * RestoreBalanceFromExtendedSave reads it back after deserialization.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitCreatorArmMovementStatSupport
    {
        /// <summary>
        /// Both identifiers are cast from integers, so they are matched by value against each
        /// wrapper's unitStat in the injection, cell and sync code.
        /// </summary>
        internal static readonly UnitEditorManager.StatsWrapper.UnitStat ArmMovementStat = (UnitEditorManager.StatsWrapper.UnitStat)10;
        internal static readonly UnitEditorManager.StatsWrapper.UnitStat BalanceStat = (UnitEditorManager.StatsWrapper.UnitStat)11;
        private const string ArmMovementName = "Arm Movement";
        private const string ArmMovementDescription = "HOW FAR THE UNIT'S ARMS CAN ROTATE AT THEIR JOINTS.";
        private const string BalanceName = "Balance";
        private const string BalanceDescription = "HOW WELL THE UNIT CAN KEEP ITS BALANCE.";
        /// <summary>
        /// The pending balance is saved under this key, but on restore any name ending in the same
        /// suffix is accepted.
        /// </summary>
        private const string BalanceSaveKey = "BetterTracing.BalanceMultiplier";
        private const float MinimumArmMovement = 0.1f;
        private const float MaximumArmMovement = 100f;
        private const float MinimumBalance = 0.1f;
        private const float MaximumBalance = 100f;
        private static readonly System.Reflection.FieldInfo LoadedUnitField =
            AccessTools.Field(typeof(UnitEditorManager), "loadedUnit");
        /// <summary>
        /// True only between the LoadUnit prefix and postfix; PreserveArmMovementWhileSwitchingBase
        /// does nothing outside that window.
        /// </summary>
        private static bool _isLoadingUnit;
        /// <summary>
        /// Set by CaptureSerializedBalance and consumed by AddBalanceToExtendedSave; being
        /// per-thread, both calls must happen on the same thread for the value to pass between
        /// them.
        /// </summary>
        [ThreadStatic] private static float? _pendingSerializedBalance;

        internal static void EnsureStatsInjected(UnitEditorManager manager)
        {
            if (manager == null || manager.Stats == null)
                return;

            StandaloneCreatorStats.Ensure(manager);

            // The array is copied to a list and each stat is appended only when no entry with its
            // identifier exists, so repeated calls from Awake, Start and loading add each stat
            // once.
            var stats = System.Linq.Enumerable.ToList(manager.Stats);
            if (!System.Linq.Enumerable.Any(stats, stat => stat != null && stat.unitStat == ArmMovementStat))
            {
                stats.Add(new UnitEditorManager.StatsWrapper
                {
                    name = ArmMovementName,
                    description = ArmMovementDescription,
                    unitStat = ArmMovementStat,
                    defaultValue = 1f,
                    minValue = MinimumArmMovement,
                    maxValue = MaximumArmMovement,
                    statsMode = UnitEditorManager.StatMode.All,
                });
            }

            if (!System.Linq.Enumerable.Any(stats, stat => stat != null && stat.unitStat == BalanceStat))
            {
                stats.Add(new UnitEditorManager.StatsWrapper
                {
                    name = BalanceName,
                    description = BalanceDescription,
                    unitStat = BalanceStat,
                    defaultValue = 1f,
                    minValue = MinimumBalance,
                    maxValue = MaximumBalance,
                    statsMode = UnitEditorManager.StatMode.All,
                });
            }

            manager.Stats = stats.ToArray();
        }

        internal static void EnsureStatsInjectedFromUi()
        {
            var manager = UnityEngine.Object.FindObjectOfType<UnitEditorManager>();
            if (manager != null)
                EnsureStatsInjected(manager);
        }

        internal static void WriteArmMovementToBlueprint(
            UnitEditorManager manager,
            UnitBlueprint blueprint)
        {
            if (manager == null || blueprint == null)
                return;

            // Reads the editor's current values into the blueprint; for example a value of 250 is
            // stored as 100 and one of -3 as 1.
            blueprint.ArmLimitMultiplier = NormalizeArmMovement(
                manager.GetStatValue(ArmMovementStat));
            blueprint.balanceMultiplier = NormalizeBalance(
                manager.GetStatValue(BalanceStat));
            StandaloneCreatorStats.Write(manager, blueprint);
        }

        internal static void BeginLoading(UnitEditorManager manager)
        {
            // The flag is set before the original LoadUnit runs, so any base switch it triggers
            // resynchronises the stats from the loaded blueprint.
            _isLoadingUnit = true;
            EnsureStatsInjected(manager);
        }

        internal static void FinishLoading(UnitEditorManager manager, UnitBlueprint blueprint)
        {
            // Clearing the flag in finally keeps later base switches from being treated as part of
            // a load even if syncing throws.
            try
            {
                SyncAdditionalStatsFromBlueprint(manager, blueprint);
                manager?.UIManager?.UpdateStatUI();
            }
            finally
            {
                _isLoadingUnit = false;
            }
        }

        internal static void PreserveArmMovementWhileSwitchingBase(UnitEditorManager manager)
        {
            // Outside a load the user's current stat values are kept; during one, the values of
            // the blueprint in loadedUnit are pushed into the stats before the base changes.
            if (!_isLoadingUnit || manager == null)
                return;

            SyncAdditionalStatsFromBlueprint(
                manager,
                LoadedUnitField?.GetValue(manager) as UnitBlueprint);
        }

        internal static void ConfigureArmMovementCell(
            UnitEditorStatCell cell,
            UnitEditorManager.StatsWrapper stat)
        {
            // A true result from StandaloneCreatorStats.Label means that cell was handled there,
            // and the arm-movement and balance handling below is skipped.
            if (cell != null && stat != null && StandaloneCreatorStats.Label(cell, stat))
                return;
            if (cell == null || stat == null
                || (stat.unitStat != ArmMovementStat && stat.unitStat != BalanceStat))
                return;

            bool isArmMovement = stat.unitStat == ArmMovementStat;
            // The range is written again on each cell init, restoring 0.1–100 for these two stats.
            stat.minValue = isArmMovement ? MinimumArmMovement : MinimumBalance;
            stat.maxValue = isArmMovement ? MaximumArmMovement : MaximumBalance;

            if (cell.m_NameText != null)
            {
                if (cell.m_NameText.Text != null)
                    cell.m_NameText.Text.richText = true;
                // Localization is turned off and the literal name is placed in LocaleID instead of
                // a locale key.
                cell.m_NameText.Localized = false;
                cell.m_NameText.LocaleID = isArmMovement ? ArmMovementName : BalanceName;
            }

            if (cell.m_DescriptionText != null)
            {
                cell.m_DescriptionText.Localized = false;
                cell.m_DescriptionText.LocaleID = isArmMovement
                    ? ArmMovementDescription
                    : BalanceDescription;
            }
        }

        internal static void CaptureSerializedBalance(UnitBlueprint blueprint)
        {
            // Stores the normalized balance for the next matching ToJson call; a null blueprint
            // clears any pending value.
            _pendingSerializedBalance = blueprint == null
                ? (float?)null
                : NormalizeBalance(blueprint.balanceMultiplier);
        }

        internal static void AddBalanceToExtendedSave(object serializedUnit)
        {
            // Every ToJson call reaches here; other types, or calls with nothing pending, return
            // before the finally, so the pending value survives until a matching object is
            // serialized.
            if (_pendingSerializedBalance == null || serializedUnit == null
                || serializedUnit.GetType().FullName
                    != "StayCombatFix.UnitMarker.ExtraSerializedUnit")
                return;
            try
            {
                // AddData(string, string) is looked up on the runtime type; if it is absent
                // nothing is written, yet the pending value is still cleared.
                var add = AccessTools.Method(serializedUnit.GetType(), "AddData",
                    new[] { typeof(string), typeof(string) });
                add?.Invoke(serializedUnit, new object[]
                {
                    BalanceSaveKey,
                    _pendingSerializedBalance.Value.ToString(
                        "R", System.Globalization.CultureInfo.InvariantCulture),
                });
            }
            finally
            {
                _pendingSerializedBalance = null;
            }
        }

        internal static void RestoreBalanceFromExtendedSave(
            SerializedUnitBlueprint serializedUnit,
            UnitBlueprint blueprint)
        {
            // Skipped when StandaloneUnitData.HasModern returns true or the serialized object is
            // not of the extended type.
            if (serializedUnit == null || blueprint == null
                || StandaloneUnitData.HasModern(serializedUnit)
                || serializedUnit.GetType().FullName
                    != "StayCombatFix.UnitMarker.ExtraSerializedUnit")
                return;

            var namesField = AccessTools.Field(
                serializedUnit.GetType(), "extraFieldNames");
            var valuesField = AccessTools.Field(
                serializedUnit.GetType(), "extraFieldValues");
            if (!(namesField?.GetValue(serializedUnit) is System.Collections.Generic.IList<string> names)
                || !(valuesField?.GetValue(serializedUnit)
                    is System.Collections.Generic.IList<string> values))
                return;

            // Scans backwards over the shared length so the last matching entry wins; names
            // [A.BalanceMultiplier, B.BalanceMultiplier] with values [2, 3] give 3. Unparsable
            // values are skipped, and with no match the blueprint keeps its value.
            for (int index = Math.Min(names.Count, values.Count) - 1; index >= 0; index--)
            {
                if (names[index]?.EndsWith(".BalanceMultiplier", StringComparison.Ordinal) == true
                    && float.TryParse(
                        values[index],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out float balance))
                {
                    blueprint.balanceMultiplier = NormalizeBalance(balance);
                    return;
                }
            }
        }

        internal static void MigrateLegacyMovementTypeNames(SerializedUnitBlueprint serializedUnit)
        {
            if (serializedUnit?.m_movementTypes == null)
                return;

            for (int index = 0; index < serializedUnit.m_movementTypes.Length; index++)
                serializedUnit.m_movementTypes[index] =
                    ExtraStatsCompatibility.MovementTypeName(
                        serializedUnit.m_movementTypes[index]);
        }

        private static void SyncAdditionalStatsFromBlueprint(
            UnitEditorManager manager,
            UnitBlueprint blueprint)
        {
            if (manager == null || blueprint == null)
                return;

            EnsureStatsInjected(manager);
            manager.SetStatValue(
                ArmMovementStat,
                NormalizeArmMovement(blueprint.ArmLimitMultiplier));
            manager.SetStatValue(
                BalanceStat,
                NormalizeBalance(blueprint.balanceMultiplier));
            StandaloneCreatorStats.Load(manager, blueprint);
        }

        private static float NormalizeArmMovement(float armMovement)
        {
            // Non-finite or non-positive input falls back to 1; anything else is clamped, so 0.05
            // becomes 0.1 and 250 becomes 100.
            return float.IsNaN(armMovement) || float.IsInfinity(armMovement) || armMovement <= 0f
                ? 1f
                : Mathf.Clamp(armMovement, MinimumArmMovement, MaximumArmMovement);
        }

        private static float NormalizeBalance(float balance)
        {
            return float.IsNaN(balance) || float.IsInfinity(balance) || balance <= 0f
                ? 1f
                : Mathf.Clamp(balance, MinimumBalance, MaximumBalance);
        }
    }
}
