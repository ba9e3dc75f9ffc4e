/*
 * Records which projectile model belongs to the weapon being set up while UnitBlueprint.SetWeapon
 * runs, and exposes that model through Projectile. Harmony prefixes push scopes onto thread-static
 * linked stacks, and each matching postfix and finalizer pops them. In the unit editor, the model
 * comes from the blueprint being loaded if LoadUnit is running for the same editor manager;
 * otherwise it comes from the manager's private projectile fields. Outside the editor, it comes
 * from the blueprint that SetWeapon is called on. A separate patch swaps the weapon wrapper passed
 * to the editor's equipped-clothing Setup for the manager's own wrapper when both refer to the
 * same prop.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class WeaponProjectileColorSelection
    {
        /// <summary>
        /// A stack node; Previous makes the outer scope current again when a nested SetWeapon scope
        /// ends.
        /// </summary>
        internal sealed class Scope
        {
            internal Scope Previous;
            internal GameObject Model;
        }

        /// <summary>
        /// A stack node for a running LoadUnit call, recording which manager is loading which
        /// blueprint.
        /// </summary>
        internal sealed class LoadScope
        {
            internal LoadScope Previous;
            internal UnitEditorManager Manager;
            internal UnitBlueprint Blueprint;
        }

        /// <summary>
        /// Private editor fields read by reflection; if a field is not found, the model lookup in
        /// Begin yields null.
        /// </summary>
        private static readonly FieldInfo Right = AccessTools.Field(typeof(UnitEditorManager), "projectileMainHand");
        private static readonly FieldInfo Left = AccessTools.Field(typeof(UnitEditorManager), "projectileOffhand");
        /// <summary>
        /// Each thread keeps its own stacks, and these start out null on every thread.
        /// </summary>
        [ThreadStatic] private static Scope _current;
        [ThreadStatic] private static LoadScope _loading;

        /// <summary>
        /// Null when no SetWeapon scope is open or the scope found no model.
        /// </summary>
        internal static GameObject Projectile => _current?.Model;

        internal static Scope Begin(UnitBlueprint blueprint, HoldingHandler.HandType hand, bool editor)
        {
            // Any hand other than Right reads the left projectile.
            bool right = hand == HoldingHandler.HandType.Right;
            // The editor manager is searched for only in editor mode, so outside the editor the
            // blueprint path is always taken.
            var manager = editor ? UnityEngine.Object.FindObjectOfType<UnitEditorManager>() : null;
            // For example, when the editor is inside LoadUnit for this manager, the projectile
            // comes from the blueprint being loaded. Without a manager, it comes from SetWeapon's
            // own blueprint. With a manager but no matching load, it comes from the manager's
            // field, and is null unless that field holds a ProjectileEntity.
            GameObject model = manager != null && _loading?.Manager == manager
                ? (right ? _loading.Blueprint?.rightProjectile : _loading.Blueprint?.leftProjectile)?.gameObject
                : manager == null
                    ? (right ? blueprint?.rightProjectile : blueprint?.leftProjectile)?.gameObject
                    : (right ? Right : Left)?.GetValue(manager) is ProjectileEntity projectile ? projectile.gameObject : null;
            // Pushes the scope, keeping the outer one as Previous.
            var scope = new Scope { Previous = _current, Model = model };
            _current = scope;
            return scope;
        }

        /// <summary>
        /// Pops only when the scope given is the top one, so the postfix and finalizer both calling
        /// End pops just once.
        /// </summary>
        internal static void End(Scope scope)
        {
            if (scope != null && _current == scope)
            {
                _current = scope.Previous;
            }
        }

        internal static LoadScope BeginLoad(UnitEditorManager manager, UnitBlueprint blueprint)
        {
            var scope = new LoadScope { Previous = _loading, Manager = manager, Blueprint = blueprint };
            _loading = scope;
            return scope;
        }

        /// <summary>
        /// Pops only when the given load scope is the top one, so the second call from the
        /// finalizer does nothing.
        /// </summary>
        internal static void EndLoad(LoadScope scope)
        {
            if (scope != null && _loading == scope)
            {
                _loading = scope.Previous;
            }
        }
    }

    /// <summary>
    /// Opens a load scope around the editor's LoadUnit, so SetWeapon calls made during the load
    /// read the blueprint being loaded.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.LoadUnit), new[] { typeof(UnitBlueprint) })]
    internal static class WeaponProjectileColorLoadPatch
    {
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Prefix(UnitEditorManager __instance, UnitBlueprint blueprint, out WeaponProjectileColorSelection.LoadScope __state)
        {
            // __state carries the new scope to the postfix and finalizer.
            __state = WeaponProjectileColorSelection.BeginLoad(__instance, blueprint);
        }

        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Postfix(WeaponProjectileColorSelection.LoadScope __state)
        {
            WeaponProjectileColorSelection.EndLoad(__state);
        }

        // The finalizer also runs when LoadUnit throws, so the load scope is closed even then.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Finalizer(WeaponProjectileColorSelection.LoadScope __state)
        {
            WeaponProjectileColorSelection.EndLoad(__state);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SetWeapon))]
    internal static class WeaponProjectileColorSelectionPatch
    {
        /// <summary>
        /// Priority 800 places this prefix ahead of lower-priority prefixes, so the scope is open
        /// before they run.
        /// </summary>
        [HarmonyLib.HarmonyPriority(800)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Prefix(UnitBlueprint __instance,
            HoldingHandler.HandType handType, bool isUnitEditor,
            out WeaponProjectileColorSelection.Scope __state)
        {
            __state = WeaponProjectileColorSelection.Begin(__instance, handType, isUnitEditor);
        }

        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Postfix(WeaponProjectileColorSelection.Scope __state)
        {
            WeaponProjectileColorSelection.End(__state);
        }

        /// <summary>
        /// Closes the scope if SetWeapon throws; after a normal return the postfix has already
        /// closed it and this call does nothing.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Finalizer(WeaponProjectileColorSelection.Scope __state)
        {
            WeaponProjectileColorSelection.End(__state);
        }
    }

    /// <summary>
    /// When the editor sets up a weapon wrapper for a prop that the manager already holds in that
    /// hand, Setup receives the manager's existing wrapper instead; wrappers for anything other
    /// than weapons pass through unchanged.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(UnitEditorEquipedClothing), nameof(UnitEditorEquipedClothing.Setup))]
    internal static class WeaponProjectileColorWrapperPatch
    {
        [HarmonyLib.HarmonyPriority(800)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Prefix(ref UnitEditorManager.EquipedWrapper equiped)
        {
            if (equiped is not UnitEditorManager.EquipedWeaponWrapper setup)
            {
                return;
            }
            var manager = UnityEngine.Object.FindObjectOfType<UnitEditorManager>();
            // With no manager in the scene, existing is null and the wrapper is left as it is.
            var existing = manager?.GetEquipedWeapon(setup.isRightHanded);
            if (existing != null && existing.prop == setup.prop)
            {
                equiped = existing;
            }
        }
    }
}
