/*
 * Shifts the placement point of MelneRen's ArenaSession purchase checks through Harmony prefixes.
 * Install finds ArenaSession by reflection, patches CanPurchase and TryPurchase, and removes the
 * patches if applying them fails. PurchasePrefix shifts the point once and records blueprint, side
 * and shifted point per thread. A ValidatePrefix call that then sees that same blueprint, side and
 * point leaves it alone, so the point is not shifted twice. The finalizer restores the previous
 * record even when the purchase throws.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitFormationRoyale
    {
        /// <summary>
        /// The record lives per thread; saving it in __state and restoring it in the finalizer lets
        /// nested purchases unwind in order.
        /// </summary>
        [ThreadStatic] static Purchase s_purchase;
        internal sealed class Purchase {
            internal UnitBlueprint Blueprint;
            internal int Side;
            internal Vector3 Floor;
        }
        internal static Vector3 PrimaryFloor(int side, UnitBlueprint blueprint, Vector3 cursor)
        {
            // Sides other than 0 and 1, and spell blueprints, keep the cursor unchanged.
            if (side < 0 || side > 1) return cursor;
            if (ArenaProbeScope.Spell(blueprint)) return cursor;
            Vector3 offset = ArenaProbeScope.PlacementOffset(blueprint);
            // Rotates the offset 90 degrees about the vertical axis for side 0, or -90 for side 1,
            // then subtracts it. Example: offset (1,0,0) on side 0 becomes (0,0,-1), so cursor
            // (5,0,5) becomes (5,0,6).
            return cursor - Quaternion.Euler(0f, side == 0 ? 90f : -90f, 0f) * offset;
        }
        internal static void ValidatePrefix(int side, UnitBlueprint blueprint, ref Vector3 point)
        {
            // Exact float equality holds because the stored Floor is the very value PurchasePrefix
            // wrote into point.
            if (s_purchase != null && s_purchase.Blueprint == blueprint
                && s_purchase.Side == side && s_purchase.Floor.x == point.x
                && s_purchase.Floor.y == point.y && s_purchase.Floor.z == point.z) return;
            point = PrimaryFloor(side, blueprint, point);
        }
        internal static void PurchasePrefix(int side, UnitBlueprint blueprint, ref Vector3 point, out Purchase __state)
        {
            // The previous record goes into __state so the finalizer can put it back after this
            // call.
            __state = s_purchase;
            point = PrimaryFloor(side, blueprint, point);
            s_purchase = new Purchase(){Blueprint=blueprint,Side=side,Floor=point};
        }
        internal static Exception PurchaseFinalizer(Purchase __state, Exception __exception)
        {
            s_purchase = __state;
            return __exception;
        }
        internal static bool Install(Harmony harmony)
        {
            // Returns false rather than throwing when no MelneRen assembly or ArenaSession type is
            // loaded.
            var type = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(candidate => candidate.GetName().Name == "MelneRen")?.GetType("ArenaSession", false);
            if (type == null) return false;
            Type[] signature = { typeof(int), typeof(UnitBlueprint), typeof(Vector3) };
            MethodInfo validate = type.GetMethod("CanPurchase", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, signature, null);
            MethodInfo purchase = type.GetMethod("TryPurchase", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, signature, null);
            // A missing method also fails this check, because the null-conditional gives null,
            // which never equals typeof(bool).
            if (validate?.ReturnType != typeof(bool) || purchase?.ReturnType != typeof(bool))
                throw new InvalidOperationException("MelneRen placement methods have an unsupported signature.");
            MethodInfo validatePatch = AccessTools.Method(typeof(UnitFormationRoyale), nameof(ValidatePrefix));
            MethodInfo purchasePatch = AccessTools.Method(typeof(UnitFormationRoyale), nameof(PurchasePrefix));
            MethodInfo finalizerPatch = AccessTools.Method(typeof(UnitFormationRoyale), nameof(PurchaseFinalizer));
            try
            {
                harmony.Patch(validate, prefix: new HarmonyMethod(validatePatch));
                harmony.Patch(purchase, prefix: new HarmonyMethod(purchasePatch), finalizer: new HarmonyMethod(finalizerPatch));
            }
            catch
            {
                // Removes whatever the try block applied before the failure, then rethrows the
                // original exception.
                harmony.Unpatch(validate, validatePatch);
                harmony.Unpatch(purchase, purchasePatch);
                harmony.Unpatch(purchase, finalizerPatch);
                throw;
            }
            return true;
        }
    }
}
