/*
 * Loads a lightning-ball spell's art from a JSON definition and PNG files, checks every count and
 * sample, and builds shared meshes, materials and an icon for preview and battle code to reuse.
 * Every Unity object it creates is tracked, so Release can destroy the whole set on teardown or
 * after a failed load. ArenaLightningLines turns line segments into a dynamic mesh of crossed
 * quads, and AppendOrb fills it with arcs blended between eight poses. ArenaLightningClock moves
 * one cast through delay, flight, impact and aftermath, using the timing and damage constants in
 * ArenaLightningRules. Ensure must succeed before Animate, AppendOrb or Ghost, because they read
 * Data and Plasma.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DM;
using Landfall.TABS;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

internal static class ArenaLightningAssets {
    /// <summary>
    /// Mirrors the JSON file. Vertex, normal and pose arrays are flat xyz triples and uv is flat
    /// pairs; Point and the uv loop unpack them by index.
    /// </summary>
    internal sealed class Definition {
        public int schema, atlasColumns, atlasRows, atlasFrames;
        public float radius, coreRadius, loopSeconds, plasmaSeconds;
        public bool rooftopCircle;
        public string sourceSHA256, textureSHA256, iconSHA256, atlasSHA256;
        public float[] vertices, normals, uv;
        public int[] indices;
        public Arc[] arcs;
        public Receiver[] receivers;
    }
    /// <summary>
    /// Ensure requires exactly eight poses per arc, and each pose is a polyline of xyz points.
    /// AppendOrb blends between neighbouring poses.
    /// </summary>
    internal sealed class Arc {
        public string name;
        public float width;
        public float[] color;
        public float[][] poses;
    }
    internal sealed class Receiver {
        public string name, part;
        public bool building;
        public float width;
        public float[][] poses;
    }
    internal static Mesh Core, StaticArcs, Circle, Scorch;
    internal static Material Plasma, BattlePlasma, Current, Flying, Flash, Area, Ground;
    internal static Sprite Icon;
    internal static string Revision;
    internal static Definition Data { get; private set; }
    /// <summary>
    /// Each object passed through Own is listed here, so Release can destroy them together,
    /// including any half-built set left when Ensure throws.
    /// </summary>
    private static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
    private static T Own<T>(T o) where T : UnityEngine.Object {
        owned.Add(o);
        return o;
    }
    /// <summary>
    /// Reads the i-th triple, so i = 2 reads v[6], v[7] and v[8]. There is no bounds check; Ensure
    /// first checks that array lengths are multiples of three.
    /// </summary>
    internal static Vector3 Point(float[] v, int i) {
        return new Vector3(v[i * 3], v[i * 3 + 1], v[i * 3 + 2]);
    }
    /// <summary>
    /// The file's hash must match the expected hash before decoding. The texture is registered with
    /// Own before LoadImage, so a failed decode is still destroyed by Release; LoadImage replaces
    /// the 2x2 placeholder size.
    /// </summary>
    private static Texture2D Texture(string name, string expected) {
        byte[] bytes = File.ReadAllBytes(Path.Combine(ArenaWhirlpoolAssets.DirectoryPath, name));
        if (!string.Equals(ArenaPreviewDisk.Hash(bytes), expected,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "Lightning texture revision changed: " + name);
        Texture2D t = Own(new Texture2D(2, 2, TextureFormat.RGBA32, true) {
            name = name, hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Clamp
        });
        if (!t.LoadImage(bytes, true))
            throw new InvalidDataException("Invalid lightning texture.");
        return t;
    }
    /// <summary>
    /// Rejects null arrays, fewer than three or more than max entries, and any value that is not
    /// finite or has magnitude over 10. A four-entry colour passes the minimum of three.
    /// </summary>
    private static void Numbers(float[] a, int max) {
        if (a == null || a.Length < 3 || a.Length > max)
            throw new InvalidDataException("Invalid lightning sample count.");
        foreach (float n in a)
            if (!ArenaSpellPlacementRules.Finite(n) || Mathf.Abs(n) > 10f)
                throw new InvalidDataException("Invalid lightning sample.");
    }
    internal static void Ensure() {
        // A non-null Core means a completed load, because the catch block calls Release and nulls
        // everything after any failure. Unity's bool test also treats a destroyed Core as absent,
        // so the load then runs again.
        if (Core) return;
        try {
            string text = File.ReadAllText(Path.Combine(
                ArenaWhirlpoolAssets.DirectoryPath, "LightningBall.json"));
            Definition d = JsonConvert.DeserializeObject<Definition>(text);
            // The art's radius must match ArenaLightningRules.Radius within 0.001, so the drawn
            // ball matches the damage area.
            if (d == null || d.schema != 1 || d.rooftopCircle ||
                Math.Abs(d.radius - ArenaLightningRules.Radius) > 0.001 ||
                d.coreRadius <= 0f || d.coreRadius > 2f ||
                d.loopSeconds <= 0f || d.loopSeconds > 2f ||
                d.arcs == null || d.arcs.Length > 48)
                throw new InvalidDataException("Invalid approved lightning art.");
            Numbers(d.vertices, 60000); Numbers(d.normals, 60000);
            Numbers(d.uv, 40000);
            // Requires one normal per vertex and two uv floats per vertex. For example, 300 vertex
            // floats give 100 vertices and need 300 normal floats and 200 uv floats.
            if (d.vertices.Length % 3 != 0 || d.normals.Length !=
                    d.vertices.Length || d.uv.Length != d.vertices.Length / 3 * 2 ||
                d.indices == null || d.indices.Length > 100000 || d.indices.Length % 3 != 0)
                throw new InvalidDataException("Invalid lightning core topology.");
            int count = d.vertices.Length / 3;
            Vector3[] vertices = new Vector3[count], normals = new Vector3[count];
            Vector2[] uv = new Vector2[count];
            for (int i = 0; i < count; i++) {
                vertices[i] = Point(d.vertices, i);
                normals[i] = Point(d.normals, i);
                uv[i] = new Vector2(d.uv[i * 2], d.uv[i * 2 + 1]);
            }
            foreach (int i in d.indices)
                if (i < 0 || i >= count)
                    throw new InvalidDataException("Invalid lightning core index.");
            foreach (Arc arc in d.arcs) {
                // Exactly eight poses matches the eight-step cycle in AppendOrb. The Finite check
                // is needed because NaN would pass both width comparisons.
                if (arc == null || arc.poses?.Length != 8 || arc.color?.Length != 4 ||
                    !ArenaSpellPlacementRules.Finite(arc.width) ||
                    arc.width <= 0f || arc.width > 0.05f)
                    throw new InvalidDataException("Invalid lightning filament.");
                foreach (float[] p in arc.poses) {
                    Numbers(p, 768);
                    // All poses of an arc must have the same length, because AppendOrb takes its
                    // point count from pose a and indexes pose b with the same k.
                    if (p.Length != arc.poses[0].Length || p.Length % 3 != 0)
                        throw new InvalidDataException("Invalid lightning pose.");
                }
                Numbers(arc.color, 4);
            }
            // Animate divides by plasmaSeconds and atlasColumns and uses atlasFrames. These fixed
            // values (an 8 by 8 atlas of 64 frames over 4 seconds) keep that arithmetic consistent
            // with the atlas image.
            if (d.atlasColumns != 8 || d.atlasRows != 8 || d.atlasFrames != 64 ||
                d.plasmaSeconds != 4f || d.receivers?.Length != 13)
                throw new InvalidDataException("Invalid animated lightning art.");
            foreach (Receiver receiver in d.receivers) {
                if (receiver.poses?.Length != 28 || receiver.width <= 0f || receiver.width > 0.05f)
                    throw new InvalidDataException("Invalid lightning receiver.");
                foreach (float[] p in receiver.poses) {
                    Numbers(p, 768);
                    if (p.Length != receiver.poses[0].Length || p.Length % 3 != 0)
                        throw new InvalidDataException("Invalid receiver animation.");
                }
            }
            Core = Own(new Mesh { name = "Approved Lightning Ball plasma",
                hideFlags = HideFlags.HideAndDontSave });
            Core.vertices = vertices; Core.normals = normals; Core.uv = uv;
            Core.triangles = d.indices; Core.RecalculateBounds();
            // Shader.Find returns null when the shader is not available in the build, so the load
            // stops here instead of building materials without a shader.
            Shader standard = Shader.Find("Standard");
            if (!standard)
                throw new InvalidOperationException("Native lightning surface shader is unavailable.");
            Texture2D plasmaTexture = Texture("LightningPlasmaAtlas.png", d.atlasSHA256);
            Plasma = Own(new Material(standard) {
                name = "Lightning animated opaque plasma",
                hideFlags = HideFlags.HideAndDontSave,
                mainTexture = plasmaTexture,
                color = new Color(0.3f, 0.3f, 0.3f, 1f)
            });
            // The texture scale shows one atlas cell. Animate supplies the per-frame offset
            // through a property block.
            Plasma.mainTextureScale = new Vector2(1f / d.atlasColumns, 1f / d.atlasRows);
            Plasma.SetFloat("_Glossiness", 0.25f); Plasma.EnableKeyword("_EMISSION");
            Plasma.SetTexture("_EmissionMap", plasmaTexture);
            Plasma.SetColor("_EmissionColor", new Color(1.65f, 1.65f, 1.65f));
            Plasma.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            BattlePlasma = Own(ArenaSpellRendering.Create(Plasma, 5000));
            BattlePlasma.color = new Color(1.65f, 1.65f, 1.65f, 1f);
            Flash = Own(new Material(Shader.Find("UI/Default")) {
                name = "Lightning depth-tested flash", color = Color.white,
                hideFlags = HideFlags.HideAndDontSave, renderQueue = 3100
            });
            // A value of 4 is LessEqual in Unity's CompareFunction, so the flash is hidden behind
            // nearer geometry. The stencil settings make the stencil buffer neither mask nor
            // change it.
            Flash.SetInt("unity_GUIZTestMode", 4);
            Flash.SetInt("_StencilComp", (int)CompareFunction.Always);
            Flash.SetInt("_StencilOp", (int)StencilOp.Keep);
            Flash.SetInt("_StencilWriteMask", 0);
            // Current copies Flash's depth and stencil setup and adds the Glow profile. Flying
            // copies Current but tests depth with Always, so its filaments stay visible through
            // geometry.
            Current = Own(new Material(Flash) {
                name = "Lightning luminous soft filaments",
                mainTexture = Glow()
            });
            Flying = Own(new Material(Current) {
                name = "Lightning flight filaments over buildings"
            });
            Flying.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);
            Area = Own(ArenaSpellRendering.Create(Flash, 4997));
            Area.name = "Lightning exact impact radius";
            Ground = Own(ArenaSpellRendering.Create(Flash, 4998));
            Ground.name = "Lightning terrain scorch (units protected)";
            // Data is assigned here because AppendOrb, called next, reads it.
            Data = d;
            ArenaLightningLines sample = new ArenaLightningLines(
                "Lightning shared preview current");
            // Builds the static arc mesh from pose 0 at the origin with size 1. Its mesh is handed
            // to the owned list rather than disposed.
            AppendOrb(sample, 0f, Vector3.zero, 1f); sample.Upload();
            StaticArcs = Own(sample.Mesh); Circle = Own(Disk(false));
            Scorch = Own(Disk(true));
            Texture2D icon = Texture("LightningBall.png", d.iconSHA256);
            Icon = Own(Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height),
                new Vector2(.5f, .5f)));
            // The revision changes whenever the JSON text changes, and the fixed suffix is part of
            // the hashed text.
            Revision = ArenaPreviewDisk.Hash(System.Text.Encoding.UTF8.GetBytes(text +
                "|lightning-v04-animated-opaque-2"));
        } catch {
            // Destroys any partial objects and clears all fields before rethrowing, so the next
            // Ensure starts over.
            Release(); throw;
        }
    }
    /// <summary>
    /// Builds a 64-pixel horizontal profile across the strand width, with two identical rows. At
    /// the centre, u is near 0, so the colour is near-white with alpha 1. At the edge pixel, u is
    /// about 0.984, so alpha is close to 0 and the colour is blue.
    /// </summary>
    private static Texture2D Glow() {
        Texture2D t = Own(new Texture2D(64, 2, TextureFormat.RGBA32, false) {
            name = "Lightning white core / cyan falloff",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.HideAndDontSave
        });
        Color[] pixels = new Color[128];
        for (int i = 0; i < 64; i++) {
            float u = Mathf.Abs((i + .5f) / 64f * 2f - 1f);
            float core = 1f - Mathf.SmoothStep(.12f, .38f, u);
            Color c = Color.Lerp(new Color(.08f, .47f, 1f),
                new Color(.85f, .98f, 1f), core);
            c.a = 1f - Mathf.SmoothStep(.14f, 1f, u);
            pixels[i] = pixels[i + 64] = c;
        }
        // Builds no mipmaps, and the second argument drops the CPU-side pixel copy after upload.
        t.SetPixels(pixels); t.Apply(false, true);
        return t;
    }
    internal static void Animate(MaterialPropertyBlock block, float time) {
        // For example, at time 1 with plasmaSeconds 4 and 64 frames, the frame is 16. That is
        // column 0 and row 2, giving an offset of (0, 0.25).
        int frame = Mathf.FloorToInt(Mathf.Repeat(time / Data.plasmaSeconds, 1f) * Data.atlasFrames);
        // Clearing first leaves only the atlas scale and offset in the block.
        block.Clear();
        block.SetVector("_MainTex_ST", new Vector4(1f / Data.atlasColumns,
            1f / Data.atlasRows,
            (frame % Data.atlasColumns) / (float)Data.atlasColumns,
            (frame / Data.atlasColumns) / (float)Data.atlasRows));
    }
    internal static void AppendOrb(ArenaLightningLines lines, float time, Vector3 center, float size) {
        // Divides each loop into eight pose steps. With loopSeconds 1 and time 0.3, phased is 2.4,
        // so a = 2, b = 3 and t = 0.4. The modulo wraps pose 7 back to pose 0.
        float phased = Mathf.Repeat(time / Data.loopSeconds, 1f) * 8f;
        int a = Mathf.FloorToInt(phased), b = (a + 1) % 8; float t = phased - a;
        foreach (Arc arc in Data.arcs) {
            // Moves each arc's colour 35 percent toward a fixed pale blue and forces alpha to 1.
            Color color = Color.Lerp(new Color(arc.color[0], arc.color[1], arc.color[2], 1f),
                new Color(.6f, .9f, 1f, 1f), .35f);
            int count = arc.poses[a].Length / 3;
            Vector3 prev = center + Vector3.Lerp(Point(arc.poses[a], 0),
                Point(arc.poses[b], 0), t) * size;
            for (int k = 1; k < count; k++) {
                Vector3 next = center + Vector3.Lerp(Point(arc.poses[a], k),
                    Point(arc.poses[b], k), t) * size;
                // Thins segments toward both ends of the arc. Since k runs from 1 to count - 1,
                // the sine is always positive, so no segment gets zero width.
                float taper = Mathf.Pow(Mathf.Sin(Mathf.PI * k / count), .3f);
                lines.Segment(prev, next, arc.width * size * taper * 3f, color);
                prev = next;
            }
        }
    }
    /// <summary>
    /// Draws 96 wedges, each a centre triangle plus two triangles for a rim band between coreR
    /// times the radius and the full radius. Vertices are not shared, so each triangle keeps its
    /// own colours.
    /// </summary>
    private static Mesh Disk(bool scorch) {
        List<Vector3> v = new List<Vector3>(); List<Color> c = new List<Color>();
        List<int> tri = new List<int>();
        void Triangle(Vector3 a, Vector3 m, Vector3 q, Color ca, Color cb, Color cq) {
            int start = v.Count;
            v.Add(a); v.Add(m); v.Add(q); c.Add(ca); c.Add(cb); c.Add(cq);
            tri.Add(start); tri.Add(start + 1); tri.Add(start + 2);
        }
        const int n = 96;
        for (int i = 0; i < n; i++) {
            float a0 = i * Mathf.PI * 2f / n, a1 = (i + 1) * Mathf.PI * 2f / n;
            // In scorch mode the radius wobbles around 0.7 using two sine terms. The same formula
            // is used at i and i + 1, so neighbouring wedges meet without gaps.
            float r0 = scorch ? .7f + .055f * Mathf.Sin(i * .83f) + .035f * Mathf.Sin(i * 2.4f) : 1f;
            float r1 = scorch ? .7f + .055f * Mathf.Sin((i + 1) * .83f) + .035f * Mathf.Sin((i + 1) * 2.4f) : 1f;
            Vector3 p0 = new Vector3(Mathf.Cos(a0) * r0, 0f, Mathf.Sin(a0) * r0);
            Vector3 p1 = new Vector3(Mathf.Cos(a1) * r1, 0f, Mathf.Sin(a1) * r1);
            float coreR = scorch ? .82f : .988f;
            Color dark = scorch ? new Color(.035f, .045f, .06f, .65f) :
                new Color(.2f, .75f, 1f, .025f);
            Triangle(Vector3.zero, p0 * coreR, p1 * coreR, dark, dark, dark);
            // The scorch fades to transparent at its edge. The impact area has a faint interior
            // and a bright rim at radius 1.
            Color rim = scorch ? new Color(dark.r, dark.g, dark.b, 0f) :
                new Color(.35f, .85f, 1f, .75f);
            Triangle(p0 * coreR, p0, p1, dark, rim, rim);
            Triangle(p0 * coreR, p1, p1 * coreR, dark, rim, dark);
        }
        Mesh m = new Mesh { name = scorch ? "Lightning feathered scorch" :
            "Lightning impact area", hideFlags = HideFlags.HideAndDontSave };
        m.SetVertices(v); m.SetColors(c); m.SetTriangles(tri, 0);
        m.RecalculateBounds(); return m;
    }
    /// <summary>
    /// Materials that do not use the plasma shader are plainly copied; the others go through
    /// ArenaBoulderRendering.Create. The result is not added to owned, so the caller must destroy
    /// it.
    /// </summary>
    internal static Material Ghost(Material original) {
        if (original != Plasma && original.shader != Plasma.shader)
            return new Material(original) { hideFlags = HideFlags.HideAndDontSave };
        return ArenaBoulderRendering.Create(original, true, -1);
    }
    /// <summary>
    /// Calls Ensure first, so it can throw on bad art. The model sits 1.1 units above its parent.
    /// </summary>
    internal static GameObject StaticModel(Transform parent) {
        Ensure(); GameObject root = new GameObject("Lightning Ball model");
        root.transform.SetParent(parent, false);
        root.transform.localPosition = Vector3.up * 1.1f;
        ArenaBombAssets.Part("Blue plasma", root.transform, Core, new[] { Plasma });
        ArenaBombAssets.Part("Living surface current", root.transform,
            StaticArcs, new[] { Current });
        return root;
    }
    /// <summary>
    /// Builds one member at the origin with two parts, the plasma core and the arcs. Each part gets
    /// a fresh material copy that owned does not track. Both the lift and the scale are multiplied
    /// by the blueprint size.
    /// </summary>
    internal static ArenaPlacementModel Preview(UnitBlueprint bp) {
        Ensure();
        float scale = ArenaSpellPlacement.Size(bp);
        ArenaPlacementModel model = new ArenaPlacementModel();
        model.Members.Add(new ArenaPreviewFormation.Member {
            Blueprint = bp, Position = Vector3.zero,
            Facing = Quaternion.identity
        });
        model.UnitPositions.Add(Vector3.zero);
        foreach (bool core in new[] { true, false }) {
            model.Parts.Add(new ArenaPlacementModel.Part {
                Mesh = core ? Core : StaticArcs,
                Materials = new[] {
                    new Material(core ? Plasma : Current) {
                        hideFlags = HideFlags.HideAndDontSave
                    }
                },
                Matrix = Matrix4x4.TRS(Vector3.up * (scale * 1.1f),
                    Quaternion.identity, Vector3.one * scale),
                Name = core ? "Lightning Ball" : "Lightning current",
                Member = 0
            });
        }
        model.Ready = true; return model;
    }
    internal static void Release() {
        // Entries that are already destroyed fail the if (o) test and are skipped, so this can run
        // after a partial load.
        foreach (UnityEngine.Object o in owned) if (o) UnityEngine.Object.Destroy(o);
        owned.Clear(); Data = null; Scorch = null; Circle = null; StaticArcs = null;
        Core = null; Ground = null; Area = null; Flash = null; Flying = null; Current = null;
        BattlePlasma = null; Plasma = null; Icon = null; Revision = null;
    }
}

/// <summary>
/// Used once per frame in this order: Begin, then Segment calls, then Upload. MarkDynamic marks the
/// mesh for frequent rewrites.
/// </summary>
internal sealed class ArenaLightningLines : IDisposable {
    internal readonly Mesh Mesh;
    private readonly List<Vector3> vertices = new List<Vector3>(12000);
    private readonly List<Color> colors = new List<Color>(12000);
    private readonly List<Vector2> uv = new List<Vector2>(12000);
    private readonly List<int> indices = new List<int>(18000);
    internal ArenaLightningLines(string name) {
        Mesh = new Mesh {
            name = name, hideFlags = HideFlags.HideAndDontSave
        };
        Mesh.MarkDynamic();
    }
    internal void Begin() {
        vertices.Clear(); colors.Clear(); uv.Clear(); indices.Clear();
    }
    internal void Segment(Vector3 a, Vector3 b, float width, Color color) {
        Vector3 d = b - a;
        // Skips segments shorter than 1e-4 (the square root of 1e-8) and segments with zero or
        // negative width.
        if (d.sqrMagnitude < 1e-8f || width <= 0f) return;
        d.Normalize();
        // Uses forward instead of up when the segment is nearly vertical, because a cross product
        // with a near-parallel up vector would collapse toward zero. The quad spans plus and minus
        // side, so it is twice width wide.
        Vector3 side = Vector3.Cross(d, Mathf.Abs(d.y) > .9f ? Vector3.forward : Vector3.up).normalized * width;
        Quad(a - side, a + side, b + side, b - side);
        // A second quad at right angles to the first makes the strand look solid from any view.
        // Each segment adds 8 vertices and 12 indices.
        Quad(a - Vector3.Cross(d, side), a + Vector3.Cross(d, side), b + Vector3.Cross(d, side), b - Vector3.Cross(d, side));
        void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3) {
            int start = vertices.Count;
            vertices.Add(p0); vertices.Add(p1); vertices.Add(p2); vertices.Add(p3);
            // The u coordinate runs across the strand, so the filament materials sample the Glow
            // profile from edge to centre to edge.
            uv.Add(Vector2.zero); uv.Add(Vector2.right); uv.Add(Vector2.one); uv.Add(Vector2.up);
            for (int j = 0; j < 4; j++) colors.Add(color);
            indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
            indices.Add(start); indices.Add(start + 2); indices.Add(start + 3);
        }
    }
    internal void Upload() {
        // Clears previous data before the new lists are set. Bounds are recomputed explicitly
        // because SetTriangles is told not to compute them.
        Mesh.Clear(false);
        Mesh.SetVertices(vertices); Mesh.SetColors(colors);
        Mesh.SetUVs(0, uv); Mesh.SetTriangles(indices, 0, false);
        Mesh.RecalculateBounds();
    }
    /// <summary>
    /// Only meshes not handed to ArenaLightningAssets.Own should be disposed here; the static arc
    /// mesh belongs to the owned list.
    /// </summary>
    public void Dispose() {
        if (Mesh) UnityEngine.Object.Destroy(Mesh);
    }
}

internal static class ArenaLightningContent {
    private static bool preparing, ready;
    internal static void Ensure(ContentDatabase database) { }
}

internal static class ArenaLightningRules {
    internal const float Damage = 300f, Radius = 3.67f, StunSeconds = .9f;
    internal const float Speed = 14.688f;
    internal const float HighestArc = 9f;
    internal const double Aftermath = 3.6;
    internal const double TrailSeconds = .7;
    internal static double Flight(float distance, float movement) {
        // With a multiplier of 1, a distance of 14.688 takes 1 second. Negative distances count as
        // 0, and flight never lasts less than 0.18 seconds.
        return Math.Max(.18, Math.Max(0f, distance) /
            (Speed * ArenaBoulderRules.Multiplier(movement, .1f, 4f)));
    }
    internal static bool Inside(float x, float z, float radius) {
        // Compares squared lengths to avoid a square root. A point exactly on the radius counts as
        // inside.
        return x * x + z * z <= radius * radius;
    }
}

/// <summary>
/// Runs Delay, then Flight, to reach Impact. The effect finishes Aftermath seconds (3.6) later.
/// </summary>
internal sealed class ArenaLightningClock {
    internal readonly float Damage;
    internal readonly double Delay, Flight, Impact;
    internal double Elapsed { get; private set; }
    internal bool HitThisStep { get; private set; }
    internal bool Hit { get { return Elapsed >= Impact; } }
    internal bool Finished { get { return Elapsed >= Impact + ArenaLightningRules.Aftermath; } }
    internal ArenaLightningClock(float distance, float damage, float movement,
            float delay, float? absoluteDamage = null,
            float? speed = null) {
        // An explicit absoluteDamage replaces the scaled default.
        Damage = absoluteDamage ?? ArenaLightningRules.Damage *
            ArenaBoulderRules.Multiplier(damage, 0f, 1000f);
        // A non-finite delay becomes 1.3 seconds, and a negative delay becomes 0.
        Delay = ArenaSpellPlacementRules.Finite(delay) ? Math.Max(0, delay) : 1.3;
        // With an explicit speed, distance 10 at speed 20 gives 0.5 seconds. The divisor is
        // floored at 0.05 and the result at 0.18.
        Flight = speed.HasValue ? Math.Max(.18,
            Math.Max(0f, distance) / Math.Max(.05f, speed.Value)) :
            ArenaLightningRules.Flight(distance, movement);
        Impact = Delay + Flight;
    }
    internal void Advance(float dt) {
        // HitThisStep is reset first, so it is true for only the one Advance that crosses Impact.
        // Zero, negative, NaN and infinite steps are ignored.
        HitThisStep = false;
        if (!(dt > 0f) || !ArenaSpellPlacementRules.Finite(dt) || Finished) return;
        double before = Elapsed;
        // For example, with Impact 2, Elapsed 1.9 and dt 0.2, Elapsed becomes 2.1 and HitThisStep
        // is true. Elapsed never passes the end of the aftermath.
        Elapsed = Math.Min(Impact + ArenaLightningRules.Aftermath, Elapsed + dt);
        HitThisStep = before < Impact && Elapsed >= Impact;
    }
    internal double VisualTime(float interpolation) {
        // Before the hit, visual time stays just below Impact, so visuals never show the impact
        // ahead of the simulation. After the hit, interpolation may run ahead, capped at the end
        // of the aftermath.
        double visual = Hit ? Elapsed + Math.Max(0f, interpolation) :
            Math.Min(Elapsed + Math.Max(0f, interpolation), Impact - 1e-6);
        return Math.Min(visual, Impact + ArenaLightningRules.Aftermath);
    }
}
