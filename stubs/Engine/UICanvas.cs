// Stand-in for UnityEngine's Canvas, CanvasGroup, CanvasRenderer and RectTransformUtility (UI render roots and rect maths).
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    [System.Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        /// <summary>Raised once a frame before canvases draw, from the LateUpdate of the first canvas that frame (or the render step).</summary>
        public static event WillRenderCanvases willRenderCanvases;
        private static int renderedFrame = -1;
        internal static void SendWillRenderCanvases()
        {
            if (renderedFrame == Time.frameCount) return;
            renderedFrame = Time.frameCount;
            willRenderCanvases?.Invoke();
        }

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        private void OnEnable() => Drive();
        private void LateUpdate() { Drive(); SendWillRenderCanvases(); }

        /// <summary>A screen-space root canvas covers the screen: world units are screen pixels, its rect the screen divided by scaleFactor.</summary>
        internal void Drive()
        {
            if (renderMode == RenderMode.WorldSpace || !isRootCanvas || !(transform is RectTransform rt)) return;
            if (GetComponent<UI.CanvasScaler>() is UI.CanvasScaler scaler && scaler && scaler.enabled && scaler.uiScaleMode == UI.CanvasScaler.ScaleMode.ScaleWithScreenSize) scaleFactor = scaler.ScaleFor(Screen.width, Screen.height);
            float s = scaleFactor <= 0f ? 1f : scaleFactor;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width / s, Screen.height / s);
            rt.localScale = new Vector3(s, s, s);
            rt.localRotation = Quaternion.identity;
            rt.localPosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
        public bool isRootCanvas => !(transform.parent ? transform.parent.GetComponentInParent<Canvas>() : null);
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t; t = t.parent) if (t.GetComponent<Canvas>() is Canvas c && c) root = c;
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        public bool cull { get; set; }
        public bool cullTransparentMesh { get; set; }
        // Nothing in the stand-in tints a renderer on its own (no cross-fades), so its own alpha and colour stay opaque white.
        public float GetAlpha() => 1f;
        public Color GetColor() => Color.white;
        /// <summary>Product of the enabled CanvasGroup alphas above this renderer.</summary>
        public float GetInheritedAlpha()
        {
            float result = 1f;
            for (Transform t = transform; t; t = t.parent)
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>()) if (g.enabled) result *= g.alpha;
            return result;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen point to the rect's local plane: without a camera (overlay canvases) screen pixels are world units, with one the camera ray meets the rect's plane.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Vector3 world = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            if (cam)
            {
                Ray ray = cam.ScreenPointToRay(screenPoint);
                Vector3 normal = rect.rotation * Vector3.back;
                float along = Vector3.Dot(ray.direction, normal);
                if (Mathf.Abs(along) < 1e-6f) return false;
                float distance = Vector3.Dot(rect.position - ray.origin, normal) / along;
                if (distance < 0f) return false;
                world = ray.origin + ray.direction * distance;
            }
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
    }
}
