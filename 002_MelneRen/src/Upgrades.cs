/*
 * Loads the gold mine building's assets from a folder beside the assembly: a JSON definition,
 * hash-checked geometry, motion and texture files, and a card icon. From these it builds Unity
 * materials, meshes, a flat table of per-frame node poses, a sprite and a box-shaped placement
 * mesh, all kept in static fields. Every asset object Ensure creates is recorded so Release can
 * destroy it and clear the statics, and Release also runs whenever a loading step throws. Model
 * calls Ensure and then builds a node hierarchy with mesh renderers under an ArenaGoldMineVisual,
 * whose Apply samples the looping pose table at a given time. ArenaGoldMineRules holds the
 * building's economy constants, a lifetime formula for a decay rate, and a Clock that turns
 * elapsed time into whole production cycles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

/* -------------------------- GOLD MINE ASSETS --------------------------- */

internal static class ArenaGoldMineAssets
{
    /// <summary>
    /// Assigned last in Ensure, so a non-null value means a complete load; Ensure uses it as its
    /// only guard.
    /// </summary>
    internal static Definition? Data { get; private set; }
    internal static Sprite? Icon { get; private set; }
    internal static Mesh? PlacementMesh { get; private set; }
    /// <summary>
    /// Hash of the definition JSON's UTF-8 bytes, set only after a full load and cleared by
    /// Release.
    /// </summary>
    internal static string? Revision { get; private set; }

    /// <summary>
    /// Records the object in owned so Release can destroy it, and returns it so construction can
    /// stay inline.
    /// </summary>
    private static T Own<T>(T value) where T : UnityEngine.Object
    {
        owned.Add(value);
        return value;
    }

    internal static string DirectoryPath => Path.Combine(
        Path.GetDirectoryName(typeof(MelneRen).Assembly.Location)!, "Assets", "Buildings", "GoldMine");

    /// <summary>
    /// Reads only the first three elements; Ensure rejects bounds arrays whose length is not
    /// exactly 3 before calling this.
    /// </summary>
    internal static Vector3 Vector(float[] a) => new(a[0], a[1], a[2]);

    private static bool Finite(float x) => !float.IsNaN(x) && !float.IsInfinity(x);

    /// <summary>
    /// Meshes and MeshMaterials are parallel by mesh index; Poses is frame-major, so frame f of
    /// node n is at f * nodeCount + n.
    /// </summary>
    internal static Mesh[]? Meshes;
    internal static Material[]? Materials;
    internal static int[]? MeshMaterials;
    internal static Pose[]? Poses;

