/*
 * Steers units that may only attack buildings. Before CanSeeSystem updates, Refresh completes the
 * pending job and gathers live building units that have live ECS entities. For each buildings-only
 * unit it keeps the current target if that target is still eligible and in attack range, or else
 * picks the nearest eligible building, preferring ones in sight. It writes the target and range
 * metrics to ECS components and mirrors them into unit data. Before ECS-to-mono sync,
 * GuardStaleTargets drops any target that is no longer eligible or has lost its entity.
 */
namespace MelneRenLocal {
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.AI.Systems;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;

internal static class BuildingTargeting {
  /// <summary>
  /// Extra sight margin given only to the current target, so it is not lost right at the edge of
  /// sight.
  /// </summary>
  private const float SightMargin = 1.5f;
  private static readonly List<Unit> buildings = new List<Unit>();
  internal static bool HasObjective(Unit unit) {
    if (!unit || !unit.data) return false;
    var target = BuildingKinds.UnitOf(unit.data.targetData);
    return BuildingKinds.Eligible(unit, target, false);
  }

  internal static void Clear(Unit unit) {
    if (!unit || !unit.data) return;
    unit.data.targetData = null;
    unit.data.targetMainRig = null;
    unit.data.inRange = false;
    unit.data.distanceToTarget = float.MaxValue;
    unit.data.CanSeeTarget = false;
    if (unit.Input) unit.Input.inputDirection = Vector3.zero;
  }

  /// <summary>
  /// True only when the unit has a GameObjectEntity whose entity exists and is not pooled; without
  /// that component, entity is Entity.Null.
  /// </summary>
  private static bool Link(Unit unit, EntityManager manager, out Entity entity) {
    var link = unit ? unit.GetComponent<GameObjectEntity>() : null;
    entity = link ? link.Entity : Entity.Null;
    return link && manager.Exists(entity)
      && !manager.HasComponent<Landfall.TABS.AI.Components.IsInPool>(entity);
  }
  /// <summary>
  /// Towers are measured to their aim point less 0.3, never below 0; for example, 2.1 gives 1.8.
  /// Placeable buildings use their aim point, and other units go through ArenaTroopRange with their
  /// thickness.
  /// </summary>
  private static float Distance(Unit attacker, Unit target, Vector3 from) {
    var tower = target.GetComponent<ArenaTower>();
    if (tower) return Mathf.Max(0f, Vector3.Distance(from, tower.AimPoint(from))
      - 0.3f);
    var barrier = target.GetComponent<ArenaPlaceableBuilding>();
    if (barrier) return Vector3.Distance(from, barrier.AimPoint(from));
    return ArenaTroopRange.Distance(
      Vector3.Distance(from, target.data.mainRig.position), target.thickness);
  }
  /// <summary>
  /// Example: a melee attacker against a tower with reach 2 and preferred range 3 gets a preferred
  /// range of 1.7. At distance 1.5 it is in attack range (1.5 ≤ 2) but not in preferred range (1.8
  /// &gt; 1.7). A tower that refuses the attacker sets both flags to 0.
  /// </summary>
  private static TargetData Metrics(Unit attacker, Unit target, Vector3 from,
      Range range) {
    var barrier = target.GetComponent<ArenaPlaceableBuilding>();
    if (barrier)
      return ArenaBuildingCombat.Metrics(attacker, barrier, from, range.AttackRange,
        range.PreferredRange);
    var tower = target.GetComponent<ArenaTower>();
    bool allowed = !tower || tower.CanBeAttackedBy(attacker);
    float extra = tower && !ArenaCombatWeapons.HasRangedAttack(attacker)
      ? ArenaTowerMelee.Reach(attacker) : range.AttackRange;
    float preferred = tower && !ArenaCombatWeapons.HasRangedAttack(attacker)
      ? Mathf.Min(range.PreferredRange, extra - 0.3f)
      : range.PreferredRange;
    float distance = Distance(attacker, target, from);
    return new TargetData {
      DistanceToTarget = distance,
      TargetInAttackRange = allowed && distance <= extra ? 1 : 0,
      TargetInPreferredRange = allowed && distance + 0.3f <= preferred ? 1 : 0
    };
  }

