/*
 * Provides geometry and ownership checks for tracing. It runs penetration queries against a single
 * hidden capsule collider that is created on first use and reused afterwards. It filters colliders
 * down to free-standing environment, checks vectors for finite values, and tests whether a unit is
 * an active, locally controlled, unmounted body. ReleaseQueryCollider destroys the shared capsule,
 * and the next query creates it again.
 */
using Landfall.TABS;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Tabs.PersistentHealth.Mod
{
    internal static class TracingGeometry
    {
        /// <summary>
        /// The shared query collider. Every call overwrites its radius and height.
        /// </summary>
        private static CapsuleCollider s_queryCapsule;

        /// <summary>
        /// Computes terrain penetration from a fixed capsule shape located at an
        /// explicit ground position. This avoids transform mutation, collider
        /// enable/disable churn, overlap creation, and hierarchy rebuilds.
        /// </summary>
        internal static bool CapsulePenetration(
            Vector3 ground, float radius, float height, Collider obstacle,
            out Vector3 direction, out float distance)
        {
            // Built only once. The collider is disabled so it takes no part in simulation, and
            // direction 1 aligns the capsule with the Y axis.
            if (s_queryCapsule == null)
            {
                var shell = new GameObject("BetterTracing_OverlapQuery")
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                Object.DontDestroyOnLoad(shell);
                s_queryCapsule = shell.AddComponent<CapsuleCollider>();
                s_queryCapsule.enabled = false;
                s_queryCapsule.direction = 1;
            }

            s_queryCapsule.radius = radius;
            s_queryCapsule.height = height;
            // The capsule's center is placed half its height plus 0.1 above ground, so its bottom
            // sits 0.1 above the ground point. With height 2, the center is 1.1 above ground.
            return Physics.ComputePenetration(
                s_queryCapsule, ground + Vector3.up * (height * 0.5f + 0.1f), Quaternion.identity,
                obstacle, obstacle.transform.position, obstacle.transform.rotation,
                out direction, out distance);
        }

        internal static void ReleaseQueryCollider()
        {
            // Setting the field to null makes the next CapsulePenetration call build a new shell.
            if (s_queryCapsule != null) Object.Destroy(s_queryCapsule.gameObject);
            s_queryCapsule = null;
        }

        internal static bool IsEnvironment(Collider collider, Unit unit, Collider body = null)
        {
            // Rejects colliders that belong to any Unit or to the given unit's hierarchy, weapons
            // connected to a holder, and held holdables. When body is given, the pair must also be
            // allowed to collide, both by layer and by individual collider pair.
            if (collider == null || !collider.enabled || collider.isTrigger)
                return false;

            var owner = collider.GetComponentInParent<Unit>();
            if (owner != null || collider.transform.IsChildOf(unit.transform))
                return false;

            var weapon = collider.GetComponentInParent<Weapon>();
            if (weapon != null && weapon.connectedData != null)
                return false;

            var holdable = collider.GetComponentInParent<Holdable>();
            if (holdable != null && holdable.holderData != null)
                return false;

            return body == null
                || (!Physics.GetIgnoreLayerCollision(body.gameObject.layer, collider.gameObject.layer) && !Physics.GetIgnoreCollision(body, collider));
        }

        internal static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
                && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        internal static bool IsLocallyControlled(Unit unit)
        {
            // The cast to object tests the reference only. Every condition must hold, and riders
            // and units that carry a Mount component are excluded.
            return (object)unit != null && unit.api != null && unit.api.Active && !unit.dead
                && unit.data != null && !unit.data.Dead
                && !unit.api.IsRemotelyControlled && !unit.IsRemotelyControlled && !unit.IsRider
                && unit.GetComponent<Mount>() == null;
        }
    }
}
