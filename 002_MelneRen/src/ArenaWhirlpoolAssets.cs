/*
 * Loads, checks and caches the Whirlpool spell's meshes, materials, icon and droplet data from
 * files beside the plugin assembly, and animates placed copies of it. ArenaWhirlpoolAssets.Ensure
 * reads a JSON definition and a binary mesh file once, builds Unity objects that it tracks for
 * Release, and publishes them through static properties. Any failure releases everything built so
 * far and rethrows. ArenaWhirlpoolVisual builds one child per mesh batch plus a paused particle
 * system. Its Draw sets every piece from a time value: scale and opacity from ArenaWhirlpoolClock,
 * batch rotation from the loop length, and 44 droplets moved along arcs taken from the definition.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>Visual-only Whirlpool asset set.</summary>
internal static class ArenaWhirlpoolAssets
{
    /// <summary>
    /// Deserialized from Whirlpool.json; Ensure accepts it only with schema 2, 1 to 16 meshes, at
    /// most 16 materials, exactly 44 droplets, radius 3.3 and a six-second loop.
    /// </summary>
    internal sealed class Definition
    {
        public int schema, meshes, vertices, triangles;
        public float radius, loopSeconds;
        public string meshSHA256;
        public Surface[] materials;
        public Drop[] droplets;
        public Shape dropletMesh;
    }
    /// <summary>
    /// One material entry. Color must hold four finite RGBA values, water switches to the water
    /// texture with a white tint, and emission above zero turns on glow scaled from the tint.
    /// </summary>
    internal sealed class Surface
    {
        public string name, texture;
        public float[] color;
        public float smoothness, emission;
        public bool water;
    }
    /// <summary>
    /// Spray track of one droplet. Phase in [0, 1) offsets it within the loop, radius (0 to 4) and
    /// angle in radians give its start point in the local plane, and size (up to 0.1) is its peak
    /// scale.
    /// </summary>
    internal sealed class Drop
    {
        public float phase, radius, angle, size;
    }
    /// <summary>
    /// Droplet mesh as flat arrays: three floats per vertex and per normal, and indices that count
    /// vertices, not floats.
    /// </summary>
    internal sealed class Shape
    {
        public float[] vertices, normals;
        public int[] indices;
    }
    /// <summary>
    /// One mesh from the binary file, with its material, the overlay copy that ArenaWhirlpoolVisual
    /// draws, the tint whose alpha Draw fades, and Turns, the multiple of the loop rotation applied
    /// to it.
    /// </summary>
    internal sealed class Batch
    {
        internal Mesh Mesh;
        internal Material Material, Overlay;
        internal Color Color;
        internal float Turns;
    }

    /// <summary>
    /// Every Unity object that Ensure creates goes here through Own, so Release can destroy them
    /// all, including those left by a load that failed halfway.
    /// </summary>
    static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();

    internal static Definition Data { get; private set; }
    internal static Batch[] Batches { get; private set; }
    internal static Sprite Icon { get; private set; }
    internal static Mesh DropMesh { get; private set; }
    internal static Material DropMaterial { get; private set; }
    internal static Material DropOverlay { get; private set; }
    internal static string Revision { get; private set; }
    /// <summary>
    /// Files are read from Assets/Spells under the folder holding the assembly that defines
    /// MelneRen.
    /// </summary>
    internal static string DirectoryPath
    {
        get
        {
            string assembly = typeof(MelneRen).Assembly.Location;
            string directory = Path.GetDirectoryName(assembly);
            return Path.Combine(directory, "Assets", "Spells");
        }
    }

    static T Own<T>(T obj) where T : UnityEngine.Object { owned.Add(obj); return obj; }

    /// <summary>
    /// Starts from a 2x2 placeholder that LoadImage resizes to the file's dimensions. The texture
    /// is owned before loading, so a decode failure still releases it. The last LoadImage argument
    /// marks it non-readable after upload. Callers change the Clamp wrap mode where tiling is
    /// needed.
    /// </summary>
    static Texture2D Texture(string name, bool linear = false)
    {
        Texture2D texture = Own(new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = name, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave });
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(DirectoryPath, name)), true))
            throw new InvalidDataException("Invalid Whirlpool texture: " + name); return texture;
    }

    /// <summary>
    /// Batches is assigned only at the very end, so it doubles as the loaded flag. Later calls
    /// return at once, and a load that threw leaves it null, so the next call retries from scratch
    /// after Release.
    /// </summary>
    internal static void Ensure()
    {
        if (Batches != null) return;
        try
        {
            byte[] meshData = File.ReadAllBytes(Path.Combine(DirectoryPath, "Whirlpool.mesh"));
            string jsonSource = File.ReadAllText(Path.Combine(DirectoryPath, "Whirlpool.json"));
            Definition def = JsonConvert.DeserializeObject<Definition>(jsonSource);
            // The mesh file must hash to meshSHA256, compared case-insensitively, so a definition
            // is accepted only together with the mesh it describes. An empty materials array
            // passes here, but then every batch fails its material index check below.
            if (def == null || def.schema != 2 || def.materials == null || def.materials.Length > 16 || def.droplets?.Length != 44 ||
                Math.Abs(def.radius - 3.3f) > .0001 || def.loopSeconds != 6f || def.meshes < 1 || def.meshes > 16 ||
                !string.Equals(ArenaPreviewDisk.Hash(meshData), def.meshSHA256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid Whirlpool asset definition or mesh revision.");
            Shader shader = Shader.Find("Standard");
            if (!shader) throw new InvalidOperationException("Whirlpool requires the native Standard shader.");
            // The normal map is tiled three times across each surface below, so it alone switches
            // to Repeat; the true flag loads it as linear data.
            Texture2D normal = Texture("WhirlpoolNormal.png", true); normal.wrapMode = TextureWrapMode.Repeat;
            Texture2D water = Texture("WhirlpoolWater.png");
            Material[] materials = def.materials.Select(s => {
                // Color is checked even for water entries, whose tint is then forced to white so
                // the water texture shows unchanged.
                if (s.color?.Length != 4 || s.color.Any(n => !ArenaSpellPlacementRules.Finite(n))) throw new InvalidDataException("Invalid Whirlpool color.");
                Material m = Own(new Material(shader) { name = s.name, hideFlags = HideFlags.HideAndDontSave, enableInstancing = true });
                m.color = s.water ? Color.white : new Color(s.color[0], s.color[1], s.color[2], s.color[3]);
                m.SetFloat("_Glossiness", s.smoothness); m.SetFloat("_Metallic", s.water ? .03f : 0f);
                // This line and the two around it give the Standard shader alpha blending with
                // depth writes off in the transparent queue, which lets Draw fade the surfaces by
                // alpha.
                m.SetFloat("_Mode", 2); m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha); m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0); m.DisableKeyword("_ALPHATEST_ON"); m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                m.EnableKeyword("_ALPHABLEND_ON"); m.SetOverrideTag("RenderType", "Transparent"); m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                if (s.water) m.mainTexture = water;
                // The normal map follows the name prefix, not the water flag, so a surface can
                // have either one without the other.
                if (s.name.StartsWith("WATER", StringComparison.Ordinal)) { m.SetTexture("_BumpMap", normal); m.SetTextureScale("_BumpMap", new Vector2(3f, 3f)); m.SetFloat("_BumpScale", .35f); m.EnableKeyword("_NORMALMAP"); }
                // Emission is the tint times the emission value, so a water surface glows white
                // times that factor, masked by its texture.
                if (s.emission > 0) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", m.color * s.emission); if (s.water) m.SetTexture("_EmissionMap", water); }
                return m;
            }).ToArray();
            // Overlays line up with materials by index, and each batch later takes both from the
            // same index. The layer argument comes from ArenaSpellRendering.SurfaceLayer applied
            // to the material name.
            Material[] overlays = materials.Select(m => Own(ArenaSpellRendering.Create(m, ArenaSpellRendering.SurfaceLayer(m.name)))).ToArray();
            List<Batch> built = new List<Batch>();
            using (MemoryStream ms = new MemoryStream(meshData))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                // Every vertex float must be finite and within 100 units of zero.
                Func<float> Number = () => { float n = reader.ReadSingle(); if (!ArenaSpellPlacementRules.Finite(n) || Math.Abs(n) > 100f) throw new InvalidDataException("Invalid Whirlpool vertex."); return n; };
                // Header: a fixed marker, a mesh count equal to def.meshes and a radius exactly
                // equal to def.radius.
                if (reader.ReadUInt32() != 844253271 || reader.ReadInt32() != def.meshes || reader.ReadSingle() != def.radius) throw new InvalidDataException("Invalid Whirlpool mesh header.");
                for (int b = 0; b < def.meshes; b++)
                {
                    // Per batch: a length-prefixed name, the turn factor, the material index, the
                    // vertex count and the index count, which is held in triangles.
                    string name = reader.ReadString(); float turns = reader.ReadSingle(); int material = reader.ReadInt32(), vertices = reader.ReadInt32(), triangles = reader.ReadInt32();
                    // The 65535 vertex cap keeps indices within the mesh's default 16-bit index
                    // format. Triangles must be a multiple of 3 because it is the index count.
                    if (material < 0 || material >= materials.Length || vertices < 3 || vertices > 65535 || triangles < 3 || triangles > 600000 || triangles % 3 != 0 || turns < 0 || turns > 2) throw new InvalidDataException("Invalid Whirlpool mesh batch.");
                    Vector3[] v = new Vector3[vertices], n = new Vector3[vertices]; Vector2[] u = new Vector2[vertices]; int[] i = new int[triangles];
                    // Each vertex takes eight floats in order: position, normal, then UV. A batch
                    // with 4 vertices and 6 indices therefore spans 128 bytes of floats and 24
                    // bytes of indices.
                    for (int j = 0; j < vertices; j++) { v[j] = new Vector3(Number(), Number(), Number()); n[j] = new Vector3(Number(), Number(), Number()); u[j] = new Vector2(Number(), Number()); }
                    for (int j = 0; j < triangles; j++) { i[j] = reader.ReadInt32(); if (i[j] < 0 || i[j] >= vertices) throw new InvalidDataException("Invalid Whirlpool triangle."); }
                    Mesh mesh = Own(new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave });
                    // Tangents are rebuilt from normals and UVs so the normal map has a basis to
                    // work with.
                    mesh.vertices = v; mesh.normals = n; mesh.uv = u; mesh.triangles = i; mesh.RecalculateBounds(); mesh.RecalculateTangents();
                    built.Add(new Batch { Mesh = mesh, Material = materials[material], Overlay = overlays[material], Color = materials[material].color, Turns = turns });
                }
                // Leftover bytes after the last batch mean the file does not match the
                // definition's mesh count, so it is rejected.
                if (ms.Position != ms.Length) throw new InvalidDataException("Unexpected Whirlpool mesh data.");
            }
            Texture2D icon = Texture("Whirlpool.png");
            Icon = Own(Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f)));
            // The vertices length counts floats: it must be a multiple of 3 from 9 to 4096, giving
            // 3 to 1365 vertices. With 12 floats there are 4 vertices, and every index must be 0
            // to 3.
            Shape shape = def.dropletMesh; if (shape?.vertices == null || shape.normals == null || shape.indices == null || shape.vertices.Length != shape.normals.Length || shape.vertices.Length < 9 || shape.vertices.Length > 4096 || shape.vertices.Length % 3 != 0 || shape.indices.Length % 3 != 0 || shape.indices.Any(i => i < 0 || i >= shape.vertices.Length / 3)) throw new InvalidDataException("Invalid Whirlpool droplet mesh.");
            DropMesh = Own(new Mesh { name = "Whirlpool shared blue droplet", hideFlags = HideFlags.HideAndDontSave });
            DropMesh.vertices = Enumerable.Range(0, shape.vertices.Length / 3).Select(i => new Vector3(shape.vertices[i * 3], shape.vertices[i * 3 + 1], shape.vertices[i * 3 + 2])).ToArray();
            DropMesh.normals = Enumerable.Range(0, shape.normals.Length / 3).Select(i => new Vector3(shape.normals[i * 3], shape.normals[i * 3 + 1], shape.normals[i * 3 + 2])).ToArray();
            DropMesh.triangles = shape.indices; DropMesh.RecalculateBounds();
            // The droplet material repeats the batch transparency setup but sits two queue steps
            // later, so the spray draws after the water surfaces.
            DropMaterial = Own(new Material(shader) { name = "Whirlpool blue droplets", color = new Color(.67f, .96f, .96f), hideFlags = HideFlags.HideAndDontSave, enableInstancing = true });
            DropMaterial.SetFloat("_Glossiness", .85f); DropMaterial.SetFloat("_Mode", 2); DropMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            DropMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha); DropMaterial.SetInt("_ZWrite", 0); DropMaterial.EnableKeyword("_ALPHABLEND_ON");
            DropMaterial.SetOverrideTag("RenderType", "Transparent"); DropMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 2;
            DropOverlay = Own(ArenaSpellRendering.Create(DropMaterial, 5000));
            // Droplet tracks are checked last. A failure still lands in the catch and releases the
            // meshes and materials already built.
            foreach(var d in def.droplets) if(!ArenaSpellPlacementRules.Finite(d.phase)||!ArenaSpellPlacementRules.Finite(d.radius)||!ArenaSpellPlacementRules.Finite(d.angle)||!ArenaSpellPlacementRules.Finite(d.size)||d.phase<0||d.phase>=1||d.radius<=0||d.radius>4||d.size<=0||d.size>.1f) throw new InvalidDataException("Invalid Whirlpool spray track.");
            Data = def;
            using (MemoryStream identity = new MemoryStream())
            {
                // Revision is a hash over the mesh bytes, the JSON text, both water textures and a
                // fixed tag, so it changes whenever any of them does.
                foreach (byte[] part in new[] { meshData, System.Text.Encoding.UTF8.GetBytes(jsonSource), File.ReadAllBytes(Path.Combine(DirectoryPath, "WhirlpoolWater.png")), File.ReadAllBytes(Path.Combine(DirectoryPath, "WhirlpoolNormal.png")), System.Text.Encoding.UTF8.GetBytes("spell-visible-native-colors-6") })
                    identity.Write(part, 0, part.Length);
                Revision = ArenaPreviewDisk.Hash(identity.ToArray());
            }
            Batches = built.ToArray();
        }
        catch { Release(); throw; }
    }

    /// <summary>
    /// Builds an unanimated copy that uses the base materials rather than the overlays, with no
    /// spray. Each call creates new GameObjects that the caller owns, while meshes and materials
    /// stay shared.
    /// </summary>
    internal static GameObject StaticModel(Transform parent)
    {
        Ensure();
        GameObject root = new GameObject("Whirlpool water");
        root.transform.SetParent(parent, false);
        foreach (Batch b in Batches)
        {
            GameObject piece = new GameObject(b.Mesh.name);
            piece.transform.SetParent(root.transform, false);
            piece.AddComponent<MeshFilter>().sharedMesh = b.Mesh;
            MeshRenderer renderer = piece.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = b.Material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
        return root;
    }

    /// <summary>
    /// Object.Destroy is deferred to the end of the frame, and the truthiness check skips objects
    /// already destroyed elsewhere. Clearing the properties makes the next Ensure reload every
    /// file.
    /// </summary>
    internal static void Release()
    {
        foreach (UnityEngine.Object o in owned) if (o) UnityEngine.Object.Destroy(o);
        owned.Clear();
        Batches = null;
        Data = null;
        Icon = null;
        DropMesh = null;
        DropMaterial = null;
        DropOverlay = null;
        Revision = null;
    }
}

/// <summary>
/// One placed Whirlpool effect. It shares all meshes and materials from ArenaWhirlpoolAssets and
/// owns only its GameObjects and per-renderer colors.
/// </summary>
internal sealed class ArenaWhirlpoolVisual : IDisposable, IArenaSpellVisual
{
    internal readonly GameObject Root;
    readonly Transform[] currents;
    readonly Renderer[] renderers;
    readonly ParticleSystem spray;
    readonly ParticleSystemRenderer sprayRenderer;
    readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    /// <summary>
    /// Sized to the 44 droplet tracks that Ensure requires, so Draw's index always stays within
    /// Data.droplets.
    /// </summary>
    readonly ParticleSystem.Particle[] particles = new ParticleSystem.Particle[44];
    readonly float size;
    readonly ArenaSpellUnitMask mask;
    bool disposed;
    GameObject IArenaSpellVisual.Root { get { return Root; } }
    Bounds IArenaSpellVisual.Bounds { get { return Bounds; } }
    internal Bounds Bounds
    {
        // Height uses size rather than the current y scale, while width is eight times the
        // horizontal scale. With size 2 and horizontal scale 2, the box is 2.6 tall, centered 1.3
        // above the root, and 16 wide.
        get { return new Bounds(Root.transform.position + Vector3.up * (.65f * size), new Vector3(Mathf.Abs(Root.transform.localScale.x) * 8f, 1.3f * size, Mathf.Abs(Root.transform.localScale.z) * 8f)); }
    }

    internal ArenaWhirlpoolVisual(Transform parent, Vector3 point, float size)
    {
        this.size = size;
        // Ensure runs before Root exists, so a load failure throws without leaving an object
        // behind.
        ArenaWhirlpoolAssets.Ensure();
        Root = new GameObject("Whirlpool spell effect");
        Root.transform.SetParent(parent, false);
        Root.transform.position = point;
        try
        {
            ArenaWhirlpoolAssets.Batch[] batches = ArenaWhirlpoolAssets.Batches;
            currents = new Transform[batches.Length];
            renderers = new Renderer[batches.Length];
            for (int b = 0; b < batches.Length; b++)
            {
                GameObject childObject = new GameObject(batches[b].Mesh.name);
                childObject.transform.SetParent(Root.transform, false);
                currents[b] = childObject.transform;
                childObject.AddComponent<MeshFilter>().sharedMesh = batches[b].Mesh;
                MeshRenderer r = childObject.AddComponent<MeshRenderer>();
                r.sharedMaterial = batches[b].Overlay;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                renderers[b] = r;
            }
            GameObject sprayObject = new GameObject("Blue water spray");
            // The object stays inactive while the particle system is added and configured, so it
            // cannot start on its own before playOnAwake is turned off.
            sprayObject.SetActive(false);
            sprayObject.transform.SetParent(Root.transform, false);
            spray = sprayObject.AddComponent<ParticleSystem>();
            spray.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = spray.main;
            main.playOnAwake = false;
            main.loop = false;
            main.startSpeed = 0;
            // Particles get no speed, emission, shape or collision and a very long lifetime,
            // because Draw places every one itself through SetParticles.
            main.startLifetime = 10000;
            main.maxParticles = 44;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.startSize3D = true;
            main.startRotation3D = true;
            main.useUnscaledTime = false;
            var emission = spray.emission;
            emission.enabled = false;
            var shape = spray.shape;
            shape.enabled = false;
            var collision = spray.collision;
            collision.enabled = false;
            sprayRenderer = sprayObject.GetComponent<ParticleSystemRenderer>();
            sprayRenderer.renderMode = ParticleSystemRenderMode.Mesh;
            sprayRenderer.mesh = ArenaWhirlpoolAssets.DropMesh;
            sprayRenderer.sharedMaterial = ArenaWhirlpoolAssets.DropOverlay;
            sprayRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            sprayRenderer.receiveShadows = false;
            sprayObject.SetActive(true);
            // Play followed by Pause keeps the system alive but frozen, so the particles set by
            // Draw stay where they are put.
            spray.Play(false);
            spray.Pause(false);
            Draw(0);
            // Registration with the scene's mask comes last. If anything before it throws, Root is
            // hidden and destroyed and the mask never holds this instance.
            mask = ArenaSpellSimulation.Mask(parent.gameObject.scene);
            if (mask != null) mask.Add(this);
        }
        catch
        {
            Root.SetActive(false);
            UnityEngine.Object.Destroy(Root);
            throw;
        }
    }

    /// <summary>
    /// Derives the whole pose from the time in seconds alone, so calls can come in any order.
    /// Returns without work after Dispose.
    /// </summary>
    internal void Draw(double time)
    {
        if (disposed) return;
        float visible = ArenaWhirlpoolClock.Opacity(time), scale = ArenaWhirlpoolClock.VisualScale(time) * size;
        // Height shrinks to 8% of size at opacity 0 and reaches full size at opacity 1.
        Root.transform.localScale = new Vector3(scale, size * Mathf.Lerp(.08f, 1f, visible), scale);
        // Degrees of loop rotation. With a six-second loop, time 1.5 gives 90, and a batch with
        // Turns 0.5 turns 45 degrees.
        float turns = (float)(time / ArenaWhirlpoolAssets.Data.loopSeconds * 360.0);
        for (int i = 0; i < currents.Length; i++)
        {
            ArenaWhirlpoolAssets.Batch b = ArenaWhirlpoolAssets.Batches[i];
            currents[i].localRotation = Quaternion.Euler(0, turns * b.Turns, 0);
            // The one property block is refilled before each renderer. Each batch fades by
            // multiplying its stored alpha by opacity, while the shared material stays unchanged.
            Color c = b.Color; c.a *= visible; block.SetColor("_Color", c); renderers[i].SetPropertyBlock(block);
        }
        Color sprayColor = ArenaWhirlpoolAssets.DropOverlay.color; sprayColor.a *= visible; block.SetColor("_Color", sprayColor); sprayRenderer.SetPropertyBlock(block);
        for (int i = 0; i < particles.Length; i++)
        {
            var drop = ArenaWhirlpoolAssets.Data.droplets[i];
            // Each droplet flies during the first 22% of its cycle. With phase 0.1, a six-second
            // loop and time 0.3, age is 0.15 and t is about 0.68. From 0.22 on, t stays 1 and the
            // droplet has size zero until the cycle wraps.
            double age = time / ArenaWhirlpoolAssets.Data.loopSeconds + drop.phase;
            float t = Mathf.Min(1f, (float)(age - Math.Floor(age)) / .22f);
            // Along the arc the angle advances 0.65 radians and the radius 0.36. Subtracting the
            // loop angle in radians carries the whole spray around once per loop.
            float a = drop.angle + .65f * t - turns * Mathf.Deg2Rad;
            float r = drop.radius + .36f * t;
            float sz = drop.size * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * t)), .55f);
            // Height follows a parabola from 0.18 at both ends up to 1.0 at t 0.5, where the sine
            // factor also gives the droplet its full size.
            particles[i].position = new Vector3(r * Mathf.Cos(a), .18f + 3.28f * t * (1 - t), r * Mathf.Sin(a));
            particles[i].startSize3D = new Vector3(sz, sz * 2.1f, sz * .8f);
            particles[i].rotation3D = new Vector3(10 * Mathf.Cos(drop.angle), drop.angle * Mathf.Rad2Deg, 10 * Mathf.Sin(drop.angle));
            particles[i].startColor = Color.white;
            // Lifetimes are refreshed on every call so particles never reach the end of their
            // life.
            particles[i].startLifetime = 10000;
            particles[i].remainingLifetime = 10000;
        }
        spray.SetParticles(particles, particles.Length);
    }

    public void Dispose()
    {
        // Repeat calls return at once. Root is deactivated before the deferred Destroy so the
        // effect disappears this frame.
        if (disposed) return;
        disposed = true;
        if (mask != null) mask.Remove(this);
        if (Root) { Root.SetActive(false); UnityEngine.Object.Destroy(Root); }
    }
}
