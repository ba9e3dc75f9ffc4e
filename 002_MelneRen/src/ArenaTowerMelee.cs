/*
 * Estimates how far a unit's melee weapons actually reach and uses that estimate to gate native
 * melee against arena towers and buildings. Reach and WeaponReach measure collider bounds around
 * the main rig and cache the result per unit or weapon until its scale changes. Harmony patches
 * then feed these checks into native code: WeaponHandler.Attack has its range and thickness reads
 * rewritten, MeleeWeapon.Attack can be cancelled, and the look direction is steered toward the
 * tower. ArenaTowerMeleeVisibility subscribes to each unit's AttackStarted, records swings that
 * passed the gate and, when applied, reveals towers whose attackers are still within reach.
 * ArenaTowerNavigationRefresh merges changed tower bounds into one delayed pathfinding graph
 * update.
 */
using HarmonyLib;
using Landfall.TABS;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

internal static class ArenaTowerMelee
{
    /// <summary>
    /// Stores a measured reach together with the lossyScale magnitude it was measured at.
    /// </summary>
    private sealed class ReachCache
    {
        internal float Reach;
        internal float Scale;
    }

    /// <summary>
    /// Weak keys let entries disappear once their unit or weapon is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Unit, ReachCache> reachByUnit =
        new ConditionalWeakTable<Unit, ReachCache>();
    private static readonly ConditionalWeakTable<Weapon, ReachCache> reachByWeapon =
        new ConditionalWeakTable<Weapon, ReachCache>();

    /// <summary>
    /// Ranged or incomplete units get the configured attack distance. Otherwise the furthest point
    /// of the melee colliders plus 0.25 is used, with at least 1.1, capped by the configured
    /// distance. Example: a collider center 1.0 from the rig with an extents magnitude of 0.5 gives
    /// 1.5, then 1.75, and min(3, 1.75) returns 1.75.
    /// </summary>
    internal static float Reach(Unit unit)
    {
        if (!unit) return 0f;
        float configured = unit.m_AttackDistance;
        if (ArenaCombatWeapons.HasRangedAttack(unit) || !unit.data || !unit.data.mainRig || !unit.WeaponHandler)
            return configured;
        float scale = unit.transform.lossyScale.magnitude;
        // A cache entry is reused only while scale differs by less than 0.05; otherwise the same
        // entry is overwritten in place.
        if (reachByUnit.TryGetValue(unit, out var cached) &&
            Mathf.Abs(cached.Scale - scale) < 0.05f)
            return Mathf.Min(configured, cached.Reach);
        float furthest = 0f;
        var origin = unit.data.mainRig.position;
        var weapons = unit.WeaponHandler;
        Measure(weapons.leftWeapon, origin, ref furthest);
        Measure(weapons.rightWeapon, origin, ref furthest);
        // The uncapped result is cached, so a later change to m_AttackDistance still takes effect
        // through the final Min.
        float result = furthest > 0f ? Mathf.Max(1.1f, furthest + 0.25f) : configured;
        if (cached == null)
        {
            cached = new ReachCache();
            reachByUnit.Add(unit, cached);
        }
        cached.Reach = result;
        cached.Scale = scale;
        return Mathf.Min(configured, result);
    }

    /// <summary>
    /// Includes inactive children, but skips disabled, trigger and near-empty colliders and any
    /// collider without a CollisionWeapon parent. Center distance plus extents magnitude gives an
    /// outer bound of the box. The result only ever grows.
    /// </summary>
    private static void Measure(Weapon weapon, Vector3 origin, ref float result)
    {
        if (!weapon || ArenaRangedRange.IsRangedWeapon(weapon)) return;
        foreach (var collider in weapon.GetComponentsInChildren<Collider>(true))
        {
            if (!collider || !collider.enabled || collider.isTrigger ||
                !collider.GetComponentInParent<CollisionWeapon>()) continue;
            var bounds = collider.bounds;
            if (bounds.size.sqrMagnitude < 0.0001f) continue;
            float distance = Vector3.Distance(bounds.center, origin) + bounds.extents.magnitude;
            result = Mathf.Max(result, distance);
        }
    }

