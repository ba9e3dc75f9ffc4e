/*
 * Harmony patches that hook the spawner ability into the native unit editor and into blueprint
 * persistence. Three postfixes relabel spawner entries as "Spawner" in the ability list, the
 * equipped list and the equipped details panel. Prefixes on rider selection, Back, ShowRiders and
 * NavigateToPage hand control to SpawnerAbilityEditor so a pending unit choice is applied or
 * cancelled. The remaining patches pass blueprints to SpawnerAbilityData at equip, build, load,
 * serialize, JSON write, deserialize and SetValues copy, so the spawner settings travel with the
 * unit.
 */
using System;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using DM;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod;

/// <summary>
/// The postfix runs after native Initialize, so for spawner items it overwrites the label setup
/// that Initialize applied. Other items, and cells without nameText, keep the native result.
/// </summary>
[HarmonyPatch(typeof(UnitEditorAbilityCell), "Initialize")]
internal static class SpawnerAbilityCellLabelPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(UnitEditorAbilityCell __instance, CharacterItem item)
    {
        if (!SpawnerAbilityRegistry.IsSpawner(item) || __instance?.nameText == null)
            return;
        // Localization is switched off before LocaleID is set. Rich text is enabled only when the
        // underlying text component exists.
        __instance.nameText.Localized = false;
        if (__instance.nameText.Text != null)
            __instance.nameText.Text.richText = true;
        __instance.nameText.LocaleID = "Spawner";
    }
}

/// <summary>
/// This is the same relabel for equipped cells. The item to check is wrapper.prop, so a null
/// wrapper returns first.
/// </summary>
[HarmonyPatch(typeof(UnitEditorEquipedAbilityCell), "Initialize")]
internal static class SpawnerEquippedAbilityCellLabelPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(UnitEditorEquipedAbilityCell __instance, UnitEditorManager.EquipedSpecialAbility wrapper)
    {
        if (wrapper == null || !SpawnerAbilityRegistry.IsSpawner(wrapper.prop) || __instance?.nameText == null)
            return;
        __instance.nameText.Localized = false;
        if (__instance.nameText.Text != null)
            __instance.nameText.Text.richText = true;
        __instance.nameText.LocaleID = "Spawner";
    }
}

/// <summary>
/// The details panel keeps its name label in a non-public ItemName field, so the patch reaches it
/// through reflection.
/// </summary>
[HarmonyPatch(typeof(UnitEditorEquipedClothing), "Setup")]
internal static class SpawnerEquippedAbilityDetailsLabelPatch
{
    /// <summary>
    /// AccessTools.Field gives null if the field is absent. The null-conditional GetValue then
    /// yields null, and the postfix returns without changing anything.
    /// </summary>
    static readonly FieldInfo ItemNameField = AccessTools.Field(typeof(UnitEditorEquipedClothing), "ItemName");

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(UnitEditorEquipedClothing __instance, UnitEditorManager.EquipedWrapper equiped)
    {
        // Only special-ability wrappers can be spawners. For other equipped kinds the `as` cast
        // gives null and the postfix returns.
        var ability = equiped as UnitEditorManager.EquipedSpecialAbility;
        if (ability == null || !SpawnerAbilityRegistry.IsSpawner(ability.prop))
            return;
        LocalizeText itemName = ItemNameField?.GetValue(__instance) as LocalizeText;
        if (itemName == null)
            return;
        itemName.Localized = false;
        if (itemName.Text != null)
            itemName.Text.richText = true;
        itemName.LocaleID = "Spawner";
    }
}

/// <summary>
/// These small adapters keep the native unit-selection screen as the only place where the summoned unit is chosen
/// and preserve it across editor returns, native forward/back navigation, serialization, and cloning.
/// </summary>
[HarmonyPatch(typeof(UnitEditorRiderSelectCell), "SelectUnit")]
internal static class SpawnerRiderCellSelectionPatch
{
    /// <summary>
    /// A Harmony prefix that returns false skips the original method. Native SelectUnit therefore
    /// runs only when TrySelect reports that it did not handle the click.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool Prefix(UnitEditorRiderSelectCell __instance) => !SpawnerAbilityEditor.TrySelect(__instance);
}

