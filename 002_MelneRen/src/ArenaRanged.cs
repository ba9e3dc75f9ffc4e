/*
 * Halves the attack, preferred and weapon ranges of ranged units while an arena session is active
 * and MelneRen is selected. It also narrows how soon and how stiffly their held weapons aim, and
 * records every original value on an ArenaRangedRange component. OnDisable restores those values.
 * Apply is reached from three Harmony hooks: unit spawn, ECS initialisation and
 * WeaponHandler.Start. Its applied flag makes every call after the first a no-op. Sync then
 * re-enforces the minimum distances and copies them into the unit's ECS Range component. A
 * transpiler on RangeWeapon.SetProjectileStats scales a fixed 5-unit distance check by each
 * weapon's own range ratio.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Unity.Collections;
using Unity.Entities;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Modifiers;
using UnityEngine;

/// <summary>Arena-only half spacing for native ranged units: own ranges and keep-away logic only.</summary>
internal sealed class ArenaRangedRange : MonoBehaviour
{
    /// <summary>
    /// Reflection accessor for HoldingAnimation's private animationHoldingData, whose aiming
    /// distance is changed along with the weapon's own.
    /// </summary>
    private static readonly AccessTools.FieldRef<HoldingAnimation, HoldableDataInstance> reloadPose =
        AccessTools.FieldRefAccess<HoldingAnimation, HoldableDataInstance>("animationHoldingData");

    /// <summary>
    /// Original values per weapon. Range, Clamp, Cap and Torque are restored in OnDisable, while
    /// Held and Grip record which Holdable parts were altered.
    /// </summary>
    private struct WeaponState { internal Weapon Weapon; internal float Range, Clamp, Cap, Torque; internal Holdable Held, Grip; }
    internal const float Multiplier = .5f;
    private const float GripCapAngle = 35f;
    private const float GripTorque = 3f;
    /// <summary>
    /// Floors keep very short native ranges usable once halved.
    /// </summary>
    internal const float MinimumAttackRange = 4.75f;
    internal const float MinimumPreferredRange = 4.6f;
    private Unit unit;
    private readonly List<WeaponState> weapons = new List<WeaponState>();
    private float attack, preferred;
    private bool applied;

    /// <summary>
    /// A native range of 20 becomes 10, while 6 would halve to 3 and is raised to 4.75.
    /// </summary>
    internal static float AttackRange(float nativeRange) { return Mathf.Max(nativeRange * Multiplier, MinimumAttackRange); }

    internal static void Apply(Unit unit)
    {
        // Towers, unit copies and anything outside an active arena with MelneRen selected are left
        // untouched.
        if (!MelneRen.Selected || !ArenaSession.Current || !unit || unit.isUnitCopy || unit.GetComponent<ArenaTower>()) return;
        ArenaRangedRange marker = unit.GetComponent<ArenaRangedRange>();
        // A component that OnDisable reset (applied false) is reused and filled again.
        if (marker && marker.applied) return;
        HashSet<Weapon> found = new HashSet<Weapon>();
        // Only weapons whose nearest Unit is this one count, so weapons belonging to nested units
        // are skipped. The handler's left and right weapons are added even if inactive or placed
        // elsewhere.
        foreach (Weapon candidate in unit.GetComponentsInChildren<Weapon>(true)) if (candidate.GetComponentInParent<Unit>() == unit) found.Add(candidate);
        if (unit.WeaponHandler)
        {
            if (unit.WeaponHandler.leftWeapon) found.Add(unit.WeaponHandler.leftWeapon);
            if (unit.WeaponHandler.rightWeapon) found.Add(unit.WeaponHandler.rightWeapon);
        }
        // A unit can qualify by its weapons, by its API flag, or by carrying a KeepRangedDistance
        // movement component.
        bool hasRanged = found.Any(IsRangedWeapon);
        bool declaredRanged = unit.api && unit.api.IsRangedUnit ||
            unit.unitBlueprint && unit.unitBlueprint.MovementComponents != null &&
            unit.unitBlueprint.MovementComponents.Any(m => m is KeepRangedDistance);
        if (!hasRanged && !declaredRanged) return;
        ArenaRangedRange state = marker ? marker : unit.gameObject.AddComponent<ArenaRangedRange>();
        state.unit = unit; state.attack = unit.m_AttackDistance; state.preferred = unit.m_PreferedDistance;
        foreach (Weapon weapon in found)
        {
            // When a real ranged weapon exists, only ranged weapons are changed. A unit declared
            // ranged without one has all its non-melee weapons changed.
            if (weapon is MeleeWeapon || hasRanged && !IsRangedWeapon(weapon)) continue;
            RangeWeapon ranged = weapon as RangeWeapon;
            Holdable held = weapon.GetComponent<Holdable>();
            // Only Holdables with no aiming distance are touched, which is why OnDisable resets
            // that distance to 0.
            if (held && held.holdableData != null && held.holdableData.lookAtTargetWhenWithin != 0f) held = null;
            Holdable grip = weapon.GetComponent<Holdable>();
            // Only grips whose PID cap angle is below 35° are changed, and that cap is raised to
            // 35°.
            if (grip && (grip.pidData == null || grip.pidData.capAngle >= GripCapAngle)) grip = null;
            state.weapons.Add(new WeaponState {Weapon = weapon, Range = weapon.maxRange, Clamp = ranged ? ranged.clampRange : 0, Held = held, Grip = grip, Cap = grip ? grip.pidData.capAngle : 0, Torque = grip ? grip.pidData.holdingTorqueMultiplier : 0});
            if (grip)
            {
                grip.pidData.capAngle = GripCapAngle;
                // A torque multiplier of 1.5 becomes 4.5, and the saved Torque restores it later.
                grip.pidData.holdingTorqueMultiplier *= GripTorque;
            }
            // The original maxRange was saved above, before this overwrite, so Scaled and
            // OnDisable can use it.
            weapon.maxRange = AttackRange(weapon.maxRange);
            if (held && held.holdableData != null) held.holdableData.lookAtTargetWhenWithin = weapon.maxRange;
            // Every reload pose that has data aims within the new range as well.
            if (held) foreach (HoldingAnimation pose in weapon.GetComponents<HoldingAnimation>()) if (ReloadPose(pose) != null) ReloadPose(pose).lookAtTargetWhenWithin = weapon.maxRange;
            if (ranged) ranged.clampRange *= Multiplier;
        }
        unit.m_AttackDistance = AttackRange(unit.m_AttackDistance);
        // Preferred distance 12 becomes 6, while 8 would become 4 and is raised to 4.6.
        unit.m_PreferedDistance = Mathf.Max(unit.m_PreferedDistance * Multiplier, MinimumPreferredRange);
        state.applied = true;
    }

    internal static bool IsRangedWeapon(Weapon weapon)
    {
        return weapon && !(weapon is MeleeWeapon) && (weapon is RangeWeapon || weapon.isRange || weapon.GetComponent<RangeWeapon>());
    }

    private static HoldableDataInstance ReloadPose(HoldingAnimation pose) { return reloadPose(pose); }
    /// <summary>
    /// Scales a native distance by the weapon's halved-to-original ratio. With 20 reduced to 10, 5
    /// becomes 2.5; with 6 raised to 4.75, 5 becomes about 3.96. Unchanged weapons return the
    /// native value.
    /// </summary>
    internal static float Scaled(Weapon weapon, float native)
    {
        ArenaRangedRange state = weapon ? weapon.GetComponentInParent<ArenaRangedRange>() : null;
        if (!state || !state.applied) return native;
        foreach (WeaponState w in state.weapons) if (w.Weapon == weapon && w.Range > 0f) return native * weapon.maxRange / w.Range;
        return native;
    }
    /// <summary>
    /// Writes the unit's distances into its ECS Range component, and only when the entity exists
    /// and already has one.
    /// </summary>
    internal static void Sync(Unit unit)
    {
        ArenaRangedRange state = unit ? unit.GetComponent<ArenaRangedRange>() : null;
        if (!state || !state.applied || !MelneRen.Selected || !ArenaSession.Current) return;
        unit.m_AttackDistance = Mathf.Max(unit.m_AttackDistance, MinimumAttackRange);
        unit.m_PreferedDistance = Mathf.Max(unit.m_PreferedDistance, MinimumPreferredRange);
        GameObjectEntity entity = unit.GetComponent<GameObjectEntity>();
        if (!entity || entity.EntityManager == null || !entity.EntityManager.Exists(entity.Entity) || !entity.EntityManager.HasComponent<Range>(entity.Entity)) return;
        entity.EntityManager.SetComponentData(entity.Entity, new Range { AttackRange = unit.m_AttackDistance, PreferredRange = unit.m_PreferedDistance });
    }

    /// <summary>
    /// Puts back every recorded value, then clears the list so a later Apply can record fresh
    /// originals.
    /// </summary>
    private void OnDisable()
    {
        if (!applied) return;
        if (unit) { unit.m_AttackDistance = attack; unit.m_PreferedDistance = preferred; }
        foreach (WeaponState state in weapons) if (state.Weapon)
        {
            state.Weapon.maxRange = state.Range;
            if (state.Grip && state.Grip.pidData != null)
            {
                state.Grip.pidData.capAngle = state.Cap;
                state.Grip.pidData.holdingTorqueMultiplier = state.Torque;
            }
            if (state.Held && state.Held.holdableData != null) state.Held.holdableData.lookAtTargetWhenWithin = 0f;
            if (state.Held) foreach (HoldingAnimation pose in state.Weapon.GetComponents<HoldingAnimation>()) if (ReloadPose(pose) != null) ReloadPose(pose).lookAtTargetWhenWithin = 0f;
            RangeWeapon ranged = state.Weapon as RangeWeapon;
            if (ranged != null) ranged.clampRange = state.Clamp;
        }
        weapons.Clear(); applied = false;
    }
}

/// <summary>
/// In SetProjectileStats, replaces the constant 5 compared with distanceToTarget by a call to
/// Range(this).
/// </summary>
[HarmonyPatch(typeof(RangeWeapon), "SetProjectileStats")]
internal static class ArenaRangedMeleeSpreadRange
{
    /// <summary>
    /// Returns the unchanged 5 when MelneRen is not selected.
    /// </summary>
    internal static float Range(RangeWeapon weapon) { return MelneRen.Selected ? ArenaRangedRange.Scaled(weapon, 5f) : 5f; }
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo distance = AccessTools.Field(typeof(DataHandler), "distanceToTarget");
        MethodInfo range = AccessTools.Method(typeof(ArenaRangedMeleeSpreadRange), "Range");
        bool armed = false;
        int found = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            // Only the first 5f immediately after a distanceToTarget load is replaced. The
            // instruction is reused as ldarg.0, so any labels on it stay in place.
            if (armed && instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float && (float)instruction.operand == 5f)
            {
                found++; armed = false;
                instruction.opcode = OpCodes.Ldarg_0; instruction.operand = null;
                yield return instruction;
                yield return new CodeInstruction(OpCodes.Call, range);
                continue;
            }
            // Arms the matcher for exactly the next instruction.
            armed = instruction.LoadsField(distance);
            yield return instruction;
        }
        // Throws unless exactly one match was found, so the patch fails rather than altering the
        // wrong comparison.
        if (found != 1) throw new InvalidOperationException("MelneRen: native ranged melee check changed; its range could not be scaled safely.");
    }
}

[HarmonyPatch]
internal static class ArenaRangedSpawnPatch
{
    /// <summary>
    /// Picks the single declared Spawn overload with a ref Unit parameter; Single throws if none or
    /// several match.
    /// </summary>
    private static MethodBase TargetMethod() { return AccessTools.GetDeclaredMethods(typeof(UnitBlueprint)).Single(m => m.Name == "Spawn" && m.GetParameters().Any(p => p.ParameterType == typeof(Unit).MakeByRefType())); }
    /// <summary>
    /// Runs after other postfixes, then applies and syncs the spawned unit.
    /// </summary>
    [HarmonyPriority(Priority.Last)] private static void Postfix(Unit unitToSpawn) { ArenaRangedRange.Apply(unitToSpawn); ArenaRangedRange.Sync(unitToSpawn); }
}

[HarmonyPatch(typeof(UnitAPI), "InitializeECSUnit")]
internal static class ArenaRangedInitializePatch
{
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(Unit ___m_unit) { ArenaRangedRange.Apply(___m_unit); }
}

[HarmonyPatch(typeof(WeaponHandler), "Start")]
internal static class ArenaRangedWeaponSetupPatch
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(WeaponHandler __instance)
    {
        Unit unit = __instance.GetComponentInParent<Unit>();
        ArenaRangedRange.Apply(unit); ArenaRangedRange.Sync(unit);
    }
}
