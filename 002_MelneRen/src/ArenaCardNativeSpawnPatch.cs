/*
 * Card stats are applied through the game's own spawn and weapon paths. Before a blueprint spawns
 * a unit, its native stats are applied. After the spawn, a one-shot component sets melee damage
 * when the card has a Damage stat. Projectiles that a ranged weapon spawns get the same damage
 * value. Spell units are excluded throughout.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

[HarmonyPatch]
internal static class ArenaCardNativeSpawnPatch
{
    /// <summary>
    /// Single throws if there is no matching overload or more than one, so the patch fails at setup
    /// rather than hooking the wrong method.
    /// </summary>
    private static MethodBase TargetMethod() => AccessTools.GetDeclaredMethods(typeof(UnitBlueprint))
        .Single(m => m.Name == "Spawn" && m.GetParameters().Any(p => p.ParameterType == typeof(Unit).MakeByRefType()));

    private static void Prefix(UnitBlueprint __instance)
    {
        ArenaCardStats.ApplyNative(__instance);
    }

    /// <summary>
    /// Harmony binds unitToSpawn by name to the ref Unit parameter, which holds the spawned unit
    /// when the postfix runs.
    /// </summary>
    private static void Postfix(Unit unitToSpawn)
    {
        if (unitToSpawn && ArenaCardStats.Applies(unitToSpawn.unitBlueprint) &&
            !ArenaSpellUnits.Is(unitToSpawn.unitBlueprint) &&
            ArenaCardStats.Has(unitToSpawn.unitBlueprint, ArenaCardStat.Damage))
        {
            unitToSpawn.gameObject.AddComponent<ArenaCardMeleeNumbers>();
        }
    }
}

/// <summary>
/// The high execution order makes this Start run after components with lower order, so its damage
/// overrides any they set.
/// </summary>
[DefaultExecutionOrder(21000)]
internal sealed class ArenaCardMeleeNumbers : MonoBehaviour
{
    private void Start()
    {
        var unit = GetComponent<Unit>();
        if (unit && unit.unitBlueprint)
        {
            foreach (var weapon in GetComponentsInChildren<CollisionWeapon>(true))
            {
                // Only weapons that belong to this unit and sit under a MeleeWeapon are changed.
                // Weapons of nested units are left alone.
                if (weapon.GetComponentInParent<Unit>() == unit &&
                    weapon.GetComponentInParent<MeleeWeapon>())
                {
                    weapon.damage = ArenaCardStats.Damage(unit.unitBlueprint);
                }
            }
        }
        // Destroy(this) removes only this component, so the override happens once per spawn.
        Destroy(this);
    }
}

[HarmonyPatch(typeof(RangeWeapon), nameof(RangeWeapon.SetTeamHolder))]
internal static class ArenaCardProjectileDamagePatch
{
    /// <summary>
    /// Priority -100 is below Normal, so this postfix runs after default-priority postfixes and its
    /// damage is the final value.
    /// </summary>
    [HarmonyPriority(-100)]
    private static void Postfix(RangeWeapon __instance, GameObject spawnedObject)
    {
        var unit = __instance.connectedData ? __instance.connectedData.unit : null;
        var blueprint = unit ? unit.unitBlueprint : null;
        if (!spawnedObject || !ArenaCardStats.Applies(blueprint) || ArenaSpellUnits.Is(blueprint) ||
            !ArenaCardStats.Has(blueprint, ArenaCardStat.Damage))
        {
            return;
        }
        float damage = ArenaCardStats.Damage(blueprint);
        // Passing true includes inactive children, so parts that are enabled later also carry the
        // card damage.
        foreach (var hit in spawnedObject.GetComponentsInChildren<ProjectileHit>(true))
        {
            hit.damage = damage;
        }
        foreach (var weapon in spawnedObject.GetComponentsInChildren<CollisionWeapon>(true))
        {
            weapon.damage = damage;
        }
    }
}
