/*
 * Takes over ground steering for a unit that is chasing a live enemy target, walking it along
 * routes whose segments are checked against local geometry and a record of blocked headings. A
 * Harmony postfix on UnitAPI's ECS setup attaches and initializes one component per unit. Each
 * LateUpdate re-resolves the target, advances any pending route search under a per-frame budget
 * shared by all units, replans every 0.05–0.16 s, and writes look direction, speed and local input
 * direction. Planning tries, in order, an active escape, a committed descent, a new drop to lower
 * ground, the searched route, then the ECS PathPoint buffer, and starts backtracking or a new
 * search when progress stalls. A helper on the main rig feeds resting collisions back so a unit
 * lying on ground can be marked as touching it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI.Components.Pathfinding;
using Unity.Entities;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Execution order 11500 runs LateUpdate after scripts at the default order 0, so the input
    /// written here is the last value set during LateUpdate by any script with a lower order.
    /// </summary>
    [DefaultExecutionOrder(11500)]
    internal sealed class GroundPathRecovery : MonoBehaviour
    {
        Unit _unit;
        UnitAPI _api;
        LocalObstacleAvoidance _geometry;
        GameObjectEntity _bridge;
        Unit _target;
        readonly List<Vector3> _route = new List<Vector3>();
        /// <summary>
        /// Starts at -10 so the 0.5 s window in CanWalk stays closed until ObserveMovement records
        /// a real request.
        /// </summary>
        float _commandAt = -10f;
        float _requestedSpeed;
        float _nextPlan;
        Vector3 _destination;
        /// <summary>
        /// _safeToMove caches the result of the last support probe in ProtectMovement and is reused
        /// until that probe is repeated.
        /// </summary>
        bool _steering, _applying, _safeToMove = true;
        GroundRouteSearch _search;
        /// <summary>
        /// _nativeDirectionAt is the time AdjustDirection last saw a heading it did not produce,
        /// and TryPlan trusts _nativeDirection for only 0.5 s after it.
        /// </summary>
        float _searchRadius, _searchHeight, _retrySearch, _nativeDirectionAt = -10f;
        Vector3 _searchGoal, _searchTargetGoal;
        Vector3 _progressPosition;
        float _progressAt;
        readonly List<Vector3> _physicalRoute = new List<Vector3>();
        /// <summary>
        /// Holds nodes that TryRouteEntry already failed to reach; capacity 4 matches its four
        /// attempts.
        /// </summary>
        readonly List<Vector3> _rejoinRejected = new List<Vector3>(4);
        bool _followingPhysical;
        float _physicalReadyAt;
        readonly GroundRouteHistory _history = new GroundRouteHistory();
        /// <summary>
        /// A negative value means no failed step is being timed.
        /// </summary>
        float _blockedSince = -1f;
        float _nextSafety, _lastGroundedAt = -10f;
        Vector3 _safetyDirection;
        float _restingSupportUntil;
        Vector3 _nativeDirection;
        Vector3 _descentLanding;
        Vector3 _descentStart;
        float _descentUntil;
        float _lastMovedAt;
        float _escapeUntil;
        float _retryEscape;
        Vector3 _motionAnchor;
        Vector3 _escapeDestination;
        /// <summary>
        /// These three statics are shared by every instance, so the search budget in
        /// CanSearchThisFrame covers all units together.
        /// </summary>
        static int s_budgetFrame;
        static int s_budgetEdges;
        static long s_budgetStarted;
        internal bool IsSteering => _steering && CanFollow();
        internal bool IsApplying => _applying;
        /// <summary>
        /// Resets all per-target state and stamps the progress and motion clocks with the current
        /// time, so the stall and escape timers start from zero.
        /// </summary>
        internal void Initialize(UnitAPI api)
        {
            _api = api;
            _unit = api.GetComponent<Unit>();
            _geometry = api.GetComponent<LocalObstacleAvoidance>();
            _bridge = api.GetComponent<GameObjectEntity>();
            _steering = false;
            _requestedSpeed = 0f;
            _commandAt = -10f;
            _target = null;
            _search = null;
            _physicalRoute.Clear();
            _history.Clear();
            _progressAt = Time.time;
            _safeToMove = true;
            _nextSafety = 0f;
            _lastGroundedAt = -10f;
            _restingSupportUntil = 0f;
            _nativeDirection = Vector3.zero;
            _nativeDirectionAt = -10f;
            _descentUntil = 0f;
            _lastMovedAt = Time.time;
            _escapeUntil = 0f;
            _retryEscape = 0f;
            _motionAnchor = _unit.data.mainRig != null ? _unit.data.mainRig.position : Vector3.zero;
            // The body-contact forwarder is attached only when the unit has a StandingHandler, and
            // an existing one is reused and re-pointed at this instance.
            if (_unit.data?.mainRig != null && _unit.data.GetComponent<StandingHandler>() != null) (_unit.data.mainRig.GetComponent<GroundPathBodyContact>() ?? _unit.data.mainRig.gameObject.AddComponent<GroundPathBodyContact>()).Owner = this;
            // Staggers the first plan by the low four bits of the instance ID, 0 to 15 times 0.009
            // s, so units spawned together replan on different frames. For example, ID 37 gives 37
            // & 15 = 5, which is a 0.045 s delay.
            _nextPlan = Time.time + (GetInstanceID() & 15) * 0.009f;
        }
        /// <summary>
        /// Ignored while _applying is set, so the speed this component writes itself is never
        /// recorded as the unit's own request. A speed of 0.05 or less ends steering at once.
        /// </summary>
        internal void ObserveMovement(float speed)
        {
            if (_applying) return;
            _requestedSpeed = speed;
            _commandAt = Time.time;
            if (speed <= 0.05f) _steering = false;
        }
        /// <summary>
        /// Accepts a contact only if the unit has been airborne at least 0.6 s, moves no faster
        /// than 1 m/s, touches a surface whose normal has y at least 0.6 (within about 53° of up),
        /// and has its center of mass at least 0.08 m above the point. For example, 0.7 s airborne,
        /// 0.5 m/s, normal y 0.9 and 0.3 m clearance passes.
        /// </summary>
        internal static bool CanRecoverRestingContact(float withoutFeet, float speedSquared, float normalY, float belowBody) => withoutFeet >= 0.6f && speedSquared <= 1f && normalY >= 0.6f && belowBody >= 0.08f;
        internal void RestingContact(Collision collision)
        {
            if (!BetterTracingPlugin.IsEnabled() || !TracingGeometry.IsLocallyControlled(_unit) || _api.IsPossessed || _unit.data.mainRig == null || _unit.data.playingStaticAnim || !TracingGeometry.IsEnvironment(collision.collider, _unit, null)) return;
            // Within 0.12 s of the last recovery, the airborne-time test is fed 0.6 so support can
            // be renewed on every contact without depending on sinceGrounded.
            bool recovering = Time.time < _restingSupportUntil;
            for (int i = 0; i < collision.contactCount; i++)
            {
                var contact = collision.GetContact(i);
                if (!CanRecoverRestingContact(recovering ? 0.6f : _unit.data.sinceGrounded, _unit.data.mainRig.velocity.sqrMagnitude, contact.normal.y, _unit.data.mainRig.worldCenterOfMass.y - contact.point.y)) continue;
                // Only the first qualifying contact is used; the window is extended and the loop
                // returns.
                _unit.data.TouchGround(contact.point, contact.normal, collision.rigidbody);
                _restingSupportUntil = Time.time + .12f;
                return;
            }
        }
        /// <summary>
        /// Records the incoming direction as the native heading only when neither this component
        /// nor the obstacle avoidance is writing. While following, it then replaces the direction
        /// with the flat heading to _destination, unless that is within 5 cm.
        /// </summary>
        internal void AdjustDirection(ref Vector3 direction)
        {
            if (!_applying && _geometry?.IsApplying != true) { _nativeDirection = direction; _nativeDirectionAt = Time.time; }
            if (!_steering || !CanFollow()) return;
            var collision = _destination - _unit.data.mainRig.worldCenterOfMass; collision.y = 0f;
            if (collision.sqrMagnitude > .0025f) direction = collision.normalized;
        }
        /// <summary>
        /// Gate for any route work. Besides the state checks, a movement request must have come
        /// within 0.5 s. _lastGroundedAt is refreshed before the early exits so the airborne grace
        /// period is measured even while the gate is closed.
        /// </summary>
        bool CanWalk()
        {
            if (_unit?.data?.isGrounded == true) _lastGroundedAt = Time.time;
            if (!BetterTracingPlugin.IsEnabled() || !TracingGeometry.IsLocallyControlled(_unit) || _api.IsPossessed ||
                _geometry == null || _bridge == null || _unit.data.mainRig == null || _unit.data.mainRig.isKinematic ||
                !_unit.data.mainRig.detectCollisions || _unit.data.playingStaticAnim || Time.time - _commandAt > .5f) return false;
            var normal = _unit.data.groundNormal;
            // A non-finite normal, or one with y below 0.1736 (more than about 80° from up), is
            // replaced by world up before vertical speed is measured.
            if (!TracingGeometry.IsFinite(normal) || normal.y < .1736f) normal = Vector3.up;
            float vertical = Vector3.Dot(_unit.data.mainRig.velocity, normal.normalized);
            // Vertical speed above 2 m/s or below -3 m/s along the ground normal means jumping or
            // falling, so no steering is done.
            if (vertical > 2f || vertical < -3f) return false;
            // After 0.22 s without ground, walking is allowed only below 2 m/s and only if the
            // probed ground lies between the probe radius and max(1.6, 1.4 × thickness) under the
            // center of mass. For example, thickness 1.5 allows up to 2.1 m.
            if (!_unit.data.isGrounded && Time.time - _lastGroundedAt > .22f)
            {
                if (_unit.data.mainRig.velocity.sqrMagnitude > 4f || !_geometry.TryNavigationProbe(out var probeGround, out var probeRadius, out _)) return false;
                float falling = _unit.data.mainRig.worldCenterOfMass.y - probeGround.y;
                if (falling < probeRadius || falling > Mathf.Max(1.6f, _unit.thickness * 1.4f)) return false;
            }
            if (ShortRangeRangedPathAssist.IsAssistedRangedSource(_unit)) return false;
            var movement = _unit.unitBlueprint?.MovementComponents;
            if (movement != null) foreach (var component in movement)
                if (component is FleeDistance || component is NeverStopRunning) return false;
            return _unit.unitConfusion.sqrMagnitude <= .0001f;
        }
        /// <summary>
        /// Following also needs a requested speed above 0.05, a live target on another team, and
        /// the unit not being in a position to stop for a melee attack.
        /// </summary>
        bool CanFollow()
        {
            if (!CanWalk() || _requestedSpeed <= .05f || _target == null || _target.dead || _target.data?.Dead == true || _target.Team == _unit.Team) return false;
            return !MeleeDistanceRuntime.CanStopForAttack(_unit);
        }
        /// <summary>
        /// Flattens the world direction, expresses it in the basis' local axes, flattens again and
        /// scales the unit vector by speed. For example, with the basis yawed 90° so its forward is
        /// world +x, direction (1,0,0) at speed 3 becomes (0,0,3). Invalid input, or a result too
        /// small to normalize, gives zero.
        /// </summary>
        internal static Vector3 LocalMovement(Transform basis, Vector3 direction, float speed)
        {
            if (basis == null || !TracingGeometry.IsFinite(direction) || float.IsNaN(speed) || float.IsInfinity(speed)) return Vector3.zero;
            direction.y = 0f;
            var local = basis.InverseTransformDirection(direction); local.y = 0f;
            return local.sqrMagnitude <= .0001f ? Vector3.zero : local.normalized * speed;
        }
        /// <summary>
        /// Zeroes the local movement when no walking support lies ahead. The probe is repeated
        /// every 0.1 s or when the heading turns more than about 26° (dot below 0.9). _safeToMove
        /// is cleared before probing, so a failed probe also stops movement.
        /// </summary>
        internal void ProtectMovement(ref Vector3 movement)
        {
            if (movement.sqrMagnitude < .0025f || !CanWalk()) return;
            var forward = _unit.data.characterForwardObject != null ? _unit.data.characterForwardObject : _unit.Input?.Direction;
            var worldDirection = forward != null ? forward.TransformDirection(movement) : Vector3.zero;
            worldDirection.y = 0f;
            if (worldDirection.sqrMagnitude < .0001f) return;
            worldDirection.Normalize();
            if (Time.time >= _nextSafety || Vector3.Dot(worldDirection, _safetyDirection) < .9f)
            {
                _nextSafety = Time.time + .1f; _safetyDirection = worldDirection; _safeToMove = false;
                if (_geometry.TryNavigationProbe(out var ground, out var radius, out _))
                {
                    // The look-ahead is 0.3 s of current speed plus 0.8 m, clamped to 1–2 m; at 2
                    // m/s it is 1.4 m.
                    float lookAhead = Mathf.Clamp(_unit.data.mainRig.velocity.magnitude * .3f + .8f, 1f, 2f);
                    var destination = _destination - ground; destination.y = 0f;
                    // When heading within about 26° toward the current route destination, support
                    // is checked only up to that destination, not past it.
                    if (_requestedSpeed > 0f && _steering && destination.sqrMagnitude > .0025f && Vector3.Dot(destination.normalized, worldDirection) >= .9f) lookAhead = Mathf.Min(lookAhead, destination.magnitude);
                    _safeToMove = _geometry.HasWalkingSupport(ground, ground + worldDirection * lookAhead, radius);
                }
            }
            if (!_safeToMove) movement = Vector3.zero;
        }
        void LateUpdate()
        {
            if (_geometry == null) _geometry = GetComponent<LocalObstacleAvoidance>();
            if (_bridge == null) _bridge = GetComponent<GameObjectEntity>();
            // The target is taken as the unit owning the rigidbody this unit is aiming at, so a
            // change of aim target counts as a new target.
            var target = _unit?.data?.targetMainRig != null ? _unit.data.targetMainRig.GetComponentInParent<Unit>() : null;
            if (target != _target)
            {
                // A new target drops the route, the pending search and the blocked timer, and
                // resets every progress clock to now so earlier stalls do not trigger escape or
                // search at once.
                _target = target; _steering = false; _nextPlan = 0f; _search = null; _physicalRoute.Clear(); _blockedSince = -1f;
                _progressAt = Time.time; _progressPosition = _unit.data.mainRig != null ? _unit.data.mainRig.position : Vector3.zero;
                _motionAnchor = _progressPosition; _lastMovedAt = Time.time; _escapeUntil = 0f; _descentUntil = 0f;
                _history.ResetProgress(_progressPosition, Time.time);
            }
            if (!CanFollow()) { _steering = false; ApplyMovementSafety(); return; }
            if (_search != null && !_search.Complete)
            {
                // The search runs only as many edges as the shared budget allows this frame and
                // resumes on later frames.
                _search.Tick(CanSearchThisFrame);
                if (_search.Complete)
                {
                    // _physicalReadyAt marks when a usable route arrived, which keeps backtracking
                    // off for 1.5 s. Setting _nextPlan to 0 makes the route take effect in this
                    // same frame.
                    if (_search.TryCopyRoute(_physicalRoute) && _physicalRoute.Count > 1) { _physicalReadyAt = Time.time; _escapeUntil = 0f; }
                    _retrySearch = Time.time + 2f; _nextPlan = 0f;
                }
            }
            if (Time.time >= _nextPlan)
            {
                _steering = TryPlan(out _destination);
                var remaining = _destination - _unit.data.mainRig.worldCenterOfMass; remaining.y = 0f;
                // Replans every 0.05 s when within 0.6 m (0.36 squared) of the destination,
                // otherwise every 0.16 s.
                _nextPlan = Time.time + (_steering && remaining.sqrMagnitude < .36f ? .05f : .16f);
            }
            if (!_steering) { ApplyMovementSafety(); return; }
            var localDirection = _destination - _unit.data.mainRig.worldCenterOfMass; localDirection.y = 0f;
            // Within 5 cm horizontally nothing is written this frame, and the existing input stays
            // as it is.
            if (localDirection.sqrMagnitude < .0025f) return;
            // While set, ObserveMovement ignores calls and AdjustDirection records no native
            // heading, so these writes are not mistaken for the unit's own intent; finally clears
            // the flag even if a call throws.
            _applying = true;
            try
            {
                _api.SetLookDirection(localDirection.normalized, true);
                var movement = RouteMovement(localDirection);
                _api.SetMovementSpeed(movement.magnitude, true);
                if (_unit.Input != null) _unit.Input.inputDirection = movement;
            }
            finally { _applying = false; }
            ApplyMovementSafety();
        }
        /// <summary>
        /// If steering is active and this component is not mid-write, the route heading replaces
        /// whatever input was set. The support check then runs on the result.
        /// </summary>
        internal void ApplyMovementSafety()
        {
            if (_unit?.Input == null) return;
            var movement = _unit.Input.inputDirection;
            if (_steering && !_applying && CanFollow()) { var local = _destination - _unit.data.mainRig.worldCenterOfMass; local.y = 0f; if (local.sqrMagnitude > .0025f) movement = RouteMovement(local); }
            ProtectMovement(ref movement); _unit.Input.inputDirection = movement;
        }
        /// <summary>
        /// Uses the character-forward transform as the basis when present, otherwise the input's
        /// direction transform, with the last requested speed.
        /// </summary>
        Vector3 RouteMovement(Vector3 direction) => LocalMovement(_unit.data.characterForwardObject != null ? _unit.data.characterForwardObject : _unit.Input.Direction, direction, _requestedSpeed);
        /// <summary>
        /// Returns true with a flat-ground destination to walk toward, updating the descent,
        /// escape, route, search and progress state on the way.
        /// </summary>
        bool TryPlan(out Vector3 destination)
        {
            var previousDestination = _destination;
            destination = default;
            if (!_geometry.TryNavigationProbe(out var ground, out var radius, out var height)) return false;
            var body = _unit.data.mainRig.worldCenterOfMass;
            bool stalled = _history.IsStalled(body, radius, Time.time);
            var heading = previousDestination - body; heading.y = 0f;
            // A stall while steering with nonzero input and confirmed support records the current
            // heading as blocked. The route is then cleared and the timers are back-dated by 1 s
            // and 2 s, past the 0.35 s and 1.5 s thresholds, so a new search starts at the end of
            // this plan.
            if (stalled && _steering && _safeToMove && _unit.Input.inputDirection.sqrMagnitude > .01f && _history.Block(ground, heading, radius, Time.time))
            {
                _physicalRoute.Clear(); _search = null; _retrySearch = 0f; _blockedSince = Time.time - 1f; _progressAt = Time.time - 2f; _escapeUntil = 0f; _retryEscape = 0f;
                _history.ResetProgress(body, Time.time);
            }
            var motion = body - _motionAnchor; motion.y = 0f;
            // Moving more than 0.6 m from the anchor counts as motion; only this refreshes the
            // clock that triggers backtracking.
            if (motion.sqrMagnitude > .36f) { _motionAnchor = body; _lastMovedAt = Time.time; }
            // An active escape keeps its destination until the unit is within 0.4 m or the segment
            // can no longer be walked, then forces a replan.
            if (Time.time < _escapeUntil)
            {
                var escape = _escapeDestination - ground; escape.y = 0f;
                if (escape.sqrMagnitude > .16f && _geometry.TryNavigationSegment(ground, _escapeDestination, radius, height, out destination, .1736f)) return true;
                _escapeUntil = 0f; _nextPlan = 0f;
            }
            var progressMotion = body - _progressPosition; progressMotion.y = 0f;
            if (progressMotion.sqrMagnitude > .36f) { _progressPosition = body; _progressAt = Time.time; }
            var goal = _target.api != null ? _target.api.GetGroundPosition() : _target.transform.position;
            // _route still holds the native path copied by the last TryNativeStep, so this checks
            // whether that path ended more than 2 m short of the current goal.
            bool nativeRoute = NativeRouteIsPartial(goal);
            var descentForward = _descentLanding - body; descentForward.y = 0f;
            var descentIntent = _descentLanding - _descentStart; descentIntent.y = 0f;
            // A committed descent continues for up to 2 s while the unit is more than 0.25 m from
            // the landing and still ahead along its first direction. With a partial native route
            // it must also face the goal, and the landing must stay unblocked and supported.
            if (Time.time < _descentUntil && WalkingDistanceSquared(body, _descentLanding) > .25f * .25f &&
                Vector3.Dot(descentForward, descentIntent) > .05f && (!nativeRoute || Vector3.Dot(descentForward, goal - body) > 0f) &&
                !_history.Blocks(ground, _descentLanding, Time.time) && _geometry.HasWalkingSupport(ground, _descentLanding, radius))
            {
                destination = _descentLanding; _followingPhysical = false; return true;
            }
            _descentUntil = 0f;
            // && binds before ||, so this means either a partial native route or a native heading
            // seen within 0.5 s that is finite.
            if (nativeRoute || Time.time - _nativeDirectionAt < .5f && TracingGeometry.IsFinite(_nativeDirection))
            {
                var direction = nativeRoute ? goal - ground : _nativeDirection; direction.y = 0f;
                if (direction.sqrMagnitude > .01f)
                {
                    direction.Normalize();
                    // Tries a landing 2.6 m ahead, then 1.3 m. It needs a lower landing, a
                    // walkable segment to it, and a drop of at least max(0.25, radius); a radius
                    // of 0.4 needs 0.4 m.
                    for (int step = 2; step >= 1; step--)
                    {
                        var landing = ground + direction * (step * 1.3f);
                        if (!_geometry.HasLowerLanding(ground, landing, radius) || !TryWalkingSegment(ground, landing, radius, height, out var supported) ||
                            ground.y - supported.y < Mathf.Max(.25f, radius)) continue;
                        destination = supported; _followingPhysical = false; _escapeUntil = 0f; _blockedSince = -1f;
                        _descentStart = body; _descentLanding = supported; _descentUntil = Time.time + 2f;
                        // Committing to a drop discards the searched route and holds off a new
                        // search for 0.75 s.
                        _physicalRoute.Clear(); _search = null; _retrySearch = Time.time + .75f;
                        return true;
                    }
                }
            }
            // A searched route is dropped once the target's ground position has moved more than
            // 2.5 m from where the search aimed.
            if (_physicalRoute.Count > 0 && Vector3.Distance(goal, _searchTargetGoal) > 2.5f) _physicalRoute.Clear();
            // Arriving within 1 m of the route's last point ends the route and allows an immediate
            // new search.
            if (_physicalRoute.Count > 1 && (ground - _physicalRoute[_physicalRoute.Count - 1]).sqrMagnitude <= 1f)
            {
                _physicalRoute.Clear(); _search = null; _retrySearch = 0f;
            }
            _followingPhysical = _physicalRoute.Count > 1;
            bool stepped = _followingPhysical && TryRouteStep(_physicalRoute, ground, radius, height, out destination);
            if (!stepped) { _followingPhysical = false; stepped = TryNativeStep(ground, radius, height, goal, out destination); }
            // Backtracking starts after 6 s without 0.6 m of motion while a step exists, or 3 s
            // without one. It is tried at most every 5 s and not within 1.5 s of a fresh searched
            // route; TryBacktrack is given the input basis' flattened forward vector.
            if (Time.time - _lastMovedAt > (stepped ? 6f : 3f) && Time.time >= _retryEscape && (!_followingPhysical || Time.time - _physicalReadyAt >= 1.5f))
            {
                _retryEscape = Time.time + 5f;
                var backward = _unit.Input.Direction.forward; backward.y = 0f;
                if (_geometry.TryBacktrack(ground, backward, radius, height, out var escape) && !_history.Blocks(ground, escape, Time.time))
                {
                    destination = escape; _escapeDestination = escape; _escapeUntil = Time.time + 3f; _lastMovedAt = Time.time; _followingPhysical = false;
                    return true;
                }
            }
            if (stepped) _blockedSince = -1f; else if (_blockedSince < 0f) _blockedSince = Time.time;
            // A search starts when the retry delay has passed, no search is running, and either
            // stepping has failed for over 0.35 s or progress has stalled for 1.5 s. Its probe
            // radius is 0.8 × radius clamped to 0.2–0.5, so radius 0.4 gives 0.32.
            if (Time.time >= _retrySearch && (_search == null || _search.Complete) && (!stepped && Time.time - _blockedSince > .35f || Time.time - _progressAt > 1.5f))
            {
                _searchRadius = radius; _searchHeight = height; _searchTargetGoal = goal; _searchGoal = ChooseSearchGoal(_route, ground, goal);
                _search = new GroundRouteSearch(ground, _searchGoal, Mathf.Clamp(radius * .8f, .2f, .5f), SearchStep);
                _progressAt = Time.time;
            }
            return stepped;
        }
        /// <summary>
        /// Uses the radius and height saved when the search began, so a search spread over many
        /// frames keeps consistent dimensions.
        /// </summary>
        bool SearchStep(Vector3 from, Vector3 to, out Vector3 supported) => TryWalkingSegment(from, to, _searchRadius, _searchHeight, out supported);
        bool TryWalkingSegment(Vector3 from, Vector3 to, float radius, float height, out Vector3 supported)
        {
            // supported defaults to the start point, and a heading blocked in the history is
            // refused before any geometry query.
            supported = from; return !_history.Blocks(from, to, Time.time) && _geometry.TryNavigationSegment(from, to, radius, height, out supported, .1736f);
        }
        /// <summary>
        /// Grants one search edge per call until 96 edges or 1.5 ms have been used this frame. The
        /// clock starts at the first call in a frame, not at frame start.
        /// </summary>
        static bool CanSearchThisFrame()
        {
            if (s_budgetFrame != Time.frameCount) { s_budgetFrame = Time.frameCount; s_budgetEdges = 0; s_budgetStarted = System.Diagnostics.Stopwatch.GetTimestamp(); }
            if (s_budgetEdges >= 96 || (System.Diagnostics.Stopwatch.GetTimestamp() - s_budgetStarted) * 1000.0 / System.Diagnostics.Stopwatch.Frequency >= 1.5)
                return false;
            s_budgetEdges++; return true;
        }
        /// <summary>
        /// Copies the ECS PathPoint buffer into _route and follows it. It fails if the entity or
        /// buffer is missing, there are fewer than two points, any point is non-finite, the end is
        /// over 12 m from the goal, or the route stops short beside the unit.
        /// </summary>
        bool TryNativeStep(Vector3 ground, float radius, float height, Vector3 goal, out Vector3 destination)
        {
            destination = default; _route.Clear(); var manager = _bridge.EntityManager; var entity = _bridge.Entity;
            if (manager == null || !manager.IsCreated || !manager.Exists(entity) || !manager.HasComponent<PathPoint>(entity)) return false;
            var native = manager.GetBuffer<PathPoint>(entity);
            if (native.Length < 2) return false;
            for (int i = 0; i < native.Length; i++)
            {
                var point = (Vector3)native[i].Value; if (!TracingGeometry.IsFinite(point)) return false; _route.Add(point);
            }
            if (Vector3.Distance(_route[_route.Count - 1], goal) > 12f || NativeRouteStopsShort(_unit.data.mainRig.worldCenterOfMass, goal)) return false;
            return TryRouteStep(_route, ground, radius, height, out destination);
        }
        /// <summary>
        /// True when the native route is partial and the unit is already within 2.6 m horizontally
        /// of its end, so following it would lead nowhere.
        /// </summary>
        bool NativeRouteStopsShort(Vector3 body, Vector3 goal)
        {
            if (!NativeRouteIsPartial(goal)) return false;
            var routeEnd = _route[_route.Count - 1];
            return WalkingDistanceSquared(body, routeEnd) < 2.6f * 2.6f;
        }
        bool NativeRouteIsPartial(Vector3 goal) => _route.Count > 0 && (_route[_route.Count - 1] - goal).sqrMagnitude > 4f;
        /// <summary>
        /// Picks an intermediate search target along a native route that ends within 12 m of the
        /// goal. For example, with ground at the origin and nodes at x=0,1,5,20, node 1 is under 2
        /// m away, so x=5 is returned. If the node after x=1 were at x=15, the result would be 8 m
        /// along that edge, at x=9.
        /// </summary>
        internal static Vector3 ChooseSearchGoal(IReadOnlyList<Vector3> route, Vector3 ground, Vector3 goal)
        {
            if (route.Count < 2 || (route[route.Count - 1] - goal).sqrMagnitude > 12f * 12f) return goal;
            float best = float.PositiveInfinity; int segment = 0;
            for (int i = 0; i < route.Count; i++) { float distance = (route[i] - ground).sqrMagnitude; if (distance < best) { best = distance; segment = i; } }
            for (int i = segment + 1; i < route.Count; i++)
            {
                var ahead = route[i] - ground; if (ahead.sqrMagnitude < 2f * 2f) continue;
                if (ahead.sqrMagnitude <= 12f * 12f) return route[i];
                var edge = route[i] - route[i - 1]; return route[i - 1] + edge.normalized * Mathf.Min(8f, edge.magnitude);
            }
            return goal;
        }
        static float WalkingDistanceSquared(Vector3 from, Vector3 to) { var delta = to - from; delta.y = 0f; return delta.sqrMagnitude; }
        /// <summary>
        /// Projects the body, at ground height, onto each route segment and keeps the closest
        /// projection within 1.5 m vertically. Beyond 4 m (16 squared), or with none, it falls back
        /// to TryRouteEntry.
        /// </summary>
        bool TryRouteStep(IReadOnlyList<Vector3> route, Vector3 ground, float radius, float height, out Vector3 destination)
        {
            destination = default; var body = _unit.data.mainRig.worldCenterOfMass;
            var horizontal = new Vector3(body.x, ground.y, body.z);
            float best = float.PositiveInfinity; int segment = -1;
            var support = ground;
            for (int i = 0; i < route.Count - 1; i++)
            {
                var start = route[i]; var edge = route[i + 1] - start; float sqrLength = edge.sqrMagnitude;
                if (sqrLength < .0001f) continue;
                float parameter = Mathf.Clamp01(Vector3.Dot(horizontal - start, edge) / sqrLength);
                var point = start + edge * parameter;
                float distance = (point - horizontal).sqrMagnitude;
                if (distance < best && !(Mathf.Abs(point.y - ground.y) > 1.5f)) { best = distance; segment = i; support = point; }
            }
            if (segment < 0 || best > 16f) return TryRouteEntry(route, ground, radius, height, out destination);
            // Look-ahead is 0.3 s of speed plus 1 m, clamped to 1.2–2.6 m, and each leg walked
            // along the route uses it up.
            float lookAhead = Mathf.Clamp(_unit.data.mainRig.velocity.magnitude * .3f + 1f, 1.2f, 2.6f);
            var from = support; bool walking = false;
            for (int i = segment + 1; i < route.Count; i++)
            {
                var segmentDelta = route[i] - from;
                float leg = segmentDelta.magnitude;
                var target = leg > lookAhead ? from + segmentDelta * (lookAhead / leg) : route[i];
                // A node already within 0.15 m of the body that is closer than the remaining
                // look-ahead is skipped without a probe. For example, at rest a 0.5 m first leg
                // leaves 0.7 m to aim along the next leg.
                if (WalkingDistanceSquared(target, body) <= .15f * .15f && leg < lookAhead) { lookAhead -= leg; from = route[i]; continue; }
                if (!TryWalkingSegment(ground, target, radius, height, out var to)) break;
                // Each reachable point farther than 0.15 m replaces the destination, so the
                // farthest verified point within the look-ahead wins.
                if (WalkingDistanceSquared(to, body) > .15f * .15f) { destination = to; walking = true; }
                if (leg >= lookAhead) break; lookAhead -= leg; from = route[i];
            }
            if (walking) return true;
            float minimum = Mathf.Max(.15f, radius * .75f);
            // Sitting on the projection with nothing reachable ahead returns false, so TryPlan can
            // try the native route instead.
            if (WalkingDistanceSquared(body, support) <= minimum * minimum) return false;
            // Otherwise tries up to five earlier nodes, working backward, that are within 4 m and
            // not already under the body.
            for (int i = segment; i >= Mathf.Max(0, segment - 4); i--)
                if ((route[i] - ground).sqrMagnitude <= 4f * 4f && WalkingDistanceSquared(route[i], body) > minimum * minimum &&
                    TryWalkingSegment(ground, route[i], radius, height, out var to) && WalkingDistanceSquared(to, body) > minimum * minimum)
                {
                    destination = to; return true;
                }
            return TryRouteEntry(route, ground, radius, height, out destination);
        }
        /// <summary>
        /// Up to four times, picks the nearest node between 0.4 m and 12 m away, within 1.5 m
        /// vertically, and not within 2 m of an earlier failure. Its walkable result is returned;
        /// if unreachable, the node is recorded as rejected.
        /// </summary>
        bool TryRouteEntry(IReadOnlyList<Vector3> route, Vector3 ground, float radius, float height, out Vector3 destination)
        {
            destination = default; _rejoinRejected.Clear();
            for (int attempt = 0; attempt < 4; attempt++)
            {
                float best = 12f * 12f; int node = -1;
                for (int i = 0; i < route.Count; i++)
                {
                    var candidate = route[i]; float distance = (candidate - ground).sqrMagnitude;
                    if (distance < .4f * .4f || distance >= best || Mathf.Abs(candidate.y - ground.y) > 1.5f) continue;
                    bool rejected = false;
                    foreach (var measured in _rejoinRejected) if ((candidate - measured).sqrMagnitude < 2f * 2f) { rejected = true; break; }
                    if (!rejected) { best = distance; node = i; }
                }
                if (node < 0) return false;
                var selected = route[node];
                if (TryWalkingSegment(ground, selected, radius, height, out destination)) return true;
                _rejoinRejected.Add(selected);
            }
            return false;
        }
    }
    /// <summary>
    /// Lives on the main rig so its collision callbacks reach the recovery component, which is
    /// stored in Owner; with Owner unset, contacts are ignored.
    /// </summary>
    internal sealed class GroundPathBodyContact : MonoBehaviour
    {
        internal GroundPathRecovery Owner;
        void OnCollisionStay(Collision collision) => Owner?.RestingContact(collision);
    }
    [HarmonyPatch(typeof(UnitAPI), "InitializeECSUnit")]
    internal static class GroundPathRecoveryInitPatch
    {
        /// <summary>
        /// Runs after UnitAPI's ECS setup at last priority. It reuses an existing component, so a
        /// repeated setup resets that component's state rather than adding a second one.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining), HarmonyPriority(Priority.Last)]
        static void Postfix(UnitAPI __instance)
        {
            if (__instance == null) return;
            (__instance.GetComponent<GroundPathRecovery>() ?? __instance.gameObject.AddComponent<GroundPathRecovery>()).Initialize(__instance);
        }
    }
}
