/*
 * Hooks into the optional TechnicalItems assembly to apply per-unit ability values at runtime.
 * Install patches selected TIComponents methods and two game DoEffect methods. Each hook looks for
 * the nearest AbilityValueSource above the patched component and changes behaviour only for values
 * configured there. Thrown copies get scaled stats, homing copies get a TechnicalHomingProfile,
 * swap behaviours get rewritten thresholds, fused units get scaled health, and melee stick, blink,
 * disarm and delay values are overwritten when the behaviour starts. Blink and disarm trigger
 * chances are stored per component and checked by ChancePrefix.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>Runtime hooks used only by enabled optional Technical Items ability states.</summary>
    internal static class TechnicalAbilityRuntime
    {
        /// <summary>
        /// Set only after the TechnicalItems assembly has been found, so a call made before it
        /// loads can install later.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// Trigger chances per secondary weapon component; weak keys let entries disappear along
        /// with their components.
        /// </summary>
        private static readonly ConditionalWeakTable<Component, Chance> Chances =
            new ConditionalWeakTable<Component, Chance>();
        /// <summary>
        /// Reflection lookups cached per component type and field name; a missing field is cached
        /// as null too.
        /// </summary>
        private static readonly Dictionary<(Type, string), FieldInfo> Fields =
            new Dictionary<(Type, string), FieldInfo>();

        private sealed class Chance { internal float Value; }

        private static FieldInfo Field(Component component, string name)
        {
            (Type, string) key = (component.GetType(), name);
            if (!Fields.TryGetValue(key, out var field)) Fields.Add(key, field = AccessTools.Field(key.Item1, name));
            return field;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Install(Harmony harmony)
        {
            // Repeated calls after a successful install do nothing, so no patch is added twice.
            if (_installed) return;
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "TechnicalItems");
            if (assembly == null) return;
            _installed = true;
            int count = 0;
            // Patches TIComponents.<type>.<method> with handlers from this class named by string.
            // A missing target only logs a warning, so one absent hook does not stop the others.
            void tm(string type, string method, string prefix = null, string postfix = null)
            {
                var target = AccessTools.DeclaredMethod(assembly.GetType("TIComponents." + type), method);
                if (target == null)
                {
                    BetterTracingPlugin.LogPluginWarning("TI settings: optional hook unavailable: " + type + "." + method);
                    return;
                }
                harmony.Patch(target,
                    prefix == null ? null : new HarmonyMethod(typeof(TechnicalAbilityRuntime), prefix),
                    postfix == null ? null : new HarmonyMethod(typeof(TechnicalAbilityRuntime), postfix));
                count++;
            }
            tm("HomingProjCustomizedBehaviour", "Start",
                postfix: nameof(HomingStarted));
            foreach (var owner in new[] { "ChangeWeaponProjectileHomingBehaviour",
                "ChangeAbilityProjectileHomingBehaviour", "ThrowMeleeWeaponBehaviour" })
                tm(owner, "MakeTempCopy", postfix: nameof(ProjectileCopied));
            foreach (var swap in new[] { "SwapDistanceBaseBehaviour", "SwapDistanceHalfBehaviour" })
                tm(swap, "Update", nameof(SwapUpdate));
            tm("FusionMechanicBehaviour", "Spawn", postfix: nameof(FusionSpawned));
            foreach (var start in new[] { "MeleeAddStickBehaviour", "AddMeleeBlinkBehaviour",
                "AddMeleeDissarmBehaviour", "NullifyAllDelayBehaviour" })
                tm(start, "Start", postfix: nameof(Started));
            // These two game patches are not counted in the logged hook total.
            harmony.Patch(AccessTools.Method(typeof(BlinkDagger), nameof(BlinkDagger.DoEffect)),
                prefix: new HarmonyMethod(typeof(TechnicalAbilityRuntime), nameof(ChancePrefix)));
            harmony.Patch(AccessTools.Method(typeof(MeleeWeaponDissarm), nameof(MeleeWeaponDissarm.DoEffect)),
                prefix: new HarmonyMethod(typeof(TechnicalAbilityRuntime), nameof(ChancePrefix)));
            BetterTracingPlugin.LogPluginInfo("Optional Technical Items ability settings enabled (" + count + " TI hooks).");
        }

        /// <summary>
        /// Walks from the component up through its parents and returns the first AbilityValueSource
        /// found, or null.
        /// </summary>
        private static AbilityValueSource Source(Component component)
        {
            for (Transform current = component?.transform; current != null; current = current.parent)
            {
                AbilityValueSource source = current.GetComponent<AbilityValueSource>();
                if (source != null) return source;
            }
            return null;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool Has(Component component, string member)
        {
            AbilityValueSource source = Source(component);
            if (source?.keys == null) return false;
            // Source may sit on any copied ability object; the target component remains the TI copy.
            return Array.IndexOf(source.keys, UnitWeaponCatalog.ComponentPath(source.transform, component) + "/"
                + member) >= 0;
        }
        internal static float Number(Component component, string member, float original)
        {
            return UnitAbilityRuntime.Number(component, member, original);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ProjectileCopied(Component __instance, GameObject __result)
        {
            if (__result == null || Source(__instance)?.keys == null) return;
            if (__instance.GetType().Name == "ThrowMeleeWeaponBehaviour")
            {
                foreach (ProjectileHit hit in __result.GetComponentsInChildren<ProjectileHit>(true))
                { hit.damage *= Number(__instance, "throwDamage", 1f); hit.force *= Number(__instance, "throwKnockback", 1f); }
                foreach (MoveTransform move in __result.GetComponentsInChildren<MoveTransform>(true))
                    move.selfImpulse *= Number(__instance, "throwSpeed", 1f);
                float size = Number(__instance, "throwSize", 1f);
                // Scaling the transform alone would leave the raycast trail at its old width, so
                // the trail radius is multiplied by the same size.
                __result.transform.localScale *= size;
                foreach (RaycastTrail trail in __result.GetComponentsInChildren<RaycastTrail>(true)) trail.radius *= size;
                return;
            }
            Component homing = __result.GetComponents<Component>().FirstOrDefault(c =>
                TechnicalAbilityStats.IsTechnical(c) && c.GetType().Name == "HomingProjCustomizedBehaviour");
            if (homing == null) return;
            // The copy has awoken before Start, so Start can use the new public fields.
            homing.gameObject.AddComponent<TechnicalHomingProfile>().Configure(__instance);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void HomingStarted(Component __instance)
        {
            __instance.GetComponent<TechnicalHomingProfile>()?.Apply(__instance);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool SwapUpdate(Component __instance)
        {
            bool half = __instance.GetType().Name == "SwapDistanceHalfBehaviour";
            string member = half ? "swapHealthPercent" : "swapDistance";
            if (!Has(__instance, member)) return true;
            Unit unit = Field(__instance, "unit")?.GetValue(__instance) as Unit;
            if (unit?.data?.targetData?.mainRig == null || unit.data.mainRig == null || unit.data.Dead) return false;
            // Half mode compares health with a percentage of max health: with maxHealth 200 and a
            // setting of 30, swapping applies at 60 health or less. Distance mode compares rig
            // distance with the setting, 5 by default.
            bool want = half ? unit.data.health <= unit.data.maxHealth * Number(__instance, member, 50f) / 100f
                : Vector3.Distance(unit.data.mainRig.position, unit.data.targetData.mainRig.position)
                  <= Number(__instance, member, 5f);
            FieldInfo swapped = Field(__instance, "swapped");
            // WeaponSwap is called only when the desired state differs from the stored one, so the
            // swap happens once per change and not every frame.
            if (swapped != null && want != (bool)swapped.GetValue(__instance))
            {
                AccessTools.Method(__instance.GetType(), "WeaponSwap").Invoke(__instance, new object[] { want });
                swapped.SetValue(__instance, want);
            }
            return false;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FusionSpawned(Component __instance, Unit __result)
        {
            // Health and max health are scaled together, so a fused unit keeps its health ratio.
            if (__result?.data == null || !Has(__instance, "fusionHealth")) return;
            float multiplier = Number(__instance, "fusionHealth", 1f);
            __result.data.health *= multiplier; __result.data.maxHealth *= multiplier;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ChancePrefix(Component __instance)
        {
            return !Chances.TryGetValue(__instance, out Chance c) || c.Value >= 1f
                || (c.Value > 0f && UnityEngine.Random.value < c.Value);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Started(Component __instance)
        {
            if (Source(__instance)?.keys == null) return;
            Unit unit = __instance.GetComponentInParent<Unit>();
            if (unit == null) return;
            string type = __instance.GetType().Name;
            if (type == "NullifyAllDelayBehaviour")
            {
                foreach (DelayEvent delay in unit.GetComponentsInChildren<DelayEvent>(true))
                {
                    delay.delay = Number(__instance, "eventDelay", delay.delay);
                    delay.randomDelay = Number(__instance, "eventRandomDelay", delay.randomDelay);
                    // The private originalDelay, when present, is set to the new delay as well.
                    AccessTools.Field(typeof(DelayEvent), "originalDelay")
                        ?.SetValue(delay, delay.delay);
                }
                return;
            }
            foreach (MeleeWeapon weapon in unit.GetComponentsInChildren<MeleeWeapon>(true))
            {
                if (type == "MeleeAddStickBehaviour")
                {
                    MeleeWeaponStick stick = weapon.GetComponent<MeleeWeaponStick>();
                    if (stick == null) continue;
                    stick.time = Number(__instance, "stickDuration", stick.time);
                    stick.breakForce = Number(__instance, "stickBreakForce", stick.breakForce);
                    stick.downwardsForceOnStuckRig = Number(__instance, "stickPull", stick.downwardsForceOnStuckRig);
                    // The bool is passed as 1 or 0, and any nonzero result turns it on.
                    stick.walkBackwardsWhenStuck = Number(__instance, "stickWalkBack",
                        stick.walkBackwardsWhenStuck ? 1 : 0) != 0f;
                    continue;
                }
                if (!Has(__instance, "triggerChance")) continue;
                Component secondary = type == "AddMeleeBlinkBehaviour" ? (Component)weapon.GetComponents<BlinkDagger>().LastOrDefault()
                    : weapon.GetComponents<MeleeWeaponDissarm>().LastOrDefault();
                if (secondary == null) continue;
                // ConditionalWeakTable.Add throws for an existing key, so the old entry is removed
                // first; a restarted behaviour then replaces the chance.
                Chances.Remove(secondary);
                Chances.Add(secondary, new Chance { Value = Number(__instance, "triggerChance", 1f) });
            }
        }
    }

    /// <summary>
    /// Carries homing field overrides from a TI owner to a projectile copy and writes them into its
    /// HomingProjCustomizedBehaviour.
    /// </summary>
    internal sealed class TechnicalHomingProfile : MonoBehaviour
    {
        /// <summary>
        /// Members and values are parallel arrays: field names on the target and the numbers to
        /// write into them. As public fields, Unity copies them with the object when it is
        /// instantiated.
        /// </summary>
        public string[] members;
        public float[] values;
        private void OnEnable()
        {
            var target = GetComponents<Component>().FirstOrDefault(c =>
                TechnicalAbilityStats.IsTechnical(c) && c.GetType().Name == "HomingProjCustomizedBehaviour");
            if (target != null) { Apply(target); AccessTools.Field(target.GetType(), "counter")?.SetValue(target, 0f); }
        }
        internal void Configure(Component source)
        {
            var pairs = new[] { ("homingForce", "force"), ("homingDrag", "drag"), ("homingMinTurn", "minRot"),
                ("homingMaxTurn", "maxRot"), ("homingLift", "upForce"), ("homingPrediction", "prediction"),
                ("homingLifetime", "expiration") }.Where(pair => TechnicalAbilityRuntime.Has(source, pair.Item1)).ToArray();
            members = pairs.Select(pair => pair.Item2).ToArray();
            values = pairs.Select(pair => TechnicalAbilityRuntime.Number(source, pair.Item1, 0f)).ToArray();
        }
        internal void Apply(Component target)
        {
            if (members == null || values == null) return;
            for (int i = 0; i < Math.Min(members.Length, values.Length); i++)
            {
                // An expiration of 0 or less becomes infinity, so it never expires.
                float value = members[i] == "expiration" && values[i] <= 0f ? float.PositiveInfinity : values[i];
                AccessTools.Field(target.GetType(), members[i])?.SetValue(target, value);
            }
            if (members.Contains("minRot") || members.Contains("maxRot"))
            {
                // Keep the minimum, raise the maximum to it if needed, then pick a new turn rate between them.
                FieldInfo minField = AccessTools.Field(target.GetType(), "minRot");
                FieldInfo maxField = AccessTools.Field(target.GetType(), "maxRot");
                float minimum = (float)minField.GetValue(target);
                // With minRot 30 and maxRot 10, the maximum is raised to 30 and rot becomes 30;
                // with 10 and 30, rot is a random value between 10 and 30.
                float maximum = Math.Max(minimum, (float)maxField.GetValue(target));
                maxField.SetValue(target, maximum);
                AccessTools.Field(target.GetType(), "rot")?.SetValue(target,
                    UnityEngine.Random.Range(minimum, maximum));
            }
        }
    }
}
