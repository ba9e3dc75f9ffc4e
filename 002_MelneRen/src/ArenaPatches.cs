/*
 * Keeps damage and projectiles from hurting their own side when MelneRen.Selected is on. Harmony
 * prefixes on damage-dealing methods and coroutine ticks set a per-thread team context, and
 * finalizers restore it; Blocks compares that context, the damager's team or the current tower
 * shot's team with the target unit's team. The projectile trace in RaycastTrail.Check is rewritten
 * so that a hit on a collider the shot passes becomes the nearest hit behind it along the same
 * ray, and sphere-cast hits are filtered the same way. Physical projectile bodies get a component
 * that turns off collisions with passable colliders and records each pair so it can turn them back
 * on when disabled or destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Systems;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

internal static class ArenaFriendlyFire
{
    /// <summary>
    /// Team whose damage is being dealt on this thread, or null when no owner is known. Begin and
    /// End save and restore it, so nested owned calls unwind in order.
    /// </summary>
    [ThreadStatic] static Team? context;

    /// <summary>
    /// Returns false when MelneRen.Selected is off, the damage is not above zero (NaN included),
    /// the receiver is destroyed, no Unit is above it, or ArenaBarrelDamage.SelfHit accepts the
    /// pair. Otherwise it blocks only when the resolved source team equals the target's team.
    /// </summary>
    internal static bool Blocks(HealthHandler receiver, Unit damager, float damage)
    {
        if (!MelneRen.Selected || !(damage > 0)
            || !(receiver as UnityEngine.Object)) return false;
        var target = receiver.GetComponentInParent<Unit>();
        if (!target || ArenaBarrelDamage.SelfHit(target, damager)) return false;
        var shot = ArenaTowerShot.Current;
        // With no live damager, the context is used, and the current tower shot's team is the
        // fallback. A damager that is the current shot's shooter takes the shot's team, and any
        // other damager uses its own team. A null source never blocks.
        var source = !(damager as UnityEngine.Object) ? context ?? (shot.HasTeam ? (Team?)shot.SourceTeam : null)
            : shot.HasTeam && shot.Shooter == damager
                ? (Team?)shot.SourceTeam : damager.Team;
        return source.HasValue && source.Value == target.Team;
    }

    /// <summary>
    /// Sets the context from source and returns the value to pass to End. A Red or Blue TeamHolder
    /// is used first, then a tower projectile's shot team, then the parent Unit's team. Effects,
    /// stuck projectiles and spells skip the Unit step, so if nothing else matches, the outer
    /// context stays.
    /// </summary>
    internal static Team? Begin(Component source)
    {
        var previous = context;
        if (!MelneRen.Selected || !(source as UnityEngine.Object)) return previous;
        var owner = source.GetComponentInParent<TeamHolder>();
        if (owner as UnityEngine.Object && (owner.team == Team.Red || owner.team == Team.Blue))
            context = owner.team;
        else if (source.GetComponentInParent<ArenaTowerProjectile>() is ArenaTowerProjectile soundOwner
            && soundOwner.Shot.HasTeam)
            context = soundOwner.Shot.SourceTeam;
        else if (!(source is UnitEffectBase || source is ProjectileStickDamage || source is ParentSpell)
            && source.GetComponentInParent<Unit>() is Unit unit)
            context = unit.Team;
        return previous;
    }

    /// <summary>
    /// Takes the value Begin or BeginTeam returned. Restoring it rather than clearing keeps an
    /// enclosing owner's team in place.
    /// </summary>
    internal static void End(Team? previous) => context = previous;
    /// <summary>
    /// Forces a known team unless MelneRen.Selected is off. It is paired with End just like Begin.
    /// </summary>
    internal static Team? BeginTeam(Team team)
    {
        var previous = context;
        if (MelneRen.Selected) context = team;
        return previous;
    }
}

[HarmonyPatch]
static class ArenaOwnedDamageContext
{
    /// <summary>
    /// Every listed method must resolve. A missing one throws, so no damage path is left without a
    /// team context.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var target in new[]
        {
            (typeof(DamageOverTimeEffect), "Update"), (typeof(ProjectileStickDamage), "DealDamage"),
            (typeof(DamageTrigger), "OnTriggerStay"), (typeof(BlackHole), "FixedUpdate"),
            (typeof(Explosion), "Explode"), (typeof(Telekanesis), "Pull"),
            (typeof(DarkPHand), "DoThrowFixed"), (typeof(DarkPHand), "DoThrowAwayFixed"),
            (typeof(ReaperWings), "Hold"), (typeof(AssassEffect), "Ping"),
        })
            yield return AccessTools.Method(
                target.Item1, target.Item2, null, null)
                ?? throw new InvalidOperationException(
                    "Arena friendly-fire source changed: " + target.Item1.Name + "." + target.Item2);
    }

    /// <summary>
    /// __state carries the previous context from Prefix to Finalizer.
    /// </summary>
    internal static void Prefix(Component __instance, out Team? __state)
        => __state = ArenaFriendlyFire.Begin(__instance);
    /// <summary>
    /// Runs even when the original method throws, so the context is restored. Returning the
    /// exception unchanged lets it propagate.
    /// </summary>
    internal static Exception Finalizer(Exception __exception, Team? __state)
    {
        ArenaFriendlyFire.End(__state);
        return __exception;
    }
}

// Timed spell coroutines have a hidden `this`; inherited through, every tick is attributed.
[HarmonyPatch]
static class ArenaOwnedSpellCoroutine
{
    /// <summary>
    /// Maps each coroutine iterator type to the field holding its owning component. TargetMethods
    /// fills it before patching, so Prefix finds every patched type.
    /// </summary>
    static readonly Dictionary<Type, FieldInfo> sources = new Dictionary<Type, FieldInfo>();

    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var target in new[] { (typeof(ParentSpell), "<DoEffect>d__5"),
            (typeof(StunEffect), "<DoStun>d__24") })
        {
            // The iterator types are found by name. A missing type, owner field or MoveNext
            // throws, so the patch fails as a whole.
            var machine = AccessTools.Inner(target.Item1, target.Item2)
                ?? throw new InvalidOperationException(
                    "Arena owned damage coroutine changed: " + target.Item1.Name);
            sources[machine] = AccessTools.Field(machine, "<>4__this")
                ?? throw new InvalidOperationException(
                    "Arena owned damage source changed: " + target.Item1.Name);
            yield return AccessTools.Method(
                machine, "MoveNext", null, null)
                ?? throw new InvalidOperationException(
                    "Arena owned damage tick changed: " + target.Item1.Name);
        }
    }
    /// <summary>
    /// Each MoveNext call is one resumption of the coroutine. If the owner read from the iterator
    /// is not a live Component, Begin keeps the outer context.
    /// </summary>
    internal static void Prefix(object __instance, out Team? __state)
    {
        __state = ArenaFriendlyFire.Begin(
            sources[__instance.GetType()].GetValue(__instance) as Component);
    }
    internal static Exception Finalizer(Exception __exception, Team? __state)
    {
        ArenaFriendlyFire.End(__state);
        return __exception;
    }
}

/// Existing projectiles ignore their shooter's tower colliders and keep tracing beyond an ally
/// block. Enemy walls and ground still stop the shot; damage finds the first enemy behind it.
internal static class ArenaFriendlyProjectiles
{
    /// <summary>
    /// Accessors for RaycastTrail's private command buffer, layer mask and per-step movement.
    /// </summary>
    static readonly AccessTools.FieldRef<RaycastTrail, NativeArray<RaycastCommand>> commands
        = AccessTools.FieldRefAccess<RaycastTrail, NativeArray<RaycastCommand>>("raycastCommands");
    static readonly AccessTools.FieldRef<RaycastTrail, LayerMask> traceMask
        = AccessTools.FieldRefAccess<RaycastTrail, LayerMask>("mask");
    static readonly AccessTools.FieldRef<RaycastTrail, Vector3> traceDelta
        = AccessTools.FieldRefAccess<RaycastTrail, Vector3>("deltaPos");
    /// <summary>
    /// Set while HitBeyond calls projectile.Hit, so a HitBeyond reached from inside that hit
    /// returns at once instead of chaining further.
    /// </summary>
    static bool continuing;

    /// <summary>
    /// Hits on anything the shot doesn't pass are returned as they are. Otherwise the first command
    /// is cast again with RaycastAll, whose results are unordered, so they are sorted by distance
    /// and the nearest non-passable collider wins. A default hit, with no collider, means nothing
    /// was hit.
    /// </summary>
    internal static RaycastHit NextNativeHit(RaycastHit hit, RaycastTrail trail)
    {
        if (!ArenaFriendlyTowerCombat.TryProjectileTeam(trail, out var team)
            || !ArenaFriendlyTowerCombat.ProjectilePasses(hit.collider, team, trail))
            return hit;
        var calls = commands(trail);
        // With no command to repeat, no hit is reported rather than the passed collider.
        if (!calls.IsCreated || calls.Length == 0) return default;
        var call = calls[0];
        var hits = Physics.RaycastAll(call.from, call.direction, call.distance,
            call.layerMask, QueryTriggerInteraction.UseGlobal);
        Array.Sort(hits, delegate (RaycastHit a, RaycastHit b)
        {
            return a.distance.CompareTo(b.distance);
        });
        foreach (var candidate in hits)
            if (!ArenaFriendlyTowerCombat.ProjectilePasses(candidate.collider, team, trail))
                return candidate;
        return default;
    }

    /// <summary>
    /// Continues a hit through a passed collider. A ray from the passed point finds the next
    /// collider the shot doesn't pass, and Hit is called on it once with the same multiplier.
    /// </summary>
    internal static void HitBeyond(ProjectileHit projectile, RaycastHit passed,
        float multiplier, Team team)
    {
        if (continuing || !(projectile as UnityEngine.Object) || !(passed.collider as UnityEngine.Object))
            return;
        var trail = projectile.GetComponentInParent<RaycastTrail>();
        var move = projectile.GetComponentInParent<MoveTransform>();
        if (!(trail as UnityEngine.Object) || !(move as UnityEngine.Object)) return;
        var afterPass = trail.transform.position - passed.point;
        var deltaPos = traceDelta(trail);
        var velocity = move.velocity;
        // The heading prefers the path from the passed point to where the trail is now, then the
        // last step, then velocity. Each must have a squared length above 0.0001, that is, longer
        // than 0.01 units.
        var heading = afterPass.sqrMagnitude > 0.0001f ? afterPass
            : deltaPos.sqrMagnitude > 0.0001f ? deltaPos : velocity;
        if (heading.sqrMagnitude < 0.0001f) return;
        // Range is the longest of the three lengths plus 0.05. For example, 0.3 past the point, a
        // 0.5 step and 20 units/s over 0.02 s (0.4) give 0.55.
        float distance = Mathf.Max(afterPass.magnitude,
            Mathf.Max(deltaPos.magnitude, velocity.magnitude * Time.deltaTime)) + 0.05f;
        var hits = Physics.RaycastAll(passed.point, heading.normalized, distance,
            (int)traceMask(trail), QueryTriggerInteraction.Ignore);
        Array.Sort(hits, delegate (RaycastHit a, RaycastHit b)
        {
            return a.distance.CompareTo(b.distance);
        });
        foreach (var candidate in hits)
        {
            // Skips destroyed colliders, the passed collider and any other collider the shot
            // passes.
            if (!(candidate.collider as UnityEngine.Object) || candidate.collider == passed.collider
                || ArenaFriendlyTowerCombat.ProjectilePasses(candidate.collider, team, projectile))
                continue;
            // Tower shots chain only to a newly reached unit.
            var arenaProjectile = projectile.GetComponentInParent<ArenaTowerProjectile>();
            var unit = candidate.collider.GetComponentInParent<Unit>();
            if (arenaProjectile && unit)
            {
                // A tower projectile that already continued into this unit stops here, so one
                // chain doesn't reach the same unit again.
                if (arenaProjectile.Continued == unit) return;
                arenaProjectile.Continued = unit;
            }
            // Only the nearest valid candidate is hit. The flag is reset in finally so an
            // exception in Hit doesn't leave it set.
            continuing = true;
            try { projectile.Hit(candidate, multiplier); }
            finally { continuing = false; }
            return;
        }
    }

    /// <summary>
    /// Keeps only sphere-cast hits the shot doesn't pass. Shots with no projectile team keep every
    /// hit.
    /// </summary>
    internal static RaycastHit[] FilterSphereHits(RaycastHit[] hits, RaycastTrail trail)
    {
        if (!ArenaFriendlyTowerCombat.TryProjectileTeam(trail, out var team)) return hits;
        return Array.FindAll(hits, hit => !ArenaFriendlyTowerCombat.ProjectilePasses(hit.collider, team, trail));
    }

    /// Makes the colliders of a projectile body that is not part of a unit ignore its own side's
    /// towers, river guards, buildings and, for shots that pass allies, allied units.
    internal static void ConfigureBody(GameObject target)
    {
        if (!(target as UnityEngine.Object)) return;
        var owned = target.GetComponent<ArenaFriendlyProjectileBody>();
        // Undoes any earlier setup first, so a rerun starts from restored collisions and a body
        // that no longer qualifies keeps none.
        if (owned as UnityEngine.Object) owned.Restore();
        if (!MelneRen.Selected || target.GetComponentInParent<Unit>() as UnityEngine.Object
            || !ArenaFriendlyTowerCombat.TryProjectileTeam(target.transform, out var team))
            return;
        var support = false;
        // Apply only works on enabled, active colliders outside any Unit, so with none of those
        // there is nothing to configure.
        foreach (var collider in target.GetComponentsInChildren<Collider>(true))
            if (collider.enabled && collider.gameObject.activeInHierarchy
                && !(collider.GetComponentInParent<Unit>() as UnityEngine.Object))
            {
                support = true;
                break;
            }
        if (!support) return;
        if (!(owned as UnityEngine.Object))
            owned = target.AddComponent<ArenaFriendlyProjectileBody>();
        owned.Apply(team);
    }
}

/// <summary>
/// Owns the collision ignores made for one projectile body. Each pair it turns off is recorded in
/// owned and turned back on by Restore. The static activeShots set lets buildings placed later be
/// added to shots already in flight.
/// </summary>
internal sealed class ArenaFriendlyProjectileBody : MonoBehaviour
{
    static readonly HashSet<ArenaFriendlyProjectileBody> activeShots = new HashSet<ArenaFriendlyProjectileBody>();
    readonly List<KeyValuePair<Collider, Collider>> owned = new List<KeyValuePair<Collider, Collider>>();
    Team team;

    /// <summary>
    /// Doesn't clear earlier pairs itself; ConfigureBody calls Restore first. Without a current
    /// ArenaSession nothing is ignored and the shot is not registered.
    /// </summary>
    internal void Apply(Team team)
    {
        this.team = team;
        var session = ArenaSession.Current;
        if (!session) return;
        foreach (var shotCollider in GetComponentsInChildren<Collider>(true))
        {
            if (!shotCollider.enabled || !shotCollider.gameObject.activeInHierarchy
                || shotCollider.GetComponentInParent<Unit>() as UnityEngine.Object)
                continue;
            foreach (var tower in session.Towers)
            {
                // Only standing towers with a unit whose damage collider the shot passes are
                // ignored. Every collider under their visual and cannon is ignored with them.
                if (!(tower as UnityEngine.Object) || tower.Destroyed
                    || !(tower.Unit as UnityEngine.Object)
                    || !ArenaFriendlyTowerCombat.ProjectilePasses(tower.DamageCollider, team, transform))
                    continue;
                Ignore(shotCollider, tower.DamageCollider);
                foreach (var source in new[] { tower.Visual, tower.Cannon })
                    if (source as UnityEngine.Object)
                        foreach (var wall in source.GetComponentsInChildren<Collider>(true))
                            Ignore(shotCollider, wall);
            }
        }
        var water = ArenaNativeWater.Current;
        if (water as UnityEngine.Object)
            foreach (var shotCollider in GetComponentsInChildren<Collider>(true))
            {
                if (!shotCollider.enabled || !shotCollider.gameObject.activeInHierarchy
                    || shotCollider.GetComponentInParent<Unit>() as UnityEngine.Object)
                    continue;
                foreach (var guard in water.RiverGuards) Ignore(shotCollider, guard);
            }
        // Registration lets BuildingPlaced and LocalBuildingPlaced extend this shot later; Restore
        // removes it again.
        activeShots.Add(this);
        foreach (var building in ArenaPlaceableBuilding.Active) IgnoreBuilding(building);
        foreach (var runtime in MelneRenLocal.BuildingRuntime.Active)
            if (runtime as UnityEngine.Object)
                IgnoreLocalBuilding(runtime.Troop);
        ArenaTowerProjectile descriptor = GetComponentInParent<ArenaTowerProjectile>();
        // Allies are ignored only for tower shots marked ThroughAllies and only when a TeamSystem
        // exists. Units that ArenaHealingTargets counts as buildings are left out.
        var teams = descriptor && descriptor.Shot.ThroughAllies
            ? World.Active?.GetExistingManager<TeamSystem>() : null;
        if (teams != null)
            foreach (var ally in teams.GetAllUnits())
                if (ally as UnityEngine.Object && ally.Team == team
                    && !ArenaHealingTargets.IsBuilding(ally))
                    IgnoreAlly(ally);
    }
    /// <summary>
    /// Unlike buildings, every collider of the ally is ignored without a ProjectilePasses check.
    /// </summary>
    void IgnoreAlly(Unit ally)
    {
        foreach (var shotCollider in GetComponentsInChildren<Collider>(true))
        {
            if (!shotCollider.enabled || !shotCollider.gameObject.activeInHierarchy
                || shotCollider.GetComponentInParent<Unit>() as UnityEngine.Object)
                continue;
            foreach (var wall in ally.GetComponentsInChildren<Collider>(true))
                Ignore(shotCollider, wall);
        }
    }
    /// <summary>
    /// Works only on live buildings. Each wall is ignored only if the shot passes it for this
    /// body's team.
    /// </summary>
    void IgnoreBuilding(ArenaPlaceableBuilding building)
    {
        if (!MelneRen.Selected || !(building as UnityEngine.Object) || !building.Alive) return;
        foreach (var shotCollider in GetComponentsInChildren<Collider>(true))
        {
            if (!shotCollider.enabled || !shotCollider.gameObject.activeInHierarchy
                || shotCollider.GetComponentInParent<Unit>() as UnityEngine.Object)
                continue;
            foreach (var wall in building.GetComponentsInChildren<Collider>(true))
                if (ArenaFriendlyTowerCombat.ProjectilePasses(wall, team, transform))
                    Ignore(shotCollider, wall);
        }
    }
    /// <summary>
    /// Extends each registered shot that still exists to a building placed after it was fired.
    /// </summary>
    internal static void BuildingPlaced(ArenaPlaceableBuilding building)
    {
        foreach (var shot in activeShots) if (shot as UnityEngine.Object) shot.IgnoreBuilding(building);
    }
    void IgnoreLocalBuilding(Unit building)
    {
        // Works only on stationary kinds whose data exists and is not dead.
        if (!MelneRen.Selected || !MelneRenLocal.BuildingKinds.Stationary(building)
            || !(building.data as UnityEngine.Object) || building.data.Dead) return;
        foreach (var shotCollider in GetComponentsInChildren<Collider>(true))
        {
            if (!shotCollider.enabled || !shotCollider.gameObject.activeInHierarchy
                || shotCollider.GetComponentInParent<Unit>() as UnityEngine.Object)
                continue;
            foreach (var wall in building.GetComponentsInChildren<Collider>(true))
                if (ArenaFriendlyTowerCombat.ProjectilePasses(wall, team, transform))
                    Ignore(shotCollider, wall);
        }
    }
    internal static void LocalBuildingPlaced(Unit building)
    {
        foreach (var shot in activeShots) if (shot as UnityEngine.Object) shot.IgnoreLocalBuilding(building);
    }
    /// <summary>
    /// Walls that are disabled or inactive, or pairs already ignored by any code, are not recorded.
    /// This keeps Restore from re-enabling a collision it didn't disable.
    /// </summary>
    void Ignore(Collider shot, Collider wall)
    {
        if (!(wall as UnityEngine.Object) || !wall.enabled || !wall.gameObject.activeInHierarchy
            || Physics.GetIgnoreCollision(shot, wall)) return;
        Physics.IgnoreCollision(shot, wall, true);
        owned.Add(new KeyValuePair<Collider, Collider>(shot, wall));
    }
    /// <summary>
    /// Can run more than once: after the first call the list is empty and removal from the set does
    /// nothing. Pairs with a destroyed collider are dropped without a call.
    /// </summary>
    internal void Restore()
    {
        activeShots.Remove(this);
        foreach (var pair in owned)
            if (pair.Key as UnityEngine.Object && pair.Value as UnityEngine.Object)
                Physics.IgnoreCollision(pair.Key, pair.Value, false);
        owned.Clear();
    }
    /// <summary>
    /// Start runs ConfigureBody, which restores and then reapplies if the body still qualifies.
    /// </summary>
    void Start() => ArenaFriendlyProjectiles.ConfigureBody(gameObject);
    void OnDisable() => Restore();
    void OnDestroy() => Restore();
}

/// Filters the native trace hits of the projectile check so that colliders a shot passes
/// are skipped and the first collider behind them is used.
[HarmonyPatch(typeof(RaycastTrail), "Check")]
internal static class ArenaFriendlyProjectileTracePatch
{
    /// <summary>
    /// After the hit read and after the five-argument SphereCastAll, the value is still on the
    /// stack. Loading the trail and calling the helper replaces it with the filtered result, so the
    /// rest of Check only sees hits the shot doesn't pass.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
    {
        var next = AccessTools.Method(typeof(ArenaFriendlyProjectiles), "NextNativeHit");
        var filter = AccessTools.Method(typeof(ArenaFriendlyProjectiles), "FilterSphereHits");
        int nativeReads = 0, sphereReads = 0;
        foreach (var instruction in source)
        {
            yield return instruction;
            if (instruction.operand is MethodInfo read)
            {
                if (read.DeclaringType == typeof(NativeArray<RaycastHit>)
                    && read.Name == "get_Item")
                {
                    nativeReads++;
                    yield return new CodeInstruction(OpCodes.Ldarg_0); // `this`, the trail
                    yield return new CodeInstruction(OpCodes.Call, next);
                }
                else if (read.DeclaringType == typeof(Physics)
                    && read.Name == "SphereCastAll" && read.GetParameters().Length == 5)
                {
                    sphereReads++;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, filter);
                }
            }
        }
        // Exactly one of each is required. Otherwise this throws once everything has been yielded,
        // so the patch fails instead of being half applied.
        if (nativeReads != 1 || sphereReads != 1)
            throw new InvalidOperationException(
                "MelneRen: native projectile trace changed; friendly-tower trace could not be applied safely.");
    }
}

/// <summary>
/// Holds an ArenaTower reference on the object it is attached to.
/// </summary>
internal sealed class ArenaTowerSurface : MonoBehaviour { internal ArenaTower Tower; }
