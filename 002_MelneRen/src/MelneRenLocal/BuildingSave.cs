/*
 * Carries a building's decay settings through blueprint save and load. When a blueprint is
 * serialized, Capture files its movement in a weak table keyed by the serialized object's
 * m_movementTypes array. When JsonUtility.ToJson later writes that object, SaveJson adds the
 * settings as an extra JSON field. On FromJson, LoadJson reads the field back and files it under
 * the new object's array. After DeserializedUnit, Restore applies it to the rebuilt blueprint. The
 * array reference is what ties these separate calls to the same object.
 */
namespace MelneRenLocal {
using HarmonyLib;
using Landfall.TABS;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DM;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

internal static class BuildingSave {
  internal const string Field = "arenaLocalBuildingDecay";
  private sealed class Saved { internal BuildingMovement Movement; }
  /// <summary>
  /// Keyed by array reference, so entries disappear once the array is collected; objects that share
  /// one array also share one entry.
  /// </summary>
  private static readonly ConditionalWeakTable<string[], Saved> states
    = new ConditionalWeakTable<string[], Saved>();

  internal static void Capture(UnitBlueprint blueprint, SerializedUnitBlueprint data) {
    if (data?.m_movementTypes == null
        || !BuildingKinds.TryMovement(blueprint, out var movement)) return;
    Put(data, movement);
  }

  private static void Put(SerializedUnitBlueprint data, BuildingMovement movement) {
    if (data?.m_movementTypes == null) return;
    // Remove comes first because ConditionalWeakTable.Add throws on an existing key, so the latest
    // value wins.
    states.Remove(data.m_movementTypes);
    states.Add(data.m_movementTypes,
      new Saved { Movement = movement.Normalized() });
  }

  /// <summary>
  /// Adds or replaces the field and returns compact JSON, which drops any pretty-print formatting
  /// requested from ToJson.
  /// </summary>
  internal static string Write(string json, BuildingMovement movement) {
    JObject root = JObject.Parse(json);
    movement = movement.Normalized();
    root[Field] = new JObject {
      { "mode", movement.DecayKind },
      { "perSecond", movement.DecayPerSecond }
    };
    return root.ToString(Formatting.None);
  }

  internal static bool Read(string json, out BuildingMovement movement) {
    movement = default(BuildingMovement);
    // An ordinal substring test skips parsing for JSON that lacks the field; a match inside some
    // other string still fails the JObject type check below.
    if (string.IsNullOrEmpty(json) || json.IndexOf("\"" + Field + "\"", System.StringComparison.Ordinal)
        < 0) return false;
    try {
      if (!(JObject.Parse(json)[Field] is JObject data)) return false;
      // A missing mode or perSecond becomes 0 before Normalized runs.
      int kind = (int?)data["mode"] ?? 0;
      float per = (float?)data["perSecond"] ?? 0f;
      movement = new BuildingMovement { DecayKind = kind, DecayPerSecond = per }
        .Normalized();
      return true;
    } catch (JsonException) {
      return false;
    } catch (FormatException) {
      return false;
    } catch (OverflowException) {
      return false;
    } catch (ArgumentException) {
      return false;
    }
  }

  internal static void SaveJson(object obj, ref string json) {
    if (!(obj is SerializedUnitBlueprint data) || data.m_movementTypes == null
        || !states.TryGetValue(data.m_movementTypes, out var saved)) return;
    json = Write(json, saved.Movement);
  }

  internal static void LoadJson(string json, object obj) {
    if (obj is SerializedUnitBlueprint data && Read(json, out var movement))
      Put(data, movement);
  }

  internal static void Restore(SerializedUnitBlueprint data, UnitBlueprint blueprint) {
    if (data?.m_movementTypes != null
        && states.TryGetValue(data.m_movementTypes, out var saved))
      BuildingKinds.SetMovement(blueprint, saved.Movement);
  }
}

[HarmonyPatch(typeof(UnitBlueprint), "SerializedUnit")]
internal static class BuildingSerializePatch {
  /// <summary>
  /// Priority.Last makes this postfix run after other postfixes on the same method.
  /// </summary>
  [HarmonyPriority(Priority.Last)]
  private static void Postfix(UnitBlueprint __instance, SerializedUnitBlueprint __result)
    => BuildingSave.Capture(__instance, __result);
}

[HarmonyPatch(typeof(JsonUtility), "ToJson", new System.Type[] { typeof(object), typeof(bool) })]
internal static class BuildingJsonSavePatch {
  [HarmonyPriority(Priority.Last)]
  private static void Postfix(object obj, ref string __result)
    => BuildingSave.SaveJson(obj, ref __result);
}

[HarmonyPatch(typeof(JsonUtility), "FromJson", new System.Type[] { typeof(System.String), typeof(System.Type) })]
internal static class BuildingJsonLoadPatch {
  private static void Postfix(string json, object __result)
    => BuildingSave.LoadJson(json, __result);
}

[HarmonyPatch(typeof(UnitBlueprint), "DeserializedUnit",
  new Type[] { typeof(SerializedUnitBlueprint), typeof(AssetLoader),
    typeof(LandfallContentDatabase) })]
internal static class BuildingDeserializePatch {
  [HarmonyPriority(Priority.Last)]
  private static void Postfix(SerializedUnitBlueprint data, UnitBlueprint __result)
    => BuildingSave.Restore(data, __result);
}
}
