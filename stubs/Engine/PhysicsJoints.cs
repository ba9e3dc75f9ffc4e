// Stand-in for UnityEngine's joints: a configurable joint whose locked axes are held together by projection in the physics step.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ConfigurableJointMotion { Locked, Limited, Free }

    [RequireComponent(typeof(Rigidbody))]
    public class Joint : Component
    {
        internal static readonly List<Joint> All = new();
        private Rigidbody connected;
        private bool anchored;
        private Vector3 connectedAnchor;
        private Quaternion relative = Quaternion.identity;
        public Joint() { All.Add(this); }

        public Rigidbody connectedBody { get => connected; set { connected = value; anchored = false; } }
        /// <summary>
        /// Stored only and never read, so joints here never break. Unity breaks and removes a joint
        /// once the force on it exceeds this value.
        /// </summary>
        public float breakForce { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }

        internal virtual bool HoldsPosition => true;
        internal virtual bool HoldsRotation => false;

        /// <summary>True when a joint without collision joins the two bodies.</summary>
        internal static bool Connects(Rigidbody a, Rigidbody b)
        {
            foreach (Joint j in All)
                if (j && !j.enableCollision && j.connected && (j.connected == a && j.GetComponent<Rigidbody>() == b || j.connected == b && j.GetComponent<Rigidbody>() == a)) return true;
            return false;
        }

        /// <summary>Moves the bodies so the joint's origin meets where it was on the connected body (or in the world) when joined.</summary>
        internal void Solve(float dt)
        {
            Rigidbody body = GetComponent<Rigidbody>();
            if (!body || !HoldsPosition && !HoldsRotation) return;
            Vector3 own = transform.position;
            if (!anchored)
            {
                anchored = true;
                connectedAnchor = connected ? connected.transform.InverseTransformPoint(own) : own;
                relative = Quaternion.Inverse(connected ? connected.rotation : Quaternion.identity) * body.rotation;
            }
            bool moveSelf = body.Dynamic, moveOther = connected && connected.Dynamic;
            if (moveSelf && HoldsRotation)
            {
                body.rotation = (connected ? connected.rotation : Quaternion.identity) * relative;
                body.angularVelocity = connected ? connected.angularVelocity : Vector3.zero;
            }
            Vector3 error = (connected ? connected.transform.TransformPoint(connectedAnchor) : connectedAnchor) - own;
            if (!HoldsPosition || error.sqrMagnitude < 1e-12f || !moveSelf && !moveOther) return;
            float share = moveSelf && moveOther ? 0.5f : 1f;
            if (moveSelf) body.Shift(error * share, dt);
            if (moveOther) connected.Shift(-error * share, dt);
        }
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        /// <summary>
        /// The position is held only when all three linear axes are Locked. Limited axes, or one or
        /// two Locked ones, act as Free here, unlike Unity, which constrains each axis on its own.
        /// </summary>
        internal override bool HoldsPosition => xMotion == ConfigurableJointMotion.Locked && yMotion == ConfigurableJointMotion.Locked && zMotion == ConfigurableJointMotion.Locked;
        internal override bool HoldsRotation => angularXMotion == ConfigurableJointMotion.Locked && angularYMotion == ConfigurableJointMotion.Locked && angularZMotion == ConfigurableJointMotion.Locked;
    }
}
