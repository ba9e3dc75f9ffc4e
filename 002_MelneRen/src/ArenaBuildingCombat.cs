/*
 * Lets units fight placeable arena buildings by correcting the native AI's target position, range
 * flags, sight, facing, movement and swing decisions whenever the target sits under an
 * ArenaPlaceableBuilding, and prepares the buildings' custom unit and faction content. Harmony
 * prefixes on two ECS systems call Refresh, which finishes the pending job and then rewrites each
 * unit's TargetData (and, for one system, CanSeeTarget) on the main thread. Prefixes on UnitAPI,
 * Unit and MeleeWeapon redirect aim to the building's AimPoint and cancel melee swings that the
 * geometry helper says cannot land. For melee units, reach comes from the held melee weapons, not
 * from the unit's configured attack distance. Content preparation runs before local custom content
 * is searched: it seeds files through ArenaBuildingContentFiles and then registers the slingshot
 * unit in the user database.
 */
using System;
using System.IO;
using System.Linq;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.AI.Events;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.AI.Systems.Modifiers;
using Landfall.TABS.Workshop;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UI.Overhead;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shared range, direction and metric helpers used by every building patch below; all distances are
/// measured to the building's AimPoint from the unit's main rig.
/// </summary>
internal static class ArenaBuildingCombat
{
    /// <summary>
    /// Units that are missing, have a ranged attack or have no weapon handler get
    /// ArenaTowerMelee.Reach unchanged. Otherwise that value and the per-hand melee reaches (0 for
    /// an empty or non-melee hand) are combined by ArenaBuildingAttackReach.Effective.
    /// </summary>
    internal static float Reach(Unit unit)
    {
        var melee = ArenaTowerMelee.Reach(unit); if (!unit || ArenaCombatWeapons.HasRangedAttack(unit) || !unit.WeaponHandler) return melee;
        var handler = unit.WeaponHandler; return ArenaBuildingAttackReach.Effective(melee, Weapon(handler.leftWeapon, unit), Weapon(handler.rightWeapon, unit));
    }
    /// <summary>
    /// Null when the unit has no current target or the target is not inside a building.
    /// </summary>
    internal static ArenaPlaceableBuilding Target(Unit unit)
    { return unit && unit.data?.targetData ? unit.data.targetData.GetComponentInParent<ArenaPlaceableBuilding>() : null; }
    /// <summary>
    /// The outs default to zero and positive infinity, so a caller that tests distance &lt;= reach
    /// after a false return always fails that test.
    /// </summary>
    internal static bool TryDirection(Unit unit, ArenaPlaceableBuilding body, out Vector3 direction, out float distance)
    {
        direction = Vector3.zero; distance = float.PositiveInfinity;
        if (!unit || !unit.data || !unit.data.mainRig || !body || !body.CanBeAttackedBy(unit)) return false;
        var from = unit.data.mainRig.position;
        // The aim point depends on where the unit stands; the bounds centre is the fallback when
        // the unit is horizontally on top of that point.
        return ArenaBuildingCombatGeometry.TryDirection(from, body.AimPoint(from), body.BodyBounds.center, out direction, out distance);
    }
    /// <summary>
    /// With a weapon given, only that weapon's reach counts, which the MeleeWeapon patch needs when
    /// each hand swings separately; without one, the combined Reach is used.
    /// </summary>
    internal static bool CanStartSwing(Unit unit, ArenaPlaceableBuilding body, Weapon weapon = null)
    {
        if (!unit || !unit.data || !unit.data.mainRig || !body || !body.CanBeAttackedBy(unit)) return false;
        // The facing vector falls back to the root transform when there is no character forward
        // object.
        var from = unit.data.mainRig.position; var right = unit.data.characterForwardObject ? unit.data.characterForwardObject.forward : unit.transform.forward;
        return ArenaBuildingCombatGeometry.CanSwing(from, body.AimPoint(from), body.BodyBounds.center, right, weapon ? ArenaTowerMelee.WeaponReach(unit, weapon) : Reach(unit));
    }
    /// <summary>
    /// Builds the TargetData the AI reads. Ranged units keep the attack and preferred ranges passed
    /// in. Melee units get attack = Reach and preferred capped at attack - 0.3, never below 0: a
    /// reach of 2.0 with preferred 5 gives 2.0 and 1.7, and a reach of 0.2 gives preferred 0. Both
    /// range flags stay 0 when the building cannot be attacked by this unit.
    /// </summary>
    internal static TargetData Metrics(Unit unit, ArenaPlaceableBuilding body, Vector3 from, float attack, float preferred)
    {
        if (!ArenaCombatWeapons.HasRangedAttack(unit)) { attack = Reach(unit); preferred = Mathf.Min(preferred, Mathf.Max(0f, attack - 0.3f)); }
        var distance = Vector3.Distance(from, body.AimPoint(from)); var valid = body.CanBeAttackedBy(unit);
        return new TargetData { DistanceToTarget = distance, TargetInAttackRange = valid && distance <= attack ? 1 : 0, TargetInPreferredRange = valid && distance <= preferred ? 1 : 0 };
    }
    /// <summary>
    /// Overwrites the AI components of every live unit whose target is an attackable building;
    /// sight is true only when called before KeepRangedDistanceSystem.
    /// </summary>
    internal static void Refresh(JobHandle dependency, bool sight)
    {
        if (ArenaPlaceableBuilding.Active.Count == 0 || World.Active == null) return;
        // The scheduled job must finish before the main thread reads or writes the same component
        // data, otherwise the two would race.
        dependency.Complete();
        var teams = World.Active.GetExistingManager<TeamSystem>(); var entities = World.Active.GetExistingManager<EntityManager>();
        if (teams == null || entities == null) return;
        foreach (var unit in teams.GetAllUnits())
        {
            if (!unit || !unit.data || unit.data.Dead || !unit.data.mainRig) continue;
            var component = unit.GetComponent<GameObjectEntity>();
            // Pooled entities, and any entity missing one of the components read or written below,
            // are skipped.
            if (!component || !entities.Exists(component.Entity) || entities.HasComponent<IsInPool>(component.Entity) ||
                !entities.HasComponent<HasTargetTag>(component.Entity) || !entities.HasComponent<Range>(component.Entity) || !entities.HasComponent<TargetData>(component.Entity)) continue;
            // Entity.Null means the unit has no target this frame.
            var entity = entities.GetComponentData<HasTargetTag>(component.Entity).Target;
            if (entity == Entity.Null) continue;
            // Maps the target entity back to its DataHandler so the building can be found from the
            // GameObject side.
            var data = teams.GetDataHandler(entity);
            var body = data ? data.GetComponentInParent<ArenaPlaceableBuilding>() : null;
            if (!body || !body.CanBeAttackedBy(unit)) continue;
            var range = entities.GetComponentData<Range>(component.Entity);
            var metrics = Metrics(unit, body, unit.data.mainRig.position, range.AttackRange, range.PreferredRange);
            entities.SetComponentData(component.Entity, metrics);
            if (sight && entities.HasComponent<CanSeeTarget>(component.Entity) && entities.HasComponent<WeaponPosition>(component.Entity))
            {
                var see = entities.GetComponentData<CanSeeTarget>(component.Entity); var weapon = (Vector3)entities.GetComponentData<WeaponPosition>(component.Entity).Value;
                // Line of sight is tested from the weapon's position to the aim point seen from
                // that weapon, using the component's own raycast mask.
                see.CanSee = ArenaFriendlyTowerCombat.ClearSight(unit, weapon, body.AimPoint(weapon), see.RaycastMask, null, body.Unit) ? 1 : 0;
                entities.SetComponentData(component.Entity, see);
            }
        }
    }
    /// <summary>
    /// 0 for an empty hand or a non-melee weapon, so such a hand adds nothing to Reach.
    /// </summary>
    private static float Weapon(Weapon weapon, Unit unit)
    { return weapon && weapon is MeleeWeapon ? ArenaTowerMelee.WeaponReach(unit, weapon) : 0f; }
}

