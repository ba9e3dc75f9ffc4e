/*
 * Loads the bomb's assets once, checks them and builds them from a JSON definition, a binary mesh
 * file and a PNG icon in ArenaWhirlpoolAssets.DirectoryPath. Ensure fills the static properties
 * and records every Unity object it creates in the owned list. If any step throws, Release
 * destroys what was built and nulls every property, and the exception is rethrown, so the next
 * Ensure starts from scratch. StaticModel and Preview call Ensure themselves. Pose and Flex read
 * Data and poseSupport directly, so they need an earlier Ensure to have succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

internal static class ArenaBombAssets
{
    /// <summary>
    /// Newtonsoft fills these fields by name, and Ensure checks each one against fixed
    /// expectations. Each pose row holds seven floats: position x, y, z, then quaternion x, y, z,
    /// w. Each flex row holds three floats.
    /// </summary>
    internal sealed class Definition { public int schema, fps, fuseRings, fuseSides, vertices, triangles; public float radius, bodyRadius, support, fallSeconds, fuseSeconds; public string meshSHA256, iconSHA256; public Surface[] materials; public float[][] poses, flexes; }
    internal sealed class Surface { public string name; public float[] color; public float metallic, roughness; }
    /// <summary>
    /// Holds every object made through Own, so Release can destroy them all in one pass.
    /// </summary>
    static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
    /// <summary>
    /// Stores, for each pose, how far the rotated hull reaches below y = 0. It runs parallel to
    /// Data.poses.
    /// </summary>
    static float[] poseSupport;
    internal static Definition Data { get; private set; }
    /// <summary>
    /// Materials holds the base Standard material for each submesh, and BattleMaterials holds
    /// copies made by SurfaceMaterial. Indices keeps the parsed triangle lists so the fuse topology
    /// can be checked.
    /// </summary>
    internal sealed class Batch { internal Mesh Mesh; internal Material[] Materials, BattleMaterials; internal int[][] Indices; }
    internal static Batch Hull { get; private set; }
    internal static Batch Fuse { get; private set; }
    internal static Mesh Circle { get; private set; }
    internal static Mesh Ember { get; private set; }
    internal static Material CircleMaterial { get; private set; }
    internal static Material EmberMaterial { get; private set; }
    internal static Sprite Icon { get; private set; }
    internal static string Revision { get; private set; }
    /// <summary>
    /// Records the object and returns it, so an object can be created and registered in one
    /// expression.
    /// </summary>
    static T Own<T>(T item) where T : UnityEngine.Object { owned.Add(item); return item; }
    static bool Finite(float n) => ArenaSpellPlacementRules.Finite(n);
    internal static void Ensure() {
        // Hull is assigned only after the mesh parse, and Release nulls it on any failure, so this
        // guard skips work only after a complete load.
        if (Hull != null) return;
        try {
            string directory = ArenaWhirlpoolAssets.DirectoryPath;
            string json = File.ReadAllText(Path.Combine(directory, "Bomb.json"));
            byte[] mesh = File.ReadAllBytes(Path.Combine(directory, "Bomb.mesh")), icon = File.ReadAllBytes(Path.Combine(directory, "Bomb.png"));
            Data = JsonConvert.DeserializeObject<Definition>(json);
            // Rejects the asset set unless schema, counts, radii and timings match the values this
            // code expects. The mesh and icon bytes must also hash to the recorded SHA-256
            // strings, compared without regard to case.
            if (Data == null || Data.schema != 1 || Data.fps != 30 || Data.fuseRings != 121 || Data.fuseSides != 10
                || Data.materials?.Length != 6 || Data.poses?.Length != 96 || Data.flexes?.Length != 96
                || Math.Abs(Data.radius - 1.215f) > 0.0001f || Math.Abs(Data.bodyRadius - 1.1f) > 0.0001f
                || !Finite(Data.support) || Data.support <= 0f || Data.support > 2f
                || Math.Abs(Data.fallSeconds - 1.4333333333333333) > 0.0001
                || Math.Abs(Data.fuseSeconds - 1.7333333333333334) > 0.0001
                || !string.Equals(ArenaPreviewDisk.Hash(mesh), Data.meshSHA256, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(ArenaPreviewDisk.Hash(icon), Data.iconSHA256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid A Bomb! asset revision.");
            // Every pose needs exactly seven finite values, each within ±10.
            foreach (float[] pose in Data.poses) {
                if (pose?.Length != 7) throw new InvalidDataException("Invalid Bomb pose.");
                foreach (float value in pose) if (!Finite(value) || Math.Abs(value) > 10f) throw new InvalidDataException("Invalid Bomb motion.");
            }
            // Flex offsets are held to a tighter bound of ±0.3.
            foreach (float[] flex in Data.flexes) {
                if (flex?.Length != 3) throw new InvalidDataException("Invalid Bomb fuse flex.");
                foreach (float value in flex) if (!Finite(value) || Math.Abs(value) > 0.3f) throw new InvalidDataException("Invalid Bomb fuse motion.");
            }
            // Unity's bool operator on the shader catches a Standard shader that Shader.Find could
            // not locate.
            Shader metal = Shader.Find("Standard"); if (!metal) throw new InvalidOperationException("Native Bomb surface shader is unavailable.");
            Material[] materials = new Material[Data.materials.Length];
            for (int i = 0; i < materials.Length; i++) {
                Surface surface = Data.materials[i];
                // A null surface, a color without four channels, or metallic or roughness outside
                // [0, 1] stops the load.
                if (surface == null || surface.color?.Length != 4 || !Finite(surface.metallic) || surface.metallic < 0f || surface.metallic > 1f || !Finite(surface.roughness) || surface.roughness < 0f || surface.roughness > 1f)
                    throw new InvalidDataException("Invalid Bomb material.");
                // Alpha is checked here even though the material below always uses alpha 1.
                foreach (float channel in surface.color) if (!Finite(channel) || channel < 0f || channel > 1f) throw new InvalidDataException("Invalid Bomb color.");
                Material material = Own(new Material(metal) { name = surface.name, hideFlags = HideFlags.DontSave, enableInstancing = true, color = new Color(surface.color[0], surface.color[1], surface.color[2], 1f) });
                // The Standard shader takes smoothness, so roughness is inverted: a roughness of
                // 0.3 becomes a _Glossiness of 0.7.
                material.SetFloat("_Metallic", surface.metallic); material.SetFloat("_Glossiness", 1f - surface.roughness);
                materials[i] = material;
            }
            using (MemoryStream stream = new MemoryStream(mesh)) {
                using (BinaryReader reader = new BinaryReader(stream)) {
                    // Reads one float and refuses NaN, infinity or any magnitude above 10. This
                    // bounds every position, normal and UV component.
                    float Number() { float value = reader.ReadSingle(); if (!Finite(value) || Math.Abs(value) > 10f) throw new InvalidDataException("Invalid Bomb vertex."); return value; }
                    // The header is a fixed magic value followed by a batch count that must be 2.
                    if (reader.ReadUInt32() != 826428738 || reader.ReadInt32() != 2) throw new InvalidDataException("Invalid Bomb mesh header.");
                    Batch[] batches = new Batch[2]; int totalVertices = 0, totalTriangles = 0;
                    // Batch 0 becomes Hull and batch 1 becomes Fuse. Each batch holds a
                    // length-prefixed name, three counts, three (material, index count) pairs,
                    // eight floats per vertex, and then each submesh's indices.
                    for (int p = 0; p < 2; p++) {
                        string name = reader.ReadString(); int vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32(), submeshCount = reader.ReadInt32();
                        // The 65535 vertex cap keeps the mesh within Unity's default 16-bit index
                        // format.
                        if (vertexCount < 3 || vertexCount > 65535 || indexCount < 3 || indexCount > 200000 || indexCount % 3 != 0 || submeshCount != 3) throw new InvalidDataException("Invalid Bomb mesh size.");
                        var selected = new Material[3]; var counts = new int[3]; int counted = 0;
                        for (int s = 0; s < 3; s++) {
                            int materialIndex = reader.ReadInt32(); counts[s] = reader.ReadInt32();
                            // Material indices must run p*3+s, so batch 0 uses materials 0–2 and
                            // batch 1 uses materials 3–5. This matches the six-material check.
                            if (materialIndex != p * 3 + s || counts[s] < 3 || counts[s] % 3 != 0 || counts[s] > indexCount) throw new InvalidDataException("Invalid Bomb submesh.");
                            selected[s] = materials[materialIndex]; counted += counts[s];
                        }
                        // The submesh counts must add up exactly to indexCount, or the index reads
                        // further down would fall out of step with the file.
                        if (counted != indexCount) throw new InvalidDataException("Invalid Bomb index count.");
                        Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
                        Vector2[] uv = new Vector2[vertexCount];
                        for (int i = 0; i < vertexCount; i++) { vertices[i] = new Vector3(Number(), Number(), Number()); normals[i] = new Vector3(Number(), Number(), Number()); uv[i] = new Vector2(Number(), Number()); }
                        int[][] indices = new int[submeshCount][];
                        for (int s = 0; s < submeshCount; s++) {
                            indices[s] = new int[counts[s]];
                            // Every index is checked against the vertex count before it reaches
                            // the Mesh.
                            for (int i = 0; i < counts[s]; i++) { int value = reader.ReadInt32(); if (value < 0 || value >= vertexCount) throw new InvalidDataException("Invalid Bomb triangle."); indices[s][i] = value; }
                        }
                        Mesh built = Own(new Mesh { name = name, hideFlags = HideFlags.DontSave });
                        built.vertices = vertices; built.normals = normals; built.uv = uv; built.subMeshCount = submeshCount;
                        // Bounds calculation is turned off for each submesh, and RecalculateBounds
                        // runs once after all three are set.
                        for (int s = 0; s < submeshCount; s++) built.SetTriangles(indices[s], s, false); built.RecalculateBounds();
                        batches[p] = new Batch { Mesh = built, Materials = selected, Indices = indices };
                        totalVertices += vertexCount; totalTriangles += indexCount / 3;
                    }
                    // The whole stream must be consumed, and the vertex and triangle totals across
                    // both batches must equal the definition's.
                    if (stream.Position != stream.Length || totalVertices != Data.vertices || totalTriangles != Data.triangles) throw new InvalidDataException("Unexpected Bomb mesh data.");
                    // The fuse is a tube with fuseRings rings of fuseSides sides. Each gap between
                    // rings holds fuseSides quads of 6 indices each: 120 × 10 × 6 = 7200 for each
                    // fuse submesh.
                    int fuseIndices = (Data.fuseRings - 1) * Data.fuseSides * 6;
                    foreach (int[] submesh in batches[1].Indices) if (submesh.Length != fuseIndices) throw new InvalidDataException("Invalid braided fuse topology.");
                    Hull = batches[0]; Fuse = batches[1];
                }
            }
            // For each pose, every hull vertex is rotated and the deepest point below y = 0 is
            // kept, or 0 if none dips below. If the lowest rotated vertex sits at y = −1.1, the
            // support is 1.1.
            poseSupport = new float[Data.poses.Length];
            Vector3[] modelVertices = Hull.Mesh.vertices;
            for (int p = 0; p < poseSupport.Length; p++) {
                float[] pose = Data.poses[p]; Quaternion rotation = new Quaternion(pose[3], pose[4], pose[5], pose[6]);
                float lowest = 0f;
                foreach (Vector3 vertex in modelVertices) lowest = Mathf.Max(lowest, -(rotation * vertex).y);
                poseSupport[p] = lowest;
            }
            // Each submesh of both batches gets a battle variant, built by SurfaceMaterial with
            // battle set.
            foreach (var batch in new[] { Hull, Fuse }) {
                batch.BattleMaterials = new Material[batch.Materials.Length];
                for (int i = 0; i < batch.Materials.Length; i++) batch.BattleMaterials[i] = Own(SurfaceMaterial(batch.Materials[i], false, true));
            }
            // The 2×2 size is a placeholder. LoadImage resizes the texture to the PNG, and passing
            // true makes the texture unreadable afterwards.
            Texture2D texture = Own(new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "A Bomb! icon", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave });
            if (!texture.LoadImage(icon, true)) throw new InvalidDataException("Invalid Bomb icon.");
            Icon = Own(Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f)));
            Circle = Own(CircleMesh());
            Ember = Own(EmberMesh());
            // Both the UI/Default source material and the material ArenaSpellRendering.Create
            // returns are owned, so Release destroys both.
            CircleMaterial = Own(ArenaSpellRendering.Create(Own(new Material(Shader.Find("UI/Default")) { name = "Bomb compact area", color = Color.white, hideFlags = HideFlags.DontSave }), 4997));
            EmberMaterial = Own(new Material(metal) { name = "Bomb burning fuse", color = new Color(1f, .3f, .035f), hideFlags = HideFlags.DontSave });
            // The Standard shader needs the _EMISSION keyword before the emission color takes
            // effect. Channels above 1 make the color HDR.
            EmberMaterial.EnableKeyword("_EMISSION"); EmberMaterial.SetColor("_EmissionColor", new Color(3f, 1.1f, .08f)); EmberMaterial.renderQueue = 5000;
            // Revision changes whenever the JSON text changes, or the fixed suffix hashed with it.
            Revision = ArenaPreviewDisk.Hash(System.Text.Encoding.UTF8.GetBytes(json + "|bomb-larger-model-full-blast-4"));
        } catch { Release(); throw; }
    }
    /// <summary>
    /// ArenaBoulderRendering.Create builds the material, with queue 5000 for preview or battle use
    /// and −1 otherwise. Metallic and glossiness are then copied over from source.
    /// </summary>
    internal static Material SurfaceMaterial(Material source, bool preview = false, bool battle = false) { Material material = ArenaBoulderRendering.Create(source, preview, preview || battle ? 5000 : -1); material.name = preview ? "A Bomb! placement ghost" : source.name; material.SetFloat("_Metallic", source.GetFloat("_Metallic")); material.SetFloat("_Glossiness", source.GetFloat("_Glossiness")); return material; }
    /// <summary>
    /// Uses sharedMesh and sharedMaterials, so the child renders the given objects without
    /// instancing them. Shadow casting and receiving are both turned off.
    /// </summary>
    internal static GameObject Part(string name, Transform parent, Mesh mesh, params Material[] materials) { GameObject o = new GameObject(name); o.transform.SetParent(parent, false); o.AddComponent<MeshFilter>().sharedMesh = mesh; var r = o.AddComponent<MeshRenderer>(); r.sharedMaterials = materials; r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false; return o; }
    internal static GameObject StaticModel(Transform parent) {
        Ensure(); GameObject root = new GameObject("A Bomb! model"); root.transform.SetParent(parent, false);
        // Height and scale use the same 0.36 factor. A support of 1.0 puts the root 0.36 above its
        // parent.
        root.transform.localPosition = Vector3.up * (Data.support * 0.36f); root.transform.localScale = Vector3.one * 0.36f;
        Part("Intact forged bomb", root.transform, Hull.Mesh, Hull.Materials); Part("Unlit braided fuse", root.transform, Fuse.Mesh, Fuse.Materials); return root;
    }
    /// <summary>
    /// Builds a single-member placement model at the origin. Its parts share the hull and fuse
    /// meshes, since OwnsMesh is false, but each gets its own material copies. Size(blueprint) ×
    /// 0.36 sets the scale. If anything throws, the model is disposed and the exception is
    /// rethrown.
    /// </summary>
    internal static ArenaPlacementModel Preview(Landfall.TABS.UnitBlueprint blueprint) {
        Ensure(); var model = new ArenaPlacementModel();
        try {
            model.Members.Add(new ArenaPreviewFormation.Member { Blueprint = blueprint, Position = Vector3.zero, Facing = Quaternion.identity });
            model.UnitPositions.Add(Vector3.zero); float scale = ArenaSpellPlacement.Size(blueprint) * 0.36f;
            foreach (var batch in new[] { Hull, Fuse }) {
                Material[] materials = new Material[batch.Materials.Length];
                var part = new ArenaPlacementModel.Part { Mesh = batch.Mesh, OwnsMesh = false, Member = 0, Name = batch.Mesh.name, Matrix = Matrix4x4.TRS(Vector3.up * (Data.support * scale), Quaternion.identity, Vector3.one * scale), Materials = materials };
                model.Parts.Add(part);
                // The part already holds this array, so filling it after Add still reaches the
                // part.
                for (int i = 0; i < materials.Length; i++) materials[i] = new Material(batch.Materials[i]) { hideFlags = HideFlags.DontSave };
            }
            model.Ready = true; return model;
        } catch { model.Dispose(); throw; }
    }
    internal static void Pose(double seconds, out Vector3 position, out Quaternion rotation) {
        // Converts seconds to a frame in [0, 95]. At 0.51 s, f = 15.3, so frames 15 and 16 blend
        // at t = 0.3. Negative times hold frame 0, and times past 95/30 s hold the last pose.
        float f = Mathf.Clamp((float)seconds * Data.fps, 0f, Data.poses.Length - 1);
        int i = Mathf.FloorToInt(f), next = Mathf.Min(Data.poses.Length - 1, i + 1); float t = f - i;
        float[] a = Data.poses[i], b = Data.poses[next];
        position = Vector3.Lerp(new Vector3(a[0], a[1], a[2]), new Vector3(b[0], b[1], b[2]), t);
        rotation = Quaternion.Slerp(new Quaternion(a[3], a[4], a[5], a[6]), new Quaternion(b[3], b[4], b[5], b[6]), t);
        // Lifts the position by 0.64 times the interpolated support of the two poses.
        position.y += Mathf.Lerp(poseSupport[i], poseSupport[next], t) * 0.64f;
    }
    /// <summary>
    /// Evaluates a cubic Bézier through four fixed points with r = remaining, clamped to [0, 1]. At
    /// r = 0 it returns (0, 1.155, 0), and at r = 1 it returns (−0.91, 1.52, −0.025).
    /// </summary>
    internal static Vector3 FusePoint(float remaining) { float r = Mathf.Clamp01(remaining), q = 1f - r; return new Vector3(0f, 1.155f, 0f) * (q * q * q) + new Vector3(.04f, 1.74f, 0f) * (3f * q * q * r) + new Vector3(-.55f, 1.83f, -.04f) * (3f * q * r * r) + new Vector3(-.91f, 1.52f, -.025f) * (r * r * r); }
    /// <summary>
    /// Samples the flex table with the same frame clamping and blending as Pose, but adds no
    /// support lift.
    /// </summary>
    internal static Vector3 Flex(double seconds) { float f = Mathf.Clamp((float)seconds * Data.fps, 0f, Data.flexes.Length - 1); int i = Mathf.FloorToInt(f), next = Mathf.Min(Data.flexes.Length - 1, i + 1); float t = f - i; float[] a = Data.flexes[i], b = Data.flexes[next]; return Vector3.Lerp(new Vector3(a[0], a[1], a[2]), new Vector3(b[0], b[1], b[2]), t); }
    static Mesh CircleMesh() {
        var verts = new List<Vector3>(); var colors = new List<Color>(); var tris = new List<int>();
        const int sides = 96;
        // Each triangle gets three vertices of its own, all with the same alpha. It is indexed in
        // both windings so it shows from either side.
        void Triangle(Vector3 a, Vector3 b, Vector3 c, float opacity) { int i = verts.Count; verts.Add(a); verts.Add(b); verts.Add(c); for (int j = 0; j < 3; j++) colors.Add(new Color(1, 1, 1, opacity)); tris.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 1 }); }
        for (int i = 0; i < sides; i++) {
            float a = i * Mathf.PI * 2f / sides, b = (i + 1) * Mathf.PI * 2f / sides; var value = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)); var next = new Vector3(Mathf.Cos(b), 0, Mathf.Sin(b));
            // Each of the 96 segments adds a faint center wedge at alpha 0.035 and a band from
            // radius 0.977 to 1 at alpha 0.75. That makes 9 vertices per segment, 864 in all.
            Triangle(Vector3.zero, value, next, .035f); Triangle(value * .977f, next * .977f, next, .75f); Triangle(value * .977f, next, value, .75f);
        }
        Mesh mesh = new Mesh { name = "Bomb exact damage radius", hideFlags = HideFlags.DontSave }; mesh.SetVertices(verts); mesh.SetColors(colors); mesh.SetTriangles(tris, 0); mesh.RecalculateBounds(); return mesh;
    }
    /// <summary>
    /// Builds an octahedron from the six unit axis points and eight faces. Its shared vertices give
    /// smooth recalculated normals.
    /// </summary>
    static Mesh EmberMesh() { Mesh m = new Mesh { name = "Bomb fuse ember", hideFlags = HideFlags.DontSave }; m.vertices = new[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back }; m.triangles = new[] { 0, 4, 3, 0, 2, 4, 0, 5, 2, 0, 3, 5, 1, 3, 4, 1, 4, 2, 1, 2, 5, 1, 5, 3 }; m.RecalculateNormals(); m.RecalculateBounds(); return m; }
    internal static void Release() {
        // Calls ArenaBombExplosion.Release first, then destroys each owned object that is still
        // alive. Object.Destroy takes effect at the end of the frame. Clearing the properties
        // makes the next Ensure reload everything.
        ArenaBombExplosion.Release(); foreach (var item in owned) if (item) UnityEngine.Object.Destroy(item); owned.Clear();
        Data = null; Fuse = null; Hull = null; poseSupport = null; Ember = null; Circle = null; EmberMaterial = null; CircleMaterial = null; Icon = null; Revision = null;
    }
}
