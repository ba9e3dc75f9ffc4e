/*
 * Works out which match announcement applies from the match timer and draws it as a fading,
 * bouncing banner over an edge shade that strengthens in overtime and tiebreaker.
 * ArenaMatchMoment.At turns the rules state into a kind, an age in seconds since that
 * announcement's window opened, and a countdown digit. ArenaMatchOverlay.Update calls it every
 * frame. It rewrites text and colours only when the kind or digit changes, and it recomputes
 * alpha, scale and position from the age each frame. The constructor builds the UI under the given
 * viewport and owns the font material copies it makes, so Dispose must run to destroy them and the
 * UI root.
 */
using Landfall.TABS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal enum ArenaMatchMomentKind
{
    None,
    Battle,
    DoubleGold,
    TripleGold,
    Warning,
    Countdown,
    Overtime,
    ExtraTime,
    Tiebreaker,
    MatchOver
}

/// <summary>
/// Default value has Kind None, meaning no banner; Number is set only for Countdown.
/// </summary>
internal struct ArenaMatchMoment
{
    internal ArenaMatchMomentKind Kind;
    internal float Age;
    internal int Number;

    /// <summary>
    /// Checks run in priority order and the first match wins; for example, Elapsed 121.5 while
    /// playing and not in overtime gives DoubleGold with Age 1.5.
    /// </summary>
    internal static ArenaMatchMoment At(ArenaMatchRules match)
    {
        // End beats every alert window, including countdown and overtime residues.
        if (match.Phase == ArenaMatchPhase.Finished) return new ArenaMatchMoment { Kind = ArenaMatchMomentKind.MatchOver, Age = (float)match.FinishElapsed };
        if (match.Phase == ArenaMatchPhase.Tiebreaker) return new ArenaMatchMoment { Kind = ArenaMatchMomentKind.Tiebreaker, Age = (float)match.TiebreakerElapsed };
        // Outside Finished and Tiebreaker, a match that is not Playing shows nothing.
        if (!match.Playing) return default(ArenaMatchMoment);
        // Overtime splits into two windows: 180–183 s shows Overtime, then 183–185 s shows
        // ExtraTime, each with its own age starting at 0.
        if (match.Phase == ArenaMatchPhase.Overtime && match.Elapsed < 183d) return Make(ArenaMatchMomentKind.Overtime, match.Elapsed - 180d);
        if (match.Phase == ArenaMatchPhase.Overtime && match.Elapsed < 185d) return Make(ArenaMatchMomentKind.ExtraTime, match.Elapsed - 183d);
        if (match.Elapsed < 2.2d) return Make(ArenaMatchMomentKind.Battle, match.Elapsed);
        if (match.Elapsed >= 120d && match.Elapsed < 123d) return Make(ArenaMatchMomentKind.DoubleGold, match.Elapsed - 120d);
        if (match.Elapsed >= 240d && match.Elapsed < 243d) return Make(ArenaMatchMomentKind.TripleGold, match.Elapsed - 240d);

        double remaining = match.Remaining;
        // Each second restarts the age so every digit animates afresh; remaining 3.4 gives whole
        // 4, Number 4 and Age 0.6.
        if (remaining <= 10d && remaining > 0d) { int whole = (int)System.Math.Ceiling(remaining); return Make(ArenaMatchMomentKind.Countdown, whole - remaining, whole); }
        // Age runs 0 to 2 across this window, matching the 2 s visible time Update gives Warning.
        if (remaining <= 12d && remaining > 10d) return Make(ArenaMatchMomentKind.Warning, 12d - remaining);
        return default(ArenaMatchMoment);
    }

    internal static ArenaMatchMoment Make(ArenaMatchMomentKind kind, double age, int number = 0) { return new ArenaMatchMoment { Kind = kind, Age = (float)age, Number = number }; }
}

internal sealed class ArenaMatchOverlay : System.IDisposable
{
    private readonly RectTransform root, banner;
    private readonly ArenaOvertimeShade shade;
    private readonly CanvasGroup group;
    private readonly TextMeshProUGUI shadow, headline, subtitle;
    private readonly ArenaHudShape ribbon;
    private readonly System.Collections.Generic.List<Material> materials = new System.Collections.Generic.List<Material>();
    /// <summary>
    /// Current strength of the overtime shade, eased toward 0 or 1 in Update.
    /// </summary>
    private float tint;
    /// <summary>
    /// Starts at values no moment can have, so the first visible moment always triggers the text
    /// setup.
    /// </summary>
    private ArenaMatchMomentKind previous = (ArenaMatchMomentKind)(-1);
    private int number = -1;

