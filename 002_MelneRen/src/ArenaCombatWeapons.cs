/*
 * Reports whether a unit can attack at range: with no weapon in either hand it uses the unit's api
 * flag, otherwise either ranged hand counts.
 */
using Landfall.TABS;
using UnityEngine;

internal static class ArenaCombatWeapons
{
    internal static bool HasRangedAttack(Unit unit)
    {
        if (!unit) return false;
        var weapons = unit.WeaponHandler;
        if (!weapons || (!weapons.leftWeapon && !weapons.rightWeapon))
            return unit.api && unit.api.IsRangedUnit;
        return Ranged(weapons.leftWeapon) || Ranged(weapons.rightWeapon);
    }

    private static bool Ranged(Weapon weapon)
    {
        return weapon && (weapon is RangeWeapon || (!(weapon is MeleeWeapon) && weapon.isRange) ||
            weapon.GetComponent<RangeWeapon>());
    }
}
