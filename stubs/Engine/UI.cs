// Stand-in for UnityEngine.UI graphics: Graphic, VertexHelper, Image, RawImage, Text, RectMask2D, CanvasScaler, AspectRatioFitter, layout.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector2 uv0;
        public Vector2 uv1;
        public static UIVertex simpleVert = new UIVertex { position = Vector3.zero, normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f), color = new Color32(255, 255, 255, 255) };
    }

    /// <summary>Vertex and index lists a graphic fills in OnPopulateMesh.</summary>
    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> verts = new();
        private readonly List<int> indices = new();
        public int currentVertCount => verts.Count;
        public int currentIndexCount => indices.Count;
        public void Clear() { verts.Clear(); indices.Clear(); }
        public void Dispose() => Clear();
        public void AddVert(UIVertex v) => verts.Add(v);
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            UIVertex v = UIVertex.simpleVert;
            v.position = position; v.color = color; v.uv0 = uv0;
            verts.Add(v);
        }
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = verts[i];
        public void SetUIVertex(UIVertex vertex, int i) => verts[i] = vertex;
        public void FillMesh(Mesh mesh)
        {
            mesh.Clear();
            var positions = new List<Vector3>(); var colors = new List<Color32>(); var uv0 = new List<Vector2>(); var uv1 = new List<Vector2>(); var normals = new List<Vector3>(); var tangents = new List<Vector4>();
            foreach (UIVertex v in verts) { positions.Add(v.position); colors.Add(v.color); uv0.Add(v.uv0); uv1.Add(v.uv1); normals.Add(v.normal); tangents.Add(v.tangent); }
            mesh.SetVertices(positions); mesh.SetColors(colors); mesh.SetUVs(0, uv0); mesh.SetUVs(1, uv1); mesh.SetNormals(normals); mesh.SetTangents(tangents);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
        }
    }

    public interface IMeshModifier { void ModifyMesh(VertexHelper verts); }

    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private static Material defaultMaterialField;
        private Material materialField;
        private Color colorField = Color.white;
        [NonSerialized] private bool verticesDirty = true;
        [NonSerialized] private UnityAction dirtyVertices;
        [NonSerialized] private readonly VertexHelper built = new();

        public virtual Color color { get => colorField; set { if (colorField == value) return; colorField = value; SetVerticesDirty(); } }
        public bool raycastTarget { get; set; } = true;
        public static Material defaultGraphicMaterial => defaultMaterialField ? defaultMaterialField : defaultMaterialField = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
        public virtual Material material { get => materialField ? materialField : defaultGraphicMaterial; set { materialField = value; SetMaterialDirty(); } }
        public virtual Material materialForRendering => material;
        public virtual Texture mainTexture => s_WhiteTexture;
        protected static Texture2D s_WhiteTexture => Texture2D.whiteTexture;
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public Canvas canvas => GetComponentInParent<Canvas>();
        /// <summary>Draw order inside the root canvas: the graphic's index in a depth-first walk of it, -1 outside a canvas.</summary>
        public int depth
        {
            get
            {
                Canvas c = canvas;
                if (!c) return -1;
                return Array.IndexOf(c.rootCanvas.GetComponentsInChildren<Graphic>(), this);
            }
        }

        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetVerticesDirty() { verticesDirty = true; dirtyVertices?.Invoke(); }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which registers the graphic for a material
        /// rebuild and runs its dirty-material callbacks.
        /// </summary>
        public virtual void SetMaterialDirty() { }
        public void RegisterDirtyVerticesCallback(UnityAction action) => dirtyVertices += action;
        public void UnregisterDirtyVerticesCallback(UnityAction action) => dirtyVertices -= action;

        /// <summary>The geometry the canvas would draw: OnPopulateMesh plus the enabled mesh modifiers, rebuilt when dirty.</summary>
        internal VertexHelper Geometry
        {
            get
            {
                if (!verticesDirty) return built;
                built.Clear();
                OnPopulateMesh(built);
                foreach (IMeshModifier modifier in GetComponents<IMeshModifier>())
                    if (!(modifier is Behaviour b) || b.isActiveAndEnabled) modifier.ModifyMesh(built);
                verticesDirty = false;
                return built;
            }
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            vh.Clear();
            Quad(vh, r, new Rect(0f, 0f, 1f, 1f), color);
        }
        internal static void Quad(VertexHelper vh, Rect r, Rect uv, Color32 c)
        {
            int start = vh.currentVertCount;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(uv.xMin, uv.yMin));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(uv.xMin, uv.yMax));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(uv.xMax, uv.yMax));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(uv.xMax, uv.yMin));
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start + 2, start + 3, start);
        }

        public Rect GetPixelAdjustedRect() => rectTransform ? rectTransform.rect : default;

        protected virtual void OnEnable() => SetAllDirty();
    }

    public abstract class MaskableGraphic : Graphic { }

    /// <summary>
    /// Image keeps Graphic's one-quad OnPopulateMesh in this stub, so its sprite, fill and aspect
    /// settings change no geometry, unlike Unity, which builds the mesh from the sprite and image
    /// type.
    /// </summary>
    public class Image : MaskableGraphic
    {
        private Sprite spriteField;
        public Sprite sprite { get => spriteField; set { spriteField = value; SetAllDirty(); } }
        public override Texture mainTexture => spriteField ? spriteField.texture : s_WhiteTexture;
        public bool preserveAspect { get; set; }
        /// <summary>
        /// Stored as given here, while Unity clamps fillAmount to 0..1 and marks the vertices
        /// dirty.
        /// </summary>
        public float fillAmount { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        private Rect uv = new Rect(0f, 0f, 1f, 1f);
        private Texture textureField;
        public Texture texture { get => textureField; set { textureField = value; SetAllDirty(); } }
        public override Texture mainTexture => textureField ? textureField : s_WhiteTexture;
        public Rect uvRect { get => uv; set { uv = value; SetVerticesDirty(); } }
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Quad(vh, GetPixelAdjustedRect(), uv, color);
        }
    }

    /// <summary>
    /// Draws Graphic's single quad here, not a quad per glyph as Unity's Text does.
    /// </summary>
    public class Text : MaskableGraphic
    {
        private string value = "";
        public virtual string text { get => value; set { this.value = value ?? ""; SetVerticesDirty(); } }
    }

    /// <summary>
    /// Empty in this stub, so child graphics are never clipped, unlike Unity's RectMask2D.
    /// </summary>
    public class RectMask2D : UIBehaviour { }

    /// <summary>
    /// GraphicRaycaster has no body here and finds nothing, whereas Unity's finds the graphics
    /// under the pointer for the event system.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour { }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        /// <summary>
        /// These settings are only stored; nothing in this stub scales the canvas by them, unlike
        /// Unity's CanvasScaler.
        /// </summary>
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }

        /// <summary>Unity's match mode: the log-space blend of the width and height ratios to the reference resolution.</summary>
        internal float ScaleFor(float width, float height)
        {
            float w = MathF.Log2(width / referenceResolution.x), h = MathF.Log2(height / referenceResolution.y);
            return Mathf.Pow(2f, Mathf.Lerp(w, h, matchWidthOrHeight));
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;

        private void LateUpdate()
        {
            if (!(transform is RectTransform rt) || !(transform.parent is RectTransform parent) || aspectRatio <= 0f) return;
            Vector2 size = parent.rect.size;
            // Only the parent-fitting modes act here; WidthControlsHeight and HeightControlsWidth
            // leave the rect as it is, unlike Unity, which sizes one axis from the other.
            switch (aspectMode)
            {
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    bool widthLimits = size.y * aspectRatio < size.x == (aspectMode == AspectMode.EnvelopeParent);
                    Vector2 target = widthLimits ? new Vector2(size.x, size.x / aspectRatio) : new Vector2(size.y * aspectRatio, size.y);
                    rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = target - size;
                    return;
            }
        }
    }

    public abstract class LayoutGroup : UIBehaviour { }

    public static class LayoutRebuilder
    {
        // No concrete layout group stands in (none is called), so there is nothing to lay out.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
