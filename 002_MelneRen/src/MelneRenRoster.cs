/*
 * Builds the playable card list once and then answers membership and price questions by unit GUID.
 * BaseUnits gathers candidate units, either from the shipped list or from unlocked custom faction
 * units, with the factions of duplicate units merged. Roster edits are then applied, and each
 * result becomes an Entry with its card, gold cost and cost watcher. RefreshCosts, called with the
 * current time, re-reads saved costs for entries whose cost is not fixed and pushes any change to
 * the card.
 */
using System;
using System.Collections.Generic;

internal sealed class MelneRenRoster
{
    /// <summary>
    /// Sorted by cost, then by display name ignoring case. Deck selections store indices into this
    /// array.
    /// </summary>
    internal readonly MelneRenRoster.Entry[] Entries;

    /// <summary>
    /// Each entry's file watcher adds its own 0.1s throttle on top of this 0.5s interval.
    /// </summary>
    internal const float CostPollInterval = 0.5f;

	/// <summary>
	/// ToDictionary throws if two entries share a card id, and the constructor then fails.
	/// </summary>
	private readonly Dictionary<Landfall.TABS.DatabaseID, MelneRenRoster.Entry> allowed;

	private float nextCosts;

	/// <summary>
	/// Builds a new array on each access.
	/// </summary>
	internal Landfall.TABS.UnitBlueprint[] Blueprints
	{
		get
		{
			return System.Linq.Enumerable.ToArray<Landfall.TABS.UnitBlueprint>(System.Linq.Enumerable.Select<MelneRenRoster.Entry, Landfall.TABS.UnitBlueprint>(this.Entries, (MelneRenRoster.Entry e) => e.Card.Unit));
		}
	}

	internal MelneRenRoster(ArenaCardAssets assets)
	{
		ArenaRosterEdits edits = ArenaRosterEdits.Load();
		Tuple<ArenaCardFactions, Landfall.TABS.UnitBlueprint>[] source = MelneRenRoster.BaseUnits();
		// Ids present before the edits are applied. Any later unit missing from this set is
		// treated as one added by the edits.
		HashSet<string> builtIn = new HashSet<string>(System.Linq.Enumerable.Select<Tuple<ArenaCardFactions, Landfall.TABS.UnitBlueprint>, string>(source, (Tuple<ArenaCardFactions, Landfall.TABS.UnitBlueprint> p) => ArenaRosterEdits.Id(p.Item2)));
		Tuple<ArenaCardFactions, Landfall.TABS.UnitBlueprint>[] tuples = edits.Apply(source, ArenaRosterCatalog.Find);
		this.Entries = System.Linq.Enumerable.ToArray<MelneRenRoster.Entry>(System.Linq.Enumerable.ThenBy<MelneRenRoster.Entry, string>(System.Linq.Enumerable.OrderBy<MelneRenRoster.Entry, double>(System.Linq.Enumerable.Select<Tuple<ArenaCardFactions, Landfall.TABS.UnitBlueprint>, MelneRenRoster.Entry>(tuples, delegate(Tuple<ArenaCardFactions, Landfall.TABS.UnitBlueprint> p)
		{
			ArenaSavedCardCost pricing = new ArenaSavedCardCost(p.Item2);
			string id = ArenaRosterEdits.Id(p.Item2);
			bool custom = !builtIn.Contains(id);
			float savedGold = 0f;
			bool fixedCost = custom && edits.TryGet(id, ArenaTuneStat.Gold, out savedGold);
			// A saved gold value is used as-is. Otherwise an added unit's converted native cost is
			// clamped to the Gold stat range, while a built-in unit's cost is left unclamped.
			double cost = fixedCost ? ((double)savedGold) : (custom ? ((double)ArenaUnitTuning.Clamp(ArenaTuneStat.Gold, (float)ArenaGoldRules.Cost(pricing.NativeCost))) : ArenaGoldRules.Cost(pricing.NativeCost));
			Dictionary<ArenaTuneStat, float> stats;
			// Stat edits are applied only to units added by the edits.
			if (custom && edits.Units.TryGetValue(id, out stats))
			{
				ArenaUnitTuning.Apply(p.Item2, p.Item1, stats);
			}
			return new MelneRenRoster.Entry
			{
				Card = assets.Catalog.GetForGold(p.Item2, cost),
				Factions = p.Item1,
				Cost = cost,
				Pricing = pricing,
				FixedCost = (fixedCost || custom)
			};
		}), (MelneRenRoster.Entry e) => e.Cost), (MelneRenRoster.Entry e) => e.Card.DisplayName, StringComparer.OrdinalIgnoreCase));
		this.allowed = System.Linq.Enumerable.ToDictionary<MelneRenRoster.Entry, Landfall.TABS.DatabaseID>(this.Entries, (MelneRenRoster.Entry e) => e.Card.Id);
		// The minimum is checked after sorting, so a short roster throws even though its entries
		// were already built.
		if (this.Entries.Length < 8)
		{
			throw new InvalidOperationException("MelneRen needs at least 8 saved Royale cards in DECK SET, Arena Buildings and Spells. Found " + this.Entries.Length.ToString() + ".");
		}
		UnityEngine.Debug.Log("MelneRen: restricted card roster — " + this.Entries.Length.ToString() + " saved Royale cards in DECK SET / Arena Buildings / Spells.");
	}

