/*
 * Two Harmony prefixes change the arguments of the cursor controller's calls before those calls
 * run, so each visibility or lock request the game makes is settled by the current session's
 * state.
 */
using HarmonyLib;
using TFBGames;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

// while a session owns the pointer, the game's cursor stays hidden and its lock follows the shop.
    [HarmonyPatch(typeof(CursorVisibilityController), "SetVisibility")]
    internal static class ArenaIndependentPointerVisibility
    {
        static void Prefix(ref bool visible)
        {
            if (ArenaSession.Current && ArenaSession.Current.OwnsPointer)
            {
                visible = false;
            }
        }
    }

    [HarmonyPatch(typeof(CursorVisibilityController), "SetLockState")]
    internal static class ArenaIndependentPointerLock
    {
        static void Prefix(ref CursorLockMode lockState)
        {
            if (ArenaSession.Current && ArenaSession.Current.OwnsPointer)
            {
                // An open shop gets Confined, which keeps the cursor inside the window, and a
                // closed one gets Locked, whatever mode the game asked for.
                lockState = ArenaSession.Current.ShopOpen ? CursorLockMode.Confined : CursorLockMode.Locked;
            }
        }
    }
