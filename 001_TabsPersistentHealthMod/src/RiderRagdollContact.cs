/*
 * Seats riders on mounts whose seat is of type On with no named mount animation and whose ride
 * pose follows position without animating the hip. EnterMount clears and re-registers a Seating
 * record, kept per Mount. While the pose runs, the pose target is snapped to the seat. Just before
 * the rider's hip is jointed to the vehicle, every rider rigidbody is shifted so the hip reaches
 * the seat, lifted along the vehicle's up axis until collider penetration is within clearance.
 * RiderRecipe separately stores a rider blueprint as JSON and rebuilds it when needed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class RiderContact
    {
        /// <summary>
        /// Only enabled, non-trigger box, sphere, capsule or convex mesh colliders are measured.
        /// </summary>
        internal static bool Measurable(Collider collider)
        {
            return collider != null && collider.enabled && !collider.isTrigger &&
                   (collider is BoxCollider || collider is SphereCollider ||
                    collider is CapsuleCollider ||
                    collider is MeshCollider mesh && mesh.convex);
        }

        /// <summary>
        /// Measures penetration with the rider moved by shift from its current transform pose. It
        /// returns 0 for unmeasurable colliders and skips the physics query when the shifted bounds
        /// do not meet.
        /// </summary>
        internal static float Depth(Collider rider, Collider other, Vector3 shift)
        {
            if (!Measurable(rider) || !Measurable(other)) return 0f;
            var primary = rider.bounds;
            primary.center += shift;
            if (!primary.Intersects(other.bounds)) return 0f;
            return Physics.ComputePenetration(rider, rider.transform.position + shift,
                rider.transform.rotation, other, other.transform.position,
                other.transform.rotation, out _, out var depth) ? depth : 0f;
        }

        /// <summary>
        /// Returns true when either collider cannot be measured, so unknown shapes count as
        /// overlapping.
        /// </summary>
        internal static bool Overlaps(Collider rider, Collider other)
        {
            return !Measurable(rider) || !Measurable(other) ||
                   Depth(rider, other, Vector3.zero) > 0f;
        }
    }

    /// <summary>
    /// Caches the blueprint only after a successful read; a failed or null result is retried on the
    /// next Resolve.
    /// </summary>
    internal sealed class RiderRecipe
    {
        internal readonly string Json;
        internal readonly int Hash;
        private UnitBlueprint _blueprint;

        internal RiderRecipe(string json)
        {
            Json = json;
            Hash = json.GetHashCode();
        }

        internal UnitBlueprint Resolve()
        {
            if (_blueprint != null) return _blueprint;
            try
            {
                var database = DM.ContentDatabase.Instance();
                var serialized = JsonUtility.FromJson<SerializedUnitBlueprint>(Json);
                if (serialized == null) return null;
                return _blueprint = UnitBlueprint.DeserializedUnit(serialized,
                    database.AssetLoader, database.LandfallContentDatabase);
            }
            catch (System.Exception ex)
            {
                BetterTracingPlugin.LogPluginWarning(
                    "Could not read this parent's rider copy: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Serializes a duplicate carrying the source's rider data, and the finally block destroys
        /// the duplicate even if serialization throws.
        /// </summary>
        internal static string Capture(UnitBlueprint source)
        {
            var copy = UnitDefaultsData.Duplicate(source);
            try
            {
                UnitRiderData.Set(copy, UnitRiderData.From(source));
                return JsonUtility.ToJson(copy.SerializedUnit(default));
            }
            finally { Object.Destroy(copy); }
        }
    }

    internal static class RiderSeatAlignment
    {
        internal const float MaxSeatLift = 0.5f;
        internal const float SeatClearance = 0.05f;
        internal const float SeatLiftStep = 0.025f;
        /// <summary>
        /// Keyed weakly by Mount, so an entry does not keep its Mount alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Mount, Seating> Seats = new ConditionalWeakTable<Mount, Seating>();
        private static readonly System.Reflection.FieldInfo PoseTarget =
            typeof(PoseHandler).GetField("target", AccessTools.all);

        /// <summary>
        /// Tries lifts 0, 0.025, 0.05 and so on below 0.5, returning the first with depth at most
        /// 0.05. If none qualifies it returns 0.5.
        /// </summary>
        internal static float Resolve(System.Func<float, float> depthAt)
        {
            for (var lift = 0f; lift < MaxSeatLift; lift += SeatLiftStep)
                if (depthAt(lift) <= SeatClearance) return lift;
            return MaxSeatLift;
        }

        /// <summary>
        /// Uses only hip colliders whose nearest Rigidbody is the hip and vehicle colliders whose
        /// nearest Unit is the vehicle. Each lift is scored by the deepest pair, and missing parts
        /// give a lift of 0.
        /// </summary>
        private static float SeatLift(Seating seating, Vector3 delta)
        {
            var vehicle = seating.Mount.OtherData?.unit;
            var hip = seating.Rider.data.hip;
            if (vehicle == null || hip == null) return 0f;
            var hipColliders = hip.GetComponentsInChildren<Collider>(true)
                .Where(collider => collider.GetComponentInParent<Rigidbody>() == hip).ToArray();
            var bodyColliders = vehicle.GetComponentsInChildren<Collider>(true)
                .Where(collider => collider.GetComponentInParent<Unit>() == vehicle).ToArray();
            if (hipColliders.Length == 0 || bodyColliders.Length == 0) return 0f;

            var up = vehicle.transform.up;
            return Resolve(lift => hipColliders.Max(rider => bodyColliders.Max(other =>
                RiderContact.Depth(rider, other, delta + up * lift))));
        }

        internal static void Clear(Mount mount)
        {
            Seats.Remove(mount);
            SeatedRiderCollision.Release(mount);
        }

        internal static void Bind(Mount mount, MountPos seat)
        {
            // Removing first is required because ConditionalWeakTable.Add throws on a key that is
            // already present.
            Seats.Remove(mount);
            if (seat == null || seat.mountType != MountPos.MountType.On ||
                seat.mountAnimation != null && !string.IsNullOrEmpty(seat.mountAnimation.animationName))
                return;
            var rider = mount.GetComponent<Unit>();
            var pose = rider?.GetComponentInChildren<PoseHandler>();
            var animation = pose?.rideAnim;
            if (rider?.data?.hip == null || animation == null ||
                animation.animateHip || !animation.followPosition)
                return;

            Seats.Add(mount, new Seating
                { Mount = mount, Seat = seat, Rider = rider, Pose = pose, Animation = animation });
            SeatedRiderCollision.Bind(mount);
        }

        internal static void FollowPose(PoseHandler pose, StaticAnimation animation, bool finished = false)
        {
            if (pose == null) return;
            var mount = pose.GetComponentInParent<Mount>();
            if (mount == null || !Seats.TryGetValue(mount, out var seating) ||
                seating.Pose != pose || seating.Animation != animation ||
                seating.PoseFinished)
                return;
            // A seating that is no longer valid is dropped and nothing is moved.
            if (!seating.Valid) { Seats.Remove(mount); return; }

            // The finished call only marks the seating, and later calls for it return early.
            if (finished) { seating.PoseFinished = true; return; }
            var target = PoseTarget.GetValue(pose) as GameObject;
            if (target == null) return;
            target.transform.SetPositionAndRotation(
                seating.Seat.transform.position, seating.Seat.transform.rotation);
        }

        /// <summary>
        /// Acts once per seating and only for the joint between the rider's hip and a body of the
        /// mounted vehicle. Bound is set before the finite checks, so a bad delta is not retried.
        /// </summary>
        internal static void PrepareJoint(Rigidbody riderBody, Rigidbody vehicleBody)
        {
            var mount = riderBody?.GetComponentInParent<Mount>();
            if (mount == null || !Seats.TryGetValue(mount, out var seating) || seating.Bound ||
                !seating.Valid || riderBody != seating.Rider.data.hip || vehicleBody == null ||
                vehicleBody.GetComponentInParent<Unit>() != seating.Mount.OtherData.unit)
                return;
            seating.Bound = true;

            // For a seat at y=2 and hip at y=1.8, delta is 0.2 up. If depth is 0.08 at lift 0 and
            // 0.04 at 0.025, the lift is 0.025 and the total shift is 0.225.
            var delta = seating.Seat.transform.position - riderBody.transform.position;
            if (!Finite(delta)) return;
            delta += seating.Mount.OtherData.unit.transform.up * SeatLift(seating, delta);
            if (!Finite(delta)) return;
            // Every rider rigidbody, excluding those under a nested unit, moves by the same delta
            // from its starting position, keeping the ragdoll's shape. Both Rigidbody.position and
            // the transform are set.
            var bodies = seating.Rider.GetComponentsInChildren<Rigidbody>(true)
                .Where(body => body.GetComponentInParent<Unit>() == seating.Rider).ToArray();
            var origins = bodies.Select(body => body.transform.position).ToArray();

            for (var i = 0; i < bodies.Length; i++)
            {
                var position = origins[i] + delta;
                bodies[i].position = position;
                bodies[i].transform.position = position;
            }
            SeatedRiderCollision.Seated(mount);
        }

        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                   !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                   !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        private sealed class Seating
        {
            internal Mount Mount;
            internal MountPos Seat;
            internal Unit Rider;
            internal PoseHandler Pose;
            internal StaticAnimation Animation;
            internal bool Bound;
            internal bool PoseFinished;

            internal bool Valid
            {
                get
                {
                    // Requires the mount to still be mounted, both parties alive, and the rider
                    // not remotely controlled either directly or through its API.
                    return Mount != null && Mount.IsMounted && Seat != null &&
                           Rider != null && !Rider.dead && Rider.data != null &&
                           !Rider.data.Dead && Mount.OtherData != null &&
                           !Mount.OtherData.Dead && !Rider.IsRemotelyControlled &&
                           Rider.api?.IsRemotelyControlled != true;
                }
            }
        }

    }

    [HarmonyPatch(typeof(Mount), nameof(Mount.EnterMount))]
    internal static class RiderSeatBeginPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Prefix(Mount __instance) { RiderSeatAlignment.Clear(__instance); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(Mount __instance, MountPos ___myMountPos)
        {
            // ___myMountPos is the Mount's private myMountPos field, injected by Harmony.
            RiderSeatAlignment.Bind(__instance, ___myMountPos);
        }
    }

    [HarmonyPatch(typeof(JointActions), nameof(JointActions.AttachJoint),
        typeof(Rigidbody), typeof(Rigidbody), typeof(float), typeof(float),
        typeof(bool), typeof(bool), typeof(float))]
    internal static class RiderSeatJointPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Prefix(Rigidbody __0, Rigidbody __1) { RiderSeatAlignment.PrepareJoint(__0, __1); }
    }
}
