/*
 * Builds a full-screen map choice menu on its own overlay canvas, the slanted-quad graphic its
 * cards use, and a small box showing the chosen map. ArenaMapMenu lays everything out in a
 * 1920-unit design space scaled to the screen. Show sets the card count, clears hover and lift,
 * and mutes the audio listener, which Hide restores. Each frame Handle turns a seat's pointer
 * pixel and pad steps into a per-side hover and a result code, and Draw animates the cards from
 * that shared hover and lift state. ArenaSkewGraphic meshes parallelograms whose top edge leans
 * right by Skew, and ArenaMapBox re-places itself from the screen size whenever it is drawn.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

// The map choice screen: a title over a row of slanted cards, one for each map
// and one for a random map, with a back button. The game's sound is muted while
// it is open.
internal sealed class ArenaMapMenu : IDisposable
{
    /// <summary>
    /// Design width in layout units; the height starts at 1080 and grows on taller screens (see
    /// Layout).
    /// </summary>
    internal const float Width = 1920f;

    /// <summary>
    /// Capacity of the per-card arrays; Show clamps the map count to one less, so Options (maps
    /// plus the random card) always fits.
    /// </summary>
    private static readonly int MaxOptions = ArenaMapTheme.All.Length + 2;

    /// <summary>
    /// Card sizes in design units: Skew is how far the top edge sits right of the bottom, Step the
    /// spacing between card origins before K, Frame the border kept around the picture.
    /// </summary>
    private const float CardW = 560f;
    private const float CardH = 760f;
    private const float Skew = 150f;
    private const float Step = 450f;
    private const float CardTop = 168f;
    private const float Frame = 7f;

    /// <summary>
    /// Draw blends the frame from this toward FrameHot by the card's lift.
    /// </summary>
    private static readonly Color FrameColor = new Color(0.65f, 0.48f, 0.2f, 1f);
    private static readonly Color FrameHot = new Color(1f, 0.8f, 0.32f, 1f);

    /// <summary>
    /// Back button rectangle in design units, hit-tested in Handle against the converted pointer
    /// point.
    /// </summary>
    private static readonly ArenaHudRect BackArea = new ArenaHudRect(80, 40, 220, 60);

    /// <summary>
    /// Handle's result codes; -1 means the random card and 0 or above a map index, so these two
    /// must stay below -1.
    /// </summary>
    internal const int Nothing = -3;
    internal const int Back = -2;

    private readonly GameObject root;
    private readonly RectTransform design;
    private readonly CanvasGroup group;
    private readonly Image topShade;
    private readonly Image bottomShade;
    private readonly TextMeshProUGUI modeTag;
    private readonly TextMeshProUGUI title;
    private readonly TextMeshProUGUI footer;
    private readonly ArenaHudShape backShape;
    /// <summary>
    /// Listener volume saved when Show opens the menu, put back by Hide.
    /// </summary>
    private float previousVolume;

    private readonly RectTransform[] cards = new RectTransform[MaxOptions];
    private readonly ArenaSkewGraphic[] frames = new ArenaSkewGraphic[MaxOptions];
    private readonly ArenaSkewGraphic[] pictures = new ArenaSkewGraphic[MaxOptions];
    private readonly ArenaSkewGraphic[] lines = new ArenaSkewGraphic[MaxOptions];
    private readonly TextMeshProUGUI[] names = new TextMeshProUGUI[MaxOptions];
    private readonly TextMeshProUGUI[] notes = new TextMeshProUGUI[MaxOptions];
    private readonly TextMeshProUGUI[] marks = new TextMeshProUGUI[MaxOptions];
    private readonly RectTransform[] chosenTags = new RectTransform[MaxOptions];
    private readonly Texture2D randomArt;
    private readonly Texture2D fade;
    /// <summary>
    /// pads, hovered and backHovered hold one entry per side, so side must be 0 or 1.
    /// </summary>
    private readonly ArenaPadRepeat[] pads = new ArenaPadRepeat[] { new ArenaPadRepeat(), new ArenaPadRepeat() };
    private readonly int[] hovered = new[] { -1, -1 };
    private readonly bool[] backHovered = new bool[2];
    /// <summary>
    /// Per-card hover easing from 0 to 1, driving the rise, scale and frame colour in Draw.
    /// </summary>
    private readonly float[] lift = new float[MaxOptions];

    /// <summary>
    /// Unscaled time of the last Show; the fade-in and the card slide are timed from it.
    /// </summary>
    private float shown;
    private float scale = 1f;
    private float height = 1080f;
    /// <summary>
    /// Screen size Layout last used; -1 makes the first call lay out.
    /// </summary>
    private int layoutWidth = -1;
    private int layoutHeight = -1;
    /// <summary>
    /// Number of map cards; the random card sits at index count.
    /// </summary>
    private int count = 1;
    private float backLift;

    internal bool Open { get; private set; }

    internal bool FromDeck { get; private set; }

    private int Options { get { return count + 1; } }

    /// <summary>
    /// Map index for a card, or -1 for the random card at index count.
    /// </summary>
    private int MapOf(int option) { return option < count ? option : -1; }

    /// <summary>
    /// Shrinks the whole row so its span, (Options−1) steps plus one card, fits in 1840 units: 3
    /// options span 1460 and K stays 1, while 5 span 2360 and K ≈ 0.78. It never enlarges.
    /// </summary>
    private float K { get { return Mathf.Min(1f, 1840f / ((Options - 1) * Step + CardW)); } }

    internal ArenaMapMenu()
    {
        randomArt = RandomArt();
        fade = Fade();

        root = new GameObject("MelneRen map choice", typeof(RectTransform));
        Canvas canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // ArenaMapBox uses 25010, so that box draws over this menu.
        canvas.sortingOrder = 24950;

        RectTransform screen = ArenaCardHud.Rect("Map screen", root.transform, new ArenaHudRect(0, 0, 1, 1));
        screen.anchorMin = Vector2.zero;
        screen.anchorMax = Vector2.one;
        screen.offsetMin = screen.offsetMax = Vector2.zero;
        group = screen.gameObject.AddComponent<CanvasGroup>();
        // The menu takes no UI raycasts; pointer input reaches it only as pixels passed to Handle.
        group.blocksRaycasts = false;
        group.interactable = false;

        topShade = Band("Top shade", screen, true);
        bottomShade = Band("Bottom shade", screen, false);

        // Root of the 1920-wide layout that Layout scales and centres; all card positions and hit
        // tests use its units.
        design = ArenaCardHud.Rect("Map layout", screen, new ArenaHudRect(0, 0, Width, 1080));
        modeTag = ArenaCardHud.Text("Map mode", design, new ArenaHudRect(0, 28, Width, 26), "", 19, TextAlignmentOptions.Center, ArenaCardHud.Gold);
        modeTag.characterSpacing = 8f;
        title = ArenaCardHud.Text("Map title", design, new ArenaHudRect(0, 56, Width, 72), "CHOOSE A MAP", 60, TextAlignmentOptions.Center);
        title.outlineColor = new Color(0.02f, 0.03f, 0.06f, 0.8f);
        title.outlineWidth = 0.12f;

        ArenaHudShape back = ArenaCardHud.Button(design, BackArea, "‹  BACK", out TextMeshProUGUI backLabel);
        back.name = "Back button";
        back.color = ArenaCardHud.PanelColor;
        back.Radius = 10f;
        backShape = back;

        // Cards for every slot are built once; Draw hides those beyond Options.
        for (int i = 0; i < MaxOptions; i++)
        {
            cards[i] = ArenaCardHud.Rect("Map card " + i, design, new ArenaHudRect(0, CardTop, CardW, CardH));
            RectTransform rect = cards[i];
            // Grown and shrunk about their middle, so a card that lifts does not
            // reach across into its neighbour.
            rect.pivot = new Vector2(0.5f, 0.5f);

            Skewed("Card shadow", rect, new ArenaHudRect(10, 16, CardW, CardH), null, new Color(0, 0, 0, 0.5f));
            frames[i] = Skewed("Card frame", rect, new ArenaHudRect(0, 0, CardW, CardH), null, FrameColor);
            pictures[i] = Skewed("Map picture", rect, new ArenaHudRect(0, 0, CardW, CardH), null, Color.white);
            pictures[i].Inset = Frame;
            // A bottom gradient, with the name laid onto it.
            ArenaSkewGraphic name = Skewed("Name shade", rect, new ArenaHudRect(0, 0, CardW, CardH), fade, new Color(0.035f, 0.055f, 0.09f, 0.95f));
            name.Inset = Frame;
            name.Bottom = Frame;
            // Only as high as the lower part of the picture.
            name.Top = 349.6f;
            // A thin inner frame line, inset from the edges.
            lines[i] = Skewed("Inner line", rect, new ArenaHudRect(0, 0, CardW, CardH), null, new Color(1f, 0.85f, 0.5f, 0.35f));
            lines[i].Inset = 14f;
            lines[i].Border = 2f;

            // The random card has no picture, so it gets a question mark.
            marks[i] = ArenaCardHud.Text("Random mark", rect, new ArenaHudRect(0, 121.6f, CardW, 349.6f), "?", 300, TextAlignmentOptions.Center, ArenaCardHud.Gold);
            marks[i].outlineColor = new Color(0.25f, 0.15f, 0.02f, 0.9f);
            marks[i].outlineWidth = 0.08f;
            // The name and note rects are centred at heights 670 and 690 (top plus half height),
            // and the mark's at 296.4, the values Draw passes to Shift.
            names[i] = ArenaCardHud.Text("Map name", rect, new ArenaHudRect(0, 630, 366, 80), "", 50, TextAlignmentOptions.Center, ArenaCardHud.Gold);
            names[i].outlineColor = new Color(0.02f, 0.03f, 0.06f, 0.9f);
            names[i].outlineWidth = 0.15f;
            names[i].enableAutoSizing = true;
            names[i].fontSizeMin = 28;
            names[i].fontSizeMax = 50;
            notes[i] = ArenaCardHud.Text("Map note", rect, new ArenaHudRect(0, 674, 366, 32), "", 22, TextAlignmentOptions.Center, ArenaCardHud.Paper);

            // Twenty pixels up over its corner, so the tag rides on the card.
            ArenaHudShape tag = ArenaCardHud.Panel("Chosen tag", rect, new ArenaHudRect(330, -20, 170, 40), ArenaCardHud.Gold, 20f);
            ArenaCardHud.Text("Chosen label", tag.transform, new ArenaHudRect(0, 0, 170, 40), "SELECTED", 18, TextAlignmentOptions.Center, ArenaCardHud.Navy);
            chosenTags[i] = tag.rectTransform;
        }

        // Its vertical position is set by Layout, since it depends on the screen's design height.
        footer = ArenaCardHud.Text("Map controls", design, new ArenaHudRect(0, 1040, Width, 24), "", 17, TextAlignmentOptions.Center, ArenaCardHud.Muted);

        // The notes, the footer, the bottom band and the mode line stay hidden.
        for (int i = 0; i < MaxOptions; i++)
        {
            notes[i].gameObject.SetActive(false);
        }
        footer.gameObject.SetActive(false);
        bottomShade.gameObject.SetActive(false);
        modeTag.gameObject.SetActive(false);
        // Stays inactive until Draw is called with show set.
        root.SetActive(false);
    }

    /// <summary>
    /// Adds a skewed, non-raycast graphic with the card lean; a null texture draws flat colour
    /// through the graphic's white fallback.
    /// </summary>
    private ArenaSkewGraphic Skewed(string name, RectTransform parent, ArenaHudRect area, Texture texture, Color color)
    {
        ArenaSkewGraphic shape = ArenaCardHud.Rect(name, parent, area).gameObject.AddComponent<ArenaSkewGraphic>();
        shape.Skew = Skew;
        shape.Texture = texture;
        shape.color = color;
        shape.raycastTarget = false;
        return shape;
    }

    /// <summary>
    /// Full-width strip anchored to the top or bottom edge; Layout sets its height in screen
    /// pixels.
    /// </summary>
    private static Image Band(string name, RectTransform parent, bool top)
    {
        RectTransform rect = ArenaCardHud.Rect(name, parent, new ArenaHudRect(0, 0, 1, 1));
        Image image = rect.gameObject.AddComponent<Image>();
        rect.anchorMin = new Vector2(0f, top ? 1f : 0f);
        rect.anchorMax = new Vector2(1f, top ? 1f : 0f);
        rect.pivot = new Vector2(0.5f, top ? 1f : 0f);
        rect.anchoredPosition = Vector2.zero;
        image.color = new Color(0.035f, 0.055f, 0.09f, 0.55f);
        image.raycastTarget = false;
        return image;
    }

    /// <summary>
    /// Random card picture: rows blend from deep at row 0, the texture's bottom, to dark at the
    /// top, plus a gold glow centred 58% up. Horizontal distance is weighted by 1.3, so the glow is
    /// narrower than it is tall.
    /// </summary>
    private static Texture2D RandomArt()
    {
        Texture2D texture = new Texture2D(128, 192, TextureFormat.RGB24, false) { name = "Random map art" };
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.hideFlags = HideFlags.HideAndDontSave;
        Color[] pixels = new Color[128 * 192];
        Color dark = new Color(0.13f, 0.19f, 0.3f);
        Color deep = new Color(0.035f, 0.055f, 0.09f);
        Color gold = new Color(0.55f, 0.4f, 0.14f);
        for (int y = 0; y < 192; y++)
        {
            float v = y / 191f;
            for (int x = 0; x < 128; x++)
            {
                float h = x / 127f - 0.5f;
                float d2 = h * h * 1.3f * 1.3f + (v - 0.58f) * (v - 0.58f);
                pixels[y * 128 + x] = Color.Lerp(deep, dark, Mathf.SmoothStep(0f, 1f, v))
                    + gold * Mathf.Exp(-d2 * 7f) * 0.55f;
            }
        }
        texture.SetPixels(pixels);
        // Uploads without mipmaps and drops the CPU copy, so the pixels can't be read or changed
        // afterwards.
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// A 1×64 alpha ramp eased by SmoothStep, opaque at row 0 (the bottom) and clear at the top, so
    /// the name shade darkens toward the card's foot.
    /// </summary>
    private static Texture2D Fade()
    {
        Texture2D texture = new Texture2D(1, 64, TextureFormat.RGBA32, false) { name = "Map name fade" };
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.hideFlags = HideFlags.HideAndDontSave;
        for (int y = 0; y < 64; y++)
        {
            texture.SetPixel(0, y, new Color(1f, 1f, 1f, Mathf.SmoothStep(1f, 0f, y / 63f)));
        }
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// Recomputes only when the screen size changes. scale fits 1920×1080 inside the screen, and
    /// height is the screen height in design units. For 1280×1024, scale = min(0.667, 0.948) =
    /// 0.667, height becomes 1536 and the x offset is 0.
    /// </summary>
    private void Layout()
    {
        if (layoutWidth == Screen.width && layoutHeight == Screen.height)
        {
            return;
        }
        layoutWidth = Screen.width;
        layoutHeight = Screen.height;
        scale = Mathf.Min(Screen.width / Width, Screen.height / 1080f);
        height = Screen.height / scale;
        design.localScale = Vector3.one * scale;
        design.sizeDelta = new Vector2(Width, height);
        design.anchoredPosition = new Vector2((Screen.width - Width * scale) * 0.5f, 0f);
        // The bands live outside design, so they are sized in screen pixels: 150 and 60 design
        // units.
        topShade.rectTransform.sizeDelta = new Vector2(0f, Skew * scale);
        bottomShade.rectTransform.sizeDelta = new Vector2(0f, 60f * scale);
        ArenaCardHud.Set(footer.transform, new ArenaHudRect(0, height - 40f, Width, 24));
    }

    // Half of however much taller the screen is than the design, so the cards stay centred.
    private float Middle { get { return (height - 1080f) * 0.5f; } }

    /// <summary>
    /// Top-left of card i's unskewed box, in design units with y downward, centred on 960 with
    /// Step·K between cards. With 3 options and K 1, card 0 sits at x 960 − 450 − 280 = 230 and y
    /// 168 + Middle. The (1−K)·240 term lowers a shrunk row.
    /// </summary>
    private Vector2 CardAt(int i)
    {
        return new Vector2(Width * 0.5f + (i - (Options - 1) * 0.5f) * Step * K - CardW * K * 0.5f, CardTop + Middle + (1f - K) * 240f);
    }

    /// <summary>
    /// Parallelogram hit test: y is the depth into the card in unscaled units. The left edge runs
    /// from o.x + Skew·K at the top to o.x at the bottom, and the width is (CardW−Skew)·K. The lift
    /// and the entry slide are ignored.
    /// </summary>
    private bool InCard(int i, Vector2 p)
    {
        Vector2 o = CardAt(i);
        float y = (p.y - o.y) / K;
        if (y < 0 || y > CardH)
        {
            return false;
        }
        float left = o.x + Skew * K * (1f - y / CardH);
        return p.x >= left && p.x <= left + (CardW - Skew) * K;
    }

    /// <summary>
    /// Screen pixel to design units; y is divided but not flipped, so pixel y must run downward
    /// like the design rows.
    /// </summary>
    private Vector2 Point(Vector2 pixel) { return new Vector2((pixel.x - design.anchoredPosition.x) / scale, pixel.y / scale); }

    /// <summary>
    /// Inverse of Point, stored as 0..1 fractions of the screen; Max(1, …) avoids dividing by zero
    /// on a zero-sized screen.
    /// </summary>
    private void Warp(ArenaLocalSeat seat, Vector2 point)
    {
        seat.X = Mathf.Clamp01((design.anchoredPosition.x + point.x * scale) / Mathf.Max(1, Screen.width));
        seat.Y = Mathf.Clamp01(point.y * scale / Mathf.Max(1, Screen.height));
    }

    internal void Show(bool fromDeck, string mode, int maps)
    {
        // Saving only when the menu is not already open keeps a second Show from storing the muted
        // 0 as the volume to restore.
        if (!Open)
        {
            previousVolume = AudioListener.volume;
            AudioListener.volume = 0f;
        }

        Open = true;
        FromDeck = fromDeck;
        // Guarantees at least one map card and never more than the arrays hold.
        count = Mathf.Clamp(maps, 1, MaxOptions - 1);
        shown = Time.unscaledTime;
        hovered[0] = hovered[1] = -1;
        backHovered[0] = backHovered[1] = false;
        for (int i = 0; i < MaxOptions; i++)
        {
            lift[i] = 0f;
        }
        modeTag.text = mode;
    }

    internal void Hide()
    {
        // Only an open menu restores the volume, so a Hide while closed leaves the current volume
        // alone.
        if (Open)
        {
            AudioListener.volume = previousVolume;
        }
        Open = false;
        ClearHover(0);
        ClearHover(1);
    }

    internal void ClearHover(int side)
    {
        hovered[side] = -1;
        backHovered[side] = false;
    }

    // Whether either side is on the random card.
    internal bool RandomHovered { get { return Open && (hovered[0] == count || hovered[1] == count); } }

    /// <summary>
    /// Gives one side's result for this frame: Nothing, Back, -1 for the random card, or a map
    /// index. Bots and unjoined seats lose their hover. The pointer sets the hover, and pad steps
    /// move it by whole cards. A cancel returns Back whatever is hovered, and otherwise only a
    /// click, or a toggle from a seat with a controller, turns the hover into a choice.
    /// </summary>
    internal int Handle(int side, ArenaLocalSeat seat, Vector2 pixel)
    {
        if (!seat.Joined || seat.Bot)
        {
            ClearHover(side);
            return Nothing;
        }

        Layout();
        Vector2 point = Point(pixel);
        backHovered[side] = BackArea.Contains(point.x, point.y);

        int hover = -1;
        // If shapes overlap, the last matching card wins.
        for (int i = 0; i < Options; i++)
        {
            if (InCard(i, point))
            {
                hover = i;
            }
        }

        int v;
        // step is a signed card count; v is only tested for being nonzero.
        int step = pads[side].Step(seat.DeckX, seat.DeckY, out v);
        // Vertical input with a zero step still snaps the cursor onto the hovered or chosen card.
        if (step != 0 || v != 0)
        {
            // From wherever you are, or the one you have if you are not on a card.
            int target = Mathf.Clamp((hover >= 0 ? hover : Mathf.Max(0, ChosenOption())) + step, 0, Options - 1);
            Vector2 corner = CardAt(target);
            // Moves the seat's cursor to the target card's centre, so the pointer hit test agrees
            // on the next frame.
            Warp(seat, new Vector2(corner.x + CardW * K * 0.5f, corner.y + CardH * K * 0.5f));
            hover = target;
            backHovered[side] = false;
        }
        hovered[side] = hover;

        if (seat.CancelCard)
        {
            return Back;
        }
        // Without a click, a toggle only counts for a seat with a controller index of 0 or more.
        if (!seat.Click && (seat.Controller < 0 || !seat.Toggle))
        {
            return Nothing;
        }
        // The back button wins if it and a card are both under the pointer.
        if (backHovered[side])
        {
            return Back;
        }
        if (hover >= 0)
        {
            return MapOf(hover);
        }
        return Nothing;
    }

    /// <summary>
    /// Card carrying the SELECTED tag: the stored choice clamped to the map cards, or the random
    /// card at index count when the choice is -1.
    /// </summary>
    private int ChosenOption()
    {
        return ArenaMapChoice.Choice != -1 ? Mathf.Clamp(ArenaMapChoice.Choice, 0, count - 1) : count;
    }

    /// <summary>
    /// Shows or hides the whole menu. When shown, it re-lays out on a resize and animates each card
    /// from the hover Handle left. portraits are indexed by map, and a null or short array leaves
    /// that card plain white or grey.
    /// </summary>
    internal void Draw(bool show, Texture[] portraits, bool controller)
    {
        if (root.activeSelf != show)
        {
            root.SetActive(show);
        }
        if (!show)
        {
            return;
        }
        Layout();
        float dt = Time.unscaledDeltaTime;

        float t = Mathf.Clamp01((Time.unscaledTime - shown) / 0.30f);
        // Ease-out fade over 0.3 s: at t = 0.5 the alpha is 1 − 0.25 = 0.75.
        group.alpha = 1f - (1f - t) * (1f - t);
        int chosen = ChosenOption();
        bool someone = hovered[0] >= 0 || hovered[1] >= 0;

        for (int i = 0; i < MaxOptions; i++)
        {
            bool real = i < Options;
            cards[i].gameObject.SetActive(real);
            if (!real)
            {
                continue;
            }

            bool hot = hovered[0] == i || hovered[1] == i;
            // Frame-rate independent easing: each frame closes 1 − e^(−14·dt) of the gap, about
            // 21% at 60 fps.
            lift[i] = Mathf.Lerp(lift[i], hot ? 1f : 0f, 1f - Mathf.Exp(-14f * dt));
            // In from the right, each one a beat after the last.
            float u = Mathf.Clamp01((Time.unscaledTime - shown - 0.07f * i) / 0.45f);
            // Cubic ease-out: card i starts 0.07·i s late and slides in from 900 + 90·i units to
            // the right.
            float cascade = 1f - (1f - u) * (1f - u) * (1f - u);
            Vector2 corner = CardAt(i);
            // The middle pivot makes this the card's centre. y is negated because UI y points up
            // while CardAt's runs down. A full lift raises the card 14 units.
            cards[i].anchoredPosition = new Vector2(corner.x + CardW * K * 0.5f + (1f - cascade) * (900 + i * 90),
                -(corner.y + CardH * K * 0.5f - lift[i] * 14f));
            cards[i].localScale = Vector3.one * K * (1f + 0.045f * lift[i]);
            frames[i].color = Color.Lerp(FrameColor, FrameHot, lift[i]);

            int map = MapOf(i);
            // MapOf(count) is -1, so this holds only for the random card.
            bool random = map == MapOf(count);
            pictures[i].Texture = random ? randomArt : (portraits != null && map < portraits.Length ? portraits[map] : null);
            // The other cards dim to 72% while either side hovers a card.
            float dim = someone && !hot ? 0.72f : 1f;
            pictures[i].color = new Color(dim, dim, dim, 1f);
            marks[i].gameObject.SetActive(random);
            if (random)
            {
                marks[i].color = Color.Lerp(new Color(ArenaCardHud.Gold.r, ArenaCardHud.Gold.g, ArenaCardHud.Gold.b, 0.85f), Color.white, lift[i] * 0.35f);
            }
            names[i].text = random ? "RANDOM" : ArenaMapSkins.CardTitle(map);
            // Notes get their text even though they stay inactive.
            notes[i].text = ArenaMapSkins.Note(map);
            // Along the slant, at each text's height on the card.
            Shift(names[i].rectTransform, 670f);
            Shift(notes[i].rectTransform, 690f);
            Shift(marks[i].rectTransform, 296.4f);
            // Only the one card from ChosenOption shows the tag.
            chosenTags[i].gameObject.SetActive(i == chosen);
        }

        // The back button uses the same easing as the cards.
        backLift = Mathf.Lerp(backLift, backHovered[0] || backHovered[1] ? 1f : 0f, 1f - Mathf.Exp(-14f * dt));
        backShape.color = Color.Lerp(ArenaCardHud.PanelColor, new Color(0.17f, 0.25f, 0.37f), backLift);
        footer.text = controller
            ? "STICK OR D-PAD TO AIM   •   A TO CHOOSE   •   B TO GO BACK"
            : "HOVER A MAP TO PREVIEW IT   •   CLICK TO PLAY ON IT   •   ESC TO GO BACK";
    }

    // Slides a text sideways to follow the card's slant at the given height.
    private void Shift(RectTransform rect, float centreY)
    {
        // Subtracting half the skew puts the text's centre on the card's midline at that depth. At
        // 670 the slant is 150·0.118 − 75 ≈ −57, and at mid-height 380 it is 0.
        float slant = Skew * (1f - centreY / CardH) - 75f;
        rect.anchoredPosition = new Vector2((CardW - rect.sizeDelta.x) * 0.5f + slant, rect.anchoredPosition.y);
    }

    public void Dispose()
    {
        // Hide runs first so the volume comes back before the objects are destroyed.
        Hide();
        if (root)
        {
            UnityEngine.Object.Destroy(root);
        }
        // The textures are HideAndDontSave, so they last until destroyed here.
        if (randomArt)
        {
            UnityEngine.Object.Destroy(randomArt);
        }
        if (fade)
        {
            UnityEngine.Object.Destroy(fade);
        }
    }
}

// A picture, or a frame line, with its top shifted sideways as far as the cards lean.
internal sealed class ArenaSkewGraphic : MaskableGraphic
{
    private Texture texture;
    /// <summary>
    /// Sideways shift of the top edge relative to the bottom, in local units.
    /// </summary>
    internal float Skew;
    // How far in from the sides and the ends the shape starts.
    internal float Inset;
    // When above zero, only a ring this wide is drawn.
    internal float Border;
    // The band's lower and upper edges. -1 leaves them at the inset.
    internal float Bottom = -1f;
    internal float Top = -1f;

    /// <summary>
    /// Dirties only on a change, so Draw assigning the same texture every frame doesn't force a
    /// rebuild.
    /// </summary>
    internal Texture Texture
    {
        get { return texture; }
        set
        {
            if (texture == value)
            {
                return;
            }
            texture = value;
            SetMaterialDirty();
            SetVerticesDirty();
        }
    }

    /// <summary>
    /// A null texture draws as Unity's white texture tinted by color.
    /// </summary>
    public override Texture mainTexture { get { return texture ? texture : s_WhiteTexture; } }

    /// <summary>
    /// Rebuilds the mesh: one quad, or four ring quads when Border is above zero. lo and hi are
    /// heights above the rect's bottom, so the name shade with Bottom 7 and Top 349.6 covers
    /// heights 7 to 349.6.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Rect r = GetPixelAdjustedRect();
        float lo = Bottom >= 0f ? Bottom : Inset;
        float hi = Top >= 0f ? Top : r.height - Inset;
        if (Border <= 0f)
        {
            Shape(vh, r, Inset, lo, hi, true);
            return;
        }

        // A frame is four trapezia between the outer outline and one Border in.
        Ring(vh, r, Inset, Inset + Border, lo, hi);
    }

    // The edges lean further right the higher up they are.
    private float Left(Rect r, float h, float inset) { return r.xMin + Skew * h / Mathf.Max(1f, r.height) + inset; }
    /// <summary>
    /// Lies width − Skew − inset right of Left's edge, so every slice is width − Skew − 2·inset
    /// wide: 560 − 150 − 14 = 396 for the picture with Inset 7.
    /// </summary>
    private float Right(Rect r, float h, float inset) { return r.xMin + Skew * h / Mathf.Max(1f, r.height) + r.width - Skew - inset; }

    private void Shape(VertexHelper vh, Rect r, float inset, float lo, float hi, bool textured)
    {
        Vector2 bl = new Vector2(Left(r, lo, inset), r.yMin + lo);
        Vector2 br = new Vector2(Right(r, lo, inset), r.yMin + lo);
        Vector2 tr = new Vector2(Right(r, hi, inset), r.yMin + hi);
        Vector2 tl = new Vector2(Left(r, hi, inset), r.yMin + hi);
        Quad(vh, r, lo, hi, bl, br, tr, tl);
    }

    /// <summary>
    /// The inner outline is pulled in by Border at both sides and both ends. The inner line (Inset
    /// 14, Border 2) on a 760-high card spans 14 to 746 outside and 16 to 744 inside.
    /// </summary>
    private void Ring(VertexHelper vh, Rect r, float outer, float inner, float lo, float hi)
    {
        float l = lo + (inner - outer), t = hi - (inner - outer);
        Vector2 oBl = new Vector2(Left(r, lo, outer), r.yMin + lo);
        Vector2 oBr = new Vector2(Right(r, lo, outer), r.yMin + lo);
        Vector2 oTr = new Vector2(Right(r, hi, outer), r.yMin + hi);
        Vector2 oTl = new Vector2(Left(r, hi, outer), r.yMin + hi);
        Vector2 iBl = new Vector2(Left(r, l, inner), r.yMin + l);
        Vector2 iBr = new Vector2(Right(r, l, inner), r.yMin + l);
        Vector2 iTr = new Vector2(Right(r, t, inner), r.yMin + t);
        Vector2 iTl = new Vector2(Left(r, t, inner), r.yMin + t);
        Quad(vh, r, lo, hi, oBl, oBr, iBr, iBl);
        Quad(vh, r, lo, hi, oBr, oTr, iTr, iBr);
        Quad(vh, r, lo, hi, oTr, oTl, iTl, iTr);
        Quad(vh, r, lo, hi, oTl, oBl, iBl, iTl);
    }

    /// <summary>
    /// Adds triangles a-b-c and a-c-d, so the corners must be given in order around the quad. v
    /// spans only the lo..hi band, so a texture fills the band rather than the whole rect.
    /// </summary>
    private void Quad(VertexHelper vh, Rect r, float lo, float hi, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        int first = vh.currentVertCount;
        foreach (Vector2 p in new[] { a, b, c, d })
        {
            // u runs across the rectangle, v over the band from lo to hi.
            vh.AddVert(p, color, new Vector2((p.x - r.xMin) / Mathf.Max(1f, r.width), (p.y - r.yMin - lo) / Mathf.Max(1f, hi - lo)));
        }
        vh.AddTriangle(first, first + 1, first + 2);
        vh.AddTriangle(first, first + 2, first + 3);
    }
}

// A small framed box with the chosen map's picture and name, centred near the
// top of the screen.
internal sealed class ArenaMapBox : IDisposable
{
    private readonly GameObject root;
    private readonly RectTransform box;
    private readonly RawImage picture;
    private readonly TextMeshProUGUI label;
    /// <summary>
    /// Screen-pixel rectangle of the box, refreshed by Place on each shown Draw.
    /// </summary>
    private ArenaHudRect area;

    internal ArenaMapBox()
    {
        root = new GameObject("MelneRen map box", typeof(RectTransform));
        Canvas canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorts above the map menu's 24950.
        canvas.sortingOrder = 25010;

        // The box is built at 100×80 and scaled by Place, keeping its 5:4 shape.
        box = ArenaCardHud.Rect("Map box", root.transform, new ArenaHudRect(0, 0, 100, 80));
        CanvasGroup wholeBox = box.gameObject.AddComponent<CanvasGroup>();
        wholeBox.blocksRaycasts = false;
        ArenaCardHud.Panel("Map box frame", box, new ArenaHudRect(0, 0, 100, 80), new Color(0.65f, 0.48f, 0.2f, 0.98f), 8);
        ArenaCardHud.Panel("Map box body", box, new ArenaHudRect(2, 2, 96, 76), new Color(0.065f, 0.095f, 0.15f, 0.97f), 7);
        picture = ArenaCardHud.Rect("Map box picture", box, new ArenaHudRect(5, 5, 90, 50)).gameObject.AddComponent<RawImage>();
        picture.raycastTarget = false;
        label = ArenaCardHud.Text("Map box name", box, new ArenaHudRect(4, 55, 92, 22), "", 12, TextAlignmentOptions.Center, ArenaCardHud.Gold);
        label.enableAutoSizing = true;
        label.fontSizeMin = 5;
        label.fontSizeMax = 12;
        label.enableWordWrapping = false;
        root.SetActive(false);
    }

    /// <summary>
    /// On 1920×1080: s = min(1, 1.5) = 1, centre 960, lobby 0, rail 910 and right 960. side =
    /// clamp(94, 60, 150) = 94, giving a 94×75.2 box at (913, 8) drawn at scale 0.94.
    /// </summary>
    private void Place()
    {
        // Sized to the gap between the lobby's two halves, within limits.
        float s = Mathf.Min(Screen.width * 0.5f / 960f, Screen.height / 720f);
        float centre = Screen.width * 0.5f, lobby = (centre - 960f * s) * 0.5f;
        float rail = lobby + 910f * s, right = centre + lobby;
        float side = Mathf.Clamp(right + 50f * s - rail - 6f * s, 60f * s, 150f * s);
        area = new ArenaHudRect(centre - side * 0.5f, 8f * s, side, side * 0.8f);
        // y is negated because area is measured down from the top.
        box.anchoredPosition = new Vector2(area.X, -area.Y);
        box.localScale = Vector3.one * (side / 100f);
    }

    /// <summary>
    /// Also false once Dispose has destroyed root.
    /// </summary>
    internal bool Visible { get { return root && root.activeSelf; } }

    internal ArenaHudRect Area { get { return area; } }

    /// <summary>
    /// Place runs on every shown frame, so the box follows screen resizes.
    /// </summary>
    internal void Draw(bool show, Texture map, string name)
    {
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
    }

    public void Dispose()
    {
        if (root)
        {
            UnityEngine.Object.Destroy(root);
        }
    }
}
