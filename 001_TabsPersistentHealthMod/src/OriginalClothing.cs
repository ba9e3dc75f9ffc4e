/*
 * In the unit editor, routes prop and weapon data through UnitDefaultsData.ClonePropData before
 * EquipNewProp and SpawnWeapon receive it. Afterwards it fills the data's per-slot color and
 * team-color arrays from the spawned item's defaults. The blueprint returned by GetBlueprint has
 * its weapon and prop entries passed through the same call.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class OriginalClothingColorData
    {
        internal static PropItemData PrivateCopy(PropItemData data)
        {
            return UnitDefaultsData.ClonePropData(data);
        }

        /// <summary>
        /// Resizes both arrays to the renderer slot count: saved entries past that count are
        /// dropped, and missing slots take the renderer's default palette index and team flag.
        /// </summary>
        internal static void Complete(PropItemData data,
            CharacterItem.RendererMaterialWrapper[] defaults)
        {
            if (data == null || defaults == null) return;

            var colors = data.m_colors ?? Array.Empty<int>();
            var teams = data.m_isTeamColor ?? Array.Empty<bool>();
            var finalColors = new int[defaults.Length];
            var finalTeams = new bool[defaults.Length];
            for (var slot = 0; slot < defaults.Length; slot++)
            {
                // A null wrapper counts as palette -1 with no team color.
                var defaultColor = defaults[slot]?.m_paletteIndex ?? -1;
                var defaultTeam = defaults[slot]?.m_hasTeamColor ?? false;
                var saved = slot < colors.Length;
                finalColors[slot] = saved ? colors[slot] : defaultColor;
                // A saved color without a saved team flag keeps team color only if it equals the
                // default. With default palettes [2,7,7], team flags [true,false,true], saved
                // colors [5] and no saved flags, the result is colors [5,7,7] and flags
                // [false,false,true].
                finalTeams[slot] = saved && slot < teams.Length ? teams[slot] : defaultTeam && finalColors[slot] == defaultColor;
            }
            data.m_colors = finalColors;
            data.m_isTeamColor = finalTeams;
        }

        internal static void DetachSnapshot(UnitBlueprint blueprint)
        {
            if (blueprint == null) return;

            blueprint.RightWeaponData = PrivateCopy(blueprint.RightWeaponData);
            blueprint.LeftWeaponData = PrivateCopy(blueprint.LeftWeaponData);
            if (blueprint?.m_propData != null)
            {
                // Replaces the prop array with a new array holding each entry passed through
                // PrivateCopy.
                blueprint.m_propData = blueprint.m_propData.Select(PrivateCopy).ToArray();
            }
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.EquipNewProp),
        new[] { typeof(CharacterItem), typeof(PropItemData) })]
    internal static class OriginalClothingEquipPatch
    {
        // Reflection handle to the editor's private equipedClothes list, read after equipping.
        private static readonly System.Reflection.FieldInfo Clothes =
            typeof(UnitEditorManager)
                .GetField("equipedClothes", AccessTools.all);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Prefix(ref PropItemData propData)
        {
            propData = OriginalClothingColorData.PrivateCopy(propData);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitEditorManager __instance, PropItemData propData)
        {
            var clothes = Clothes.GetValue(__instance) as System.Collections.Generic.List<UnitEditorManager.EquipedClothingWrapper>;
            // Takes the latest clothing wrapper holding this propData; if none matches, Complete
            // gets null defaults and returns without changes.
            var wrapper = clothes?.LastOrDefault(candidate => candidate.propData == propData);
            OriginalClothingColorData.Complete(propData, wrapper?.spawnedProp?.DefaultColors);
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.GetBlueprint))]
    internal static class OriginalClothingSnapshotPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitBlueprint __result)
        {
            OriginalClothingColorData.DetachSnapshot(__result);
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.SpawnWeapon),
        new[] { typeof(CharacterItem), typeof(bool), typeof(PropItemData) })]
    internal static class OriginalWeaponEquipPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Prefix(ref PropItemData propData)
        {
            propData = OriginalClothingColorData.PrivateCopy(propData);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitEditorManager __instance, bool isRightHand,
            PropItemData propData)
        {
            // Nothing is completed unless the hand's equipped weapon wrapper holds the same
            // propData that was passed in.
            var wrapper = __instance.GetEquipedWeapon(isRightHand);
            if (wrapper == null || wrapper.propData != propData) return;
            WeaponModelColors.CompleteRecord(wrapper.spawnedProp, propData);
        }
    }
}
