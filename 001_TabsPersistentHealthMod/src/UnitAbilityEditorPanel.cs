using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// The equipped ability's Stats tab: a step button each way per number or choice of the ability's
    /// settings, a switch per toggle, and for the spawner's unit a button that opens the native unit
    /// list. An edit writes the ability's slot of the editor's settings, clamped to the setting's range.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorEquipedClothing), nameof(UnitEditorEquipedClothing.Setup))]
    internal static class UnitAbilityEditorPanel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitEditorEquipedClothing __instance, UnitEditorManager.EquipedWrapper equiped)
        {
            UnitEditorManager manager = Object.FindObjectOfType<UnitEditorManager>();
            Transform stats = __instance.transform.Find("Stats");
            int slot = manager == null ? -1 : UnitAbilityRuntime.Equipped(manager).IndexOf(equiped as UnitEditorManager.EquipedSpecialAbility);
            if (slot < 0 || stats == null || equiped.prop == null) return;
            foreach (WeaponParameter parameter in UnitAbilityCatalog.Build(equiped.prop.gameObject))
            {
                WeaponParameter row = parameter;
                float step = row.Kind == WeaponValueKind.Choice ? 1f : row.Step;
                if (row.UnitChoice)
                    FleeDistanceEditorPanel.Button(stats, row.Label, () => SpawnerAbilityEditor.Begin(manager, slot, manager.UIManager.CurrentPage));
                else if (row.Kind == WeaponValueKind.Toggle)
                    FleeDistanceEditorPanel.Button(stats, row.Label, () => Write(manager, slot, row, Value(manager, slot, row) >= .5f ? 0f : 1f));
                else if (row.Kind != WeaponValueKind.Text)
                {
                    FleeDistanceEditorPanel.Button(stats, row.Label + " +", () => Write(manager, slot, row, Value(manager, slot, row) + step));
                    FleeDistanceEditorPanel.Button(stats, row.Label + " -", () => Write(manager, slot, row, Value(manager, slot, row) - step));
                }
            }
        }

        /// <summary>The slot's value of the setting, else the value the ability shows.</summary>
        private static float Value(UnitEditorManager manager, int slot, WeaponParameter row)
        {
            WeaponSettingValue value = UnitAbilityData.ForEditor(manager).At(slot, UnitAbilityData.Id(UnitAbilityRuntime.Equipped(manager)[slot].prop.gameObject))?.values.FindLast(entry => entry?.key == row.Key);
            return value?.number ?? row.Read?.Invoke() ?? 0f;
        }

        /// <summary>A merged setting writes every key it stands for.</summary>
        private static void Write(UnitEditorManager manager, int slot, WeaponParameter row, float number)
        {
            SpawnerAbilityData.EnsureEquippedState(manager);
            WeaponSlotSettings settings = UnitAbilityData.ForEditor(manager).slots[slot];
            foreach (string key in row.LinkedKeys ?? new[] { row.Key })
            {
                settings.values.RemoveAll(value => value?.key == key);
                settings.values.Add(new WeaponSettingValue { key = key, number = Mathf.Clamp(number, row.Min, row.Max) });
            }
        }
    }
}
