/*
 * Tags each team-owned projectile or spawned object with the shot that produced it, then applies
 * tower rules during combat. Capture runs from three spawn hooks and stores an ArenaTowerShot on
 * an ArenaTowerProjectile component, handing the spawner's shot down to child spawns. The hit and
 * explosion hooks expose that shot through the static Current only for the length of the native
 * call. Other patches keep same-team buffs and friendly target searches off towers and let vampire
 * bites reach and damage towers. They also adjust a path assist's attack check and steady
 * defenders' weapons with changes that can be undone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Tags;
using Unity.Entities;
using UnityEngine;
using static System.Reflection.Emit.OpCodes;

/// <summary>
/// Describes one shot: who fired it, which half of the towers it may affect, and which bodies it
/// may pass through. A default value has no banks and no team, so Allows rejects every tower.
/// </summary>
struct ArenaTowerShot
{
    internal Unit Shooter;
    internal bool RedBank;
    internal bool BlueBank;
    internal Team SourceTeam;
    internal bool HasTeam;
    internal bool ThroughAllTowers;
    internal bool ThroughBuildings;
    internal bool ThroughAllies;
    internal ArenaPlaceableBuilding BuildingTarget;
    internal Unit LocalBuildingTarget;

    /// <summary>
    /// An Index below 3 selects RedBank and any other Index selects BlueBank, so a tower with Index
    /// 4 is allowed only when BlueBank is set.
    /// </summary>
    internal bool Allows(ArenaTower tower) => tower.Index < 3 ? RedBank : BlueBank;

    /// <summary>
    /// Shot in effect during a native ProjectileHit.Hit or Explosion.Explode call. The hit and
    /// explosion prefixes set it, and their finalizers put the previous value back, so nested calls
    /// unwind in order.
    /// </summary>
    internal static ArenaTowerShot Current;

    /// <summary>
    /// Stores the shot on the spawned object's ArenaTowerProjectile. inherited points at the
    /// spawner, whose parents are searched for a shot to reuse, so child spawns can keep the banks
    /// decided when the first projectile left the shooter.
    /// </summary>
    internal static void Capture(GameObject target, Component inherited = null)
    {
        if (!target)
        { return; }
        var existing = target.GetComponent<ArenaTowerProjectile>();
        // Clears values left on a component that is already present, so a previous shot,
        // continuation or shield cannot carry into this spawn.
        if (existing)
        {
            existing.Shot = default;
            existing.Continued = null;
            existing.Shield = null;
        }
        if (!MelneRen.Selected)
        {
            ArenaFriendlyProjectiles.ConfigureBody(target);
            return;
        }
        var team = target.GetComponent<TeamHolder>();
        var shooter = team && team.spawner ? team.spawner.GetComponentInParent<Unit>() : null;
        // Objects without a Red or Blue team get no new component. An existing one that was just
        // cleared keeps the default shot, which allows no tower.
        if (!team || team.team != Team.Red && team.team != Team.Blue)
        {
            ArenaFriendlyProjectiles.ConfigureBody(target);
            return;
        }
        var source = inherited ? inherited.GetComponentInParent<ArenaTowerProjectile>() : null;
        // Without a shooter rig there is no position to choose banks from. The spawner's shot is
        // inherited if it belongs to the same team; otherwise the new shot has neither bank set
        // and so affects no tower.
        if (!shooter || !shooter.data || !shooter.data.mainRig)
        {
            if (!existing) { existing = target.AddComponent<ArenaTowerProjectile>(); }
            existing.Shot = source && source.Shot.HasTeam && source.Shot.SourceTeam == team.team
                ? source.Shot
                : new ArenaTowerShot { Shooter = shooter, SourceTeam = team.team, HasTeam = true, ThroughAllies = !ArenaHealingWeapons.HealingPrefab(target) };
            ArenaFriendlyProjectiles.ConfigureBody(target);
            return;
        }
        // Unless tower attacks are enabled for the shooter, banks come from its x position at
        // firing time: at x = -5 only RedBank is set, at x = 5 only BlueBank, and at x = 0
        // neither.
        var position = shooter.data.mainRig.position.x;
        var towerAttacks = false;
        towerAttacks = MelneRenLocal.RoyaleUnitRuntime.TowerAttacksEnabled(shooter);
        var localBuilding = team.target ? team.target.GetComponentInParent<Unit>() : null;
        // A source shot is reused only when it came from this same shooter, so later spawns keep
        // the first banks even if the shooter has moved. Otherwise every flag is computed fresh.
        // Allies are passed through unless the shooter has a healing attack or is aimed at a unit
        // of its own team.
        var fresh = source && source.Shot.Shooter == shooter ? source.Shot : new ArenaTowerShot
        {
            Shooter = shooter, RedBank = towerAttacks || position <= -2.23992f,
            BlueBank = towerAttacks || position >= 2.23992f, SourceTeam = team.team, HasTeam = true,
            ThroughAllTowers = ArenaTowerDefender.Is(shooter), ThroughBuildings = ArenaFriendlyTowerCombat.TowerShooter(shooter),
            ThroughAllies = !ArenaHealingWeapons.HasHealingAttack(shooter) && (!localBuilding || localBuilding.Team != team.team),
            BuildingTarget = team.target ? team.target.GetComponentInParent<ArenaPlaceableBuilding>() : null,
            LocalBuildingTarget = localBuilding
        };
        if (!existing) { existing = target.AddComponent<ArenaTowerProjectile>(); }
        existing.Shot = fresh;
        ArenaFriendlyProjectiles.ConfigureBody(target);
    }
}

// Native ranged weapons live on the unit, not the arrow. The complete handoff chain is captured
// here, so repeated arrows and their later child spawns cannot bank or lose the wrong tower.
[HarmonyPatch(typeof(RangeWeapon), nameof(RangeWeapon.SetTeamHolder))]
static class ArenaTowerProjectileSpawnPatch
{
    static void Postfix(GameObject spawnedObject)
    { ArenaTowerShot.Capture(spawnedObject); }
}

[HarmonyPatch(typeof(TeamHolder), nameof(TeamHolder.AddTeamHolder), new[] { typeof(GameObject), typeof(Unit), typeof(TeamHolder) })]
static class ArenaTowerSpellSpawnPatch
{
    // The spawner's root TeamHolder is passed as inherited, so a spell's spawn can pick up the
    // shot found in that holder's parents.
    static void Postfix(GameObject target, TeamHolder spawnerRootTeamHolder)
    { ArenaTowerShot.Capture(target, spawnerRootTeamHolder); }
}

[HarmonyPatch(typeof(TeamHolder), nameof(TeamHolder.AddTeamHolder), new[] { typeof(GameObject), typeof(GameObject) })]
static class ArenaTowerChildSpawnPatch
{
    // A null spawner passes no inherited component, so nothing is inherited.
    static void Postfix(GameObject target, GameObject spawner)
    { ArenaTowerShot.Capture(target, spawner ? spawner.transform : null); }
}

[HarmonyPatch(typeof(Explosion), nameof(Explosion.Explode))]
static class ArenaTowerExplosionPatch
{
    /// <summary>
    /// Unlike the hit patch, this leaves Current unchanged when the exploding object carries no
    /// shot. Such an explosion runs under whatever shot was already current.
    /// </summary>
    static void Prefix(Explosion __instance, out ArenaTowerShot __state)
    {
        __state = ArenaTowerShot.Current;
        var source = MelneRen.Selected ? __instance.GetComponentInParent<ArenaTowerProjectile>() : null;
        if (source) { ArenaTowerShot.Current = source.Shot; }
    }

    /// <summary>
    /// Runs even when Explode throws. Restoring the saved shot keeps Current from leaking into
    /// later calls, and returning the exception rethrows it unchanged.
    /// </summary>
    static Exception Finalizer(Exception __exception, ArenaTowerShot __state)
    { ArenaTowerShot.Current = __state; return __exception; }
}

[HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.Hit))]
static class ArenaTowerProjectileHitPatch
{
    /// <summary>
    /// Current is always replaced here, with default when the projectile has no shot. If the
    /// projectile has a team and ProjectilePasses accepts the hit collider, HitBeyond handles the
    /// hit and the native Hit is skipped; otherwise the native Hit runs.
    /// </summary>
    static bool Prefix(ProjectileHit __instance, RaycastHit sentHit, float multiplier, out ArenaTowerShot __state)
    {
        __state = ArenaTowerShot.Current;
        var source = MelneRen.Selected ? __instance.GetComponentInParent<ArenaTowerProjectile>() : null;
        ArenaTowerShot.Current = source ? source.Shot : default;
        Team team;
        if (!ArenaFriendlyTowerCombat.TryProjectileTeam(__instance, out team) ||
            !ArenaFriendlyTowerCombat.ProjectilePasses(sentHit.collider, team, __instance)) { return true; }
        ArenaFriendlyProjectiles.HitBeyond(__instance, sentHit, multiplier, team);
        return false;
    }

    /// <summary>
    /// Restores the outer Current whether Hit returned or threw.
    /// </summary>
    static Exception Finalizer(Exception __exception, ArenaTowerShot __state)
    { ArenaTowerShot.Current = __state; return __exception; }
}

static class ArenaTowerSupport
{
    /// <summary>
    /// Copy-on-write: Register and Unregister build a new set and swap the volatile reference, so
    /// Skip always reads a complete set, never one being changed. Adding a present entity or
    /// removing an absent one produces an equal copy.
    /// </summary>
    static volatile HashSet<Entity> towers = new HashSet<Entity>();

    internal static void Register(Entity entity)
    { var next = new HashSet<Entity>(towers); next.Add(entity); towers = next; }

    internal static void Unregister(Entity entity)
    { var next = new HashSet<Entity>(towers); next.Remove(entity); towers = next; }

    /// <summary>
    /// Takes the place of the Entity.Equals(Entity) call inside the friendly target jobs. The
    /// instance call's receiver arrives as the ref candidate and its argument as source. Returning
    /// true for any registered tower makes the job handle the tower exactly as it handles a match
    /// with source.
    /// </summary>
    internal static bool Skip(ref Entity candidate, Entity source)
    { return candidate.Equals(source) || towers.Contains(candidate); }
}

// Unit effects from an attacker on the tower's own team are not applied to towers.
[HarmonyPatch(typeof(AddUnitEffectToTarget), nameof(AddUnitEffectToTarget.AddEffect))]
static class ArenaTowerAllyBuffGuard
{
    /// <summary>
    /// Returning false cancels the effect. It is cancelled only when MelneRen is selected, the
    /// target belongs to a tower, and a known attacker shares the target's team; a missing attacker
    /// lets the effect through.
    /// </summary>
    static bool Prefix(Unit attacker, DataHandler targetData)
    {
        return !MelneRen.Selected || !targetData || !targetData.GetComponentInParent<ArenaTower>() ||
            !attacker || attacker.Team != targetData.team;
    }
}

// Targetable effects from a caster on the tower's own team skip the tower.
[HarmonyPatch(typeof(AddTargetableEffect), nameof(AddTargetableEffect.DoEffect), new[] { typeof(Transform), typeof(Transform) })]
static class ArenaTowerTargetableBuffGuard
{
    static bool Prefix(AddTargetableEffect __instance, Transform target, Unit ___unit)
    {
        if (!MelneRen.Selected || !target) { return true; }
        var tower = target.GetComponentInParent<ArenaTower>();
        // The patched unit field is preferred; without it, the caster is found among the effect's
        // parents.
        var caster = ___unit ? ___unit : __instance.GetComponentInParent<Unit>();
        return !tower || !caster || caster.Team != tower.Unit.Team;
    }
}

// Registered tower entities are skipped by the native friendly target searches.
[HarmonyPatch]
static class ArenaFriendlyTowerExclusion
{
    /// <summary>
    /// Each of the three systems is patched at the Execute method of its nested Job type.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var type in new[]
        {
            typeof(Landfall.TABS.AI.Systems.FindFriendlyTargetSystem),
            typeof(Landfall.TABS.AI.Systems.FindFriendlyHighestPriceTargetSystem),
            typeof(Landfall.TABS.AI.Systems.FindNearestFriendTargetSystem)
        })
        { yield return AccessTools.Method(AccessTools.Inner(type, "Job"), "Execute"); }
    }

    /// <summary>
    /// Rewrites each Entity.Equals(Entity) call into a static call to ArenaTowerSupport.Skip. The
    /// stack already holds the candidate's address and the compared entity, which match Skip's ref
    /// and value parameters, so only the opcode and operand change.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var equals = AccessTools.Method(typeof(Entity), nameof(Entity.Equals), new[] { typeof(Entity) });
        var skip = AccessTools.Method(typeof(ArenaTowerSupport), nameof(ArenaTowerSupport.Skip));
        var count = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(equals))
            {
                instruction.opcode = Call;
                instruction.operand = skip;
                count++;
            }
            yield return instruction;
        }
        // Exactly one comparison is expected per job. Zero or several throws, so the patch fails
        // rather than installing without the exclusion or with several rewrites.
        if (count != 1)
        { throw new InvalidOperationException("Native friendly-target exclusion could not be installed safely."); }
    }
}

// Measures a unit's body radius from the colliders attached to its main rig, hip and torso.
sealed class ArenaTowerTargetBody : MonoBehaviour
{
    /// <summary>
    /// The three rigidbodies the collider list was built from; a change in any of them triggers a
    /// rebuild.
    /// </summary>
    Rigidbody main;
    Rigidbody hip;
    Rigidbody torso;
    readonly List<Collider> colliders = new List<Collider>();

    /// <summary>
    /// Returns the larger of the unit's thickness (floored at zero) and the radius of each enabled,
    /// active collider on those bodies. The list is rebuilt only when a body changes or the list is
    /// empty, so a unit with no colliders rebuilds on every call.
    /// </summary>
    internal float Radius(Unit target)
    {
        var torsoBody = target.data.torso ? target.data.torso.GetComponent<Rigidbody>() : null;
        if (main != target.data.mainRig || hip != target.data.hip || torso != torsoBody || colliders.Count == 0)
        {
            main = target.data.mainRig;
            hip = target.data.hip;
            torso = torsoBody;
            colliders.Clear();
            Add(main);
            // Hip and torso are skipped when they are the same body as one already added, so no
            // collider is listed twice.
            if (hip != main) { Add(hip); }
            if (torso != main && torso != hip) { Add(torso); }
        }
        var radius = Mathf.Max(0f, target.thickness);
        foreach (var body in colliders)
        {
            if (body && body.enabled && body.gameObject.activeInHierarchy)
            { radius = Mathf.Max(radius, PhysicalRadius(body)); }
        }
        return radius;
    }

    void Add(Rigidbody body)
    {
        if (!body) { return; }
        // Inactive children are collected too, and Radius checks activity on every call, so they
        // count once activated without a rebuild. Only colliders attached to this exact rigidbody
        // are kept, which leaves out those of nested rigidbodies.
        foreach (var body2 in body.GetComponentsInChildren<Collider>(true))
        {
            if (body2 && body2.attachedRigidbody == body) { colliders.Add(body2); }
        }
    }

    /// <summary>
    /// Horizontal reach of one collider in world units. A sphere uses its largest scale axis:
    /// radius 0.5 at lossyScale (1, 2, -1.5) gives 1.
    /// </summary>
    static float PhysicalRadius(Collider body)
    {
        var scale = body.transform.lossyScale;
        if (body is SphereCollider sphere)
        { return sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)); }
        if (body is CapsuleCollider capsule)
        {
            // Direction 0, 1 and 2 are the capsule's X, Y and Z axis. across and through pick the
            // two scale axes perpendicular to it, so a Y capsule uses x and z and an X capsule
            // uses y and z.
            var across = capsule.direction == 0 ? scale.y : scale.x;
            var through = capsule.direction == 2 ? scale.y : scale.z;
            return capsule.radius * Mathf.Max(Mathf.Abs(across), Mathf.Abs(through));
        }
        // Other shapes fall back to the smaller horizontal half-extent of their world bounds.
        return Mathf.Min(body.bounds.extents.x, body.bounds.extents.z);
    }
}

// Adjusts PersistentHealth's ranged path assist: towers use the tower hold rule, and a unit whose
// current target is already in attack and preferred range and in sight counts as able to attack.
[HarmonyPatch]
static class ArenaTowerTracing
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        // The type is looked up by name, so nothing is yielded when that type or its method is
        // absent.
        var patch = AccessTools.TypeByName("Tabs.PersistentHealth.Mod.ShortRangeRangedPathAssist");
        var method = patch == null ? null : AccessTools.Method(patch, "CanAttackFromCurrentPosition",
            new[] { typeof(Unit), typeof(Unit) });
        if (method != null) { yield return method; }
    }

    /// <summary>
    /// Skips the whole patch when no target method exists.
    /// </summary>
    [HarmonyPrepare]
    static bool Prepare()
    { return TargetMethods().Any(); }

    static void Postfix(Unit source, Unit target, ref bool __result)
    {
        if (!MelneRen.Selected || !source || !source.api.IsRangedUnit || !target) { return; }
        var tower = target.GetComponent<ArenaTower>();
        // For a tower target, the tower hold rule replaces the result outright, whether it was
        // true or false.
        if (tower) { __result = ArenaTowerMovementPatch.ShouldHold(source, tower); return; }
        // For other targets the result is only ever raised from false to true, and only when the
        // source is alive and its data already targets this unit.
        if (__result || !source.data || source.data.Dead ||
            source.data.targetData?.unit != target) { return; }
        var sourceEntity = source.GetComponent<GameObjectEntity>();
        var targetEntity = target.GetComponent<GameObjectEntity>();
        var manager = sourceEntity ? sourceEntity.EntityManager : null;
        // The ECS side must agree: the source entity exists, has the target, target-data and sight
        // components, and its HasTargetTag points at the target's entity.
        if (!sourceEntity || !targetEntity || manager == null || !manager.Exists(sourceEntity.Entity) ||
            !manager.HasComponent<HasTargetTag>(sourceEntity.Entity) ||
            !manager.HasComponent<Landfall.TABS.AI.Components.TargetData>(sourceEntity.Entity) ||
            !manager.HasComponent<Landfall.TABS.AI.Components.CanSeeTarget>(sourceEntity.Entity) ||
            manager.GetComponentData<HasTargetTag>(sourceEntity.Entity).Target != targetEntity.Entity) { return; }
        var data = manager.GetComponentData<Landfall.TABS.AI.Components.TargetData>(sourceEntity.Entity);
        var see = manager.GetComponentData<Landfall.TABS.AI.Components.CanSeeTarget>(sourceEntity.Entity);
        // All three flags must equal 1 before the result is raised.
        if (data.TargetInAttackRange == 1 && data.TargetInPreferredRange == 1 && see.CanSee == 1) { __result = true; }
    }
}

// VapireBite is not a Projectile and does not use ProjectileHit.  Its coroutine's distance check
// against a tower is measured to the nearest point of the tower's damage bounds.
[HarmonyPatch]
static class ArenaTowerVampireReach
{
    /// <summary>
    /// Private fields read by reflection: the biting unit's data and its target's data.
    /// </summary>
    static readonly FieldInfo Data = AccessTools.Field(typeof(VapireBite), "data");
    static readonly FieldInfo Target = AccessTools.Field(typeof(VapireBite), "targetData");

    static MethodBase TargetMethod()
    {
        // Returns the DoBite coroutine's MoveNext. Single throws if no nested type, or more than
        // one, matches the name prefix.
        return AccessTools.Method(typeof(VapireBite).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
            .Single(t => t.Name.StartsWith("<DoBite>")), "MoveNext");
    }

    /// <summary>
    /// Each Vector3.Distance(from, target) call becomes Distance(from, target, bite). The original
    /// instruction is reused as ldarg.0 so any labels on it stay in place, and the coroutine's
    /// VapireBite field is then loaded as the third argument.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        var distance = AccessTools.Method(typeof(Vector3), nameof(Vector3.Distance));
        // The coroutine's one field of type VapireBite; Single throws if there is not exactly one.
        var owner = original.DeclaringType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Single(f => f.FieldType == typeof(VapireBite));
        foreach (var instruction in instructions)
        {
            if (!instruction.Calls(distance)) { yield return instruction; continue; }
            instruction.opcode = Ldarg_0;
            instruction.operand = null;
            yield return instruction;
            yield return new CodeInstruction(Ldfld, owner);
            yield return new CodeInstruction(Call,
                AccessTools.Method(typeof(ArenaTowerVampireReach), nameof(Distance)));
        }
    }

    /// <summary>
    /// Returns the plain distance unless MelneRen is selected and the bite's target belongs to a
    /// tower. A destroyed tower, or one the caster can't attack, returns float.MaxValue, which is
    /// never nearer than any finite reach. Otherwise the distance is measured to the nearest point
    /// of DamageBounds, so a surface 1.5 away gives 1.5 even when the center is farther.
    /// </summary>
    static float Distance(Vector3 from, Vector3 target, VapireBite bite)
    {
        if (!MelneRen.Selected) { return Vector3.Distance(from, target); }
        var destination = Target.GetValue(bite) as DataHandler;
        var tower = destination ? destination.GetComponentInParent<ArenaTower>() : null;
        if (!tower) { return Vector3.Distance(from, target); }
        var caster = Data.GetValue(bite) as DataHandler;
        if (!caster || tower.Destroyed || !tower.CanBeAttackedBy(caster.unit)) { return float.MaxValue; }
        return Vector3.Distance(from, tower.DamageBounds.ClosestPoint(from));
    }
}

[HarmonyPatch(typeof(VapireBite), "DoAttack")]
static class ArenaTowerVampireDamage
{
    /// <summary>
    /// For a tower target the native DoAttack never runs. Invalid bites deal nothing; valid ones
    /// apply the bite's damage straight to the tower's health handler and fire dmgEvent.
    /// </summary>
    static bool Prefix(VapireBite __instance, DataHandler ___data, DataHandler ___targetData)
    {
        if (!MelneRen.Selected || !___targetData) { return true; }
        var tower = ___targetData.GetComponentInParent<ArenaTower>();
        if (!tower) { return true; }
        if (!___data || ___data.Dead || tower.Destroyed || !tower.CanBeAttackedBy(___data.unit)) { return false; }
        ((Damagable)___targetData.healthHandler).TakeDamage(__instance.damage, Vector3.down, ___data.unit, DamageType.Default);
        __instance.dmgEvent?.Invoke();
        return false;
    }
}

// Tower defender weapons are held steady: no holding variation, no disarm, and raised solver
// iterations on their bodies.  Every changed value is saved and restored afterwards.
sealed class ArenaTowerWeaponGrip
{
    /// <summary>
    /// Original grip values of one weapon, written back by Restore only if the weapon still exists.
    /// </summary>
    sealed class SavedWeapon
    {
        internal Holdable Weapon; internal AnimationCurve Variation; internal bool IgnoreDisarm;
        internal SavedWeapon(Holdable weapon)
        { Weapon = weapon; Variation = weapon.holdingVariationCurve; IgnoreDisarm = weapon.ignoreDissarm; }
        internal void Restore()
        { if (Weapon) { Weapon.holdingVariationCurve = Variation; Weapon.ignoreDissarm = IgnoreDisarm; } }
    }
    sealed class SavedBody
    {
        internal Rigidbody Body; internal int Iterations; internal int VelocityIterations;
        internal SavedBody(Rigidbody body) { Body = body; Iterations = body.solverIterations; VelocityIterations = body.solverVelocityIterations; }
        internal void Restore() { if (Body) { Body.solverIterations = Iterations; Body.solverVelocityIterations = VelocityIterations; } }
    }
    /// <summary>
    /// Curve that stays at 0 from time 0 to 1.
    /// </summary>
    static readonly AnimationCurve NoVariation = AnimationCurve.Constant(0f, 1f, 0f);
    /// <summary>
    /// Originals are recorded only the first time an object is seen, so repeated Prepare calls
    /// never overwrite them with values already changed.
    /// </summary>
    readonly Dictionary<Holdable, SavedWeapon> weapons = new Dictionary<Holdable, SavedWeapon>();
    readonly Dictionary<Rigidbody, SavedBody> bodies = new Dictionary<Rigidbody, SavedBody>();

    internal void Prepare(Holdable weapon, bool starting = false)
    {
        if (!weapon) { return; }
        if (!weapons.ContainsKey(weapon)) { weapons.Add(weapon, new SavedWeapon(weapon)); }
        weapon.holdingVariationCurve = NoVariation;
        weapon.ignoreDissarm = true;
        if (weapon.rig) { PrepareBody(weapon.rig); }
    }

    void PrepareBody(Rigidbody body)
    {
        if (!bodies.ContainsKey(body)) { bodies.Add(body, new SavedBody(body)); }
        // Raised to at least 20 from the saved original, so repeated calls don't stack: an
        // original of 6 becomes 20, and an original of 30 stays 30.
        body.solverIterations = Mathf.Max(20, bodies[body].Iterations);
        body.solverVelocityIterations = Mathf.Max(20, bodies[body].VelocityIterations);
    }

    /// <summary>
    /// Resyncs with the actor's current children, inactive ones included. Weapons and bodies that
    /// are destroyed or no longer present are restored and forgotten first, then every present one
    /// is prepared.
    /// </summary>
    internal void Refresh(Unit actor)
    {
        var current = actor.GetComponentsInChildren<Holdable>(true);
        foreach (var old in weapons.Keys.Where(w => !w || !current.Contains(w)).ToArray())
        { weapons[old].Restore(); weapons.Remove(old); }
        foreach (var weapon in current) { Prepare(weapon); }
        var rigs = actor.GetComponentsInChildren<Rigidbody>(true);
        foreach (var old in bodies.Keys.Where(b => !b || !rigs.Contains(b)).ToArray())
        { bodies[old].Restore(); bodies.Remove(old); }
        foreach (var body in rigs) { PrepareBody(body); }
    }

    /// <summary>
    /// Writes back every saved value and empties both records; a later Prepare treats the values
    /// current at that time as originals.
    /// </summary>
    internal void Restore()
    {
        foreach (var weapon in weapons.Values) { weapon.Restore(); }
        weapons.Clear();
        foreach (var body in bodies.Values) { body.Restore(); }
        bodies.Clear();
    }
}

// Holdable.Start may assign holdingVariationCurve; tower defender weapons are prepared both before
// and after it.
[HarmonyPatch(typeof(Holdable), nameof(Holdable.Start))]
static class ArenaTowerGripStart
{
    /// <summary>
    /// The first call, before Start, records the originals; the second replaces whatever Start
    /// assigned. Weapons outside a defender are left alone.
    /// </summary>
    static void Prefix(Holdable __instance)
    {
        __instance.GetComponentInParent<ArenaTowerDefender>()?.PrepareWeapon(__instance, true);
    }

    static void Postfix(Holdable __instance)
    {
        __instance.GetComponentInParent<ArenaTowerDefender>()?.PrepareWeapon(__instance);
    }
}
