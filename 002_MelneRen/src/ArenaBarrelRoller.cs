/*
 * Restricts barrel-rolling units in the arena to fight enemy buildings and blow up only when they
 * are actually attacking one. Before each CanSeeSystem update, Refresh rewrites every scoped
 * roller's ECS target components so that it heads for the nearest eligible building. When a roller
 * attacks in range, the Unit.Attack prefix arms an ArenaBarrelFuse for two seconds. Barrel spawns,
 * barrel conditional events and barrel explosions go through only while that fuse is armed. An
 * allowed explosion records its caster on an ArenaBarrelBlastPermit and disarms the fuse, and
 * Complete later kills the caster when ArenaBarrelDetonation.Consume agrees.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;

internal static class ArenaBarrelRoller
{
    /// <summary>
    /// Distance a new candidate must beat the current objective by before a roller switches, e.g.
    /// current objective at 10: a candidate at 8.4 wins, one at 8.6 does not (10 − 1.5 = 8.5).
    /// </summary>
    const float RetargetMargin = 1.5f;
    /// <summary>
    /// Weakly keyed so a cache entry goes away with its Unit; it remembers which blueprint the
    /// roller flag was computed for.
    /// </summary>
    static readonly ConditionalWeakTable<Unit, Kind> kinds = new ConditionalWeakTable<Unit, Kind>();
    /// <summary>
    /// Scratch list rebuilt on each Refresh call with every living, entity-linked building; reused
    /// to avoid allocating per frame.
    /// </summary>
    static readonly List<Unit> objectives = new List<Unit>();
    /// <summary>
    /// The result is cached per unit and recomputed when the blueprint reference changes, or on
    /// every call while the blueprint is null. A unit is a roller if its blueprint entity ID
    /// matches the fixed value, or if any DodgeMove in its children, inactive ones included, passes
    /// ArenaBarrelDamage.IsBarrel.
    /// </summary>
    internal static bool IsRoller(Unit unit)
    {
        if (!unit) return false;
        var kind = kinds.GetValue(unit, _ => new Kind());
        if (kind.Blueprint == unit.unitBlueprint && kind.Blueprint) return kind.Roller;
        kind.Blueprint = unit.unitBlueprint;
        kind.Roller = false;
        if (unit.unitBlueprint && unit.unitBlueprint.Entity.GUID.m_ID == 846602731) kind.Roller = true;
        else foreach (var dodge in unit.GetComponentsInChildren<DodgeMove>(true))
            if (ArenaBarrelDamage.IsBarrel(dodge)) { kind.Roller = true; break; }
        return kind.Roller;
    }

    /// <summary>
    /// Cache record pairing a blueprint with the roller flag computed from it.
    /// </summary>
    sealed class Kind
    {
        internal UnitBlueprint Blueprint;
        internal bool Roller;
    }

    /// <summary>
    /// Gate used by every patch here: the mode must be selected, the session ready, the unit in the
    /// session's scene, a roller and not a preview sample.
    /// </summary>
    internal static bool Scoped(Unit unit)
    {
        return MelneRen.Selected && ArenaSession.Current && ArenaSession.Current.Ready &&
            unit && unit.gameObject.scene == ArenaSession.Current.gameObject.scene &&
            IsRoller(unit) && !ArenaPreviewNative.IsSample(unit);
    }

    internal static bool Building(Unit unit)
    {
        return unit && (unit.GetComponent<ArenaTower>() || unit.GetComponent<ArenaPlaceableBuilding>() || MelneRenLocal.BuildingKinds.Stationary(unit));
    }

    /// <summary>
    /// Null actor or target, allies, dead or inactive units, other scenes, samples, tower defenders
    /// and non-buildings are all rejected. Beyond that, destroyed towers and placeables that are no
    /// longer Alive are rejected too.
    /// </summary>
    internal static bool Eligible(Unit actor, Unit target)
    {
        if (!actor || !target || actor == target || actor.Team == target.Team ||
            !target.data || target.data.Dead || !target.data.mainRig || !target.gameObject.activeInHierarchy ||
            actor.gameObject.scene != target.gameObject.scene || ArenaPreviewNative.IsSample(target) ||
            ArenaTowerDefender.Is(target) || !Building(target)) return false;
        var tower = target.GetComponent<ArenaTower>();
        if (tower && tower.Destroyed) return false;
        var placed = target.GetComponent<ArenaPlaceableBuilding>();
        return !placed || placed.Alive;
    }

    /// <summary>
    /// Nearest point on the target to the given position, so large buildings are measured to their
    /// surface rather than their centre; units without a tower or placeable fall back to their body
    /// bounds.
    /// </summary>
    internal static Vector3 Aim(Unit target, Vector3 from)
    {
        var tower = target.GetComponent<ArenaTower>();
        if (tower) return tower.AimPoint(from);
        var placed = target.GetComponent<ArenaPlaceableBuilding>();
        if (placed) return placed.AimPoint(from);
        return ArenaLargeUnitBody.Bounds(target).ClosestPoint(from);
    }

    internal static float Distance(Unit actor, Unit target)
    {
        return Vector3.Distance(actor.data.mainRig.position, Aim(target, actor.data.mainRig.position));
    }

    /// <summary>
    /// Kept apart from Eligible: a building can stay the objective while refusing attacks from this
    /// actor, in which case Approaching keeps the roller moving instead of arming.
    /// </summary>
    static bool Attackable(Unit actor, Unit target)
    {
        var tower = target.GetComponent<ArenaTower>();
        if (tower && !tower.CanBeAttackedBy(actor)) return false;
        var placed = target.GetComponent<ArenaPlaceableBuilding>();
        return !placed || placed.CanBeAttackedBy(actor);
    }

    /// <summary>
    /// Arms only within m_AttackDistance plus 0.05, with a negative attack distance clamped to 0.
    /// For example, at attack distance 3, a distance of 3.04 arms and 3.06 does not. Each call
    /// restarts the two-second window from now and overwrites the fuse target.
    /// </summary>
    internal static void Arm(Unit actor, Unit target)
    {
        if (!Scoped(actor) || !actor.data || actor.data.Dead || !actor.data.mainRig ||
            !Eligible(actor, target) || !Attackable(actor, target)) return;
        var deployment = actor.GetComponent<ArenaUnitDeployment>();
        // A unit still waiting on deployment never arms.
        if (deployment && deployment.Waiting) return;
        if (Distance(actor, target) > Mathf.Max(0f, actor.m_AttackDistance) + 0.05f) return;
        var fuse = actor.GetComponent<ArenaBarrelFuse>();
        if (!fuse) fuse = actor.gameObject.AddComponent<ArenaBarrelFuse>();
        fuse.ArmedUntil = Time.time + 2f;
        fuse.Target = target;
    }

    /// <summary>
    /// True only while the fuse has a target and its window has not yet passed; a disarmed fuse
    /// holds negative infinity.
    /// </summary>
    internal static bool Armed(Unit actor)
    {
        var fuse = actor ? actor.GetComponent<ArenaBarrelFuse>() : null;
        return Scoped(actor) && fuse && fuse.Target && fuse.ArmedUntil >= Time.time;
    }

    /// <summary>
    /// Non-barrel prefabs and sources that are not scoped rollers always pass; a scoped roller
    /// needs an armed fuse.
    /// </summary>
    internal static bool AllowSpawn(UnityEngine.Component source, GameObject prefab)
    {
        if (!MelneRen.Selected || !prefab || !ArenaBarrelDamage.IsBarrel(prefab.transform)) return true;
        var actor = ArenaBarrelDamage.SourceUnit(source);
        return !Scoped(actor) || Armed(actor);
    }

    /// <summary>
    /// The decision is made once per explosion and cached on its permit, so later checks agree even
    /// after the fuse has been disarmed.
    /// </summary>
    internal static bool AllowExplosion(Explosion explosion)
    {
        if (!MelneRen.Selected || !ArenaBarrelDamage.IsBarrel(explosion)) return true;
        var actor = ArenaBarrelDamage.SourceUnit(explosion);
        if (!Scoped(actor)) return true;
        var permit = explosion.GetComponent<ArenaBarrelBlastPermit>();
        if (permit && permit.Evaluated) return permit.Allowed;
        if (!permit) permit = explosion.gameObject.AddComponent<ArenaBarrelBlastPermit>();
        permit.Evaluated = true;
        permit.Allowed = Armed(actor);
        if (permit.Allowed)
        {
            permit.Caster = actor;
            actor.GetComponent<ArenaBarrelFuse>().ArmedUntil = float.NegativeInfinity;
        }
        return permit.Allowed;
    }

    /// <summary>
    /// Re-checks the source and the fuse before every step of the native spawn coroutine and stops
    /// as soon as either fails; finally disposes the inner enumerator even when it was cut short.
    /// </summary>
    internal static IEnumerator GuardSpawn(SpawnObject source, IEnumerator native)
    {
        try
        {
            while (source && AllowSpawn(source, source.objectToSpawn) && native.MoveNext()) yield return native.Current;
        }
        finally
        {
            (native as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Fails for a unit with no GameObjectEntity, an entity the manager no longer has, or one
    /// marked IsInPool.
    /// </summary>
    static bool Link(Unit unit, EntityManager manager, out Entity entity)
    {
        var gameObject = unit ? unit.GetComponent<GameObjectEntity>() : null;
        entity = gameObject ? gameObject.Entity : Entity.Null;
        return gameObject && manager.Exists(entity) && !manager.HasComponent<IsInPool>(entity);
    }

    /// <summary>
    /// Returns before completing the job dependency when no live scoped roller exists, so other
    /// games pay no job sync. Otherwise it completes the dependency before touching component data
    /// that scheduled jobs may use.
    /// </summary>
    internal static void Refresh(JobHandle dependency)
    {
        if (!MelneRen.Selected || !ArenaSession.Current || !ArenaSession.Current.Ready || World.Active == null) return;
        var teams = World.Active.GetExistingManager<TeamSystem>();
        var manager = World.Active.GetExistingManager<EntityManager>();
        if (teams == null || manager == null) return;
        var all = teams.GetAllUnits();
        bool any = false;
        foreach (var unit in all) if (Scoped(unit) && unit.data && !unit.data.Dead) { any = true; break; }
        if (!any) return;
        dependency.Complete();
        objectives.Clear();
        Entity entity;
        foreach (var unit in all)
            if (Building(unit) && unit.data && !unit.data.Dead && unit.data.mainRig && Link(unit, manager, out entity))
                objectives.Add(unit);
        foreach (var actor in all)
        {
            Entity entityRef;
            if (!Scoped(actor) || !actor.data || actor.data.Dead || !actor.data.mainRig ||
                !Link(actor, manager, out entityRef) || !manager.HasComponent<HasTargetTag>(entityRef) ||
                !manager.HasComponent<TargetData>(entityRef) || !manager.HasComponent<Range>(entityRef)) continue;
            // While deploying, the roller is blinded and its objective cleared, so it chooses
            // afresh once deployed.
            if (ArenaUnitDeployment.Deploying(actor)) { ArenaSightRange.Blind(actor); var deploymentFuse = actor.GetComponent<ArenaBarrelFuse>(); if (deploymentFuse) deploymentFuse.Objective = null; continue; }
            var fuse = actor.GetComponent<ArenaBarrelFuse>();
            if (!fuse) fuse = actor.gameObject.AddComponent<ArenaBarrelFuse>();
            var objective = fuse.Objective;
            // Without a remembered objective, the engine's current target unit is taken; either
            // choice is dropped if ineligible or unlinked.
            if (!objective) objective = actor.data.targetData ? actor.data.targetData.GetComponentInParent<Unit>() : null;
            if (!Eligible(actor, objective) || !Link(objective, manager, out entity)) objective = null;
            Unit best = null;
            var bestScore = float.PositiveInfinity;
            var cannonRange = manager.GetComponentData<Range>(entityRef).AttackRange;
            foreach (var candidate in objectives)
            {
                if (!Eligible(actor, candidate)) continue;
                var score = Distance(actor, candidate);
                // Candidates other than the current objective must be seen within cannon range;
                // the current objective is kept even when out of sight.
                if (candidate != objective && !ArenaBridgeGuidance.Seen(candidate, actor.data.mainRig.position, cannonRange, 0f)) continue;
                if (score < bestScore) { bestScore = score; best = candidate; }
            }
            // With no objective the best candidate is taken, possibly null; otherwise the switch
            // needs the RetargetMargin lead.
            if (!objective || best && best != objective && bestScore < Distance(actor, objective) - RetargetMargin)
                objective = best;
            fuse.Objective = objective;
            // When nothing is chosen, a null target entity and TargetData.Null are written,
            // clearing the engine's target.
            var targetEntity = Entity.Null;
            var targetValue = TargetData.Null;
            if (objective && Link(objective, manager, out targetEntity))
            {
                var range = manager.GetComponentData<Range>(entityRef);
                var distance = Distance(actor, objective);
                var ready = Attackable(actor, objective);
                // Both range flags stay 0 when the building refuses this actor. The
                // preferred-range flag needs 0.3 of slack, e.g. preferred 5: distance 4.7 counts,
                // 4.8 does not.
                targetValue = new TargetData
                {
                    DistanceToTarget = distance,
                    TargetInAttackRange = ready && distance <= range.AttackRange ? 1 : 0,
                    TargetInPreferredRange = ready && distance + 0.3f <= range.PreferredRange ? 1 : 0
                };
            }
            manager.SetComponentData(entityRef, new HasTargetTag { Target = targetEntity });
            manager.SetComponentData(entityRef, targetValue);
            if (manager.HasComponent<AttackThickness>(entityRef)) manager.SetComponentData(entityRef, new AttackThickness { Value = 0f });
            // Mirrors the ECS result into the DataHandler fields that MonoBehaviour code reads.
            actor.data.targetData = objective ? objective.data : null;
            actor.data.targetMainRig = objective ? objective.data.mainRig : null;
            actor.data.distanceToTarget = targetValue.DistanceToTarget;
            actor.data.inRange = targetValue.TargetInAttackRange == 1;
            // With no objective, the roller stops steering and reports no sight.
            if (!objective) { actor.data.CanSeeTarget = false; if (actor.Input) actor.Input.inputDirection = Vector3.zero; }
        }
    }

    /// <summary>
    /// Uses the same threshold as Arm, so a roller approaches exactly until it could arm.
    /// </summary>
    internal static bool Approaching(Unit actor, Unit target)
    {
        return Eligible(actor, target) && (!Attackable(actor, target) ||
            Distance(actor, target) > Mathf.Max(0f, actor.m_AttackDistance) + 0.05f);
    }

    /// <summary>
    /// Only permits that were allowed are marked as queried.
    /// </summary>
    internal static void Queried(Explosion explosion)
    {
        if (!MelneRen.Selected || !explosion) return;
        var permit = explosion.GetComponent<ArenaBarrelBlastPermit>();
        if (permit && permit.Allowed) permit.Queried = true;
    }

    /// <summary>
    /// Passes the permit flags and whether the caster is still scoped to Consume; on success the
    /// permit is marked consumed and a living caster is killed through its health handler.
    /// </summary>
    internal static void Complete(Explosion explosion)
    {
        if (!MelneRen.Selected || !explosion) return;
        var permit = explosion.GetComponent<ArenaBarrelBlastPermit>();
        if (!permit) return;
        var actor = permit.Caster;
        var scoped = Scoped(actor) && actor.data;
        if (!ArenaBarrelDetonation.Consume(permit.Allowed, permit.Queried, permit.Consumed, scoped)) return;
        permit.Consumed = true;
        if (!actor.data.Dead) actor.data.healthHandler.Die(actor);
    }
}

/// <summary>
/// Per-roller arming state; OnDisable clears it so a reactivated unit starts disarmed with no
/// objective.
/// </summary>
internal sealed class ArenaBarrelFuse : MonoBehaviour
{
    internal float ArmedUntil = float.NegativeInfinity;
    internal Unit Target;
    internal Unit Objective;
    void OnDisable() { ArmedUntil = float.NegativeInfinity; Target = null; Objective = null; }
}

/// <summary>
/// Per-explosion decision record; OnDisable clears it so a reused explosion object is evaluated
/// afresh.
/// </summary>
internal sealed class ArenaBarrelBlastPermit : MonoBehaviour
{
    internal bool Evaluated, Allowed, Queried, Consumed, DedupSeen;
    internal Unit Caster;
    void OnDisable() { Evaluated = Allowed = Queried = Consumed = DedupSeen = false; Caster = null; }
}

/// <summary>
/// Runs Refresh with the system's input dependency before CanSeeSystem updates, so the targets
/// written there are what that update sees.
/// </summary>
[HarmonyPatch(typeof(CanSeeSystem), "OnUpdate"), HarmonyPriority(600)]
internal static class ArenaBarrelBuildingTargetPatch
{
    static void Prefix(JobHandle inputDeps) { ArenaBarrelRoller.Refresh(inputDeps); }
}

[HarmonyPatch(typeof(UnitAPI), nameof(UnitAPI.SetAttackTarget)), HarmonyPriority(800)]
internal static class ArenaBarrelTargetGuardPatch
{
    /// <summary>
    /// For scoped rollers the original SetAttackTarget is skipped unless the new target is an
    /// eligible building; other units pass through.
    /// </summary>
    static bool Prefix(UnitAPI __instance, DataHandler unitData)
    {
        var actor = ArenaUnitAccess.Actor(__instance);
        return !ArenaBarrelRoller.Scoped(actor) || ArenaBarrelRoller.Eligible(actor,
            unitData ? unitData.GetComponentInParent<Unit>() : null);
    }
}

[HarmonyPatch(typeof(Unit), nameof(Unit.Attack)), HarmonyPriority(0)]
internal static class ArenaBarrelBuildingAttackPatch
{
    /// <summary>
    /// Private fields are injected by name. Non-eligible targets cancel the attack. Arming needs
    /// the attack counter, scaled by attack speed, to reach half the fastest weapon time, e.g.
    /// lowest 2 and multiplier 1: counter 1 arms, 0.9 does not.
    /// </summary>
    static bool Prefix(Unit __instance, Rigidbody targetRig, float ___attackCounter, float ___lowestAttackTimeOfWeapons)
    {
        if (!ArenaBarrelRoller.Scoped(__instance)) return true;
        var target = targetRig ? targetRig.GetComponentInParent<Unit>() : null;
        if (!ArenaBarrelRoller.Eligible(__instance, target)) return false;
        if (__instance.WeaponHandler && !(___attackCounter * __instance.WeaponHandler.attackSpeedMultiplier < ___lowestAttackTimeOfWeapons / 2f))
            ArenaBarrelRoller.Arm(__instance, target);
        return true;
    }
}

[HarmonyPatch(typeof(SpawnObject), nameof(SpawnObject.SpawnUnit))]
internal static class ArenaBarrelAbilitySpawnPatch
{
    /// <summary>
    /// SpawnUnit returns a coroutine, so barrel spawns are wrapped rather than blocked outright.
    /// </summary>
    static void Postfix(SpawnObject __instance, ref IEnumerator __result)
    {
        if (__result != null && MelneRen.Selected && __instance.objectToSpawn &&
            ArenaBarrelDamage.IsBarrel(__instance.objectToSpawn.transform))
            __result = ArenaBarrelRoller.GuardSpawn(__instance, __result);
    }
}

[HarmonyPatch(typeof(ConditionalEvent), "CheckConditions"), HarmonyPriority(800)]
internal static class ArenaBarrelDeathConditionPatch
{
    /// <summary>
    /// Barrel events on scoped rollers fail outright if any condition is AnyTargets; barrel spawn
    /// events also fail while the roller is unarmed.
    /// </summary>
    static void Prefix(ConditionalEvent __instance, ConditionalEventInstance eventToCheck, ref bool forceFail)
    {
        if (eventToCheck?.conditions == null || !ArenaBarrelRoller.Scoped(__instance.GetComponentInParent<Unit>()) ||
            !ArenaBarrelDamage.IsBarrel(__instance)) return;
        foreach (var condition in eventToCheck.conditions)
            if (condition.conditionType == EventCondition.ConditionType.AnyTargets)
            {
                forceFail = true;
                return;
            }
        var spawn = __instance.GetComponent<SpawnObject>();
        if (spawn && spawn.objectToSpawn && ArenaBarrelDamage.IsBarrel(spawn.objectToSpawn.transform) &&
            !ArenaBarrelRoller.Armed(__instance.GetComponentInParent<Unit>()))
            forceFail = true;
    }
}

[HarmonyPatch]
internal static class ArenaBarrelDeathQueuePatch
{
    /// <summary>
    /// Located by type name at runtime; Prepare skips the whole patch when the type or method is
    /// absent.
    /// </summary>
    static MethodBase Find()
    {
        return AccessTools.TypeByName("StayCombatFix.BarrelRollerDeathLogic")?.GetMethod(
            "TryScheduleFromScope", BindingFlags.NonPublic | BindingFlags.Static, null,
            new[] { typeof(Transform), typeof(string) }, null);
    }

    static bool Prepare() { return Find() != null; }
    static MethodBase TargetMethod() { return Find(); }
    /// <summary>
    /// Skips the external death scheduling for scoped rollers, whose deaths Complete handles.
    /// </summary>
    static bool Prefix(Transform scope)
    {
        return !ArenaBarrelRoller.Scoped(scope ? scope.GetComponentInParent<Unit>() : null);
    }
}

[HarmonyPatch]
internal static class ArenaBarrelSelfDamageCompatibility
{
    /// <summary>
    /// Searches only the loaded assemblies accepted by ArenaBetterTracing.Is and returns the first
    /// match found.
    /// </summary>
    static MethodBase Find()
    {
        foreach (var candidate in AppDomain.CurrentDomain.GetAssemblies())
            if (ArenaBetterTracing.Is(candidate))
                return candidate.GetType("Tabs.PersistentHealth.Mod.WeaponExplosionDamage", false)?.GetMethod(
                    "TakeDamage", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new[] { typeof(Damagable), typeof(float), typeof(Vector3), typeof(Unit), typeof(DamageType), typeof(Explosion), typeof(bool) }, null);
        return null;
    }

    static bool Prepare() { return Find() != null; }
    static MethodBase TargetMethod() { return Find(); }

    /// <summary>
    /// For positive damage that SelfHit recognises, the damage is applied directly through
    /// Damagable.TakeDamage and the original is skipped. Zero, negative or NaN damage falls through
    /// to the original.
    /// </summary>
    static bool Prefix(Damagable target, float damage, Vector3 direction,
                       Unit source, DamageType damageType, Explosion explosion)
    {
        if (!(damage > 0f) || !ArenaBarrelDamage.SelfHit(target, source, explosion)) return true;
        target.TakeDamage(damage, direction, source, damageType);
        return false;
    }
}
