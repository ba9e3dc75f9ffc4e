using System.Linq;
using DM;
using Landfall.TABS;
using UnityEngine;

//Units grouped by faction, as offered for the card list
internal static class ArenaRosterCatalog
{
    //The scan is done once and kept until Forget is called
    private static Group[] groups;

    //Factions, in the game's own order. A unit the save has not unlocked is
    //left out, and a faction left with no cards is dropped
    internal static Group[] Groups()
    {
        // The cache is kept even if later unlocks change; Forget must be called to rescan.
        if (groups != null) return groups;

        var database = ContentDatabase.Instance();
        var saves = ServiceLocator.GetService<ISaveLoaderService>();

        // Built-in, user and faction-bar factions can overlap; Distinct keeps each faction once.
        return groups = database.GetAllFactions()
            .Where(f => f && f.m_displayFaction && !f.IsCustom)
            .Concat(database.GetUserFactions())
            .Concat(saves.GetFactionBar())
            .Where(f => f && f.Entity != null &&
                        !ArenaGoldRules.AllowedFaction(f.Entity.Name))
            .Distinct()
            .Select(f => new Group
            {
                Name = f.IsCustom
                    ? f.Entity.Name
                    : Localizer.GetSinglePhrase(f.Entity.Name),
                Units = f.GetRearrangedUnits()
                    .Where(u => u && u.UnitBase && u.Entity != null &&
                                saves.HasUnlockedSecret(u.Entity.UnlockKey))
                    .GroupBy(ArenaRosterEdits.Id).Select(g => g.First()).ToArray()
            })
            .Where(g => g.Units.Length > 0 && !string.IsNullOrWhiteSpace(g.Name))
            .ToArray();
    }

    /// <summary>
    /// Linear scan of every group; the first match in faction order wins.
    /// </summary>
    internal static UnitBlueprint Find(string id)
    {
        foreach (var faction in Groups())
            foreach (var unit in faction.Units)
                if (ArenaRosterEdits.Id(unit) == id) return unit;
        return null;
    }

    internal static void Forget() { groups = null; }

    internal sealed class Group
    {
        internal string Name;
        internal UnitBlueprint[] Units;
    }
}