/// <summary>
/// Priority.Last makes these prefixes run after other patches' prefixes. The CanSeeSystem hook
/// refreshes only the distance metrics; the KeepRangedDistanceSystem hook also recomputes sight.
/// </summary>
[HarmonyPatch(typeof(CanSeeSystem), "OnUpdate")] internal static class ArenaBuildingDistancePatch { [HarmonyPriority(Priority.Last)] private static void Prefix(JobHandle inputDeps) { ArenaBuildingCombat.Refresh(inputDeps, false); } }
[HarmonyPatch(typeof(KeepRangedDistanceSystem), "OnUpdate")] internal static class ArenaBuildingSightPatch { [HarmonyPriority(Priority.Last)] private static void Prefix(JobHandle inputDeps) { ArenaBuildingCombat.Refresh(inputDeps, true); } }

/// <summary>
/// Moves the AI's target position to the building's AimPoint and replaces its TargetData with
/// building-aware metrics. Remote units and non-building targets are left as they are.
/// </summary>
[HarmonyPatch(typeof(UnitAPI), "SetAttackTarget")]
internal static class ArenaBuildingRangePatch
{
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(UnitAPI __instance, ref float3 targetPos, DataHandler unitData, ref TargetData targetData)
    {
        if (!__instance || !unitData || __instance.IsRemotelyControlled) return;
        var body = unitData.GetComponentInParent<ArenaPlaceableBuilding>();
        var unit = ArenaUnitAccess.Actor(__instance);
        if (!body || !body.CanBeAttackedBy(unit) || !unit.data.mainRig) return;
        var from = unit.data.mainRig.position; targetPos = (float3)body.AimPoint(from);
        targetData = ArenaBuildingCombat.Metrics(unit, body, from, unit.m_AttackDistance, unit.m_PreferedDistance);
    }
}

