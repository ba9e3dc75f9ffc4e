using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The friend guide for anyone joining by Steam Remote Play Together. It explains
// the process at a glance: open overlay, invite, then have them press to join.

internal sealed class ArenaGuide : IDisposable {
    // Laid out in a 1920x1080 reference space.
    private const float PanelW = 1240f, PanelH = 800f;
    private static string Directory => Path.Combine(Path.GetDirectoryName(typeof(MelneRen).Assembly.Location),
        "Assets", "Guide");
    // Marks that the guide has already opened automatically once.
    private static string ShownFile => Path.Combine(BepInEx.Paths.ConfigPath, "MelneRen", "guide-shown.txt");

    internal bool Open { get; private set; }

    private readonly Action click;
    private readonly RectTransform root, panel;
    private readonly CanvasGroup group;
    private readonly TextMeshProUGUI step, title, body, hint;
    private readonly RawImage picture;
    private readonly RectTransform pictureFrame;
    private readonly ArenaHudShape[] dots = new ArenaHudShape[Pages.Length];
    private readonly Dictionary<string, (ArenaHudShape view, TextMeshProUGUI label, ArenaHudRect area, Color color)> buttons = new();
    private readonly Dictionary<string, Texture2D> images = new();
    // One pad repeater per side, because either player's input may arrive.
    private readonly ArenaPadRepeat[] pads = new[] { new ArenaPadRepeat(), new ArenaPadRepeat() };
    /// <summary>
    /// Each side's pointer is tracked separately, and a button lights up while either one is over
    /// it.
    /// </summary>
    private readonly string[] hovered = new string[2];
    private readonly Dictionary<string, float> hot = new();
    private int page;
    private float shown; // time the open animation started, for the pop-in
    /// <summary>
    /// Set by Draw and read by Area, so Handle tests the pointer against the layout from the last
    /// drawn frame.
    /// </summary>
    private float top;
    private RectTransform shadow, card;
    private static readonly Color Hover = new Color(0.17f, 0.25f, 0.37f);
    private static readonly Color Idle = new Color(0.16f, 0.22f, 0.32f);
    private static readonly Color Green = new Color(0.22f, 0.47f, 0.32f);

    private sealed class Page {
        internal string Title, Body, Image;
    }

    // One screen per step; all but the first carry a picture from the guide folder.
    private static readonly Page[] Pages = {
        new Page {
            Title = "PLAY WITH FRIENDS ONLINE",
            Body = "MelneRen is local multiplayer: two players share one game, each with their own controls.\n\nIf you play on Steam, a friend can join from anywhere with Steam's built-in feature, Steam Remote Play Together. They see your game and control their own player. These steps show you how."
        },
        new Page {
            Title = "1.  CHECK THE STEAM OVERLAY",
            Body = "When TABS starts, this message pops up in the bottom right corner. If it doesn't, turn the overlay on in Steam: Settings > In Game > Enable the Steam Overlay while in-game. Remote Play Together needs it.",
            Image = "overlay-ready"
        },
        new Page {
            Title = "2.  OPEN THE STEAM OVERLAY",
            Body = "Press SHIFT + TAB (Steam's default shortcut). The Steam overlay opens over the game.",
            Image = "steam-overlay"
        },
        new Page {
            Title = "3.  OPEN REMOTE PLAY TOGETHER",
            Body = "At the bottom of the overlay, click the Remote Play Together button.",
            Image = "remote-play-button"
        },
        new Page {
            Title = "4.  INVITE SOMEONE",
            Body = "Invite a Friend sends a game invite to people on your Friends List. Invite a Guest gives you an official Steam link you can send to anyone.",
            Image = "invite"
        },
        new Page {
            Title = "5.  LET THEM CONTROL THE GAME",
            Body = "Once they join, make sure their keyboard, mouse or controller is enabled in the Remote Play window, so they can control the game along with you.",
            Image = "inputs"
        },
        new Page {
            Title = "6.  JOIN AND PLAY",
            Body = "Your friend joins MelneRen like a local player: they press SPACE and click their mouse, or press A on a controller. Then pick a game mode and play!\n\nTIP: for the best experience, set Quality to (FAST) in the TABS settings for less input delay.",
            Image = "quality"
        },
        new Page {
            Title = "7.  MINIMIZE THE BEPINEX WINDOW",
            Body = "A black BepInEx window opens together with TABS. Don't close it! Just click its minimize button: the small line in its top right corner, shown by the arrow.\n\nIf that window stays open on the host's screen, Steam tells your friend that the host is busy and their screen stops working. Minimizing it fixes this.",
            Image = "minimize-console"
        }
    };

