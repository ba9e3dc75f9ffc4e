/*
 * Limits damage from projectiles whose ProjectileHit components do not allow repeat hits, when the
 * projectile is configured for it. Begin attaches a state component to the projectile, which
 * records the limited hit components and resets a per-target damage ledger. A prefix on
 * ProjectileHit.Hit blocks contact with targets already in the ledger. A transpiler routes the one
 * TakeDamage call in DoGameplayEffects through ImpactDamage so that the ledger can refuse the
 * damage, and ExplosionDamage sends explosion damage through the ledger's blast path. All
 * colliders of one unit share a single ledger key.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class WeaponProjectileDamageState : MonoBehaviour
    {
        /// <summary>
        /// Damage ledger for the current flight, emptied by Begin.
        /// </summary>
        private readonly ProjectileDamageLedger _hits = new ProjectileDamageLedger();
        /// <summary>
        /// Instance ids of ProjectileHit components with allowRepeat off; it is filled only when
        /// Begin is configured, and otherwise stays empty so that nothing is limited.
        /// </summary>
        private readonly HashSet<int> _limitedComponents = new HashSet<int>();

        internal void Begin(bool configured)
        {
            _hits.Begin();
            _limitedComponents.Clear();
            if (!configured)
            {
                return;
            }
            foreach (var component in GetComponentsInChildren<ProjectileHit>(true).Where(hit => !hit.allowRepeat))
            {
                _limitedComponents.Add(component.GetInstanceID());
            }
        }

        internal bool Limited(ProjectileHit hit)
        {
            return hit != null && _limitedComponents.Contains(hit.GetInstanceID());
        }

        /// <summary>
        /// An explosion with no ProjectileHit above it counts as limited whenever any hit component
        /// on this projectile is limited.
        /// </summary>
        internal bool Limited(Explosion explosion)
        {
            ProjectileHit hit = explosion.GetComponentInParent<ProjectileHit>();
            return hit != null ? Limited(hit) : _limitedComponents.Count > 0;
        }

        /// <summary>
        /// Uses the parent Unit's id when there is one, so hits on two body parts of the same unit
        /// count as one target.
        /// </summary>
        private static int TargetId(Damagable target)
        {
            Unit unit = target.GetComponentInParent<Unit>();
            return unit != null ? unit.GetInstanceID() : target.GetInstanceID();
        }

        internal bool AlreadyHit(Damagable target)
        {
            return target != null && _hits.Contains(TargetId(target));
        }

        /// <summary>
        /// A null target is let through without touching the ledger.
        /// </summary>
        internal bool TryDamage(Damagable target, float damage)
        {
            return target == null || _hits.TryDamage(TargetId(target), damage);
        }

        /// <summary>
        /// The ledger decides whether this explosion may damage the target and by how much, using
        /// the explosion's id, the percentage flags and whether WeaponSignedPercentage reports a
        /// percentage. The target takes the returned amount, not the requested one.
        /// </summary>
        internal void BlastDamage(Damagable target, float damage, Vector3 direction, Unit source,
            DamageType damageType, Explosion explosion, bool percentageDamage)
        {
            if (_hits.TryBlastDamage(explosion.GetInstanceID(), TargetId(target), damage,
                    percentageDamage, WeaponSignedPercentage.HasPercentage(explosion), out float applied))
            {
                target.TakeDamage(applied, direction, source, damageType);
            }
        }
    }

    internal static class WeaponProjectileDamage
    {
        /// <summary>
        /// A state component is added only when the projectile is configured and has a
        /// ProjectileHit that does not allow repeats. An existing component is reset even when the
        /// projectile is not configured, which clears its limits.
        /// </summary>
        internal static void Begin(GameObject projectile, bool configured)
        {
            WeaponProjectileDamageState state = projectile.GetComponent<WeaponProjectileDamageState>();
            if (state == null && configured
                && projectile.GetComponentsInChildren<ProjectileHit>(true).Any(hit => !hit.allowRepeat))
            {
                state = projectile.AddComponent<WeaponProjectileDamageState>();
            }
            state?.Begin(configured);
        }

        /// <summary>
        /// True lets the game's Hit run. It returns false only for a limited hit component touching
        /// a Damagable already in the ledger; a hit with no transform or no Damagable is allowed.
        /// </summary>
        internal static bool AllowContact(ProjectileHit projectile, RaycastHit hit)
        {
            WeaponProjectileDamageState state = projectile.GetComponentInParent<WeaponProjectileDamageState>();
            if (state == null || !state.Limited(projectile))
            {
                return true;
            }
            Damagable target = hit.transform != null ? hit.transform.GetComponentInParent<Damagable>() : null;
            return !state.AlreadyHit(target);
        }

        /// <summary>
        /// Replaces the game's TakeDamage call: the first five arguments are those already on the
        /// stack for that call, and the ProjectileHit is the extra argument that the transpiler
        /// loads last.
        /// </summary>
        internal static void ImpactDamage(Damagable target, float damage, Vector3 direction,
            Unit source, DamageType damageType, ProjectileHit projectile)
        {
            WeaponProjectileDamageState state = projectile.GetComponentInParent<WeaponProjectileDamageState>();
            // Damage is skipped only when a limited hit component's ledger refuses it.
            if (state != null && state.Limited(projectile) && !state.TryDamage(target, damage))
            {
                return;
            }
            target.TakeDamage(damage, direction, source, damageType);
        }

        internal static void ExplosionDamage(Damagable target, float damage, Vector3 direction,
            Unit source, DamageType damageType, Explosion explosion, bool percentageDamage)
        {
            WeaponProjectileDamageState state = explosion.GetComponentInParent<WeaponProjectileDamageState>();
            // Damage is routed through the ledger only when the explosion counts as limited;
            // otherwise it is applied unchanged.
            if (state != null && state.Limited(explosion))
            {
                state.BlastDamage(target, damage, direction, source, damageType, explosion, percentageDamage);
            }
            else
            {
                target.TakeDamage(damage, direction, source, damageType);
            }
        }
    }

    [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.Hit))]
    internal static class WeaponRepeatedContactPatch
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool Prefix(ProjectileHit __instance, RaycastHit sentHit)
        {
            return WeaponProjectileDamage.AllowContact(__instance, sentHit);
        }
    }

    [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.DoGameplayEffects))]
    internal static class WeaponRepeatedImpactPatch
    {
        /// <summary>
        /// Redirects the single four-argument TakeDamage call in DoGameplayEffects to ImpactDamage,
        /// loading the ProjectileHit instance as an extra last argument. Patching throws if the
        /// method has no such call or more than one.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo native = AccessTools.Method(typeof(Damagable), nameof(Damagable.TakeDamage),
                new[] { typeof(float), typeof(Vector3), typeof(Unit), typeof(DamageType) });
            MethodInfo custom = AccessTools.Method(typeof(WeaponProjectileDamage), nameof(WeaponProjectileDamage.ImpactDamage));
            // Works on copies, so the instructions passed in are left unchanged.
            var result = instructions.Select(instruction => new CodeInstruction(instruction)).ToList();
            int replaced = 0;
            for (int index = 0; index < result.Count; index++)
            {
                CodeInstruction current = result[index];
                if (!current.Calls(native))
                {
                    continue;
                }
                // The load goes in just before the call and takes over the call's labels and
                // exception blocks, so jumps that targeted the call now land on the load. index++
                // moves back onto the call, and the loop then steps past it.
                result.Insert(index++, new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0)
                    .MoveLabelsFrom(current).MoveBlocksFrom(current));
                // ImpactDamage is static, so the virtual call becomes a plain call.
                current.opcode = System.Reflection.Emit.OpCodes.Call;
                current.operand = custom;
                replaced++;
            }
            if (replaced != 1)
            {
                throw new System.InvalidOperationException("Native projectile impact damage call changed (expected one call).");
            }
            return result;
        }
    }
}
