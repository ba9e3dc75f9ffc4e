/*
 * Resizes explosion and storm-cloud radii under a spawned object, and its visible effect along
 * with them. Configure reads keyed numbers from weapon slot settings. It attaches this component
 * the first time any matching key exists and records native radii and curves once. Every call then
 * stores per-component target radii and factors relative to those natives. Apply writes the
 * targets onto the components and, unless the object carries a Unit or Weapon, scales the
 * transform, particles and line effects by the change from the factor already rendered. OnEnable
 * reruns Apply, and Reset returns everything to the natives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class EffectRadiusVisuals : MonoBehaviour
    {
        public Explosion[] blasts;
        public float[] nativeRadii;
        public float[] targets;
        public float[] factors;
        public ExplosionRadiusCurve[] drivers;
        public AnimationCurve[] nativeCurves;
        public StormCloud[] clouds;
        public float[] cloudRadii;
        public float[] cloudFactors;
        public float[] cloudTargets;
        /// <summary>
        /// The factor the transform currently shows. Apply scales by measured divided by this, so
        /// repeated calls replace the old factor rather than stacking on it.
        /// </summary>
        public float rendered = 1f;

        /// <summary>
        /// Non-public members read by name through Harmony's AccessTools; Apply writes them.
        /// </summary>
        private static readonly FieldInfo CurveRadius =
            AccessTools.Field(typeof(ExplosionRadiusCurve), "originalRadius");
        private static readonly FieldInfo AnimationReady =
            AccessTools.Field(typeof(CodeAnimation), "inited");
        private static readonly FieldInfo AnimationScale =
            AccessTools.Field(typeof(CodeAnimation), "defaultScale");

        internal static void Configure(GameObject root, WeaponSlotSettings settings, string prefix)
        {
            if (root == null) return;
            var state = root.GetComponent<EffectRadiusVisuals>();
            // Setting entries become a key-to-number map. Duplicate keys make ToDictionary throw,
            // and null settings give an empty map.
            var values = (settings?.values ?? new List<WeaponSettingValue>()).ToDictionary(value => value.key, value => value.number);
            if (state == null)
            {
                Explosion[] allBlasts = root.GetComponentsInChildren<Explosion>(true)
                    .Where(component => Owned(root.transform, component.transform)).ToArray();
                StormCloud[] allClouds = root.GetComponentsInChildren<StormCloud>(true)
                    .Where(component => Owned(root.transform, component.transform)).ToArray();
                // The component is attached only if at least one owned explosion or cloud has its
                // key present, so objects without matching settings stay untouched.
                if (!allBlasts.Any(component => values.ContainsKey(Key(root, component, prefix, "radius")))
                    && !allClouds.Any(component => values.ContainsKey(Key(root, component, prefix, "cloudRadius"))))
                    return;
                state = root.AddComponent<EffectRadiusVisuals>();
                state.blasts = allBlasts;
                // Natives are captured only on this first attach, so later calls measure against
                // them, not against radii Apply has written since.
                state.nativeRadii = allBlasts.Select(component => component.radius).ToArray();
                state.drivers = allBlasts.Select(component => component.GetComponent<ExplosionRadiusCurve>()).ToArray();
                state.nativeCurves = state.drivers.Select(driver => driver != null
                    ? UnitWeaponCatalog.RescaleCurve(driver.radiusCurve, 1f, 1f) : null).ToArray();
                state.clouds = allClouds;
                state.cloudRadii = allClouds.Select(component => component.cloudRadius).ToArray();
            }
            // Every array is built in blasts or clouds order, so index i refers to the same
            // component in each.
            state.factors = state.blasts.Select((component, index) =>
                Ratio(values, Key(root, component, prefix, "radius"), state.nativeRadii[index])).ToArray();
            state.targets = state.blasts.Select((component, index) =>
            {
                // A finite, non-negative value becomes the target; anything else keeps the native
                // radius.
                return values.TryGetValue(Key(root, component, prefix, "radius"), out var value)
                    && FormationMember.Finite(value) && value >= 0f ? value : state.nativeRadii[index];
            }).ToArray();
            state.cloudFactors = state.clouds.Select((component, index) =>
                Ratio(values, Key(root, component, prefix, "cloudRadius"), state.cloudRadii[index])).ToArray();
            state.cloudTargets = state.clouds.Select((component, index) =>
            {
                return values.TryGetValue(Key(root, component, prefix, "cloudRadius"), out var value)
                    && FormationMember.Finite(value) && value >= 0f ? value : state.cloudRadii[index];
            }).ToArray();
            // Inactive objects are picked up by OnEnable when they activate.
            if (root.activeInHierarchy) state.Apply();
        }

        /// <summary>
        /// Builds the prefix, a colon, the path given by UnitWeaponCatalog.ComponentPath, a slash
        /// and the member, e.g. "w:Blast/radius" for prefix "w" and path "Blast".
        /// </summary>
        private static string Key(GameObject root, Component component, string prefix, string member)
        {
            return prefix + ":" + UnitWeaponCatalog.ComponentPath(root.transform, component) + "/" + member;
        }

        /// <summary>
        /// A missing, non-finite, negative or unchanged value gives 1. Otherwise the result is
        /// value over original: native 4 with value 6 gives 1.5, and native 0 with value 3 divides
        /// by 1 and gives 3.
        /// </summary>
        private static float Ratio(Dictionary<string, float> values, string key, float original)
        {
            if (!values.TryGetValue(key, out var value) || !FormationMember.Finite(value) || value < 0f
                || value == original) return 1f;
            return value / (original > 0f ? original : 1f);
        }

        internal static void Reset(GameObject root)
        {
            var state = root != null ? root.GetComponent<EffectRadiusVisuals>() : null;
            if (state?.nativeRadii == null) return;
            // rendered is left unchanged, so the next Apply measures 1 and scales the transform by
            // 1 / rendered back to its unscaled size.
            state.factors = state.nativeRadii.Select(_ => 1f).ToArray();
            state.targets = state.nativeRadii.ToArray();
            state.cloudFactors = state.cloudRadii.Select(_ => 1f).ToArray();
            state.cloudTargets = state.cloudRadii.ToArray();
            if (root.activeInHierarchy) state.Apply();
        }

        internal static bool Owned(Transform root, Transform node)
        {
            while (node != null && node != root)
            {
                if (node.GetComponent<AbilityTemplateMarker>() != null
                    || node.GetComponent<UnitBaseTemplateMarker>() != null
                    || node.name == "BetterTracingWeaponEffects"
                    || node.GetComponent<Landfall.TABS.Unit>() != null) return false;
                node = node.parent;
            }
            return true;
        }

        private void OnEnable()
        {
            if (nativeRadii != null) Apply();
        }

        private void Apply()
        {
            for (int index = 0; index < blasts.Length; index++)
            {
                if (blasts[index] == null) continue;
                float factor = factors[index];
                blasts[index].radius = targets[index];
                var driver = drivers[index];
                if (driver != null && nativeCurves[index] != null)
                {
                    // The curve is rebuilt from the stored native baseline each time, so factors
                    // do not compound.
                    driver.radiusCurve = UnitWeaponCatalog.RescaleCurve(nativeCurves[index], 1f, factor);
                    CurveRadius.SetValue(driver, blasts[index].radius);
                }
            }
            for (int index = 0; index < clouds.Length; index++)
                if (clouds[index] != null) clouds[index].cloudRadius = cloudTargets[index];

            // FirstOrDefault yields 0 both for "nothing differs from 1" and for an actual zero
            // factor, hence the Contains checks. Blasts are preferred over clouds, and 1 is used
            // only when no factor differs and none is zero.
            float measured = factors.FirstOrDefault(factor => factor != 1f);
            if (measured == 0f && !factors.Contains(0f))
                measured = cloudFactors.FirstOrDefault(factor => factor != 1f);
            if (measured == 0f && !factors.Contains(0f) && !cloudFactors.Contains(0f)) measured = 1f;
            // Radii are still written on units and weapons, but their transform is never rescaled.
            if (GetComponent<Landfall.TABS.Unit>() != null || GetComponent<Weapon>() != null) return;
            // A zero factor is clamped so that adjust never becomes zero or divides by zero.
            measured = Mathf.Max(1e-4f, measured);
            if (measured == rendered) return;
            float adjust = measured / rendered;
            // Particles and lines are captured before localScale changes, because Resize needs the
            // old space matrices.
            var particles = EffectRadiusParticles.Capture(gameObject);
            var lines = EffectRadiusLines.Capture(gameObject);
            transform.localScale *= adjust;
            var animation = GetComponent<CodeAnimation>();
            // Once the animation is initialised, its stored default scale is multiplied too, so it
            // matches the new local scale.
            if (animation != null && (bool)AnimationReady.GetValue(animation))
                AnimationScale.SetValue(animation, (Vector3)AnimationScale.GetValue(animation) * adjust);
            EffectRadiusParticles.Resize(particles, transform.position, adjust);
            EffectRadiusLines.Resize(lines, transform.position, adjust);
            rendered = measured;
        }
    }
}