    internal ArenaGuide(RectTransform parent, Action click) {
        this.click = click;
        root = ArenaCardHud.Rect("Play together guide", parent, new ArenaHudRect(0, 0, 1920, 1080));
        group = root.gameObject.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false; // input is read by Handle, not by raycasts
        ArenaCardHud.Panel("Guide shade", root, new ArenaHudRect(0, 0, 1920, 1080),
            new Color(0.02f, 0.03f, 0.05f, 0.86f)).rectTransform.name = "Guide shade";
        panel = ArenaCardHud.Rect("Guide panel", root, new ArenaHudRect((1920f - PanelW) / 2f, (1080f - PanelH) / 2f, PanelW, PanelH));
        shadow = ArenaCardHud.Panel("Guide shadow", panel, new ArenaHudRect(4f, 10f, PanelW, PanelH),
            new Color(0, 0, 0, 0.45f), 22f).rectTransform;
        card = ArenaCardHud.Panel("Guide body", panel, new ArenaHudRect(0, 0, PanelW, PanelH),
            new Color(0.075f, 0.11f, 0.17f, 0.99f), 22f).rectTransform;
        ArenaCardHud.Panel("Guide accent", panel, new ArenaHudRect(60, 30, 120, 5), ArenaCardHud.Gold, 3f);
        step = ArenaCardHud.Text("Guide step", panel, new ArenaHudRect(60, 46, 600, 26), "",
            17, TextAlignmentOptions.Left, ArenaCardHud.Gold);
        title = ArenaCardHud.Text("Guide title", panel, new ArenaHudRect(60, 76, 1060, 52), "",
            40, TextAlignmentOptions.Left);
        // The instructions share the card with the picture, so they wrap and shrink
        // rather than run off the edge when a step has more to say.
        body = ArenaCardHud.Text("Guide text", panel, new ArenaHudRect(60, 140, 1120, 150), "",
            22, TextAlignmentOptions.TopLeft, ArenaCardHud.Paper);
        body.enableWordWrapping = true;
        body.enableAutoSizing = true;
        body.fontSizeMin = 16f;
        pictureFrame = ArenaCardHud.Panel("Guide picture frame", panel,
            new ArenaHudRect(60, 300, 1120, 390), new Color(0.035f, 0.05f, 0.08f), 14f).rectTransform;
        picture = ArenaCardHud.Rect("Guide picture", pictureFrame, new ArenaHudRect(0, 0, 10, 10))
            .gameObject.AddComponent<RawImage>();
        picture.raycastTarget = false;
        // One dot per page, so the player can see where they are in the series.
        for (int i = 0; i < dots.Length; i++) {
            // Dots are 28 apart, starting 14 per dot to the left of x 620, half the panel width,
            // so the row grows evenly in both directions.
            dots[i] = ArenaCardHud.Panel("Guide dot", panel,
                new ArenaHudRect(620 - dots.Length * 14 + i * 28, 722, 12, 12), ArenaCardHud.Muted, 6f);
        }
        hint = ArenaCardHud.Text("Guide controls", panel, new ArenaHudRect(260, 744, 720, 22), "",
            14, TextAlignmentOptions.Center, ArenaCardHud.Muted);
        Add("close", new ArenaHudRect(1156, 26, 52, 52), "X", Idle);
        Add("back", new ArenaHudRect(60, 710, 200, 56), "‹  BACK", Idle);
        Add("next", new ArenaHudRect(980, 710, 200, 56), "NEXT  ›", Green);
        root.gameObject.SetActive(false);
    }

    private void Add(string key, ArenaHudRect area, string label, Color color) {
        var view = ArenaCardHud.Button(panel, area, label, out var words);
        view.color = color;
        view.Radius = 10;
        buttons[key] = (view, words, area, color);
        hot[key] = 0;
    }

