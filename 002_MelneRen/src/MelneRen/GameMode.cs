using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using InControl;
using Landfall.Modding;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameMode.Interactables;
using TABS.AI.UnitController;
using TFBGames;
using UnityEngine;
using Random = System.Random;


/// The battle is not ended by the placement screen while an arena session runs.
[HarmonyPatch(typeof(PlacementUI), "EndBattle")]
internal static class ArenaKeepBattlePatch
{
    static bool Prefix()
    {
        // Returning false skips ending the battle, but only while the mode is selected and a
        // session exists.
        return !MelneRen.Selected || !ArenaSession.Current;
    }
}

/// The placement screen's own controller shortcuts are off while an arena session runs.
[HarmonyPatch(typeof(PlacementUI), "ControllerInput")]
internal static class ArenaShopNativeShortcutsPatch
{
    static bool Prefix()
    {
        return !MelneRen.Selected || !ArenaSession.Current;
    }
}

/// How far units see on the arena floor.
internal static class ArenaSightPolicy
{
    // The size of the playable floor, in metres.
    internal const float PlayableLength = 47.442238f;

    internal const float PlayableWidth = 25.703999f;

    /// <summary>
    /// Half the floor diagonal: sqrt(47.44² + 25.70²) ≈ 53.96, so ≈ 26.98.
    /// </summary>
    internal static readonly float HalfArenaDiagonal = (float)(Math.Sqrt((PlayableLength * PlayableLength) + (PlayableWidth * PlayableWidth)) * 0.5);

    /// <summary>
    /// 26.98 × 0.5 × 0.85 × 0.95 ≈ 10.89 metres.
    /// </summary>
    internal static readonly float SightRadius = ArenaSightPolicy.HalfArenaDiagonal * 0.5f * 0.85f * 0.95f;

    /// A unit sees at least as far as the sight radius, or its attack range if that is longer.
    internal static float Radius(float attackRange)
    {
        // Keeps long-range units able to see whatever they can hit.
        return Math.Max(ArenaSightPolicy.SightRadius, attackRange);
    }

    internal static bool Sees(float distance, float attackRange)
    {
        // A distance exactly at the radius still counts as seen.
        return distance <= ArenaSightPolicy.Radius(attackRange);
    }

    // Buildings are seen up to this distance, or the attack range if that is longer.
    internal const float BuildingSightRadius = 9.9144f;

    internal static bool SeesBuilding(float distance, float attackRange)
    {
        return distance <= Math.Max(ArenaSightPolicy.BuildingSightRadius, attackRange);
    }
}
