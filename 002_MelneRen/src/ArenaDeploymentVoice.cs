/*
 * Plays a unit's placement cry through the game's SoundPlayer at reduced volume. It reaches the
 * player's source and play methods by reflection and uses a cached shallow copy of the bank's
 * effect, with the cooldown and instance cap lifted. ArenaDeploymentAudioWindow tracks the source
 * it plays on for the placed unit and every other Unit under its roots, and PlayAmbient drops
 * vocal sounds while that window is Quiet. In MelneRen mode, Harmony prefixes on the
 * WeaponHandler, RangeWeapon and MeleeWeapon Attack methods skip the original while
 * ArenaUnitDeployment reports the unit as deploying.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
/// <summary>
/// Quieter placement cries, played from a cached copy of the shared sound effect.
/// </summary>
internal static class ArenaDeploymentVoice
{
    internal const float VolumeMultiplier = 0.19992f;
    private static readonly MethodInfo Clone = AccessTools.Method(typeof(object), "MemberwiseClone");
    private static readonly MethodInfo Source = AccessTools.Method(typeof(SoundPlayer), "GetAvailableSource");
    private static readonly MethodInfo Play = AccessTools.Method(typeof(SoundPlayer), "Play");
    /// <summary>
    /// Copies are keyed by the live effect and are valid only for the bank held in bank, so they
    /// are dropped when the player's bank changes.
    /// </summary>
    private static readonly Dictionary<SoundEffectInstance, SoundEffectInstance> effects
        = new Dictionary<SoundEffectInstance, SoundEffectInstance>();
    private static SoundBank bank;

    internal static void OnPlaced(Landfall.TABS.Unit unit)
    {
        var sounds = unit.GetComponentInChildren<UnitSounds>();
        var path = sounds != null ? sounds.VocalPathData : null;
        if (path == null) path = unit.unitBlueprint != null ? unit.unitBlueprint.VocalPathData : null;
        // Vocal data comes from UnitSounds first, then from the blueprint.
        if (path == null || string.IsNullOrEmpty(path.Effect)) return;
        var player = ServiceLocator.GetService<SoundPlayer>();
        if (!player || !player.soundBank) return;
        if (bank != player.soundBank) { effects.Clear(); bank = player.soundBank; }
        var live = player.soundBank.GetSoundEffectNonAlloc(path.Category, path.Effect,
            path.EffectVolume, path.EffectPitch);
        // Effects without clips in their first clip type are skipped before any copy is made or
        // source taken.
        if (live == null || live.clipTypes == null || live.clipTypes.Length == 0
            || live.clipTypes[0].clips == null || live.clipTypes[0].clips.Length == 0) return;
        // The copy drops the shared effect's cooldown and instance cap.
        if (!effects.TryGetValue(live, out var effect))
        {
            // MemberwiseClone is shallow, so the clip arrays stay shared with the live effect;
            // only the fields set below differ.
            effect = (SoundEffectInstance)Clone.Invoke(live, null);
            effect.cooldown = 0f;
            effect.maxInstances = int.MaxValue;
            // Played as 2D sound.
            effect.spatialBlend = 0f;
            effects.Add(live, effect);
        }
        var src = (AudioPlayer)Source.Invoke(player, null);
        src.transformToFollow = null;
        // If sounds is null, path came from the blueprint, so the blueprint is non-null here.
        float pitch = sounds != null ? sounds.Pitch : unit.unitBlueprint.VoicePitch;
        Play.Invoke(player, new object[]
        {
            effect, src, VolumeMultiplier, unit.transform.position,
            SoundEffectVariations.MaterialType.None, null, pitch
        });
        // Only a source that Play actually claimed is quieted further and tracked.
        if (src.source != null && src.isUsed)
        {
            src.source.volume = ArenaDeploymentAudioPolicy.ReducedVolume(src.source.volume, VolumeMultiplier);
            ArenaDeploymentAudioWindow.Track(unit, src);
            foreach (GameObject root in unit.spawnedObjects ?? new[] { unit.gameObject })
                if (root != null)
                    foreach (Landfall.TABS.Unit joined in root.GetComponentsInChildren<Landfall.TABS.Unit>())
                        if (joined != unit) ArenaDeploymentAudioWindow.Track(joined, src);
        }
    }

    internal static void PlayAmbient(UnitSounds sounds, int vocalType, float strength, Vector3 position)
    {
        if (!sounds) return;
        if (MelneRen.Selected)
        {
            var unit = sounds.GetComponentInParent<Landfall.TABS.Unit>();
            var window = unit ? unit.GetComponent<ArenaDeploymentAudioWindow>() : null;
            if (window && window.Quiet) return;
        }
        sounds.PlayVocalSound(vocalType, strength, position);
    }
}

/// <summary>Keeps a landing unit from attacking.</summary>
[HarmonyPatch(typeof(WeaponHandler), "Attack")]
internal static class ArenaDeploymentHandlerGate
{
    /// <summary>
    /// Priority.First puts this prefix ahead of other patches' prefixes; returning false skips the
    /// original Attack.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(WeaponHandler __instance)
    {
        return !MelneRen.Selected
            || !ArenaUnitDeployment.Deploying(__instance.GetComponentInParent<Landfall.TABS.Unit>());
    }
}

[HarmonyPatch(typeof(RangeWeapon), "Attack")]
internal static class ArenaDeploymentRangeGate
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(RangeWeapon __instance)
    {
        return !ArenaDeploymentWeaponGate.Blocks(__instance);
    }
}

[HarmonyPatch(typeof(MeleeWeapon), "Attack")]
internal static class ArenaDeploymentMeleeGate
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(MeleeWeapon __instance)
    {
        return !ArenaDeploymentWeaponGate.Blocks(__instance);
    }
}

internal static class ArenaDeploymentWeaponGate
{
    internal static bool Blocks(Weapon weapon)
    {
        if (!MelneRen.Selected || !weapon) return false;
        var unit = weapon.connectedData != null ? weapon.connectedData.unit : null;
        // The owner comes from connectedData when it is set, else from the nearest Unit up the
        // hierarchy; a null unit is passed on as it is.
        if (!unit) unit = weapon.GetComponentInParent<Landfall.TABS.Unit>();
        return ArenaUnitDeployment.Deploying(unit);
    }
}