    // Opens once, the first time, and leaves a note saying how to open it again.
    internal void ShowFirstTime() {
        try {
            // If the marker can't be written, the guide still opens now, and it will open again
            // next launch because the file is still absent.
            if (File.Exists(ShownFile)) return;
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(ShownFile));
            File.WriteAllText(ShownFile, "The play-together guide opened automatically once. " +
                "Press ? in the MelneRen menu to see it again.\n");
        } catch (Exception error) {
            Debug.LogWarning("MelneRen: guide state could not be saved: " + error.Message);
        }
        Show();
    }

    internal void Show() {
        Open = true;
        page = 0;
        shown = Time.unscaledTime;
        root.gameObject.SetActive(true);
        // Drawn last among its siblings, so the guide covers the rest of the HUD.
        root.SetAsLastSibling();
    }

    internal void Close() {
        Open = false;
        root.gameObject.SetActive(false);
    }

    private void Go(int next) {
        next = Mathf.Clamp(next, 0, Pages.Length - 1);
        // Clamping at either end makes this return early, so pushing past the first or last page
        // plays no click.
        if (next == page) return;
        page = next;
        shown = Time.unscaledTime; // each page gets its own gentle pop-in
        click.Invoke();
    }

    // Pages without a picture leave its space out, so the card is that much shorter.
    private float Lift => Pages[page].Image == null ? 400 : 0;

    private ArenaHudRect Area(string key) {
        var area = buttons[key].area;
        area.X += (1920f - PanelW) / 2f;
        // Buttons are stored relative to the panel, so this moves them into screen space to match
        // Draw's layout. Close stays on the card's top edge, so only the other buttons rise by
        // Lift on pages without a picture.
        area.Y += top + (key == "close" ? 0f : -Lift);
        return area;
    }

    // ---- Controller and mouse input, handed down from the main loop ----

    internal void Handle(int side, ArenaLocalSeat seat, Vector2 p) {
        if (!Open) return;

        string over = null;
        foreach (string key in buttons.Keys) {
            var area = Area(key);
            if (!area.Contains(p.x, p.y)) continue;
            // Back on the first page is there but isn't a button yet.
            if (key == "back" && page == 0) continue;
            over = key;
        }
        // Cleared to null when this side's pointer is over no button, so its highlight fades out.
        hovered[side] = over;

        // Each side has its own repeater, so one player holding the d-pad doesn't change the
        // other's repeat timing.
        int direction = pads[side].Step(seat.DeckX, 0, out _);
        // Paging by pad returns here, so the same frame's click can't also press a button.
        if (direction != 0) { Go(page + direction); return; }
        // Cancel closes the guide.
        if (seat.CancelCard) { click.Invoke(); Close(); return; }

        bool pressed = seat.Click && over != null;
        // On a controller, a press away from any button acts as Next.
        if (seat.Controller >= 0 && seat.Click && over == null) { pressed = true; over = "next"; }
        if (!pressed) return;
        if (over == "close") { click.Invoke(); Close(); return; }
        if (over == "back") { Go(page - 1); return; }
        if (over == "next") {
            // Next on the last page closes the guide.
            if (page == Pages.Length - 1) { click.Invoke(); Close(); return; }
            Go(page + 1);
        }
    }

    // ---- Drawn each frame the dialog is open, so focus follows the pointer ----

    internal void Draw(float height, bool controller) {
        if (!Open) return;
        float now = Time.unscaledTime, delta = Time.unscaledDeltaTime;
        ArenaCardHud.Set(root, new ArenaHudRect(0, 0, 1920, height));
        // The shade covers the whole window, whatever its height.
        var shade = (RectTransform)root.Find("Guide shade");
        // The shade is found by name each frame, and the check keeps Draw working if it is gone.
        if (shade) ArenaCardHud.Set(shade, new ArenaHudRect(0, 0, 1920, height));
        // Without a picture the card is shorter, and the controls below move up with it.
        float cardH = PanelH - Lift;
        // The card is centred vertically but never closer than 20 to the top. At height 1080 a
        // picture page (800 tall) gets top 140; the intro page (400 tall) gets top 340.
        top = Mathf.Max(20, (height - cardH) / 2);
        shadow.sizeDelta = new Vector2(PanelW, cardH);
        card.sizeDelta = new Vector2(PanelW, cardH);
        for (int i = 0; i < dots.Length; i++)
            dots[i].rectTransform.anchoredPosition = new Vector2(620 - dots.Length * 14 + i * 28, -(722 - Lift));
        hint.rectTransform.anchoredPosition = new Vector2(260, -(744 - Lift));
        // Ease out toward full strength.
        float t = Mathf.Clamp01((now - shown) / 0.30f);
        // Quadratic ease-out: t 0.5 gives 0.75, so most of the motion happens early in the 0.3 s.
        float ease = 1 - (1 - t) * (1 - t);
        group.alpha = Mathf.Lerp(0.35f, 1, ease);
        // The panel starts 16 units low and rises into place as the ease reaches 1.
        panel.anchoredPosition = new Vector2((1920f - PanelW) / 2f, -(top + (1 - ease) * 16));

        var current = Pages[page];
        // Page 0 is the intro, so steps are counted from 1 up to Pages.Length - 1, for example
        // "STEP 3 OF 7".
        step.text = page == 0 ? "STEAM REMOTE PLAY TOGETHER" : "STEP " + page + " OF " + (Pages.Length - 1);
        title.text = current.Title;
        body.text = current.Body;
        Texture2D texture = null;
        // Pages with no image, or whose image failed to load, hide the whole frame.
        bool hasImage = current.Image != null && Load(current.Image, out texture);
        pictureFrame.gameObject.SetActive(hasImage);
        if (hasImage) {
            picture.texture = texture;
            // The picture is shown whole, at up to 2.5x, centred in its frame.
            float size = Mathf.Min(1080f / texture.width, 370f / texture.height, 2.5f);
            float width = texture.width * size, heightOf = texture.height * size;
            picture.rectTransform.sizeDelta = new Vector2(width, heightOf);
            // Y is negative because anchored positions run downward here. For the 493-wide
            // example, X is (1120 - 493) / 2, about 313.
            picture.rectTransform.anchoredPosition = new Vector2((1120f - width) / 2, -(390f - heightOf) / 2);
        }
        for (int i = 0; i < dots.Length; i++) {
            dots[i].color = i == page
                ? ArenaCardHud.Gold
                : new Color(ArenaCardHud.Muted.r, ArenaCardHud.Muted.g, ArenaCardHud.Muted.b, 0.4f);
        }
        hint.text = controller
            ? "A NEXT   •   D-PAD BACK / NEXT   •   B CLOSE"
            : "CLICK NEXT   •   ESC CLOSES   •   PRESS ? ANY TIME TO SEE THIS AGAIN";

        // NEXT gives way to DONE on the last page.
        foreach (string key in new List<string>(buttons.Keys)) {
            var (view, words, area, color) = buttons[key];
            // Back is only a button once there is a page to go back to; Next and
            // Close are always there.
            bool shown = key != "back" || page > 0;
            // Back is hidden on the first page, and Handle ignores it there too.
            view.gameObject.SetActive(shown);
            if (!shown) continue;
            if (key != "close") // the close button stays at the card's top edge
                view.rectTransform.anchoredPosition = new Vector2(area.X, -(area.Y - Lift));
            if (key == "next") words.text = page == Pages.Length - 1 ? "DONE" : "NEXT  ›";

            hot[key] = Mathf.Lerp(hot[key], hovered[0] == key || hovered[1] == key ? 1f : 0f,
                1 - Mathf.Exp(-14 * delta));
            view.color = Color.Lerp(color, Color.Lerp(color, Color.white, 0.18f), hot[key]);
        }
    }

    private bool Load(string name, out Texture2D texture) {
        // Failed loads are cached as null, so a missing or bad file is tried and logged only once
        // rather than on every frame.
        if (images.TryGetValue(name, out texture)) return texture != null;
        try {
            byte[] bytes = File.ReadAllBytes(Path.Combine(Directory, name + ".png"));
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Guide " + name };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            // LoadImage replaces the 2x2 placeholder with the PNG's own size. A texture that fails
            // to decode is destroyed and cached as null.
            if (!ImageConversion.LoadImage(texture, bytes, true)) { UnityEngine.Object.Destroy(texture); texture = null; }
        } catch (Exception error) {
            Debug.LogWarning("MelneRen: guide picture " + name + " unavailable: " + error.Message);
            texture = null;
        }
        images[name] = texture;
        return texture != null;
    }

    public void Dispose() {
        // Entries can be null after failed loads, hence the check before Destroy.
        foreach (var image in images.Values) if (image) UnityEngine.Object.Destroy(image);
        images.Clear();
        if (root) UnityEngine.Object.Destroy(root.gameObject);
    }
}