	internal bool Allows(Landfall.TABS.UnitBlueprint blueprint)
	{
		// A blueprint that tests false is never allowed.
		return blueprint && this.allowed.ContainsKey(blueprint.Entity.GUID);
	}

	internal double CostFor(Landfall.TABS.UnitBlueprint blueprint)
	{
		MelneRenRoster.Entry entry;
		// Unknown units cost positive infinity, which is greater than any finite gold amount.
		return (blueprint && this.allowed.TryGetValue(blueprint.Entity.GUID, out entry)) ? entry.Cost : double.PositiveInfinity;
	}

	internal void RefreshCosts(float now)
	{
		if (now < this.nextCosts) return;
		this.nextCosts = now + CostPollInterval;
		// Entries are updated in place. A cost change does not re-sort the array, so stored deck
		// indices stay valid.
		foreach (MelneRenRoster.Entry entry in this.Entries)
		{
			if (entry.FixedCost) continue;
			entry.Pricing.Refresh(now);
			double cost = ArenaGoldRules.Cost(entry.Pricing.NativeCost);
			// The card is updated only when the converted cost actually changes.
			if (cost != entry.Cost)
			{
				entry.Cost = cost;
				entry.Card.SetGoldCost(cost);
			}
		}
	}

	/// <summary>
	/// Re-reads edits and base units on each call without building cards or costs.
	/// </summary>
	internal static Tuple<ArenaCardFactions, Landfall.TABS.UnitBlueprint>[] AllowedUnits()
	{
		return ArenaRosterEdits.Load().Apply(MelneRenRoster.BaseUnits(), ArenaRosterCatalog.Find);
	}

