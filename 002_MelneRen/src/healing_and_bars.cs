/*
 * Keeps arena healers from healing buildings, points friendly-targeting healers at the best ally
 * on their own team, and gathers world-space healthbars onto one shared canvas per side. Just
 * before CanSeeSystem updates, Refresh rescores allies for each healer and writes the chosen
 * target into both the ECS components and the unit's UnitData. Just before the ECS-to-Mono sync,
 * GuardStaleTargets drops targets that died, left, turned into buildings or changed team. Harmony
 * prefixes on the targeting, attack and effect entry points skip or strip a building target when
 * the attacker has a healing weapon or the effect itself heals. ArenaHealingWeapons decides what
 * heals by searching weapon and effect prefabs for negative damage, and caches the answer per
 * unit. Every path here checks MelneRen.Selected first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.AI.Systems;
using UnityEngine;
using UnityEngine.UI;

// <summary>
// Arena healing runs after TABS has already chosen targets. Healers that use a friendly
// targeting mode are moved onto the best-scoring living ally of their own team.
// Healing attacks and healing effects never reach buildings.
// </summary>
internal static class ArenaHealingTargets
{
    /// <summary>
    /// Looks for the owning Unit on the component's object and then its parents. A null component
    /// gives null, so callers can pass targets without checking them first.
    /// </summary>
    internal static Unit UnitOf(Component component)
    {
        return component == null ? null : component.GetComponentInParent<Unit>();
    }

    /// <summary>
    /// A null unit is never a building, so Blocks and the beam and ability prefixes let through any
    /// target that has no owning Unit.
    /// </summary>
    internal static bool IsBuilding(Unit unit)
    {
        if (unit == null)
            return false;
        if (unit.GetComponent<ArenaTower>() != null || unit.GetComponent<ArenaPlaceableBuilding>() != null)
            return true;
        if (MelneRenLocal.BuildingKinds.Stationary(unit))
            return true;
        return false;
    }

    /// <summary>
    /// All three conditions must hold before an attack is blocked. HasHealingAttack, which may scan
    /// prefabs, runs only after the cheaper mode and building checks pass.
    /// </summary>
    internal static bool Blocks(Unit attacker, Component target)
    {
        return MelneRen.Selected && IsBuilding(UnitOf(target)) && ArenaHealingWeapons.HasHealingAttack(attacker);
    }

    /// <summary>
    /// Healing arrives as negative damage. For example, -5 aimed at a tower returns true, while 5
    /// or 0 returns false.
    /// </summary>
    internal static bool BlocksHealing(HealthHandler receiver, float damage)
    {
        return MelneRen.Selected && damage < 0f && IsBuilding(UnitOf(receiver));
    }

    /// <summary>
    /// Decides whether a unit is a valid heal target. Refresh passes a null attacker when it builds
    /// the candidate list and excludes the healer itself later. Dead, inactive, copied, preview,
    /// defender, captive and building units are all rejected.
    /// </summary>
    private static bool LiveTroop(Unit attacker, Unit target)
    {
        return target != null && target != attacker && target.data != null && !target.data.Dead && target.data.mainRig != null &&
            target.gameObject.activeInHierarchy && !target.isUnitCopy && !ArenaPreviewNative.IsSample(target) &&
            !ArenaTowerDefender.Is(target) && !ArenaMummyCaptive.Is(target) && !IsBuilding(target);
    }

    /// <summary>
    /// Uses the same liveness checks as LiveTroop, but also requires a healing attack. It does not
    /// reject captives or buildings.
    /// </summary>
    private static bool Healer(Unit unit)
    {
        return unit != null && unit.data != null && !unit.data.Dead && unit.data.mainRig != null &&
            unit.gameObject.activeInHierarchy && !unit.isUnitCopy && !ArenaPreviewNative.IsSample(unit) &&
            !ArenaTowerDefender.Is(unit) && ArenaHealingWeapons.HasHealingAttack(unit);
    }

    /// <summary>
    /// Gets the unit's ECS entity through GameObjectEntity. When that component is missing, the
    /// entity is set to Entity.Null and the method returns false. It also returns false when the
    /// entity no longer exists or is tagged pooled or dead.
    /// </summary>
    private static bool Link(Unit unit, EntityManager manager, out Entity entity)
    {
        var link = unit != null ? unit.GetComponent<GameObjectEntity>() : null;
        entity = link != null ? link.Entity : Entity.Null;
        return link != null && manager.Exists(entity) && !manager.HasComponent<IsInPool>(entity) &&
            !manager.HasComponent<IsDead>(entity);
    }

    /// <summary>
    /// Other covers every healer without one of the three friendly targeting components. Refresh
    /// leaves those healers on the target TABS chose and only clears that target once it stops
    /// being valid.
    /// </summary>
    private enum Search
    {
        Other,
        LeastHealth,
        HighestPrice,
        NearestFriend
    }

    /// <summary>
    /// The checks run in a fixed order, so an entity carrying several friendly targeting components
    /// takes the first match: least health, then highest price, then nearest friend.
    /// </summary>
    private static Search Mode(EntityManager manager, Entity entity)
    {
        if (manager.HasComponent<FriendlyLeastHealthTargeting>(entity))
            return Search.LeastHealth;
        if (manager.HasComponent<FriendlyHighestPriceTargeting>(entity))
            return Search.HighestPrice;
        if (manager.HasComponent<FindNearestFriendTargeting>(entity))
            return Search.NearestFriend;
        return Search.Other;
    }

    /// <summary>
    /// A higher score is better. Refresh keeps only a strictly greater score, so on a tie the
    /// candidate that comes earlier in troops wins. Distance is measured to the target's hip
    /// position when it has one, otherwise to its main rig.
    /// </summary>
    private static float Score(Search mode, Unit attacker, Entity entity, Unit target, Entity targetEntity,
        EntityManager manager, Vector3 from)
    {
        Vector3 position = manager.HasComponent<HipPosition>(targetEntity)
            ? (Vector3)manager.GetComponentData<HipPosition>(targetEntity).Value
            : target.data.mainRig.position;
        var distance = Vector3.Distance(from, position);
        // This is the target's own attack range, not the healer's. Least-health mode subtracts it,
        // and nearest-friend mode adds half of it.
        var range = manager.HasComponent<Range>(targetEntity) ? manager.GetComponentData<Range>(targetEntity).AttackRange : 0f;
        switch (mode)
        {
            case Search.LeastHealth:
                var health = manager.HasComponent<Health>(targetEntity)
                    ? manager.GetComponentData<Health>(targetEntity)
                    : new Health { MaxHealth = target.data.maxHealth, CurrentHealth = target.data.health };
                // Example: MaxHealth 100, CurrentHealth 40, distance 5, range 2 gives 100 + 180 -
                // 10 - 2 = 268. A full-health ally with the same numbers scores 88, so wounded and
                // larger units win.
                return health.MaxHealth + (health.MaxHealth - health.CurrentHealth) * 3f - distance * 2f - range;
            case Search.HighestPrice:
                var sameCost = manager.HasComponent<UnitType>(entity) && manager.HasComponent<UnitType>(targetEntity) &&
                    manager.GetComponentData<UnitType>(entity).Value == manager.GetComponentData<UnitType>(targetEntity).Value;
                var cost = manager.HasComponent<UnitCost>(targetEntity) ? manager.GetComponentData<UnitCost>(targetEntity).Value : 0f;
                // Example: cost 500 at distance 10 scores 480. If the target has the healer's own
                // UnitType, the score drops to -99520, so it is chosen only when no other ally
                // exists.
                return cost - distance * 2f - (sameCost ? 100000 : 0);
            case Search.NearestFriend:
                var sameType = manager.HasComponent<UnitType>(entity) && manager.HasComponent<UnitType>(targetEntity) &&
                    manager.GetComponentData<UnitType>(entity).Value == manager.GetComponentData<UnitType>(targetEntity).Value;
                var rider = manager.HasComponent<UnitType>(targetEntity) && manager.GetComponentData<UnitType>(targetEntity).IsRider == 1;
                // This read has no HasComponent guard because Mode returns NearestFriend only when
                // this component is present.
                var preferMount = manager.GetComponentData<FindNearestFriendTargeting>(entity).PrioritizeMount == 1;
                // Example: distance 4 and range 3 give -12 + 1.5 = -10.5. When PrioritizeMount is
                // set and the target is flagged IsRider, the score falls by 20 to -30.5.
                return -distance * 3f + range * 0.5f - (sameType ? 100000 : 0) - (preferMount && rider ? 20 : 0);
        }
        // Refresh skips Other-mode healers before scoring, and this value could never beat the
        // starting bestScore under the strict comparison anyway.
        return float.NegativeInfinity;
    }

    /// <summary>
    /// Resets only the UnitData target fields. The input direction is zeroed only when the unit is
    /// not remotely controlled, so a remote controller's input is left alone.
    /// </summary>
    internal static void Clear(Unit unit)
    {
        if (unit == null || unit.data == null)
            return;
        unit.data.targetData = null;
        unit.data.targetMainRig = null;
        unit.data.inRange = false;
        unit.data.distanceToTarget = float.MaxValue;
        unit.data.CanSeeTarget = false;
        if (unit.Input != null && (unit.api == null || !unit.api.IsRemotelyControlled))
            unit.Input.inputDirection = Vector3.zero;
    }

    /// <summary>
    /// Writes HasTargetTag without a presence check. Both callers confirm the tag exists before
    /// they reach this method. It clears the ECS target, sight flag and velocity, then the UnitData
    /// fields.
    /// </summary>
    private static void Clear(Unit unit, Entity entity, EntityManager manager)
    {
        manager.SetComponentData(entity, new Landfall.TABS.AI.Components.Tags.HasTargetTag { Target = Entity.Null });
        if (manager.HasComponent<TargetData>(entity))
            manager.SetComponentData(entity, TargetData.Null);
        if (manager.HasComponent<CanSeeTarget>(entity))
        {
            var can = manager.GetComponentData<CanSeeTarget>(entity);
            can.CanSee = 0;
            manager.SetComponentData(entity, can);
        }
        if (manager.HasComponent<Velocity>(entity))
            manager.SetComponentData(entity, new Velocity { Value = Unity.Mathematics.float3.zero });
        Clear(unit);
    }

    /// <summary>
    /// Holds the candidate list, reused to avoid allocating. It is rebuilt at the start of each
    /// Refresh that finds a healer and is read only within that call.
    /// </summary>
    private static readonly List<Unit> troops = new List<Unit>();

    /// <summary>
    /// Runs as a prefix of CanSeeSystem.OnUpdate, with that system's input job handle. It rewrites
    /// the targets of friendly-mode healers and validates the targets of all other healers.
    /// </summary>
    internal static void Refresh(JobHandle dependency)
    {
        if (!MelneRen.Selected || World.Active == null)
            return;
        var teams = World.Active.GetExistingManager<TeamSystem>();
        var manager = World.Active.GetExistingManager<EntityManager>();
        if (teams == null || manager == null)
            return;
        var units = teams.GetAllUnits();
        // This first pass lets frames with no healer return without waiting on jobs or writing any
        // component data.
        var healerPresent = false;
        foreach (var unit in units)
        {
            if (Healer(unit))
            {
                healerPresent = true;
                break;
            }
        }
        if (!healerPresent)
            return;

        // Finishes the jobs that fed CanSeeSystem before EntityManager reads and writes component
        // data below, so the two don't touch the same data at the same time.
        dependency.Complete();
        troops.Clear();
        Entity link;
        // Candidates from every team go into the list here. Team filtering happens per healer in
        // the scoring loop.
        foreach (var unit in units)
            if (LiveTroop(null, unit) && Link(unit, manager, out link))
                troops.Add(unit);

        foreach (var healer in units)
        {
            Entity entity;
            // A healer that lacks HasTargetTag, TargetData or Range is skipped entirely and keeps
            // whatever target it had.
            if (!Healer(healer) || !Link(healer, manager, out entity) ||
                !manager.HasComponent<HasTargetTag>(entity) || !manager.HasComponent<TargetData>(entity) ||
                !manager.HasComponent<Range>(entity))
                continue;

            var mode = Mode(manager, entity);
            var targetEntity = manager.GetComponentData<HasTargetTag>(entity).Target;
            // This is the target TABS picked, resolved from its entity through the team system's
            // data handler.
            var vanilla = targetEntity == Entity.Null ? null : UnitOf(teams.GetDataHandler(targetEntity));
            if (mode == Search.Other)
            {
                // A null target is left as it is. A non-null target is dropped only if it is no
                // longer a live troop, which includes becoming a building, or if its entity is
                // gone.
                if (targetEntity != Entity.Null && (!LiveTroop(healer, vanilla) || !Link(vanilla, manager, out link)))
                    Clear(healer, entity, manager);
                continue;
            }

            // The healer's predicted position is the origin both for scoring candidates and for
            // the final distance to the chosen one.
            var from = manager.HasComponent<PredictedPosition>(entity)
                ? (Vector3)manager.GetComponentData<PredictedPosition>(entity).Value
                : healer.data.mainRig.position;
            Unit best = null;
            var bestEntity = Entity.Null;
            var bestScore = float.NegativeInfinity;
            foreach (var candidate in troops)
            {
                Entity candidateEntity;
                // Keeps only same-team allies other than the healer whose entity link is still
                // valid.
                if (candidate.Team != healer.Team || candidate == healer || !Link(candidate, manager, out candidateEntity))
                    continue;
                var score = Score(mode, healer, entity, candidate, candidateEntity, manager, from);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                    bestEntity = candidateEntity;
                }
            }
            // With no ally left, the target is cleared instead of keeping an enemy or building
            // that TABS picked.
            if (best == null)
            {
                Clear(healer, entity, manager);
                continue;
            }

            var range = manager.GetComponentData<Range>(entity);
            var position = manager.HasComponent<PredictedPosition>(bestEntity)
                ? (Vector3)manager.GetComponentData<PredictedPosition>(bestEntity).Value
                : best.data.mainRig.position;
            var thickness = manager.HasComponent<TargetThickness>(bestEntity) ? manager.GetComponentData<TargetThickness>(bestEntity).Value : best.thickness;
            // ArenaTroopRange.Distance takes the center distance plus the target's thickness. Its
            // result sets both range flags and UnitData.distanceToTarget.
            var distance = ArenaTroopRange.Distance(Vector3.Distance(from, position), thickness);
            // The preferred-range flag needs 0.3 of slack. Example: distance 2.8 against
            // PreferredRange 3 gives 3.1 > 3, so it is not preferred, but it is in attack range
            // whenever AttackRange is at least 2.8.
            var target = new TargetData
            {
                DistanceToTarget = distance,
                TargetInAttackRange = distance <= range.AttackRange ? (byte) 1 : (byte) 0,
                TargetInPreferredRange = distance + 0.3f <= range.PreferredRange ? (byte) 1 : (byte) 0
            };
            manager.SetComponentData(entity, new HasTargetTag { Target = bestEntity });
            manager.SetComponentData(entity, target);
            // Thickness already went into the distance above, and AttackThickness is set to zero
            // here.
            if (manager.HasComponent<AttackThickness>(entity))
                manager.SetComponentData(entity, new AttackThickness { Value = 0f });
            // Copies the choice into UnitData so MonoBehaviour weapon code sees the same ally the
            // ECS components point to.
            healer.data.targetData = best.data;
            healer.data.targetMainRig = best.data.mainRig;
            healer.data.distanceToTarget = distance;
            healer.data.inRange = target.TargetInAttackRange == 1;
            if (manager.HasComponent<Direction>(entity))
            {
                // The direction is flattened onto the ground plane. When the two positions are
                // within 0.01 of each other (squared length 0.0001), it is left unchanged rather
                // than normalizing a near-zero vector.
                var direction = position - from;
                direction.y = 0f;
                if (direction.sqrMagnitude > 0.0001f)
                    manager.SetComponentData(entity, new Direction { Value = direction.normalized });
            }
        }
    }

    /// <summary>
    /// Runs before UnitECSToMonoSyncSystem. When the ECS target is already null, only UnitData is
    /// reset. Otherwise a dead, pooled, building or unlinked target is fully cleared, and so is an
    /// enemy held by a friendly-mode healer. Other-mode healers may keep enemy targets.
    /// </summary>
    internal static void GuardStaleTargets()
    {
        if (!MelneRen.Selected || World.Active == null)
            return;
        var teams = World.Active.GetExistingManager<TeamSystem>();
        var manager = World.Active.GetExistingManager<EntityManager>();
        if (teams == null || manager == null)
            return;
        foreach (var healer in teams.GetAllUnits())
        {
            Entity entity;
            if (!Healer(healer) || !Link(healer, manager, out entity) || !manager.HasComponent<HasTargetTag>(entity))
                continue;
            var targetEntity = manager.GetComponentData<HasTargetTag>(entity).Target;
            if (targetEntity == Entity.Null)
            {
                Clear(healer);
                continue;
            }
            var target = UnitOf(teams.GetDataHandler(targetEntity));
            var recalibrated = Mode(manager, entity) != Search.Other;
            Entity targetLink;
            // Short-circuiting means target.Team is read only after LiveTroop has passed, so
            // target is not null at that point.
            if (!LiveTroop(healer, target) || !Link(target, manager, out targetLink) || (recalibrated && target.Team != healer.Team))
                Clear(healer, entity, manager);
        }
    }
}

/// <summary>
/// Priority.Last puts this prefix after any others on CanSeeSystem.OnUpdate. It receives the same
/// job handle the system update gets.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(CanSeeSystem), "OnUpdate")]
internal static class ArenaHealingSearchPatch
{
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Prefix(JobHandle inputDeps)
    {
        ArenaHealingTargets.Refresh(inputDeps);
    }
}

/// <summary>
/// Priority.First clears stale targets before other prefixes run and before the sync copies the ECS
/// target into UnitData.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(UnitECSToMonoSyncSystem), "OnUpdate")]
internal static class ArenaHealingSyncPatch
{
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static void Prefix()
    {
        ArenaHealingTargets.GuardStaleTargets();
    }
}

// UnitAPI.Update also consumes the ECS target after CanSeeSystem. Preserve its cleanup, but
// refuse the application call before UnitData can expose a building to any healer weapon.
[HarmonyLib.HarmonyPatch(typeof(UnitAPI), "SetAttackTarget")]
internal static class ArenaHealingTargetPatch
{
    /// <summary>
    /// Checks both the data handler and the rig, since either one can resolve to a building.
    /// Returning false skips SetAttackTarget and clears the attacker's UnitData target instead.
    /// </summary>
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static bool Prefix(UnitAPI __instance, Rigidbody mainRig, DataHandler unitData)
    {
        var attacker = ArenaUnitAccess.Actor(__instance);
        if (!ArenaHealingTargets.Blocks(attacker, unitData) && !ArenaHealingTargets.Blocks(attacker, mainRig))
            return true;
        ArenaHealingTargets.Clear(attacker);
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Unit), "Attack")]
internal static class ArenaHealingAttackPatch
{
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static bool Prefix(Unit __instance, Rigidbody targetRig)
    {
        // Uses targetRig when it is present (the Unity bool check treats a destroyed rig as
        // absent) and otherwise falls back to the unit's current target rig. Returning false skips
        // the attack.
        return !ArenaHealingTargets.Blocks(__instance, targetRig ? (Component)targetRig : __instance.data?.targetMainRig);
    }
}

[HarmonyLib.HarmonyPatch(typeof(WeaponHandler), "Attack")]
internal static class ArenaHealingWeaponPatch
{
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static bool Prefix(WeaponHandler __instance, Rigidbody targetRig)
    {
        var attacker = ArenaHealingTargets.UnitOf(__instance);
        // The attacker is found from the handler's parents. A null attacker has no healing attack,
        // so the attack goes through.
        return !ArenaHealingTargets.Blocks(attacker, targetRig ? (Component)targetRig : attacker?.data?.targetMainRig);
    }
}

[HarmonyLib.HarmonyPatch(typeof(RangeWeapon), "Attack")]
internal static class ArenaHealingRangedPatch
{
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static bool Prefix(RangeWeapon __instance, Rigidbody targetRig)
    {
        // The attacker comes from the weapon's connectedData. The fallback target is that unit's
        // current target rig.
        return !ArenaHealingTargets.Blocks(ArenaHealingTargets.UnitOf(__instance.connectedData), targetRig ? (Component)targetRig : __instance.connectedData?.targetMainRig);
    }
}

// Ranged weapons apply their targetable effects with the original target.
[HarmonyLib.HarmonyPatch(typeof(RangeWeapon), "SetTargetableEffects")]
internal static class ArenaHealingDelayedEffectPatch
{
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static void Prefix(RangeWeapon __instance, ref Rigidbody targetRig)
    {
        // Clearing the ref argument still lets the method run, but with no target rig instead of
        // the building.
        if (ArenaHealingTargets.Blocks(ArenaHealingTargets.UnitOf(__instance.connectedData), targetRig))
            targetRig = null;
    }
}

// Beam (and similar) weapons attach ZapScript in DoEffect without going through
// RangeWeapon.Attack/SetTargetableEffects, so they bypass the targetRig guards above.
[HarmonyLib.HarmonyPatch(typeof(AddTargetableEffect), "DoEffect", typeof(Transform), typeof(Transform))]
internal static class ArenaHealingBeamPatch
{
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static bool Prefix(AddTargetableEffect __instance, Transform target)
    {
        // Blocks the effect only when the target is a building and the effect prefab itself heals.
        // The attacker's weapons are not consulted here.
        return !MelneRen.Selected || !ArenaHealingTargets.IsBuilding(ArenaHealingTargets.UnitOf(target)) ||
            !ArenaHealingWeapons.HealingEffect(__instance.EffectPrefab);
    }
}

// Spells and ability objects pass DataHandler through a different hit path.
[HarmonyLib.HarmonyPatch(typeof(AddUnitEffectToTarget), "AddEffect")]
internal static class ArenaHealingAbilityPatch
{
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static bool Prefix(AddUnitEffectToTarget __instance, DataHandler targetData)
    {
        // Uses the same test as the beam prefix, applied to the DataHandler that the hit path
        // passes in.
        return !MelneRen.Selected || !ArenaHealingTargets.IsBuilding(ArenaHealingTargets.UnitOf(targetData)) ||
            !ArenaHealingWeapons.HealingEffect(__instance.EffectPrefab);
    }
}

/// <summary>
/// Classifies units and effects as healing by searching their prefabs for any negative damage value
/// below HealingThreshold.
/// </summary>
internal static class ArenaHealingWeapons
{
    // Heals are negative damage; any damage value below this threshold counts as healing.
    internal const float HealingThreshold = -0.0001f;
    /// <summary>
    /// The weak table lets cached entries disappear along with their units instead of keeping dead
    /// units alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Unit, Loadout> loadouts = new ConditionalWeakTable<Unit, Loadout>();

    /// <summary>
    /// Records the weapons and spawned projectiles that were in place when Healing was computed.
    /// </summary>
    private sealed class Loadout
    {
        internal Weapon Left, Right;
        internal GameObject LeftShot, RightShot;
        internal bool Healing;
    }

    private static GameObject Shot(Weapon weapon)
    {
        var ranged = weapon ? weapon.GetComponent<RangeWeapon>() : null;
        return ranged ? ranged.ObjectToSpawn : null;
    }

    /// <summary>
    /// A cached answer is reused only while both weapons and both of their spawned projectiles are
    /// the same objects. Swapping any of them triggers a rescan. AddUnitEffectToTarget children are
    /// not part of this key.
    /// </summary>
    internal static bool HasHealingAttack(Unit unit)
    {
        if (unit == null)
            return false;
        var handler = unit.WeaponHandler;
        var left = handler ? handler.leftWeapon : null;
        var right = handler ? handler.rightWeapon : null;
        var leftShot = Shot(left);
        var rightShot = Shot(right);
        Loadout cached;
        if (loadouts.TryGetValue(unit, out cached) && cached.Left == left && cached.Right == right &&
            cached.LeftShot == leftShot && cached.RightShot == rightShot)
            return cached.Healing;

        // Weapons are checked first. Child effect components, including inactive ones, are scanned
        // only when neither weapon heals.
        var healing = (left && HealingPrefab(left.gameObject)) || (right && HealingPrefab(right.gameObject));
        if (!healing)
            foreach (var effect in unit.GetComponentsInChildren<AddUnitEffectToTarget>(true))
                if (HealingEffect(effect.EffectPrefab)) { healing = true; break; }
        // Removes any existing entry first, because ConditionalWeakTable.Add throws when the key
        // is already present.
        loadouts.Remove(unit);
        loadouts.Add(unit, new Loadout { Left = left, Right = right, LeftShot = leftShot, RightShot = rightShot, Healing = healing });
        return healing;
    }

    internal static bool HealingEffect(UnitEffectBase effect)
    {
        return effect && HealingPrefab(effect.gameObject);
    }

    /// <summary>
    /// Does a breadth-first walk over the root, its spawned projectiles and nested effect prefabs,
    /// and returns true at the first healing component. The visited set stops loops between prefabs
    /// that reference each other.
    /// </summary>
    internal static bool HealingPrefab(GameObject root)
    {
        if (root == null)
            return false;
        // Follow spawned projectiles and nested effect prefabs down to the concrete effects.
        var prefabs = new Queue<GameObject>();
        var visited = new HashSet<GameObject>();
        prefabs.Enqueue(root);
        while (prefabs.Count > 0)
        {
            var prefab = prefabs.Dequeue();
            // The Unity null check skips destroyed prefabs, and a failed visited.Add skips prefabs
            // that were already searched.
            if (!prefab || !visited.Add(prefab))
                continue;
            foreach (var component in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!component)
                    continue;
                var over = component as DamageOverTimeEffect;
                var hit = component as ProjectileHit;
                var collision = component as CollisionWeapon;
                var explosion = component as Explosion;
                var parent = component as ParentSpell;
                // An explosion counts as healing when either its flat damage or its percent damage
                // is below the threshold.
                if ((over != null && over.damagePerStack < HealingThreshold) ||
                    (hit != null && hit.damage < HealingThreshold) ||
                    (collision != null && collision.damage < HealingThreshold) ||
                    (explosion != null && (explosion.damage < HealingThreshold || explosion.percentDamage < HealingThreshold)) ||
                    (parent != null && parent.damage < HealingThreshold))
                    return true;

                var ranged = component as RangeWeapon;
                if (ranged != null && ranged.ObjectToSpawn)
                    prefabs.Enqueue(ranged.ObjectToSpawn);
                UnitEffectBase nested = null;
                var targetable = component as AddTargetableEffect;
                var projectile = component as ProjectileHitAddEffect;
                var target = component as AddUnitEffectToTarget;
                // Only one nested effect is followed per component, with targetable effects taking
                // precedence, then projectile-hit effects, then unit effects.
                if (targetable != null) nested = targetable.EffectPrefab;
                else if (projectile != null) nested = projectile.EffectPrefab;
                else if (target != null) nested = target.EffectPrefab;
                if (nested)
                    prefabs.Enqueue(nested.gameObject);
            }
        }
        return false;
    }
}

// Moves each world-space healthbar onto one shared canvas per side, so bars are ordered by
// sibling order instead of sorting as independent canvases.
internal sealed class ArenaHealthbarCanvases : MonoBehaviour
{
    /// <summary>
    /// Index 0 and 1 are the two sides. Each shared view is created when the first healthbar for
    /// that side joins.
    /// </summary>
    private readonly Canvas[] views = new Canvas[2];
    /// <summary>
    /// Caches the RequireComponent result per component type for the whole process, shared by all
    /// instances.
    /// </summary>
    private static readonly Dictionary<Type, bool> requiresCanvas = new Dictionary<Type, bool>();
    /// <summary>
    /// Reads RequireComponent's private type fields by name. A field that isn't found stays null
    /// and is skipped by the null-conditional read in NeedsCanvas.
    /// </summary>
    private static readonly FieldInfo[] requirements =
    {
        AccessTools.Field(typeof(RequireComponent), "m_Type0"),
        AccessTools.Field(typeof(RequireComponent), "m_Type1"),
        AccessTools.Field(typeof(RequireComponent), "m_Type2")
    };

    /// <summary>
    /// Moves a healthbar onto the shared view only when its side is 0 or 1, its own canvas is
    /// enabled, world-space and not overriding sorting, and nothing else depends on that canvas.
    /// </summary>
    internal static void Attach(ArenaHealthbarFacing facing)
    {
        var session = ArenaSession.Current;
        if (!MelneRen.Selected || session == null || facing == null || facing.View == null ||
            facing.Side < 0 || facing.Side > 1)
            return;
        var source = facing.GetComponent<Canvas>();
        if (source == null || !source.enabled || source.renderMode != RenderMode.WorldSpace || source.overrideSorting)
            return;
        // Gives up when the hierarchy holds more than one canvas, or when its only canvas is a
        // different one.
        var canvases = facing.GetComponentsInChildren<Canvas>(true);
        if (canvases.Length != 1 || canvases[0] != source)
            return;
        var components = facing.GetComponents<Component>();
        foreach (var component in components)
        {
            if (component == null)
                continue;
            var type = component.GetType();
            // Components of exactly these three types are passed over because Join removes them.
            // Subclasses fall through to the next check and stop the move.
            if (type == typeof(Canvas) || type == typeof(CanvasScaler) || type == typeof(GraphicRaycaster))
                continue;
            // Leave the facing alone when another component depends on its canvas.
            if (component is CanvasScaler || component is GraphicRaycaster || NeedsCanvas(type))
                return;
        }
        // There is one ArenaHealthbarCanvases per session object, added the first time a bar is
        // attached.
        var target = session.GetComponent<ArenaHealthbarCanvases>();
        if (target == null)
            target = session.gameObject.AddComponent<ArenaHealthbarCanvases>();
        target.Join(facing, source, components, session);
    }

    /// <summary>
    /// Returns true when any RequireComponent on the type, inherited ones included, names Canvas,
    /// CanvasScaler, GraphicRaycaster or a subclass of one of them.
    /// </summary>
    private static bool NeedsCanvas(Type type)
    {
        bool cached;
        if (requiresCanvas.TryGetValue(type, out cached))
            return cached;
        foreach (var attribute in type.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (var requirement in requirements)
            {
                var required = requirement?.GetValue(attribute) as Type;
                if (required != null && (typeof(Canvas).IsAssignableFrom(required) ||
                    typeof(CanvasScaler).IsAssignableFrom(required) ||
                    typeof(GraphicRaycaster).IsAssignableFrom(required)))
                    return requiresCanvas[type] = true;
            }
        return requiresCanvas[type] = false;
    }

    private void Join(ArenaHealthbarFacing facing, Canvas source, Component[] components, ArenaSession session)
    {
        var side = facing.Side;
        var view = views[side];
        // When the existing view's settings differ from this bar's canvas, the bar stays on its
        // own canvas. For example, a view at sortingOrder 5 rejects a source at 6.
        if (view != null && (view.sortingLayerID != source.sortingLayerID || view.sortingOrder != source.sortingOrder ||
            view.pixelPerfect != source.pixelPerfect || view.scaleFactor != source.scaleFactor || view.referencePixelsPerUnit != source.referencePixelsPerUnit))
            return;
        if (view == null)
        {
            // The first bar on a side creates the view and copies its own canvas settings onto it.
            var child = new GameObject("Arena healthbars view " + side,
                typeof(RectTransform), typeof(Canvas));
            // Side 0 is placed on layer 30 and side 1 on layer 31.
            child.layer = 30 + side;
            child.transform.SetParent(transform, false);
            // The view sits at the world origin with identity rotation and unit scale. Reparenting
            // with worldPositionStays then leaves each bar exactly where it was.
            child.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            child.transform.localScale = Vector3.one;
            view = views[side] = child.GetComponent<Canvas>();
            view.renderMode = RenderMode.WorldSpace;
            // Each side's view renders for the camera that the session assigns to that side.
            view.worldCamera = session.CameraForSide(side);
            view.scaleFactor = source.scaleFactor;
            view.referencePixelsPerUnit = source.referencePixelsPerUnit;
            view.sortingLayerID = source.sortingLayerID;
            view.sortingOrder = source.sortingOrder;
            view.pixelPerfect = source.pixelPerfect;
            view.additionalShaderChannels = source.additionalShaderChannels;
            var raycaster = source.GetComponent<GraphicRaycaster>();
            if (raycaster != null)
            {
                var clone = child.AddComponent<GraphicRaycaster>();
                // Copies the raycaster's serialized fields through a JSON round trip. The enabled
                // flag is copied separately.
                JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(raycaster), clone);
                clone.enabled = raycaster.enabled;
            }
        }
        else
        {
            // Later bars add their shader channels to the view's, so it supplies every channel any
            // joined bar requested.
            view.additionalShaderChannels |= source.additionalShaderChannels;
        }
        // Passing true keeps the bar's world position, rotation and scale while it moves under the
        // view.
        facing.transform.SetParent(view.transform, true);
        // Scalers and raycasters are destroyed before the canvas because GraphicRaycaster requires
        // a Canvas, and Unity refuses to remove a component that another one still requires.
        foreach (var component in components)
            if (component && (component.GetType() == typeof(CanvasScaler) || component.GetType() == typeof(GraphicRaycaster)))
                DestroyImmediate(component);
        // Once its own canvas is gone, the bar's graphics render under the shared view canvas.
        DestroyImmediate(source);
        // Canvas membership changed, so mark every graphic for rebuild.
        foreach (var graphic in facing.GetComponentsInChildren<Graphic>(true)) graphic.SetAllDirty();
    }
}
