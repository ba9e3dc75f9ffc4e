/*
 * Applies per-unit weapon overrides to live weapon objects and to the projectiles they spawn.
 * ApplyWeapon takes the right or left slot from the editor's or the blueprint's settings and
 * checks that the slot's stored weapon ID equals the instance's ID. It then attaches a
 * WeaponRuntimeState that holds its own copy of the slot. That state clones referenced assets
 * under hidden, inactive holders, points the weapon at the clones and writes the override values
 * into them. When the state is destroyed, RestoreReferences points each replaced reference back at
 * its original. ApplyProjectile later hands the same slot to each spawned projectile whose ID
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitWeaponRuntime
    {
        /// <summary>
        /// Overload for a Weapon component: a null weapon does nothing, otherwise its GameObject
        /// goes through the overload below.
        /// </summary>
        internal static void ApplyWeapon(
            Landfall.TABS.UnitBlueprint blueprint,
            Weapon weapon,
            HoldingHandler.HandType hand,
            bool editor
        )
        {
            if (weapon == null) return;
            ApplyWeapon(blueprint, weapon.gameObject, hand, editor);
        }

        internal static void ApplyWeapon(
            Landfall.TABS.UnitBlueprint blueprint,
            GameObject instance,
            HoldingHandler.HandType hand,
            bool editor
        )
        {
            if (instance == null) return;
            bool right = hand == HoldingHandler.HandType.Right;
            // With the editor flag set, the settings being edited come from the scene's editor
            // manager. If no manager is found, or outside the editor, the blueprint's stored
            // settings are used.
            var manager = editor ? UnityEngine.Object.FindObjectOfType<Landfall.TABS.UnitEditor.UnitEditorManager>() : null;
            var unit = manager != null ? UnitWeaponData.ForEditor(manager) : UnitWeaponData.Get(blueprint);
            var settings = right ? unit?.right : unit?.left;
            // Nothing is applied unless the hand's slot has values and its stored weapon ID equals
            // this instance's ID, so overrides saved for one weapon never reach a different weapon
            // held in that hand.
            if (settings?.HasValues != true || !settings.Matches(UnitWeaponData.Id(instance))) return;
            var state = instance.GetComponent<WeaponRuntimeState>();
            if (state?.Settings?.HasValues == true) return; // Swap handling; never re-apply.
            if (state == null) state = instance.AddComponent<WeaponRuntimeState>();
            // The state keeps a clone, so later edits to the editor or blueprint settings do not
            // change a weapon that is already applied.
            state.Settings = settings.Clone();
            state.ApplyWeapon();

            // This runs after the values are written, so the drag defaults are re-read from the
            // rigidbody and pick up any overridden drag. The cooldown counter is reset from the
            // possibly overridden startOnCooldown flag only when a key ending in that name exists;
            // otherwise it is left as it was.
            foreach (var cached in instance.GetComponents<Weapon>())
            {
                if (cached.rigidbody != null)
                {
                    cached.defaultDrag = cached.rigidbody.drag;
                    cached.defaultAngularDrag = cached.rigidbody.angularDrag;
                }
                if (settings.values.Any(value => value.key.EndsWith("/startOnCooldown", StringComparison.Ordinal)))
                    cached.internalCounter = cached.startOnCooldown ? 0 : 10000;
            }
        }

        internal static void ApplyProjectile(RangeWeapon weapon, GameObject projectile)
        {
            if (projectile == null) return;
            // Projectile overrides count only when the weapon's current spawn object has the
            // projectile ID stored in the slot; on a mismatch the settings become null.
            var settings = weapon.GetComponent<WeaponRuntimeState>()?.Settings;
            if (settings != null && !settings.MatchesProjectile(UnitWeaponData.Id(weapon.ObjectToSpawn))) settings = null;
            var state = projectile.GetComponent<WeaponProjectileState>();
            // A projectile with no state and nothing to apply is skipped. One that already carries
            // a state still gets Apply, with null settings when the IDs did not match.
            if (state == null && settings?.HasValues != true) return;
            if (state == null) state = projectile.AddComponent<WeaponProjectileState>();
            state.Apply(settings, weapon.ObjectToSpawn);
        }

        internal static void ApplyValues(IEnumerable<WeaponParameter> parameters, WeaponSlotSettings settings)
        {
            if (settings?.values == null) return;
            // Each parameter whose key has a stored value receives it, and the rest keep their
            // current setting. ToDictionary needs unique keys, which Clone provides by keeping one
            // value per key.
            var by = settings.values.ToDictionary(value => value.key, value => value);
            foreach (var parameter in parameters)
                if (by.TryGetValue(parameter.Key, out var value)) parameter.Apply(value);
        }
    }

    /// <summary>
    /// Lives on a weapon instance and holds its slot settings plus every asset reference it
    /// replaced, so the originals can be put back.
    /// </summary>
    internal sealed class WeaponRuntimeState : MonoBehaviour
    {
        /// <summary>
        /// Each entry pairs an original asset with a callback that writes an asset into the owner's
        /// reference; RestoreReferences replays them with the originals.
        /// </summary>
        readonly List<UnitWeaponCatalog.AssetReference> _originalReferences = new();
        /// <summary>
        /// _owned holds effect clones and is parented to the weapon, while _castSounds holds
        /// projectile copies for sound overrides and has no parent. Both are created inactive and
        /// HideAndDontSave, so clones under them stay inactive in the hierarchy.
        /// </summary>
        GameObject _owned, _castSounds;
        internal WeaponSlotSettings Settings;

        /// <summary>
        /// Cast-sound copies are made first, so ObjectToSpawn already points at the copy when
        /// references are prepared and values are written. Burst limits and the hand rotation are
        /// adjusted last, from the final values.
        /// </summary>
        internal void ApplyWeapon()
        {
            PrepareCastSounds();
            PrepareReferences(gameObject, "w", Settings);
            UnitWeaponRuntime.ApplyValues(UnitWeaponCatalog.Build(gameObject, null, false), Settings);
            StepBursts();
            var holdable = GetComponent<Holdable>();
            if (holdable?.holdableData != null)
            {
                // A missing rotation key reads as 0, so with no keys the rotation is identity and
                // the hold data is unchanged. Otherwise the offset is pre-multiplied onto both
                // stored rotations; for example, w:rotation.y = 90 turns forward and up by 90
                // degrees about Y.
                var rotation = Quaternion.Euler(new Vector3(Number("w:rotation.x"), Number("w:rotation.y"), Number("w:rotation.z")));
                holdable.holdableData.forwardRotation = rotation * holdable.holdableData.forwardRotation;
                holdable.holdableData.upRotation = rotation * holdable.holdableData.upRotation;
            }
        }

        void StepBursts()
        {
            foreach (var weapon in GetComponentsInChildren<RangeWeapon>(true))
            {
                // Keys for a nested ranged component are "w:", then its path from this weapon's
                // transform, then "/".
                string prefix = "w:" + UnitWeaponCatalog.ComponentPath(transform, weapon) + "/";
                // When WeaponBurstRules reports that stepping is needed for this component's keys
                // and counts, the component is limited to one projectile per frame.
                if (WeaponBurstRules.NeedsStepping(
                    key => Settings.values.Any(value => value.key == key),
                    prefix,
                    weapon.maxProjectilesPerFrane,
                    weapon.numberOfObjects
                ))
                    weapon.maxProjectilesPerFrane = 1;
            }
        }

        void PrepareCastSounds()
        {
            foreach (var weapon in GetComponentsInChildren<RangeWeapon>(true))
            {
                string prefix = "w:" + UnitWeaponCatalog.ComponentPath(transform, weapon) + "/";
                // Only ranged components that have a SoundRef, soundPitch or soundVolume override
                // and a fallback cast sound get their own projectile copy.
                if (Settings?.values?.Any(value => value.key == prefix + "SoundRef" || value.key == prefix + "soundPitch" || value.key == prefix + "soundVolume") != true)
                    continue;
                if (WeaponCastSound.Fallback(weapon) == null) continue;
                // Created once per state and shared by all copied projectiles.
                if (_castSounds == null)
                {
                    _castSounds = new GameObject("BetterTracingCastSounds") { hideFlags = HideFlags.HideAndDontSave };
                    _castSounds.SetActive(false);
                }

                var original = weapon.ObjectToSpawn;
                var clone = UnityEngine.Object.Instantiate(original, _castSounds.transform);
                // SoundRef is read during the clone's Awake. Keep this source clone
                // inactive, then release only the completed clone to the runtime.
                clone.SetActive(true);
                // The replacer ignores a destroyed weapon, so restoring after the weapon is gone
                // does not touch a dead object.
                _originalReferences.Add(new UnitWeaponCatalog.AssetReference
                {
                    Asset = original,
                    Owner = weapon,
                    Replace = asset => { if (weapon != null) weapon.ObjectToSpawn = asset; }
                });
                weapon.ObjectToSpawn = clone;
            }
        }

        /// <summary>
        /// Returns the first value with the key, or 0 when the settings or the key are missing.
        /// </summary>
        internal float Number(string key) =>
            Settings?.values?.FirstOrDefault(value => value.key == key)?.number ?? 0;

        /// <summary>
        /// Clones each referenced asset that either has overrides under its key or needs explosion
        /// damage scaled, and points the reference at the clone. It then recurses into the clone
        /// with the reference's key as prefix. Depth runs from 0 to 2, which stops self-referencing
        /// assets from recursing without end.
        /// </summary>
        internal void PrepareReferences(GameObject root, string prefix, WeaponSlotSettings settings, int depth = 0)
        {
            if (depth > 2 || settings?.HasValues != true) return;
            // The references are copied to an array first, because Replace changes them during the
            // loop.
            foreach (var reference in UnitWeaponCatalog.References(root, prefix).ToArray())
            {
                float gameplayMultiplier = 1f;
                var melee = reference.Owner as MeleeWeaponSpawn;
                var parent = melee != null
                    ? melee.GetComponent<CollisionWeapon>() ?? melee.GetComponentInParent<CollisionWeapon>()
                    : null;
                // Cleanup applies only to a melee spawn whose CollisionWeapon, on itself or a
                // parent, has a friendly-damage multiplier under the slot's key for that
                // component's path, and whose asset contains an Explosion.
                bool cleanup = parent != null &&
                    reference.Asset.GetComponentInChildren<Explosion>(true) != null &&
                    WeaponFriendlyDamageRules.TryMultiplier(
                        settings,
                        prefix + ":" + UnitWeaponCatalog.ComponentPath(root.transform, parent),
                        out gameplayMultiplier);
                // scope is true when any override key starts with this reference's key followed by
                // ':'.
                bool scope = settings.values.Any(value => value.key.StartsWith(reference.Key + ":", StringComparison.Ordinal));
                if (!cleanup && !scope) continue;
                if (_owned == null)
                {
                    _owned = new GameObject("BetterTracingWeaponEffects") { hideFlags = HideFlags.HideAndDontSave };
                    _owned.SetActive(false);
                    // Parenting the holder to the weapon means its clones are destroyed together
                    // with the weapon.
                    _owned.transform.SetParent(transform, false);
                }
                var clone = UnityEngine.Object.Instantiate(reference.Asset, _owned.transform);
                clone.SetActive(true);
                _originalReferences.Add(reference);
                reference.Replace(clone);
                // Nested references are replaced before values are written, so the scan below sees
                // the clone's already-swapped references.
                PrepareReferences(clone, reference.Key, settings, depth + 1);
                EffectRadiusVisuals.Configure(clone, settings, reference.Key);
                UnitWeaponRuntime.ApplyValues(UnitWeaponCatalog.Scan(clone, reference.Key, 0, false), settings);
                if (cleanup) WeaponExplosionDamage.Configure(clone, gameplayMultiplier);
                if (scope) TagEffectVariants(clone, reference.Key, settings);
            }
        }

        /// <summary>
        /// Gives each effect in the clone a new effectID built from its type, its current ID, its
        /// path and the sorted overrides under this prefix. Effects with identical inputs share an
        /// ID, while copies that differ in any override get different ones.
        /// </summary>
        internal static void TagEffectVariants(GameObject clone, string prefix, WeaponSlotSettings settings)
        {
            // Sorting with an ordinal comparer makes the hash independent of the order of the
            // stored list.
            var values = settings.values.Where(value => value.key.StartsWith(prefix + ":", StringComparison.Ordinal))
                                .OrderBy(value => value.key, StringComparer.Ordinal).ToArray();
            foreach (var effect in clone.GetComponentsInChildren<UnitEffectBase>(true))
            {
                unchecked
                {
                    // This is a 32-bit FNV-1a hash. After each string an extra zero is mixed in,
                    // so "ab" followed by "c" hashes differently from "a" followed by "bc".
                    uint hash = 2166136261u;
                    void Add(string text)
                    {
                        foreach (char ch in text) hash = (hash ^ ch) * 16777619u;
                        hash = (hash ^ 0u) * 16777619u;
                    }
                    Add(effect.GetType().FullName);
                    Add(effect.effectID.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    Add(UnitWeaponCatalog.ComponentPath(clone.transform, effect));
                    foreach (var value in values)
                    {
                        Add(value.key.Substring(prefix.Length));
                        // The "R" format round-trips the float, so any numeric difference changes
                        // the hash.
                        Add(value.number.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                        Add(value.text ?? "");
                    }
                    // Setting the top bit makes every derived ID a negative int.
                    effect.effectID = (int)(hash | 0x80000000u);
                }
            }
        }

        /// <summary>
        /// Puts every replaced reference back and clears the list, so a second call leaves
        /// references alone. The holders are deactivated before Destroy, which only takes effect at
        /// the end of the frame, so the clones stop at once.
        /// </summary>
        internal void RestoreReferences()
        {
            foreach (var reference in _originalReferences) reference.Replace(reference.Asset);
            _originalReferences.Clear();
            if (_owned != null)
            {
                _owned.SetActive(false);
                UnityEngine.Object.Destroy(_owned);
            }
            _owned = null;
            if (_castSounds != null)
            {
                _castSounds.SetActive(false);
                UnityEngine.Object.Destroy(_castSounds);
            }
            _castSounds = null;
        }

        void OnDestroy() => RestoreReferences();
    }
}
