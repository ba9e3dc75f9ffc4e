/*
 * Four Harmony postfixes pass the content database's blueprint results through
 * ArenaSavedUnitSelection. The results of single blueprint lookups and of the placement brush's
 * unit to spawn are replaced by whatever Current returns. Current is given the original result and
 * the user content database's lookup. The full blueprint list goes through Choices together with
 * the user blueprint stored under SlingshotEditable. Adding a user blueprint hands each user
 * faction to RefreshFaction.
 */
using Landfall.TABS;

namespace Tabs.PersistentHealth.Mod
{
    [HarmonyLib.HarmonyPatch(typeof(DM.ContentDatabase), "GetUnitBlueprint", new[] { typeof(DatabaseID) })]
    internal static class ArenaSavedUnitLookupPatch
    {
        // Priority.Last runs this postfix after the other GetUnitBlueprint postfixes, so Current
        // sees their final result.
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static void Postfix(DM.ContentDatabase __instance, ref UnitBlueprint __result)
        {
            __result = ArenaSavedUnitSelection.Current(__result, __instance.UserContentDatabase.GetUnitBlueprint);
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(DM.ContentDatabase), "GetAllUnitBlueprints")]
    internal static class ArenaSlingshotUnitChoicesPatch
    {
        private static void Postfix(DM.ContentDatabase __instance,
            ref System.Collections.Generic.IEnumerable<UnitBlueprint> __result)
        {
            __result = ArenaSavedUnitSelection.Choices(__result,
                __instance.UserContentDatabase.GetUnitBlueprint(ArenaSavedUnitSelection.SlingshotEditable));
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(DM.ContentDatabase), "AddUserUnitBlueprint", new[] { typeof(UnitBlueprint) })]
    internal static class ArenaSavedFactionUnitsPatch
    {
        private static void Postfix(DM.ContentDatabase __instance)
        {
            foreach (Faction faction in __instance.GetUserFactions())
                ArenaSavedUnitSelection.RefreshFaction(faction, __instance.UserContentDatabase.GetUnitBlueprint);
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(Landfall.TABS.UnitPlacement.UnitPlacementBrush), "get_UnitToSpawn")]
    internal static class ArenaSavedPlacementUnitPatch
    {
        private static void Postfix(ref UnitBlueprint __result)
        {
            // A null blueprint, or one without an Entity, is left as the brush returned it.
            if (__result?.Entity == null) return;
            __result = ArenaSavedUnitSelection.Current(__result,
                DM.ContentDatabase.Instance().UserContentDatabase.GetUnitBlueprint);
        }
    }
}