/// <summary>
/// Returning false skips the native Unit.Attack. Ranged attacks always go through with the position
/// moved to the aim point; melee attacks are cancelled until CanStartSwing agrees.
/// </summary>
[HarmonyPatch(typeof(Unit), "Attack")]
internal static class ArenaBuildingAttackPatch
{
    [HarmonyPriority(Priority.Last)]
    private static bool Prefix(Unit __instance, ref Vector3 position, Rigidbody targetRig)
    {
        // Without a target rigidbody, the unit's current target decides whether a building is
        // involved.
        var body = targetRig ? targetRig.GetComponentInParent<ArenaPlaceableBuilding>() : ArenaBuildingCombat.Target(__instance);
        if (!body || !body.CanBeAttackedBy(__instance) || !__instance.data.mainRig) return true;
        // Remotely controlled units keep native behaviour.
        if (__instance.data.input && __instance.data.input.IsRemotelyControlled) return true;
        // Ranged attacks keep native projectile timing. Melee commits only when
        // the weapon can actually swing at the building.
        if (!ArenaCombatWeapons.HasRangedAttack(__instance) && !ArenaBuildingCombat.CanStartSwing(__instance, body)) return false;
        // Aims at the point on the building closest to the attacker rather than at the rigidbody
        // the native code passed.
        position = body.AimPoint(__instance.data.mainRig.position); return true;
    }
}

/// <summary>
/// Per-weapon gate: a hand whose own reach or facing cannot hit the building does not swing, while
/// the other hand may still swing.
/// </summary>
[HarmonyPatch(typeof(MeleeWeapon), "Attack")]
internal static class ArenaBuildingMeleeWeaponPatch
{
    private static bool Prefix(MeleeWeapon __instance, Rigidbody targetRig)
    {
        var owner = __instance.connectedData; var unit = owner ? owner.unit : null;
        if (!unit || (owner.input && owner.input.IsRemotelyControlled)) return true;
        var body = targetRig ? targetRig.GetComponentInParent<ArenaPlaceableBuilding>() : ArenaBuildingCombat.Target(unit);
        // True lets the native swing run; this happens for any non-building or non-attackable
        // target.
        return !body || !body.CanBeAttackedBy(unit) || ArenaBuildingCombat.CanStartSwing(unit, body, __instance);
    }
}

