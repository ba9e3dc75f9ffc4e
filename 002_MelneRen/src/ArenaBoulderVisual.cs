/*
 * Draws a rolling boulder as a hierarchy: a root facing along plus or minus x, an axle carrying
 * the stone model, and a flat contact shadow. Draw places and spins the parts for a rolled
 * distance and fades the shadow. While the boulder sinks, Draw calls ClipAtGround, which rebuilds
 * a dynamic mesh keeping only the stone surface above the floor. The constructor registers the
 * visual with the scene's spell mask when there is one, and Dispose removes it and frees the root
 * and the generated mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

internal sealed class ArenaBoulderVisual : IDisposable, IArenaSpellVisual
{
    public GameObject Root { get; private set; }
    private readonly Transform axle, stone, shadow;
    private readonly Renderer shadowRenderer;
    private readonly ArenaSpellUnitMask mask;
    private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    private readonly float size;
    /// <summary>
    /// Created on the first sinking frame; from then on it stays the stone's shared mesh.
    /// </summary>
    private Mesh sinkMesh;
    private Vector3[] sourceVertices, sourceNormals;
    private Vector2[] sourceUV;
    private int[] sourceIndices;
    /// <summary>
    /// Scratch space for one clipped triangle, because a triangle cut by one plane keeps at most
    /// four corners.
    /// </summary>
    private readonly Clip[] polygon = new Clip[4];
    private readonly List<Vector3> clippedVertices = new List<Vector3>(), clippedNormals = new List<Vector3>();
    private readonly List<Vector2> clippedUV = new List<Vector2>();
    private readonly List<int> clippedIndices = new List<int>();

    internal ArenaBoulderVisual(Transform parent, Vector3 point, int direction, float size)
    {
        ArenaBoulderAssets.Ensure();
        this.size = size;
        Root = new GameObject("Boulder spell");
        Root.transform.SetParent(parent, false);
        Root.transform.position = point;
        // A positive direction faces +x and a negative one faces -x.
        Root.transform.rotation = Quaternion.LookRotation(new Vector3(direction, 0, 0));
        var axleObject = new GameObject("Grounded rolling axle");
        axle = axleObject.transform;
        axle.SetParent(Root.transform, false);
        stone = ArenaBoulderAssets.StaticModel(axle).transform;
        stone.GetComponent<Renderer>().sharedMaterial = ArenaBoulderAssets.BattleMaterial;

        var shadowObject = new GameObject("Soft ground contact");
        shadow = shadowObject.transform;
        shadow.SetParent(Root.transform, false);
        var filter = shadowObject.AddComponent<MeshFilter>();
        filter.sharedMesh = ArenaBoulderAssets.Shadow;
        shadowRenderer = shadowObject.AddComponent<MeshRenderer>();
        shadowRenderer.sharedMaterial = ArenaBoulderAssets.ShadowMaterial;
        shadowRenderer.shadowCastingMode = ShadowCastingMode.Off;

        mask = ArenaSpellSimulation.Mask(parent.gameObject.scene);
        mask?.Add(this);
        // Starts unrolled, unsunk and fully opaque.
        Draw(point, 0, 0, 1);
    }

    internal void Draw(Vector3 floor, float distance, float sink, float opacity)
    {
        // Smoothstep of sink: 0 gives 0 and 1 gives 1, and .25 gives .0625 × 2.5 = .15625.
        float sinkCurve = sink * sink * (3 - 2 * sink);
        const float scale = .88f;
        // At full sink with size 1, the root drops 3.7 × .88 = 3.256 units below the floor.
        Root.transform.position = floor - Vector3.up * (3.7f * size * scale * sinkCurve);
        Root.transform.localScale = Vector3.one * size;
        float turns = ArenaBoulderRules.VisualTurns(distance, ArenaBoulderAssets.Data.rollingDistance, size);
        axle.localPosition = Vector3.up * (ArenaBoulderAssets.Support(turns) * scale);
        axle.localRotation = Quaternion.Euler(turns * 360, 0, 0);
        stone.localPosition = Vector3.zero;
        // Raises the shadow in the size-scaled local space by the same amount the root dropped,
        // keeping it just above the floor.
        shadow.localPosition = new Vector3(0, .015f + 3.7f * scale * sinkCurve, 0);
        shadow.localScale = new Vector3(2.05f * scale, .01f, 1.75f * scale);
        // The shadow fades as the boulder sinks and is invisible at full sink.
        block.SetColor("_Color", new Color(1, 1, 1, opacity * (1 - sinkCurve)));
        shadowRenderer.SetPropertyBlock(block);
        // The clip plane sits .01 above the floor, and only sinking frames rebuild the mesh.
        if (sink > 0) ClipAtGround(floor.y + .01f);
    }

    private void ClipAtGround(float height)
    {
        // The source arrays are copied once here and reused on every later clip.
        if (!sinkMesh)
        {
            sourceVertices = ArenaBoulderAssets.Mesh.vertices;
            sourceNormals = ArenaBoulderAssets.Mesh.normals;
            sourceUV = ArenaBoulderAssets.Mesh.uv;
            sourceIndices = ArenaBoulderAssets.Mesh.triangles;
            sinkMesh = new Mesh
            {
                name = "Boulder sinking surface",
                hideFlags = HideFlags.HideAndDontSave
            };
            sinkMesh.MarkDynamic();
            stone.GetComponent<MeshFilter>().sharedMesh = sinkMesh;
        }
        clippedVertices.Clear();
        clippedNormals.Clear();
        clippedUV.Clear();
        clippedIndices.Clear();
        // Read after Draw has moved the transforms, so heights match this frame's pose.
        Matrix4x4 world = stone.localToWorldMatrix;
        for (int triangle = 0; triangle < sourceIndices.Length; triangle += 3)
        {
            // Walks each edge from the previous corner to the current one, starting with the edge
            // from the third corner back to the first.
            Clip previous = Point(sourceIndices[triangle + 2]), current;
            int count = 0;
            for (int i = 0; i < 3; ++i)
            {
                current = Point(sourceIndices[triangle + i]);
                // The edge crosses the plane, so the crossing point is inserted.
                if ((previous.Height >= 0) != (current.Height >= 0))
                {
                    // Fraction along the edge where the height reaches zero: heights .3 and -.1
                    // give .3 / .4 = .75.
                    float amount = previous.Height / (previous.Height - current.Height);
                    polygon[count++] = new Clip
                    {
                        Point = Vector3.Lerp(previous.Point, current.Point, amount),
                        Normal = Vector3.Lerp(previous.Normal, current.Normal, amount),
                        UV = Vector2.Lerp(previous.UV, current.UV, amount)
                    };
                }
                // Corners on or above the plane are kept.
                if (current.Height >= 0) polygon[count++] = current;
                previous = current;
            }
            // Fans the kept polygon into triangles: 3 corners give one triangle, 4 give two, and
            // fewer give none.
            for (int i = 1; i < count - 1; ++i)
            {
                Append(polygon[0]);
                Append(polygon[i]);
                Append(polygon[i + 1]);
            }
        }
        // Clearing first prevents old triangles from indexing past a shorter vertex list.
        sinkMesh.Clear();
        sinkMesh.SetVertices(clippedVertices);
        sinkMesh.SetNormals(clippedNormals);
        sinkMesh.SetUVs(0, clippedUV);
        sinkMesh.SetTriangles(clippedIndices, 0);
        sinkMesh.RecalculateBounds();

        // Position, normal and UV stay in mesh space, and only Height uses world space, as the
        // signed distance above the plane.
        Clip Point(int i)
        {
            return new Clip
            {
                Point = sourceVertices[i],
                Normal = sourceNormals[i],
                UV = sourceUV[i],
                Height = world.MultiplyPoint3x4(sourceVertices[i]).y - height
            };
        }
        // Each corner gets its own vertex, so no vertices are shared between output triangles.
        void Append(Clip value)
        {
            clippedIndices.Add(clippedVertices.Count);
            clippedVertices.Add(value.Point);
            clippedNormals.Add(value.Normal);
            clippedUV.Add(value.UV);
        }
    }

    /// <summary>
    /// A cube of side 3.7 × size × .88 centred 1.7 × size × .88 above the root.
    /// </summary>
    public Bounds Bounds =>
        new Bounds(Root.transform.position + Vector3.up * (1.7f * size * .88f), Vector3.one * (3.7f * size * .88f));

    public void Dispose()
    {
        mask?.Remove(this);
        if (Root)
        {
            // Deactivating hides the root at once, because Destroy takes effect only later in the
            // frame.
            Root.SetActive(false);
            UnityEngine.Object.Destroy(Root);
            Root = null;
        }
        // The sink mesh is not a component of the root, so it is destroyed separately.
        if (sinkMesh) UnityEngine.Object.Destroy(sinkMesh);
    }

    /// <summary>
    /// Interpolated crossing points leave Height at zero, since it is only read for source corners.
    /// </summary>
    private struct Clip
    {
        internal Vector3 Point, Normal;
        internal Vector2 UV;
        internal float Height;
    }
}
