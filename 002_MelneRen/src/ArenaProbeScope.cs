/*
 * Memoizes five placement lookups per unit blueprint, but only while a scope opened by Begin is
 * active. Each lookup keeps a single entry, the last blueprint and its result, and it answers only
 * for that same blueprint reference. Outside a scope every call recomputes and nothing is stored.
 * Begin and End both clear all entries, so no result outlives its scope.
 */
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

internal static class ArenaProbeScope {

  static bool active;

  /// <summary>
  /// A single-entry cache: storing a different blueprint overwrites the previous one, and lookups
  /// match by reference, not by equality.
  /// </summary>
  struct Memo<T> {
    UnitBlueprint key;
    T value;
    bool set;
    internal bool TryGet(UnitBlueprint blueprint, out T result) {
      result = value;
      // Misses whenever no scope is active, even if a value is held.
      return active && set && ReferenceEquals(key, blueprint);
    }
    internal T Store(UnitBlueprint blueprint, T result) {
      if (active) {
        key = blueprint;
        value = result;
        set = true;
      }
      return result;
    }
    internal void Clear() {
      key = null;
      value = default(T);
      set = false;
    }
  }

  /// <summary>
  /// These are mutable structs held in static fields, so TryGet and Store act on the stored
  /// instances directly.
  /// </summary>
  static Memo<bool> spell, overBuildings, barrels;
  static Memo<ArenaPlacementTargeting.UnitFootprint> footprint;
  static Memo<Vector3> offset;

  internal static void Begin() {
    Clear();
    active = true;
  }

  internal static void End() {
    active = false;
    Clear();
  }

  static void Clear() {
    spell.Clear();
    overBuildings.Clear();
    barrels.Clear();
    footprint.Clear();
    offset.Clear();
  }

  internal static bool Spell(UnitBlueprint blueprint) {
    bool value;
    return spell.TryGet(blueprint, out value) ? value :
      spell.Store(blueprint, ArenaSpellUnits.Is(blueprint));
  }

  internal static bool OverBuildings(UnitBlueprint blueprint) {
    bool value;
    return overBuildings.TryGet(blueprint, out value) ? value :
      overBuildings.Store(blueprint,
        ArenaSpellPlacement.OverBuildings(blueprint));
  }

  internal static bool Barrels(UnitBlueprint blueprint) {
    bool value;
    return barrels.TryGet(blueprint, out value) ? value :
      barrels.Store(blueprint,
        ArenaMysteriousBarrelsUnits.Is(blueprint));
  }

  internal static
      ArenaPlacementTargeting.UnitFootprint Footprint(
        UnitBlueprint blueprint) {
    ArenaPlacementTargeting.UnitFootprint value;
    return footprint.TryGet(blueprint, out value) ? value :
      footprint.Store(blueprint,
        new ArenaPlacementTargeting.UnitFootprint(blueprint));
  }

  internal static Vector3 PlacementOffset(UnitBlueprint blueprint) {
    Vector3 value;
    return offset.TryGet(blueprint, out value) ? value :
      offset.Store(blueprint,
        ArenaPreviewFormation.PlacementOffset(blueprint));
  }
}
