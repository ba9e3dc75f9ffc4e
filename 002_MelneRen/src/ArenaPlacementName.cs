/*
 * Shows a card name as a screen-space label just above an object's bounds in one camera's view.
 * Show projects the eight bound corners to find the top on screen and asks
 * ArenaPlacementNameLayout.Position for a spot. The overlay canvas is created lazily on the first
 * successful Show and fitted to the camera's pixel rect. Any failed check only hides the label,
 * keeping its objects for reuse. Static helpers collect a unit's body renderers and their combined
 * bounds, and the layout class holds the math for transforming bounds, fading and placement.
 */
using System;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

internal sealed class ArenaPlacementName : IDisposable {
    private readonly Transform owner;
    private GameObject root;
    private RectTransform viewport;
    private RectTransform label;
    private CanvasGroup visibility;
    private TextMeshProUGUI text;
    /// <summary>
    /// These cache the converted caption so ArenaCardNames.Display runs only when the caption text
    /// changes.
    /// </summary>
    private string rawCaption;
    private string displayCaption;
    private bool disposed;

    internal ArenaPlacementName(Transform owner) { this.owner = owner; }

    internal void Show(Camera camera, string caption, Bounds bounds, float opacity) {
        if (disposed || !owner || !camera || string.IsNullOrWhiteSpace(caption) || opacity <= 0f || Screen.width <= 0 || Screen.height <= 0) { Hide(); return; }
        var screen = camera.pixelRect;
        // Sizes scale with camera height against 1080 px, clamped to 0.65–1.5. At 1080 the label
        // is 320 by 28; at 720 the scale is about 0.667; at 2160 it caps at 1.5.
        var scale = Mathf.Clamp(screen.height / 1080f, 0.65f, 1.5f);
        var size = new Vector2(Mathf.Min(320f * scale, screen.width * 0.7f), 28f * scale);
        var center = camera.WorldToScreenPoint(bounds.center);
        var top = float.NegativeInfinity;
        // Bits 0, 1 and 2 of i choose the sign on x, y and z; for example, i = 5 gives (+, -, +).
        for (var i = 0; i < 8; i++) {
            var corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
            var projected = camera.WorldToScreenPoint(corner);
            // Any corner at or before the near plane hides the label instead of projecting a point
            // behind the camera.
            if (projected.z <= camera.nearClipPlane) { Hide(); return; }
            top = Mathf.Max(top, projected.y);
        }

        if (!ArenaPlacementNameLayout.Position(screen, center, top, size, 5f * scale, out var point)) { Hide(); return; }
        if (!root) Create();
        // Anchors are fractions of the full screen, so the masked viewport covers only this
        // camera's pixel rect, such as one half of a split screen.
        viewport.anchorMin = new Vector2(screen.xMin / Screen.width, screen.yMin / Screen.height);
        viewport.anchorMax = new Vector2(screen.xMax / Screen.width, screen.yMax / Screen.height);
        viewport.offsetMin = viewport.offsetMax = Vector2.zero;
        label.sizeDelta = size;
        label.anchoredPosition = point;
        // Auto-sizing may shrink the text from 18 to 14, scaled, before the ellipsis applies.
        text.fontSize = text.fontSizeMax = 18f * scale;
        text.fontSizeMin = 14f * scale;
        if (rawCaption != caption) {
            rawCaption = caption;
            displayCaption = ArenaCardNames.Display(caption);
        }
        if (text.text != displayCaption) text.text = displayCaption;
        visibility.alpha = Mathf.Clamp01(opacity);
    }

    private void Create() {
        // The canvas goes into the owner's scene. Its group starts invisible and blocks no
        // raycasts. The label is anchored at the viewport's bottom-left with a bottom-center
        // pivot, so Position's point is the label's bottom middle.
        root = new GameObject("MelneRen placement name", typeof(RectTransform));
        SceneManager.MoveGameObjectToScene(root, owner.gameObject.scene);
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 24500;
        viewport = new GameObject("Owned player viewport", typeof(RectTransform)).GetComponent<RectTransform>();
        viewport.SetParent(root.transform, false);
        viewport.gameObject.AddComponent<RectMask2D>();
        visibility = viewport.gameObject.AddComponent<CanvasGroup>();
        visibility.alpha = 0f;
        visibility.blocksRaycasts = false;
        visibility.interactable = false;
        label = new GameObject("Card name", typeof(RectTransform)).GetComponent<RectTransform>();
        label.SetParent(viewport, false);
        label.anchorMin = label.anchorMax = Vector2.zero;
        label.pivot = new Vector2(0.5f, 0f);
        text = label.gameObject.AddComponent<TextMeshProUGUI>();
        text.font = Localizer.GetCurrentFont(0) ?? TMP_Settings.defaultFontAsset;
        text.fontStyle = FontStyles.Bold;
        text.color = Color.white;
        text.alignment = TextAlignmentOptions.Center;
        text.outlineColor = new Color(0.035f, 0.045f, 0.07f, 1f);
        text.outlineWidth = 0.17f;
        text.enableWordWrapping = false;
        text.enableAutoSizing = true;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.richText = false;
        text.raycastTarget = false;
    }

