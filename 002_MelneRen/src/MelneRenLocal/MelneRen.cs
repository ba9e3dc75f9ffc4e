/*
 * For units whose blueprint targeting is BuildingsOnlyTargeting, Harmony patches on UnitAPI, Unit
 * and WeaponHandler turn away any target that BuildingKinds.Eligible rejects. When
 * MelneRen.Selected is set, a second group of patches stops attacks on towers that refuse the
 * attacker and instead steers the unit toward the tower. Per-blueprint royale options live in a
 * ConditionalWeakTable. They follow the blueprint through save and load in this order:
 * UnitBlueprint.SerializedUnit captures them, JsonUtility.ToJson writes them as an extra JSON
 * field, JsonUtility.FromJson reads them back, and DeserializedUnit restores them onto the new
 * blueprint. SetValues copies them from one blueprint to another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

#region Arena support
using Landfall.TABS;
using HarmonyLib;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI;
using DM;
using Unity.Entities;
#endregion

namespace MelneRenLocal
{
    /// <summary>
    /// Returning false skips SetAttackTarget. A building-only unit therefore never takes an
    /// ineligible target. The unit's target is also cleared unless BuildingTargeting reports an
    /// objective for it.
    /// </summary>
    [HarmonyPatch(typeof(UnitAPI), "SetAttackTarget")]
    internal static class BuildingsOnlyTargetGuardPatch
    {
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(UnitAPI __instance, Rigidbody mainRig, DataHandler unitData)
        {
            var unit = __instance.GetComponent<Unit>();
            if (!BuildingKinds.OnlyBuildings(unit)) return true;
            // The target unit comes from unitData when that is present, otherwise from mainRig,
            // and is found through the parent Unit in both cases.
            var target = BuildingKinds.UnitOf(unitData ? (Component)unitData : mainRig);
            if (BuildingKinds.Eligible(unit, target)) return true;
            if (!BuildingTargeting.HasObjective(unit)) BuildingTargeting.Clear(unit);
            return false;
        }
    }

    /// <summary>
    /// Priority.Last makes this prefix run after the other prefixes, so its replacement of
    /// newTargetType is the value the original method receives.
    /// </summary>
    [HarmonyPatch(typeof(UnitAPI), "SetTargetingType")]
    internal static class BuildingsOnlyTypeGuardPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(UnitAPI __instance, ref ITargetingComponent newTargetType)
        {
            if (BuildingKinds.OnlyBuildings(__instance.GetComponent<Unit>()))
                newTargetType = new BuildingsOnlyTargeting();
        }
    }

    /// <summary>
    /// A null rig resolves to a null unit, which Eligible rejects, so a building-only unit's attack
    /// with no target rig is skipped.
    /// </summary>
    [HarmonyPatch(typeof(Unit), nameof(Unit.Attack))]
    internal static class BuildingsOnlyAttackGuardPatch
    {
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(Unit __instance, Rigidbody targetRig) => !BuildingKinds.OnlyBuildings(__instance) || BuildingKinds.Eligible(__instance, BuildingKinds.UnitOf(targetRig));
    }

    /// <summary>
    /// The weapon's owner is the Unit found above the weapon in the hierarchy.
    /// </summary>
    [HarmonyPatch(typeof(WeaponHandler), nameof(WeaponHandler.Attack))]
    internal static class BuildingsOnlyWeaponGuardPatch
    {
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(WeaponHandler __instance, Rigidbody targetRig)
        {
            Unit unit = BuildingKinds.UnitOf(__instance);
            return !BuildingKinds.OnlyBuildings(unit) || BuildingKinds.Eligible(unit, BuildingKinds.UnitOf(targetRig));
        }
    }

    /// <summary>
    /// DecayKind 1 selects FixedHealth and every other value selects PercentMaxHealth. Normalized
    /// stores the chosen mode's integer back into DecayKind and runs DecayPerSecond through
    /// BuildingRules.Normalize for that mode.
    /// </summary>
    [Serializable]
    public struct BuildingMovement : IMovementComponent, IComponentData
    {
        public int DecayKind;
        public float DecayPerSecond;

        internal DecayMode Mode => DecayKind == 1 ? DecayMode.FixedHealth : DecayMode.PercentMaxHealth;
        internal BuildingMovement Normalized() => new BuildingMovement { DecayKind = (int)Mode, DecayPerSecond = BuildingRules.Normalize(DecayPerSecond, Mode) };
    }

    internal static class BuildingKinds
    {
        /// <summary>
        /// Returns a normalized copy of the first BuildingMovement in the blueprint's movement
        /// list. It returns false when the blueprint or the list is missing, or when the list has
        /// no such entry.
        /// </summary>
        internal static bool TryMovement(UnitBlueprint blueprint, out BuildingMovement movement)
        {
            movement = default;
            if (!blueprint || blueprint.MovementComponents == null) return false;
            foreach (var component in blueprint.MovementComponents)
                if (component is BuildingMovement value)
                {
                    movement = value.Normalized();
                    return true;
                }
            return false;
        }
        internal static bool Stationary(Unit unit) => unit && TryMovement(unit.unitBlueprint, out _);
        internal static bool OnlyBuildings(Unit unit) => unit && unit.unitBlueprint && unit.unitBlueprint.TargetingComponent is BuildingsOnlyTargeting;
        /// <summary>
        /// A unit counts as a building when it carries ArenaTower or ArenaPlaceableBuilding, or
        /// when its blueprint has a BuildingMovement.
        /// </summary>
        internal static bool IsBuilding(Unit unit) => unit && (unit.GetComponent<ArenaTower>() || unit.GetComponent<ArenaPlaceableBuilding>() || Stationary(unit));
        /// <summary>
        /// Collects facts about the target and hands them to BuildingRules.Eligible. "live" is
        /// false for a dead unit and also for a destroyed tower. "hostile" needs a different unit
        /// on a different team. "sample" covers unit copies and preview samples. An inactive target
        /// is always rejected.
        /// </summary>
        internal static bool Eligible(Unit attacker, Unit target, bool pooled = false)
        {
            if (!attacker || !target || !target.data) return false;
            var tower = target.GetComponent<ArenaTower>();
            bool built = IsBuilding(target);
            bool live = !target.data.Dead && (!tower || !tower.Destroyed);
            bool hostile = attacker != target && attacker.Team != target.Team;
            bool sample = target.isUnitCopy || ArenaPreviewNative.IsSample(target);
            bool protectedNative = ArenaTowerDefender.Is(target) || ArenaMummyCaptive.Is(target);
            return BuildingRules.Eligible(built, live, hostile, sample, protectedNative, pooled) && target.gameObject.activeInHierarchy;
        }
        internal static Unit UnitOf(Component component) => component ? component.GetComponentInParent<Unit>() : null;
        /// <summary>
        /// Replaces every BuildingMovement entry with the normalized movement and leaves other
        /// entries in place. Blueprints without a BuildingMovement are left untouched, so none is
        /// added.
        /// </summary>
        internal static void SetMovement(UnitBlueprint blueprint, BuildingMovement movement)
        { if (blueprint && blueprint.MovementComponents != null && blueprint.MovementComponents.Any(c => c is BuildingMovement)) blueprint.MovementComponents = blueprint.MovementComponents.Select(c => c is BuildingMovement ? movement.Normalized() : c).ToList(); }
    }

    internal static class RoyaleBridgePolicy
    {
        internal const float BankEdge = 2.23992f;
        /// <summary>
        /// A NaN or infinite x is always refused. When the option is enabled, any finite x is
        /// allowed. When it is disabled, the red bank needs x &lt;= -BankEdge and the other bank
        /// needs x &gt;= BankEdge. For example, x = 1.0 on the non-red bank fails because 1.0 &lt;
        /// 2.23992.
        /// </summary>
        internal static bool AllowsTower(bool enabled, float fromX, bool redBank)
        {
            if (float.IsNaN(fromX) || float.IsInfinity(fromX)) return false;
            if (!enabled) return redBank ? fromX <= -BankEdge : fromX >= BankEdge;
            return true;
        }
    }

    /// <summary>
    /// Holds the options applied to one unit, copied onto each member of the spawn family by
    /// Attach.
    /// </summary>
    internal sealed class RoyaleUnitRuntime : MonoBehaviour
    {
        internal RoyaleUnitOptions Options;
        private struct Family_State
        {
            public Unit primary;
            public HashSet<Unit> seen;
            public Queue<Unit> pending;
        }

        internal const string GroupType = "Tabs.PersistentHealth.Mod.FormationSpawnGroup";

        /// <summary>
        /// Breadth-first search from primary. It gathers same-team units reached through child Unit
        /// components, through spawnedObjects, and through the Members field of components whose
        /// type name equals GroupType. The seen set stops repeats and cycles. A null primary yields
        /// an empty list.
        /// </summary>
        internal static List<Unit> Family(Unit primary)
        {
            var state = new Family_State { primary = primary, seen = new HashSet<Unit>(), pending = new Queue<Unit>() };
            var result = new List<Unit>();
            Search(state.primary, ref state);
            while (state.pending.Count > 0)
            {
                var current = state.pending.Dequeue();
                result.Add(current);
                // GetComponentsInChildren also returns current itself, but seen already holds it,
                // so it is not queued again.
                foreach (var child in current.GetComponentsInChildren<Unit>(true)) Search(child, ref state);
                foreach (var spawned in current.spawnedObjects ?? Array.Empty<GameObject>())
                    if (spawned) foreach (var child in spawned.GetComponentsInChildren<Unit>(true)) Search(child, ref state);
                foreach (var component in current.GetComponents<Component>())
                {
                    if (!component || component.GetType().FullName != GroupType) continue;
                    // Members is read by reflection whether it is public or not. Items that are
                    // not Units are ignored.
                    var members = component.GetType().GetField("Members", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(component) as System.Collections.IEnumerable;
                    if (members != null) foreach (var item in members) if (item is Unit child) Search(child, ref state);
                }
            }
            return result;
        }

        private static void Search(Unit unit, ref Family_State state)
        {
            // HashSet.Add returns false for a unit already seen, so each unit is queued at most
            // once.
            if (unit && unit.Team == state.primary.Team && state.seen.Add(unit)) state.pending.Enqueue(unit);
        }

        internal static void Attach(Unit primary, RoyaleUnitOptions options)
        {
            foreach (var unit in Family(primary)) AttachOne(unit, options);
        }

        /// <summary>
        /// Reuses an existing RoyaleUnitRuntime rather than adding a second one, and overwrites its
        /// options.
        /// </summary>
        private static void AttachOne(Unit unit, RoyaleUnitOptions options)
        {
            if (!unit) return;
            var runtime = unit.GetComponent<RoyaleUnitRuntime>();
            if (!runtime) runtime = unit.gameObject.AddComponent<RoyaleUnitRuntime>();
            runtime.Options = options;
        }

        internal static bool TowerAttacksEnabled(Unit unit)
        {
            if (!unit) return false;
            var runtime = unit.GetComponent<RoyaleUnitRuntime>();
            // Units without a runtime fall back to their blueprint's settings, or to Defaults when
            // none are registered.
            var options = runtime ? runtime.Options : RoyaleUnitSettings.For(unit.unitBlueprint);
            return options.CrossBridgeTowerAttacks;
        }

        /// <summary>
        /// The tower comes from the rig's parent when a rig is given. Otherwise it comes from the
        /// given target data, or failing that from the unit's own targetData.
        /// </summary>
        internal static ArenaTower TargetTower(Unit unit, Rigidbody rig, DataHandler targetData = null)
        {
            if (rig) return rig.GetComponentInParent<ArenaTower>();
            var data = targetData ? targetData : unit && unit.data ? unit.data.targetData : null;
            return data ? data.GetComponentInParent<ArenaTower>() : null;
        }

        internal static bool Blocks(Unit unit, Rigidbody targetRig, DataHandler targetData = null)
        {
            // Nothing is blocked unless the mode is selected and the unit has data and a main rig.
            if (!MelneRen.Selected || !unit || !unit.data || !unit.data.mainRig) return false;
            var tower = TargetTower(unit, targetRig, targetData);
            // Only towers block. A non-tower target, or a tower whose CanBeAttackedBy accepts the
            // unit, is never blocked.
            return tower && !tower.CanBeAttackedBy(unit);
        }

        /// <summary>
        /// Runs after every SetMovementSpeed. For an active, locally controlled, mobile unit whose
        /// current target is a blocked tower, it turns the unit toward the tower, or toward a
        /// bridge waypoint when one is found.
        /// </summary>
        internal static void Advance(UnitAPI api)
        {
            if (!MelneRen.Selected || !api || !api.Active || api.IsRemotelyControlled) return;
            var unit = ArenaUnitAccess.Actor(api);
            if (!unit || !unit.data || unit.data.Dead || !unit.Input || !unit.data.targetMainRig) return;
            // Placed buildings and units with BuildingMovement never move.
            if (unit.GetComponent<ArenaPlaceableBuilding>() || BuildingKinds.Stationary(unit)) return;
            var deployment = unit.GetComponent<ArenaUnitDeployment>();
            if (deployment && deployment.Waiting) return;
            if (!Blocks(unit, unit.data.targetMainRig)) return;
            if (ArenaIceGiantTowerPassage.Elephant(unit)) return;
            var tower = TargetTower(unit, unit.data.targetMainRig);
            var target = tower.GroundPosition;
            var current = unit.data.mainRig.position;
            var entity = unit.GetComponent<GameObjectEntity>();
            // A missing GameObjectEntity passes Entity.Null to TryWaypoint. When a waypoint is
            // found, it replaces the tower position as the destination.
            if (ArenaBridgeGuidance.TryWaypoint(entity ? entity.Entity : Entity.Null, current, target, out var lane)) target = lane;
            // Y is zeroed so the unit only turns in the horizontal plane.
            var direction = target - current; direction.y = 0f;
            // A scoped barrel roller keeps its own look intent as long as that intent has a
            // non-negligible horizontal length.
            if (ArenaBarrelRoller.Scoped(unit)) { var aim = unit.data.lookDirectionIntent; aim.y = 0f; if (aim.sqrMagnitude > 0.001f) direction = aim; }
            // A near-zero vector cannot be normalized, so a unit already at its destination is
            // left alone.
            if (direction.sqrMagnitude < 0.001f) return;
            api.SetLookDirection(direction.normalized, false);
            // The forward input is paired with the look direction set just above.
            unit.Input.inputDirection = Vector3.forward;
        }
    }

    [HarmonyPatch(typeof(Unit), nameof(Unit.Attack))]
    internal static class RoyaleBridgeAttackPatch
    { private static bool Prefix(Unit __instance, Rigidbody targetRig) => !RoyaleUnitRuntime.Blocks(__instance, targetRig); }
    [HarmonyPatch(typeof(WeaponHandler), nameof(WeaponHandler.Attack))]
    internal static class RoyaleBridgeWeaponPatch
    { private static bool Prefix(WeaponHandler __instance, Rigidbody targetRig) => !RoyaleUnitRuntime.Blocks(__instance.GetComponentInParent<Unit>(), targetRig); }

    [HarmonyPatch(typeof(UnitAPI), "SetAttackTarget")]
    internal static class RoyaleBridgeRangePatch
    {
        /// <summary>
        /// Runs last, after the listed Harmony IDs. For a blocked tower, the original receives a
        /// target that is neither in attack range, in preferred range, nor seen, while the target
        /// itself is kept.
        /// </summary>
        [HarmonyPriority(Priority.Last), HarmonyAfter("othermodder.staycombatfix", "ixmeren.tabs.better_tracing", "ixmeren.melneren.unit_runtime")]
        private static void Prefix(UnitAPI __instance, Rigidbody mainRig, DataHandler unitData, ref TargetData targetData, ref bool canSeeTarget)
        {
            if (!RoyaleUnitRuntime.Blocks(ArenaUnitAccess.Actor(__instance), mainRig, unitData)) return;
            targetData.TargetInAttackRange = targetData.TargetInPreferredRange = 0;
            canSeeTarget = false;
        }
    }

    [HarmonyPatch(typeof(UnitAPI), "SetMovementSpeed")]
    internal static class RoyaleBridgeAdvancePatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(UnitAPI __instance)
        {
            RoyaleUnitRuntime.Advance(__instance);
        }
    }

    /// <summary>
    /// Moves options from a UnitBlueprint to its SerializedUnitBlueprint, into and out of JSON, and
    /// back onto the deserialized blueprint.
    /// </summary>
    internal static class RoyaleUnitSave
    {
        internal const string Field = "arenaLocalRoyale";
        private sealed class Saved { internal RoyaleUnitOptions Options; }
        private static readonly ConditionalWeakTable<object, Saved> states = new ConditionalWeakTable<object, Saved>();

        internal const int DefaultsRevision = 2;

        /// <summary>
        /// The weak table key is m_movementTypes when it is set, otherwise the data object itself,
        /// so Put and TryGetValue must agree on which one is used.
        /// </summary>
        private static object Key(SerializedUnitBlueprint data) => data.m_movementTypes ?? (object)data;
        private static void Put(SerializedUnitBlueprint data, RoyaleUnitOptions value)
        { if (data == null) return; var key = Key(data); states.Remove(key); states.Add(key, new Saved { Options = value }); }
        internal static void Capture(UnitBlueprint blueprint, SerializedUnitBlueprint data) => Put(data, RoyaleUnitSettings.For(blueprint));

        /// <summary>
        /// Adds the Field object to the parsed JSON, or overwrites it, and returns compact JSON.
        /// </summary>
        internal static string Write(string json, RoyaleUnitOptions value)
        {
            var root = JObject.Parse(json);
            root[Field] = new JObject { { "defaultsRevision", DefaultsRevision }, { "deploymentDelaySeconds", value.DeploymentDelay }, { "crossBridgeTowerAttacks", value.CrossBridgeTowerAttacks }, { "abilityStunSeconds", value.AbilityStun } };
            return root.ToString(Formatting.None);
        }
        internal static bool Read(string json, out RoyaleUnitOptions value)
        {
            value = RoyaleUnitOptions.Defaults;
            // A cheap substring check avoids parsing JSON that lacks the field. In that case value
            // stays Defaults and false is returned.
            if (string.IsNullOrEmpty(json) || json.IndexOf("\"" + Field + "\"", StringComparison.Ordinal) < 0) return false;
            try
            {
                if (!(JObject.Parse(json)[Field] is JObject data)) return false;
                var deployment = data["deploymentDelaySeconds"];
                var crossBridge = data["crossBridgeTowerAttacks"];
                var revision = data["defaultsRevision"];
                // A missing or non-numeric delay becomes 1.3.
                float delay = deployment is { Type: JTokenType.Float } || deployment is { Type: JTokenType.Integer }
                   ? (float)deployment : 1.3f;
                bool crossing = crossBridge is { Type: JTokenType.Boolean } && crossBridge.Value<bool>();
                // Data from before DefaultsRevision is migrated. A delay of exactly 1 becomes 1.3,
                // and crossing is forced off. For example,
                // {"deploymentDelaySeconds":1,"crossBridgeTowerAttacks":true} with no revision
                // reads as 1.3 and false.
                if (revision is not { Type: JTokenType.Integer } || revision.Value<long>() < DefaultsRevision) { if (delay == 1f) delay = 1.3f; crossing = false; }
                var stun = data["abilityStunSeconds"];
                float abilityStun = stun is { Type: JTokenType.Float } || stun is { Type: JTokenType.Integer } ? (float)stun : 0f;
                // The constructor applies its own clamping to these values.
                value = new RoyaleUnitOptions(delay, crossing, abilityStun);
                return true;
            }
            catch (JsonException)
            {
                // value is only assigned after a full successful read, so every failure path
                // returns Defaults.
                return false;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Only SerializedUnitBlueprint objects with captured options get the extra field.
        /// </summary>
        internal static void SaveJson(object obj, ref string json)
        { if (obj is SerializedUnitBlueprint data && states.TryGetValue(Key(data), out var saved)) json = Write(json, saved.Options); }
        /// <summary>
        /// Options read from JSON are attached to the new SerializedUnitBlueprint, keyed the same
        /// way as in Capture.
        /// </summary>
        internal static void LoadJson(string json, object obj)
        { if (obj is SerializedUnitBlueprint data && Read(json, out var value)) Put(data, value); }
        /// <summary>
        /// Applies the stored options to the rebuilt blueprint. Data without stored options leaves
        /// the blueprint's settings unchanged.
        /// </summary>
        internal static void Restore(SerializedUnitBlueprint data, UnitBlueprint blueprint)
        { if (data != null && states.TryGetValue(Key(data), out var saved)) RoyaleUnitSettings.Set(blueprint, saved.Options); }
    }

    [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SerializedUnit))]
    internal static class RoyaleUnitSerializePatch
    { [HarmonyPriority(Priority.Last)] private static void Postfix(UnitBlueprint __instance, SerializedUnitBlueprint __result) => RoyaleUnitSave.Capture(__instance, __result); }

    [HarmonyPatch(typeof(JsonUtility), "ToJson", new[] { typeof(object), typeof(bool) })]
    internal static class RoyaleUnitJsonSavePatch
    { [HarmonyPriority(Priority.Last)] private static void Postfix(object obj, ref string __result) => RoyaleUnitSave.SaveJson(obj, ref __result); }

    [HarmonyPatch(typeof(JsonUtility), "FromJson", new[] { typeof(string), typeof(Type) })]
    internal static class RoyaleUnitJsonLoadPatch
    { private static void Postfix(string json, object __result) => RoyaleUnitSave.LoadJson(json, __result); }

    [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.DeserializedUnit), typeof(SerializedUnitBlueprint), typeof(AssetLoader), typeof(LandfallContentDatabase))]
    internal static class RoyaleUnitDeserializePatch
    { [HarmonyPriority(Priority.Last)] private static void Postfix(SerializedUnitBlueprint data, UnitBlueprint __result) => RoyaleUnitSave.Restore(data, __result); }

    [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SetValues), typeof(UnitBlueprint))]
    internal static class RoyaleUnitCopyPatch
    { private static void Postfix(UnitBlueprint __instance, UnitBlueprint blueprint) => RoyaleUnitSettings.Copy(blueprint, __instance); }

    internal readonly struct RoyaleUnitOptions
    {
        internal readonly float DeploymentDelay, AbilityStun; internal readonly bool CrossBridgeTowerAttacks;
        internal static RoyaleUnitOptions Defaults => new RoyaleUnitOptions(1.3f, false, 0f);
        /// <summary>
        /// A stun that is not positive, is NaN, or is infinite becomes 0. A delay that is negative,
        /// NaN or infinite becomes 1.3, so -1 turns into 1.3.
        /// </summary>
        internal RoyaleUnitOptions(float delay, bool crossBridgeTowers, float abilityStun = 0f)
        {
            AbilityStun = abilityStun > 0f && !float.IsInfinity(abilityStun) ? abilityStun : 0f;
            DeploymentDelay = delay >= 0f && !float.IsNaN(delay) && !float.IsInfinity(delay) ? delay : 1.3f;
            CrossBridgeTowerAttacks = crossBridgeTowers;
        }
        internal static bool TryDelay(string text, out float value)
        {
            // The invariant culture is tried first and the current culture second. Negative or
            // non-finite results are rejected.
            if ((float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) || float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value))
                && value >= 0f && !float.IsNaN(value) && !float.IsInfinity(value)) return true; return false;
        }
    }

    internal static class RoyaleUnitSettings
    {
        private sealed class Saved { internal RoyaleUnitOptions Options; }
        /// <summary>
        /// Options are kept per blueprint instance. For returns Defaults for a null or unregistered
        /// blueprint.
        /// </summary>
        private static readonly ConditionalWeakTable<UnitBlueprint, Saved> settings = new ConditionalWeakTable<UnitBlueprint, Saved>();
        internal static RoyaleUnitOptions For(UnitBlueprint blueprint) => blueprint && settings.TryGetValue(blueprint, out var saved) ? saved.Options : RoyaleUnitOptions.Defaults;
        internal static void Set(UnitBlueprint blueprint, RoyaleUnitOptions value) { if (!blueprint) return; settings.Remove(blueprint); settings.Add(blueprint, new Saved { Options = value }); }
        internal static void Copy(UnitBlueprint source, UnitBlueprint destination) => Set(destination, For(source));
    }
}
