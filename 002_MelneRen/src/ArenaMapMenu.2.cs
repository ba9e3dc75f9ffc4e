using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// MelneRen map select: a row of slanted cards, one per map plus a random
/// card, under a title and beside a back button. How many cards are shown
/// depends on how many maps are offered; the cards narrow as the row grows.
/// Input — click, cursor hover and the stick — is handled per seat, two seats.
/// </summary>
internal sealed class ArenaMapMenu : IDisposable
{
    internal bool Open { get; private set; }
    internal bool FromDeck { get; private set; }

    internal const float Width = 1920f;
    private const float CardW = 560f;
    private const float CardH = 760f;
    private const float Skew = 150f; // the sides lean instead of standing parallel.
    private const float Step = 530f; // one card position along the row.
    private const float CardTop = 168f;
    private const float Frame = 7f;  // the channel between the frame and the picture.
    private static readonly int MaxOptions = ArenaMapTheme.All.Length + 2; // every map (Classic and each theme) and random.

    internal const int Nothing = -3;
    internal const int Back = -2;

    // Back button position, for hit testing the pointer against it.
    private static readonly ArenaHudRect BackArea = new ArenaHudRect(80f, 40f, 220f, 60f);

    private readonly GameObject root;
    private readonly RectTransform design;
    private readonly CanvasGroup group;
    private readonly Image topShade, bottomShade;
    private readonly TextMeshProUGUI modeTag, title, footer;

    private readonly RectTransform[] cards = new RectTransform[MaxOptions];
    private readonly ArenaSkewGraphic[] frames = new ArenaSkewGraphic[MaxOptions];
    private readonly ArenaSkewGraphic[] pictures = new ArenaSkewGraphic[MaxOptions];
    private readonly ArenaSkewGraphic[] lines = new ArenaSkewGraphic[MaxOptions];
    private readonly TextMeshProUGUI[] names = new TextMeshProUGUI[MaxOptions];
    private readonly TextMeshProUGUI[] notes = new TextMeshProUGUI[MaxOptions];
    private readonly TextMeshProUGUI[] marks = new TextMeshProUGUI[MaxOptions];
    private readonly RectTransform[] chosenTags = new RectTransform[MaxOptions];
    private readonly ArenaHudShape backShape;

    private readonly ArenaPadRepeat[] pads =
        new ArenaPadRepeat[] { new ArenaPadRepeat(), new ArenaPadRepeat() };
    private readonly Action click;
    private readonly Texture2D randomArt, fade;
    private readonly int[] hovered = { -1, -1 };
    private readonly bool[] backHovered = new bool[2];
    private readonly float[] lift = new float[MaxOptions];
    private float backLift;
    private float scale = 1f, height = 1080f;
    private int layoutWidth = -1, layoutHeight = -1;
    private int count = 1;
    private float shown;

    private static readonly Color FrameColor = new Color(0.65f, 0.48f, 0.2f, 1f);
    private static readonly Color FrameHot = new Color(1f, 0.8f, 0.32f, 1f);

