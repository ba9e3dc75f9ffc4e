/*
 * Keeps Ice Arrow units at zero damage when their stored damage multiplier is exactly 1. Normalize
 * runs on deserialized blueprints, before a spawn and before the editor loads a unit, and swaps a
 * stored 1 for NoDamage. When the editor builds a blueprint for saving, a chosen 1 is written as
 * ChosenOne instead. At fire time, Shoot zeroes the damage of each Ice Arrow hit whose unit
 * multiplier is at or below NoDamage, and keeps the authored value on an IceArrowHeldDamage
 * component. That component lets a projectile that is not pooled get its authored damage back when
 * it is fired again. Harmony patches at the bottom of the file connect each of these steps to the
 * game's load, spawn, editor and fire methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Tabs.PersistentHealth.Mod
{
    internal static class IceArrowDamage
    {
        internal const float ArrowBase = 50f;
        internal const float NoDamage = 0.0001f;
        internal const float ChosenOne = 1.0001f;

        /// <summary>
        /// Instance IDs of shot objects that PrepareShot has already processed, so each shot object
        /// is patched at most once.
        /// </summary>
        private static readonly HashSet<int> Prepared = new HashSet<int>();
        /// <summary>
        /// Remembers whether each editor manager last had an Ice Arrow weapon. The weak table lets
        /// the entry go away together with its manager.
        /// </summary>
        private static readonly ConditionalWeakTable<UnitEditorManager, StrongBox<bool>> EditorIce =
            new ConditionalWeakTable<UnitEditorManager, StrongBox<bool>>();

        internal static bool IsIceArrow(ProjectileHit hit)
        {
            return hit != null && hit.GetComponents<ProjectileHitAddEffect>()
                .Any(add => add.EffectPrefab is Effect_IceArrow);
        }

        internal static bool IsIceShot(GameObject shot)
        {
            return shot != null && shot.GetComponentsInChildren<ProjectileHit>(true).Any(IsIceArrow);
        }

        internal static float LoadedMultiplier(float stored, bool usesIce)
        {
            // With ice, a stored 1 becomes 0.0001. Any other value, such as 0.5 or 1.0001, passes
            // through unchanged.
            return usesIce && stored == 1f ? NoDamage : stored;
        }

        internal static float SavedMultiplier(float chosen, bool usesIce)
        {
            // With ice, a chosen 1 is saved as 1.0001. Because that no longer equals 1,
            // LoadedMultiplier leaves it alone on the next load.
            return usesIce && chosen == 1f ? ChosenOne : chosen;
        }

        internal static float ShotDamage(float authored, bool iceArrow, float unitMultiplier)
        {
            // Gives 0 only for Ice Arrow hits whose unit multiplier is at or below NoDamage. Every
            // other hit keeps its authored damage.
            return iceArrow && unitMultiplier <= NoDamage ? 0f : authored;
        }

        internal static void PrepareShot(GameObject shot)
        {
            // HashSet.Add returns false for an ID that is already present, so a repeated call
            // returns here.
            if (shot == null || !Prepared.Add(shot.GetInstanceID()))
                return;

            foreach (ProjectileHit hit in shot.GetComponentsInChildren<ProjectileHit>(true))
            {
                // A zeroed Ice Arrow prefab gets its intended base damage back.
                if (IsIceArrow(hit) && hit.damage == 0f)
                    hit.damage = ArrowBase;
            }
        }

        /// <summary>
        /// Reports true only for range weapons whose resolved shot contains an Ice Arrow hit. As a
        /// side effect it prepares that shot.
        /// </summary>
        private static bool UsesIce(GameObject weapon, GameObject projectile)
        {
            if (weapon == null || weapon.GetComponentInChildren<RangeWeapon>(true) == null)
                return false;

            GameObject shot = WeaponShotAssets.Resolve(weapon, projectile);
            if (!IsIceShot(shot))
                return false;

            PrepareShot(shot);
            return true;
        }

        internal static bool UsesIce(UnitBlueprint blueprint)
        {
            if (blueprint == null)
                return false;

            // The non-short-circuit | evaluates both hands, so the left weapon's shot is still
            // prepared when the right weapon already uses ice.
            return UsesIce(blueprint.RightWeapon, (blueprint.rightProjectile as Component)?.gameObject)
                | UsesIce(blueprint.LeftWeapon, (blueprint.leftProjectile as Component)?.gameObject);
        }

        internal static bool UsesIce(UnitEditorManager manager)
        {
            bool value = false;
            // Checks the right-hand weapon slot and then the left.
            foreach (bool right in new[] { true, false })
            {
                UnitEditorManager.EquipedWeaponWrapper wrapper = manager.GetEquipedWeapon(right);
                if (wrapper?.prop != null)
                {
                    value |= UsesIce(wrapper.prop.gameObject,
                        (manager.GetProjectile(wrapper) as Component)?.gameObject);
                }
            }
            return value;
        }

        internal static void Normalize(UnitBlueprint blueprint)
        {
            if (blueprint == null)
                return;

            // Example: an Ice Arrow blueprint stored with a multiplier of 1 leaves this method
            // with 0.0001.
            bool usesIce = UsesIce(blueprint);
            float normalized = LoadedMultiplier(blueprint.damageMultiplier, usesIce);
            if (normalized != blueprint.damageMultiplier)
                blueprint.damageMultiplier = normalized;
        }

        internal static void EditorLoaded(UnitEditorManager manager)
        {
            if (manager != null)
                EditorIce.GetOrCreateValue(manager).Value = UsesIce(manager);
        }

        internal static void EditorEquipped(UnitEditorManager manager)
        {
            if (manager == null)
                return;

            StrongBox<bool> known = EditorIce.GetOrCreateValue(manager);
            bool wasIce = known.Value;
            known.Value = UsesIce(manager);

            // Only a newly equipped Ice Arrow weapon restores the damage band.
            // Blueprints loaded as Ice already have their band restored.
            if (wasIce || !known.Value)
                return;

            // Example: an editor damage stat of 1 becomes 0.0001, while a stat of 2 stays at 2.
            float current = manager.GetStatValue(UnitEditorManager.StatsWrapper.UnitStat.Damage);
            float restored = LoadedMultiplier(current, true);
            if (restored != current)
                manager.SetStatValue(UnitEditorManager.StatsWrapper.UnitStat.Damage, restored);
        }

        internal static void Shoot(RangeWeapon weapon, GameObject spawnedObject)
        {
            if (weapon == null || spawnedObject == null)
                return;
            // Prepares the weapon's source shot first, so a zeroed Ice Arrow template has its base
            // damage restored.
            PrepareShot(weapon.ObjectToSpawn);

            // The blueprint comes from the weapon's connected unit, or else from a Unit found in
            // its parents. With no blueprint found, the multiplier defaults to 1 and damage is
            // left unchanged.
            UnitBlueprint blueprint =
                weapon.connectedData?.unit?.unitBlueprint
                ?? weapon.GetComponentInParent<Unit>()?.unitBlueprint;
            float unitMultiplier = blueprint != null ? blueprint.damageMultiplier : 1f;

            foreach (ProjectileHit hit in spawnedObject.GetComponentsInChildren<ProjectileHit>(true))
            {
                // This depends only on spawnedObject, so it gives the same answer for every hit in
                // the loop.
                bool wasPooled = spawnedObject.GetComponent<WeaponProjectileState>() != null;
                IceArrowHeldDamage held = hit.GetComponent<IceArrowHeldDamage>();

                // A reused projectile may still contain its previous zero.
                if (held != null && !wasPooled)
                    hit.damage = held.Authored;

                if (!IsIceArrow(hit))
                    continue;

                // A fresh Ice Arrow shot with zero damage gets its base back
                // before the unit's multiplier is applied.
                if (!wasPooled && hit.damage == 0f)
                    hit.damage = ArrowBase;

                // Example: with a unit multiplier of 0.0001 and damage 50, the adjusted value is
                // 0. The loop then records 50 as Authored and writes 0 to the hit.
                float adjusted = ShotDamage(hit.damage, true, unitMultiplier);
                if (adjusted == hit.damage)
                    continue;

                // The reference comparison bypasses UnityEngine.Object's overloaded null check and
                // only tests whether a component was found.
                if ((object)held == null)
                    held = hit.gameObject.AddComponent<IceArrowHeldDamage>();
                held.Authored = hit.damage;
                hit.damage = adjusted;
            }
        }
    }

    /// <summary>
    /// Holds the damage a hit had before Shoot zeroed it.
    /// </summary>
    internal sealed class IceArrowHeldDamage : MonoBehaviour
    {
        internal float Authored;
    }

    [HarmonyPatch(typeof(RangeWeapon), nameof(RangeWeapon.SetProjectileStats))]
    internal static class IceArrowShotPatch
    {
        /// <summary>
        /// Priority.First - 1 places this prefix just after any prefixes registered at
        /// Priority.First.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HarmonyPriority(Priority.First - 1)]
        private static void Prefix(RangeWeapon __instance, GameObject spawnedObject)
        {
            IceArrowDamage.Shoot(__instance, spawnedObject);
        }
    }

    /// <summary>
    /// Corrects the Ice Arrow damage sentinel before a blueprint spawns.
    /// </summary>
    [HarmonyPatch]
    internal static class IceArrowSpawnPatch
    {
        /// <summary>
        /// Picks the first declared Spawn overload that has a parameter named spawnRiders. First
        /// throws if no such overload exists.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.GetDeclaredMethods(typeof(UnitBlueprint)).First(method =>
                method.Name == "Spawn"
                && method.GetParameters().Any(parameter => parameter.Name == "spawnRiders"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(UnitBlueprint __instance)
        {
            IceArrowDamage.Normalize(__instance);
        }
    }

    /// <summary>
    /// A loaded Ice Arrow unit receives the placeholder multiplier that
    /// preserves its damage band.
    /// </summary>
    [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.DeserializedUnit),
        new[] { typeof(SerializedUnitBlueprint), typeof(DM.AssetLoader), typeof(DM.LandfallContentDatabase) })]
    internal static class IceArrowLoadPatch
    {
        // Normalize returns early on a null result.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitBlueprint __result)
        {
            IceArrowDamage.Normalize(__result);
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.LoadUnit), new[] { typeof(UnitBlueprint) })]
    internal static class IceArrowEditorLoadPatch
    {
        // Normalizing before LoadUnit runs means the editor reads the corrected multiplier. The
        // postfix then records whether the loaded unit uses ice.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Prefix(UnitBlueprint blueprint)
        {
            IceArrowDamage.Normalize(blueprint);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitEditorManager __instance)
        {
            IceArrowDamage.EditorLoaded(__instance);
        }
    }

    [HarmonyPatch]
    internal static class IceArrowEditorEquipPatch
    {
        /// <summary>
        /// Patches both the prop-equip and projectile-equip paths, because either one can change
        /// whether the unit fires Ice Arrows.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(UnitEditorManager), nameof(UnitEditorManager.EquipNewProp),
                new[] { typeof(CharacterItem) });
            yield return AccessTools.Method(typeof(UnitEditorManager), nameof(UnitEditorManager.EquipProjectile));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitEditorManager __instance)
        {
            IceArrowDamage.EditorEquipped(__instance);
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.GetBlueprint))]
    internal static class IceArrowEditorSavePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitEditorManager __instance, UnitBlueprint __result)
        {
            if (__result == null)
                return;

            // Example: an Ice Arrow unit saved with a multiplier of 1 is stored as 1.0001, so the
            // next load keeps the user's choice instead of replacing it with 0.0001.
            float saved = IceArrowDamage.SavedMultiplier(
                __result.damageMultiplier, IceArrowDamage.UsesIce(__instance));
            if (saved != __result.damageMultiplier)
                __result.damageMultiplier = saved;
        }
    }
}
