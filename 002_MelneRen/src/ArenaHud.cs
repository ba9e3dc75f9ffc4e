/// <summary>
/// Fixed-size HUD rectangles with half-open hit tests, laid out in a 960-wide reference space;
/// ArenaHudLayout returns the rectangles for hand cards, gold panel, deck editor, collection grid,
/// filters and buttons, plus scale factors that fit that space to half the screen width.
/// </summary>
struct ArenaHudRect
{
    internal float X, Y, W, H;
    internal ArenaHudRect(float x, float y, float w, float h) { X = x; Y = y; W = w; H = h; }
    /// <summary>
    /// Right and bottom edges are excluded, so neighbouring rectangles never both contain a point
    /// on their shared edge.
    /// </summary>
    internal bool Contains(float x, float y) { return x >= X && x < X + W && y >= Y && y < Y + H; }
}

static class ArenaHudLayout
{
    internal const float Width = 960, CardWidth = 138, CardHeight = 207;
    internal const int FilterCount = 5;
    internal const int BuildingTargetingFilter = 4;
    internal const float BattleDockHeight = 338, BattleScreenFraction = 0.255f;
    internal const float GoldPanelWidth = 84, GoldPanelHeight = 286, GoldSegmentWidth = 44, GoldSegmentHeight = 16;
    internal const float GoldPanelRightMargin = 4;
    internal const float ClockWidth = 80, GoldRateWidth = 100, GoldRateGap = 10;
    /// <summary>
    /// Fits the 960-wide dock in half the screen and its 338 height in 25.5% of it, e.g. 1920×1080
    /// gives min(1, 0.815) ≈ 0.815.
    /// </summary>
    internal static float BattleScale(float screenWidth, float screenHeight)
    { return System.Math.Min(screenWidth * 0.5f / Width, screenHeight * BattleScreenFraction / BattleDockHeight); }
    /// <summary>
    /// Cards sit 146 apart from X 223, so slot 1 starts at 369; a selected card has 16 added to Y.
    /// </summary>
    internal static ArenaHudRect Hand(int slot, float height, bool selected = false)
    { return new ArenaHudRect(223 + slot * (CardWidth + 8), height - CardHeight + 2 + (selected ? 16 : 0), CardWidth, CardHeight); }
    internal static ArenaHudRect Next(float height) { return new ArenaHudRect(110, height - 125, GoldPanelWidth, 126); }
    internal static ArenaHudRect HandRow(float height)
    { var first = Hand(3, height); return new ArenaHudRect(194, first.Y, first.X + first.W - 194, height - first.Y); }

    internal static float CornerScale(float screenWidth, float screenHeight)
    { return System.Math.Min(1, System.Math.Min(screenWidth * 0.5f / Width, screenHeight / 720)); }
    internal static ArenaHudRect GoldPanel(float screenWidth, float screenHeight)
    {
        var scale = CornerScale(screenWidth, screenHeight);
        // The panel's right edge sits 4 left of screen centre; at 1280×720 it is 56 wide starting
        // at X 580.
        return new ArenaHudRect(screenWidth * 0.5f - GoldPanelRightMargin - GoldPanelWidth * scale,
            8 + 76 * scale, GoldPanelWidth * scale, GoldPanelHeight * scale);
    }
    // Gold increments, with marker zero at the bottom and ten at the top.
    internal static ArenaHudRect GoldSegment(int index) { return new ArenaHudRect(20, 250 - index * 20, GoldSegmentWidth, GoldSegmentHeight); }

    internal static ArenaHudRect DeckSlot(int slot) { return new ArenaHudRect(77 + slot * 102, 99, 88, 132); }
    internal static ArenaHudRect Collection(int index)
    { return new ArenaHudRect(61 + index % 6 * 142, 344 + index / 6 * 212, 128, 192); }
    internal static ArenaHudRect CollectionViewport(float height)
    { return new ArenaHudRect(55, 270 + 69, 854, System.Math.Max(200, height - 347 - 64)); }

    internal static string FilterLabel(int index)
    {
        switch (index)
        {
            case 0: return "All cards";
            case 1: return "Units";
            case 2: return "Buildings";
            case 3: return "Spells";
            case 4: return "Building targeting";
            default: throw new System.ArgumentOutOfRangeException("index");
        }
    }
    internal static ArenaHudRect Filter(int index)
    {
        switch (index)
        {
            case 0: return new ArenaHudRect(372, 311, 96, 25);
            case 1: return new ArenaHudRect(474, 311, 66, 25);
            case 2: return new ArenaHudRect(546, 311, 96, 25);
            case 3: return new ArenaHudRect(648, 311, 66, 25);
            case 4: return new ArenaHudRect(720, 311, 180, 25);
            default: throw new System.ArgumentOutOfRangeException("index");
        }
    }
    internal static ArenaHudRect ScrollTrack(float height)
    { var v = CollectionViewport(height); return new ArenaHudRect(914, v.Y, 14, v.H); }
    internal static ArenaHudRect Ready { get { return new ArenaHudRect(506, 257, BattleDockHeight, 42); } }
    internal static ArenaHudRect Clear { get { return new ArenaHudRect(77, 257, 136, 42); } }
}
