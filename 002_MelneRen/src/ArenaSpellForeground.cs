/*
 * Records draws into a camera CommandBuffer that copy the camera image aside, paint part of it
 * back, and redraw health bar UI on top of everything. Capture copies the camera target into an
 * opaque snapshot. It must run before Restore, which uses the quad and material that Capture
 * creates to paint the snapshot's colour back only where stencil bit 128 is set. Healthbars
 * redraws each qualifying health bar's UI graphics in world space with depth and stencil tests
 * off. It keeps one generated mesh per graphic and refills it only after that graphic reports
 * dirty vertices. Dispose destroys every texture, material and mesh made here.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

internal sealed class ArenaSpellForeground : System.IDisposable
{
    /// <summary>
    /// Per-facing cache of graphics and generated meshes, keyed by the component; entries whose
    /// component was destroyed are disposed at the start of Healthbars.
    /// </summary>
    private readonly Dictionary<ArenaHealthbarFacing, Bar> bars =
        new Dictionary<ArenaHealthbarFacing, Bar>();
    /// <summary>
    /// One foreground copy per source UI material, created on first request by HealthMaterial and
    /// kept until Dispose.
    /// </summary>
    private readonly Dictionary<Material, Material> materials = new Dictionary<Material, Material>();
    /// <summary>
    /// Scratch list reused every frame, so destroyed keys can be removed from bars after
    /// enumeration of the dictionary ends.
    /// </summary>
    private readonly List<ArenaHealthbarFacing> removed = new List<ArenaHealthbarFacing>();
    private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    /// <summary>
    /// Shared VertexHelper, cleared before each graphic is regenerated, so it holds one graphic's
    /// vertices at a time.
    /// </summary>
    private readonly VertexHelper vertices = new VertexHelper();
    private RenderTexture snapshot;
    /// <summary>
    /// Format the snapshot was last created with, so switching the camera's HDR setting forces a
    /// new texture.
    /// </summary>
    private RenderTextureFormat capturedFormat;
    private Material restore;
    private Material opaqueAlpha;
    private Mesh quad;
    private Rect uvRect;

    /// <summary>
    /// Parallel arrays with one slot per Graphic under a facing, all in the same depth order;
    /// Revision is the facing's ForegroundRevision at build time.
    /// </summary>
    private sealed class Bar
    {
        internal int Revision;
        internal Graphic[] Graphics;
        internal Mesh[] Meshes;
        internal bool[] Dirty;
        internal UnityAction[] Callbacks;
        internal IMeshModifier[][] Modifiers;

        /// <summary>
        /// Unregisters callbacks only on graphics that still exist, so they stop writing into a
        /// discarded bar, and destroys the meshes it created; TMP meshes are never stored in
        /// Meshes.
        /// </summary>
        internal void Dispose()
        {
            for (int index = 0; index < Graphics.Length; ++index)
                if (Graphics[index])
                    Graphics[index].UnregisterDirtyVerticesCallback(Callbacks[index]);
            foreach (Mesh mesh in Meshes)
                if (mesh) Object.Destroy(mesh);
        }
    }

    private static Rect Viewport(Camera camera)
    {
        return new Rect(0f, 0f, camera.pixelWidth, camera.pixelHeight);
    }

    /// <summary>
    /// Sizes the snapshot to the camera and builds shared materials and the quad on first use. It
    /// then queues a copy of the camera target, an alpha-only overwrite of the copy, and a switch
    /// back to the camera target and matrices.
    /// </summary>
    internal void Capture(CommandBuffer buffer, Camera camera)
    {
        // Clamped to at least 1, so a camera reporting zero pixels still yields a valid texture.
        int width = Mathf.Max(1, camera.pixelWidth);
        int height = Mathf.Max(1, camera.pixelHeight);
        RenderTextureFormat format = camera.allowHDR
            ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default;
        // Recreated only when size or format changes; for example, going from 1920x1080 to
        // 1280x720 releases and destroys the old texture first.
        if (!snapshot || snapshot.width != width || snapshot.height != height ||
            capturedFormat != format)
        {
            if (snapshot)
            {
                snapshot.Release();
                Object.Destroy(snapshot);
            }
            snapshot = new RenderTexture(Mathf.Max(1, width), Mathf.Max(1, height), 0, format)
            {
                name = "Arena spell foreground / " + camera.name,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // Point filtering with clamping lets the full-viewport quad read back each pixel
            // without blending in its neighbours.
            snapshot.filterMode = FilterMode.Point;
            snapshot.wrapMode = TextureWrapMode.Clamp;
            snapshot.Create();
            capturedFormat = format;
        }
        if (!restore)
        {
            var source = new Material(Shader.Find("UI/Default"))
            {
                name = "Troop color restore", color = Color.white,
            };
            // The temporary source material is destroyed even if Create throws; only the returned
            // material is kept.
            try
            {
                restore = ArenaSpellRendering.Create(source, 5000);
            }
            finally { Object.Destroy(source); }
            // Equal test with reference and read mask 128 limits the restore draw to pixels whose
            // stencil bit 128 is set, ignoring all other stencil bits.
            restore.SetInt("_StencilComp", (int)CompareFunction.Equal);
            restore.SetInt("_Stencil", 128);
            restore.SetInt("_StencilReadMask", 128);
            // Writing only RGB leaves the destination's alpha as it was.
            restore.SetInt("_ColorMask",
                (int)(ColorWriteMask.Red | ColorWriteMask.Green | ColorWriteMask.Blue));
            restore.SetVector("_TextureSampleAdd", Vector4.zero);
            // Copies restore, then lets every pixel pass the stencil and writes only alpha. With a
            // white texture and white colours, the output alpha is 1, so the snapshot becomes
            // opaque with its RGB unchanged.
            opaqueAlpha = new Material(restore)
            {
                name = "Arena foreground alpha only",
                mainTexture = Texture2D.whiteTexture,
                hideFlags = HideFlags.HideAndDontSave,
            };
            opaqueAlpha.SetInt("_StencilComp", (int)CompareFunction.Always);
            opaqueAlpha.SetInt("_Stencil", 0);
            opaqueAlpha.SetInt("_StencilReadMask", 0);
            opaqueAlpha.SetInt("_ColorMask", (int)ColorWriteMask.Alpha);
        }
        restore.mainTexture = snapshot;
        var uv = new Rect(0f, 0f, 1f, 1f);
        if (!quad || uvRect != uv)
        {
            if (!quad)
                quad = new Mesh { name = "Arena foreground viewport", hideFlags = HideFlags.HideAndDontSave };
            // Corners at -1..1 drawn with identity view and projection matrices cover the whole
            // viewport, and the UV corners map the full texture onto it.
            quad.vertices = new[]
            {
                new Vector3(-1f, -1f, 0f), new Vector3(-1f, 1f, 0f),
                new Vector3(1f, 1f, 0f), new Vector3(1f, -1f, 0f),
            };
            quad.uv = new[]
            {
                new Vector2(uv.xMin, uv.yMin), new Vector2(uv.xMin, uv.yMax),
                new Vector2(uv.xMax, uv.yMax), new Vector2(uv.xMax, uv.yMin),
            };
            quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            quad.RecalculateBounds();
            uvRect = uv;
        }
        // Order matters: the copy must exist before its alpha is overwritten, and Target must come
        // last so later commands in the buffer draw to the camera again.
        buffer.Blit(BuiltinRenderTextureType.CameraTarget, snapshot);
        buffer.SetRenderTarget(snapshot);
        // The blitted copy was rasterized for the camera's render rectangle.
        buffer.SetViewport(new Rect(0f, 0f, width, height));
        buffer.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.identity);
        buffer.DrawMesh(quad, Matrix4x4.identity, opaqueAlpha, 0, 0);
        Target(buffer, camera);
    }

    /// <summary>
    /// Rebinds the camera target with a full-pixel viewport and the camera's own matrices.
    /// </summary>
    private static void Target(CommandBuffer buffer, Camera camera)
    {
        buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        buffer.SetViewport(Viewport(camera));
        buffer.SetViewProjectionMatrices(
            camera.worldToCameraMatrix, camera.projectionMatrix);
    }

    /// <summary>
    /// Draws the snapshot's RGB back through the stencil mask, then returns to the camera matrices
    /// for any later commands.
    /// </summary>
    internal void Restore(CommandBuffer buffer, Camera camera)
    {
        Target(buffer, camera);
        buffer.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.identity);
        buffer.DrawMesh(quad, Matrix4x4.identity, restore, 0, 0);
        buffer.SetViewProjectionMatrices(
            camera.worldToCameraMatrix, camera.projectionMatrix);
    }

    /// <summary>
    /// Delegate to the protected Graphic.OnPopulateMesh found by reflection, so a graphic's
    /// vertices can be generated here outside a canvas rebuild.
    /// </summary>
    private static readonly System.Action<Graphic, VertexHelper> Populate =
        (System.Action<Graphic, VertexHelper>)System.Delegate.CreateDelegate(
            typeof(System.Action<Graphic, VertexHelper>),
            AccessTools.Method(typeof(Graphic), "OnPopulateMesh", new[] { typeof(VertexHelper) }));

    /// <summary>
    /// Returns the cached copy for a source material or builds one that ignores depth and stencil,
    /// so the bar draws over everything.
    /// </summary>
    private Material HealthMaterial(Material source)
    {
        if (materials.TryGetValue(source, out Material result)) return result;
        result = new Material(source)
        {
            name = "Arena health foreground / " + source.name,
            hideFlags = HideFlags.HideAndDontSave,
        };
        // Set without a property check; the other depth and stencil settings are applied only when
        // the shader declares them.
        result.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);
        if (result.HasProperty("_ZTestMode"))
            result.SetInt("_ZTestMode", (int)CompareFunction.Always);
        if (result.HasProperty("_ZWrite")) result.SetInt("_ZWrite", 0);
        if (result.HasProperty("_StencilComp"))
            result.SetInt("_StencilComp", (int)CompareFunction.Always);
        if (result.HasProperty("_StencilOp")) result.SetInt("_StencilOp", 0);
        if (result.HasProperty("_StencilWriteMask")) result.SetInt("_StencilWriteMask", 0);
        // With these keywords off, the copy is not clipped by a mask rectangle or by alpha
        // clipping.
        result.DisableKeyword("UNITY_UI_CLIP_RECT");
        result.DisableKeyword("UNITY_UI_ALPHACLIP");
        result.SetVector("_TextureSampleAdd", Vector4.zero);
        materials.Add(source, result);
        return result;
    }

    /// <summary>
    /// Returns false when projection fails or when areas is empty.
    /// </summary>
    private static bool Overlaps(
        Matrix4x4 vp, Bounds bounds, List<Rect> areas)
    {
        if (!ArenaSpellUnitMask.Project(vp, bounds, out Rect rect))
            return false;
        foreach (Rect area in areas)
            if (rect.Overlaps(area)) return true;
        return false;
    }

    /// <summary>
    /// Draws each active health bar whose unit is in this scene, belongs to this camera's side,
    /// lies in front of the camera and (when a panel exists) overlaps one of the areas.
    /// </summary>
    internal void Healthbars(
        CommandBuffer buffer, Camera camera, Matrix4x4 vp, List<Rect> areas, Scene scene)
    {
        // The active registry already preserves facing creation and refresh order.
        // Duplicating those references every frame would allocate for no behavior.
        removed.Clear();
        foreach (var entry in bars)
            if (!entry.Key) removed.Add(entry.Key);
        foreach (ArenaHealthbarFacing dead in removed)
        {
            bars[dead].Dispose();
            bars.Remove(dead);
        }
        // Pruning runs before this return, so destroyed bars are freed even while the menu is
        // open.
        if (!ArenaSession.Current || ArenaSession.Current.MenuOpen) return;
        foreach (ArenaHealthbarFacing facing in ArenaHealthbarFacing.Active)
        {
            // A viewport z of 0 or less means the facing is at or behind the camera plane.
            if (!facing || !facing.Unit || facing.Unit.gameObject.scene != scene ||
                ArenaSession.Current.CameraForSide(facing.Side) != camera ||
                camera.WorldToViewportPoint(facing.transform.position).z <= 0f)
                continue;
            Image healthBar = facing.View ? facing.View.m_HealthBar : null;
            RectTransform panel = healthBar
                ? healthBar.rectTransform.parent as RectTransform : null;
            // The overlap test needs the health bar's parent panel; without one the bar is never
            // culled here.
            if (panel)
            {
                Rect bounds = panel.rect;
                Bounds local = new Bounds(bounds.center, bounds.size);
                Bounds expanded = ArenaPlacementNameLayout.TransformBounds(
                    local, panel.localToWorldMatrix);
                // Expand adds the amount to the size, so bounds grow to 1.5 times the original;
                // for example, a 2 by 0.4 box becomes 3 by 0.6 around the same centre.
                expanded.Expand(expanded.size * 0.5f);
                if (!Overlaps(vp, expanded, areas)) continue;
            }
            if (!bars.TryGetValue(facing, out Bar cached) || cached.Revision != facing.ForegroundRevision)
            {
                cached?.Dispose();
                // Inactive children are included so enabling them later needs no rebuild; each
                // frame the draw loop skips them while they are inactive.
                var graphics = facing.GetComponentsInChildren<Graphic>(true);
                // Ascending depth makes deeper graphics draw later, so they end up on top in
                // buffer order.
                System.Array.Sort(graphics, (a, b) => a.depth.CompareTo(b.depth));
                cached = new Bar
                {
                    Revision = facing.ForegroundRevision,
                    Graphics = graphics,
                    Meshes = new Mesh[graphics.Length],
                    Dirty = new bool[graphics.Length],
                    Callbacks = new UnityAction[graphics.Length],
                    Modifiers = new IMeshModifier[graphics.Length][],
                };
                for (int i = 0; i < graphics.Length; ++i)
                {
                    // Copying the index gives each callback its own slot; the callback also
                    // captures this new Bar, not an older one.
                    int index = i;
                    // Every slot starts dirty, so the first draw fills each mesh.
                    cached.Dirty[i] = true;
                    cached.Callbacks[i] = () => cached.Dirty[index] = true;
                    graphics[i].RegisterDirtyVerticesCallback(cached.Callbacks[i]);
                    cached.Modifiers[i] = graphics[i].GetComponents<Component>()
                        .OfType<IMeshModifier>().ToArray();
                }
                bars[facing] = cached;
            }
            for (int i = 0; i < cached.Graphics.Length; ++i)
            {
                Graphic graphic = cached.Graphics[i];
                if (!graphic || !graphic.isActiveAndEnabled ||
                    (camera.cullingMask & (1 << graphic.gameObject.layer)) == 0)
                    continue;
                CanvasRenderer renderer = graphic.canvasRenderer;
                if (renderer.cull) continue;
                // Own alpha times inherited group alpha; for example, 0.5 times 0.4 gives 0.2,
                // which is drawn, while anything at or below 0.001 is skipped.
                float alpha = renderer.GetAlpha() * renderer.GetInheritedAlpha();
                if (alpha <= 0.001f) continue;
                Mesh source;
                // TextMeshPro components keep their own meshes, which are drawn as they are and
                // are never regenerated or destroyed here.
                if (graphic is TMP_Text text)
                    source = text.mesh;
                else if (graphic is TMP_SubMeshUI subMesh)
                    source = subMesh.mesh;
                else
                {
                    source = cached.Meshes[i];
                if (!source)
                {
                    source = cached.Meshes[i] = new Mesh
                    {
                        name = "Arena health foreground geometry",
                        hideFlags = HideFlags.HideAndDontSave,
                    };
                    source.MarkDynamic();
                }
                // The mesh is regenerated only after the graphic has signalled dirty vertices
                // since the last fill.
                if (cached.Dirty[i])
                {
                    vertices.Clear();
                    Populate(graphic, vertices);
                    foreach (IMeshModifier modifier in cached.Modifiers[i])
                        if (modifier is not Behaviour behaviour || behaviour.isActiveAndEnabled)
                            modifier.ModifyMesh(vertices);
                    if (QualitySettings.activeColorSpace == ColorSpace.Linear)
                    {
                        // Graphic.color is sRGB until Unity applies this exact
                        // linear canvas correction while filling a mesh.
                        for (int index = 0; index < vertices.currentVertCount; ++index)
                        {
                            UIVertex vertex = default;
                            vertices.PopulateUIVertex(ref vertex, index);
                            vertex.color = ((Color)vertex.color).linear;
                            vertices.SetUIVertex(vertex, index);
                        }
                    }
                    vertices.FillMesh(source);
                    cached.Dirty[i] = false;
                }
                }
                if (!source || source.vertexCount == 0) continue;
                Matrix4x4 matrix = graphic.transform.localToWorldMatrix;
                Material uiMaterial = graphic.materialForRendering;
                if (!uiMaterial) continue;
                Material material = HealthMaterial(uiMaterial);
                // The colour comes from the renderer, and its alpha is replaced by the combined
                // alpha computed above.
                Color tint = renderer.GetColor();
                if (QualitySettings.activeColorSpace == ColorSpace.Linear) tint = tint.linear;
                tint.a = alpha;
                block.Clear();
                // The texture is passed through the block. For Alpha8 textures, the block adds 1
                // to RGB so they sample as white with their own alpha.
                if (graphic is not TMP_Text && graphic is not TMP_SubMeshUI &&
                    graphic.mainTexture)
                {
                    Texture texture = graphic.mainTexture;
                    block.SetTexture("_MainTex", texture);
                    block.SetVector("_TextureSampleAdd",
                        texture is Texture2D texture2D &&
                        texture2D.format == TextureFormat.Alpha8
                            ? new Vector4(1f, 1f, 1f, 0f) : Vector4.zero);
                }
                // Each tint property the shader declares is multiplied by the tint; for example, a
                // white _Color with tint (1,0,0,0.2) gives (1,0,0,0.2).
                foreach (string property in TintProperties)
                    if (uiMaterial.HasProperty(property))
                        block.SetColor(property, uiMaterial.GetColor(property) * tint);
                buffer.DrawMesh(source, matrix, material, 0, 0, block);
            }
        }
    }
    private static readonly string[] TintProperties =
    {
        "_Color", "_FaceColor", "_OutlineColor", "_UnderlayColor",
    };

    /// <summary>
    /// Frees cached bars, material copies, the snapshot, both shared materials and the quad;
    /// further Capture calls would rebuild the destroyed objects.
    /// </summary>
    public void Dispose()
    {
        foreach (Bar cached in bars.Values) cached.Dispose();
        bars.Clear();
        foreach (Material material in materials.Values)
            if (material) Object.Destroy(material);
        materials.Clear();
        vertices.Dispose();
        if (snapshot) { snapshot.Release(); Object.Destroy(snapshot); }
        if (restore) Object.Destroy(restore);
        if (opaqueAlpha) Object.Destroy(opaqueAlpha);
        if (quad) Object.Destroy(quad);
    }
}