    internal ArenaMatchOverlay(Transform viewport)
    {
        root = Stretch("Match atmosphere", viewport);
        // Placed first among the viewport's children so the atmosphere draws behind the other UI
        // there.
        root.SetAsFirstSibling();
        shade = Stretch("Overtime edge glow", root).gameObject.AddComponent<ArenaOvertimeShade>();
        shade.raycastTarget = false;
        banner = Stretch("Match announcement", root);
        // Banner spans 6.5% to 93.5% of the width on a line at 60% height and is 172 units tall.
        banner.anchorMin = new Vector2(0.065f, 0.60f);
        banner.anchorMax = new Vector2(0.935f, 0.60f);
        banner.pivot = new Vector2(0.5f, 0.5f);
        banner.offsetMin = banner.offsetMax = Vector2.zero;
        banner.sizeDelta = new Vector2(0f, 172f);
        group = banner.gameObject.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.interactable = false;
        group.alpha = 0f;
        ribbon = Stretch("Announcement glow", banner).gameObject.AddComponent<ArenaHudShape>();
        ribbon.raycastTarget = false;
        ribbon.Radius = 8f;
        // Ribbon is inset 29 units from the banner bottom and 20 from its top.
        ribbon.rectTransform.offsetMin = new Vector2(0f, 29f); ribbon.rectTransform.offsetMax = new Vector2(0f, -20f);
        // Created before the headline so it draws beneath it, shifted 4 units down as a drop
        // shadow.
        shadow = Label("Announcement shadow", banner, 64f);
        shadow.rectTransform.anchoredPosition = new Vector2(0f, -4f);
        headline = Label("Announcement", banner, 64f);
        subtitle = Label("Announcement detail", banner, 23f);
        subtitle.rectTransform.anchoredPosition = new Vector2(0f, -57f);
        subtitle.color = new Color(1f, 0.90f, 0.67f);
        subtitle.outlineWidth = 0.13f;
    }

    private static RectTransform Stretch(string name, Transform parent)
    {
        RectTransform rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        return rt;
    }

    /// <summary>
    /// Each label gets its own copy of the font material, kept in materials so Dispose can destroy
    /// it.
    /// </summary>
    private TextMeshProUGUI Label(string name, Transform parent, float size)
    {
        RectTransform rt = Stretch(name, parent);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(850f, 118f);
        TextMeshProUGUI text = rt.gameObject.AddComponent<TextMeshProUGUI>();
        text.font = Localizer.GetCurrentFont(Polyglot.Language.English) ?? TMP_Settings.defaultFontAsset;
        if (text.font) { Material m = new Material(text.font.material); materials.Add(m); text.fontSharedMaterial = m; }
        text.fontStyle = FontStyles.Bold; text.fontSize = size; text.alignment = TextAlignmentOptions.Center;
        // Auto-sizing lets long text shrink to 55% of the requested size inside the 850-wide box
        // instead of wrapping.
        text.enableWordWrapping = false; text.enableAutoSizing = true; text.fontSizeMin = size * 0.55f; text.fontSizeMax = size;
        text.raycastTarget = false; text.richText = false;
        text.outlineColor = new Color(0.035f, 0.025f, 0.065f, 1f);
        text.outlineWidth = 0.23f;
        return text;
    }

