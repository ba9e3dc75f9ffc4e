/*
 * Re-runs a melee weapon's native collision handler while its blade keeps touching an attackable
 * building mid-swing. Unity raises OnCollisionEnter only when contact begins, so a blade already
 * resting on a building would otherwise not hit while contact lasts. A Harmony postfix on
 * CollisionWeapon.Start attaches one contact component per melee weapon and fills in its
 * references. The component's OnCollisionStay then forwards qualifying contacts to the private
 * handler through a cached delegate.
 */
using System;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.AI.Events;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.AI.Systems.Modifiers;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Pathfinding;
using ToyBox;
using UI.Overhead;
using UnityEngine;
using UnityEngine.UI;

internal static class ArenaBuildingContactPolicy
{
    /// <summary>
    /// All four must hold: swinging, inside the damage window, an enemy building, and not the
    /// health last hit by this weapon.
    /// </summary>
    internal static bool Replay(bool swinging, bool damageWindow, bool enemyBuilding, bool alreadyHit)
    { return swinging && damageWindow && enemyBuilding && !alreadyHit; }
}

internal sealed class ArenaBuildingMeleeContact : MonoBehaviour
{
    /// <summary>
    /// Filled in by the Start postfix; until then, the checks below return early.
    /// </summary>
    internal CollisionWeapon Hit;
    internal MeleeWeapon Melee;
    internal Holdable Held;
    // The native handler is the private OnCollisionEnter(Collision) of the weapon.
    private static readonly Action<CollisionWeapon, Collision> NativeContact = (Action<CollisionWeapon, Collision>)AccessTools.Method(typeof(CollisionWeapon), "OnCollisionEnter").CreateDelegate(typeof(Action<CollisionWeapon, Collision>));

    private void OnCollisionStay(Collision collision)
    {
        if (!Hit || !Melee || !Melee.isSwinging || !Melee.canDealDamage || (Held && !Held.held) || !collision.rigidbody) return;
        var session = ArenaSession.Current; if (!MelneRen.Selected || !session || !session.SpellsPlaying) return;
        var owner = Melee.connectedData; var unit = owner ? owner.unit : null;
        // Ignores units outside the session's scene and preview samples.
        if (!unit || !owner || owner.Dead || unit.gameObject.scene != session.gameObject.scene || ArenaPreviewNative.IsSample(unit)) return;
        var body = collision.rigidbody.GetComponentInParent<ArenaPlaceableBuilding>(); if (!body || !body.CanBeAttackedBy(unit)) return;
        // Comparing with lastHitHealth keeps one swing from hitting the same building on every
        // stay frame.
        var health = collision.rigidbody.GetComponentInParent<Damagable>(); if (!health || !ArenaBuildingContactPolicy.Replay(Melee.isSwinging, Melee.canDealDamage, true, Hit.lastHitHealth == health)) return;
        NativeContact(Hit, collision);
    }
}

[HarmonyPatch(typeof(CollisionWeapon), "Start")]
internal static class ArenaBuildingMeleeContactPatch
{
    private static void Postfix(CollisionWeapon __instance)
    {
        if (!MelneRen.Selected || !__instance || ArenaPreviewNative.IsSample(__instance)) return;
        var melee = __instance.GetComponent<MeleeWeapon>(); if (!melee) return;
        var contact = __instance.GetComponent<ArenaBuildingMeleeContact>();
        // Reuses an existing component, so a repeated Start does not stack duplicates.
        if (!contact) contact = __instance.gameObject.AddComponent<ArenaBuildingMeleeContact>();
        contact.Hit = __instance; contact.Melee = melee; contact.Held = __instance.GetComponent<Holdable>();
    }
}
