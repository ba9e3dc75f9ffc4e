/*
 * Holds the player's changes to the card list (removed unit ids, added unit ids in order, and
 * per-unit stat overrides) and stores them as versioned JSON under the config path. Load builds a
 * fresh set from the file, passing each stat through Tune so values are clamped. A read error is
 * logged, and whatever was read before it is kept. Clone and Matches let a caller edit a copy and
 * compare it with the original. Apply turns the base cards plus a lookup from id to blueprint into
 * the edited list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Landfall.TABS;
using Newtonsoft.Json;
using UnityEngine;

//Changes to the card list, kept in their own file: units removed from the base
//list, units added to it, and stat edits for single units
internal sealed class ArenaRosterEdits
{
    /// <summary>
    /// A set, so order is lost here; Save sorts it by ordinal comparison so the written file is
    /// stable.
    /// </summary>
    internal readonly HashSet<string> Removed = new HashSet<string>();
    /// <summary>
    /// Keeps insertion order and holds no duplicates, because Add and Load check Contains before
    /// appending.
    /// </summary>
    internal readonly List<string> Added = new List<string>();
    internal readonly Dictionary<string, Dictionary<ArenaTuneStat, float>> Units
        = new Dictionary<string, Dictionary<ArenaTuneStat, float>>();

    internal const int MinimumCards = 16;

    internal bool TryGet(string id, ArenaTuneStat stat, out float value)
    {
        // Left at zero when the unit or stat has no override.
        value = 0f;
        return Units.TryGetValue(id, out var tune) && tune.TryGetValue(stat, out value);
    }

    //Pass null to stand a unit back on its normal stats
    internal void Tune(string id, ArenaTuneStat stat, float? value)
    {
        // A unit's inner dictionary exists only while it holds at least one stat, so Units.Count
        // counts edited units. For example, Tune(id, s, 2) followed by Tune(id, s, null) leaves no
        // entry for id.
        if (!Units.TryGetValue(id, out var tune))
        {
            // Clearing a stat on an unedited unit creates nothing.
            if (value == null) return;
            Units[id] = tune = new Dictionary<ArenaTuneStat, float>();
        }

        if (value != null) tune[stat] = ArenaUnitTuning.Clamp(stat, value.Value);
        else               tune.Remove(stat);

        if (tune.Count == 0) Units.Remove(id);
    }

    private sealed class Saved
    {
        public string[] Removed;
        public string[] Added;
        public Dictionary<string, Dictionary<string, float>> Units;
        /// <summary>
        /// Load ignores any file whose Version is not 1.
        /// </summary>
        public int Version = 1;
    }

    internal static string FilePath =>
        Path.Combine(Paths.ConfigPath, "MelneRen", "roster.json");

    /// <summary>
    /// Cards are keyed by the entity GUID string, so two blueprint objects for the same unit share
    /// one id.
    /// </summary>
    internal static string Id(UnitBlueprint unit) => unit.Entity.GUID.ToString();

    internal static ArenaRosterEdits Load()
    {
        var rules = new ArenaRosterEdits();
        try
        {
            if (!File.Exists(FilePath)) return rules;

            var saved = JsonConvert.DeserializeObject<Saved>(File.ReadAllText(FilePath));
            // A null result or another version gives empty edits rather than a partial read.
            if (saved == null || saved.Version != 1) return rules;

            foreach (var id in saved.Removed ?? Array.Empty<string>())
                if (!string.IsNullOrEmpty(id)) rules.Removed.Add(id);

            // Repeated ids in the file collapse to their first position.
            foreach (var id in saved.Added ?? Array.Empty<string>())
                if (!string.IsNullOrEmpty(id) && !rules.Added.Contains(id)) rules.Added.Add(id);

            if (saved.Units != null) foreach (var edited in saved.Units)
            {
                if (string.IsNullOrEmpty(edited.Key) || edited.Value == null) continue;

                //A stat this version does not know is skipped, not guessed at
                foreach (var entry in edited.Value)
                    if (Enum.TryParse(entry.Key, out ArenaTuneStat stat) &&
                        Enum.IsDefined(typeof(ArenaTuneStat), stat))
                        rules.Tune(edited.Key, stat, entry.Value);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("MelneRen: card changes could not be read: " + e.Message);
        }

        return rules;
    }

    internal void Save()
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var saved = new Saved()
        {
            Removed = Removed.OrderBy(id => id, System.StringComparer.Ordinal).ToArray(),
            Added = Added.ToArray(),
            Units = Units.ToDictionary(u => u.Key, u =>
                u.Value.ToDictionary(s => s.Key.ToString(), s => s.Value)),
        };

        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonConvert.SerializeObject(saved, Formatting.Indented));

        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }

    //Copy first so cancelling never leaves a half-settled rule in place
    internal ArenaRosterEdits Clone()
    {
        var clone = new ArenaRosterEdits();
        clone.Removed.UnionWith(Removed);
        clone.Added.AddRange(Added);
        foreach (var unit in Units)
            clone.Units[unit.Key] = new Dictionary<ArenaTuneStat, float>(unit.Value);
        return clone;
    }

    /// <summary>
    /// Removed is compared as a set, Added in order, and stat values by exact float equality.
    /// </summary>
    internal bool Matches(ArenaRosterEdits other) =>
        Removed.SetEquals(other.Removed) &&
        Added.SequenceEqual(other.Added) &&
        Units.Count == other.Units.Count &&
        Units.All(u => other.Units.TryGetValue(u.Key, out var values) &&
                       values.Count == u.Value.Count &&
                       u.Value.All(s => values.TryGetValue(s.Key, out var value) && value == s.Value));

    internal void Add(IEnumerable<string> ids)
    {
        foreach (var id in ids)
        {
            if (!Added.Contains(id)) Added.Add(id);
            // Adding an id also takes it off the removed set.
            Removed.Remove(id);
        }
    }

    /// <summary>
    /// Clears the ids from both lists so those units return to base membership; their stat tunes
    /// stay.
    /// </summary>
    internal void Forget(IEnumerable<string> ids)
    {
        var dropping = new HashSet<string>(ids);
        Added.RemoveAll(dropping.Contains);
        Removed.ExceptWith(dropping);
    }

    internal Tuple<ArenaCardFactions, UnitBlueprint>[] Apply(
        Tuple<ArenaCardFactions, UnitBlueprint>[] baseCards,
        Func<string, UnitBlueprint> find)
    {
        // With no membership edits, the base array itself is returned; stat tunes play no part in
        // Apply.
        if (Removed.Count == 0 && Added.Count == 0) return baseCards;

        //Cards are told apart by their unit's id, not by the blueprint object
        var known = new HashSet<string>(baseCards.Select(p => Id(p.Item2)));
        // Skips added ids that are already base cards or are also removed, and drops ids the
        // lookup cannot find. The rest join as ArenaCardFactions.Units cards.
        var added = Added.Where(id => !known.Contains(id) && !Removed.Contains(id))
                         .Select(find).Where(u => u != null)
                         .Select(u => Tuple.Create(ArenaCardFactions.Units, u));

        // Base cards keep their order, and added cards follow in Added order.
        var cards = baseCards
            .Where(p => !Removed.Contains(Id(p.Item2)))
            .Concat(added).ToArray();

        // A draft deals two full decks, so fewer than MinimumCards, for example removing 12 of 26
        // base cards with none added, plays the whole base list.
        if (cards.Length < MinimumCards)
        {
            Debug.LogWarning("MelneRen: card changes leave only " + cards.Length +
                " cards; playing with every base card instead.");
            return baseCards;
        }

        return cards;
    }
}