/// <summary>
/// Turns melee units toward their building target while it is close. Direction succeeds only for
/// local, non-routed, non-ranged units within max(Reach + 1, m_AttackDistance); for example, reach
/// 1.5 and attack distance 2 give 2.5.
/// </summary>
[HarmonyPatch(typeof(UnitAPI), "SetLookDirection", new Type[] { typeof(Vector3), typeof(bool) })]
internal static class ArenaBuildingFacingPatch
{
    private static bool Direction(UnitAPI api, out Unit unit, out Vector3 direction)
    { unit = null; direction = Vector3.zero; if (!api || api.IsRemotelyControlled) return false; unit = ArenaUnitAccess.Actor(api); if (ArenaBuildingNavigation.UsingRoute(unit) || ArenaCombatWeapons.HasRangedAttack(unit)) return false; var body = ArenaBuildingCombat.Target(unit); float distance; return ArenaBuildingCombat.TryDirection(unit, body, out direction, out distance) && distance <= Mathf.Max(ArenaBuildingCombat.Reach(unit) + 1f, unit.m_AttackDistance); }
    // Replaces the requested look direction with the horizontal direction to the building.
    [HarmonyPriority(Priority.Last), HarmonyAfter("ixmeren.tabs.better_tracing", "modder.staycombatfix", "ixmeren.melneren.unit_runtime")] private static void Prefix(UnitAPI __instance, ref Vector3 localDirection) { Vector3 f; Unit unit; if (Direction(__instance, out unit, out f)) localDirection = f; }
    // Also rotates the input's direction object toward that heading, at up to 480 degrees per
    // second, so turning does not wait on the native steering.
    [HarmonyPriority(Priority.Last)] private static void Postfix(UnitAPI __instance) { Vector3 f; Unit unit; if (Direction(__instance, out unit, out f) && __instance.Active && unit.Input && unit.Input.Direction) unit.Input.SetRotation(Quaternion.RotateTowards(unit.Input.Direction.rotation, Quaternion.LookRotation(f, Vector3.up), 480f * Time.deltaTime)); }
}

/// <summary>
/// Only negative requested speeds are examined. For a melee unit within Reach + 0.25 of its
/// building target, such a speed becomes 0; a reach of 1.5 stops it at 1.75 or closer.
/// </summary>
[HarmonyPatch(typeof(UnitAPI), "SetMovementSpeed")]
internal static class ArenaBuildingMovementPatch
{
    [HarmonyPriority(Priority.Last), HarmonyAfter("ixmeren.tabs.better_tracing", "modder.staycombatfix", "ixmeren.melneren.unit_runtime")] private static void Prefix(UnitAPI __instance, ref float movementSpeed)
    { if (!__instance || __instance.IsRemotelyControlled || movementSpeed >= 0f) return; var unit = ArenaUnitAccess.Actor(__instance); if (ArenaCombatWeapons.HasRangedAttack(unit)) return; float distance; Vector3 direction; if (ArenaBuildingCombat.TryDirection(unit, ArenaBuildingCombat.Target(unit), out direction, out distance) && distance <= ArenaBuildingCombat.Reach(unit) + .25f) movementSpeed = 0f; }
}

