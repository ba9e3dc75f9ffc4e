/*
 * Builds and drives a screen-space overlay for picking a game mode while two local seats join,
 * with the deck editor and the guide on the same scaled stage. Each frame the caller runs Handle
 * once per side and also runs Draw. Handle hit-tests that side's pointer in stage coordinates,
 * records hover for the side, and returns a mode index 0 to 2, an action code 3 to 6, or -1. Draw
 * shows or hides the canvas, fades it in and animates hover from both sides' records. Draw also
 * writes the bot, waiting and pending-bot flags that the next Handle call reads. Both call Layout
 * so the stage scale follows the window size.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Full-screen mode picker shown while both players wait in the lobby.</summary>
internal sealed class ArenaLobbyMenu : IDisposable {
    /// <summary>
    /// Stage rectangles are in 1920-wide design units, with y measured down from the top. The bot
    /// and level rectangles are shifted by Middle when hit-tested. EditButton, MenuButton and
    /// GuideButton stay pinned to the top edge.
    /// </summary>
    internal static readonly ArenaHudRect BotButton = new(980, 884, 360, 52);
    internal static readonly ArenaHudRect LevelButton = new(1352, 884, 188, 52);
    internal static readonly ArenaHudRect EditButton = new(1500, 36, 340, 62);
    internal static readonly ArenaHudRect MenuButton = new(850, 20, 220, 52);
    internal const float Width = 1920;
    /// <summary>
    /// Action codes start at 3, so Handle can return them on the same channel as mode indices 0 to
    /// 2 without overlap.
    /// </summary>
    internal const int ApplyCards = 3;
    internal const int LeaveArena = 4;
    internal const int ToggleBot = 5;
    internal const int BotLevel = 6;
    internal static readonly ArenaHudRect GuideButton = new(80, 36, 62, 62);
    /// <summary>
    /// Titles, Notes and Details are indexed by mode, so their order must match the 0 Normals, 1
    /// Draft, 2 RNG values that Handle returns.
    /// </summary>
    private static readonly string[] Titles = { "NORMALS", "DRAFT", "RNG DRAFT" };
    private static readonly string[] Notes = { "Build your own deck", "Take turns picking from every card", "Pick from random offers" };
    private static readonly string[] Details = { "YOUR SAVED DECK  •  BOTH READY UP", "1 PICK, THEN 2 A TURN  •  20 S EACH", "KEEP ONE, GIVE ONE  •  20 S EACH" };
    private static readonly Color Hover = new(.17f, .25f, .37f);
    private static readonly Color Green = new(.51f, .77f, .59f);
    private readonly GameObject root;
    private readonly RectTransform design;
    private readonly RectTransform modeScreen;
    private readonly CanvasGroup group;
    private readonly CanvasGroup modeGroup;
    private readonly Image shade;
    private readonly ArenaHudShape editShape;
    private readonly ArenaHudShape editAccent;
    private readonly TextMeshProUGUI cardCount;
    private readonly TextMeshProUGUI footer;
    private readonly ArenaRosterEditor editor;
    /// <summary>
    /// Callback invoked on every accepted press and on every lane change.
    /// </summary>
    private readonly Action click;
    private readonly RectTransform[] modes = new RectTransform[3];
    private readonly ArenaHudShape[] modeBodies = new ArenaHudShape[3];
    private readonly ArenaHudShape[] modeAccents = new ArenaHudShape[3];
    private readonly RectTransform[] chips = new RectTransform[2];
    private readonly ArenaHudShape[] chipHelp = new ArenaHudShape[2];
    private readonly TextMeshProUGUI[] chipHelpLabel = new TextMeshProUGUI[2];
    /// <summary>
    /// One entry per seat, true while that seat has not joined. Draw writes it and Handle reads it
    /// to decide whether the chip help point can be hit.
    /// </summary>
    private readonly bool[] waiting = new bool[2];
    /// <summary>
    /// One entry per chip, true if either side's pointer is on its help point. Draw eases
    /// chipHelpLift toward this value.
    /// </summary>
    private readonly bool[] chipHelpHovered = new bool[2];
    private readonly float[] chipHelpLift = new float[2];
    private readonly TextMeshProUGUI[] chipStatus = new TextMeshProUGUI[2];
    private readonly ArenaHudShape[] chipDots = new ArenaHudShape[2];
    private readonly ArenaPadRepeat[] pads = { new(), new() };
    /// <summary>
    /// One entry per mode lane, a 0 to 1 hover amount eased in Draw. It is reset to 0 each time the
    /// menu is shown.
    /// </summary>
    private readonly float[] lift = new float[3];
    /// <summary>
    /// The lane under each side's pointer, or -1 for none. Draw lifts a lane if either side hovers
    /// it.
    /// </summary>
    private readonly int[] hovered = { -1, -1 };
    private readonly bool[] editHovered = new bool[2];
    /// <summary>
    /// shown is the unscaled time the menu last became visible. It drives the fade and the
    /// staggered reveal.
    /// </summary>
    private float shown, editLift;
    private bool visible;
    /// <summary>
    /// scale maps stage units to pixels. height is the stage height in stage units, and it is at
    /// least 1080 because scale never exceeds Screen.height / 1080.
    /// </summary>
    private float scale = 1, height = 1080;
    /// <summary>
    /// Starts at -1 so the first Layout call always runs, since no screen size can match it.
    /// </summary>
    private int layoutWidth = -1, layoutHeight = -1;
    private readonly ArenaHudShape menuShape;
    private float menuLift;
    private readonly bool[] menuHovered = new bool[2];
    // Locked after a mode is picked.
    private readonly RectTransform pendingPanel;
    private readonly TextMeshProUGUI pendingMode, pendingTitle, pendingBody;
    private readonly ArenaHudShape cancelShape;
    private readonly ArenaHudShape pendingGuideShape;
    private readonly ArenaHudShape pendingBotShape, pendingLevelShape;
    private readonly TextMeshProUGUI pendingLevelLabel;
    /// <summary>
    /// The mode index waiting for the second player, or -1 when none. Handle clears it on cancel,
    /// and the caller sets it through SetPending.
    /// </summary>
    private int pending = -1;
    /// <summary>
    /// Draw sets this while the pairing panel's bot buttons are showing, so Handle only hit-tests
    /// them while they are visible.
    /// </summary>
    private bool pendingBlue;
    private readonly bool[] cancelHovered = new bool[2];
    private readonly bool[] pendingGuideHovered = new bool[2];
    private readonly bool[] pendingBotHovered = new bool[2];
    private readonly bool[] pendingLevelHovered = new bool[2];
    private readonly TextMeshProUGUI[] modeDetails = new TextMeshProUGUI[3];
    private readonly ArenaGuide guide;
    private readonly ArenaHudShape guideShape;
    private readonly ArenaHudShape botShape, levelShape;
    private readonly TextMeshProUGUI botLabel, levelLabel;
    private readonly bool[] botHovered = new bool[2];
    private readonly bool[] levelHovered = new bool[2];
    private readonly bool[] guideHovered = new bool[2];
    private bool botAvailable, botOn;
    private float guideLift;
    /// <summary>
    /// Each moving child's original distance from the top, captured on the first Layout. Later
    /// resizes add the margin to this base instead of stacking it.
    /// </summary>
    private readonly Dictionary<RectTransform, float> layoutBase = new();
    /// <summary>
    /// Each lane sits 448 units right of the one before. Lane 0 spans x 312 to 712 and lane 2 spans
    /// 1208 to 1608, so the row is centered on 960.
    /// </summary>
    internal static ArenaHudRect ModeArea(int i) => new(312 + i * 448, 392, 400, 300);
    /// <summary>
    /// The chip's x plus its inner 494 offset, and the chip's y of 780 plus its inner 20, shifted
    /// down by the vertical margin.
    /// </summary>
    private ArenaHudRect ChipHelp(int side) => new((side == 0 ? 380 : 980) + 494, 800 + Middle, 52, 52);
    /// <summary>
    /// True while the editor or the guide is open, the two states in which Handle routes input to
    /// them instead of the lobby.
    /// </summary>
    internal bool Editing => editor.Open || guide.Open;
    internal int PendingMode => pending;
    internal void SetPending(int mode) => pending = mode;
    /// <summary>
    /// Pairing buttons in stage space, found by adding the panel origin (510, 350) to each button's
    /// inner position. For example, cancel is at 60 + 510 = 570 and 270 + 350 = 620. These must
    /// change whenever the panel or its buttons move.
    /// </summary>
    private ArenaHudRect CancelArea => new(570, 620 + Middle, 170, 56);

    private ArenaHudRect PendingGuideArea => new(1110, 620 + Middle, 240, 56);
    private ArenaHudRect PendingBotArea => new(755, 620 + Middle, 200, 56);
    private ArenaHudRect PendingLevelArea => new(965, 620 + Middle, 130, 56);
    internal ArenaLobbyMenu(MelneRenRoster roster, ArenaCardAssets assets, Action click) {
        this.click = click;
        root = new GameObject("MelneRen lobby", typeof(RectTransform));
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 24900;
        var screen = ArenaCardHud.Rect("Lobby screen", root.transform, new(0, 0, 1, 1));
        screen.anchorMin = Vector2.zero; screen.anchorMax = Vector2.one;
        screen.offsetMin = screen.offsetMax = Vector2.zero;
        group = screen.gameObject.AddComponent<CanvasGroup>();
        // Starts invisible and non-blocking, because input arrives through Handle rather than UI
        // raycasts. Draw raises the alpha over .35 s.
        group.blocksRaycasts = false; group.interactable = false; group.alpha = 0;
        shade = ArenaCardHud.Rect("Lobby shade", screen, new(0, 0, 1, 1)).gameObject
            .AddComponent<Image>();
        shade.rectTransform.anchorMin = Vector2.zero; shade.rectTransform.anchorMax = Vector2.one;
        shade.rectTransform.offsetMin = shade.rectTransform.offsetMax = Vector2.zero;
        shade.color = new(.035f, .055f, .09f, .82f); shade.raycastTarget = false;
        // Keep the original 1920×1080 art as one uniformly scaled stage.
        design = ArenaCardHud.Rect("Lobby layout", screen, new(0, 0, Width, 1080));
        modeScreen = ArenaCardHud.Rect("Game mode choice", design, new(0, 0, Width, 1080));
        modeGroup = modeScreen.gameObject.AddComponent<CanvasGroup>();
        modeGroup.blocksRaycasts = false;
        ArenaCardHud.Text("Lobby brand", modeScreen, new(166, 48, 600, 34), "MELNEREN", 26,
            TextAlignmentOptions.Left, ArenaCardHud.Gold).characterSpacing = 12;
        guideShape = ArenaCardHud.Panel("Guide button", modeScreen, GuideButton,
            ArenaCardHud.PanelColor, 31);
        ArenaCardHud.Text("Guide mark", guideShape.transform, new(0, 0, GuideButton.W, GuideButton.H),
            "?", 34, TextAlignmentOptions.Center, ArenaCardHud.Gold);
        ArenaCardHud.Panel("Edit shadow", modeScreen, new(EditButton.X + 2, EditButton.Y + 5,
            EditButton.W, EditButton.H), new Color(0, 0, 0, .35f), 10);
        editShape = ArenaCardHud.Panel("Edit game deck", modeScreen, EditButton,
            ArenaCardHud.PanelColor, 10);
        editAccent = ArenaCardHud.Panel("Edit accent", editShape.transform, new(0, EditButton.H - 4,
            EditButton.W, 4), ArenaCardHud.Gold, 2);
        ArenaCardHud.Text("Edit label", editShape.transform, new(14, 0, EditButton.W - 28,
            EditButton.H), "EDIT GAME DECK", 21, TextAlignmentOptions.Center);
        menuShape = ArenaCardHud.Button(modeScreen, MenuButton, "‹  MAIN MENU", out _);
        menuShape.name = "Main menu button"; menuShape.color = ArenaCardHud.PanelColor; menuShape.Radius = 10;
        cardCount = ArenaCardHud.Text("Cards in play", modeScreen,
            new(EditButton.X, EditButton.Y + EditButton.H + 10, EditButton.W, 22), "",
            15, TextAlignmentOptions.Center, ArenaCardHud.Muted);
        ArenaCardHud.Text("Mode title", modeScreen, new(0, 232, Width, 66),
            "CHOOSE A GAME MODE", 56, TextAlignmentOptions.Center);
        ArenaCardHud.Text("Mode subtitle", modeScreen, new(0, 304, Width, 28),
            "ANYONE CAN CHOOSE  •  SPLIT SCREEN STARTS WHEN A MODE IS PICKED",
            18, TextAlignmentOptions.Center, ArenaCardHud.Muted);
        // Each lane is a container holding its own shadow, body and text, so Draw can move and
        // scale the whole card by setting the container alone.
        for (int i = 0; i < 3; i++) {
            var area = ModeArea(i);
            modes[i] = ArenaCardHud.Rect("Mode " + Titles[i], modeScreen, area);
            ArenaCardHud.Panel("Mode shadow", modes[i], new(4, 10, area.W, area.H),
                new Color(0, 0, 0, .38f), 18);
            modeBodies[i] = ArenaCardHud.Panel("Mode card", modes[i], new(0, 0, area.W, area.H),
                ArenaCardHud.PanelColor, 18);
            modeAccents[i] = ArenaCardHud.Panel("Mode accent", modes[i], new(40, 44, area.W - 80, 5),
                ArenaCardHud.Gold, 3);
            ArenaCardHud.Text("Mode name", modes[i], new(20, 84, area.W - 40, 56), Titles[i],
                44, TextAlignmentOptions.Center, ArenaCardHud.Gold);
            ArenaCardHud.Text("Mode note", modes[i], new(20, 152, area.W - 40, 30), Notes[i],
                22, TextAlignmentOptions.Center, ArenaCardHud.Paper);
            ArenaCardHud.Panel("Mode rule", modes[i], new(60, 212, area.W - 120, 2),
                new Color(1, 1, 1, .08f), 1);
            modeDetails[i] = ArenaCardHud.Text("Mode detail", modes[i], new(20, 232, area.W - 40, 24),
                Details[i], 15, TextAlignmentOptions.Center, ArenaCardHud.Muted);
        }
        // Seat 0 is red and seat 1 is blue throughout. The same index selects the waiting, status
        // and help entries elsewhere.
        for (int seat = 0; seat < 2; seat++) {
            chips[seat] = ArenaCardHud.Rect(seat == 0 ? "Red player" : "Blue player", modeScreen,
                new(seat == 0 ? 380 : 980, 780, 560, 92));
            ArenaCardHud.Panel("Chip body", chips[seat], new(0, 0, 560, 92),
                new Color(.075f, .11f, .17f, .96f), 14);
            ArenaCardHud.Panel("Chip team", chips[seat], new(0, 0, 8, 92),
                seat == 0 ? new Color(1, .42f, .43f) : new Color(.4f, .7f, 1), 4);
            chipDots[seat] = ArenaCardHud.Panel("Chip state", chips[seat], new(30, 38, 16, 16),
                ArenaCardHud.Muted, 8);
            ArenaCardHud.Text("Chip name", chips[seat], new(62, 14, 470, 30),
                seat == 0 ? "RED PLAYER" : "BLUE PLAYER", 22, TextAlignmentOptions.Left,
                seat == 0 ? new Color(1, .42f, .43f) : new Color(.4f, .7f, 1));
            chipStatus[seat] = ArenaCardHud.Text("Chip status", chips[seat], new(62, 48, 420, 26),
                "", 16, TextAlignmentOptions.Left, ArenaCardHud.Muted);
            chipHelpLabel[seat] = ArenaCardHud.Text("Chip online", chips[seat],
                new(250, 16, 232, 24), "PLAYING ONLINE?", 14, TextAlignmentOptions.Right,
                ArenaCardHud.Gold);
            chipHelp[seat] = ArenaCardHud.Panel("Chip guide", chips[seat], new(494, 20, 52, 52),
                ArenaCardHud.PanelColor, 26);
            ArenaCardHud.Text("Chip guide mark", chipHelp[seat].transform, new(0, 0, 52, 52),
                "?", 28, TextAlignmentOptions.Center, ArenaCardHud.Gold);
        }
        botShape = ArenaCardHud.Button(modeScreen, BotButton, "", out botLabel);
        botShape.name = "Play vs bot";
        botShape.color = ArenaCardHud.PanelColor; botShape.Radius = 10;
        levelShape = ArenaCardHud.Button(modeScreen, LevelButton, "", out levelLabel);
        levelShape.name = "Bot difficulty";
        levelShape.color = ArenaCardHud.PanelColor; levelShape.Radius = 10;
        footer = ArenaCardHud.Text("Lobby controls", modeScreen, new(0, 1000, Width, 24),
            "", 16, TextAlignmentOptions.Center, ArenaCardHud.Muted);
        // The pairing panel stays inactive until Draw sees a pending mode. Its button rectangles
        // are mirrored by CancelArea and the other pending areas for hit-testing.
        pendingPanel = ArenaCardHud.Rect("Finish pairing", modeScreen,
            new(510, 350, 900, 360));
        ArenaCardHud.Panel("Pairing shadow", pendingPanel, new(4, 10, 900, 360),
            new Color(0, 0, 0, .45f), 20);
        ArenaCardHud.Panel("Pairing body", pendingPanel, new(0, 0, 900, 360),
            new Color(.075f, .11f, .17f, .99f), 20);
        ArenaCardHud.Panel("Pairing accent", pendingPanel, new(60, 34, 120, 5),
            ArenaCardHud.Gold, 3);
        pendingMode = ArenaCardHud.Text("Pairing mode", pendingPanel, new(60, 52, 780, 26),
            "", 18, TextAlignmentOptions.Left, ArenaCardHud.Gold);
        pendingTitle = ArenaCardHud.Text("Pairing title", pendingPanel, new(60, 84, 780, 52),
            "", 40, TextAlignmentOptions.Left);
        pendingBody = ArenaCardHud.Text("Pairing how", pendingPanel, new(60, 146, 780, 90),
            "", 22, TextAlignmentOptions.TopLeft, ArenaCardHud.Paper);
        pendingBody.enableWordWrapping = true;
        cancelShape = ArenaCardHud.Button(pendingPanel, new(60, 270, 170, 56), "CANCEL", out _);
        cancelShape.color = ArenaCardHud.PanelColor; cancelShape.Radius = 10;
        pendingGuideShape = ArenaCardHud.Button(pendingPanel, new(600, 270, 240, 56),
            "PLAYING ONLINE?  ?", out _);
        pendingGuideShape.color = ArenaCardHud.PanelColor; pendingGuideShape.Radius = 10;
        pendingBotShape = ArenaCardHud.Button(pendingPanel, new(245, 270, 200, 56),
            "PLAY VS BOT", out var pendingBotLabel);
        pendingBotShape.name = "Pairing play vs bot";
        pendingBotShape.color = ArenaCardHud.PanelColor; pendingBotShape.Radius = 10;
        pendingBotLabel.color = ArenaCardHud.Gold; pendingBotLabel.fontSize = pendingBotLabel.fontSizeMax = 18;
        ArenaCardHud.Panel("Bot accent", pendingBotShape.transform, new(16, 50, 168, 3),
            ArenaCardHud.Gold, 2);
        pendingLevelShape = ArenaCardHud.Button(pendingPanel, new(455, 270, 130, 56), "",
            out pendingLevelLabel);
        pendingLevelShape.name = "Pairing bot difficulty";
        pendingLevelShape.color = ArenaCardHud.PanelColor; pendingLevelShape.Radius = 10;
        pendingLevelLabel.fontSize = pendingLevelLabel.fontSizeMax = 17;
        pendingPanel.gameObject.SetActive(false);
        // The editor and guide are parented to the scaled stage, so they share its scale. The
        // editor must exist before Layout, which calls editor.Layout.
        editor = new ArenaRosterEditor(design, roster, assets, click);
        guide = new ArenaGuide(design, click);
        // The root starts inactive, so nothing shows until Draw is called with show true.
        root.SetActive(false);
        Layout();
    }

    /// <summary>Scales the fixed 1920×1080 composition to the window without changing its widescreen proportions.</summary>
    private void Layout() {
        // Returns early unless the window size changed, so calling this every frame from Handle
        // and Draw does no extra work.
        if (layoutWidth == Screen.width && layoutHeight == Screen.height) return;
        layoutWidth = Screen.width;
        layoutHeight = Screen.height;
        // Scales to fit the whole 1920×1080 stage. On 2560×1080 the scale is 1 and the stage is
        // centered with a 320 px side margin. On 1920×1440 the scale is 1, height becomes 1440 and
        // the vertical offset is 180.
        scale = Mathf.Min(Screen.width / Width, Screen.height / 1080f);
        height = Screen.height / scale;
        design.localScale = Vector3.one * scale;
        design.sizeDelta = new(Width, height);
        design.anchoredPosition = new((Screen.width - Width * scale) * .5f, 0);
        // Extra height is shared above and below: the 16:9 center keeps its original
        // coordinates while edges reveal more battlefield on tall windows.
        float offset = (height - 1080) * .5f;
        ArenaCardHud.Set(modeScreen, new(0, 0, Width, height));
        // Pinned top-bar elements are skipped and keep their design position. The footer is pinned
        // 80 units above the bottom, and every other child moves down by the offset.
        foreach (RectTransform child in modeScreen) {
            if (child.name is "Lobby brand" or "Guide button" or "Main menu button"
                or "Edit shadow" or "Edit game deck" or "Cards in play") continue;
            if (!layoutBase.TryGetValue(child, out float basePosition)) {
                // anchoredPosition.y is negative for top-down placement, so the base is stored as
                // a positive distance from the top.
                basePosition = -child.anchoredPosition.y;
                layoutBase[child] = basePosition;
            }
            child.anchoredPosition = new(child.anchoredPosition.x,
                -(child.name == "Lobby controls" ? height - 80 : basePosition + offset));
        }
        editor.Layout(height);
    }
    /// <summary>
    /// The same value as Layout's offset: half the extra stage height. It is added to the y of
    /// every element that moves with the margin.
    /// </summary>
    private float Middle => (height - 1080) * .5f;

    /// <summary>
    /// Converts a screen pixel to stage coordinates by removing the horizontal margin and then
    /// dividing by scale. y is only scaled, so pixel y must be measured from the top, like stage y.
    /// With scale 1 and a 320 margin, pixel (1280, 500) becomes (960, 500).
    /// </summary>
    private Vector2 Point(Vector2 pixel) => new((pixel.x - design.anchoredPosition.x) / scale,
        pixel.y / scale);
    internal void Warp(ArenaLocalSeat seat, Vector2 point) {
        // The inverse of Point: it stores the seat cursor as 0 to 1 fractions of the screen.
        // Max(1, ...) keeps a zero-size screen from dividing by zero, and Clamp01 keeps the cursor
        // on screen.
        seat.X = Mathf.Clamp01((design.anchoredPosition.x + point.x * scale) / Mathf.Max(1, Screen.width));
        seat.Y = Mathf.Clamp01(point.y * scale / Mathf.Max(1, Screen.height));
    }

    /// <summary>
    /// The lane rectangle with the vertical margin applied. This is where Draw places the lane,
    /// leaving out Draw's reveal and lift offsets.
    /// </summary>
    private ArenaHudRect Mode(int i) {
        var area = ModeArea(i);
        area.Y += Middle;
        return area;
    }
    /// <returns>Chosen mode (0 Normals, 1 Draft, 2 RNG), one of the action codes, or -1.</returns>
    internal int Handle(int side, ArenaLocalSeat seat, Vector2 pixel) {
        // Runs Layout first so Point uses the current scale, even if Handle runs before Draw after
        // a resize.
        Layout();
        var point = Point(pixel);
        // An open guide takes all input. This side's hover is cleared so nothing behind the guide
        // stays highlighted.
        if (guide.Open) {
            hovered[side] = -1; editHovered[side] = guideHovered[side] = false;
            guide.Handle(side, seat, point); return -1;
        }
        // Either seat's back input cancels a picked mode.
        if (pending >= 0) {
            hovered[side] = -1; editHovered[side] = false;
            cancelHovered[side] = CancelArea.Contains(point.x, point.y);
            pendingGuideHovered[side] = PendingGuideArea.Contains(point.x, point.y);
            if (seat.CancelCard || seat.Click && cancelHovered[side]) {
                click(); pending = -1; return -1;
            }
            // Opening the guide does not return, so the bot checks below still run in this call.
            // From the next call on, guide.Open takes over.
            if (seat.Click && pendingGuideHovered[side]) { click(); guide.Show(); }
            // pendingBlue comes from the last Draw, so hover is only possible while the pairing
            // bot buttons are shown.
            pendingBotHovered[side] = pendingBlue && PendingBotArea.Contains(point.x, point.y);
            pendingLevelHovered[side] = pendingBlue && PendingLevelArea.Contains(point.x, point.y);
            if (seat.Click && pendingBotHovered[side]) { click(); return ToggleBot; }
            if (seat.Click && pendingLevelHovered[side]) { click(); return BotLevel; }
            return -1;
        }
        if (editor.Open) {
            hovered[side] = -1; editHovered[side] = false;
            // A true result from editor.Handle is reported as ApplyCards. Otherwise the editor
            // keeps the input and -1 is returned.
            if (!editor.Handle(side, seat, point, this)) return -1;
            return ApplyCards;
        }
        guideHovered[side] = GuideButton.Contains(point.x, point.y);
        menuHovered[side] = MenuButton.Contains(point.x, point.y);
        if (seat.Click && menuHovered[side]) { click(); return LeaveArena; }
        // The in-place help point follows the same wait state as the challenge text.
        for (int h = 0; h < 2; h++) {
            // Each chip's help point is only live while its seat is waiting. Clicking it opens the
            // guide and ends the call.
            bool targeted = waiting[h] && ChipHelp(h).Contains(point.x, point.y);
            // Side 0 overwrites the flag and side 1 ORs into it. This gives a combined hover only
            // when sides are handled in the order 0 then 1 each frame.
            if (side == 0) chipHelpHovered[h] = targeted; else chipHelpHovered[h] |= targeted;
            if (targeted && seat.Click) { click(); guide.Show(); return -1; }
        }
        if (seat.Click && guideHovered[side]) { click(); guide.Show(); return -1; }
        // The bot buttons move with the margin in Layout, so their hit rectangles are shifted the
        // same way here.
        var botArea = BotButton; botArea.Y += Middle;
        var levelArea = LevelButton; levelArea.Y += Middle;
        // botAvailable and botOn come from the last Draw, matching which of these buttons is
        // visible.
        botHovered[side] = botAvailable && botArea.Contains(point.x, point.y);
        levelHovered[side] = botOn && levelArea.Contains(point.x, point.y);
        if (seat.Click && botHovered[side]) { click(); return ToggleBot; }
        if (seat.Click && levelHovered[side]) { click(); return BotLevel; }
        int area = -1;
        for (int i = 0; i < 3; i++) if (Mode(i).Contains(point.x, point.y)) area = i;
        bool editArea = EditButton.Contains(point.x, point.y);
        // pads[side].Step turns the seat's DeckX and DeckY into a lane step (pad) and a press
        // value. A press below zero jumps the cursor to the edit button.
        int pad = pads[side].Step(seat.DeckX, seat.DeckY, out int press);
        if (press < 0) {
            Warp(seat, new(EditButton.X + EditButton.W * .5f, EditButton.Y + EditButton.H * .5f));
            click(); editArea = true; area = -1;
        } else if (pad != 0 || press > 0) {
            // Starts from the hovered lane, or lane 2 when on the edit button, or lane 1
            // otherwise. pad then steps from there, clamped to 0..2. With nothing hovered, pad -1
            // gives lane 0. From the edit button, a press above zero picks lane 2 directly.
            int current = area >= 0 ? area : (editArea ? 2 : 1);
            int next = editArea && press > 0 ? 2 : Mathf.Clamp(current + pad, 0, 2);
            var row = Mode(next);
            Warp(seat, new(row.X + row.W * .5f, row.Y + row.H * .5f));
            // The click plays only when the lane actually changes, so pushing against lane 0 or
            // lane 2 stays silent.
            if (next != area) click();
            area = next; editArea = false;
        }
        hovered[side] = area; editHovered[side] = editArea;
        // A choice needs a click, or a toggle from a seat with a controller index of 0 or more.
        // Without either, only the hover is updated.
        if (!seat.Click && !(seat.Controller >= 0 && seat.Toggle)) return -1;
        if (editArea) { click(); editor.Show(); return -1; }
        if (area >= 0) { click(); return area; }
        return -1;
    }
    /// <summary>
    /// Closes the guide if it is open; otherwise the back input goes to the editor.
    /// </summary>
    internal void Back() { if (guide.Open) { click(); guide.Close(); } else editor.Back(); }

    internal void Draw(bool show, ArenaLocalSeat[] seats, string[] hints, int cardsInPlay) {
        // On each show transition this restarts the fade clock and clears lane lift, so the cards
        // reveal unhovered. guide.ShowFirstTime is called on every show.
        if (visible != show) {
            visible = show; root.SetActive(show);
            if (show) {
                shown = Time.unscaledTime;
                for (int i = 0; i < 3; i++) { lift[i] = 0; }
                guide.ShowFirstTime();
            }
        }
        if (!show) return;
        Layout(); float deltaTime = Time.unscaledDeltaTime;
        const float duration = .35f; float t = Mathf.Clamp01((Time.unscaledTime - shown) / duration);
        // A quadratic ease-out over .35 s: at t = .5 the alpha is 1 - .25 = .75.
        group.alpha = 1 - (1 - t) * (1 - t);
        // The lobby screen is hidden while the editor is open, and the editor draws on the shared
        // stage instead.
        bool editing = editor.Open; modeScreen.gameObject.SetActive(!editing);
        bool pairingLocked = pending >= 0;
        pendingPanel.gameObject.SetActive(pairingLocked);
        for (int i = 0; i < 3; i++) modes[i].gameObject.SetActive(!pairingLocked);
        if (pairingLocked) {
            // The confirmation names the seat that still has to join.
            int readySide = seats[0].Joined ? 1 : 0;
            string who = readySide == 0 ? "RED" : "BLUE";
            // Set each frame at 350 plus the margin, the same top offset that CancelArea and the
            // other pending rectangles assume.
            pendingPanel.anchoredPosition = new Vector2(510, -(350 + Middle));
            pendingMode.text = Titles[pending] + " IS READY TO START";
            pendingTitle.text = "FINISH PAIRING THE " + who + " PLAYER";
            pendingTitle.color = readySide == 0 ? new(1, .42f, .43f) : new(.4f, .7f, 1);
            // The hint for the seat still to join is flattened to one line and followed by the
            // start rule.
            pendingBody.text = hints[readySide].Replace('\n', ' ') +
                ".  The match starts as soon as both players have joined.";
            cancelShape.color = Color.Lerp(ArenaCardHud.PanelColor, Hover,
                cancelHovered[0] || cancelHovered[1] ? 1 : 0);
            pendingGuideShape.color = Color.Lerp(ArenaCardHud.PanelColor, Hover,
                pendingGuideHovered[0] || pendingGuideHovered[1] ? 1 : 0);
            // Bot options belong to the waiting challenger seat, blue in normal play.
            pendingBlue = readySide == 1 && !seats[1].Joined;
            pendingBotShape.gameObject.SetActive(pendingBlue);
            pendingLevelShape.gameObject.SetActive(pendingBlue);
            pendingBotShape.color = Color.Lerp(ArenaCardHud.PanelColor, Hover,
                pendingBotHovered[0] || pendingBotHovered[1] ? 1 : 0);
            pendingLevelShape.color = Color.Lerp(ArenaCardHud.PanelColor, Hover,
                pendingLevelHovered[0] || pendingLevelHovered[1] ? 1 : 0);
            pendingLevelLabel.text = ArenaBot.Name(ArenaBot.Chosen) + "  ›";
        }
        // The shade becomes fully opaque while editing, covering everything behind the overlay.
        shade.color = new(.035f, .055f, .09f, editing ? 1 : .82f);
        // Tells the guide whether any joined seat has a controller index of 0 or more.
        bool setupMenu = seats[0].Joined && seats[0].Controller >= 0
            || seats[1].Joined && seats[1].Controller >= 0;
        guide.Draw(height, setupMenu);
        // While editing, the lanes, buttons and chips are not updated; the editor draws and the
        // frame ends.
        if (editing) { editor.Draw(seats); return; }
        float middle = Middle;
        for (int i = 0; i < 3; i++) {
            bool active = hovered[0] == i || hovered[1] == i;
            // Frame-rate independent easing at rate 14. At 60 fps each frame closes about 21% of
            // the gap, and at 30 fps about 37%.
            lift[i] = Mathf.Lerp(lift[i], active ? 1 : 0, 1 - Mathf.Exp(-14 * deltaTime));
            // Stagger the original reveal across all three lanes.
            float local = Mathf.Clamp01((Time.unscaledTime - shown - .07f * i) / .4f);
            float local2 = 1 - (1 - local) * (1 - local) * (1 - local);
            var area = ModeArea(i);
            // Hover raises the lane by up to 10 units and scales it up by as much as 2.5%.
            modes[i].anchoredPosition = new(area.X, -(area.Y + middle + (1 - local2) * 40 - lift[i] * 10));
            modes[i].localScale = Vector3.one * (1 + .025f * lift[i]);
            modeBodies[i].color = Color.Lerp(ArenaCardHud.PanelColor, Hover, lift[i]);
            var accent = modeAccents[i].rectTransform;
            // The accent grows from 55% to 100% of the 320-unit track as lift rises (176 units
            // unhovered) and is re-centered in the card.
            float accentW = (area.W - 80) * (.55f + .45f * lift[i]);
            accent.sizeDelta = new(accentW, 5);
            accent.anchoredPosition = new((area.W - accentW) * .5f, -44);
        }
        bool editTargeted = editHovered[0] || editHovered[1];
        editLift = Mathf.Lerp(editLift, editTargeted ? 1 : 0, 1 - Mathf.Exp(-14 * deltaTime));
        guideLift = Mathf.Lerp(guideLift, guideHovered[0] || guideHovered[1] ? 1 : 0,
            1 - Mathf.Exp(-14 * deltaTime));
        guideShape.color = Color.Lerp(ArenaCardHud.PanelColor, Hover, guideLift);
        menuLift = Mathf.Lerp(menuLift, menuHovered[0] || menuHovered[1] ? 1 : 0,
            1 - Mathf.Exp(-14 * deltaTime));
        menuShape.color = Color.Lerp(ArenaCardHud.PanelColor, Hover, menuLift);
        editShape.color = Color.Lerp(ArenaCardHud.PanelColor, Hover, editLift);
        editAccent.color = Color.Lerp(new(ArenaCardHud.Gold.r, ArenaCardHud.Gold.g,
            ArenaCardHud.Gold.b, .55f), ArenaCardHud.Gold, editLift);
        cardCount.text = cardsInPlay + " CARDS IN PLAY";
        // The bot controls act on the blue seat. The toggle is offered when blue is a bot, to
        // remove it, or when blue has not joined. Both flags feed the next Handle call.
        botOn = seats[1].Bot; botAvailable = botOn || !seats[1].Joined;
        // Both lobby bot buttons are hidden while a mode is pending, because the pairing panel
        // shows its own.
        botShape.gameObject.SetActive(botAvailable && !pairingLocked);
        levelShape.gameObject.SetActive(botOn && !pairingLocked);
        botLabel.text = botOn ? "REMOVE BOT" : "NO FRIEND?  PLAY VS BOT";
        levelLabel.text = ArenaBot.Name(ArenaBot.Chosen) + "  ›";
        botShape.color = Color.Lerp(ArenaCardHud.PanelColor, Hover,
            botHovered[0] || botHovered[1] ? 1 : 0);
        levelShape.color = Color.Lerp(ArenaCardHud.PanelColor, Hover,
            levelHovered[0] || levelHovered[1] ? 1 : 0);
        bool searching = false;
        for (int seat = 0; seat < 2; seat++) {
            bool joined = seats[seat].Joined;
            // searching is true when any joined seat has a controller, and it selects the gamepad
            // footer text.
            searching |= joined && seats[seat].Controller >= 0;
            // A bot seat shows its bot level, a joined seat shows READY, and any other seat shows
            // its join hint upper-cased on one line.
            chipStatus[seat].text = seats[seat].Bot ? "BOT  •  " + ArenaBot.Name(ArenaBot.Chosen)
                : joined ? "READY" : hints[seat].Replace('\n', ' ').ToUpperInvariant();
            // Handle's chip help hit test reads this, so a help point stops responding once its
            // seat joins.
            waiting[seat] = !joined;
            chipHelp[seat].gameObject.SetActive(!joined);
            chipHelpLabel[seat].gameObject.SetActive(!joined);
            if (!joined) {
                chipHelpLift[seat] = Mathf.Lerp(chipHelpLift[seat],
                    chipHelpHovered[seat] ? 1 : 0, 1 - Mathf.Exp(-14 * deltaTime));
                // Unhovered help points pulse up to 60% toward a dim gold with a period of about
                // 2.1 s, and hover blends the hover color on top.
                float pulse = .5f + .5f * Mathf.Sin(Time.unscaledTime * 3);
                chipHelp[seat].color = Color.Lerp(Color.Lerp(ArenaCardHud.PanelColor,
                    new(.22f, .20f, .12f), pulse * .6f), Hover, chipHelpLift[seat]);
            }
            chipStatus[seat].color = joined ? Green : ArenaCardHud.Muted;
            // Waiting dots blink, with alpha swinging between .1 and .6.
            chipDots[seat].color = joined ? Green : new(ArenaCardHud.Muted.r, ArenaCardHud.Muted.g,
                ArenaCardHud.Muted.b, .35f + .25f * Mathf.Sin(Time.unscaledTime * 4));
        }
        footer.text = searching ? "STICK OR D-PAD TO AIM   •   A TO CHOOSE   •   D-PAD UP FOR EDIT GAME DECK"
            : "CLICK A MODE TO START";
    }
    /// <summary>
    /// The editor and guide are disposed before the root. Unity's object check skips Destroy when
    /// the root is already destroyed.
    /// </summary>
    public void Dispose() {
        editor.Dispose(); guide.Dispose();
        if (root) UnityEngine.Object.Destroy(root);
    }
}
