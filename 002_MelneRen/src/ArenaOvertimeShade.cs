using UnityEngine;
using UnityEngine.UI;

// Red edge tint for overtime and sudden death: a band starting at the board
// edge and fading to transparent towards the centre, which stays bare.
internal sealed class ArenaOvertimeShade : MaskableGraphic
{
    // Ring insets from the edge toward the centre, as a share of the shorter side.
    private static readonly float[] Insets = { 0f, 0.025f, 0.070f };
    // Strongest at the very board edge, transparent at the innermost ring.
    private static readonly float[] Alphas = { 0.95f, 0.55f, 0f };
    /// <summary>
    /// Starts below zero so the first Set call always differs and marks the mesh dirty, even for 0.
    /// </summary>
    private float strength = -1f;

    internal void Set(float value)
    {
        // Skips rebuilding the mesh for changes under 0.003, so a slowly animated strength does
        // not rebuild it every frame.
        if (Mathf.Abs(value - strength) < 0.003f) return;
        strength = value;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        // Zero or negative strength leaves the mesh empty, so nothing is drawn.
        if (strength <= 0f) return;
        var r = GetPixelAdjustedRect();
        float extent = Mathf.Min(r.width, r.height);
        for (int ring = 0; ring < Insets.Length; ring++)
        {
            float inset = Insets[ring] * extent;
            var c = new Color(0.95f, 0.02f, 0.02f, Alphas[ring] * strength);
            mesh.AddVert(new Vector2(r.xMin + inset, r.yMin + inset), c, Vector2.zero);
            mesh.AddVert(new Vector2(r.xMin + inset, r.yMax - inset), c, Vector2.zero);
            mesh.AddVert(new Vector2(r.xMax - inset, r.yMax - inset), c, Vector2.zero);
            mesh.AddVert(new Vector2(r.xMax - inset, r.yMin + inset), c, Vector2.zero);
        }
        // Ring 0 is the outer board edge; each strip joins a ring to the next one inward.
        for (int ring = 0; ring < Insets.Length - 1; ring++)
            for (int side = 0; side < 4; side++)
            {
                // Vertex index is ring * 4 + corner; side 3 wraps to corner 0 to close the loop,
                // e.g. ring 1 side 3 joins vertices 7 and 4.
                int a = ring * 4 + side, b = ring * 4 + (side + 1) % 4;
                // Two triangles per side make one quad between this ring and the next one inward.
                mesh.AddTriangle(a, b, a + 4);
                mesh.AddTriangle(b, b + 4, a + 4);
            }
    }
}