    internal ArenaMapMenu(Action click)
    {
        this.click = click;
        randomArt = RandomArt();
        fade = Fade();

        root = new GameObject("MelneRen map choice", typeof(RectTransform));
        Canvas canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 24950;

        RectTransform full = ArenaCardHud.Rect("Map screen", root.transform,
                                               new ArenaHudRect(0, 0, 1, 1));
        full.anchorMin = Vector2.zero;
        full.anchorMax = Vector2.one;
        full.offsetMin = full.offsetMax = Vector2.zero;
        group = full.gameObject.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false; // input is polled by the owning Arena screen.
        group.interactable = false;

        topShade = Band("Top shade", full, true);
        bottomShade = Band("Bottom shade", full, false);

        design = ArenaCardHud.Rect("Map layout", full, new ArenaHudRect(0, 0, Width, 1080));

        modeTag = ArenaCardHud.Text("Map mode", design,
            new ArenaHudRect(0, 28, Width, 26), "", 19f, TextAlignmentOptions.Center, ArenaCardHud.Gold);
        ((TMP_Text)modeTag).characterSpacing = 8f;
        title = ArenaCardHud.Text("Map title", design,
            new ArenaHudRect(0, 56, Width, 72), "CHOOSE A MAP", 60f, TextAlignmentOptions.Center);
        ((TMP_Text)title).outlineColor = new Color(0.02f, 0.03f, 0.06f, 0.8f);
        ((TMP_Text)title).outlineWidth = 0.12f;

        backShape = ArenaCardHud.Button(design, BackArea, "‹  BACK", out _);
        backShape.name = "Back button";
        backShape.color = ArenaCardHud.PanelColor;
        backShape.Radius = 10f;

        for (int i = 0; i < MaxOptions; i++)
        {
            cards[i] = ArenaCardHud.Rect("Map card " + i, design,
                new ArenaHudRect(0, CardTop, CardW, CardH));
            cards[i].pivot = new Vector2(0.5f, 0.5f);

            Skewed("Card shadow", cards[i], new ArenaHudRect(10, 16, CardW, CardH),
                   null, new Color(0, 0, 0, 0.5f));
            frames[i] = Skewed("Card frame", cards[i], new ArenaHudRect(0, 0, CardW, CardH),
                               null, FrameColor);
            pictures[i] = Skewed("Map picture", cards[i], new ArenaHudRect(0, 0, CardW, CardH),
                                 null, Color.white);
            pictures[i].Inset = Frame;

            // The name's reading surface fades out upwards from the card's
            // bottom edge, so the words never land on a hard edge.
            ArenaSkewGraphic nameShade = Skewed("Name shade", cards[i],
                new ArenaHudRect(0, 0, CardW, CardH), fade,
                new Color(0.035f, 0.055f, 0.09f, 0.95f));
            nameShade.Inset = Frame;
            nameShade.Bottom = Frame;
            nameShade.Top = CardH * 0.46f;

            lines[i] = Skewed("Inner line", cards[i], new ArenaHudRect(0, 0, CardW, CardH),
                              null, new Color(1f, 0.85f, 0.5f, 0.35f));
            lines[i].Inset = 14f;
            lines[i].Border = 2f;

            marks[i] = ArenaCardHud.Text("Random mark", cards[i],
                new ArenaHudRect(0, CardH * 0.16f, CardW, CardH * 0.46f), "?", 300f,
                TextAlignmentOptions.Center, ArenaCardHud.Gold);
            ((TMP_Text)marks[i]).outlineColor = new Color(0.25f, 0.15f, 0.02f, 0.9f);
            ((TMP_Text)marks[i]).outlineWidth = 0.08f;

            names[i] = ArenaCardHud.Text("Map name", cards[i],
                new ArenaHudRect(0, 638f, 366, 62), "", 50f,
                TextAlignmentOptions.Center, ArenaCardHud.Gold);
            ((TMP_Text)names[i]).outlineColor = new Color(0.02f, 0.03f, 0.06f, 0.9f);
            ((TMP_Text)names[i]).outlineWidth = 0.15f;
            notes[i] = ArenaCardHud.Text("Map note", cards[i],
                new ArenaHudRect(0, 674f, 366, 32), "", 22f,
                TextAlignmentOptions.Center, ArenaCardHud.Paper);

            // The chosen card says so.
            ArenaHudShape tag = ArenaCardHud.Panel("Chosen tag", cards[i],
                new ArenaHudRect(CardW - 170f - 60f, -20f, 170, 40), ArenaCardHud.Gold, 20f);
            ArenaCardHud.Text("Chosen label", tag.transform,
                new ArenaHudRect(0, 0, 170, 40), "SELECTED", 18f,
                TextAlignmentOptions.Center, ArenaCardHud.Navy);
            chosenTags[i] = tag.rectTransform;
        }

        footer = ArenaCardHud.Text("Map controls", design,
            new ArenaHudRect(0, 1040, Width, 24), "", 17f,
            TextAlignmentOptions.Center, ArenaCardHud.Muted);

        // The notes, the controls line, the bottom shade and the mode tag are
        // built but kept hidden.
        for (int i = 0; i < MaxOptions; i++) notes[i].gameObject.SetActive(false);
        footer.gameObject.SetActive(false);
        bottomShade.gameObject.SetActive(false);
        modeTag.gameObject.SetActive(false);

        root.SetActive(false);
    }

