/*
 * Builds an ambient underwater scene and a blossom scene. ArenaBikiniLife reads named models from
 * an OBJ file and a gzip motion file. From them it builds a node hierarchy, a canal quad, point
 * lights and a gradient sphere backdrop. Each frame it replays the looping per-sample poses and
 * mesh swaps, driven by unscaled time. ArenaBlossomLife builds two looping particle systems, one
 * of petals and one of butterflies. Both classes pass the meshes, textures and materials they
 * create or adopt to ArenaLavaEffects.Own. The canal stays hidden until BindRiver finds a water
 * material.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

/// <summary>
/// Initialize must run first: it reads the motion file and poses sample 0. Update then moves every
/// track along the loop by unscaled time since the last OnEnable.
/// </summary>
internal sealed class ArenaBikiniLife : MonoBehaviour
{
    /// <summary>
    /// Read from the folder passed to Initialize. Its header is checked against the magic "ARBB"
    /// and Format.
    /// </summary>
    private const string MotionFile = "BikiniBottom_Motion.bin.gz";
    /// <summary>
    /// Each top-level part of this OBJ becomes a Model keyed by its part name. Motion records refer
    /// to models by that name.
    /// </summary>
    private const string ModelsFile = "MelneRen_BikiniBottom_Ambient.obj";
    // Movement, rotation and scale, in that order.
    private const byte Movement = 1, Rotation = 2, Scale = 4;
    private const int Format = 1;
    private const int BackdropWidth = 128;

    /// <summary>
    /// Holds only nodes that have at least one animated channel or face track. Static nodes keep
    /// their rest pose and cost nothing per frame.
    /// </summary>
    private readonly List<Track> tracks = new List<Track>();
    /// <summary>
    /// Stays disabled until BindRiver can assign the shared river material.
    /// </summary>
    private MeshRenderer river;
    /// <summary>
    /// Read from the header, which rejects a rate of zero and fewer than two samples. Sample
    /// therefore always has a valid pair of samples to blend.
    /// </summary>
    private int sampleRate, sampleCount;
    /// <summary>
    /// OnEnable resets this, so the loop restarts from sample 0 each time the component is enabled.
    /// </summary>
    private float activeSince;
    internal int MotionTracks { get { return tracks.Count; } }
    internal int ResidentFaceTracks { get; private set; }

    internal void Initialize(ArenaLavaEffects effects, string folder)
    {
        // The set ensures each object reaches effects.Own at most once, even when meshes, textures
        // or materials are shared. The claim delegate also skips null or destroyed objects through
        // Unity's bool conversion.
        HashSet<Object> owned = new HashSet<Object>();
        System.Action<Object> claim = delegate(Object value)
        {
            if (value && owned.Add(value)) effects.Own(value);
        };
        foreach (MeshFilter filter in GetComponentsInChildren<MeshFilter>(true))
            claim(filter.sharedMesh);
        foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true))
        {
            // A renderer loses shadow casting only when every material is in render queue 3000 or
            // above. A renderer with no materials also counts, since the flag starts true.
            bool transparentOnly = true;
            foreach (Material material in renderer.sharedMaterials)
            {
                claim(material.mainTexture);
                transparentOnly &= material.renderQueue >= 3000;
            }
            if (transparentOnly) renderer.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // Part names are compared ordinally. A duplicate part name makes models.Add throw.
        Dictionary<string, Model> models = new Dictionary<string, Model>(System.StringComparer.Ordinal);
        GameObject loaded = new Dummiesman.OBJLoader().Load(Path.Combine(folder, ModelsFile));
        loaded.transform.SetParent(transform, false);
        // The loaded hierarchy is parked inactive so it never renders. Only its meshes and
        // materials are kept in models, and the GameObject itself is destroyed below.
        loaded.SetActive(false);
        foreach (Transform part in loaded.transform)
        {
            MeshFilter filter = part.GetComponent<MeshFilter>();
            MeshRenderer renderer = part.GetComponent<MeshRenderer>();
            if (!filter || !renderer) continue;
            Material[] materials = renderer.sharedMaterials;
            foreach (Material material in materials)
            {
                // A material shared by several parts is owned and retuned once. Later parts still
                // list it in their Materials array.
                if (!owned.Add(material)) continue;
                effects.Own(material);
                claim(material.mainTexture);
                // These properties are set only when the shader has them, so other shaders are
                // left unchanged.
                if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.16f);
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            }
            claim(filter.sharedMesh);
            models.Add(part.name, new Model { Mesh = filter.sharedMesh, Materials = materials });
        }
        Destroy(loaded);

        // Stream layout: 4 ASCII magic bytes, then UInt16 format, rate, sample count, node count
        // and light count. Three floats follow (height, width, length), then the node records,
        // then the light records. BinaryReader reads little-endian values.
        using (FileStream file = File.OpenRead(Path.Combine(folder, MotionFile)))
        using (GZipStream gzip = new GZipStream(file, System.IO.Compression.CompressionMode.Decompress))
        using (BinaryReader data = new BinaryReader(gzip, Encoding.UTF8))
        {
            if (Encoding.ASCII.GetString(data.ReadBytes(4)) != "ARBB" || data.ReadUInt16() != Format)
                throw new InvalidDataException("Unsupported Bikini Bottom motion format.");
            sampleRate = data.ReadUInt16();
            sampleCount = data.ReadUInt16();
            int nodes = data.ReadUInt16();
            int lights = data.ReadUInt16();
            float height = data.ReadSingle(), width = data.ReadSingle(), length = data.ReadSingle();
            // The light count may be zero and the height is not checked. The width and length must
            // be positive because they are the canal's half extents.
            if (sampleRate == 0 || sampleCount < 2 || nodes == 0 || width <= 0f || length <= 0f)
                throw new InvalidDataException("Incomplete Bikini Bottom motion header.");

            AddRiver(effects, height, width, length);
            // The stream is read in order, so node records must come before light records.
            ReadTracks(data, nodes, models);
            for (int i = 0; i < lights; i++) AddLight(data);
        }
        AddBackdrop(effects);
        // Posing sample 0 here means the scene is correct before the first Update.
        Sample(0f);
    }

    /// <summary>
    /// Node record layout: name, model name, Int16 parent index, local position, rotation and
    /// scale, and a channel byte. Then come sampleCount values per set channel, a face count byte,
    /// and that many model names. When the face count is not zero, sampleCount face bytes end the
    /// record.
    /// </summary>
    private void ReadTracks(BinaryReader data, int count, Dictionary<string, Model> models)
    {
        Transform[] created = new Transform[count];
        for (int i = 0; i < count; i++)
        {
            string name = ReadName(data), modelName = ReadName(data);
            short parent = data.ReadInt16();
            // A parent must be an earlier node, or -1 for this component. This guarantees
            // created[parent] exists and the hierarchy has no cycles.
            if (parent < -1 || parent >= i) throw new InvalidDataException("Invalid parent for " + name);
            Transform target = new GameObject(name).transform;
            created[i] = target;
            target.SetParent(parent < 0 ? transform : created[parent], false);
            target.localPosition = ReadVector(data);
            target.localRotation = ReadRotation(data);
            target.localScale = ReadVector(data);

            Track track = new Track { Target = target };
            // An empty model name makes a bare transform. An unknown model name makes the
            // dictionary lookup throw.
            if (modelName.Length != 0)
            {
                track.Filter = target.gameObject.AddComponent<MeshFilter>();
                track.Renderer = target.gameObject.AddComponent<MeshRenderer>();
                models[modelName].Apply(track.Filter, track.Renderer);
                // Bubble nodes with a model neither cast nor receive shadows.
                if (name.StartsWith("BB_Bubble_", System.StringComparison.Ordinal))
                {
                    track.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    track.Renderer.receiveShadows = false;
                }
            }
            byte channels = data.ReadByte();
            // Any bit outside Movement, Rotation and Scale rejects the file.
            if ((channels & ~0x07) != 0)
                throw new InvalidDataException("Invalid pose channel for " + name);
            // Channel data follows in the order positions, rotations, scales, each with exactly
            // sampleCount entries.
            if ((channels & Movement) != 0) track.Positions = ReadVectors(data);
            if ((channels & Rotation) != 0)
            {
                track.Rotations = new Quaternion[sampleCount];
                for (int f = 0; f < sampleCount; f++) track.Rotations[f] = ReadRotation(data);
            }
            if ((channels & Scale) != 0) track.Scales = ReadVectors(data);

            int faces = data.ReadByte();
            if (faces != 0)
            {
                // Face swaps need a model on the node and at most Faces extra states.
                if (faces > Faces || !track.Filter) throw new InvalidDataException("Invalid face states for " + name);
                // Looks[0] is the node's own model, and entries 1..faces come from the listed
                // names. For example, faces = 2 gives three Looks, and every face byte must be 0,
                // 1 or 2.
                track.Looks = new Model[faces + 1];
                track.Looks[0] = models[modelName];
                for (int face = 1; face <= faces; face++) track.Looks[face] = models[ReadName(data)];
                track.Faces = data.ReadBytes(sampleCount);
                if (track.Faces.Length != sampleCount || System.Array.Exists(track.Faces, value => value > faces))
                    throw new InvalidDataException("Incomplete face track for " + name);
                ResidentFaceTracks++;
            }
            if (channels != 0 || faces != 0) tracks.Add(track);
        }
    }

    private const int Faces = 3;

    /// <summary>
    /// Reads a UInt16 byte length followed by that many UTF-8 bytes. A short read throws instead of
    /// returning a truncated name.
    /// </summary>
    private static string ReadName(BinaryReader data)
    {
        int length = data.ReadUInt16();
        byte[] utf8 = data.ReadBytes(length);
        if (utf8.Length != length) throw new EndOfStreamException();
        return Encoding.UTF8.GetString(utf8);
    }

    private static Vector3 ReadVector(BinaryReader data)
    {
        return new Vector3(data.ReadSingle(), data.ReadSingle(), data.ReadSingle());
    }

    /// <summary>
    /// Components are read in x, y, z, w order exactly as stored.
    /// </summary>
    private static Quaternion ReadRotation(BinaryReader data)
    {
        return new Quaternion(data.ReadSingle(), data.ReadSingle(), data.ReadSingle(), data.ReadSingle());
    }

    private Vector3[] ReadVectors(BinaryReader data)
    {
        Vector3[] values = new Vector3[sampleCount];
        for (int i = 0; i < values.Length; i++) values[i] = ReadVector(data);
        return values;
    }

    /// <summary>
    /// Light record: name, local position, RGB as three floats, range, then intensity. Each becomes
    /// a shadowless point light under this component.
    /// </summary>
    private void AddLight(BinaryReader data)
    {
        Transform target = new GameObject(ReadName(data)).transform;
        target.SetParent(transform, false);
        target.localPosition = ReadVector(data);
        Vector3 color = ReadVector(data);
        Light light = target.gameObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(color.x, color.y, color.z);
        light.range = data.ReadSingle();
        light.intensity = data.ReadSingle();
        light.shadows = LightShadows.None;
    }

    /// <summary>
    /// Builds a flat quad at y = height spanning ±width on x and ±end on z. The winding makes the
    /// face point up, so RecalculateNormals gives +y normals. UVs scale world x and z, so x = 10
    /// maps to u ≈ 1.513.
    /// </summary>
    private void AddRiver(ArenaLavaEffects effects, float height, float width, float end)
    {
        Vector3[] vertices = new Vector3[]
        {
            new Vector3(-width, height, -end), new Vector3(width, height, -end),
            new Vector3(width, height, end), new Vector3(-width, height, end)
        };
        Vector2[] texture = new Vector2[vertices.Length];
        const float MaterialsPerUnit = 0.1512951f;
        for (int i = 0; i < vertices.Length; i++)
            texture[i] = new Vector2(vertices[i].x, vertices[i].z) * MaterialsPerUnit;
        Mesh mesh = effects.Own(new Mesh { name = "Bikini Bottom canal", vertices = vertices, uv = texture,
            triangles = new int[] { 0, 2, 1, 0, 3, 2 } });
        mesh.RecalculateNormals();
        river = AddVisual("BB_Native_River_Surface", mesh);
        river.enabled = false;
    }

    /// <summary>
    /// The gradient is one pixel wide and BackdropWidth pixels tall, mapped onto a sphere of radius
    /// 175 that surrounds the scene.
    /// </summary>
    private void AddBackdrop(ArenaLavaEffects effects)
    {
        Texture2D colors = effects.Own(new Texture2D(1, BackdropWidth, TextureFormat.RGB24, false) { name = "Bikini Bottom water gradient" });
        colors.wrapMode = TextureWrapMode.Clamp;
        colors.filterMode = FilterMode.Bilinear;
        Color[] pixels = new Color[BackdropWidth];
        Color bright = new Color(0.12f, 0.34f, 0.67f), center = new Color(0.21f, 0.67f, 0.83f);
        Color deep = new Color(0.58f, 0.86f, 0.84f);
        for (int i = 0; i < BackdropWidth; i++)
        {
            // t runs from 0 at the first pixel to 1 at the last. Up to t ≈ 0.571 the colour eases
            // from bright to center. From t = 0.47 it eases toward deep. So pixel 0 is pure bright
            // and pixel 127 is pure deep.
            float t = (float)i / (BackdropWidth - 1);
            Color layer = Color.Lerp(bright, center, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t * 1.75f)));
            // This ripple is at most ±1.4% in brightness and falls to zero at both ends because of
            // the sin(πt) envelope.
            float wave = Mathf.Sin(t * 38f) * Mathf.Sin(t * Mathf.PI) * 0.014f;
            pixels[i] = Color.Lerp(layer, deep, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.47f) / 0.53f))) * (1f + wave);
        }
        colors.SetPixels(pixels);
        // Passing true makes the texture non-readable after upload, dropping its CPU-side pixel
        // copy.
        colors.Apply(false, true);
        const int Meridians = 48, Rows = 24, BackdropRadius = 175;
        // The grid has 49 × 25 vertices. The last column repeats the first column's position so
        // the seam can close.
        List<Vector3> vertices = new List<Vector3>((Meridians + 1) * (Rows + 1));
        List<Vector2> strip = new List<Vector2>(vertices.Capacity);
        List<int> indices = new List<int>(Meridians * Rows * 6);
        for (int row = 0; row <= Rows; row++)
        {
            // The vertical angle runs from -π/2 at row 0 to +π/2 at the last row, so y goes from
            // -1 up to 1.
            float vertical = Mathf.PI * (row / (float)Rows - 0.5f);
            float y = Mathf.Sin(vertical), radial = Mathf.Cos(vertical);
            for (int slice = 0; slice <= Meridians; slice++)
            {
                float horizontal = 2f * Mathf.PI * slice / Meridians;
                vertices.Add(BackdropRadius * new Vector3(radial * Mathf.Cos(horizontal), y, radial * Mathf.Sin(horizontal)));
                // U stays at 0.5 because the texture is one column wide. V = 0.54 + 0.75y is
                // clamped, so V hits 0 below y ≈ -0.72 and 1 above y ≈ 0.61.
                strip.Add(new Vector2(.5f, Mathf.Clamp01(.54f + y * .75f)));
                // The final row and column add vertices only. Each other vertex a opens a quad
                // with its neighbour a + 1 and the vertices b and b + 1 one row up.
                if (row == Rows || slice == Meridians) continue;
                int a = row * (Meridians + 1) + slice, b = a + Meridians + 1;
                indices.Add(a);
                indices.Add(b);
                indices.Add(a + 1);
                indices.Add(a + 1);
                indices.Add(b);
                indices.Add(b + 1);
            }
        }
        Mesh mesh = effects.Own(new Mesh { name = "Bikini Bottom water backdrop" });
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, strip);
        mesh.SetTriangles(indices, 0);
        MeshRenderer renderer = AddVisual("Underwater sky gradient", mesh);
        renderer.sharedMaterial = effects.Unlit("Water backdrop", Color.white, colors, 2490);
    }

    /// <summary>
    /// Helper visuals never cast or receive shadows.
    /// </summary>
    private MeshRenderer AddVisual(string name, Mesh mesh)
    {
        GameObject node = new GameObject(name);
        node.transform.SetParent(transform, false);
        node.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = node.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    /// <summary>
    /// Runs on enable and every frame, but returns once the river is enabled. Until then it retries
    /// until ArenaNativeWater.Current offers a RiverMaterial.
    /// </summary>
    internal void BindRiver()
    {
        if (!river || river.enabled) return;
        ArenaNativeWater water = ArenaNativeWater.Current;
        if (!water || !water.RiverMaterial) return;
        river.sharedMaterial = water.RiverMaterial;
        river.enabled = true;
    }

    internal void Sample(float seconds)
    {
        int lastSample = sampleCount - 1;
        // Time wraps into [0, lastSample). For example, rate 30 with 61 samples gives lastSample
        // 60, and 2.01 s gives cursor 0.3 after wrapping past 60. Reaching lastSample jumps
        // straight back to sample 0.
        float cursor = Mathf.Repeat(seconds * sampleRate, lastSample);
        // The Min keeps first + 1 inside the arrays even if rounding yields a cursor equal to
        // lastSample.
        int first = Mathf.Min((int)cursor, lastSample - 1);
        foreach (Track track in tracks) track.Sample(first, first + 1, cursor - first);
    }

    void OnEnable() { activeSince = Time.unscaledTime; BindRiver(); }

    /// <summary>
    /// Unscaled time keeps the motion running when Time.timeScale is changed.
    /// </summary>
    void Update()
    {
        BindRiver();
        Sample(Time.unscaledTime - activeSince);
    }

    /// <summary>
    /// Pairs a shared mesh with its shared materials. Apply assigns them without making
    /// per-renderer copies.
    /// </summary>
    private sealed class Model
    {
        public Mesh Mesh;
        public Material[] Materials;
        public void Apply(MeshFilter filter, MeshRenderer renderer)
        {
            filter.sharedMesh = Mesh;
            renderer.sharedMaterials = Materials;
        }
    }

    private sealed class Track
    {
        public Transform Target;
        public Vector3[] Positions, Scales;
        public Quaternion[] Rotations;
        public byte[] Faces;
        public Model[] Looks;
        public MeshFilter Filter;
        public MeshRenderer Renderer;
        /// <summary>
        /// Starts at 0, matching Looks[0] applied when the node was built, so no swap happens until
        /// the state changes.
        /// </summary>
        private int face;

        /// <summary>
        /// Position, rotation and scale blend between the two samples. The face state is a step
        /// value taken from the first sample only.
        /// </summary>
        public void Sample(int first, int second, float mix)
        {
            if (Positions != null) Target.localPosition = Vector3.LerpUnclamped(Positions[first], Positions[second], mix);
            if (Rotations != null) Target.localRotation = Quaternion.SlerpUnclamped(Rotations[first], Rotations[second], mix);
            if (Scales != null) Target.localScale = Vector3.LerpUnclamped(Scales[first], Scales[second], mix);
            if (Faces == null) return;
            int state = Faces[first];
            if (state == face) return;
            Looks[state].Apply(Filter, Renderer);
            face = state;
        }
    }
}

// A continuous loop on any device. Every free-running clock is unscaled,
// so the particle systems keep running regardless of game time.
internal sealed class ArenaBlossomLife : MonoBehaviour
{
    private ArenaLavaEffects fx;
    private ParticleSystem petals, butterflies;

    /// <summary>
    /// Returns 0 for a system that was never created or has been destroyed.
    /// </summary>
    internal int ParticleCount
    {
        get { return (petals ? petals.particleCount : 0) + (butterflies ? butterflies.particleCount : 0); }
    }

    internal void Initialize(ArenaLavaEffects effects)
    {
        fx = effects;
        // At 32 per second with a lifetime of 9–13 s, about 352 petals are alive on average, under
        // the cap of 420.
        petals = MakeSystem("Cherry petals", fx.Own(PetalTexture()), 420, 3002);
        ParticleSystem.MainModule petalMain = petals.main;
        petalMain.startLifetime = new ParticleSystem.MinMaxCurve(9f, 13f);
        petalMain.startSize = new ParticleSystem.MinMaxCurve(0.13f, 0.22f);
        petalMain.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1f, 0.72f, 0.84f), new Color(1f, 0.86f, 0.93f));
        petalMain.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
        petalMain.gravityModifier = 0.028f;
        ParticleSystem.EmissionModule petalEmission = petals.emission;
        petalEmission.rateOverTime = 32f;
        ParticleSystem.ShapeModule petalShape = petals.shape;
        petalShape.enabled = true;
        petalShape.shapeType = ParticleSystemShapeType.Box;
        petalShape.scale = new Vector3(84f, 1f, 58f);
        // Petals spawn across an 84 × 58 box at height 21.
        petals.transform.position = new Vector3(0f, 21f, 0f);
        ParticleSystem.RotationOverLifetimeModule petalRotation = petals.rotationOverLifetime;
        petalRotation.enabled = true;
        petalRotation.z = new ParticleSystem.MinMaxCurve(-2.2f, 2.2f);
        ParticleSystem.NoiseModule petalNoise = petals.noise;
        petalNoise.enabled = true;
        petalNoise.strength = 0.9f;
        petalNoise.frequency = 0.18f;
        petalNoise.scrollSpeed = 0.2f;
        petalNoise.damping = true;
        ParticleSystem.VelocityOverLifetimeModule petalVelocity = petals.velocityOverLifetime;
        petalVelocity.enabled = true;
        petalVelocity.space = ParticleSystemSimulationSpace.World;
        // The petals drift toward +x at 0.25–0.6 units per second. Their descent comes only from
        // the small gravity modifier, since y velocity is zero.
        petalVelocity.x = new ParticleSystem.MinMaxCurve(0.25f, 0.6f);
        petalVelocity.y = new ParticleSystem.MinMaxCurve(0f, 0f);
        petalVelocity.z = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);
        ParticleSystem.ColorOverLifetimeModule petalColor = petals.colorOverLifetime;
        petalColor.enabled = true;
        petalColor.color = ArenaSwampLife.Fade();

        butterflies = MakeSystem("Butterflies", fx.Own(ArenaSwampLife.ButterflySheet()), 24, 3001);
        ParticleSystem.MainModule butterflyMain = butterflies.main;
        butterflyMain.startLifetime = new ParticleSystem.MinMaxCurve(9f, 13f);
        butterflyMain.startSize = new ParticleSystem.MinMaxCurve(0.42f, 0.56f);
        butterflyMain.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1f, 1f, 1f), new Color(1f, 0.78f, 0.9f));
        butterflyMain.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
        ParticleSystem.EmissionModule butterflyEmission = butterflies.emission;
        // At 2 per second with a lifetime of 9–13 s, about 22 butterflies are alive on average,
        // under the cap of 24.
        butterflyEmission.rateOverTime = 2f;
        ParticleSystem.ShapeModule butterflyShape = butterflies.shape;
        butterflyShape.enabled = true;
        butterflyShape.shapeType = ParticleSystemShapeType.Box;
        butterflyShape.scale = new Vector3(76f, 1.4f, 52f);
        butterflies.transform.position = new Vector3(0f, 13.1f, 0f);
        ParticleSystem.NoiseModule flutter = butterflies.noise;
        flutter.enabled = true;
        flutter.strength = 1.3f;
        flutter.frequency = 0.3f;
        flutter.scrollSpeed = 0.3f;
        flutter.damping = true;
        ParticleSystem.TextureSheetAnimationModule wings = butterflies.textureSheetAnimation;
        wings.enabled = true;
        // A two-frame sheet played 70 times per lifetime flaps about 5.4–7.8 times per second for
        // a lifetime of 13 s down to 9 s.
        wings.numTilesX = 2;
        wings.numTilesY = 1;
        wings.animation = ParticleSystemAnimationType.WholeSheet;
        wings.cycleCount = 70;
        ParticleSystem.ColorOverLifetimeModule butterflyColor = butterflies.colorOverLifetime;
        butterflyColor.enabled = true;
        butterflyColor.color = ArenaSwampLife.Fade();
    }

    /// <summary>
    /// Creates a looping, prewarmed, unscaled-time billboard system with emission off and shape
    /// disabled. The caller then sets the rate, shape and look.
    /// </summary>
    private ParticleSystem MakeSystem(string name, Texture texture, int max, int queue)
    {
        GameObject node = new GameObject(name);
        node.transform.SetParent(transform, false);
        // Configure before first activation: Unity simulates until capacity
        // and can miss a parent that is turned off immediately afterwards.
        node.SetActive(false);
        ParticleSystem system = node.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = system.main;
        main.loop = true;
        main.playOnAwake = true;
        main.maxParticles = max;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.useUnscaledTime = true;
        main.startSpeed = 0f;
        main.prewarm = true;
        ParticleSystem.EmissionModule emission = system.emission;
        emission.rateOverTime = 0f;
        ParticleSystem.ShapeModule shape = system.shape;
        shape.enabled = false;
        ParticleSystemRenderer renderer = node.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        // The unlit material takes the given render queue. Combined with distance sorting, this
        // orders the layers of transparent particles.
        renderer.material = fx.Unlit(name, Color.white, texture, queue);
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.sortMode = ParticleSystemSortMode.Distance;
        node.SetActive(true);
        return system;
    }

    /// <summary>
    /// Draws a 48 × 48 petal. Pixel centres map to [-1, 1], and a half-width profile widens with y
    /// and then tapers near the top.
    /// </summary>
    private static Texture2D PetalTexture()
    {
        // A smooth diamond with a shallow notch; no hexagonal polygon edge.
        Texture2D texture = new Texture2D(48, 48, TextureFormat.RGBA32, false) { name = "Cherry petal" };
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.hideFlags = HideFlags.HideAndDontSave;
        Color[] pixels = new Color[48 * 48];
        for (int row = 0; row < 48; row++)
        {
            for (int column = 0; column < 48; column++)
            {
                float x = (column + 0.5f) / 48f * 2f - 1f, y = (row + 0.5f) / 48f * 2f - 1f;
                // Alpha is (half-width − |x|) × 14, clamped, giving a soft edge about 1/14 of the
                // half-texture wide.
                float bright = Mathf.Clamp01((0.62f * Mathf.Sqrt(Mathf.Clamp01((y + 0.95f) / 1.9f)) *
                    (1f - Mathf.Pow(Mathf.Clamp01((y - 0.35f) / 0.62f), 2f)) - Mathf.Abs(x)) * 14f);
                // Above y = 0.72 a V-shaped notch is cut out. Its half-width grows from 0.02 to
                // 0.14 at y = 0.97.
                float notch = y > 0.72f && Mathf.Abs(x) < 0.12f * (y - 0.72f) / 0.25f + 0.02f ? 0f : 1f;
                float alpha = bright * notch;
                // The colour runs from pink at the base (y = -1) to white from y = 0.6 upward.
                Color tip = Color.Lerp(new Color(0.93f, 0.55f, 0.72f), Color.white, Mathf.Clamp01((y + 1f) / 1.6f));
                pixels[row * 48 + column] = new Color(tip.r, tip.g, tip.b, alpha);
            }
        }
        texture.SetPixels(pixels);
        texture.Apply(false, true);
        return texture;
    }
}
