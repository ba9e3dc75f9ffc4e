/*
 * Harmony hooks that apply per-slot weapon settings when a blueprint equips a weapon and when a
 * ranged weapon sets up a fired projectile. The SetWeapon postfix decides which spawned object
 * receives the weapon settings. The SetProjectileStats prefix applies projectile settings before
 * the game's own stat code runs, and its postfix lets the projectile's state component adjust the
 * result afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS.AI;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    [HarmonyPatch(typeof(Landfall.TABS.UnitBlueprint), "SetWeapon")]
    internal static class WeaponSpawnSettingsPatch
    {
        /// <summary>
        /// There are three cases. If the game returned a Weapon, settings go to it. If the unit has
        /// a MultipleWeaponHandler, settings go to each weapon spawned for that hand, and attack
        /// distance is raised to cover it: distance 5, maxRange 8 and thickness 0.5 give 8.5.
        /// Otherwise the last object in the list is used.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(Landfall.TABS.UnitBlueprint __instance,
            Weapon __result, Landfall.TABS.Unit unit, GameObject weaponObject,
            List<GameObject> objects, HoldingHandler.HandType handType, bool isUnitEditor)
        {
            if (weaponObject == null) return;
            if (__result != null)
            {
                UnitWeaponRuntime.ApplyWeapon(__instance, __result, handType, isUnitEditor);
                return;
            }
            var holder = unit?.GetComponentInChildren<MultipleWeaponHandler>();
            if (holder != null)
            {
                foreach (var spawn in (handType == HoldingHandler.HandType.Right ? holder.rightWeapons : holder.leftWeapons)
                             ?? Array.Empty<GameObject>())
                {
                    var spawned = spawn?.GetComponent<SpawnAndConnectRigidbody>()?.spawnedObject;
                    UnitWeaponRuntime.ApplyWeapon(__instance, spawned, handType, isUnitEditor);
                    var component = spawned?.GetComponent<Weapon>();
                    if (component != null) unit.m_AttackDistance = Math.Max(unit.m_AttackDistance, component.maxRange + unit.thickness);
                }
                return;
            }
            UnitWeaponRuntime.ApplyWeapon(__instance, objects?.LastOrDefault(), handType, isUnitEditor);
        }
    }

    [HarmonyPatch(typeof(RangeWeapon), "SetProjectileStats")]
    internal static class WeaponProjectileSettingsPatch
    {
        /// <summary>
        /// Runs ahead of other prefixes so the projectile already carries its settings.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(RangeWeapon __instance, GameObject spawnedObject) =>
            UnitWeaponRuntime.ApplyProjectile(__instance, spawnedObject);

        /// <summary>
        /// Runs after the native stats, so AfterNativeStats can override the values they wrote.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(GameObject spawnedObject) =>
            spawnedObject?.GetComponent<WeaponProjectileState>()?.AfterNativeStats();
    }
}
