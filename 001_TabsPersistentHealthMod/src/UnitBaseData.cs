/*
 * Keeps base settings attached to unit blueprints, unit editor sessions and serialized blueprints
 * through weak tables, and moves them between these stages. The editor gets a cloned working copy
 * on load, writes changes back into that same object on save, and commits it to a blueprint
 * through Set. Set accepts only version 1 data that has values and matches the blueprint's base.
 * For saving, CaptureSerialized stores a copy against the serialized blueprint, and ExtendJson
 * appends it as an extra JSON property. ReadJson and RestoreSerialized reverse this on load, and
 * RestoreFileJson recovers settings straight from a file's JSON.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitBaseData
    {
        /// <summary>
        /// Property name used for the settings inside a blueprint's JSON.
        /// </summary>
        internal const string JsonKey = "betterTracingBase";
        private static readonly ConditionalWeakTable<UnitBlueprint, UnitBaseSettings> Blueprints = new ConditionalWeakTable<UnitBlueprint, UnitBaseSettings>();
        private static readonly ConditionalWeakTable<UnitEditorManager, UnitBaseSettings> Editors = new ConditionalWeakTable<UnitEditorManager, UnitBaseSettings>();
        private static readonly ConditionalWeakTable<SerializedUnitBlueprint, UnitBaseSettings> Serialized = new ConditionalWeakTable<SerializedUnitBlueprint, UnitBaseSettings>();
        /// <summary>
        /// Per-thread fallback for ExtendJson when the object being written is not the one captured
        /// but carries the same id. It is used once and then cleared.
        /// </summary>
        [ThreadStatic]
        private static UnitBaseSettings s_snapshot;
        [ThreadStatic]
        private static DatabaseID s_snapshotId;
        internal static UnitBaseSettings Get(UnitBlueprint unit) =>
            unit != null && Blueprints.TryGetValue(unit, out UnitBaseSettings data) ? data : null;
        internal static UnitBaseSettings ForEditor(UnitEditorManager manager) =>
            Editors.GetValue(manager, _ => new UnitBaseSettings());
        internal static void Set(UnitBlueprint unit, UnitBaseSettings data)
        {
            if (unit == null)
                return;
            // Any previous entry is dropped first, so data that fails the checks below clears the
            // blueprint's settings.
            Blueprints.Remove(unit);
            // Stored as a clone, so later edits to data do not reach the blueprint.
            var clone = data != null && data.version == 1 ? data.Clone() : null;
            if (clone?.HasValues == true && clone.Matches(UnitRiderCatalog.Id(unit.UnitBase)))
                Blueprints.Add(unit, clone);
        }
        internal static void Copy(UnitBlueprint unit, UnitBlueprint source) => Set(unit, Get(source));
        internal static void LoadEditor(UnitEditorManager manager, UnitBlueprint unit)
        {
            Editors.Remove(manager);
            // The editor works on a clone, and a blueprint without settings gives it an empty one.
            Editors.Add(manager, Get(unit)?.Clone() ?? new UnitBaseSettings());
        }
        internal static void ClearEditor(UnitEditorManager manager) => Editors.Remove(manager);
        internal static void SaveEditor(UnitEditorManager manager, UnitBaseSettings data)
        {
            // Fields are copied into the existing editor object rather than replacing it, so code
            // holding the ForEditor instance sees the change. Cloning first keeps the saved data
            // independent of the caller.
            UnitBaseSettings settings = ForEditor(manager);
            UnitBaseSettings source = data.Clone();
            settings.baseMod = source.baseMod;
            settings.baseId = source.baseId;
            settings.values = source.values;
            settings.colors = source.colors;
        }
        internal static void EditorBlueprint(UnitEditorManager manager, UnitBlueprint unit) => Set(unit, ForEditor(manager));
        internal static void CaptureSerialized(UnitBlueprint unit, SerializedUnitBlueprint serialized)
        {
            // Cleared first, so a null or empty capture leaves no snapshot for the next write on
            // this thread.
            s_snapshot = null;
            if (serialized == null)
                return;
            Serialized.Remove(serialized);
            UnitBaseSettings source = Get(unit)?.Clone();
            if (source?.HasValues != true)
                return;
            Serialized.Add(serialized, source);
            s_snapshot = source;
            s_snapshotId = serialized.m_id;
        }
        internal static void ExtendJson(object value, ref string json)
        {
            if (!(value is SerializedUnitBlueprint serialized) || string.IsNullOrEmpty(json))
                return;
            UnitBaseSettings data = Serialized.TryGetValue(serialized, out UnitBaseSettings current) ? current
                : serialized.m_id == s_snapshotId ? s_snapshot : null;
            s_snapshot = null;
            // The property is inserted before the last closing brace; e.g. {"a":1} becomes
            // {"a":1,\n"betterTracingBase":{…}\n}.
            int end = json.LastIndexOf('}');
            if (data?.HasValues == true && end >= 0)
            {
                // TrimEnd with an empty array removes trailing whitespace before the comma is
                // added.
                json = json.Substring(0, end).TrimEnd(Array.Empty<char>()) +
                    ",\n\"" + JsonKey + "\":" + JsonUtility.ToJson(SerializedUnitBaseSettings.From(data)) + "\n}";
            }
        }
        internal static void ReadJson(string json, object value)
        {
            if (!(value is SerializedUnitBlueprint serialized))
                return;
            // Removed before parsing, so an entry from an earlier read never survives a failed or
            // empty one.
            Serialized.Remove(serialized);
            try
            {
                string payload = string.IsNullOrEmpty(json) ? null : UnitFormationData.ExtractPayload(json, JsonKey);
                SerializedUnitBaseSettings saved = payload == null ? null : JsonUtility.FromJson<SerializedUnitBaseSettings>(payload);
                UnitBaseSettings data = saved != null && saved.version == 1 ? saved.Restore() : null;
                if (data?.HasValues == true)
                    Serialized.Add(serialized, data);
            }
            catch (Exception error) { BetterTracingPlugin.LogPluginWarning("Could not read base settings: " + error.Message); }
        }
        internal static void RestoreSerialized(SerializedUnitBlueprint serialized, UnitBlueprint unit) =>
            Set(unit, serialized != null && Serialized.TryGetValue(serialized, out UnitBaseSettings data) ? data : null);
        internal static void RestoreFileJson(UnitBlueprint unit, string json)
        {
            // Runs only for a blueprint that has an entity and no settings yet, with JSON that
            // contains the key.
            if (unit?.Entity == null || Get(unit) != null || string.IsNullOrEmpty(json) || UnitFormationData.ExtractPayload(json, JsonKey) == null)
                return;
            SerializedUnitBlueprint serialized = JsonUtility.FromJson<SerializedUnitBlueprint>(json);
            // The parsed id must equal the entity GUID, so settings from another unit's file are
            // not attached.
            if (serialized == null || serialized.m_id != unit.Entity.GUID)
                return;
            ReadJson(json, serialized);
            RestoreSerialized(serialized, unit);
        }
    }
    internal static class UnitBaseNames
    {
        private static readonly System.Collections.Generic.Dictionary<int, string> Native = new System.Collections.Generic.Dictionary<int, string>
        {
            [1760500345] = "Wobbler", [1288909650] = "Stiffy", [725035827] = "Halfling", [918509837] = "Ice Giant", [176831998] = "Minotaur", [162532997] = "Raptor", [991825326] = "Mammoth", [788570706] = "Wheelbarrow", [1245265591] = "Catapult", [2083794883] = "Ballista", [1507954364] = "Viking Boat", [1169567938] = "Dragon", [528370632] = "Hwacha", [1146934227] = "Horse", [544876659] = "Da Vinci Tank", [1932460658] = "Cannon", [1349624021] = "Spookypult", [759660666] = "Pinto Horse", [1685488572] = "Chariot", [1620026876] = "Tank", [1730302404] = "Elephant", [990538750] = "Torso", [1637012903] = "Raptor With Rider", [1186801386] = "Safe", [564713707] = "Broom", [1116741324] = "Upper Body", [802005042] = "Bomb Cannon", [1312544021] = "Large Horse", [1679270532] = "Gatling Gun", [1819508313] = "Blackbeard", [1377707370] = "Clam", [4885829] = "Snake", [1351590445] = "Crow", [2022032815] = "Vampire Bat", [1697585541] = "Chariot Horse", [1417331733] = "Demon", [301361418] = "Time Ninja"
        };
        internal static string For(GameObject asset)
        {
            Landfall.TABS.DatabaseID id = UnitRiderCatalog.Id(asset);
            // Built-in bases (mod id -1) found in the table use its fixed name. Any other base
            // uses the title-cased display name of the asset.
            return id.m_modID == -1 && Native.TryGetValue(id.m_ID, out string name) ? name : System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(UnitRiderCatalog.DisplayName(asset?.name).Trim());
        }
    }
    internal sealed class UnitBaseTemplateMarker : MonoBehaviour { }
    internal sealed class UnitBaseEffectValues : MonoBehaviour
    {
        public string[] keys;
        public float[] numbers;
        public GameObject original;
        private void OnEnable()
        {
            // Requires the source object, plus keys and numbers arrays of equal length that are
            // read as pairs by index.
            if (original == null || keys == null || numbers?.Length != keys.Length)
                return;
            UnitBaseSettings data = new UnitBaseSettings
            {
                values = keys.Select((key, index) => new WeaponSettingValue { key = key, number = numbers[index] }).ToList()
            };
            (GetComponent<UnitBaseRuntimeState>() ?? gameObject.AddComponent<UnitBaseRuntimeState>()).Apply(data, original);
        }
    }
}
