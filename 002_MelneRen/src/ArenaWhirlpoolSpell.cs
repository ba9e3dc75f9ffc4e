/*
 * Loads the whirlpool spell's assets once from an Assets/Spells folder beside the mod assembly and
 * builds animated scene visuals from them. ArenaWhirlpoolAssets.Ensure reads a JSON definition and
 * a binary mesh file and checks them against fixed expectations and the mesh's SHA-256. It then
 * creates transparent Standard-shader materials, overlay copies, meshes, an icon sprite and a
 * droplet mesh, and registers each Unity object so that Release can destroy them all.
 * ArenaWhirlpoolVisual builds one child renderer per batch plus a paused 44-particle spray, and
 * Draw(time) poses everything for the given time, so the look depends only on the time passed in,
 * not on frame updates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

internal static class ArenaWhirlpoolAssets
{
    /// <summary>
    /// Shape of Whirlpool.json; Ensure rejects any file whose schema, counts, radius, loop length
    /// or mesh hash differ from the values the renderer expects.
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
    /// One material description; color must be RGBA with exactly four finite entries.
    /// </summary>
    internal sealed class Surface
    {
        public string name, texture;
        public float[] color;
        public float smoothness, emission;
        public bool water;
    }

    /// <summary>
    /// One droplet track: phase in [0,1) offsets its cycle, radius is in (0,4], size is in (0,0.1]
    /// and angle is in radians.
    /// </summary>
    internal sealed class Drop
    {
        public float phase, radius, angle, size;
    }

    /// <summary>
    /// Flat float arrays in which every three floats form one vector; indices address those
    /// vectors, not the floats.
    /// </summary>
    internal sealed class Shape
    {
        public float[] vertices, normals;
        public int[] indices;
    }
    /// <summary>
    /// One mesh with its materials; Turns is how many turns the mesh makes per loop, taken from the
    /// batch speed in [0,2].
    /// </summary>
    internal sealed class Batch
    {
        internal Mesh Mesh;
        internal Material Material;
        internal Material Overlay;
        internal Color Color;
        internal float Turns;
    }
    /// <summary>
    /// Holds every Unity object Ensure creates, so Release can destroy them even after a partial
    /// load.
    /// </summary>
    private static readonly List<Object> owned = new List<Object>();
    internal static Definition Data { get; private set; }
    internal static Batch[] Batches { get; private set; }
    internal static Sprite Icon { get; private set; }
    internal static Mesh DropMesh { get; private set; }
    internal static Material DropMaterial { get; private set; }
    internal static Material DropOverlay { get; private set; }
    /// <summary>
    /// Hash over the asset bytes, so it changes whenever any hashed input changes.
    /// </summary>
    internal static string Revision { get; private set; }

    /// <summary>
    /// Resolves beside the assembly that holds MelneRen, not the working directory.
    /// </summary>
    internal static string DirectoryPath => Path.Combine(Path.GetDirectoryName(typeof(MelneRen).Assembly.Location), "Assets", "Spells");
    private static T Own<T>(T obj) where T : Object
    {
        owned.Add(obj);
        return obj;
    }

    /// <summary>
    /// The 2x2 size is a placeholder that LoadImage replaces. linear is set for the normal map so
    /// its data skips sRGB conversion, and the true argument to LoadImage marks the texture
    /// non-readable after upload.
    /// </summary>
    private static Texture2D Texture(string name, bool linear = false)
    {
        var texture = Own(new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
        {
            name = name,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        });
        if (!texture.LoadImage(File.ReadAllBytes(Path.Combine(DirectoryPath, name)), true))
            throw new InvalidDataException("Invalid Whirlpool texture: " + name);
        return texture;
    }

    /// <summary>
    /// Returns at once after a successful load; a failed load leaves Batches null, so the next call
    /// retries from scratch.
    /// </summary>
    internal static void Ensure()
    {
        if (Batches != null)
            return;

        try
        {
            var bytes = File.ReadAllBytes(Path.Combine(DirectoryPath, "Whirlpool.mesh"));
            var json = File.ReadAllText(Path.Combine(DirectoryPath, "Whirlpool.json"));
            var data = JsonConvert.DeserializeObject<Definition>(json);
            // Exactly 44 droplets are required because ArenaWhirlpoolVisual keeps a fixed
            // 44-particle buffer and Draw indexes droplets by it; the hash ties the JSON to one
            // specific mesh file.
            if (data == null || data.schema != 2 || data.materials == null || data.materials.Length > 16 ||
                data.droplets?.Length != 44 ||
                Math.Abs(data.radius - 3.3f) > .0001 || data.loopSeconds != 6 || data.meshes < 1 || data.meshes > 16 ||
                !string.Equals(ArenaPreviewDisk.Hash(bytes), data.meshSHA256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid Whirlpool asset definition or mesh revision.");

            var shader = Shader.Find("Standard");
            if (!shader)
                throw new InvalidOperationException("Whirlpool requires the native Standard shader.");
            var normal = Texture("WhirlpoolNormal.png", true);
            // Repeat wrap keeps the 3x tiled bump map on water surfaces seamless.
            normal.wrapMode = TextureWrapMode.Repeat;
            var water = Texture("WhirlpoolWater.png");
            // Select keeps materials[i] aligned with data.materials[i], which the material indices
            // in the binary file refer to.
            var materials = data.materials.Select(s =>
            {
                if (s.color?.Length != 4 || s.color.Any(n => !ArenaSpellPlacementRules.Finite(n)))
                    throw new InvalidDataException("Invalid Whirlpool color.");
                var material = Own(new Material(shader) { name = s.name, hideFlags = HideFlags.HideAndDontSave, enableInstancing = true });
                // Water surfaces take their colour from the texture, so their tint is white; all
                // other surfaces use the JSON RGBA.
                material.color = s.water ? Color.white : new Color(s.color[0], s.color[1], s.color[2], s.color[3]);
                material.SetFloat("_Glossiness", s.smoothness);
                material.SetFloat("_Metallic", s.water ? .03f : 0);
                // Configures the Standard shader's Fade mode by hand: alpha blending, no depth
                // writes and the transparent queue 3000. Setting _Mode alone does not switch the
                // keywords and blend states.
                material.SetFloat("_Mode", 2); material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha); material.SetInt("_ZWrite", 0);
                material.DisableKeyword("_ALPHATEST_ON"); material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                material.EnableKeyword("_ALPHABLEND_ON"); material.SetOverrideTag("RenderType", "Transparent");
                material.renderQueue = 3000;
                if (s.water)
                    material.mainTexture = water;
                // The prefix test is ordinal and case-sensitive, so only names starting with
                // upper-case WATER get the normal map.
                if (s.name.StartsWith("WATER", StringComparison.Ordinal))
                {
                    material.SetTexture("_BumpMap", normal);
                    material.SetTextureScale("_BumpMap", new Vector2(3, 3));
                    material.SetFloat("_BumpScale", .35f);
                    material.EnableKeyword("_NORMALMAP");
                }
                if (s.emission > 0)
                {
                    // Emission is the tint scaled by the strength; for example, white water with
                    // emission 0.5 emits mid-grey through the water texture.
                    material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor", material.color * s.emission);
                    if (s.water)
                        material.SetTexture("_EmissionMap", water);
                }
                return material;
            }).ToArray();
            // One overlay per material, in the same order, so a batch's material index picks both.
            var overlays = materials.Select(m => Own(ArenaSpellRendering.Create(m, ArenaSpellRendering.SurfaceLayer(m.name)))).ToArray();

            var batches = new List<Batch>();
            using (var stream = new MemoryStream(bytes))
            using (var reader = new BinaryReader(stream))
            {
                // Every float in the mesh must be finite and within ±100, which bounds positions,
                // normals and UVs.
                float Number()
                {
                    var value = reader.ReadSingle();
                    if (!ArenaSpellPlacementRules.Finite(value) || Math.Abs(value) > 100)
                        throw new InvalidDataException("Invalid Whirlpool vertex.");
                    return value;
                }
                // Header: a fixed magic number, then the mesh count and the radius, which must
                // match the JSON exactly.
                if (reader.ReadUInt32() != 0x32524857U || reader.ReadInt32() != data.meshes || reader.ReadSingle() != data.radius)
                    throw new InvalidDataException("Invalid Whirlpool mesh header.");
                for (var batch = 0; batch < data.meshes; batch++)
                {
                    // Each batch holds a length-prefixed name, a turn speed, a material index, a
                    // vertex count and an index count.
                    var name = reader.ReadString();
                    var speed = reader.ReadSingle();
                    var material = reader.ReadInt32();
                    var vertexCount = reader.ReadInt32();
                    var tris = reader.ReadInt32();
                    // The 65535 cap fits Unity's default 16-bit index format; tris counts indices,
                    // so it must be a multiple of three.
                    if (material < 0 || material >= materials.Length || vertexCount < 3 || vertexCount > 65535 ||
                        tris < 3 || tris > 600000 || tris % 3 != 0 || speed < 0 || speed > 2)
                        throw new InvalidDataException("Invalid Whirlpool mesh batch.");
                    var points = new Vector3[vertexCount];
                    var normals = new Vector3[vertexCount];
                    var uv = new Vector2[vertexCount];
                    var indices = new int[tris];
                    // Each vertex is eight floats in file order: position, normal, then UV.
                    for (var i = 0; i < vertexCount; i++)
                    {
                        points[i] = new Vector3(Number(), Number(), Number());
                        normals[i] = new Vector3(Number(), Number(), Number());
                        uv[i] = new Vector2(Number(), Number());
                    }
                    for (var i = 0; i < tris; i++)
                    {
                        indices[i] = reader.ReadInt32();
                        if (indices[i] < 0 || indices[i] >= vertexCount)
                            throw new InvalidDataException("Invalid Whirlpool triangle.");
                    }
                    var mesh = Own(new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave });
                    mesh.vertices = points; mesh.normals = normals; mesh.uv = uv; mesh.triangles = indices;
                    // Tangents are recalculated because the normal-mapped water materials need
                    // them.
                    mesh.RecalculateBounds(); mesh.RecalculateTangents();
                    batches.Add(new Batch { Mesh = mesh, Material = materials[material], Overlay = overlays[material], Color = materials[material].color, Turns = speed });
                }
                // Leftover bytes mean the file does not match its header, so the file is rejected.
                if (stream.Position != stream.Length)
                    throw new InvalidDataException("Unexpected Whirlpool mesh data.");
            }

            var icon = Texture("Whirlpool.png");
            Icon = Own(Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f)));
            // The droplet mesh comes from the JSON; for example, 12 vertex floats give four
            // vertices, so every index must be between 0 and 3.
            var drop = data.dropletMesh;
            if (drop?.vertices == null || drop.normals == null || drop.indices == null ||
                drop.vertices.Length != drop.normals.Length || drop.vertices.Length < 9 || drop.vertices.Length > 4096 ||
                drop.vertices.Length % 3 != 0 || drop.indices.Length % 3 != 0 ||
                drop.indices.Any(i => i < 0 || i >= drop.vertices.Length / 3))
                throw new InvalidDataException("Invalid Whirlpool droplet mesh.");
            DropMesh = Own(new Mesh { name = "Whirlpool shared blue droplet", hideFlags = HideFlags.HideAndDontSave });
            // Rebuilds Vector3s from consecutive triples of floats.
            DropMesh.vertices = Enumerable.Range(0, drop.vertices.Length / 3)
                .Select(i => new Vector3(drop.vertices[i * 3], drop.vertices[i * 3 + 1], drop.vertices[i * 3 + 2])).ToArray();
            DropMesh.normals = Enumerable.Range(0, drop.normals.Length / 3)
                .Select(i => new Vector3(drop.normals[i * 3], drop.normals[i * 3 + 1], drop.normals[i * 3 + 2])).ToArray();
            DropMesh.triangles = drop.indices; DropMesh.RecalculateBounds();
            DropMaterial = Own(new Material(shader)
            {
                name = "Whirlpool blue droplets",
                color = new Color(.67f, .96f, .96f),
                hideFlags = HideFlags.HideAndDontSave,
                enableInstancing = true
            });
            // Uses the same Fade setup as the surface materials, at queue 3002 so it sorts after
            // them.
            DropMaterial.SetFloat("_Glossiness", .85f); DropMaterial.SetFloat("_Mode", 2);
            DropMaterial.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha); DropMaterial.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            DropMaterial.SetInt("_ZWrite", 0); DropMaterial.EnableKeyword("_ALPHABLEND_ON");
            DropMaterial.SetOverrideTag("RenderType", "Transparent"); DropMaterial.renderQueue = 3002;
            // The spray renderer uses this overlay, and Draw reads its colour to tint the
            // droplets.
            DropOverlay = Own(ArenaSpellRendering.Create(DropMaterial, 5000));

            // Tracks are checked before Data is published, because Draw computes positions and
            // sizes straight from these values.
            foreach (var sprite in data.droplets)
                if (!ArenaSpellPlacementRules.Finite(sprite.phase) || !ArenaSpellPlacementRules.Finite(sprite.radius) ||
                    !ArenaSpellPlacementRules.Finite(sprite.angle) || !ArenaSpellPlacementRules.Finite(sprite.size) ||
                    sprite.phase < 0 || sprite.phase >= 1 || sprite.radius <= 0 || sprite.radius > 4f ||
                    sprite.size <= 0 || sprite.size > .1f)
                    throw new InvalidDataException("Invalid Whirlpool spray track.");
            // Data is set before Batches, so callers that check Batches never see one without the
            // other.
            Data = data;
            // Revision hashes the mesh, the JSON, both water textures and a fixed string, joined
            // in this order.
            using (var memory = new MemoryStream())
            {
                foreach (var part in new[]
                {
                    bytes, Encoding.UTF8.GetBytes(json), File.ReadAllBytes(Path.Combine(DirectoryPath, "WhirlpoolWater.png")),
                    File.ReadAllBytes(Path.Combine(DirectoryPath, "WhirlpoolNormal.png")), Encoding.UTF8.GetBytes("spell-visible-native-colors-6")
                })
                    memory.Write(part, 0, part.Length);
                Revision = ArenaPreviewDisk.Hash(memory.ToArray());
            }
            // Assigned last, so a non-null Batches means every other property is ready.
            Batches = batches.ToArray();
        }
        catch
        {
            // Destroys everything created so far and clears all properties before the exception
            // reaches the caller.
            Release();
            throw;
        }
    }

    /// <summary>
    /// Builds a non-animated copy that uses the base materials instead of the overlays, with
    /// shadows off; the caller owns the returned object.
    /// </summary>
    internal static GameObject StaticModel(Transform parent)
    {
        Ensure();
        var root = new GameObject("Whirlpool water");
        root.transform.SetParent(parent, false);
        foreach (var batch in Batches)
        {
            var part = new GameObject(batch.Mesh.name);
            part.transform.SetParent(root.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = batch.Mesh;
            var renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = batch.Material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
        return root;
    }

    /// <summary>
    /// Any renderer still pointing at these meshes or materials, such as a live visual or a static
    /// model, is left without them.
    /// </summary>
    internal static void Release()
    {
        // The Unity null check skips objects that were already destroyed elsewhere.
        foreach (var obj in owned)
            if (obj)
                Object.Destroy(obj);
        owned.Clear();
        Batches = null; Data = null; Icon = null; DropMesh = null; DropMaterial = null; DropOverlay = null; Revision = null;
    }
}

/// <summary>
/// Live whirlpool effect placed at a point. It never animates itself: its owner must call Draw with
/// the spell time and call Dispose when done.
/// </summary>
internal sealed class ArenaWhirlpoolVisual : IDisposable, IArenaSpellVisual
{
    internal readonly GameObject Root;
    private readonly Transform[] currents;
    private readonly Renderer[] renderers;
    private readonly ParticleSystem spray;
    private readonly ParticleSystemRenderer sprayRenderer;
    /// <summary>
    /// One block is reused for every renderer; its colour is set just before each SetPropertyBlock
    /// call.
    /// </summary>
    private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    /// <summary>
    /// Fixed at 44 to match the droplet count that Ensure enforces.
    /// </summary>
    private readonly ParticleSystem.Particle[] particles = new ParticleSystem.Particle[44];
    private readonly float size;
    private readonly ArenaSpellUnitMask mask;
    private bool disposed;
    GameObject IArenaSpellVisual.Root => Root;
    Bounds IArenaSpellVisual.Bounds => Bounds;

    /// <summary>
    /// The box is centred 0.65×size above the root, is 1.3×size tall and is eight times the
    /// horizontal scale in width and depth; for example, size 1 at scale 1 gives an 8×1.3×8 box.
    /// </summary>
    internal Bounds Bounds => new Bounds(Root.transform.position + Vector3.up * (.65f * size),
        new Vector3(Mathf.Abs(Root.transform.localScale.x) * 8, 1.3f * size, Mathf.Abs(Root.transform.localScale.z) * 8));

    internal ArenaWhirlpoolVisual(Transform parent, Vector3 point, float size)
    {
        this.size = size;
        // Assets load first, so a missing or invalid file throws before any GameObject exists.
        ArenaWhirlpoolAssets.Ensure();
        Root = new GameObject("Whirlpool spell effect");
        Root.transform.SetParent(parent, false);
        Root.transform.position = point;
        // A failure below hides and destroys Root before rethrowing, so no half-built effect
        // remains.
        try
        {
            var batches = ArenaWhirlpoolAssets.Batches;
            currents = new Transform[batches.Length];
            renderers = new Renderer[batches.Length];
            for (var i = 0; i < batches.Length; i++)
            {
                var part = new GameObject(batches[i].Mesh.name);
                part.transform.SetParent(Root.transform, false);
                currents[i] = part.transform;
                part.AddComponent<MeshFilter>().sharedMesh = batches[i].Mesh;
                var renderer = part.AddComponent<MeshRenderer>();
                // Uses the overlay materials, whose colour Draw overrides per renderer.
                renderer.sharedMaterial = batches[i].Overlay;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderers[i] = renderer;
            }
            var sprayObject = new GameObject("Blue water spray");
            // The spray object stays inactive while its system is configured and is switched on
            // only at the end.
            sprayObject.SetActive(false);
            sprayObject.transform.SetParent(Root.transform, false);
            spray = sprayObject.AddComponent<ParticleSystem>();
            // Particles are never emitted or simulated: emission, shape and collision are off,
            // speed is zero and lifetime is huge, so Draw places every particle through
            // SetParticles.
            spray.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = spray.main;
            main.playOnAwake = false; main.loop = false; main.startSpeed = 0;
            main.startLifetime = 10000; main.maxParticles = 44;
            // Local space and Hierarchy scaling make droplet positions follow Root's position and
            // the scale that Draw sets.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.startSize3D = true; main.startRotation3D = true;
            main.useUnscaledTime = false;
            var emission = spray.emission; emission.enabled = false;
            var shape = spray.shape; shape.enabled = false;
            var collision = spray.collision; collision.enabled = false;
            sprayRenderer = sprayObject.GetComponent<ParticleSystemRenderer>();
            sprayRenderer.renderMode = ParticleSystemRenderMode.Mesh;
            sprayRenderer.mesh = ArenaWhirlpoolAssets.DropMesh;
            sprayRenderer.sharedMaterial = ArenaWhirlpoolAssets.DropOverlay;
            sprayRenderer.shadowCastingMode = ShadowCastingMode.Off;
            sprayRenderer.receiveShadows = false;
            sprayObject.SetActive(true);
            // Play followed by Pause keeps the system alive for rendering while its simulation
            // does not advance.
            spray.Play(false);
            spray.Pause(false);
            // Poses the effect at time zero before it is first rendered.
            Draw(0);
            mask = ArenaSpellSimulation.Mask(parent.gameObject.scene);
            // Registration with the mask is optional, and the effect still works when the scene
            // has no mask.
            mask?.Add(this);
        }
        catch
        {
            Root.SetActive(false);
            Object.Destroy(Root);
            throw;
        }
    }

    /// <summary>
    /// Poses the effect for an absolute spell time in seconds; after Dispose it does nothing.
    /// </summary>
    internal void Draw(double time)
    {
        if (disposed)
            return;
        var opacity = ArenaWhirlpoolClock.Opacity(time);
        var scale = ArenaWhirlpoolClock.VisualScale(time) * size;
        // Vertical scale runs from 8% of size at zero opacity to full size at full opacity, so the
        // effect flattens as it fades.
        Root.transform.localScale = new Vector3(scale, size * Mathf.Lerp(.08f, 1, opacity), scale);
        // One full turn per loopSeconds; with loopSeconds 6 and time 1.5, degrees is 90, and a
        // batch with Turns 0.5 is turned 45 degrees.
        var degrees = (float)(time / ArenaWhirlpoolAssets.Data.loopSeconds * 360);
        for (var i = 0; i < currents.Length; i++)
        {
            var batch = ArenaWhirlpoolAssets.Batches[i];
            currents[i].localRotation = Quaternion.Euler(0, degrees * batch.Turns, 0);
            // Only alpha fades; RGB keeps the batch colour.
            var color = batch.Color; color.a *= opacity;
            block.SetColor("_Color", color); renderers[i].SetPropertyBlock(block);
        }
        var dropColor = ArenaWhirlpoolAssets.DropOverlay.color; dropColor.a *= opacity;
        block.SetColor("_Color", dropColor);
        sprayRenderer.SetPropertyBlock(block);
        for (var i = 0; i < particles.Length; i++)
        {
            var sprite = ArenaWhirlpoolAssets.Data.droplets[i];
            // Each droplet's cycle is offset by its phase; life rises from 0 to 1 over the first
            // 22% of each loop and then stays at 1.
            var cycle = time / ArenaWhirlpoolAssets.Data.loopSeconds + sprite.phase;
            var life = Mathf.Min(1, (float)(cycle - Math.Floor(cycle)) / .22f);
            // The droplet drifts 0.65 radians along its arc, and subtracting the loop angle
            // carries its track round with a current turning once per loop.
            var angle = sprite.angle + .65f * life - degrees * Mathf.Deg2Rad;
            var radius = sprite.radius + .36f * life;
            // The sine makes a droplet grow and shrink back to zero at life 1, so it is hidden for
            // the rest of the loop. For example, phase 0 and time 0.66 give cycle 0.11, life 0.5,
            // full size, height 0.18 + 3.28×0.25 = 1.0 and a radius 0.18 beyond its track.
            var size = sprite.size * Mathf.Pow(Mathf.Max(0, Mathf.Sin(Mathf.PI * life)), .55f);
            particles[i].position = new Vector3(radius * Mathf.Cos(angle), .18f + 3.28f * life * (1 - life),
                radius * Mathf.Sin(angle));
            particles[i].startSize3D = new Vector3(size, size * 2.1f, size * .8f);
            particles[i].rotation3D = new Vector3(10 * Mathf.Cos(sprite.angle), sprite.angle * Mathf.Rad2Deg, 10 * Mathf.Sin(sprite.angle));
            // Lifetimes are reset on every Draw so the particles never expire.
            particles[i].startColor = Color.white; particles[i].startLifetime = 10000; particles[i].remainingLifetime = 10000;
        }
        // Replaces all 44 particles on each call.
        spray.SetParticles(particles, particles.Length);
    }

    /// <summary>
    /// Repeated calls return early. Deactivating Root hides it at once, because Object.Destroy only
    /// takes effect later in the frame.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        mask?.Remove(this);
        if (Root)
        {
            Root.SetActive(false);
            Object.Destroy(Root);
        }
    }
}
