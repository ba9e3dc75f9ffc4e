/*
 * Draws a pulsing black outline for spell targeting into one camera on that side's preview layer,
 * using the shape from ArenaSpellOutlineShape. The mesh is rebuilt only when radius or distance
 * changes, and its alpha follows game time every frame.
 */
using UnityEngine;

internal sealed class ArenaSpellPreviewOutline : System.IDisposable
{
    private readonly Material material;
    private readonly Mesh mesh = new Mesh
    {
        name = "Spell placement pulsing black boundary",
        hideFlags = HideFlags.HideAndDontSave,
    };
    private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    private Vector3[] vertices;
    /// <summary>
    /// A start value of -1 makes the first Draw with a non-negative radius build the mesh.
    /// </summary>
    private float previousRadius = -1f;
    private float previousDistance = -1f;

    internal ArenaSpellPreviewOutline()
    {
        var source = new Material(Shader.Find("UI/Default"))
        {
            name = "Black spell targeting outline",
            color = Color.black,
            mainTexture = Texture2D.whiteTexture,
        };
        try { material = ArenaSpellRendering.Create(source, 5000); }
        finally { Object.Destroy(source); }
        mesh.MarkDynamic();
    }

    internal void Draw(
        Camera camera, int side, Vector3 point, float radius, float distance)
    {
        // Changes of 0.0001 or less are ignored, so tiny jitter does not trigger a rebuild.
        if (Mathf.Abs(radius - previousRadius) > 0.0001f ||
            Mathf.Abs(distance - previousDistance) > 0.0001f)
        {
            Build(radius, distance);
            previousRadius = radius;
            previousDistance = distance;
        }
        block.SetColor("_Color", new Color(
            0f, 0f, 0f, ArenaSpellOutlineShape.Alpha(Time.time)));
        // Side 0 turns the shape's local z toward world +x and other sides toward -x; the small
        // lift keeps the outline just above the floor.
        var rotation = Quaternion.LookRotation(
            side == 0 ? Vector3.right : Vector3.left);
        Graphics.DrawMesh(mesh,
            Matrix4x4.TRS(point + Vector3.up * 0.045f, rotation, Vector3.one),
            material, ArenaSession.PreviewLayer(side), camera, 0, block,
            UnityEngine.Rendering.ShadowCastingMode.Off, false);
    }

    /// <summary>
    /// Each outline point yields an outer and an inner vertex, half the band width on either side
    /// of the radius.
    /// </summary>
    private void Build(float radius, float distance)
    {
        int count = ArenaSpellOutlineShape.Count(distance);
        // Topology is rebuilt only when the point count changes, for example from 96 to 98 points
        // (192 to 196 vertices); otherwise only positions are updated.
        if (vertices == null || vertices.Length != count * 2)
        {
            vertices = new Vector3[count * 2];
            var colors = new Color[count * 2];
            var triangles = new int[count * 6];
            for (int index = 0; index < count; ++index)
            {
                int inner = index * 2;
                // The modulo wraps the last point's quad back to point 0, closing the loop.
                int outer = ((index + 1) % count) * 2;
                int cursor = index * 6;
                colors[inner] = colors[inner + 1] = Color.white;
                triangles[cursor] = inner;
                triangles[cursor + 1] = outer;
                triangles[cursor + 2] = outer + 1;
                triangles[cursor + 3] = inner;
                triangles[cursor + 4] = outer + 1;
                triangles[cursor + 5] = inner + 1;
            }
            mesh.Clear();
            mesh.vertices = vertices;
            mesh.colors = colors;
            mesh.triangles = triangles;
        }
        float half = ArenaSpellOutlineShape.Width(radius) * 0.5f;
        for (int index = 0; index < count; ++index)
        {
            ArenaSpellOutlineShape.Point(
                index, radius + half, distance, out float ox, out float oz);
            ArenaSpellOutlineShape.Point(
                index, radius - half, distance, out float ix, out float iz);
            vertices[index * 2] = new Vector3(ox, 0f, oz);
            vertices[index * 2 + 1] = new Vector3(ix, 0f, iz);
        }
        // Positions are assigned after the topology, so the mesh and the vertex array always match
        // in length.
        mesh.vertices = vertices;
        mesh.RecalculateBounds();
    }

    /// <summary>
    /// Destroys the mesh and material, which were created by this object.
    /// </summary>
    public void Dispose()
    {
        if (mesh) Object.Destroy(mesh);
        if (material) Object.Destroy(material);
    }
}
