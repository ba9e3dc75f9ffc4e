// Stand-in for the game's UnitAPI (Landfall.TABS.AI): the bridge between a unit and its AI entity.
using System.Runtime.CompilerServices;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI.Components.Pathfinding;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Landfall.TABS.AI
{
    public class UnitAPI : MonoBehaviour
    {
        private Unit m_unit;
        private bool m_initialized;

        public bool Active { get; private set; } = true;
        public bool IsPossessed { get; set; }
        public bool IsRemotelyControlled { get; set; }
        public bool forceSupressFromWinCondition;
        public ITargetingComponent CurrentTargetingType { get; private set; }
        public bool IsRangedUnit { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            m_unit = GetComponent<Unit>();
            InitializeECSUnit();
        }

        /// <summary>Refreshes the entity's values; an entity made anew (after the object was re-enabled) is set up again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (!m_initialized) return;
            if (Link(out EntityManager manager, out Entity entity) && !manager.HasComponent<HasTargetTag>(entity)) InitializeECSUnit();
            else UpdateECSValues();
        }

        private bool Link(out EntityManager manager, out Entity entity)
        {
            GameObjectEntity link = GetComponent<GameObjectEntity>();
            manager = link ? link.EntityManager : null;
            entity = link ? link.Entity : Entity.Null;
            return manager != null && manager.Exists(entity);
        }

        /// <summary>Gives the unit its entity and the AI components (tags, target data, range, positions, path, targeting and movement types) and registers it with its team.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeECSUnit()
        {
            if (!m_unit) m_unit = GetComponent<Unit>();
            if (!GetComponent<GameObjectEntity>()) gameObject.AddComponent<GameObjectEntity>();
            if (!m_unit || !Link(out EntityManager manager, out Entity entity)) return;
            manager.SetComponentObject(entity, new UnitTag());
            manager.SetComponentObject(entity, new HasTargetTag());
            manager.SetComponentObject(entity, TargetData.Null);
            manager.SetComponentObject(entity, new Range { AttackRange = GetAttackRange(), PreferredRange = GetPrefferedRange() });
            manager.SetComponentObject(entity, new CanSeeTarget { RaycastMask = 1 << 9 });
            manager.SetComponentObject(entity, new WeaponPosition());
            manager.SetComponentObject(entity, new GroundPosition());
            manager.SetComponentObject(entity, new PredictedPosition());
            manager.SetComponentObject(entity, new Velocity());
            manager.SetComponentObject(entity, new AttackThickness { Value = m_unit.thickness });
            manager.SetComponentObject(entity, new TargetThickness { Value = m_unit.thickness });
            manager.SetComponentObject(entity, new TargetPriority { Value = 1f });
            manager.SetComponentObject(entity, new BeingTargetedBy());
            manager.SetComponentObject(entity, new Direction());
            manager.SetComponentObject(entity, new HipPosition());
            manager.SetComponentObject(entity, new Health());
            if (!manager.HasComponent<PathPoint>(entity)) manager.AddBuffer<PathPoint>(entity);
            UnitBlueprint blueprint = m_unit.unitBlueprint;
            manager.SetComponentObject(entity, new UnitType { Value = blueprint ? blueprint.GetInstanceID() : 0, IsRider = m_unit.IsRider ? 1 : 0 });
            manager.SetComponentObject(entity, new UnitCost { Value = Price(m_unit) });
            if (blueprint && blueprint.MovementComponents != null)
                foreach (IMovementComponent movement in blueprint.MovementComponents)
                    if (movement is IComponentData) manager.SetComponentObject(entity, movement);
            IsRangedUnit = GetComponentInChildren<RangeWeapon>(true) != null;
            SetTargetingType(blueprint && blueprint.TargetingComponent != null ? blueprint.TargetingComponent : new EnemyLeastWeightTargeting());
            World.Active?.GetExistingManager<TeamSystem>()?.AddEntity(entity, m_unit.Team, m_unit);
            m_initialized = true;
            UpdateECSValues();
        }

        /// <summary>Writes the unit's positions, velocity and ranges into its entity.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateECSValues()
        {
            if (!m_unit || !Link(out EntityManager manager, out Entity entity)) return;
            manager.SetComponentObject(entity, new GroundPosition { Value = GetGroundPosition() });
            manager.SetComponentObject(entity, new PredictedPosition { Value = GetPredictedPosition() });
            manager.SetComponentObject(entity, new WeaponPosition { Value = GetRightWeaponPosition() });
            manager.SetComponentObject(entity, new Velocity { Value = m_unit.data ? m_unit.data.currentVelocity : Vector3.zero });
            manager.SetComponentObject(entity, new Range { AttackRange = GetAttackRange(), PreferredRange = GetPrefferedRange() });
            DataHandler data = m_unit.data;
            if (!data) return;
            manager.SetComponentObject(entity, new HipPosition { Value = data.hip ? data.hip.position : GetGroundPosition() });
            manager.SetComponentObject(entity, new Health { MaxHealth = data.maxHealth, CurrentHealth = data.health });
            if (data.Dead && !manager.HasComponent<IsDead>(entity)) manager.AddComponentData(entity, new IsDead());
        }

        /// <summary>Applies the entity's target to the unit: attack target, facing along the path, and speed by its movement type (called by UnitECSToMonoSyncSystem).</summary>
        internal void SyncFromECS(EntityManager manager, Entity entity, TeamSystem teams)
        {
            if (!m_unit || !m_unit.data || m_unit.data.Dead || !Active || IsPossessed || IsRemotelyControlled || !manager.HasComponent<HasTargetTag>(entity)) return;
            Entity target = manager.GetComponentData<HasTargetTag>(entity).Target;
            DataHandler targetUnit = target == Entity.Null ? null : teams.GetDataHandler(target);
            TargetData data = manager.HasComponent<TargetData>(entity) ? manager.GetComponentData<TargetData>(entity) : TargetData.Null;
            if (!targetUnit || targetUnit.Dead)
            {
                SetAttackTarget(GetGroundPosition(), null, null, TargetData.Null, false, true);
                SetMovementSpeed(0f, true);
                return;
            }
            bool canSee = manager.HasComponent<CanSeeTarget>(entity) && manager.GetComponentData<CanSeeTarget>(entity).CanSee == 1;
            SetAttackTarget(targetUnit.mainRig ? targetUnit.mainRig.position : (Vector3)data.TargetPosition, targetUnit.mainRig, targetUnit, data, canSee, true);
            Vector3 direction = manager.HasComponent<Direction>(entity) ? (Vector3)manager.GetComponentData<Direction>(entity).Value : Vector3.zero;
            Range range = manager.GetComponentData<Range>(entity);
            float speed = data.DistanceToTarget > range.PreferredRange ? 1f : 0f;
            if (manager.HasComponent<FleeDistance>(entity) && data.DistanceToTarget < manager.GetComponentData<FleeDistance>(entity).Value)
            { direction = -direction; speed = 1f; }
            else if ((manager.HasComponent<KeepRangedDistance>(entity) || manager.HasComponent<KeepPreferredDistance>(entity)) && data.DistanceToTarget < range.PreferredRange * 0.5f)
                speed = -1f;
            if (manager.HasComponent<NeverStopRunning>(entity)) speed = 1f;
            if (direction.sqrMagnitude > 0.0001f) SetLookDirection(direction.normalized, true);
            SetMovementSpeed(speed, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTargetingType(ITargetingComponent newTargetType)
        {
            CurrentTargetingType = newTargetType;
            if (!Link(out EntityManager manager, out Entity entity)) return;
            foreach (System.Type tag in new[] { typeof(EnemyLeastWeightTargeting), typeof(FriendlyLeastHealthTargeting), typeof(FindNearestFriendTargeting), typeof(FriendlyHighestPriceTargeting) })
                manager.RemoveComponent(entity, tag);
            if (newTargetType is IComponentData) manager.SetComponentObject(entity, newTargetType);
        }

        /// <summary>An inactive unit keeps still and is not steered by its AI.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetActive(bool active, Unit unit = null)
        {
            Active = active;
            if (!active && m_unit && m_unit.Input) m_unit.Input.inputDirection = Vector3.zero;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetIsRider(bool isRider, bool setComponentData)
        {
            if (m_unit) m_unit.IsRider = isRider;
        }

        /// <summary>Walking input along the facing: 1 forward, 0 stand, negative backs away.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMovementSpeed(float movementSpeed, bool setComponentData)
        {
            if (m_unit && m_unit.Input) m_unit.Input.inputDirection = Vector3.forward * movementSpeed;
        }

        /// <summary>Turns the unit's facing toward the (world) direction at its turn speed (one read of the unit's turnSpeedMultiplier).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLookDirection(Vector3 localDirection, bool setComponentData)
        {
            if (!m_unit) return;
            if (m_unit.data) m_unit.data.lookDirectionIntent = localDirection;
            GeneralInput input = m_unit.Input;
            Vector3 flat = new Vector3(localDirection.x, 0f, localDirection.z);
            if (!input || !input.Direction || flat.sqrMagnitude < 0.0001f) return;
            float turn = 360f * m_unit.turnSpeedMultiplier * Time.deltaTime;
            input.SetRotation(Quaternion.RotateTowards(input.Direction.rotation, Quaternion.LookRotation(flat), turn));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCanSeeTarget(bool canSeeTarget)
        {
            if (m_unit && m_unit.data) m_unit.data.CanSeeTarget = canSeeTarget;
        }

        /// <summary>Hands the target to the unit's data, from which its weapons attack.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAttackTarget(float3 targetPos, Rigidbody mainRig, DataHandler unitData, TargetData targetData, bool canSeeTarget, bool setComponentData)
        {
            if (!m_unit || !m_unit.data) return;
            DataHandler data = m_unit.data;
            data.targetMainRig = mainRig;
            data.targetData = unitData;
            data.distanceToTarget = targetData.DistanceToTarget;
            data.inRange = targetData.TargetInAttackRange == 1;
            SetCanSeeTarget(canSeeTarget);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetAttackRange() => m_unit ? m_unit.m_AttackDistance : 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetPrefferedRange() => m_unit ? m_unit.m_PreferedDistance : 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 GetGroundPosition()
        {
            DataHandler data = m_unit ? m_unit.data : null;
            if (!data || !data.mainRig) return transform.position;
            Vector3 body = data.mainRig.position;
            return new Vector3(body.x, data.groundPosition.y, body.z);
        }

        /// <summary>Where the unit will be a quarter second from now at its current velocity.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 GetPredictedPosition() => GetGroundPosition() + (m_unit && m_unit.data ? m_unit.data.currentVelocity * 0.25f : Vector3.zero);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 GetRightWeaponPosition()
        {
            WeaponHandler weapons = m_unit ? m_unit.WeaponHandler : null;
            if (weapons && weapons.rightWeapon) return weapons.rightWeapon.transform.position;
            if (m_unit && m_unit.data && m_unit.data.rightHand) return m_unit.data.rightHand.position;
            return m_unit && m_unit.data && m_unit.data.mainRig ? m_unit.data.mainRig.position : transform.position;
        }

        internal static float Price(Unit unit) => unit.unitBlueprint ? unit.unitBlueprint.GetUnitCost(true) : 0f;
    }
}
