using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// The creator's weapon settings panel: "Weapon settings Right" or "Left" lists the settings of
    /// the weapon that hand holds now and of its projectile, a step button each way per number, a
    /// button per switch and per choice. An edit is a draft of the hand's settings; with the same
    /// weapon in both hands it is saved to both.
    /// </summary>
    internal static class UnitWeaponEditorPanel
    {
        internal static void Build(Transform panel, UnitEditorManager manager)
        {
            FleeDistanceEditorPanel.Button(panel, "Weapon settings Right", () => Rows(manager, panel, true));
            FleeDistanceEditorPanel.Button(panel, "Weapon settings Left", () => Rows(manager, panel, false));
        }

        /// <summary>Replaces the rows shown with those of the weapon and projectile the hand holds.</summary>
        private static void Rows(UnitEditorManager manager, Transform panel, bool right)
        {
            if (panel.Find("Rows") is Transform old)
            {
                old.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(old.gameObject);
            }
            UnitEditorManager.EquipedWeaponWrapper held = manager.GetEquipedWeapon(right);
            GameObject asset = held?.prop?.gameObject;
            if (asset == null) return;
            GameObject projectile = WeaponShotAssets.Resolve(asset, manager.GetProjectile(held)?.gameObject);
            var rows = new GameObject("Rows", typeof(RectTransform)).transform;
            rows.SetParent(panel, false);
            // The rows read the assets, never write them: the authored values are the defaults.
            List<WeaponParameter> parameters = UnitWeaponCatalog.Build(asset, projectile);
            Dictionary<string, WeaponSettingValue> defaults = parameters.ToDictionary(parameter => parameter.Key, parameter => parameter.Value());
            string hand = right ? "Right " : "Left ";
            foreach (WeaponParameter parameter in parameters)
            {
                WeaponParameter row = parameter;
                void Button(string name, Func<float, float> change) =>
                    FleeDistanceEditorPanel.Button(rows, hand + row.Label + name, () => Edit(manager, right, asset, projectile, row, defaults, change));
                if (row.Kind == WeaponValueKind.Number)
                {
                    Button(" +", value => value + row.Step);
                    Button(" -", value => value - row.Step);
                }
                else if (row.Kind is WeaponValueKind.Bool or WeaponValueKind.Toggle)
                    Button("", value => value != 0f ? 0f : 1f);
                else if (row.Kind == WeaponValueKind.Choice)
                    for (int choice = 0; choice < row.Choices.Length; choice++)
                    {
                        int index = choice;
                        Button(" " + row.Choices[index], _ => index);
                    }
            }
        }

        private static void Edit(UnitEditorManager manager, bool right, GameObject asset, GameObject projectile, WeaponParameter row,
            IReadOnlyDictionary<string, WeaponSettingValue> defaults, Func<float, float> change)
        {
            // Rows of a weapon the hand no longer holds are outdated.
            if (manager.GetEquipedWeapon(right)?.prop?.gameObject != asset) return;
            UnitWeaponSettings data = UnitWeaponData.ForEditor(manager);
            WeaponSlotSettings slot = right ? data.right : data.left;
            Landfall.TABS.DatabaseID weapon = UnitWeaponData.Id(asset), shot = UnitWeaponData.Id(projectile);
            WeaponSlotSettings draft = slot != null && slot.Matches(weapon) && slot.MatchesProjectile(shot) ? slot.Clone()
                : new WeaponSlotSettings { weaponMod = weapon.m_modID, weaponId = weapon.m_ID, projectileMod = shot.m_modID, projectileId = shot.m_ID };
            float wanted = change(draft.values.Find(value => value.key == row.Key)?.number ?? defaults[row.Key].number);
            // A number outside the row's range is clamped to it.
            if (!row.TryNumber(wanted.ToString("R", CultureInfo.InvariantCulture), out float number))
                number = Mathf.Clamp(wanted, row.Min, row.Max);
            // As with the magazine's companions, a value equal to the default is not stored.
            draft.values.RemoveAll(value => value.key == row.Key);
            if (number != defaults[row.Key].number) draft.values.Add(new WeaponSettingValue { key = row.Key, number = number });
            WeaponMagazineRules.Apply(draft, defaults, row.Key, number);
            if (UnitWeaponBoth.TrySave(manager, right, asset, projectile, draft)) return;
            if (right) data.right = draft;
            else data.left = draft;
        }
    }
}