    private ArenaSkewGraphic Skewed(string name, RectTransform parent,
                                    ArenaHudRect area, Texture texture, Color color)
    {
        ArenaSkewGraphic g =
            ArenaCardHud.Rect(name, parent, area).gameObject.AddComponent<ArenaSkewGraphic>();
        g.Skew = Skew;
        g.Texture = texture;
        g.color = color;
        g.raycastTarget = false;
        return g;
    }

    // A shade stretched across the full width of the screen, pinned to its top
    // or bottom edge; its height is set in Layout.
    private static Image Band(string name, RectTransform parent, bool top)
    {
        Image band = ArenaCardHud.Rect(name, parent,
            new ArenaHudRect(0, 0, 1, 1)).gameObject.AddComponent<Image>();
        RectTransform r = band.rectTransform;
        r.anchorMin = new Vector2(0, top ? 1 : 0);
        r.anchorMax = new Vector2(1, top ? 1 : 0);
        r.pivot = new Vector2(0.5f, top ? 1 : 0);
        r.anchoredPosition = Vector2.zero;
        band.color = new Color(0.035f, 0.055f, 0.09f, 0.55f);
        band.raycastTarget = false;
        return band;
    }

    // Backdrop for the random card: a dark gradient with a warm glow.
    private static Texture2D RandomArt()
    {
        const int w = 128, h = 192;
        Texture2D texture = new Texture2D(w, h, TextureFormat.RGB24, false)
        {
            name = "Random map art", wrapMode = TextureWrapMode.Clamp
        };
        texture.hideFlags = HideFlags.HideAndDontSave;
        Color top = new Color(0.13f, 0.19f, 0.3f), bottom = new Color(0.035f, 0.055f, 0.09f);
        Color glow = new Color(0.55f, 0.4f, 0.14f);
        Color[] pixels = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float v = y / (float)(h - 1);
                float u = (x / (float)(w - 1) - 0.5f) * 1.3f;
                float warmth = Mathf.Exp(-(u * u + (v - 0.58f) * (v - 0.58f)) * 7f);
                pixels[y * w + x] = Color.Lerp(bottom, top, Mathf.SmoothStep(0f, 1f, v)) + glow * warmth * 0.55f;
            }
        }
        texture.SetPixels(pixels);
        texture.Apply(false, true);
        return texture;
    }

    // Vertical alpha fade for the name shade, shared by every card.
    private static Texture2D Fade()
    {
        Texture2D texture = new Texture2D(1, 64, TextureFormat.RGBA32, false)
        {
            name = "Map name fade", wrapMode = TextureWrapMode.Clamp
        };
        texture.hideFlags = HideFlags.HideAndDontSave;
        for (int y = 0; y < 64; y++)
            texture.SetPixel(0, y, new Color(1, 1, 1, Mathf.SmoothStep(1f, 0f, y / 63f)));
        texture.Apply(false, true);
        return texture;
    }

    private void Layout()
    {
        if (layoutWidth == Screen.width && layoutHeight == Screen.height) return;
        layoutWidth = Screen.width;
        layoutHeight = Screen.height;
        scale = Mathf.Min(Screen.width / Width, Screen.height / 1080f);
        height = Screen.height / scale;
        design.localScale = Vector3.one * scale;
        design.sizeDelta = new Vector2(Width, height);
        design.anchoredPosition = new Vector2((Screen.width - Width * scale) * 0.5f, 0f);
        // Both shades span the whole window; only their heights follow the
        // design's scale.
        topShade.rectTransform.sizeDelta = new Vector2(0, Skew * scale);
        bottomShade.rectTransform.sizeDelta = new Vector2(0, 60f * scale);
        ArenaCardHud.Set((RectTransform)footer.transform,
            new ArenaHudRect(0, height - 40f, 1920, 24f));
    }

    // Extra height (when the design outgrows the window) is added evenly above
    // and below, so everything keeps the same relationship to the screen's
    // centre — and nothing moves at all at 16:9.
    private float Middle => (height - 1080f) * 0.5f;

    private Vector2 CardAt(int i)
    {
        // Centre of card i sits at 960 + (i - (Options-1)/2) * Step * K; subtracting half the
        // scaled width gives the left edge. With three options and K = 1, card 0 starts at 960 -
        // 530 - 280 = 150. The vertical term drops smaller cards 60 * (1 - K) so their tops sit a
        // little lower.
        return new Vector2(960f + (i - (Options - 1) * 0.5f) * Step * K - CardW * K * 0.5f,
                           CardTop + Middle + (1f - K) * 60f);
    }

    private bool InCard(int i, Vector2 p)
    {
        Vector2 top = CardAt(i);
        // Distance down the card in unscaled card units; dividing by K lets the test use the
        // unscaled CardH and Skew.
        float from = (p.y - top.y) / K;
        if (from < 0f || from > CardH) return false;
        // The left edge leans right by the full Skew at the top and by nothing at the bottom, so
        // it shrinks linearly with depth. The hit width is CardW - Skew because the right edge
        // leans by the same amount.
        float left = top.x + Skew * K * (1f - from / CardH);
        return p.x >= left && p.x <= left + (CardW - Skew) * K;
    }

    private Vector2 Point(Vector2 pixel)
    {
        // Converts screen pixels into design units by removing the horizontal letterbox offset and
        // the scale. The y axis gets no offset because the design is pinned to the top of the
        // screen.
        return new Vector2((pixel.x - design.anchoredPosition.x) / scale, pixel.y / scale);
    }

    private void Warp(ArenaLocalSeat seat, Vector2 point)
    {
        // This is the inverse of Point, normalised to 0..1 of the window. Max(1, ...) keeps a
        // zero-sized window from dividing by zero.
        seat.X = Mathf.Clamp01((design.anchoredPosition.x + point.x * scale) / Mathf.Max(1, Screen.width));
        seat.Y = Mathf.Clamp01(point.y * scale / Mathf.Max(1, Screen.height));
    }

    internal void Show(bool fromDeck, string mode, int maps)
    {
        Open = true;
        FromDeck = fromDeck;
        // Together with random, Options stays within MaxOptions. Zero or negative counts still
        // show one map.
        count = Mathf.Clamp(maps, 1, MaxOptions - 1);
        // Draw's fade-in and card reveal are timed from this moment, so Show restarts the
        // animation.
        shown = Time.unscaledTime;
        hovered[0] = hovered[1] = -1;
        backHovered[0] = backHovered[1] = false;
        Array.Clear(lift, 0, lift.Length);
        modeTag.text = mode;
    }

    internal void Hide()
    {
        Open = false;
        // Only hover is cleared here. Lift and back hover are reset on the next Show.
        hovered[0] = hovered[1] = -1;
    }

    // The map under the first seat's (else the second seat's) hover; the given
    // round's map when nothing is hovered or the random card is.
    internal int Preview(int round)
    {
        // The first seat's hover wins when both seats point at cards.
        int index = hovered[0] >= 0 ? hovered[0] : hovered[1];
        if (index < 0) return round;
        int map = MapOf(index);
        // A hovered random card previews the round's map rather than showing nothing.
        return map != -1 ? map : round;
    }

    private int Options => count + 1; // the maps on offer, then random.
    /// <summary>
    /// Index count is the random card, and it maps to -1. Indices past count also give -1.
    /// </summary>
    private int MapOf(int option) => option < count ? option : -1;

    // The stored map choice as a card index, or the random card when there is none.
    private int ChosenOption()
    {
        // A stored choice outside the offered maps is clamped onto the nearest card. For example,
        // choice 3 with two maps shows card 1 as selected.
        return ArenaMapChoice.Choice != -1
            ? Mathf.Clamp(ArenaMapChoice.Choice, 0, count - 1) : count;
    }

    // Card scale: full size up to three cards, smaller for four and five, and narrower still so a longer row fits the width.
    private float K => Options <= 3 ? 1f : (Options <= 4 ? 0.8f : Mathf.Min(0.68f, 1840f / ((Options - 1) * Step + CardW)));

    internal bool RandomHovered => Open && (hovered[0] == count || hovered[1] == count);

    internal int Handle(int side, ArenaLocalSeat seat, Vector2 pixel)
    {
        // Layout must run before Point, because Point reads the design offset and scale.
        Layout();
        Vector2 point = Point(pixel);
        backHovered[side] = BackArea.Contains(point.x, point.y);

        int hover = -1;
        for (int i = 0; i < Options; i++)
            if (InCard(i, point)) hover = i;
        int dy, axis = pads[side].Step(seat.DeckX, seat.DeckY, out dy);

        // Controller: the stick steps from the card under the pointer (or, when
        // none is, from the chosen one), and the pointer follows the card it
        // landed on.
        if (axis != 0 || dy != 0)
        {
            // With nothing under the pointer, the step starts from the chosen card; random counts
            // as index count.
            int start = hover >= 0 ? hover : Mathf.Max(0, ChosenOption());
            // The step clamps at both ends of the row rather than wrapping.
            int next = Mathf.Clamp(start + axis, 0, Options - 1);
            Vector2 tile = CardAt(next);
            Warp(seat, new Vector2(tile.x + CardW * K * 0.5f, tile.y + CardH * K * 0.5f));
            // Stepping is followed by the click tick only when the card actually changes, so
            // pushing against the end of the row stays silent.
            if (next != hover) click(); // a tick — keeping the card never ticks.
            hover = next;
            // A stick move takes focus away from the back button even if the warped pointer was
            // over it.
            backHovered[side] = false;
        }
        hovered[side] = hover;

        // Cancel is checked before any choice and returns Back whether or not a card is hovered.
        if (seat.CancelCard) { click(); return Back; }
        // A click, or the toggle button on a controller, chooses.
        bool chose = seat.Click || (seat.Controller >= 0 && seat.Toggle);
        if (!chose) return Nothing;
        // The back button takes priority over a card under the same pointer.
        if (backHovered[side]) { click(); return Back; }
        // The random card returns -1 here, which callers cannot tell apart from map -1.
        if (hover >= 0) { click(); return MapOf(hover); }
        return Nothing; // not on a card.
    }

    // One frame of the cards' reveal and lift, read off whatever state Handle
    // left behind; the SELECTED tag goes on the chosen card, not whatever is
    // hovered.
    internal void Draw(bool show, Texture[] portraits, bool controller)
    {
        // SetActive is called only when the state differs, to avoid repeating the activation work
        // every frame.
        if (root.activeSelf != show) root.SetActive(show);
        if (!show) return;
        Layout();

        float dt = Time.unscaledDeltaTime;
        float open = Mathf.Clamp01((Time.unscaledTime - shown) / 0.3f);
        // The fade-in uses an ease-out curve over 0.3 s: at half time alpha is 1 - 0.25 = 0.75.
        group.alpha = 1f - (1f - open) * (1f - open);

        int chosen = ChosenOption();
        bool somebody = hovered[0] >= 0 || hovered[1] >= 0;

        for (int i = 0; i < MaxOptions; i++)
        {
            bool active = i < Options;
            cards[i].gameObject.SetActive(active);
            if (!active) continue;

            bool target = hovered[0] == i || hovered[1] == i;
            // This is a frame-rate-independent exponential approach with rate 14/s. After 0.1 s,
            // lift has covered 1 - e^-1.4, about 75%, of the gap.
            lift[i] = Mathf.Lerp(lift[i], target ? 1f : 0f, 1f - Mathf.Exp(-14f * dt));

            // Each later card starts later and comes from further right, so the
            // row sweeps in the way it is scanned.
            float reveal = Mathf.Clamp01((Time.unscaledTime - shown - 0.07f * i) / 0.45f);
            // The reveal uses a cubic ease-out. A card starts 900 + 90*i units to the right and
            // eases into its slot 0.45 s after its staggered start.
            reveal = 1f - (1f - reveal) * (1f - reveal) * (1f - reveal);
            Vector2 slot = CardAt(i);
            cards[i].anchoredPosition = new Vector2(
                slot.x + CardW * K * 0.5f + (1f - reveal) * (900 + i * 90),
                -(slot.y + CardH * K * 0.5f - lift[i] * 14f));
            cards[i].localScale = Vector3.one * K * (1f + 0.045f * lift[i]);
            frames[i].color = Color.Lerp(FrameColor, FrameHot, lift[i]);

            int map = MapOf(i);
            bool asked = map == -1;
            pictures[i].Texture = asked ? randomArt
                : (portraits != null && map < portraits.Length ? portraits[map] : null);
            // Everything but what the pointer stands on steps down; the lift and
            // the glow carry the focus.
            float dim = somebody && !target ? 0.72f : 1f;
            pictures[i].color = new Color(dim, dim, dim, 1f);

            marks[i].gameObject.SetActive(asked);
            if (asked)
                marks[i].color = Color.Lerp(
                    new Color(ArenaCardHud.Gold.r, ArenaCardHud.Gold.g, ArenaCardHud.Gold.b, 0.85f),
                    Color.white, lift[i] * 0.35f);
            names[i].text = asked ? "RANDOM" : ArenaMapSkins.Title(map);
            notes[i].text = ArenaMapSkins.Note(map);
            // The heights passed to Shift are the text centres in card units: 669 for the name and
            // 690 for the note.
            Shift(names[i].rectTransform, 669f);
            Shift(notes[i].rectTransform, 690f);
            Shift(marks[i].rectTransform, CardH * 0.39f);

            chosenTags[i].gameObject.SetActive(i == chosen);
        }

        float backTarget = backHovered[0] || backHovered[1] ? 1f : 0f;
        backLift = Mathf.Lerp(backLift, backTarget, 1f - Mathf.Exp(-14f * dt));
        backShape.color = Color.Lerp(ArenaCardHud.PanelColor,
            new Color(0.17f, 0.25f, 0.37f), backLift);

        footer.text = controller
            ? "STICK OR D-PAD TO AIM   •   A TO CHOOSE   •   B TO GO BACK"
            : "HOVER A MAP TO PREVIEW IT   •   CLICK TO PLAY ON IT   •   ESC TO GO BACK";
    }

    // Centres a text block horizontally on the card, slid along the card's lean
    // at the given height so it stays parallel to the slanted sides.
    private void Shift(RectTransform rect, float centreY)
    {
        // At centreY the lean is Skew * (1 - centreY/CardH). Subtracting Skew - 75 measures it
        // against a centre offset of 75. For the name at 669 this gives 150 * 0.12 - 75, about
        // -57.
        float shift = Skew * (1f - centreY / CardH) - (Skew - 75f);
        rect.anchoredPosition = new Vector2(
            (CardW - rect.sizeDelta.x) * 0.5f + shift,
            rect.anchoredPosition.y);
    }

    public void Dispose()
    {
        // Unity's overloaded bool check skips objects that are already destroyed.
        if (root) UnityEngine.Object.Destroy(root);
        // The textures use HideAndDontSave, so they are not unloaded with scenes and must be
        // destroyed here.
        if (randomArt) UnityEngine.Object.Destroy(randomArt);
        if (fade) UnityEngine.Object.Destroy(fade);
    }
}

