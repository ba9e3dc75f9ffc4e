// MelneRen — 8-card deck lobby and compact random-draw match HUD.
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameEngine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MelneRenLocal;

/// <summary>
/// Builds one player's screen-space card HUD: the deck builder with its scrollable collection and
/// draft views, the battle hand with its gold meter and clock, and a card inspector that flips a
/// hovered card to its stat back. Input methods (HandleDeck, HandleBattle, HandleRng, InspectInput)
/// change shared state such as the selection, focus and scroll, and the matching Draw methods
/// repaint from that state each frame. Layout must run before input is mapped so that scale and
/// height are current.
/// </summary>
internal sealed class ArenaCardHud : IDisposable
{
    internal static readonly Color Navy = new Color(0.055f, 0.085f, 0.135f);
    internal static readonly Color PanelColor = new Color(0.100f, 0.145f, 0.220f);
    internal static readonly Color Gold = new Color(1.000f, 0.760f, 0.230f);
    internal static readonly Color Muted = new Color(0.640f, 0.710f, 0.820f);
    internal static readonly Color Paper = new Color(0.950f, 0.900f, 0.780f);
    /// <summary>
    /// Badge text for the eight deck slots and for the four hand keys; the index is the slot
    /// number.
    /// </summary>
    static readonly string[] SlotLabels = { "1", "2", "3", "4", "5", "6", "7", "8" };
    static readonly Color RedTeam = new Color(1f, 0.42f, 0.43f);
    static readonly Color BlueTeam = new Color(0.40f, 0.70f, 1f);
    /// <summary>
    /// A reusable card slot: a root rectangle, a card view that is shown only when bound, a border,
    /// a dimming group and a corner badge.
    /// </summary>
    sealed class Cell
    {
        internal RectTransform Root;
        internal ArenaUnitCardView View;
        internal ArenaHudShape Edge;
        internal CanvasGroup Tint;
        internal TextMeshProUGUI Badge;
        internal TextMeshProUGUI Empty;
        /// <summary>
        /// Minus one marks an empty cell; Bind compares against it to decide between a full rebind
        /// and a cost-only update.
        /// </summary>
        internal int Entry = -1;
        /// <summary>
        /// NaN never equals a real cost, so the first bind always writes the cost; Entered is the
        /// time of the last rebind and drives the short draw-in scale in battle.
        /// </summary>
        internal double Cost = double.NaN; internal float Entered;
    }

    readonly int side;
    readonly MelneRenRoster roster;
    readonly ArenaCardAssets assets;
    readonly System.Action clicked;
    readonly GameObject root;
    readonly RectTransform design, battle, deck, collectionViewport, scrollTrack, scrollThumb;
    readonly RectTransform battleClock, battleGoldRate, battleGold, toastGroup;
    readonly CanvasGroup visibility;
    /// <summary>
    /// Four fixed battle hand cells, one preview cell for the next card, and eight deck slots in
    /// the builder.
    /// </summary>
    readonly Cell[] hand = new Cell[4];
    readonly Cell next;
    readonly Cell[] slots = new Cell[8];
    /// <summary>
    /// A pool of collection cells reused for whichever grid rows are scrolled into view; it only
    /// grows, in Layout.
    /// </summary>
    readonly List<Cell> collection = new List<Cell>();
    readonly ArenaDeckScroll scroll = new ArenaDeckScroll();
    /// <summary>
    /// Ten meter segments, each filled by one whole gold, bottom-up.
    /// </summary>
    readonly RectTransform[] segments = new RectTransform[10];
    /// <summary>
    /// Five filter buttons: 0 shows every card, 1 to 3 test one faction bit each, and 4 shows cards
    /// whose targeting is buildings-only.
    /// </summary>
    readonly ArenaHudShape[] filters = new ArenaHudShape[5];
    readonly TextMeshProUGUI amount, phase, time, multiplier, deckCount, average, readyLabel, pageLabel, collectionTitle, toast, deckControls, preparation;
    readonly ArenaHudShape readyShape, clearShape;
    readonly RawImage cursor;
    /// <summary>
    /// focusArea picks the controller ring's row: 0 deck slots, 1 the Clear and Ready buttons
    /// (index 0 and 1), 2 the filters, 3 the collection grid. lastFilter starts at -1 so the first
    /// Filter call always builds the list.
    /// </summary>
    int selected = -1; int filter, focusArea = 3, focusIndex, lastFilter = -1; int lastDirection; float nextNavigation; bool navigation, controllerDeck;
    bool draggingScroll; float scrollGrabOffset;
    /// <summary>
    /// height and battleHeight are the design-space heights of the deck and battle layers after
    /// scaling; the 1080 values hold only until the first Layout.
    /// </summary>
    float height = 1080f, scale = 1f, battleHeight = 1080f, battleScale = 1f; string feedback = ""; float feedbackUntil;
    bool visible, deckMode = true;
    int[] filtered = Array.Empty<int>();
    readonly RectTransform playerViewport;
    bool wide;
    /// <summary>
    /// Cached screen size and last shown values; -1 forces the first Layout and the first text
    /// writes in DrawBattle.
    /// </summary>
    int layoutWidth = -1, layoutHeight = -1, shownGold = -1, shownSeconds = -1, shownRate = -1;
    /// <summary>
    /// An out-of-range phase so the first DrawBattle always writes the phase label.
    /// </summary>
    ArenaMatchPhase shownPhase = (ArenaMatchPhase)(-1);
    readonly ArenaMatchOverlay matchOverlay; readonly ArenaHudShape clockFace; readonly ArenaMatchResults matchResults;
    RectTransform rngRoot, draftBanner, draftTimer, rngTimer;
    CanvasGroup rngGroup;
    TextMeshProUGUI draftText, rngTitle, rngSubtitle, rngTurn, rngTimeText;
    readonly Cell[] offers = new Cell[3];
    readonly TextMeshProUGUI[] offerLabels = new TextMeshProUGUI[3];
    readonly float[] offerLift = new float[3];
    ArenaDraft draft;
    /// <summary>
    /// Revision of the draft last drawn; -1 makes the next offer play its entrance animation.
    /// </summary>
    int draftRevision = -1, offerFocus;
    float offerShown, offerCount;
    Color draftBannerColor;
    int padDirection;
    float padRepeat;
    const float InspectW = 300f;
    const float InspectH = 450f;
    const float FlipTime = 0.42f;
    readonly List<GameObject> rowObjects = new List<GameObject>();
    /// <summary>
    /// Hover lift progress per cell, from 0 to 1.
    /// </summary>
    readonly Dictionary<Cell, float> lift = new Dictionary<Cell, float>();
    /// <summary>
    /// Last scale written by DrawInspect per cell, stored with the hover multiplier used, so the
    /// base scale can be recovered later.
    /// </summary>
    readonly Dictionary<Cell, Vector2> written = new Dictionary<Cell, Vector2>();
    RectTransform inspectLayer, inspectCard, hintRect, backRows;
    ArenaUnitCardView inspectFront;
    GameObject inspectBack;
    CanvasGroup hintGroup;
    TextMeshProUGUI backName, backKind, backCost, backAbilities, backHint, hintLabel;
    Image hintIcon;
    Cell hovered, inspected;
    Vector2 pointerPixel;
    bool pointerController, hasInspectPointer;
    float flip;
    bool inspectOpen;
    Vector2 fromCentre;
    float fromWidth;
    internal int SelectedSlot { get { return selected; } }
    /// <summary>
    /// Creates the whole UI tree once; the optional hovered callback is handed to the match results
    /// screen.
    /// </summary>
    internal ArenaCardHud(int side, MelneRenRoster roster, ArenaCardAssets assets,
        System.Action clicked = null, System.Action hovered = null)
    {
        this.side = side; this.roster = roster; this.assets = assets; this.clicked = clicked;
        root = new GameObject("MelneRen cards — player " + side, typeof(RectTransform));
        // The side is added to the sort order so the two players' overlay canvases never share one
        // order.
        var canvas = root.AddComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 25000 + side;
        // Each player renders to its own half; cards never appear on the opponent's screen.
        playerViewport = Rect("Player viewport", root.transform, new ArenaHudRect(0f, 0f, 1f, 1f));
        // Side 0 spans the left half of the screen and side 1 the right half; the RectMask2D added
        // next clips anything drawn outside that half.
        playerViewport.anchorMin = new Vector2(side * 0.5f, 0f); playerViewport.anchorMax = new Vector2((side + 1) * 0.5f, 1f); playerViewport.offsetMin = playerViewport.offsetMax = Vector2.zero;
        playerViewport.gameObject.AddComponent<RectMask2D>(); visibility = playerViewport.gameObject.AddComponent<CanvasGroup>();
        // The HUD starts hidden and ignores raycasts until SetVisible shows it.
        visibility.blocksRaycasts = false; visibility.interactable = false; visibility.alpha = 0;
        // The match overlay is the full-screen Gold/MATCH/TIME display.
        matchOverlay = new ArenaMatchOverlay(playerViewport);

        // All deck and battle coordinates are in a 960-unit-wide design space that Layout scales
        // to fit the viewport.
        design = Rect("Responsive card layout", playerViewport, new ArenaHudRect(0, 0, 960, 1080));
        battle = Rect("Battle hand", playerViewport, new ArenaHudRect(0, 0, 960, 1080));
        deck = Rect("Deck builder", design, new ArenaHudRect(0, 0, 960, 1080));
        battleClock = Rect("Battle clock", playerViewport, new ArenaHudRect(0f, 0f, 80f, 64f));
        // The clock is pinned by its top-right corner; Layout sets its offset from the viewport's
        // corner.
        battleClock.anchorMin = battleClock.anchorMax = battleClock.pivot = new Vector2(1f, 1f);
        phase = Text("Clock phase", battleClock, new ArenaHudRect(0, 2, 80, 20), "MATCH", 13f, TextAlignmentOptions.Center);
        time = Text("Match clock", battleClock, new ArenaHudRect(0, 19, 80, 43), "3:00", 32f, TextAlignmentOptions.Center);
        var clockFrame = Panel("Clock frame", battleClock, new ArenaHudRect(-8, -2, 96, 67), new Color(0.12f, 0.08f, 0.06f, 0.98f), 5f);
        // Moved to first sibling so the frame draws behind the phase and time texts created before
        // it.
        clockFrame.transform.SetAsFirstSibling();
        // A copper-rimmed plate gives the white timer proper contrast without
        // covering the stable full-width battlefield.
        clockFace = Panel("Clock face", clockFrame.transform, new ArenaHudRect(2f, 2f, 92f, 63f), new Color(0.055f, 0.035f, 0.035f, 0.92f), 4f);
        phase.color = new Color(1f, 0.90f, 0.66f); time.outlineColor = new Color(0.03f, 0.01f, 0.015f, 1f); time.outlineWidth = 0.18f;
        // Gold rate chip: a clearly separate quantity from the bank, not
        // more text crammed onto it.
        battleGoldRate = Rect("Battle gold rate", playerViewport, new ArenaHudRect(0f, 0f, 100f, 43f));
        battleGoldRate.anchorMin = battleGoldRate.anchorMax = battleGoldRate.pivot = new Vector2(1f, 1f);
        Icon("Rate gold icon", battleGoldRate, new ArenaHudRect(18, 3, 40, 28), assets.GoldIcon).color = Gold;
        multiplier = Text("Gold rate", battleGoldRate, new ArenaHudRect(60, -3, 40, 43), "1x", 32f, TextAlignmentOptions.Left, Gold);
        var rateFrame = Panel("Gold rate frame", battleGoldRate, new ArenaHudRect(10, -2, 92, 43), new Color(0.12f, 0.08f, 0.06f, 0.98f), 5f);
        rateFrame.transform.SetAsFirstSibling();
        Panel("Gold rate face", rateFrame.transform, new ArenaHudRect(2f, 2f, 88f, 39f), new Color(0.055f, 0.035f, 0.035f, 0.92f), 4f);
        foreach (var paint in new[] { phase, time, multiplier })
        { paint.outlineColor = new Color(0.035f, 0.055f, 0.09f, 0.70f); paint.outlineWidth = 0.10f; }
        Panel("Deck backdrop", deck, new ArenaHudRect(0, 0, 960, 1080), new Color(0.035f, 0.055f, 0.09f, 0.98f), 0f);
        Panel("Deck tray shadow", deck, new ArenaHudRect(50f, 78f, 860f, 235f), new Color(0f, 0f, 0f, 0.30f), 12f);
        Panel("Deck tray", deck, new ArenaHudRect(50, 74, 860, 235), PanelColor, 12);
        Text("Deck title", deck, new ArenaHudRect(62, 26, 630, 34), "YOUR DECK", 30f, TextAlignmentOptions.Left);
        Text("Player", deck, new ArenaHudRect(694f, 28f, 205f, 28f), side == 0 ? "RED PLAYER" : "BLUE PLAYER", 17f, TextAlignmentOptions.Right, Team(side));
        deckCount = Text("Deck count", deck, new ArenaHudRect(319, 28, 103, 30), "0 / 8", 20f, TextAlignmentOptions.Left, Gold);
        preparation = Text("Background preparation", deck, new ArenaHudRect(447, 30, 230, 28), "PREPARING MATCH", 14f, TextAlignmentOptions.Right, Muted);
        // The deck slot positions come from ArenaHudLayout; each slot is a 88-unit-wide lobby
        // card.
        for (int i = 0; i < 8; i++) slots[i] = CreateCell(deck, ArenaHudLayout.DeckSlot(i), 88f);
        clearShape = Button(deck.transform, ArenaHudLayout.Clear, "CLEAR");
        readyShape = Button(deck.transform, ArenaHudLayout.Ready, "READY", out readyLabel);
        average = Text("Average gold", deck, new ArenaHudRect(236, 263, 235, 29), "AVG GOLD  —", 18f, TextAlignmentOptions.Left, Muted);
        collectionTitle = Text("Allowed collection", deck, new ArenaHudRect(61, 311, 300, 24), "", 16f, TextAlignmentOptions.Left, Muted);
        for (int i = 0; i < filters.Length; i++) filters[i] = Button(deck.transform, ArenaHudLayout.Filter(i), ArenaHudLayout.FilterLabel(i));
        // height is still 1080 here; Layout re-sets these rectangles once the real screen height
        // is known.
        collectionViewport = Rect("Scrollable collection", deck, ArenaHudLayout.CollectionViewport(height));
        collectionViewport.gameObject.AddComponent<RectMask2D>();
        scrollTrack = Panel("Collection scroll track", deck, ArenaHudLayout.ScrollTrack(height), new Color(0.075f, 0.105f, 0.16f), 7f).rectTransform;
        scrollThumb = Panel("Collection scroll thumb", deck, new ArenaHudRect(916, 344, 10, 80), new Color(0.65f, 0.53f, 0.3f), 5f).rectTransform;
        pageLabel = Text("Collection position", deck, new ArenaHudRect(216, height - 54, 528, 23), "", 14f, TextAlignmentOptions.Center, Muted);
        deckControls = Text("Deck controls", deck, new ArenaHudRect(205, height - 30, 550, 17), "", 12f, TextAlignmentOptions.Center, Muted);
        // Hand cells are plain battle cards with key badges 1 to 4, positioned for a 1080 design
        // height until Layout re-anchors them.
        for (int i = 0; i < 4; i++) hand[i] = CreateCell(battle, ArenaHudLayout.Hand(i, height, false), 138f, SlotLabels[i], true);
        next = CreateCell(battle, ArenaHudLayout.Next(height), 84f, "", true);
        // Meter/currency: a column of ten single-gold segments, bottom-up, each
        // pivoted at its own bottom-left so height changes keep it in place.
        // Parented to the viewport (like the chip) so it sits in the outer corner
        // of the player's view.
        battleGold = Rect("Battle gold panel", playerViewport, new ArenaHudRect(0, 0, 84, 286));
        battleGold.anchorMin = battleGold.anchorMax = battleGold.pivot = new Vector2(1f, 1f);
        var goldShadow = Panel("Gold panel shadow", battleGold, new ArenaHudRect(2, 4, 84, 286), new Color(0f, 0f, 0f, 0.28f), 14f);
        var goldTrim = Panel("Gold panel trim", battleGold, new ArenaHudRect(0, 0, 84, 286), new Color(0.65f, 0.48f, 0.2f, 0.98f), 12f);
        var goldBase = Panel("Gold panel background", battleGold, new ArenaHudRect(2, 2, 80, 282), new Color(0.065f, 0.095f, 0.15f, 0.97f), 10f);
        amount = Text("Current gold", battleGold, new ArenaHudRect(7, 12, 37, 36), "5", 30f, TextAlignmentOptions.Center, Gold);
        Icon("Card gold icon", battleGold, new ArenaHudRect(46, 18, 28, 23), assets.GoldIcon).color = Gold;
        amount.outlineColor = new Color(0.035f, 0.055f, 0.09f, 0.90f); amount.outlineWidth = 0.12f;
        var goldDivider = Panel("Gold header divider", battleGold, new ArenaHudRect(14, 56, 56, 2), new Color(0.65f, 0.48f, 0.2f, 0.65f), 1f);
        var goldWell = Panel("Gold meter well", battleGold, new ArenaHudRect(14, 64, 56, 208), new Color(0.025f, 0.04f, 0.075f, 0.85f), 7f);
        // Each filled segment sits on top of a dull empty segment of the same rectangle, so a
        // partly filled segment shows the remainder as the empty colour.
        for (int i = 0; i < 10; i++)
        {
            var seg = ArenaHudLayout.GoldSegment(i);
            Panel("Gold segment empty " + (i + 1), battleGold, seg, new Color(0.20f, 0.17f, 0.105f), 3f);
            segments[i] = Panel("Gold segment " + (i + 1), battleGold, seg, Gold, 3f).rectTransform;
            segments[i].pivot = new Vector2(0f, 0f); segments[i].anchorMin = segments[i].anchorMax = new Vector2(0f, 0f);
            // Converts the top-down layout rectangle into an offset from the panel's bottom-left
            // in a 286-unit panel; for example a segment at Y 254 with height 16 sits 16 units up,
            // and shrinking its height keeps its bottom edge fixed.
            segments[i].anchoredPosition = new Vector2(seg.X, 286f - seg.Y - seg.H);
        }
        // Phase announcement only — nothing else is shown in the battlefield's middle.
        toastGroup = Rect("Match announcement", battle, new ArenaHudRect(76f, height - 304f, 660f, 32f));
        toast = Text("Match announcement text", toastGroup, new ArenaHudRect(8f, 0f, 644f, 32f), "", 22f, TextAlignmentOptions.Center, Gold);
        toast.outlineColor = new Color(0.035f, 0.055f, 0.09f, 0.90f); toast.outlineWidth = 0.12f;
        toastGroup.gameObject.SetActive(false);
        // The results screen is parented to the root, not the half viewport, so it is not clipped
        // by the viewport mask.
        matchResults = new ArenaMatchResults(root.transform, side, hovered);
        // The pointer image starts hidden and never blocks raycasts; SetCursor positions and shows
        // it.
        cursor = Rect("Owned pointer", root.transform, new ArenaHudRect(0, 0, 26, 36)).gameObject.AddComponent<RawImage>();
        cursor.raycastTarget = false; cursor.enabled = false;
        // Draft and inspect layers are built after the deck so they draw above it, and Layout runs
        // last to fit everything to the current screen.
        BuildDraft();
        BuildInspect();
        Layout();
    }

