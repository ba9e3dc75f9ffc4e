using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Unity.Entities;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Overrides for one movement or targeting type, as pairs of field number and value. Movement
    /// fields: 0 speed, 1 preferred range, 2 turning (multipliers). Targeting fields: 20 targeting
    /// radius, 21 distance weight of the target score, 22 to 27 the native jobs' constants.
    /// </summary>
    [Serializable]
    public sealed class BehaviourProfile
    {
        public string type;
        public bool targeting;
        public int[] fields = Array.Empty<int>();
        public float[] values = Array.Empty<float>();

        internal BehaviourProfile Clone() => new BehaviourProfile
        {
            type = type, targeting = targeting,
            fields = (fields ?? Array.Empty<int>()).ToArray(), values = (values ?? Array.Empty<float>()).ToArray()
        };

        /// <summary>The last finite value stored for the field, or the fallback.</summary>
        internal float Read(int field, float fallback)
        {
            for (int index = Math.Min(fields?.Length ?? 0, values?.Length ?? 0) - 1; index >= 0; index--)
                if (fields[index] == field && FormationMember.Finite(values[index])) return values[index];
            return fallback;
        }
    }

    /// <summary>Behaviour types by full type name; other plug-ins may register their own with a label.</summary>
    internal static class BehaviourCatalog
    {
        private static readonly Dictionary<string, (string Label, bool Movement)> Registered = new Dictionary<string, (string, bool)>();

        internal static string Key(object type) =>
            type == null ? null : type is string name ? name : type is Type kind ? kind.FullName : type.GetType().FullName;

        internal static void Register(string type, string label, bool movement)
        {
            if (!string.IsNullOrEmpty(type)) Registered[type] = (label, movement);
        }

        internal static void Unregister(string type)
        {
            if (type != null) Registered.Remove(type);
        }
    }

    internal static class BehaviourRules
    {
        internal const int SpeedField = 0, PreferredField = 1, RadiusField = 20, WeightField = 21;

        /// <summary>Adds the distance weight times the distance to a candidate's native score.</summary>
        internal static float Score(float original, float distance, BehaviourProfile targeting)
        {
            float weight = targeting?.Read(WeightField, 0f) ?? 0f;
            return weight == 0f || !FormationMember.Finite(distance) ? original : original + weight * distance;
        }

        internal static float Preferred(float range, BehaviourProfile movement) =>
            range * Math.Max(0f, movement?.Read(PreferredField, 1f) ?? 1f);

        internal static float Speed(float speed, BehaviourProfile movement) =>
            speed * Math.Max(0f, movement?.Read(SpeedField, 1f) ?? 1f);

        /// <summary>No radius, or a radius of zero or less, allows any distance.</summary>
        internal static bool InRadius(float distance, BehaviourProfile targeting)
        {
            float radius = targeting?.Read(RadiusField, 0f) ?? 0f;
            return radius <= 0f || !FormationMember.Finite(distance) || distance <= radius;
        }
    }

    internal static class UnitBehaviourData
    {
        private static readonly ConditionalWeakTable<UnitBlueprint, UnitBehaviourSettings> Blueprints = new ConditionalWeakTable<UnitBlueprint, UnitBehaviourSettings>();

        internal static UnitBehaviourSettings Get(UnitBlueprint unit) =>
            unit != null && Blueprints.TryGetValue(unit, out UnitBehaviourSettings data) ? data : null;

        internal static void Set(UnitBlueprint unit, UnitBehaviourSettings data)
        {
            if (unit == null) return;
            Blueprints.Remove(unit);
            if (data?.profiles?.Length > 0) Blueprints.Add(unit, data.Clone());
        }

        internal static void Copy(UnitBlueprint unit, UnitBlueprint source) => Set(unit, Get(source));

        internal static BehaviourProfile Profile(UnitBlueprint unit, string type, bool targeting) => Get(unit)?.Find(type, targeting);
    }

    /// <summary>A copy of a targeting profile that the targeting jobs read; it is never changed after creation.</summary>
    internal sealed class BehaviourTargetSnapshot
    {
        internal readonly BehaviourProfile Profile;

        internal BehaviourTargetSnapshot(BehaviourProfile profile) { Profile = profile?.Clone(); }
    }

    internal sealed class UnitBehaviourLease : MonoBehaviour
    {
        internal Entity Entity;
        internal BehaviourProfile Source;
        internal BehaviourTargetSnapshot Snapshot;

        private void OnDestroy() => UnitBehaviourRuntime.Release(Entity, Snapshot);
    }
}
