// Stand-in for UnityEngine's Rigidbody and the physics step: plain integration, joint and contact projection, collision/trigger messages.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> All = new();
        private float massField = 1f;
        private Vector3 pushVelocity, pushAngular;
        private Vector3? movePosition;
        internal Vector3 impact;
        public Rigidbody() { All.Add(this); Physics.Hook(); }

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get => massField; set => massField = Mathf.Max(value, 1e-7f); }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation { get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation; set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation; }
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>
        /// Stored only. Contacts are found just by overlap after each step, with none of the
        /// sweeping that Unity's continuous modes do.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        /// <summary>
        /// Always the transform's position in this stub. In Unity it is the world position of the
        /// body's centre of mass, which comes from its colliders or from a set centerOfMass and
        /// need not sit at the pivot.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void MovePosition(Vector3 position) => movePosition = position;

        private Vector3 Change(Vector3 force, ForceMode mode) => mode switch
        {
            ForceMode.Force => force * (Time.fixedDeltaTime / massField),
            ForceMode.Acceleration => force * Time.fixedDeltaTime,
            ForceMode.Impulse => force / massField,
            _ => force,
        };
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { if (!isKinematic) pushVelocity += Change(force, mode); }
        /// <summary>
        /// The torque is divided by the scalar mass, as a force is. Unity divides by the inertia
        /// tensor, so the same torque gives different spin rates here than in Unity.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!isKinematic) pushAngular += Change(torque, mode); }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        internal bool Dynamic => !isKinematic;
        private static Vector3 Keep(Vector3 v, RigidbodyConstraints c, int first) =>
            new Vector3(((int)c & (first << 0)) != 0 ? 0f : v.x, ((int)c & (first << 1)) != 0 ? 0f : v.y, ((int)c & (first << 2)) != 0 ? 0f : v.z);

        internal void Integrate(float dt)
        {
            if (movePosition.HasValue) transform.position = movePosition.Value;
            movePosition = null;
            impact = velocity;
            if (isKinematic) { pushVelocity = pushAngular = Vector3.zero; return; }
            Vector3 v = velocity + pushVelocity + (useGravity ? Physics.gravity * dt : Vector3.zero);
            Vector3 w = angularVelocity + pushAngular;
            pushVelocity = pushAngular = Vector3.zero;
            v *= Mathf.Max(0f, 1f - drag * dt);
            w *= Mathf.Max(0f, 1f - angularDrag * dt);
            v = Keep(v, constraints, 2);
            w = Vector3.ClampMagnitude(Keep(w, constraints, 16), 7f);
            velocity = impact = v; angularVelocity = w;
            transform.position += v * dt;
            float angle = w.magnitude * dt * Mathf.Rad2Deg;
            if (angle > 1e-6f) transform.rotation = Quaternion.AngleAxis(angle, w.normalized) * transform.rotation;
        }

        /// <summary>Moves the body by a correction and lets its velocity follow (position-based).</summary>
        internal void Shift(Vector3 correction, float dt)
        {
            correction = Keep(correction, constraints, 2);
            transform.position += correction;
            velocity += correction / dt;
        }
    }

    public static partial class Physics
    {
        private static readonly Dictionary<(int, int), (Collider a, Collider b, bool trigger, Vector3 normal)> touching = new();

        internal static bool InScope(GameObject go, int scene) => scene < 0 ? !LocalScenes.Contains(go.scene.handle) : go.scene.handle == scene;

        /// <summary>One fixed step: integrate bodies, hold joints, push bodies out of colliders, send collision and trigger messages.</summary>
        internal static void Step(float dt, int scene)
        {
            if (dt <= 0f) return;
            Rigidbody.All.RemoveAll(b => !b);
            Rigidbody[] bodies = Rigidbody.All.Where(b => b.gameObject.activeInHierarchy && !b.gameObject.scene.IsAsset && InScope(b.gameObject, scene)).ToArray();
            foreach (Rigidbody b in bodies) b.Integrate(dt);
            Joint.All.RemoveAll(j => !j);
            Joint[] joints = Joint.All.Where(j => j.gameObject.activeInHierarchy && InScope(j.gameObject, scene)).ToArray();
            for (int i = 0; i < 4; i++) foreach (Joint j in joints) j.Solve(dt);

            var items = Candidates(AllLayers, QueryTriggerInteraction.Collide, scene)
                .Select(c => (c, shape: c.Shape, rb: c.attachedRigidbody)).Select(x => (x.c, x.shape, x.rb, b: x.shape.Bounds))
                .OrderBy(x => x.b.min.x).ToArray();
            var now = new Dictionary<(int, int), (Collider a, Collider b, bool trigger, Vector3 normal)>();
            for (int i = 0; i < items.Length; i++)
                for (int j = i + 1; j < items.Length && items[j].b.min.x <= items[i].b.max.x; j++)
                {
                    var (ca, sa, ra, ba) = items[i];
                    var (cb, sb, rb, bb) = items[j];
                    if (!ra && !rb || ra == rb || ra && !ra.detectCollisions || rb && !rb.detectCollisions || !ba.Intersects(bb) || Ignored(ca, cb)) continue;
                    bool trigger = ca.isTrigger || cb.isTrigger;
                    if (!trigger && !(ra && ra.Dynamic || rb && rb.Dynamic)) continue;
                    if (!trigger && Joint.Connects(ra, rb)) continue;
                    if (!Contact(ca, sa, cb, sb, out Vector3 dir, out float depth)) continue;
                    var key = Pair(ca, cb);
                    now[key] = (ca, cb, trigger, dir);
                    if (trigger) continue;
                    bool da = ra && ra.Dynamic, db = rb && rb.Dynamic;
                    float share = da && db ? 0.5f : 1f;
                    if (da) ra.Shift(dir * (depth * share), dt);
                    if (db) rb.Shift(-dir * (depth * share), dt);
                }
            foreach (var entry in now)
            {
                var (a, b, trigger, _) = entry.Value;
                bool stay = touching.ContainsKey(entry.Key);
                touching[entry.Key] = entry.Value;
                Notify(a, b, trigger, trigger ? (stay ? "OnTriggerStay" : "OnTriggerEnter") : (stay ? "OnCollisionStay" : "OnCollisionEnter"));
            }
            foreach (var entry in touching.Where(t => !now.ContainsKey(t.Key) && InScope(t.Value.a ? t.Value.a.gameObject : null, t.Value.b, scene)).ToArray())
            {
                var (a, b, trigger, _) = entry.Value;
                if (a && b) Notify(a, b, trigger, trigger ? "OnTriggerExit" : "OnCollisionExit");
                touching.Remove(entry.Key);
            }
        }
        private static bool InScope(GameObject go, Collider other, int scene) => !go || !other || InScope(go, scene);

        private static void Notify(Collider a, Collider b, bool trigger, string message)
        {
            Send(a, message, () => trigger ? b : Describe(a, b, 1f));
            if (a && b) Send(b, message, () => trigger ? a : Describe(b, a, -1f));
        }
        private static Collision Describe(Collider self, Collider other, float side)
        {
            Rigidbody mine = self.attachedRigidbody, theirs = other.attachedRigidbody;
            touching.TryGetValue(Pair(self, other), out var contact);
            Vector3 normal = contact.normal * side, relative = (mine ? mine.impact : Vector3.zero) - (theirs ? theirs.impact : Vector3.zero);
            return new Collision
            {
                collider = other,
                relativeVelocity = relative,
                impulse = normal * Mathf.Max(0f, -Vector3.Dot(relative, normal) * (mine ? mine.mass : 1f)),
                points = new[] { new ContactPoint { point = other.ClosestPoint(self.bounds.center), normal = normal } },
            };
        }
        private static void Send(Collider target, string message, Func<object> argument)
        {
            if (!target) return;
            Rigidbody rb = target.attachedRigidbody;
            object value = null;
            foreach (GameObject go in rb && rb.gameObject != target.gameObject ? new[] { target.gameObject, rb.gameObject } : new[] { target.gameObject })
                foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
                    if (mb && mb.awoken && EngineLoop.Message(mb.GetType(), message) != null) EngineLoop.Send(mb, message, value ??= argument());
        }
    }
}