	internal static Tuple<ArenaCardFactions, Landfall.TABS.UnitBlueprint>[] BaseUnits()
	{
		// The shipped list, when available, replaces the faction scan entirely.
		if (ArenaShippedUnits.Available) return ArenaShippedUnits.Cards();
		DM.ContentDatabase database = DM.ContentDatabase.Instance();
		ISaveLoaderService saves = ServiceLocator.GetService<ISaveLoaderService>();
		return System.Linq.Enumerable.ToArray<Tuple<ArenaCardFactions, Landfall.TABS.UnitBlueprint>>(
			System.Linq.Enumerable.Select<System.Linq.IGrouping<Landfall.TABS.DatabaseID, Tuple<ArenaCardFactions, Landfall.TABS.UnitBlueprint>>, Tuple<ArenaCardFactions, Landfall.TABS.UnitBlueprint>>(
				System.Linq.Enumerable.GroupBy<Tuple<ArenaCardFactions, Landfall.TABS.UnitBlueprint>, Landfall.TABS.DatabaseID>(
					System.Linq.Enumerable.SelectMany<Landfall.TABS.Faction, Tuple<ArenaCardFactions, Landfall.TABS.UnitBlueprint>>(
						System.Linq.Enumerable.Distinct<Landfall.TABS.Faction>(
							System.Linq.Enumerable.Where<Landfall.TABS.Faction>(
								System.Linq.Enumerable.Concat<Landfall.TABS.Faction>(database.GetUserFactions(), saves.GetFactionBar()),
								(Landfall.TABS.Faction f) => f && f.IsCustom && ArenaGoldRules.AllowedFaction(f.Entity.Name)
							)
						),
						(Landfall.TABS.Faction f) => System.Linq.Enumerable.Select<Landfall.TABS.UnitBlueprint, Tuple<ArenaCardFactions, Landfall.TABS.UnitBlueprint>>(
							System.Linq.Enumerable.Where<Landfall.TABS.UnitBlueprint>(f.GetRearrangedUnits(),
								delegate(Landfall.TABS.UnitBlueprint u)
								{
									if (u && u.UnitBase && u.IsCustomUnit)
									{
										// The unit must be custom with a unit base, must match one
										// of these card kinds, and must have its secret unlocked.
										if (ArenaGoldRules.RoyaleName(u.Name)
											|| ArenaBombUnits.Is(u)
											|| ArenaLightningUnits.Is(u)
											|| ArenaRadioactiveUnits.Is(u)
											|| ArenaOrbitalUnits.Is(u)
											|| ArenaSolarUnits.Is(u)
											|| ArenaGoldMineUnits.Is(u)
											|| ArenaMysteriousBarrelsUnits.Is(u)
											|| ArenaNecromancyUnits.Is(u)
											|| ArenaMummyCoffinUnits.Is(u))
										{
											return saves.HasUnlockedSecret(u.Entity.UnlockKey);
										}
									}
									return false;
								}
							),
							(Landfall.TABS.UnitBlueprint u) => Tuple.Create<ArenaCardFactions, Landfall.TABS.UnitBlueprint>(ArenaGoldRules.Faction(f.Entity.Name), u)
						)
					),
					(Tuple<ArenaCardFactions, Landfall.TABS.UnitBlueprint> p) => p.Item2.Entity.GUID
				),
				delegate(System.Linq.IGrouping<Landfall.TABS.DatabaseID, Tuple<ArenaCardFactions, Landfall.TABS.UnitBlueprint>> g)
				{
					// A unit listed in factions A and B becomes one tuple with flags A|B, keeping
					// the first blueprint found.
					ArenaCardFactions factions = System.Linq.Enumerable.Aggregate<Tuple<ArenaCardFactions, Landfall.TABS.UnitBlueprint>, ArenaCardFactions>(g, ArenaCardFactions.None, (ArenaCardFactions memberships, Tuple<ArenaCardFactions, Landfall.TABS.UnitBlueprint> p) => memberships | p.Item1);
					return Tuple.Create<ArenaCardFactions, Landfall.TABS.UnitBlueprint>(factions, System.Linq.Enumerable.First<Tuple<ArenaCardFactions, Landfall.TABS.UnitBlueprint>>(g).Item2);
				}
			)
		);
	}

    /// <summary>
    /// Cost changes after construction when RefreshCosts reprices an entry whose cost is not fixed.
    /// </summary>
    internal sealed class Entry
    {
        internal ArenaUnitCard Card;
        internal ArenaCardFactions Factions;
        internal double Cost;
        internal ArenaSavedCardCost Pricing;
        internal bool FixedCost;
    }
}
