/*
 * Harmony prefix on SetProjectileStats: for one weapon entity held by a live local unit in the
 * ready current arena, it aims the shot straight at an enemy target.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(RangeWeapon), nameof(RangeWeapon.SetProjectileStats))]
static class ArenaPrecisionAim
{
    internal static bool Applies(RangeWeapon weapon)
    {
        if (!MelneRen.Selected || !ArenaSession.Current ||
            !ArenaSession.Current.Ready || !weapon)
            return false;
        var unit = weapon.connectedData ? weapon.connectedData.unit : null;
        // Unit copies, preview samples and remotely controlled units are excluded.
        if (!unit || !unit.data || unit.data.Dead ||
            unit.gameObject.scene != ArenaSession.Current.gameObject.scene ||
            unit.isUnitCopy || ArenaPreviewNative.IsSample(unit) || (unit.data.input && unit.data.input.IsRemotelyControlled))
            return false;
        var item = weapon.GetComponent<Landfall.TABS.WeaponItem>();
        // Only this one entity GUID qualifies.
        return item && item.Entity.GUID.m_modID == -1 && item.Entity.GUID.m_ID == 629305007;
    }

    static void Prefix(RangeWeapon __instance, Rigidbody targetRig, Vector3 directionToTarget, ref Vector3 shootPositionForward)
    {
        if (!Applies(__instance) || !targetRig) return;
        var target = targetRig.GetComponentInParent<Landfall.TABS.Unit>();
        var shooter = __instance.connectedData.unit;
        // A same-team target or a near-zero direction keeps the original forward, which avoids
        // normalizing a zero vector.
        if (!target || !target.data || target.data.Dead || target.Team == shooter.Team ||
            directionToTarget.sqrMagnitude < 0.001f) return;
        shootPositionForward = directionToTarget.normalized;
    }
}
