// Stand-in for the game's AI component data (Landfall.TABS.AI.Components and its Tags, Modifiers and Pathfinding namespaces).
using Unity.Entities;
using Unity.Mathematics;

namespace Landfall.TABS.AI.Components
{
    public struct TargetData : IComponentData
    {
        public float3 TargetPosition;
        public float DistanceToTarget;
        public int TargetInAttackRange;
        public int TargetInPreferredRange;
        public static TargetData Null => new TargetData { DistanceToTarget = float.PositiveInfinity };
    }

    public struct Range : IComponentData
    {
        public float AttackRange;
        public float PreferredRange;
    }

    public struct CanSeeTarget : IComponentData { public int CanSee; public int RaycastMask; }
    public struct WeaponPosition : IComponentData { public float3 Value; }
    public struct GroundPosition : IComponentData { public float3 Value; }
    public struct PredictedPosition : IComponentData { public float3 Value; }
    public struct Velocity : IComponentData { public float3 Value; }
    public struct AttackThickness : IComponentData { public float Value; }
    public struct IsInPool : IComponentData { }
    public struct HipPosition : IComponentData { public float3 Value; }
    public struct Direction : IComponentData { public float3 Value; }
    public struct TargetThickness : IComponentData { public float Value; }
    public struct TargetPriority : IComponentData { public float Value; }
    public struct BeingTargetedBy : IComponentData { public int Value; }
    public struct Health : IComponentData { public float MaxHealth; public float CurrentHealth; }
    /// <summary>Which blueprint the unit was made from (Value) and whether it rides a mount.</summary>
    public struct UnitType : IComponentData { public int Value; public int IsRider; }
    public struct UnitCost : IComponentData { public float Value; }
}

namespace Landfall.TABS.AI.Components.Tags
{
    public interface ITargetingComponent { }

    public struct HasTargetTag : IComponentData { public Entity Target; }
    public struct UnitTag : IComponentData { }
    public struct IsDead : IComponentData { }

    public struct EnemyLeastWeightTargeting : ITargetingComponent, IComponentData { }
    public struct FriendlyLeastHealthTargeting : ITargetingComponent, IComponentData { }
    public struct FindNearestFriendTargeting : ITargetingComponent, IComponentData { public int PrioritizeMount; }
    public struct FriendlyHighestPriceTargeting : ITargetingComponent, IComponentData { }
}

namespace Landfall.TABS.AI.Components.Modifiers
{
    public interface IMovementComponent { }

    public struct KeepPreferredDistance : IMovementComponent, IComponentData { }
    public struct KeepRangedDistance : IMovementComponent, IComponentData { }
    public struct NeverStopRunning : IMovementComponent, IComponentData { }
    public struct FleeDistance : IMovementComponent, IComponentData { public float Value; }
}

namespace Landfall.TABS.AI.Components.Pathfinding
{
    public struct PathPoint : IBufferElementData { public float3 Value; }
}