    /// <summary>
    /// Only alpha changes; the canvas objects stay for the next Show.
    /// </summary>
    internal void Hide() { if (visibility) visibility.alpha = 0f; }

    public void Dispose() {
        if (disposed) return;
        disposed = true;
        Hide();
        if (root) UnityEngine.Object.Destroy(root);
        root = null;
    }

    /// <summary>
    /// Uses spawnedObjects, or the unit's own object when that is null. Renderers shared between
    /// objects are counted once, and those under a PlacementSpawnEffects are skipped.
    /// </summary>
    internal static Renderer[] Bodies(Unit unit) {
        var result = new System.Collections.Generic.List<Renderer>();
        var seen = new System.Collections.Generic.HashSet<Renderer>();
        foreach (var value in unit.spawnedObjects ?? new[] { unit.gameObject }) {
            if (!value) continue;
            foreach (var renderer in value.GetComponentsInChildren<Renderer>()) {
                if (!seen.Add(renderer) || (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) || renderer.GetComponentInParent<PlacementSpawnEffects>()) continue;
                result.Add(renderer);
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Unions the bounds of renderers that are enabled, not forced off and active; returns false
    /// when none qualify.
    /// </summary>
    internal static bool BodyBounds(Renderer[] bodies, out Bounds bounds) {
        bounds = default(Bounds);
        var found = false;
        if (bodies == null) return false;
        foreach (var value in bodies) {
            if (!value || !value.enabled || value.forceRenderingOff || !value.gameObject.activeInHierarchy) continue;
            if (!found) { bounds = value.bounds; found = true; }
            else bounds.Encapsulate(value.bounds);
        }
        return found;
    }
}

internal static class ArenaPlacementNameLayout {
    /// <summary>
    /// Each world extent is the sum of the absolute components of the transformed local axes. A
    /// 90-degree yaw turns extents (2,1,0.5) into (0.5,1,2).
    /// </summary>
    internal static Bounds TransformBounds(Bounds local, Matrix4x4 matrix) {
        var x = matrix.MultiplyVector(Vector3.right * local.extents.x);
        var y = matrix.MultiplyVector(Vector3.up * local.extents.y);
        var z = matrix.MultiplyVector(Vector3.forward * local.extents.z);
        var extents = new Vector3(
            Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
            Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
            Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
        return new Bounds(matrix.MultiplyPoint3x4(local.center), extents * 2f);
    }

    /// <summary>
    /// The lifetime is capped at 1.3 s and fades out over its last min(0.25, 35%) seconds. For
    /// duration 2 and elapsed 1.2, (1.3 - 1.2) / 0.25 gives 0.4.
    /// </summary>
    internal static float Opacity(float elapsed, float duration) {
        if (!Finite(elapsed) || !Finite(duration) || duration <= 0f) return 0f;
        var capped = Mathf.Min(duration, 1.3f);
        var fade = Mathf.Min(0.25f, capped * 0.35f);
        return Mathf.Clamp01((capped - Mathf.Max(0f, elapsed)) / fade);
    }

    /// <summary>
    /// Rejects non-finite input, points behind the camera, a viewport no larger than the label, or
    /// a center outside it. The label is placed gap pixels above the top and must fit vertically; x
    /// is clamped to keep it inside. For example, with center x 100, width 320 and xMin 0, x
    /// becomes 160. The result is relative to the viewport's bottom-left.
    /// </summary>
    internal static bool Position(Rect viewport, Vector3 center, float top, Vector2 size, float gap, out Vector2 point) {
        point = Vector2.zero;
        if (!Finite(center.x) || !Finite(center.y) || !Finite(center.z) || !Finite(top) || center.z <= 0f || viewport.width <= size.x || viewport.height <= size.y || !viewport.Contains(new Vector2(center.x, center.y))) return false;
        var y = top + gap;
        if (y < viewport.yMin || y + size.y > viewport.yMax) return false;
        var x = Mathf.Clamp(center.x, viewport.xMin + size.x * 0.5f, viewport.xMax - size.x * 0.5f);
        point = new Vector2(x - viewport.xMin, y - viewport.yMin);
        return true;
    }

    private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
}
