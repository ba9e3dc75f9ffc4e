/*
 * Card stats are carried through the save format of unit blueprints. When a blueprint is
 * serialized, its stats are copied into a weak table keyed by the serialized data. When
 * JsonUtility turns that data into JSON, a versioned field holding the numbers is appended. When
 * JSON is read back, the field is parsed into the table for the new data object. Deserialization
 * then applies the stored values to the rebuilt blueprint. Capture must happen before Write, and
 * Read before Restore.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Newtonsoft.Json.Linq;
using UnityEngine;

internal static class ArenaCardStatsSave
{
    private const string Field = "melneRenCardStats";

    /// <summary>
    /// The weak table does not keep its keys alive, so an entry disappears once its serialized data
    /// is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<object, ArenaCardStats.Values> serialized = new();

    /// <summary>
    /// If two data objects share the same m_movementTypes instance, they share one entry.
    /// </summary>
    private static object Key(SerializedUnitBlueprint data) => data.m_movementTypes ?? (object)data;

    internal static void Capture(UnitBlueprint bp, SerializedUnitBlueprint data)
    {
        if (data == null || !ArenaCardStats.Applies(bp)) return;
        Put(data, ArenaCardStats.Copy(bp));
    }

    private static void Put(SerializedUnitBlueprint data, ArenaCardStats.Values values)
    {
        object key = Key(data);
        // ConditionalWeakTable.Add throws on a duplicate key, so the old entry is removed first.
        // Storing a copy keeps later edits to values out of the table.
        serialized.Remove(key);
        serialized.Add(key, values.Copy());
    }

    internal static void Write(object obj, ref string json)
    {
        // For any other object, for data without an entry, or when there are no numbers, the JSON
        // is left untouched.
        if (!(obj is SerializedUnitBlueprint data) ||
            !serialized.TryGetValue(Key(data), out var values) || values.Numbers.Count == 0)
        {
            return;
        }
        var root = JObject.Parse(json);
        var numbers = new JObject();
        foreach (var number in values.Numbers)
        {
            // Keys are enum names, so a Damage stat writes "Damage": its value.
            numbers[number.Key.ToString()] = number.Value;
        }
        root[Field] = new JObject { ["version"] = 1, ["numbers"] = numbers };
        // The JSON is reparsed and rewritten without formatting, so pretty printing requested from
        // ToJson is lost.
        json = root.ToString(Newtonsoft.Json.Formatting.None);
    }

    internal static void Read(string json, object obj)
    {
        if (!(obj is SerializedUnitBlueprint data) || string.IsNullOrEmpty(json) ||
            json.IndexOf("\"" + Field + "\"", StringComparison.Ordinal) < 0)
        {
            return;
        }

        try
        {
            var root = JObject.Parse(json);
            var saved = root[Field];
            // If the version is unknown or numbers is missing, the whole field is ignored.
            if (saved?["version"]?.Value<int>() != 1 || !(saved["numbers"] is JObject numbers)) return;

            var values = new ArenaCardStats.Values();
            foreach (var entry in numbers.Properties())
            {
                // Enum.TryParse also accepts numeric strings such as "7", so IsDefined rejects
                // values outside the enum. Only numeric JSON tokens are accepted.
                if (Enum.TryParse<ArenaCardStat>(entry.Name, false, out ArenaCardStat stat) &&
                    Enum.IsDefined(typeof(ArenaCardStat), stat) &&
                    (entry.Value.Type == JTokenType.Float || entry.Value.Type == JTokenType.Integer))
                {
                    // Normalize here as well: version 1 still isolates corrupt values instead of
                    // rejecting a card save that contains one bad number.
                    try { values.Numbers[stat] = ArenaCardStats.Normalize(stat, entry.Value.Value<float>()); }
                    catch (ArgumentException) { }
                }
            }
            // Read values replace any entry captured for the same key. An empty numbers object
            // still stores empty values.
            Put(data, values);
        }
        catch (Newtonsoft.Json.JsonException) { }
        catch (FormatException) { }
        catch (OverflowException) { }
        catch (ArgumentException) { }
    }

    internal static void Restore(SerializedUnitBlueprint data, UnitBlueprint bp)
    {
        // A blueprint with no stored entry keeps its current stats.
        if (data != null && bp && serialized.TryGetValue(Key(data), out var values))
        {
            ArenaCardStats.Set(bp, values);
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SerializedUnit))]
internal static class ArenaCardStatsSerializePatch
{
    /// <summary>
    /// Running last lets capture see the result after other postfixes have changed it.
    /// </summary>
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Postfix(UnitBlueprint __instance, SerializedUnitBlueprint __result)
    {
        ArenaCardStatsSave.Capture(__instance, __result);
    }
}

[HarmonyLib.HarmonyPatch(typeof(JsonUtility), nameof(JsonUtility.ToJson), typeof(object), typeof(bool))]
internal static class ArenaCardStatsJsonWritePatch
{
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Postfix(object obj, ref string __result) { ArenaCardStatsSave.Write(obj, ref __result); }
}

[HarmonyLib.HarmonyPatch(typeof(JsonUtility), nameof(JsonUtility.FromJson), typeof(string), typeof(Type))]
internal static class ArenaCardStatsJsonReadPatch
{
    /// <summary>
    /// __result is the object FromJson created, so it becomes the key for the parsed values.
    /// </summary>
    private static void Postfix(string json, object __result) { ArenaCardStatsSave.Read(json, __result); }
}

[HarmonyLib.HarmonyPatch(typeof(UnitBlueprint), "DeserializedUnit",
    typeof(SerializedUnitBlueprint), typeof(DM.AssetLoader), typeof(DM.LandfallContentDatabase))]
internal static class ArenaCardStatsDeserializePatch
{
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Postfix(SerializedUnitBlueprint data, UnitBlueprint __result)
    {
        // Running last applies card stats after other postfixes have finished building the
        // blueprint.
        ArenaCardStatsSave.Restore(data, __result);
    }
}

// Copy the card stats onto the blueprint after its normal values are copied.
[HarmonyLib.HarmonyPatch(typeof(UnitBlueprint), "SetValues", typeof(UnitBlueprint))]
internal static class ArenaCardStatsCopyPatch
{
    private static void Postfix(UnitBlueprint __instance, UnitBlueprint blueprint)
    {
        ArenaCardStats.Copy(blueprint, __instance);
    }
}
