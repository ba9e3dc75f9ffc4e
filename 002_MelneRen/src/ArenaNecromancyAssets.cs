/*
 * Loads a shrine building's art from files listed in a manifest beside the mod assembly, checks
 * each file's size and hash, and keeps meshes, materials, textures, the hand pivot and the attack
 * motion in static fields. Ensure does the loading once, and Data is set only at the end, so a
 * null Data means nothing usable is loaded. Any failure calls Release, which destroys every Unity
 * object created so far. After loading, Model builds scene objects from the shared assets, and the
 * per-frame callers SampleAttack, UpdateFlow and UpdateBeam read the cached arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

// Loads the frozen generated Reawakened shrine and its deterministic animation data.
internal static class ArenaNecromancyAssets
{
    /// <summary>
    /// Assigned last in Ensure, so a non-null value means every other static below is filled in;
    /// Release sets it back to null.
    /// </summary>
    internal static Definition Data;
    internal static Part[] Body, Effects;
    internal static Material[] BodyMaterials, EffectMaterials;
    static Material[] depthEffects;
    internal static Material Idle, Transition, Glow, Reveal, depthGlow;
    internal static Sprite Icon;
    internal static Mesh PlacementMesh, GlowQuad;
    internal static string Revision;
    /// <summary>
    /// Min and Max bound the body plus the orb's reach, with Min.y forced to zero; Rest and Active
    /// are the orb centres after axis conversion.
    /// </summary>
    internal static Vector3 Min, Max, Rest, Active;
    internal static Tracking Hand;
    internal static Vector3 HandPivot;
    internal static float HandForwardYaw;
    /// <summary>
    /// The order matters: index i here is Deltas[i] on beam parts, and UpdateBeam weights those
    /// deltas by cos1, sin1, cos2 and sin2 in this same order.
    /// </summary>
    internal static readonly string[] ShapeNames = {
        "Continuous flow | cosine", "Continuous flow | sine",
        "Life drain | radial cosine", "Life drain | radial sine"};
    /// <summary>
    /// Maps a bare file name to its expected byte count and hash; Bytes refuses any name that is
    /// not listed here.
    /// </summary>
    static Dictionary<string, FileInfo> manifest;
    /// <summary>
    /// Attack clip poses, stored frame-major with five nodes per frame, so node n of frame k is at
    /// k * 5 + n.
    /// </summary>
    static Pose[] attack;
    static Texture2D flowTexture;
    /// <summary>
    /// atlas holds the full readable flow atlas pixels; flowPixels is the reused buffer for one
    /// blended 252 by 124 frame.
    /// </summary>
    static Color32[] atlas, flowPixels;
    /// <summary>
    /// Every Unity object created here is added through Own so that Release can destroy them all,
    /// including after a partial load.
    /// </summary>
    static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
    /// <summary>
    /// linear maps an sRGB byte to linear intensity, and gamma maps a linear value quantised to
    /// 4096 steps back to an sRGB byte, so flow frames blend in linear space.
    /// </summary>
    static readonly float[] linear = new float[256];
    static readonly byte[] gamma = new byte[4096];
    /// <summary>
    /// Cache key for UpdateFlow; the values set here and by Release make the next call always
    /// rebuild the texture.
    /// </summary>
    static int flowFrame = -1;
    static double flowSeconds = double.NaN;

    /// <summary>
    /// Resolved from the folder of the assembly that holds MelneRen, so the assets must sit in
    /// Assets/Buildings/NecromancyShrine next to it.
    /// </summary>
    internal static string DirectoryPath
    {
        get
        {
            string modpack = Path.GetDirectoryName(typeof(MelneRen).Assembly.Location);
            return Path.Combine(modpack, "Assets", "Buildings", "NecromancyShrine");
        }
    }
    static T Own<T>(T value) where T : UnityEngine.Object
    { owned.Add(value); return value; }
    /// <summary>
    /// Turns a source (x, y, z) triple into Unity's (x, z, -y): the source's up axis becomes
    /// Unity's y, and its y axis is negated into z. For example, (0, -1, 0) becomes (0, 0, 1).
    /// </summary>
    internal static Vector3 Convert(float[] value)
    { return new Vector3(value[0], value[2], -value[1]); }
    static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    /// <summary>
    /// Only a bare file name listed in the manifest with a declared size from 1 to 16,000,000 bytes
    /// is read. The bytes read must match that size and that hash, where the hash is compared
    /// ignoring case. Any mismatch throws, which makes Ensure roll back.
    /// </summary>
    static byte[] Bytes(string name)
    {
        FileInfo info;
        if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name ||
            !manifest.TryGetValue(name, out info) ||
            info.bytes < 1 || info.bytes > 16000000)
            throw new InvalidDataException("Invalid Necromancy Shrine asset name.");
        byte[] data = File.ReadAllBytes(Path.Combine(DirectoryPath, name));
        if (data.Length != info.bytes || !string.Equals(
            ArenaPreviewDisk.Hash(data), info.sha256,
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "Necromancy Shrine asset hash mismatch: " + name);
        return data;
    }
    static T Json<T>(string name)
    { return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(Bytes(name))); }
    /// <summary>
    /// Textures are clamped and bilinear by default. Passing readable keeps the CPU copy so
    /// GetPixels32 works later; otherwise LoadImage frees it. data marks the texture as linear
    /// (non-sRGB), which the normal map uses. Images wider or taller than 4096 are rejected.
    /// </summary>
    static Texture2D Texture(string name, bool data = false, bool readable = false)
    {
        Texture2D source = Own(new Texture2D(2, 2, TextureFormat.RGBA32, false, data)
        { name = "Necromancy / " + name, hideFlags = HideFlags.HideAndDontSave });
        source.wrapMode = TextureWrapMode.Clamp; source.filterMode = FilterMode.Bilinear;
        if (!source.LoadImage(Bytes(name), !readable) || source.width > 4096 || source.height > 4096)
            throw new InvalidDataException("Invalid shrine texture: " + name);
        return source;
    }
    /// <summary>
    /// Binary layout: a magic word, version 1 and the mesh count, then for each mesh a
    /// length-prefixed name, a material index, a vertex count and an index count. Eight floats
    /// follow per vertex (position, normal, UV), then the triangle indices. Every float must be
    /// finite with magnitude up to 100, and every index must fall inside its own mesh's vertices.
    /// The stream must end exactly after the last mesh.
    /// </summary>
    static Part[] GeometryFile(string filename, int expected, int materialCount)
    {
        Part[] result = new Part[expected];
        using (MemoryStream stream = new MemoryStream(Bytes(filename)))
        using (BinaryReader r = new BinaryReader(stream))
        {
            float Number()
            {
                float v = r.ReadSingle();
                if (!Finite(v) || Math.Abs(v) > 100f) throw new InvalidDataException("Invalid shrine vertex.");
                return v;
            }
            if (r.ReadUInt32() != 0x314D4D47u || r.ReadInt32() != 1 || r.ReadInt32() != expected)
                throw new InvalidDataException("Invalid shrine geometry header.");
            for (int m = 0; m < expected; m++)
            {
                string name = r.ReadString();
                int material = r.ReadInt32(), vertices = r.ReadInt32(), indices = r.ReadInt32();
                // Index counts must be whole triangles, and the material index must address the
                // caller's material array, so later lookups such as BodyMaterials[p.Material] stay
                // in range.
                if (name.Length > 1024 || material < 0 || material >= materialCount ||
                    vertices < 3 || vertices > 100000 || indices < 3 ||
                    indices > 300000 || indices % 3 != 0)
                    throw new InvalidDataException("Invalid shrine mesh dimensions.");
                Part part = new Part { Name = name, Material = material,
                    Vertices = new Vector3[vertices], Normals = new Vector3[vertices],
                    UV = new Vector2[vertices], Indices = new int[indices] };
                for (int v = 0; v < vertices; v++)
                {
                    part.Vertices[v] = new Vector3(Number(), Number(), Number());
                    part.Normals[v] = new Vector3(Number(), Number(), Number());
                    part.UV[v] = new Vector2(Number(), Number());
                }
                for (int i = 0; i < indices; i++)
                {
                    int index = r.ReadInt32();
                    if (index < 0 || index >= vertices) throw new InvalidDataException("Invalid shrine triangle.");
                    part.Indices[i] = index;
                }
                part.Mesh = Mesh(part);
                result[m] = part;
            }
            if (stream.Position != stream.Length) throw new InvalidDataException("Trailing shrine geometry.");
        }
        return result;
    }
    static Mesh Mesh(Part p)
    {
        // 32-bit indices are used only above 65535 vertices, because 16-bit indices cannot address
        // more than that.
        Mesh m = Own(new Mesh { name = "Necromancy / " + p.Name,
            indexFormat = p.Vertices.Length > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16,
            hideFlags = HideFlags.HideAndDontSave });
        m.vertices = p.Vertices; m.normals = p.Normals; m.uv = p.UV; m.triangles = p.Indices;
        m.RecalculateBounds();
        return m;
    }
    /// <summary>
    /// The Standard shader takes smoothness rather than roughness, so roughness 0.9 becomes a
    /// _Glossiness of 0.1. Both inputs are clamped to 0..1 first.
    /// </summary>
    static Material Lit(Shader shader, string name, Texture texture, float roughness, float metallic)
    {
        Material m = Own(new Material(shader) { name = "Necromancy / " + name,
            mainTexture = texture, color = Color.white, enableInstancing = true,
            hideFlags = HideFlags.HideAndDontSave });
        m.SetFloat("_Glossiness", 1 - Mathf.Clamp01(roughness));
        m.SetFloat("_Metallic", Mathf.Clamp01(metallic));
        return m;
    }
    /// <summary>
    /// The UI/Default material is only a template. ArenaSpellRendering.Create makes the kept
    /// material at the given render queue, and the template is destroyed even if Create throws.
    /// </summary>
    static Material Overlay(string name, Texture texture, int queue)
    {
        Material source = new Material(Shader.Find("UI/Default"))
        { name = name, mainTexture = texture, color = Color.white };
        try { return Own(ArenaSpellRendering.Create(source, queue)); }
        finally { UnityEngine.Object.Destroy(source); }
    }

    internal static void Ensure()
    {
        // Repeat calls after a successful load return at once; Data is assigned only at the very
        // end.
        if (Data != null) return;
        try
        {
            // The manifest must be read before any other file, because Bytes looks every name up
            // in it.
            manifest = JsonConvert.DeserializeObject<Dictionary<string, FileInfo>>(
                File.ReadAllText(Path.Combine(DirectoryPath, "file_manifest.json")));
            if (manifest == null || manifest.Count > 64)
                throw new InvalidDataException("Invalid shrine manifest.");
            Definition data = Json<Definition>("NecromancyShrine_Animation.json");
            Structure body = Json<Structure>("Structure.json");
            // The node list must match exactly, because later code uses node numbers 1 to 4 as
            // positions in it: 1 is the orb and 3 is the beam. The mesh and material counts
            // checked here are the sizes the later loops index into.
            if (data == null || data.schema != 1 || data.nodes == null ||
                !data.nodes.SequenceEqual(new[] { "Structure", "Orb", "Aura", "Beam", "LifeUptake" }) ||
                data.materials?.Length != 8 || data.mesh?.meshCount != 16 ||
                body == null || body.meshCount != 10 || body.materials?.Length != 10 ||
                data.orb == null || data.orb.restCenterBlender?.Length != 3 ||
                data.orb.activeCenterBlender?.Length != 3 || data.clips == null ||
                !data.clips.ContainsKey("Attack"))
                throw new InvalidDataException("Invalid shrine definition.");
            // Body geometry is loaded before the hand data, because the hand check below needs
            // exactly one body part whose name equals handMesh.
            Body = GeometryFile(body.file, body.meshCount, body.materials.Length);
            Hand = Json<Tracking>("NecromancyShrine_Tracking.json");
            if (Hand?.schema != 1 || Hand.pivotBlender?.Length != 3 ||
                Hand.neutralForwardBlender?.Length != 3 ||
                Hand.pivotBlender.Any(v => !Finite(v) || Math.Abs(v) > 100f) ||
                Hand.neutralForwardBlender.Any(v => !Finite(v) || Math.Abs(v) > 1.001f) ||
                Body.Count(p => p.Name == Hand.handMesh) != 1)
                throw new InvalidDataException("Invalid shrine hand pivot.");
            HandPivot = Convert(Hand.pivotBlender);
            Vector3 forward = Convert(Hand.neutralForwardBlender);
            // The converted facing must lie almost flat, with a horizontal length squared of at
            // least .99. The yaw then comes from atan2(x, z), so forward (1, 0, 0) gives 90
            // degrees and (0, 0, 1) gives 0.
            if (forward.x * forward.x + forward.z * forward.z < .99f)
                throw new InvalidDataException("Invalid shrine palm facing.");
            HandForwardYaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            Part[] geometry = GeometryFile(data.mesh.file, data.mesh.meshCount, data.materials.Length);
            // Each instance record tags one effect mesh with its node, which must be 1 to 4;
            // structure node 0 is not allowed here.
            if (data.instances?.Length != geometry.Length)
                throw new InvalidDataException("Invalid shrine effect instances.");
            foreach (Instance record in data.instances)
                if (record.mesh < 0 || record.mesh >= geometry.Length || record.node < 1 ||
                    record.node > 4) throw new InvalidDataException("Invalid shrine effect instance.");
                else geometry[record.mesh].Node = record.node;
            Shapes shapes = Json<Shapes>("NecromancyShrine_BeamShapes.json");
            // Only beam parts (node 3) get morph deltas. Each of the four shapes is a flat array
            // of three floats per vertex, so a 100-vertex beam needs 300 values per shape.
            foreach (Part p in geometry)
                if (p.Node == 3)
                {
                    Dictionary<string, float[]> shapeSource;
                    if (!shapes.shapes.TryGetValue(p.Name, out shapeSource))
                        throw new InvalidDataException("Missing shrine beam shapes.");
                    p.Deltas = new Vector3[4][];
                    for (int i = 0; i < 4; i++)
                    {
                        float[] raw;
                        if (!shapeSource.TryGetValue(ShapeNames[i], out raw) ||
                            raw.Length != p.Vertices.Length * 3)
                            throw new InvalidDataException("Invalid shrine beam shape length.");
                        p.Deltas[i] = new Vector3[p.Vertices.Length];
                        for (int v = 0; v < p.Deltas[i].Length; v++)
                        {
                            if (!Finite(raw[v * 3]) || !Finite(raw[v * 3 + 1]) ||
                                !Finite(raw[v * 3 + 2]))
                                throw new InvalidDataException("Invalid shrine shape value.");
                            p.Deltas[i][v] = new Vector3(raw[v * 3], raw[v * 3 + 1], raw[v * 3 + 2]);
                        }
                    }
                }
            // Merging happens after nodes and deltas are assigned, because the grouping and the
            // delta concatenation both read them.
            Effects = Merge(geometry);
            Shader standard = Shader.Find("Standard");
            if (!standard || !Shader.Find("UI/Default"))
                throw new InvalidOperationException("Native shrine shaders unavailable.");
            Texture2D structure = Texture("Structure_Albedo.png");
            BodyMaterials = new Material[body.materials.Length];
            for (int i = 0; i < BodyMaterials.Length; i++)
            {
                Surface s = body.materials[i];
                Material m = Lit(standard, s.name, structure, s.roughness, s.metallic);
                if (s.emissionStrength > 0)
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetTexture("_EmissionMap", structure);
                    m.SetColor("_EmissionColor", Color.white * s.emissionStrength);
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                }
                BodyMaterials[i] = m;
            }
            // The orb textures repeat horizontally so UVs can wrap around the sphere; vertically
            // they stay clamped.
            Texture2D idle = Texture("OrbIdle_Albedo.png");
            idle.wrapModeU = TextureWrapMode.Repeat;
            Texture2D normal = Texture("OrbIdle_Normal.png", true);
            normal.wrapModeU = TextureWrapMode.Repeat;
            Idle = Lit(standard, "aged resting gray orb", idle, .9f, 0);
            Idle.SetTexture("_BumpMap", normal);
            Idle.EnableKeyword("_NORMALMAP");
            // A copy of the idle material switched to the Standard shader's alpha-blend mode:
            // transparent queue, src-alpha blending, no depth writes and the blend keyword. The
            // copy keeps the idle textures.
            Transition = Own(new Material(Idle) { name = "Necromancy / gray-to-green transition",
                renderQueue = (int)RenderQueue.Transparent });
            Transition.SetFloat("_Mode", 2); Transition.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            Transition.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha); Transition.SetInt("_ZWrite", 0);
            Transition.SetOverrideTag("RenderType", "Transparent"); Transition.EnableKeyword("_ALPHABLEND_ON");
            Texture2D shell = Texture("OrbShell_Albedo.png");
            shell.wrapModeU = TextureWrapMode.Repeat;
            Texture2D source = Texture("OrbEnergy_FlowAtlas.png", false, true);
            // The atlas is an 8 by 8 grid of 256 by 128 cells, which gives the 64 frames
            // UpdateFlow blends between. After its pixels are copied, the source texture is
            // destroyed.
            if (source.width != 2048 || source.height != 1024)
                throw new InvalidDataException("Invalid shrine flow atlas.");
            atlas = source.GetPixels32(); UnityEngine.Object.Destroy(source);
            flowPixels = new Color32[252 * 124];
            // Texture that UpdateFlow rewrites; it is shared by effect material 1, so every shrine
            // shows the same flow frame.
            Texture2D flow = Own(new Texture2D(252, 124, TextureFormat.RGBA32, false)
            { name = "Necromancy shared interpolated energy" });
            flow.wrapModeU = TextureWrapMode.Repeat; flow.wrapModeV = TextureWrapMode.Clamp;
            flow.filterMode = FilterMode.Bilinear; flow.hideFlags = HideFlags.HideAndDontSave;
            flowTexture = flow;
            // Precomputed so the per-pixel blend in UpdateFlow needs only array lookups instead of
            // colour-space conversions.
            for (int i = 0; i < 256; i++)
                linear[i] = new Color(i / 255f, 0, 0).linear.r;
            for (int i = 0; i < gamma.Length; i++)
                gamma[i] = (byte)Mathf.RoundToInt(new Color((float)i / (gamma.Length - 1), 0, 0).gamma.r * 255f);
            Texture2D beam = Texture("BeamFlow.png"); beam.wrapModeU = TextureWrapMode.Repeat;
            EffectMaterials = new Material[data.materials.Length];
            // Texture choice by material slot: 0 is the orb shell, 1 is the animated flow, 4 is
            // the beam, and the rest are plain white. Slots 0 and 1 draw at queue 4998, later
            // slots at 4999, and the glow at 5000 on top.
            for (int i = 0; i < EffectMaterials.Length; i++)
                EffectMaterials[i] = Overlay(data.materials[i].name,
                    i == 4 ? beam : (i == 1 ? flow : (i == 0 ? shell : Texture2D.whiteTexture)),
                    4998 + (i >= 2 ? 1 : 0));
            Texture2D roundGlow = Texture("CoreGlow.png", false, true);
            // Keep its exact alpha field while making the glow texture pure white.
            Color32[] pixels = roundGlow.GetPixels32();
            // The glow texture must be readable here, which is why CoreGlow.png is loaded with
            // readable set. Apply with true then frees the CPU copy of the new texture.
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(255, 255, 255, pixels[i].a);
            Texture2D glowLight = Own(new Texture2D(roundGlow.width, roundGlow.height,
                TextureFormat.RGBA32, false) { name = "Necromancy soft light field" });
            glowLight.wrapMode = TextureWrapMode.Clamp; glowLight.hideFlags = HideFlags.HideAndDontSave;
            Texture2D glow = glowLight;
            glow.SetPixels32(pixels); glow.Apply(false, true);
            UnityEngine.Object.Destroy(roundGlow);
            Glow = Overlay("soft core light", glow, 5000);
            // Each effect material and the glow get an unmasked twin; EffectMaterial and
            // GlowMaterial choose between the pair.
            depthEffects = new Material[EffectMaterials.Length];
            for (int i = 0; i < depthEffects.Length; i++)
                depthEffects[i] = Depth(EffectMaterials[i]);
            depthGlow = Depth(Glow);
            Material stencil = new Material(Shader.Find("UI/Default"))
            { name = "Necromancy orb stencil reveal" };
            // The template stencil material is destroyed even if UnitMask throws; only the
            // returned material is kept.
            try { Reveal = Own(ArenaSpellRendering.UnitMask(stencil, true, false)); }
            finally { UnityEngine.Object.Destroy(stencil); }
            Reveal.SetInt("unity_GUIZTestMode", (int)CompareFunction.LessEqual);
            // A unit square centred on the origin in the XY plane, split into two triangles, with
            // UVs covering the whole texture.
            GlowQuad = Own(new Mesh { name = "Necromancy soft light quad",
                hideFlags = HideFlags.HideAndDontSave });
            GlowQuad.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0),
                new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
            GlowQuad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            GlowQuad.triangles = new[] { 0, 1, 2, 0, 2, 3 }; GlowQuad.RecalculateBounds();
            Texture2D card = Texture("NecromancyShrine_Card.png");
            // The sprite covers the whole card image and pivots at its centre.
            Icon = Own(Sprite.Create(card, new Rect(0, 0, card.width, card.height),
                new Vector2(.5f, .5f)));
            Rest = Convert(data.orb.restCenterBlender); Active = Convert(data.orb.activeCenterBlender);
            // Min starts at the largest float and Max at its negation, so the first vertex sets
            // both.
            Min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue); Max = -Min;
            foreach (Part part in Body) foreach (Vector3 vertex in part.Vertices)
                    { Min = Vector3.Min(Min, vertex); Max = Vector3.Max(Max, vertex); }
            // The box grows by a cube of the orb radius around the active orb centre, so a raised
            // orb stays inside the placement bounds.
            Min = Vector3.Min(Min, Active - Vector3.one * data.orb.radius);
            Max = Vector3.Max(Max, Active + Vector3.one * data.orb.radius);
            Min.y = 0;
            PlacementMesh = BoundsMesh(Min, Max);
            // Every clip is checked, but only the Attack clip's poses are kept for SampleAttack.
            foreach (KeyValuePair<string, Clip> e in data.clips)
                ReadMotion(e.Value, e.Key == "Attack");
            // Revision joins the animation and tracking file hashes, so it changes when either
            // file changes.
            Data = data; Revision = manifest["NecromancyShrine_Animation.json"].sha256 + manifest["NecromancyShrine_Tracking.json"].sha256;
            // Fills the shared flow texture with the frame for time zero, so it is never blank
            // before the first update.
            UpdateFlow(0);
        }
        catch { Release(); throw; }
    }

    /// <summary>
    /// Copies a masked effect material and changes its depth test and stencil comparison. The copy
    /// is the variant EffectMaterial returns when masked is false.
    /// </summary>
    static Material Depth(Material source)
    {
        Material result = Own(new Material(source) {
            name = source.name + " / native sandbox depth" });
        result.SetInt("unity_GUIZTestMode", (int)CompareFunction.LessEqual);
        result.SetInt("_StencilComp", 8);
        return result;
    }
    internal static Material EffectMaterial(int material, bool masked) { return masked ? EffectMaterials[material] : depthEffects[material]; }
    internal static Material GlowMaterial(bool masked) { return masked ? Glow : depthGlow; }
    /// <summary>
    /// Binary layout: a 24-byte header of six 4-byte values (magic, version 1, frame count, node
    /// count 5, fps 30, clip seconds), then 11 floats per node per frame. A clip of 120 frames must
    /// therefore be exactly 24 + 120 * 5 * 44 = 26424 bytes long.
    /// </summary>
    static Pose[] ReadMotion(Clip clip, bool keep)
    {
        if (clip.frames < 2 || clip.frames > 2000 || clip.fps != 30)
            throw new InvalidDataException("Invalid shrine clip.");
        using (MemoryStream stream = new MemoryStream(Bytes(clip.file)))
        using (BinaryReader r = new BinaryReader(stream))
        {
            float Number()
            {
                float v = r.ReadSingle();
                if (!Finite(v) || Math.Abs(v) > 100f)
                    throw new InvalidDataException("Invalid shrine pose.");
                return v;
            }
            if (r.ReadUInt32() != 0x31414D47u || r.ReadInt32() != 1 || r.ReadInt32() != clip.frames ||
                r.ReadInt32() != 5 || r.ReadSingle() != 30f ||
                Math.Abs(r.ReadSingle() - clip.seconds) > .0001f ||
                stream.Length != 24 + (long)clip.frames * 5 * 44)
                throw new InvalidDataException("Invalid shrine motion header.");
            Pose[] result = keep ? new Pose[clip.frames * 5] : null;
            for (int i = 0; i < clip.frames * 5; i++)
            {
                Pose pose = new Pose { Position = new Vector3(Number(), Number(), Number()),
                    Rotation = new Quaternion(Number(), Number(), Number(), Number()),
                    Scale = new Vector3(Number(), Number(), Number()) };
                // The eleventh float of each record is read only for its validity check and the
                // stream position; its value is dropped.
                Number();
                if (keep) result[i] = pose;
            }
            if (keep) attack = result;
            // Returns null when keep is false; only the Attack clip is stored into the attack
            // field.
            return result;
        }
    }
    internal static Pose SampleAttack(int node, double seconds)
    {
        Clip clip = Data.clips["Attack"];
        // The time wraps into a four-second loop and is then scaled to 30 fps frames. 5.5 seconds
        // gives frame 45.0, and -1 second gives 3 seconds, which is frame 90.
        double frame = ((seconds % 4.0) + 4.0) % 4.0 * 30.0;
        // b is clamped to the last frame, so at the end of the clip both samples are the same
        // frame and the pose holds there.
        int a = (int)frame, b = Math.Min(a + 1, clip.frames - 1); float f = (float)(frame - a);
        Pose x = attack[a * 5 + node], y = attack[b * 5 + node];
        return new Pose { Position = Vector3.Lerp(x.Position, y.Position, f),
            Rotation = Quaternion.Slerp(x.Rotation, y.Rotation, f), Scale = Vector3.Lerp(x.Scale, y.Scale, f) };
    }
    internal static void UpdateFlow(double seconds)
    {
        // The flow loops every four seconds through 64 atlas cells. For example, 1 second gives
        // phase 16. The double modulo keeps the phase in 0..64 for negative times.
        int completed = (int)Math.Floor(seconds * 30); double phase = ((((seconds / 4 % 1) + 1) % 1) * 64);
        if (flowFrame == completed && Math.Abs(seconds - flowSeconds) < .1) return;
        flowFrame = completed; flowSeconds = seconds;
        // Cell 63 blends towards cell 0, which closes the loop without a jump.
        int a = (int)phase, b = (a + 1) % 64; float t = (float)(phase - a);
        // Interpolates in linear light using the lookup tables. With t = .5 it averages the two
        // linear values, rounds to one of 4096 steps, and converts back to an sRGB byte.
        byte Blend(byte x, byte y)
        { return gamma[(int)((linear[x] + (linear[y] - linear[x]) * t) * (gamma.Length - 1) + .5f)]; }
        // Each cell is 256 by 128 pixels, and sampling starts 2 pixels inside it, so a 252 by 124
        // window never reads a neighbouring cell. Phase 9.25 uses cell 9 at column 258, row 130
        // and cell 10 at column 514, row 130, with t = .25.
        int one = a % 8 * 256 + 2, two = b % 8 * 256 + 2;
        int row1 = a / 8 * 128 + 2, row2 = b / 8 * 128 + 2;
        for (int y = 0; y < 124; y++)
            for (int x = 0; x < 252; x++)
            {
                Color32 c = atlas[(row1 + y) * 2048 + one + x];
                Color32 d = atlas[(row2 + y) * 2048 + two + x];
                flowPixels[y * 252 + x] = new Color32(Blend(c.r, d.r), Blend(c.g, d.g), Blend(c.b, d.b), 255);
            }
        flowTexture.SetPixels32(flowPixels); flowTexture.Apply(false, false);
    }
    /// <summary>
    /// Rebuilds the beam at most once per 30 fps frame, based on GeometryFrame. The first call
    /// clones the shared mesh into a per-part dynamic mesh and sizes the work arrays, so the loaded
    /// mesh is never changed.
    /// </summary>
    internal static void UpdateBeam(Part p, double seconds)
    {
        int frame = (int)Math.Floor(seconds * 30);
        if (p.GeometryFrame == frame) return;
        if (p.FlowMesh == null)
        { p.FlowMesh = Own(UnityEngine.Object.Instantiate(p.Mesh)); p.FlowMesh.name = "Necromancy shared flow / " + p.Name;
          p.FlowMesh.MarkDynamic();
          p.FlowVertices = new Vector3[p.Vertices.Length]; p.FlowNormals = new Vector3[p.Vertices.Length];
          p.FlowUV = new Vector2[p.Vertices.Length];
          p.NormalWork.Capacity = p.Vertices.Length;
        }
        // The beam combines two waves: one full turn per four-second cycle and six turns per
        // cycle. With a phase origin of 0, one second gives cycle .25, so cos1 = 0, sin1 = 1, cos2
        // = -1 and sin2 is about 0.
        double cycle = seconds / 4d + Data.orb.atlasPhaseOriginTurns;
        float cos1 = (float)Math.Cos(Math.PI * 2 * cycle), sin1 = (float)Math.Sin(Math.PI * 2 * cycle);
        float cos2 = (float)Math.Cos(Math.PI * 12 * cycle), sin2 = (float)Math.Sin(Math.PI * 12 * cycle);
        // UVs scroll horizontally by half a unit per second and wrap every two units; the beam
        // texture repeats in U, so the wrap is seamless.
        float uvStep = (float)(seconds * .5 % 2);
        for (int i = 0; i < p.Vertices.Length; i++)
        {
            Vector3 x = p.Vertices[i] + p.Deltas[0][i] * cos1 + p.Deltas[1][i] * sin1 +
                p.Deltas[2][i] * cos2 + p.Deltas[3][i] * sin2;
            p.FlowVertices[i] = x;
            Vector2 uv = p.UV[i]; uv.x += uvStep; p.FlowUV[i] = uv;
        }
        p.FlowMesh.vertices = p.FlowVertices;
        // Normals are recomputed from the deformed shape and copied into FlowNormals through the
        // reused list, which avoids allocating a new array every frame.
        p.FlowMesh.RecalculateNormals();
        p.NormalWork.Clear(); p.FlowMesh.GetNormals(p.NormalWork);
        p.NormalWork.CopyTo(p.FlowNormals);
        p.FlowMesh.RecalculateBounds();
        p.GeometryFrame = frame;
    }
    /// <summary>
    /// Combines parts that share a node and material into one mesh. Each part's indices are shifted
    /// by the vertices already added: after a 10-vertex part, the next part's index 0 becomes 10.
    /// Beam deltas are appended in the same order, so they stay aligned with the merged vertices.
    /// The merged part takes the first part's name.
    /// </summary>
    static Part[] Merge(Part[] source)
    {
        List<Part> result = new List<Part>();
        foreach (var group in source.GroupBy(p => p.Node + "/" + p.Material))
        {
            Part first = group.First(); List<Vector3> vertices = new List<Vector3>(),
                normals = new List<Vector3>(); List<Vector2> uvs = new List<Vector2>();
            List<int> indices = new List<int>();
            List<Vector3>[] deltas = Enumerable.Range(0, 4).Select(_ => new List<Vector3>()).ToArray();
            foreach (Part p in group)
            {
                int offset = vertices.Count; vertices.AddRange(p.Vertices);
                normals.AddRange(p.Normals); uvs.AddRange(p.UV);
                indices.AddRange(p.Indices.Select(i => i + offset));
                if (p.Node == 3)
                    for (int i = 0; i < 4; i++) deltas[i].AddRange(p.Deltas[i]);
            }
            Part merged = new Part { Name = first.Name, Node = first.Node, Material = first.Material,
                Vertices = vertices.ToArray(), Normals = normals.ToArray(), UV = uvs.ToArray(),
                Indices = indices.ToArray(),
                Deltas = first.Node == 3
                    ? deltas.Select(a => a.ToArray()).ToArray() : null };
            merged.Mesh = Mesh(merged); result.Add(merged);
        }
        return result.ToArray();
    }
    /// <summary>
    /// Corner i takes max on an axis when its bit is set: bit 0 for x, bit 1 for y, bit 2 for z.
    /// Corner 5 (binary 101) is therefore (max.x, min.y, max.z). The index list draws the six faces
    /// as twelve triangles.
    /// </summary>
    static Mesh BoundsMesh(Vector3 min, Vector3 max)
    {
        Mesh m = Own(new Mesh { name = "Necromancy placement bounds" });
        Vector3[] v = new Vector3[8];
        for (int i = 0; i < 8; i++)
            v[i] = new Vector3((i & 1) == 0 ? min.x : max.x,
                (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
        m.vertices = v; m.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6,
            0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
        m.RecalculateBounds(); return m;
    }
    /// <summary>
    /// Loads on demand, then builds a new hierarchy that shares the loaded meshes and materials.
    /// </summary>
    internal static GameObject Model(Transform parent)
    {
        Ensure();
        GameObject root = new GameObject("Necromancy Shrine visual");
        root.transform.SetParent(parent, false);
        // The palm part is parented under a pivot at HandPivot and shifted back by -HandPivot. At
        // rest it sits exactly where it was modelled, and turning the pivot swings it around
        // HandPivot.
        GameObject hand = new GameObject("Tracking hand");
        hand.transform.SetParent(root.transform, false);
        hand.transform.localPosition = HandPivot;
        foreach (Part p in Body)
        {
            GameObject child = new GameObject(p.Name);
            bool palm = p.Name == Hand.handMesh;
            child.transform.SetParent(palm ? hand.transform : root.transform, false);
            if (palm) child.transform.localPosition = -HandPivot;
            child.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
            child.AddComponent<MeshRenderer>().sharedMaterial = BodyMaterials[p.Material];
        }
        GameObject orb = new GameObject("Dormant orb"); orb.transform.SetParent(root.transform, false);
        orb.transform.localPosition = Rest;
        // The dormant orb uses the merged orb part (node 1) with material 0 and the idle material,
        // placed at the rest centre.
        orb.AddComponent<MeshFilter>().sharedMesh = Effects.First(p => p.Node == 1 && p.Material == 0).Mesh;
        orb.AddComponent<MeshRenderer>().sharedMaterial = Idle;
        orb.GetComponent<MeshFilter>().sharedMesh.RecalculateTangents();
        root.AddComponent<ArenaNecromancyVisual>();
        return root;
    }
    /// <summary>
    /// The truth test skips entries Unity has already destroyed, such as the atlas and glow source
    /// textures. All statics are cleared, and the flow cache is reset so the next UpdateFlow after
    /// a reload redraws.
    /// </summary>
    internal static void Release()
    {
        foreach (UnityEngine.Object o in owned) if (o) UnityEngine.Object.Destroy(o);
        owned.Clear(); Data = null; Hand = null; Effects = null; Body = null; depthEffects = null;
        EffectMaterials = null; BodyMaterials = null; Reveal = null; depthGlow = null;
        Glow = null; Transition = null; Idle = null; Icon = null; GlowQuad = null;
        PlacementMesh = null; flowPixels = null; atlas = null; flowTexture = null; attack = null; manifest = null; Revision = null;
        flowFrame = -1; flowSeconds = double.NaN;
    }
    /// <summary>
    /// The JSON classes below are filled by Newtonsoft.Json through their public fields. Internal
    /// fields such as Surface.Edge are not read from JSON by that library's defaults.
    /// </summary>
    internal sealed class FileInfo { public string sha256; public int bytes; }
    internal sealed class Geometry { public string file, sha256; public int meshCount, triangles; }
    internal sealed class Surface { public string name, albedo; public float roughness, metallic, emissionStrength;
        public float[] baseColorLinear; public float? softOpacity, edgeFacingPower;
        public bool backfaceCulling;
        internal ArenaNecromancyFacing.Edge Edge; }
    internal sealed class Instance { public int mesh, node; public string name; }
    internal sealed class Clip { public string file; public int frames; public float fps, seconds; public bool loop; }
    internal sealed class Orb { public float radius, atlasPhaseOriginTurns;
        public float[] restCenterBlender, activeCenterBlender; }
    internal sealed class Definition { public int schema, artRevision; public string[] nodes;
        public Geometry mesh; public Instance[] instances; public Surface[] materials;
        public Dictionary<string, Clip> clips; public Orb orb; }
    internal sealed class Structure { public string file, sha256; public int meshCount; public Surface[] materials; }
    internal sealed class Tracking { public int schema; public string handMesh; public float[] pivotBlender, neutralForwardBlender; }
    sealed class Shapes { public Dictionary<string, Dictionary<string, float[]>> shapes; }
    /// <summary>
    /// GeometryFrame starts at int.MinValue so the first UpdateBeam call always builds the flow
    /// mesh. The Flow arrays and NormalWork are per-part buffers reused on every frame.
    /// </summary>
    internal sealed class Part { internal string Name; internal int Material, Node; internal Mesh Mesh;
        internal Vector3[] Vertices, Normals; internal Vector2[] UV; internal int[] Indices;
        internal Vector3[][] Deltas; internal Mesh FlowMesh; internal Vector3[] FlowVertices, FlowNormals;
        internal Vector2[] FlowUV;
        internal readonly List<Vector3> NormalWork = new List<Vector3>();
        internal int GeometryFrame = int.MinValue; }
    internal struct Pose { internal Vector3 Position, Scale; internal Quaternion Rotation; }
}
