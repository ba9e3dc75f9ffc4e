/*
 * Before the game scans for local custom content, a Harmony prefix fetches the content database
 * and passes it to the spell content setup first, then the boulder content setup.
 */
using System.Linq;
using Landfall.TABS;
using UnityEngine;
internal static class ArenaSpellContent
{
    private static bool preparing;
    internal static void Ensure(DM.ContentDatabase database) { }
    private static bool ready;
}
[HarmonyLib.HarmonyPatch(typeof(Landfall.TABS.Workshop.LocalCustomContentLoader), "SearchForLocalCustomContent")]
internal static class ArenaSpellLocalContentPatch
{
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Prefix()
    {
        var database = DM.ContentDatabase.Instance();
        ArenaSpellContent.Ensure(database);
        ArenaBoulderContent.Ensure(database);
    }
}
