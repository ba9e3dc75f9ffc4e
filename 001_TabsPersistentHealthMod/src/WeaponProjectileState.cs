/*
 * Resets a fired projectile to its authored values and reapplies slot settings each time Apply
 * runs, then optionally ends it after a lifetime or travel distance. WeaponProjectileState
 * snapshots the authored parameters and scale once, restores them on every Apply, and then layers
 * on the settings, scale, particle size, radius visuals, effect references, damage tracking and
 * flight limits. AfterNativeStats runs after the game's projectile stats. WeaponProjectileFlight
 * counts time and distance and returns the object to its pool or destroys it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS.AI;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class WeaponProjectileState : MonoBehaviour
    {
        private List<WeaponParameter> _parameters;
        private List<WeaponSettingValue> _original;
        private Vector3 _scale;
        private WeaponRuntimeState _effects;
        private WeaponSlotSettings _settings;

        /// <summary>
        /// The first call scans this object's "p" parameters and takes each one's original value
        /// from the prefab by key, falling back to its current value. Later calls reuse this
        /// snapshot, so repeated settings do not compound on earlier results.
        /// </summary>
        internal void Apply(WeaponSlotSettings settings, GameObject prefab)
        {
            _settings = settings;
            EffectRadiusVisuals.Reset(gameObject);
            _effects?.RestoreReferences();
            WeaponSignedPercentage.Reset(gameObject);
            if (_parameters == null)
            {
                _scale = prefab != null ? prefab.transform.localScale : transform.localScale;
                _parameters = UnitWeaponCatalog.Scan(gameObject, "p", 0);
                var authored = Enumerable.ToDictionary(UnitWeaponCatalog.Scan(prefab, "p", 0),
                    parameter => parameter.Key, parameter => parameter.Value());
                _original = Enumerable.Select(_parameters, parameter => authored.TryGetValue(parameter.Key, out var value) ? value : parameter.Value()).ToList();
            }

            // Authored scale is restored before the settings multiply it.
            transform.localScale = _scale;
            for (var index = 0; index < _parameters.Count; index++)
            {
                var parameter = _parameters[index];
                var original = _original[index];
                if (parameter.Kind == WeaponValueKind.Text)
                {
                    parameter.WriteText?.Invoke(original.text ?? "");
                    continue;
                }

                parameter.Write?.Invoke(original.number);
            }

            UnitWeaponRuntime.ApplyValues(_parameters, settings);
            // The "p:scale" factor is computed relative to one and then multiplied onto the
            // authored scale.
            var size = WeaponScaleRules.Apply(Vector3.one, settings, "p:scale");
            transform.localScale = Vector3.Scale(_scale, size);
            WeaponParticleSize.Apply(gameObject, size);
            EffectRadiusVisuals.Configure(gameObject, settings, "p");
            if (settings?.HasValues == true)
            {
                // Created only when settings have values. Once created, it is kept, and its
                // references are restored at the start of the next Apply.
                _effects ??= gameObject.AddComponent<WeaponRuntimeState>();
                _effects.PrepareReferences(gameObject, "p", settings);
            }

            WeaponProjectileDamage.Begin(gameObject, settings?.HasValues == true);
            var flight = GetComponent<WeaponProjectileFlight>();
            // A missing key gives 0, which turns that limit off.
            var lifetime = (float)(settings?.values?.FirstOrDefault(value => value.key == "p:lifetime")?.number ?? 0d);
            var distance = (float)(settings?.values?.FirstOrDefault(value => value.key == "p:distance")?.number ?? 0d);
            // A limit alone adds the component. An existing component is always restarted, so two
            // zero limits disable it.
            if (flight == null && (lifetime > 0f || distance > 0f)) flight = gameObject.AddComponent<WeaponProjectileFlight>();
            flight?.Begin(lifetime, distance);
        }

        /// <summary>
        /// Each ProjectileHit whose private hitEffects is set gets its force multiplied by 3 ×
        /// level², or by 3 with no Level: level 2 gives ×12. Any worldImpulse.y parameter is then
        /// rewritten from the settings.
        /// </summary>
        internal void AfterNativeStats()
        {
            foreach (var hit in GetComponentsInChildren<ProjectileHit>(true))
            {
                if (HarmonyLib.AccessTools.Field(typeof(ProjectileHit), "hitEffects").GetValue(hit) == null) continue;
                var level = hit.GetComponentInParent<Level>();
                hit.force *= 3f * (level != null ? Mathf.Pow(level.level, 2f) : 1f);
            }
            if (_settings?.values == null || _parameters == null) return;
            foreach (var parameter in _parameters)
            {
                if (parameter.Member != "worldImpulse.y") continue;
                var value = Enumerable.FirstOrDefault(_settings.values, entry => entry.key == parameter.Key);
                if (value != null) parameter.Write?.Invoke(value.number);
            }
        }
    }
    internal sealed class WeaponProjectileFlight : MonoBehaviour
    {
        private float _lifetime;
        private float _distance;
        private float _elapsed;
        private float _travelled;
        private Vector3 _previous;

        /// <summary>
        /// Negative limits are clamped to zero, and with both at zero the component disables
        /// itself.
        /// </summary>
        internal void Begin(float lifetime, float distance)
        {
            _lifetime = Math.Max(0f, lifetime);
            _distance = Math.Max(0f, distance);
            _elapsed = _travelled = 0f;
            _previous = transform.position;
            enabled = _lifetime > 0f || _distance > 0f;
        }

        /// <summary>
        /// Adds frame time and the distance moved since the last frame. The projectile ends once
        /// any positive limit is reached, returning to its pool through the first pool-managed
        /// IPoolable that has a release action, or being destroyed otherwise.
        /// </summary>
        private void Update()
        {
            _elapsed += Time.deltaTime;
            _travelled += Vector3.Distance(_previous, transform.position);
            _previous = transform.position;
            if ((_lifetime <= 0f || _elapsed < _lifetime) &&
                (_distance <= 0f || _travelled < _distance)) return;
            enabled = false;
            var pool = Enumerable.FirstOrDefault(GetComponents<GameObjectPooling.IPoolable>(),
                component => component.IsManagedByPool && component.ReleaseSelf != null);
            if (pool != null) pool.ReleaseSelf();
            else Destroy(gameObject);
        }
    }
}
