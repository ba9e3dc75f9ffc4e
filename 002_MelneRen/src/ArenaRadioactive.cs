/*
 * Builds merged, per-material meshes for an animated radioactive zone effect and draws them for
 * chosen cameras through Graphics.DrawMesh. ArenaRadioactiveFrame owns the meshes: Update samples
 * each asset instance's pose for a given age and writes scaled, optionally ground-following
 * vertices, then Draw queues the batches plus camera-facing symbol quads rebuilt for the current
 * camera. ArenaRadioactiveVisual drives a frame for a live zone, updating at most 30 times per
 * second of zone age and drawing from Camera.onPreCull. ArenaRadioactivePreview does the same for
 * a card blueprint at a cursor position, at fixed opacity. Update must run before Draw, because
 * Draw reuses the time, scale, point and opacity that Update stored.
 */
#nullable disable
using System;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Owns Unity meshes created with HideAndDontSave, so Dispose is the only place they are destroyed.
/// </summary>
internal sealed class ArenaRadioactiveFrame : IDisposable
{
    /// <summary>
    /// One batch per material index that has at least one non-symbol instance; glyph instances
    /// never appear here.
    /// </summary>
    internal readonly Batch[] Batches;
    private readonly int[] glyphs;
    private readonly Mesh[] glyphMeshes;
    private readonly Vector3[][] glyphPoints;
    private readonly Color[][] glyphColors;
    /// <summary>
    /// Material of the first glyph instance; every symbol quad is drawn with it. Left unset when
    /// there are no glyphs, and Draw returns before reading it.
    /// </summary>
    private readonly int glyphMaterial;
    /// <summary>
    /// Stored by Update and reused by Draw, so the symbols follow the same age, scale, anchor and
    /// fade as the batches.
    /// </summary>
    private double time; private float scale, opacity; private Vector3 point; private bool conform;

    internal sealed class Batch
    {
        internal Mesh Mesh;
        internal int Material;
        internal int[] Instances;
        internal int[] Offsets;
        internal Vector3[] Points;
        internal Color[] Colors;
    }

    /// <summary>
    /// Vertex positions and colours are only allocated here; UVs and triangles are fixed at
    /// construction and never rebuilt.
    /// </summary>
    internal ArenaRadioactiveFrame(bool includeGlyphs = true)
    {
        ArenaRadioactiveAssets.Definition data = ArenaRadioactiveAssets.Data;
        ArenaRadioactiveAssets.Shape[] shapes = ArenaRadioactiveAssets.Shapes;
        System.Collections.Generic.List<Batch> list = new System.Collections.Generic.List<Batch>();
        for (int material = 0; material < data.materials.Length; material++)
        {
            // Indices into data.instances whose shape uses this material, excluding the
            // camera-facing symbols, which get their own meshes below.
            int[] indices = Enumerable.Range(0, data.instances.Length)
                .Where(i => data.instances[i].role != "radioactiveGlyph" && shapes[data.instances[i].mesh].Material == material)
                .ToArray();
            if (indices.Length == 0) continue;
            // Total vertices across all shapes in the batch. For shapes of 4 and 6 vertices the
            // batch holds 10, with offsets 0 and 4, and the second shape's index 0 becomes 4.
            int vertexCount = indices.Sum(i => shapes[data.instances[i].mesh].Vertices.Length);
            int vertexCursor = 0;
            Vector2[] uv = new Vector2[vertexCount];
            System.Collections.Generic.List<int> faces = new System.Collections.Generic.List<int>();
            int[] offsets = new int[indices.Length];
            for (int i = 0; i < indices.Length; i++)
            {
                ArenaRadioactiveAssets.Shape s = shapes[data.instances[indices[i]].mesh];
                offsets[i] = vertexCursor;
                Array.Copy(s.UV, 0, uv, vertexCursor, s.UV.Length);
                foreach (int index in s.Indices) faces.Add(vertexCursor + index);
                vertexCursor += s.Vertices.Length;
            }
            Mesh mesh = new Mesh { name = "Radioactive reusable fog batch " + material, hideFlags = HideFlags.HideAndDontSave };
            mesh.MarkDynamic();
            Batch batch = new Batch { Mesh = mesh, Material = material, Instances = indices, Offsets = offsets, Points = new Vector3[vertexCount], Colors = new Color[vertexCount] };
            mesh.vertices = batch.Points; mesh.uv = uv; mesh.colors = batch.Colors; mesh.triangles = faces.ToArray();
            list.Add(batch);
        }
        Batches = list.ToArray();
        // Passing false yields an empty glyph list, so only the batches are built and drawn.
        glyphs = includeGlyphs
            ? Enumerable.Range(0, data.instances.Length).Where(i => data.instances[i].role == "radioactiveGlyph").ToArray()
            : Array.Empty<int>();
        if (glyphs.Length == 0) return;
        glyphMaterial = shapes[data.instances[glyphs[0]].mesh].Material;
        glyphMeshes = new Mesh[2]; glyphPoints = new Vector3[2][]; glyphColors = new Color[2][];
        // Each symbol is a quad: 4 vertices and 6 triangle indices.
        Vector2[] glyphUv = new Vector2[glyphs.Length * 4]; int[] glyphFaces = new int[glyphs.Length * 6];
        for (int i = 0; i < glyphs.Length; i++)
        {
            int v = i * 4, f = i * 6;
            glyphUv[v] = new Vector2(0f, 0f); glyphUv[v + 1] = new Vector2(1f, 0f); glyphUv[v + 2] = new Vector2(1f, 1f); glyphUv[v + 3] = new Vector2(0f, 1f);
            // Two triangles (v, v+1, v+2) and (v, v+2, v+3) cover the quad, matching the corner
            // order written in Draw.
            glyphFaces[f] = v; glyphFaces[f + 1] = v + 1; glyphFaces[f + 2] = v + 2; glyphFaces[f + 3] = v; glyphFaces[f + 4] = v + 2; glyphFaces[f + 5] = v + 3;
        }
        // Two sets of symbol meshes and arrays, one per view index, so quads oriented toward one
        // camera are not overwritten when the other view is drawn.
        for (int view = 0; view < 2; view++)
        {
            Mesh mesh = new Mesh { name = "Radioactive camera-facing symbols " + view, hideFlags = HideFlags.HideAndDontSave };
            mesh.MarkDynamic(); glyphMeshes[view] = mesh; glyphPoints[view] = new Vector3[glyphUv.Length]; glyphColors[view] = new Color[glyphUv.Length];
            mesh.vertices = glyphPoints[view]; mesh.colors = glyphColors[view]; mesh.uv = glyphUv; mesh.triangles = glyphFaces;
        }
    }

