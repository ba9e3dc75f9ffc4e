/*
 * Implements a coffin building in three parts: loading its assets from disk, building its model,
 * and running a one-shot fall animation that can release a held captive.
 * ArenaMummyCoffinAssets.Ensure reads a JSON definition and hash-checked geometry and texture
 * files into static meshes, materials and vectors. Model calls Ensure, then builds a Coffin/Lid
 * hierarchy that ArenaMummyCoffinFall.Begin later clones and looks up by those names. The static
 * Active set tracks live falls so they can be capped per scene and cleared. Every Unity object
 * created through Own is destroyed by Release, which Ensure also calls when loading fails part
 * way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using U = UnityEngine;

/// <summary>
/// A detached copy of a coffin visual that tips over, opens its lid, releases its captive once,
/// then sinks and destroys itself once its fixed-step age reaches 4.5 seconds.
/// </summary>
internal sealed class ArenaMummyCoffinFall : MonoBehaviour
{
    /// <summary>
    /// Live falls across all scenes. Begin adds to it, OnDestroy and the Clear methods remove from
    /// it, and Begin uses it to prune older falls in the same scene.
    /// </summary>
    internal static readonly HashSet<ArenaMummyCoffinFall> Active = new();
    private Transform coffin, lid;
    private ArenaMummyCaptive captive;
    private double age;
    private bool released;
    private Vector3 origin;
    private float scale, born;
    private bool opens;
    internal bool Released => released;

    /// <summary>
    /// Clones the source, strips its visual and tentacles, and resets the coffin and lid poses so
    /// the fall animation starts upright from the source's world pose.
    /// </summary>
    internal static void Begin(ArenaMummyCoffinVisual source, ArenaMummyCaptive held, Team team)
    {
        GameObject clone = UnityEngine.Object.Instantiate(source.gameObject);
        clone.name = "Mummy Coffin (fallen)";
        // The clone stays inactive while it is configured, so its components do not run before the
        // fields below are set; it is activated on the last step.
        clone.SetActive(false);
        clone.transform.SetParent(null, false);
        SceneManager.MoveGameObjectToScene(clone, source.gameObject.scene);
        clone.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
        // The clone has no parent, so the source's lossy scale is copied to keep the same world
        // size.
        clone.transform.localScale = source.transform.lossyScale;
        // DestroyImmediate is used because Destroy is deferred, and the visual must be gone before
        // the clone is activated.
        UnityEngine.Object.DestroyImmediate(clone.GetComponent<ArenaMummyCoffinVisual>());
        Transform tentacles = clone.transform.Find("Tentacles");
        if (tentacles) UnityEngine.Object.Destroy(tentacles.gameObject);
        ArenaMummyCoffinFall fall = clone.AddComponent<ArenaMummyCoffinFall>();
        fall.coffin = clone.transform.Find("Coffin");
        fall.lid = fall.coffin ? fall.coffin.Find("Lid") : null;
        fall.captive = held;
        // Unity's bool conversion makes this true only for a live captive; without one, the lid
        // angle is held at zero.
        fall.opens = held;
        fall.origin = clone.transform.position;
        // The absolute x scale is used, so mirrored clones still scale the release height and the
        // sink depth correctly.
        fall.scale = Mathf.Abs(clone.transform.lossyScale.x);
        if (fall.coffin) { fall.coffin.localPosition = Vector3.zero; fall.coffin.localRotation = Quaternion.identity; }
        if (fall.lid) fall.lid.localRotation = Quaternion.identity;
        // Takes falls already in this scene, newest first, keeps the three newest and destroys the
        // rest. With five existing falls born at 1 to 5, falls 5, 4 and 3 stay. The new fall is
        // not in Active yet, so up to four remain after it is added.
        foreach (ArenaMummyCoffinFall extra in Active.Where(f => f && f.gameObject.scene == clone.scene).OrderBy(f => f.born).ToArray().Reverse().Skip(3))
            UnityEngine.Object.Destroy(extra.gameObject);
        // Set only after pruning, so the new fall is never ranked against itself.
        fall.born = Time.time;
        Active.Add(fall);
        clone.SetActive(true);
    }

    private void FixedUpdate()
    {
        // Age advances only while the check passes, so the animation pauses as a whole rather than
        // skipping ahead.
        if (!ArenaMysteriousBarrels.Playing(gameObject)) return;
        age += Time.fixedDeltaTime;
        double angle = ArenaMummyCoffinRules.FallAngle(age, out double lidAngle, out bool opened);
        if (coffin)
        {
            // The translation column and rotation of the tilt matrix are applied to the coffin's
            // local pose; the root transform itself only moves in the sinking phase.
            Matrix4x4 tilt = ArenaMummyCoffinVisual.Tilt(angle, 0, 0, 0);
            coffin.localPosition = tilt.GetColumn(3);
            coffin.localRotation = tilt.rotation;
        }
        if (lid) lid.localRotation = Quaternion.Euler(0, (float)(opens ? lidAngle : 0), 0);
        // The released flag makes the release one-shot, even though opened stays true on later
        // steps.
        if (opened && !released)
        {
            released = true;
            if (captive)
            {
                // The release point follows the tilted coffin horizontally, but its height is
                // fixed at a quarter of the scale above the starting height. For example, with
                // scale 2 it is 0.5 above the origin.
                Vector3 mouth = coffin.TransformPoint(new Vector3(0, .55f, 0));
                mouth.y = origin.y + .25f * scale;
                // Uses the coffin's left axis flattened to the ground. If that is nearly vertical
                // (squared length no more than 0.01), it falls back to world forward.
                Vector3 fall = -coffin.right;
                fall.y = 0;
                fall = fall.sqrMagnitude > .01f ? fall.normalized : Vector3.forward;
                // A failed release is logged rather than thrown so the animation still finishes;
                // captive is cleared either way, so a release is never retried.
                try { captive.Release(mouth, Quaternion.LookRotation(fall).eulerAngles.y, fall * 1.6f + Vector3.up * 3.6f); }
                catch (Exception ex) { MelneRen.Instance.LogBuilding("Mummy Coffin could not release its captive: " + ex, true); }
                captive = null;
            }
        }
        // From 3 to 4.5 seconds the coffin sinks with Smooth easing to a depth of 2 × max(1,
        // scale). Scale 0.5 sinks 2 units and scale 3 sinks 6 units.
        if (age >= 3)
        {
            float progress = (float)ArenaMummyCoffinRules.Smooth((age - 3) / 1.5);
            transform.position = origin + Vector3.down * (2 * Mathf.Max(1, scale) * progress);
            if (age >= 4.5) UnityEngine.Object.Destroy(gameObject);
        }
    }

    /// <summary>
    /// Keeps Active free of destroyed falls, whether they were pruned, cleared or timed out.
    /// </summary>
    private void OnDestroy() => Active.Remove(this);

    /// <summary>
    /// Removes entries at once, because Destroy only takes effect later and Active would otherwise
    /// still list them.
    /// </summary>
    internal static void Clear(Scene scene)
    {
        foreach (ArenaMummyCoffinFall fall in Active.ToArray())
            if (fall && fall.gameObject.scene == scene)
            {
                UnityEngine.Object.Destroy(fall.gameObject);
                Active.Remove(fall);
            }
    }

    /// <summary>
    /// Also empties the captive and coffin registries, so nothing from any scene survives the
    /// reset.
    /// </summary>
    internal static void ClearAll()
    {
        foreach (ArenaMummyCoffinFall fall in Active.ToArray())
            if (fall) UnityEngine.Object.Destroy(fall.gameObject);
        Active.Clear();
        ArenaMummyCaptive.Clear();
        ArenaMummyCoffin.Clear();
    }
}

/// <summary>
/// Harmony postfix run after each StunEffect.Ping.
/// </summary>
[HarmonyPatch(typeof(StunEffect), "Ping")]
internal static class ArenaMummyCoffinNativeStun
{
    private static void Postfix(StunEffect __instance)
    {
        Unit unit = __instance ? __instance.GetComponentInParent<Unit>() : null;
        ArenaMummyCoffin coffin = unit ? unit.GetComponent<ArenaMummyCoffin>() : null;
        // The coffin's stun lasts the delay plus twice the stun time, with negatives clamped to
        // zero. A delay of 0.5 and a time of 1 give 2.5.
        if (coffin) coffin.NativeStun(Mathf.Max(0, __instance.stunDelay) + 2 * Mathf.Max(0, __instance.stunTime));
    }
}

/// <summary>
/// Static cache of coffin assets. Fields are valid only after Ensure has succeeded, and are nulled
/// again by Release.
/// </summary>
internal static class ArenaMummyCoffinAssets
{
    /// <summary>
    /// Every object created through Own; Release destroys them all.
    /// </summary>
    private static readonly List<UnityEngine.Object> owned = new();
    /// <summary>
    /// Smoke materials keyed by "masked" or "plain".
    /// </summary>
    private static readonly Dictionary<string, Material> smoke = new();
    internal static Definition Data { get; private set; }
    internal static Mesh[] Meshes;
    internal static Mesh PlacementMesh { get; private set; }
    internal static Material[] Materials;
    internal static int[] MeshMaterials;
    internal static Sprite Icon { get; private set; }
    internal static string Revision { get; private set; }
    internal static Material Tentacle { get; private set; }
    internal static Texture2D Puff { get; private set; }
    /// <summary>
    /// Model-space points read from the definition; the footprint Min and Max also shape
    /// PlacementMesh.
    /// </summary>
    internal static Vector3 Min, Max, Hinge, Captive, Mouth, FallPivot;
    internal static Vector3[] TentacleBases;

    internal static string DirectoryPath => Path.Combine(Path.GetDirectoryName(typeof(MelneRen).Assembly.Location), "Assets", "Buildings", "MummyCoffin");
    private static T Own<T>(T value) where T : UnityEngine.Object { owned.Add(value); return value; }
    private static Vector3 V(float[] a) { if (a == null || a.Length != 3) throw new InvalidDataException("Invalid Mummy Coffin vector."); return new(a[0], a[1], a[2]); }
    private static bool Finite(float x) => !float.IsNaN(x) && !float.IsInfinity(x);
    /// <summary>
    /// Rejects names that contain any directory part, then requires the file's hash to match the
    /// listed value, ignoring letter case.
    /// </summary>
    private static byte[] Checked(string name, string hash)
    {
        if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name) throw new InvalidDataException("Invalid Mummy Coffin asset filename.");
        byte[] value = File.ReadAllBytes(Path.Combine(DirectoryPath, name));
        if (!string.Equals(ArenaPreviewDisk.Hash(value), hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Mummy Coffin asset hash mismatch: " + name);
        return value;
    }

    /// <summary>
    /// Data is assigned last, so a partly failed load leaves it null and the next call retries. The
    /// catch destroys whatever was already created, then rethrows.
    /// </summary>
    internal static void Ensure()
    {
        if (Data != null) return;
        try
        {
            string json = File.ReadAllText(Path.Combine(DirectoryPath, "MummyCoffin.json"));
            Definition d = JsonConvert.DeserializeObject<Definition>(json);
            // Needs schema 1, exactly two nodes, 1–64 meshes each with a node entry, 1–32
            // materials and exactly six tentacle bases.
            if (d == null || d.schema != 1 || d.nodes == null || d.nodes.Length != 2 || d.meshes < 1 || d.meshes > 64 ||
                d.meshNodes == null || d.meshNodes.Length != d.meshes || d.materials == null || d.materials.Length < 1 || d.materials.Length > 32 ||
                d.tentacleBases == null || d.tentacleBases.Length != 6 || d.textures == null) throw new InvalidDataException("Invalid Mummy Coffin definition.");
            Dictionary<string, Texture2D> textures = new();
            // Loads each texture once per Ensure call, so materials that share a file share a
            // texture. Only names listed in the definition are accepted, and each is hash-checked.
            Texture2D Load(string name, bool linear, bool tile)
            {
                if (textures.TryGetValue(name, out Texture2D cached)) return cached;
                if (!d.textures.TryGetValue(name, out string hash)) throw new InvalidDataException("Unlisted Mummy Coffin texture: " + name);
                cached = Own(new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = "Mummy Coffin / " + name, hideFlags = HideFlags.HideAndDontSave });
                if (!ImageConversion.LoadImage(cached, Checked(name, hash))) throw new InvalidDataException("Invalid Mummy Coffin texture: " + name);
                cached.wrapMode = tile ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
                cached.anisoLevel = 4;
                // Textures 1024 pixels wide or more are compressed. Apply with true then drops the
                // CPU copy, so the texture is no longer readable.
                if (cached.width >= 1024) cached.Compress(true);
                cached.Apply(false, true);
                textures.Add(name, cached);
                return cached;
            }
            U.Shader standard = U.Shader.Find("Standard");
            if (!standard) throw new InvalidOperationException("The native Standard shader is unavailable.");
            Materials = new Material[d.materials.Length];
            for (int i = 0; i < Materials.Length; i++)
            {
                Surface surface = d.materials[i];
                // Falls back to white unless exactly three colour components are given.
                Color color = surface.color != null && surface.color.Length == 3 ? new(surface.color[0], surface.color[1], surface.color[2]) : Color.white;
                Material material = Own(new Material(standard) { name = "Mummy Coffin / " + surface.name, color = color, enableInstancing = true, hideFlags = HideFlags.HideAndDontSave });
                if (!string.IsNullOrEmpty(surface.texture)) material.mainTexture = Load(surface.texture, false, surface.tile);
                material.SetFloat("_Metallic", Mathf.Clamp01(surface.metallic));
                // The Standard shader takes smoothness, so roughness is inverted: roughness 0.3
                // becomes glossiness 0.7.
                material.SetFloat("_Glossiness", 1f - Mathf.Clamp01(surface.roughness));
                if (!string.IsNullOrEmpty(surface.metallicGloss))
                {
                    material.SetTexture("_MetallicGlossMap", Load(surface.metallicGloss, true, false));
                    material.SetFloat("_GlossMapScale", 1f);
                    material.EnableKeyword("_METALLICGLOSSMAP");
                }
                Materials[i] = material;
            }
            Meshes = new Mesh[d.meshes]; MeshMaterials = new int[d.meshes];
            byte[] geometry = Checked(d.geometry, d.geometrySHA256);
            using (MemoryStream stream = new(geometry))
            using (BinaryReader reader = new(stream))
            {
                // Every geometry float must be finite and within ±100, or the whole load fails.
                float Number() { float x = reader.ReadSingle(); if (!Finite(x) || Math.Abs(x) > 100) throw new InvalidDataException("Invalid Mummy Coffin geometry value."); return x; }
                // The header must carry the expected marker, version 1 and the same mesh count as
                // the definition.
                if (reader.ReadUInt32() != 0x314D4D47 || reader.ReadInt32() != 1 || reader.ReadInt32() != d.meshes) throw new InvalidDataException("Invalid Mummy Coffin geometry header.");
                for (int m = 0; m < d.meshes; m++)
                {
                    string name = reader.ReadString(); int mat = reader.ReadInt32(), vertices = reader.ReadInt32(), indices = reader.ReadInt32();
                    // Each mesh needs a valid material index, 3–300000 vertices, 3–900000 indices
                    // in a multiple of three, and a node of 0 (coffin) or 1 (lid).
                    if (name.Length > 1024 || mat < 0 || mat >= Materials.Length || vertices < 3 || vertices > 300000 || indices < 3 || indices > 900000 || indices % 3 != 0 || d.meshNodes[m] < 0 || d.meshNodes[m] > 1) throw new InvalidDataException("Invalid Mummy Coffin mesh dimensions.");
                    Vector3[] positions = new Vector3[vertices]; Vector3[] normals = new Vector3[vertices]; Vector2[] uv = new Vector2[vertices]; int[] triangles = new int[indices];
                    // Each vertex holds eight floats: position, normal, then UV. All triangle
                    // indices follow after the vertices.
                    for (int v = 0; v < vertices; v++) { positions[v] = new(Number(), Number(), Number()); normals[v] = new(Number(), Number(), Number()); uv[v] = new(Number(), Number()); }
                    for (int t = 0; t < indices; t++) { int i = reader.ReadInt32(); if (i < 0 || i >= vertices) throw new InvalidDataException("Invalid Mummy Coffin triangle."); triangles[t] = i; }
                    // 16-bit indices reach only 65535, so larger meshes switch to 32-bit.
                    Mesh mesh = Own(new Mesh { name = "Mummy Coffin / " + name, indexFormat = vertices > 65535 ? U.Rendering.IndexFormat.UInt32 : U.Rendering.IndexFormat.UInt16, hideFlags = HideFlags.HideAndDontSave });
                    mesh.vertices = positions; mesh.normals = normals; mesh.uv = uv; mesh.triangles = triangles; mesh.RecalculateBounds();
                    Meshes[m] = mesh; MeshMaterials[m] = mat;
                }
                // Any unread bytes count as a corrupt file.
                if (stream.Position != stream.Length) throw new InvalidDataException("Trailing Mummy Coffin geometry.");
            }
            Texture2D card = Own(new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Mummy Coffin card", hideFlags = HideFlags.HideAndDontSave });
            // The final true marks the icon texture non-readable once it is uploaded.
            if (!ImageConversion.LoadImage(card, Checked(d.icon, d.iconSHA256), true)) throw new InvalidDataException("Invalid Mummy Coffin card icon.");
            Icon = Own(Sprite.Create(card, new(0, 0, card.width, card.height), new(.5f, .5f)));
            Min = V(d.footprintMin); Max = V(d.footprintMax); Hinge = V(d.hinge); Captive = V(d.captive); Mouth = V(d.mouth); FallPivot = V(d.fallPivot);
            TentacleBases = new Vector3[6];
            for (int i = 0; i < 6; i++) TentacleBases[i] = V(d.tentacleBases[i]);
            Vector3[] box = new Vector3[8];
            // Bits 0, 1 and 2 of i choose max or min for x, y and z. For example, i = 5 gives
            // (Max.x, Min.y, Max.z).
            for (int i = 0; i < 8; i++) box[i] = new((i & 1) == 0 ? Min.x : Max.x, (i & 2) == 0 ? Min.y : Max.y, (i & 4) == 0 ? Min.z : Max.z);
            PlacementMesh = Own(new Mesh { name = "Mummy Coffin placement bounds" });
            PlacementMesh.vertices = box;
            // Twelve triangles, two for each face of the footprint box.
            PlacementMesh.triangles = new[]{0,2,3,0,3,1, 4,5,7,4,7,6, 0,1,5,0,5,4, 2,6,7,2,7,3, 0,4,6,0,6,2, 1,3,7,1,7,5};
            PlacementMesh.RecalculateBounds();
            Tentacle = Own(new Material(standard) { name = "Mummy Coffin / Tentacles", color = new(.004f, .003f, .006f), hideFlags = HideFlags.HideAndDontSave });
            Tentacle.SetFloat("_Metallic", 0); Tentacle.SetFloat("_Glossiness", .12f);
            Puff = Own(MakePuff());
            Data = d;
            // Revision hashes the raw JSON text, so any edit to the definition changes it.
            Revision = ArenaPreviewDisk.Hash(System.Text.Encoding.UTF8.GetBytes(json));
        }
        catch { Release(); throw; }
    }

    /// <summary>
    /// Builds a 128×128 white puff whose alpha is a soft radial falloff broken up by seeded value
    /// noise. Seed 17 makes it identical on every run.
    /// </summary>
    private static Texture2D MakePuff()
    {
        Texture2D tex = new(128, 128, TextureFormat.RGBA32, true) { name = "Mummy Coffin smoke puff", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
        Color32[] pixels = new Color32[128 * 128];
        System.Random random = new(17);
        float[] noise = new float[16 * 16];
        float Noise(float x, float y)
        {
            // Scales the input onto a 16×16 lattice; the & 15 wrapping makes the noise tile.
            x *= 15; y *= 15;
            int ix = (int)x, iy = (int)y; float fx = x - ix, fy = y - iy;
            // Smoothstep weights remove visible creases between lattice cells.
            fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
            float a = noise[(iy & 15) * 16 + (ix & 15)], b = noise[(iy & 15) * 16 + ((ix + 1) & 15)], c = noise[((iy + 1) & 15) * 16 + (ix & 15)], d = noise[((iy + 1) & 15) * 16 + ((ix + 1) & 15)];
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }
        for (int i = 0; i < noise.Length; i++) noise[i] = (float)random.NextDouble();
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                float nx = (x + .5f) / 128 * 2 - 1, ny = (y + .5f) / 128 * 2 - 1;
                // Radius runs from 0 at the centre to 1 at the edge midpoints; corners exceed 1
                // and so get zero alpha.
                float radius = Mathf.Sqrt(nx * nx + ny * ny), soft = Mathf.Clamp01(1 - radius); soft = soft * soft * (3 - 2 * soft);
                // A base near 0.55–1.0 plus a coarser layer worth ±0.1 keeps the puff mostly solid
                // with uneven edges.
                float detail = .55f + .45f * Noise((nx + 1) * .5f, (ny + 1) * .5f) + .2f * (Noise((nx + 1) * .25f + .37f, (ny + 1) * .25f + .11f) - .5f);
                pixels[y * 128 + x] = new Color32(255, 255, 255, (byte)(255 * Mathf.Clamp01(soft * Mathf.Clamp01(detail))));
            }
        tex.SetPixels32(pixels); tex.Apply(true, true); return tex;
    }

    /// <summary>
    /// Returns one cached material per mode. The liveness check rebuilds the material if the cached
    /// one was destroyed.
    /// </summary>
    internal static Material Smoke(bool masked)
    {
        string key = masked ? "masked" : "plain";
        if (smoke.TryGetValue(key, out Material value) && value) return value;
        Material source = new(U.Shader.Find("UI/Default")) { mainTexture = Puff, color = U.Color.white, hideFlags = HideFlags.HideAndDontSave };
        Material material = Own(ArenaSpellRendering.Create(source, 4998));
        UnityEngine.Object.Destroy(source);
        // The plain variant forces its stencil test to always pass, so it draws regardless of any
        // UI mask.
        if (!masked) material.SetInt("_StencilComp", (int)U.Rendering.CompareFunction.Always);
        material.name = "Mummy Coffin black light (" + key + ")";
        smoke[key] = material;
        return material;
    }

    /// <summary>
    /// Builds the hierarchy that Begin relies on: a root with Coffin and Tentacles, and Lid under
    /// Coffin. Lid sits at the hinge so its rotation pivots there.
    /// </summary>
    internal static GameObject Model(Transform parent)
    {
        Ensure();
        GameObject root = new("Mummy Coffin"); root.transform.SetParent(parent, false);
        Transform coffin = new GameObject("Coffin").transform; coffin.SetParent(root.transform, false);
        Transform lid = new GameObject("Lid").transform; lid.SetParent(coffin, false); lid.localPosition = Hinge;
        for (int m = 0; m < Meshes.Length; m++)
        {
            // Meshes whose node is 1 move with the lid; all others stay with the coffin.
            GameObject child = new(Meshes[m].name); child.transform.SetParent(Data.meshNodes[m] == 1 ? lid : coffin, false);
            child.AddComponent<MeshFilter>().sharedMesh = Meshes[m];
            var renderer = child.AddComponent<MeshRenderer>(); renderer.sharedMaterial = Materials[MeshMaterials[m]]; renderer.shadowCastingMode = U.Rendering.ShadowCastingMode.On; renderer.receiveShadows = true;
        }
        GameObject tentacleRoot = new("Tentacles"); tentacleRoot.transform.SetParent(root.transform, false);
        // Each model gets its own tentacle mesh. It is marked dynamic, and its renderer starts
        // disabled.
        Mesh tentacleMesh = new() { name = "Mummy Coffin tentacles", hideFlags = HideFlags.HideAndDontSave };
        tentacleMesh.MarkDynamic();
        tentacleRoot.AddComponent<MeshFilter>().sharedMesh = tentacleMesh;
        var tentacleRenderer = tentacleRoot.AddComponent<MeshRenderer>(); tentacleRenderer.sharedMaterial = Tentacle; tentacleRenderer.shadowCastingMode = U.Rendering.ShadowCastingMode.On; tentacleRenderer.enabled = false;
        root.AddComponent<ArenaMummyCoffinVisual>();
        return root;
    }

    /// <summary>
    /// Destroys every owned object and resets the cached fields so Ensure can load again.
    /// </summary>
    internal static void Release()
    {
        foreach (UnityEngine.Object o in owned) if (o) UnityEngine.Object.Destroy(o);
        owned.Clear(); smoke.Clear();
        Data = null; Meshes = null; Materials = null; MeshMaterials = null; Icon = null; PlacementMesh = null; Revision = null; Tentacle = null; Puff = null; TentacleBases = null;
    }

    /// <summary>
    /// Shape of the JSON definition; Ensure validates it before any of its fields are used.
    /// </summary>
    internal sealed class Definition
    {
        public int schema, meshes;
        public string geometry, geometrySHA256, icon, iconSHA256;
        public string[] nodes;
        public int[] meshNodes;
        public Surface[] materials;
        public Dictionary<string, string> textures;
        public float[] boundsMin, boundsMax, footprintMin, footprintMax, hinge, captive, mouth, fallPivot;
        public float[][] tentacleBases;
    }
    internal sealed class Surface { public string name, texture, metallicGloss; public bool tile; public float[] color; public float roughness, metallic; }
}

internal static class ArenaMummyCoffinContent
{
    private static bool preparing, ready;
    internal static void Ensure(ContentDatabase database) { }
}
