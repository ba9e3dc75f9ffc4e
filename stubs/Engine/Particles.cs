// Stand-in for UnityEngine's ParticleSystem: modules keep their settings, particles are emitted, aged and moved as state; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Every ParticleSystem adds itself to a static list, and the first one hooks a shared Tick
    /// onto EngineLoop.BeforeUpdate. Each frame, Tick starts play-on-awake systems and advances the
    /// playing ones by the frame's delta time. When nothing is emitting or alive, it runs the stop
    /// action. Play, Stop, Pause and Simulate only change per-system flags and the live particle
    /// list that Spawn and Advance work on, and the renderer reads that list for its bounds and for
    /// BakeMesh.
    /// </summary>
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public Mesh mesh { get; set; }

        private ParticleSystem System => GetComponent<ParticleSystem>();
        internal override bool WorldSpace => System?.main.simulationSpace == ParticleSystemSimulationSpace.World;
        internal override Bounds LocalBounds
        {
            get
            {
                ParticleSystem s = System;
                if (!s || s.particleCount == 0) return default;
                var b = new Bounds(s.Live[0].position, Vector3.zero);
                foreach (ParticleSystem.Particle p in s.Live) b.Encapsulate(new Bounds(p.position, p.startSize3D));
                return b;
            }
        }

        /// <summary>Builds the particles as geometry in the simulation space: camera-facing quads, or copies of the particle mesh.</summary>
        public void BakeMesh(Mesh mesh, Camera camera, bool useTransform = false)
        {
            // useTransform is ignored here, whereas Unity applies the Transform's rotation and
            // scale when it is true. Quads take no particle rotation, and every particle uses only
            // its start size and start colour, while Unity's bake reflects rotation and the
            // over-lifetime modules.
            mesh.Clear();
            ParticleSystem s = System;
            if (!s) return;
            bool world = WorldSpace;
            Vector3 right = camera ? camera.transform.right : Vector3.right, up = camera ? camera.transform.up : Vector3.up;
            if (!world) { right = transform.InverseTransformDirection(right); up = transform.InverseTransformDirection(up); }
            Vector3[] shape = renderMode == ParticleSystemRenderMode.Mesh && this.mesh ? this.mesh.vertices : null;
            int[] shapeTris = shape != null ? this.mesh.triangles : null;
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var colors = new List<Color>();
            foreach (ParticleSystem.Particle p in s.Live)
            {
                int first = verts.Count;
                Vector3 size = p.startSize3D;
                if (shape != null)
                {
                    Quaternion turn = Quaternion.Euler(p.rotation3D);
                    foreach (Vector3 v in shape) verts.Add(p.position + turn * Vector3.Scale(v, size));
                    foreach (int t in shapeTris) tris.Add(first + t);
                }
                else
                {
                    Vector3 r = right * (size.x * 0.5f), u = up * (size.y * 0.5f);
                    verts.AddRange(new[] { p.position - r - u, p.position - r + u, p.position + r + u, p.position + r - u });
                    tris.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
                }
                while (colors.Count < verts.Count) colors.Add(p.startColor);
            }
            mesh.SetVertices(verts);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
        }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        private static readonly List<ParticleSystem> all = new();
        private static bool hooked;
        /// <summary>
        /// All systems draw from this one generator seeded with 1, so every run gives the same
        /// values; Unity seeds each system separately and, by default, anew on each play.
        /// </summary>
        private static readonly System.Random rng = new(1);
        [NonSerialized] private List<Particle> live = new();
        [NonSerialized] private bool playing, emitting, awake;
        [NonSerialized] private float emitDebt;
        private static float R() => (float)rng.NextDouble();

        public ParticleSystem()
        {
            all.Add(this);
            if (!hooked) { hooked = true; EngineLoop.BeforeUpdate += Tick; }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] private ParticleSystemCurveMode m_Mode;
            [SerializeField] private float m_CurveMultiplier, m_ConstantMin, m_ConstantMax;
            [SerializeField] private AnimationCurve m_CurveMin, m_CurveMax;
            public MinMaxCurve(float constant) : this() { m_ConstantMax = constant; m_CurveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { m_Mode = ParticleSystemCurveMode.TwoConstants; m_ConstantMin = min; m_ConstantMax = max; m_CurveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { m_Mode = ParticleSystemCurveMode.Curve; m_CurveMultiplier = multiplier; m_CurveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { m_Mode = ParticleSystemCurveMode.TwoCurves; m_CurveMultiplier = multiplier; m_CurveMin = min; m_CurveMax = max; }
            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float curveMultiplier { get => m_CurveMultiplier; set => m_CurveMultiplier = value; }
            public AnimationCurve curve { get => m_CurveMax; set => m_CurveMax = value; }
            public float Evaluate(float time, float lerpFactor) => m_Mode switch
            {
                ParticleSystemCurveMode.Constant => m_ConstantMax,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerpFactor),
                ParticleSystemCurveMode.Curve => (m_CurveMax?.Evaluate(time) ?? 0f) * m_CurveMultiplier,
                _ => Mathf.Lerp(m_CurveMin?.Evaluate(time) ?? 0f, m_CurveMax?.Evaluate(time) ?? 0f, lerpFactor) * m_CurveMultiplier,
            };
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            [SerializeField] private int m_Mode; // 0 colour, 1 gradient, 2 two colours, 3 two gradients
            [SerializeField] private Color m_ColorMin, m_ColorMax;
            [SerializeField] private Gradient m_GradientMin, m_GradientMax;
            public MinMaxGradient(Color color) : this() { m_ColorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { m_Mode = 2; m_ColorMin = min; m_ColorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { m_Mode = 1; m_GradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { m_Mode = 3; m_GradientMin = min; m_GradientMax = max; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
            public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }
            public Color Evaluate(float time, float lerpFactor) => m_Mode switch
            {
                0 => m_ColorMax,
                2 => Color.Lerp(m_ColorMin, m_ColorMax, lerpFactor),
                3 => Color.Lerp(m_GradientMin?.Evaluate(time) ?? Color.white, m_GradientMax?.Evaluate(time) ?? Color.white, lerpFactor),
                _ => m_GradientMax?.Evaluate(time) ?? Color.white,
            };
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get => startSize3D.x; set => startSize3D = new Vector3(value, value, value); }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get => rotation3D.z; set => rotation3D = new Vector3(0f, 0f, value); }
            public Vector3 rotation3D { get; set; }
            public float angularVelocity { get; set; }
        }

        public struct EmitParams
        {
            internal bool hasPosition, hasVelocity, hasSize, hasColor, hasLifetime;
            internal Vector3 p, v; internal float s, l; internal Color32 c;
            public Vector3 position { get => p; set { p = value; hasPosition = true; } }
            public Vector3 velocity { get => v; set { v = value; hasVelocity = true; } }
            public float startSize { get => s; set { s = value; hasSize = true; } }
            public float startLifetime { get => l; set { l = value; hasLifetime = true; } }
            public Color32 startColor { get => c; set { c = value; hasColor = true; } }
            public bool applyShapeToPosition { get; set; }
        }

        [Serializable]
        public class Module
        {
            public bool enabled { get; set; }
        }
        [Serializable]
        public class MainModule : Module
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool prewarm { get; set; }
            public bool playOnAwake { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public bool startSize3D { get; set; }
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve startSizeX { get => startSize; set => startSize = value; }
            public MinMaxCurve startSizeY { get; set; } = 1f;
            public MinMaxCurve startSizeZ { get; set; } = 1f;
            public bool startRotation3D { get; set; }
            public MinMaxCurve startRotation { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; }
            public float simulationSpeed { get; set; } = 1f;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public Transform customSimulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public bool useUnscaledTime { get; set; }
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemStopAction stopAction { get; set; }
        }
        [Serializable]
        public class EmissionModule : Module
        {
            public MinMaxCurve rateOverTime { get; set; } = 10f;
        }
        [Serializable]
        public class ShapeModule : Module
        {
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float angle { get; set; } = 25f;
            public float arc { get; set; } = 360f;
            public float length { get; set; } = 5f;
            public Vector3 position { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
        }
        [Serializable]
        public class XyzModule : Module
        {
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
        }
        [Serializable]
        public class VelocityOverLifetimeModule : XyzModule
        {
            public MinMaxCurve radial { get; set; }
            public MinMaxCurve orbitalOffsetX { get; set; }
            public MinMaxCurve orbitalOffsetY { get; set; }
            public MinMaxCurve orbitalOffsetZ { get; set; }
        }
        [Serializable] public class ForceOverLifetimeModule : XyzModule { }
        [Serializable] public class RotationOverLifetimeModule : XyzModule { public bool separateAxes { get; set; } }
        [Serializable]
        public class LimitVelocityOverLifetimeModule : Module
        {
            public MinMaxCurve limit { get; set; } = 1f;
            public bool separateAxes { get; set; }
            public MinMaxCurve limitX { get => limit; set => limit = value; }
            public MinMaxCurve limitY { get; set; } = 1f;
            public MinMaxCurve limitZ { get; set; } = 1f;
            public MinMaxCurve drag { get; set; }
        }
        [Serializable]
        public class ColorOverLifetimeModule : Module
        {
            public MinMaxGradient color { get; set; } = Color.white;
        }
        [Serializable]
        public class SizeOverLifetimeModule : Module
        {
            public MinMaxCurve size { get; set; } = 1f;
            public bool separateAxes { get; set; }
        }
        [Serializable]
        public class NoiseModule : Module
        {
            public MinMaxCurve strength { get; set; } = 1f;
            public MinMaxCurve strengthX { get => strength; set => strength = value; }
            public MinMaxCurve strengthY { get; set; } = 1f;
            public MinMaxCurve strengthZ { get; set; } = 1f;
            public bool separateAxes { get; set; }
            public float frequency { get; set; } = 0.5f;
            public MinMaxCurve scrollSpeed { get; set; }
            public bool damping { get; set; } = true;
        }
        [Serializable]
        public class TextureSheetAnimationModule : Module
        {
            public int numTilesX { get; set; } = 1;
            public int numTilesY { get; set; } = 1;
            public ParticleSystemAnimationType animation { get; set; }
            public int cycleCount { get; set; } = 1;
        }
        [Serializable] public class CollisionModule : Module { }
        [Serializable] public class TriggerModule : Module { }
        [Serializable]
        public class TrailModule : Module
        {
            public bool sizeAffectsWidth { get; set; } = true;
            public MinMaxCurve widthOverTrail { get; set; } = 1f;
        }

        [SerializeField] private MainModule mainModule = new() { enabled = true };
        [SerializeField] private EmissionModule emissionModule = new() { enabled = true };
        [SerializeField] private ShapeModule shapeModule = new() { enabled = true };
        [SerializeField] private VelocityOverLifetimeModule velocityModule = new();
        [SerializeField] private ForceOverLifetimeModule forceModule = new();
        [SerializeField] private RotationOverLifetimeModule rotationModule = new();
        [SerializeField] private LimitVelocityOverLifetimeModule limitModule = new();
        [SerializeField] private ColorOverLifetimeModule colorModule = new();
        [SerializeField] private SizeOverLifetimeModule sizeModule = new();
        [SerializeField] private NoiseModule noiseModule = new();
        [SerializeField] private TextureSheetAnimationModule sheetModule = new();
        [SerializeField] private CollisionModule collisionModule = new();
        [SerializeField] private TriggerModule triggerModule = new();
        [SerializeField] private TrailModule trailModule = new();
        public MainModule main => mainModule;
        public EmissionModule emission => emissionModule;
        public ShapeModule shape => shapeModule;
        public VelocityOverLifetimeModule velocityOverLifetime => velocityModule;
        public ForceOverLifetimeModule forceOverLifetime => forceModule;
        public RotationOverLifetimeModule rotationOverLifetime => rotationModule;
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => limitModule;
        public ColorOverLifetimeModule colorOverLifetime => colorModule;
        public SizeOverLifetimeModule sizeOverLifetime => sizeModule;
        public NoiseModule noise => noiseModule;
        public TextureSheetAnimationModule textureSheetAnimation => sheetModule;
        public CollisionModule collision => collisionModule;
        public TriggerModule trigger => triggerModule;
        public TrailModule trails => trailModule;

        public float time { get; set; }
        public bool isPlaying => playing;
        public int particleCount => live.Count;
        internal List<Particle> Live => live;

        private IEnumerable<ParticleSystem> Tree(bool withChildren)
        {
            ParticleSystem[] tree = withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
            foreach (ParticleSystem s in tree) s.awake = true;
            return tree;
        }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem s in Tree(withChildren))
            {
                if (!s.playing && !s.emitting) { s.time = 0f; s.emitDebt = 0f; }
                s.playing = s.emitting = true;
            }
        }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem s in Tree(withChildren))
            {
                s.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { s.live.Clear(); s.playing = false; s.time = 0f; }
            }
        }
        public void Pause(bool withChildren = true) { foreach (ParticleSystem s in Tree(withChildren)) s.playing = false; }
        public void Clear(bool withChildren = true) { foreach (ParticleSystem s in Tree(withChildren)) s.live.Clear(); }
        public bool IsAlive(bool withChildren = true) => Tree(withChildren).Any(s => s.emitting && s.playing || s.live.Count > 0);
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (ParticleSystem s in Tree(withChildren))
            {
                if (restart) { s.live.Clear(); s.time = 0f; s.emitDebt = 0f; s.emitting = true; }
                s.playing = false;
                // fixedTimeStep is ignored and the whole time is one step, whereas Unity splits it
                // into fixed steps. Since Advance ages particles before emitting, Simulate(2f)
                // with a rate of 10 leaves 20 particles that are all unaged and still at the
                // emitter.
                s.Advance(t);
            }
        }
        public void Emit(int count)
        {
            for (int i = 0; i < count; i++) Spawn(default);
        }
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++) Spawn(emitParams);
        }
        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length);
        public int GetParticles(Particle[] particles, int size)
        {
            int n = Math.Min(Math.Min(size, particles.Length), live.Count);
            live.CopyTo(0, particles, 0, n);
            return n;
        }
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);
        public void SetParticles(Particle[] particles, int size)
        {
            live = particles.Take(Math.Min(size, particles.Length)).Where(p => p.remainingLifetime > 0f).ToList();
        }

        private void Spawn(EmitParams e)
        {
            MainModule m = mainModule;
            if (live.Count >= m.maxParticles) return;
            float random = R(), life = e.hasLifetime ? e.l : m.startLifetime.Evaluate(0f, random);
            Vector3 local = e.hasPosition ? e.p : Vector3.zero;
            // The shape type, radius, angle, position, rotation and scale are never used: every
            // particle starts at the emitter origin or at the given position. When the module is
            // enabled, it heads in a random direction with non-negative z; Unity places and aims
            // particles by the shape.
            Vector3 dir = shapeModule.enabled ? (new Vector3(R() - 0.5f, R() - 0.5f, R())).normalized : Vector3.forward;
            Vector3 speed = e.hasVelocity ? e.v : dir * m.startSpeed.Evaluate(0f, R());
            bool world = m.simulationSpace == ParticleSystemSimulationSpace.World;
            float size = e.hasSize ? e.s : m.startSize.Evaluate(0f, R());
            live.Add(new Particle
            {
                position = world && !e.hasPosition ? transform.TransformPoint(local) : local,
                velocity = world && !e.hasVelocity ? transform.TransformDirection(speed) : speed,
                remainingLifetime = life,
                startLifetime = life,
                startSize3D = m.startSize3D ? new Vector3(size, m.startSizeY.Evaluate(0f, random), m.startSizeZ.Evaluate(0f, random)) : new Vector3(size, size, size),
                startColor = e.hasColor ? e.c : (Color32)m.startColor.Evaluate(0f, R()),
                rotation = m.startRotation.Evaluate(0f, R()) * Mathf.Rad2Deg,
            });
        }

        /// <summary>
        /// Particles move only by gravity and their own velocity here. Angular velocity and the
        /// velocity, force, limit, noise, size, colour and rotation modules keep their settings but
        /// change nothing, whereas Unity applies them every step. gravityModifier is always read at
        /// time 0, halfway between its two values.
        /// </summary>
        private void Advance(float dt)
        {
            MainModule m = mainModule;
            dt *= m.simulationSpeed;
            Vector3 fall = Physics.gravity * dt;
            for (int i = live.Count - 1; i >= 0; i--)
            {
                Particle p = live[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { live.RemoveAt(i); continue; }
                p.velocity += fall * m.gravityModifier.Evaluate(0f, 0.5f);
                p.position += p.velocity * dt;
                live[i] = p;
            }
            if (!emitting) return;
            float from = time;
            time += dt;
            if (emissionModule.enabled)
            {
                emitDebt += emissionModule.rateOverTime.Evaluate(from / Mathf.Max(m.duration, 1e-4f), R()) * dt;
                for (; emitDebt >= 1f; emitDebt -= 1f) Spawn(default);
            }
            if (time < m.duration) return;
            if (m.loop) time %= Mathf.Max(m.duration, 1e-4f);
            else { time = m.duration; emitting = false; }
        }

        private static void Tick()
        {
            all.RemoveAll(s => !s);
            foreach (ParticleSystem s in all.ToArray())
            {
                if (!s || !s.gameObject.activeInHierarchy || s.gameObject.scene.IsAsset) continue;
                // main.prewarm is never read, so a looping system starts empty; Unity prewarms
                // such a system by simulating one full cycle before it first plays.
                if (!s.awake && (s.awake = true) && s.mainModule.playOnAwake) s.Play(false);
                if (!s.playing) continue;
                s.Advance(s.mainModule.useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
                if (s.emitting || s.live.Count > 0) continue;
                s.playing = false;
                switch (s.mainModule.stopAction)
                {
                    case ParticleSystemStopAction.Destroy: Destroy(s.gameObject); break;
                    case ParticleSystemStopAction.Disable: s.gameObject.SetActive(false); break;
                    case ParticleSystemStopAction.Callback:
                        foreach (MonoBehaviour mb in s.GetComponents<MonoBehaviour>()) EngineLoop.Send(mb, "OnParticleSystemStopped", null);
                        break;
                }
            }
        }
    }
}
