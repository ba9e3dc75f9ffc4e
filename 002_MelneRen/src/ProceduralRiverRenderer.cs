/*
 * Draws two waterfalls mirrored in z from one shared curve. ArenaWaterfallGeometry maps a distance
 * along the fall to a height, depth and normal, and gives each foam streak its moving extent. For
 * each side, ArenaWaterfalls builds a static two-layer curtain mesh and a dynamic foam mesh.
 * Initialize must run first. Update then rewrites the foam every frame from positions computed
 * once for side +1 and mirrored. OnDestroy frees the meshes and material copies made here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

internal static class ArenaWaterfallGeometry
{
    public const float HalfWidth = 2.99f;
    public const float StartZ = 24f - 1.04f; // 22.96m
    public const float LipZ = 24f - .2f; // 23.8m
    public const float Radius = .6f;
    public const float Drop = 12f;
    /// <summary>
    /// The path is a flat run, a quarter-circle bend and a vertical drop; Approach is 0.84, ending
    /// the flat run exactly at LipZ.
    /// </summary>
    public const float Approach = StartZ - 22.12f;
    public static readonly float ArcLength = Mathf.PI * Radius * .5f;
    /// <summary>
    /// The bend already descends by Radius, so the straight part is Drop - Radius: about 0.84 +
    /// 0.94 + 11.4 = 13.18 in total, ending at Y = -12.
    /// </summary>
    public static readonly float Length = Approach + ArcLength + Drop - Radius;
    public struct Sample
    {
        public float Y;
        public float Z;
        public float NormalY;
        public float NormalZ;
    }
    /// <summary>
    /// side is +1 or -1 and only mirrors Z and NormalZ; distances beyond either end are clamped to
    /// it.
    /// </summary>
    public static Sample At(float distance, int side)
    {
        distance = Math.Max(0f, Math.Min(Length, distance));
        if (distance <= Approach)
        {
            return new Sample { Y = 0f, Z = side * (StartZ + distance), NormalY = 1f };
        }
        else if (distance <= Approach + ArcLength)
        {
            // a is the bend angle, 0 at the lip and pi/2 at the arc's end, where Y = -0.6, Z =
            // side * 24.4 and the normal faces straight outward.
            float a = (distance - Approach) / Radius;
            return new Sample
            {
                Y = Radius * ((float) Math.Cos(a) - 1f),
                Z = side * (LipZ + Radius * (float) Math.Sin(a)),
                NormalY = (float) Math.Cos(a),
                NormalZ = side * (float) Math.Sin(a)
            };
        }
        else
        {
            return new Sample { Y = -Radius - (distance - Approach - ArcLength), Z = side * (LipZ + Radius), NormalZ = side };
        }
    }
    public static void Streak(float time, int index, out float tail, out float head, out float width, out float x)
    {
        // Everything derives from the index, so streaks repeat exactly: length 0.65 to 1.43, speed
        // 3.6 to 4.56, with phases staggered by index * 1.713.
        float len = .65f + (index % 4) * .26f;
        float period = Length + len;
        float p = time * (3.6f + (index % 5) * .24f) + index * 1.713f;
        // The head cycles from 0 to Length + len; clamping both ends makes a streak grow in at the
        // top and shrink away at the bottom. Index 0 at time 1: head 3.6, tail 2.95.
        float h = p - (float)Math.Floor(p / period) * period;
        tail = Math.Max(0f, Math.Min(Length, h - len));
        head = Math.Max(0f, Math.Min(Length, h));
        // A streak clipped to half its length is half as wide.
        width = (.05f + (index % 3) * .018f) * Math.Min(1f, (head - tail) / len);
        // Eleven lanes 0.544 apart span -2.72 to 2.72, inside the curtain's half width.
        x = -(HalfWidth - .27f) + (index % 11) * .544f;
    }
}
public sealed class ArenaWaterfalls : MonoBehaviour
{
    private const int Across = 16, Along = 96;
    private const int Streaks = 33, FlowSegments = 6;
    private readonly List<Mesh> meshes = new List<Mesh>();
    private readonly List<Material> materials = new List<Material>();
    private readonly List<Flow> flows = new List<Flow>();
    private float elapsed;
    internal Material SurfaceMaterial { get; private set; }
    private sealed class Flow
    {
        public int Side;
        public Mesh Mesh;
        public Vector3[] Vertices;
        public Vector3[] Normals;
    }
    private static float[] Rows(bool taper)
    {
        float[] values = new float[FlowSegments + 1];
        for (int i = 0; i <= FlowSegments; i++)
        {
            float t = i / (float) FlowSegments;
            // Taper runs 0.08 at both ends to 1 mid-streak, giving pointed ends; plain rows space
            // segments evenly.
            values[i] = taper ? 0.08f + .92f * Mathf.Sin(t * Mathf.PI) : t;
        }
        return values;
    }
    private static readonly float[] rowT = Rows(false), rowTaper = Rows(true);
    public void Initialize(Material riverMaterial)
    {
        // Working on copies leaves the river material unchanged and lets OnDestroy free them; Set
        // skips properties the shader lacks.
        Material sheet = Clone(riverMaterial, "MelneRen native waterfall");
        SurfaceMaterial = sheet;
        Set(sheet, "_VertexOffset", 0); Set(sheet, "_RealTimeReflection", 0);
        Set(sheet, "_MainFoamOpacity", 0); Set(sheet, "_SecondaryFoamOpacity", 0);
        Set(sheet, "_ReflectionsIntensity", .55f); Set(sheet, "_WavesSpeed", .55f);
        Material foam = Clone(sheet, "MelneRen flowing waterfall foam");
        foreach (string name in new[] { "_DepthGradient1", "_DepthGradient2", "_DepthGradient3", "_FresnelColor", "_FoamColor" })
        {
            if (foam.HasProperty(name)) { foam.SetColor(name, new Color(.66f, .91f, .90f, 1f)); }
        }
        Set(foam, "_ReflectionsIntensity", 0); Set(foam, "_LightColorIntensity", .15f);
        for (int side = -1; side <= 1; side += 2) { Surface(side, sheet); CreateFlow(side, foam); }
        // Fills foam vertices and normals at once, since CreateFlow leaves them zeroed.
        Animate(0f);
    }
    private Material Clone(Material source, string name) { Material m = new Material(source) { name = name }; materials.Add(m); return m; }
    private static void Set(Material material, string name, float value) { if (material.HasProperty(name)) { material.SetFloat(name, value); } }
    private Mesh NewMesh(string name) { Mesh mesh = new Mesh { name = name }; meshes.Add(mesh); return mesh; }
    private void RendererFor(string name, Mesh mesh, Material material)
    {
        GameObject go = new GameObject(name); go.transform.SetParent(transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = material; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
    }
    private static Vector3 Position(float x, ArenaWaterfallGeometry.Sample p, float offset)
    {
        return new Vector3(x, p.Y + p.NormalY * offset, p.Z + p.NormalZ * offset);
    }
    private void Surface(int side, Material material)
    {
        int rowStride = Across + 1;
        int count = rowStride * (Along + 1);
        // Vertex i is the front face; i + count lies 0.09 behind it with a flipped normal, giving
        // the curtain thickness.
        var v = new Vector3[count * 2]; var n = new Vector3[v.Length]; var uv = new Vector2[v.Length]; var c = new Color[v.Length];
        for (int row = 0; row <= Along; row++)
        {
            for (int x = 0; x <= Across; x++)
            {
                float distance = ArenaWaterfallGeometry.Length * row / Along;
                float across = -ArenaWaterfallGeometry.HalfWidth + (2f * ArenaWaterfallGeometry.HalfWidth) * x / Across;
                // Over the last 1.2 m the distance is pulled back by up to 0.36, varying with x,
                // so the bottom edge is ragged.
                float bottom = Mathf.Clamp01((distance - (ArenaWaterfallGeometry.Length - 1.2f)) / 1.2f);
                distance -= bottom * (.18f + .18f * Mathf.Cos(x * 1.7f));
                var sample = ArenaWaterfallGeometry.At(distance, side);
                int i = row * rowStride + x;
                // Sinks the first 0.08 of the curtain by up to 0.012, from -0.012 at the start
                // edge to 0.
                float lift = -.012f * Mathf.Clamp01(1f - distance / .08f);
                v[i] = Position(across, sample, lift); v[i + count] = Position(across, sample, -.09f + lift);
                n[i] = new Vector3(0, sample.NormalY, sample.NormalZ); n[i + count] = -n[i];
                uv[i] = uv[i + count] = new Vector2(across * .16f, distance * .2f);
                c[i] = c[i + count] = Color.white;
            }
        }
        var indices = new List<int>();
        for (int row = 0; row < Along; row++)
        {
            for (int x = 0; x < Across; x++)
            {
                int a = row * rowStride + x, b = a + Across + 1;
                // Mirroring Z for side -1 flips triangle handedness, so the front winding is
                // reversed there; the back layer always winds opposite the front.
                Quad(indices, a, b, b + 1, a + 1, side < 0);
                Quad(indices, a + count, b + count, b + 1 + count, a + 1 + count, side > 0);
            }
        }
        for (int row = 0; row < Along; row++)
        {
            // Closes both long edges with quads joining the front and back layers, wound by edge
            // and side.
            foreach (int edge in new[] { 0, Across })
            {
                int a = row * rowStride + edge, b = a + rowStride;
                Quad(indices, a, a + count, b + count, b, (edge == 0) == (side > 0));
            }
        }
        Mesh mesh = NewMesh("Curved native waterfall " + side); mesh.vertices = v; mesh.normals = n; mesh.uv = uv; mesh.colors = c; mesh.triangles = indices.ToArray(); mesh.RecalculateBounds();
        RendererFor("Native water curtain " + side, mesh, material);
    }
    private static void Quad(List<int> indices, int a, int b, int c, int d, bool reverse)
    {
        if (reverse) { indices.AddRange(new[] { a, c, b, a, d, c }); }
        else { indices.AddRange(new[] { a, b, c, a, c, d }); }
    }
    private void CreateFlow(int side, Material material)
    {
        // Each streak owns seven vertex pairs, left then right: 14 vertices per streak, 462 in
        // all.
        Flow flow = new Flow { Side = side, Mesh = NewMesh("Animated foam " + side), Vertices = new Vector3[Streaks * 2 * (FlowSegments + 1)], Normals = new Vector3[Streaks * 2 * (FlowSegments + 1)] };
        flow.Mesh.MarkDynamic();
        var indices = new List<int>(); var uv = new Vector2[flow.Vertices.Length]; var colors = new Color[uv.Length];
        for (int streak = 0; streak < Streaks; streak++)
        {
            int start = streak * (FlowSegments + 1) * 2;
            for (int seg = 0; seg <= FlowSegments; seg++)
            {
                int a = start + seg * 2, b = a + 1, v = a;
                float t = seg / (float) FlowSegments;
                uv[a] = new Vector2(0, t); uv[b] = new Vector2(1, t);
                if (seg != FlowSegments)
                {
                    // Both windings are emitted so the foam shows from either side.
                    indices.Add(v); indices.Add(v + 2); indices.Add(v + 3); indices.Add(v); indices.Add(v + 3); indices.Add(v + 1);
                    indices.Add(v); indices.Add(v + 3); indices.Add(v + 2); indices.Add(v); indices.Add(v + 1); indices.Add(v + 3);
                }
            }
        }
        for (int i = 0; i < colors.Length; i++) { colors[i] = Color.white; }
        flow.Mesh.vertices = flow.Vertices; flow.Mesh.uv = uv; flow.Mesh.colors = colors; flow.Mesh.triangles = indices.ToArray();
        // Vertices change every frame without recalculating bounds, so this fixed box, y from -13
        // to 1 and z within 2.5 of side * 24, encloses every streak.
        flow.Mesh.bounds = new Bounds(new Vector3(0, -6, side * 24), new Vector3(7, 14, 5));
        flows.Add(flow);
        RendererFor("Downward foam streams " + side, flow.Mesh, material);
    }
    /// <summary>
    /// Unscaled time keeps the foam moving while the time scale is slowed or zero.
    /// </summary>
    private void Update() { elapsed += Time.unscaledDeltaTime; Animate(elapsed); }
    private void Animate(float time)
    {
        for (int streak = 0; streak < Streaks; streak++)
        {
            ArenaWaterfallGeometry.Streak(time, streak, out float tail, out float head, out float width, out float across);
            int start = streak * (FlowSegments + 1) * 2;
            for (int seg = 0; seg <= FlowSegments; seg++)
            {
                // Positions sit 0.035 in front of the surface along its normal and are mirrored
                // per flow below.
                var sample = ArenaWaterfallGeometry.At(Mathf.Lerp(tail, head, rowT[seg]), 1);
                float open = width * rowTaper[seg]; int a = start + seg * 2;
                foamVertices[a] = Position(across - open, sample, .035f); foamVertices[a + 1] = Position(across + open, sample, .035f);
                foamNormals[a] = foamNormals[a + 1] = new Vector3(0, sample.NormalY, sample.NormalZ);
            }
        }
        foreach (Flow flow in flows)
        {
            for (int i = 0; i < foamVertices.Length; i++)
            {
                Vector3 p = foamVertices[i], n = foamNormals[i]; p.z *= flow.Side; n.z *= flow.Side;
                flow.Vertices[i] = p; flow.Normals[i] = n;
            }
            flow.Mesh.vertices = flow.Vertices; flow.Mesh.normals = flow.Normals;
        }
    }
    private readonly Vector3[] foamVertices = new Vector3[Streaks * 2 * (FlowSegments + 1)];
    private readonly Vector3[] foamNormals = new Vector3[Streaks * 2 * (FlowSegments + 1)];
    private void OnDestroy()
    {
        // Meshes and materials made in code are not freed with their GameObjects, so they are
        // destroyed here.
        foreach (Mesh m in meshes) { if (m) { UnityEngine.Object.Destroy(m); } }
        foreach (Material m in materials) { if (m) { UnityEngine.Object.Destroy(m); } }
        meshes.Clear(); materials.Clear(); flows.Clear();
    }
}
