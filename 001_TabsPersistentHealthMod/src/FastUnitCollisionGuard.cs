/*
 * Each fixed step, for a locally controlled unit, sweeps a sphere from every core body's previous
 * collider centre to its current one. If that path crossed environment geometry, the whole ragdoll
 * is moved back to just before the earliest crossing. Initialize must run first: it lists the
 * unit's rigidbodies, pairs each with one primitive collider, and marks main rig, torso and head
 * as core. Previous centres carry over between steps and are cleared on disable, destroy,
 * reinitialisation or inactive steps, so the next step only records.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Compensates unexpected displacement of a locally controlled ragdoll's core colliders
    /// through environment geometry.
    /// </summary>
    [DefaultExecutionOrder(12000)]
    internal sealed class FastUnitCollisionGuard : MonoBehaviour
    {
        /// <summary>
        /// Per-rigidbody sweep state. HasPrevious says whether PreviousCenter and PreviousSpeed
        /// hold last step's values.
        /// </summary>
        private sealed class Body
        {
            internal Rigidbody Rig;
            internal Collider Collider;
            internal bool HasPrevious;
            internal Vector3 PreviousCenter;
            internal float PreviousSpeed;
            internal bool Core;
        }

        private Landfall.TABS.Unit _unit;
        private readonly List<Body> _bodies = new List<Body>();
        /// <summary>
        /// Reused hit buffer. A cast that fills all 48 slots falls back to SphereCastAll below.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[48];
        private Rigidbody[] _rigs;
        private Vector3[] _positions;

        internal void Initialize(Landfall.TABS.Unit unit)
        {
            ResetSweep();
            _unit = unit;
            _bodies.Clear();
            if (unit == null) return;
            _rigs = unit.GetComponentsInChildren<Rigidbody>(true);
            _positions = new Vector3[_rigs.Length];
            foreach (var rig in _rigs)
            {
                // Rigs belonging to a nested unit, or under a Holdable, are not tracked as bodies.
                if (rig == null || rig.GetComponentInParent<Landfall.TABS.Unit>() != unit
                    || rig.GetComponentInParent<Holdable>() != null) continue;
                Collider collider = null;
                foreach (var candidate in rig.GetComponentsInChildren<Collider>(true))
                {
                    if (candidate.attachedRigidbody != rig || candidate.isTrigger) continue;
                    // Only the first non-trigger sphere, capsule or box directly attached to this
                    // rig is used; rigs without one are skipped.
                    if (!(candidate is SphereCollider || candidate is CapsuleCollider || candidate is BoxCollider))
                        continue;
                    collider = candidate;
                    break;
                }
                if (collider == null) continue;
                _bodies.Add(new Body
                {
                    Rig = rig,
                    Collider = collider,
                    Core = rig == unit.data?.mainRig || rig.transform == unit.data?.torso
                        || rig.transform == unit.data?.head
                });
            }
        }

        private void FixedUpdate()
        {
            if (!BetterTracingPlugin.IsEnabled() || !TracingGeometry.IsLocallyControlled(_unit))
            {
                ResetSweep();
                return;
            }
            // The smallest hit fraction across all core bodies wins, and only that one correction
            // is applied.
            float earliest = 1f;
            Vector3 recoveryCorrection = Vector3.zero;
            Vector3 recoveryNormal = Vector3.zero;
            foreach (var body in _bodies)
            {
                if (!body.Core) continue;
                var rig = body.Rig;
                if (rig == null || body.Collider == null || !body.Collider.enabled || rig.isKinematic
                    || !rig.detectCollisions)
                {
                    body.HasPrevious = false;
                    continue;
                }
                var bounds = body.Collider.bounds;
                var center = bounds.center;
                var extents = bounds.extents;
                // Example: extents 0.2, 0.3, 0.1 give 0.1 × 0.75 = 0.075. The result is clamped to
                // 0.035–0.75.
                float radius = Mathf.Clamp(Mathf.Min(extents.x, Mathf.Min(extents.y, extents.z)) * 0.75f,
                    0.035f, 0.75f);
                float speed = rig.velocity.magnitude;
                if (body.HasPrevious && IsPhysicalStep(body.PreviousCenter, center, body.PreviousSpeed,
                    speed, Time.fixedDeltaTime, radius))
                {
                    var motion = center - body.PreviousCenter;
                    float distance = motion.magnitude;
                    int count = Physics.SphereCastNonAlloc(body.PreviousCenter, radius, motion / distance,
                        _hits, distance, ~0, QueryTriggerInteraction.Ignore);
                    // When the buffer fills, hits may have been dropped, so all of them are
                    // fetched again.
                    var hits = count == _hits.Length
                        ? Physics.SphereCastAll(body.PreviousCenter, radius, motion / distance, distance,
                            ~0, QueryTriggerInteraction.Ignore)
                        : _hits;
                    if (!ReferenceEquals(hits, _hits)) count = hits.Length;
                    for (int index = 0; index < count; index++)
                    {
                        var hit = hits[index];
                        if (!TracingGeometry.IsEnvironment(hit.collider, _unit, body.Collider)
                            || hit.distance <= 1e-3f || !CrossedSurface(body.PreviousCenter, center,
                            hit.point, hit.normal)) continue;
                        // Example: hit at 0.5 along a 1.0 motion gives fraction 0.48, stopping
                        // 0.02 short of the surface. The order of hits does not matter, since only
                        // the minimum is kept.
                        float fraction = Mathf.Clamp01((hit.distance - 0.02f) / distance);
                        if (fraction >= earliest) continue;
                        earliest = fraction;
                        // Offset that takes the current centre back to the point at that fraction
                        // along the motion.
                        recoveryCorrection = body.PreviousCenter + motion * fraction - center;
                        recoveryNormal = hit.normal;
                    }
                }
            }
            if (earliest < 1f && TracingGeometry.IsFinite(recoveryCorrection))
                RecoverRagdoll(recoveryCorrection, recoveryNormal);
            foreach (var body in _bodies)
            {
                if (!body.Core) continue;
                // Previous centres are recorded after any recovery, so they describe the corrected
                // pose.
                body.HasPrevious = body.Rig != null && body.Collider != null && body.Collider.enabled
                    && !body.Rig.isKinematic && body.Rig.detectCollisions;
                if (!body.HasPrevious) continue;
                body.PreviousCenter = body.Collider.bounds.center;
                body.PreviousSpeed = body.Rig.velocity.magnitude;
            }
        }

        /// <summary>
        /// Accepts moves longer than the larger of 0.04 and half the radius, but no longer than
        /// twice the faster speed times deltaTime plus 0.35. Example: speed 10, step 0.02, radius
        /// 0.1 accepts 0.05 to 0.75, which skips jitter and teleports.
        /// </summary>
        internal static bool IsPhysicalStep(Vector3 previous, Vector3 current, float previousSpeed,
            float currentSpeed, float deltaTime, float radius)
        {
            if (!TracingGeometry.IsFinite(previous) || !TracingGeometry.IsFinite(current)
                || float.IsNaN(previousSpeed) || float.IsInfinity(previousSpeed)
                || float.IsNaN(currentSpeed) || float.IsInfinity(currentSpeed)
                || deltaTime <= 0f) return false;
            float distance = (current - previous).magnitude;
            float maxSpeed = Mathf.Max(previousSpeed, currentSpeed) * deltaTime * 2f + 0.35f;
            return distance > Mathf.Max(0.04f, radius * 0.5f) && distance <= maxSpeed;
        }

        /// <summary>
        /// True only when the start lies more than 0.01 in front of the hit plane and the end more
        /// than 0.01 behind it, with a usable normal.
        /// </summary>
        internal static bool CrossedSurface(Vector3 previous, Vector3 current, Vector3 point, Vector3 normal)
        {
            return normal.sqrMagnitude > 0.5f && Vector3.Dot(previous - point, normal) > 0.01f
                && Vector3.Dot(current - point, normal) < -0.01f;
        }

        /// <summary>
        /// Example: velocity (0,-5,2) against normal (0,1,0) becomes (0,0,2), and outward velocity
        /// is left as is.
        /// </summary>
        internal static Vector3 RemoveInwardVelocity(Vector3 velocity, Vector3 normal)
        {
            float inward = Vector3.Dot(velocity, normal);
            return inward < 0f ? velocity - normal * inward : velocity;
        }

        private void RecoverRagdoll(Vector3 correction, Vector3 normal)
        {
            // Positions are recorded first because moving the unit transform also moves child
            // rigs, and each rig must end up shifted exactly once.
            for (int index = 0; index < _rigs.Length; index++)
                if (_rigs[index] != null) _positions[index] = _rigs[index].position;
            _unit.transform.position += correction;
            for (int index = 0; index < _rigs.Length; index++)
            {
                var rig = _rigs[index];
                if (rig == null || rig.GetComponentInParent<Landfall.TABS.Unit>() != _unit) continue;
                rig.position = _positions[index] + correction;
                if (!rig.isKinematic)
                    rig.velocity = RemoveInwardVelocity(rig.velocity, normal);
            }
            // Pushes the transform changes to the physics scene immediately.
            Physics.SyncTransforms();
        }

        private void ResetSweep()
        {
            foreach (var body in _bodies) body.HasPrevious = false;
        }

        private void OnDisable() { ResetSweep(); }
        private void OnDestroy() { ResetSweep(); }
    }
}
