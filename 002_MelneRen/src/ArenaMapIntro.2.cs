/*
 * Builds a hidden screen-space overlay canvas with two sliding door panels, a centre spinner with
 * a question mark and drifting dust, a full-screen fade and a title group, all drawn with four
 * textures generated in code. While Idle, each Draw call only fades the closed doors and spinner
 * in or out with the hover flag. After Play, Draw runs either the random sequence (names cycle,
 * land on the chosen map, doors open) or the fixed one (fade out, title reveal), and Finish
 * returns to Idle when its end time passes. Play also records the pose of up to two cameras and a
 * ground pivot for each, and Apply overwrites those cameras with a swing-down flight timed from
 * the same Play start. All timing uses unscaled time.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

// A short ceremony before a match starts: map names roll behind closed doors,
// the doors slide open, and the cameras swing down into their match views.
internal sealed class ArenaMapIntro : System.IDisposable
{
    /// <summary>
    /// Idle covers both the hidden state and the hover preview; Random and Fixed select Draw's
    /// branch and whether Apply delays the flight.
    /// </summary>
    private enum State { Idle, Random, Fixed }
    /// <summary>
    /// Seconds measured from Play: names roll until RollTime, the doors open from DoorsStart for
    /// DoorsTime, and the random flight starts at RandomFlyStart and lasts FlyTime.
    /// </summary>
    private const float RollTime = 1.25f;
    private const float DoorsStart = 1.6f;
    private const float DoorsTime = 0.95f;
    private const float RandomFlyStart = 1.45f;
    private const float FlyTime = 2.3f;
    private const float FixedFade = 0.7f;
    /// <summary>
    /// Ink is the dark outer colour and Glow the lighter centre colour of the backdrop gradient.
    /// </summary>
    private static readonly Color Ink = new Color(0.012f, 0.016f, 0.026f, 1f);
    private static readonly Color Glow = new Color(0.075f, 0.10f, 0.16f, 1f);

    private readonly GameObject root;
    private readonly Canvas canvas;
    private readonly RectTransform leftDoor, rightDoor, centre, titleGroup, lineLeft, lineRight;
    private readonly RawImage leftFace, rightFace, ring, fadeImage, closedFace;
    private readonly Image leftEdge, rightEdge;
    private readonly TextMeshProUGUI mark, kicker, nameText, title, titleKicker;
    private readonly RectTransform[] dust = new RectTransform[36];
    private readonly Image[] dustImages = new Image[36];
    /// <summary>
    /// Per particle: x is the horizontal position in -1..1, y the starting phase of its vertical
    /// loop in 0..1, and z a 0.4..1 factor for both rise speed and brightness.
    /// </summary>
    private readonly Vector3[] dustSeed = new Vector3[36];
    private readonly CanvasGroup doorsGroup, centreGroup, titleGroupAlpha;
    private readonly Texture2D faceTexture, ringTexture, dotTexture, edgeTexture;
    /// <summary>
    /// Filled by Edge so OpenDoors can recolour every glow strip together.
    /// </summary>
    private readonly System.Collections.Generic.List<RawImage> seamGlows = new System.Collections.Generic.List<RawImage>();
    /// <summary>
    /// Receives category, effect, volume and pitch; it may be null.
    /// </summary>
    private readonly System.Action<string, string, float, float> sound;
    private State state = State.Idle;
    /// <summary>
    /// started is the unscaled time of Play, hover the 0..1 preview progress, and nextName the time
    /// the next rolled name may appear.
    /// </summary>
    private float started, hover, nextName;
    private float ringAngle, dustClock, animatedAt;
    /// <summary>
    /// cameraHeld lets Apply drive the cameras; the three sound flags make each cue fire once per
    /// sequence and are cleared in Play.
    /// </summary>
    private bool cameraHeld, landedSound, doorsSound, titleSound;
    private string[] names = new string[0];
    private string finalName = "";
    private int shownName = -1;
    /// <summary>
    /// Slots exist only for cameras 0 and 1: the pose at Play, the ground point the flight orbits,
    /// and whether that camera existed.
    /// </summary>
    private readonly Vector3[] endPos = new Vector3[2];
    private readonly Vector3[] pivot = new Vector3[2];
    private readonly Quaternion[] endRot = new Quaternion[2];
    private readonly bool[] captured = new bool[2];
    internal bool Playing => state != State.Idle;
    private void Sound(string category, string effect, float volume = 1f, float pitch = 1f)
    {
        // Exceptions from the callback are swallowed so a failing sound cannot stop the animation.
        try { sound?.Invoke(category, effect, volume, pitch); } catch { }
    }
    /// <summary>
    /// True only during the first 1.75 s (RollTime + 0.5) of a random sequence; false while Idle or
    /// Fixed.
    /// </summary>
    internal bool Covering => state == State.Random && Time.unscaledTime - started < RollTime + 0.5f;

    internal ArenaMapIntro(System.Action<string, string, float, float> sound)
    {
        this.sound = sound;
        faceTexture = Radial();
        ringTexture = Ring();
        dotTexture = Dot();
        edgeTexture = EdgeGlow();
        // DontDestroyOnLoad keeps the overlay across scene loads; Dispose destroys it.
        root = new GameObject("MelneRen map intro", typeof(RectTransform));
        Object.DontDestroyOnLoad(root);
        canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 24940;
        CanvasScaler scaler = root.AddComponent<CanvasScaler>();
        // Scaling by height against a 1080-high reference means every pixel size below is in
        // 1080-tall units.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 1f;

        // closedFace shows the whole backdrop while shut; each door shows its half of the same
        // texture through uvRect, so the opened pair lines up with the closed image.
        RectTransform doors = Stretch("Doors", root.transform);
        doorsGroup = doors.gameObject.AddComponent<CanvasGroup>();
        doorsGroup.blocksRaycasts = false;
        closedFace = Raw("Closed face", doors, faceTexture, new Rect(0, 0, 1, 1));
        leftDoor = Stretch("Left door", doors);
        leftDoor.anchorMax = new Vector2(0.5f, 1f);
        rightDoor = Stretch("Right door", doors);
        rightDoor.anchorMin = new Vector2(0.5f, 0f);
        leftFace = Raw("Face", leftDoor, faceTexture, new Rect(0, 0, 0.5f, 1));
        rightFace = Raw("Face", rightDoor, faceTexture, new Rect(0.5f, 0, 0.5f, 1));
        leftEdge = Edge(leftDoor, true);
        rightEdge = Edge(rightDoor, false);
        // Each door grows 4 units, 2 on each side of its half, so the two overlap at the centre
        // line.
        leftDoor.sizeDelta = rightDoor.sizeDelta = new Vector2(4, 0);

        centre = Centred("Centre", root.transform, new Vector2(900, 900), Vector2.zero);
        centreGroup = centre.gameObject.AddComponent<CanvasGroup>();
        centreGroup.blocksRaycasts = false;
        for (int i = 0; i < dust.Length; i++)
        {
            RawImage image = new GameObject("Dust", typeof(RectTransform)).AddComponent<RawImage>();
            image.transform.SetParent(centre, false);
            image.texture = dotTexture;
            image.raycastTarget = false;
            RectTransform rect = image.rectTransform;
            rect.sizeDelta = Vector2.one * Random.Range(3f, 7f);
            dust[i] = rect;
            dustImages[i] = null;
            dustSeed[i] = new Vector3(Random.Range(-1f, 1f), Random.value, Random.Range(0.4f, 1f));
            // Dust starts fully transparent; Animate sets every particle's alpha each frame.
            image.color = new Color(1f, 0.8f, 0.4f, 0f);
        }
        ring = Raw("Ring", centre, ringTexture, new Rect(0, 0, 1, 1));
        Size(ring.rectTransform, new Vector2(520, 520), new Vector2(0, 40));
        ring.color = new Color(1f, 0.78f, 0.3f, 0.55f);
        mark = ArenaCardHud.Text("Mark", centre, new ArenaHudRect(0, 0, 600, 520), "?", 380f, TextAlignmentOptions.Center, ArenaCardHud.Gold);
        Centre(mark.rectTransform, new Vector2(600, 520), new Vector2(0, 40));
        mark.outlineColor = new Color(0.25f, 0.15f, 0.02f, 0.9f);
        mark.outlineWidth = 0.06f;
        kicker = ArenaCardHud.Text("Kicker", centre, new ArenaHudRect(0, 0, 700, 30), "RANDOM MAP", 22f, TextAlignmentOptions.Center, ArenaCardHud.Muted);
        // The kicker sits 262 units and the name 322 units below the centre group's middle.
        Centre(kicker.rectTransform, new Vector2(700, 30), new Vector2(0, -260 - 2));
        kicker.characterSpacing = 14f;
        nameText = ArenaCardHud.Text("Name", centre, new ArenaHudRect(0, 0, 900, 80), "", 64f, TextAlignmentOptions.Center, ArenaCardHud.Paper);
        Centre(nameText.rectTransform, new Vector2(900, 80), new Vector2(0, -260 - 62));
        nameText.outlineColor = new Color(0.02f, 0.03f, 0.06f, 0.9f);
        nameText.outlineWidth = 0.12f;

        // Full-screen copy of the backdrop used only by the fixed sequence, which fades it from
        // opaque to clear.
        RectTransform fadeRect = Stretch("Fade", root.transform);
        fadeImage = Raw("Fade", fadeRect, faceTexture, new Rect(0, 0, 1, 1));

        titleGroup = Centred("Title", root.transform, new Vector2(1200, 200), new Vector2(0, 300));
        titleGroupAlpha = titleGroup.gameObject.AddComponent<CanvasGroup>();
        titleGroupAlpha.blocksRaycasts = false;
        titleKicker = ArenaCardHud.Text("Title kicker", titleGroup, new ArenaHudRect(0, 0, 800, 28), "ENTERING", 20f, TextAlignmentOptions.Center, new Color(1, 1, 1, 0.85f));
        Centre(titleKicker.rectTransform, new Vector2(800, 28), new Vector2(0, 52));
        titleKicker.characterSpacing = 16f;
        title = ArenaCardHud.Text("Title name", titleGroup, new ArenaHudRect(0, 0, 1100, 96), "", 84f, TextAlignmentOptions.Center, ArenaCardHud.Gold);
        Centre(title.rectTransform, new Vector2(1100, 96), new Vector2(0, -6));
        title.outlineColor = new Color(0.02f, 0.03f, 0.06f, 0.95f);
        title.outlineWidth = 0.16f;
        lineLeft = Line(titleGroup, true);
        lineRight = Line(titleGroup, false);
        // Stays hidden until Draw sees a hover or Play runs.
        root.SetActive(false);
    }

    // The mode screen is covered by a hover animation before commit.
    internal void Draw(bool randomHovered)
    {
        // dt is capped at 0.05 s so one long frame cannot jump the hover fade.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
        if (state == State.Idle)
        {
            // A full fade takes 0.22 s; at dt 0.016 hover moves about 0.073 per frame.
            hover = Mathf.MoveTowards(hover, randomHovered ? 1f : 0f, dt / 0.22f);
            bool visible = hover > 0f;
            if (root.activeSelf != visible) root.SetActive(visible);
            if (!visible) return;
            canvas.sortingOrder = 24940;
            float p = Smooth(hover);
            doorsGroup.alpha = p;
            OpenDoors(0, 0);
            centreGroup.alpha = p;
            centre.localScale = Vector3.one * (0.94f + 0.06f * p);
            fadeImage.gameObject.SetActive(false);
            titleGroupAlpha.alpha = 0f;
            kicker.text = "";
            nameText.text = "";
            // The preview spins the ring at 20 degrees per second with dust at normal speed.
            Animate(Time.unscaledTime, 20f, 1f);
            return;
        }
        // From here a sequence runs, drawn above the preview order.
        if (!root.activeSelf) root.SetActive(true);
        canvas.sortingOrder = 26000;
        float t = Time.unscaledTime - started;
        if (state == State.Random)
        {
            fadeImage.gameObject.SetActive(false);
            titleGroupAlpha.alpha = 0f;
            doorsGroup.alpha = 1f;
            if (t < RollTime)
            {
                // nextName is 0 after Play, so the first name appears at once. Names advance
                // cyclically, and the gap grows with the square of roll progress: at t 0.625 (f
                // 0.5) it is lerp(0.05, 0.24, 0.25) = 0.0975 s. Click pitch rises from 1 to 1.25.
                if (Time.unscaledTime >= nextName && names.Length > 0)
                {
                    shownName = (shownName + 1) % names.Length;
                    nameText.text = names[shownName];
                    float f = t / RollTime;
                    Sound("UI", "Click", 0.55f, 1f + 0.25f * f);
                    nextName = Time.unscaledTime + Mathf.Lerp(0.05f, 0.24f, f * f);
                }
                nameText.color = Color.Lerp(ArenaCardHud.Paper, new Color(1, 1, 1, 0.75f), 0.5f);
                nameText.transform.localScale = Vector3.one;
            }
            else
            {
                // landed runs 0 to 1 over 0.35 s after the roll, moving the name from white to
                // gold and shrinking it from 1.18 to 1.
                nameText.text = finalName;
                float landed = Mathf.Clamp01((t - RollTime) / 0.35f);
                if (!landedSound)
                {
                    landedSound = true;
                    Sound("UI", "Unit Unlocked", 0.9f);
                }
                nameText.color = Color.Lerp(Color.white, ArenaCardHud.Gold, landed);
                nameText.transform.localScale = Vector3.one * (1f + 0.18f * (1f - Smooth(landed)));
            }
            kicker.text = "RANDOM MAP";
            // The ring's spin speed eases from 260 to 30 degrees per second over the roll, then
            // holds at 30.
            float p = t < RollTime ? Mathf.Lerp(260f, 30f, Smooth(t / RollTime)) : 30f;
            // openAmount is 0 until 1.6 s and reaches 1 at 2.55 s.
            float openAmount = EaseInOut(Mathf.Clamp01((t - DoorsStart) / DoorsTime));
            if (!doorsSound && t >= RandomFlyStart)
            {
                doorsSound = true;
                Sound("Effects", "FanBlow");
            }
            // The seam glow (crack) rises between 1.25 s and 1.6 s, just before the doors start
            // moving.
            OpenDoors(openAmount, Smooth(Mathf.Clamp01((t - RollTime) / 0.35f)));
            // The centre fades from 1.5 s to 2.2 s and grows by up to 45% as it goes.
            float fade = Mathf.Clamp01((t - DoorsStart + 0.1f) / FixedFade);
            centreGroup.alpha = 1f - Smooth(fade);
            // A 6% half-sine pulse over the 0.3 s after the name lands.
            float pulse = t > RollTime ? Mathf.Sin(Mathf.Clamp01((t - RollTime) / 0.3f) * Mathf.PI) * 0.06f : 0f;
            centre.localScale = Vector3.one * (1f + pulse + 0.45f * Smooth(fade));
            Animate(Time.unscaledTime, p, 1f + 1.5f * (1f - Mathf.Clamp01(t / RollTime)));
            // 3.75 s equals RandomFlyStart + FlyTime, so the random sequence ends when the camera
            // flight completes.
            if (t >= 3.75f) { Finish(); return; }
        }
        else
        {
            doorsGroup.alpha = 0f;
            centreGroup.alpha = 0f;
            // The fade goes from opaque to clear over FixedFade (0.7 s) along a smoothstep curve.
            float fadeOut = 1f - Mathf.Clamp01(t / FixedFade);
            fadeImage.gameObject.SetActive(fadeOut > 0f);
            fadeImage.color = new Color(1, 1, 1, fadeOut * fadeOut * (3 - 2 * fadeOut));
            // The title fades in from 0.2 s to 0.55 s, holds, then fades out from 1.55 s to 2.05
            // s.
            float reveal = Mathf.Clamp01((t - 0.2f) / 0.35f) * (1f - Mathf.Clamp01((t - 1.55f) / 0.5f));
            if (!titleSound && t >= 0.2f)
            {
                titleSound = true;
                Sound("UI", "Swosh", 0.45f, 1.1f);
            }
            titleGroupAlpha.alpha = Smooth(reveal);
            // The title drops 18 units into its place between 0.2 s and 0.8 s.
            titleGroup.anchoredPosition = new Vector2(0, 300 + 18 * (1f - Smooth(Mathf.Clamp01((t - 0.2f) / 0.6f))));
            float lineWidth = 260f * Smooth(Mathf.Clamp01((t - 0.25f) / FixedFade));
            lineLeft.sizeDelta = new Vector2(lineWidth, 2);
            lineRight.sizeDelta = new Vector2(lineWidth, 2);
            // The lines start at least 230 units from centre, or half the title width plus 30, so
            // they never cross the text.
            float gap = Mathf.Max(200f, title.preferredWidth * 0.5f) + 30f;
            lineLeft.anchoredPosition = new Vector2(-gap, -6);
            lineRight.anchoredPosition = new Vector2(gap, -6);
            // The fixed sequence ends at FlyTime, when its undelayed flight completes.
            if (t >= FlyTime) Finish();
        }
    }

    internal void Play(bool random, int map, int mapCount, Camera[] cameras)
    {
        state = random ? State.Random : State.Fixed;
        started = Time.unscaledTime;
        hover = 0f;
        // At least one name is kept even when mapCount is 0 or less; the roll starts at a random
        // one.
        names = new string[Mathf.Max(1, mapCount)];
        for (int i = 0; i < names.Length; i++) names[i] = ArenaMapSkins.Title(i);
        finalName = ArenaMapSkins.Title(map);
        shownName = Random.Range(0, names.Length);
        nextName = 0f;
        title.text = finalName;
        for (int i = 0; i < 2; i++)
        {
            // A camera counts as captured only if the array has that slot and Unity reports the
            // object as alive.
            captured[i] = cameras != null && i < cameras.Length && cameras[i];
            if (!captured[i]) continue;
            Transform t = cameras[i].transform;
            endPos[i] = t.position;
            endRot[i] = t.rotation;
            Vector3 forward = t.forward;
            // The pivot is where the camera's forward ray meets the plane y = 12. A camera at y 40
            // with forward.y -0.5 gives (12 - 40) / -0.5 = 56. A near-horizontal view, a hit
            // behind the camera or a hit beyond 400 uses 60 instead.
            float ground = 12f;
            float distance = Mathf.Abs(forward.y) > 0.05f ? (ground - t.position.y) / forward.y : 60f;
            if (distance <= 0f || distance > 400f) distance = 60f;
            pivot[i] = t.position + forward * distance;
        }
        cameraHeld = true;
        landedSound = doorsSound = titleSound = false;
        if (random) Sound("UI", "Swosh", 0.55f, 0.9f);
        else Sound("Effects", "FanBlow");
        root.SetActive(true);
        // Drawing at once puts the first frame of the sequence on screen in this same frame.
        Draw(false);
    }

    internal void Apply(Camera[] cameras)
    {
        if (!cameraHeld || cameras == null) return;
        float delay = state == State.Random ? RandomFlyStart : 0f;
        // Before the delay p stays 0, so a random sequence holds the cameras at their start pose
        // for 1.45 s.
        float p = Mathf.Clamp01((Time.unscaledTime - started - delay) / FlyTime);
        for (int i = 0; i < 2 && i < cameras.Length; i++)
        {
            Camera cam = cameras[i];
            if (!cam || !captured[i]) continue;
            float fov = ArenaCameraPreset.FieldOfView(cam.aspect);
            if (p >= 1f)
            {
                cam.transform.SetPositionAndRotation(endPos[i], endRot[i]);
                cam.fieldOfView = fov;
                continue;
            }
            // Cubic ease-out that drives the radius, the extra height, the roll and the widened
            // field of view.
            float vertical = 1f - Mathf.Pow(1f - p, 3f);
            float sign = i == 0 ? 1f : -1f;
            Vector3 offset = endPos[i] - pivot[i];
            float startRadius = Mathf.Lerp(2.6f, 1f, vertical);
            float angle = sign * 42f * (1f - EaseInOut(p));
            // The final offset from the pivot is scaled from 2.6x down to 1x, turned about the
            // vertical by up to 42 degrees (opposite ways for cameras 0 and 1) and raised by up to
            // 26 units. At p 0 the camera sits 2.6 times as far out, 42 degrees round and 26 units
            // higher, with 12 degrees of extra field of view.
            Vector3 rising = pivot[i] + Quaternion.Euler(0, angle, 0) * (offset * startRadius) + Vector3.up * (26f * (1f - vertical));
            // The camera looks at the pivot with up to 8 degrees of roll; from p 0.7 it slerps to
            // the unrolled look.
            Quaternion look = Quaternion.LookRotation(pivot[i] - rising, Vector3.up) * Quaternion.Euler(0, 0, sign * 8f * (1f - vertical));
            float arrive = Smooth(Mathf.Clamp01((p - 0.7f) / 0.3f));
            cam.transform.SetPositionAndRotation(rising, Quaternion.Slerp(look, Quaternion.LookRotation(pivot[i] - rising, Vector3.up), arrive));
            cam.fieldOfView = fov + 12f * (1f - vertical);
        }
        // Control is released only when the flight is done and the sequence has finished; until
        // then the final pose keeps being written.
        if (p >= 1f && state == State.Idle) cameraHeld = false;
    }

    /// <summary>
    /// Leaves cameraHeld alone, so Apply frees the cameras on its next call.
    /// </summary>
    private void Finish()
    {
        state = State.Idle;
        hover = 0f;
        root.SetActive(false);
    }

    /// <summary>
    /// o is the open fraction and crack the seam glow strength. Each door moves 1.02 of its width
    /// outward, so it fully clears the screen at o = 1. With both at 0, the single closed image
    /// replaces the door objects.
    /// </summary>
    private void OpenDoors(float o, float crack)
    {
        float width = leftDoor.rect.width;
        leftDoor.anchoredPosition = new Vector2(-width * o * 1.02f, 0);
        rightDoor.anchoredPosition = new Vector2(rightDoor.rect.width * o * 1.02f, 0);
        bool closed = o <= 0f && crack <= 0f;
        closedFace.enabled = closed;
        leftDoor.gameObject.SetActive(!closed);
        rightDoor.gameObject.SetActive(!closed);
        // The glow is gone once o reaches 0.625, where o times 1.6 reaches 1.
        float alpha = crack * (1f - Smooth(o * DoorsStart));
        Color seam = new Color(1f, 0.82f, 0.4f, alpha);
        leftEdge.color = seam;
        rightEdge.color = seam;
        foreach (RawImage glow in seamGlows) glow.color = new Color(1f, 0.75f, 0.3f, 0.45f * alpha);
    }

    private void Animate(float now, float spinSpeed, float dustSpeed)
    {
        // The ring angle and dust clock advance by each frame's step, so speed changes stay smooth.
        float step = Mathf.Max(0f, now - animatedAt);
        animatedAt = now;
        // Repeat keeps the accumulated rotation angle bounded.
        ringAngle = Mathf.Repeat(ringAngle - step * spinSpeed, 360f);
        dustClock += step * dustSpeed;
        ring.rectTransform.localEulerAngles = new Vector3(0, 0, ringAngle);
        // The question mark bobs 8 units around its 40-unit offset.
        mark.rectTransform.anchoredPosition = new Vector2(0, 40 + Mathf.Sin(now * 1.6f) * 8f);
        float glow = 0.5f + 0.5f * Mathf.Sin(now * 2.2f);
        mark.color = Color.Lerp(ArenaCardHud.Gold, new Color(1, 0.88f, 0.55f), glow * 0.5f);
        for (int i = 0; i < dust.Length; i++)
        {
            Vector3 seed = dustSeed[i];
            // Each particle loops upward at 0.05 times seed.z per clock unit, spanning -380 to
            // 440. The half-sine alpha fades it in at the bottom and out at the top, and a 12-unit
            // sway is added sideways.
            float y = Mathf.Repeat(seed.y + dustClock * 0.05f * seed.z, 1f);
            dust[i].anchoredPosition = new Vector2(seed.x * 430f + Mathf.Sin(now * 0.7f + i) * 12f, -340 - 40 + y * 820f);
            dust[i].GetComponent<RawImage>().color = new Color(1, 0.8f, 0.4f, 0.55f * seed.z * Mathf.Sin(y * Mathf.PI));
        }
    }

    /// <summary>
    /// Smoothstep on an input clamped to 0..1.
    /// </summary>
    private static float Smooth(float x)
    {
        x = Mathf.Clamp01(x);
        return x * x * (3f - 2f * x);
    }
    /// <summary>
    /// Cubic ease-in-out; for example 0.25 gives 0.0625 and 0.75 gives 0.9375.
    /// </summary>
    private static float EaseInOut(float x)
    {
        x = Mathf.Clamp01(x);
        return x < 0.5f ? 4f * x * x * x : 1f - Mathf.Pow(-2f * x + 2f, 3f) / 2f;
    }
    /// <summary>
    /// Fills the parent with zero margins.
    /// </summary>
    private static RectTransform Stretch(string name, Transform parent)
    {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        return rect;
    }
    private static RectTransform Centred(string name, Transform parent, Vector2 size, Vector2 at)
    {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        rect.SetParent(parent, false);
        Size(rect, size, at);
        return rect;
    }
    /// <summary>
    /// Centres anchors and pivot so size and position are measured from the parent's middle.
    /// </summary>
    private static void Size(RectTransform r, Vector2 size, Vector2 at)
    {
        r.pivot = r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
        r.sizeDelta = size;
        r.anchoredPosition = at;
    }
    private static void Centre(RectTransform r, Vector2 size, Vector2 at) => Size(r, size, at);
    /// <summary>
    /// Fills the parent and shows only the uv sub-rectangle of the texture.
    /// </summary>
    private static RawImage Raw(string name, Transform parent, Texture texture, Rect uv)
    {
        RawImage image = new GameObject(name, typeof(RectTransform)).AddComponent<RawImage>();
        image.transform.SetParent(parent, false);
        RectTransform r = image.rectTransform;
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.offsetMin = r.offsetMax = Vector2.zero;
        image.texture = texture;
        image.uvRect = uv;
        image.raycastTarget = false;
        return image;
    }
    /// <summary>
    /// Adds a 70-wide glow strip and a 2-wide seam on the door's inner edge. The right door's
    /// negative uv width mirrors the glow, so the bright end of the texture always touches the
    /// seam. It returns the seam, and the glow goes into seamGlows.
    /// </summary>
    private Image Edge(RectTransform door, bool left)
    {
        RawImage image = new GameObject("Seam glow", typeof(RectTransform)).AddComponent<RawImage>();
        image.transform.SetParent(door, false);
        RectTransform rect = image.rectTransform;
        rect.anchorMin = new Vector2(left ? 1f : 0f, 0);
        rect.anchorMax = new Vector2(left ? 1f : 0f, 1f);
        rect.pivot = new Vector2(left ? 1f : 0f, 0.5f);
        rect.sizeDelta = new Vector2(70, 0);
        rect.anchoredPosition = Vector2.zero;
        image.texture = edgeTexture;
        image.uvRect = left ? new Rect(0, 0, 1, 1) : new Rect(1, 0, -1, 1);
        image.color = new Color(1f, 0.75f, 0.3f, 0f);
        image.raycastTarget = false;
        seamGlows.Add(image);
        Image seam = new GameObject("Seam", typeof(RectTransform)).AddComponent<Image>();
        seam.transform.SetParent(door, false);
        RectTransform r = seam.rectTransform;
        r.anchorMin = new Vector2(left ? 1f : 0f, 0);
        r.anchorMax = new Vector2(left ? 1f : 0f, 1f);
        r.pivot = new Vector2(left ? 1f : 0f, 0.5f);
        r.sizeDelta = new Vector2(2, 0);
        r.anchoredPosition = Vector2.zero;
        seam.raycastTarget = false;
        return seam;
    }
    /// <summary>
    /// The pivot sits on the inner end, so raising the width grows the line outward from the title.
    /// </summary>
    private static RectTransform Line(Transform parent, bool left)
    {
        Image image = new GameObject(left ? "Line left" : "Line right", typeof(RectTransform)).AddComponent<Image>();
        image.transform.SetParent(parent, false);
        image.color = new Color(1f, 0.78f, 0.3f, 0.9f);
        image.raycastTarget = false;
        RectTransform r = image.rectTransform;
        r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
        r.pivot = new Vector2(left ? 1f : 0f, 0.5f);
        r.sizeDelta = new Vector2(0, 2);
        return r;
    }

    /// <summary>
    /// Gradient from Glow, centred at (0.5, 0.55) with the horizontal distance stretched by 1.6, to
    /// Ink at a distance of about 0.67. Apply(false, true) skips mipmaps and drops the CPU-side
    /// copy.
    /// </summary>
    private static Texture2D Radial()
    {
        Texture2D t = new Texture2D(256, 144, TextureFormat.RGB24, false) { name = "Map intro backdrop", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
        Color[] c = new Color[256 * 144];
        for (int y = 0; y < 144; y++)
        {
            for (int x = 0; x < 256; x++)
            {
                float dx = (x / 255f - 0.5f) * 1.6f, dy = y / 143f - 0.55f;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                c[y * 256 + x] = Color.Lerp(Glow, Ink, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(d * 1.5f)));
            }
        }
        t.SetPixels(c);
        t.Apply(false, true);
        return t;
    }
    private static Texture2D Ring()
    {
        const int size = 512;
        Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Map intro ring", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
        Color[] c = new Color[size * size];
        float middle = size / 2f - 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - middle, dy = y - middle;
                // d is the distance from the centre in units of the half-size. A sharp ring sits
                // at 0.92 and a fainter one at 0.86; the outer band 0.95..1 gets a tick every 15
                // degrees and full-strength marks at 45, 135, 225 and 315 degrees.
                float d = Mathf.Sqrt(dx * dx + dy * dy) / middle;
                float a = 0f;
                a = Mathf.Max(a, 1f - Mathf.Clamp01(Mathf.Abs(d - 0.92f) * middle / 1.6f));
                a = Mathf.Max(a, 0.45f * (1f - Mathf.Clamp01(Mathf.Abs(d - 0.86f) * middle)));
                float angle = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg + 360f;
                if (d > 0.95f && d < 1f && Mathf.Repeat(angle, 15f) < 1.4f) a = Mathf.Max(a, 0.9f);
                if (d > 0.95f && d < 1f && Mathf.Repeat(angle + 45f, 90f) < 0.9f) a = 1f;
                c[y * size + x] = new Color(1, 1, 1, a);
            }
        }
        t.SetPixels(c);
        t.Apply(false, true);
        return t;
    }
    private static Texture2D Dot()
    {
        const int size = 16;
        Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Map intro dust", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float dx = x - (size - 1) / 2f, dy = y - (size - 1) / 2f;
                float d = Mathf.Sqrt(dx * dx + dy * dy) / ((size - 1) / 2f);
                // Soft round dot whose alpha is (1 - d) squared, reaching 0 at the edge.
                t.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d)));
            }
        t.Apply(false, true);
        return t;
    }
    private static Texture2D EdgeGlow()
    {
        const int w = 64;
        Texture2D t = new Texture2D(w, 1, TextureFormat.RGBA32, false) { name = "Map intro seam", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
        for (int x = 0; x < w; x++)
        {
            float p = x / (float)(w - 1);
            // Alpha rises as p cubed, so the strip is clear at x 0 and opaque at x 63.
            t.SetPixel(x, 0, new Color(1, 1, 1, p * p * p));
        }
        t.Apply(false, true);
        return t;
    }

    public void Dispose()
    {
        // Destroys the canvas, then each generated texture that still exists.
        if (root) Object.Destroy(root);
        foreach (Texture2D texture in new[] { faceTexture, ringTexture, dotTexture, edgeTexture }) if (texture) Object.Destroy(texture);
    }
}
