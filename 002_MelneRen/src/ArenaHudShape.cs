using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The HUD's panel graphic: a rectangle with rounded corners of Radius, filled with the graphic's
/// colour, or only its outline when BorderOnly is set. Radius is in the rect's own units and never
/// exceeds half the shorter side.
/// </summary>
internal sealed class ArenaHudShape : MaskableGraphic
{
    // Outline width in rect units, and the segments of each quarter-circle corner.
    private const float Edge = 2.5f;
    private const int Steps = 6;
    private static readonly List<Vector2> outer = new List<Vector2>(), inner = new List<Vector2>();
    private float radius;
    private bool borderOnly;

    internal float Radius
    {
        get { return radius; }
        set { if (radius == value) return; radius = value; SetVerticesDirty(); }
    }

    internal bool BorderOnly
    {
        get { return borderOnly; }
        set { if (borderOnly == value) return; borderOnly = value; SetVerticesDirty(); }
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Rect r = GetPixelAdjustedRect();
        if (r.width <= 0f || r.height <= 0f) return;
        float corner = Mathf.Clamp(radius, 0f, Mathf.Min(r.width, r.height) * .5f);
        Outline(outer, r, corner);
        if (!borderOnly)
        {
            // A fan from the centre covers the convex outline.
            int centre = Add(vh, r, r.center);
            int first = vh.currentVertCount;
            foreach (Vector2 p in outer) Add(vh, r, p);
            for (int i = 0; i < outer.Count; i++)
                vh.AddTriangle(centre, first + i, first + (i + 1) % outer.Count);
            return;
        }
        // The inner outline is the outer one moved in by the edge width, its corners shrunk by the
        // same amount, so the ring keeps one width all round.
        float edge = Mathf.Min(Edge, Mathf.Min(r.width, r.height) * .5f);
        Outline(inner, new Rect(r.x + edge, r.y + edge, r.width - 2f * edge, r.height - 2f * edge), Mathf.Max(0f, corner - edge));
        int start = vh.currentVertCount;
        for (int i = 0; i < outer.Count; i++) { Add(vh, r, outer[i]); Add(vh, r, inner[i]); }
        for (int i = 0; i < outer.Count; i++)
        {
            int a = start + 2 * i, b = start + 2 * ((i + 1) % outer.Count);
            vh.AddTriangle(a, b, b + 1);
            vh.AddTriangle(a, b + 1, a + 1);
        }
    }

    private int Add(VertexHelper vh, Rect r, Vector2 p)
    {
        vh.AddVert(p, color, new Vector2((p.x - r.xMin) / r.width, (p.y - r.yMin) / r.height));
        return vh.currentVertCount - 1;
    }

    // Points round the outline, anticlockwise from the bottom-left corner, Steps + 1 per corner.
    private static void Outline(List<Vector2> points, Rect r, float corner)
    {
        points.Clear();
        Vector2[] centres =
        {
            new Vector2(r.xMin + corner, r.yMin + corner), new Vector2(r.xMax - corner, r.yMin + corner),
            new Vector2(r.xMax - corner, r.yMax - corner), new Vector2(r.xMin + corner, r.yMax - corner),
        };
        for (int c = 0; c < 4; c++)
            for (int s = 0; s <= Steps; s++)
            {
                float angle = (180f + 90f * c + 90f * s / Steps) * Mathf.Deg2Rad;
                points.Add(centres[c] + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * corner);
            }
    }
}