    /// <summary>
    /// Vertices are written relative to worldPoint; Draw adds it back through a translation matrix.
    /// </summary>
    internal void Update(double age, Vector3 worldPoint, float areaScale, float alpha, bool projectGround = true)
    {
        time = Math.Max(0.0, age); point = worldPoint; scale = areaScale;
        // Nearly transparent frames skip all vertex work. The meshes keep their previous contents,
        // but Draw also returns early at the same threshold.
        opacity = Mathf.Clamp01(alpha); conform = projectGround; if (opacity <= 0.001f) return;
        foreach (Batch batch in Batches)
        {
            for (int draw = 0; draw < batch.Instances.Length; draw++)
            {
                int instance = batch.Instances[draw];
                ArenaRadioactiveAssets.Pose pose = ArenaRadioactiveAssets.Sample(instance, time);
                Matrix4x4 matrix = Matrix4x4.TRS(pose.Position, pose.Rotation, pose.Scale);
                ArenaRadioactiveAssets.Shape shape = ArenaRadioactiveAssets.Shapes[ArenaRadioactiveAssets.Data.instances[instance].mesh];
                Color color = new Color(1f, 1f, 1f, Mathf.Clamp01(pose.Alpha * opacity));
                for (int vertex = 0; vertex < shape.Vertices.Length; vertex++)
                {
                    // The instance pose is applied first, then the whole effect is scaled. With a
                    // zone radius of 6 and an authorRadius of 3, scale is 2.
                    Vector3 p = matrix.MultiplyPoint3x4(shape.Vertices[vertex]) * scale;
                    // Follows the terrain: with the anchor at y 2 and ground height 3.5 under the
                    // vertex, the vertex rises by 1.5.
                    if (conform) p.y += ArenaSpellPlacement.Height(point.x + p.x, point.z + p.z) - point.y;
                    batch.Points[batch.Offsets[draw] + vertex] = p; batch.Colors[batch.Offsets[draw] + vertex] = color;
                }
            }
            // The arrays were rewritten in place, so they are assigned again to push the new data
            // into the mesh.
            batch.Mesh.vertices = batch.Points; batch.Mesh.colors = batch.Colors;
            // Fixed bounds instead of recalculation, never smaller than 8 on any axis. At scale 2
            // the size is (32, 16, 32); at scale 0.25 it is (8, 8, 8).
            batch.Mesh.bounds = new Bounds(Vector3.up * scale, new Vector3(Mathf.Max(8f, 16f * scale), Mathf.Max(8f, 8f * scale), Mathf.Max(8f, 16f * scale)));
        }
    }

