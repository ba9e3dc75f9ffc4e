/*
 * Turns a loaded coin mesh into a small shaded sprite and draws it in the UI. ArenaGoldCoinData
 * tilts and centres the vertices, lights each one against a fixed direction and scales the points
 * to a unit square. It then rasterizes the triangles with a depth test into a 256-pixel grid,
 * which is averaged down to a 128x128 texture. ArenaGoldCoin shows that texture as a square with a
 * darker offset copy beneath; it only references the data, so whoever creates the data disposes
 * it.
 */
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.UI;

internal sealed class ArenaGoldCoinData : System.IDisposable
{
    internal readonly Vector2[] Points;
    internal readonly Color[] Colors;
    internal readonly int[] Triangles;
    internal readonly Texture2D Texture;

    internal ArenaGoldCoinData(Mesh mesh, Color gold)
    {
        var vertices = mesh.vertices;
        var normals = mesh.normals;
        Points = new Vector2[vertices.Length];
        Colors = new Color[vertices.Length];
        var depths = new float[vertices.Length];
        var light = new Vector3(-0.35f, 0.65f, -0.68f).normalized;
        var min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
        var max = -min;
        for (var i = 0; i < vertices.Length; i++)
        {
            var point = Tilt(vertices[i] - mesh.bounds.center);
            depths[i] = point.z;
            Points[i] = new Vector2(point.x, point.y);
            min = Vector2.Min(min, Points[i]);
            max = Vector2.Max(max, Points[i]);
            // Without one normal per vertex, every vertex uses Vector3.back, the direction of
            // smaller depth that Rasterize treats as nearest.
            var normal = normals.Length == vertices.Length
                ? Tilt(normals[i]) : Vector3.back;
            // Relief runs from 0.68 facing away from the light to 1.38 facing it. Example: a gold
            // red of 0.9 becomes 0.612 in shadow and clamps to 1 in full light.
            var relief = 0.68f + 0.70f * Mathf.Max(0f, Vector3.Dot(normal, light));
            Colors[i] = new Color(Mathf.Clamp01(gold.r * relief),
                Mathf.Clamp01(gold.g * relief), Mathf.Clamp01(gold.b * relief), 1f);
        }
        // The larger extent sets the scale, so the points end within -0.5..0.5 on both axes with
        // their aspect ratio kept.
        var scale = Mathf.Max(max.x - min.x, max.y - min.y);
        var center = (min + max) * 0.5f;
        if (scale <= 0f)
            throw new System.InvalidOperationException("The native coin has no visible geometry.");
        for (var i = 0; i < Points.Length; i++)
            Points[i] = (Points[i] - center) * (1f / scale);
        Triangles = mesh.triangles;
        var pixels = Rasterize(depths);
        Texture = new Texture2D(128, 128, TextureFormat.RGBA32, false)
        {
            name = "Arena native TABS coin",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
        };
        Texture.SetPixels(pixels);
        // Uploads without mipmaps and drops the CPU copy of the pixels.
        Texture.Apply(false, true);
    }

    private Color[] Rasterize(float[] depths)
    {
        // 2×2 supersampling and bilinear sprite sampling smooth the UI outline.
        const float radius = 248f;
        // A radius of 248 maps the ±0.5 points to 4..252 on the 256 grid, leaving a 4-pixel
        // margin. front holds the nearest depth per subpixel.
        var supersampled = new Color[256 * 256];
        var front = new float[supersampled.Length];
        for (var i = 0; i < front.Length; i++)
            front[i] = float.PositiveInfinity;
        for (var t = 0; t < Triangles.Length; t += 3)
        {
            var a = Triangles[t];
            var b = Triangles[t + 1];
            var c = Triangles[t + 2];
            var pa = Points[a] * radius + Vector2.one * 128f;
            var pb = Points[b] * radius + Vector2.one * 128f;
            var pc = Points[c] * radius + Vector2.one * 128f;
            var area = Edge(pa, pb, pc);
            // Degenerate triangles cover nothing and would divide by zero below.
            if (System.Math.Abs(area) < 0.000001f)
                continue;
            var x0 = System.Math.Max(0, (int)System.Math.Floor(
                System.Math.Min(pa.x, System.Math.Min(pb.x, pc.x))));
            var x1 = System.Math.Min(255, (int)System.Math.Ceiling(
                System.Math.Max(pa.x, System.Math.Max(pb.x, pc.x))));
            var y0 = System.Math.Max(0, (int)System.Math.Floor(
                System.Math.Min(pa.y, System.Math.Min(pb.y, pc.y))));
            var y1 = System.Math.Min(255, (int)System.Math.Ceiling(
                System.Math.Max(pa.y, System.Math.Max(pb.y, pc.y))));
            for (var y = y0; y <= y1; y++)
                for (var x = x0; x <= x1; x++)
                {
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    // Dividing by the signed area makes the weights positive inside for either
                    // winding, so no face is culled. v, w and u weight vertices a, b and c, and
                    // the tolerance keeps pixels on shared edges.
                    var v = Edge(pb, pc, p) / area;
                    var w = Edge(pc, pa, p) / area;
                    var u = 1f - v - w;
                    if (v < -0.00001f || w < -0.00001f || u < -0.00001f)
                        continue;
                    var depth = depths[a] * v + depths[b] * w + depths[c] * u;
                    var index = y * 256 + x;
                    // Smaller depth is nearer; at equal depth the later triangle wins.
                    if (depth > front[index])
                        continue;
                    front[index] = depth;
                    supersampled[index] = Colors[a] * v + Colors[b] * w + Colors[c] * u;
                }
        }
        // Each output pixel takes the mean colour of its covered subpixels and alpha from the
        // share covered. Example: three of four covered gives alpha 0.75; none covered leaves it
        // transparent.
        var output = new Color[128 * 128];
        for (var y = 0; y < 128; y++)
            for (var x = 0; x < 128; x++)
            {
                var premultiplied = new Color(0f, 0f, 0f, 0f);
                var coverage = 0f;
                for (var sy = 0; sy < 2; sy++)
                    for (var sx = 0; sx < 2; sx++)
                    {
                        var source = supersampled[(y * 2 + sy) * 256 + x * 2 + sx];
                        premultiplied += source * source.a;
                        coverage += source.a;
                    }
                if (coverage <= 0f)
                    continue;
                var color = premultiplied * (1f / coverage);
                color.a = coverage * 0.25f;
                output[y * 128 + x] = color;
            }
        return output;
    }

