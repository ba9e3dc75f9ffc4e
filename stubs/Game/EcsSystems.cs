// Stand-in for the game's AI systems (Landfall.TABS.AI.Systems): unit registry, target searches, sight, ranged distance, paths and the ECS-to-unit sync.
using System.Collections.Generic;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI.Components.Pathfinding;
using Landfall.TABS.AI.Components.Tags;
using Pathfinding;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Landfall.TABS.AI.Systems
{
    /// <summary>Every spawned unit by entity, with its team (units register themselves in UnitAPI.InitializeECSUnit).</summary>
    public class TeamSystem : ComponentSystem
    {
        private readonly Dictionary<Entity, Unit> m_units = new Dictionary<Entity, Unit>();
        private readonly Dictionary<Entity, Team> m_teams = new Dictionary<Entity, Team>();

        public void AddEntity(Entity entity, Team team, Unit unit) { m_units[entity] = unit; m_teams[entity] = team; }

        public void RemoveEntity(Entity entity, Team team, Unit unit)
        {
            if (!m_units.TryGetValue(entity, out Unit known) || known != unit) return;
            m_units.Remove(entity);
            m_teams.Remove(entity);
        }

        public List<Unit> GetAllUnits()
        {
            var units = new List<Unit>();
            foreach (Unit unit in m_units.Values) if (unit) units.Add(unit);
            return units;
        }

        public DataHandler GetDataHandler(Entity entity) => GetUnit(entity) ? GetUnit(entity).data : null;

        /// <summary>A team with no living unit left that counts for the win condition while the other team has one, or null.</summary>
        public static Team? ClearedTeam()
        {
            TeamSystem teams = World.Active?.GetExistingManager<TeamSystem>();
            if (teams == null) return null;
            int red = 0, blue = 0;
            foreach (Unit unit in teams.GetAllUnits())
            {
                if (!unit.data || unit.data.Dead || unit.unitBlueprint && unit.unitBlueprint.excludeFromWinCondition || unit.api && unit.api.forceSupressFromWinCondition) continue;
                if (unit.Team == Team.Red) red++; else blue++;
            }
            return red == 0 && blue > 0 ? Team.Red : blue == 0 && red > 0 ? Team.Blue : null;
        }

        internal Unit GetUnit(Entity entity) => m_units.TryGetValue(entity, out Unit unit) ? unit : null;
        internal bool TryGetTeam(Entity entity, out Team team) => m_teams.TryGetValue(entity, out team);
        internal IEnumerable<KeyValuePair<Entity, Unit>> Units => m_units;

        /// <summary>Drops units whose object or entity is gone and counts how many units target each one.</summary>
        protected override void OnUpdate()
        {
            EntityManager manager = EntityManager;
            var gone = new List<Entity>();
            foreach (KeyValuePair<Entity, Unit> pair in m_units)
                if (!pair.Value || !manager.Exists(pair.Key)) gone.Add(pair.Key);
            foreach (Entity entity in gone) { m_units.Remove(entity); m_teams.Remove(entity); }
            var counts = new Dictionary<Entity, int>();
            foreach (Entity entity in manager.With(typeof(HasTargetTag)))
            {
                Entity target = manager.GetComponentData<HasTargetTag>(entity).Target;
                counts[target] = counts.TryGetValue(target, out int count) ? count + 1 : 1;
            }
            foreach (Entity entity in manager.With(typeof(BeingTargetedBy)))
                manager.SetComponentData(entity, new BeingTargetedBy { Value = counts.TryGetValue(entity, out int count) ? count : 0 });
        }
    }

    /// <summary>One unit as the target searches see it.</summary>
    internal struct TargetCandidate
    {
        internal Entity Entity;
        internal bool Targetable;
        internal Team Team;
        internal float3 Position;
        internal float Health;
        internal float Price;
        internal int Attackers;
    }

    /// <summary>Runs a search job for every unit carrying the targeting tag <typeparamref name="TTag"/> and stores the result in its HasTargetTag.</summary>
    public abstract class TargetSearchSystem<TTag> : JobComponentSystem where TTag : struct, IComponentData
    {
        internal abstract void Search(TargetCandidate[] units, int[] searchers, Entity[] results);

        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            EntityManager manager = EntityManager;
            TeamSystem teams = World.GetExistingManager<TeamSystem>();
            List<Entity> searching = manager.With(typeof(TTag), typeof(HasTargetTag), typeof(GroundPosition));
            if (searching.Count == 0 || teams == null) return inputDeps;
            var units = new List<TargetCandidate>();
            foreach (Entity entity in manager.With(typeof(GroundPosition)))
            {
                Unit unit = teams.GetUnit(entity);
                if (!unit || !unit.data || unit.data.Dead || manager.HasComponent<IsDead>(entity) || !teams.TryGetTeam(entity, out Team team)) continue;
                units.Add(new TargetCandidate
                {
                    Entity = entity, Targetable = manager.HasComponent<UnitTag>(entity) && !manager.HasComponent<IsInPool>(entity), Team = team, Position = manager.GetComponentData<GroundPosition>(entity).Value,
                    Health = unit.data.maxHealth > 0f ? unit.data.health / unit.data.maxHealth : 1f, Price = UnitAPI.Price(unit),
                    Attackers = manager.HasComponent<BeingTargetedBy>(entity) ? manager.GetComponentData<BeingTargetedBy>(entity).Value : 0,
                });
            }
            var index = new Dictionary<Entity, int>();
            for (int i = 0; i < units.Count; i++) index[units[i].Entity] = i;
            var searchers = new List<int>();
            var sources = new List<Entity>();
            foreach (Entity entity in searching)
                if (index.TryGetValue(entity, out int at)) { searchers.Add(at); sources.Add(entity); }
            var results = new Entity[searchers.Count];
            Search(units.ToArray(), searchers.ToArray(), results);
            for (int i = 0; i < results.Length; i++)
                if (manager.GetComponentData<HasTargetTag>(sources[i]).Target != results[i])
                    manager.SetComponentData(sources[i], new HasTargetTag { Target = results[i] });
            return inputDeps;
        }
    }

    /// <summary>Nearest enemy, each unit already attacking it counting 5% more distance.</summary>
    public class FindEnemyTargetSystem : TargetSearchSystem<EnemyLeastWeightTargeting>
    {
        internal override void Search(TargetCandidate[] units, int[] searchers, Entity[] results)
        {
            var job = new Job { Units = units, Searchers = searchers, Results = results };
            for (int i = 0; i < searchers.Length; i++) job.Execute(i);
        }

        public struct Job
        {
            internal TargetCandidate[] Units;
            internal int[] Searchers;
            internal Entity[] Results;

            public void Execute(int index)
            {
                Entity self = Units[Searchers[index]].Entity;
                TargetCandidate source = Units[Searchers[index]];
                Entity best = Entity.Null;
                float bestScore = float.MaxValue;
                for (int i = 0; i < Units.Length; i++)
                {
                    TargetCandidate candidate = Units[i];
                    if (candidate.Team == source.Team || candidate.Entity == self) continue;
                    float len = math.length(candidate.Position - source.Position);
                    float score = len * (1f + 0.05f * candidate.Attackers);
                    bool better = score < bestScore && candidate.Targetable;
                    if (better) { bestScore = score; best = candidate.Entity; }
                }
                Results[index] = best;
            }
        }
    }

    /// <summary>Friend with the least health, nearer ones first.</summary>
    public class FindFriendlyTargetSystem : TargetSearchSystem<FriendlyLeastHealthTargeting>
    {
        internal override void Search(TargetCandidate[] units, int[] searchers, Entity[] results)
        {
            var job = new Job { Units = units, Searchers = searchers, Results = results };
            for (int i = 0; i < searchers.Length; i++) job.Execute(i);
        }

        public struct Job
        {
            internal TargetCandidate[] Units;
            internal int[] Searchers;
            internal Entity[] Results;

            public void Execute(int index)
            {
                Entity self = Units[Searchers[index]].Entity;
                TargetCandidate source = Units[Searchers[index]];
                Entity best = Entity.Null;
                float bestScore = float.MaxValue;
                for (int i = 0; i < Units.Length; i++)
                {
                    TargetCandidate candidate = Units[i];
                    if (candidate.Team != source.Team || candidate.Entity.Equals(self)) continue;
                    float len = math.length(candidate.Position - source.Position);
                    float score = len * (candidate.Health * 3f + 2f);
                    bool better = score < bestScore && candidate.Targetable;
                    if (better) { bestScore = score; best = candidate.Entity; }
                }
                Results[index] = best;
            }
        }
    }

    /// <summary>Nearest friend within 20 m; friends closer than 2 m count half their distance.</summary>
    public class FindNearestFriendTargetSystem : TargetSearchSystem<FindNearestFriendTargeting>
    {
        internal override void Search(TargetCandidate[] units, int[] searchers, Entity[] results)
        {
            var job = new Job { Units = units, Searchers = searchers, Results = results };
            for (int i = 0; i < searchers.Length; i++) job.Execute(i);
        }

        public struct Job
        {
            internal TargetCandidate[] Units;
            internal int[] Searchers;
            internal Entity[] Results;

            public void Execute(int index)
            {
                Entity self = Units[Searchers[index]].Entity;
                TargetCandidate source = Units[Searchers[index]];
                Entity best = Entity.Null;
                float bestScore = 100000f;
                for (int i = 0; i < Units.Length; i++)
                {
                    TargetCandidate candidate = Units[i];
                    if (candidate.Team != source.Team || candidate.Entity.Equals(self)) continue;
                    float len = math.length(candidate.Position - source.Position);
                    if (len > 20f) continue;
                    float score = len < 2f ? len * 0.5f : len;
                    bool better = score < bestScore && candidate.Targetable;
                    if (better) { bestScore = score; best = candidate.Entity; }
                }
                Results[index] = best;
            }
        }
    }

    /// <summary>Most expensive friend, each metre of distance costing 2.</summary>
    public class FindFriendlyHighestPriceTargetSystem : TargetSearchSystem<FriendlyHighestPriceTargeting>
    {
        internal override void Search(TargetCandidate[] units, int[] searchers, Entity[] results)
        {
            var job = new Job { Units = units, Searchers = searchers, Results = results };
            for (int i = 0; i < searchers.Length; i++) job.Execute(i);
        }

        public struct Job
        {
            internal TargetCandidate[] Units;
            internal int[] Searchers;
            internal Entity[] Results;

            public void Execute(int index)
            {
                Entity self = Units[Searchers[index]].Entity;
                TargetCandidate source = Units[Searchers[index]];
                Entity best = Entity.Null;
                float bestScore = 100000f;
                for (int i = 0; i < Units.Length; i++)
                {
                    TargetCandidate candidate = Units[i];
                    if (candidate.Team != source.Team || candidate.Entity.Equals(self)) continue;
                    float len = math.length(candidate.Position - source.Position);
                    float score = len * 2f - candidate.Price;
                    bool better = score < bestScore && candidate.Targetable;
                    if (better) { bestScore = score; best = candidate.Entity; }
                }
                Results[index] = best;
            }
        }
    }

    /// <summary>Each unit's distance to its target (less the target's thickness) and whether that is within its attack and preferred range; runs before the sight test.</summary>
    public class TargetDistanceSystem : JobComponentSystem
    {
        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            EntityManager manager = EntityManager;
            foreach (Entity entity in manager.With(typeof(HasTargetTag), typeof(TargetData), typeof(Range), typeof(GroundPosition)))
            {
                Entity target = manager.GetComponentData<HasTargetTag>(entity).Target;
                if (target == Entity.Null || !manager.Exists(target) || !manager.HasComponent<GroundPosition>(target)) continue;
                float3 position = manager.GetComponentData<GroundPosition>(target).Value;
                float thickness = manager.HasComponent<AttackThickness>(target) ? manager.GetComponentData<AttackThickness>(target).Value : 0f;
                float distance = math.max(0f, math.distance(manager.GetComponentData<GroundPosition>(entity).Value, position) - thickness);
                Range range = manager.GetComponentData<Range>(entity);
                manager.SetComponentData(entity, new TargetData
                {
                    TargetPosition = position, DistanceToTarget = distance,
                    TargetInAttackRange = distance <= range.AttackRange ? 1 : 0,
                    TargetInPreferredRange = distance <= range.PreferredRange ? 1 : 0,
                });
            }
            return inputDeps;
        }
    }

    /// <summary>Fills CanSeeTarget (a clear line on the sight mask) and the move Direction from each unit's current target; clears TargetData without one.</summary>
    public class CanSeeSystem : JobComponentSystem
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            EntityManager manager = EntityManager;
            foreach (Entity entity in manager.With(typeof(HasTargetTag), typeof(TargetData), typeof(Range), typeof(CanSeeTarget), typeof(GroundPosition)))
            {
                Entity target = manager.GetComponentData<HasTargetTag>(entity).Target;
                if (target == Entity.Null || !manager.Exists(target) || !manager.HasComponent<GroundPosition>(target))
                {
                    if (target != Entity.Null) manager.SetComponentData(entity, new HasTargetTag { Target = Entity.Null });
                    manager.SetComponentData(entity, TargetData.Null);
                    CanSeeTarget none = manager.GetComponentData<CanSeeTarget>(entity);
                    none.CanSee = 0;
                    manager.SetComponentData(entity, none);
                    continue;
                }
                float3 position = manager.GetComponentData<GroundPosition>(target).Value;
                CanSeeTarget sight = manager.GetComponentData<CanSeeTarget>(entity);
                Vector3 up = Vector3.up;
                sight.CanSee = Physics.Linecast((Vector3)manager.GetComponentData<GroundPosition>(entity).Value + up, (Vector3)position + up, sight.RaycastMask, QueryTriggerInteraction.Ignore) ? 0 : 1;
                manager.SetComponentData(entity, sight);
                if (manager.HasComponent<Direction>(entity)) manager.SetComponentData(entity, new Direction { Value = Heading(manager, entity, position) });
            }
            return inputDeps;
        }

        /// <summary>Flat unit direction toward the first path point more than 1 m away, else toward the target.</summary>
        private static float3 Heading(EntityManager manager, Entity entity, float3 target)
        {
            Vector3 ground = manager.GetComponentData<GroundPosition>(entity).Value, goal = target;
            if (manager.HasComponent<PathPoint>(entity))
            {
                DynamicBuffer<PathPoint> path = manager.GetBuffer<PathPoint>(entity);
                for (int i = 1; i < path.Length; i++)
                {
                    Vector3 point = path[i].Value;
                    if (new Vector2(point.x - ground.x, point.z - ground.z).sqrMagnitude > 1f) { goal = point; break; }
                }
            }
            Vector3 direction = goal - ground;
            direction.y = 0f;
            return direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.zero;
        }
    }

    /// <summary>Asks A* for a route to the target of each unit that has one, twice a second, and stores it as the unit's path points.</summary>
    public class CalculateNavPathSystem : JobComponentSystem
    {
        private Dictionary<int, Entity> m_pathIDs = new Dictionary<int, Entity>();
        private readonly Dictionary<Entity, float> m_nextPath = new Dictionary<Entity, float>();
        private Seeker m_seeker;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            List<Entity> requests = EntityManager.With(typeof(HasTargetTag), typeof(GroundPosition), typeof(PathPoint));
            Entity entity;
            for (int i = 0; i < requests.Count; i++)
            {
                entity = requests[i];
                Entity target = EntityManager.GetComponentData<HasTargetTag>(entity).Target;
                if (!AstarPath.active || target == Entity.Null || !EntityManager.Exists(target) || !EntityManager.HasComponent<GroundPosition>(target)) continue;
                if (m_nextPath.TryGetValue(entity, out float due) && due > Time.time) continue;
                m_nextPath[entity] = Time.time + 0.5f;
                Vector3 start = EntityManager.GetComponentData<GroundPosition>(entity).Value;
                Vector3 end = EntityManager.GetComponentData<GroundPosition>(target).Value;
                NNConstraint constraint = NNConstraint.None;
                ABPath path = ABPath.Construct(start, end, OnPathComplete);
                path.nnConstraint = constraint;
                m_pathIDs[path.pathID] = entity;
                AstarPath.StartPath(path);
            }
            return inputDeps;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnPathComplete(Path path)
        {
            if (!m_pathIDs.TryGetValue(path.pathID, out Entity entity)) return;
            if (!m_seeker)
            {
                m_seeker = new GameObject("Path Seeker").AddComponent<Seeker>();
                Object.DontDestroyOnLoad(m_seeker.gameObject);
            }
            m_seeker.RunModifiers(Seeker.ModifierPass.PostProcess, path);
            m_pathIDs.Remove(path.pathID);
            if (!EntityManager.Exists(entity) || !EntityManager.HasComponent<PathPoint>(entity)) return;
            DynamicBuffer<PathPoint> points = EntityManager.GetBuffer<PathPoint>(entity);
            points.Clear();
            if (path.CompleteState == PathCompleteState.Error) return;
            foreach (Vector3 point in path.vectorPath) points.Add(new PathPoint { Value = point });
        }
    }

    /// <summary>Hands each unit's ECS target to its UnitAPI while the battle runs.</summary>
    public class UnitECSToMonoSyncSystem : ComponentSystem
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void OnUpdate()
        {
            TeamSystem teams = World.GetExistingManager<TeamSystem>();
            if (teams == null || ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>()?.GameState != Landfall.TABS.GameState.GameState.BattleState) return;
            foreach (KeyValuePair<Entity, Unit> pair in new List<KeyValuePair<Entity, Unit>>(teams.Units))
            {
                UnitAPI api = pair.Value ? pair.Value.GetComponent<UnitAPI>() : null;
                if (api && api.enabled && EntityManager.Exists(pair.Key)) api.SyncFromECS(EntityManager, pair.Key, teams);
            }
        }
    }
}

namespace Landfall.TABS.AI.Systems.Modifiers
{
    /// <summary>Keeps a ranged unit's preferred distance inside its attack range.</summary>
    public class KeepRangedDistanceSystem : JobComponentSystem
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            EntityManager manager = EntityManager;
            foreach (Entity entity in manager.With(typeof(KeepRangedDistance), typeof(Range)))
            {
                Range range = manager.GetComponentData<Range>(entity);
                if (range.PreferredRange <= range.AttackRange) continue;
                range.PreferredRange = range.AttackRange;
                manager.SetComponentData(entity, range);
            }
            return inputDeps;
        }
    }
}
