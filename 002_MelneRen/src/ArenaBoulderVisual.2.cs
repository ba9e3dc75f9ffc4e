/*
 * Builds and animates a rolling, sinking boulder for a spell. The constructor creates a root
 * turned to face along world x by the sign of `direction`, an axle child holding the stone model,
 * and a flat contact-shadow child, then registers with the scene's unit mask when one exists. Each
 * `Draw` lowers the root by an eased sink amount, spins and lifts the axle from the rolled
 * distance, and fades the shadow. Once `sink` is above zero it also cuts the stone mesh at the
 * floor, so only the part above ground is rendered. `Dispose` unregisters and destroys the objects
 * and the generated mesh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

internal sealed class ArenaBoulderVisual : System.IDisposable, IArenaSpellVisual
{
    private readonly Transform axle;
    private readonly Transform stone;
    private readonly Transform shadow;
    private readonly Renderer shadowRenderer;
    /// <summary>
    /// One block is reused on every `Draw` to set the shadow's colour per renderer, leaving the
    /// shared shadow material unchanged.
    /// </summary>
    private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    private readonly ArenaSpellUnitMask mask;
    private readonly float size;
    /// <summary>
    /// Created on the first `Draw` with a positive sink; from then on the stone renders this
    /// per-instance mesh instead of the shared model mesh.
    /// </summary>
    private Mesh sinkMesh;
    private Vector3[] sourceVertices, sourceNormals;
    private Vector2[] sourceUV;
    private int[] sourceIndices;
    /// <summary>
    /// Clipping one triangle against a single plane leaves at most four corners (a quad when one
    /// corner is below), so four slots are enough.
    /// </summary>
    private readonly Clip[] polygon = new Clip[4];
    /// <summary>
    /// These buffers are cleared and refilled on every clip, so each frame reuses them.
    /// </summary>
    private readonly List<Vector3> clippedVertices = new List<Vector3>();
    private readonly List<Vector3> clippedNormals = new List<Vector3>();
    private readonly List<Vector2> clippedUV = new List<Vector2>();
    private readonly List<int> clippedIndices = new List<int>();

    public GameObject Root { get; private set; }

    /// <summary>
    /// For size 1 the centre sits 1.7 × 0.88 = 1.496 above the root, and the cube's side is 3.7 ×
    /// 0.88 = 3.256.
    /// </summary>
    public Bounds Bounds => new Bounds(
        Root.transform.position + Vector3.up * (1.7f * size * 0.88f),
        Vector3.one * (3.7f * size * 0.88f));

    internal ArenaBoulderVisual(Transform parent, Vector3 point, int direction, float size)
    {
        ArenaBoulderAssets.Ensure();
        this.size = size;
        Root = new GameObject("Boulder spell");
        Root.transform.SetParent(parent, false);
        Root.transform.position = point;
        Root.transform.rotation = Quaternion.LookRotation(new Vector3(direction, 0f, 0f));

        GameObject axleObject = new GameObject("Grounded rolling axle");
        axle = axleObject.transform;
        axle.SetParent(Root.transform, false);
        stone = ArenaBoulderAssets.StaticModel(axle).transform;
        stone.GetComponent<Renderer>().sharedMaterial = ArenaBoulderAssets.BattleMaterial;
        GameObject contactObject = new GameObject("Soft ground contact");
        shadow = contactObject.transform;
        shadow.SetParent(Root.transform, false);
        contactObject.AddComponent<MeshFilter>().sharedMesh = ArenaBoulderAssets.Shadow;
        shadowRenderer = contactObject.AddComponent<MeshRenderer>();
        shadowRenderer.sharedMaterial = ArenaBoulderAssets.ShadowMaterial;
        shadowRenderer.shadowCastingMode = ShadowCastingMode.Off;

        mask = ArenaSpellSimulation.Mask(parent.gameObject.scene);
        mask?.Add(this);
        // The first draw uses no roll, no sink and full opacity, so the boulder starts upright on
        // the ground.
        Draw(point, 0f, 0f, 1f);
    }

    internal void Draw(Vector3 floor, float distance, float sink, float opacity)
    {
        // Smoothstep easing: sink 0.25 gives 0.0625 × 2.5 = 0.15625, and sink 0.5 gives 0.5.
        // Inputs 0 and 1 map to themselves.
        float eased = sink * sink * (3f - 2f * sink);
        const float sinkSizeMultiplier = 0.88f;
        // At full sink the root drops by 3.7 × size × 0.88. For size 1 that is 3.256, the same
        // height as `Bounds`.
        Root.transform.position = floor - Vector3.up * (3.7f * size * sinkSizeMultiplier * eased);
        Root.transform.localScale = Vector3.one * size;
        float turns = ArenaBoulderRules.VisualTurns(
            distance, ArenaBoulderAssets.Data.rollingDistance, size);
        axle.localPosition = Vector3.up *
            (ArenaBoulderAssets.Support(turns) * sinkSizeMultiplier);
        // One unit of `turns` is one full revolution about the axle's local x axis.
        axle.localRotation = Quaternion.Euler(turns * 360f, 0f, 0f);
        stone.localPosition = Vector3.zero;
        // This rises in the root's scaled space by the amount the root drops, so the shadow stays
        // 0.015 × size above the floor while the stone sinks.
        shadow.localPosition = new Vector3(
            0f, 0.015f + 3.7f * sinkSizeMultiplier * eased, 0f);
        shadow.localScale = new Vector3(
            2.05f * sinkSizeMultiplier, 0.01f,
            1.75f * sinkSizeMultiplier);
        // Alpha falls to zero as the eased sink reaches 1, so the shadow fades out while the stone
        // goes under.
        block.SetColor("_Color", new Color(1f, 1f, 1f, opacity * (1f - eased)));
        shadowRenderer.SetPropertyBlock(block);
        // The clip plane sits 0.01 above the floor.
        if (sink > 0f) ClipAtGround(floor.y + 0.01f);
    }

    private void ClipAtGround(float height)
    {
        // The source arrays are copied once. Later calls only clip them.
        if (!sinkMesh)
        {
            sourceVertices = ArenaBoulderAssets.Mesh.vertices;
            sourceNormals = ArenaBoulderAssets.Mesh.normals;
            sourceUV = ArenaBoulderAssets.Mesh.uv;
            sourceIndices = ArenaBoulderAssets.Mesh.triangles;
            // HideAndDontSave keeps the mesh out of the hierarchy and out of saved scenes, so
            // `Dispose` has to destroy it.
            sinkMesh = new Mesh { name = "Boulder sinking surface", hideFlags = HideFlags.HideAndDontSave };
            sinkMesh.MarkDynamic();
            stone.GetComponent<MeshFilter>().sharedMesh = sinkMesh;
        }

        clippedVertices.Clear();
        clippedNormals.Clear();
        clippedUV.Clear();
        clippedIndices.Clear();
        // The world matrix is used only to measure heights. Output vertices stay in the model's
        // local space.
        Matrix4x4 world = stone.localToWorldMatrix;
        for (int triangle = 0; triangle < sourceIndices.Length; triangle += 3)
        {
            // Starting from the last corner means each edge, including the closing one, is visited
            // once as previous → current.
            Clip previous = Point(sourceIndices[triangle + 2], world, height);
            int count = 0;
            for (int corner = 0; corner < 3; corner++)
            {
                Clip current = Point(sourceIndices[triangle + corner], world, height);
                // An edge crosses the plane when its ends fall on different sides. A height of
                // exactly 0 counts as above, so corners on the plane are kept.
                if ((previous.Height >= 0f) != (current.Height >= 0f))
                {
                    // This is the fraction along the edge where height reaches zero. For example,
                    // 0.3 and −0.1 give 0.3 / 0.4 = 0.75. The signs differ, so the divisor is
                    // never zero.
                    float amount = previous.Height / (previous.Height - current.Height);
                    polygon[count++] = new Clip
                    {
                        Point = Vector3.Lerp(previous.Point, current.Point, amount),
                        Normal = Vector3.Lerp(previous.Normal, current.Normal, amount),
                        UV = Vector2.Lerp(previous.UV, current.UV, amount),
                    };
                }
                // Kept corners follow any crossing point, which keeps the triangle's winding
                // order.
                if (current.Height >= 0f) polygon[count++] = current;
                previous = current;
            }
            // Fan triangulation: 3 corners give one triangle, 4 give two, and 0 (fully below) give
            // none.
            for (int fan = 1; fan < count - 1; fan++)
            {
                Add(polygon[0]);
                Add(polygon[fan]);
                Add(polygon[fan + 1]);
            }
        }
        // The mesh is cleared first so the old triangle indices never point past the new, possibly
        // shorter, vertex list.
        sinkMesh.Clear();
        sinkMesh.SetVertices(clippedVertices);
        sinkMesh.SetNormals(clippedNormals);
        sinkMesh.SetUVs(0, clippedUV);
        sinkMesh.SetTriangles(clippedIndices, 0);
        // The bounds are recomputed so culling follows the shrinking surface.
        sinkMesh.RecalculateBounds();
    }

    /// <summary>
    /// Reads the original local vertex data. `Height` is the vertex's signed world-space distance
    /// above the clip plane.
    /// </summary>
    private Clip Point(int i, Matrix4x4 world, float height) => new Clip
    {
        Point = sourceVertices[i],
        Normal = sourceNormals[i],
        UV = sourceUV[i],
        Height = world.MultiplyPoint3x4(sourceVertices[i]).y - height,
    };

    private void Add(Clip value)
    {
        clippedIndices.Add(clippedVertices.Count);
        clippedVertices.Add(value.Point);
        clippedNormals.Add(value.Normal);
        clippedUV.Add(value.UV);
    }

    private struct Clip { internal Vector3 Point, Normal; internal Vector2 UV; internal float Height; }

    /// <summary>
    /// The root is deactivated at once because `Destroy` only takes effect later in the frame.
    /// Nulling it makes a second call skip the destroy.
    /// </summary>
    public void Dispose()
    {
        mask?.Remove(this);
        if (Root) { Root.SetActive(false); Object.Destroy(Root); Root = null; }
        if (sinkMesh) Object.Destroy(sinkMesh);
    }
}