    // Native pick-up clearance grows from carrier scale and actual blade size.
    // Recheck this per hit; never replace the contact width and tower collider.
    internal static float WeaponReach(Unit unit, Weapon weapon)
    {
        // Same as Reach for one weapon, but the configured limit also includes the weapon's
        // maxRange, and non-melee weapons return it unmeasured.
        if (!unit || !weapon) return 0f;
        float configured = Mathf.Min(unit.m_AttackDistance, weapon.maxRange);
        if (!(weapon is MeleeWeapon) || !unit.data || !unit.data.mainRig) return configured;
        float scale = weapon.transform.lossyScale.magnitude;
        if (reachByWeapon.TryGetValue(weapon, out var cached) &&
            Mathf.Abs(cached.Scale - scale) < 0.05f)
            return Mathf.Min(configured, cached.Reach);
        float furthest = 0f;
        Measure(weapon, unit.data.mainRig.position, ref furthest);
        float result = furthest > 0f ? Mathf.Max(1.1f, furthest + 0.25f) : configured;
        if (cached == null)
        {
            cached = new ReachCache();
            reachByWeapon.Add(weapon, cached);
        }
        cached.Reach = result;
        cached.Scale = scale;
        return Mathf.Min(configured, result);
    }

    /// <summary>
    /// The direction is horizontal and normalized, falling back to the damage bounds center when
    /// the aim point lies straight above or below. The distance is the full 3D distance to the aim
    /// point, so height still counts against reach. On false, the direction is zero.
    /// </summary>
    internal static bool TryDirection(Unit unit, ArenaTower tower, out Vector3 direction, out float distance)
    {
        direction = Vector3.zero;
        distance = float.PositiveInfinity;
        if (!unit || !unit.data || !unit.data.mainRig || !tower || tower.Destroyed) return false;
        var origin = unit.data.mainRig.position;
        direction = tower.AimPoint(origin) - origin;
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.0001f)
        {
            direction = tower.DamageBounds.center - origin;
            direction.y = 0f;
        }
        distance = Vector3.Distance(origin, tower.AimPoint(origin));
        if (direction.sqrMagnitude < 0.0001f) return false;
        direction = direction.normalized;
        return true;
    }

    // Mirror Human.CheckAttackCommand's position+angle gate without the native
    // attack-time preference for the component closest to the attacker origin.
    internal static bool CanStartSwing(Unit unit, ArenaTower tower)
    {
        return CanStartSwing(unit, tower, Reach(unit));
    }

    internal static bool CanStartSwing(Unit unit, ArenaTower tower, Weapon weapon)
    {
        return CanStartSwing(unit, tower, WeaponReach(unit, weapon));
    }

    /// <summary>
    /// A dot product above 0.25 means the target lies within about 75.5 degrees of the flattened
    /// forward, which comes from characterForwardObject when present.
    /// </summary>
    private static bool CanStartSwing(Unit unit, ArenaTower tower, float reach)
    {
        if (!TryDirection(unit, tower, out var direction, out float distance)) return false;
        if (distance > reach) return false;
        var forward = unit.data.characterForwardObject
            ? unit.data.characterForwardObject.forward : unit.transform.forward;
        forward.y = 0f;
        return forward.sqrMagnitude > 0.001f && Vector3.Dot(forward.normalized, direction) > 0.25f;
    }
}

