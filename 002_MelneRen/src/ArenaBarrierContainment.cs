/*
 * Keeps tracked units inside the arena's barrier policy by comparing each main rig with where it
 * stood on the last pass, shifting the body back to the constrained point and clamping rigidbody
 * velocities that still point outward. Units enter a pending set through the Unit.Awake postfix or
 * a team-system scan, become States on the next Enforce pass, and leave once they stop being
 * eligible. FixedUpdate corrects and also predicts the coming physics step, while LateUpdate only
 * corrects. A carrier is measured, moved and velocity-limited together with its riders, and bodies
 * sunk below the field surface are lifted back. Continuous collision detection, bridge collisions
 * and tower passages are switched per unit and restored when a unit is dropped or the component is
 * disabled.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using System.Collections.Generic;
using UnityEngine;
using Unity.Entities;

/// <summary>
/// The high order makes both update callbacks run after components with a lower order in the same
/// phase.
/// </summary>
[DefaultExecutionOrder(30000)]
internal sealed class ArenaBarrierContainment : MonoBehaviour
{
    /// <summary>
    /// Entries are added only from pending inside Enforce. Removals wait for the removed list after
    /// the loop, because the dictionary cannot change while it is being enumerated.
    /// </summary>
    private readonly Dictionary<Unit, State> states = new Dictionary<Unit, State>();
    /// <summary>
    /// Register may fill this between passes; the HashSet collapses repeated registrations, and
    /// each active pass drains and clears it.
    /// </summary>
    private readonly HashSet<Unit> pending = new HashSet<Unit>();
    private readonly List<Unit> removed = new List<Unit>();
    private ArenaNativeWater environment;
    private ArenaBarrierPolicy policy;
    /// <summary>
    /// Rescue lifts bodies so their bounds bottom sits 0.02 above FieldSurfaceY. FloorRescueY is
    /// the lower rig height that triggers it, and FieldInnerX is the |x| beyond which a body counts
    /// as being on the field.
    /// </summary>
    private const float FieldSurfaceY = 12f;
    private const float FloorRescueY = 11.6f;
    private const float FieldInnerX = 2.3f;
    private const float BuriedDepth = 0.3f;
    /// <summary>
    /// A skipped pass needs under FarPose of horizontal travel since Previous, and at most
    /// FarMaxPasses skips can happen in a row.
    /// </summary>
    private const float FarPose = 1.5f;
    private const int FarMaxPasses = 3;
    private sealed class State
    {
        /// <summary>
        /// Previous is the main rig position after the last accepted pass, Offset is the horizontal
        /// offset from rig to bounds centre, and HalfX/HalfZ are half extents that include riders.
        /// </summary>
        public Vector3 Previous, Offset, PreviousCorpseCentre;
        public bool CorpseTracked;
        public float HalfX, HalfZ;
        public bool Initialized, ShapeKnown;
        public Unit Carrier;
        public bool MeasuredLarge;
        public Vector3 MeasuredScale;
        public int FarPasses;
        public ArenaBarrierPolicy LargePolicy;
        public Rigidbody Ccd;
        public Rigidbody Main;
        public CollisionDetectionMode PreviousCcd;
        /// <summary>
        /// The recorded mode is put back only while the body still uses ContinuousDynamic, so a
        /// mode changed elsewhere is left alone.
        /// </summary>
        public void RestoreCcd()
        {
            if (Ccd && Ccd.collisionDetectionMode == CollisionDetectionMode.ContinuousDynamic) Ccd.collisionDetectionMode = PreviousCcd;
            Ccd = null;
        }
        public void Restore()
        {
            RestoreCcd();
            Bridge.Restore();
            Towers.Restore();
        }
        public readonly List<Unit> Riders = new List<Unit>();
        public readonly List<ArenaBarrierPolicy.Rect> Obstacles = new List<ArenaBarrierPolicy.Rect>();
        public readonly ArenaLargeUnitBridgeCollisions Bridge = new ArenaLargeUnitBridgeCollisions();
        public readonly ArenaIceGiantTowerPassage Towers = new ArenaIceGiantTowerPassage();
        /// <summary>
        /// -1 means not buried; otherwise it holds the Time.time when burial was first seen.
        /// </summary>
        public float BuriedSince = -1f;
    }
    /// <summary>
    /// Set by Initialize and cleared by OnDisable only while it still points at this instance.
    /// </summary>
    internal static ArenaBarrierContainment Current { get; private set; }
    internal void Initialize(ArenaNativeWater owner) { environment = owner; policy = ArenaBarrierPolicy.Create(0.7344f); Current = this; }
    /// <summary>
    /// Returns true when no instance or policy exists, so callers are unrestricted then.
    /// </summary>
    internal static bool Allows(Vector3 point, float halfX, float halfZ)
    {
        return !Current || Current.policy == null || Current.policy.Allows(new ArenaBarrierPolicy.Point(point.x, point.z), halfX, halfZ);
    }

    /// <summary>
    /// Large measured units test their rig position against their own large policy with zero half
    /// sizes, and others test the offset bounds centre with their half extents. For example, if
    /// after.x is 3.00 and constrained.X is 2.97, the gap 0.03 exceeds 0.02, so blockX is set.
    /// </summary>
    internal static bool Blocked(Unit unit, Vector3 position, Vector3 step, out bool blockX, out bool blockZ)
    {
        blockX = blockZ = false;
        State state;
        if (!Current || Current.policy == null || !unit || !Current.states.TryGetValue(unit, out state) || !state.ShapeKnown) return false;
        bool large = state.MeasuredLarge && state.LargePolicy != null;
        var localPolicy = large ? state.LargePolicy : Current.policy;
        Vector3 before = position + (large ? Vector3.zero : state.Offset), after = before + step;
        if (!localPolicy.Constrain(Point(before), Point(after), large ? 0f : state.HalfX,
            large ? 0f : state.HalfZ, out ArenaBarrierPolicy.Point constrained)) return false;
        blockX = Mathf.Abs(constrained.X - after.x) > 0.02f;
        blockZ = Mathf.Abs(constrained.Z - after.z) > 0.02f;
        return blockX || blockZ;
    }
    internal void Register(Unit unit)
    {
        if (Eligible(unit)) pending.Add(unit);
    }
    private bool Eligible(Unit unit)
    {
        return unit && unit.gameObject.scene == gameObject.scene && unit.gameObject.activeInHierarchy
            && !unit.GetComponent<ArenaTower>() && !ArenaPreviewNative.Spawning && !ArenaPreviewNative.IsSample(unit) && !ArenaMummyCaptive.Is(unit);
    }
    private void FixedUpdate() { Enforce(true); }
    private void LateUpdate() { Enforce(false); }
    /// <summary>
    /// predict is true only when called from FixedUpdate.
    /// </summary>
    private void Enforce(bool predict)
    {
        // While the arena is not ready, only tower passages are restored; states are kept so
        // tracking resumes later.
        if (!environment || !environment.Ready || !MelneRen.Selected || !ArenaSession.Current || !ArenaSession.Current.Ready)
        {
            foreach (var state in states.Values) state.Towers.Restore();
            return;
        }
        var teams = Unity.Entities.World.Active?.GetExistingManager<TeamSystem>();
        // This scan picks up units whose Awake ran while Current was null, which the spawn patch
        // therefore missed.
        if (teams != null) foreach (var unit in teams.GetAllUnits()) if (unit && !states.ContainsKey(unit)) Register(unit);
        foreach (var unit in pending) if (Eligible(unit) && !states.ContainsKey(unit)) states.Add(unit, new State());
        pending.Clear(); removed.Clear();
        bool moved = false;
        // Carriers are resolved for every state first and riders attached in a second loop, so
        // each Riders list is complete before the main loop reads it. Riders are kept only for
        // carriers that are tracked.
        foreach (var item in states) { item.Value.Carrier = ArenaMountedBody.Root(item.Key); item.Value.Riders.Clear(); }
        foreach (var item in states)
            if (item.Value.Carrier && item.Value.Carrier != item.Key && states.TryGetValue(item.Value.Carrier, out var owner))
                owner.Riders.Add(item.Key);
        foreach (var item in states)
        {
            Unit unit = item.Key; State state = item.Value;
            if (!Eligible(unit)) { state.Restore(); removed.Add(unit); continue; }
            if (!unit.data || !unit.data.mainRig) continue;
            var main = unit.data.mainRig;
            // A replaced main rigidbody resets tracking, so the jump between rigs is not read as
            // movement.
            if (state.Main != main)
            {
                state.RestoreCcd();
                state.Bridge.Restore();
                state.Main = main;
                state.Previous = main.position;
                state.Initialized = false;
                state.ShapeKnown = false;
                state.CorpseTracked = false;
            }
            // A unit carried by a tracked carrier is not constrained itself: Shape folds it into
            // the carrier's bounds and Move shifts it along. Previous is reset so that leaving the
            // carrier does not count as a step.
            if (state.Carrier && state.Carrier != unit && states.ContainsKey(state.Carrier))
            {
                state.Restore();
                state.Previous = main.position;
                state.Initialized = false;
                continue;
            }
            if (!state.Initialized) { state.Previous = main.position; state.Initialized = true; }
            // mapped means a living, non-building body whose rig is more than 2.3 from x = 0.
            bool mapped = !unit.data.Dead && Mathf.Abs(main.position.x) > FieldInnerX && !MelneRenLocal.BuildingKinds.IsBuilding(unit);
            // Example: a rig below 11.6 with bounds min.y 11.0 gives rescueShift = 12 - 11.0 +
            // 0.02 = 1.02 upward. A non-positive shift means the bounds already clear the surface
            // and nothing moves.
            if (mapped && main.position.y < FloorRescueY)
            {
                var rescuedBounds = ArenaBodyGeometry.Read(unit, true).Bounds;
                float rescueShift = FieldSurfaceY - rescuedBounds.min.y + 0.02f;
                if (rescueShift > 0f) { Move(unit, new Vector3(0f, rescueShift, 0f)); moved = true; StopSinking(unit, state); state.Previous = main.position; }
            }
            // A skipped unit still gets tower and bridge handling and an updated Previous, but
            // corpse tracking is dropped and CCD is not requested.
            if (Far(unit, state, main))
            {
                state.FarPasses++;
                state.Towers.Apply(unit, true, state.Riders);
                state.Previous = main.position;
                state.CorpseTracked = false;
                state.PreviousCorpseCentre = main.position + state.Offset;
                state.Bridge.Apply(unit, environment, false);
                EnsureCcd(unit, state, main, false);
                continue;
            }
            // A full pass resets the counter, so skipping resumes for at most FarMaxPasses passes
            // before the next full check.
            state.FarPasses = 0;
            ArenaBodyGeometry.Sample sample = Shape(unit, state, main.position);
            // The bounds bottom must stay below 11.7 for more than 0.25 s of Time.time; any pass
            // that is not buried clears the timer. After the lift, the sample is read again so the
            // size tests use the new bounds.
            if (mapped && sample.Found && sample.Bounds.min.y < FieldSurfaceY - BuriedDepth)
            {
                if (state.BuriedSince < 0f) state.BuriedSince = Time.time;
                else if (Time.time - state.BuriedSince > 0.25f)
                {
                    Move(unit, new Vector3(0f, FieldSurfaceY - sample.Bounds.min.y + 0.02f, 0f));
                    moved = true; StopSinking(unit, state); state.Previous = main.position; state.BuriedSince = -1f;
                    sample = ArenaBodyGeometry.Read(unit, true);
                }
            }
            else state.BuriedSince = -1f;
            state.Towers.Apply(unit, true, state.Riders);
            bool corpse = unit.data.Dead;
            // A dead body's signed floor gap describes its corpse pose (one
            // leg flung high, the other buried), not a body size to stand off:
            // it stays resolvable as a plain body at its centre.
            bool large = corpse ? Mathf.Max(state.HalfX, state.HalfZ) > 1f : ArenaLargeUnitBody.IsLarge(unit, sample);
            // MeasuredScale lets Far refuse to skip once the unit's scale has changed.
            state.MeasuredLarge = large;
            state.MeasuredScale = unit.transform.lossyScale;
            bool vehicle = large && ArenaLargeUnitBody.IsVehicle(unit);
            float support = corpse ? ArenaLargeUnitBody.Support(
                Mathf.Min(state.HalfX, state.HalfZ)) : ArenaLargeUnitBody.Support(sample.Clearance);
            // For large units the policy is rebuilt every pass from the base policy, reusing the
            // old instance. Living units have their rig offset built into it, so robOffset stays
            // zero for them, while corpses are built with zero offset and apply Offset themselves.
            var activePolicy = policy;
            if (large) activePolicy = state.LargePolicy =
                ArenaBarrierPolicy.RebuildLarge(state.LargePolicy, policy, 0.7344f,
                state.HalfX, state.HalfZ, corpse ? 0f : state.Offset.x, corpse ? 0f : state.Offset.z, support);
            // Vehicles and corpses receive no extra navigation obstacles.
            if (large && !vehicle && !corpse)
            {
                ArenaLargeUnitNavigation.FillObstacles(unit, state.Obstacles, sample);
                activePolicy.AppendObstacles(state.Obstacles);
            }
            // Large units use zero half sizes because their size is already inside LargePolicy.
            float halfX = large ? 0f : state.HalfX, halfZ = large ? 0f : state.HalfZ;
            Vector3 robOffset = large && !corpse ? Vector3.zero : state.Offset;
            Vector3 now = main.position + robOffset;
            Vector3 before = corpse && state.CorpseTracked ? state.PreviousCorpseCentre : state.Previous + robOffset;
            // A start x within 0.00001 of zero is moved by team, to -0.00002 for Red and +0.00002
            // otherwise, so the start never lies exactly on x = 0.
            if (Mathf.Abs(before.x) < 0.00001f) before.x = unit.Team == Team.Red ? -0.00002f : 0.00002f;
            // When Constrain reports false, only bridge collisions are restored; position,
            // velocity and Previous stay as they are.
            if (!activePolicy.Constrain(Point(before), Point(now), halfX, halfZ, out ArenaBarrierPolicy.Point constrained))
            { state.Bridge.Restore(); continue; }
            Vector3 correction = new Vector3(constrained.X - now.x, 0f, constrained.Z - now.z);
            // Only horizontal corrections longer than 1e-5 (squared 1e-10) are applied.
            if (correction.sqrMagnitude > 0.0000000001f)
            {
                Move(unit, correction);
                moved = true;
                // Outside prediction, velocity components running against the correction are set
                // to zero.
                LimitVelocity(unit, correction, Vector3.zero, false);
                if (large) sample = ArenaBodyGeometry.Read(unit, false);
            }
            state.Previous = main.position; state.CorpseTracked = corpse;
            state.PreviousCorpseCentre = main.position + robOffset;
            state.Bridge.Apply(unit, environment, large && ArenaLargeUnitBody.InPassage(main.position + robOffset,
                state.HalfX + (corpse ? 0f : Mathf.Abs(state.Offset.x)), support));
            // Example: with CCD already on and a peak horizontal speed of 5 at a 0.02 step, margin
            // = 2 + 1 + 5 * 0.02 * 2 = 3.2. The extra 1 keeps CCD on slightly longer once it is
            // enabled.
            float margin = 2f + (state.Ccd ? 1f : 0f) + Mathf.Max(Mathf.Abs(main.velocity.x), Mathf.Abs(main.velocity.z)) * Mathf.Max(0.02f, Time.fixedDeltaTime) * 2f;
            // Living large vehicles always request CCD; other units request it only within margin
            // of the barrier.
            EnsureCcd(unit, state, main, vehicle && !unit.data.Dead || activePolicy.NearBarrier(Point(main.position + robOffset), halfX, halfZ, margin));
            if (!predict || main.isKinematic || Time.fixedDeltaTime <= 0f) continue;
            now = main.position + robOffset; var velocity = main.velocity;
            // Example: now.x 1.00, velocity.x 5 and dt 0.02 give next.x 1.10. If allowed.X is
            // 1.04, the predicted correction is -0.06 and allowedVelocity.x = (1.04 - 1.00) / 0.02
            // = 2, so x speed is capped at 2 while y velocity is kept.
            var next = now + velocity * Time.fixedDeltaTime;
            if (!activePolicy.Constrain(Point(now), Point(next), halfX, halfZ, out ArenaBarrierPolicy.Point allowed)) continue;
            Vector3 predicted = new Vector3(allowed.X - next.x, 0f, allowed.Z - next.z);
            Vector3 allowedVelocity = new Vector3((allowed.X - now.x) / Time.fixedDeltaTime, velocity.y, (allowed.Z - now.z) / Time.fixedDeltaTime);
            LimitVelocity(unit, predicted, allowedVelocity, true);
        }
        foreach (var unit in removed) states.Remove(unit);
        // Syncs transforms only when something moved, so physics sees the shifted transforms.
        if (moved) Physics.SyncTransforms();
    }
    private static ArenaBarrierPolicy.Point Point(Vector3 p) { return new ArenaBarrierPolicy.Point(p.x, p.z); }
    /// <summary>
    /// Zeroes only downward y velocity, on the non-kinematic bodies of the unit and of its riders.
    /// </summary>
    private static void StopSinking(Unit unit, State state)
    {
        void Stop(Unit member)
        {
            foreach (var body in member.GetComponentsInChildren<Rigidbody>())
                if (body && !body.isKinematic) { var v = body.velocity; if (v.y < 0f) { v.y = 0f; body.velocity = v; } }
        }
        Stop(unit);
        foreach (var rider in state.Riders) if (rider) Stop(rider);
    }
    /// <summary>
    /// Returns true only for small, living, riderless, non-kinematic, unscaled units that moved
    /// little and sit outside margin both now and at Previous. Example: velocity (3, 0, 4) at dt
    /// 0.02 gives a margin of 4.5 + 7 * 0.02 * 2 = 4.78.
    /// </summary>
    private bool Far(Unit unit, State state, Rigidbody main)
    {
        if (!state.ShapeKnown || state.MeasuredLarge || state.FarPasses >= FarMaxPasses || state.Riders.Count > 0) return false;
        if (unit.data.Dead || main.isKinematic) return false;
        if (state.MeasuredScale != unit.transform.lossyScale) return false;
        Vector3 delta = main.position - state.Previous; delta.y = 0f;
        if (delta.sqrMagnitude > FarPose * FarPose) return false;
        Vector3 velocity = main.velocity;
        float dt = Mathf.Max(0.02f, Time.fixedDeltaTime);
        float margin = 4.5f + (Mathf.Abs(velocity.x)+Mathf.Abs(velocity.z)) * dt * 2f;
        return !policy.NearBarrier(Point(main.position + state.Offset), state.HalfX, state.HalfZ, margin)
            && !policy.NearBarrier(Point(state.Previous + state.Offset), state.HalfX, state.HalfZ, margin);
    }
    /// <summary>
    /// Combines the unit's bounds with its riders' bounds before deriving Offset and half extents,
    /// each at least 0.05. A failed read keeps the last values, or before any success uses zero
    /// offset and max(0.25, thickness).
    /// </summary>
    private static ArenaBodyGeometry.Sample Shape(Unit unit, State state, Vector3 origin)
    {
        var sample = ArenaBodyGeometry.Read(unit, true);
        if (sample.Found)
        {
            Bounds bounds = sample.Bounds;
            foreach (var rider in state.Riders)
                if (rider && rider.data && rider.data.mainRig)
                {
                    var rideBounds = ArenaBodyGeometry.Read(rider, true);
                    if (rideBounds.Found) bounds.Encapsulate(rideBounds.Bounds);
                }
            state.Offset = bounds.center - origin; state.Offset.y = 0f;
            state.HalfX = Mathf.Max(0.05f, bounds.extents.x); state.HalfZ = Mathf.Max(0.05f, bounds.extents.z); state.ShapeKnown = true;
        }
        else if (!state.ShapeKnown) { state.Offset = Vector3.zero; state.HalfX = state.HalfZ = Mathf.Max(0.25f, unit.thickness); }
        return sample;
    }
    /// <summary>
    /// Tracked units moved along with this one get Previous shifted only once initialized. The unit
    /// itself is not touched here, because callers reset its Previous after moving it.
    /// </summary>
    private void Move(Unit unit, Vector3 shift)
    {
        State state; states.TryGetValue(unit, out state);
        foreach (var moved in ArenaMountedBody.Shift(unit, shift, state != null ? state.Riders : null))
        {
            moved.GetComponent<ArenaUnitDeployment>()?.ShiftFloor(shift);
            moved.GetComponent<MelneRenLocal.BuildingRuntime>()?.ShiftAnchor(shift);
            State other;
            if (moved != unit && states.TryGetValue(moved, out other) && other.Initialized) other.Previous += shift;
        }
    }
    /// <summary>
    /// Corrections under 1e-5 in total are ignored; otherwise the unit and every live rider are
    /// limited the same way.
    /// </summary>
    private void LimitVelocity(Unit unit, Vector3 correction, Vector3 allowed, bool predicted)
    {
        if (Mathf.Abs(correction.x) + Mathf.Abs(correction.z) < 0.00001f) return;
        LimitBodyVelocity(unit, correction, allowed, predicted);
        State state;
        if (states.TryGetValue(unit, out state))
            foreach (var rider in state.Riders)
                if (rider) LimitBodyVelocity(rider, correction, allowed, predicted);
    }
    /// <summary>
    /// Example: correction.x -0.3 and velocity.x 2 gives 0 outside prediction. When predicted with
    /// allowed.x 2, a velocity.x of 3 drops to 2 and -1 is untouched. Inactive children are
    /// included.
    /// </summary>
    private static void LimitBodyVelocity(Unit unit, Vector3 correction, Vector3 allowed, bool predicted)
    {
        foreach (var body in unit.GetComponentsInChildren<Rigidbody>(true))
            if (body && !body.isKinematic)
            {
                Vector3 velocity = body.velocity;
                if (correction.x < -0.00001f && velocity.x > (predicted ? allowed.x : 0f)) velocity.x = predicted ? allowed.x : 0f;
                if (correction.x > 0.00001f && velocity.x < (predicted ? allowed.x : 0f)) velocity.x = predicted ? allowed.x : 0f;
                if (correction.z < -0.00001f && velocity.z > (predicted ? allowed.z : 0f)) velocity.z = predicted ? allowed.z : 0f;
                if (correction.z > 0.00001f && velocity.z < (predicted ? allowed.z : 0f)) velocity.z = predicted ? allowed.z : 0f;
                body.velocity = velocity;
            }
    }

    /// <summary>
    /// CCD is released when it is no longer needed, the rig changed, or the body is kinematic or
    /// dead. It is enabled only from Discrete, on a rig carrying a capsule, sphere or box collider,
    /// and the prior mode is recorded.
    /// </summary>
    private static void EnsureCcd(Unit unit, State state, Rigidbody main, bool needed)
    {
        if (state.Ccd && (state.Ccd != main || main.isKinematic || unit.data.Dead || !needed)) state.RestoreCcd();
        if (!needed || state.Ccd || main.isKinematic || unit.data.Dead || main.collisionDetectionMode != CollisionDetectionMode.Discrete) return;
        if (!main.GetComponent<CapsuleCollider>() && !main.GetComponent<SphereCollider>() && !main.GetComponent<BoxCollider>()) return;
        state.Ccd = main; state.PreviousCcd = main.collisionDetectionMode; main.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
    }

    /// <summary>
    /// Restores every state before clearing, so no unit keeps ContinuousDynamic, bridge or tower
    /// changes.
    /// </summary>
    private void OnDisable()
    {
        foreach (var state in states.Values) state.Restore();
        states.Clear(); pending.Clear(); if (Current == this) Current = null;
    }
}

/// <summary>
/// Registers each Unit after its Awake whenever an instance exists; eligibility is checked again in
/// Register and each pass.
/// </summary>
[HarmonyPatch(typeof(Unit), "Awake")]
internal static class ArenaBarrierSpawnPatch
{
    private static void Postfix(Unit __instance) { ArenaBarrierContainment.Current?.Register(__instance); }
}
