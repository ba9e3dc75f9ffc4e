/*
 * Builds and animates a post-match results overlay for one half of a shared canvas.
 * ArenaMatchResultLayout computes the scaled panel and button rectangles in top-left, y-down
 * pixels. The constructor builds the whole hierarchy once at the 620x330 design size and leaves it
 * inactive. Each frame, Update reads an ArenaMatchRules to decide visibility, then fades and
 * scales the panel and fills in the title, crowns and reason. It also hit-tests the pointer
 * against the same layout that places the buttons, so what is drawn and what is clicked stay
 * aligned. Hot exposes the hovered button to the caller, and Dispose destroys the hierarchy.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Post-match screen layout: framed navy/gold panel, title, centred crowns,
// final reason and a three-button row.
internal static class ArenaMatchResultLayout
{
    /// <summary>
    /// Design size of the panel in unscaled units; the constructor lays out every child in these
    /// units, and Update scales the panel to fit the screen.
    /// </summary>
    internal const float DesignW = 620f, DesignH = 330f;

    internal static float Scale(float width, float height)
    {
        // Fits the panel into 86% of the width and 60% of the height while keeping its aspect,
        // capped at 1.25x. Example: 1000x600 gives min(1.387, 1.091) = 1.091.
        return Math.Min(1.25f, Math.Min(width * 0.86f / DesignW, height * 0.6f / DesignH));
    }

    internal static ArenaHudRect Panel(float width, float height)
    {
        float scale = Scale(width, height), panelWidth = DesignW * scale, panelHeight = DesignH * scale;
        // Centred horizontally; the panel's vertical centre sits at 43% of the height, slightly
        // above the middle.
        return new ArenaHudRect((width - panelWidth) * 0.5f, height * 0.43f - panelHeight * 0.5f, panelWidth, panelHeight);
    }

    internal static ArenaHudRect Button(float width, float height, int index, float hover = 0f)
    {
        var panel = Panel(width, height);
        // k equals the panel scale, so every spacing below is a design value times k.
        float k = panel.H / DesignH, padding = 14f * k, inset = 30f * k;
        // Three equal buttons share the panel width minus two 30-unit insets and two 14-unit gaps:
        // (620 - 60 - 28) / 3 ≈ 177.3 design units each.
        float buttonWidth = (panel.W - inset * 2f - padding * 2f) / 3f, buttonHeight = 50f * k;
        // The hover amount is clamped to 0..1 and enlarges the button by up to 5%.
        float grow = 1f + 0.05f * Math.Max(0f, Math.Min(1f, hover));
        // Maps button index to column: 0 (rematch) on the left, 2 (game modes) in the middle, 1
        // (main menu) on the right.
        int cell = index == 0 ? 0 : index == 2 ? 1 : 2;
        // Shifting by half the growth makes an enlarged button expand about its own centre; the
        // row sits 252 design units below the panel top.
        return new ArenaHudRect(panel.X + inset + cell * (buttonWidth + padding) - buttonWidth * (grow - 1f) * 0.5f,
                                panel.Y + 252f * k - buttonHeight * (grow - 1f) * 0.5f,
                                buttonWidth * grow, buttonHeight * grow);
    }
}

/// <summary>
/// Owns the results overlay for one side; side 0 covers the left half of the canvas and side 1 the
/// right half.
/// </summary>
internal sealed class ArenaMatchResults : IDisposable
{
    private static readonly Color Navy = new Color(0.05f, 0.075f, 0.12f, 1f);
    private static readonly Color Trim = new Color(1f, 0.76f, 0.23f, 1f);
    private static readonly Color Muted = new Color(0.64f, 0.71f, 0.82f);
    private static readonly Color RedTeam = new Color(1f, 0.42f, 0.43f);
    private static readonly Color BlueTeam = new Color(0.4f, 0.7f, 1f);
    private static readonly Color Primary = new Color(0.2f, 0.45f, 0.3f);
    private static readonly Color PrimaryHot = new Color(0.27f, 0.58f, 0.39f);
    private static readonly Color Plain = new Color(0.12f, 0.17f, 0.26f);
    private static readonly Color PlainHot = new Color(0.19f, 0.27f, 0.39f);

    private readonly RectTransform root, panel, content;
    private readonly ArenaHudShape[] buttons = new ArenaHudShape[3];
    private readonly TextMeshProUGUI[] buttonLabels = new TextMeshProUGUI[3];
    private readonly Image[] crowns = new Image[6];
    private readonly CanvasGroup group;
    private readonly ArenaHudShape accent;
    private readonly TextMeshProUGUI kicker, title, reason, redLabel, blueLabel, dash;
    /// <summary>
    /// Hover amount per button, eased toward 1 while hovered and toward 0 otherwise; it drives each
    /// button's growth and colour.
    /// </summary>
    private readonly float[] amount = new float[3];
    private readonly Action hovered;
    private readonly int side;
    private bool visible;
    /// <summary>
    /// Unscaled time at which the overlay last became visible; the reveal animation and the crown
    /// pulse both measure from it.
    /// </summary>
    private float shown;
    /// <summary>
    /// Index of the hovered button, or -1 when no button is hovered or the overlay is hidden.
    /// </summary>
    private int hot = -1;
    internal int Hot { get { return hot; } }

    internal ArenaMatchResults(Transform canvas, int side, Action hovered)
    {
        this.side = side; this.hovered = hovered;
        root = Rect("Match results", canvas);
        // The root covers the canvas half chosen by side: anchors x 0..0.5 for side 0 and 0.5..1
        // for side 1.
        root.anchorMin = new Vector2(side * 0.5f, 0f); root.anchorMax = new Vector2((side + 1) * 0.5f, 1f);
        root.offsetMin = root.offsetMax = Vector2.zero;
        root.gameObject.AddComponent<RectMask2D>();
        group = root.gameObject.AddComponent<CanvasGroup>();
        // The group never takes raycasts, so hover comes from Hit using raw pointer pixels rather
        // than UI events.
        group.blocksRaycasts = group.interactable = false;
        var dim = (Graphic)root.gameObject.AddComponent<Image>();
        dim.color = new Color(0.02f, 0.03f, 0.05f, 0.45f); dim.raycastTarget = false;

        panel = Rect("Result panel", root);
        Shape("Shadow", panel, new Color(0f, 0f, 0f, 0.5f), 18f, new ArenaHudRect(6, 10, 620, 330));
        var stroke = Rect("Fill", panel);
        Set(stroke, new ArenaHudRect(8, 8, 604, 314));
        var strokeColor = (Graphic)stroke.gameObject.AddComponent<Image>();
        strokeColor.color = Navy; strokeColor.raycastTarget = false;
        Shape("Face", panel, Navy, 18f, new ArenaHudRect(0, 0, 620, 330));
        Shape("Edge", panel, Trim, 18f, new ArenaHudRect(0, 0, 620, 330)).BorderOnly = true;
        Shape("Inner edge", panel, new Color(1f, 0.85f, 0.5f, 0.22f), 12f, new ArenaHudRect(9, 9, 602, 312)).BorderOnly = true;
        // Content shares the panel's 620x330 design space, so the coordinates below match the
        // layout constants.
        content = Rect("Content", panel);
        Set(content, new ArenaHudRect(0, 0, 620, 330));
        const float w = 620f;
        accent = Shape("Accent", content, Trim, 3f, new ArenaHudRect(w / 2f - 60f, 24, 120, 5));
        kicker = Label("Kicker", content, 15, Muted, new ArenaHudRect(0, 38, w, 22)); kicker.characterSpacing = 12; kicker.text = "MATCH OVER";
        title = Label("Match result", content, 54, Color.white, new ArenaHudRect(20, 62, w - 40, 64));
        title.outlineColor = new Color(0.02f, 0.03f, 0.06f, 0.9f); title.outlineWidth = 0.14f;

        // Three crown slots per team on either side of a centred dash.
        var texture = ArenaStatIcons.Get("crown");
        // When no crown texture is found, the sprite stays null and each crown Image draws a plain
        // tinted rectangle.
        var sprite = texture ? Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f)) : null;
        for (int i = 0; i < 6; i++)
        {
            var r = Rect("Crown", content); bool blue = i >= 3; int n = i % 3;
            // Red slot 2 and blue slot 3 sit 44 units either side of the centre; red slot 0 starts
            // at x=136 and blue slot 5 at x=446.
            float x = blue ? w / 2f + 44f + n * 46 : w / 2f - 44f - 38f - (2 - n) * 46;
            Set(r, new ArenaHudRect(x, 136, 38, 38));
            crowns[i] = r.gameObject.AddComponent<Image>();
            crowns[i].sprite = sprite; crowns[i].raycastTarget = false; crowns[i].preserveAspect = true;
        }
        dash = Label("Crown dash", content, 26, Muted, new ArenaHudRect(w / 2f - 20f, 138, 40, 34)); dash.text = "-";
        redLabel = Label("Red crowns", content, 15, RedTeam, new ArenaHudRect(w / 2f - 44f - 130f, 178, 130, 20));
        blueLabel = Label("Blue crowns", content, 15, BlueTeam, new ArenaHudRect(w / 2f + 44f, 178, 130, 20));
        redLabel.characterSpacing = blueLabel.characterSpacing = 4;
        reason = Label("Match reason", content, 17, new Color(0.86f, 0.89f, 0.95f), new ArenaHudRect(20, 206, w - 40, 26));

        string[] names = { "Rematch button", "Main menu button", "Game modes button" };
        for (int i = 0; i < 3; i++)
        {
            // Buttons hang off root, not panel, so the panel's reveal scale does not reach them;
            // Update positions them in root pixels and sizes their labels by hand.
            buttons[i] = Shape(names[i], root, i == 0 ? Primary : Plain, 10f, new ArenaHudRect(0, 0, 10, 10));
            var edge = Shape("Button edge", buttons[i].transform, new Color(1f, 1f, 1f, 0.1f), 10f, new ArenaHudRect(0, 0, 10, 10));
            edge.BorderOnly = true; Stretch(edge.rectTransform);
            if (i != 0)
            {
                // Only the secondary buttons get a gold underline, anchored from 15% to 85% across
                // the bottom and 5 to 8 units up.
                var line = Shape("Button accent", buttons[i].transform, new Color(1f, 0.76f, 0.23f, 0.85f), 2f, new ArenaHudRect(0, 0, 10, 3)).rectTransform;
                line.anchorMin = new Vector2(0.15f, 0f); line.anchorMax = new Vector2(0.85f, 0f); line.pivot = new Vector2(0.5f, 0f);
                line.offsetMin = new Vector2(0f, 5); line.offsetMax = new Vector2(0f, 8);
            }
            var label = Label("Button label", buttons[i].transform, 18, Color.white, new ArenaHudRect(0, 0, 10, 10));
            label.text = i == 1 ? "MAIN MENU" : i == 0 ? "REMATCH" : "GAME MODES"; label.characterSpacing = 4;
            Stretch(label.rectTransform);
            buttonLabels[i] = label;
        }
        // Starts inactive; Update activates it once results are ready.
        root.gameObject.SetActive(false);
    }

    private static RectTransform Rect(string name, Transform parent)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        // A top-left pivot and top-left anchors make Set's coordinates run top-left and y-down
        // from the parent's top-left corner.
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        return rect;
    }

    private static void Stretch(RectTransform r)
    {
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero;
    }

    private static ArenaHudShape Shape(string name, Transform parent, Color tint, float radius, ArenaHudRect area)
    {
        var shape = Rect(name, parent).gameObject.AddComponent<ArenaHudShape>();
        shape.color = tint; shape.Radius = radius; shape.raycastTarget = false;
        Set(shape.rectTransform, area);
        return shape;
    }

    private static TextMeshProUGUI Label(string name, Transform parent, float size, Color tint, ArenaHudRect area)
    {
        var text = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        // Uses the localizer's current font and falls back to the TMP default font when that is
        // null.
        text.font = Localizer.GetCurrentFont(0) ?? TMP_Settings.defaultFontAsset;
        text.fontSize = size; text.fontStyle = FontStyles.Bold;
        text.alignment = TextAlignmentOptions.Center; text.color = tint;
        // Auto-sizing can shrink the text down to 60% of its size so it fits its box without
        // wrapping.
        text.enableWordWrapping = false; text.enableAutoSizing = true;
        text.fontSizeMin = size * 0.6f; text.fontSizeMax = size; text.raycastTarget = false;
        text.richText = false; // never interpret markup
        Set(text.rectTransform, area);
        return text;
    }

    private static void Set(RectTransform rect, ArenaHudRect area)
    {
        // Y is negated because layout rects grow downward while anchored positions grow upward.
        rect.anchoredPosition = new Vector2(area.X, -area.Y);
        rect.sizeDelta = new Vector2(area.W, area.H);
    }

    internal void SetWide(bool wide)
    {
        // When wide, the left anchor stays put and the right edge stretches to the canvas edge;
        // otherwise the root returns to its half width.
        root.anchorMax = new Vector2(wide ? 1f : (side + 1) * 0.5f, 1f);
    }

    internal int Hit(UnityEngine.Vector2 pixel)
    {
        if (!visible) return -1;
        // Converts screen x to root-local x by subtracting side times the root width, which relies
        // on the root starting at that offset.
        float local = pixel.x - side * root.rect.width;
        for (int i = 0; i < 3; i++)
            if (ArenaMatchResultLayout.Button(root.rect.width, UnityEngine.Screen.height, i, amount[i]).Contains(local, pixel.y)) return i;
        return -1;
    }

    internal void Update(ArenaMatchRules match, UnityEngine.Vector2 pixel, bool show, float dt)
    {
        // Visible only when the caller asks to show it and the rules report results ready, which
        // is ResultDelaySeconds after the match finishes.
        bool was = visible; visible = show && match.ResultsReady;
        if (root.gameObject.activeSelf != visible) root.gameObject.SetActive(visible);
        // Hiding resets hover, so the next reveal starts with no buttons hovered.
        if (!visible) { hot = -1; amount[0] = amount[1] = amount[2] = 0; return; }
        // The reveal clock restarts only on the hidden-to-visible transition.
        if (!was) shown = UnityEngine.Time.unscaledTime;
        float width = root.rect.width, height = UnityEngine.Screen.height;
        var area = ArenaMatchResultLayout.Panel(width, height);
        float scale = area.H / ArenaMatchResultLayout.DesignH;
        // Fade and scale in over 0.28s instead of popping in at full size.
        float reveal = UnityEngine.Mathf.Clamp01((UnityEngine.Time.unscaledTime - shown) / 0.28f);
        // Cubic ease-out: at 0.14s, reveal is 0.5 and ease is 1 - 0.125 = 0.875.
        float ease = 1f - (1f - reveal) * (1f - reveal) * (1f - reveal);
        group.alpha = ease;
        // Start the frame slightly small.
        float grow = 0.92f + 0.08f * ease;
        // A centre pivot makes the panel scale around its middle; the position is set to the
        // layout's centre with Y negated.
        panel.pivot = new Vector2(0.5f, 0.5f);
        panel.localScale = Vector3.one * scale * grow;
        panel.sizeDelta = new Vector2(620f, 330f);
        panel.anchoredPosition = new Vector2(area.X + area.W * 0.5f, -(area.Y + area.H * 0.5f));
        // A winner of -1 means a draw, 0 means red and 1 means blue.
        int winner = match.Winner;
        title.text = winner < 0 ? "DRAW" : winner == 0 ? "RED VICTORY" : "BLUE VICTORY";
        title.color = winner < 0 ? Trim : winner == 0 ? RedTeam : BlueTeam;
        accent.color = winner < 0 ? Trim : winner == 0 ? RedTeam : BlueTeam;
        int red = match.Crowns(0), blue = match.Crowns(1);
        for (int i = 0; i < 6; i++)
        {
            // Crowns fill outward from the dash, so red slot 2 and blue slot 3 light first.
            // Example: with red = 1, only slot 2 is lit.
            bool earned = i < 3 ? (2 - i) < red : (i - 3) < blue;
            crowns[i].color = earned ? (i < 3 ? new Color(1f, 0.78f, 0.78f, 1f) : new Color(0.82f, 0.9f, 1f, 1f))
                                     : new Color(0.35f, 0.38f, 0.45f, 0.35f);
            // Earned crowns of the winning side pulse by ±6% at 4 rad/s; after a draw, no crown
            // pulses.
            float emphasis = earned && (i < 3 ? winner == 0 : winner == 1)
                ? 1f + 0.06f * UnityEngine.Mathf.Sin((UnityEngine.Time.unscaledTime - shown) * 4f) : 1f;
            crowns[i].rectTransform.localScale = Vector3.one * emphasis;
        }
        redLabel.text = "RED  " + red;
        blueLabel.text = blue + "  BLUE";
        // Endings of Crowns and None both fall through to "More crowns".
        reason.text = match.Ending == ArenaMatchEnd.Tiebreaker ? "Tiebreaker — lowest tower HP"
                    : match.Ending == ArenaMatchEnd.SuddenDeath ? "Sudden death"
                    : match.Ending == ArenaMatchEnd.King ? "King tower destroyed"
                    : match.Ending == ArenaMatchEnd.Draw ? "Equal towers" : "More crowns";
        int newHot = Hit(pixel);
        // The hover callback fires only when the pointer enters a different button, not when it
        // leaves one.
        if (newHot != hot) { hot = newHot; if (hot >= 0) hovered?.Invoke(); }
        // Frame-rate-independent smoothing factor: dt = 1/60 gives about 0.26 per frame, and a
        // negative dt gives 0, which freezes the hover.
        float alpha = 1f - UnityEngine.Mathf.Exp(-18f * UnityEngine.Mathf.Max(0f, dt));
        for (int i = 0; i < 3; i++)
        {
            amount[i] = UnityEngine.Mathf.Lerp(amount[i], hot == i ? 1f : 0f, alpha);
            Set(buttons[i].rectTransform, ArenaMatchResultLayout.Button(width, height, i, amount[i]));
            buttons[i].color = i == 0 ? Color.Lerp(Primary, PrimaryHot, amount[i]) : Color.Lerp(Plain, PlainHot, amount[i]);
            // The labels sit outside the scaled panel, so their font size is scaled explicitly.
            buttonLabels[i].fontSizeMax = 18f * scale;
            buttonLabels[i].fontSize = 18f * scale;
        }
    }

    public void Dispose()
    {
        // Unity's object null check skips the destroy call when root is already gone.
        if (root) UnityEngine.Object.Destroy(root.gameObject);
    }
}
