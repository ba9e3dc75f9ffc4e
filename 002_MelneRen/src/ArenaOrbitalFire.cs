/*
 * Makes a unit burn with the game's own fire-arrow damage-over-time effect instead of a separate
 * damage loop. Ensure finds the effect prefab among loaded assets. Apply either reuses a matching
 * burn already under the unit or instantiates a new one, then writes the unit references, the burn
 * length and a per-stack damage through Harmony field references, so that the curve-weighted burn
 * adds up to the requested total. Each applied effect is recorded with its unit in a weak table,
 * and the Update prefix consults MayUpdate so those burns hold still while their arena is paused.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

/// <summary>
/// Applies the game's own burning state by instantiating its native fire-arrow
/// effect on a unit. The effect's damage per stack is scaled so the whole burn
/// deals the requested total over the requested time; crown towers get a
/// reduced damage multiplier.
/// </summary>
internal static class ArenaOrbitalFire
{
    /// <summary>
    /// Maps each effect Apply has touched to its target unit. The keys are weak, so destroyed
    /// effects drop out without any cleanup.
    /// </summary>
    static readonly ConditionalWeakTable<DamageOverTimeEffect, Owner> owned = new ConditionalWeakTable<DamageOverTimeEffect, Owner>();
    /// <summary>
    /// Field references into private members of the native effect, resolved by name once and used
    /// for both reads and writes.
    /// </summary>
    static readonly AccessTools.FieldRef<DamageOverTimeEffect, float> PerStack = AccessTools.FieldRefAccess<DamageOverTimeEffect, float>("damagePerStack");
    static readonly AccessTools.FieldRef<DamageOverTimeEffect, float> EffectTime = AccessTools.FieldRefAccess<DamageOverTimeEffect, float>("effectTime");
    static readonly AccessTools.FieldRef<DamageOverTimeEffect, float> Duration = AccessTools.FieldRefAccess<DamageOverTimeEffect, float>("effectDuration");
    static readonly AccessTools.FieldRef<DamageOverTimeEffect, AnimationCurve> Curve = AccessTools.FieldRefAccess<DamageOverTimeEffect, AnimationCurve>("damageCurve");
    static readonly AccessTools.FieldRef<DamageOverTimeEffect, Unit> UnitField = AccessTools.FieldRefAccess<DamageOverTimeEffect, Unit>("unit");
    static readonly AccessTools.FieldRef<DamageOverTimeEffect, HealthHandler> Health = AccessTools.FieldRefAccess<DamageOverTimeEffect, HealthHandler>("health");
    static readonly AccessTools.FieldRef<DamageOverTimeEffect, DataHandler> Data = AccessTools.FieldRefAccess<DamageOverTimeEffect, DataHandler>("data");
    static readonly AccessTools.FieldRef<DamageOverTimeEffect, UnitColorHandler> Colors = AccessTools.FieldRefAccess<DamageOverTimeEffect, UnitColorHandler>("colorHandler");
    /// <summary>
    /// Cached area under the damage curve, where -1 means not computed yet; Ensure and Release
    /// reset it whenever the prefab changes.
    /// </summary>
    static float curveMean = -1f;

    internal static DamageOverTimeEffect Prefab { get; private set; }

    internal static void Ensure()
    {
        if (Prefab) return;
        // Only prefab assets qualify, because an object whose scene is not valid is not part of a
        // loaded scene; live burns on units are skipped.
        var effects = Resources.FindObjectsOfTypeAll<DamageOverTimeEffect>().Where(p => p && !p.gameObject.scene.IsValid() && p.name == "6__E_FireArrowEffect").ToArray();
        if (effects.Length == 0)
        {
            throw new InvalidOperationException("The native fire-arrow burn (6__E_FireArrowEffect) is not loaded; no substitute fire was applied.");
        }
        Prefab = effects[0];
        curveMean = -1f;
    }

    /// <summary>
    /// Approximates the area under the damage curve across one effect duration by sampling it 64
    /// times at midpoints. A missing or empty curve counts as 1 everywhere, so a flat 4 s duration
    /// gives 64 × 1 / 64 × 4 = 4. The 0.05 floor keeps the division in Apply bounded, and the first
    /// result is reused on later calls.
    /// </summary>
    static float Mean(DamageOverTimeEffect effect)
    {
        if (curveMean > 0f) return curveMean;
        AnimationCurve curve = Curve(effect);
        float span = Mathf.Max(0.01f, Duration(effect)), total = 0f;
        for (int i = 0; i < 64; i++) total += curve != null && curve.length > 0 ? curve.Evaluate((i + 0.5f) / 64f * span) : 1f;
        curveMean = Mathf.Max(0.05f, total / 64f * span);
        return curveMean;
    }

    internal static void Apply(Unit unit, float totalDamage, float seconds, bool crownTower)
    {
        // Dead, missing or non-positive requests return before Ensure can throw.
        if (!unit || !unit.data || unit.data.Dead || totalDamage <= 0f || seconds <= 0f) return;
        Ensure();
        DamageOverTimeEffect effect = null;
        // Inactive children are searched too. A match must share the prefab's effect ID and belong
        // to this unit itself, not to a unit nested under it.
        var existing = unit.GetComponentsInChildren<DamageOverTimeEffect>(true);
        for (int i = 0; i < existing.Length; i++)
        {
            DamageOverTimeEffect candidate = existing[i];
            if (candidate.effectID == Prefab.effectID && candidate.GetComponentInParent<Unit>() == unit) { effect = candidate; break; }
        }
        bool created = !effect;
        if (created)
        {
            // A new burn is parented to the unit and placed at its main rig when one exists.
            effect = UnityEngine.Object.Instantiate(Prefab, unit.transform, false);
            effect.transform.SetPositionAndRotation(unit.data.mainRig ? unit.data.mainRig.position : unit.transform.position, Quaternion.identity);
            effect.ShouldSkipDeadTests = false;
        }
        // These fields are written on both paths so that a reused effect is pointed at the current
        // unit's handlers.
        UnitField(effect) = unit;
        Health(effect) = unit.data.healthHandler;
        Data(effect) = unit.data;
        if (!Colors(effect)) Colors(effect) = unit.GetComponentInChildren<UnitColorHandler>();
        // The requested seconds are stored relative to the prefab duration: 4 s on a 2 s effect
        // stores 2.
        EffectTime(effect) = seconds / Mathf.Max(0.01f, Duration(effect));
        // Dividing the total by the curve area makes the burn sum to the request; with an area of
        // 4, a total of 200 gives 50 per stack.
        PerStack(effect) = totalDamage / Mean(effect);
        effect.damageMultiplier = crownTower ? 0.6f : 1f;
        // The old entry is removed first because ConditionalWeakTable.Add throws when the key
        // already exists.
        owned.Remove(effect);
        owned.Add(effect, new Owner { Unit = unit });
        // A new burn is started with DoEffect, while an existing one is refreshed with Ping.
        if (created) effect.DoEffect(); else effect.Ping();
    }

    /// <summary>
    /// Unowned effects, and effects whose unit is gone, always update. Owned effects update only
    /// while their scene's arena simulation is inactive or playing.
    /// </summary>
    internal static bool MayUpdate(DamageOverTimeEffect effect) => !owned.TryGetValue(effect, out Owner owner) || !owner.Unit || !ArenaSpellSimulation.Active(owner.Unit.gameObject.scene) || ArenaSpellSimulation.Playing(owner.Unit.gameObject.scene);
    internal static bool Ours(DamageOverTimeEffect effect) => effect && owned.TryGetValue(effect, out _);
    internal static void Release()
    {
        Prefab = null; curveMean = -1f;
    }
    sealed class Owner { internal Unit Unit; }
}

/// <summary>
/// Holds burns applied by the arena while its simulation is paused.
/// </summary>
[HarmonyPatch(typeof(DamageOverTimeEffect), "Update")]
static class ArenaOrbitalFirePausePatch
{
    /// <summary>
    /// Returning false skips the native Update for that frame.
    /// </summary>
    static bool Prefix(DamageOverTimeEffect __instance) => ArenaOrbitalFire.MayUpdate(__instance);
}