// Native attack timing follows target.thickness. Expose 0 only while this
// opponent owns a tower target; clearance and native hurt colliders remain.
[HarmonyPatch(typeof(WeaponHandler), nameof(WeaponHandler.Attack))]
internal static class ArenaTowerWeaponReachPatch
{
    /// <summary>
    /// Replaces each maxRange read in WeaponHandler.Attack. Building targets are checked first and
    /// apply even when MelneRen is not selected, unless the attacker is remotely controlled. A
    /// failed gate returns negative infinity, which no distance is at or below.
    /// </summary>
    internal static float RangeForTarget(Weapon weapon)
    {
        if (!(weapon is MeleeWeapon)) return weapon.maxRange;
        var owner = weapon.connectedData;
        var attacker = owner ? owner.unit : null;
        var building = ArenaBuildingCombat.Target(attacker);
        if (building && building.CanBeAttackedBy(attacker) &&
            (!owner.input || !owner.input.IsRemotelyControlled))
        {
            return ArenaBuildingCombat.CanStartSwing(attacker, building, weapon) ?
                ArenaTowerMelee.WeaponReach(attacker, weapon) : float.NegativeInfinity;
        }
        if (!MelneRen.Selected) return weapon.maxRange;
        // A navigation-only target is not permission to attack a parked,
        // visually idle enemy. Blocked paths still hand off natively below.
        var tower = owner && owner.targetData
            ? owner.targetData.GetComponentInParent<ArenaTower>() : null;
        if (!tower || !attacker) return weapon.maxRange;
        return tower.CanBeAttackedBy(attacker) &&
               ArenaTowerMelee.CanStartSwing(attacker, tower, weapon) ?
            ArenaTowerMelee.WeaponReach(attacker, weapon) : float.NegativeInfinity;
    }

    /// <summary>
    /// Placeable buildings always report 0. Towers report 0 only while MelneRen is selected.
    /// </summary>
    internal static float TargetThickness(Unit target) =>
        target.GetComponent<ArenaPlaceableBuilding>() ||
        (MelneRen.Selected && target.GetComponent<ArenaTower>()) ? 0f : target.thickness;

    /// <summary>
    /// Each ldfld pops the instance and pushes a float. A static call taking that Weapon or Unit
    /// and returning a float keeps the stack unchanged. The count check runs only once enumeration
    /// finishes, so an unexpected instruction layout throws instead of patching partly.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var range = AccessTools.Field(typeof(Weapon), nameof(Weapon.maxRange));
        var thickness = AccessTools.Field(typeof(Unit), nameof(Unit.thickness));
        int rangeReads = 0;
        int thicknessReads = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, range))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(ArenaTowerWeaponReachPatch),
                    nameof(RangeForTarget));
                rangeReads++;
            }
            else if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, thickness))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(ArenaTowerWeaponReachPatch),
                    nameof(TargetThickness));
                thicknessReads++;
            }
            yield return instruction;
        }
        if (rangeReads != 3 || thicknessReads != 1)
            throw new InvalidOperationException("Native tower weapon reach checks could not be installed safely.");
    }
}

// Cancels a native melee swing at an arena tower that cannot be attacked,
// is out of this weapon's reach or is not faced by the attacker.
[HarmonyPatch(typeof(MeleeWeapon), nameof(MeleeWeapon.Attack))]
internal static class ArenaTowerMeleeWeaponPatch
{
    /// <summary>
    /// Returning false skips the native Attack. The tower is found from the hit rigidbody, or
    /// otherwise from the attacker's target; non-tower targets pass through.
    /// </summary>
    private static bool Prefix(MeleeWeapon __instance, Rigidbody targetRig)
    {
        if (!MelneRen.Selected) return true;
        var owner = __instance.connectedData;
        var attacker = owner ? owner.unit : null;
        var tower = targetRig ? targetRig.GetComponentInParent<ArenaTower>()
            : owner && owner.targetData ? owner.targetData.GetComponentInParent<ArenaTower>() : null;
        return !tower || !attacker || (!tower.Destroyed && tower.CanBeAttackedBy(attacker) &&
               ArenaTowerMelee.CanStartSwing(attacker, tower, __instance));
    }
}

