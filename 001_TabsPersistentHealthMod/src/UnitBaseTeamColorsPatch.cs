/*
 * Harmony postfix on TeamColor.UpdateTeamColors that passes the current team and flip value to
 * UnitBaseColors.TeamChanged, so base tints follow team changes.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;

namespace Tabs.PersistentHealth.Mod
{
    [HarmonyPatch(typeof(TeamColor), "UpdateTeamColors", typeof(int))]
    internal static class UnitBaseTeamColorsPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Postfix(TeamColor __instance, int value, Team ___m_currentTeam) =>
            UnitBaseColors.TeamChanged(__instance, ___m_currentTeam, value);
    }
}
