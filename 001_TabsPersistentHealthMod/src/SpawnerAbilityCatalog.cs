/*
 * Builds the list of editable parameters for the spawner ability and maps the shared weapon
 * categories to spawner headings. Build creates one WeaponParameter per setting, each keyed under
 * "a:spawner/". Most entries go through Add, which fixes the default value, the range and the
 * step. Categories fixes the group order and CategoryName supplies each group's heading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Tabs.PersistentHealth.Mod;

/// <summary>
/// Adapts native staff multipliers into spawner-specific wording without changing the shared
/// action framework or native unit selection.
/// </summary>
internal static class SpawnerAbilityCatalog
{
    /// <summary>
    /// Five categories get spawner headings. Any other category falls back to the general ability
    /// heading from UnitAbilityCatalog.
    /// </summary>
    internal static string CategoryName(WeaponCategory category) => category switch
    {
        WeaponCategory.Combat => "SUMMONS",
        WeaponCategory.Firing => "TIMING",
        WeaponCategory.Projectiles => "SPAWNING",
        WeaponCategory.Handling => "PLACEMENT",
        WeaponCategory.Effects => "EFFECTS",
        _ => UnitAbilityCatalog.CategoryName(category),
    };

    /// <summary>
    /// Read through CategoryName, this order shows as SPAWNING, TIMING, PLACEMENT, SUMMONS,
    /// EFFECTS.
    /// </summary>
    internal static readonly WeaponCategory[] Categories = {
        WeaponCategory.Projectiles, WeaponCategory.Firing, WeaponCategory.Handling,
        WeaponCategory.Combat, WeaponCategory.Effects };

    /// <summary>
    /// Step defaults to 0.1 and integer to false. Count-like settings pass 1 and true so they move
    /// in whole steps.
    /// </summary>
    static void Add(List<WeaponParameter> result, string key, string label, string hint,
        WeaponCategory category, float original, float min, float max,
        float step = 0.1f, bool integer = false)
    {
        // The lambda captures original, so Read returns the default given here on every call, not
        // a value stored elsewhere.
        result.Add(new WeaponParameter {
            Key = "a:spawner/" + key,
            Label = label, Hint = hint, Category = category,
            Min = min, Max = max, Step = step, Integer = integer,
            Read = () => original });
    }

    /// <summary>
    /// Returns a new list on each call, so callers never share entries.
    /// </summary>
    internal static List<WeaponParameter> Build()
    {
        var result = new List<WeaponParameter>();
        // The summoned unit is a text value flagged with UnitChoice rather than a number, so it
        // carries ReadText and no Min, Max or Read.
        result.Add(new WeaponParameter { Key = "a:spawner/unit",
            Label = "Spawn unit", Hint = "Choose an original or custom unit to summon on your team.",
            Category = WeaponCategory.Projectiles, Kind = WeaponValueKind.Text, UnitChoice = true,
            ReadText = () => "" });
        Add(result, "count", "Units per wave", "Number of units created each time the ability activates.", WeaponCategory.Projectiles, 1f, 1f, 50f, 1f, true);
        // A limit of zero disables the cap. For example, aliveLimit 3 pauses new waves while three
        // summons from this ability are alive.
        Add(result, "aliveLimit", "Living summon limit", "Pause spawning at this many living summons from this ability. Zero means unlimited.", WeaponCategory.Projectiles, 0f, 0f, 500f, 1f, true);
        Add(result, "totalLimit", "Total summon limit", "Maximum successful summons over the battle. Zero means unlimited.", WeaponCategory.Projectiles, 0f, 0f, 10000f, 1f, true);
        // The lower bound of 0.25 seconds keeps wave starts from happening every frame.
        Add(result, "interval", "Spawn interval", "Minimum seconds between wave starts. A staggered wave finishes before the next begins.", WeaponCategory.Firing, 5f, 0.25f, 60f, 0.25f);
        Add(result, "unitInterval", "Multi-unit interval", "Seconds between units in the same wave. Zero spawns them together; 0.5 staggers them by half a second.", WeaponCategory.Firing, 0f, 0f, 60f, 0.1f);
        Add(result, "firstDelay", "First spawn delay", "Seconds after the battle starts before the first wave. Zero spawns immediately.", WeaponCategory.Firing, 5f, 0f, 3600f, 0.25f);
        // Choice index 0 is GROUND and 1 is HEAD. Read returns 0, so ground is the default. Ground
        // placement casts a ray down from above the owner, while head placement uses the owner's
        // head position.
        result.Add(new WeaponParameter {
            Key = "a:spawner/level", Label = "Spawn height",
            Hint = "Place summons on the ground or at the primary unit's head height.",
            Category = WeaponCategory.Handling, Kind = WeaponValueKind.Choice,
            Choices = new[] { "GROUND", "HEAD" }, Min = 0f, Max = 1f, Read = () => 0f });
        // At the default of zero, the spawner behaviour computes the clearance as
        // clamp(ownerSize*0.95 + summonSize*0.8 + 0.45, 1.75, 9). For example, owner size 1 and
        // summon size 1 give 2.2 metres.
        Add(result, "distance", "Spawn distance", "Meters in front of the summoner. Zero uses automatic body clearance.", WeaponCategory.Handling, 0f, 0f, 100f, 0.25f);
        Add(result, "spread", "Spawn spread", "Random placement radius in meters around the spawn point. Zero uses one point.", WeaponCategory.Handling, 0f, 0f, 50f, 0.25f);
        Add(result, "facing", "Facing offset", "Turn summons relative to the summoner's facing, in degrees.", WeaponCategory.Handling, 0f, -180f, 180f, 5f);
        Add(result, "health", "Summon health", "Multiplier of the chosen unit's health. Its saved unit stays unchanged.", WeaponCategory.Combat, 1f, 0.01f, 100f, 0.1f);
        // This is the only multiplier whose range reaches below zero.
        Add(result, "damage", "Summon damage", "Multiplier of the chosen unit's damage. Negative values reverse its damage; zero uses 0.01x.", WeaponCategory.Combat, 1f, -100f, 100f, 0.1f);
        Add(result, "speed", "Summon movement speed", "Multiplier of the chosen unit's movement speed. Zero stops movement.", WeaponCategory.Combat, 1f, 0f, 100f, 0.1f);
        Add(result, "size", "Summon size", "Multiplier of the chosen unit's full body size.", WeaponCategory.Combat, 1f, 0.01f, 100f, 0.1f);
        // Max is the last label index, so every label in SpawnerEffectOptions can be chosen. Read
        // returns 0, which selects the first label.
        result.Add(new WeaponParameter {
            Key = "a:spawner/effect", Label = "Spawn effect",
            Hint = "Click to choose a native visual for each summon. Off shows no spawn effect.",
            Category = WeaponCategory.Effects, Kind = WeaponValueKind.Choice,
            Choices = SpawnerEffectOptions.Labels, Min = 0f,
            Max = SpawnerEffectOptions.Labels.Length - 1, Read = () => 0f });
        Add(result, "effectSize", "Effect size", "Visual size relative to the summoned unit. Does not change the unit's body size.", WeaponCategory.Effects, 1f, 0.1f, 10f);
        Add(result, "effectDuration", "Effect duration", "Maximum display time in seconds. A one-shot burst may finish sooner.", WeaponCategory.Effects, 2f, 0.1f, 30f);
        Add(result, "effectSpeed", "Effect playback speed", "Animation speed multiplier. Higher values play the visual faster.", WeaponCategory.Effects, 1f, 0.1f, 5f);
        Add(result, "effectHeight", "Effect height offset", "Move the visual up or down relative to the summon, in body-scaled meters.", WeaponCategory.Effects, 0f, -10f, 10f, 0.25f);
        return result;
    }
}