    /// <summary>
    /// Rejects empty names and names with a directory component, then compares the file's hash with
    /// the expected one ignoring case.
    /// </summary>
    private static byte[] Checked(string name, string hash)
    {
        if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name)
            throw new InvalidDataException("Invalid Gold Mine asset filename.");
        var bytes = File.ReadAllBytes(Path.Combine(DirectoryPath, name));
        if (!string.Equals(ArenaPreviewDisk.Hash(bytes), hash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Gold Mine asset hash mismatch: " + name);
        return bytes;
    }

    internal static void Ensure()
    {
        if (Data is not null) return;
        // Any exception destroys every object created so far and nulls the statics before
        // rethrowing, so no partial load survives.
        try
        {
            var json = File.ReadAllText(Path.Combine(DirectoryPath, "GoldMine.json"));
            var m = Newtonsoft.Json.JsonConvert.DeserializeObject<Definition>(json);
            // The exact counts fit together: 13 seconds at 30 fps is 390 frame intervals, and
            // storing the wrapped frame too gives 391 frames.
            if (m == null || m.schema != 1 || m.frameCount != 391 || m.nodes == null || m.nodes.Length != 88 ||
                m.meshes < 1 || m.meshes > 128 || m.materials == null || m.materials.Length is < 1 or > 32 ||
                m.meshInstances == null || m.meshInstances.Length > 512 ||
                m.boundsMin?.Length != 3 || m.boundsMax?.Length != 3 ||
                Math.Abs(m.loopSeconds - 13f) > 0.00001f || m.fps != 30f)
                throw new InvalidDataException("Invalid 13-second Gold Mine definition.");
            var geometry = Checked(m.geometry, m.geometrySHA256);
            var motion = Checked(m.motion, m.motionSHA256);
            var textureBytes = Checked(m.texture, m.textureSHA256);
            // The 2x2 size is replaced by LoadImage with the image's real size; passing true there
            // also drops the CPU-side pixel copy.
            var texture = Own(new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                name = "Gold Mine shared albedo",
                wrapMode = TextureWrapMode.Repeat,
                hideFlags = HideFlags.HideAndDontSave
            });
            if (!ImageConversion.LoadImage(texture, textureBytes, true))
                throw new InvalidDataException("Invalid Gold Mine albedo.");
            Materials = new Material[m.materials.Length];
            // Shader.Find returns null when the shader is not in the build, which is checked next.
            var shader = Shader.Find("Standard");
            if (!shader)
                throw new InvalidOperationException("The native Standard shader is unavailable.");
            for (int i = 0; i < Materials.Length; i++)
            {
                var s = m.materials[i];
                var material = Own(new Material(shader)
                {
                    name = "Gold Mine / " + s.name,
                    color = Color.white,
                    mainTexture = texture,
                    enableInstancing = true,
                    hideFlags = HideFlags.HideAndDontSave
                });
                material.SetFloat("_Metallic", Mathf.Clamp01(s.metallic));
                // The Standard shader's _Glossiness is smoothness, so roughness is inverted:
                // roughness 0.3 gives 0.7.
                material.SetFloat("_Glossiness", 1f - Mathf.Clamp01(s.roughness));
                Materials[i] = material;
            }
            Meshes = new Mesh[m.meshes];
            MeshMaterials = new int[m.meshes];
            using (var source = new MemoryStream(geometry))
            using (var r = new BinaryReader(source))
            {
                // Every float in the geometry must be finite and within ±100, otherwise the whole
                // load aborts.
                static float Real(BinaryReader reader)
                {
                    var x = reader.ReadSingle();
                    if (!Finite(x) || Math.Abs(x) > 100f) throw new InvalidDataException("Invalid Gold Mine geometry value.");
                    return x;
                }
                // The header must carry a fixed tag, format version 1 and the same mesh count as
                // the definition.
                if (r.ReadUInt32() != 827149639 || r.ReadInt32() != 1 || r.ReadInt32() != m.meshes)
                    throw new InvalidDataException("Invalid Gold Mine geometry header.");
                for (int i = 0; i < m.meshes; i++)
                {
                    var name = r.ReadString();
                    // Each mesh record is a length-prefixed name, a material index and vertex and
                    // index counts, with limits checked before allocating.
                    int material = r.ReadInt32(), vertexCount = r.ReadInt32(), indexCount = r.ReadInt32();
                    if (name.Length > 1024 || material < 0 || material >= Materials.Length ||
                        vertexCount is < 3 or > 200000 || indexCount is < 3 or > 600000 || indexCount % 3 != 0)
                        throw new InvalidDataException("Invalid Gold Mine mesh dimensions.");
                    var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount];
                    var uv = new Vector2[vertexCount]; var indices = new int[indexCount];
                    // Vertices are interleaved as position, normal and UV, eight floats per
                    // vertex.
                    for (int v = 0; v < vertexCount; v++)
                    {
                        vertices[v] = new(Real(r), Real(r), Real(r));
                        normals[v] = new(Real(r), Real(r), Real(r));
                        uv[v] = new(Real(r), Real(r));
                    }
                    for (int t = 0; t < indexCount; t++)
                    {
                        var index = r.ReadInt32();
                        if (index < 0 || index >= vertexCount) throw new InvalidDataException("Invalid Gold Mine triangle.");
                        indices[t] = index;
                    }
                    var mesh = Own(new Mesh
                    {
                        name = "Gold Mine / " + name,
                        // Some saved models exceed the legacy 65,535-vertex limit.
                        indexFormat = vertexCount > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16,
                        hideFlags = HideFlags.HideAndDontSave
                    });
                    mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uv; mesh.triangles = indices;
                    mesh.RecalculateBounds();
                    Meshes[i] = mesh; MeshMaterials[i] = material;
                }
                // The buffer must be consumed exactly; any extra bytes fail the load.
                if (source.Position != source.Length) throw new InvalidDataException("Trailing Gold Mine geometry.");
            }
            // With 391 frames and 88 nodes this holds 34,408 poses.
            Poses = new Pose[m.frameCount * m.nodes.Length];
            using (var source = new MemoryStream(motion))
            using (var r = new BinaryReader(source))
            {
                static float Real(BinaryReader reader)
                {
                    var x = reader.ReadSingle();
                    if (!Finite(x) || Math.Abs(x) > 100f) throw new InvalidDataException("Invalid Gold Mine motion value.");
                    return x;
                }
                // Frame and node counts must match the definition, and fps and loop length must
                // match it as exact floats.
                if (r.ReadUInt32() != 826363207 || r.ReadInt32() != 1 || r.ReadInt32() != m.frameCount ||
                    r.ReadInt32() != m.nodes.Length || r.ReadSingle() != m.fps || r.ReadSingle() != m.loopSeconds)
                    throw new InvalidDataException("Invalid Gold Mine motion header.");
                // Each pose is eleven floats (position 3, rotation 4, scale 3, visibility 1), read
                // in the frame-major order Apply indexes.
                for (int i = 0; i < Poses.Length; i++)
                    Poses[i] = new Pose
                    {
                        Position = new Vector3(Real(r), Real(r), Real(r)),
                        Rotation = new Quaternion(Real(r), Real(r), Real(r), Real(r)),
                        Scale = new Vector3(Real(r), Real(r), Real(r)),
                        Visible = Real(r)
                    };
                if (source.Position != source.Length) throw new InvalidDataException("Trailing Gold Mine motion.");
            }
            // Instances are checked only once Meshes exists, since each mesh index must fall below
            // its length.
            foreach (var p in m.meshInstances)
                if (p.node < 0 || p.node >= m.nodes.Length || p.mesh < 0 || p.mesh >= Meshes.Length)
                    throw new InvalidDataException("Invalid Gold Mine mesh instance.");

            var icon = Own(new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Gold Mine card", hideFlags = HideFlags.HideAndDontSave });
            if (!ImageConversion.LoadImage(icon, File.ReadAllBytes(Path.Combine(DirectoryPath, "GoldMine.png")), true))
                throw new InvalidDataException("Invalid Gold Mine card icon.");
            // The sprite covers the whole icon texture and pivots at its centre.
            Icon = Own(Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f)));

