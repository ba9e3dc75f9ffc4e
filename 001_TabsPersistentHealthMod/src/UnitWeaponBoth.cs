/*
 * Saves weapon settings when the same weapon is held in both hands, so one draft covers both.
 * SameWeapons decides whether that case holds. TrySave re-checks that the draft still describes
 * the equipped weapon and projectile, re-equips the other hand's projectile, and writes separate
 * clones of the draft into both hand slots.
 */
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

internal static class UnitWeaponBoth
{
    static readonly FieldInfo RightProjectile = AccessTools.Field(typeof(UnitEditorManager), "projectileMainHand");
    static readonly FieldInfo LeftProjectile = AccessTools.Field(typeof(UnitEditorManager), "projectileOffhand");

    /// <summary>
    /// Both hands must carry props whose weapon id is the same and nonzero. A zero id fails, so two
    /// props that both read zero are not treated as a pair.
    /// </summary>
    internal static bool SameWeapons(UnitEditorManager manager)
        => manager != null && manager.WeaponHandMode == UnitEditorManager.WeaponMode.RightHand
        && manager.GetEquipedWeapon(true)?.prop?.gameObject is { } right
        && manager.GetEquipedWeapon(false)?.prop?.gameObject is { } left
        && UnitWeaponData.Id(right).m_ID != 0
        && UnitWeaponData.Id(right) == UnitWeaponData.Id(left);

    internal static bool TrySave(UnitEditorManager manager, bool right, GameObject asset, GameObject projectile,
        WeaponSlotSettings draft)
    {
        if (!SameWeapons(manager) || draft == null) return false;
        var edited = manager.GetEquipedWeapon(right);
        var partner = manager.GetEquipedWeapon(!right);
        // Returns false without changing anything if the edited hand no longer holds asset, or if
        // the draft was made for another weapon or projectile.
        if (edited.prop.gameObject != asset
            || !draft.Matches(UnitWeaponData.Id(asset))) return false;
        var equippedProjectile = manager.GetProjectile(edited);
        if (WeaponShotAssets.Resolve(asset, equippedProjectile?.gameObject) != projectile
            || !draft.MatchesProjectile(UnitWeaponData.Id(projectile))) return false;
        var field = right ? RightProjectile : LeftProjectile;
        if (field == null) return false;
        var replacement = field.GetValue(manager) as ProjectileEntity;
        // When the hand's private projectile field is empty, the edited hand's projectile is
        // reused if the partner's projectile id differs from the saved one.
        if (replacement == null && UnitWeaponData.Id(partner.projectile?.gameObject)
            != UnitWeaponData.Id(projectile)) replacement = equippedProjectile;
        // Two clones, so a later edit to one hand does not change the other.
        var mainDraft = draft.Clone();
        var offDraft = draft.Clone();
        manager.EquipProjectile(replacement, !right);
        var data = UnitWeaponData.ForEditor(manager);
        data.right = mainDraft;
        data.left = offDraft;
        return true;
    }
}