    /// <summary>
    /// Twice the signed area of triangle a, b, p; its sign tells which side of a→b the point lies
    /// on.
    /// </summary>
    private static float Edge(Vector2 a, Vector2 b, Vector2 p)
    {
        return (p.x - a.x) * (b.y - a.y) - (p.y - a.y) * (b.x - a.x);
    }

    /// <summary>
    /// Rotates about the X axis, carrying most of the mesh's Z into screen Y, then within the XY
    /// plane. The returned z serves as depth.
    /// </summary>
    private static Vector3 Tilt(Vector3 p)
    {
        var xCos = 0.96592583f;
        var xSin = 0.25881904f;
        var yCos = 0.97814765f;
        var ySin = 0.20791169f;
        var y = ySin * p.y + yCos * p.z;
        var z = -yCos * p.y + ySin * p.z;
        return new Vector3(xCos * p.x + xSin * y, -xSin * p.x + xCos * y, z);
    }

    /// <summary>
    /// The mesh must be readable because its vertices and triangles are read on the CPU. Both
    /// assets are found by name among loaded objects, and a missing one throws.
    /// </summary>
    internal static ArenaGoldCoinData Native()
    {
        var mesh = Resources.FindObjectsOfTypeAll<Mesh>()
            .FirstOrDefault(m => m && m.name == "SM_Pirate_Coin_01" && m.isReadable);
        var material = Resources.FindObjectsOfTypeAll<Material>()
            .FirstOrDefault(m => m && m.name == "M_Pirate_Coin_Gold");
        if (!mesh || !material)
            throw new System.InvalidOperationException(
                "The native TABS coin mesh/material is unavailable.");
        return new ArenaGoldCoinData(mesh, material.color);
    }

    public void Dispose()
    {
        if (Texture)
            Object.Destroy(Texture);
    }
}

internal sealed class ArenaGoldCoin : MaskableGraphic
{
    private ArenaGoldCoinData coin;

    /// <summary>
    /// Falls back to the white texture when unbound or after the coin texture has been destroyed.
    /// </summary>
    public override Texture mainTexture =>
        coin?.Texture ? coin.Texture : Texture2D.whiteTexture;

    internal void Bind(ArenaGoldCoinData data)
    {
        coin = data;
        // The coin does not catch UI clicks, and marking the vertices dirty rebuilds the quads for
        // the new data.
        raycastTarget = false;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper helper)
    {
        helper.Clear();
        if (coin == null)
            return;
        var rect = GetPixelAdjustedRect();
        // A square of the shorter side keeps the coin round. Example: a 100x60 rect gives a
        // 60-unit square with the shadow 2.7 units lower.
        var size = Mathf.Min(rect.width, rect.height);
        var corners = new[] {
            new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f)
        };
        // Layer 0 is drawn first, so it sits behind as a shadow, darkened and translucent through
        // its vertex colour; layer 1 is the coin itself.
        for (var layer = 0; layer < 2; layer++)
        {
            var start = helper.currentVertCount;
            foreach (var corner in corners)
            {
                var vertex = UIVertex.simpleVert;
                var p = rect.center + (corner - Vector2.one * 0.5f) * size;
                if (layer == 0)
                    p += new Vector2(0f, -size * 0.045f);
                vertex.position = p;
                vertex.uv0 = corner;
                vertex.color = layer == 0
                    ? new Color(0.09f, 0.045f, 0.005f, 0.55f) : Color.white;
                helper.AddVert(vertex);
            }
            helper.AddTriangle(start, start + 1, start + 2);
            helper.AddTriangle(start, start + 2, start + 3);
        }
    }
}
