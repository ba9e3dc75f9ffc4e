/*
 * Temporarily stops the held item and the hand and arm colliders of a tower-defending unit from
 * colliding with the tower's damage, visual and cannon colliders. Each pair it disables is
 * recorded, so Restore re-enables only those pairs. Pairs that were already ignored are left out
 * of the record and keep that state.
 */
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;

internal sealed class ArenaRooftopCollisions
{
    private readonly List<KeyValuePair<Collider, Collider>> owned =
        new List<KeyValuePair<Collider, Collider>>();

    /// <summary>
    /// Always restores earlier pairs first, so calling it again replaces the previous set rather
    /// than adding to it.
    /// </summary>
    internal void Apply(Unit actor, ArenaTower tower)
    {
        Restore();
        if (!MelneRen.Selected || !ArenaTowerDefender.Is(actor) || !actor.data || !tower) return;
        var safe = new List<Collider>();
        if (tower.DamageCollider) safe.Add(tower.DamageCollider);
        foreach (var root in new[] { tower.Visual, tower.Cannon })
            if (root) safe.AddRange(root.GetComponentsInChildren<Collider>(true));
        // Distinct removes colliders found under more than one root, so each pair is handled only
        // once.
        var safeColliders = safe.Distinct().ToArray();
        foreach (var collider in actor.GetComponentsInChildren<Collider>(true))
        {
            if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
            var data = actor.data;
            // Only colliders under a Holdable or under either hand or arm transform are used;
            // other body colliders keep colliding with the tower.
            if (!(collider.GetComponentInParent<Holdable>() || InPart(collider, data.leftHand) ||
                InPart(collider, data.rightHand) || InPart(collider, data.leftArm) ||
                InPart(collider, data.rightArm))) continue;
            foreach (var other in safeColliders)
            {
                // Inactive or disabled tower colliders are skipped. Pairs that Physics already
                // ignores are skipped too, so Restore will not re-enable them.
                if (!other || other == collider || !other.enabled ||
                    !other.gameObject.activeInHierarchy || Physics.GetIgnoreCollision(collider, other)) continue;
                Physics.IgnoreCollision(collider, other, true);
                owned.Add(new KeyValuePair<Collider, Collider>(collider, other));
            }
        }
    }

    private static bool InPart(Collider collider, Transform part)
    {
        return part && collider.transform.IsChildOf(part);
    }

    /// <summary>
    /// Destroyed colliders are skipped; the list is cleared either way.
    /// </summary>
    internal void Restore()
    {
        foreach (var value in owned)
            if (value.Key && value.Value)
                Physics.IgnoreCollision(value.Key, value.Value, false);
        owned.Clear();
    }
}
