/// <summary>
/// Shows a framed map thumbnail and a name label on its own overlay canvas, horizontally centred on
/// the screen, with two pointer images on top. The object starts inactive. Each Draw with show true
/// re-runs Place, which sizes the box from the screen: 1920×1080 gives factor 1, width clamp(94,
/// 60, 150) = 94, height 75.2 and left edge 913, and the 100×80 layout is scaled to that width. A
/// pointer shows only when its flag is set, its pixel lies inside the box and a pointer texture
/// exists. Any such pointer eases the colours toward a hover tint, and Contains and Area use the
/// last placed rectangle.
/// </summary>
internal sealed class ArenaMapBox : System.IDisposable {
    private readonly UnityEngine.GameObject root;
    private readonly UnityEngine.RectTransform box;
    private readonly ArenaHudShape frame;
    private readonly ArenaHudShape body;
    private readonly UnityEngine.UI.RawImage picture;
    private readonly UnityEngine.UI.RawImage[] pointers = new UnityEngine.UI.RawImage[2];
    private readonly TMPro.TextMeshProUGUI label;
    private float hoverLift;
    private ArenaHudRect area;

    internal ArenaMapBox() {
        root = new UnityEngine.GameObject("MelneRen map box", typeof(UnityEngine.RectTransform));
        var canvas = root.AddComponent<UnityEngine.Canvas>();
        canvas.renderMode = UnityEngine.RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 25010;
        box = ArenaCardHud.Rect("Map box", root.transform, new ArenaHudRect(0, 0, 100, 80));
        frame = ArenaCardHud.Panel("Map box frame", box, new ArenaHudRect(0, 0, 100, 80), new UnityEngine.Color(.65f, .48f, .2f, .98f), 8);
        body = ArenaCardHud.Panel("Map box body", box, new ArenaHudRect(2, 2, 96, 76), new UnityEngine.Color(.065f, .095f, .15f, .97f), 7);
        picture = ArenaCardHud.Rect("Map box picture", box, new ArenaHudRect(5, 5, 90, 51)).gameObject.AddComponent<UnityEngine.UI.RawImage>();
        picture.raycastTarget = false;
        label = ArenaCardHud.Text(
            "Map box name", box, new ArenaHudRect(4, 58, 92, 18), "", 12,
            TMPro.TextAlignmentOptions.Center, ArenaCardHud.Gold);
        label.enableAutoSizing = true;
        label.fontSizeMin = 5;
        label.fontSizeMax = 12;
        label.enableWordWrapping = false;
        for (int i = 0; i < 2; i++) {
            pointers[i] = ArenaCardHud.Rect("Pointer copy " + i, root.transform, new ArenaHudRect(0, 0, 26, 36))
                .gameObject.AddComponent<UnityEngine.UI.RawImage>();
            pointers[i].raycastTarget = false;
            pointers[i].enabled = false;
        }
        root.SetActive(false);
    }

    private void Place() {
        float factor = UnityEngine.Mathf.Min(UnityEngine.Screen.width * 0.5f / 960f, UnityEngine.Screen.height / 720f);
        float panelX = UnityEngine.Screen.width * 0.5f;
        float left = (panelX - 960 * factor) * 0.5f;
        float slotRight = left + 910 * factor;
        float width = UnityEngine.Mathf.Clamp(panelX + left + 50 * factor - slotRight - 6 * factor, 60 * factor, 150 * factor);
        float height = width * 0.8f;
        area = new ArenaHudRect(panelX - width * 0.5f, 8 * factor, width, height);
        box.anchoredPosition = new UnityEngine.Vector2(area.X, -area.Y);
        box.localScale = UnityEngine.Vector3.one * (width / 100f);
    }

    internal bool Contains(UnityEngine.Vector2 pixel) => root.activeSelf && area.Contains(pixel.x, pixel.y);
    internal bool Visible => root && root.activeSelf;
    internal ArenaHudRect Area => area;

    internal void Draw(
        bool show, UnityEngine.Texture map, string name, UnityEngine.Texture pointer,
        UnityEngine.Vector2[] pixels, bool[] active) {
        if (root.activeSelf != show)
        {
            root.SetActive(show);
        }

        if (!show)
        {
            return;
        }

        Place();
        picture.texture = map;
        label.text = name;
        bool hovered = false;
        for (int i = 0; i < 2; i++) {
            bool visible = active[i] && area.Contains(pixels[i].x, pixels[i].y);
            hovered |= visible;
            pointers[i].enabled = visible && pointer;
            if (visible) {
                pointers[i].texture = pointer;
                pointers[i].rectTransform.anchoredPosition = new UnityEngine.Vector2(pixels[i].x, -pixels[i].y);
                pointers[i].transform.SetAsLastSibling();
            }
        }

        hoverLift = UnityEngine.Mathf.Lerp(
            hoverLift, hovered ? 1f : 0f, 1 - UnityEngine.Mathf.Exp(-14 * UnityEngine.Time.unscaledDeltaTime));
        frame.color = UnityEngine.Color.Lerp(
            new UnityEngine.Color(.65f, .48f, .2f, .98f), ArenaCardHud.Gold, hoverLift);
        body.color = UnityEngine.Color.Lerp(
            new UnityEngine.Color(.065f, .095f, .15f, .97f), new UnityEngine.Color(.17f, .25f, .37f), hoverLift);
    }

    public void Dispose() {
        if (root)
        {
            UnityEngine.Object.Destroy(root);
        }
    }
}