/// <summary>
/// An image filling its rect after an oblique shear: the vertical edges lean,
/// the bottom edge not shifted at all and the top edge shifted right by the
/// whole shear.
/// </summary>
internal sealed class ArenaSkewGraphic : MaskableGraphic
{
    internal float Skew;

    // Inset of the side edges, in pixels; with a Border, the ring is drawn
    // between Inset and Inset + Border.
    internal float Inset;
    internal float Border;

    // The two ends of the shape's height, measured up from the bottom; either
    // may be negative, meaning the Inset-based value. The name's shade uses
    // this to cover only the lower part of the card.
    internal float Bottom = -1f;
    internal float Top = -1f;

    private Texture texture;

    internal Texture Texture
    {
        get { return texture; }
        set
        {
            // Reassigning the same texture every frame in Draw is cheap because of this early
            // exit.
            if (texture == value) return;
            texture = value;
            SetMaterialDirty();
            SetVerticesDirty();
        }
    }

    /// <summary>
    /// Without a texture the shape falls back to UI white, so the tint alone gives a flat fill.
    /// </summary>
    public override Texture mainTexture => texture ? texture : s_WhiteTexture;

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Rect r = GetPixelAdjustedRect();
        float lo = Bottom >= 0f ? Bottom : Inset;
        // Negative Bottom or Top means "use the inset edge". The shade sets Top explicitly at 46%
        // of CardH.
        float hi = Top >= 0f ? Top : r.height - Inset;