/// <summary>
/// Pure vector math with no game state, so the range and facing rules can be reasoned about on
/// their own.
/// </summary>
internal static class ArenaBuildingCombatGeometry
{
    /// <summary>
    /// Clamps the point to the box min..max in the transform's local space and converts back to
    /// world space; a point already inside the box comes back unchanged.
    /// </summary>
    internal static Vector3 ClosestPoint(Transform transform, Vector3 min, Vector3 max, Vector3 from)
    { var local = transform.InverseTransformPoint(from); return transform.TransformPoint(new Vector3(Mathf.Clamp(local.x, min.x, max.x), Mathf.Clamp(local.y, min.y, max.y), Mathf.Clamp(local.z, min.z, max.z)));}
    /// <summary>
    /// distance is full 3D to the point, but direction is flattened to the ground plane. When the
    /// point is within 0.01 horizontally (squared 0.0001), the bounds centre supplies the
    /// direction; if that is degenerate too, the result is false with a zero direction.
    /// </summary>
    internal static bool TryDirection(Vector3 from, Vector3 point, Vector3 center, out Vector3 direction, out float distance)
    {
        distance = Vector3.Distance(from, point); direction = point - from; direction.y = 0f;
        if (direction.sqrMagnitude < .0001f) { direction = center - from; direction.y = 0f; }
        if (direction.sqrMagnitude < .0001f) { direction = Vector3.zero; return false; }
        direction = direction.normalized; return true;
    }
    /// <summary>
    /// A swing is allowed only within reach and when the flattened facing is within about 75.5
    /// degrees of the target direction (cosine &gt; 0.25). A facing that is almost vertical fails.
    /// </summary>
    internal static bool CanSwing(Vector3 from, Vector3 point, Vector3 center, Vector3 forward, float reach)
    { Vector3 direction; float distance; if (!TryDirection(from, point, center, out direction, out distance) || distance > reach) return false; forward.y = 0f; return forward.sqrMagnitude > .001f && Vector3.Dot(forward.normalized, direction) > .25f; }
}

internal static class ArenaBuildingContent
{
    /// <summary>
    /// Fixed ids that serve as folder and file names on disk and as blueprint ids; FactionId also
    /// links each seeded unit to the faction.
    /// </summary>
    internal static readonly DatabaseID ForgeId = new DatabaseID(-2, 1739210501);
    internal static readonly DatabaseID BastionId = new DatabaseID(-2, 1739210502);
    internal static readonly DatabaseID FactionId = new DatabaseID(-2, 1739210503);
    internal static readonly DatabaseID SlingshotId = new DatabaseID(-2, 1739210504);
    /// <summary>
    /// preparing blocks re-entry while a pass runs. ready is set only once the slingshot blueprint
    /// is in the user database, so Ensure retries on every call until then.
    /// </summary>
    private static bool preparing, ready;

