using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The arena's own loading screen, on the plug-in object: the current step, its detail and a bar
/// that eases toward the reported progress. It stays hidden while the deck selection is shown and
/// comes back for whatever is left once the decks are confirmed. Begin holds the game's audio back
/// (ArenaLoadingAudio) until Finish, which runs the bar to full, fades out, releases the audio and
/// lets the session start its countdown.
/// </summary>
internal sealed class ArenaLoadingScreen : MonoBehaviour
{
    private const float FadeSeconds = 0.35f, BarSpeed = 1.5f;
    private const float BarWidth = 720f, BarHeight = 14f;
    private GameObject root;
    private CanvasGroup group;
    private RectTransform fill;
    private TextMeshProUGUI step, detail, percent;
    private ArenaLoadingAudio audioHold;
    private float shown;
    // Begin, Cancel and Finish each start a new run, so a Finish from an earlier run stops.
    private int run;

    internal bool Visible => root && root.activeSelf;
    internal float TargetProgress { get; private set; }

    internal void Begin()
    {
        run++;
        audioHold?.Dispose();
        audioHold = new ArenaLoadingAudio();
        TargetProgress = shown = 0f;
        Report(0f, "Loading arena", "");
        Show(true);
    }

    internal void Report(float progress, string label, string detail)
    {
        // Steps report in order, but the bar never runs backwards.
        if (!float.IsNaN(progress)) TargetProgress = Mathf.Max(TargetProgress, Mathf.Clamp01(progress));
        Build();
        if (step.text != (label ?? "")) Debug.Log("MelneRen loading: " + label);
        step.text = label ?? "";
        this.detail.text = detail ?? "";
    }

    internal void HideForDeck() { Show(false); }

    internal void ShowRemaining()
    {
        // Only needed while work is left; the bar resumes where the deck screen left it.
        if (TargetProgress < 1f) Show(true);
    }

    internal IEnumerator Finish()
    {
        int current = ++run;
        TargetProgress = 1f;
        if (Visible)
        {
            while (current == run && shown < 1f) yield return null;
            for (float t = 0f; current == run && t < FadeSeconds; t += Time.unscaledDeltaTime)
            {
                group.alpha = 1f - t / FadeSeconds;
                yield return null;
            }
        }
        if (current != run) yield break;
        Show(false);
        // The held audio is released before the battle state is entered, because the battle is
        // blocked while it is held.
        ArenaLoadingAudio held = audioHold;
        audioHold = null;
        held?.Release(true);
        if (ArenaSession.Current) ArenaSession.Current.LoadingFinished();
    }

    internal void Cancel()
    {
        run++;
        Show(false);
        audioHold?.Dispose();
        audioHold = null;
    }

    private void Show(bool visible)
    {
        if (!visible && !root) return;
        Build();
        group.alpha = 1f;
        if (root.activeSelf != visible) root.SetActive(visible);
    }

    private void Update()
    {
        if (!Visible) return;
        shown = Mathf.MoveTowards(shown, TargetProgress, Time.unscaledDeltaTime * BarSpeed);
        fill.sizeDelta = new Vector2(BarWidth * shown, BarHeight);
        percent.text = Mathf.FloorToInt(shown * 100f) + "%";
    }

    private void OnDestroy()
    {
        Cancel();
        if (root) Destroy(root);
    }

    private void Build()
    {
        if (root) return;
        root = new GameObject("MelneRen loading screen", typeof(RectTransform));
        root.transform.SetParent(transform, false);
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Above the lobby, map screens and both HUDs.
        canvas.sortingOrder = 26000;
        var scaler = root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 1f;
        group = root.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false;

        var back = ArenaCardHud.Panel("Backdrop", root.transform, new ArenaHudRect(0, 0, 1, 1), ArenaCardHud.Navy, 0f).rectTransform;
        back.anchorMin = Vector2.zero; back.anchorMax = Vector2.one; back.offsetMin = back.offsetMax = Vector2.zero;
        // A 960-wide column centred on the screen.
        var column = ArenaCardHud.Rect("Loading column", root.transform, new ArenaHudRect(-480, -150, 960, 300));
        column.anchorMin = column.anchorMax = new Vector2(0.5f, 0.5f);
        var title = ArenaCardHud.Text("Title", column, new ArenaHudRect(0, 0, 960, 90), "MELNEREN", 72f, TextAlignmentOptions.Center, ArenaCardHud.Gold);
        title.characterSpacing = 12f;
        step = ArenaCardHud.Text("Step", column, new ArenaHudRect(0, 110, 960, 40), "", 30f, TextAlignmentOptions.Center, ArenaCardHud.Paper);
        ArenaCardHud.Panel("Bar", column, new ArenaHudRect(120 - 4, 170 - 4, BarWidth + 8, BarHeight + 8), ArenaCardHud.PanelColor, 11f);
        fill = ArenaCardHud.Panel("Bar fill", column, new ArenaHudRect(120, 170, 0, BarHeight), ArenaCardHud.Gold, 7f).rectTransform;
        detail = ArenaCardHud.Text("Detail", column, new ArenaHudRect(120, 200, BarWidth - 100, 30), "", 20f, TextAlignmentOptions.Left, ArenaCardHud.Muted);
        percent = ArenaCardHud.Text("Percent", column, new ArenaHudRect(120 + BarWidth - 100, 200, 100, 30), "0%", 20f, TextAlignmentOptions.Right, ArenaCardHud.Muted);
        root.SetActive(false);
    }
}
