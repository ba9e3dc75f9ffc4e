/*
 * A Harmony prefix on RangeWeapon.SetProjectileStats that, for one weapon entity held by a live,
 * local, non-copy unit in the ready arena's scene, sets the shot's forward heading to the
 * normalized direction toward an enemy target. Applies holds the weapon and unit checks, and
 * Prefix adds the target checks. When any check fails, the heading is left as the game set it.
 */
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

// Changes only initial projectile heading.
[HarmonyPatch(typeof(RangeWeapon), nameof(RangeWeapon.SetProjectileStats))]
internal static class ArenaPrecisionAim
{
    internal static bool Applies(RangeWeapon weapon)
    {
        if (!MelneRen.Selected || !ArenaSession.Current || !ArenaSession.Current.Ready || !weapon) return false;
        var unit = weapon.connectedData != null ? weapon.connectedData.unit : null;
        if (!unit || !unit.data || unit.data.Dead || unit.gameObject.scene != ArenaSession.Current.gameObject.scene
            || unit.isUnitCopy || ArenaPreviewNative.IsSample(unit) || (unit.data.input && unit.data.input.IsRemotelyControlled)) return false;
        var item = weapon.GetComponent<WeaponItem>();
        // Selects a single weapon by its entity GUID.
        return item && item.Entity.GUID.m_modID == -1 && item.Entity.GUID.m_ID == 629305007;
    }
    static void Prefix(RangeWeapon __instance, Rigidbody targetRig, Vector3 directionToTarget, ref Vector3 shootPositionForward)
    {
        if (!Applies(__instance) || !targetRig) return;
        var target = targetRig.GetComponentInParent<Unit>();
        var owner = __instance.connectedData.unit;
        // Skips dead or same-team targets and near-zero directions, which cannot be normalized
        // reliably.
        if (!target || !target.data || target.data.Dead || target.Team == owner.Team || directionToTarget.sqrMagnitude < 0.001f) return;
        shootPositionForward = directionToTarget.normalized;
    }
}
