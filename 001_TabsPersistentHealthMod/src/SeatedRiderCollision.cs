/*
 * Switches off physics collisions between a mounted rider's colliders and those of its vehicle and
 * of other riders on that vehicle. Each pair is switched back on once the two colliders stop
 * overlapping. Bind records the pairs, Seated starts a settle countdown, and FixedUpdate then
 * checks the pairs in round-robin batches. Release, disabling, destruction, death or dismount
 * restore every pair. A shared set of bound instances lets pairs tagged with a departing rider be
 * undone on the other riders too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

internal sealed class SeatedRiderCollision : MonoBehaviour
{
    /// <summary>
    /// Counts are FixedUpdate ticks: one full check 36 ticks after seating, then a check every 12
    /// ticks of at most 64 pairs, and a pair is restored after 2 clear checks in a row.
    /// </summary>
    private const int SettleTicks = 36, ReviewTicks = 12, ReviewBudget = 64, ClearReviews = 2;
    private static readonly HashSet<SeatedRiderCollision> Active = new();
    /// <summary>
    /// Clear counts consecutive checks without overlap; HasPassenger marks rider-to-rider pairs,
    /// whose Passenger reads as null once destroyed.
    /// </summary>
    private sealed class Pair { internal Collider Rider, Other; internal SeatedRiderCollision Passenger; internal bool HasPassenger; internal int Clear; }
    /// <summary>
    /// _settle is -1 before seating, counts down after Seated, and stays 0 during periodic checks.
    /// </summary>
    private int _sinceReview, _cursor, _settle = -1;
    private readonly List<Pair> _pairs = new();
    private Mount _mount;
    private Unit _rider, _vehicle;
    private Collider[] _colliders;
    private bool _released = true;

    internal static void Bind(Mount mount)
    {
        Unit rider = mount.GetComponent<Unit>(), vehicle = mount.OtherData?.unit;
        if (rider == null || vehicle == null || rider.IsRemotelyControlled || rider.api?.IsRemotelyControlled == true || CarBodySupport.IsCarBase(vehicle.unitBlueprint?.UnitBase)) return;
        SeatedRiderCollision grounding = mount.GetComponent<SeatedRiderCollision>() ?? mount.gameObject.AddComponent<SeatedRiderCollision>();
        // Reset first restores any pairs left from an earlier binding of a reused component.
        grounding.Reset(); grounding._mount = mount; grounding._rider = rider; grounding._vehicle = vehicle; grounding._released = false;
        // Keeps only colliders whose nearest Unit is this unit, leaving out colliders of any Unit
        // nested beneath it.
        Collider[] riderParts = rider.GetComponentsInChildren<Collider>(true).Where(collider => collider.GetComponentInParent<Unit>() == rider).ToArray();
        Collider[] vehicleParts = vehicle.GetComponentsInChildren<Collider>(true).Where(collider => collider.GetComponentInParent<Unit>() == vehicle).ToArray();
        grounding._colliders = riderParts;
        foreach (Collider riderCollider in riderParts)
            foreach (Collider vehicleCollider in vehicleParts) grounding.Ignore(riderCollider, vehicleCollider);
        foreach (SeatedRiderCollision other in Active)
        {
            if (other._vehicle != vehicle || other._mount == null || !other._mount.IsMounted) continue;
            foreach (Collider riderCollider in grounding._colliders)
                foreach (Collider otherRider in other._colliders) grounding.Ignore(riderCollider, otherRider, other);
        }
        Active.Add(grounding);
    }

    private void Ignore(Collider rider, Collider other, SeatedRiderCollision passenger = null)
    {
        // Pairs already ignored are not recorded, so this rider never restores a pair it did not
        // disable.
        if (rider == null || other == null || rider == other || Physics.GetIgnoreCollision(rider, other)) return;
        Physics.IgnoreCollision(rider, other, true);
        _pairs.Add(new Pair { Rider = rider, Other = other, Passenger = passenger, HasPassenger = passenger != null });
    }

    private static void Restore(Pair pair)
    {
        if (pair.Rider != null && pair.Other != null) Physics.IgnoreCollision(pair.Rider, pair.Other, false);
    }

    internal static void Seated(Mount mount)
    {
        SeatedRiderCollision grounding = mount ? mount.GetComponent<SeatedRiderCollision>() : null;
        if (grounding != null && !grounding._released) grounding._settle = SettleTicks;
    }

    internal static void Release(Mount mount)
    {
        SeatedRiderCollision grounding = mount ? mount.GetComponent<SeatedRiderCollision>() : null;
        if (grounding != null) grounding.Reset();
    }

    private void FixedUpdate()
    {
        if (_released) return;
        // A missing data object counts as dead, since null is not false.
        if (_mount == null || !_mount.IsMounted || _rider == null || _rider.dead || _rider.data?.Dead != false ||
            _vehicle == null || _vehicle.dead || _vehicle.data?.Dead != false) { Reset(); return; }
        for (int i = _pairs.Count - 1; i >= 0; i--)
        {
            Pair pair = _pairs[i];
            if (pair.HasPassenger && (pair.Passenger == null || pair.Passenger._released)) { Restore(pair); _pairs.RemoveAt(i); }
        }
        if (_settle < 0) return;
        // At zero, an unlimited budget with a threshold of 1 restores every pair that is not
        // overlapping at once.
        if (_settle > 0) { if (--_settle == 0) { _sinceReview = 0; Review(int.MaxValue, 1); } return; }
        if (++_sinceReview < ReviewTicks) return;
        _sinceReview = 0;
        Review(ReviewBudget, ClearReviews);
    }

    private void Review(int budget, int clearReviews)
    {
        int count = _pairs.Count;
        if (count == 0) return;
        int steps = Math.Min(budget, count);
        List<Pair> resolved = new();
        for (int step = 0; step < steps; step++)
        {
            // With 100 pairs and budget 64, one check covers 0–63 and leaves the cursor at 64. The
            // next covers 64–99 and 0–27, leaving the cursor at 28.
            Pair pair = _pairs[(_cursor + step) % count];
            if (RiderContact.Overlaps(pair.Rider, pair.Other)) { pair.Clear = 0; continue; }
            if (++pair.Clear >= clearReviews) resolved.Add(pair);
        }
        _cursor = (_cursor + steps) % count;
        // Removal waits until after the scan so the modulo indices stay valid.
        foreach (Pair pair in resolved) { Restore(pair); _pairs.Remove(pair); }
    }

    private void Reset()
    {
        _released = true;
        _settle = -1;
        Active.Remove(this);
        // Undoes pairs other riders hold against this one, so their colliders can touch this rider
        // again.
        foreach (SeatedRiderCollision other in Active)
            for (int i = other._pairs.Count - 1; i >= 0; i--)
                if (other._pairs[i].HasPassenger && other._pairs[i].Passenger == this) { Restore(other._pairs[i]); other._pairs.RemoveAt(i); }
        foreach (Pair pair in _pairs) Restore(pair);
        _pairs.Clear();
    }

    private void OnDisable() => Reset();
    private void OnDestroy() => Reset();
}

/// <summary>
/// After Mount.Fall, clears the rider seat alignment kept for that mount.
/// </summary>
[HarmonyPatch(typeof(Mount), "Fall")]
internal static class SeatedRiderDismountPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Postfix(Mount __instance) => RiderSeatAlignment.Clear(__instance);
}
