/*
 * Connects the settings stores to the game's save and load path for units. When a unit is
 * serialized, each store records its value against the SerializedUnitBlueprint object. When
 * JsonUtility writes that object, each value is appended as an extra top-level key. When
 * JsonUtility reads unit JSON, each key's payload is parsed and held against the new serialized
 * object, and DeserializedUnit then copies it onto the resulting blueprint. Further patches move
 * editor state in and out of the creator on load, clear and GetBlueprint, and a scan after local
 * content loading restores settings for custom units from their file text.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// A settings store with no save members of its own (abilities with the spawner's keys, riders,
    /// behaviour profiles in their serialized form, the creator's extra stats): its value rides the unit JSON under its key.
    /// </summary>
    internal sealed class UnitJsonKey
    {
        /// <summary>
        /// Stats is also listed in Keys, so it goes through capture, write, read and restore with
        /// the others; the separate field lets it be reached directly.
        /// </summary>
        internal static readonly UnitJsonKey Stats = new UnitJsonKey(StandaloneUnitData.JsonKey, typeof(StandaloneUnitData.SerializedStandaloneStats), StandaloneUnitData.Capture, StandaloneUnitData.Restore);
        internal static readonly UnitJsonKey[] Keys =
        {
            new UnitJsonKey("betterTracingAbilities", typeof(UnitAbilitySettings), UnitAbilityData.Get, (unit, value) => UnitAbilityData.Set(unit, (UnitAbilitySettings)value)),
            new UnitJsonKey("betterTracingRiders", typeof(UnitRiderSettings), unit => UnitRiderData.Get(unit)?.slots?.Length > 0 ? UnitRiderData.Get(unit) : null, (unit, value) => UnitRiderData.Set(unit, (UnitRiderSettings)value)),
            new UnitJsonKey("betterTracingBehaviour", typeof(SerializedUnitBehaviour), unit => UnitBehaviourData.Get(unit) is UnitBehaviourSettings data ? SerializedUnitBehaviour.From(data) : null, (unit, value) => UnitBehaviourData.Set(unit, ((SerializedUnitBehaviour)value).Restore())),
            Stats,
        };
        /// <summary>
        /// This weak table, keyed by the serialized object, links capture, JSON write, JSON read
        /// and restore for a single save or load.
        /// </summary>
        private readonly ConditionalWeakTable<SerializedUnitBlueprint, object> serialized = new ConditionalWeakTable<SerializedUnitBlueprint, object>();
        private readonly string name;
        private readonly Type type;
        private readonly Func<UnitBlueprint, object> get;
        private readonly Action<UnitBlueprint, object> set;

        private UnitJsonKey(string name, Type type, Func<UnitBlueprint, object> get, Action<UnitBlueprint, object> set)
        {
            this.name = name;
            this.type = type;
            this.get = get;
            this.set = set;
        }

        internal bool Has(SerializedUnitBlueprint data) => data != null && serialized.TryGetValue(data, out _);

        internal void Capture(UnitBlueprint unit, SerializedUnitBlueprint data)
        {
            if (data == null) return;
            // Removing first makes each capture replace the previous one. A null value leaves no
            // entry, so Extend then writes nothing for this key.
            serialized.Remove(data);
            if (unit != null && get(unit) is object value) serialized.Add(data, value);
        }

        internal void Extend(object value, ref string json)
        {
            // The value is spliced in before the last closing brace. For example, {"a":1} with key
            // k becomes {"a":1, then a newline, "k": followed by the value's JSON, a newline and
            // the closing brace. JSON with no closing brace, or an object with no captured value,
            // is left unchanged.
            int end = json?.LastIndexOf('}') ?? -1;
            if (value is SerializedUnitBlueprint data && end >= 0 && serialized.TryGetValue(data, out object settings))
                json = json.Substring(0, end).TrimEnd() + ",\n\"" + name + "\":" + JsonUtility.ToJson(settings) + "\n}";
        }

        internal void Read(string json, SerializedUnitBlueprint data)
        {
            // The old entry is cleared first, so JSON without this key leaves nothing to restore
            // and the unit loads with native values. A payload that fails to parse is logged and
            // also leaves no entry.
            serialized.Remove(data);
            string payload = UnitFormationData.ExtractPayload(json, name);
            if (payload == null) return;
            try { serialized.Add(data, JsonUtility.FromJson(payload, type)); }
            catch (Exception error) { BetterTracingPlugin.LogPluginWarning("Could not read " + name + ": " + error.Message); }
        }

        internal void Restore(SerializedUnitBlueprint data, UnitBlueprint unit)
        {
            if (data != null && unit != null && serialized.TryGetValue(data, out object value)) set(unit, value);
        }
    }

    /// <summary>
    /// The creator's formation and behaviour profiles (it has no page of its own for them): a draft blueprint
    /// filled from the loaded unit, written to the blueprint the creator saves.
    /// </summary>
    internal static class UnitEditorDraft
    {
        private static readonly ConditionalWeakTable<UnitEditorManager, UnitBlueprint> Drafts = new ConditionalWeakTable<UnitEditorManager, UnitBlueprint>();

        /// <summary>
        /// One draft blueprint is created per editor manager on first use; the weak key releases it
        /// along with the manager.
        /// </summary>
        internal static UnitBlueprint ForEditor(UnitEditorManager manager) => Drafts.GetValue(manager, _ => ScriptableObject.CreateInstance<UnitBlueprint>());

        internal static void Load(UnitEditorManager manager, UnitBlueprint unit) => Copy(ForEditor(manager), unit);

        internal static void Copy(UnitBlueprint unit, UnitBlueprint source)
        {
            // The first argument is the target: formation settings are set from the source, then
            // behaviour settings are copied.
            UnitFormationData.Set(unit, UnitFormationData.Get(source));
            UnitBehaviourData.Copy(unit, source);
        }
    }

    /// <summary>
    /// Joins the settings stores to the game's unit save and load points. Each store keeps its own
    /// top-level key in the unit JSON; a unit saved without a key loads with native values.
    /// </summary>
    [HarmonyPatch(typeof(UnitBlueprint), "SerializedUnit")]
    internal static class UnitSettingsSerializePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitBlueprint __instance, SerializedUnitBlueprint __result)
        {
            // Every store records its value against the same serialized object, so the JSON write
            // that follows can find each value.
            FleeDistanceData.CaptureSerialized(__instance, __result);
            UnitBaseData.CaptureSerialized(__instance, __result);
            UnitWeaponData.CaptureSerialized(__instance, __result);
            UnitFormationData.CaptureSerialized(__instance, __result);
            foreach (UnitJsonKey key in UnitJsonKey.Keys) key.Capture(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(JsonUtility), "ToJson", typeof(object), typeof(bool))]
    internal static class UnitSettingsJsonWritePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(object obj, ref string __result)
        {
            // This runs for every ToJson call with these parameters. UnitJsonKey.Extend acts only
            // on a SerializedUnitBlueprint that has a captured value.
            FleeDistanceData.ExtendJson(obj, ref __result);
            UnitBaseData.ExtendJson(obj, ref __result);
            UnitWeaponData.ExtendJson(obj, ref __result);
            UnitFormationData.ExtendJson(obj, ref __result);
            foreach (UnitJsonKey key in UnitJsonKey.Keys) key.Extend(obj, ref __result);
        }
    }

    [HarmonyPatch(typeof(JsonUtility), "FromJson", typeof(string), typeof(Type))]
    internal static class UnitSettingsJsonReadPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(string json, object __result)
        {
            // Only unit blueprints are handled; every other result type returns at once.
            if (!(__result is SerializedUnitBlueprint)) return;
            FleeDistanceData.ReadJson(json, __result);
            UnitBaseData.ReadJson(json, __result);
            UnitWeaponData.ReadJson(json, __result);
            UnitFormationData.ReadJson(json, __result);
            foreach (UnitJsonKey key in UnitJsonKey.Keys) key.Read(json, (SerializedUnitBlueprint)__result);
        }
    }

    [HarmonyPatch(typeof(UnitBlueprint), "DeserializedUnit", typeof(SerializedUnitBlueprint), typeof(AssetLoader), typeof(LandfallContentDatabase))]
    internal static class UnitSettingsDeserializePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(SerializedUnitBlueprint data, UnitBlueprint __result)
        {
            // The data object is the one the read patch stored values against, which links the
            // JSON text to the new blueprint.
            FleeDistanceData.RestoreSerialized(data, __result);
            UnitBaseData.RestoreSerialized(data, __result);
            UnitWeaponData.RestoreSerialized(data, __result);
            UnitFormationData.RestoreSerialized(data, __result);
            foreach (UnitJsonKey key in UnitJsonKey.Keys) key.Restore(data, __result);
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "LoadUnit", typeof(UnitBlueprint))]
    internal static class UnitSettingsEditorLoadPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitEditorManager __instance, UnitBlueprint blueprint)
        {
            FleeDistanceData.LoadEditor(__instance, blueprint);
            UnitBaseData.LoadEditor(__instance, blueprint);
            UnitWeaponData.LoadEditor(__instance, blueprint);
            // The draft is filled from the loaded blueprint's formation and behaviour settings.
            UnitEditorDraft.Load(__instance, blueprint);
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "ClearUnit")]
    internal static class UnitSettingsEditorClearPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitEditorManager __instance)
        {
            FleeDistanceData.ClearEditor(__instance);
            UnitBaseData.ClearEditor(__instance);
            UnitWeaponData.ClearEditor(__instance);
            // ClearUnit passes null as the source, so the draft is reloaded with nothing.
            UnitEditorDraft.Load(__instance, null);
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "GetBlueprint")]
    internal static class UnitSettingsEditorBlueprintPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitEditorManager __instance, UnitBlueprint __result)
        {
            // Each store writes its editor state onto the blueprint the creator produces, and then
            // the draft is copied onto it, with the result as the target.
            if (__result == null) return;
            FleeDistanceData.EditorBlueprint(__instance, __result);
            UnitBaseData.EditorBlueprint(__instance, __result);
            UnitWeaponData.EditorBlueprint(__instance, __result);
            UnitEditorDraft.Copy(__result, UnitEditorDraft.ForEditor(__instance));
        }
    }

    /// <summary>A spawned unit wears its body settings: the colour regions and the body's effect values.</summary>
    [HarmonyPatch]
    internal static class UnitBaseSpawnPatch
    {
        /// <summary>
        /// Picks the one Spawn overload that has a by-ref Unit parameter. Single throws if no
        /// overload or more than one matches.
        /// </summary>
        private static MethodBase TargetMethod() => AccessTools.GetDeclaredMethods(typeof(UnitBlueprint)).Single(method =>
            method.Name == "Spawn" && method.GetParameters().Any(parameter => parameter.ParameterType == typeof(Unit).MakeByRefType()));

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitBlueprint __instance, Unit unitToSpawn)
        {
            UnitBaseSettings data = UnitBaseData.Get(__instance);
            // A blueprint without body settings spawns unchanged.
            if (unitToSpawn == null || data == null) return;
            (unitToSpawn.GetComponent<UnitBaseColors>() ?? unitToSpawn.gameObject.AddComponent<UnitBaseColors>()).Apply(__instance.UnitBase, data, unitToSpawn.Team);
            // Colour regions are always applied, while the runtime state is added only when there
            // are body values; existing components are reused in both cases.
            if (data.values.Count > 0)
                (unitToSpawn.GetComponent<UnitBaseRuntimeState>() ?? unitToSpawn.gameObject.AddComponent<UnitBaseRuntimeState>()).Apply(data, __instance.UnitBase);
        }
    }

    /// <summary>A custom unit that came from its file without settings reads them from the file text.</summary>
    [HarmonyPatch(typeof(LocalCustomContentLoader), "SearchForLocalCustomContent")]
    internal static class UnitSettingsFilePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix()
        {
            foreach (UnitBlueprint unit in ContentDatabase.Instance().UserContentDatabase.GetUnitBlueprints())
            {
                // Units that are not custom, or whose file is missing, are skipped. Here only the
                // flee distance, body and weapon stores are restored from the raw file text.
                if (unit == null || !unit.IsCustomUnit || !File.Exists(unit.FilePath)) continue;
                string json = File.ReadAllText(unit.FilePath);
                FleeDistanceData.RestoreFileJson(unit, json);
                UnitBaseData.RestoreFileJson(unit, json);
                UnitWeaponData.RestoreFileJson(unit, json);
            }
        }
    }
}
