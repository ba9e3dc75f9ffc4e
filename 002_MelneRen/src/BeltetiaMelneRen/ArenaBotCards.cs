/*
 * Turns each roster entry into an ArenaBotCard that the bot reads as plain numbers: cost, unit
 * count, health, range and spell figures, plus role flags. Classify runs Describe once per entry,
 * then compares every troop's member health with the median of all troops and adds the Tank flag
 * to heavy, small groups. Describe sorts a blueprint into one of three branches, spell, building
 * or troop, and returns as soon as its branch is done. Game reads that may throw go through Safe,
 * so a bad blueprint still yields a card built from fallback values.
 */
global using BeltetiaMelneRen;
using System;
using System.Linq;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace BeltetiaMelneRen
{
// How many targets, and how much health each one has.  The bot sees one
// number per card.
internal sealed class ArenaBotCard {
 internal UnitBlueprint Blueprint;
 internal ArenaBotRole Roles;
 internal double Cost;
 internal int Units;
 internal float Health, MemberHealth, Range, SpellRadius, SpellDamage;
 internal bool Heals;
 /// <summary>
 /// A troop that heals counts as harmless.
 /// </summary>
 internal bool Harmless => Troop && Heals;
 internal bool DamageSpell => Is(ArenaBotRole.Spell) && !Is(ArenaBotRole.HealSpell);
 internal bool Is(ArenaBotRole role) => (Roles & role) != 0;
 internal bool Troop => !Is(ArenaBotRole.Spell) && !IsBuilding;
 internal bool IsBuilding => Is(ArenaBotRole.DefenceBuilding | ArenaBotRole.EconomyBuilding | ArenaBotRole.SpawnerBuilding);
 public override string ToString() => Blueprint.Name + " [" + Roles.ToString() + "] cost " + Cost +
  " hp " + Health + " x" + Units + (Range > 0f ? " range " + Range.ToString("0.#") : "");
}

internal static class ArenaBotCards {
 internal const float RangedReach = 6f;

 internal static ArenaBotCard[] Classify(MelneRenRoster roster) {
  var cards = roster.Entries.Select(e => Describe(e.Card.Unit, roster.CostFor(e.Card.Unit))).ToArray();
  float[] health = cards.Where(c => c.Troop && c.MemberHealth > 0f).Select(c => c.MemberHealth).OrderBy(h => h).ToArray();
  // The sort is ascending and the index is Length/2, so an even count takes the upper middle:
  // [100,200,300,400] gives 300. With no troops the median is 100.
  float median = health.Length != 0 ? health[health.Length / 2] : 100f;
  // The tank bar is the larger of 1.8×median and median+250. For a median of 300 that is
  // max(540,550)=550, and for 1000 it is max(1800,1250)=1800. Only groups of one or two units
  // qualify.
  foreach (var card in cards)
   if (card.Troop && card.Units <= 2 && card.MemberHealth >= Mathf.Max(1.8f * median, median + 250f))
    card.Roles |= ArenaBotRole.Tank;
  return cards;
 }

 static ArenaBotCard Describe(UnitBlueprint bp, double cost) {
  var card = new ArenaBotCard { Blueprint = bp, Cost = cost, Units = 1 };
  if (ArenaSpellUnits.Is(bp)) {
   card.Roles = ArenaBotRole.Spell | (ArenaSolarUnits.Is(bp) ? ArenaBotRole.HealSpell :
    ArenaBoulderUnits.Is(bp) ? ArenaBotRole.Boulder : ArenaBotRole.FixedPoint);
   card.SpellRadius = Safe(() => ArenaCardStats.Radius(bp), 2.5f);
   card.SpellDamage = Safe(() => ArenaCardStats.Damage(bp), 50f);
   // Radioactive damage is scaled ×5 and orbital ×8. Solar heals, so its damage is zeroed.
   if (ArenaRadioactiveUnits.Is(bp)) card.SpellDamage *= 5f;
   if (ArenaOrbitalUnits.Is(bp)) card.SpellDamage *= 8f;
   if (ArenaSolarUnits.Is(bp)) card.SpellDamage = 0f;
   // Any spell outside the listed families gets its read damage ×10.
   if (!ArenaBoulderUnits.Is(bp) && !ArenaBombUnits.Is(bp) && !ArenaLightningUnits.Is(bp) &&
    !ArenaRadioactiveUnits.Is(bp) && !ArenaSolarUnits.Is(bp) && !ArenaOrbitalUnits.Is(bp)) card.SpellDamage *= 10f;
   return card;
  }
  // A building's whole health is its member health, and Units stays 1.
  if (ArenaBuildingPreviewRange.IsBuilding(bp) || MelneRenLocal.BuildingKinds.TryMovement(bp, out _)) {
   card.Health = bp.health; card.MemberHealth = bp.health;
   if (ArenaGoldMineUnits.Is(bp)) card.Roles = ArenaBotRole.EconomyBuilding;
   else if (ArenaMysteriousBarrelsUnits.Is(bp) || ArenaMummyCoffinUnits.Is(bp) || Spawns(bp))
    card.Roles = ArenaBotRole.SpawnerBuilding;
   else card.Roles = ArenaBotRole.DefenceBuilding;
   return card;
  }
  var members = Safe(() => ArenaPreviewFormation.Read(bp), (List<ArenaPreviewFormation.Member>)null);
  // Units is at least 1 even when the formation read fails or comes back empty.
  card.Units = Mathf.Max(1, members?.Count ?? 1);
  card.MemberHealth = Mathf.Max(1f, bp.health);
  // Health sums the members. A member with no blueprint counts as the lead blueprint's health, and
  // each value has a floor of 1.
  card.Health = members != null && members.Count > 0 ?
   members.Sum(m => m.Blueprint ? Mathf.Max(1f, m.Blueprint.health) : card.MemberHealth) : card.MemberHealth;
  card.Heals = Safe(() => ArenaHealingWeapons.HealingPrefab(bp.RightWeapon) ||
   ArenaHealingWeapons.HealingPrefab(bp.LeftWeapon) ||
   (bp.rightProjectile && ArenaHealingWeapons.HealingPrefab(bp.rightProjectile.gameObject)) ||
   (bp.leftProjectile && ArenaHealingWeapons.HealingPrefab(bp.leftProjectile.gameObject)), false);
  if (ArenaCardStats.Weapon(bp) is RangeWeapon weapon)
   card.Range = weapon.maxRange * (bp.rangeMultiplier > 0f ? bp.rangeMultiplier : 1f);
  card.Roles = card.Range >= RangedReach ? ArenaBotRole.Ranged : ArenaBotRole.Melee;
  if (card.Units >= 3) card.Roles |= ArenaBotRole.Swarm;
  if (bp.TargetingComponent is MelneRenLocal.BuildingsOnlyTargeting) card.Roles |= ArenaBotRole.Siege;
  return card;
 }

 static bool Spawns(UnitBlueprint bp) {
  var spawner = ArenaBetterTracing.Type("SpawnerAbilityBehaviour");
  // && binds tighter than ||, so a name containing "Forge" (any case) counts even when the spawner
  // type can't be found. The component search includes inactive children.
  return spawner != null && bp.UnitBase && bp.UnitBase.GetComponentInChildren(spawner, true) ||
   bp.name.IndexOf("Forge", StringComparison.OrdinalIgnoreCase) >= 0;
 }

 /// <summary>
 /// Swallows any exception and returns the fallback.
 /// </summary>
 static T Safe<T>(Func<T> read, T fallback) { try { return read(); } catch { return fallback; } }
}
}