    internal void Draw(Camera camera, int view, bool preview = false)
    {
        if (opacity <= 0.001f) return;
        // Any view other than 0 or 1 falls onto the two symbol meshes that exist.
        view = Mathf.Clamp(view, 0, 1);
        Matrix4x4 translation = Matrix4x4.Translate(point);
        // Drawn for this camera only, on layer 0, without shadows or light probes.
        foreach (Batch batch in Batches) Graphics.DrawMesh(batch.Mesh, translation, ArenaRadioactiveAssets.Overlays[batch.Material], 0, camera, 0, null, UnityEngine.Rendering.ShadowCastingMode.Off, false);
        if (glyphs.Length == 0) return;
        // The symbols are rebuilt on every Draw call from this camera's right and up axes, so they
        // face whoever is drawing.
        Vector3 right = camera.transform.right, up = camera.transform.up;
        for (int g = 0; g < glyphs.Length; g++)
        {
            ArenaRadioactiveAssets.Pose pose = ArenaRadioactiveAssets.Sample(glyphs[g], time);
            // Treats the pose as a pure roll about z. A 90° roll has z = w ≈ 0.707, atan2 gives
            // 45° and doubling restores 90°.
            float angle = 2f * Mathf.Atan2(pose.Rotation.z, pose.Rotation.w), c = Mathf.Cos(angle), s = Mathf.Sin(angle);
            // Half-extent vectors in the camera plane: pose scale x spans the rolled right axis
            // and pose scale y spans the rolled up axis.
            Vector3 axis = (right * c + up * s) * (pose.Scale.x * scale * 0.5f), normal = (-right * s + up * c) * (pose.Scale.y * scale * 0.5f);
            Vector3 p = pose.Position * scale; if (conform) p.y += ArenaSpellPlacement.Height(point.x + p.x, point.z + p.z) - point.y;
            int v = g * 4;
            // Corners follow the UV order set in the constructor: bottom-left, bottom-right,
            // top-right, top-left.
            glyphPoints[view][v] = p - axis - normal; glyphPoints[view][v + 1] = p + axis - normal; glyphPoints[view][v + 2] = p + axis + normal; glyphPoints[view][v + 3] = p - axis + normal;
            Color color = new Color(1f, 1f, 1f, Mathf.Clamp01(pose.Alpha * opacity));
            for (int i = 0; i < 4; i++) glyphColors[view][v + i] = color;
        }
        // Unlike the batches, symbol bounds are recalculated because the quads move with the
        // camera.
        Mesh symbols = glyphMeshes[view];
        symbols.vertices = glyphPoints[view]; symbols.colors = glyphColors[view]; symbols.RecalculateBounds();
        Graphics.DrawMesh(symbols, translation, ArenaRadioactiveAssets.Overlays[glyphMaterial], 0, camera, 0, null, UnityEngine.Rendering.ShadowCastingMode.Off, false);
    }

    /// <summary>
    /// glyphMeshes stays null when no glyphs were built.
    /// </summary>
    public void Dispose()
    {
        foreach (Batch batch in Batches) if (batch.Mesh) UnityEngine.Object.Destroy(batch.Mesh);
        if (glyphMeshes != null) foreach (Mesh mesh in glyphMeshes) if (mesh) UnityEngine.Object.Destroy(mesh);
    }
}

/// <summary>
/// Visual-only counterpart of a radioactive zone. It draws through camera callbacks rather than
/// through renderers on Root.
/// </summary>
internal sealed class ArenaRadioactiveVisual : IDisposable, IArenaSpellVisual
{
    internal readonly GameObject Root;
    private readonly ArenaRadioactiveSystem.Zone zone;
    private readonly ArenaSession session;
    private readonly ArenaSpellUnitMask mask;
    private readonly Camera editorCamera;
    private readonly ArenaRadioactiveFrame frame;
    private bool disposed;
    GameObject IArenaSpellVisual.Root { get { return Root; } }
    /// <summary>
    /// Centred 1.5 above the zone. A radius of 6 gives an 18 × 8 × 18 box.
    /// </summary>
    Bounds IArenaSpellVisual.Bounds { get { return new Bounds(Root.transform.position + Vector3.up * 1.5f, new Vector3(zone.Radius * 3f, 8f, zone.Radius * 3f)); } }
    /// <summary>
    /// Last drawn 1/30-second step. int.MinValue guarantees that the first Draw call updates.
    /// </summary>
    private int step = int.MinValue;