            var min = Vector(m.boundsMin); var max = Vector(m.boundsMax);
            var corners = new Vector3[8];
            // Bit 0 picks x, bit 1 picks y and bit 2 picks z; for example i = 5 (binary 101) gives
            // (max.x, min.y, max.z).
            for (int i = 0; i < 8; i++)
                corners[i] = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
            PlacementMesh = Own(new Mesh { name = "Gold Mine placement bounds" });
            PlacementMesh.vertices = corners;
            // Twelve triangles, two for each face of the box.
            PlacementMesh.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
            PlacementMesh.RecalculateBounds();
            Data = m;
            Revision = ArenaPreviewDisk.Hash(System.Text.Encoding.UTF8.GetBytes(json));
        }
        catch { Release(); throw; }
    }

    /// <summary>
    /// Visible is stored as a float; Apply treats any value above zero as shown.
    /// </summary>
    internal struct Pose
    {
        internal Vector3 Position, Scale;
        internal Quaternion Rotation;
        internal float Visible;
    }

    internal sealed class Part { public int node, mesh; }
    internal sealed class Surface { public string? name; public float roughness, metallic; }

    /// <summary>
    /// Field names match the JSON keys read by Newtonsoft; heroSeconds is the time at which Model
    /// poses a new copy.
    /// </summary>
    internal sealed class Definition
    {
        public int schema, frameCount, meshes;
        public float fps, loopSeconds, heroSeconds;
        public string? geometry, motion, texture, geometrySHA256, motionSHA256, textureSHA256;
        public string[]? nodes; public Part[]? meshInstances; public Surface[]? materials;
        public float[]? boundsMin, boundsMax;
    }

    /// <summary>
    /// The GameObjects built here are not added to owned, so Release does not destroy them. Meshes
    /// and materials are shared across copies through sharedMesh and sharedMaterial.
    /// </summary>
    internal static GameObject Model(Transform parent)
    {
        Ensure();
        var root = new GameObject("Gold Mine production");
        root.transform.SetParent(parent, false);
        var visual = root.AddComponent<ArenaGoldMineVisual>();
        // Node i is a direct child of root named after definition node i, matching column i of
        // Poses.
        visual.Nodes = new Transform[Data!.nodes!.Length];
        for (int i = 0; i < visual.Nodes.Length; i++)
        {
            var node = new GameObject(Data.nodes[i]);
            node.transform.SetParent(root.transform, false);
            visual.Nodes[i] = node.transform;
        }
        foreach (var part in Data.meshInstances!)
        {
            var child = new GameObject(Meshes![part.mesh].name);
            child.transform.SetParent(visual.Nodes[part.node], false);
            child.AddComponent<MeshFilter>().sharedMesh = Meshes[part.mesh];
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Materials![MeshMaterials![part.mesh]];
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
        }
        visual.Apply(Data.heroSeconds);
        return root;
    }

    /// <summary>
    /// Object.Destroy is deferred to the end of the frame; after this, Data is null and the next
    /// Ensure reloads from disk.
    /// </summary>
    internal static void Release()
    {
        // The Unity truth test skips objects that have already been destroyed.
        foreach (var o in owned) if (o) UnityEngine.Object.Destroy(o);
        owned.Clear();
        Data = null; Meshes = null; Materials = null; MeshMaterials = null; Poses = null;
        Icon = null; PlacementMesh = null; Revision = null;
    }

    private static readonly List<UnityEngine.Object> owned = new();
}

internal sealed class ArenaGoldMineVisual : MonoBehaviour
{
    internal Transform[]? Nodes;

