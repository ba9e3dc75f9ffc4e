/*
 * Each frame, before the game's sight system runs, this code re-picks an enemy for every non-tower
 * unit, so the usual target choice is overridden with a nearest-enemy rule. Refresh gathers every
 * living unit into a shared candidate list. Towers go into a crown list and every other unit into
 * one spatial index per team. Each attacker then either keeps its lock or picks the nearer of the
 * closest enemy crown and the closest unit found in the sight query, and the choice is written
 * back to HasTargetTag and TargetData. NoteAttack, Release, Blind and RequestDeploymentRetarget
 * change the shared lock and retarget state between refreshes, and a Harmony stun postfix calls
 * Release.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// All state is static and only valid while an arena session is ready; Clear resets it and Refresh
/// rebuilds the per-frame parts.
/// </summary>
internal static class ArenaSightRange {
    /// <summary>
    /// A snapshot of one unit taken during Refresh. Tower, Crown and Building pick how distance and
    /// range are measured, and Predicted is only meaningful when HasPrediction is true.
    /// </summary>
    private struct Candidate {
        internal Entity Entity;
        internal Unit Unit;
        internal float3 Position;
        internal Team Team;
        internal bool Tower;
        internal ArenaTower Crown;
        internal ArenaPlaceableBuilding Building;
        internal float3 Predicted;
        internal bool HasPrediction;
        internal float Thickness;
        internal float Priority;
        internal float Targeted;
    }
    /// <summary>
    /// A sticky target for one attacker. LastAttacker is the attacker's main-rig position when the
    /// lock was last confirmed, so KeepLock can detect a sudden jump between frames.
    /// </summary>
    private struct TargetLock {
        internal Entity Target;
        internal float3 LastAttacker;
    }
    /// <summary>
    /// Refilled by every Refresh; the ints stored in byEntity, crowns and the spatial indexes are
    /// positions in this list.
    /// </summary>
    private static readonly List<Candidate> candidates = new List<Candidate>(128);
    private static readonly List<int> crowns = new List<int>(6);
    /// <summary>
    /// Reused output buffer for spatial queries, so no new list is made per attacker.
    /// </summary>
    private static readonly List<int> nearby = new List<int>(128);
    /// <summary>
    /// One index per team, holding only non-tower candidates; an attacker always queries the other
    /// team's index.
    /// </summary>
    private static readonly ArenaSpatialIndex red = new ArenaSpatialIndex();
    private static readonly ArenaSpatialIndex blue = new ArenaSpatialIndex();
    private static readonly Dictionary<Entity, int> byEntity = new Dictionary<Entity, int>(128);
    /// <summary>
    /// Locks survive across refreshes and are dropped when the attacker vanishes, is stunned,
    /// blinded or marked for retarget, or the lock fails KeepLock's checks.
    /// </summary>
    private static readonly Dictionary<Entity, TargetLock> locks = new Dictionary<Entity, TargetLock>(128);
    /// <summary>
    /// Entities in this set lose their lock on their next KeepLock call, and NoteAttack won't make
    /// a new lock for them until then.
    /// </summary>
    private static readonly HashSet<Entity> deploymentRetargets = new HashSet<Entity>();
    private static readonly List<Entity> expired = new List<Entity>(128);
    /// <summary>
    /// Field references into a private weapon field, so Release can reset the wind-up directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<RangeWeaponWindUp, float> windUp = AccessTools.FieldRefAccess<RangeWeaponWindUp, float>("currentWindup");
    private static readonly AccessTools.FieldRef<RangeWeaponWindUp, float> sinceShot = AccessTools.FieldRefAccess<RangeWeaponWindUp, float>("sinceAttack");
    /// <summary>
    /// Largest horizontal reach of any placeable building per team, measured from its hip position;
    /// it widens the enemy query so large bodies whose hip is farther away are still found.
    /// </summary>
    private static float redBuildingRadius;
    private static float blueBuildingRadius;

    /// <summary>
    /// Empties both the per-frame and the persistent state, including locks and pending retargets.
    /// </summary>
    internal static void Clear() {
        locks.Clear();
        deploymentRetargets.Clear();
        candidates.Clear();
        byEntity.Clear();
        expired.Clear();
        crowns.Clear();
        nearby.Clear();
        red.Clear();
        blue.Clear();
        redBuildingRadius = blueBuildingRadius = 0f;
    }

    /// <summary>
    /// Run when a unit is stunned. It zeros the wind-up of every ranged weapon, inactive ones
    /// included, and sets time since the last shot to 2, drops the lock and clears any barrel fuse
    /// objective.
    /// </summary>
    internal static void Release(Unit attacker) {
        if (!MelneRen.Selected || !attacker) return;
        foreach (RangeWeaponWindUp w in attacker.GetComponentsInChildren<RangeWeaponWindUp>(true)) {
            windUp(w) = 0f;
            sinceShot(w) = 2f;
        }
        GameObjectEntity link = attacker.GetComponent<GameObjectEntity>();
        if (link) locks.Remove(link.Entity);
        ArenaBarrelFuse fuse = attacker.GetComponent<ArenaBarrelFuse>();
        if (fuse) fuse.Objective = null;
        EntityManager manager = World.Active?.GetExistingManager<EntityManager>();
        // Only units limited to buildings get their ECS target cleared here, because Refresh skips
        // them and would not re-pick for them.
        if (link && manager != null && MelneRenLocal.BuildingKinds.OnlyBuildings(attacker) && manager.Exists(link.Entity) &&
            manager.HasComponent<HasTargetTag>(link.Entity))
            manager.SetComponentData(link.Entity, new HasTargetTag {Target = Entity.Null});
    }

    /// <summary>
    /// Drops the lock and any pending retarget, then clears the target at once; Refresh calls this
    /// every frame while a unit is deploying.
    /// </summary>
    internal static void Blind(Unit attacker) {
        if (!MelneRen.Selected || !attacker || !attacker.data) return;
        GameObjectEntity link = attacker.GetComponent<GameObjectEntity>();
        if (link) locks.Remove(link.Entity);
        if (link) deploymentRetargets.Remove(link.Entity);
        ClearTarget(attacker, link, World.Active?.GetExistingManager<EntityManager>());
    }

    /// <summary>
    /// Clears the ECS target components if the entity exists, and always resets the unit-side
    /// target fields, so a missing manager or entity still leaves the unit with no target.
    /// </summary>
    private static void ClearTarget(Unit attacker, GameObjectEntity link, EntityManager manager) {
        if (!attacker || !attacker.data) return;
        if (link && manager != null && manager.Exists(link.Entity)) {
            if (manager.HasComponent<HasTargetTag>(link.Entity))
                manager.SetComponentData(link.Entity, new HasTargetTag {Target = Entity.Null});
            if (manager.HasComponent<TargetData>(link.Entity))
                manager.SetComponentData(link.Entity, TargetData.Null);
        }
        attacker.data.targetData = null;
        attacker.data.targetMainRig = null;
        attacker.data.distanceToTarget = float.MaxValue;
        attacker.data.inRange = false;
        attacker.data.CanSeeTarget = false;
    }

    /// <summary>
    /// Towers are excluded. The next KeepLock for this unit discards any lock and returns false,
    /// which forces a fresh pick.
    /// </summary>
    internal static void RequestDeploymentRetarget(Unit attacker) {
        if (!MelneRen.Selected || !attacker || !attacker.data || attacker.data.Dead ||
            attacker.GetComponent<ArenaTower>()) return;
        GameObjectEntity link = attacker.GetComponent<GameObjectEntity>();
        if (!link || link.Entity == Entity.Null) return;
        locks.Remove(link.Entity);
        deploymentRetargets.Add(link.Entity);
        ClearTarget(attacker, link, World.Active?.GetExistingManager<EntityManager>());
    }

    /// <summary>
    /// Run when a unit attacks. It locks onto the entity currently in HasTargetTag, but only if
    /// that entity is a candidate from the last Refresh and is still within the range RangeFor
    /// gives.
    /// </summary>
    internal static void NoteAttack(Unit attacker) {
        if (!MelneRen.Selected || !ArenaSession.Current || !ArenaSession.Current.Ready || !attacker || !attacker.data ||
            attacker.data.Dead || !attacker.data.mainRig || attacker.GetComponent<ArenaTower>()) return;
        GameObjectEntity link = attacker.GetComponent<GameObjectEntity>();
        // A pending deployment retarget wins, so an attack made during redeployment can't re-lock
        // the old target.
        if (link && deploymentRetargets.Contains(link.Entity)) return;
        EntityManager manager = World.Active?.GetExistingManager<EntityManager>();
        if (!link || manager == null || !manager.Exists(link.Entity) || !manager.HasComponent<EnemyLeastWeightTargeting>(link.Entity) ||
            !manager.HasComponent<HasTargetTag>(link.Entity) || !manager.HasComponent<Landfall.TABS.AI.Components.Range>(link.Entity)) return;
        Entity selected = manager.GetComponentData<HasTargetTag>(link.Entity).Target;
        int targetIndex;
        if (!byEntity.TryGetValue(selected, out targetIndex)) return;
        float3 source = attacker.data.mainRig.position;
        float attack = manager.GetComponentData<Landfall.TABS.AI.Components.Range>(link.Entity).AttackRange;
        float effective;
        if (!TryMetrics(candidates[targetIndex], attacker, source, manager, out effective) ||
            !ArenaTargetLockPolicy.CanKeepTarget(true, RangeFor(candidates[targetIndex], attacker, attack), effective)) return;
        // The lock stores the attacker's current main-rig position, which is the baseline for the
        // next sudden-move check.
        locks[link.Entity] = new TargetLock {Target = selected, LastAttacker = source};
    }

    /// <summary>
    /// Distance in the XZ plane only; for example (0,5,0) and (3,0,4) give 5.
    /// </summary>
    private static float FlatDistance(float3 a, float3 b) {
        return math.distance(new float2(a.x, a.z), new float2(b.x, b.z));
    }

    /// <summary>
    /// Troop targets and ranged attackers use the configured range. A melee attacker against a
    /// tower or building is capped by that structure's reach, so configured 6 with reach 2 gives 2.
    /// </summary>
    private static float RangeFor(Candidate target, Unit attacker, float configured) {
        if (!target.Tower && !target.Building || ArenaCombatWeapons.HasRangedAttack(attacker)) return configured;
        return math.min(configured, target.Building ? ArenaBuildingCombat.Reach(attacker) : ArenaTowerMelee.Reach(attacker));
    }

    /// <summary>
    /// True only for units with a placeable-building component whose AllowAttack is set; these are
    /// the stationary shooters that need line of sight.
    /// </summary>
    private static bool StationaryShooter(Unit unit) {
        var stationary = unit ? unit.GetComponent<ArenaPlaceableBuilding>() : null;
        return stationary && stationary.AllowAttack;
    }

    /// <summary>
    /// Aims from the right weapon position at the tower aim point, the building aim point, or the
    /// torso, falling back to the main rig. holding switches to the lock-sight check used when a
    /// lock is being kept.
    /// </summary>
    private static bool ClearShot(Unit attacker, Candidate target, EntityManager manager, bool holding = false) {
        if (!target.Unit || !target.Unit.data || target.Unit.data.Dead || !attacker.api) return false;
        GameObjectEntity link = attacker.GetComponent<GameObjectEntity>();
        // Uses the attacker's own CanSeeTarget mask when it has one; 512 is the fallback mask.
        int raycastMask = link && manager.HasComponent<CanSeeTarget>(link.Entity)
            ? manager.GetComponentData<CanSeeTarget>(link.Entity).RaycastMask : 512;
        ArenaTower tower = target.Tower ? target.Unit.GetComponent<ArenaTower>() : null;
        if (tower && !tower.CanBeAttackedBy(attacker)) return false;
        Vector3 source = attacker.api.GetRightWeaponPosition();
        Vector3 aim = tower ? tower.AimPoint(source) :
            target.Building ? target.Building.AimPoint(source) :
            target.Unit.data.torso ? target.Unit.data.torso.position : target.Unit.data.mainRig.position;
        return holding
            ? ArenaFriendlyTowerCombat.ClearLockSight(attacker, source, aim, raycastMask, tower, target.Unit)
            : ArenaFriendlyTowerCombat.ClearSight(attacker, source, aim, raycastMask, tower, target.Unit);
    }

    /// <summary>
    /// Gives the effective distance used for lock decisions. It returns false for dead, same-team,
    /// destroyed or unattackable targets, and for troops without a live entity or prediction.
    /// </summary>
    private static bool TryMetrics(Candidate target, Unit attacker, float3 source, EntityManager manager, out float effective) {
        effective = 0f;
        if (!target.Unit || !target.Unit.data || target.Unit.data.Dead || target.Team == attacker.Team) return false;
        if (target.Tower) {
            ArenaTower crown = target.Crown;
            if (!crown || crown.Destroyed || !crown.CanBeAttackedBy(attacker)) return false;
            Vector3 point = crown.AimPoint(source);
            // Tower distance is shortened by 0.3, so an aim point 2.3 away counts as 2.0.
            effective = math.distance(source, (float3)point) - 0.3f;
        } else if (target.Building) {
            if (!target.Building.CanBeAttackedBy(attacker)) return false;
            effective = Vector3.Distance(source, target.Building.AimPoint(source));
        } else {
            if (!manager.Exists(target.Entity) || !target.HasPrediction) return false;
            effective = ArenaTroopRange.Distance(math.distance(source, target.Predicted), target.Thickness);
        }
        return true;
    }

    /// <summary>
    /// Returns true and the locked entity only if every check passes; any failure removes the lock
    /// so the caller picks afresh.
    /// </summary>
    private static bool KeepLock(Entity attackerEntity, Unit attacker, float3 source, float attack, EntityManager manager,
        out Entity target) {
        target = Entity.Null;
        // HashSet.Remove returns true once, so a pending retarget is consumed here.
        if (deploymentRetargets.Remove(attackerEntity)) {
            locks.Remove(attackerEntity);
            return false;
        }
        TargetLock record;
        if (!locks.TryGetValue(attackerEntity, out record)) return false;
        int index;
        float effective;
        // Checks in order: the attacker jumped too far since last frame, the target left the
        // candidates, TryMetrics fails, a stationary shooter lost its holding sight, or the target
        // is out of range.
        if (ArenaTargetLockPolicy.WasSuddenlyMoved(FlatDistance(source, record.LastAttacker), Time.deltaTime) ||
            !byEntity.TryGetValue(record.Target, out index) ||
            !TryMetrics(candidates[index], attacker, source, manager, out effective) ||
            (StationaryShooter(attacker) && !ClearShot(attacker, candidates[index], manager, true)) ||
            !ArenaTargetLockPolicy.CanKeepTarget(true, RangeFor(candidates[index], attacker, attack), effective)) {
            locks.Remove(attackerEntity);
            return false;
        }
        // Updating the baseline every frame makes the sudden-move check compare consecutive
        // frames, not the distance since the lock began.
        record.LastAttacker = source;
        locks[attackerEntity] = record;
        target = record.Target;
        return true;
    }

    /// <summary>
    /// Finishes the incoming job handle first, so the ECS component reads and writes below don't
    /// race with scheduled jobs.
    /// </summary>
    internal static void Refresh(JobHandle dependency) {
        if (!MelneRen.Selected || !ArenaSession.Current || !ArenaSession.Current.Ready) return;
        dependency.Complete();
        World world = World.Active;
        if (world == null) return;
        TeamSystem teams = world.GetExistingManager<TeamSystem>();
        EntityManager manager = world.GetExistingManager<EntityManager>();
        if (teams == null || manager == null) return;

        // Per-frame state is rebuilt from scratch; locks and deploymentRetargets persist and are
        // pruned below.
        candidates.Clear();
        byEntity.Clear();
        expired.Clear();
        crowns.Clear();
        red.Clear();
        blue.Clear();
        redBuildingRadius = blueBuildingRadius = 0f;
        bool hasPlaceables = ArenaPlaceableBuilding.Active.Count > 0;
        foreach (Unit unit in teams.GetAllUnits()) {
            // Tower defenders and mummy captives are never candidates, so they can't be targets,
            // and they get no retargeting here.
            if (!unit || !unit.data || unit.data.Dead || ArenaTowerDefender.Is(unit) || ArenaMummyCaptive.Is(unit)) continue;
            GameObjectEntity link = unit.GetComponent<GameObjectEntity>();
            // Skips entities without a hip position and entities already seen, so each entity has
            // one candidate index.
            if (!link || !manager.Exists(link.Entity) || !manager.HasComponent<HipPosition>(link.Entity) ||
                byEntity.ContainsKey(link.Entity)) continue;
            ArenaTower tower = unit.GetComponent<ArenaTower>();
            ArenaPlaceableBuilding placed = hasPlaceables ? unit.GetComponent<ArenaPlaceableBuilding>() : null;
            bool hasPrediction = manager.HasComponent<PredictedPosition>(link.Entity);
            Candidate target = new Candidate {
                Entity = link.Entity,
                Unit = unit,
                Position = manager.GetComponentData<HipPosition>(link.Entity).Value,
                Team = unit.Team,
                Tower = tower != null,
                Crown = tower,
                Building = placed,
                HasPrediction = hasPrediction,
                Predicted = hasPrediction ? manager.GetComponentData<PredictedPosition>(link.Entity).Value : float3.zero,
                Thickness = manager.HasComponent<TargetThickness>(link.Entity) ? manager.GetComponentData<TargetThickness>(link.Entity).Value : unit.thickness,
                Priority = manager.HasComponent<TargetPriority>(link.Entity) ? manager.GetComponentData<TargetPriority>(link.Entity).Value : 1f,
                Targeted = manager.HasComponent<BeingTargetedBy>(link.Entity) ? manager.GetComponentData<BeingTargetedBy>(link.Entity).Value : 0f
            };
            // Example: extents of 3 and 4 give a half-diagonal of 5, and a bounds center 1 away
            // from the hip raises the radius to 6.
            if (placed) {
                Bounds bodyBounds = placed.BodyBounds;
                float radius = new Vector2(bodyBounds.extents.x, bodyBounds.extents.z).magnitude +
                               FlatDistance(target.Position, bodyBounds.center);
                if (target.Team == Team.Red) redBuildingRadius = math.max(redBuildingRadius, radius);
                else blueBuildingRadius = math.max(blueBuildingRadius, radius);
            }
            // The index is taken before Add, so byEntity, crowns and the spatial indexes all point
            // at this candidate's slot.
            byEntity.Add(target.Entity, candidates.Count);
            if (target.Tower) crowns.Add(candidates.Count);
            else (target.Team == Team.Red ? red : blue).Add(candidates.Count, target.Position.x, target.Position.z);
            candidates.Add(target);
        }
        // Locks whose attacker is no longer a candidate are collected first and removed
        // afterwards, because the dictionary can't change while it is being enumerated.
        foreach (KeyValuePair<Entity, TargetLock> record in locks) if (!byEntity.ContainsKey(record.Key)) expired.Add(record.Key);
        foreach (Entity entity in expired) locks.Remove(entity);
        deploymentRetargets.RemoveWhere(entity => !manager.Exists(entity));

        // Only non-tower candidates act as attackers; towers are only targets.
        foreach (Candidate candidate in candidates) {
            Unit attacker = candidate.Unit;
            if (!attacker || !attacker.data || attacker.data.Dead || candidate.Tower) continue;
            // A deploying unit is blinded every frame until it finishes deploying.
            if (ArenaUnitDeployment.Deploying(attacker)) { Blind(attacker); continue; }
            if (ArenaBarrelRoller.Scoped(attacker)) continue;
            if (MelneRenLocal.BuildingKinds.OnlyBuildings(attacker)) continue;
            GameObjectEntity link = attacker.GetComponent<GameObjectEntity>();
            if (!link || !manager.Exists(link.Entity) || !manager.HasComponent<EnemyLeastWeightTargeting>(link.Entity) ||
                !manager.HasComponent<HasTargetTag>(link.Entity) || !manager.HasComponent<PredictedPosition>(link.Entity) ||
                !manager.HasComponent<Landfall.TABS.AI.Components.Range>(link.Entity)) continue;

            // Picking a target uses the attacker's predicted position, but keeping or creating a
            // lock uses its current main-rig position.
            float3 source = candidate.Predicted;
            float attack = manager.GetComponentData<Landfall.TABS.AI.Components.Range>(link.Entity).AttackRange;
            Entity vanillaTarget = manager.GetComponentData<HasTargetTag>(link.Entity).Target;
            bool stationary = StationaryShooter(attacker);
            Entity selected;
            if (!KeepLock(link.Entity, attacker, attacker.data.mainRig.position, attack, manager, out selected)) {
                Entity stickyBuilding = Entity.Null;
                Entity pressuredCrown = Entity.Null;
                float stickyScore = float.NegativeInfinity;
                float crownDistance = float.PositiveInfinity;
                float pressuredDistance = float.PositiveInfinity;
                // Finds the nearest attackable enemy crown by raw aim-point distance; stationary
                // shooters also need a clear shot.
                foreach (int crownIndex in crowns) {
                    Candidate crown = candidates[crownIndex];
                    if (crown.Team == attacker.Team || !crown.Crown || crown.Crown.Destroyed ||
                        stationary && !ClearShot(attacker, crown, manager)) continue;
                    float crownDistanceNow = math.distance(source, (float3)crown.Crown.AimPoint(source));
                    if (crownDistanceNow < crownDistance) {
                        crownDistance = crownDistanceNow;
                        pressuredCrown = crown.Entity;
                    }
                }
                // The query radius is the sight radius plus the enemy team's largest building
                // radius; ArenaSightPolicy.Sees then filters the results by their true distance.
                float stationarySight = attacker.Team == Team.Red ? blueBuildingRadius : redBuildingRadius;
                (attacker.Team == Team.Red ? blue : red).Query(source.x, source.z,
                    ArenaSightPolicy.Radius(attack) + stationarySight, nearby);
                foreach (int index in nearby) {
                    Candidate item = candidates[index];
                    float distance = item.Building ? Vector3.Distance(source, item.Building.AimPoint(source)) :
                        math.distance(source, item.Position);
                    if (!ArenaSightPolicy.Sees(distance, attack) || stationary && !ClearShot(attacker, item, manager)) continue;
                    // Because the comparison is strict, ties keep the first candidate the query
                    // returned.
                    float score = -distance;
                    if (score > stickyScore) {
                        stickyScore = score;
                        pressuredDistance = distance;
                        stickyBuilding = item.Entity;
                    }
                }
                // A non-crown target wins when its distance is at most the crown's, so equal
                // distances favour it; with neither found the result is Entity.Null.
                selected = stickyBuilding != Entity.Null && (pressuredCrown == Entity.Null || pressuredDistance <= crownDistance)
                    ? stickyBuilding : pressuredCrown;
            }

            // Only stationary shooters lock at selection time, and only when not already locked
            // and not blocked by lightning; mobile units lock through NoteAttack.
            if (stationary && selected != Entity.Null && !locks.ContainsKey(link.Entity) && !ArenaLightningStatus.Blocks(attacker)) {
                int selectedIndex;
                float3 sourceBeforeDecision = attacker.data.mainRig.position;
                if (byEntity.TryGetValue(selected, out selectedIndex)) {
                    float lockDistance;
                    if (TryMetrics(candidates[selectedIndex], attacker, sourceBeforeDecision, manager, out lockDistance) &&
                        ArenaTargetLockPolicy.CanKeepTarget(true, RangeFor(candidates[selectedIndex], attacker, attack),
                            lockDistance))
                        locks[link.Entity] = new TargetLock {Target = selected, LastAttacker = sourceBeforeDecision};
                }
            }

            // HasTargetTag is written only when the choice differs from what the entity already
            // holds.
            if (selected != vanillaTarget) manager.SetComponentData(link.Entity, new HasTargetTag {Target = selected});
            if (!manager.HasComponent<TargetData>(link.Entity)) continue;
            // With no target, TargetData is reset to null.
            if (selected == Entity.Null) { manager.SetComponentData(link.Entity, TargetData.Null); continue; }
            Landfall.TABS.AI.Components.Range range = manager.GetComponentData<Landfall.TABS.AI.Components.Range>(link.Entity);
            // Tower metrics are worked out here, not by TryMetrics, so that melee attackers use
            // their tower reach.
            if (candidates[byEntity[selected]].Tower) {
                ArenaTower crown = candidates[byEntity[selected]].Crown;
                if (!crown) continue;
                Vector3 origin = attacker.data.mainRig.position;
                float distance = Vector3.Distance(origin, crown.AimPoint(origin)) - 0.3f;
                bool attackable = crown.CanBeAttackedBy(attacker);
                bool ranged = ArenaCombatWeapons.HasRangedAttack(attacker);
                float crownAttackRange = ranged ? range.AttackRange : ArenaTowerMelee.Reach(attacker);
                // Example for melee with reach 2 and preferred 3: preferred becomes 1.7; a raw aim
                // distance of 2.1 gives 1.8, which is in attack range, but 1.8+0.3 = 2.1 > 1.7, so
                // it is not in preferred range.
                float crownPreferred = ranged ? range.PreferredRange : math.min(range.PreferredRange, crownAttackRange - 0.3f);
                TargetData data = manager.GetComponentData<TargetData>(link.Entity);
                data.DistanceToTarget = distance;
                // An unattackable crown is never marked in range, whatever its distance.
                data.TargetInAttackRange = attackable && distance <= crownAttackRange ? 1 : 0;
                data.TargetInPreferredRange = attackable && distance + 0.3f <= crownPreferred ? 1 : 0;
                manager.SetComponentData(link.Entity, data);
                continue;
            }
            Candidate selectedTarget = candidates[byEntity[selected]];
            if (selectedTarget.Building) {
                manager.SetComponentData(link.Entity, ArenaBuildingCombat.Metrics(attacker, selectedTarget.Building,
                    attacker.data.mainRig.position, range.AttackRange, range.PreferredRange));
                continue;
            }
            // Troop targets without a predicted position keep their old TargetData.
            if (!selectedTarget.HasPrediction) continue;
            float effective = ArenaTroopRange.Distance(math.distance(source, selectedTarget.Predicted), selectedTarget.Thickness);
            TargetData metrics = manager.GetComponentData<TargetData>(link.Entity);
            metrics.DistanceToTarget = effective;
            metrics.TargetInAttackRange = effective <= range.AttackRange ? 1 : 0;
            // Preferred range needs 0.3 to spare, like the tower case; for example effective 2.8
            // against preferred 3 fails.
            metrics.TargetInPreferredRange = effective + 0.3f <= range.PreferredRange ? 1 : 0;
            manager.SetComponentData(link.Entity, metrics);
        }
    }
}


/// <summary>
/// Runs Refresh ahead of the sight system's update, so that system sees the targets written here.
/// </summary>
[HarmonyPatch(typeof(CanSeeSystem), "OnUpdate")]
internal static class ArenaSightRangePatch {
    /// <summary>
    /// First priority runs this before other prefixes on the same method.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(JobHandle inputDeps) {
        ArenaSightRange.Refresh(inputDeps);
    }
}
/// <summary>
/// Each stun ping calls Release on the stunned unit's root Unit.
/// </summary>
[HarmonyPatch(typeof(StunEffect), "Ping")]
internal static class ArenaStunUnlockPatch {
    private static void Postfix(StunEffect __instance) {
        if (!MelneRen.Selected || !__instance) return;
        ArenaSightRange.Release(__instance.transform.root.GetComponent<Unit>());
    }
}