    internal void Update(ArenaMatchRules match, float dt)
    {
        ArenaMatchMoment moment = ArenaMatchMoment.At(match);
        float targetTint = match.Phase == ArenaMatchPhase.Overtime || match.Phase == ArenaMatchPhase.Tiebreaker ? 1f : 0f;
        // Moves at 2 units per second, so a full fade in or out of the shade takes 0.5 s; negative
        // dt is treated as 0.
        tint = Mathf.MoveTowards(tint, targetTint, Mathf.Max(0f, dt) * 2f);
        // Pulses once per elapsed second: 1 on whole seconds and 0 on half seconds, so the shade
        // swings between 92% and 100% of tint.
        float beat = match.Playing ? (float)(0.5d + 0.5d * System.Math.Cos(match.Elapsed * System.Math.PI * 2d)) : 0f;
        shade.Set(tint * (0.92f + 0.08f * beat));

        if (moment.Kind == ArenaMatchMomentKind.None) { group.alpha = 0f; return; }
        // Text is rebuilt only on a change of kind or digit, so a countdown rebuilds once per
        // second.
        if (previous != moment.Kind || number != moment.Number)
        {
            previous = moment.Kind; number = moment.Number;
            string title = "", detail = "";
            switch (moment.Kind)
            {
                case ArenaMatchMomentKind.Battle: title = "BATTLE!"; break;
                case ArenaMatchMomentKind.DoubleGold: title = "60 SECONDS LEFT!"; detail = "2x GOLD"; break;
                case ArenaMatchMomentKind.TripleGold: title = "3x GOLD"; detail = "FINAL MINUTE"; break;
                case ArenaMatchMomentKind.Warning: title = "BATTLE ENDS IN…"; break;
                case ArenaMatchMomentKind.Countdown: title = moment.Number.ToString(); break;
                case ArenaMatchMomentKind.Overtime: title = "SUDDEN DEATH!"; detail = "GET THE NEXT CROWN TO WIN"; break;
                case ArenaMatchMomentKind.ExtraTime: title = "+2 MINUTES"; detail = "EXTRA TIME"; break;
                case ArenaMatchMomentKind.Tiebreaker: title = "TIEBREAKER"; break;
                case ArenaMatchMomentKind.MatchOver: title = "MATCH OVER!"; break;
            }
            headline.text = shadow.text = title;
            subtitle.text = detail;
            bool count = moment.Kind == ArenaMatchMomentKind.Countdown;
            float size = count ? 158f : moment.Kind == ArenaMatchMomentKind.Warning ? 46f : 64f;
            // Headline and shadow get the same size so the shadow stays aligned under the text.
            foreach (TextMeshProUGUI text in new[] { headline, shadow }) { text.fontSize = text.fontSizeMax = size; text.fontSizeMin = size * 0.55f; }
            // The gradient is always stored but shows only when enabled, which happens only for
            // countdown digits.
            headline.enableVertexGradient = count;
            headline.colorGradient = new VertexGradient(new Color(1f, 0.95f, 0.50f), new Color(1f, 0.95f, 0.50f), new Color(1f, 0.54f, 0.06f), new Color(1f, 0.54f, 0.06f));
            headline.color = moment.Kind == ArenaMatchMomentKind.Overtime ? new Color(1f, 0.32f, 0.24f) : Color.white;
            shadow.color = new Color(0.035f, 0.025f, 0.07f, 0.88f);
            ribbon.color = moment.Kind == ArenaMatchMomentKind.Overtime ? new Color(0.38f, 0.015f, 0.025f, 0.45f) : new Color(0f, 0f, 0f, 0f);
        }
        bool countdown = moment.Kind == ArenaMatchMomentKind.Countdown;
        // How long each kind stays visible in seconds; 1 for countdown because each digit lasts
        // one second.
        float visible = countdown ? 1f : moment.Kind == ArenaMatchMomentKind.MatchOver ? 2.2f : moment.Kind == ArenaMatchMomentKind.Tiebreaker ? 3.5f : moment.Kind == ArenaMatchMomentKind.Warning ? 2f : 3f;
        float age = moment.Age;
        // Fades in over 0.09 s and out over the last 0.22 s (countdown) or 0.35 s; Warning at age
        // 1.8 gives 1 × (0.2 / 0.35) ≈ 0.57, and countdown is further capped at 0.78.
        group.alpha = Mathf.Clamp01(age / 0.09f) * Mathf.Clamp01((visible - age) / (countdown ? 0.22f : 0.35f)) * (countdown ? 0.78f : 1f);
        // Damped oscillation around 1: a countdown digit starts at 1.22, and at age 0.2 it gives 1
        // + 0.22 × e^-1.8 × cos 3.4 ≈ 0.965.
        float scale = countdown ? 1f + 0.22f * Mathf.Exp(-age * 9f) * Mathf.Cos(age * 17f) : 1f + 0.11f * Mathf.Exp(-age * 7f) * Mathf.Cos(age * 15f);
        float width = root.rect.width;
        // Shrinks the banner on viewports narrower than 960 but never enlarges it; width 720 gives
        // 0.75, then × 0.9.
        float viewport = Mathf.Min(1f, width / 960f);
        banner.localScale = Vector3.one * (viewport * scale * 0.9f);
        // Non-countdown banners rise 7 units into place over their first 0.2 s.
        banner.anchoredPosition = new Vector2(0f, countdown ? 0f : Mathf.Lerp(-7f, 0f, Mathf.Clamp01(age / 0.2f)));
    }

    public void Dispose()
    {
        foreach (Material material in materials) if (material) Object.Destroy(material);
        // Destroying the root also removes every child object the constructor created.
        materials.Clear(); if (root) Object.Destroy(root.gameObject);
    }
}