    private void Awake()
    {
        ArenaGoldMineAssets.Ensure();
        var names = ArenaGoldMineAssets.Data!.nodes!;
        // Keeps an array Model already assigned when its length matches; otherwise each node is
        // looked up by name among the direct children.
        if (Nodes != null && Nodes.Length == names.Length) return;
        Nodes = new Transform[names.Length];
        for (int i = 0; i < Nodes.Length; i++)
        {
            Nodes[i] = transform.Find(names[i]);
            if (!Nodes[i]) throw new InvalidDataException("Missing Gold Mine animation node: " + names[i]);
        }
    }

    /// <summary>
    /// Wraps seconds into one loop and interpolates between neighbouring frames. For example, 12.99
    /// s gives frame 389.7, so frames 389 and 390 blend at t = 0.7. A time of −1 s wraps to 12 s.
    /// </summary>
    internal void Apply(double seconds)
    {
        var a = ArenaGoldMineAssets.Data;
        if (a == null || Nodes == null) return;
        // The motion file contains both the first and wrapped frames, so its period is exactly 13 seconds.
        double time = seconds % a.loopSeconds;
        if (time < 0) time += a.loopSeconds;
        double frame = time * a.fps;
        // Capping at frameCount − 2 keeps lower + 1 within the last stored frame.
        int lower = Math.Min(a.frameCount - 2, (int)frame);
        float t = (float)(frame - lower);
        int first = lower * Nodes.Length, next = (lower + 1) * Nodes.Length;
        var poses = ArenaGoldMineAssets.Poses!;
        for (int i = 0; i < Nodes.Length; i++)
        {
            var p = poses[first + i]; var q = poses[next + i]; var node = Nodes[i];
            node.localPosition = Vector3.Lerp(p.Position, q.Position, t);
            node.localRotation = Quaternion.Slerp(p.Rotation, q.Rotation, t);
            node.localScale = Vector3.Lerp(p.Scale, q.Scale, t);
            // A node shows if either neighbouring frame shows it, and SetActive is called only
            // when the state changes.
            bool visible = p.Visible > 0f || q.Visible > 0f;
            if (node.gameObject.activeSelf != visible) node.gameObject.SetActive(visible);
        }
    }
}

internal static class ArenaGoldMineRules
{
    internal const int GoldCost = 6, GoldPerCycle = 1, DeathGold = 1;
    internal const float Health = 220f, Period = 13f, Lifetime = 93f;
    /// <summary>
    /// About 1.075 percent per second, so full health decays in exactly the 93-second Lifetime.
    /// </summary>
    internal const float DecayPercent = 100f / 93f;

    internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Non-finite or non-positive rates mean the building never decays. With fixed health the rate
    /// is absolute, so 220 health at 2 per second lasts 110 s. Otherwise it is a percentage, and
    /// the exact decay rate returns Lifetime directly rather than 100 divided by the float.
    /// </summary>
    internal static double Life(float maxHealth, float rate, bool fixedHealth)
    {
        if (!Finite(rate) || rate <= 0f) return double.PositiveInfinity;
        if (!fixedHealth && Math.Abs(rate - DecayPercent) < .0000001) return Lifetime;
        return fixedHealth ? maxHealth / (double)rate : 100.0 / rate;
    }

    /// <summary>
    /// Production time is Elapsed minus Stalled, and cycles are counted from production time rather
    /// than wall time.
    /// </summary>
    internal sealed class Clock
    {
        internal double Elapsed { get; private set; }
        internal double Stalled { get; private set; }
        internal double Producing => Elapsed - Stalled;
        internal long CompletedCycles { get; private set; }
        internal bool Expired { get; private set; }

        internal int Advance(double seconds, double period, double lifetime,
            bool producing = true, double productionRate = 1)
        {
            // Calls after expiry, and calls with non-finite or non-positive inputs, award nothing
            // and change no state.
            if (Expired || !Finite(seconds) || seconds <= 0 || !Finite(period) || period <= 0) return 0;
            double next = Elapsed + seconds;
            // The 0.00001 tolerance snaps a time just short of lifetime to lifetime and expires
            // the clock.
            if (Finite(lifetime) && next + .00001 >= lifetime) { next = lifetime; Expired = true; }
            // When production is off, all elapsed time stalls; at rate r, a fraction 1 − r stalls,
            // so 2 s at 0.75 adds 0.5 s.
            Stalled += (next - Elapsed) * (producing ? 1 - productionRate : 1);
            Elapsed = next;
            // The tolerance counts 12.999995 s at period 13 as one cycle. At full rate, 93 s
            // yields 7 cycles.
            long reached = (long)Math.Floor((Producing + .00001) / period);
            // At most 1000 cycles are awarded per call, and CompletedCycles still jumps to
            // reached, so any excess is not carried over.
            int awarded = (int)Math.Max(0, Math.Min(1000, reached - CompletedCycles));
            CompletedCycles = reached;
            return awarded;
        }
    }
}
