// Stand-in for the StayCombatFix mod: its flee AI, the extended unit save (UnitMarker.ExtraSerializedUnit) and the barrel-roller death logic.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Modifiers;
using StayCombatFix.UnitMarker;
using Unity.Entities;
using UnityEngine;

namespace StayCombatFix
{
    [BepInPlugin("modder.staycombatfix", "StayCombatFix", "1.0.0")]
    public sealed class StayCombatFixPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("modder.staycombatfix").PatchAll(typeof(StayCombatFixPlugin).Assembly);
            Logger.LogInfo("StayCombatFix ready: flee AI, extended unit save, barrel-roller death logic.");
        }

        private void Update() => BarrelRollerDeathLogic.KillScheduled();
    }

    /// <summary>Flees while the target is within the flee distance; once fleeing, until it is 0.5 beyond.</summary>
    public static class FleeShouldFleeCache
    {
        private static readonly Dictionary<Entity, bool> fleeing = new();

        public static bool ShouldFlee(EntityManager manager, Entity entity) => Evaluate(manager, entity, Time.time);

        public static bool Evaluate(EntityManager manager, Entity entity, float now)
        {
            if (manager == null || !manager.HasComponent<FleeDistance>(entity) || !manager.HasComponent<TargetData>(entity)) return false;
            bool was = fleeing.TryGetValue(entity, out bool f) && f;
            float reach = manager.GetComponentData<FleeDistance>(entity).Value + (was ? .5f : 0f);
            bool flee = manager.GetComponentData<TargetData>(entity).DistanceToTarget <= reach;
            if (was && !flee) FleePostFleeAttackCooldown.RecordExit(entity, now);
            fleeing[entity] = flee;
            return flee;
        }
    }

    /// <summary>A unit that stops fleeing holds its attacks for a second.</summary>
    public static class FleePostFleeAttackCooldown
    {
        private static readonly Dictionary<Entity, float> until = new();
        public static void RecordExit(Entity entity, float now) => until[entity] = now + 1f;
        public static bool Blocks(Entity entity, float now) => until.TryGetValue(entity, out float end) && now < end;
    }

    /// <summary>Per-unit retreat progress: stalls, recovery and corner escapes.</summary>
    public static class FleeDistanceAiState
    {
        private sealed class State { public float Best = float.PositiveInfinity, ProgressAt, RecoverAt = float.NegativeInfinity; public int Side = 1; }
        private static readonly Dictionary<Entity, State> states = new();
        private static State Of(Entity entity) { if (!states.TryGetValue(entity, out State s)) states[entity] = s = new State(); return s; }

        /// <summary>A unit whose way straight back is blocked while a threat is within 4 runs sideways instead.</summary>
        public static bool ShouldUseCornerEscape(Entity entity, float threatDistance, bool blocked) => blocked && threatDistance < 4f;

        /// <summary>Notes the distance the unit still has to gain on its threat; true when a stalled retreat with a threat within 4 should take
        /// another route (at most every 2 s), which turns the unit to its other side.</summary>
        public static bool ShouldRecoverFromStall(Entity entity, float remaining, float threatDistance, float now)
        {
            State s = Of(entity);
            if (remaining < s.Best - .15f) { s.Best = remaining; s.ProgressAt = now; }
            if (threatDistance > 4f || now - s.RecoverAt < 2f || !IsPathProgressStalled(entity, now)) return false;
            s.RecoverAt = s.ProgressAt = now;
            s.Best = float.PositiveInfinity;
            s.Side = -s.Side;
            return true;
        }

        public static bool IsPathProgressStalled(Entity entity, float now) => now - Of(entity).ProgressAt >= .5f;
        public static int Side(Entity entity) => Of(entity).Side;
    }

    /// <summary>Flee routes: the way away from the threat and the goal a retreat runs to.</summary>
    public static class FleeDistancePathHelper
    {
        /// <summary>Straight away from a threat within 4; from one farther off, away blended with the current heading.</summary>
        public static bool TryResolveAwayDirection(Entity entity, Vector3 position, Vector3 threat, Vector3 heading, out Vector3 away)
        {
            away = position - threat;
            away.y = 0f;
            if ((position - threat).magnitude >= 4f) away = away.normalized + new Vector3(heading.x, 0f, heading.z).normalized;
            away = away.normalized;
            return away != Vector3.zero;
        }

        /// <summary>Candidate <paramref name="step"/> of the route search, fanning out by 30° steps from <paramref name="away"/>: a goal
        /// 13.5 away, shortened by the first obstacle; true when its path length is acceptable (relaxed for the last steps).</summary>
        public static bool AdvanceSearchCandidate(Entity entity, Vector3 position, Vector3 away, int step, out Vector3 goal)
        {
            float angle = (step + 1) / 2 * (step % 2 == 0 ? 30 : -30);
            Vector3 direction = Quaternion.AngleAxis(angle, Vector3.up) * away, origin = position + Vector3.up;
            float length = 13.5f;
            foreach (RaycastHit hit in Physics.RaycastAll(origin, direction, length, ~0, QueryTriggerInteraction.Ignore))
                if (hit.distance < length && !hit.collider.GetComponentInParent<Unit>()) length = hit.distance;
            goal = position + direction * length;
            return IsPathLengthValid(length) || step >= 6 && IsRelaxedPathLengthValid(length);
        }

        public static bool IsPathLengthValid(float length) => length >= 12f && length <= 15f;
        public static bool IsRelaxedPathLengthValid(float length) => length >= 6f;
    }

    /// <summary>The flee AI: a unit with a flee distance runs to a route goal while its target is too close.</summary>
    [HarmonyPatch(typeof(UnitAPI), "SyncFromECS")]
    internal static class FleeAiPatch
    {
        private static void Postfix(UnitAPI __instance, EntityManager manager, Entity entity)
        {
            if (!__instance.Active || __instance.IsPossessed || __instance.IsRemotelyControlled || !FleeShouldFleeCache.ShouldFlee(manager, entity)) return;
            Vector3 position = manager.GetComponentData<GroundPosition>(entity).Value;
            TargetData target = manager.GetComponentData<TargetData>(entity);
            if (!FleeDistancePathHelper.TryResolveAwayDirection(entity, position, target.TargetPosition, __instance.transform.forward, out Vector3 away)) return;
            Vector3 goal = position + away;
            bool found = false;
            for (int step = 0; step < 8 && !found; step++) found = FleeDistancePathHelper.AdvanceSearchCandidate(entity, position, away, step, out goal);
            if (FleeDistanceAiState.ShouldUseCornerEscape(entity, target.DistanceToTarget, !found))
                goal = position + Quaternion.AngleAxis(90f * FleeDistanceAiState.Side(entity), Vector3.up) * away * 4f;
            float remaining = manager.GetComponentData<FleeDistance>(entity).Value - target.DistanceToTarget;
            if (FleeDistanceAiState.ShouldRecoverFromStall(entity, remaining, target.DistanceToTarget, Time.time))
                goal = position + Quaternion.AngleAxis(90f * FleeDistanceAiState.Side(entity), Vector3.up) * away * (goal - position).magnitude;
            __instance.SetLookDirection(__instance.transform.InverseTransformDirection((goal - position).normalized), true);
            __instance.SetMovementSpeed(1f, true);
        }
    }

    [HarmonyPatch(typeof(Unit), nameof(Unit.Attack))]
    internal static class FleeAttackCooldownPatch
    {
        private static bool Prefix(Unit __instance)
        {
            GameObjectEntity owner = __instance.GetComponent<GameObjectEntity>();
            return !owner || !FleePostFleeAttackCooldown.Blocks(owner.Entity, Time.time);
        }
    }

    /// <summary>A barrel explodes once; the roller that threw it dies after its blast.</summary>
    public static class BarrelRollerDeathLogic
    {
        private const float Window = 0.25f;
        private static readonly Dictionary<Transform, float> recent = new();
        private static readonly Dictionary<Transform, string> scheduled = new();

        internal static bool IsBarrel(Explosion explosion)
        {
            for (Transform t = explosion.transform; t; t = t.parent) if (t.name.IndexOf("Barrel", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        internal static bool Explode(Explosion explosion)
        {
            if (!IsBarrel(explosion)) return true;
            if (TryBlockDuplicateBarrelExplosion(explosion)) return false;
            TryScheduleFromScope(explosion.transform, "barrel exploded");
            return true;
        }

        private static void MarkRecentBarrelExplosion(Transform barrel)
        {
            if (barrel) recent[barrel] = Time.time;
        }

        private static bool TryBlockDuplicateBarrelExplosion(Explosion explosion)
        {
            Transform barrel = explosion ? explosion.transform.root : null;
            if (!barrel) return false;
            bool duplicate = recent.TryGetValue(barrel, out float at) && Time.time - at < Window;
            if (!duplicate) MarkRecentBarrelExplosion(barrel);
            return duplicate;
        }

        private static void TryScheduleFromScope(Transform scope, string reason)
        {
            if (scope && scope.GetComponentInParent<Unit>() && !scheduled.ContainsKey(scope)) scheduled[scope] = reason;
        }

        internal static void KillScheduled()
        {
            foreach (KeyValuePair<Transform, string> entry in scheduled.ToArray())
            {
                scheduled.Remove(entry.Key);
                Unit unit = entry.Key ? entry.Key.GetComponentInParent<Unit>() : null;
                if (unit && unit.data && !unit.data.Dead && unit.data.healthHandler)
                {
                    Debug.Log("StayCombatFix: barrel roller " + unit.name + " dies (" + entry.Value + ")");
                    unit.data.healthHandler.Die();
                }
            }
        }
    }

    [HarmonyPatch(typeof(Explosion), nameof(Explosion.Explode))]
    internal static class BarrelExplosionPatch
    {
        private static bool Prefix(Explosion __instance) => BarrelRollerDeathLogic.Explode(__instance);
    }

    /// <summary>Units are saved as ExtraSerializedUnit, which carries other mods' extra fields, and read back as one.</summary>
    [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SerializedUnit))]
    internal static class ExtendedSavePatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Postfix(ref SerializedUnitBlueprint __result)
        {
            if (__result == null || __result is ExtraSerializedUnit) return;
            var extended = new ExtraSerializedUnit();
            foreach (FieldInfo field in typeof(SerializedUnitBlueprint).GetFields(BindingFlags.Public | BindingFlags.Instance)) field.SetValue(extended, field.GetValue(__result));
            __result = extended;
        }
    }

    [HarmonyPatch(typeof(JsonUtility), nameof(JsonUtility.FromJson), typeof(string), typeof(Type))]
    internal static class ExtendedLoadPatch
    {
        private static void Prefix(ref Type type) { if (type == typeof(SerializedUnitBlueprint)) type = typeof(ExtraSerializedUnit); }
    }
}

namespace StayCombatFix.UnitMarker
{
    [Serializable]
    public class ExtraSerializedUnit : SerializedUnitBlueprint
    {
        public List<string> extraFieldNames = new();
        public List<string> extraFieldValues = new();

        public void AddData(string name, string value)
        {
            extraFieldNames.Add(name);
            extraFieldValues.Add(value);
        }
    }
}
