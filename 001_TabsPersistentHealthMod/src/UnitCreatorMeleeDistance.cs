/*
 * Adds a melee-distance movement type to the unit editor and wires Harmony patches so it and the
 * two extra stats are injected, saved and reloaded. The editor's movement component list and its
 * MovementTypes array are kept index-aligned, with the marker component at the same index as its
 * display wrapper. When UnitAPI.InitializeECSUnit runs, PrepareUnitForEcs temporarily replaces
 * each marker in the blueprint's movement list with a KeepPreferredDistance. The postfix, or the
 * finalizer on an exception, then puts the originals back from the saved
 * MeleeDistanceEcsSwapState. The remaining patches forward editor lifecycle, stat cell, save and
 * load events to UnitCreatorArmMovementStatSupport.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.UnitEditor;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitCreatorMeleeDistanceMovementSupport
    {
        internal const string DisplayName = "Melee distance";
        /// <summary>
        /// Reflection handle to the unit page's private selectedMovementTypeName label.
        /// </summary>
        private static readonly FieldInfo SelectedMovementTypeNameField =
            AccessTools.Field(typeof(UnitEditorUnitPage), "selectedMovementTypeName");

        internal static void EnsureMovementTypeInjected(UnitEditorManager manager)
        {
            if (manager?.MovementTypesComponents == null || manager.MovementTypes == null)
                return;

            var components = manager.MovementTypesComponents;
            var movementTypes = System.Linq.Enumerable.ToList(manager.MovementTypes);
            // Index i of the component list and index i of the wrapper array describe the same
            // movement type, so a missing marker is appended to both together.
            int markerIndex = components.FindIndex(MeleeDistanceRules.IsMarker);
            if (markerIndex < 0)
            {
                components.Add(new MeleeDistanceMovement());
                movementTypes.Add(new UnitEditorManager.MovementTypeWrapper
                {
                    DisplayName = DisplayName,
                });
                manager.MovementTypes = movementTypes.ToArray();
                return;
            }

            // A marker without a matching wrapper is left alone rather than indexing past the
            // array.
            if (markerIndex >= movementTypes.Count)
                return;
            // The marker slot is refilled with a new MeleeDistanceMovement on every call, whatever
            // instance was there.
            components[markerIndex] = new MeleeDistanceMovement();
            var movementType = movementTypes[markerIndex];
            if (movementType.DisplayName != DisplayName)
            {
                movementType.DisplayName = DisplayName;
                // The element is written back so the rename is kept whether the wrapper is a value
                // or a reference type.
                movementTypes[markerIndex] = movementType;
                manager.MovementTypes = movementTypes.ToArray();
            }
        }

        internal static void EnsureMovementTypeInjectedFromUi()
        {
            var manager = UnityEngine.Object.FindObjectOfType<UnitEditorManager>();
            if (manager != null)
                EnsureMovementTypeInjected(manager);
        }

        internal static void ConfigureMovementTypeLabel(
            UnitEditorUnitPage page,
            UnitEditorManager.MovementTypeWrapper movementType)
        {
            if (page == null)
                return;
            if (!(SelectedMovementTypeNameField?.GetValue(page) is LocalizeText label))
                return;

            // This type and Flee Distance show their display name with localization off; every
            // other type keeps localization on, with its display name as locale ID.
            bool managedSelection = movementType.DisplayName == DisplayName
                || movementType.DisplayName == "Flee Distance";
            if (label.Text != null)
                label.Text.richText = true;
            label.Localized = !managedSelection;
            label.LocaleID = movementType.DisplayName;
        }

        internal static bool UsesMeleeDistance(UnitBlueprint blueprint)
        {
            return MeleeDistanceRuntime.Uses(blueprint);
        }

        internal static MeleeDistanceEcsSwapState PrepareUnitForEcs(UnitAPI api)
        {
            // Returns null, changing nothing, when there is no Unit or the blueprint does not use
            // melee distance; the postfix and finalizer accept that null.
            var unit = api != null ? api.GetComponent<Unit>() : null;
            var blueprint = unit != null ? unit.unitBlueprint : null;
            if (!UsesMeleeDistance(blueprint))
                return null;

            ForceMeleeDistance(unit);
            // An existing enforcer is reused so repeated initialization does not stack components.
            var enforcer = unit.GetComponent<MeleeDistanceRangeEnforcer>()
                ?? unit.gameObject.AddComponent<MeleeDistanceRangeEnforcer>();
            enforcer.Initialize(unit);

            // Components is the blueprint's own list, so the swaps below change the blueprint
            // until RestoreMovementMarkers runs. For example [A, marker, B] becomes [A,
            // KeepPreferredDistance, B], with Indices [1] and the marker kept in
            // OriginalComponents.
            var state = new MeleeDistanceEcsSwapState { Components = blueprint.MovementComponents };
            for (int index = 0; index < state.Components.Count; index++)
            {
                if (!MeleeDistanceRules.IsMarker(state.Components[index]))
                    continue;
                state.Indices.Add(index);
                state.OriginalComponents.Add(state.Components[index]);
                state.Components[index] = new KeepPreferredDistance();
            }
            return state;
        }

        internal static void RestoreMovementMarkers(MeleeDistanceEcsSwapState state)
        {
            if (state?.Components == null)
                return;
            // Only pairs present in both lists are restored, and indices outside the current list
            // are skipped in case it changed size.
            int count = Math.Min(state.Indices.Count, state.OriginalComponents.Count);
            for (int index = 0; index < count; index++)
            {
                int markerIndex = state.Indices[index];
                if (markerIndex >= 0 && markerIndex < state.Components.Count)
                    state.Components[markerIndex] = state.OriginalComponents[index];
            }
        }

        internal static bool ForceMeleeDistance(Unit unit)
        {
            return MeleeDistanceRuntime.Force(unit);
        }

        internal static bool ForceMeleeDistance(Unit unit, float attackDistance)
        {
            return MeleeDistanceRuntime.Force(unit, attackDistance);
        }

        internal static float GetCombinedWeaponAttackDistance(
            Unit unit,
            WeaponHandler handler)
        {
            return MeleeDistanceRuntime.CombinedAttackRange(unit, handler);
        }
    }

    /// <summary>
    /// Carries the blueprint's movement list plus the replaced indices and components from the
    /// InitializeECSUnit prefix to its postfix or finalizer.
    /// </summary>
    internal sealed class MeleeDistanceEcsSwapState
    {
        internal List<IMovementComponent> Components;
        internal readonly List<int> Indices = new List<int>();
        internal readonly List<IMovementComponent> OriginalComponents =
            new List<IMovementComponent>();
    }

    /// <summary>
    /// Injects before Awake runs, ordered after patches registered under the listed Harmony ID.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), "Awake")]
    [HarmonyAfter("modder.staycombatfix")]
    internal static class UnitEditorManagerArmMovementAwakePatch
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Prefix(UnitEditorManager __instance)
        {
            UnitCreatorArmMovementStatSupport.EnsureStatsInjected(__instance);
            UnitCreatorMeleeDistanceMovementSupport.EnsureMovementTypeInjected(__instance);
        }
    }

    /// <summary>
    /// Start receives no manager, so it is found in the scene; both calls do nothing if none
    /// exists.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorUIManager), "Start")]
    [HarmonyAfter("modder.staycombatfix")]
    internal static class UnitEditorUiManagerArmMovementStartPatch
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Prefix()
        {
            UnitCreatorArmMovementStatSupport.EnsureStatsInjectedFromUi();
            UnitCreatorMeleeDistanceMovementSupport.EnsureMovementTypeInjectedFromUi();
        }
    }

    /// <summary>
    /// After the editor writes its stats into a blueprint, arm movement and balance are written
    /// too.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), "SetStats")]
    [HarmonyPatch(new[] { typeof(UnitBlueprint) })]
    internal static class UnitEditorManagerArmMovementSetStatsPatch
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Postfix(UnitEditorManager __instance, UnitBlueprint blueprint)
        {
            UnitCreatorArmMovementStatSupport.WriteArmMovementToBlueprint(__instance, blueprint);
        }
    }

    /// <summary>
    /// The prefix and postfix bracket LoadUnit so a SwitchUnitBase called inside it is treated as
    /// part of the load.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), "LoadUnit")]
    [HarmonyPatch(new[] { typeof(UnitBlueprint) })]
    internal static class UnitEditorManagerArmMovementLoadUnitPatch
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Prefix(UnitEditorManager __instance)
        {
            UnitCreatorArmMovementStatSupport.BeginLoading(__instance);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Postfix(UnitEditorManager __instance, UnitBlueprint blueprint)
        {
            UnitCreatorArmMovementStatSupport.FinishLoading(__instance, blueprint);
        }
    }

    /// <summary>
    /// Runs before the switch so the loaded blueprint's values reach the stats while a load is in
    /// progress.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), "SwitchUnitBase")]
    [HarmonyPatch(new[] { typeof(int) })]
    internal static class UnitEditorManagerArmMovementSwitchBasePatch
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Prefix(UnitEditorManager __instance)
        {
            UnitCreatorArmMovementStatSupport.PreserveArmMovementWhileSwitchingBase(__instance);
        }
    }

    [HarmonyPatch(typeof(UnitEditorStatCell), "Init")]
    [HarmonyPatch(new[] { typeof(UnitEditorManager.StatsWrapper) })]
    internal static class UnitEditorArmMovementStatCellInitPatch
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Postfix(
            UnitEditorStatCell __instance,
            UnitEditorManager.StatsWrapper stat)
        {
            UnitCreatorArmMovementStatSupport.ConfigureArmMovementCell(__instance, stat);
        }
    }

    /// <summary>
    /// Runs after the page sets its movement-type label and overrides localization for the managed
    /// types.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorUnitPage), "UpdateMovementType")]
    [HarmonyPatch(new[] { typeof(UnitEditorManager.MovementTypeWrapper) })]
    internal static class UnitEditorMeleeDistanceLabelPatch
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Postfix(
            UnitEditorUnitPage __instance,
            UnitEditorManager.MovementTypeWrapper movementTypeWrapper)
        {
            UnitCreatorMeleeDistanceMovementSupport.ConfigureMovementTypeLabel(
                __instance, movementTypeWrapper);
        }
    }

    /// <summary>
    /// Harmony hands __state from the prefix to the postfix and finalizer; the postfix is skipped
    /// when InitializeECSUnit throws, so the finalizer restores in that case.
    /// </summary>
    [HarmonyPatch(typeof(UnitAPI), "InitializeECSUnit")]
    internal static class UnitApiMeleeDistanceInitializationPatch
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Prefix(UnitAPI __instance, out MeleeDistanceEcsSwapState __state)
        {
            __state = UnitCreatorMeleeDistanceMovementSupport.PrepareUnitForEcs(__instance);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Postfix(MeleeDistanceEcsSwapState __state)
        {
            UnitCreatorMeleeDistanceMovementSupport.RestoreMovementMarkers(__state);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Exception Finalizer(
            Exception __exception,
            MeleeDistanceEcsSwapState __state)
        {
            if (__exception != null)
                UnitCreatorMeleeDistanceMovementSupport.RestoreMovementMarkers(__state);
            // Returning the exception unchanged lets it propagate after the markers are restored.
            return __exception;
        }
    }

    /// <summary>
    /// This postfix stores the balance that the ToJson prefix below writes into the extended save
    /// on the same thread.
    /// </summary>
    [HarmonyPatch(typeof(UnitBlueprint), "SerializedUnit")]
    [HarmonyPatch(new[] { typeof(Landfall.TABS.DatabaseID) })]
    internal static class UnitBlueprintBalanceSerializedUnitPatch
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Postfix(UnitBlueprint __instance)
        {
            UnitCreatorArmMovementStatSupport.CaptureSerializedBalance(__instance);
        }
    }

    /// <summary>
    /// Patches the general JsonUtility.ToJson(object, bool), so every call passes through; the
    /// support method filters by runtime type.
    /// </summary>
    [HarmonyPatch(typeof(UnityEngine.JsonUtility), "ToJson")]
    [HarmonyPatch(new[] { typeof(object), typeof(bool) })]
    internal static class JsonUtilityBalanceToJsonPatch
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Prefix(object obj)
        {
            UnitCreatorArmMovementStatSupport.AddBalanceToExtendedSave(obj);
        }
    }

    [HarmonyPatch(typeof(UnitBlueprint), "DeserializedUnit")]
    [HarmonyPatch(new[]
    {
        typeof(SerializedUnitBlueprint),
        typeof(DM.AssetLoader),
        typeof(DM.LandfallContentDatabase),
    })]
    internal static class UnitBlueprintBalanceDeserializedUnitPatch
    {
        // First priority renames legacy movement type names before other prefixes on
        // DeserializedUnit see them.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(SerializedUnitBlueprint data)
        {
            UnitCreatorArmMovementStatSupport.MigrateLegacyMovementTypeNames(data);
        }

        // Balance is restored onto the blueprint the original method built.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Postfix(SerializedUnitBlueprint data, UnitBlueprint __result)
        {
            UnitCreatorArmMovementStatSupport.RestoreBalanceFromExtendedSave(data, __result);
        }
    }
}