// Alter native direction input after its own Human.Update and before the
// physics pass consumes it. Starting is handled by Human.CheckWeaponAttacks.
[HarmonyPatch(typeof(Landfall.TABS.AI.UnitAPI), nameof(Landfall.TABS.AI.UnitAPI.SetLookDirection),
    new Type[] { typeof(Vector3), typeof(bool) })]
internal static class ArenaTowerMeleeFacingPatch
{
    // For units not on a building route and without a ranged attack, this replaces the requested
    // direction with the horizontal direction to the tower once within max(Reach + 1,
    // m_AttackDistance).
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("ixmeren.tabs.better_tracing", "prinolin.staycombatfix",
        "ixmeren.melneren.unit_runtime")]
    private static void Prefix(Landfall.TABS.AI.UnitAPI __instance, ref Vector3 localDirection)
    {
        if (!MelneRen.Selected || !__instance || __instance.IsRemotelyControlled) return;
        var unit = ArenaUnitAccess.Actor(__instance);
        if (ArenaBuildingNavigation.UsingRoute(unit)) return;
        // Guarded facing would cancel ranged attacker motion; its native attack,
        // projectile and target colliders remain the combat mechanics.
        if (ArenaCombatWeapons.HasRangedAttack(unit)) return;
        var tower = unit && unit.data && unit.data.targetData
            ? unit.data.targetData.GetComponentInParent<ArenaTower>() : null;
        if (!tower || !tower.CanBeAttackedBy(unit)) return;
        float distance;
        if (ArenaTowerMelee.TryDirection(unit, tower, out var direction, out distance) &&
            distance <= Mathf.Max(ArenaTowerMelee.Reach(unit) + 1f, unit.m_AttackDistance))
            localDirection = direction;
    }

    // Using the same range test as the prefix, this turns the input toward the tower by at most
    // 480 degrees per second, for example 9.6 degrees in a 0.02 second frame.
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Landfall.TABS.AI.UnitAPI __instance)
    {
        if (!MelneRen.Selected || !__instance || __instance.IsRemotelyControlled) return;
        var unit = ArenaUnitAccess.Actor(__instance);
        if (ArenaBuildingNavigation.UsingRoute(unit)) return;
        if (ArenaCombatWeapons.HasRangedAttack(unit)) return;
        var tower = unit && unit.data && unit.data.targetData
            ? unit.data.targetData.GetComponentInParent<ArenaTower>() : null;
        if (!tower || !unit.Input || !unit.Input.Direction || !tower.CanBeAttackedBy(unit)) return;
        float distance;
        if (!ArenaTowerMelee.TryDirection(unit, tower, out var direction, out distance) ||
            distance > Mathf.Max(ArenaTowerMelee.Reach(unit) + 1f, unit.m_AttackDistance)) return;
        var target = Quaternion.LookRotation(direction, Vector3.up);
        unit.Input.SetRotation(Quaternion.RotateTowards(unit.Input.Direction.rotation,
            target, 480f * Time.deltaTime));
    }
}

// Opponent arms should approach a tall rooftop defender without revealing it
// from unrelated arena-scale ground presence. Reveal only colliders actually
// entering the defender's ordinary native melee envelope; this is still a
// position test, never a faction hit.
internal sealed class ArenaTowerMeleeVisibility : IDisposable
{
    /// <summary>
    /// Compared squared, against 2.25.
    /// </summary>
    private const float RamReach = 1.5f;

    /// <summary>
    /// One per watched unit. Its Start handler records the tower and melee weapon of a swing that
    /// passed the swing gate, and Apply clears them once that swing no longer qualifies.
    /// </summary>
    private sealed class Watch
    {
        internal Unit Unit;
        internal WeaponHandler Handler;
        internal ArenaTower Tower;
        internal MeleeWeapon Weapon;

