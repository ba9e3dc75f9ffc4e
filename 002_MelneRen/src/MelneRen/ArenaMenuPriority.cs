/*
 * Two Harmony prefixes each skip a whole Update of the game's menu code while the mod is selected
 * and a session exists, and call one private method by reflection in its place. Otherwise they
 * return true and the original Update runs unchanged.
 */
using HarmonyLib;
using System;
using UnityEngine;
using Object = UnityEngine.Object;
using TMPro;

// while an arena session runs, the game's own menu handlers are replaced by the one call each still needs.
    [HarmonyPatch(typeof(EscapeMenuComponent), "Update")]
    internal static class ArenaEscapeSingleInput
    {
        static bool Prefix(EscapeMenuComponent __instance)
        {
            if (!MelneRen.Selected || !ArenaSession.Current)
            {
                return true;
            }
            // The method is looked up by name through AccessTools on every frame, and returning
            // false afterwards stops the rest of the original Update.
            AccessTools.Method(typeof(EscapeMenuComponent), "HandleControlsViewer").Invoke(__instance, null);
            return false;
        }
    }

    [HarmonyPatch(typeof(UIStateManager.InterfaceStateManager), "Update")]
    internal static class ArenaIndependentMenuInput
    {
        static bool Prefix(UIStateManager.InterfaceStateManager __instance)
        {
            if (!MelneRen.Selected || !ArenaSession.Current)
            {
                return true;
            }
            // Only the stack popping is kept, so the state manager's other per-frame input
            // handling does not run during a session.
            AccessTools.Method(typeof(UIStateManager.InterfaceStateManager), "PopStackOnAllComponentsClosed").Invoke(__instance, null);
            return false;
        }
    }
