/*
 * Spawns a rooftop defender unit on an arena tower, keeps it on the tower's deck, and makes it
 * shoot whatever the tower's defense has targeted. Spawn finds the deck height, places the unit at
 * a patrol start point or at the spot of the defender it replaces, and records the new component
 * in the owner's two-entry Defenders array. Start waits two frames and then takes the unit out of
 * the normal AI, collision and health-bar handling. FixedUpdate then steers it every physics step.
 * The Harmony patches below block outside steering, dodging and damage for defender units and
 * level and sharpen their shots. ArenaTowerTargets picks the nearest valid enemy in range. Remove
 * and OnDestroy undo the collision and grip changes and clear the owner's slot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using UnityEngine;

[DefaultExecutionOrder(900)]
internal sealed class ArenaTowerDefender : MonoBehaviour
{
    internal ArenaTower Owner { get; private set; }
    internal Unit Actor { get; private set; }
    internal Unit Target { get; private set; }
    internal float DeckY { get; private set; }
    internal float PatrolHalf { get; private set; }
    internal int Slot { get; private set; }

    /// <summary>
    /// The + and * bind tighter than &amp;, so this is (patrol corner + Slot * 2) masked to 0..3:
    /// the two slots sit two corners apart. For example, corner 3 and slot 1 give 5 &amp; 3 = 1.
    /// </summary>
    internal int Corner => Owner && Owner.Defense ? Owner.Defense.Patrol.Corner + Slot * 2 & 3 : 0;

    internal bool ReadyToDefend =>
        ready && !removed && Actor && Actor.data && Actor.data.mainRig;

    /// <summary>
    /// Set only while FixedUpdate issues its own steering calls; ArenaDefenderControl lets UnitAPI
    /// steering through for a defender only while this is true.
    /// </summary>
    internal bool Driving { get; private set; }
    /// <summary>
    /// The deck center at deck height; Contain clamps the unit into a square around it.
    /// </summary>
    private Vector3 center;
    /// <summary>
    /// The height of the main rig above the deck, measured once in Start, which Contain uses to put
    /// a sunken unit back at standing height.
    /// </summary>
    private float standingOffset;
    private bool ready;
    private bool removed;
    private readonly ArenaRooftopCollisions roofCollisions = new ArenaRooftopCollisions();
    private readonly ArenaTowerWeaponGrip weaponGrip = new ArenaTowerWeaponGrip();
    /// <summary>
    /// Weapons already tuned by ConfigureWeapons, so a repeated weapon-change event does not scale
    /// the same weapon's spread twice (0.02 twice would give 0.0004).
    /// </summary>
    private readonly HashSet<RangeWeapon> configuredWeapons = new HashSet<RangeWeapon>();

    internal static bool Is(Unit unit)
    {
        return unit && unit.gameObject.GetComponent<ArenaTowerDefender>();
    }

    /// <summary>
    /// Prefers the shipped blueprint. Otherwise it looks in the faction whose trimmed name matches
    /// "Tower D" ignoring case, takes "Royal Defense" or the faction's only unit, and reloads that
    /// unit through its GUID when the database has it. It throws if nothing matches.
    /// </summary>
    internal static UnitBlueprint FindBlueprint()
    {
        if (ArenaShippedUnits.Available && ArenaShippedUnits.Defender)
            return ArenaShippedUnits.Defender;

        Faction faction = DM.ContentDatabase.Instance()
            .GetAllFactions()
            .FirstOrDefault(f =>
                f && string.Equals(f.Entity.Name.Trim(), "Tower D", StringComparison.OrdinalIgnoreCase));
        UnitBlueprint[] units = faction ? faction.Units.Where(b => b).ToArray() : Array.Empty<UnitBlueprint>();
        UnitBlueprint blueprint = units.FirstOrDefault(b =>
            b.Entity.Name.Equals("Royal Defense", StringComparison.OrdinalIgnoreCase));
        if (!blueprint && units.Length == 1)
            blueprint = units[0];
        if (blueprint)
        {
            UnitBlueprint loaded = DM.ContentDatabase.Instance().GetUnitBlueprint(blueprint.Entity.GUID);
            return loaded ? loaded : blueprint;
        }

        throw new InvalidOperationException(
            "The Tower D faction must contain Royal Defense or a single rooftop defender.");
    }

    /// <summary>
    /// Only slots 0 and 1 exist; the owner's Defenders array is indexed by slot.
    /// </summary>
    internal static Unit Spawn(
        ArenaTower owner,
        UnitBlueprint blueprint,
        int slot,
        ArenaTowerDefender previous = null)
    {
        if (slot < 0 || slot >= 2)
            throw new ArgumentOutOfRangeException("slot");

        float deckY = RoofSurface(owner);
        ArenaTowerDefense defence = ArenaTowerDefense.Attach(owner, deckY);
        Vector3 center = defence.Center;
        // Patrol points are offsets from defence.Center on the horizontal plane, lifted 0.03 so
        // the unit does not start inside the deck.
        ArenaPairedPatrol.Point startPoint = defence.Patrol.Start(slot);
        Vector3 position = center + new Vector3(startPoint.X, 0.03f, startPoint.Z);
        ArenaPairedPatrol.Point heading = defence.Patrol.Heading(startPoint, slot);
        float heading_degrees = Quaternion.LookRotation(new Vector3(heading.X, 0f, heading.Z), Vector3.up)
            .eulerAngles.y;

        // A replacement keeps the previous unit's horizontal position and yaw, so swapping units
        // does not visibly jump. Height still comes from the patrol start computation.
        if (previous && previous.Actor && previous.Actor.data && previous.Actor.data.mainRig)
        {
            Rigidbody rig = previous.Actor.data.mainRig;
            position.x = rig.position.x;
            position.z = rig.position.z;
            heading_degrees = rig.rotation.eulerAngles.y;
        }

        blueprint.Spawn(
            position,
            Quaternion.Euler(0f, heading_degrees, 0f),
            owner.Unit.Team,
            out Unit actor,
            1f,
            false,
            false,
            0,
            null);
        if (!actor)
            throw new InvalidOperationException("Could not spawn the Tower D rooftop unit.");

        ArenaTowerDefender component = actor.gameObject.AddComponent<ArenaTowerDefender>();
        component.Owner = owner;
        component.Actor = actor;
        component.DeckY = deckY;
        component.Slot = slot;
        component.center = new Vector3(center.x, deckY, center.z);
        component.PatrolHalf = defence.Patrol.Half;
        // The replacement carries over the previous target so it keeps firing at the same enemy.
        if (previous)
            component.Target = previous.Target;
        // Overwriting the slot makes any older component fail its Start check and ownership tests,
        // so it can no longer clear this slot.
        owner.Defenders[slot] = component;
        return actor;
    }

    // This deliberately selects a top surface inside the tower's own hierarchy.
    // An enemy rooftop minion would otherwise be mistaken for the platform.
    private static float RoofSurface(ArenaTower owner)
    {
        // The ray starts 1 above the tower top and runs height + 2, which reaches 1 below the
        // bottom of the tower body.
        Vector3 origin = owner.BodyBounds.center;
        origin.y = owner.BodyBounds.max.y + 1f;
        RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down,
            owner.BodyBounds.size.y + 2f,
            -1, QueryTriggerInteraction.Ignore);

        // Nearest hits come first, so the first upward-facing surface (normal.y > 0.8) under the
        // tower's own visual is the highest deck surface.
        foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
        {
            if (hit.collider && hit.normal.y > 0.8f &&
                hit.collider.transform.IsChildOf(owner.Visual.transform))
            {
                return hit.point.y;
            }
        }

        // Used when no qualifying surface was hit: a fixed drop below the body's top.
        return owner.BodyBounds.max.y - 0.3040416f;
    }

    private IEnumerator Start()
    {
        // Let the spawn pipeline finish before changing collision ownership.
        yield return null;
        yield return null;
        // If Remove ran during the wait, the tower fell, or another defender took this slot, the
        // unit is discarded instead of being set up.
        if (removed || !Actor || !Owner || Owner.Destroyed || Owner.Defenders[Slot] != this)
        {
            Remove();
            yield break;
        }

        standingOffset = Actor.data.mainRig.position.y - DeckY;
        // The unit runs as a non-kinematic body without its own input control; FixedUpdate
        // supplies all of its movement and aiming.
        Actor.UnfreezeBody();
        Actor.api.SetActive(true);
        Actor.data.mainRig.isKinematic = false;
        Actor.Input.hasControl = false;
        Actor.data.canFall = false;
        Actor.data.takeFallDamage = false;
        // Each of the unit's colliders, inactive ones included, ignores the tower's damage
        // collider so the unit can stand in it without clashing.
        foreach (Collider collider in Actor.GetComponentsInChildren<Collider>(true))
        {
            if (collider && Owner.DamageCollider)
                Physics.IgnoreCollision(collider, Owner.DamageCollider);
        }

        // Turns off the tracing and path-assist behaviours of that mod namespace on this unit,
        // matching them by type name.
        foreach (MonoBehaviour mod in Actor.GetComponentsInChildren<MonoBehaviour>())
        {
            if (!mod || !mod.GetType().FullName.StartsWith(
                    "Tabs.PersistentHealth.Mod.", StringComparison.Ordinal))
            {
                continue;
            }

            if (mod.GetType().Name.Contains("Tracing") || mod.GetType().Name.Contains("PathAssist"))
                mod.enabled = false;
        }

        // Removing UnitTag and clearing HasTargetTag keeps the ECS targeting systems from choosing
        // targets for this unit; the tower defense supplies them.
        GameObjectEntity ecs = Actor.GetComponent<GameObjectEntity>();
        if (ecs && ecs.EntityManager != null && ecs.EntityManager.Exists(ecs.Entity))
        {
            if (ecs.EntityManager.HasComponent<UnitTag>(ecs.Entity))
                ecs.EntityManager.RemoveComponent<UnitTag>(ecs.Entity);
            ecs.EntityManager.SetComponentData(ecs.Entity, new HasTargetTag { Target = Unity.Entities.Entity.Null });
        }

        ConfigureWeapons();
        // Both attack and preferred distance use the princess tower range.
        Actor.m_AttackDistance = Actor.m_PreferedDistance = ArenaTowerCombatPolicy.PrincessRange;
        Actor.SetHealthBarActive(false);
        // Hides any separate facing health bar bound to this unit, in addition to the unit's own
        // bar.
        foreach (ArenaHealthbarFacing bar in FindObjectsOfType<ArenaHealthbarFacing>())
        {
            if (bar.Unit == Actor)
                bar.gameObject.SetActive(false);
        }

        foreach (PlacementSpawnEffects effect in Actor.GetComponentsInChildren<PlacementSpawnEffects>())
            effect.gameObject.SetActive(false);

        roofCollisions.Apply(Actor, Owner);
        Owner.Defense.RefreshCollisions();
        weaponGrip.Refresh(Actor);
        if (Actor.WeaponHandler)
            Actor.WeaponHandler.ChangeWeapons += WeaponsChanged;
        // Set last, so FixedUpdate and WeaponsChanged do nothing until every setup step above has
        // run.
        ready = true;
    }

    /// <summary>
    /// A new weapon brings new colliders and a new grip, so roof collisions, grip and weapon tuning
    /// are applied again. Weapons already in configuredWeapons are skipped.
    /// </summary>
    private void WeaponsChanged(Unit actor)
    {
        if (!ready || actor != Actor)
            return;
        roofCollisions.Apply(Actor, Owner);
        Owner.Defense.RefreshCollisions();
        weaponGrip.Refresh(Actor);
        ConfigureWeapons();
    }

    internal void PrepareWeapon(Holdable weapon, bool starting = false)
    {
        weaponGrip.Prepare(weapon, starting);
    }

    /// <summary>
    /// Includes inactive weapons. Each weapon is tuned at most once while the set holds it.
    /// </summary>
    private void ConfigureWeapons()
    {
        foreach (RangeWeapon weapon in Actor.GetComponentsInChildren<RangeWeapon>(true))
        {
            if (!configuredWeapons.Add(weapon))
                continue;
            weapon.maxRange = ArenaTowerCombatPolicy.PrincessRange;

            // The tower aims with its own lead, so the ordinary spread is
            // nearly removed and the range is not clamped.
            weapon.spread *= 0.02f;
            weapon.extraSpreadInMelee *= 0.02f;
            weapon.projectileSpeedSpread *= 0.02f;
            weapon.randomPosition *= 0.02f;
            weapon.clampRange = float.PositiveInfinity;
        }
    }

    /// <summary>
    /// Clearing the set means a weapon would be tuned afresh if configuration ran again later.
    /// </summary>
    private void RestoreRoofCollisions()
    {
        if (Actor && Actor.WeaponHandler)
            Actor.WeaponHandler.ChangeWeapons -= WeaponsChanged;
        roofCollisions.Restore();
        weaponGrip.Restore();
        configuredWeapons.Clear();
    }

    private void FixedUpdate()
    {
        // A vanished owner or unit tears this defender down at once.
        if (!Owner || Owner.Destroyed || !Actor)
        {
            Remove();
            return;
        }
        // While boulder status blocks either the defender or its tower, only movement is stopped;
        // aiming and firing pause as well.
        if (!ready || !MelneRen.Selected || !Owner.Ready)
            return;

        Contain();
        if (ArenaBoulderStatus.Blocks(Actor) || ArenaBoulderStatus.Blocks(Owner.Unit))
        {
            if (Actor.Input)
                Actor.Input.inputDirection = Vector3.zero;
            return;
        }

        // Health is refilled every physics step.
        Actor.data.health = Actor.data.maxHealth;

        Target = Owner.Defense.Target;
        Driving = true;
        // The finally block resets Driving even if a steering call throws, so the Harmony gate
        // never stays open.
        try
        {
            if (Target)
            {
                Vector3 targetPosition = Target.data.mainRig.position;
                Vector3 lookPrediction = targetPosition - Actor.data.mainRig.position;
                lookPrediction.y = 0f;
                Actor.api.SetLookDirection(lookPrediction.normalized, true);
                Actor.Input.inputDirection = Vector3.zero;
                Actor.data.CanSeeTarget = true;
                // The reported distance goes through RooftopWeaponDistance, and the target is
                // marked as in attack and preferred range, so the stock attack logic treats the
                // enemy as reachable at any tower distance.
                Actor.api.SetAttackTarget(targetPosition, Target.data.mainRig, Target.data,
                    new Landfall.TABS.AI.Components.TargetData
                    {
                        DistanceToTarget = ArenaTowerCombatPolicy.RooftopWeaponDistance(
                            Vector3.Distance(Actor.data.mainRig.position, targetPosition)),
                        TargetInAttackRange = 1,
                        TargetInPreferredRange = 1
                    }, true, false);
                Vector3 torso = Actor.data.torso.forward;
                torso.y = 0f;
                // It fires only once the torso faces within 30° of the target on the horizontal
                // plane, or when the target is almost straight above or below and no heading
                // exists.
                if (lookPrediction.sqrMagnitude < 0.0001f ||
                    Vector3.Angle(torso, lookPrediction) < 30f)
                {
                    Actor.Attack(targetPosition, Target.data.mainRig, Vector3.zero);
                }
            }
            else
            {
                // With no target, it clears the attack target, faces the patrol heading for its
                // slot, and walks forward at that slot's patrol speed.
                Actor.api.SetAttackTarget(Actor.data.mainRig.position, null, null,
                    Landfall.TABS.AI.Components.TargetData.Null, false, false);
                Actor.api.SetLookDirection(Owner.Defense.Heading(Slot), true);
                Actor.Input.inputDirection = new Vector3(0f, 0f, Owner.Defense.Speed(Slot));
            }
        }
        finally
        {
            Driving = false;
        }
    }

    /// <summary>
    /// It clamps the rig into a square of half-width PatrolHalf + 0.6 around the deck center; with
    /// PatrolHalf 2 that is ±2.6 on x and z. If the rig sinks below DeckY + 0.35, it is lifted back
    /// to DeckY + standingOffset.
    /// </summary>
    private void Contain()
    {
        Vector3 position = Actor.data.mainRig.position;
        float halfSpace = PatrolHalf + 0.6f;
        Vector3 contained = new Vector3(
            Mathf.Clamp(position.x, center.x - halfSpace, center.x + halfSpace),
            position.y,
            Mathf.Clamp(position.z, center.z - halfSpace, center.z + halfSpace));

        if (position.y < DeckY + 0.35f)
            contained.y = DeckY + standingOffset;
        Vector3 restoration = contained - position;
        if (restoration.sqrMagnitude < 0.000001f)
            return;

        Shift(restoration);

        // Zeroes velocity on each corrected axis of every non-kinematic body, so the unit does not
        // keep pushing past the edge on the next step.
        foreach (Rigidbody rig in Actor.GetComponentsInChildren<Rigidbody>())
        {
            Vector3 velocity = rig.velocity;
            if (Mathf.Abs(restoration.x) > 0.0001f)
                velocity.x = 0f;
            if (Mathf.Abs(restoration.z) > 0.0001f)
                velocity.z = 0f;
            if (Mathf.Abs(restoration.y) > 0.0001f)
                velocity.y = 0f;
            if (!rig.isKinematic)
                rig.velocity = velocity;
        }
    }

    /// <summary>
    /// Moving the root transform carries every limb with it. SyncTransforms makes physics see the
    /// new position within the same step.
    /// </summary>
    private void Shift(Vector3 displacement)
    {
        if (displacement.sqrMagnitude < 0.000001f)
            return;

        // Displace the complete hierarchy, not just the main rigidbody.
        Actor.transform.position += displacement;
        Physics.SyncTransforms();
    }

    /// <summary>
    /// Guarded by removed, so it runs only once. It stops the Start coroutine, and it clears the
    /// slot only if this component still owns it.
    /// </summary>
    internal void Remove()
    {
        if (removed)
            return;
        removed = true;
        StopAllCoroutines();
        ready = false;
        RestoreRoofCollisions();
        if (Owner && Owner.Defenders[Slot] == this)
            Owner.Defenders[Slot] = null;
        if (Actor)
        {
            Actor.gameObject.SetActive(false);
            Actor.DestroyUnit();
        }
    }

    /// <summary>
    /// Covers destruction without Remove. The restore calls run again here even after Remove.
    /// </summary>
    private void OnDestroy()
    {
        RestoreRoofCollisions();
        if (Owner && Owner.Defenders[Slot] == this)
            Owner.Defenders[Slot] = null;
    }
}

internal sealed class ArenaRooftopBarrier : MonoBehaviour
{
}

// Only the defender's own driving code may steer its unit API.
[HarmonyPatch]
internal static class ArenaDefenderControl
{
    /// <summary>
    /// One prefix covers all four steering methods of UnitAPI.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (string name in new[] { "SetLookDirection", "SetMovementSpeed", "SetCanSeeTarget", "SetAttackTarget" })
            yield return AccessTools.Method(typeof(UnitAPI), name);
    }

    /// <summary>
    /// Returning false skips the original method, but only for defender units outside their own
    /// Driving block; other units are untouched.
    /// </summary>
    private static bool Prefix(UnitAPI __instance)
    {
        ArenaTowerDefender defender = __instance.GetComponent<ArenaTowerDefender>();
        return !defender || defender.Driving;
    }
}

[HarmonyPatch(typeof(RangeWeapon), "SetProjectileStats")]
internal static class ArenaDefenderAccuracy
{
    /// <summary>
    /// Zeroing the vertical parts makes defender shots leave level.
    /// </summary>
    private static void Prefix(RangeWeapon __instance,
        ref Vector3 directionToTarget, ref Vector3 shootPositionForward)
    {
        if (!MelneRen.Selected || !__instance.GetComponentInParent<ArenaTowerDefender>())
            return;
        directionToTarget.y = 0f;
        shootPositionForward.y = 0f;
    }

    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("sample.staycombatfix")]
    private static void Postfix(RangeWeapon __instance, GameObject spawnedObject,
        Rigidbody targetRig, Vector3 targetRigPosition, Vector3 targetRigVelocity)
    {
        // Owned shots get tower aiming. All other shots, shots without a target rigidbody, and
        // radioactive misses are configured with false, and misses also get ArenaRadioactiveMiss
        // applied.
        bool owned = MelneRen.Selected && __instance.GetComponentInParent<ArenaTowerDefender>();
        if (!spawnedObject)
            return;
        bool misses = ArenaRadioactiveStatus.Any && targetRig && ArenaRadioactiveStatus.Misses(__instance);
        if (!owned || !targetRig || misses)
        {
            ArenaTowerArrowAim.Configure(spawnedObject, targetRig, false);
            if (misses)
                ArenaRadioactiveMiss.Apply(spawnedObject, targetRigPosition);
            return;
        }

        // Each compensating part of the projectile is turned 98% of the way toward its computed
        // lead direction, with 0 as the third argument. Near-zero directions are skipped.
        foreach (Compensation compensation in
            spawnedObject.GetComponentsInChildren<Compensation>(true))
        {
            Vector3 direction = compensation.GetCompensation(
                targetRigPosition, targetRigVelocity, 0f);
            if (direction.sqrMagnitude > 0.0001f)
            {
                compensation.transform.rotation = Quaternion.Slerp(
                    compensation.transform.rotation,
                    Quaternion.LookRotation(direction), 0.98f);
            }
        }
        ArenaTowerArrowAim.Configure(spawnedObject, targetRig, true);
    }
}

[HarmonyPatch(typeof(UnitAPI), "InitializeECSUnit")]
internal static class ArenaDefenderEcsExclusion
{
    /// <summary>
    /// Runs last among patches and removes UnitTag whenever a defender's ECS unit is initialized,
    /// the same step Start performs.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(UnitAPI __instance)
    {
        if (!__instance.GetComponent<ArenaTowerDefender>())
            return;
        GameObjectEntity ecs = __instance.GetComponent<GameObjectEntity>();
        if (ecs && ecs.EntityManager != null && ecs.EntityManager.Exists(ecs.Entity) &&
            ecs.EntityManager.HasComponent<UnitTag>(ecs.Entity))
        {
            ecs.EntityManager.RemoveComponent<UnitTag>(ecs.Entity);
        }
    }
}

// Defenders never run the stock dodge move.
[HarmonyPatch]
internal static class ArenaDefenderNoDodge
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        // Patches every declared DoMove overload on DodgeMove.
        return HarmonyLib.AccessTools.GetDeclaredMethods(typeof(DodgeMove))
            .Where(m => m.Name == "DoMove");
    }

    private static bool Prefix(DodgeMove __instance)
    {
        return !__instance.GetComponentInParent<ArenaTowerDefender>();
    }
}

internal static class ArenaTowerTargets
{
    /// <summary>
    /// The distance uses the horizontal offset from the tower body center plus the target's body
    /// radius. The last flag is true for tower indices divisible by 3, so index 3 gives true and
    /// index 4 gives false.
    /// </summary>
    internal static float Distance(ArenaTower tower, Unit target)
    {
        Vector3 origin = tower.BodyBounds.center;
        Vector3 position = target.data.mainRig.position;
        return ArenaTowerCombatPolicy.TargetDistance(
            position.x - origin.x, position.z - origin.z, BodyRadius(target),
            tower.Index % 3 == 0);
    }

    /// <summary>
    /// The radius helper component is added to a target the first time it is measured and reused
    /// afterwards.
    /// </summary>
    internal static float BodyRadius(Unit target)
    {
        ArenaTowerTargetBody body = target.GetComponent<ArenaTowerTargetBody>();
        if (!body)
            body = target.gameObject.AddComponent<ArenaTowerTargetBody>();
        return body.Radius(target);
    }

    /// <summary>
    /// Excludes dead or rigless units, the tower's own team, unit copies, towers, defenders, mummy
    /// captives, and anything out of range.
    /// </summary>
    private static bool Valid(ArenaTower tower, Unit target, float range)
    {
        return target && target.data && !target.data.Dead && target.data.mainRig &&
            target.Team != tower.Unit.Team && !target.isUnitCopy &&
            !target.GetComponent<ArenaTower>() && !ArenaTowerDefender.Is(target) &&
            !ArenaMummyCaptive.Is(target) && ArenaTowerCombatPolicy.InRange(Distance(tower, target), range);
    }

    /// <summary>
    /// A still-valid held target is kept even if a closer enemy appears. Otherwise the nearest
    /// valid unit wins, and a tie keeps the first one found. It returns null without a TeamSystem
    /// or without any valid unit.
    /// </summary>
    internal static Unit Find(ArenaTower tower, Unit held, float range)
    {
        if (Valid(tower, held, range))
            return held;

        TeamSystem teams = World.Active?.GetExistingManager<TeamSystem>();
        if (teams == null)
            return null;
        Unit best = null;
        float nearest = float.PositiveInfinity;
        foreach (Unit candidate in teams.GetAllUnits())
        {
            if (!Valid(tower, candidate, range))
                continue;
            float distance = Distance(tower, candidate);
            if (distance < nearest)
            {
                nearest = distance;
                best = candidate;
            }
        }
        return best;
    }
}

[HarmonyPatch(typeof(HealthHandler), "TakeDamage")]
internal static class ArenaDefenderInvulnerable
{
    /// <summary>
    /// Runs first and skips TakeDamage for any health handler under a defender, so other prefixes
    /// on it do not see defender damage.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(HealthHandler __instance)
    {
        return !__instance.GetComponentInParent<ArenaTowerDefender>();
    }
}