    /// <summary>
    /// Pixel width of this player's view: half the screen normally, the full screen in wide mode;
    /// for 1920 pixels that is 960 or 1920.
    /// </summary>
    float viewWidth => Screen.width * (wide ? 1f : 0.5f);

    // Ultrawide: one world-spanning view is split into two windows, so each
    // player's chip can sit in the far outer corner of its own window.
    internal void SetWide(bool value)
    {
        // Repeated calls with the same value do nothing, so this can be called every frame.
        if (wide == value) return;
        wide = value;
        layoutWidth = -1; // force Layout() to re-fit to the new view width
        playerViewport.anchorMin = new Vector2(wide ? 0f : side * 0.5f, 0f);
        playerViewport.anchorMax = new Vector2(wide ? 1f : (side + 1) * 0.5f, 1f);
        matchResults.SetWide(wide);
    }

    internal void Layout()
    {
        // Runs the full fit only when the screen size changed since the last call.
        if (layoutWidth == Screen.width && layoutHeight == Screen.height) return;
        layoutWidth = Screen.width; layoutHeight = Screen.height;
        // The deck builder is never stretched beyond its responsive design.
        scale = Mathf.Min(viewWidth / 960f, Screen.height / 720f); height = Screen.height / scale;
        design.localScale = Vector3.one * scale;
        design.sizeDelta = new Vector2(960f, height);
        // Centres the scaled 960-unit design inside the view horizontally.
        design.anchoredPosition = new Vector2((viewWidth - 960f * scale) * 0.5f, 0f);
        deck.sizeDelta = new Vector2(960f, height);
        // The battle layer's scale follows its render target so any aspect ratio
        // yields an undistorted playing field.
        battleScale = ArenaHudLayout.BattleScale(viewWidth * 2f, Screen.height); battleHeight = Screen.height / battleScale;
        battle.localScale = Vector3.one * battleScale;
        battle.sizeDelta = new Vector2(960f, battleHeight);
        battle.anchoredPosition = new Vector2((viewWidth - 960f * battleScale) * 0.5f, 0f);
        // Clock, gold rate chip and gold panel are pinned to each player's own
        // top outer corner (viewport-relative).
        battleClock.localScale = Vector3.one * Mathf.Min(1f, scale);
        // A negative sign shifts these right-anchored elements leftward from the viewport's right
        // edge.
        float sign = -1f;
        foreach (var r in new[] { battleClock, battleGoldRate, battleGold }) r.anchorMax = r.pivot = r.anchorMin = new Vector2(1f, 1f);
        battleClock.anchoredPosition = new Vector2(sign * 14f, -8f);
        battleGoldRate.localScale = Vector3.one * Mathf.Min(1f,scale);
        float curveScale = ArenaHudLayout.CornerScale(viewWidth * 2f, Screen.height);
        // The rate chip sits to the left of the clock, 90 units scaled by the corner scale further
        // in.
        battleGoldRate.anchoredPosition = new Vector2(sign * (14f + 90f * curveScale), -8f);
        battleGold.localScale = Vector3.one * curveScale;
        var goldPanel = ArenaHudLayout.GoldPanel(viewWidth * 2f, Screen.height);
        battleGold.anchoredPosition = new Vector2(sign * 4f, -goldPanel.Y);
        // Anchor every battle child that is not yet bottom-anchored to the bottom edge.
        foreach (Transform child in battle)
        {
            var rect = child as RectTransform;
            if (!rect || rect.anchorMin.y == 0f) continue;
            rect.anchorMax = rect.anchorMin = new Vector2(0, 0);
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, 1080f + rect.anchoredPosition.y);
        }
        ((RectTransform)deck.GetChild(0)).sizeDelta = new Vector2(960, height);
        Set(scrollTrack, ArenaHudLayout.ScrollTrack(height));
        Set(pageLabel.rectTransform, new ArenaHudRect(216, height - 54, 528, 23));
        Set(deckControls.rectTransform, new ArenaHudRect(205, height - 30, 550, 17));
        var viewport = ArenaHudLayout.CollectionViewport(height);
        Set(collectionViewport, viewport);
        // Filtering and scroll range are refreshed because the collection viewport height depends
        // on the new design height.
        Filter();
        scroll.Configure(filtered.Length, viewport.H);
        // Enough cells for every row that can be partly visible plus one spare; a 636-unit
        // viewport gives ceil(636 / 212) + 1 = 4 rows of 6, so 24 cells.
        int visibleMax = 6 * (Mathf.CeilToInt(viewport.H / 212f) + 1);
        // Only the visible rows plus one repaint row, regardless of the collection size.
        while (collection.Count < visibleMax) collection.Add(CreateCell(collectionViewport, new ArenaHudRect(0, 0, 128, 192), 128f, "", false));
    }

    /// <summary>
    /// Switches between hidden, the deck builder and the battle layer; the gold, clock and rate
    /// widgets belong to the battle view only.
    /// </summary>
    internal void SetVisible(bool show, bool chooseDeck)
    {
        // Any scroll drag ends when the deck builder is not on screen, so a held button cannot
        // drag a hidden bar.
        if (!show || !chooseDeck) draggingScroll = false;
        // A match starting closes the inspector and lets pointer behavior settle.
        if (!show || deckMode != chooseDeck) { inspectOpen = false; hasInspectPointer = false; flip = 0f; if ((bool)inspectCard) inspectCard.gameObject.SetActive(false); }
        visible = show;
        // Alpha is written only when it changes.
        if (visibility.alpha != (show ? 1f : 0f)) visibility.alpha = show ? 1f : 0f;
        deckMode = chooseDeck; deck.gameObject.SetActive(chooseDeck); battle.gameObject.SetActive(!chooseDeck); battleClock.gameObject.SetActive(!chooseDeck); battleGoldRate.gameObject.SetActive(!chooseDeck); battleGold.gameObject.SetActive(!chooseDeck);
    }

    /// <summary>
    /// The pointer texture is drawn on this HUD's own canvas; pixel y grows downward, so it is
    /// negated for a top-left anchored rectangle.
    /// </summary>
    internal void SetCursor(Texture texture, Vector2 pixel, bool show)
    {
        cursor.texture = texture; cursor.enabled = show;
        Vector2 top = new Vector2(pixel.x, -pixel.y);
        if (cursor.rectTransform.anchoredPosition != top) cursor.rectTransform.anchoredPosition = top;
        // Kept as the root's last child so the pointer draws above every other layer, including
        // the results screen.
        if (cursor.transform.GetSiblingIndex() != root.transform.childCount - 1) cursor.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Maps a screen pixel with a top-left origin into deck design units: subtract the viewport's
    /// left edge and the design's centring offset, then divide by scale. For side 1, a 960 view, no
    /// offset and scale 1, pixel (1500, 400) becomes (540, 400).
    /// </summary>
    Vector2 Point(Vector2 pixel)
    {
        return new Vector2((pixel.x - (wide ? 0f : side * viewWidth) - design.anchoredPosition.x) / scale, pixel.y / scale);
    }
    /// <summary>
    /// The same mapping for the battle layer, using its own offset and scale.
    /// </summary>
    Vector2 BattlePoint(Vector2 pixel)
    {
        return new Vector2(
            (pixel.x - (wide ? 0f : side * viewWidth) - battle.anchoredPosition.x) / battleScale,
            pixel.y / battleScale);
    }
    void Click() { if (clicked != null) clicked(); }

    /// <summary>
    /// Processes one frame of deck-builder input and returns true when the deck or its confirmed
    /// state changed. Controller input runs first, then wheel scrolling, scroll bar dragging,
    /// Ready, Clear, deck slots, filters and finally collection clicks; several branches return
    /// early so one click acts once.
    /// </summary>
    internal bool HandleDeck(ArenaLocalSeat seat, Vector2 pixel, ArenaDeckSelection selection)
    {
        // The first controller input starts navigation at the top of the collection.
        // Mouse users never see the navigation ring.
        if (seat.Controller >= 0 && !controllerDeck) { navigation = true; focusArea = 3; focusIndex = 0; }
        controllerDeck = seat.Controller >= 0; if (!controllerDeck) navigation = false; else draggingScroll = false;
        Filter();
        scroll.Configure(filtered.Length, ArenaHudLayout.CollectionViewport(height).H);
        Vector2 point = Point(pixel);
        bool changed = false;
        if (controllerDeck)
        {
            // Moving the stick or the camera-look axis hides the ring, so the ring shows only
            // while the D-pad is in use.
            if (Mathf.Abs(seat.MoveX) + Mathf.Abs(seat.MoveZ) > .15f || Mathf.Abs(seat.LookY) > .10f) navigation = false;
            // Horizontal steps win over vertical ones; both share one repeat timer.
            int ud = seat.DeckX != 0 ? seat.DeckX : seat.DeckY * 2;
            if (ud != 0)
            {
                // 0.32s leading edge, 0.10s repeat after the first step.
                if (ud != lastDirection || Time.unscaledTime >= nextNavigation) { Navigate(seat.DeckX, seat.DeckX == 0 ? seat.DeckY : 0); navigation = true; nextNavigation = Time.unscaledTime + (ud != lastDirection ? 0.32f : 0.10f); }
            }
            lastDirection = ud;
            // The filter wraps in both directions: from filter 0 a step of -1 gives (0 - 1 + 5) %
            // 5 = 4.
            if (seat.FactionStep != 0) { Click(); ChangeFilter((filter + seat.FactionStep + 5) % 5); focusArea = 3; focusIndex = 0; navigation = true; }
            // The right stick scrolls at up to 850 design units per second, independent of the
            // time scale.
            scroll.Move(seat.LookY * 850f * Time.unscaledDeltaTime);
            // Toggle is the controller's Ready button; it is ignored while a draft assigns the
            // decks.
            if (seat.Toggle && !DraftLocked)
            {
                Click();
                if (selection.Complete) { selection.Confirmed = !selection.Confirmed; return true; }
                Feedback("Choose 8 cards before pressing Ready.");
            }
            if (seat.CancelCard && !DraftLocked)
            {
                // When the deck is confirmed, the first remove press only unconfirms it.
                if (selection.Confirmed) { Click(); selection.Confirmed = false; return true; }
                // Focus wins, so B removes whatever the navigation ring marks. In
                // collection focus it removes the focused card; otherwise the last card.
                int removeIndex = focusArea == 0 ? focusIndex
                    : focusArea == 3 && filtered.Length > 0 ? selection.Cards.IndexOf(filtered[Mathf.Clamp(focusIndex, 0, filtered.Length - 1)])
                    : selection.Cards.Count - 1;
                if (removeIndex >= 0 && removeIndex < selection.Cards.Count) { Click(); selection.Cards.RemoveAt(removeIndex); return true; }
            }
            // The accept button acts on the focused element only while the ring is shown.
            if (seat.Click && navigation) return ActivateFocus(selection);
        }
        // One wheel notch scrolls 110 units, and scrolling up moves the list up.
        if (seat.Wheel != 0f) { scroll.Move(-seat.Wheel * 110f); navigation = false; }
        var viewport = ArenaHudLayout.CollectionViewport(height);
        var track = ArenaHudLayout.ScrollTrack(height);
        // The thumb height is the viewport's share of the total content; with a 600-unit viewport
        // and a 600-unit scroll range the thumb is 300 units and can travel 300.
        float thumbH = viewport.H * Mathf.Min(1f, viewport.H / (viewport.H + scroll.Maximum));
        float thumbAvailable = Mathf.Max(0f, viewport.H - thumbH);
        float thumbY = viewport.Y + thumbAvailable * (scroll.Maximum > 0f ? scroll.Position / scroll.Maximum : 0f);
        // A press on the track starts a drag only with a mouse; a press on the thumb keeps the
        // grab point, elsewhere the thumb centres on the pointer.
        if (!controllerDeck && seat.Click && scroll.Maximum > 0f && track.Contains(point.x, point.y))
        {
            draggingScroll = true;
            scrollGrabOffset = point.y >= thumbY && point.y < thumbY + thumbH ? point.y - thumbY : thumbH * .5f;
        }
        if (draggingScroll)
        {
            // While dragging, the thumb's top follows the pointer and the position is scaled into
            // the scroll range; the early return stops the same press from also toggling a card.
            if (!seat.PointerHeld) draggingScroll = false;
            else { float normalized = thumbAvailable > 0f ? Mathf.Clamp01((point.y - scrollGrabOffset - viewport.Y) / thumbAvailable) : 0f; scroll.SetPosition(normalized * scroll.Maximum); navigation = false; return changed; }
        }
        // Ready returns true even when it only shows feedback, so the caller treats the click as
        // handled.
        if (seat.Click && !DraftLocked && ArenaHudLayout.Ready.Contains(point.x, point.y))
        {
            Click();
            if (selection.Complete) selection.Confirmed = !selection.Confirmed;
            else Feedback("Choose 8 cards before pressing Ready.");
            return true;
        }
        // Clear is refused while the deck is confirmed.
        if (seat.Click && !DraftLocked && ArenaHudLayout.Clear.Contains(point.x, point.y) && !selection.Confirmed)
        {
            // Clear is a deliberate destructive action, distinct from deselecting.
            Click(); selection.Cards.Clear(); changed = true;
        }
        // Clicking a filled deck slot removes its card; empty slots are inert.
        if (seat.Click && !DraftLocked && !selection.Confirmed) for (int i = 0; i < 8; i++)
                if (ArenaHudLayout.DeckSlot(i).Contains(point.x, point.y))
                {
                    // Removing a deck card shifts the later cards one slot left, so the loop stops
                    // after one removal.
                    if (i < selection.Cards.Count) { Click(); selection.Cards.RemoveAt(i); changed = true; break; }
                }
        // Clicking the already-active filter must not reset the collection;
        // ChangeFilter only redoes filtering and scroll bookkeeping when the value changes.
        if (seat.Click) for (int i = 0; i < filters.Length; i++)
                if (ArenaHudLayout.Filter(i).Contains(point.x, point.y)) { Click(); ChangeFilter(i); navigation = false; return changed; }
        // Clicking collection cards toggles selection like the controller's A button.
        if (seat.Click && viewport.Contains(point.x, point.y))
        {
            // The grid is mapped from an origin of 61, 344 with a 142-unit column pitch and a
            // 212-unit row pitch, adding the scroll position. Pointer (350, 600) with scroll 100
            // gives row floor(356 / 212) = 1 and column floor(289 / 142) = 2, so index 8.
            int visibleRow = Mathf.FloorToInt((point.y - 344f + scroll.Position) / 212f);
            int column = Mathf.FloorToInt((point.x - 61f) / 142f);
            int index = visibleRow * 6 + column;
            // The exact cell rectangle is tested after the grid estimate, so clicks in the gaps
            // between cards do nothing.
            if (visibleRow >= 0 && column >= 0 && column < 6 && index < filtered.Length)
            { var cell = ArenaHudLayout.Collection(index); cell.Y -= scroll.Position; if (cell.Contains(point.x, point.y)) { navigation = false; changed |= ToggleCollection(index, selection); } }
        }
        return changed;
    }

    // While a draft is running, choosing a collection card is a draft pick;
    // otherwise it is the original deck-editing toggle.
    bool ToggleCollection(int index, ArenaDeckSelection selection)
    {
        if (DraftLocked) return TryDraftPick(filtered[index]);
        if (selection.Confirmed) return false;
        Click(); bool changed = selection.Toggle(filtered[index], roster.Entries.Length);
        if (!changed && !selection.Confirmed && selection.Complete) Feedback("Deck is full. Remove a card to make space.");
        return changed;
    }

    /// <summary>
    /// Switches filters, resets scroll to the top and resizes the scroll range for the new card
    /// count; the collection focus is clamped into the shorter or longer list.
    /// </summary>
    void ChangeFilter(int value)
    {
        // React only to a genuine change.
        if (filter == value) return;
        draggingScroll = false; // the old collection size/scroll range is not reused
        filter = value; Filter(); scroll.Reset();
        scroll.Configure(filtered.Length, ArenaHudLayout.CollectionViewport(height).H);
        if (focusArea == 3) focusIndex = Mathf.Clamp(focusIndex, 0, Math.Max(0, filtered.Length - 1));
    }

    /// <summary>
    /// Moves the controller ring one step; negative y goes up the screen toward the deck slots and
    /// positive y goes down toward the collection.
    /// </summary>
    void Navigate(int x, int y)
    {
        if (focusArea == 3)
        {
            // Going up from the top grid row lands on the filter that is currently active.
            if (y < 0 && focusIndex < 6) { focusArea = 2; focusIndex = filter; return; }
            // The collection is six columns wide; steps are clamped to the filtered cards.
            focusIndex = Mathf.Clamp(focusIndex + x + y * 6, 0, Math.Max(0, filtered.Length - 1));
            scroll.Reveal(focusIndex);
            return;
        }
        if (focusArea == 2)
        {
            // Horizontal moves among the five filters are applied before any vertical move, so a
            // diagonal step both moves and changes row.
            focusIndex = Mathf.Clamp(focusIndex + x, 0, 4);
            if (y < 0) { focusArea = 1; focusIndex = 1; return; }
            // Going down from a filter lands on a nearby collection card by scaling 0 to 4 toward
            // 0 to 5: filter 4 gives card 5 and filter 2 gives card 2, capped by the list length.
            if (y > 0) { focusArea = 3; focusIndex = Math.Min(focusIndex * 5 / 4, Math.Max(0, filtered.Length - 1)); scroll.Reveal(focusIndex); return; }
        }
        else if (focusArea == 1)
        {
            focusIndex = Mathf.Clamp(focusIndex + x, 0, 1);
            // Going up from Clear lands on deck slot 1 and from Ready on slot 5.
            if (y < 0) { focusArea = 0; focusIndex = focusIndex == 0 ? 1 : 5; return; }
            if (y > 0) { focusArea = 2; focusIndex = filter; return; }
        }
        else { focusIndex = Mathf.Clamp(focusIndex + x, 0, 7); if (y > 0) { focusArea = 1; focusIndex = focusIndex >= 4 ? 1 : 0; } }
    }

    /// <summary>
    /// Acts on the focused element and returns whether the deck changed. Filters still work during
    /// a draft, collection picks go through the draft path, and the deck controls are disabled
    /// while a draft runs.
    /// </summary>
    bool ActivateFocus(ArenaDeckSelection selection)
    {
        if (focusArea == 3) return filtered.Length > 0 && ToggleCollection(Mathf.Clamp(focusIndex, 0, filtered.Length - 1), selection);
        if (focusArea == 2) { Click(); ChangeFilter(focusIndex); return false; }
        if (DraftLocked) return false;
        if (focusArea == 1)
        {
            if (focusIndex == 1) { Click(); if (selection.Complete) { selection.Confirmed = !selection.Confirmed; return true; } Feedback("Choose 8 cards before pressing Ready."); }
            else if (!selection.Confirmed) { Click(); selection.Cards.Clear(); return true; }
        }
        else if (!selection.Confirmed && focusIndex < selection.Cards.Count) { Click(); selection.Cards.RemoveAt(focusIndex); return true; }
        return false;
    }

    /// <summary>
    /// True only for a blueprint whose targeting component is the buildings-only type; a null
    /// blueprint gives false.
    /// </summary>
    internal static bool BuildingTargeting(Landfall.TABS.UnitBlueprint bp)
    {
        return bp && bp.TargetingComponent is MelneRenLocal.BuildingsOnlyTargeting;
    }

    /// <summary>
    /// Rebuilds the list of roster indices that pass the current filter, only when the filter
    /// differs from the last one built. Filter 2, for example, keeps entries whose faction flags
    /// contain bit 1.
    /// </summary>
    void Filter()
    {
        if (lastFilter == filter) return;
        lastFilter = filter;
        filtered = Enumerable.Range(0, roster.Entries.Length)
            .Where(i => filter == 0 || (filter == 4 ? BuildingTargeting(roster.Entries[i].Card.Unit)
                : ((int)roster.Entries[i].Factions & (1 << (filter - 1))) != 0))
            .ToArray();
    }

    /// <summary>
    /// Repaints the deck builder each frame from the selection. A countdown of zero or more
    /// replaces the title line, and loadProgress is shown as a whole percentage while the match is
    /// not yet prepared, so 0.427 shows 42%.
    /// </summary>
    internal void DrawDeck(ArenaDeckSelection selection, bool otherReady, float countdown, float loadProgress = 1f, bool prepared = true)
    {
        Filter();
        ArenaHudRect viewport = ArenaHudLayout.CollectionViewport(height);
        scroll.Configure(filtered.Length, viewport.H);
        scroll.Tick(Time.unscaledDeltaTime);
        Color selectedEdge = new Color(.46f,.86f,1f);
        // The ring's focus colour takes priority over the active filter's colour, which takes
        // priority over the idle colour.
        for (int i = 0; i < filters.Length; i++) filters[i].color = navigation && focusArea == 2 && focusIndex == i ? new Color(.16f,.38f,.48f) : i == filter ? new Color(.37f,.29f,.14f) : new Color(.16f,.22f,.32f);
        deckCount.text = selection.Cards.Count + " / 8";
        preparation.text = prepared ? "MATCH PREPARED" : "PREPARING MATCH  " + Mathf.FloorToInt(Mathf.Clamp01(loadProgress) * 100f) + "%";
        preparation.color = prepared ? new Color(.51f,.77f,.59f) : Muted;
        readyLabel.text = selection.Confirmed ? "EDIT DECK" : selection.Complete ? "READY" : "CHOOSE 8 CARDS";
        readyShape.color = selection.Confirmed ? new Color(.16f,.26f,.34f) : selection.Complete ? new Color(.22f,.47f,.32f) : new Color(.17f,.20f,.26f);
        if (navigation && focusArea == 1 && focusIndex == 1) readyShape.color = new Color(.16f,.38f,.48f);
        clearShape.color = navigation && focusArea == 1 && focusIndex == 0 ? new Color(.16f,.38f,.48f) : new Color(.16f,.22f,.32f);
        // The average covers only the chosen cards; with no cards, or an average of zero, the
        // label shows a dash.
        double cost = selection.Cards.Count == 0 ? 0 : selection.Cards.Average(i => roster.Entries[i].Cost);
        average.text = "AVG GOLD  " + (cost > 0 ? cost.ToString("0.0") : "—");
        // Title priority: the start countdown, then the ready state, then a feedback message for
        // its two seconds, otherwise empty.
        collectionTitle.text = countdown >= 0 ? "MATCH STARTS IN " + Mathf.CeilToInt(countdown) : selection.Confirmed ? (otherReady ? "BOTH PLAYERS READY" : "READY — WAITING FOR THE OTHER PLAYER") : Time.unscaledTime < feedbackUntil ? feedback : "";
        // The count is of grid rows, not pages: 13 cards give (13 + 5) / 6 = 3 rows, and the
        // current row is the top row reached by the scroll position.
        int filteredPages = Math.Max(1, (filtered.Length + 5) / 6), currentRow = Mathf.FloorToInt(scroll.Position / 212f);
        pageLabel.text = filtered.Length + " CARDS    •    ROW " + (currentRow + 1) + " / " + filteredPages;
        deckControls.text = controllerDeck ? "DPAD BROWSE   •   A SELECT   •   LB/RB FILTER   •   RS SCROLL   •   Y READY   •   B REMOVE" : "SCROLL OR DRAG THE BAR   •   CLICK TO ADD OR REMOVE";
        float thumbH = viewport.H * Mathf.Min(1f, viewport.H / (viewport.H + scroll.Maximum));
        float thumbAvailable = Mathf.Max(0f, viewport.H - thumbH);
        // Uses the same thumb formula as HandleDeck, so the drawn thumb matches the drag hit area.
        Set(scrollThumb, new ArenaHudRect(916, viewport.Y + thumbAvailable * (scroll.Maximum > 0f ? scroll.Position / scroll.Maximum : 0f), 10, thumbH));
        // Track and thumb are hidden when all filtered cards fit without scrolling.
        scrollTrack.gameObject.SetActive(scroll.Maximum > 0f); scrollThumb.gameObject.SetActive(scroll.Maximum > 0f);
        for (int i = 0; i < 8; i++)
        {
            Bind(slots[i], i < selection.Cards.Count ? selection.Cards[i] : -1, i < selection.Cards.Count ? SlotLabels[i] : "+");
            slots[i].Edge.color = navigation && focusArea == 0 && focusIndex == i ? selectedEdge : new Color(.17f,.22f,.31f);
        }
        // Pool cell i shows filtered card currentRow * 6 + i: with scroll 500, currentRow is 2 and
        // cell 0 shows card 12. Each cell is offset by the viewport origin and the scroll
        // position, so rows move smoothly between whole-row steps.
        for (int i = 0; i < collection.Count; i++) {
            int dataIndex = currentRow * 6 + i;
            // Cells beyond the visible-row count stay hidden even if the pool is larger.
            bool shown = dataIndex < filtered.Length && i < 6 * (Mathf.CeilToInt(viewport.H / 212f) + 1);
            collection[i].Root.gameObject.SetActive(shown);
            if (!shown) continue;

            var cell = ArenaHudLayout.Collection(dataIndex); cell.X -= viewport.X; cell.Y -= viewport.Y + scroll.Position; Set(collection[i].Root, cell);
            // A wheel may reveal a different filtered card in this grid cell.
            int entry = filtered[dataIndex];
            // A card already in the deck shows the number of its deck slot as a badge.
            int chosenSlot = selection.Cards.IndexOf(entry); Bind(collection[i], entry, chosenSlot >= 0 ? SlotLabels[chosenSlot] : "");
            collection[i].Edge.color = navigation && focusArea == 3 && focusIndex == dataIndex ? selectedEdge : chosenSlot >= 0 ? Gold : new Color(.17f,.22f,.31f);
            // Confirmed decks dim the collection, except while a draft runs.
            collection[i].Tint.alpha = selection.Confirmed && !DraftLocked ? 0.65f : 1f;
            // Draft ownership is applied after Bind so it can override the badge, tint and border
            // just set.
            DraftCollection(collection[i], entry);
        }
        DrawDraft();
        DrawInspect();
    }

    /// <summary>
    /// Processes battle input for this player and returns true when the pointer is over this
    /// player's hand, preview card or gold panel. Direct slot keys and unit steps select a card
    /// before the bounds check, so they work wherever the pointer is.
    /// </summary>
    internal bool HandleBattle(ArenaLocalSeat seat, Vector2 pixel)
    {
        Vector2 point = BattlePoint(pixel);
        // A direct card slot input is identical to clicking that card.
        if (seat.CardSlot >= 0) { Select(seat.CardSlot); seat.Shop = true; }
        // Unit steps cycle the selected hand slot and enter shop mode.
        if (seat.UnitStep != 0) { Select((selected < 0 ? 0 : selected + seat.UnitStep + 4) % 4); seat.Shop = true; }
        // Keep clicks out of the other player's half. A miss never selects a card.
        if (pixel.x < (wide ? 0f : side * viewWidth) || pixel.x >= (side + 1) * viewWidth || pixel.y < 0f || pixel.y >= Screen.height) return false;
        // The gold panel is tested in view pixels rather than battle units, because it is placed
        // in the viewport corner and not on the battle layer.
        bool active = Contains(next.Root, point) || ArenaHudLayout.HandRow(battleHeight).Contains(point.x, point.y) || ArenaHudLayout.GoldPanel(viewWidth * 2f, Screen.height).Contains(pixel.x - (wide ? 0f : side * viewWidth), pixel.y);
        for (int i = 0; i < 4; i++)
        {
            // Hovering a hand card counts as over the HUD, but only a click selects it.
            if (Contains(hand[i].Root, point)) { active = true; if (seat.Click) { Select(i); seat.Shop = true; break; } }
        }
        return active;
    }
    /// <summary>
    /// Battle children are bottom-anchored with a top-left pivot, so the top edge in top-down units
    /// is battleHeight minus the anchored y; with height 1080 and y 300 the card's top is at 780.
    /// </summary>
    bool Contains(RectTransform rect, Vector2 point)
    {
        return new ArenaHudRect(rect.anchoredPosition.x, battleHeight - rect.anchoredPosition.y, rect.sizeDelta.x, rect.sizeDelta.y).Contains(point.x, point.y);
    }

    /// <summary>
    /// Out-of-range slots are ignored without a click sound; a valid selection clears any pending
    /// feedback message.
    /// </summary>
    void Select(int slot)
    {
        if (slot < 0 || slot >= 4) return;
        Click();
        selected = slot; feedbackUntil = 0;
    }

    internal void EndDrag() { draggingScroll = false; }
    internal void Played() { selected = -1; }
    internal void SelectForBot(int slot) { if (slot >= 0 && slot < 4) selected = slot; }
    internal void Cancel() { selected = -1; }
    // Shared lobby HUD instances persist across rounds, so every gameplay-specific
    // transient belongs to the match lifecycle rather than to hover or mode changes.
    internal void MatchStarted() { Cancel(); feedbackUntil = 0f; foreach (var cell in hand) cell.Entry = -1; next.Entry = -1; }

    /// <summary>
    /// The message shows in the deck title for two seconds of unscaled time.
    /// </summary>
    internal void Feedback(string message) { feedback = message; feedbackUntil = Time.unscaledTime + 2f; }

    /// <summary>
    /// Repaints the battle HUD from the match state each frame. It returns at once unless the deck
    /// is complete, because hand indices are looked up in the deck's card list.
    /// </summary>
    internal void DrawBattle(ArenaMatchRules match, ArenaDeckSelection selection, bool cameraMode, bool controller)
    {
        if (!selection.Complete) return;
        // In the wide view both windows share one screen, so only the first player
        // drives the centered overlay.
        if (!wide || side == 0) matchOverlay.Update(match, Time.unscaledDeltaTime);
        // Outside active play the hand is hidden just as in camera mode.
        cameraMode |= !match.Playing;
        battleClock.gameObject.SetActive(match.Phase != ArenaMatchPhase.Finished);
        battleGold.gameObject.SetActive(match.Playing);
        battleGoldRate.gameObject.SetActive(match.Playing);
        // Cells are toggled only when their state differs from the wanted one.
        foreach (var cell in hand) if (cell.Root.gameObject.activeSelf == cameraMode) cell.Root.gameObject.SetActive(!cameraMode);
        if (next.Root.gameObject.activeSelf == cameraMode) next.Root.gameObject.SetActive(!cameraMode);
        // Battle slots are fixed; an unaffordable card is dimmed without moving it.
        for (int i = 0; i < 4; i++)
        {
            // The cycle's hand holds positions in the deck; the deck maps each to a roster entry.
            int value = selection.Cards[match.Cycles[side].Hand[i]];
            Bind(hand[i], value, SlotLabels[i]);
            // A tiny tolerance lets gold equal to the cost count as affordable despite
            // floating-point error; unaffordable cards drop to 0.46 alpha.
            float ready = match.Gold[side] + 1e-8 >= roster.Entries[value].Cost ? 1f : .46f;
            if (hand[i].Tint.alpha != ready) hand[i].Tint.alpha = ready;
            hand[i].Edge.color = selected == i ? Gold : new Color(0, 0, 0, 0);
            var rect = ArenaHudLayout.Hand(i, battleHeight, selected == i);
            var target = new Vector2(rect.X, battleHeight - rect.Y);
            var from = hand[i].Root.anchoredPosition;
            // Exponential easing toward the slot's target; at 60 frames per second each frame
            // covers about 1 - e^(-0.37), roughly 31% of the remaining distance, and the selected
            // card's target is raised.
            if (from != target) hand[i].Root.anchoredPosition = Vector2.Lerp(from, target, 1f - Mathf.Exp(-22f * Time.unscaledDeltaTime));
            // Repeated card plays make each arrival legible without changing card size.
            float enter = Mathf.Clamp01((Time.unscaledTime - hand[i].Entered) / .16f); var draw = Vector3.one * (.9f + .1f * enter);
            if (hand[i].View.transform.localScale != draw) hand[i].View.transform.localScale = draw;
        }
        Bind(next, selection.Cards[match.Cycles[side].Next], "");
        // Currency is displayed in whole gold.
        double goldAmount = match.Gold[side];
        // The small bias keeps values such as 4.9999999 from showing as 4.
        int gold = (int)Math.Floor(goldAmount + 1e-7);
        if (gold != shownGold) { shownGold = gold; amount.text = gold.ToString(); }
        for (int i = 0; i < 10; i++)
        {
            // Segment i fills by the gold above i, clamped to 0 and 1: with 3.4 gold, segments 0
            // to 2 are 16 units tall, segment 3 is 6.4 and the rest are empty; any gold beyond 10
            // is not drawn by the meter.
            var size = new Vector2(44f, 16f * (float)Math.Max(0, Math.Min(1, goldAmount - i)));
            if (segments[i].sizeDelta != size) segments[i].sizeDelta = size;
        }
        if (shownRate != match.GoldMultiplier)
        {
            shownRate = match.GoldMultiplier;
            multiplier.text = shownRate + "x";
        }
        int seconds = Mathf.CeilToInt(match.Remaining);
        // Whole seconds are rounded up and shown as minutes and two-digit seconds, so 125 seconds
        // reads 2:05.
        if (seconds != shownSeconds) { shownSeconds = seconds; time.text = seconds / 60 + ":" + (seconds % 60).ToString("00"); }
        if (shownPhase != match.Phase)
        {
            shownPhase = match.Phase; phase.text = match.Phase == ArenaMatchPhase.Overtime
                ? "OVERTIME" : match.Phase == ArenaMatchPhase.Tiebreaker ? "TIEBREAKER" : "Time left:";
        }
        bool urgent = match.Phase == ArenaMatchPhase.Overtime || match.Phase == ArenaMatchPhase.Tiebreaker || (match.Playing && seconds <= 30);
        // A smooth red glow decays after each whole-second crossing.
        float pulse = match.Playing ? Mathf.Exp(-(seconds - match.Remaining) * 8f) : 0f;
        clockFace.color = urgent ? new Color(.43f + .10f * pulse, .025f, .035f, .98f) : new Color(.055f, .035f, .035f, .92f);
        time.color = match.Playing && seconds <= 30 ? Color.Lerp(new Color(1f, .14f, .11f), Color.white, pulse * .6f) : Color.white;
        // In the last ten seconds the time text swells by up to 7.5% with each pulse.
        time.rectTransform.localScale = Vector3.one * (1f + (match.Playing && seconds <= 10 ? .075f * pulse : 0f));
        toastGroup.gameObject.SetActive(false);
        DrawInspect();
    }

    /// <summary>
    /// Builds one card slot. Lobby cells get a drop shadow, filled border and backing, battle cells
    /// only a transparent outline; the card view is created from roster entry 0 and hidden until
    /// Bind gives it a real entry.
    /// </summary>
    Cell CreateCell(Transform parent, ArenaHudRect area, float width, string badge = "", bool plain = false)
    {
        var cell = new Cell { Root = Rect("Card", parent, area) };
        // Every lobby card has one soft drop shadow.
        if (!plain) Panel("Card shadow", cell.Root, new ArenaHudRect(2, 5, width, area.H), new Color(0, 0, 0, .42f), 9);
        // Plain (battle) cards get a thin, transparent-middle outline instead of a
        // filled panel behind the card; lobby cards keep their filled border.
        cell.Edge = Panel("Card border", cell.Root, new ArenaHudRect(-3, -3, width + 6, area.H + 6), plain ? new Color(0, 0, 0, 0) : new Color(.17f, .22f, .31f), 9);
        cell.Edge.BorderOnly = plain;
        if (!plain) Panel("Card backing", cell.Root, new ArenaHudRect(0, 0, width, area.H), new Color(.035f,.045f,.065f), 7);
        cell.Empty = Text("Empty deck slot", cell.Root, new ArenaHudRect(0, 0, width, area.H), "+", 32f, TextAlignmentOptions.Center, Muted);
        cell.View = ArenaUnitCardView.Create(cell.Root, roster.Entries[0].Card, assets, width);
        // The view is centred inside the cell so scaling for hover or draw-in grows it around its
        // middle.
        var rect = (RectTransform)cell.View.transform; rect.anchorMax = rect.anchorMin = new Vector2(0, 1); rect.pivot = new Vector2(.5f, .5f);
        rect.anchoredPosition = new Vector2(width / 2f, -area.H / 2f);
        cell.View.gameObject.SetActive(false);
        // The CanvasGroup on the view dims only the card, leaving the border and badge at full
        // strength.
        cell.Tint = cell.View.gameObject.AddComponent<CanvasGroup>();
        cell.Tint.blocksRaycasts = false;
        // One marker holds the key or deck-slot badge in the card's top-left corner.
        RectTransform marker = plain ? Rect("Card marker", cell.Root, new ArenaHudRect(6, 6, 27, 27))
            : Panel("Card marker", cell.Root, new ArenaHudRect(6, 6, 27, 27), new Color(.035f,.055f,.09f,.92f), 6).rectTransform;
        cell.Badge = Text("Key / deck slot", marker, new ArenaHudRect(0, 0, 27, 27), badge, 17f, TextAlignmentOptions.Center);
        // Battle badges have no backing panel, so a black outline keeps them readable over the
        // battlefield.
        if (plain) { cell.Badge.outlineColor = Color.black; cell.Badge.outlineWidth = .15f; }
        return cell;
    }

    /// <summary>
    /// Shows entry in the cell, or an empty slot when entry is negative. The badge marker is shown
    /// only when there is both badge text and a card.
    /// </summary>
    void Bind(Cell cell, int entry, string badge)
    {
        // The sibling badge belongs to the repaint slot, not the transferred portrait.
        cell.Badge.text = badge; cell.Badge.transform.parent.gameObject.SetActive(badge.Length > 0 && entry >= 0);
        cell.Empty.gameObject.SetActive(entry < 0);
        // The same entry skips the rebind and only pushes a changed cost; the NaN starting cost
        // never matches, so a new cell always gets its cost.
        if (cell.Entry == entry)
        {
            // Gold changes are common while a card remains bound, so update only the
            // cost. A full rebind is reserved for real card changes.
            if (entry >= 0 && cell.Cost != roster.Entries[entry].Cost) { cell.Cost = roster.Entries[entry].Cost; cell.View.SetCost(cell.Cost); }
            return;
        }
        cell.Entry = entry;
        // The rebind time starts the draw-in scale used in DrawBattle.
        cell.Entered = Time.unscaledTime;
        cell.View.gameObject.SetActive(entry >= 0);
        if (entry < 0) return;
        cell.View.Bind(roster.Entries[entry].Card);
        cell.Cost = roster.Entries[entry].Cost; cell.View.SetCost(cell.Cost);
    }

    // Parented UI element at top-left based design coordinates.
    internal static RectTransform Rect(string name, Transform parent, ArenaHudRect area)
    {
        var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        rect.SetParent(parent, false); rect.pivot = new Vector2(0, 1); rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        Set(rect, area); return rect;
    }
    /// <summary>
    /// A missing rectangle is skipped.
    /// </summary>
    internal static void Set(RectTransform rect, ArenaHudRect area) { if (!rect) return; rect.anchoredPosition = new Vector2(area.X, -area.Y); rect.sizeDelta = new Vector2(area.W, area.H); }
    internal static ArenaHudShape Panel(string name, Transform parent, ArenaHudRect area, Color color, float radius = 12)
    {
        // Panels never catch raycasts; hits are computed from layout rectangles instead.
        var shape = Rect(name, parent, area).gameObject.AddComponent<ArenaHudShape>(); shape.color = color; shape.Radius = radius; shape.raycastTarget = false; return shape;
    }
    internal static Image Icon(string name, Transform parent, ArenaHudRect area, Sprite sprite)
    {
        var image = Rect(name, parent, area).gameObject.AddComponent<Image>(); image.sprite = sprite; image.raycastTarget = false; image.preserveAspect = true; return image;
    }
    /// <summary>
    /// Bold, single-line, non-rich text that may shrink to 65% of its size to fit, so a 30-point
    /// label can drop to 19.5; the localizer's current font is preferred over the default font.
    /// </summary>
    internal static TextMeshProUGUI Text(string name, Transform parent, ArenaHudRect area, string value, float size, TextAlignmentOptions alignment, Color? tint = null)
    {
        var text = Rect(name, parent, area).gameObject.AddComponent<TextMeshProUGUI>(); text.text = value;
        text.font = Localizer.GetCurrentFont(0) ?? TMP_Settings.defaultFontAsset; if (text.font) text.fontSharedMaterial = text.font.material;
        text.fontSize = size; text.color = tint ?? Color.white; text.fontStyle = FontStyles.Bold; text.alignment = alignment;
        text.enableWordWrapping = false; text.enableAutoSizing = true; text.fontSizeMin = size * .65f; text.fontSizeMax = size;
        text.raycastTarget = false; text.richText = false;
        return text;
    }
    internal static ArenaHudShape Button(Transform parent, ArenaHudRect area, string label)
    { TextMeshProUGUI _t; return Button(parent, area, label, out _t); }
    internal static ArenaHudShape Button(Transform parent, ArenaHudRect area, string label, out TextMeshProUGUI text)
    {
        var shape = Panel(label, parent, area, new Color(.16f,.22f,.32f), 7);
        // The label is inset seven units on each side of the button.
        text = Text("Label", shape.transform, new ArenaHudRect(7, 0, area.W - 14, area.H), label, 16f, TextAlignmentOptions.Center);
        return shape;
    }
    /// <summary>
    /// Disposes the results and overlay helpers before destroying the root object that holds this
    /// HUD's whole tree.
    /// </summary>
    public void Dispose()
    { if (matchResults != null) matchResults.Dispose(); if (matchOverlay != null) matchOverlay.Dispose();
        if (root) UnityEngine.Object.Destroy(root); }

    internal void DrawResults(ArenaMatchRules match, Vector2 pixel, bool show) { matchResults.Update(match, pixel, show, Time.unscaledDeltaTime); }
    internal int ResultAction(Vector2 pixel) { return matchResults.Hit(pixel); }

    static UnityEngine.Color Team(int side) { return side == 0 ? RedTeam : BlueTeam; }
    static string TeamName(int side) { return side == 0 ? "RED" : "BLUE"; }

    /// <summary>
    /// Builds the snake-draft turn line and timer under the deck title, and a full-width
    /// random-draw overlay that covers the deck area from 300 units down.
    /// </summary>
    void BuildDraft()
    {
        draftText = Text("Draft turn", deck, new ArenaHudRect(61, 311, 300, 24), "", 16f, TextAlignmentOptions.Left, Gold);
        var track = Panel("Draft timer track", deck, new ArenaHudRect(61, 336, 400, 4), new Color(.12f, .16f, .23f), 2f);
        draftTimer = Panel("Draft timer", track.transform, new ArenaHudRect(0, 0, 400, 4), Gold, 2f).rectTransform;
        draftText.gameObject.SetActive(false); track.gameObject.SetActive(false);
        // The banner reference is the timer track, so hiding it also hides the timer bar inside
        // it.
        draftBanner = track.rectTransform;

        rngRoot = Rect("RNG draft offer", deck, new ArenaHudRect(0, 300, 960, 780));
        rngGroup = rngRoot.gameObject.AddComponent<CanvasGroup>(); rngGroup.blocksRaycasts = false;
        Panel("Offer backdrop", rngRoot, new ArenaHudRect(0, 0, 960, 780), new Color(.035f,.055f,.09f,1f), 0f);
        rngTitle = Text("Offer title", rngRoot, new ArenaHudRect(80f, 22f, 800f, 40f), "", 30f, TextAlignmentOptions.Center);
        rngSubtitle = Text("Offer rule", rngRoot, new ArenaHudRect(80f, 64f, 800f, 22f), "", 15f, TextAlignmentOptions.Center, Muted);
        rngTurn = Text("Offer turn", rngRoot, new ArenaHudRect(80f, 98f, 800f, 30f), "", 22f, TextAlignmentOptions.Center, Gold);
        var offerTrack = Panel("Offer timer track", rngRoot, new ArenaHudRect(280f, 136f, 400f, 6f), new Color(.12f, .16f, .23f), 3f);
        rngTimer = Panel("Offer timer", offerTrack.transform, new ArenaHudRect(0, 0, 400, 6), Gold, 3f).rectTransform;
        rngTimeText = Text("Offer seconds", rngRoot, new ArenaHudRect(690f, 128f, 60f, 22f), "", 15f, TextAlignmentOptions.Left, Muted);
        // Cards above the text, fixed size; the count only adds/removes slots.
        for (int i = 0; i < 3; i++)
        {
            // Three pooled offer cells; DrawDraft shows only as many as the current offer has.
            offers[i] = CreateCell(rngRoot, new ArenaHudRect(0, 0, 180, 270), 180f);
            offerLabels[i] = Text("Offer receiver", rngRoot, new ArenaHudRect(0, 0, 180, 26), "", 17f, TextAlignmentOptions.Center);
        }
        rngRoot.gameObject.SetActive(false);
    }

    // Cards shrink to fit short (ultrawide) windows.
    float OfferScale { get { return Mathf.Clamp((height - 300f - 160f - 44f) / 270f, .5f, 1f); } }

    /// <summary>
    /// Centres count cards with scaled gaps around the 480 midline: two full-size cards span 400
    /// units, so they start at x 280 and 500. Scaled-down cards are lifted from 190 to 160.
    /// </summary>
    ArenaHudRect OfferArea(int i, int count)
    {
        float s = OfferScale, w = 180f * s, gap = 40f * s, total = count * w + (float)(count - 1) * gap;
        return new ArenaHudRect(480f - total / 2f + i * (w + gap), s < 1f ? 160 : 190, w, 270f * s);
    }

    /// <summary>
    /// Returns the offer index to take this frame, or -1. The focus follows the hovered card while
    /// a mouse or stick is in use, the pad steps it without wrapping, a click takes the hovered
    /// card and a controller accept takes the focused one.
    /// </summary>
    int PickChoice(ArenaLocalSeat seat, int hover, int count, ref int focus)
    {
        // A seat without a controller, stick motion or a click counts as pointer use.
        bool keyboard = seat.Controller < 0 || Mathf.Abs(seat.MoveX) + Mathf.Abs(seat.MoveZ) > .15f || seat.Click;
        if (hover >= 0 && keyboard && focus != hover) focus = hover;
        int step = PadStep(seat.DeckX);
        if (step != 0) { int moved = Mathf.Clamp(focus + step, 0, count - 1); if (moved != focus) { focus = moved; Click(); } }
        if (seat.Click && hover >= 0) { Click(); return hover; }
        // A controller's accept action confirms the highlighted card.
        if (seat.Controller >= 0 && (seat.Click || seat.Toggle)) { Click(); return focus; }
        return -1;
    }

    /// <summary>
    /// Auto-repeat for the offer picker: a new direction steps at once, a held one waits 0.42
    /// seconds, then repeats every 0.20; releasing resets it.
    /// </summary>
    int PadStep(int direction)
    {
        if (direction == 0) { padDirection = 0; return 0; }
        if (direction != padDirection) { padDirection = direction; padRepeat = Time.unscaledTime + .42f; return direction; }
        if (Time.unscaledTime < padRepeat) return 0;
        padRepeat = Time.unscaledTime + .20f; return direction;
    }

    /// <summary>
    /// Setting a draft, or null to end one, resets the drawn revision so the next offer plays its
    /// entrance, and moves the focus to the first offer.
    /// </summary>
    internal void SetDraft(ArenaDraft value) { draft = value; draftRevision = -1; offerFocus = 0; }

    // While a draft is assigning the decks, the ready/clear/collection controls do nothing.
    bool DraftLocked { get { return draft != null; } }

    // The draft pick path: ownership and turn checks before the pick.
    bool TryDraftPick(int entry)
    {
        if (draft.Mode != ArenaDraftMode.Draft) return false;
        if (draft.Owned(entry)) { Feedback("That card is already taken."); return false; }
        if (draft.Turn != side) { Feedback("Wait for your turn."); return false; }
        Click(); return draft.Pick(side, entry);
    }

    internal void HandleRng(ArenaLocalSeat seat, Vector2 pixel)
    {
        // Only random-draw mode with a current offer accepts input here.
        ArenaDraft.Offer offer = draft?.Current; if (offer == null || draft.Mode != ArenaDraftMode.RngDraft) return;
        // The focus is clamped before the picker check so a shorter offer never leaves it out of
        // range for drawing.
        int count = offer.Cards.Length; offerFocus = Mathf.Clamp(offerFocus, 0, count - 1);
        if (offer.Picker != side || draft.Waiting) return; // only the picker; nothing during the reveal
        Cell hoveredOffer = HoveredCell(pixel);
        // The search is limited to the cells in use, so a hidden third cell never matches.
        int index = hoveredOffer == null ? -1 : Array.IndexOf(offers, hoveredOffer, 0, count);
        int choice = PickChoice(seat, index, count, ref offerFocus);
        if (choice >= 0) draft.Choose(side, choice);
    }

    /// <summary>
    /// Each frame, shows the view that matches the draft mode: the offer overlay for a random draw,
    /// the turn line and timer for a snake draft, and the Ready and Clear buttons only when no
    /// draft is running.
    /// </summary>
    void DrawDraft()
    {
        bool rng = draft != null && draft.Mode == ArenaDraftMode.RngDraft;
        bool snake = draft != null && draft.Mode == ArenaDraftMode.Draft;
        rngRoot.gameObject.SetActive(rng);
        collectionViewport.gameObject.SetActive(!rng);
        draftText.gameObject.SetActive(snake);
        draftBanner.gameObject.SetActive(snake);
        readyShape.gameObject.SetActive(draft == null); clearShape.gameObject.SetActive(draft == null);
        // The draft turn line takes the collection title's place while a draft is in progress.
        collectionTitle.gameObject.SetActive(!snake);
        // The overlay is moved to the deck's last child so it covers everything else in the
        // builder.
        if (rng) rngRoot.SetAsLastSibling();
        if (draft == null) return;
        // The timer bar assumes a 20-second turn: 10 seconds left fills half its width. Its colour
        // is full gold at 7 seconds or more and full red at 3 or fewer, halfway at 5.
        float secondFraction = Mathf.Clamp01(draft.Remaining / 20f);
        Color timerColor = Color.Lerp(new Color(1f, .35f, .30f), Gold, Mathf.Clamp01((draft.Remaining - 3f) / 4f));
        if (snake)
        {
            bool yours = draft.Turn == side && !draft.Finished;
            draftText.text = draft.Finished ? "DRAFT COMPLETE" : yours
                ? "YOUR TURN — PICK " + draft.PicksLeft + (draft.PicksLeft == 1 ? " CARD" : " CARDS")
                : TeamName(draft.Turn) + " PLAYER IS PICKING";
            draftText.color = draft.Finished ? new Color(.51f,.77f,.59f) : yours ? Gold : Team(draft.Turn);
            Set(draftTimer, new ArenaHudRect(0, 0, 400 * (draft.Finished ? 0f : secondFraction), 4));
            draftTimer.GetComponent<ArenaHudShape>().color = timerColor;
            return;
        }

        ArenaDraft.Offer offer = draft.Current;
        if (offer == null)
        {
            rngTurn.text = "DRAFT COMPLETE";
            rngTitle.text = ""; rngSubtitle.text = "";
            foreach (var cell in offers) cell.Root.gameObject.SetActive(false);
            foreach (var labelCell in offerLabels) labelCell.text = "";
            return;
        }
        // The entrance animation restarts on every new deal.
        if (draftRevision != draft.Revision && offer.Chosen < 0)
        {
            draftRevision = draft.Revision; offerShown = Time.unscaledTime; offerCount = offer.Cards.Length;
            for (int i = 0; i < 3; i++) offerLift[i] = 0f;
        }
        // The revision is recorded even during a reveal, so the later undrawn state does not
        // trigger an entrance.
        draftRevision = draft.Revision;
        string cardType = offer.Kind == ArenaDraftKind.Spells ? "SPELL" : offer.Kind == ArenaDraftKind.Buildings ? "BUILDING" : "UNIT";
        rngTitle.text = cardType + " DRAW  " + offer.Number + " / " + offer.Count;
        rngSubtitle.text = offer.Bonus >= 0 ? "BONUS UNIT ROUND  •  THE OTHER SPELL GOES TO THE OPPONENT  •  AN UNPICKED UNIT IS DISCARDED"
            : offer.GiveRest ? "THE PICKER KEEPS ONE  •  THE OTHER CARD GOES TO THE OPPONENT"
            : "PICK ONE  •  THE OTHER CARDS ARE DISCARDED";
        bool picking = offer.Picker == side;
        rngTurn.text = offer.Chosen >= 0 ? TeamName(offer.Picker) + " PICKED" : picking ? "YOUR PICK" : TeamName(offer.Picker) + " PLAYER IS PICKING";
        rngTurn.color = picking && offer.Chosen < 0 ? Gold : Team(offer.Picker);
        Set(rngTimer, new ArenaHudRect(0, 0, 400 * (offer.Chosen >= 0 ? 0f : secondFraction), 6f));
        rngTimer.GetComponent<ArenaHudShape>().color = timerColor;
        rngTimeText.text = offer.Chosen < 0 ? Mathf.CeilToInt(Mathf.Max(0f, draft.Remaining)).ToString() : "";
        int count = offer.Cards.Length;
        for (int i = 0; i < 3; i++)
        {
            bool shown = i < count;
            offers[i].Root.gameObject.SetActive(shown);
            offerLabels[i].gameObject.SetActive(shown && offer.Chosen >= 0);
            if (!shown) continue;
            Bind(offers[i], offer.Cards[i], "");
            // Each card starts 0.08 seconds after the one before and takes 0.30 seconds; the
            // quadratic ease-out turns an appear value of 0.5 into 0.75.
            float appear = Mathf.Clamp01((Time.unscaledTime - offerShown - .08f * i) / .30f);
            float eased = 1f - (1f - appear) * (1f - appear);
            bool focused = picking && offer.Chosen < 0 && offerFocus == i;
            // The focused card eases toward a 12-unit lift.
            offerLift[i] = Mathf.Lerp(offerLift[i], focused ? 12 : 0, Time.unscaledDeltaTime * 14f);
            // New cards slide up from 40 units below their resting place.
            ArenaHudRect cell = OfferArea(i, count); cell.Y += (1f - eased) * 40f - offerLift[i];
            int receiver = draft.Receiver(i);
            // Reveal phase: the picked card slides up gold, given cards rise in their
            // receiver's colour, discarded cards sink and fade.
            if (offer.Chosen >= 0)
            {
                // The reveal fade runs as draft.Reveal falls from 1.1 to 0.75; at 0.925 it is
                // halfway.
                float fade = Mathf.Clamp01((1.1f - draft.Reveal) / .35f);
                // The kept card rises 18 units, given cards 6 and discarded cards sink 10.
                cell.Y -= (i == offer.Chosen ? 18 : (receiver >= 0 ? 6 : -10)) * fade;
                offers[i].Tint.alpha = receiver < 0 ? Mathf.Lerp(1f, .35f, fade) : 1f;
                offerLabels[i].text = i == offer.Chosen ? "KEPT BY " + TeamName(receiver)
                    : receiver >= 0 ? "GIVEN TO " + TeamName(receiver) : "DISCARDED";
                offerLabels[i].color = receiver >= 0 ? Team(receiver) : Muted;
            }
            else offers[i].Tint.alpha = eased;
            // The root keeps its 180 by 270 size and is scaled, while the label is placed below
            // the scaled height.
            Set(offers[i].Root, new ArenaHudRect(cell.X, cell.Y, 180f, 270f));
            offers[i].Root.localScale = Vector3.one * OfferScale;
            Set(offerLabels[i].rectTransform, new ArenaHudRect(cell.X, cell.Y + cell.H + 8f, cell.W, 26f));
            offers[i].Edge.color = offer.Chosen >= 0 ? (i == offer.Chosen ? Gold : receiver >= 0 ? Team(receiver) : new Color(.17f, .22f, .31f))
                : focused ? new Color(.46f,.86f,1f) : new Color(.17f, .22f, .31f);
        }
        // The overlay fades from 85% to full opacity over 0.2 seconds after a new deal.
        rngGroup.alpha = Mathf.Clamp01((Time.unscaledTime - offerShown) / .20f) * .15f + .85f;
    }

    /// <summary>
    /// Marks cards already taken in a snake draft, overriding what Bind and DrawDeck just set;
    /// cards without an owner keep their normal look.
    /// </summary>
    void DraftCollection(Cell cell, int entry)
    {
        // Taken cards gray out, each owner's color tints the border and the
        // top-left letter.
        if (draft == null || draft.Mode != ArenaDraftMode.Draft) return;
        int owner = draft.Owner(entry);
        if (owner < 0) return;
        cell.Tint.alpha = owner == side ? .85f : .35f;
        cell.Edge.color = Team(owner);
        // The badge shows the owner's first letter, R or B.
        cell.Badge.text = TeamName(owner).Substring(0, 1);
        cell.Badge.transform.parent.gameObject.SetActive(true); // take over the key/slot marker
    }

    /// <summary>
    /// Builds the hover hint and the inspected card. Both are anchored to the viewport's
    /// bottom-left so their positions are in the same bottom-up pixel space that Local produces.
    /// </summary>
    void BuildInspect()
    {
        // One full-size layer per player viewport holds the hover hint and the inspected card.
        inspectLayer = Rect("Card inspect", playerViewport, new ArenaHudRect(0, 0, 1f, 1f));
        inspectLayer.anchorMin = Vector2.zero; inspectLayer.anchorMax = Vector2.one; inspectLayer.offsetMin = inspectLayer.offsetMax = Vector2.zero;
        hintRect = Rect("Inspect hint", inspectLayer, new ArenaHudRect(0, 0, 34, 34));
        var hint = hintRect;
        hint.anchorMax = hint.anchorMin = Vector2.zero; hint.pivot = new Vector2(.5f, .5f);
        hintGroup = hint.gameObject.AddComponent<CanvasGroup>(); hintGroup.blocksRaycasts = false; hintGroup.alpha = 0;
        Panel("Hint backing", hint, new ArenaHudRect(0, 0, 34, 34), new Color(.035f, .055f, .09f, .92f), 9);
        Panel("Hint edge", hint, new ArenaHudRect(0, 0, 34, 34), new Color(1f, .76f, .23f, .9f), 9).BorderOnly = true;
        hintIcon = Rect("Hint icon", hint, new ArenaHudRect(3, 3, 28, 28)).gameObject.AddComponent<Image>(); hintIcon.raycastTarget = false;
        var hintMouse = ArenaStatIcons.Get("mouse");
        // The sprite is created only when the icon texture is available.
        if (hintMouse) hintIcon.sprite = Sprite.Create(hintMouse, new Rect(0, 0, hintMouse.width, hintMouse.height), new Vector2(.5f, .5f));
        hintLabel = Text("Hint label", hint, new ArenaHudRect(-20, 34, 74, 14), "VIEW", 11f, TextAlignmentOptions.Center, Gold);

        inspectCard = Rect("Inspected card", inspectLayer, new ArenaHudRect(0, 0, InspectW, InspectH));
        inspectCard.anchorMax = inspectCard.anchorMin = Vector2.zero; inspectCard.pivot = new Vector2(.5f, .5f);
        // The front face is a normal card view, bound to the inspected card by OpenInspect.
        inspectFront = ArenaUnitCardView.Create(inspectCard, roster.Entries[0].Card, assets, InspectW);
        var front = (RectTransform)inspectFront.transform; front.pivot = new Vector2(.5f, .5f); front.anchorMax = front.anchorMin = new Vector2(.5f, .5f);
        front.anchoredPosition = Vector2.zero;
        // The back face holds the name, kind, cost, stat rows and abilities shown once the card
        // flips.
        var back = Rect("Card back", inspectCard, new ArenaHudRect(0, 0, InspectW, InspectH));
        inspectBack = back.gameObject;
        Panel("Back shadow", back, new ArenaHudRect(4, 8, InspectW, InspectH), new Color(0, 0, 0, .45f), 18);
        // A solid plain image behind the back face, inset from the card's border
        // so the gold rim still shows.
        var backFill = Rect("Back fill", back, new ArenaHudRect(6, 6, InspectW - 12, InspectH - 12)).gameObject.AddComponent<Image>();
        backFill.color = new Color(.05f, .075f, .12f, 1f); backFill.raycastTarget = false;
        Panel("Back face", back, new ArenaHudRect(0, 0, InspectW, InspectH), new Color(.05f, .075f, .12f, 1f), 18);
        Panel("Back edge", back, new ArenaHudRect(0, 0, InspectW, InspectH), new Color(1f, .76f, .23f, 1f), 18).BorderOnly = true;
        Panel("Back inner edge", back, new ArenaHudRect(8, 8, InspectW - 16, InspectH - 16), new Color(1f, .85f, .5f, .25f), 12).BorderOnly = true;
        backName = Text("Back name", back, new ArenaHudRect(20, 18, 204, 34), "", 26f, TextAlignmentOptions.Left, Gold);
        backKind = Text("Back kind", back, new ArenaHudRect(20, 52, 260, 18), "", 12f, TextAlignmentOptions.Left, Muted);
        backKind.characterSpacing = 6f;
        var coin = Rect("Cost coin", back, new ArenaHudRect(224, 18, 30, 30)).gameObject.AddComponent<Image>(); coin.raycastTarget = false;
        var goldCoin = ArenaStatIcons.Get("coin"); if (goldCoin) coin.sprite = Sprite.Create(goldCoin, new Rect(0, 0, goldCoin.width, goldCoin.height), new Vector2(.5f, .5f));
        backCost = Text("Back cost", back, new ArenaHudRect(254, 16, 30, 34), "", 24f, TextAlignmentOptions.Left, Paper);
        Panel("Back divider", back, new ArenaHudRect(20, 78, 260, 2), new Color(1f, .76f, .23f, .55f), 1f);
        // Container for the stat rows that OpenInspect rebuilds for each inspected card.
        backRows = Rect("Back rows", back, new ArenaHudRect(0, 88, InspectW, 260));
        // The ability text is parented to the back itself; OpenInspect moves it below the rows it
        // built.
        backAbilities = Text("Back abilities", back, new ArenaHudRect(20, 0, InspectW - 40, 80), "", 13f, TextAlignmentOptions.TopLeft, Paper);
        backAbilities.enableWordWrapping = true; backAbilities.enableAutoSizing = true;
        backAbilities.fontSizeMin = 10f; backAbilities.fontSizeMax = 13f;
        backHint = Text("Back hint", back, new ArenaHudRect(0, InspectH - 28, InspectW, 16), "", 10f, TextAlignmentOptions.Center, new Color(.64f, .71f, .82f, .75f));
        backHint.text = "MIDDLE-CLICK TO FLIP BACK"; backHint.characterSpacing = 4f;
        inspectCard.gameObject.SetActive(false);
    }

    /// <summary>
    /// Lists the cells that can be hovered and inspected: nothing outside the deck builder;
    /// otherwise the deck slots, then either the cards of the current random-draw offer or the
    /// collection pool.
    /// </summary>
    IEnumerable<Cell> Visible()
    {
        if (!deckMode) yield break;
        foreach (var cell in slots) yield return cell;
        if (draft?.Mode == ArenaDraftMode.RngDraft)
        { if (draft.Current != null) for (int i = 0; i < draft.Current.Cards.Length; i++) yield return offers[i]; }
        else foreach (var cell in collection) yield return cell;
    }

    /// <summary>
    /// Flips a top-down pixel into Unity's bottom-up screen space.
    /// </summary>
    static Vector2 ToScreen(Vector2 pixel) { return new Vector2(pixel.x, Screen.height - pixel.y); }

    /// <summary>
    /// Returns the first card under the pointer in Visible order, or null while the HUD is hidden.
    /// A collection card must also lie inside the viewport so a card clipped by the mask cannot be
    /// hovered; the null camera suits this overlay canvas.
    /// </summary>
    Cell HoveredCell(Vector2 pixel)
    {
        if (!visible || visibility.alpha <= 0f) return null;
        Vector2 screen = ToScreen(pixel);
        foreach (var candidate in Visible()) if (candidate?.Entry >= 0 && candidate.Root && candidate.Root.gameObject.activeInHierarchy
            && candidate.View && candidate.View.gameObject.activeSelf
            && (!deckMode || !collection.Contains(candidate) || RectTransformUtility.RectangleContainsScreenPoint(collectionViewport, screen, null))
            && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)candidate.View.transform, screen, null)) return candidate;
        return null;
    }

    /// <summary>
    /// Handles the inspect, click and cancel inputs around the inspector and returns true when it
    /// consumed them. Consumed flags are cleared on the seat so later handlers in the same frame do
    /// not act on them.
    /// </summary>
    internal bool InspectInput(ArenaLocalSeat seat, Vector2 pixel)
    {
        if (inspectLayer == null || !deckMode) return false;
        pointerPixel = pixel; pointerController = seat.Controller >= 0; hasInspectPointer = true;
        if (inspectOpen)
        {
            if (seat.Inspect || seat.Click || seat.CancelCard)
            {
                // The inspect input pressed over another card swaps to it after closing; the same
                // card or empty space only closes.
                Cell replacement = seat.Inspect ? HoveredCell(pixel) : null;
                CloseInspect();
                Click(); // the closing interaction is intentionally consumed
                seat.Click = false; seat.CancelCard = false; seat.Inspect = false;
                if (replacement != null && replacement != inspected) OpenInspect(replacement);
                return true;
            }
            return false;
        }
        // With the inspector closed, only the inspect input can open it, and only over a hovered
        // card.
        if (!seat.Inspect) return false; // the inspect input only opens from a hovered card
        seat.Inspect = false;
        Cell cell = HoveredCell(pixel);
        if (cell == null) return false;
        OpenInspect(cell); Click();
        return true;
    }

    /// <summary>
    /// Opens the inspector for a bound cell: binds the front, builds the back from the card's info
    /// sheet and records where the source card sits so the flip can grow from it.
    /// </summary>
    void OpenInspect(Cell cell)
    {
        inspected = cell; inspectOpen = true; flip = 0f;
        var entry = roster.Entries[cell.Entry];
        inspectFront.Bind(entry.Card);
        inspectFront.SetCost(entry.Cost);
        var bp = entry.Card.Unit;

        // Built from the live roster only.
        var sheet = ArenaCardInfo.For(bp);
        backName.text = entry.Card.DisplayName ?? bp.Name;
        backKind.text = sheet.Kind;
        backCost.text = ArenaGoldRules.Format(entry.Cost);
        // Rows from the previous inspection are destroyed before new ones are built.
        foreach (var row in rowObjects) if (row) UnityEngine.Object.Destroy(row);
        rowObjects.Clear();
        // Rows are 34 units apart; with four rows y ends at 136, so the abilities start 230 units
        // down and get 450 - 28 - 234 = 188 units of height.
        float y = 0f;
        foreach (var stat in sheet.Rows)
        {
            var row = Rect("Stat row", backRows, new ArenaHudRect(14, y, InspectW - 28, 30));
            rowObjects.Add(row.gameObject);
            Panel("Row back", row, new ArenaHudRect(0, 0, InspectW - 28, 30), new Color(1, 1, 1, .04f), 7);
            var statIcon = Rect("Icon", row, new ArenaHudRect(4, 1, 28, 28)).gameObject.AddComponent<Image>(); statIcon.raycastTarget = false;
            var icon = ArenaStatIcons.Get(stat.Icon);
            if (icon) statIcon.sprite = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f));
            Text("Label", row, new ArenaHudRect(38, 0, 110, 30), stat.Label, 13f, TextAlignmentOptions.Left, Muted);
            Text("Value", row, new ArenaHudRect(118, 0, InspectW - 152, 30), stat.Value, 16f, TextAlignmentOptions.Right, Paper).fontSizeMin = 9f;
            y += 34f;
        }
        // Keyword abilities under a gold heading, one bullet each.
        string texts = sheet.Abilities.Count > 0
            ? "<color=#FFC23B>ABILITIES</color>\n• " + string.Join("\n• ", sheet.Abilities) : "";
        backAbilities.richText = true;
        backAbilities.text = texts;
        // Pin the heading right under the stat rows and give it the remaining card
        // space above the flip hint.
        var abilityRect = backAbilities.rectTransform;
        abilityRect.anchoredPosition = new Vector2(20, -(88f + y + 6f));
        abilityRect.sizeDelta = new Vector2(InspectW - 40, Mathf.Max(20, InspectH - 28 - (88f + y + 10f)));
        backAbilities.gameObject.SetActive(texts.Length > 0);

        var corners = new Vector3[4];
        ((RectTransform)cell.View.transform).GetWorldCorners(corners);
        // corners 0 and 2 are the card's bottom-left and top-right in screen pixels; their
        // midpoint is moved into this viewport's space.
        fromCentre = Local((corners[0] + corners[2]) * .5f);
        fromWidth = Mathf.Abs(corners[2].x - corners[0].x);
        inspectCard.gameObject.SetActive(true); inspectCard.SetAsLastSibling();
    }

    /// <summary>
    /// Closing only clears the flag; DrawInspect flips the card back and hides it once the flip
    /// reaches 0.
    /// </summary>
    void CloseInspect() { inspectOpen = false; }

    /// <summary>
    /// Subtracts this view's left edge from a bottom-up screen position; y is unchanged.
    /// </summary>
    Vector2 Local(Vector3 screen)
    {
        return new Vector2(screen.x - (wide ? 0f : side * viewWidth), screen.y);
    }

    /// <summary>
    /// Animates hover lift, the hover hint and the inspect flip each frame. The step is capped at
    /// 0.05 seconds so a long frame cannot jump an animation.
    /// </summary>
    void DrawInspect()
    {
        if (inspectLayer == null) return;
        float delta = Mathf.Min(Time.unscaledDeltaTime, .05f);
        // Nothing is hovered while the inspector is open or before any pointer position has
        // arrived.
        hovered = inspectOpen || !hasInspectPointer ? null : HoveredCell(pointerPixel);

        // Every visible card eases its hover lift.
        foreach (var cell in Visible()) if (cell != null && cell.View)
            {
                // Lift moves toward 1 on the hovered cell and toward 0 elsewhere, taking 0.12
                // seconds end to end.
                lift.TryGetValue(cell, out float target);
                target = Mathf.MoveTowards(target, cell == hovered ? 1f : 0f, delta / .12f);
                lift[cell] = target;
                // Cells that were never lifted are left alone.
                if (target <= 0f && !written.ContainsKey(cell)) continue;
                var rectTransform = (RectTransform)cell.View.transform;
                float multiplier = 1f + .08f * Smooth(target);
                float currentScaleX = rectTransform.localScale.x;
                // If the scale still equals what was written last frame, the base is that value
                // divided by the old multiplier; any other scale was set elsewhere and becomes the
                // new base. A base of 1 lifted fully writes 1.08, and the next frame recovers 1.08
                // / 1.08 = 1.
                if (written.TryGetValue(cell, out var retained) && Mathf.Abs(rectTransform.localScale.x - retained.x) < .00001f)
                    currentScaleX = retained.x / retained.y;
                var finalScale = Vector3.one * currentScaleX * multiplier;
                if (rectTransform.localScale != finalScale) rectTransform.localScale = finalScale;
                written[cell] = new Vector2(finalScale.x, multiplier);
            }

        // The hint fades in over 0.15 seconds and disappears at once when nothing is hovered.
        hintGroup.alpha = hovered == null || inspectOpen ? 0 : Mathf.MoveTowards(hintGroup.alpha, 1, delta / .15f);
        if (hovered != null)
        {
            var corners = new Vector3[4]; ((RectTransform)hovered.View.transform).GetWorldCorners(corners);
            var overlaySpace = Local(corners[2]); // top-right in this canvas' bottom-left pixel space
            hintRect.anchoredPosition = overlaySpace + new Vector2(-6, -6);
            // The hint scales with the hovered card's width relative to 110 pixels, between 0.9
            // and 1.5.
            hintRect.localScale = Vector3.one * Mathf.Clamp(Mathf.Abs(corners[2].x - corners[0].x) / 110f, .9f, 1.5f);
            // The VIEW label is shown only for controller users.
            hintLabel.gameObject.SetActive(pointerController); hintIcon.enabled = true;
        }
        hintRect.SetAsLastSibling();

        // The flip takes 0.42 seconds in either direction.
        flip = Mathf.MoveTowards(flip, inspectOpen ? 1f : 0f, delta / FlipTime);
        if (!inspectOpen && flip <= 0f) { if (inspectCard.gameObject.activeSelf) inspectCard.gameObject.SetActive(false); return; }
        float progress = Smooth(flip);
        float viewport = wide ? Screen.width : viewWidth, appSpaceScreenHeight = Screen.height;
        // The open width is the smaller of 46% of the view width and the width whose 1.5 aspect
        // height fills 62% of the screen; for a 960 by 1080 view that is min(441.6, 446.4) =
        // 441.6.
        float finalWidth = Mathf.Min(viewport * .46f, appSpaceScreenHeight * .62f / (InspectH / InspectW));
        float scale = Mathf.Lerp(fromWidth, finalWidth, progress) / InspectW;
        // The open position is vertically centred and clamped horizontally so the full card stays
        // inside the view.
        Vector2 to = new Vector2(Mathf.Clamp(fromCentre.x, finalWidth * .55f, viewport - finalWidth * .55f), appSpaceScreenHeight * .5f);
        inspectCard.anchoredPosition = Vector2.Lerp(fromCentre, to, progress);
        // The cosine of the flip is positive in the first half and negative in the second, so the
        // front shows until halfway and the back after. Scaling x by its absolute value, with a
        // small floor, makes the card narrow to an edge at the turn.
        float face = Mathf.Cos(flip * Mathf.PI); bool back = face < 0;
        inspectFront.gameObject.SetActive(!back); inspectBack.SetActive(back);
        inspectCard.localScale = new Vector3(scale * Mathf.Max(.02f, Mathf.Abs(face)), scale, 1f);
    }

    /// <summary>
    /// Smoothstep easing on a clamped input: 0.5 stays 0.5 and 0.25 becomes 0.15625.
    /// </summary>
    static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
    internal bool Inspecting { get { return inspectOpen; } }
}
