/*
 * Keeps units whose blueprint carries a marker movement component at a preferred distance of 1.2
 * and an attack distance derived from the unit's own and its weapons' ranges. A per-unit enforcer
 * writes these values into the Unit fields when it is initialized and then every 0.1 s of unscaled
 * time. After its first frame it also pushes the API's ranges into the entity's Range component.
 * Harmony patches make UnitAPI.GetPrefferedRange return 1.2 for such units and re-force the fields
 * before UnitAPI.UpdateECSValues. A transpiler swaps NNConstraint.None in
 * CalculateNavPathSystem.OnUpdate for a constraint chosen by BetterTracingPlugin.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Pathfinding;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Lives on the unit and removes itself once the unit is gone or its blueprint no longer uses
    /// the marker. If Initialize is never called, _unit stays null and the first Apply destroys the
    /// component.
    /// </summary>
    internal sealed class MeleeDistanceRangeEnforcer : MonoBehaviour
    {
        private Unit _unit;
        private WeaponHandler _weaponHandler;
        /// <summary>
        /// Stays at 0.1 until RefreshWeaponRange runs, matching CombinedAttackRange's result for a
        /// null unit.
        /// </summary>
        private float _combinedAttackDistance = 0.1f;
        private float _nextWeaponRangeRefreshAt;
        private float _nextApplyAt;
        /// <summary>
        /// Until this is set, Apply only writes the Unit fields and never touches the entity world.
        /// </summary>
        private bool _ecsReady;

        internal void Initialize(Unit unit)
        {
            _unit = unit;
            _nextApplyAt = 0f;
            RefreshWeaponRange();
            MeleeDistanceRuntime.Force(_unit, _combinedAttackDistance);
        }

        /// <summary>
        /// Waiting one frame with yield return null means the first SyncRange runs no earlier than
        /// the frame after Start begins.
        /// </summary>
        private IEnumerator Start()
        {
            yield return null;
            _ecsReady = true;
            RefreshWeaponRange();
            Apply();
        }

        private void LateUpdate()
        {
            // Throttles Apply to once per 0.1 s of unscaled time: an apply at 5.00 schedules the
            // next at 5.10, whatever the time scale.
            if (Time.unscaledTime < _nextApplyAt) return;
            _nextApplyAt = Time.unscaledTime + 0.1f;
            Apply();
        }

        internal void Apply()
        {
            // Destroy(this) removes only this component, not the unit.
            if (_unit == null || !MeleeDistanceRuntime.Uses(_unit.unitBlueprint))
            {
                Destroy(this);
                return;
            }

            // Weapon ranges are recomputed at most once per second, so a weapon change can take up
            // to 1 s to show in the attack distance.
            if (Time.unscaledTime >= _nextWeaponRangeRefreshAt) RefreshWeaponRange();
            MeleeDistanceRuntime.Force(_unit, _combinedAttackDistance);
            if (!_ecsReady) return;

            // Exceptions from the entity sync are swallowed, so the field values forced just above
            // still stand.
            try { MeleeDistanceRuntime.SyncRange(_unit); }
            catch { }
        }

        private void RefreshWeaponRange()
        {
            _nextWeaponRangeRefreshAt = Time.unscaledTime + 1f;
            if (_unit == null) return;
            // A handler, found among inactive children too, is cached once found; while none
            // exists the lookup repeats on every refresh.
            if (_weaponHandler == null) _weaponHandler = _unit.GetComponentInChildren<WeaponHandler>(true);
            _combinedAttackDistance = MeleeDistanceRuntime.CombinedAttackRange(_unit, _weaponHandler);
        }
    }

    internal static class MeleeDistanceRuntime
    {
        /// <summary>
        /// True when any movement component matches IsMarker; a null blueprint or component list
        /// yields false.
        /// </summary>
        internal static bool Uses(UnitBlueprint blueprint)
        {
            var components = blueprint?.MovementComponents;
            if (components == null) return false;
            for (var index = 0; index < components.Count; index++)
            {
                if (MeleeDistanceRules.IsMarker(components[index])) return true;
            }
            return false;
        }

        /// <summary>
        /// Passes the unit's current attack distance and each hand's maxRange to AttackRange, with
        /// null for a missing handler or weapon.
        /// </summary>
        internal static float CombinedAttackRange(Unit unit, WeaponHandler handler)
        {
            if (unit == null) return 0.1f;
            return MeleeDistanceRules.AttackRange(unit.m_AttackDistance, handler?.rightWeapon?.maxRange,
                handler?.leftWeapon?.maxRange);
        }

        /// <summary>
        /// The exact comparison catches equal infinities, which Mathf.Approximately reports as
        /// different because infinity minus infinity is NaN.
        /// </summary>
        private static bool SameRange(float first, float second)
        {
            return first == second || Mathf.Approximately(first, second);
        }

        /// <summary>
        /// Normalizes the range through AttackRange with no weapons, writes both fields, and
        /// reports whether either differed beforehand.
        /// </summary>
        internal static bool Force(Unit unit, float attackRange)
        {
            if (unit == null) return false;

            attackRange = MeleeDistanceRules.AttackRange(attackRange, null, null);
            var changed = !SameRange(unit.m_AttackDistance, attackRange) ||
                          !Mathf.Approximately(unit.m_PreferedDistance, 1.2f);
            unit.m_AttackDistance = attackRange;
            unit.m_PreferedDistance = 1.2f;
            return changed;
        }

        /// <summary>
        /// Looks the WeaponHandler up again on every call instead of using the enforcer's cache.
        /// </summary>
        internal static bool Force(Unit unit)
        {
            return unit != null && Force(unit, CombinedAttackRange(unit, unit.GetComponentInChildren<WeaponHandler>(true)));
        }

        internal static void Preferred(UnitAPI api, ref float range)
        {
            if (Uses(api?.GetComponent<Unit>()?.unitBlueprint))
                range = 1.2f;
        }

        internal static void BeforeEcsUpdate(UnitAPI api)
        {
            var unit = api?.GetComponent<Unit>();
            if (Uses(unit?.unitBlueprint)) Force(unit);
        }

        /// <summary>
        /// Builds the desired Range from the API getters, so a marker unit's preferred range comes
        /// back through the patched getter as 1.2. Returns true whenever the entity is valid and
        /// the values are acceptable, even when nothing is written.
        /// </summary>
        internal static bool SyncRange(Unit unit)
        {
            if (unit?.api == null || !Uses(unit.unitBlueprint)) return false;

            var marker = unit.GetComponent<Unity.Entities.GameObjectEntity>();
            var manager = marker?.EntityManager;
            if (manager == null || !manager.IsCreated || !manager.Exists(marker.Entity) ||
                !manager.HasComponent<Landfall.TABS.AI.Components.Range>(marker.Entity))
                return false;

            var current = manager.GetComponentData<Landfall.TABS.AI.Components.Range>(marker.Entity);
            var desired = new Landfall.TABS.AI.Components.Range
            {
                AttackRange = unit.api.GetAttackRange(),
                PreferredRange = unit.api.GetPrefferedRange()
            };
            // Only NaN or negative attack ranges are rejected, so an infinite attack range passes
            // and is compared by SameRange.
            if (float.IsNaN(desired.AttackRange) || desired.AttackRange < 0f || !MeleeDistanceRules.Finite(desired.PreferredRange))
                return false;

            // Writes the component only when a value differs, leaving unchanged entities alone.
            if (!SameRange(current.AttackRange, desired.AttackRange) ||
                !Mathf.Approximately(current.PreferredRange, desired.PreferredRange))
                manager.SetComponentData(marker.Entity, desired);
            return true;
        }

        /// <summary>
        /// Units without the marker can stop whenever they are in range and see the target. Marker
        /// units also need CanHold to accept their distance against the preferred range, with 1.2
        /// used when the unit has no API.
        /// </summary>
        internal static bool CanStopForAttack(Unit unit)
        {
            if (unit?.data == null || !unit.data.inRange || !unit.data.CanSeeTarget) return false;
            if (!Uses(unit.unitBlueprint)) return true;

            return MeleeDistanceRules.CanHold(true, true, true,
                unit.data.distanceToTarget, unit.api != null ? unit.api.GetPrefferedRange() : 1.2f);
        }
    }

    [HarmonyPatch(typeof(UnitAPI), "GetPrefferedRange")]
    internal static class MeleeDistancePreferredRangePatch
    {
        /// <summary>
        /// Priority.First runs this postfix ahead of lower-priority postfixes, so those see the 1.2
        /// override.
        /// </summary>
        [HarmonyPriority(Priority.First), MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitAPI __instance, ref float __result)
        {
            MeleeDistanceRuntime.Preferred(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(UnitAPI), "UpdateECSValues")]
    internal static class MeleeDistanceEcsRangePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Prefix(UnitAPI __instance)
        {
            MeleeDistanceRuntime.BeforeEcsUpdate(__instance);
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.AI.Systems.CalculateNavPathSystem), "OnUpdate")]
    internal static class NativeGroundRoutePatch
    {
        /// <summary>
        /// Evaluated on every call, so a change in BetterTracingPlugin.IsEnabled applies from the
        /// next path update.
        /// </summary>
        internal static NNConstraint Constraint()
        {
            return BetterTracingPlugin.IsEnabled() ? PathNNConstraint.Default : NNConstraint.None;
        }

        /// <summary>
        /// Redirects every call to the NNConstraint.None getter to Constraint. Both are static,
        /// take no arguments and return NNConstraint, so the IL stack is unchanged.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var original = AccessTools.PropertyGetter(typeof(NNConstraint), "None");
            var replacement = AccessTools.Method(typeof(NativeGroundRoutePatch), "Constraint");
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(original)) instruction.operand = replacement;
                yield return instruction;
            }
        }
    }
}
