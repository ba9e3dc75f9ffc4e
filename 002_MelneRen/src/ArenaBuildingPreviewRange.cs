/*
 * Works out the preview range for a tower blueprint. Necromancy and mummy coffin units return
 * their card AttackRange stat, or 7 and 6 respectively when the stat is absent. Every other tower
 * reads the maxRange of each Weapon component on its right and left weapon assets, scales it, and
 * returns the larger of the two. A weapon-settings object, looked up once by reflection in an
 * assembly accepted by ArenaBetterTracing.Is, can override each maxRange. Ranged weapons go
 * through ArenaRangedRange.AttackRange before they are compared.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

/// <summary>Authoritative range of a placeable tower, including local weapon edits and tower modifiers.</summary>
internal static class ArenaBuildingPreviewRange
{
  /// <summary>
  /// Cached reflection results; bound records that the search has already run, so a missing
  /// assembly or type is never searched for again.
  /// </summary>
  private static Type tracing;
  private static MethodInfo get;
  private static MethodInfo id;
  private static bool bound;

  /// <summary>True for static towers and movable tower bodies.</summary>
  internal static bool IsBuilding(UnitBlueprint bp)
  {
    return ArenaBuildingUnits.Is(bp) || MelneRenLocal.BuildingKinds.TryMovement(bp, out _);
  }

  /// <summary>Center range of the strongest weapon a dropped tower would use.</summary>
  internal static float For(UnitBlueprint bp)
  {
    if (!bp || !IsBuilding(bp)) return 0f;
    // These use the card's range stat, else a fixed default reach.
    if (ArenaNecromancyUnits.Is(bp)) return ArenaCardStats.Get(bp, ArenaCardStat.AttackRange, 7f);
    if (ArenaMummyCoffinUnits.Is(bp)) return ArenaCardStats.Get(bp, ArenaCardStat.AttackRange, 6f);

    ArenaPlaceableBuilding body = ArenaBuildingUnits.Body(bp);
    // A body that may not attack shows no range.
    if (body && !body.AllowAttack) return 0f;
    Weapon authored = ArenaCardStats.Weapon(bp);
    if (!authored) return 0f;

    // A card AttackRange replaces rangeMultiplier rather than stacking on it. With authored
    // maxRange 5 and a card range of 7.5, the multiplier is 1.5, so a weapon whose maxRange is 4
    // reaches 6.
    float multiplier = bp.rangeMultiplier;
    if (ArenaCardStats.Has(bp, ArenaCardStat.AttackRange) && authored.maxRange > 0f)
    {
      multiplier = ArenaCardStats.Get(bp, ArenaCardStat.AttackRange, authored.maxRange) / authored.maxRange;
      // A card range of 0 would shrink every reach to zero, so the multiplier is reset to 1
      // instead.
      if (multiplier == 0f) multiplier = 1f;
    }

    object weapons = WeaponSettings(bp);
    return Mathf.Max(
      WeaponRange(bp.RightWeapon, "right", weapons, multiplier),
      WeaponRange(bp.LeftWeapon, "left", weapons, multiplier));
  }

  private static float WeaponRange(GameObject asset, string hand, object data, float multiplier)
  {
    if (!asset) return 0f;
    // slot is the settings field named "right" or "left"; it stays null when there are no
    // settings.
    object slot = data == null ? null : AccessTools.Field(data.GetType(), hand)?.GetValue(data);
    if (slot != null && id != null)
    {
      MethodInfo matches = AccessTools.Method(slot.GetType(), "Matches", new Type[] { typeof(DatabaseID) });
      // A slot whose Matches reports a different weapon id is dropped, so another weapon's edits
      // never apply to this asset.
      if (matches?.Invoke(slot, new object[] { id.Invoke(null, new object[] { asset }) }) is bool same && !same) slot = null;
    }

    float widest = 0f;
    foreach (Weapon source in asset.GetComponents<Weapon>())
    {
      // This is the component's position among components of its exact type: the second component
      // of type T gets the key "w:@T#1/maxRange".
      int same = Array.IndexOf(asset.GetComponents(source.GetType()), source);
      string key = "w:@" + source.GetType().FullName + "#" + same.ToString() + "/maxRange";
      float reach = Override(slot, key, source.maxRange) * multiplier;
      widest = Mathf.Max(widest, ArenaRangedRange.IsRangedWeapon(source) ? ArenaRangedRange.AttackRange(reach) : reach);
    }
    return widest;
  }

  private static object WeaponSettings(UnitBlueprint bp)
  {
    if (!bound)
    {
      bound = true;
      foreach (Assembly candidate in AppDomain.CurrentDomain.GetAssemblies())
      {
        if (!ArenaBetterTracing.Is(candidate)) continue;
        tracing = candidate.GetType("Tabs.PersistentHealth.Mod.UnitWeaponData", false);
        get = tracing == null ? null : AccessTools.Method(tracing, "Get", new Type[] { typeof(UnitBlueprint) });
        id = tracing == null ? null : AccessTools.Method(tracing, "Id", new Type[] { typeof(GameObject) });
        // The search stops at the first accepted assembly, even if it lacks the type.
        break;
      }
    }
    // Returns null when lookup failed, and WeaponRange then uses authored values only.
    return get?.Invoke(null, new object[] { bp });
  }

  private static float Override(object slot, string componentKey, float fallback)
  {
    // Without a slot or an enumerable "values" field, the authored value is used.
    if (!(slot?.GetType().GetField("values")?.GetValue(slot) is System.Collections.IEnumerable values)) return fallback;
    float chosen = fallback;
    foreach (object value in values)
    {
      if (value is null) continue;
      Type type = value.GetType();
      if (type.GetField("key")?.GetValue(value) as string != componentKey) continue;
      object number = type.GetField("number")?.GetValue(value);
      // The last matching entry wins; non-float, non-finite or negative numbers are ignored.
      if (number is float n && ArenaSpellPlacementRules.Finite(n) && n >= 0f) chosen = n;
    }
    return chosen;
  }
}
