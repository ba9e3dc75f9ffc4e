/*
 * Turns off collisions between every collider pair of two units, including inactive ones, and
 * records each pair it changed. Restore re-enables only those pairs, and Apply calls Restore
 * first, so only the latest two units are affected.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

internal sealed class ArenaRooftopPeerCollisions
{
    private readonly List<KeyValuePair<Collider, Collider>> owned =
        new List<KeyValuePair<Collider, Collider>>();

    internal void Apply(Unit first, Unit second)
    {
        Restore();
        if (!first || !second) return;
        var firstColliders = first.GetComponentsInChildren<Collider>(true);
        var secondColliders = second.GetComponentsInChildren<Collider>(true);
        foreach (var collider in firstColliders)
            foreach (var other in secondColliders)
            {
                // Pairs that were already ignored are not recorded, so Restore leaves them
                // ignored.
                if (!collider || !other || collider == other ||
                    Physics.GetIgnoreCollision(collider, other)) continue;
                Physics.IgnoreCollision(collider, other, true);
                owned.Add(new KeyValuePair<Collider, Collider>(collider, other));
            }
    }

    internal void Restore()
    {
        foreach (var value in owned)
            if (value.Key && value.Value) Physics.IgnoreCollision(value.Key, value.Value, false);
        owned.Clear();
    }
}
