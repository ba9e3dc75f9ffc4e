/*
 * Keeps the rider choices for a mount body against each blueprint and turns them into the
 * blueprint's native rider list. Seats come from the body's MountPos components and are cached per
 * asset. From builds a profile either from stored settings or from the blueprint's native riders,
 * and Matches checks that a profile fits a body's id and seat count. Apply resolves each seat,
 * either by saved unit id or by a private recipe, and writes the non-null results into the
 * blueprint's Riders field. UnitCreatorCostCache clears the editor's cached body costs.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Riders of one body, one entry per seat: a saved unit by mod and id, or a private copy when
    /// the seat's recipe (slots) holds a serialized blueprint.
    /// </summary>
    [Serializable]
    public sealed class UnitRiderSettings
    {
        /// <summary>
        /// baseMod and baseId identify the body the profile was made for, and Matches compares them
        /// with the body asset's id.
        /// </summary>
        public int baseMod;
        public int baseId;
        /// <summary>
        /// The three arrays are parallel, with one entry per seat. A seat whose slot string is
        /// non-empty uses that recipe and ignores its id.
        /// </summary>
        public int[] riderMods = Array.Empty<int>();
        public int[] riderIds = Array.Empty<int>();
        public string[] slots = Array.Empty<string>();
        /// <summary>
        /// Recipes are cached per seat and are not serialized; Resolve rebuilds one whenever the
        /// slot's text changes.
        /// </summary>
        [NonSerialized] private RiderRecipe[] _recipes;

        internal UnitRiderSettings Clone() => new UnitRiderSettings
        {
            baseMod = baseMod, baseId = baseId,
            riderMods = (riderMods ?? Array.Empty<int>()).ToArray(),
            riderIds = (riderIds ?? Array.Empty<int>()).ToArray(),
            slots = (slots ?? Array.Empty<string>()).ToArray()
        };

        /// <summary>
        /// Null arrays compare as empty and null slot strings as empty strings, so a profile with
        /// null fields equals one with empty ones.
        /// </summary>
        internal bool Same(UnitRiderSettings other) =>
            other != null && baseMod == other.baseMod && baseId == other.baseId &&
            (riderMods ?? Array.Empty<int>()).SequenceEqual(other.riderMods ?? Array.Empty<int>()) &&
            (riderIds ?? Array.Empty<int>()).SequenceEqual(other.riderIds ?? Array.Empty<int>()) &&
            (slots ?? Array.Empty<string>()).Select(slot => slot ?? "").SequenceEqual((other.slots ?? Array.Empty<string>()).Select(slot => slot ?? ""));

        internal DatabaseID At(int index) =>
            index >= 0 && index < riderIds.Length && index < riderMods.Length ? new DatabaseID(riderMods[index], riderIds[index]) : default;

        /// <summary>Chooses a saved unit for the seat; any private copy the seat held is dropped.</summary>
        internal void Put(int index, DatabaseID id)
        {
            if (index < 0 || index >= slots.Length) return;
            riderMods[index] = id.m_modID;
            riderIds[index] = id.m_ID;
            // Clearing the slot string, and any cached recipe, makes Resolve use the new id from
            // now on.
            slots[index] = null;
            if (_recipes != null) _recipes[index] = null;
        }

        internal int CopyHash(int index) =>
            index >= 0 && index < slots.Length && !string.IsNullOrEmpty(slots[index]) ? slots[index].GetHashCode() : 0;

        internal UnitBlueprint Resolve(int index)
        {
            if (index < 0 || index >= slots.Length) return null;
            if (!string.IsNullOrEmpty(slots[index]))
            {
                // When the cache length differs from the slot count, a new cache is made and every
                // cached recipe is discarded.
                if (_recipes == null || _recipes.Length != slots.Length) _recipes = new RiderRecipe[slots.Length];
                // A cached recipe is reused while its JSON equals the slot text; any change builds
                // a new one.
                if (_recipes[index]?.Json != slots[index]) _recipes[index] = new RiderRecipe(slots[index]);
                return _recipes[index].Resolve();
            }
            DatabaseID id = At(index);
            // An id of 0 means an empty seat and resolves to null. Any other id is looked up in
            // the content database.
            return id.m_ID == 0 ? null : DM.ContentDatabase.Instance()?.GetUnitBlueprint(id);
        }
    }

    internal static class UnitRiderCatalog
    {
        internal sealed class Rules
        {
            internal GameObject Asset;
            internal MountPos[] Slots;
        }

        /// <summary>
        /// Seats are computed once per asset, and the weak key lets an entry go when its asset
        /// does.
        /// </summary>
        private static readonly ConditionalWeakTable<GameObject, Rules> Cache = new ConditionalWeakTable<GameObject, Rules>();

        /// <summary>The seats of a body are its mount positions, in hierarchy order.</summary>
        internal static Rules For(GameObject asset) =>
            asset == null ? null : Cache.GetValue(asset, _ => new Rules { Asset = asset, Slots = asset.GetComponentsInChildren<MountPos>(true) });

        internal static bool CanRide(UnitBlueprint rider, MountPos slot) =>
            rider != null && rider.UnitBase != null && slot != null && For(rider.UnitBase)?.Slots.Length == 0;

        /// <summary>The database id of a unit base or item prefab; default when it has none.</summary>
        internal static DatabaseID Id(GameObject asset) =>
            asset == null ? default : asset.GetComponent<Unit>()?.Entity?.GUID ?? asset.GetComponent<CharacterItem>()?.Entity?.GUID ?? default;

        /// <summary>"Horse_UnitBase(Clone)" reads "horse"; the caller title-cases it.</summary>
        internal static string DisplayName(string name)
        {
            string text = (name ?? "").Replace("(Clone)", "");
            // Suffixes are tested in order and each can strip at most once. "Horse_UnitBase" loses
            // "_UnitBase" and becomes "Horse", which no later suffix matches.
            foreach (string suffix in new[] { "_UnitBase", "UnitBase", "_Unitbase", "_Base" })
                if (text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) text = text.Substring(0, text.Length - suffix.Length);
            return text.Replace('_', ' ').Trim().ToLowerInvariant();
        }
    }

    internal static class UnitRiderData
    {
        private static readonly ConditionalWeakTable<UnitBlueprint, UnitRiderSettings> Blueprints = new ConditionalWeakTable<UnitBlueprint, UnitRiderSettings>();
        /// <summary>
        /// The field is found by name; if it is absent, this is null and Apply writes nothing.
        /// </summary>
        private static readonly FieldInfo Riders = AccessTools.Field(typeof(UnitBlueprint), "Riders");

        internal static UnitRiderSettings Get(UnitBlueprint unit) =>
            unit != null && Blueprints.TryGetValue(unit, out UnitRiderSettings data) ? data : null;

        internal static void Set(UnitBlueprint unit, UnitRiderSettings data)
        {
            if (unit == null) return;
            Blueprints.Remove(unit);
            // Unlike ability settings, a profile with no riders is still stored; only null removes
            // the entry.
            if (data != null) Blueprints.Add(unit, data.Clone());
        }

        internal static void Copy(UnitBlueprint unit, UnitBlueprint source) => Set(unit, Get(source));

        /// <summary>The stored profile of the unit, or one seat per mount position filled from its native riders.</summary>
        internal static UnitRiderSettings From(UnitBlueprint unit)
        {
            if (unit?.UnitBase == null) return null;
            UnitRiderSettings stored = Get(unit);
            // Returning a clone means the caller's edits do not change the stored profile.
            if (stored != null) return stored.Clone();
            DatabaseID body = UnitRiderCatalog.Id(unit.UnitBase);
            int seats = UnitRiderCatalog.For(unit.UnitBase).Slots.Length;
            UnitBlueprint[] riders = unit.UnitRiders ?? Array.Empty<UnitBlueprint>();
            UnitRiderSettings settings = new UnitRiderSettings
            {
                baseMod = body.m_modID, baseId = body.m_ID,
                riderMods = new int[seats], riderIds = new int[seats], slots = new string[seats]
            };
            // Native riders beyond the seat count are dropped, and seats past the end of the
            // native list stay 0, which means empty. For example, 2 seats and 3 riders keep the
            // first two riders.
            for (int index = 0; index < seats && index < riders.Length; index++)
            {
                DatabaseID id = riders[index]?.Entity?.GUID ?? default;
                settings.riderMods[index] = id.m_modID;
                settings.riderIds[index] = id.m_ID;
            }
            return settings;
        }

        internal static bool Matches(UnitRiderSettings data, UnitRiderCatalog.Rules rules) =>
            data != null && rules != null && UnitRiderCatalog.Id(rules.Asset) == new DatabaseID(data.baseMod, data.baseId) &&
            data.slots?.Length == rules.Slots.Length && data.riderIds?.Length == rules.Slots.Length && data.riderMods?.Length == rules.Slots.Length;

        /// <summary>Writes the chosen riders into the blueprint's native rider list; empty seats are left out.</summary>
        internal static void Apply(UnitBlueprint unit, UnitRiderSettings data)
        {
            if (unit == null || data == null) return;
            // Seats that resolve to null are left out, so the native list can be shorter than the
            // seat count and does not keep seat positions.
            Riders?.SetValue(unit, Enumerable.Range(0, data.slots.Length).Select(data.Resolve).Where(rider => rider != null).ToArray());
        }
    }

    internal static class UnitCreatorCostCache
    {
        private static readonly FieldInfo Calculated = AccessTools.Field(typeof(UnitBlueprint), "calculatedCost");

        /// <summary>Marks every body blueprint of the editor as not yet costed, so the next cost lookup recomputes it.</summary>
        internal static void Clear(UnitEditorManager manager)
        {
            // A null manager, or a missing calculatedCost field, does nothing.
            foreach (UnitEditorManager.UnitBaseWrapper wrapper in manager?.UnitBases ?? Array.Empty<UnitEditorManager.UnitBaseWrapper>())
                if (wrapper?.UnitBaseBlueprint != null) Calculated?.SetValue(wrapper.UnitBaseBlueprint, false);
        }
    }
}