        /// <summary>
        /// Ignores events for other units and any ForceWeapon value other than left or right.
        /// </summary>
        internal void Start(Unit attacker, Vector3 position, Rigidbody targetRig,
            Vector3 direction, WeaponHandler.ForceWeapon which)
        {
            if (!MelneRen.Selected || attacker != Unit || !ArenaTowerMeleeVisibility.Alive(Unit) || !Handler) return;
            var weapon = which == WeaponHandler.ForceWeapon.rightWeapon ? Handler.rightWeapon :
                which == WeaponHandler.ForceWeapon.leftWeapon ? Handler.leftWeapon : null;
            if (!(weapon is MeleeWeapon melee)) return;
            var tower = targetRig
                ? targetRig.GetComponentInParent<ArenaTower>()
                : Unit.data.targetData ? Unit.data.targetData.GetComponentInParent<ArenaTower>() : null;
            if (!tower || tower.Destroyed || !tower.CanBeAttackedBy(Unit) ||
                !ArenaTowerMelee.CanStartSwing(Unit, tower, melee)) return;
            Tower = tower;
            Weapon = melee;
        }

        /// <summary>
        /// Unsubscribes before clearing, so a handler swap never leaves two subscriptions.
        /// </summary>
        internal void Detach()
        {
            if (Handler) Handler.AttackStarted -= Start;
            Handler = null;
            Tower = null;
            Weapon = null;
        }
    }

    /// <summary>
    /// seen, removed and vehicles are scratch sets cleared on every Refresh.
    /// </summary>
    private readonly Dictionary<Unit, Watch> watches = new Dictionary<Unit, Watch>();
    private readonly HashSet<Unit> seen = new HashSet<Unit>();
    private readonly List<Unit> removed = new List<Unit>();
    private readonly List<Unit> vehicles = new List<Unit>();

    private static bool Alive(Unit unit) =>
        unit && unit.gameObject.activeInHierarchy && unit.data && !unit.data.Dead && unit.data.mainRig;

    /// <summary>
    /// Vehicles are collected before the general filter, so a vehicle may also get a watch. Units
    /// not seen in this pass are detached. Their removal waits until the loop ends, because the
    /// dictionary cannot change while it is enumerated.
    /// </summary>
    internal void Refresh(IEnumerable<Unit> units, UnityEngine.SceneManagement.Scene scene)
    {
        seen.Clear(); removed.Clear(); vehicles.Clear();
        if (MelneRen.Selected && units != null) foreach (var unit in units)
        {
            // Vehicle-sized players walk through visually folded ordinary
            // collider segments while currently inside the rooftop profile.
            // Exact crest proximity reveals their native pressure instead.
            if (Alive(unit) && unit.gameObject.scene == scene &&
                ArenaLargeUnitBody.IsVehicle(unit) && !ArenaPreviewNative.IsSample(unit))
                vehicles.Add(unit);
            if (!Alive(unit) || unit.gameObject.scene != scene ||
                unit.GetComponent<ArenaTower>() || ArenaPreviewNative.Spawning ||
                ArenaPreviewNative.IsSample(unit) || !unit.WeaponHandler) continue;
            seen.Add(unit);
            if (!watches.TryGetValue(unit, out var watch))
            {
                watch = new Watch { Unit = unit };
                watches.Add(unit, watch);
            }
            // A new watch has a null Handler, so the first pass detaches nothing and then
            // subscribes.
            if (watch.Handler != unit.WeaponHandler)
            {
                watch.Detach();
                watch.Handler = unit.WeaponHandler;
                watch.Handler.AttackStarted += watch.Start;
            }
        }
        foreach (var pair in watches)
            if (!seen.Contains(pair.Key)) { pair.Value.Detach(); removed.Add(pair.Key); }
        foreach (var unit in removed) watches.Remove(unit);
    }

