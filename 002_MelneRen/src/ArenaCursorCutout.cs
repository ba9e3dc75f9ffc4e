/*
 * Keeps a copy of a mesh whose UV0 holds each vertex's screen position divided by screen height,
 * for a cutout around the cursor. The constructor clones the mesh and appends a second copy of
 * every triangle list, so submesh i and submesh i + original count hold the same triangles. Update
 * reprojects only when the combined matrix, screen size or viewport has changed. MaskTransform
 * gives the scale and offset that centre those UVs on the cursor, and Dispose destroys the clone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

internal sealed class ArenaCursorCutout : IDisposable
{
    internal const float CoreFraction = 0.5531915f;

    private readonly Vector3[] source;
    private readonly List<Vector2> projected;
    private Matrix4x4 lastMatrix;
    private Rect lastViewport;
    private int lastWidth;
    private int lastHeight;
    private bool built;

    internal readonly Mesh Mesh;

    internal ArenaCursorCutout(Mesh original)
    {
        source = original.vertices;
        projected = new List<Vector2>(source.Length);
        Mesh = UnityEngine.Object.Instantiate(original);
        Mesh.name = "Arena cached cursor projection - " + original.name;

        Mesh.subMeshCount = original.subMeshCount * 2;
        for (int subMesh = 0; subMesh < original.subMeshCount; subMesh++)
        {
            Mesh.SetTriangles(original.GetTriangles(subMesh),
                subMesh + original.subMeshCount, false);
        }
    }

    /// <summary>
    /// For a 1080-pixel screen, 52 stays inside [32, 90], so radius = 104 / 0.5531915 ≈ 188 and
    /// scale ≈ 5.74. Applied as uv * scale + offset, a pixel p maps to 0.5 + (p − cursor) / 188,
    /// which puts the cursor at 0.5.
    /// </summary>
    internal static void MaskTransform(Vector2 cursor, out Vector2 scale, out Vector2 offset)
    {
        float radius = 2f * Mathf.Clamp(52f * Screen.height / 1080f, 32f, 90f) / CoreFraction;
        scale = Vector2.one * (Screen.height / radius);
        offset = Vector2.one * 0.5f - cursor / radius;
    }

    internal void Update(Camera camera, Transform transform)
    {
        Matrix4x4 matrix = camera.projectionMatrix * camera.worldToCameraMatrix * transform.localToWorldMatrix;
        Rect viewport = camera.pixelRect;
        if (built && matrix == lastMatrix && lastHeight == Screen.height
                && lastWidth == Screen.width
                && viewport.x == lastViewport.x && viewport.y == lastViewport.y
                && viewport.width == lastViewport.width && viewport.height == lastViewport.height)
        {
            return;
        }

        built = true;
        lastMatrix = matrix;
        lastHeight = Screen.height;
        lastWidth = Screen.width;
        lastViewport = viewport;
        projected.Clear();
        for (int index = 0; index < source.Length; index++)
        {
            Vector3 point = source[index];
            Vector4 clip = matrix * new Vector4(point.x, point.y, point.z, 1f);
            // A w near zero is replaced by ±0.00001 with the same sign, which avoids dividing by
            // zero for vertices on the camera plane.
            float w = Mathf.Abs(clip.w) < 0.00001f
                ? (clip.w < 0f ? -0.00001f : 0.00001f) : clip.w;
            // Both axes are divided by Screen.height, so the units stay square whatever the aspect
            // ratio.
            projected.Add(new Vector2(
                viewport.x + (clip.x / w + 1f) * viewport.width * 0.5f,
                viewport.y + (clip.y / w + 1f) * viewport.height * 0.5f)
                / Screen.height);
        }
        Mesh.SetUVs(0, projected);
    }

    public void Dispose()
    {
        if (Mesh) UnityEngine.Object.Destroy(Mesh);
    }
}
