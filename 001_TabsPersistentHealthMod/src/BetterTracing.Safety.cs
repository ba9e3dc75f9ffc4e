/*
 * Gives each unit a local detour steerer and a set of ground and clearance probes built on
 * raycasts and capsule queries, and hooks them into unit setup and movement calls through Harmony
 * patches. After a unit's ECS initialization, a patch attaches and initializes the avoider.
 * Prefixes on SetMovementSpeed and SetLookDirection record the latest requested speed, time and
 * direction, and can swap that direction for a detour. In LateUpdate the avoider re-probes the
 * straight path toward its enemy target every 0.15 seconds, picks a deflected angle when the path
 * is blocked, and re-issues look and speed commands while flagged as applying, so its own calls
 * are not recorded as new requests. While it steers, the tracing controller's LateUpdate is
 * skipped; the melee distance rules at the end are standalone helpers.
 */
namespace Tabs.PersistentHealth.Mod
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using BepInEx;
    using HarmonyLib;
    using Landfall.TABS;
    using Landfall.TABS.AI;
    using UnityEngine;

    /// <summary>
    /// The high execution order makes this LateUpdate run after the LateUpdate of components with a
    /// lower order, so its commands are issued after theirs in each frame.
    /// </summary>
    [DefaultExecutionOrder(11000)]
    internal sealed class LocalObstacleAvoidance : MonoBehaviour
    {
        /// <summary>
        /// This is the weakest upward normal component accepted as ground for general snapping. The
        /// detour constant below is stricter and is also reused as a plain 0.6 ratio in the
        /// standing-height checks.
        /// </summary>
        private const float NativeGroundNormalY = 0.1736f;
        private const float DetourGroundNormalY = 0.6f;
        private Unit _unit;
        private UnitAPI _api;
        private Collider _body;
        private Unit _target;
        private Vector3 _requestedDirection;
        private Vector3 _detourDirection;
        private float _requestedSpeed;
        /// <summary>
        /// It starts ten seconds in the past, so the half-second freshness test in CanSteer fails
        /// until a movement command has been observed.
        /// </summary>
        private float _commandAt = -10f;
        private float _nextProbe;
        /// <summary>
        /// This is the time until which the last chosen side earns the scoring bonus in FindDetour.
        /// </summary>
        private float _sideUntil;
        private float _standingHeight;
        private int _side;
        private bool _steering;
        /// <summary>
        /// This flag is true only while LateUpdate re-issues its own look and speed commands, so
        /// the patched prefixes can tell those calls apart from outside requests.
        /// </summary>
        private bool _applying;
        /// <summary>
        /// These are fixed buffers for non-allocating physics queries. When a query fills one
        /// completely, the caller repeats it with the allocating variant, because results may have
        /// been cut off. _hits is shared by ground rays and capsule casts, and _overlaps by both
        /// overlap passes in ClearSegment.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[48];
        private readonly Collider[] _overlaps = new Collider[48];
        /// <summary>
        /// These per-call sets are rebuilt by ClearSegment: colliders penetrated at the start but
        /// escapable, colliders touched without penetration, and colliders still overlapped at the
        /// end position.
        /// </summary>
        private readonly HashSet<Collider> _startOverlaps = new HashSet<Collider>();
        private readonly HashSet<Collider> _startTouches = new HashSet<Collider>();
        private readonly HashSet<Collider> _endOverlaps = new HashSet<Collider>();
        /// <summary>
        /// This re-evaluates CanSteer, so a _steering flag left over from an earlier probe does not
        /// report steering once the conditions lapse.
        /// </summary>
        internal bool IsSteering => _steering && CanSteer();
        internal bool IsApplying => _applying;
        /// <summary>
        /// The angles are in degrees and alternate sides with growing deflection. Positive angles
        /// count as side 1, so the 180 degree reversal is scored as side 1.
        /// </summary>
        private static readonly float[] Angles = { 30, -30, 55, -55, 80, -80, 105, -105, 130, -130, 155, -155, 180 };

        internal void Initialize(UnitAPI api)
        {
            _api = api;
            _unit = api.GetComponent<Unit>();
            _body = _unit?.data?.mainRig != null
                ? _unit.data.mainRig.GetComponent<Collider>() : null;
            _requestedSpeed = 0;
            _commandAt = -10;
            _target = null;
            _steering = false;
            _side = 0;
            _standingHeight = 0;
            // The first probe is offset by 0 to 0.105 seconds using the low four bits of the
            // instance ID, which spreads the 0.15 second probes of many units over different
            // frames.
            _nextProbe = Time.time + (GetInstanceID() & 15) * 0.007f;
        }

        internal void ObserveMovement(float speed)
        {
            // Calls made while this component or GroundPathRecovery is applying are ignored.
            // Otherwise re-issued commands would refresh _commandAt and keep steering alive on
            // their own.
            if (_applying || GetComponent<GroundPathRecovery>()?.IsApplying == true) return;
            _requestedSpeed = speed;
            _commandAt = Time.time;
            // A negative speed, or a near-zero speed for a unit that is not an assisted ranged
            // source, stops steering at once; CanSteer applies the same test every frame.
            if (speed < 0 || (speed <= 0.05f && !ShortRangeRangedPathAssist.IsAssistedRangedSource(_unit)))
                _steering = false;
        }

        internal void AdjustDirection(ref Vector3 direction)
        {
            // While the flee controller or ground recovery is issuing the direction, it is neither
            // recorded nor changed.
            if (StandaloneFleeController.IsApplying(_api)) return;
            var recovery = GetComponent<GroundPathRecovery>();
            if (recovery?.IsApplying == true) return;
            // Only outside calls update the requested direction, which FindDetour uses as the
            // straight-line heading.
            if (!_applying) _requestedDirection = direction;
            // Ground recovery steering takes precedence over the detour.
            if (recovery?.IsSteering == true) return;
            if (_steering && CanSteer()) direction = _detourDirection;
        }

        private bool CanSteer()
        {
            // Steering requires all of the following: the plugin enabled, the unit locally
            // controlled and not possessed, grounded on a dynamic, colliding rig that is not
            // rising faster than 2 units per second, and a movement request seen within the last
            // half second. A near-zero requested speed is accepted only for assisted ranged
            // sources.
            if (!BetterTracingPlugin.IsEnabled() ||
                !TracingGeometry.IsLocallyControlled(_unit) ||
                _api.IsPossessed ||
                !_unit.data.isGrounded ||
                _unit.data.mainRig == null ||
                _unit.data.mainRig.isKinematic ||
                !_unit.data.mainRig.detectCollisions ||
                _unit.data.mainRig.velocity.y > 2f ||
                _requestedSpeed < 0 ||
                (_requestedSpeed <= 0.05f &&
                    !ShortRangeRangedPathAssist.IsAssistedRangedSource(_unit)) ||
                Time.time - _commandAt > 0.5f)
                return false;
            // Detours apply only toward a live enemy target, and only while the unit cannot attack
            // from where it stands. Melee units that can stop for their attack are left alone
            // unless they are assisted ranged sources.
            return _target != null && !_target.dead && _target.data?.Dead != true &&
                _target.Team != _unit.Team &&
                (!MeleeDistanceRuntime.CanStopForAttack(_unit) ||
                    ShortRangeRangedPathAssist.IsAssistedRangedSource(_unit)) &&
                !ShortRangeRangedPathAssist.CanAttackFromCurrentPosition(_unit, _target);
        }

        private void LateUpdate()
        {
            // Ground recovery steering overrides this component for the whole frame.
            if (GetComponent<GroundPathRecovery>()?.IsSteering == true)
            {
                _steering = false;
                return;
            }
            // The target unit is found from the target's main rig. A change of target drops the
            // current detour and side preference.
            var target = _unit?.data?.targetMainRig != null
                ? _unit.data.targetMainRig.GetComponentInParent<Unit>() : null;
            if (target != _target)
            {
                _target = target;
                _steering = false;
                _side = 0;
            }
            if (!CanSteer())
            {
                _steering = false;
                return;
            }
            // Probing is throttled to every 0.15 seconds, while an active detour is re-applied
            // every frame.
            if (Time.time >= _nextProbe)
            {
                _nextProbe = Time.time + 0.15f;
                FindDetour();
            }
            if (!_steering) return;
            // The flag set around these calls makes both prefixes skip recording, and the finally
            // block clears it even if a command throws.
            _applying = true;
            try
            {
                _api.SetLookDirection(_detourDirection, true);
                // A near-zero requested speed, which passes CanSteer only for assisted ranged
                // sources, is replaced by speed 1 so that the detour still moves the unit.
                _api.SetMovementSpeed(_requestedSpeed > 0.05f ? _requestedSpeed : 1f, true);
            }
            finally { _applying = false; }
        }

        private void FindDetour()
        {
            var requested = _requestedDirection;
            requested.y = 0;
            // Without a usable horizontal heading there is nothing to detour from.
            if (!TracingGeometry.IsFinite(requested) || requested.sqrMagnitude < 0.01f)
            {
                _steering = false;
                return;
            }
            requested.Normalize();
            // The probe starts at the ground point, moved under the rig's center of mass and slid
            // along the ground plane. Example: a normal of (0.3, 0.95, 0) and a 0.5 offset in x
            // lower y by 0.3·0.5/0.95 ≈ 0.16. Near-vertical normals are skipped to avoid dividing
            // by a tiny y.
            var start = _api.GetGroundPosition();
            var terrainStart = start;
            start.x = _unit.data.mainRig.worldCenterOfMass.x;
            start.z = _unit.data.mainRig.worldCenterOfMass.z;
            var slopeNormal = _unit.data.groundNormal;
            if (TracingGeometry.IsFinite(slopeNormal) && slopeNormal.y >= NativeGroundNormalY)
                start.y -= (slopeNormal.x * (start.x - terrainStart.x) +
                    slopeNormal.z * (start.z - terrainStart.z)) / slopeNormal.y;
            // The radius is 0.8 of the body collider's larger horizontal half-extent, or 0.2 of
            // the unit thickness when there is no collider. Example: extents of 0.5 give radius
            // 0.4, step 0.48 and probe distance 1.4.
            var radius = _body != null
                ? Mathf.Clamp(Mathf.Max(_body.bounds.extents.x,
                    _body.bounds.extents.z) * 0.8f, 0.22f, 1.5f)
                : Mathf.Clamp(_unit.thickness * 0.2f, 0.28f, 1.5f);
            var step = Mathf.Clamp(radius * 1.2f, 0.35f, 0.8f);
            // The probe fails if no ground lies within one step above or below the start.
            if (!TryGround(start, step, out start, NativeGroundNormalY))
            {
                _steering = false;
                return;
            }
            // The capsule height is the larger of two radii plus 0.12 and 1.55 times the height of
            // the center of mass above the ground.
            var height = Mathf.Max(radius * 2f + 0.12f,
                (_unit.data.mainRig.worldCenterOfMass.y - start.y) * 1.55f);
            var distance = Mathf.Clamp(radius * 3.5f, 1.2f, 4f);
            // The straight path counts as open if it is clear under the stricter ground threshold
            // or walkable in samples under the looser one. Either way the detour and the side
            // preference end.
            if (ClearSegment(start, start + requested * distance, radius, height,
                DetourGroundNormalY) ||
                TrySupportedSegment(start, requested, distance, radius, height,
                    NativeGroundNormalY))
            {
                _steering = false;
                _side = 0;
                return;
            }
            var best = float.NegativeInfinity;
            var bestDirection = Vector3.zero;
            var bestSide = 0;
            // Every angle is tried and the highest score is kept: alignment with the heading, plus
            // 0.65 for the side chosen recently. Example: with side -1 preferred, −55° scores
            // 0.574 + 0.65 = 1.224 and beats 30° at 0.866.
            foreach (var angle in Angles)
            {
                var candidate = Quaternion.AngleAxis(angle, Vector3.up) * requested;
                var side = angle > 0f ? 1 : -1;
                if (TrySupportedSegment(start, candidate, distance, radius, height,
                    DetourGroundNormalY))
                {
                    var score = ScoreCandidate(Vector3.Dot(requested, candidate), side,
                        Time.time < _sideUntil ? _side : 0);
                    if (score <= best) continue;
                    best = score;
                    bestDirection = candidate;
                    bestSide = side;
                }
            }
            // bestSide stays 0 only when no candidate passed, since any passing score beats
            // negative infinity.
            _steering = bestSide != 0;
            if (!_steering) return;
            // The preference window is renewed for 1.2 seconds when the side changes or the old
            // window has expired. Keeping the same side inside the window does not extend it.
            if (_side != bestSide || Time.time >= _sideUntil) _sideUntil = Time.time + 1.2f;
            _side = bestSide;
            _detourDirection = bestDirection;
        }

        internal static float ScoreCandidate(float alignment, int side, int preferredSide) =>
            alignment + (preferredSide != 0 && side == preferredSide ? 0.65f : 0f);

        /// <summary>
        /// This builds the same ground start and radius as FindDetour, but searches a wider band
        /// and derives a fuller body height. It returns whether ground was found, and ground,
        /// radius and height are set in either case.
        /// </summary>
        internal bool TryNavigationProbe(out Vector3 ground, out float radius, out float height)
        {
            ground = _api.GetGroundPosition();
            var terrainGround = ground;
            ground.x = _unit.data.mainRig.worldCenterOfMass.x;
            ground.z = _unit.data.mainRig.worldCenterOfMass.z;
            var normal = _unit.data.groundNormal;
            if (TracingGeometry.IsFinite(normal) && normal.y >= NativeGroundNormalY)
                ground.y -= (normal.x * (ground.x - terrainGround.x) +
                    normal.z * (ground.z - terrainGround.z)) / normal.y;
            radius = _body != null
                ? Mathf.Clamp(Mathf.Max(_body.bounds.extents.x,
                    _body.bounds.extents.z) * 0.8f, 0.22f, 1.5f)
                : Mathf.Clamp(_unit.thickness * 0.2f, 0.28f, 1.5f);
            // The search band is the height of the center of mass above the ground plus 0.35,
            // clamped to 1.25–1.6, and it is applied both upward and downward.
            var hullRise = Mathf.Clamp(_unit.data.mainRig.worldCenterOfMass.y -
                ground.y + 0.35f, 1.25f, 1.6f);
            var grounded = TryGround(ground, hullRise, out ground, NativeGroundNormalY);
            // This is a fallback for when the unit reports grounded but no ground lies under its
            // center. The original ground point is accepted if it is horizontally within max(2.5
            // radius, step), snaps within one step, and lies between half a radius and max(2
            // radius, 1.25 upright heights) below the center of mass.
            if (!grounded && _unit.data.isGrounded && TracingGeometry.IsFinite(terrainGround))
            {
                var horizontal = terrainGround - _unit.data.mainRig.worldCenterOfMass;
                horizontal.y = 0;
                var drop = NavigationStep(radius);
                var maximumRange = Mathf.Max(radius * 2.5f, drop);
                var maximumDrop = Mathf.Max(radius * 2f,
                    _unit.data.baseHeight * _unit.transform.lossyScale.y * 1.25f);
                Vector3 terrainGround2;
                if (horizontal.sqrMagnitude <= maximumRange * maximumRange &&
                    TryGround(terrainGround, drop, out terrainGround2,
                        NativeGroundNormalY))
                {
                    var drop2 = _unit.data.mainRig.worldCenterOfMass.y -
                        terrainGround2.y;
                    if (drop2 >= radius * 0.5f && drop2 <= maximumDrop)
                    {
                        ground = terrainGround2;
                        grounded = true;
                    }
                }
            }
            // The height covers the collider top or, when there is a head, the head plus 0.75
            // radius. It is never less than two radii plus 0.12, or less than the scaled base
            // height.
            var top = _body != null
                ? _body.bounds.max.y
                : _unit.data.mainRig.worldCenterOfMass.y + radius;
            height = _unit.data.head != null
                ? Mathf.Max(top - ground.y + 0.1f,
                    _unit.data.head.position.y - ground.y + radius * 0.75f)
                : (_unit.data.mainRig.worldCenterOfMass.y - ground.y) * 1.55f;
            height = Mathf.Max(radius * 2f + 0.12f, height);
            height = Mathf.Max(height, _unit.data.baseHeight * _unit.transform.lossyScale.y);
            var upright = _unit.data.baseHeight * _unit.transform.lossyScale.y;
            var observed = _unit.data.mainRig.worldCenterOfMass.y - ground.y;
            // A standing pose is recognised when the unit is grounded and vertically steady, its
            // center is between 0.6 and 0.9 of upright height, and its head is at least 0.2
            // upright heights above the center. Its height is latched as a floor that only grows
            // until Initialize resets it, so later crouched or fallen frames still probe with the
            // full height.
            if (grounded && _unit.data.isGrounded && _unit.data.head != null &&
                Mathf.Abs(_unit.data.mainRig.velocity.y) <= 0.5f &&
                observed >= upright * DetourGroundNormalY &&
                observed <= upright * 0.9f &&
                _unit.data.head.position.y - _unit.data.mainRig.worldCenterOfMass.y >=
                    upright * 0.2f)
                _standingHeight = Mathf.Max(_standingHeight, height);
            height = Mathf.Max(height, _standingHeight);
            return grounded;
        }

        /// <summary>
        /// The step allowance grows with radius and scaled body height within 0.35–0.8. Example:
        /// radius 0.4 and upright height 2 give max(0.48, 0.7) = 0.7.
        /// </summary>
        private float NavigationStep(float radius) =>
            Mathf.Clamp(Mathf.Max(radius * 1.2f,
                _unit.data.baseHeight * _unit.transform.lossyScale.y * 0.35f), 0.35f, 0.8f);

        /// <summary>
        /// The drop allowance is twice the upright height clamped to 0.6–4, and never below the
        /// step; an upright height of 2 gives 4.
        /// </summary>
        private float NavigationDrop(float radius) =>
            Mathf.Max(NavigationStep(radius),
                Mathf.Clamp(_unit.data.baseHeight * _unit.transform.lossyScale.y * 2f,
                    DetourGroundNormalY, 4f));

        private bool TryWalkingGround(Vector3 point, float rise, float drop,
            out Vector3 ground, float minimumNormalY) =>
            TryGroundRange(point, rise, drop, out ground, minimumNormalY);

        /// <summary>
        /// This looks for ground in the destination column, probed from the start height, that lies
        /// at least max(0.25, radius) below the start.
        /// </summary>
        internal bool HasLowerLanding(Vector3 from, Vector3 to, float radius)
        {
            to.y = from.y;
            return TryWalkingGround(to, NavigationStep(radius), NavigationDrop(radius),
                out var landing, NativeGroundNormalY) &&
                from.y - landing.y >= Mathf.Max(0.25f, radius);
        }

        /// <summary>
        /// Ground is required on both sides of the next sample, offset by the side vector and
        /// probed from the higher of the two sample heights, so a path along a narrow ledge fails.
        /// </summary>
        private bool HasWalkingWidth(Vector3 previous, Vector3 next, Vector3 side,
            float step, float drop, float minimumNormalY)
        {
            var anchor = next;
            anchor.y = Mathf.Max(previous.y, next.y);
            return TryWalkingGround(anchor + side, step, drop, out _, minimumNormalY) &&
                TryWalkingGround(anchor - side, step, drop, out _, minimumNormalY);
        }

        /// <summary>
        /// The flattened line is walked in samples, each snapped to ground within a step up or a
        /// drop down from the previous ground. It succeeds when every sample has walking width and
        /// either every hop is clear, possibly with a raised capsule, or the path is a descent
        /// whose level run at the start height and final drop are both clear. grounded ends at the
        /// last snapped point.
        /// </summary>
        internal bool TryNavigationSegment(Vector3 from, Vector3 to, float radius,
            float height, out Vector3 grounded, float minimumNormalY = NativeGroundNormalY)
        {
            grounded = from;
            var delta = to - from;
            delta.y = 0;
            var distance = delta.magnitude;
            // Segments shorter than 0.02 are rejected here, whereas HasWalkingSupport accepts
            // them.
            if (distance < 0.02f) return false;
            var direction = delta / distance;
            var side = new Vector3(-direction.z, 0, direction.x) * (radius * 0.75f);
            var step = NavigationStep(radius);
            var drop = NavigationDrop(radius);
            // The sample spacing is at most 0.28. Example: step 0.7 with the default threshold
            // gives 0.7·0.1736·0.85 ≈ 0.103, so a run of 1.2 takes 12 samples.
            var parts = Mathf.CeilToInt(distance /
                Mathf.Min(0.28f, step * minimumNormalY * 0.85f));
            var direct = true;
            var descended = false;
            for (var index = 1; index <= parts; index++)
            {
                var point = from + direction * (distance * index / parts);
                // Each sample is probed from the previous ground height, so rises and drops
                // accumulate hop by hop.
                point.y = grounded.y;
                if (!TryWalkingGround(point, step, drop, out var next, minimumNormalY))
                    return false;
                // After one hop fails clearance, direct stays false and later hops are not tested.
                // A failed hop can still pass if a capsule raised by up to 0.5 upright heights
                // clears it, shortened by that same amount. The raise is 0.75 when the hop drops
                // more than a step, and it must be at least 0.05.
                if (direct && !ClearSegment(grounded, next, radius, height, minimumNormalY))
                {
                    var rise = next.y < grounded.y - step ? 0.75f : 0.5f;
                    var clearance = Mathf.Min(_unit.data.baseHeight *
                        _unit.transform.lossyScale.y * rise,
                        Mathf.Max(0f, height - radius * 2f - 0.12f));
                    direct = clearance >= 0.05f && ClearSegment(
                        grounded + Vector3.up * clearance, next + Vector3.up * clearance,
                        radius, height - clearance, minimumNormalY);
                }
                if (!HasWalkingWidth(grounded, next, side, step, drop, minimumNormalY))
                    return false;
                // This records whether any hop dropped more than a step, which the ledge fallback
                // below requires.
                descended |= grounded.y - next.y > step;
                grounded = next;
            }
            if (direct) return true;
            // In the fallback, the path must end more than a step below the start. A level run at
            // the start height to above the final point must be clear, raised if needed, and so
            // must the drop down to that point.
            if (!descended || grounded.y >= from.y - step) return false;
            var through = grounded;
            through.y = from.y;
            var rise2 = ClearSegment(from, through, radius, height, minimumNormalY);
            if (!rise2)
            {
                var clearance = Mathf.Min(_unit.data.baseHeight * _unit.transform.lossyScale.y * 0.75f,
                    Mathf.Max(0f, height - radius * 2f - 0.12f));
                rise2 = clearance >= 0.05f && ClearSegment(
                    from + Vector3.up * clearance, through + Vector3.up * clearance,
                    radius, height - clearance, minimumNormalY);
            }
            return rise2 && ClearSegment(through, grounded, radius, height, minimumNormalY);
        }

        /// <summary>
        /// Only ground and walking width are checked along the line, with the default ground
        /// threshold; obstacles are ignored and very short segments pass.
        /// </summary>
        internal bool HasWalkingSupport(Vector3 from, Vector3 to, float radius)
        {
            var delta = to - from;
            delta.y = 0;
            var distance = delta.magnitude;
            if (distance < 0.02f) return true;
            var direction = delta / distance;
            var side = new Vector3(-direction.z, 0, direction.x) * (radius * 0.75f);
            var step = NavigationStep(radius);
            var drop = NavigationDrop(radius);
            var parts = Mathf.CeilToInt(distance / Mathf.Min(0.28f, step * NativeGroundNormalY * 0.85f));
            var current = from;
            for (var index = 1; index <= parts; index++)
            {
                var point = from + direction * (distance * index / parts);
                point.y = current.y;
                if (!TryWalkingGround(point, step, drop, out var ground, NativeGroundNormalY))
                    return false;
                if (!HasWalkingWidth(current, ground, side, step, drop, NativeGroundNormalY))
                    return false;
                current = ground;
            }
            return true;
        }

        /// <summary>
        /// This tries navigation segments of length 1.2 from the ground point, starting with a full
        /// reversal and working toward the heading (180, −155, 155, …, −30, 30). destination is the
        /// end point of the first success and is meaningful only when true is returned.
        /// </summary>
        internal bool TryBacktrack(Vector3 ground, Vector3 heading, float radius,
            float height, out Vector3 destination)
        {
            destination = ground;
            heading.y = 0;
            if (!TracingGeometry.IsFinite(heading) || heading.sqrMagnitude < 0.01f)
                return false;
            for (var index = Angles.Length - 1; index >= 0; index--)
            {
                var direction = Quaternion.AngleAxis(Angles[index], Vector3.up) *
                    heading.normalized;
                if (TryNavigationSegment(ground, ground + direction * 1.2f, radius,
                    height, out destination)) return true;
            }
            return false;
        }

        /// <summary>
        /// The line is sampled at spacing min(max(0.3, radius), step · threshold · 0.85), and each
        /// sample must snap within one step of the previous ground with a clear capsule hop.
        /// Example: radius 0.4, step 0.48 and threshold 0.6 give a spacing of about 0.245, so a
        /// distance of 1.4 takes 6 samples.
        /// </summary>
        private bool TrySupportedSegment(Vector3 start, Vector3 direction, float distance,
            float radius, float height, float minimumGroundNormalY = NativeGroundNormalY)
        {
            var grounded = start;
            var step = Mathf.Clamp(radius * 1.2f, 0.35f, 0.8f);
            var spacing = Mathf.Min(Mathf.Max(0.3f, radius),
                step * minimumGroundNormalY * 0.85f);
            var parts = Mathf.CeilToInt(distance / spacing);
            for (var index = 1; index <= parts; index++)
            {
                var point = start + direction * (distance * index / parts);
                point.y = grounded.y;
                if (!TryGround(point, step, out var next, minimumGroundNormalY) ||
                    !ClearSegment(grounded, next, radius, height, minimumGroundNormalY))
                    return false;
                grounded = next;
            }
            return true;
        }

        private bool TryGround(Vector3 point, float step, out Vector3 ground,
            float minimumGroundNormalY = NativeGroundNormalY) =>
            TryGroundRange(point, step, step, out ground, minimumGroundNormalY);

        /// <summary>
        /// One ray is cast downward from rise plus 0.1 above the point, covering the band from rise
        /// above to drop below it. The nearest qualifying hit, which is the highest, becomes the
        /// ground. When nothing qualifies, false is returned and ground is left at the point.
        /// </summary>
        private bool TryGroundRange(Vector3 point, float rise, float drop,
            out Vector3 ground, float minimumNormalY)
        {
            ground = point;
            var query = point + Vector3.up * (rise + 0.1f);
            var count = Physics.RaycastNonAlloc(query, Vector3.down, _hits,
                rise + drop + 0.1f, ~0, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so the query is repeated with the allocating
            // call.
            var hits = count == _hits.Length
                ? Physics.RaycastAll(query, Vector3.down, rise + drop + 0.1f, ~0,
                    QueryTriggerInteraction.Ignore)
                : _hits;
            if (hits != _hits) count = hits.Length;
            var distance = float.PositiveInfinity;
            for (var index = 0; index < count; index++)
            {
                var hit = hits[index];
                var vertical = hit.point.y - point.y;
                // Hits are skipped if they are non-environment colliders, too steep, farther than
                // the best so far, or in the 0.1 margin above the band or below the drop limit.
                if (!TracingGeometry.IsEnvironment(hit.collider, _unit, _body) ||
                    hit.normal.y < minimumNormalY || hit.distance >= distance ||
                    vertical > rise || point.y - hit.point.y > drop) continue;
                ground = hit.point;
                distance = hit.distance;
            }
            return !float.IsInfinity(distance);
        }

        /// <summary>
        /// An upright capsule is swept along the segment, its bottom 0.1 above from, and the result
        /// is whether nothing blocks it. Start overlaps are judged first, touched colliders get an
        /// end-position check, and then the cast decides. Floor-like contacts within 0.12 of both
        /// endpoints never block.
        /// </summary>
        private bool ClearSegment(Vector3 from, Vector3 to, float radius, float height,
            float minimumGroundNormalY = DetourGroundNormalY)
        {
            var delta = to - from;
            var distance = delta.magnitude;
            if (distance < 0.01f) return true;
            var startA = from + Vector3.up * (radius + 0.1f);
            var startB = from + Vector3.up * (height - radius + 0.1f);
            _startOverlaps.Clear();
            _startTouches.Clear();
            // For colliders already intersected at the start: ones that are only touched are kept
            // for later, shallow supporting ones are ignored, ones the move escapes are excluded
            // from the cast, and any other collider blocks the segment.
            var count = Physics.OverlapCapsuleNonAlloc(startA, startB, radius, _overlaps,
                ~0, QueryTriggerInteraction.Ignore);
            var overlaps = count == _overlaps.Length
                ? Physics.OverlapCapsule(startA, startB, radius, ~0,
                    QueryTriggerInteraction.Ignore)
                : _overlaps;
            if (overlaps != _overlaps) count = overlaps.Length;
            for (var index = 0; index < count; index++)
            {
                var collider = overlaps[index];
                if (!TracingGeometry.IsEnvironment(collider, _unit, _body)) continue;
                if (!TracingGeometry.CapsulePenetration(from, radius, height,
                    collider, out var startPush, out var startDepth))
                {
                    _startTouches.Add(collider);
                    continue;
                }
                if (!TracingGeometry.CapsulePenetration(to, radius, height,
                    collider, out _, out var endDepth))
                    endDepth = 0f;
                // The support test uses this point: the bottom sphere centre moved against the
                // push vector by radius minus the start depth.
                var pushedStart = startA - startPush * (radius - startDepth);
                if (startDepth <= radius + 0.02f && endDepth <= radius + 0.02f &&
                    IsSupportingContact(from, to, pushedStart, startPush,
                        minimumGroundNormalY))
                    continue;
                if (!CanEscapeOverlap(delta, startPush, startDepth, endDepth))
                    return false;
                _startOverlaps.Add(collider);
            }
            // End overlaps are needed only to judge touched colliders, and they are gathered after
            // the start loop has finished with the shared buffer.
            _endOverlaps.Clear();
            if (_startTouches.Count > 0)
            {
                var endCount = Physics.OverlapCapsuleNonAlloc(startA + delta, startB + delta,
                    radius, _overlaps, ~0, QueryTriggerInteraction.Ignore);
                var endOverlaps = endCount == _overlaps.Length
                    ? Physics.OverlapCapsule(startA + delta, startB + delta, radius, ~0,
                        QueryTriggerInteraction.Ignore)
                    : _overlaps;
                if (endOverlaps != _overlaps) endCount = endOverlaps.Length;
                for (var index = 0; index < endCount; index++)
                    _endOverlaps.Add(endOverlaps[index]);
            }
            var hitCount = Physics.CapsuleCastNonAlloc(startA, startB, radius,
                delta / distance, _hits, distance, ~0, QueryTriggerInteraction.Ignore);
            var hits = hitCount == _hits.Length
                ? Physics.CapsuleCastAll(startA, startB, radius, delta / distance,
                    distance, ~0, QueryTriggerInteraction.Ignore)
                : _hits;
            if (hits != _hits) hitCount = hits.Length;
            for (var index = 0; index < hitCount; index++)
            {
                var hit = hits[index];
                if (!TracingGeometry.IsEnvironment(hit.collider, _unit, _body) ||
                    _startOverlaps.Contains(hit.collider)) continue;
                // Hits at zero distance on a touched collider are ignored when the capsule no
                // longer overlaps that collider at the end, or never penetrates it at the sampled
                // positions.
                if (hit.distance <= 0.001f && _startTouches.Contains(hit.collider) &&
                    (!_endOverlaps.Contains(hit.collider) ||
                        ClearTouchingStep(from, to, radius, height, hit.collider))) continue;
                if (IsSupportingContact(from, to, hit.point, hit.normal,
                    minimumGroundNormalY)) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The move is sampled at spacing min(0.5 radius, 0.15), excluding the start, and any
        /// penetration of the obstacle fails. Example: a move of 1.0 with radius 0.4 takes 7
        /// samples.
        /// </summary>
        private static bool ClearTouchingStep(Vector3 from, Vector3 to, float radius,
            float height, Collider obstacle)
        {
            var delta = to - from;
            var parts = Mathf.CeilToInt(delta.magnitude /
                Mathf.Min(radius * 0.5f, 0.15f));
            for (var index = 1; index <= parts; index++)
            {
                var point = from + (to - from) * (index / (float)parts);
                if (TracingGeometry.CapsulePenetration(point, radius, height,
                    obstacle, out _, out _)) return false;
            }
            return true;
        }

        /// <summary>
        /// The normal must point up enough, and both endpoints may sit at most 0.12 behind the
        /// contact plane, so the surface lies under the whole move rather than across it.
        /// </summary>
        private static bool IsSupportingContact(Vector3 from, Vector3 to, Vector3 point,
            Vector3 normal, float minimumGroundNormalY) =>
            normal.y >= minimumGroundNormalY &&
                Vector3.Dot(from - point, normal) >= -0.12f &&
                Vector3.Dot(to - point, normal) >= -0.12f;

        /// <summary>
        /// Escaping requires moving along the escape vector and ending at least 0.001 shallower
        /// than the start depth.
        /// </summary>
        internal static bool CanEscapeOverlap(Vector3 step, Vector3 escape,
            float depth, float endDepth) =>
            Vector3.Dot(step, escape) > 0.0001f && endDepth < depth - 0.001f;
    }

    /// <summary>
    /// Returning false skips the tracing controller's LateUpdate in any frame where the avoider
    /// reports active steering, so the two do not both issue commands.
    /// </summary>
    [HarmonyPatch(typeof(BetterTracingController), "LateUpdate")]
    internal static class BetterTracingDetourPriorityPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Prefix(BetterTracingController __instance) =>
            __instance.GetComponent<LocalObstacleAvoidance>()?.IsSteering != true;
    }

    /// <summary>
    /// After each ECS initialization, the avoider and the collision guard are added if missing and
    /// then re-initialized, which resets their per-unit state.
    /// </summary>
    [HarmonyPatch(typeof(UnitAPI), "InitializeECSUnit")]
    internal static class BetterTracingSafetyInitPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitAPI __instance)
        {
            if (__instance == null) return;
            var navigation = __instance.GetComponent<LocalObstacleAvoidance>() ??
                __instance.gameObject.AddComponent<LocalObstacleAvoidance>();
            navigation.Initialize(__instance);
            var safety = __instance.GetComponent<FastUnitCollisionGuard>() ??
                __instance.gameObject.AddComponent<FastUnitCollisionGuard>();
            safety.Initialize(__instance.GetComponent<Unit>());
        }
    }

    /// <summary>
    /// The low priority makes this prefix run after default-priority prefixes, so it records the
    /// speed argument as they leave it.
    /// </summary>
    [HarmonyPatch(typeof(UnitAPI), "SetMovementSpeed", typeof(float), typeof(bool))]
    internal static class BetterTracingObstacleMovementPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HarmonyPriority(-10)]
        private static void Prefix(UnitAPI __instance, float movementSpeed) =>
            __instance?.GetComponent<LocalObstacleAvoidance>()?.ObserveMovement(movementSpeed);
    }

    /// <summary>
    /// The prefix takes the direction by reference, so the value it records and may replace is the
    /// one the original method receives.
    /// </summary>
    [HarmonyPatch(typeof(UnitAPI), "SetLookDirection", typeof(Vector3), typeof(bool))]
    internal static class BetterTracingObstacleDirectionPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HarmonyPriority(-10)]
        private static void Prefix(UnitAPI __instance, ref Vector3 localDirection) =>
            __instance?.GetComponent<LocalObstacleAvoidance>()?.AdjustDirection(ref localDirection);
    }

    internal static class MeleeDistanceRules
    {
        internal const float PreferredDistance = 1.2f;
        internal const float AttackAllowance = 0.3f;

        /// <summary>
        /// Matching by full type name also accepts an instance of a same-named type from another
        /// loaded assembly.
        /// </summary>
        internal static bool IsMarker(object movement) =>
            movement is MeleeDistanceMovement ||
            movement?.GetType().FullName == typeof(MeleeDistanceMovement).FullName;

        internal static bool Finite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// The range is the largest valid value among native, right and left, where NaN or negative
        /// values are ignored and 0.1 is the floor. Example: native NaN, right 1.5 and left null
        /// give 1.5.
        /// </summary>
        internal static float AttackRange(float native, float? right, float? left)
        {
            var result = !float.IsNaN(native) && native >= 0
                ? Math.Max(0.1f, native) : 0.1f;
            if (right is float rightValue && !float.IsNaN(rightValue) && rightValue >= 0)
                result = Math.Max(result, rightValue);
            if (left is float leftValue && !float.IsNaN(leftValue) && leftValue >= 0)
                result = Math.Max(result, leftValue);
            return result;
        }

        /// <summary>
        /// Holding needs attack and sight. In melee-distance mode the target must also be at least
        /// 0.3 inside the preferred distance: with 1.2, a target at 0.8 holds (1.1) but one at 1.0
        /// does not (1.3). Non-finite values fail this test.
        /// </summary>
        internal static bool CanHold(bool canAttack, bool canSee, bool meleeDistance,
            float targetDistance, float preferred) =>
                canAttack && canSee &&
                (!meleeDistance || Finite(targetDistance) && Finite(preferred) &&
                    targetDistance + AttackAllowance <= preferred);
    }
}
