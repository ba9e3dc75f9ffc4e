using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// One companion of a formation: a saved unit by id, or a private copy when copyJson holds a
    /// serialized blueprint. right/forward place it beside the leader, rotation turns it.
    /// </summary>
    [Serializable]
    public sealed class FormationMember
    {
        public DatabaseID unit;
        public float right;
        public float forward;
        public float rotation;
        public string copyJson;
        public string statsJson;
        public string abilitiesJson;
        public string equipmentJson;
        [NonSerialized] internal UnitBlueprint StatsBlueprint;
        [NonSerialized] internal UnitBlueprint StatsSource;
        [NonSerialized] internal string ResolvedStatsJson;

        internal Vector3 LocalPosition => new Vector3(Finite(right) ? right : 0f, 0f, Finite(forward) ? forward : 0f);
        internal bool IsCopy => !string.IsNullOrEmpty(copyJson);
        internal bool EquipmentFullUnit => FormationEquipmentData.Get(this)?.fullUnit == true;

        internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        internal FormationMember Clone() => new FormationMember
        {
            unit = unit, right = right, forward = forward, rotation = rotation,
            copyJson = copyJson, statsJson = statsJson, abilitiesJson = abilitiesJson, equipmentJson = equipmentJson
        };
    }

    [Serializable]
    public sealed class UnitFormation
    {
        public int version = 1;
        public List<FormationMember> units = new List<FormationMember>();
        /// <summary>When set, the whole formation is placed shifted by placementRight/placementForward.</summary>
        public bool customPlacement;
        public float placementRight;
        public float placementForward;

        internal bool HasValues => units?.Count > 0;

        internal UnitFormation Clone() => new UnitFormation
        {
            units = (units ?? new List<FormationMember>()).Where(member => member != null).Select(member => member.Clone()).ToList(),
            customPlacement = customPlacement, placementRight = placementRight, placementForward = placementForward
        };
    }

    /// <summary>Equipment of one companion: a full unit recipe replaces the companion, otherwise only its weapons and props.</summary>
    [Serializable]
    public sealed class SerializedFormationEquipment
    {
        public bool fullUnit;
        public string recipe;
    }

    internal static class FormationEquipmentData
    {
        private sealed class Entry
        {
            internal string Json;
            internal SerializedFormationEquipment Data;
            internal RiderRecipe Recipe;
            internal UnitBlueprint Source, Copy;
        }

        private static readonly ConditionalWeakTable<FormationMember, Entry> Entries = new ConditionalWeakTable<FormationMember, Entry>();

        /// <summary>The parsed equipment is cached per member and re-read whenever equipmentJson changes.</summary>
        private static Entry For(FormationMember member)
        {
            if (member == null || string.IsNullOrEmpty(member.equipmentJson)) return null;
            if (Entries.TryGetValue(member, out Entry entry) && entry.Json == member.equipmentJson) return entry;
            Entries.Remove(member);
            entry = new Entry { Json = member.equipmentJson };
            try
            {
                entry.Data = JsonUtility.FromJson<SerializedFormationEquipment>(member.equipmentJson);
                if (!string.IsNullOrEmpty(entry.Data?.recipe)) entry.Recipe = new RiderRecipe(entry.Data.recipe);
            }
            catch (Exception error) { BetterTracingPlugin.LogPluginWarning("Could not read companion equipment: " + error.Message); }
            Entries.Add(member, entry);
            return entry;
        }

        internal static SerializedFormationEquipment Get(FormationMember member) => For(member)?.Data;

        internal static void Invalidate(FormationMember member)
        {
            if (member == null) return;
            Entries.Remove(member);
            member.StatsBlueprint = null;
            member.StatsSource = null;
            member.ResolvedStatsJson = null;
        }

        /// <summary>
        /// A full-unit recipe stands in for the source. An equipment-only recipe gives a private
        /// copy of the source that carries the recipe's weapons and props.
        /// </summary>
        internal static UnitBlueprint Apply(FormationMember member, UnitBlueprint source)
        {
            Entry entry = For(member);
            UnitBlueprint recipe = entry?.Recipe?.Resolve();
            if (recipe == null) return source;
            if (entry.Data.fullUnit || source == null) return recipe;
            if (entry.Source == source && entry.Copy != null) return entry.Copy;
            UnitBlueprint copy = UnitDefaultsData.Duplicate(source);
            UnitDefaultsData.ReplaceWeapons(copy, recipe);
            copy.m_props = (recipe.m_props ?? Array.Empty<GameObject>()).ToArray();
            UnitWeaponData.Copy(copy, recipe);
            entry.Source = source;
            return entry.Copy = copy;
        }
    }

    internal static class UnitFormationData
    {
        /// <summary>Extra top-level field of the saved unit JSON that holds the formation.</summary>
        internal const string JsonKey = "betterTracingFormation";
        private static readonly ConditionalWeakTable<UnitBlueprint, UnitFormation> Blueprints = new ConditionalWeakTable<UnitBlueprint, UnitFormation>();
        private static readonly ConditionalWeakTable<SerializedUnitBlueprint, UnitFormation> Serialized = new ConditionalWeakTable<SerializedUnitBlueprint, UnitFormation>();
        private static readonly ConditionalWeakTable<FormationMember, RiderRecipe> Copies = new ConditionalWeakTable<FormationMember, RiderRecipe>();

        internal static UnitFormation Get(UnitBlueprint unit) =>
            unit != null && Blueprints.TryGetValue(unit, out UnitFormation data) ? data : null;

        /// <summary>Stores a private clone; a formation without companions clears the entry.</summary>
        internal static void Set(UnitBlueprint unit, UnitFormation data)
        {
            if (unit == null) return;
            Blueprints.Remove(unit);
            if (data?.HasValues == true) Blueprints.Add(unit, data.Clone());
        }

        internal static void CaptureSerialized(UnitBlueprint unit, SerializedUnitBlueprint serialized)
        {
            if (serialized == null) return;
            Serialized.Remove(serialized);
            if (Get(unit) is UnitFormation data) Serialized.Add(serialized, data.Clone());
        }

        /// <summary>Splices the captured formation in before the final closing brace of the unit JSON.</summary>
        internal static void ExtendJson(object value, ref string json)
        {
            int end = json?.LastIndexOf('}') ?? -1;
            if (value is SerializedUnitBlueprint serialized && end >= 0 && Serialized.TryGetValue(serialized, out UnitFormation data))
                json = json.Substring(0, end).TrimEnd() + ",\n\"" + JsonKey + "\":" + JsonUtility.ToJson(data) + "\n}";
        }

        internal static void ReadJson(string json, object value)
        {
            if (!(value is SerializedUnitBlueprint serialized)) return;
            Serialized.Remove(serialized);
            try
            {
                string payload = string.IsNullOrEmpty(json) ? null : ExtractPayload(json, JsonKey);
                UnitFormation data = payload == null ? null : JsonUtility.FromJson<UnitFormation>(payload);
                if (data?.version == 1 && data.HasValues) Serialized.Add(serialized, data.Clone());
            }
            catch (Exception error) { BetterTracingPlugin.LogPluginWarning("Could not read formation: " + error.Message); }
        }

        internal static void RestoreSerialized(SerializedUnitBlueprint serialized, UnitBlueprint unit) =>
            Set(unit, serialized != null && Serialized.TryGetValue(serialized, out UnitFormation data) ? data : null);

        /// <summary>
        /// Returns the raw JSON value of a top-level key, or null when the object has no such key.
        /// Nested objects and strings are skipped, so a key of the same name deeper down never
        /// matches.
        /// </summary>
        internal static string ExtractPayload(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return null;
            int depth = 0;
            for (int index = 0; index < json.Length; index++)
            {
                char c = json[index];
                if (c == '{' || c == '[') depth++;
                else if (c == '}' || c == ']') depth--;
                else if (c == '"')
                {
                    int end = StringEnd(json, index);
                    if (end < 0) return null;
                    if (depth == 1 && end - index - 1 == key.Length && string.CompareOrdinal(json, index + 1, key, 0, key.Length) == 0)
                    {
                        int colon = Skip(json, end + 1);
                        if (colon < json.Length && json[colon] == ':')
                        {
                            int start = Skip(json, colon + 1);
                            int stop = ValueEnd(json, start);
                            return stop > start ? json.Substring(start, stop - start) : null;
                        }
                    }
                    index = end;
                }
            }
            return null;
        }

        private static int Skip(string json, int index)
        {
            while (index < json.Length && char.IsWhiteSpace(json[index])) index++;
            return index;
        }

        /// <summary>Index of the quote that closes the string opening at start, or -1.</summary>
        private static int StringEnd(string json, int start)
        {
            for (int index = start + 1; index < json.Length; index++)
            {
                if (json[index] == '\\') index++;
                else if (json[index] == '"') return index;
            }
            return -1;
        }

        private static int ValueEnd(string json, int start)
        {
            if (start >= json.Length) return start;
            if (json[start] == '"') return StringEnd(json, start) + 1;
            int depth = 0;
            for (int index = start; index < json.Length; index++)
            {
                char c = json[index];
                if (c == '"') { index = StringEnd(json, index); if (index < 0) return -1; }
                else if (c == '{' || c == '[') depth++;
                else if (c == '}' || c == ']') { if (depth == 0) return index; if (--depth == 0) return index + 1; }
                else if (c == ',' && depth == 0) return index;
            }
            return json.Length;
        }

        /// <summary>A member that is a private copy: its blueprint is serialized into copyJson.</summary>
        internal static FormationMember CreateCopy(UnitBlueprint source, DatabaseID unit)
        {
            FormationMember member = new FormationMember { unit = unit.m_ID != 0 ? unit : source?.Entity?.GUID ?? default };
            if (source != null) member.copyJson = RiderRecipe.Capture(source);
            return member;
        }

        /// <summary>The member's own blueprint before stats: its copy, or the saved unit by id.</summary>
        internal static UnitBlueprint ResolveSource(FormationMember member)
        {
            if (member == null) return null;
            if (!member.IsCopy) return DM.ContentDatabase.Instance()?.GetUnitBlueprint(member.unit);
            if (!Copies.TryGetValue(member, out RiderRecipe recipe) || recipe.Json != member.copyJson)
            {
                Copies.Remove(member);
                Copies.Add(member, recipe = new RiderRecipe(member.copyJson));
            }
            return recipe.Resolve();
        }

        internal static UnitBlueprint ResolveMember(FormationMember member)
        {
            UnitBlueprint source = FormationEquipmentData.Apply(member, ResolveSource(member));
            return source == null ? null : UnitFormationStats.Resolve(member, source);
        }

        /// <summary>
        /// True when adding unit under parent would lead back to parent: the unit is parent, or a
        /// companion or rider anywhere below it is.
        /// </summary>
        internal static bool WouldCreateCycle(UnitBlueprint unit, DatabaseID parent) =>
            Reaches(unit, parent, new HashSet<UnitBlueprint>());

        private static bool Reaches(UnitBlueprint unit, DatabaseID parent, HashSet<UnitBlueprint> visited)
        {
            if (unit == null || !visited.Add(unit)) return false;
            if (parent.m_ID != 0 && unit.Entity?.GUID == parent) return true;
            foreach (FormationMember member in Get(unit)?.units ?? new List<FormationMember>())
                if (member != null && (!member.IsCopy && member.unit == parent && parent.m_ID != 0 || Reaches(ResolveSource(member), parent, visited))) return true;
            foreach (UnitBlueprint rider in unit.UnitRiders ?? Array.Empty<UnitBlueprint>())
                if (Reaches(rider, parent, visited)) return true;
            return false;
        }
    }

    /// <summary>The spawned leader's record of its companions.</summary>
    internal sealed class FormationSpawnGroup : MonoBehaviour
    {
        public Unit Leader;
        public Quaternion TravelFacing = Quaternion.identity;
        public List<Unit> Members = new List<Unit>();
        public bool RemovalRequested;
    }

    internal sealed class FormationCompanion : MonoBehaviour
    {
        /// <summary>Offset from the leader in the group's travel frame, kept flat.</summary>
        public Vector3 LocalSlot;
        public FormationSpawnGroup TravelGroup;
        public Unit Owner;
    }

    internal static class UnitFormationMovement
    {
        /// <summary>Nested formations stack: a companion of a companion adds its own offset to its parent's slot.</summary>
        internal static Vector3 ComposeSlot(FormationMember member, Vector3 parentSlot)
        {
            Vector3 slot = parentSlot + (member?.LocalPosition ?? Vector3.zero);
            slot.y = 0f;
            return slot;
        }
    }

    /// <summary>
    /// Keeps a companion in its slot beside the leader while the leader travels, that is while the
    /// leader's target is still beyond the engage distance. Near the fight each unit acts on its
    /// own.
    /// </summary>
    internal sealed class FormationTravelController : MonoBehaviour
    {
        private const float EngageDistance = 12f;
        private const float SlotTolerance = 1f;
        private Unit _unit;
        private FormationCompanion _companion;

        internal void Initialize(Unit unit, FormationCompanion companion)
        {
            _unit = unit;
            _companion = companion;
        }

        private void LateUpdate()
        {
            Unit leader = _companion?.Owner;
            if (!BetterTracingPlugin.IsEnabled() || leader == null || leader.dead || leader.data?.mainRig == null ||
                !TracingGeometry.IsLocallyControlled(_unit) || _unit.api.IsPossessed || _unit.data.mainRig == null) return;
            Rigidbody target = leader.data.targetMainRig;
            if (target == null || (target.position - leader.data.mainRig.position).sqrMagnitude < EngageDistance * EngageDistance) return;
            Quaternion facing = _companion.TravelGroup != null ? _companion.TravelGroup.TravelFacing : leader.transform.rotation;
            Vector3 delta = leader.data.mainRig.position + facing * _companion.LocalSlot - _unit.data.mainRig.position;
            delta.y = 0f;
            if (delta.sqrMagnitude < SlotTolerance * SlotTolerance || !TracingGeometry.IsFinite(delta)) return;
            _unit.api.SetLookDirection(delta.normalized, true);
        }
    }

    /// <summary>Defaults of a blueprint that travel with its private copies.</summary>
    internal static class UnitDefaultsData
    {
        private static readonly ConditionalWeakTable<UnitBlueprint, SerializedUnitDefaults> Defaults = new ConditionalWeakTable<UnitBlueprint, SerializedUnitDefaults>();
        private static readonly System.Reflection.FieldInfo Riders = HarmonyLib.AccessTools.Field(typeof(UnitBlueprint), "Riders");

        /// <summary>The copy keeps the source's vanilla defaults and riders.</summary>
        internal static void Inherit(UnitBlueprint copy, UnitBlueprint source)
        {
            if (copy == null || source == null) return;
            Defaults.Remove(copy);
            if (Defaults.TryGetValue(source, out SerializedUnitDefaults defaults)) Defaults.Add(copy, defaults);
            Riders?.SetValue(copy, source.UnitRiders?.ToArray());
        }

        internal static void ReplaceWeapons(UnitBlueprint target, UnitBlueprint source)
        {
            target.RightWeapon = source.RightWeapon;
            target.LeftWeapon = source.LeftWeapon;
            target.rightProjectile = source.rightProjectile;
            target.leftProjectile = source.leftProjectile;
            target.fistRef = source.fistRef;
        }

        /// <summary>A deep copy through the serializer, so colour arrays are never shared.</summary>
        internal static PropItemData ClonePropData(PropItemData data) =>
            data == null ? null : JsonUtility.FromJson<PropItemData>(JsonUtility.ToJson(data));

        /// <summary>A hidden private copy that carries every setting this mod keeps for the source.</summary>
        internal static UnitBlueprint Duplicate(UnitBlueprint source)
        {
            UnitBlueprint copy = UnityEngine.Object.Instantiate(source);
            copy.name = source.name;
            copy.hideFlags = HideFlags.HideAndDontSave;
            Inherit(copy, source);
            UnitFormationData.Set(copy, UnitFormationData.Get(source));
            UnitWeaponData.Copy(copy, source);
            UnitAbilityData.Copy(copy, source);
            FleeDistanceData.Copy(copy, source);
            UnitBehaviourData.Copy(copy, source);
            UnitBaseData.Copy(copy, source);
            UnitRiderData.Copy(copy, source);
            SpawnerAbilityData.Copy(copy, source);
            return copy;
        }
    }
}