        if (Border <= 0f)
        {
            Shape(vh, r, Inset, lo, hi, true);
            return;
        }
        // With a border, only the ring between the outer and inner outline is drawn.
        Ring(vh, r, Inset, Inset + Border, lo, hi);
    }

    // The left and right edges at height h, moved inwards by the inset.
    private float Left(Rect r, float h, float inset) =>
        r.xMin + Skew * h / Mathf.Max(1f, r.height) + inset;

    private float Right(Rect r, float h, float inset) =>
        r.xMin + Skew * h / Mathf.Max(1f, r.height) + r.width - Skew - inset;

    private void Shape(VertexHelper vh, Rect r, float inset, float lo, float hi, bool textured)
    {
        Vector2 bl = new Vector2(Left(r, lo, inset), r.yMin + lo);
        Vector2 br = new Vector2(Right(r, lo, inset), r.yMin + lo);
        Vector2 tr = new Vector2(Right(r, hi, inset), r.yMin + hi);
        Vector2 tl = new Vector2(Left(r, hi, inset), r.yMin + hi);
        Quad(vh, r, lo, hi, bl, br, tr, tl);
    }

    private void Ring(VertexHelper vh, Rect r, float outer, float inner, float lo, float hi)
    {
        // The inner outline is pulled in vertically by the border width too, so the top and bottom
        // bars match the sides in thickness.
        float lo2 = lo + (inner - outer), hi2 = hi - (inner - outer);

        Vector2 ob = new Vector2(Left(r, lo, outer), r.yMin + lo);
        Vector2 obr = new Vector2(Right(r, lo, outer), r.yMin + lo);
        Vector2 ot = new Vector2(Right(r, hi, outer), r.yMin + hi);
        Vector2 otl = new Vector2(Left(r, hi, outer), r.yMin + hi);
        Vector2 ib = new Vector2(Left(r, lo2, inner), r.yMin + lo2);
        Vector2 ibr = new Vector2(Right(r, lo2, inner), r.yMin + lo2);
        Vector2 it = new Vector2(Right(r, hi2, inner), r.yMin + hi2);
        Vector2 itl = new Vector2(Left(r, hi2, inner), r.yMin + hi2);

        Quad(vh, r, lo, hi, ob, obr, ibr, ib);     // bottom bar
        Quad(vh, r, lo, hi, obr, ot, it, ibr);     // right
        Quad(vh, r, lo, hi, ot, otl, itl, it);     // top
        Quad(vh, r, lo, hi, otl, ob, ib, itl);     // left
    }

    private void Quad(VertexHelper vh, Rect r, float lo, float hi,
                      Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        int start = vh.currentVertCount;
        foreach (Vector2 p in new[] { a, b, c, d })
            vh.AddVert(p, color, new Vector2(
                (p.x - r.xMin) / Mathf.Max(1f, r.width),
                (p.y - r.yMin - lo) / Mathf.Max(1f, hi - lo)));
        // Vertices a-b-c-d go around the quad in order, so these two triangles cover it without
        // overlap.
        vh.AddTriangle(start, start + 1, start + 2);
        vh.AddTriangle(start, start + 2, start + 3);
    }
}
