/*
 * Builds a two-sided card for inspecting a unit and animates it moving from a source rectangle to
 * a centre point while it turns over to show a stat sheet on its back. The constructor builds the
 * whole hierarchy once and leaves it hidden. Show fills both faces, rebuilds one row per stat,
 * records the start and end positions and widths, and activates the card. Tick, called each frame,
 * moves the shared flip value toward 1 while Open and back toward 0 after Close. When the value
 * returns to 0, Tick deactivates the card.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal sealed class ArenaCardFlip
{
    /// <summary>
    /// W and Hh are the card's unscaled width and height; FlipTime is how many seconds a full turn
    /// takes.
    /// </summary>
    private const float W = 300f, Hh = 450f, FlipTime = 0.42f;
    private readonly RectTransform card, rows;
    private readonly ArenaUnitCardView front;
    private readonly GameObject back;
    private readonly TextMeshProUGUI name, kind, cost, abilities;
    private Vector2 from, to;
    /// <summary>
    /// flip runs from 0 (front face, at the source) to 1 (back face, at the centre).
    /// </summary>
    private float fromWidth, toWidth, flip;
    internal bool Open { get; private set; }
    internal bool Visible => card.gameObject.activeSelf;
    private readonly List<GameObject> rowObjects = new List<GameObject>();

    internal ArenaCardFlip(RectTransform parent, ArenaUnitCard sample, ArenaCardAssets assets)
    {
        card = ArenaCardHud.Rect("Inspected card", parent, new ArenaHudRect(0, 0, W, Hh));
        // A top-left anchor makes anchoredPosition relative to the parent's top-left corner, which
        // is why Tick negates y.
        card.anchorMin = card.anchorMax = new Vector2(0, 1); card.pivot = new Vector2(.5f, .5f);
        front = ArenaUnitCardView.Create(card, sample, assets, W);
        RectTransform fr = (RectTransform)front.transform;
        // A centred pivot makes the x-squash in Tick narrow the front around its middle rather
        // than one edge.
        fr.pivot = new Vector2(.5f, .5f); fr.anchorMin = fr.anchorMax = new Vector2(.5f, .5f);
        fr.anchoredPosition = Vector2.zero;
        RectTransform b = ArenaCardHud.Rect("Card back", card, new ArenaHudRect(0, 0, W, Hh)); back = b.gameObject;
        ArenaCardHud.Panel("Back shadow", b, new ArenaHudRect(4, 8, W, Hh), new Color(0, 0, 0, .45f), 18);
        Image fill = ArenaCardHud.Rect("Back fill", b, new ArenaHudRect(6, 6, 288, 438)).gameObject.AddComponent<Image>();
        fill.color = new Color(.05f, .075f, .12f); fill.raycastTarget = false;
        ArenaCardHud.Panel("Back face", b, new ArenaHudRect(0, 0, W, Hh), new Color(.05f, .075f, .12f), 18);
        ArenaCardHud.Panel("Back edge", b, new ArenaHudRect(0, 0, W, Hh), new Color(1, .76f, .23f), 18).BorderOnly = true;
        ArenaCardHud.Panel("Back inner edge", b, new ArenaHudRect(8, 8, 284, 434), new Color(1, .85f, .5f, .25f), 12).BorderOnly = true;
        name = ArenaCardHud.Text("Back name", b, new ArenaHudRect(20, 18, 204, 34), "", 26, TextAlignmentOptions.Left, ArenaCardHud.Gold);
        kind = ArenaCardHud.Text("Back kind", b, new ArenaHudRect(20, 52, 260, 18), "", 12, TextAlignmentOptions.Left, ArenaCardHud.Muted);
        kind.characterSpacing = 6;
        Image coin = ArenaCardHud.Rect("Cost coin", b, new ArenaHudRect(224, 18, 30, 30)).gameObject.AddComponent<Image>();
        coin.raycastTarget = false;
        Texture2D coinTexture = ArenaStatIcons.Get("coin");
        if (coinTexture)
            coin.sprite = Sprite.Create(coinTexture, new Rect(0, 0, coinTexture.width, coinTexture.height), new Vector2(.5f, .5f));
        cost = ArenaCardHud.Text("Back cost", b, new ArenaHudRect(254, 16, 30, 34), "", 24, TextAlignmentOptions.Left, ArenaCardHud.Paper);
        ArenaCardHud.Panel("Back divider", b, new ArenaHudRect(20, 78, 260, 2), new Color(1, .76f, .23f, .55f), 1);
        rows = ArenaCardHud.Rect("Back rows", b, new ArenaHudRect(0, 88, W, 260));
        abilities = ArenaCardHud.Text("Back abilities", b, new ArenaHudRect(20, 0, 260, 80), "", 13, TextAlignmentOptions.TopLeft, ArenaCardHud.Paper);
        abilities.enableWordWrapping = true; abilities.fontSizeMin = 10; abilities.fontSizeMax = 13;
        abilities.richText = true;
        ArenaCardHud.Text("Back hint", b, new ArenaHudRect(0, 422, W, 16), "MIDDLE-CLICK TO FLIP BACK", 10, TextAlignmentOptions.Center, new Color(.64f, .71f, .82f, .75f)).characterSpacing = 4;
        // The card starts hidden, so Visible stays false until Show runs.
        card.gameObject.SetActive(false);
    }

    internal void Show(ArenaUnitCard unitCard, double gold, ArenaHudRect fromArea, Vector2 centre, float width)
    {
        // Resetting flip means every Show restarts from the front at the source, even if a closing
        // turn was still running.
        Open = true; flip = 0;
        front.Bind(unitCard); front.SetCost(gold);
        UnitBlueprint unit = unitCard.Unit; ArenaCardInfo.Sheet info = ArenaCardInfo.For(unit);
        name.text = unitCard.DisplayName ?? unit.Name; kind.text = info.Kind; cost.text = ArenaGoldRules.Format(gold);
        // Old rows are destroyed because each unit can have a different row count; the null check
        // skips objects that are already gone.
        foreach (GameObject g in rowObjects) if (g) UnityEngine.Object.Destroy(g);
        rowObjects.Clear();
        float y = 0;
        foreach (ArenaCardInfo.Row r in info.Rows)
        {
            // Rows stack 34 apart (30 tall plus a 4 gap), so three rows leave y at 102.
            RectTransform row = ArenaCardHud.Rect("Stat row", rows, new ArenaHudRect(14, y, 272, 30)); rowObjects.Add(row.gameObject);
            ArenaCardHud.Panel("Row back", row, new ArenaHudRect(0, 0, 272, 30), new Color(1, 1, 1, .04f), 7);
            Image img = ArenaCardHud.Rect("Icon", row, new ArenaHudRect(4, 1, 28, 28)).gameObject.AddComponent<Image>();
            img.raycastTarget = false;
            Texture2D iconTexture = ArenaStatIcons.Get(r.Icon);
            if (iconTexture)
                img.sprite = Sprite.Create(iconTexture, new Rect(0, 0, iconTexture.width, iconTexture.height), new Vector2(.5f, .5f));
            ArenaCardHud.Text("Label", row, new ArenaHudRect(38, 0, 110, 30), r.Label, 13, TextAlignmentOptions.Left, ArenaCardHud.Muted);
            TextMeshProUGUI value = ArenaCardHud.Text("Value", row, new ArenaHudRect(118, 0, 148, 30), r.Value, 16, TextAlignmentOptions.Right, ArenaCardHud.Paper);
            value.fontSizeMin = 9;
            y += 34;
        }
        string text = info.Abilities.Count > 0 ? "<color=#FFC23B>ABILITIES</color>\n• " + string.Join("\n• ", info.Abilities) : "";
        abilities.text = text; abilities.gameObject.SetActive(text.Length > 0);
        RectTransform abilityRect = abilities.rectTransform;
        // With y at 102, the abilities block starts 196 below the card's top, 6 below the last
        // row, and gets height 422 - 200 = 222 so it stays above the hint at 422; its height never
        // drops below 20.
        abilityRect.anchoredPosition = new Vector2(20, -(88 + y + 6));
        abilityRect.sizeDelta = new Vector2(260, Mathf.Max(20, 422 - (88 + y + 10)));
        // from is the centre of the source area, so the card begins at that area's centre and
        // width.
        from = new Vector2(fromArea.X + fromArea.W * .5f, fromArea.Y + fromArea.H * .5f); fromWidth = fromArea.W;
        to = centre; toWidth = width;
        // SetAsLastSibling draws the card above its siblings.
        card.gameObject.SetActive(true); card.SetAsLastSibling();
    }

    internal void Close() { Open = false; }

    internal void Tick()
    {
        if (!card.gameObject.activeSelf) return;
        // Unscaled time keeps the turn running when game time is slowed. Clamping delta to 0.05
        // caps one long frame at about 0.05 / 0.42 ≈ 0.12 of the turn.
        flip = Mathf.MoveTowards(flip, Open ? 1 : 0, Mathf.Min(Time.unscaledDeltaTime, 0.05f) / FlipTime);
        // Only a closed card that has fully turned back is hidden; an open card stays at flip 1.
        if (!Open && flip <= 0) { card.gameObject.SetActive(false); return; }
        // Smoothstep eases position and size, for example flip 0.25 gives 0.156 and flip 0.5 gives
        // 0.5.
        float smooth = flip * flip * (3 - 2 * flip);
        Vector2 pos = Vector2.Lerp(from, to, smooth);
        // y is negated because from and to are measured downward from the top.
        card.anchoredPosition = new Vector2(pos.x, -pos.y);
        float scale = Mathf.Lerp(fromWidth, toWidth, smooth) / W;
        // x goes from 1 to -1, so the front shows until flip reaches 0.5 and the back shows after
        // it.
        float x = Mathf.Cos(flip * Mathf.PI);
        front.gameObject.SetActive(x >= 0);
        back.SetActive(x < 0);
        // Width is scaled by |x| to fake a turn, floored at 0.02 so the card never collapses to
        // zero width.
        card.localScale = new Vector3(scale * Mathf.Max(.02f, Mathf.Abs(x)), scale, 1);
    }
}