    internal static void Ensure(ContentDatabase database)
    {
        if (preparing || ready) return;
        preparing = true;
        try
        {
            string unitRoot = ArenaBuildingNames.UnitRoot(), factionRoot = ArenaBuildingNames.FactionRoot(), assets = ArenaBuildingNames.AssetRoot();
            // The byte producers are delegates, so nothing is built when Seed finds its marker and
            // returns early.
            ArenaBuildingContentFiles.Seed(ArenaBuildingNames.MarkerPath(), unitRoot, factionRoot, ForgeId.ToString(), BastionId.ToString(), FactionId.ToString(),
                () => UnitBytes(ArenaBuildingUnits.Forge, ForgeId), () => UnitBytes(ArenaBuildingUnits.Bastion, BastionId), () => FactionBytes(database),
                () => File.ReadAllBytes(Path.Combine(assets, "SquireForge.png")), () => File.ReadAllBytes(Path.Combine(assets, "BoltBastion.png")));
            // AddSlingshotToFaction runs only when a faction file already exists; its result
            // decides whether that file is rewritten.
            ArenaBuildingContentFiles.SeedAddition(ArenaBuildingNames.SlingshotMarkerPath(), unitRoot, factionRoot, SlingshotId.ToString(), FactionId.ToString(),
                () => UnitBytes(ArenaBuildingUnits.Slingshot, SlingshotId), () => File.ReadAllBytes(Path.Combine(assets, "SlingshotTower.png")), AddSlingshotToFaction);
            // Only the slingshot is registered here, so it can be found on this pass.
            LoadUnit(database, unitRoot, SlingshotId);
            // Relies on the implicit bool conversion of the returned Unity object.
            ready = database.UserContentDatabase.GetUnitBlueprint(SlingshotId);
        }
        catch (Exception error) { Debug.LogError(ArenaBuildingNames.Prefix + " content preparation failed: " + error); }
        finally { preparing = false; }
    }
    /// <summary>
    /// Serializes with a default id and then stamps the fixed id and faction. It also clears the
    /// icon and props and copies the movement speed multiplier across.
    /// </summary>
    private static byte[] UnitBytes(UnitBlueprint blueprint, DatabaseID id)
    { var serialized = blueprint.SerializedUnit(default(DatabaseID)); serialized.m_id = id; serialized.m_faction = FactionId; serialized.m_icon = ""; serialized.m_movementSpeedMuiltiplier = blueprint.movementSpeedMuiltiplier; serialized.m_propData = Array.Empty<PropItemData>(); return DatabaseSerializer.Serialize(serialized); }
    /// <summary>
    /// A null result means the slingshot is already listed, and SeedAddition then leaves the
    /// faction file untouched. A null unit list counts as empty.
    /// </summary>
    private static byte[] AddSlingshotToFaction(byte[] bytes)
    {
        var serialized = DatabaseSerializer.Deserialize<SerializedFaction>(bytes); var old = serialized.units ?? Array.Empty<DatabaseID>();
        if (old.Contains(SlingshotId)) return null;
        serialized.units = old.Concat(new[] { SlingshotId }).ToArray(); return DatabaseSerializer.Serialize(serialized);
    }
    /// <summary>
    /// The Faction object exists only to produce serialized data and is destroyed in finally even
    /// when serialization throws. First() throws when no icon is available, and Ensure catches and
    /// logs that.
    /// </summary>
    private static byte[] FactionBytes(ContentDatabase database)
    {
        var faction = ScriptableObject.CreateInstance<Faction>();
        try
        {
            faction.Init(FactionId); faction.Entity.Name = "Arena Buildings"; faction.IsCustom = true; faction.modID = 0;
            faction.Units = new[] { ArenaBuildingUnits.Forge, ArenaBuildingUnits.Bastion }; faction.FactionIcon = database.GetFactionIcons().First(icon => icon); faction.CustomFactionColor = database.GetCustomFactionColorDatabase().CustomFacionColors[0];
            // The unit list is set to the two fixed ids, so it does not depend on how the
            // blueprints' own ids serialize.
            var serialized = faction.Serialize(); serialized.units = new[] { ForgeId, BastionId }; return DatabaseSerializer.Serialize(serialized);
        }
        finally { UnityEngine.Object.Destroy(faction); }
    }
    /// <summary>
    /// Does nothing if the id is already registered or the file is absent. Otherwise it
    /// deserializes the file, marks the unit as custom, and takes the icon from icon.png in the
    /// same folder.
    /// </summary>
    private static void LoadUnit(ContentDatabase database, string unitRoot, DatabaseID id)
    {
        if (database.UserContentDatabase.GetUnitBlueprint(id)) return;
        var file = ArenaBuildingContentFiles.ContentPath(unitRoot, id.ToString(), CustomContentFilePaths.FileEndingUnit); if (!File.Exists(file)) return;
        var unit = UnitBlueprint.DeserializedUnit(DatabaseSerializer.Deserialize<SerializedUnitBlueprint>(File.ReadAllBytes(file)), database.AssetLoader, database.LandfallContentDatabase);
        unit.SetCustomUnit(0, file); unit.SetIconPath(Path.Combine(Path.GetDirectoryName(file), "icon.png"));
        database.AddUserUnitBlueprint(unit);
    }
}

/// <summary>
/// Runs before the local content scan, so files seeded on this launch are on disk when the game
/// looks for them.
/// </summary>
[HarmonyPatch(typeof(LocalCustomContentLoader), "SearchForLocalCustomContent")]
internal static class ArenaBuildingLocalContentPatch { private static void Prefix() { ArenaBuildingContent.Ensure(ContentDatabase.Instance()); } }
