using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components.Modifiers;
using Unity.Entities;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Marker movement type "Melee distance". Saved units store its full type name, so name and
    /// namespace must not change.
    /// </summary>
    [Serializable]
    public struct MeleeDistanceMovement : IMovementComponent, IComponentData { }

    /// <summary>
    /// Ranged units with a short reach have to walk up to their targets like melee units, so the
    /// navigation helpers treat them as movers until they can actually shoot.
    /// </summary>
    internal static class ShortRangeRangedPathAssist
    {
        internal const float ShortRange = 12f;

        internal static bool IsAssistedRangedSource(Unit unit)
        {
            WeaponHandler handler = unit != null ? unit.GetComponentInChildren<WeaponHandler>(true) : null;
            if (!(handler?.rightWeapon is RangeWeapon) && !(handler?.leftWeapon is RangeWeapon)) return false;
            return MeleeDistanceRuntime.CombinedAttackRange(unit, handler) <= ShortRange;
        }

        /// <summary>In range and with no environment between the bodies.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool CanAttackFromCurrentPosition(Unit source, Unit target)
        {
            Rigidbody from = source?.data?.mainRig, to = target?.data?.mainRig;
            if (from == null || to == null) return false;
            float range = MeleeDistanceRuntime.CombinedAttackRange(source, source.GetComponentInChildren<WeaponHandler>(true));
            Vector3 delta = to.worldCenterOfMass - from.worldCenterOfMass;
            if (!TracingGeometry.IsFinite(delta) || delta.magnitude > range) return false;
            foreach (RaycastHit hit in Physics.RaycastAll(from.worldCenterOfMass, delta, delta.magnitude, ~0, QueryTriggerInteraction.Ignore))
                if (TracingGeometry.IsEnvironment(hit.collider, source)) return false;
            return true;
        }
    }

    /// <summary>
    /// The flee behaviour when StayCombatFix is absent: a unit with a flee distance turns away from
    /// its target while the target is closer than the distance, and keeps going until it has gained
    /// the exit buffer.
    /// </summary>
    internal sealed class StandaloneFleeController : MonoBehaviour
    {
        private readonly FleeRetreatPolicy _policy = new FleeRetreatPolicy();
        private Unit _unit;
        private GameObjectEntity _owner;
        private bool _applying;
        private int _turn;

        internal static bool IsApplying(UnitAPI api)
        {
            StandaloneFleeController controller = api != null ? api.GetComponent<StandaloneFleeController>() : null;
            return controller != null && controller.enabled && (controller._applying || controller._policy.Fleeing);
        }

        internal static void Bind(Unit unit, GameObjectEntity owner)
        {
            if (unit == null || owner == null || FleeDistanceRuntime.HasExternalProvider) return;
            StandaloneFleeController controller = unit.GetComponent<StandaloneFleeController>() ?? unit.gameObject.AddComponent<StandaloneFleeController>();
            controller._unit = unit;
            controller._owner = owner;
        }

        private FleeDistanceSettings Settings()
        {
            FleeDistanceSettings settings = FleeDistanceData.Get(_unit.unitBlueprint);
            if (settings != null) return settings;
            EntityManager manager = _owner.EntityManager;
            if (manager == null || !manager.IsCreated || !manager.Exists(_owner.Entity) || !manager.HasComponent<FleeDistance>(_owner.Entity)) return null;
            return new FleeDistanceSettings { distance = manager.GetComponentData<FleeDistance>(_owner.Entity).Value };
        }

        private void LateUpdate()
        {
            if (_unit == null || _owner == null || FleeDistanceRuntime.HasExternalProvider) return;
            FleeDistanceSettings settings = Settings();
            Rigidbody body = _unit.data?.mainRig, target = _unit.data?.targetMainRig;
            bool automated = settings != null && BetterTracingPlugin.IsEnabled() && TracingGeometry.IsLocallyControlled(_unit) && !_unit.api.IsPossessed && body != null && target != null;
            Vector3 away = automated ? body.position - target.position : Vector3.zero;
            away.y = 0f;
            if (!_policy.Update(automated, automated ? away.magnitude : float.PositiveInfinity, Time.time, settings)) return;
            // A stalled retreat turns 90° to one side, alternating, to slide along the obstacle.
            if (_policy.Recover(settings.distance + settings.exitBuffer - away.magnitude, Time.time, settings)) _turn = _turn > 0 ? -1 : 1;
            if (away.sqrMagnitude < 0.0001f) away = -_unit.transform.forward;
            Vector3 direction = Quaternion.AngleAxis(90f * _turn, Vector3.up) * away.normalized;
            _applying = true;
            try
            {
                _unit.api.SetLookDirection(direction, true);
                _unit.api.SetMovementSpeed(settings.speed, true);
            }
            finally { _applying = false; }
        }
    }

    /// <summary>
    /// A best-first search over a flat grid of the given step around the start, walked a few edges
    /// per frame. Each edge is tried with the walker's own segment test, which also reports the
    /// supported ground point it ends on.
    /// </summary>
    internal sealed class GroundRouteSearch
    {
        internal delegate bool Segment(Vector3 from, Vector3 to, out Vector3 supported);

        private const int MaxNodes = 400;
        private static readonly int[] StepX = { 1, 1, 0, -1, -1, -1, 0, 1 };
        private static readonly int[] StepZ = { 0, 1, 1, 1, 0, -1, -1, -1 };

        private sealed class Node
        {
            internal Vector3 Position;
            internal int X, Z, Parent;
            internal float Cost;
            internal bool Closed;
        }

        private readonly Vector3 _start, _goal;
        private readonly float _step;
        private readonly Segment _segment;
        private readonly List<Node> _nodes = new List<Node>();
        private readonly Dictionary<(int, int), int> _cells = new Dictionary<(int, int), int>();
        private int _current = -1, _direction, _found = -1;

        internal bool Complete { get; private set; }

        internal GroundRouteSearch(Vector3 start, Vector3 goal, float step, Segment segment)
        {
            _start = start;
            _goal = goal;
            _step = Mathf.Max(0.05f, step);
            _segment = segment;
            _nodes.Add(new Node { Position = start, Parent = -1 });
            _cells[(0, 0)] = 0;
        }

        private float Remaining(Vector3 point)
        {
            Vector3 delta = _goal - point;
            delta.y = 0f;
            return delta.magnitude;
        }

        /// <summary>Each edge test first asks the budget; the search stops for this frame when it says no.</summary>
        internal void Tick(Func<bool> budget)
        {
            while (!Complete && budget())
            {
                if (_current < 0)
                {
                    float best = float.PositiveInfinity;
                    for (int index = 0; index < _nodes.Count; index++)
                    {
                        Node node = _nodes[index];
                        float score = node.Cost + Remaining(node.Position);
                        if (!node.Closed && score < best) { best = score; _current = index; }
                    }
                    if (_current < 0 || _nodes.Count >= MaxNodes) { Complete = true; return; }
                    _direction = 0;
                    // A node near the goal tries the last edge straight to it.
                    if (Remaining(_nodes[_current].Position) <= _step * 1.5f && _segment(_nodes[_current].Position, _goal, out Vector3 end))
                    {
                        _nodes.Add(new Node { Position = end, Parent = _current, Closed = true });
                        _found = _nodes.Count - 1;
                        Complete = true;
                        return;
                    }
                    continue;
                }
                int parent = _current;
                Node from = _nodes[parent];
                int x = from.X + StepX[_direction], z = from.Z + StepZ[_direction];
                if (++_direction >= StepX.Length) { from.Closed = true; _current = -1; }
                bool exists = _cells.TryGetValue((x, z), out int known);
                if (exists && _nodes[known].Closed) continue;
                Vector3 target = new Vector3(_start.x + x * _step, from.Position.y, _start.z + z * _step);
                if (!_segment(from.Position, target, out Vector3 supported)) continue;
                float cost = from.Cost + Vector3.Distance(from.Position, supported);
                if (exists)
                {
                    Node node = _nodes[known];
                    if (cost < node.Cost) { node.Cost = cost; node.Parent = parent; node.Position = supported; }
                }
                else
                {
                    _cells[(x, z)] = _nodes.Count;
                    _nodes.Add(new Node { Position = supported, X = x, Z = z, Parent = parent, Cost = cost });
                }
            }
        }

        internal bool TryCopyRoute(List<Vector3> route)
        {
            if (_found < 0) return false;
            route.Clear();
            for (int index = _found; index >= 0; index = _nodes[index].Parent) route.Add(_nodes[index].Position);
            route.Reverse();
            return true;
        }
    }

    /// <summary>
    /// Remembers where a unit got stuck: a stall is a second without moving half a radius, and a
    /// blocked heading keeps routes away from that spot for a while.
    /// </summary>
    internal sealed class GroundRouteHistory
    {
        private const float StallSeconds = 1f;
        private const float BlockSeconds = 6f;
        private const int MaxBlocks = 8;
        private readonly List<(Vector3 Point, float Radius, float Until)> _blocks = new List<(Vector3, float, float)>();
        private Vector3 _anchor;
        private float _anchorAt;

        internal void Clear()
        {
            _blocks.Clear();
            _anchorAt = 0f;
        }

        internal void ResetProgress(Vector3 position, float time)
        {
            _anchor = position;
            _anchorAt = time;
        }

        internal bool IsStalled(Vector3 body, float radius, float time)
        {
            Vector3 moved = body - _anchor;
            moved.y = 0f;
            if (moved.magnitude > radius * 0.5f) { ResetProgress(body, time); return false; }
            return time - _anchorAt >= StallSeconds;
        }

        /// <summary>Blocks the spot one radius ahead along the heading; false when it is already blocked.</summary>
        internal bool Block(Vector3 ground, Vector3 heading, float radius, float time)
        {
            heading.y = 0f;
            if (!TracingGeometry.IsFinite(heading) || heading.sqrMagnitude < 0.0001f) return false;
            Vector3 point = ground + heading.normalized * radius;
            _blocks.RemoveAll(block => block.Until <= time);
            if (_blocks.Any(block => Flat(block.Point - point) < block.Radius)) return false;
            if (_blocks.Count >= MaxBlocks) _blocks.RemoveAt(0);
            _blocks.Add((point, Mathf.Max(radius, 0.2f), time + BlockSeconds));
            return true;
        }

        /// <summary>A segment is blocked when it passes through a live block it does not start in.</summary>
        internal bool Blocks(Vector3 from, Vector3 to, float time)
        {
            foreach (var block in _blocks)
            {
                if (block.Until <= time || Flat(from - block.Point) < block.Radius) continue;
                Vector3 segment = to - from;
                segment.y = 0f;
                Vector3 offset = block.Point - from;
                offset.y = 0f;
                float along = segment.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(offset, segment) / segment.sqrMagnitude) : 0f;
                if (Flat(offset - segment * along) < block.Radius) return true;
            }
            return false;
        }

        private static float Flat(Vector3 value)
        {
            value.y = 0f;
            return value.magnitude;
        }
    }

    /// <summary>Ground path recovery sees the speed and heading the game asks for, as the obstacle detour does.</summary>
    [HarmonyLib.HarmonyPatch(typeof(UnitAPI), "SetMovementSpeed", typeof(float), typeof(bool))]
    internal static class GroundPathRecoveryMovementPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining), HarmonyLib.HarmonyPriority(-10)]
        private static void Prefix(UnitAPI __instance, float movementSpeed) => __instance?.GetComponent<GroundPathRecovery>()?.ObserveMovement(movementSpeed);
    }

    [HarmonyLib.HarmonyPatch(typeof(UnitAPI), "SetLookDirection", typeof(Vector3), typeof(bool))]
    internal static class GroundPathRecoveryDirectionPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining), HarmonyLib.HarmonyPriority(-10)]
        private static void Prefix(UnitAPI __instance, ref Vector3 localDirection) => __instance?.GetComponent<GroundPathRecovery>()?.AdjustDirection(ref localDirection);
    }

    /// <summary>
    /// A resized unit spawns with its body still placed for native size: it sinks into the ground or
    /// drops from the air. The lowest collider of the unit is set onto the ground below it.
    /// </summary>
    internal static class ScaledUnitGrounding
    {
        internal static void Spawn(Unit unit)
        {
            if (unit == null || unit.unitBlueprint == null || Mathf.Approximately(unit.unitBlueprint.sizeMultiplier, 1f)) return;
            Collider[] colliders = unit.GetComponentsInChildren<Collider>().Where(collider => collider.enabled && !collider.isTrigger).ToArray();
            if (colliders.Length == 0) return;
            float bottom = colliders.Min(collider => collider.bounds.min.y);
            Vector3 center = unit.data?.mainRig != null ? unit.data.mainRig.position : unit.transform.position;
            float ground = float.NegativeInfinity;
            foreach (RaycastHit hit in Physics.RaycastAll(center + Vector3.up * 5f, Vector3.down, 50f, ~0, QueryTriggerInteraction.Ignore))
                if (hit.normal.y > 0.1f && !hit.collider.transform.IsChildOf(unit.transform) && TracingGeometry.IsEnvironment(hit.collider, unit) && hit.point.y <= center.y + 0.5f)
                    ground = Mathf.Max(ground, hit.point.y);
            float lift = ground - bottom + 0.02f;
            // Only corrections within 5 m are made, so a unit spawned high up on purpose stays there.
            if (float.IsInfinity(ground) || Mathf.Abs(lift) < 0.02f || Mathf.Abs(lift) > 5f) return;
            unit.transform.position += Vector3.up * lift;
            Physics.SyncTransforms();
        }
    }

    internal static class SpawnLocomotionGait
    {
        /// <summary>
        /// Animation torque of the walking gait follows the spawn ramp: none while the unit is held,
        /// native otherwise; a held unit's animation also stays at rest.
        /// </summary>
        internal static bool Torque(AnimationTorque torque, DataHandler data, ref AnimationTorqueInstance currentAnimation)
        {
            if (data == null || data.unit == null) return true;
            AnimationHandler animation = data.unit.GetComponentInChildren<AnimationHandler>();
            SpawnLocomotionRuntime.HoldAnimation(data, animation);
            return SpawnLocomotionRuntime.GaitStrength(data, animation != null ? animation.currentState : 0) > 0f;
        }
    }

    /// <summary>
    /// The personal assassin poof: after the activation delay in battle the unit vanishes and lands
    /// behind a random enemy from the backline share of the enemies, at the landing distance past
    /// it. The native effect is skipped for units this handles.
    /// </summary>
    internal static class AssassinPoofCompatibility
    {
        internal static bool PersonalOverrideEnabled => BetterTracingPlugin.IsEnabled();

        internal static bool IsNativeAssassinPoof(AssassinPoofEffect poof) =>
            poof != null && poof.GetType() == typeof(AssassinPoofEffect);

        internal static bool TryAttachToSpawnedUnit(AssassinPoofEffect poof)
        {
            if (!PersonalOverrideEnabled || !IsNativeAssassinPoof(poof)) return false;
            Unit owner = poof.GetComponentInParent<Unit>();
            if (owner == null) return false;
            if (poof.GetComponent<PersonalAssassinPoof>() == null) poof.gameObject.AddComponent<PersonalAssassinPoof>().Bind(poof, owner);
            return true;
        }
    }

    internal sealed class PersonalAssassinPoof : MonoBehaviour
    {
        private AssassinPoofEffect _poof;
        private Unit _owner;
        private float _elapsed;
        private float _moveAt = -1f;
        private Vector3 _landing;
        private bool _done;

        internal void Bind(AssassinPoofEffect poof, Unit owner)
        {
            _poof = poof;
            _owner = owner;
        }

        private float Number(string member, float original) => UnitAbilityRuntime.Number(_poof, member, original);

        private void Update()
        {
            if (_done || _owner == null || _owner.dead || _owner.data?.mainRig == null) return;
            // The delay counts battle time only.
            var state = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
            if (state != null && state.GameState != Landfall.TABS.GameState.GameState.BattleState) return;
            _elapsed += Time.deltaTime;
            if (_moveAt < 0f)
            {
                if (_elapsed < Number("activationDelay", .28f)) return;
                Unit target = Choose();
                if (target == null) return;
                _landing = Landing(target);
                _moveAt = _elapsed + Mathf.Max(0f, Number("moveDelay", .015f));
            }
            if (_elapsed < _moveAt) return;
            // Single use: the unit is moved once, as a whole, and keeps no momentum.
            _done = true;
            Vector3 delta = _landing - _owner.data.mainRig.position;
            _owner.transform.position += delta;
            foreach (Rigidbody rig in _owner.GetComponentsInChildren<Rigidbody>()) rig.velocity = Vector3.zero;
            Physics.SyncTransforms();
        }

        private Unit Choose()
        {
            Vector3 from = _owner.data.mainRig.position;
            Unit[] enemies = FindObjectsOfType<Unit>()
                .Where(unit => unit != null && !unit.dead && unit.data?.mainRig != null && !unit.data.Dead && unit.Team != _owner.Team)
                .OrderByDescending(unit => (unit.data.mainRig.position - from).sqrMagnitude).ToArray();
            if (enemies.Length == 0) return null;
            int pool = Mathf.Clamp(Mathf.CeilToInt(enemies.Length * Mathf.Clamp(Number("backlinePercent", 40f), 1f, 100f) / 100f), 1, enemies.Length);
            return enemies[UnityEngine.Random.Range(0, pool)];
        }

        private Vector3 Landing(Unit target)
        {
            Vector3 center = target.data.mainRig.position;
            Vector3 away = center - _owner.data.mainRig.position;
            away.y = 0f;
            away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, away);
            Vector3 point = center + away * Mathf.Max(0f, Number("distanceFromUnit", 2f)) + side * UnityEngine.Random.Range(-.5f, .5f) * Mathf.Max(0f, Number("searchWidth", 3.5f));
            foreach (RaycastHit hit in Physics.RaycastAll(point + Vector3.up * 10f, Vector3.down, 30f, ~0, QueryTriggerInteraction.Ignore).OrderBy(hit => hit.distance))
                if (hit.normal.y > 0.45f && hit.collider.GetComponentInParent<Unit>() == null)
                    return hit.point + Vector3.up * Mathf.Max(1f, _owner.data.mainRig.position.y - _owner.transform.position.y);
            return point;
        }
    }
}
