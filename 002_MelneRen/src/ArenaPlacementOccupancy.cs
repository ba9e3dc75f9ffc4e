/*
 * Reports whether any unit within 0.65 units of a point blocks placement. The reused buffer
 * doubles whenever a query fills it, since a full buffer may mean hits were cut off. Past 4096 it
 * switches to an allocating query. Slots are nulled after use so no collider stays referenced.
 */
using Landfall.TABS;
using UnityEngine;

internal sealed class ArenaPlacementOccupancy {
    private Collider[] buffer = new Collider[64];

    internal bool Blocked(Vector3 point) {
        int count;
        while ((count = UnityEngine.Physics.OverlapSphereNonAlloc(point, 0.65f, buffer)) == buffer.Length) {
            if (buffer.Length >= 4096) {
                System.Array.Clear(buffer, 0, buffer.Length);
                foreach (var value in UnityEngine.Physics.OverlapSphere(point, 0.65f)) {
                    if (ArenaDeploymentCollision.BlocksPlacement(value.GetComponentInParent<Unit>())) return true;
                }
                return false;
            }
            buffer = new Collider[buffer.Length * 2];
        }
        var blocked = false;
        for (var i = 0; i < count; i++) {
            var value = buffer[i];
            buffer[i] = null;
            if (!blocked && ArenaDeploymentCollision.BlocksPlacement(value.GetComponentInParent<Unit>())) blocked = true;
        }
        return blocked;
    }
}