    /// <summary>
    /// The scene's spell mask, when present, is given this visual and told to remove it on Dispose.
    /// </summary>
    internal ArenaRadioactiveVisual(Transform parent, ArenaRadioactiveSystem.Zone zone, ArenaSession session)
    {
        this.zone = zone; this.session = session;
        Root = new GameObject("Radioactive Zone • visual only"); Root.transform.SetParent(parent, false); Root.transform.position = zone.Point;
        frame = new ArenaRadioactiveFrame();
        mask = ArenaSpellSimulation.Mask(parent.gameObject.scene);
        mask?.Add(this);
        // Inside the unit editor there is no session, so the editor's private m_Camera field is
        // read through reflection to know which camera to draw for.
        Landfall.TABS.UnitEditor.UnitEditorManager editor = parent.GetComponentInParent<Landfall.TABS.UnitEditor.UnitEditorManager>();
        if (editor)
            editorCamera = HarmonyLib.AccessTools.Field(typeof(Landfall.TABS.UnitEditor.UnitEditorManager), "m_Camera").GetValue(editor) as Camera;
        // Must be paired with the unsubscribe in Dispose, or the static event keeps calling a
        // disposed visual.
        Camera.onPreCull += BeforeCamera;
        // Negative age lands on step −30, which differs from int.MinValue, so the mesh is built at
        // age 0 while the zone clock decides opacity.
        Draw(-1d);
    }

    internal void Draw(double age)
    {
        // Quantised to 30 steps per second; ages 1.034 and 1.05 both give step 31, so the second
        // call does nothing.
        int step = (int)Math.Floor(age * 30d);
        if (step == this.step) return;
        this.step = step;
        frame.Update(Math.Max(0d, age), zone.Point, zone.Radius / ArenaRadioactiveAssets.Data.authorRadius, zone.Clock.Opacity(age));
    }

    /// <summary>
    /// Runs for every camera before culling. Draw queues meshes for that camera alone.
    /// </summary>
    private void BeforeCamera(Camera camera)
    {
        if (disposed || !Root || !Root.activeInHierarchy || !camera) return;
        if (session)
        {
            if (!session.UsesCamera(camera)) return;
            // The side-0 camera uses view 0; every other session camera shares view 1.
            frame.Draw(camera, camera == session.CameraForSide(0) ? 0 : 1);
        }
        else if (camera == editorCamera)
            frame.Draw(camera, 0);
    }

    /// <summary>
    /// Idempotent: the disposed flag stops repeated teardown and stops the callback from drawing
    /// after release.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true; Camera.onPreCull -= BeforeCamera; mask?.Remove(this);
        frame.Dispose();
        if (Root) UnityEngine.Object.Destroy(Root);
    }
}

/// <summary>
/// Unlike the live visual, this carries no mask registration or camera hook; the caller drives Draw
/// every frame.
/// </summary>
internal sealed class ArenaRadioactivePreview : IDisposable
{
    private readonly ArenaRadioactiveFrame frame;
    private Vector3 point; private int previous = int.MinValue;
    private float radius = -1f;

    /// <summary>
    /// Ensure is called before the frame is built, because the frame constructor reads the asset
    /// data and shapes.
    /// </summary>
    internal ArenaRadioactivePreview() { ArenaRadioactiveAssets.Ensure(); frame = new ArenaRadioactiveFrame(); }

    internal void Draw(Camera camera, int side, Landfall.TABS.UnitBlueprint blueprint, Vector3 position)
    {
        // Radius comes from the blueprint's card stats, so switching cards changes the preview
        // size.
        int step = Mathf.FloorToInt(Time.time * 30f); float value = ArenaCardStats.Radius(blueprint);
        // The preview is rebuilt when the 30 Hz step, the cursor position or the card radius
        // changes.
        if (step != previous || point != position || radius != value)
        {
            previous = step; point = position; radius = value;
            // Game time is used as the age, so the preview animates continuously at a fixed 0.72
            // opacity.
            frame.Update(Time.time, position, value / ArenaRadioactiveAssets.Data.authorRadius, 0.72f);
        }
        // Reports the same box shape as the live visual's Bounds to the scene mask for this
        // camera.
        ArenaSpellSimulation.Mask(camera.gameObject.scene)?.PreviewBounds(camera, new Bounds(position + Vector3.up * 1.5f, new Vector3(value * 3f, 8f, value * 3f)));
        frame.Draw(camera, side, true);
    }
    public void Dispose() { frame.Dispose(); }
}

/// <summary>
/// Releases the shared radioactive assets after MelneRen's own OnDestroy has run.
/// </summary>
[HarmonyPatch(typeof(MelneRen), "OnDestroy")]
internal static class ArenaRadioactiveReleasePatch { private static void Postfix() { ArenaRadioactiveAssets.Release(); } }