/// <summary>
/// Native Back is skipped only when CancelAndReturn returns true. Otherwise normal back navigation
/// proceeds.
/// </summary>
[HarmonyPatch(typeof(UnitEditorListSelectScreen), "Back")]
internal static class SpawnerListBackPatch
{
    // Returning to the staff browser from a spawner request must come all the way out to its update
    // queue instead of requesting the rider list we are about to reopen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool Prefix() => !SpawnerAbilityEditor.CancelAndReturn();
}

[HarmonyPatch(typeof(UnitEditorUIManager), nameof(UnitEditorUIManager.ShowRiders))]
internal static class SpawnerNativeRiderOpenPatch
{
    // Only the Add-unit action marks the list as a spawner request. A staff RIDER SELECTION button
    // opens the same list and may legitimately enter rider mode.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Prefix() => SpawnerAbilityEditor.CancelIfOpen();
}

/// <summary>
/// The target page name is forwarded, so SpawnerAbilityEditor can decide whether this navigation
/// leaves the spawner request.
/// </summary>
[HarmonyPatch(typeof(UnitEditorUIManager), "NavigateToPage")]
internal static class SpawnerNavigateAwayPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Prefix(string pageName) => SpawnerAbilityEditor.CancelWhenNavigatingAway(pageName);
}

/// <summary>
/// The postfix runs after the native equip completes. Only spawner abilities trigger
/// EnsureEquippedState on the editor manager.
/// </summary>
[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.EquipNewAbility))]
internal static class SpawnerEquipStatePatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(UnitEditorManager __instance, CharacterItem ability)
    {
        if (SpawnerAbilityRegistry.IsSpawner(ability))
            SpawnerAbilityData.EnsureEquippedState(__instance);
    }
}

/// <summary>
/// The blueprint the editor has just built is captured together with the manager that built it.
/// </summary>
[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.GetBlueprint))]
internal static class SpawnerEditorBlueprintPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(UnitEditorManager __instance, UnitBlueprint __result)
        => SpawnerAbilityData.CaptureEditorBlueprint(__instance, __result);
}

/// <summary>
/// Only the single-blueprint overload of LoadUnit is patched. Settings are restored after the
/// native load has filled the editor.
/// </summary>
[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.LoadUnit), new Type[] { typeof(UnitBlueprint) })]
internal static class SpawnerLoadEditorBlueprintPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(UnitEditorManager __instance, UnitBlueprint blueprint)
        => SpawnerAbilityData.RestoreEditorBlueprint(__instance, blueprint);
}

/// <summary>
/// Capture runs on the source blueprint (__instance), not on the serialized result.
/// </summary>
[HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SerializedUnit), new Type[] { typeof(DatabaseID) })]
internal static class SpawnerSerializedUnitPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(UnitBlueprint __instance) => SpawnerAbilityData.CaptureForSerialization(__instance);
}

/// <summary>
/// This prefix runs before ToJson reads obj, for every call of this overload and for objects of any
/// type. AddToExtendedSave is therefore handed unrelated objects as well.
/// </summary>
[HarmonyPatch(typeof(UnityEngine.JsonUtility), nameof(UnityEngine.JsonUtility.ToJson), new Type[] { typeof(object), typeof(bool) })]
internal static class SpawnerExtendedJsonPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Prefix(object obj) => SpawnerAbilityData.AddToExtendedSave(obj);
}

/// <summary>
/// Settings are restored from the serialized data onto the blueprint that native deserialization
/// returned.
/// </summary>
[HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.DeserializedUnit), new Type[] { typeof(SerializedUnitBlueprint), typeof(AssetLoader), typeof(LandfallContentDatabase) })]
internal static class SpawnerDeserializedUnitPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(SerializedUnitBlueprint data, UnitBlueprint __result)
        => SpawnerAbilityData.RestoreFromExtendedSave(data, __result);
}

/// <summary>
/// Copy takes the destination first and the source second, matching the order used when the spawner
/// behaviour clones a summon blueprint. As a postfix, it runs after the native values have been
/// copied.
/// </summary>
[HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SetValues), new Type[] { typeof(UnitBlueprint) })]
internal static class SpawnerBlueprintCopyPatch
{
    // Cloning is one of native TABS' guaranteed copy paths; this preserves settings even if an
    // edit reloads a unit directly from a clone rather than from serialization.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(UnitBlueprint __instance, UnitBlueprint blueprint)
        => SpawnerAbilityData.Copy(__instance, blueprint);
}