    /// <summary>
    /// A recorded swing keeps revealing its tower only while every condition still holds, with 0.35
    /// of slack beyond the weapon's reach. Once it fails, the record is dropped, and only a new
    /// qualifying swing restores it.
    /// </summary>
    internal void Apply(ArenaPlacementTargeting placement, bool visible)
    {
        if (!visible || !MelneRen.Selected || placement == null) return;
        foreach (var watch in watches.Values)
        {
            var unit = watch.Unit;
            var tower = watch.Tower;
            var weapon = watch.Weapon;
            if (!Alive(unit) || !watch.Handler || !tower || tower.Destroyed || !weapon ||
                !weapon.enabled || !weapon.gameObject.activeInHierarchy ||
                !tower.CanBeAttackedBy(unit) ||
                !unit.data.targetData || unit.data.targetData.GetComponentInParent<ArenaTower>() != tower ||
                (weapon != watch.Handler.leftWeapon && weapon != watch.Handler.rightWeapon) ||
                Vector3.Distance(unit.data.mainRig.position,
                    tower.AimPoint(unit.data.mainRig.position)) >
                    ArenaTowerMelee.WeaponReach(unit, weapon) + 0.35f)
            {
                watch.Tower = null; watch.Weapon = null; continue;
            }
            placement.RevealMelee(tower);
        }
        foreach (var unit in vehicles)
        {
            if (!Alive(unit) || !unit.data.targetData) continue;
            var tower = unit.data.targetData.GetComponentInParent<ArenaTower>();
            if (!tower || tower.Destroyed || !tower.DamageCollider ||
                !tower.CanBeAttackedBy(unit)) continue;
            var bounds = ArenaLargeUnitBody.Bounds(unit);
            // Measures from the nearest damage-collider point to the vehicle's body bounds, not to
            // the vehicle's center.
            var crest = tower.DamageCollider.ClosestPoint(bounds.center);
            if (bounds.SqrDistance(crest) <= RamReach * RamReach)
                placement.RevealMelee(tower);
        }
    }

    public void Dispose()
    {
        foreach (var watch in watches.Values) watch.Detach();
        watches.Clear(); seen.Clear(); removed.Clear();
    }
}

// Coalesced native navigation refresh around changed tower bounds.
internal sealed class ArenaTowerNavigationRefresh : MonoBehaviour
{
    private Bounds pending;
    private bool queued;
    private float updateAfter;

    /// <summary>
    /// Expand grows the size, so each side moves out by 2.5, 2 and 2.5. Only the first request sets
    /// the deadline 0.1 unscaled seconds ahead; later ones merge in without postponing it.
    /// </summary>
    internal static void Queue(Bounds bounds)
    {
        var session = ArenaSession.Current;
        if (!session || !AstarPath.active) return;
        var active = session.GetComponent<ArenaTowerNavigationRefresh>();
        if (!active) active = session.gameObject.AddComponent<ArenaTowerNavigationRefresh>();
        bounds.Expand(new Vector3(5f, 4f, 5f));
        if (active.queued) active.pending.Encapsulate(bounds);
        else { active.pending = bounds; active.updateAfter = Time.unscaledTime + 0.1f; }
        active.queued = true;
    }

    /// <summary>
    /// SyncTransforms first, so the physics rescan of the graph sees colliders moved since the last
    /// simulation step.
    /// </summary>
    private void LateUpdate()
    {
        if (!queued || Time.unscaledTime < updateAfter) return;
        queued = false;
        if (!MelneRen.Selected || !ArenaSession.Current || !AstarPath.active) return;
        Physics.SyncTransforms();
        AstarPath.active.UpdateGraphs(new Pathfinding.GraphUpdateObject(pending)
        { updatePhysics = true });
    }
}

internal sealed class ArenaTowerProjectile : MonoBehaviour
{
    internal ArenaTowerShot Shot;
    internal Unit Continued;
    internal Holdable Shield;
    internal bool ThroughShield;
}
