/*
 * Routes weapon explosion damage, magazine timing, burst stepping, shot direction, friendly damage
 * and projectile visuals through per-weapon setting values. A Harmony transpiler rewrites
 * Explosion.Explode so both native damage calls go through WeaponExplosionDamage.TakeDamage. That
 * method scales or drops damage on teammates using the multiplier that Configure stores on each
 * Explosion. The rule classes are static helpers over setting keys; WeaponMagazineRules.Apply also
 * edits a draft, adding or removing derived cooldown and reload values. The visual helpers rescale
 * held or loaded projectile models from the local scale first seen for each object.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Pathfinding;
using Unity.Entities;
using UnityEngine;
using RuntimeUnit = Landfall.TABS.Unit;

namespace Tabs.PersistentHealth.Mod {
    internal static class WeaponExplosionDamage {
        /// <summary>
        /// Includes inactive children and reuses an existing state component, so calling again on
        /// the same effect only overwrites the multiplier.
        /// </summary>
        internal static void Configure(GameObject effect, float multiplier) {
            foreach (Explosion explosion in effect.GetComponentsInChildren<Explosion>(true))
                (explosion.GetComponent<WeaponExplosionDamageState>() ??
                    explosion.gameObject.AddComponent<WeaponExplosionDamageState>()).
                    friendlyMultiplier = multiplier;
        }

        /// <summary>
        /// Receives the native call's arguments plus the Explosion and a flag that the transpiler
        /// sets to false at the flat damage call and true at the percentage call. Explosions with
        /// no state component pass straight through unscaled.
        /// </summary>
        internal static void TakeDamage(Damagable target, float damage,
            Vector3 direction, RuntimeUnit source, DamageType damageType,
            Explosion explosion, bool percentageDamage) {
            WeaponExplosionDamageState state =
                explosion.GetComponent<WeaponExplosionDamageState>();
            if (state != null) {
                RuntimeUnit unit = target.GetComponentInParent<RuntimeUnit>();
                TeamHolder teamHolder =
                    explosion.GetComponentInParent<TeamHolder>();
                RuntimeUnit owner = source != null ? source :
                    explosion.GetComponentInParent<RuntimeUnit>();
                // The TeamHolder's team wins when present; otherwise the passed source or the
                // explosion's parent unit decides. A target with no unit is never friendly.
                bool friendly = unit != null && (teamHolder != null ?
                    unit.Team == teamHolder.team : owner != null && unit.Team == owner.Team);
                // Example: 50 damage to a teammate with multiplier 0.5 becomes 25; damage to
                // enemies is unchanged.
                damage = WeaponFriendlyDamageRules.Scale(
                    damage, friendly, state.friendlyMultiplier);
                // With a zero multiplier the forwarded call is skipped entirely, so no zero-damage
                // call reaches the target.
                if (friendly && state.friendlyMultiplier == 0f) return;
            }
            WeaponProjectileDamage.ExplosionDamage(
                target, damage, direction, source, damageType, explosion,
                percentageDamage);
        }
    }

    [HarmonyPatch(typeof(Explosion), "Explode")]
    internal static class WeaponExplosionDamagePatch {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions) {
            MethodInfo native = AccessTools.Method(typeof(Damagable),
                "TakeDamage", new Type[] { typeof(float), typeof(Vector3),
                    typeof(RuntimeUnit), typeof(DamageType) });
            MethodInfo wrapper = AccessTools.Method(
                typeof(WeaponExplosionDamage), "TakeDamage");
            // Instructions are copied so the edits below do not alter the instances Harmony passed
            // in.
            List<CodeInstruction> output = instructions.Select(
                instruction => new CodeInstruction(instruction)).ToList();
            int percentageGateLoads = 0;
            // First pass finds the load of percentDamage that is compared with the constant 0 and
            // swaps it for a call to GateValue. The Explosion reference already on the stack for
            // ldfld becomes that call's argument.
            for (int i = 0; i < output.Count - 2; i++) {
                CodeInstruction load = output[i];
                if (load.opcode != OpCodes.Ldfld) continue;
                FieldInfo field = load.operand as FieldInfo;
                if (field == null || field.DeclaringType != typeof(Explosion) ||
                    field.Name != "percentDamage") continue;
                if (output[i + 1].opcode != OpCodes.Ldc_R4 ||
                    !object.Equals(output[i + 1].operand, 0f)) continue;
                load.opcode = OpCodes.Call;
                load.operand = AccessTools.Method(typeof(WeaponSignedPercentage),
                    "GateValue");
                percentageGateLoads++;
            }
            // Exactly one match is required, so a changed game method makes patching throw instead
            // of running with a half-applied gate.
            if (percentageGateLoads != 1)
                throw new InvalidOperationException(
                    "Native percentage explosion gate changed (" +
                        "expected one gate).");
            int calls = 0;
            // Second pass finds each native TakeDamage call, then pushes the Explosion (ldarg_0)
            // and a flat/percentage flag after the native arguments so the stack matches the
            // wrapper's signature. The two i++ steps leave i on the call, and the loop's own
            // increment moves past it.
            for (int i = 0; i < output.Count; i++) {
                CodeInstruction instruction = output[i];
                if (!instruction.Calls(native)) continue;
                // Labels and exception blocks move to the first inserted load, so branches that
                // targeted the call still run the added pushes.
                output.Insert(i++, new CodeInstruction(OpCodes.Ldarg_0)
                    .MoveLabelsFrom(instruction).MoveBlocksFrom(instruction));
                output.Insert(i++, new CodeInstruction(calls == 0 ?
                    OpCodes.Ldc_I4_0 : OpCodes.Ldc_I4_1));
                // The wrapper is static, so the opcode becomes call whatever the original call
                // opcode was.
                instruction.opcode = OpCodes.Call;
                instruction.operand = wrapper;
                calls++;
            }
            // Both the flat and the percentage call sites must be rewritten; any other count
            // aborts the patch.
            if (calls != 2)
                throw new InvalidOperationException(
                    "Native explosion damage call sites changed (" +
                        "expected flat and percentage damage).");
            return output;
        }
    }

    internal static class WeaponMagazineRules {
        internal const string Magazine = "magSize";
        internal const string Cooldown = "internalCooldown";
        internal const string Reload = "reloadTime";
        internal const string EveryShot = "useSpawnDelayForEveryShot";
        internal const string WindUp = "spawnDelay";
        internal const float MinimumGap = .2f;
        internal const float GapShare = .2f;

        /// <summary>
        /// A magazine key must start with "w:" and end with "/magSize".
        /// </summary>
        internal static bool IsMagazine(string key) =>
            key != null && key.EndsWith("/" + Magazine, StringComparison.Ordinal) &&
                key.StartsWith("w:", StringComparison.Ordinal);

        /// <summary>
        /// Keeps the trailing slash, e.g. "w:gun/magSize" gives "w:gun/", to which the other member
        /// names are appended.
        /// </summary>
        internal static string Prefix(string magazineKey) =>
            magazineKey.Substring(0, magazineKey.Length - Magazine.Length);

        /// <summary>
        /// Example: cooldown 2 and wind-up 0.5 give max(0.7, 0.4) = 0.7, capped at 2, so the gap is
        /// 0.7.
        /// </summary>
        internal static float ShotGap(float cooldown, float windUp) =>
            Round(Math.Min(cooldown,
                Math.Max(windUp + MinimumGap, cooldown * GapShare)));

        /// <summary>
        /// Continuing the example, reload is 2 - 0.7 = 1.3; it never goes below zero.
        /// </summary>
        internal static float ReloadAfter(float cooldown, float gap) =>
            Round(Math.Max(0f, cooldown - gap));

        /// <summary>
        /// Rounding to two decimals keeps the computed values comparable with saved ones in Apply's
        /// equality checks.
        /// </summary>
        private static float Round(float value) =>
            (float)Math.Round(value, 2);

        internal static bool Companions(IReadOnlyDictionary<string, WeaponSettingValue> defaults,
            string prefix, out float gap, out float reload, out bool everyShot) {
            gap = reload = 0f;
            everyShot = false;
            if (!defaults.TryGetValue(prefix + Magazine, out WeaponSettingValue magazine) ||
                !defaults.TryGetValue(prefix + Cooldown, out WeaponSettingValue cooldownValue) ||
                !defaults.TryGetValue(prefix + Reload, out WeaponSettingValue reloadValue))
                return false;
            // Companions exist only for weapons whose defaults are single-shot, have no reload and
            // have a positive cooldown.
            if (magazine.number > 1 || reloadValue.number > 0 || cooldownValue.number <= 0) return false;
            float windUp = defaults.TryGetValue(prefix + WindUp, out WeaponSettingValue spawnValue) ?
                spawnValue.number : 0f;
            gap = ShotGap(cooldownValue.number, windUp); reload = ReloadAfter(cooldownValue.number, gap);
            // Only true when the weapon has a wind-up and its default EveryShot value is 0, which
            // also guarantees that key exists in defaults.
            everyShot = windUp > 0 && defaults.TryGetValue(prefix + EveryShot, out WeaponSettingValue value) && value.number == 0;
            return true;
        }

        internal static List<string> Apply(WeaponSlotSettings draft,
            IReadOnlyDictionary<string, WeaponSettingValue> defaults,
            string magazineKey, float magazine) {
            List<string> changed = new List<string>();
            // Saved and Put look up and write the draft values by key.
            WeaponSettingValue Saved(string key) => draft.values.Find(item => item.key == key);
            void Put(string key, float value) {
                draft.values.RemoveAll(item => item.key == key);
                // Only values that differ from the default are stored. defaults[key] is safe
                // because Companions confirmed each key that Put is given.
                if (value != defaults[key].number) draft.values.Add(new WeaponSettingValue { key = key, number = value });
                changed.Add(key);
            }
            // Removes a saved value only when it still equals the automatic one, so a value the
            // user edited by hand is kept.
            void Undo(string key, float automatic) {
                WeaponSettingValue saved = Saved(key);
                if (saved != null && saved.number == automatic) {
                    draft.values.Remove(saved); changed.Add(key);
                }
            }
            if (draft?.values == null || !IsMagazine(magazineKey))
                return changed;
            string prefix = Prefix(magazineKey);
            if (!Companions(defaults, prefix, out float gap,
                    out float reload, out bool everyShot)) return changed;
            string cooldownKey = prefix + Cooldown, reloadKey = prefix + Reload;
            string spawnDelayKey = prefix + EveryShot;
            if (magazine > 1) {
                WeaponSettingValue cooldown = Saved(cooldownKey);
                WeaponSettingValue reloadValue = Saved(reloadKey);
                // If the user already saved a cooldown or reload that differs from the derived
                // one, nothing is overwritten.
                if ((cooldown != null && cooldown.number != gap) ||
                    (reloadValue != null && reloadValue.number != reload)) return changed;
                Put(cooldownKey, gap); Put(reloadKey, reload);
                if (everyShot) Put(spawnDelayKey, 1);
            } else {
                Undo(cooldownKey, gap);
                Undo(reloadKey, reload);
                if (everyShot) Undo(spawnDelayKey, 1);
            }
            return changed;
        }
    }

    internal static class WeaponBurstRules {
        internal static readonly string[] Timing = {
            "delayPerSpawn", "useRandomDelay", "minRandom", "maxRandom" };

        /// <summary>
        /// Returns false unless perFrame is 0, more than one projectile is fired and the per-frame
        /// key is unsaved; it is then true only if any timing key is saved.
        /// </summary>
        internal static bool NeedsStepping(Func<string, bool> saved,
            string prefix, int perFrame, int projectiles) {
            if (perFrame != 0 || projectiles <= 1 ||
                saved(prefix + "maxProjectilesPerFrane"))
                return false;
            foreach (string name in Timing)
                if (saved(prefix + name)) return true;
            return false;
        }
    }

    internal static class WeaponShotDirectionRules {
        internal const int Native = 0, Up = 1, LevelToTarget = 2, UnitForward = 3;

        internal static bool TryResolve(int mode,
            (float x, float y, float z) toTarget,
            (float x, float y, float z) shootForward,
            (float x, float y, float z) unitForward,
            bool hasTarget, bool hasUnit,
            out (float x, float y, float z) direction) {
            // Native and unknown modes return false, leaving the direction to the caller.
            direction = default;
            switch (mode) {
                case Up: direction = (0, 1, 0); return true;
                case LevelToTarget:
                    // Uses the target direction when there is a target, else the shoot forward; if
                    // that is vertical, it falls back to the unit's forward.
                    return Flatten(hasTarget ? toTarget : shootForward, out direction) ||
                        (hasUnit && Flatten(unitForward, out direction));
                case UnitForward:
                    return hasUnit && Flatten(unitForward, out direction);
                default: return false;
            }
        }

        private static bool Flatten((float x, float y, float z) value,
            out (float x, float y, float z) result) {
            // Drops y and normalizes the horizontal part, e.g. (3, 1, 4) has length 5 and gives
            // (0.6, 0, 0.8); (0, 5, 0) fails.
            float length = (float)Math.Sqrt(value.x * value.x + value.z * value.z);
            (float x, int y, float z) flat = length < .0001f ?
                default : (value.x / length, 0, value.z / length);
            result = (flat.x, flat.y, flat.z);
            return length >= .0001f;
        }

        /// <summary>
        /// Indexed by the mode constants, from Native through UnitForward.
        /// </summary>
        internal static readonly string[] Names = {
            "Weapon default", "Straight up",
            "Level toward target", "Unit's forward" };
    }

    internal static class WeaponFriendlyDamageRules {
        internal static bool TryMultiplier(WeaponSlotSettings settings,
            string componentKey, out float multiplier) {
            multiplier = 1f;
            if (settings?.values == null || string.IsNullOrEmpty(componentKey))
                return false;
            // The last finite value saved for the member wins.
            WeaponSettingValue Value(string member) => settings.values.
                LastOrDefault(value => value?.key == componentKey + "/" + member &&
                    FormationMember.Finite(value.number));
            WeaponSettingValue ignore = Value("ignoreTeamMates");
            // A nonzero ignoreTeamMates overrides teamDamage and yields multiplier 0.
            if (ignore != null && ignore.number != 0) { multiplier = 0; return true; }
            WeaponSettingValue scale = Value("teamDamage");
            // A missing or negative teamDamage reports no multiplier, leaving it at 1.
            if (scale == null || scale.number < 0) return false;
            multiplier = scale.number; return true;
        }

        internal static float Scale(float damage, bool friendly,
            float multiplier) => friendly ? damage * multiplier : damage;
    }

    internal static class WeaponHeldProjectileVisual {
        /// <summary>
        /// Records each visual's first-seen local scale, so repeated Apply calls scale from that
        /// original rather than compounding. The weak table does not keep the GameObject alive.
        /// </summary>
        private static readonly ConditionalWeakTable<GameObject, OriginalSize>
            Originals = new ConditionalWeakTable<GameObject, OriginalSize>();
        private sealed class OriginalSize { internal Vector3 Value; }

        internal static void Apply(RangeWeapon weapon, GameObject visual) {
            if (weapon == null || visual == null) return;
            WeaponSlotSettings settings = weapon.GetComponent<WeaponRuntimeState>()?.Settings;
            // Without settings, or when they do not match the spawned projectile, the recorded
            // scale is restored and particle size is reset to one.
            if (settings?.HasValues != true ||
                !settings.MatchesProjectile(UnitWeaponData.Id(weapon.ObjectToSpawn))) {
                if (Originals.TryGetValue(visual, out OriginalSize automatic))
                    visual.transform.localScale = automatic.Value;
                WeaponParticleSize.Apply(visual, Vector3.one);
                return;
            }
            // The factory runs only on the first call for a visual, capturing its unscaled size.
            OriginalSize original = Originals.GetValue(visual,
                item => new OriginalSize { Value = item.transform.localScale });
            Vector3 multiplier = WeaponScaleRules.Apply(Vector3.one, settings, "p:scale");
            visual.transform.localScale = Vector3.Scale(original.Value, multiplier);
            WeaponParticleSize.Apply(visual, multiplier);
        }
    }

    [HarmonyPatch(typeof(ShowProjectile), "Start")]
    internal static class WeaponHeldProjectileSizePatch {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(RangeWeapon ___spawner, GameObject ___spawned) {
            WeaponHeldProjectileVisual.Apply(___spawner, ___spawned);
        }
    }

    internal static class WeaponLoadedProjectileVisual {
        internal static void Apply(RangeWeapon weapon,
            GameObject[] displays) {
            if (weapon == null || displays == null) return;
            foreach (GameObject display in displays)
                WeaponHeldProjectileVisual.Apply(weapon, display);
            // Colors are applied after every display has been resized.
            WeaponModelColors.Loaded(weapon, displays);
        }
    }

    internal static class WeaponColorRules {
        /// <summary>
        /// Requires a color property or the named vertex-color shader, a render queue below 2500
        /// (which leaves out the transparent queues), and no particle, unlit or additive shader
        /// name. The IsNullOrEmpty test runs before IndexOf, so a null shader name returns false
        /// without reaching IndexOf.
        /// </summary>
        internal static bool CanTint(string shader, int queue,
            bool color) => (color || shader == "TFBG/SimpleVertexColor") &&
            queue < 2500 && !string.IsNullOrEmpty(shader) &&
            shader.IndexOf("particle", StringComparison.OrdinalIgnoreCase) < 0 &&
            shader.IndexOf("unlit", StringComparison.OrdinalIgnoreCase) < 0 &&
            shader.IndexOf("additive", StringComparison.OrdinalIgnoreCase) < 0;

        /// <summary>
        /// A negative palette means none chosen. Example: palette 3 against original 3 still counts
        /// as changed when the team flag differs.
        /// </summary>
        internal static bool Changed(int palette, bool team, int original,
            bool originalTeam) => palette >= 0 &&
            (palette != original || team != originalTeam);
    }
}