  internal static void Refresh(JobHandle dependency) {
    var world = World.Active;
    var teams = world?.GetExistingManager<TeamSystem>();
    var manager = world?.GetExistingManager<EntityManager>();
    if (teams == null || manager == null) return;
    var units = teams.GetAllUnits();
    // Returns without completing the job when no live buildings-only unit exists.
    bool active = false;
    foreach (var unit in units)
      if (BuildingKinds.OnlyBuildings(unit) && unit.data && !unit.data.Dead) {
        active = true;
        break;
      }
    if (!active) return;
    // The job must finish before EntityManager reads and writes component data.
    dependency.Complete();
    buildings.Clear();
    foreach (var unit in units)
      if (unit && unit.data && !unit.data.Dead && unit.data.mainRig
          && BuildingKinds.IsBuilding(unit)
          && Link(unit, manager, out var link)) buildings.Add(unit);
    foreach (var unit in units) {
      if (!BuildingKinds.OnlyBuildings(unit) || !unit.data || unit.data.Dead
          || !unit.data.mainRig || !Link(unit, manager, out var link)
          || !manager.HasComponent<HasTargetTag>(link)
          || !manager.HasComponent<TargetData>(link)
          || !manager.HasComponent<Range>(link)) continue;
      // Deploying units are blinded, and their ECS target is left as it is.
      if (ArenaUnitDeployment.Deploying(unit)) {
        ArenaSightRange.Blind(unit);
        continue;
      }
      var range = manager.GetComponentData<Range>(link);
      var from = unit.data.mainRig.position;
      var current = manager.GetComponentData<HasTargetTag>(link).Target;
      var currentUnit = current != Entity.Null
        ? BuildingKinds.UnitOf(teams.GetDataHandler(current)) : null;
      Unit choice = null;
      TargetData choiceMetrics = TargetData.Null;
      // The current target is kept without a search only if it is eligible, linked and in attack
      // range; otherwise a full search runs, which may pick it again.
      if (BuildingKinds.Eligible(unit, currentUnit, false)
          && Link(currentUnit, manager, out var _)) {
        choiceMetrics = Metrics(unit, currentUnit, from, range);
        if (choiceMetrics.TargetInAttackRange == 1) choice = currentUnit;
      }
      if (!choice) {
        float seenDistance = float.PositiveInfinity;
        float unseenDistance = float.PositiveInfinity;
        Unit unseen = null;
        // The nearest seen building wins, and the nearest unseen one is the fallback; on equal
        // distance the earlier building in the list stays.
        foreach (var candidate in buildings) {
          if (!BuildingKinds.Eligible(unit, candidate, false)) continue;
          float distance = Distance(unit, candidate, from);
          if (ArenaBridgeGuidance.Seen(candidate, from, range.AttackRange,
              ReferenceEquals(candidate, currentUnit) ? SightMargin : 0f)) {
            if (distance < seenDistance) {
              seenDistance = distance;
              choice = candidate;
            }
          } else if (distance < unseenDistance) {
            unseenDistance = distance;
            unseen = candidate;
          }
        }
        if (!choice) choice = unseen;
        if (choice) choiceMetrics = Metrics(unit, choice, from, range);
      }
      var target = Entity.Null;
      if (choice) Link(choice, manager, out target);
      manager.SetComponentData(link, new HasTargetTag { Target = target });
      manager.SetComponentData(link, choice ? choiceMetrics : TargetData.Null);
      if (manager.HasComponent<AttackThickness>(link))
        manager.SetComponentData(link, new AttackThickness { Value = 0f });
      // With no target, unit data is cleared and ECS velocity is set to zero.
      if (!choice) {
        Clear(unit);
        if (manager.HasComponent<Velocity>(link))
          manager.SetComponentData(link, new Velocity { Value = Unity.Mathematics.float3.zero });
      } else {
        unit.data.targetData = choice.data;
        unit.data.targetMainRig = choice.data.mainRig;
        unit.data.distanceToTarget = choiceMetrics.DistanceToTarget;
        unit.data.inRange = choiceMetrics.TargetInAttackRange == 1;
      }
    }
  }

  /// <summary>
  /// Clears the ECS target and metrics, plus unit data, for any buildings-only unit whose target is
  /// no longer eligible or lacks a live entity.
  /// </summary>
  internal static void GuardStaleTargets() {
    var world = World.Active;
    var teams = world?.GetExistingManager<TeamSystem>();
    var manager = world?.GetExistingManager<EntityManager>();
    if (teams == null || manager == null) return;
    foreach (var unit in teams.GetAllUnits()) {
      if (!BuildingKinds.OnlyBuildings(unit) || !Link(unit, manager, out var link)
          || !manager.HasComponent<HasTargetTag>(link)) continue;
      var target = manager.GetComponentData<HasTargetTag>(link).Target;
      var candidate = target == Entity.Null ? null
        : BuildingKinds.UnitOf(teams.GetDataHandler(target));
      if (!BuildingKinds.Eligible(unit, candidate, false)
          || !Link(candidate, manager, out var _)) {
        manager.SetComponentData(link, new HasTargetTag { Target = Entity.Null });
        if (manager.HasComponent<TargetData>(link))
          manager.SetComponentData(link, Landfall.TABS.AI.Components.TargetData.Null);
        Clear(unit);
      }
    }
  }
}

[HarmonyPatch(typeof(CanSeeSystem), "OnUpdate")]
internal static class BuildingsOnlySearchPatch {
  /// <summary>
  /// Priority.First runs Refresh before other prefixes on CanSeeSystem.OnUpdate.
  /// </summary>
  [HarmonyPriority(Priority.First)]
  private static void Prefix(JobHandle inputDeps) => BuildingTargeting.Refresh(inputDeps);
}

[HarmonyPatch(typeof(UnitECSToMonoSyncSystem), "OnUpdate")]
internal static class BuildingsOnlySyncPatch {
  [HarmonyPriority(Priority.First)]
  private static void Prefix() => BuildingTargeting.GuardStaleTargets();
}
}
