/*
 * Keeps two copies of the roster edits, one as loaded and one being changed, and builds the deck
 * cards from them: the base units plus the added custom units. On the add and remove pages it also
 * builds faction lists of custom units. A filtered or searched part of either list is drawn in a
 * pooled, scrolling card grid. Handle turns one side's pointer, stick, wheel and keys into
 * scrolling, selection, typing and button presses, and Draw repaints the buttons, grid, faction
 * rows and side panel from that same state. A `dirty` flag makes Refresh rebuild the shown cards
 * only after something changed, and a typed number is committed before any page switch or other
 * action runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The deck editor opened from the lobby.
//
// Every card in the arena deck is listed in a grid, built-in or custom. A card
// that is taken out stays listed but is not dealt. Custom units are added and
// removed by faction on two list pages, and a custom unit's gold and stats can
// be tuned. Nothing is saved until DONE is pressed.
//
// Every seated controller moves a cursor: a stick aims it, A selects, and a
// drag selects many. Tab / Y takes the selection out or puts it back, and the
// shoulder buttons step through the filters or the factions.
internal sealed class ArenaRosterEditor : IDisposable {
    /// <summary>
    /// Pitch and RowPitch are the horizontal and vertical steps between card slots. With a 134 by
    /// 201 card they leave a 24 px gap between columns and 35 px between rows, and CellAt treats
    /// those gaps as empty space. Top is the y where the grid, list and panel all start.
    /// </summary>
    const float Top = 204f, Pitch = 158f, RowPitch = 236f, CardW = 134f, CardH = 201f;
    /// <summary>
    /// Height kept clear below the grid, list and panel. The view height is the screen height minus
    /// Top and this, so 1080 gives 776.
    /// </summary>
    const float Bottom = 100f;
    /// <summary>
    /// RowH is the faction list's step. Rows are drawn 50 high, so the bottom 6 px of each step is
    /// a gap that RowAt ignores. ListX is also the grid's left edge on the deck page.
    /// </summary>
    const float RowH = 56f, ListX = 80f, ListW = 370f;

    // The card panel, to the right of the grid.
    const float PanelX = 1400f, PanelW = 440f;

    /// <summary>
    /// Shown in the panel for a selected custom card; DrawPanel gives built-in cards a different
    /// note.
    /// </summary>
    const string ArenaOnly = "GOLD AND UNIT CHANGES ONLY APPLY IN MELNEREN. YOUR SAVED UNITS ARE NOT CHANGED.";

    /// <summary>
    /// The page decides which buttons show, where the grid starts and whether `shown` comes from
    /// the deck or from a faction.
    /// </summary>
    enum Page { Deck, Add, Remove }

    // The filter buttons, and the slot each one sits in along the row.
    static readonly string[] FilterNames = {
        "All cards", "Units", "Buildings", "Spells", "Custom", "Taken out", "Building targeting"
    };
    /// <summary>
    /// Maps a filter index to its button slot, so each button sits at x = 80 + slot * 166.
    /// 'Building targeting' (index 6) goes in slot 4, between Spells and Custom, which pushes
    /// Custom and Taken out to slots 5 and 6. Press reads the index back from a single character of
    /// the key, so it must stay one digit.
    /// </summary>
    static readonly int[] FilterSlot = {0, 1, 2, 3, 5, 6, 4};

    /// <summary>
    /// Hover also marks a value box being typed into. Chosen marks the active filter, faction or
    /// multi-select, Well the inset fields, Focus the ring of a hovered but unselected card, and
    /// Warning the low-card alerts.
    /// </summary>
    static readonly Color Hover = new Color(0.17f, 0.25f, 0.37f),
                          Chosen = new Color(0.37f, 0.29f, 0.14f),
                          Idle = new Color(0.16f, 0.22f, 0.32f),
                          Well = new Color(0.06f, 0.09f, 0.14f),
                          Green = new Color(0.22f, 0.47f, 0.32f),
                          Red = new Color(0.62f, 0.18f, 0.2f),
                          Focus = new Color(0.46f, 0.86f, 1f),
                          Warning = new Color(1f, 0.45f, 0.42f);

    // --- Display ---

    // One card. The cost is read through `Gold`, which is where edits are applied.
    sealed class Item {
        /// <summary>
        /// Id keys the cache, the selection and the edit sets. Search is the display name
        /// upper-cased once, so Refresh can match it against the upper-cased query.
        /// </summary>
        internal string Id, Name, Search;
        internal UnitBlueprint Unit;
        internal ArenaUnitCard Card;
        /// <summary>
        /// The native cost after ArenaGoldRules, fixed when the item is first cached. It orders the
        /// deck and is the gold default; edited gold comes from Gold().
        /// </summary>
        internal double Cost;
        /// <summary>
        /// Kind and Custom are overwritten on every ItemFor call, so they reflect the last list
        /// that asked for this unit.
        /// </summary>
        internal ArenaCardFactions Kind;
        internal bool Custom;
        /// <summary>
        /// Time of the last state change, which drives the pop in DrawGrid. Starting at -9 makes
        /// exp(-9 * (now + 9)) smaller than exp(-81), so a fresh card does not pop.
        /// </summary>
        internal float Changed = -9f;
    }

    // A pooled card view. `ShownCost` is what it was last drawn with, so the cost
    // is only rewritten when it changes.
    sealed class Cell {
        /// <summary>
        /// Root is positioned and scaled every frame. Tint sits on the card art only, so dimming
        /// leaves the pill, tag and check box at full strength.
        /// </summary>
        internal RectTransform Root;
        internal ArenaUnitCardView View;
        internal CanvasGroup Tint;
        internal ArenaHudShape Edge, Pill, Tag, Check, CheckFill;
        internal TextMeshProUGUI PillText, TagText;
        /// <summary>
        /// The item this view is bound to. DrawGrid rebinds and resets the cost and lift only when
        /// this differs.
        /// </summary>
        internal Item Item;
        /// <summary>
        /// Eased from 0 to 1 while the card is hovered or, on the deck page, selected; it raises
        /// and enlarges the card.
        /// </summary>
        internal float Lift;
        /// <summary>
        /// NaN never equals a cost, so the first draw after binding always calls SetCost.
        /// </summary>
        internal double ShownCost = double.NaN;
    }

    // A pooled faction row in the list.
    sealed class Row {
        internal RectTransform Root;
        internal ArenaHudShape Body, Box, Fill;
        internal TextMeshProUGUI Name, Count;
        /// <summary>
        /// Eased hover amount, used to lighten the row body by up to 12%.
        /// </summary>
        internal float Lift;
    }

    /// <summary>
    /// One entry in the add or remove list. BuildFactions always puts the combined entry at index
    /// 0.
    /// </summary>
    sealed class Faction {
        internal string Name;
        internal readonly List<Item> Items = new List<Item>();
    }

    sealed class ButtonView {
        internal ArenaHudShape Shape;
        internal TextMeshProUGUI Label;
        internal ArenaHudRect Area;
        /// <summary>
        /// Base is the resting colour, which Draw blends up to 18% toward white as Hot eases toward
        /// 1.
        /// </summary>
        internal Color Base;
        internal float Hot;
        /// <summary>
        /// Shown and Enabled are rewritten by every Draw. ButtonAt skips hidden buttons, and a
        /// disabled one only answers with a click and, for confirm, a hint.
        /// </summary>
        internal bool Shown, Enabled = true;
    }

    // `Target` is where the wheel has asked to be — the visible position eases to it.
    sealed class Scroll {
        /// <summary>
        /// All three are pixels of content scrolled past the top; Maximum is zero when everything
        /// fits.
        /// </summary>
        internal float Position, Target, Maximum;

        /// <summary>
        /// Content 1000 in a view of 776 gives Maximum 224. Both positions are then pulled back
        /// into range, so shrinking content never leaves the view past its end.
        /// </summary>
        internal void Configure(float content, float view) {
            Maximum = Mathf.Max(0f, content - view);
            Position = Mathf.Clamp(Position, 0f, Maximum);
            Target   = Mathf.Clamp(Target, 0f, Maximum);
        }
        /// <summary>
        /// Only the target moves, clamped to the range; Tick eases Position after it.
        /// </summary>
        internal void Move(float delta) { Target = Mathf.Clamp(Target + delta, 0f, Maximum); }
        /// <summary>
        /// Used on page, filter and faction changes, so a new list starts at its top instead of
        /// easing away from the old spot.
        /// </summary>
        internal void Reset() { Position = Target = 0f; }

        // Exponential approach: the rate is per second, so it reads the same at
        // 60fps and 144fps.
        internal void Tick(float dt) {
            // At 60 fps the fraction is 1 - exp(-16/60) ≈ 0.23, so moving from 0 toward 100
            // reaches about 23 on the first frame.
            Position += (Target - Position) * (1f - Mathf.Exp(-16f * dt));
            // Snaps the last 0.05 px so the position settles exactly instead of approaching
            // forever.
            if (Mathf.Abs(Target - Position) < 0.05f) Position = Target;
        }
    }

    sealed class StatRow {
        internal TextMeshProUGUI Label, Default;
        /// <summary>
        /// Last layout y in panel coordinates, set by DrawPanel while the row is shown.
        /// </summary>
        internal float Y;
    }

    // --- State ---

    readonly MelneRenRoster roster;
    readonly ArenaCardAssets assets;
    /// <summary>
    /// Called on accepted presses, pad steps and toggles.
    /// </summary>
    readonly Action click;
    readonly RectTransform screen, gridMask, listMask, gridTrack, gridThumb,
        panel, panelCardRoot;
    readonly CanvasGroup screenGroup;
    readonly TextMeshProUGUI title, subtitle, help, status, empty, searchText,
        listTitle, panelTitle, panelInfo, panelName, panelKind, panelNote,
        editTitle, editName, editNote;
    /// <summary>
    /// Every button, looked up by key. Hit testing and drawing both walk this dictionary. Stat
    /// buttons are keyed 'minus:', 'val:' and 'plus:' followed by the stat's name.
    /// </summary>
    readonly Dictionary<string, ButtonView> buttons = new Dictionary<string, ButtonView>();
    readonly Dictionary<ArenaTuneStat, StatRow> statRows = new Dictionary<ArenaTuneStat, StatRow>();
    readonly ArenaHudShape searchBox;
    readonly ArenaUnitCardView panelCard;

    /// <summary>
    /// Pools that only grow in ApplyPageLayout and are recycled as the view scrolls.
    /// </summary>
    readonly List<Cell> cells = new List<Cell>();
    readonly List<Row> rows = new List<Row>();
    /// <summary>
    /// Items by id for the editor's lifetime, so a unit keeps one Item, card and cost across deck
    /// rebuilds and page switches.
    /// </summary>
    readonly Dictionary<string, Item> cache = new Dictionary<string, Item>();
    /// <summary>
    /// Every arena card in cost-then-name order. `shown` is the part of it, or of a faction, that
    /// the filter or search lets through, and it is what the grid draws.
    /// </summary>
    readonly List<Item> deck = new List<Item>();
    readonly List<Item> shown = new List<Item>();
    readonly List<Faction> factions = new List<Faction>();
    /// <summary>
    /// Ids of the built-in units. They never appear on the add or remove lists and are skipped when
    /// they are also listed as added.
    /// </summary>
    readonly HashSet<string> baseIds = new HashSet<string>();
    /// <summary>
    /// Selected ids, shared by both sides; every page switch clears it.
    /// </summary>
    readonly HashSet<string> picked = new HashSet<string>();

    // Paint: pressing a card picks its state, dragging carries it across many.
    // Local seats paint independently, so two people can select at once.
    readonly ArenaPaintSelection[] paints = {new ArenaPaintSelection(), new ArenaPaintSelection()};
    /// <summary>
    /// Per side, like paints, but over faction rows, with the whole faction as the painted value.
    /// </summary>
    readonly ArenaPaintSelection[] rowPaints = {new ArenaPaintSelection(), new ArenaPaintSelection()};
    /// <summary>
    /// Turns each side's stick or d-pad into repeated grid steps.
    /// </summary>
    readonly ArenaPadRepeat[] pads = {new ArenaPadRepeat(), new ArenaPadRepeat()};
    /// <summary>
    /// What each side's pointer was over on its last Handle, read by Draw to light cells, rows and
    /// buttons; -1 or null means nothing.
    /// </summary>
    readonly int[] hoverCell = {-1, -1};
    readonly int[] hoverRow = {-1, -1};
    readonly string[] hoverButton = new string[2];
    readonly Scroll grid = new Scroll(), list = new Scroll();

    // What is on disk and what is being edited.
    ArenaRosterEdits saved = new ArenaRosterEdits(), working = new ArenaRosterEdits();
    Page page = Page.Deck;
    /// <summary>
    /// filter indexes FilterNames; faction indexes factions, where 0 is the combined entry.
    /// </summary>
    int filter, faction;
    /// <summary>
    /// editingId remembers which card the unit editor was opened on; typingBuffer holds the
    /// characters of the number being typed.
    /// </summary>
    string search = "", editingId, statusMessage = "", typingBuffer = "";
    /// <summary>
    /// The stat whose value box is taking typed digits, or null when no number is being typed.
    /// </summary>
    ArenaTuneStat? typing;
    /// <summary>
    /// dirty makes the next Refresh rebuild `shown`. With multi on, a plain click on a card keeps
    /// the earlier selection.
    /// </summary>
    bool statusBad, editing, dirty = true, multi;
    /// <summary>
    /// pageShown is when the current page appeared, and drives the fade and the card entry.
    /// statusUntil is when the status message expires.
    /// </summary>
    float pageShown, statusUntil;
    /// <summary>
    /// The design height last given to Layout; every vertical extent derives from it.
    /// </summary>
    float height = 1080f;

    /// <summary>
    /// Set only once Show has loaded the edits; Handle and Draw do nothing while it is false.
    /// </summary>
    internal bool Open { get; private set; }

    // The card details view, opened with the inspect key.
    ArenaCardFlip inspect;

    // A small badge over the hovered card showing that it can be inspected.
    RectTransform hintBadge;
    CanvasGroup hintGroup;
    /// <summary>
    /// The item whose details are open, so inspecting that same card again closes them instead of
    /// reopening.
    /// </summary>
    Item inspected;

    const float CheckSize = 24f;

    // The footprint of a card's check box, in the same frame as `CardArea`.
    ArenaHudRect CheckArea(int index) {
        ArenaHudRect c = CardArea(index);
        // The 24 px box sits 5 px in from the card's top-right corner. Clicks there add to the
        // selection instead of replacing it.
        return new ArenaHudRect(c.X + c.W - CheckSize - 5f, c.Y + 5f, CheckSize, CheckSize);
    }

    // --- Construction: once, with the userdata, so opening it never hitches ---

    internal ArenaRosterEditor(RectTransform parent, MelneRenRoster roster,
                               ArenaCardAssets assets, Action click) {
        // Builds the whole screen once and leaves it hidden. The editor hit-tests against each
        // button's stored Area itself, so the screen's canvas group does not block pointer
        // raycasts.
        this.roster = roster;
        this.assets = assets;
        this.click = click;

        screen = ArenaCardHud.Rect("Edit game deck", parent,
            new ArenaHudRect(0f, 0f, 1920f, 1080f));
        screenGroup = screen.gameObject.AddComponent<CanvasGroup>();
        screenGroup.blocksRaycasts = false;

        // DONE sits where the faction list starts; Draw relabels it BACK on the list pages.
        AddButton("back", new ArenaHudRect(ListX, 36f, 190f, 58f), "‹  DONE", Idle);

        title = ArenaCardHud.Text("Editor title", screen,
            new ArenaHudRect(300f, 32f, 640f, 48f), "EDIT GAME DECK", 40f, TextAlignmentOptions.Left);
        subtitle = ArenaCardHud.Text("Editor counts", screen,
            new ArenaHudRect(300f, 84f, 900f, 26f), "", 18f, TextAlignmentOptions.Left, ArenaCardHud.Gold);

        AddButton("discard", new ArenaHudRect(980f, 36f, 220f, 58f), "DISCARD CHANGES", Idle);
        AddButton("remove", new ArenaHudRect(1220f, 36f, 300f, 58f), "REMOVE CUSTOM UNITS", Idle);
        AddButton("add", new ArenaHudRect(1540f, 36f, 300f, 58f), "ADD CUSTOM UNITS", Idle);
        // The add action gets a small gold baseline.
        ArenaCardHud.Panel("Add accent", buttons["add"].Shape.transform,
            new ArenaHudRect(0f, 54f, 300f, 4f), ArenaCardHud.Gold, 2f);
        // Shares the add button's area. Draw shows add only on the deck page and confirm only on
        // the list pages.
        AddButton("confirm", new ArenaHudRect(1540f, 36f, 300f, 58f), "", Green);

        // Filter i sits at x = 80 + FilterSlot[i] * 166, so index 6 lands at 744, in slot 4.
        for (int i = 0; i < FilterNames.Length; i++)
            AddButton("filter" + i, new ArenaHudRect(80 + FilterSlot[i] * 166, 132f, 154f, 48f),
                FilterNames[i], Idle);
        // These two overlap the search box's area. They show on the deck page, and the search box
        // shows only on the lists.
        AddButton("putback", new ArenaHudRect(1404f, 132f, 210f, 48f), "PUT SHOWN BACK", Idle);
        AddButton("takeout", new ArenaHudRect(1630f, 132f, 210f, 48f), "TAKE SHOWN OUT", Idle);
        // Select all and clear selection show only on the list pages.
        AddButton("all",  new ArenaHudRect(480f, 132f, 230f, 48f), "SELECT ALL SHOWN", Idle);
        AddButton("none", new ArenaHudRect(726f, 132f, 210f, 48f), "CLEAR SELECTION", Idle);

        listTitle = ArenaCardHud.Text("Faction list title", screen,
            new ArenaHudRect(ListX + 4f, 140f, ListW, 32f), "FACTIONS", 18f,
            TextAlignmentOptions.Left, ArenaCardHud.Muted);

        searchBox = ArenaCardHud.Panel("Search box", screen, new ArenaHudRect(1440f, 132f, 400f, 48f), Well, 8f);
        ArenaCardHud.Panel("Search edge", searchBox.transform, new ArenaHudRect(0f, 0f, 400f, 48f),
                new Color(0.25f, 0.32f, 0.44f), 8f).BorderOnly = true;
        searchText = ArenaCardHud.Text("Search text", searchBox.transform,
            new ArenaHudRect(18f, 0f, 364f, 48f), "", 18f, TextAlignmentOptions.Left, ArenaCardHud.Muted);

        // Both masks clip their pooled children; Layout and ApplyPageLayout resize them.
        listMask = ArenaCardHud.Rect("Faction list", screen, new ArenaHudRect(ListX, Top, ListW, 600f));
        listMask.gameObject.AddComponent<RectMask2D>();
        gridMask = ArenaCardHud.Rect("Card grid", screen, new ArenaHudRect(ListX, Top, 1760f, 600f));
        gridMask.gameObject.AddComponent<RectMask2D>();

        gridTrack = ArenaCardHud.Panel("Grid scroll track", screen,
            new ArenaHudRect(1856f, Top, 10f, 600f), new Color(0.075f, 0.105f, 0.16f), 5f).rectTransform;
        gridThumb = ArenaCardHud.Panel("Grid scroll thumb", screen,
            new ArenaHudRect(1856f, Top, 10f, ListX), new Color(0.65f, 0.53f, 0.3f), 5f).rectTransform;

        empty = ArenaCardHud.Text("Nothing shown", screen,
            new ArenaHudRect(480f, 500f, 1360f, 40f), "", 22f, TextAlignmentOptions.Center, ArenaCardHud.Muted);
        help = ArenaCardHud.Text("Editor controls", screen,
            new ArenaHudRect(0f, 980f, 1920f, 22f), "", 15f,
            TextAlignmentOptions.Center, ArenaCardHud.Muted);
        help.gameObject.SetActive(false);

        AddButton("multi", new ArenaHudRect(1242f, 132f, 154f, 48f), "Multi-select", Idle);

        // The roster needs at least one entry. Card views are created bound to its first card and
        // rebound before use: the inspector through Show, the panel and grid cells through Bind.
        inspect = new ArenaCardFlip(screen, roster.Entries[0].Card, assets);
        hintBadge = ArenaCardHud.Rect("Inspect hint", screen, new ArenaHudRect(0, 0, 34, 34));
        hintGroup = hintBadge.gameObject.AddComponent<CanvasGroup>();
        // The badge does not catch the pointer and stays invisible until Draw fades it in over a
        // hovered card.
        hintGroup.blocksRaycasts = false;
        hintGroup.alpha = 0f;
        ArenaCardHud.Panel("Hint backing", hintBadge, new ArenaHudRect(0, 0, 34, 34),
            new Color(0.035f, 0.055f, 0.09f, 0.92f), 9f);
        ArenaCardHud.Panel("Hint edge", hintBadge, new ArenaHudRect(0, 0, 34, 34),
            new Color(1f, 0.76f, 0.23f, 0.9f), 9f).BorderOnly = true;
        Image hintIcon = ArenaCardHud.Rect("Hint icon", hintBadge,
            new ArenaHudRect(3, 3, 28, 28)).gameObject.AddComponent<Image>();
        hintIcon.raycastTarget = false;
        Texture2D hintTexture = ArenaStatIcons.Get("mouse");
        // Without the texture the badge keeps its backing and edge and shows no icon.
        if (hintTexture) hintIcon.sprite = Sprite.Create(hintTexture,
            new Rect(0, 0, hintTexture.width, hintTexture.height), new Vector2(.5f, .5f));
        status = ArenaCardHud.Text("Editor status", screen,
            new ArenaHudRect(0f, 1010f, 1920f, 28f), "", 19f,
            TextAlignmentOptions.Center, ArenaCardHud.Gold);

        panel = ArenaCardHud.Panel("Card panel", screen,
            new ArenaHudRect(PanelX, Top, PanelW, 600f), new Color(0.075f, 0.11f, 0.17f), 16f).rectTransform;

        // Shown when no card, or more than one card, is selected.
        panelTitle = ArenaCardHud.Text("Panel title", panel, new ArenaHudRect(CheckSize, CheckSize, PanelW - 48f, 34f), "", 26f, TextAlignmentOptions.Left);
        panelInfo = Wrap(ArenaCardHud.Text("Panel info", panel, new ArenaHudRect(CheckSize, 70f, PanelW - 48f, 90f), "",
            16f, TextAlignmentOptions.TopLeft, ArenaCardHud.Muted));

        // The preview card, 150 by 225, anchored explicitly to the top-left of its slot.
        panelCardRoot = ArenaCardHud.Rect("Panel card", panel, new ArenaHudRect(20f, 20f, 150f, 225f));
        ArenaCardHud.Panel("Panel card backing", panelCardRoot, new ArenaHudRect(0f, 0f, 150f, 225f),
            new Color(0.035f, 0.045f, 0.065f), 8f);
        // The card is anchored to the slot's top-left with a centred pivot, so (75, -112.5) puts
        // its centre in the middle of the 150 by 225 slot.
        panelCard = ArenaUnitCardView.Create(panelCardRoot, roster.Entries[0].Card, assets, 150f);
        RectTransform panelCardTransform = panelCard.transform;
        panelCardTransform.anchorMax = panelCardTransform.anchorMin = new Vector2(0f, 1f);
        panelCardTransform.pivot = new Vector2(.5f, .5f);
        panelCardTransform.anchoredPosition = new Vector2(75f, -112.5f);
        panelCard.gameObject.SetActive(true);
        panelName = Wrap(ArenaCardHud.Text("Panel unit", panel, new ArenaHudRect(188f, 22f, 232f, 66f), "", 22f,
            TextAlignmentOptions.TopLeft));
        panelKind = ArenaCardHud.Text("Panel kind", panel, new ArenaHudRect(188f, 92f, 232f, 22f),
            "", 14f, TextAlignmentOptions.Left, ArenaCardHud.Muted);
        panelNote = Wrap(ArenaCardHud.Text("Arena only", panel, new ArenaHudRect(CheckSize, 500f, 392f, 52f),
            ArenaOnly, 14f, TextAlignmentOptions.TopLeft, ArenaCardHud.Muted));

        // Panel buttons are placed in panel coordinates through Panel(), but are registered on the
        // screen like every other button.
        AddButton("p:toggle", Panel(188f, 126f, 232f, 48f), "", Idle);
        AddButton("p:takeout", Panel(CheckSize, 178f, 392f, 52f), "TAKE OUT", Red);
        AddButton("p:putback", Panel(CheckSize, 240f, 392f, 52f), "PUT BACK", Green);
        AddButton("p:clear", Panel(CheckSize, 302f, 392f, 52f), "CLEAR SELECTION", Idle);

        // EDIT UNIT and RESET TO DEFAULT are placed once here; DrawPanel moves the reset button
        // below the stat rows.
        AddButton("p:edit", Panel(CheckSize, 340f, 392f, RowH), "EDIT UNIT", Idle);
        ArenaCardHud.Panel("Edit accent", buttons["p:edit"].Shape.transform,
            new ArenaHudRect(0f, 52f, 392f, 4f), ArenaCardHud.Gold, 2f);
        AddButton("p:back", Panel(CheckSize, 18f, 130f, 42f), "‹  CARD", Idle);

        editTitle = ArenaCardHud.Text("Edit title", panel, new ArenaHudRect(170f, 18f, 246f, 42f),
            "EDIT UNIT", 28f, TextAlignmentOptions.Left);
        editName = ArenaCardHud.Text("Edit unit", panel, new ArenaHudRect(CheckSize, 70f, 392f, 26f),
            "", 19f, TextAlignmentOptions.Left, ArenaCardHud.Gold);
        editNote = Wrap(ArenaCardHud.Text("Edit note", panel, new ArenaHudRect(CheckSize, 100f, 392f, 40f),
            "ONLY CHANGES THIS UNIT IN MELNEREN  •  YOUR SAVED UNIT IS NOT CHANGED", 14f,
            TextAlignmentOptions.TopLeft, ArenaCardHud.Muted));

        AddButton("p:reset", Panel(CheckSize, 620f, 392f, 48f), "RESET TO DEFAULT", Idle);

        // Three buttons per stat are created at the panel origin. DrawPanel shows the ones in use
        // and moves them into rows each frame.
        foreach (ArenaTuneStat stat in ArenaUnitTuning.Stats) {
            StatRow row = new StatRow();
            statRows[stat] = row;
            row.Label = ArenaCardHud.Text(stat + " label", panel, new ArenaHudRect(CheckSize, 0f, 200f, 26f),
                ArenaUnitTuning.Label(stat), 17f, TextAlignmentOptions.Left);
            row.Default = ArenaCardHud.Text(stat + " default", panel, new ArenaHudRect(CheckSize, 0f, 200f, 20f),
                "", 13f, TextAlignmentOptions.Left, ArenaCardHud.Muted);

            AddButton("minus:" + stat, Panel(0f, 0f, 44f, 44f), "–", Idle);
            AddButton("val:" + stat, Panel(0f, 0f, 96f, 44f), "", Well);
            AddButton("plus:" + stat, Panel(0f, 0f, 44f, 44f), "+", Idle);
        }

        // The panel draws behind everything else on the screen.
        panel.SetAsFirstSibling();

        // Stays hidden until Show succeeds.
        screen.gameObject.SetActive(false);
    }

    /// <summary>
    /// Auto-sizing is turned off, so long text wraps at a fixed size.
    /// </summary>
    static TextMeshProUGUI Wrap(TextMeshProUGUI text) {
        text.enableWordWrapping = true;
        text.enableAutoSizing = false;
        return text;
    }

    static ArenaHudRect Panel(float x, float y, float w, float h) {
        // Converts panel coordinates to screen coordinates: Panel(24, 178) is (1424, 382).
        return new ArenaHudRect(PanelX + x, Top + y, w, h);
    }

    void AddButton(string key, ArenaHudRect area, string label, Color color) {
        TextMeshProUGUI text;
        ArenaHudShape shape = ArenaCardHud.Button(screen, area, label, out text);
        shape.color = color;
        shape.Radius = 9f;
        buttons[key] = new ButtonView { Shape = shape, Label = text, Area = area, Base = color };
    }

    void Move(string key, float x, float y) {
        ButtonView view = buttons[key];
        // Only the stored Area changes, keeping its size. Hit testing uses it at once, and Draw
        // moves the shape to it.
        view.Area = Panel(x, y, view.Area.W, view.Area.H);
    }

    // --- Layout -------------------------------------------------------

    internal void Layout(float designHeight) {
        // With 1080 the view is 1080 - 204 - 100 = 776 high. The list, panel and bottom texts
        // follow it, and the arena-only note is kept 70 px above the panel's bottom.
        height = designHeight;
        float viewH = height - Top - Bottom;

        ArenaCardHud.Set(screen, new ArenaHudRect(0f, 0f, 1920f, height));
        ArenaCardHud.Set(listMask, new ArenaHudRect(ListX, Top, ListW, viewH));
        ArenaCardHud.Set(panel, new ArenaHudRect(PanelX, Top, PanelW, viewH));
        ArenaCardHud.Set(panelNote.rectTransform, new ArenaHudRect(CheckSize, viewH - 70f, 392f, 52f));
        ArenaCardHud.Set(help.rectTransform, new ArenaHudRect(0f, height - 80f, 1920f, 22f));
        ArenaCardHud.Set(status.rectTransform, new ArenaHudRect(0f, height - 50f, 1920f, 28f));

        ApplyPageLayout();
    }

    int Columns { get { return 8; } }
    float GridX {
        // On the lists the grid sits right of the faction list: 80 + 370 + 40 = 490.
        get { return page == Page.Deck ? ListX : ListX + ListW + 40f; }
    }
    float ViewHeight { get { return height - Top - Bottom; } }
    /// <summary>
    /// Eight columns of 158 make the grid 1264 wide on both pages.
    /// </summary>
    ArenaHudRect GridArea { get { return new ArenaHudRect(GridX, Top, Columns * Pitch, ViewHeight); } }
    ArenaHudRect ListArea { get { return new ArenaHudRect(ListX, Top, ListW, ViewHeight); } }

    void ApplyPageLayout() {
        ArenaHudRect grid = GridArea;
        ArenaCardHud.Set(gridMask, grid);
        // The track sits just to the right of the grid.
        ArenaCardHud.Set(gridTrack, new ArenaHudRect(grid.X + grid.W + 10f, Top, 10f, ViewHeight));
        // The empty-page message sits 40% of the way down the grid.
        ArenaCardHud.Set(empty.rectTransform, new ArenaHudRect(grid.X, Top + ViewHeight * 0.4f, grid.W, 40f));

        // One row more than the view can hold, because a scrolled view shows part of a row at each
        // edge; 776 high gives 8 * (4 + 1) = 40 cells. The pools only grow, so DrawGrid hides the
        // spare cells left from a taller layout.
        int rowsNeeded = Columns * (Mathf.CeilToInt(ViewHeight / RowPitch) + 1);
        while (cells.Count < rowsNeeded) cells.Add(MakeCell());
        // 776 / 56 is 13.9, so 15 rows are kept.
        int rowsFitting = Mathf.CeilToInt(ViewHeight / RowH) + 1;
        while (rows.Count < rowsFitting) rows.Add(MakeRow());
    }

    Cell MakeCell() {
        Cell cell = new Cell();
        // Each cell is parented to the grid mask, so cards scrolled past its edges are clipped.
        cell.Root = ArenaCardHud.Rect("Editor card", gridMask, new ArenaHudRect(0f, 0f, CardW, CardH));

        // A drop behind the art, and a border ring that glows when the card is
        // hot or selected.
        ArenaCardHud.Panel("Card shadow", cell.Root, new ArenaHudRect(2f, 6f, CardW, CardH),
                new Color(0f, 0f, 0f, 0.42f), 10f);
        ArenaCardHud.Panel("Card backing", cell.Root, new ArenaHudRect(0f, 0f, CardW, CardH),
                new Color(0.035f, 0.045f, 0.065f), 8f);
        cell.View = ArenaUnitCardView.Create(cell.Root, roster.Entries[0].Card, assets, CardW);
        RectTransform art = cell.View.transform;
        art.anchorMax = art.anchorMin = new Vector2(0f, 1f);
        art.pivot = new Vector2(.5f, .5f);
        // Centres the card art in the 134 by 201 slot.
        art.anchoredPosition = new Vector2(67f, -100.5f);
        cell.View.gameObject.SetActive(true);

        cell.Tint = cell.View.gameObject.AddComponent<CanvasGroup>();
        cell.Tint.blocksRaycasts = false;
        cell.Edge = ArenaCardHud.Panel("Card ring", cell.Root,
            new ArenaHudRect(-5f, -5f, CardW + 10f, CardH + 10f), new Color(0f, 0f, 0f, 0f), 13f);
        // The ring starts clear; DrawGrid colours it by state each frame.
        cell.Edge.BorderOnly = true;

        // Top-left: the card's state — IN, OUT, ADD or REMOVE.
        cell.Pill = ArenaCardHud.Panel("State pill", cell.Root, new ArenaHudRect(6f, 6f, 62f, 24f),
            Green, 12f);
        cell.PillText = ArenaCardHud.Text("State", cell.Pill.transform, new ArenaHudRect(0f, 0f, 62f, 24f),
            "IN", 13f, TextAlignmentOptions.Center);

        // DrawGrid shows the tag only for custom or edited cards on the deck page, and repositions
        // it when its text changes.
        cell.Tag = ArenaCardHud.Panel("Card tag", cell.Root, new ArenaHudRect(62f, 6f, 66f, 24f),
            new Color(0.18f, 0.14f, 0.07f, 0.95f), 12f);
        cell.TagText = ArenaCardHud.Text("Tag", cell.Tag.transform, new ArenaHudRect(0f, 0f, 66f, 24f),
            "CUSTOM", 12f, TextAlignmentOptions.Center, ArenaCardHud.Gold);

        cell.Check = ArenaCardHud.Panel("Select box", cell.Root, new ArenaHudRect(CardW - CheckSize - 5f, 5f, CheckSize, CheckSize),
            new Color(0.035f, 0.055f, 0.09f, 0.88f), 6f);
        ArenaCardHud.Panel("Select box edge", cell.Check.transform, new ArenaHudRect(0f, 0f, CheckSize, CheckSize),
                new Color(0.85f, 0.88f, 0.95f, 0.9f), 6f).BorderOnly = true;
        cell.CheckFill = ArenaCardHud.Panel("Select tick", cell.Check.transform, new ArenaHudRect(5f, 5f, 14f, 14f),
                ArenaCardHud.Gold, 3f);

        // Hidden until DrawGrid gives it a card.
        cell.Root.gameObject.SetActive(false);
        return cell;
    }

    Row MakeRow() {
        Row row = new Row();
        row.Root = ArenaCardHud.Rect("Faction row", listMask, new ArenaHudRect(0f, 0f, ListW, 50f));
        row.Body = ArenaCardHud.Panel("Row body", row.Root, new ArenaHudRect(0f, 0f, ListW, 50f),
                new Color(0.075f, 0.11f, 0.17f), 10f);
        row.Box = ArenaCardHud.Panel("Row box", row.Root, new ArenaHudRect(14f, 12f, 26f, 26f),
                new Color(1f, 1f, 1f, 0.55f), 6f);
        row.Box.BorderOnly = true;
        // DrawRows resizes the tick: a full square when every unit is selected, a short bar when
        // only some are.
        row.Fill = ArenaCardHud.Panel("Row tick", row.Root, new ArenaHudRect(18f, 16f, 18f, 18f), ArenaCardHud.Gold, 4f);
        row.Name = ArenaCardHud.Text("Faction", row.Root, new ArenaHudRect(54f, 0f, 236f, 50f),
            "", 18f, TextAlignmentOptions.Left);
        row.Count = ArenaCardHud.Text("Units", row.Root, new ArenaHudRect(286f, 0f, 70f, 50f),
            "", 16f, TextAlignmentOptions.Right, ArenaCardHud.Muted);
        row.Root.gameObject.SetActive(false);
        return row;
    }

    // --- Data ---------------------------------------------------------

    Item ItemFor(UnitBlueprint unit, ArenaCardFactions kind, bool custom) {
        // Items are cached by id. The cost and card are looked up once, but each caller sets the
        // kind and the custom flag.
        string id = ArenaRosterEdits.Id(unit);
        Item item;
        if (!cache.TryGetValue(id, out item)) {
            // The cost comes from the unit's saved native cost through the arena gold rules, and
            // the card is picked for that gold.
            double cost = ArenaGoldRules.Cost(new ArenaSavedCardCost(unit).NativeCost);
            ArenaUnitCard card = assets.Catalog.GetForGold(unit, cost);
            item = new Item { Id = id, Unit = unit, Card = card, Cost = cost,
                              Name = card.DisplayName, Search = card.DisplayName.ToUpperInvariant() };
            cache[id] = item;
        }
        item.Kind = kind;
        item.Custom = custom;
        return item;
    }

    // The cards in the arena: the base units, then the added custom units.
    void BuildDeck() {
        deck.Clear();
        baseIds.Clear();

        foreach (Tuple<ArenaCardFactions, UnitBlueprint> entry in
                 MelneRenRoster.BaseUnits()) {
            Item item = ItemFor(entry.Item2, entry.Item1, false);
            // A base unit listed twice is added only once.
            if (baseIds.Add(item.Id)) deck.Add(item);
        }

        foreach (string id in working.Added) {
            // An added id that is also built in stays a single base card.
            if (baseIds.Contains(id)) continue;
            UnitBlueprint unit = ArenaRosterCatalog.Find(id);
            // Ids that no longer resolve to a unit are skipped here but stay in the working edits.
            if (unit) deck.Add(ItemFor(unit, ArenaCardFactions.Units, true));
        }

        // Cheap cards first, then by name.
        deck.Sort((a, b) => a.Cost != b.Cost
            ? a.Cost.CompareTo(b.Cost)
            : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

        // A selection never outlives the cards it was made from.
        picked.RemoveWhere(id => deck.All(i => i.Id != id));
        // The cards and the selection may both have changed, so the shown list must be rebuilt.
        dirty = true;
    }

    // The lists for the add and remove pages: an entry for all units, then every
    // faction with the units under it that can be added (or removed).
    void BuildFactions() {
        factions.Clear();

        // Index 0 collects every unit listed below it, once each. On the add page, confirm reads
        // the selection from here.
        Faction all = new Faction { Name = page == Page.Add ? "ALL FACTIONS" : "ALL CUSTOM UNITS" };
        factions.Add(all);

        HashSet<string> taken = new HashSet<string>();
        foreach (ArenaRosterCatalog.Group group in ArenaRosterCatalog.Groups()) {
            Faction f = new Faction { Name = group.Name };
            foreach (UnitBlueprint unit in group.Units) {
                string id = ArenaRosterEdits.Id(unit);
                if (baseIds.Contains(id)) continue;
                // On the add page a unit is listed only if it has not been added yet; on the
                // remove page only if it has.
                bool isCustom = working.Added.Contains(id);
                if ((page == Page.Add) == isCustom) continue;

                Item item = ItemFor(unit, ArenaCardFactions.Units, true);
                f.Items.Add(item);
                // A unit in several groups appears under each of them, but only once in the
                // combined entry.
                if (taken.Add(id)) all.Items.Add(item);
            }
            // Groups left empty get no row. The combined entry stays even when it is empty.
            if (f.Items.Count > 0) factions.Add(f);
        }
        dirty = true;
    }

    // The cards that have not been taken out.
    int InPlay { get { return deck.Count(i => !working.Removed.Contains(i.Id)); } }
    /// <summary>
    /// True while the working edits differ from what was loaded or last saved. It drives the DONE
    /// label, the discard button and whether Back may close.
    /// </summary>
    bool Changed { get { return !working.Matches(saved); } }

    // A card in play is one that will be dealt — the outline says which, the
    // shape never changes so the grid never re-flows.
    bool InGame(Item item) { return !working.Removed.Contains(item.Id); }

    void SetInGame(Item item, bool value) {
        // Does nothing when the state would not change, so the card does not pop.
        if (InGame(item) == value) return;
        if (value) working.Removed.Remove(item.Id);
        else working.Removed.Add(item.Id);
        // Only the taken-out filter depends on in-play state, so only it needs a rebuild. Under
        // other filters the card stays in place.
        item.Changed = Time.unscaledTime;
        // The cut-out filter shows exactly which cards are off.
        if (filter == 5) dirty = true;
    }

    bool Get(Item item) { return picked.Contains(item.Id); }

    void Set(Item item, bool value) {
        if (value) picked.Add(item.Id);
        else picked.Remove(item.Id);
        // Selection changes pop the card too.
        item.Changed = Time.unscaledTime;
    }

    // Whether every unit in a faction row is taken — what an extra click on the
    // box chooses, so it takes in or puts back the whole faction at once.
    bool FactionAll(int index) {
        // An empty faction counts as not fully selected, so pressing its box selects rather than
        // clears.
        return factions[index].Items.Count > 0 && factions[index].Items.All(Get);
    }

    void SetFaction(int index, bool value) {
        // Only items whose state differs are written, so unchanged cards do not pop.
        foreach (Item item in factions[index].Items)
            if (Get(item) != value) Set(item, value);
    }

    // The value to reset to, and the underlying authored balance.
    float Default(Item item, ArenaTuneStat stat) {
        // Stats other than gold reset to the unit's original values. Gold resets to the native
        // cost, clamped to the tuning range for custom units and left raw for built-in cards.
        if (stat != ArenaTuneStat.Gold) return ArenaUnitTuning.Original(item.Unit, stat);
        return item.Custom ? ArenaUnitTuning.Clamp(stat, (float)item.Cost) : (float)item.Cost;
    }

    // The edited value, or the default when the stat has not been edited.
    float Value(Item item, ArenaTuneStat stat) {
        float value;
        return working.TryGet(item.Id, stat, out value) ? value : Default(item, stat);
    }

    double Gold(Item item) { return Value(item, ArenaTuneStat.Gold); }
    /// <summary>
    /// Only custom units count as edited, and any stored entry for them counts, gold included.
    /// </summary>
    bool Tuned(Item item) { return item.Custom && working.Units.ContainsKey(item.Id); }

    void Tune(Item item, ArenaTuneStat stat, float value) {
        value = ArenaUnitTuning.Clamp(stat, value);
        // A value that lands on the clamped default is stored as null, which removes the edit, so
        // stepping back to the default lets working match saved again. For example, a default of
        // 10 stepped +1 and then -1 ends at 10 and clears the entry.
        working.Tune(item.Id, stat,
                     Mathf.Approximately(value, ArenaUnitTuning.Clamp(stat, Default(item, stat))) ? (float?)null : value);
        item.Changed = Time.unscaledTime;
    }

    // What the panel acts on: the one selected card, or null when none or
    // several are selected.
    Item Selected {
        // Looks the single id up in the deck. On the add and remove pages the selected ids are not
        // deck cards, so this is null there.
        get { return picked.Count == 1 ? deck.FirstOrDefault(i => picked.Contains(i.Id)) : null; }
    }

    // What's on show = the page, restricted to the category filter.
    void Refresh() {
        // Runs at most once per change. Handle, Draw and page switches call it freely, and it
        // returns at once until `dirty` is set again.
        if (!dirty) return;
        dirty = false;

        shown.Clear();
        if (page == Page.Deck) {
            foreach (Item item in deck) {
                    // Filter 0 shows everything. Filters 1 to 3 keep cards whose kind has flag
                    // value 1, 2 or 4; filter 4 keeps custom cards, 5 cards taken out, and 6 cards
                    // whose unit is building-targeting.
                    if (filter != 0 && !(filter <= 3 && (item.Kind &
                            (ArenaCardFactions)(1 << (filter - 1))) != 0)
                        && !(filter == 4 && item.Custom) && !(filter == 5 && working.Removed.Contains(item.Id))
                        && !(filter == 6 && ArenaCardHud.BuildingTargeting(item.Unit)))
                        continue;
                    shown.Add(item);
            }
        } else if (factions.Count > 0) {
            // Search is scoped to the faction it is typed into.
            faction = Mathf.Clamp(faction, 0, factions.Count - 1);
            // An empty or all-space query shows the whole faction. Typed letters are already upper
            // case, and Search is upper-cased to match.
            string query = search.Trim().ToUpperInvariant();
            foreach (Item item in factions[faction].Items)
                if (query.Length == 0 || item.Search.Contains(query)) shown.Add(item);
        }

        // Content height is whole rows plus a 10 px margin. 20 cards make 3 rows, 718 px, which
        // fits in 776 and leaves nothing to scroll.
        grid.Configure(Mathf.CeilToInt(shown.Count / (float)Columns) * RowPitch + 10f, ViewHeight);
        // The list is sized from the faction count even on the deck page, where it is hidden.
        list.Configure(factions.Count * RowH, ViewHeight);
    }

    // --- Opening, discarding, leaving ---------------------------------

    internal void Show() {
        // Loading happens before anything is shown. If it throws, the editor stays closed and Open
        // stays false.
        try {
            ArenaRosterCatalog.Forget();
            saved = ArenaRosterEdits.Load();
            // Edits are made on a clone, so saved stays the reference for Changed and discard.
            working = saved.Clone();
            page = Page.Deck;
            filter = 0;
            BuildDeck();
        } catch (Exception e) {
            // A damaged edits file must not take the lobby down with it.
            UnityEngine.Debug.LogWarning("MelneRen: card editor unavailable: " + e);
            return;
        }
        Open = true;
        screen.gameObject.SetActive(true);
        // SwitchPage also resets the selection, search, scroll and paints, and rebuilds shown.
        SwitchPage(Page.Deck);
        statusMessage = "";
        statusUntil = 0f;
    }

    internal void Close() {
        // A number still being typed is applied before closing; the edits themselves are not saved
        // here.
        Commit();
        Open = false;
        screen.gameObject.SetActive(false);
        foreach (ArenaPaintSelection paint in paints) paint.Reset();
    }

    void SwitchPage(Page next) {
        // Commit must run before picked is cleared, because it applies the typed number to the one
        // selected card.
        Commit();
        page = next;
        picked.Clear();
        search = "";
        faction = 0;
        grid.Reset();
        list.Reset();
        editing = false;
        foreach (ArenaPaintSelection paint in paints) paint.Reset();
        foreach (ArenaPaintSelection paint in rowPaints) paint.Reset();
        // The faction lists depend on the page and the working edits, so they are rebuilt on every
        // switch to a list page.
        if (page != Page.Deck) BuildFactions();
        // Restarts the screen fade and the staggered card entry in Draw.
        pageShown = Time.unscaledTime;
        dirty = true;
        // The grid's x depends on the page, so the mask and track move before the new cards are
        // laid out.
        ApplyPageLayout();
        Refresh();
    }

    // Steps back one level: out of a typed number first, then back to the deck
    // from a list, then out of the unit editor. The deck itself only closes once
    // nothing is waiting to be saved — `Done` is where the edits take effect.
    internal void Back() {
        if (!Open) return;
        // Cancelling typing drops the buffer without applying it.
        if (typing != null) { typing = null; return; }
        if (page != Page.Deck) {
            click();
            SwitchPage(Page.Deck);
        } else if (editing) {
            click();
            editing = false;
        } else if (Changed) {
            // With unsaved changes the deck page stays open and only a hint is shown.
            Say("PRESS DONE TO APPLY YOUR CHANGES, OR DISCARD THEM", false);
        } else {
            click();
            Close();
        }
    }

    // Returns whether the editor should leave the lobby. The only place the
    // deck changes in the game.
    bool Done() {
        Commit();
        // Nothing changed: close without saving, and report that the lobby should not be left.
        if (!Changed) { Close(); return false; }
        // For example, 20 deck cards with 5 taken out leave 15 in play, so saving is refused.
        if (InPlay < 16) {
            // A draft deals two full decks, so at least 16 cards must stay in play.
            Say("KEEP AT LEAST " + 16 + " CARDS IN PLAY — DRAFTS DEAL TWO FULL DECKS", true);
            return false;
        }

        // Kept open when the disk refuses, so nothing is silently lost.
        try { working.Save(); }
        catch (Exception e) { Say("YOUR CHANGES COULD NOT BE SAVED: " + e.Message.ToUpperInvariant(), true); return false; }
        // Reached only after a successful save. The true result is passed back out of Handle.
        Close();
        return true;
    }

    void Say(string message, bool bad) {
        statusMessage = message;
        statusBad = bad;
        // Messages last 3.5 s, and Draw fades them over the last 0.4 s.
        statusUntil = Time.unscaledTime + 3.5f;
    }

    // --- Input --------------------------------------------------------

    // Where cell `index` is on the screen, scrolled with the grid.
    ArenaHudRect CardArea(int index) {
        // For example, index 9 is column 1, row 1, at x = GridX + 12 + 158 and y = Top + 236 + 12
        // minus the scroll.
        int column = index % Columns;
        int row = index / Columns;
        return new ArenaHudRect(GridX + 12f + column * Pitch,
                                Top + row * RowPitch + 12f - grid.Position, CardW, CardH);
    }

    // Cards are dealt left to right in rows, so hit testing is the same arithmetic as layout.
    int CellAt(Vector2 p) {
        if (!GridArea.Contains(p.x, p.y)) return -1;
        // On the deck page, x 250 is column floor(170 / 158) = 1. The final CardArea check rejects
        // points in the gaps, such as x 90, which is column 0 but left of that card's edge at 92.
        // Indexes past the last shown card also return -1.
        int column = Mathf.FloorToInt((p.x - GridX) / Pitch);
        int row = Mathf.FloorToInt((p.y - Top + grid.Position) / RowPitch);
        int index = row * Columns + column;
        if (column < 0 || column >= Columns || row < 0 || index >= shown.Count) return -1;
        return CardArea(index).Contains(p.x, p.y) ? index : -1;
    }

    // Which faction row is under the pointer, and whether it is over its box — the
    // box is the whole-faction target, like a checkbox next to a folder.
    int RowAt(Vector2 p, out bool box) {
        box = false;
        if (page == Page.Deck || !ListArea.Contains(p.x, p.y)) return -1;
        // Rows are found in content coordinates. A point 120 px below Top with the list scrolled
        // 20 is content 140, which is row 2, and 140 - 112 = 28 lies inside the 50 px row.
        float content = p.y - Top + list.Position;
        int index = Mathf.FloorToInt(content / RowH);
        if (index < 0 || index >= factions.Count || content - index * RowH > RowH - 6f) return -1;
        // The left 48 px of a row, which holds its tick box, is the whole-faction target.
        box = p.x < ListX + 48f;
        return index;
    }

    string ButtonAt(Vector2 p) {
        // Hidden buttons are skipped; among the shown ones, the first hit in dictionary order
        // wins.
        foreach (KeyValuePair<string, ButtonView> pair in buttons) {
            if (!pair.Value.Shown) continue;
            if (pair.Value.Area.Contains(p.x, p.y)) return pair.Key;
        }
        return null;
    }

    // Returns true the frame the editor asked to be closed.
    internal bool Handle(int side, ArenaLocalSeat seat, Vector2 p, ArenaLobbyMenu menu) {
        if (!Open) return false;
        // Brings the shown list up to date before the hit tests below.
        Refresh();
        // dt is capped at 50 ms, so a long frame does not throw the stick scroll far.
        float dt = Mathf.Min(0.05f, Time.unscaledDeltaTime);

        // In a list the wheel scrolls the list; over the grid it scrolls the grid,
        // so the grid can always be reached however long the faction list is.
        bool inList = page != Page.Deck && ListArea.Contains(p.x, p.y);
        // The wheel moves 130 px per notch, and a controller's look axis adds up to 900 px a
        // second. For example, LookY 1 at 60 fps adds 15 px a frame.
        float wheel = -seat.Wheel * 130f + (seat.Controller >= 0 ? seat.LookY * 900f * dt : 0f);
        // Scrolling over the side panel on the deck page is ignored.
        if (wheel != 0f && !(page == Page.Deck && p.x >= PanelX)) {
            if (inList) list.Move(wheel); else grid.Move(wheel);
        }

        // Typing goes to the number being edited, or to the search on the unit lists.
        bool wasTyping = typing != null;
        // While a number is being typed it takes every key, so the search does not also receive
        // them. On the deck page nothing else reads text.
        if (wasTyping) TypeNumber(seat);
        else if (page != Page.Deck) Type(seat);

        // stepped is the horizontal step and vertical is the row step.
        int stepped = pads[side].Step(seat.DeckX, seat.DeckY, out int vertical);
        if (stepped != 0 || vertical != 0) {
            if (shown.Count > 0) {
                int step = CellAt(p);
                // With the cursor off the grid, a step lands on the first card of the top visible
                // row. Otherwise it moves one card or one row, clamped to the list, so stepping
                // right from the last card stays put. For example, one row down from index 10 goes
                // to 18.
                if (step < 0) step = Mathf.Clamp(Mathf.FloorToInt(grid.Position / RowPitch) * Columns,
                                                 0, shown.Count - 1);
                else step = Mathf.Clamp(step + stepped + vertical * Columns, 0, shown.Count - 1);

                // Keep the card the cursor sits on inside the window.
                float rowTop = step / Columns * RowPitch;
                // rowTop is the step's row in content pixels. The target is pulled up to it, or
                // down until the row's bottom plus 10 px is in view, and never past Maximum.
                if (rowTop < grid.Target) grid.Target = rowTop;
                else if (rowTop + RowPitch > grid.Target + ViewHeight)
                    grid.Target = Mathf.Min(grid.Maximum, rowTop + RowPitch - ViewHeight + 10f);
                // The position jumps along with the target, so CardArea below uses the final
                // scroll and the pointer lands on the card.
                grid.Position = grid.Target;

                ArenaHudRect to = CardArea(step);
                menu.Warp(seat, new Vector2(to.X + to.W * 0.5f, to.Y + to.H * 0.5f));
                // p follows the warp, so the hit tests later in this call see the new card.
                p = new Vector2(to.X + to.W * 0.5f, to.Y + to.H * 0.5f);
                click();
            }
        }

        // LB / RB step through the filters on the deck and through the factions
        // on the lists.
        if (seat.FactionStep != 0) {
            click();
            if (page == Page.Deck) {
                // Adding the length before the modulo keeps a negative step in range: stepping
                // back from filter 0 gives (0 - 1 + 7) % 7 = 6.
                filter = (filter + seat.FactionStep + FilterNames.Length) % FilterNames.Length;
                grid.Reset();
            } else if (factions.Count > 0) {
                faction = (faction + seat.FactionStep + factions.Count) % factions.Count;
                grid.Reset();
            }
            // A drag still in progress must not carry over into the new set of cards.
            foreach (ArenaPaintSelection paint in paints) paint.Reset();
            dirty = true;
            Refresh();
        }

        // While the details are open they take all input: inspect, click or cancel closes them,
        // and nothing after this block runs.
        if (inspect.Open) {
            if (seat.Inspect || seat.Click || seat.CancelCard) {
                int under = seat.Inspect ? CellAt(p) : -1;
                inspect.Close();
                click();
                // Moving to another card opens that card's details too.
                if (under >= 0 && (under >= shown.Count || shown[under] != inspected)) OpenInspect(under);
            }
            return false;
        }

        // The inspect key opens the details of the card under the cursor.
        if (seat.Inspect) {
            int under = CellAt(p);
            if (under >= 0) { click(); OpenInspect(under); }
            return false;
        }

        // Without a controller, cancel over a card takes it out or puts it back;
        // otherwise it steps back.
        if (seat.CancelCard && seat.Controller < 0 && page == Page.Deck) {
            // Only when there is no controller and the deck page is showing. Over a card, cancel
            // flips its in-play state instead of stepping back.
            int index = CellAt(p);
            if (index >= 0) { click(); SetInGame(shown[index], !InGame(shown[index])); return false; }
        }
        if (seat.CancelCard) {
            Back();
            return false;
        }

        // Tab is for selections: it sweeps every selected card out of, or back
        // into, the deck in one press.
        if (page == Page.Deck && seat.Toggle && picked.Count > 0 && !(wasTyping && typing == null)) {
            // The press that just ended number entry is not reused here. If any selected card is
            // out, all selected cards are put back; only when all are in are they taken out. For
            // example, 3 selected with 1 out puts all 3 in play.
            click();
            Item[] group = deck.Where(Get).ToArray();
            bool put = !group.All(InGame);
            foreach (Item item in group) SetInGame(item, put);
        }

        int cell = CellAt(p);
        bool boxed;
        int row = RowAt(p, out boxed);
        string button = ButtonAt(p);
        // Stored per side for Draw's highlights.
        hoverCell[side] = cell;
        hoverRow[side] = row;
        hoverButton[side] = button;

        Func<int, bool> read = i => Get(shown[i]);
        Action<int, bool> write = (i, value) => Set(shown[i], value);
        // Drags run every frame, so holding the pointer across cards writes the state chosen by
        // the last Press onto each one. A row only takes part in a drag while the pointer is over
        // its box.
        paints[side].Drag(cell, seat.PointerHeld, read, write);
        rowPaints[side].Drag(boxed ? row : -1, seat.PointerHeld, FactionAll, SetFaction);

        if (!seat.Click) return false;
        // Keys are Windows virtual-key codes: Shift, left Shift, right Shift.
        bool extend = seat.Held(16) || seat.Held(160) || seat.Held(161);

        // Buttons win over cards and rows, and Press handles Commit itself.
        if (button != null) return Press(button);
        // A click anywhere else ends number entry by applying the number.
        if (typing != null) Commit();

        if (cell >= 0) {
            click();
            // On the deck, a plain click on a card (not on its box) starts a fresh selection.
            if (page == Page.Deck && !extend && !multi && !CheckArea(cell).Contains(p.x, p.y)) picked.Clear();
            // Shift is passed to the paint selection as its extend flag, and reads and writes go
            // through these delegates to the selection.
            paints[side].Press(cell, extend,
                i => Get(shown[i]), (i, value) => Set(shown[i], value));
        } else if (page == Page.Deck && GridArea.Contains(p.x, p.y) && picked.Count > 0) {
            // A click on empty grid space clears the selection.
            picked.Clear();
        } else if (row >= 0) {
            click();
            // A press on the box starts a whole-faction paint. A press on the name switches
            // faction and restarts the grid at its top.
            if (boxed) rowPaints[side].Press(row, false, FactionAll, SetFaction);
            else if (faction != row) {
                faction = row;
                grid.Reset();
                foreach (ArenaPaintSelection paint in paints) paint.Reset();
                dirty = true;
            }
        }
        return false;
    }

    // Letters, digits, space and minus build the search.
    void Type(ArenaLocalSeat seat) {
        // Key presses with Control or Alt held are ignored.
        foreach (ArenaLocalSeat.TextKey key in seat.TextKeys) {
            if (key.Control || key.Alt) continue;
            // Key 8 deletes the last character.
            if (key.Key == 8) {
                if (search.Length > 0) { search = search.Substring(0, search.Length - 1); dirty = true; grid.Reset(); }
                continue;
            }
            // Keys 65-90 become 'A'-'Z', unshifted 48-57 become digits, 32 becomes a space and 189
            // a minus; anything else is dropped.
            char c = key.Key >= 65 && key.Key <= 90 ? (char)key.Key
                   : key.Key >= 48 && key.Key <= 57 && !key.Shift ? (char)key.Key
                   : key.Key == 32 ? ' '
                   : key.Key == 189 ? '-' : '\0';
            // The search holds at most 24 characters and cannot start with a space.
            if (c == '\0' || search.Length >= 24 || (c == ' ' && search.Length == 0)) continue;
            search += c;
            dirty = true;
            // Every change restarts the grid at its top.
            grid.Reset();
        }
    }

    void TypeNumber(ArenaLocalSeat seat) {
        foreach (ArenaLocalSeat.TextKey key in seat.TextKeys) {
            // Key 13 or 9 applies the number and stops reading this frame's keys.
            if (key.Key == 13 || key.Key == 9) { Commit(); return; }
            if (key.Key == 8) {
                if (typingBuffer.Length > 0) typingBuffer = typingBuffer.Substring(0, typingBuffer.Length - 1);
                continue;
            }
            // Both digit ranges are accepted: 48-57 unshifted, and 96-105 mapped to '0'-'9' by
            // subtracting 96. Key 190 or 110 adds a point, but only if none has been typed yet.
            char c = key.Key >= 48 && key.Key <= 57 && !key.Shift
                   ? (char)key.Key
                   : key.Key >= 96 && key.Key <= 105 ? (char)('0' + key.Key - 96)
                   : (key.Key == 190 || key.Key == 110)
                     && !typingBuffer.Contains(".") ? '.' : '\0';
            // The buffer holds at most 9 characters.
            if (c != '\0' && typingBuffer.Length < 9) typingBuffer += c;
        }
    }

    // Enter, Tab and navigating away all put the typed number in.
    void Commit() {
        // typing is cleared first, so an empty or unparsable buffer simply drops the entry. The
        // value goes to whichever card is Selected now, and Tune clamps it. Parsing uses the
        // invariant culture, so '.' is the decimal point.
        if (typing == null) return;
        ArenaTuneStat stat = typing.Value;
        typing = null;
        Item item = Selected;
        float number;
        if (item != null && float.TryParse(typingBuffer, NumberStyles.Float,
                                           CultureInfo.InvariantCulture, out number)) Tune(item, stat, number);
    }

    bool Press(string key) {
        ButtonView view = buttons[key];
        // A disabled button still clicks. Confirm is disabled only while nothing is selected, so
        // pressing it then explains what to select.
        if (!view.Enabled) { click(); if (key == "confirm") Say(page == Page.Add ? "SELECT UNITS OR A WHOLE FACTION TO ADD" : "SELECT UNITS OR A WHOLE FACTION TO REMOVE", false); return false; }
        // Typed numbers are applied before any action. A value box is the exception: it applies
        // the old entry itself before starting a new one.
        if (!key.StartsWith("val:")) Commit();
        click();
        Item sel = Selected;

        // A stat row, keyed "minus:<stat>" / "val:<stat>" / "plus:<stat>".
        int colon = key.IndexOf(':');
        ArenaTuneStat stat;
        // Stat buttons act only on a single selected custom card. The text after the colon is
        // parsed back to the stat, and keys starting 'p:' are panel actions, not stats.
        if (colon > 0 && !key.StartsWith("p:") && sel != null && sel.Custom
            && Enum.TryParse(key.Substring(colon + 1), out stat)) {
            // Choice stats flip between 0 and 1: a value below 0.5 becomes 1, and anything else
            // becomes 0.
            if (ArenaUnitTuning.Choice(stat)) { Tune(sel, stat, Value(sel, stat) < .5f ? 1f : 0f); return false; }
            if (key.StartsWith("val:")) { Commit(); typing = stat; typingBuffer = ""; return false; }
            // The step size depends on the stat and its default, and minus negates it. Tune clamps
            // the result and clears the edit if it lands back on the default.
            float step = ArenaUnitTuning.Step(stat, Default(sel, stat)) * (key.StartsWith("minus:") ? -1f : 1f);
            Tune(sel, stat, Value(sel, stat) + step);
            return false;
        }

        switch (key) {
        // On the deck page this is the only route to Done, and its result is what Handle returns.
        case "back": if (page == Page.Deck) return Done(); SwitchPage(Page.Deck); return false;
        case "discard":
            // Rebuilding the deck also drops selected ids of custom cards that are no longer in
            // it, and the unit editor closes.
            working = saved.Clone();
            editing = false;
            BuildDeck();
            Say("CHANGES DISCARDED", false);
            return false;
        case "add": SwitchPage(Page.Add); return false;
        case "remove":
            // The remove page needs at least one custom card in the deck.
            if (!deck.Any(i => i.Custom)) { Say("NO CUSTOM UNITS HAVE BEEN ADDED YET", false); return false; }
            SwitchPage(Page.Remove);
            return false;

        case "confirm":
            // The count is read before SwitchPage clears the selection.
            int count = picked.Count;
            // Adding takes the selected items from the combined entry, which holds each listed
            // unit once, so a unit picked under any faction is added once.
            bool adding = page == Page.Add;
            // The change goes to the working set; the disk and the arena only
            // see it when Done is pressed, so a browse of both lists can be undone.
            if (adding) working.Add(factions[0].Items.Where(i => picked.Contains(i.Id)).Select(i => i.Id));
            else working.Forget(picked);
            BuildDeck();   // counts and availability both follow the edits
            SwitchPage(Page.Deck);
            Say((adding ? "ADDED " : "REMOVED ") + count + (count == 1 ? " UNIT" : " UNITS")
                + "  •  PRESS DONE TO APPLY", false);
            return false;

        case "putback":
        case "takeout": {
            // Acts on the cards the current filter shows, not on the selection, looping over a
            // fixed copy of them.
            Item[] group = shown.ToArray();
            for (int i = 0; i < group.Length; i++) SetInGame(group[i], key == "putback");
            return false;
        }
        // These two show only on the list pages, where they select or clear every unit the faction
        // and search let through.
        case "all":  foreach (Item item in shown) if (!Get(item)) Set(item, true); return false;
        case "none": foreach (Item item in shown) if (Get(item)) Set(item, false); return false;

        case "multi":
            // With multi-select on, a plain click on a card keeps the other selections.
            multi = !multi;
            Say(multi ? "MULTI-SELECT ON: CLICK CARDS TO ADD OR REMOVE THEM"
                      : "MULTI-SELECT OFF", false);
            return false;

        // Flips the single selected card.
        case "p:toggle": if (sel != null) SetInGame(sel, !InGame(sel)); return false;
        case "p:takeout": {
            // Acts on the selected deck cards, whatever the filter shows.
            Item[] group = deck.Where(Get).ToArray();
            for (int i = 0; i < group.Length; i++) SetInGame(group[i], false);
            return false;
        }
        case "p:putback": {
            Item[] group = deck.Where(Get).ToArray();
            for (int i = 0; i < group.Length; i++) SetInGame(group[i], true);
            return false;
        }
        case "p:clear": picked.Clear(); return false;
        // Opens the unit editor on the single selected card. DrawPanel closes it again if the
        // selection changes.
        case "p:edit": editing = true; editingId = sel != null ? sel.Id : null; return false;
        case "p:back": editing = false; return false;

        case "p:reset":
            if (sel == null) return false;
            // Every stat except gold is cleared, and the gold edit is kept.
            foreach (ArenaTuneStat each in ArenaUnitTuning.Stats)
                if (each != ArenaTuneStat.Gold) working.Tune(sel.Id, each, null);
            sel.Changed = Time.unscaledTime;
            Say("UNIT STATS RESET", false);
            return false;
        }

        string f = key.StartsWith("filter") ? key : null;
        if (f != null) {
            // The digit after 'filter' is the index: 'filter6' gives 6.
            filter = f[6] - '0';
            // A drag in progress must not carry over to the new filter.
            foreach (ArenaPaintSelection paint in paints) paint.Reset();
            grid.Reset();
            dirty = true;
        }
        return false;
    }

    // --- Details ------------------------------------------------------

    // Deck gold is this editor's own number; catalogue cards keep their native cost.
    void OpenInspect(int index) {
        // Out-of-range indexes are ignored.
        if (index < 0 || index >= shown.Count) return;
        Item item = shown[index];
        inspected = item;
        // Deck cards show their edited gold; list cards show the default gold of a unit not yet
        // added.
        double cost = page == Page.Deck ? Gold(item) : Default(item, ArenaTuneStat.Gold);
        ArenaHudRect grid = GridArea;
        // The details open from the card's spot in the grid toward the grid's middle.
        inspect.Show(item.Card, cost, CardArea(index),
            new Vector2(grid.X + grid.W * .5f, 540f), 340f);
    }

    // --- Drawing ------------------------------------------------------

    // `smooth` is the per-frame easing factor for hover and lift.
    internal void Draw(ArenaLocalSeat[] seats) {
        // Refresh runs here too, so drawing never uses a stale shown list.
        if (!Open) return;
        Refresh();
        float now = Time.unscaledTime;
        float dt = Time.unscaledDeltaTime;
        // At 60 fps this is 1 - exp(-14/60) ≈ 0.21 of the remaining way per frame.
        float smooth = 1f - Mathf.Exp(-14f * dt);
        grid.Tick(dt);
        list.Tick(dt);

        // The screen fades from 75% to full opacity over 0.2 s after each page switch.
        screenGroup.alpha = Mathf.Clamp01((now - pageShown) / 0.2f) * 0.25f + 0.75f;

        bool deckPage = page == Page.Deck;
        int inPlay = InPlay;
        int custom = deck.Count(i => i.Custom);
        int edited = deck.Count(Tuned);
        int chosen = picked.Count;

        title.text = deckPage ? "EDIT GAME DECK"
                   : page == Page.Add ? "ADD CUSTOM UNITS" : "REMOVE CUSTOM UNITS";
        // On the list pages the count comes from the combined entry, which lists each unit once.
        subtitle.text = deckPage
            ? inPlay + " OF " + deck.Count + " CARDS IN PLAY"
              + (custom > 0 ? "   •   " + custom + " CUSTOM" : "")
              + (edited > 0 ? "   •   " + edited + " EDITED" : "")
            : chosen + " SELECTED" + "   •   " + factions[0].Items.Count
              + (page == Page.Add ? " UNITS AVAILABLE" : " CUSTOM UNITS IN THE GAME");
        // Turns to the warning colour when fewer than 16 cards are in play.
        subtitle.color = deckPage && inPlay < 16
            ? Warning : ArenaCardHud.Gold;

        // Visibility, enabled state and labels are set each frame for every page button, and the
        // loop below applies them.
        Show("back", true, true, deckPage ? (Changed ? "‹  DONE & APPLY" : "‹  DONE") : "‹  BACK");
        Show("discard", deckPage && Changed, true);
        Show("remove", deckPage, true);
        Show("add", deckPage, true);
        Show("confirm", !deckPage, chosen > 0, (page == Page.Add ? "ADD " : "REMOVE ") + chosen
                                               + (chosen == 1 ? " UNIT" : " UNITS"));
        buttons["confirm"].Base = page == Page.Add ? Green : Red;
        for (int i = 0; i < FilterNames.Length; i++) {
            Show("filter" + i, deckPage, true);
            buttons["filter" + i].Base = filter == i ? Chosen : Idle;
        }
        Show("multi", deckPage, true, multi ? "Multi-select ON" : "Multi-select");
        buttons["multi"].Base = multi ? Chosen : Idle;
        Show("putback", deckPage, true);
        Show("takeout", deckPage, true);
        Show("all", !deckPage, shown.Count > 0);
        Show("none", !deckPage, chosen > 0);
        DrawPanel(deckPage, now);

        foreach (KeyValuePair<string, ButtonView> pair in buttons) {
            ButtonView view = pair.Value;
            view.Shape.gameObject.SetActive(view.Shown);
            if (!view.Shown) continue;
            // A button is hot when either side hovers it, and only while it is enabled.
            bool hot = view.Enabled && (hoverButton[0] == pair.Key || hoverButton[1] == pair.Key);
            view.Hot = Mathf.Lerp(view.Hot, hot ? 1f : 0f, smooth);
            // At Hot 1 the colour sits 18% of the way from the base to white.
            Color color = Color.Lerp(view.Base, Color.Lerp(view.Base, Color.white, 0.18f), view.Hot);
            color.a = view.Enabled ? 1f : 0.45f;
            view.Shape.color = color;
            view.Label.color = view.Enabled ? Color.white : ArenaCardHud.Muted;
            // Hot buttons rise 2 px, and this is also where a Move to a new Area shows on screen.
            view.Shape.rectTransform.anchoredPosition = new Vector2(view.Area.X, -view.Area.Y + view.Hot * 2f);
        }

        searchBox.gameObject.SetActive(!deckPage);
        listTitle.gameObject.SetActive(!deckPage);
        listMask.gameObject.SetActive(!deckPage);
        if (!deckPage) {
            // The caret is visible for 0.55 s of each second.
            bool caret = Mathf.Repeat(now, 1f) < 0.55f;
            searchText.text = search.Length == 0 ? "TYPE TO SEARCH" : search + (caret ? "|" : "");
            searchText.color = search.Length == 0 ? ArenaCardHud.Muted : Color.white;
        }

        DrawGrid(now, smooth);

        // Side 0's hover wins over side 1's, and there is no badge while the details are open.
        int hover = inspect.Open ? -1 : (hoverCell[0] >= 0 ? hoverCell[0] : hoverCell[1]);
        // Fades in or out over 0.15 s.
        hintGroup.alpha = Mathf.MoveTowards(hintGroup.alpha,
            hover >= 0 && hover < shown.Count ? 1f : 0f, Time.unscaledDeltaTime / .15f);
        if (hover >= 0 && hover < shown.Count) {
            ArenaHudRect area = CardArea(hover);
            // The 34 px badge covers the card's bottom-right 28 px and is raised above the cells.
            ArenaCardHud.Set(hintBadge, new ArenaHudRect(area.X + area.W - 28f,
                area.Y + area.H - 28f, 34f, 34f));
            hintBadge.SetAsLastSibling();
        }
        inspect.Tick();

        if (!deckPage) DrawRows(smooth);

        // The help switches to controller wording when any joined seat has a controller.
        bool hasSeats = seats.Any(s => s.Joined && s.Controller >= 0);
        help.text = deckPage
            ? (hasSeats ? "STICK OR D-PAD TO AIM   •   A TO SELECT (HOLD A AND MOVE FOR MANY)   •   Y TAKE OUT / PUT BACK"
                          + "   •   LB / RB FILTER   •   B BACK"
                        : "CLICK A CARD TO SELECT AND EDIT IT   •   DRAG ACROSS OR SHIFT-CLICK TO SELECT MANY   •   TAB TAKES THE SELECTION OUT OR PUTS IT BACK")
            : (hasSeats ? "STICK OR D-PAD TO AIM   •   A TO SELECT (HOLD A AND MOVE FOR MANY)   •   LB / RB FACTION   •   B BACK"
                        : "CLICK UNITS TO SELECT   •   DRAG ACROSS FOR MANY   •   SHIFT-CLICK FOR A RANGE   •   TICK A FACTION TO SELECT ALL ITS UNITS   •   TYPE TO SEARCH");

        // A timed message wins. Without one, the deck page warns below 16 cards or reminds that
        // the changes wait for DONE.
        bool stamped = now < statusUntil;
        if (stamped) {
            status.text = statusMessage;
            status.color = statusBad ? Warning : ArenaCardHud.Gold;
        } else if (deckPage && inPlay < 16) {
            status.text = "KEEP AT LEAST " + 16 + " CARDS IN PLAY";
            status.color = Warning;
        } else {
            status.text = deckPage && Changed
                ? "THE ARENA RELOADS WITH YOUR CARDS WHEN YOU PRESS DONE" : "";
        }
        // The reminder branch sets no colour, so it is set to gold here.
        if (!stamped && deckPage && Changed && inPlay >= 16)
            status.color = ArenaCardHud.Gold;
        // For example, 0.2 s before it expires a message is at half opacity.
        status.alpha = stamped ? Mathf.Clamp01((statusUntil - now) / 0.4f) : 1f;
    }

    void Show(string key, bool shown, bool enabled, string label = null) {
        ButtonView view = buttons[key];
        view.Shown = shown;
        view.Enabled = enabled;
        // Labels are only rewritten when they differ.
        if (label != null && view.Label.text != label) view.Label.text = label;
    }

    // One card's worth of panel: a card, its number and the option buttons.
    void DrawPanel(bool deckPage, float now) {
        // The panel shows only on the deck page. On the lists sel is null, so every panel element
        // below hides.
        panel.gameObject.SetActive(deckPage);
        Item sel = deckPage ? Selected : null;
        // The unit editor stays open only while the same single card is selected. Selecting
        // another card, several cards or none turns it off.
        if (sel == null || sel.Id != editingId) editing = editing && sel != null && sel.Id == editingId;
        // While a card is being viewed the id follows the selection, so EDIT UNIT opens on the
        // card shown.
        if (sel != null && !editing) editingId = sel.Id;
        bool nothing = deckPage && picked.Count == 0;
        bool group = deckPage && picked.Count > 1;
        bool viewing = sel != null && !editing;
        bool editPage = sel != null && editing;
        // A number being typed is dropped once neither the card nor its editor is showing.
        if (!viewing && !editPage && typing != null) typing = null;

        panelTitle.gameObject.SetActive(nothing || group);
        panelInfo.gameObject.SetActive(nothing || group);
        if (nothing) {
            panelTitle.text = "NO CARD SELECTED";
            panelInfo.text = "CLICK A CARD TO SEE ITS GOLD COST AND EDIT THE UNIT.\n\n"
                + "DRAG ACROSS CARDS OR SHIFT-CLICK TO SELECT MANY, THEN TAKE THEM OUT OR PUT THEM BACK.";
        }
        if (group) {
            Item[] selection = deck.Where(Get).ToArray();
            // Counts the taken-out cards in the selection for the group summary.
            int out1 = selection.Count(i => !InGame(i));
            panelTitle.text = picked.Count + " CARDS SELECTED";
            panelInfo.text = (selection.Length - out1) + " IN PLAY   •   " + out1 + " TAKEN OUT";
        }

        Show("p:takeout", group, true);
        Show("p:putback", group, true);
        Show("p:clear", group, true);

        panelCardRoot.gameObject.SetActive(viewing);
        panelName.gameObject.SetActive(viewing);
        panelKind.gameObject.SetActive(viewing);
        // Spells get no EDIT UNIT button.
        bool spells = sel != null && sel.Kind.HasFlag(ArenaCardFactions.Spells);
        Show("p:toggle", viewing, true, sel != null && InGame(sel) ? "IN PLAY  •  TAKE OUT" : "TAKEN OUT  •  PUT BACK");
        if (sel != null) buttons["p:toggle"].Base = InGame(sel) ? Green : Red;
        // The 'EDITED' label ignores gold, so a card with only a gold change shows plain EDIT
        // UNIT.
        bool tuned = sel != null && working.Units.TryGetValue(sel.Id, out Dictionary<ArenaTuneStat, float> edits)
                     && edits.Keys.Any(s => s != ArenaTuneStat.Gold);
        // viewing guarantees that sel is set before sel.Custom is read.
        Show("p:edit", viewing && !spells && sel.Custom, true, tuned ? "EDIT UNIT  •  EDITED" : "EDIT UNIT");
        if (viewing) {
            // Rebind only when the card changes.
            if (panelCard.Card != sel.Card) panelCard.Bind(sel.Card);
            // The cost is set every frame so gold edits show at once.
            panelCard.SetCost(Gold(sel));
            panelName.text = sel.Name;
            panelKind.text = (sel.Kind.HasFlag(ArenaCardFactions.Spells) ? "SPELL"
                            : sel.Kind.HasFlag(ArenaCardFactions.Buildings) ? "BUILDING" : "TROOP")
                           + (sel.Custom ? "  •  CUSTOM" : "");
        }

        // Editing a unit is its own page over the same panel.
        Show("p:back", editPage, true);
        Show("p:reset", editPage, true);
        editTitle.gameObject.SetActive(editPage);
        editName.gameObject.SetActive(editPage);
        editNote.gameObject.SetActive(editPage);
        if (editPage) editName.text = sel.Name;
        panelNote.gameObject.SetActive(viewing);
        if (viewing) panelNote.text = sel.Custom ? ArenaOnly
            : "BUILT-IN CARD: IT CAN BE TAKEN OUT OR PUT BACK. GOLD AND UNIT EDITS ARE FOR ADDED CUSTOM UNITS.";

        // On the card page the rows start lower, below the card and its toggle, and are spaced
        // wider.
        float y = editPage ? 150f : 270f;
        foreach (ArenaTuneStat stat in ArenaUnitTuning.Stats) {
            StatRow row = statRows[stat];
            // Only custom cards get rows. Gold shows on the card page, and every other stat the
            // kind allows shows on the edit page.
            bool shown = sel != null && sel.Custom && (stat == ArenaTuneStat.Gold ? viewing : editPage && ArenaUnitTuning.Allowed(sel.Kind, stat));
            row.Label.gameObject.SetActive(shown);
            row.Default.gameObject.SetActive(shown);
            bool choice = ArenaUnitTuning.Choice(stat);
            // Choice stats have no minus or plus button; their value box widens to 196 and starts
            // at 236 in their place.
            Show("minus:" + stat, shown && !choice, true);
            Show("val:" + stat, shown, true);
            Show("plus:" + stat, shown && !choice, true);
            if (!shown) continue;

            row.Y = y;
            ArenaCardHud.Set(row.Label.rectTransform, new ArenaHudRect(CheckSize, y, 200f, 26f));
            ArenaCardHud.Set(row.Default.rectTransform, new ArenaHudRect(CheckSize, y + 26f, 200f, 20f));
            Move("minus:" + stat, 236f, y);
            Move("plus:" + stat, 388f, y);
            ButtonView valueView = buttons["val:" + stat];
            valueView.Area = Panel(choice ? 236f : 286f, y, choice ? 196f : 96f, 44f);
            valueView.Shape.rectTransform.sizeDelta = new Vector2(valueView.Area.W, 44f);
            valueView.Label.rectTransform.sizeDelta = new Vector2(valueView.Area.W - 14f, 44f);

            float value = Value(sel, stat);
            float fallback = Default(sel, stat);
            // A stat with a stored edit gets a gold label and a gold-brown value box.
            bool tunedStat = working.TryGet(sel.Id, stat, out _);
            row.Default.text = "DEFAULT " + ArenaUnitTuning.Format(stat, ArenaUnitTuning.Clamp(stat, fallback));
            row.Label.color = tunedStat ? ArenaCardHud.Gold : Color.white;
            bool typed = typing == stat;
            ButtonView v = buttons["val:" + stat];
            // While it is being typed into, the box shows the buffer and a blinking caret instead
            // of the value.
            v.Label.text = typed ? typingBuffer + (Mathf.Repeat(now, 1f) < 0.55f ? "|" : "")
                                 : ArenaUnitTuning.Format(stat, value);
            v.Base = typed ? Hover : tunedStat ? new Color(0.2f, 0.16f, 0.07f) : Well;
            y += editPage ? 54f : 64f;
        }
        // Reset goes 8 px below the last row, but never above ViewHeight - 130. Five rows from 150
        // end at 420, so with a 776 view it lands at 646.
        if (editPage) Move("p:reset", CheckSize, Mathf.Max(y + 8f, ViewHeight - 130f));
    }

    // Pooled to the visible rows, so a long page only draws what fits.
    void DrawGrid(float now, float smooth) {
        int columns = Columns;
        // Cell i shows shown[first + i], where first is the first card of the top visible row.
        // Scrolled 500 px, first is 2 * 8 = 16.
        int first = Mathf.FloorToInt(grid.Position / RowPitch) * columns;
        ArenaHudRect gridArea = GridArea;
        bool deckPage = page == Page.Deck;

        for (int i = 0; i < cells.Count; i++) {
            Cell cell = cells[i];
            int index = first + i;
            // Only one row beyond what the view holds is used, so spare cells pooled for a taller
            // layout stay hidden.
            bool filled = index < shown.Count && i < columns * (Mathf.CeilToInt(ViewHeight / RowPitch) + 1);
            if (cell.Root.gameObject.activeSelf != filled) cell.Root.gameObject.SetActive(filled);
            if (!filled) continue;

            Item item = shown[index];
            // Rebinding is the costly step, so it happens only when the item under the cell
            // changes.
            if (cell.Item != item) {
                cell.Item = item;
                cell.View.Bind(item.Card);
                cell.ShownCost = double.NaN;
                cell.Lift = 0f;
            }
            // List pages show the default gold of a unit not yet added.
            double cost = deckPage ? Gold(item) : Default(item, ArenaTuneStat.Gold);
            if (cell.ShownCost != cost) { cell.ShownCost = cost; cell.View.SetCost(cost); }

            bool hot = hoverCell[0] == index || hoverCell[1] == index;
            bool sel = Get(item);
            bool lifted = hot || (deckPage && sel);
            cell.Lift = Mathf.Lerp(cell.Lift, lifted ? 1f : 0f, smooth);

            ArenaHudRect card = CardArea(index);
            // Each card slides up a few ms after the one before it, on a curve — the
            // grid still arrives together, but no longer as one hard cut.
            float appear = Mathf.Clamp01((now - pageShown - i * 0.018f) / 0.28f);
            // A quadratic ease-out. Cell 10 starts 0.18 s after the page appears and finishes 0.28
            // s later.
            float eased = 1f - (1f - appear) * (1f - appear);
            // Positions are local to the grid mask, with y negated. Lifted cards rise 6 px, and
            // entering cards start 18 px low.
            cell.Root.anchoredPosition = new Vector2(card.X - gridArea.X,
                -(card.Y - gridArea.Y) + cell.Lift * 6f - (1f - eased) * 18f);
            // A card pops once when its state changes.
            float pop = Mathf.Exp(-(now - item.Changed) * 9f) * 0.07f;
            // A state change makes the card pop 7% larger, decaying to about 1% after 0.22 s; a
            // fully lifted card is 3.5% larger.
            cell.Root.localScale = Vector3.one * (1f + 0.035f * cell.Lift + pop);

            float opacity; Color edge; string label; Color pillColor;
            // On the deck, taken-out cards dim to 32% with a red ring. On the add page unselected
            // cards sit at 88% and selected ones show ADD. On the remove page selected cards dim
            // to 60% and show REMOVE. Unselected list cards have no pill.
            if (deckPage) {
                bool inGame = InGame(item);
                opacity = inGame ? 1f : 0.32f;
                edge = sel ? ArenaCardHud.Gold : inGame ? new Color(0f, 0f, 0f, 0f) : new Color(Red.r, Red.g, Red.b, .75f);
                label = inGame ? "IN" : "OUT";
                pillColor = inGame ? Green : Red;
            } else if (page == Page.Add) {
                opacity = sel ? 1f : .88f;
                edge = sel ? ArenaCardHud.Gold : new Color(0f, 0f, 0f, 0f);
                label = sel ? "ADD" : null;
                pillColor = ArenaCardHud.Gold;
            } else {
                opacity = sel ? .6f : 1f;
                edge = sel ? Red : new Color(0f, 0f, 0f, 0f);
                label = sel ? "REMOVE" : null;
                pillColor = Red;
            }
            // Hover shows the focus ring only on a card that is not selected.
            if (hot && !sel) edge = Focus;
            cell.CheckFill.gameObject.SetActive(sel);
            // Opacity also fades in with the entry animation.
            cell.Tint.alpha = opacity * eased;
            cell.Edge.color = edge;
            cell.Pill.gameObject.SetActive(label != null);
            if (label != null) {
                cell.Pill.color = pillColor;
                cell.PillText.text = label;
                // Gold pills get dark text; all others get white.
                cell.PillText.color = pillColor == ArenaCardHud.Gold ? ArenaCardHud.Navy : Color.white;
                // Longer words get a wider pill.
                float width = label.Length > 3 ? 78f : 52f;
                // 'REMOVE' gets 78 px; 'IN', 'OUT' and 'ADD' get 52.
                cell.Pill.rectTransform.sizeDelta = new Vector2(width, CheckSize);
                cell.PillText.rectTransform.sizeDelta = new Vector2(width, CheckSize);
            }

            // Tags show only on the deck page: EDITED for a tuned custom card, CUSTOM otherwise.
            bool edited = deckPage && Tuned(item);
            bool badged = deckPage && (item.Custom || edited);
            cell.Tag.gameObject.SetActive(badged);
            if (badged) {
                string tag = edited ? "EDITED" : "CUSTOM";
                float w = 66f;
                // Size and position are written only when the text changes. x = 134 - 66 - 24 - 10
                // = 34, which puts the tag left of the check box.
                if (cell.TagText.text != tag) {
                    cell.TagText.text = tag;
                    cell.Tag.rectTransform.sizeDelta = new Vector2(w, CheckSize);
                    cell.TagText.rectTransform.sizeDelta = new Vector2(w, CheckSize);
                    cell.Tag.rectTransform.anchoredPosition = new Vector2(CardW - w - CheckSize - 10f, -6f);
                }
            }
        }

        ArenaHudRect area = GridArea;
        bool scrolls = grid.Maximum > 0f;
        gridTrack.gameObject.SetActive(scrolls);
        gridThumb.gameObject.SetActive(scrolls);
        if (scrolls) {
            // The thumb shrinks with the share of content in view: 776 of view and 776 of overflow
            // give 388. Its top travels the rest of the track as Position goes from 0 to Maximum.
            float thumb = ViewHeight * Mathf.Min(1f, ViewHeight / (ViewHeight + grid.Maximum));
            ArenaCardHud.Set(gridThumb, new ArenaHudRect(area.X + area.W + 10f, Top + (ViewHeight - thumb) * (grid.Position / grid.Maximum), 10f, thumb));
        }
        empty.gameObject.SetActive(shown.Count == 0);
        // The message says why the page is empty: the filter matches nothing, the search matches
        // nothing, or there is nothing left to add or remove.
        empty.text = page == Page.Deck ? "NO CARDS HERE"
                   : search.Length > 0 ? "NO UNITS MATCH \"" + search + "\""
                   : page == Page.Add ? "EVERY UNIT IS ALREADY IN THE GAME"
                                      : "NO CUSTOM UNITS HAVE BEEN ADDED YET";
    }

    // The faction list. A row's box fills as its units are selected.
    void DrawRows(float smooth) {
        // Pooled like the grid: each row is placed at its content y minus the scroll.
        int first = Mathf.FloorToInt(list.Position / RowH);

        for (int i = 0; i < rows.Count; i++) {
            Row row = rows[i];
            int index = first + i;
            bool filled = index < factions.Count;
            if (row.Root.gameObject.activeSelf != filled) row.Root.gameObject.SetActive(filled);
            if (!filled) continue;

            Faction f = factions[index];
            row.Root.anchoredPosition = new Vector2(0f, -(index * RowH - list.Position));

            bool hot = hoverRow[0] == index || hoverRow[1] == index;
            row.Lift = Mathf.Lerp(row.Lift, hot ? 1f : 0f, smooth);
            // The active faction is coloured Chosen, and hover lightens any row by up to 12%.
            Color body = index == faction ? Chosen : new Color(0.075f, 0.11f, 0.17f);
            row.Body.color = Color.Lerp(body, Color.Lerp(body, Color.white, 0.12f), row.Lift);

            if (row.Name.text != f.Name) row.Name.text = f.Name;
            int inFaction = f.Items.Count;
            int taken = f.Items.Count(Get);
            // Shows '3 / 12' while some units are selected, and the total otherwise.
            row.Count.text = taken > 0 ? taken + " / " + inFaction : inFaction.ToString();
            row.Fill.gameObject.SetActive(taken > 0);
            RectTransform fill = row.Fill.rectTransform;
            // Every unit selected gives a full square tick and some selected give a short bar.
            // With none selected the tick is hidden, which includes an empty faction.
            if (taken == inFaction) { fill.sizeDelta = new Vector2(18f, 18f); fill.anchoredPosition = new Vector2(18f, -16f); }
            else { fill.sizeDelta = new Vector2(16f, 5f); fill.anchoredPosition = new Vector2(19f, -22.5f); }
            // Gold on the add page and red on the remove page. The box outline takes the same
            // colour once anything is selected.
            row.Fill.color = page == Page.Add ? ArenaCardHud.Gold : Red;
            row.Box.color = taken > 0 ? row.Fill.color : new Color(1f, 1f, 1f, 0.55f);
        }
    }

    public void Dispose() {
        // Everything the editor built lives under screen, so destroying it removes the editor's
        // whole UI.
        if (screen) UnityEngine.Object.Destroy(screen.gameObject);
    }
}
