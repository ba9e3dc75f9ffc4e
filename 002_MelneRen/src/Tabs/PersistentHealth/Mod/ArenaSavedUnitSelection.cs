/*
 * Swaps faction blueprints for saved versions looked up by DatabaseID through a caller-supplied
 * delegate. One fixed template ID is replaced by one fixed editable ID, but only when both share
 * the same UnitBase. After a faction is refreshed, only the first copy of the editable entry is
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class ArenaSavedUnitSelection
    {
        internal static readonly DatabaseID SlingshotTemplate = new DatabaseID(1739210401, 107);
        internal static readonly DatabaseID SlingshotEditable = new DatabaseID(-2, 1739210504);

        /// <summary>
        /// Non-custom units are kept unless they carry the editable ID. A saved replacement is used
        /// only when its GUID matches and its UnitBase is set; otherwise the original is returned.
        /// </summary>
        internal static UnitBlueprint Current(UnitBlueprint unit, Func<DatabaseID, UnitBlueprint> saved)
        {
            if (unit?.Entity == null || saved == null) return unit;
            var id = unit.Entity.GUID; UnitBlueprint replacement;
            if (id == SlingshotTemplate) { var edited = saved(SlingshotEditable); return ReplacesTemplate(unit, edited) ? edited : unit; }
            if (!unit.IsCustomUnit && id != SlingshotEditable) return unit;
            replacement = saved(id);
            return replacement?.Entity?.GUID == id && replacement.UnitBase != null ? replacement : unit;
        }

        private static bool ReplacesTemplate(UnitBlueprint template, UnitBlueprint replacement)
        {
            return template?.Entity?.GUID == SlingshotTemplate && replacement?.Entity?.GUID == SlingshotEditable
                && template.UnitBase != null && template.UnitBase == replacement.UnitBase;
        }

        /// <summary>
        /// Leaves out entries that the edited blueprint would replace.
        /// </summary>
        internal static IEnumerable<UnitBlueprint> Choices(
            IEnumerable<UnitBlueprint> units,
            UnitBlueprint edited)
        {
            foreach (var unit in units)
            {
                if (!ReplacesTemplate(unit, edited))
                    yield return unit;
            }
        }

        /// <summary>
        /// Replaces entries in place, keeping null entries. When the template was swapped for the
        /// editable unit, it rebuilds the array so that only the first editable entry survives.
        /// </summary>
        internal static void RefreshFaction(Faction faction, Func<DatabaseID, UnitBlueprint> saved)
        {
            var units = faction?.Units; if (units == null) return;
            bool edited = false;
            for (int i = 0; i < units.Length; i++)
            {
                var current = Current(units[i], saved);
                if (units[i]?.Entity?.GUID == SlingshotTemplate && current?.Entity?.GUID == SlingshotEditable) edited = true;
                units[i] = current;
            }
            if (!edited) return;
            var result = new List<UnitBlueprint>();
            bool kept = false;
            foreach (var unit in units)
            {
                if (unit?.Entity?.GUID == SlingshotEditable)
                {
                    if (kept) continue;
                    kept = true;
                }
                result.Add(unit);
            }
            faction.Units = result.ToArray();
        }
    }
}
