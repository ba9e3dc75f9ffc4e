// Stand-in for UnityEngine.RectTransform: anchors, pivot, size and the rect they give inside the parent rect.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Edge { Left, Right, Top, Bottom }
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y) - AnchorReference;
            set { Vector2 p = value + AnchorReference; localPosition = new Vector3(p.x, p.y, localPosition.z); }
        }
        public Vector3 anchoredPosition3D
        {
            get { Vector2 a = anchoredPosition; return new Vector3(a.x, a.y, localPosition.z); }
            set { anchoredPosition = new Vector2(value.x, value.y); localPosition = new Vector3(localPosition.x, localPosition.y, value.z); }
        }

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, Screen.width, Screen.height);
        // Local position of the anchor reference point (pivot-weighted point between the anchors) in the parent's space.
        private Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 min = new Vector2(pr.x + pr.width * anchorMin.x, pr.y + pr.height * anchorMin.y);
                Vector2 max = new Vector2(pr.x + pr.width * anchorMax.x, pr.y + pr.height * anchorMax.y);
                return new Vector2(Mathf.Lerp(min.x, max.x, pivot.x), Mathf.Lerp(min.y, max.y, pivot.y));
            }
        }
        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 size = new Vector2(pr.width * (anchorMax.x - anchorMin.x), pr.height * (anchorMax.y - anchorMin.y)) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect pr = ParentRect;
            Vector2 d = sizeDelta;
            if (axis == Axis.Horizontal) d.x = size - pr.width * (anchorMax.x - anchorMin.x);
            else d.y = size - pr.height * (anchorMax.y - anchorMin.y);
            sizeDelta = d;
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void ForceUpdateRectTransforms() { }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here, with a default of 1920 by 1080. In Unity width and height are read-only
        /// and give the current window or display size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        /// <summary>
        /// Always 96 in this stub. Unity reports the device's DPI, or 0 when it is unknown.
        /// </summary>
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
    }
}
