/*
 * Builds a full-screen overlay canvas in code, with two curtain halves, a spinning ring with a
 * "?", a rolling map name and a title card, all on procedurally drawn textures. Draw advances it
 * each frame from unscaled time since Play, and Apply moves up to two match cameras along a fly-in
 * path. Play records the cameras' current poses as the landing poses and picks Random, Fixed or
 * Bubbles. Draw then runs that sequence until Finish returns to Idle and hides the root. While
 * Idle, Draw shows the closed curtain only while the random choice is hovered. Bubble-themed maps
 * hand drawing and camera progress to ArenaBubbleWipe.
 */
using UnityEngine;
using UnityEngine.UI;

// Map intro shown at the start of a match. A random map gets a curtain with a
// spinning "?" behind which the map names cycle, slowing until the drawn one
// lands, before the doors open while the cameras fly in. A fixed map gets a
// title card over the lit stage. A bubble-themed map plays a bubble wipe
// instead. The caller reads Covering to hide the real healthbars while the
// curtain is still closed.
internal sealed class ArenaMapIntro : System.IDisposable
{
    // Timings, in seconds from the start of the intro.
    private const float RollTime = 1.25f;   // names rolling
    /// <summary>
    /// The random intro lays out as: names roll from 0 to 1.25 s, cameras fly from 1.45 to 3.75 s
    /// (RandomFlyStart + FlyTime), and the doors open from 1.6 to 2.55 s.
    /// </summary>
    private const float DoorsStart = 1.6f;  // doors begin to open
    private const float DoorsTime = 0.95f;  // doors open
    private const float RandomFlyStart = 1.45f;
    /// <summary>
    /// In the fixed intro the cameras fly from 0 and Draw finishes at exactly this time, so the
    /// shot lands as the overlay goes.
    /// </summary>
    private const float FlyTime = 2.3f;     // camera fly-in
    /// <summary>
    /// Also sets how long the centre fades during the random intro and, in Apply, the progress
    /// (0.7) after which the camera's roll starts easing out.
    /// </summary>
    private const float FixedFade = 0.7f;   // fade duration

    private readonly GameObject root;
    private readonly Canvas canvas;
    private readonly string mapsDirectory;
    /// <summary>
    /// Filled by Edge, one glow per door, and recoloured by OpenDoors together with the seam lines.
    /// </summary>
    private readonly System.Collections.Generic.List<RawImage> seamGlows = new System.Collections.Generic.List<RawImage>();
    private readonly RectTransform leftDoor;
    private readonly RectTransform rightDoor;
    private readonly RectTransform centre;
    private readonly RectTransform titleGroup;
    private readonly RectTransform lineLeft;
    private readonly RectTransform lineRight;
    private readonly RawImage leftFace;
    private readonly RawImage rightFace;
    private readonly RawImage ring;
    private readonly RawImage fadeImage;
    private readonly RawImage closedFace;
    private readonly Image leftEdge;
    private readonly Image rightEdge;
    private readonly TMPro.TextMeshProUGUI mark;
    private readonly TMPro.TextMeshProUGUI kicker;
    private readonly TMPro.TextMeshProUGUI nameText;
    private readonly TMPro.TextMeshProUGUI title;
    private readonly TMPro.TextMeshProUGUI titleKicker;
    private readonly CanvasGroup doorsGroup;
    private readonly CanvasGroup centreGroup;
    private readonly CanvasGroup titleGroupAlpha;
    /// <summary>
    /// Three parallel arrays, one slot per dust mote; each seed holds a horizontal offset in -1..1,
    /// a starting height phase in 0..1 and a speed and brightness factor in 0.4..1.
    /// </summary>
    private readonly RectTransform[] dust = new RectTransform[36];
    private readonly Image[] dustImages = new Image[36];
    private readonly Vector3[] dustSeed = new Vector3[36];
    private readonly Texture2D faceTexture;
    private readonly Texture2D ringTexture;
    private readonly Texture2D dotTexture;
    private readonly Texture2D edgeTexture;
    /// <summary>
    /// Titles for every map index, cycled by shownName during the roll; finalName is the drawn
    /// map's title shown once the roll ends.
    /// </summary>
    private string[] names = new string[0];
    private string finalName = "";
    private int shownName = -1;
    /// <summary>
    /// Unscaled time at which the next name is shown; Play sets it to 0 so the first Draw shows a
    /// name at once.
    /// </summary>
    private float nextName;
    /// <summary>
    /// Set by CaptureCameras and cleared by the first Apply that sees Idle, so cameras are moved
    /// only while an intro runs and snapped to their end pose once afterwards.
    /// </summary>
    private bool cameraHeld;
    /// <summary>
    /// Per-camera data for indices 0 and 1: landing pose, orbit point, and whether that slot held a
    /// live camera.
    /// </summary>
    private readonly Vector3[] endPos = new Vector3[2];
    private readonly Vector3[] pivot = new Vector3[2];
    private readonly Quaternion[] endRot = new Quaternion[2];
    private readonly bool[] captured = new bool[2];

    private enum State { Idle, Random, Fixed, Bubbles }
    /// <summary>
    /// Set for a random pick of a bubble-themed map: the name roll plays first, then Draw switches
    /// to the bubble wipe at DoorsStart.
    /// </summary>
    private bool bubblesAfterRoll;
    private int bubblesMap;
    private State state = State.Idle;
    private ArenaBubbleWipe bubbles;
    private float started;
    /// <summary>
    /// Hover ramp from 0 to 1 while the random choice is hovered; it eases the "?" in and keeps the
    /// curtain up while it fades back out.
    /// </summary>
    private float hover;
    /// <summary>
    /// Last time passed to Animate, so the ring and dust advance by real elapsed time whichever
    /// branch of Draw calls it.
    /// </summary>
    private float animNow;
    private float ringAngle;
    private float dustTime;
    private readonly ArenaUiSounds sound;
    private bool landedSound, doorsSound, titleSound;
    /// <summary>
    /// Prefers the session's effect player over the UI sound object, and swallows any exception so
    /// a sound failure cannot break the intro.
    /// </summary>
    private void Sound(string category, string effect, float volume = 1f, float pitch = 1f)
    { try { if (play != null) play(category, effect, volume, pitch); else sound?.Effect(category, effect, volume, pitch); } catch { } }

    private static readonly Color Ink = new Color(0.012f, 0.016f, 0.026f, 1f);
    private static readonly Color Glow = new Color(0.075f, 0.1f, 0.16f, 1f);

    /// <summary>
    /// True from Play until Finish.
    /// </summary>
    internal bool Playing { get { return state != State.Idle; } }
    internal bool HideHealthbars { get { return state == State.Bubbles; } }
    // Curtain still closed while the game draws the chosen map under it.
    internal bool Covering { get { return state == State.Bubbles || state == State.Random && Time.unscaledTime - started < 1.75f; } }

    // The session hands over only its effect player; the maps sit in the plug-in's Assets/Maps.
    private readonly System.Action<string, string, float, float> play;
    /// <summary>
    /// Chains to the main constructor with the maps folder under the assembly's directory and no
    /// sound object, then stores the effect player so Sound uses it.
    /// </summary>
    internal ArenaMapIntro(System.Action<string, string, float, float> play) : this(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(MelneRen).Assembly.Location), "Assets", "Maps"), null) { this.play = play; }
    /// <summary>
    /// Keeps selecting true while hover is still above 0, so the "?" can fade out before Draw
    /// deactivates the root.
    /// </summary>
    internal void Draw(bool randomHovered) { Draw(randomHovered || hover > 0f, randomHovered); }
    internal ArenaMapIntro(string mapsDirectory, ArenaUiSounds sound)
    {
        this.mapsDirectory = mapsDirectory;
        this.sound = sound;
        // Built once per instance and destroyed in Dispose.
        faceTexture = Radial();
        ringTexture = Ring();
        dotTexture = Dot();
        edgeTexture = EdgeGlow();

        root = new GameObject("MelneRen map intro",
            typeof(RectTransform));
        // Keeps the overlay alive across scene loads; Dispose is what removes it.
        Object.DontDestroyOnLoad(root);
        canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Idle sorting order; Draw raises it to 26000 while an intro plays.
        canvas.sortingOrder = 24940;
        var scaler = root.AddComponent<CanvasScaler>();
        // Matching height fully means everything scales with screen height against 1080, whatever
        // the width.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 1f;

        // Two doors meeting at the centre, with a single face shown while shut.
        var doors = Stretch("Doors", root.transform);
        doorsGroup = doors.gameObject.AddComponent<CanvasGroup>();
        doorsGroup.blocksRaycasts = false;
        // Shown only while the curtain is fully shut; the halves show the left and right halves of
        // the same texture through their uv rects, so the split lines up with the single face.
        closedFace = Raw("Closed face", doors, faceTexture, new Rect(0f, 0f, 1f, 1f));
        leftDoor = Stretch("Left door", doors);
        leftDoor.anchorMax = new Vector2(0.5f, 1f);
        rightDoor = Stretch("Right door", doors);
        rightDoor.anchorMin = new Vector2(0.5f, 0f);
        leftFace = Raw("Face", leftDoor, faceTexture, new Rect(0f, 0f, 0.5f, 1f));
        rightFace = Raw("Face", rightDoor, faceTexture, new Rect(0.5f, 0f, 0.5f, 1f));
        leftEdge = Edge(leftDoor, true);
        rightEdge = Edge(rightDoor, false);
        // With stretched anchors this widens each half by 4 units, 2 past each side, so the halves
        // overlap at the centre and leave no gap.
        leftDoor.sizeDelta = rightDoor.sizeDelta = new Vector2(4f, 0f);

        centre = Centred("Centre", root.transform, new Vector2(900f, 900f), Vector2.zero);
        centreGroup = centre.gameObject.AddComponent<CanvasGroup>();
        centreGroup.blocksRaycasts = false;
        // Scatters 36 dust motes of 3 to 7 units with random seeds, all fully transparent until
        // Animate places and tints them.
        for (int i = 0; i < dust.Length; i++)
        {
            var raw = new GameObject("Dust", typeof(RectTransform))
                .AddComponent<RawImage>();
            raw.transform.SetParent(centre, false);
            raw.texture = dotTexture;
            raw.raycastTarget = false;
            var r = raw.rectTransform;
            r.sizeDelta = Vector2.one * Random.Range(3f, 7f);
            dust[i] = r;
            dustImages[i] = null;
            dustSeed[i] = new Vector3(Random.Range(-1f, 1f), Random.value, Random.Range(0.4f, 1f));
            raw.color = new Color(1f, 0.8f, 0.4f, 0f);
        }
        ring = Raw("Ring", centre, ringTexture, new Rect(0f, 0f, 1f, 1f));
        // Raised 40 units, the same offset as the "?", so the mark sits inside the ring.
        Size(ring.rectTransform, new Vector2(520f, 520f), new Vector2(0f, 40f));
        ring.color = new Color(1f, 0.78f, 0.3f, 0.55f);

        // The "?" inside the ring, with the kicker and the cycling map name below.
        mark = ArenaCardHud.Text("Mark", centre, new ArenaHudRect(0f, 0f, 600f, 520f), "?", 380f, TMPro.TextAlignmentOptions.Center, ArenaCardHud.Gold);
        Centre(mark.rectTransform, new Vector2(600f, 520f), new Vector2(0f, 40f));
        mark.outlineColor = new Color(0.25f, 0.15f, 0.02f, 0.9f);
        mark.outlineWidth = 0.06f;
        kicker = ArenaCardHud.Text("Kicker", centre, new ArenaHudRect(0f, 0f, 700f, 30f), "RANDOM MAP", 22f, TMPro.TextAlignmentOptions.Center, ArenaCardHud.Muted);
        Centre(kicker.rectTransform, new Vector2(700f, 30f), new Vector2(0f, -262f));
        kicker.characterSpacing = 14f;
        nameText = ArenaCardHud.Text("Name", centre, new ArenaHudRect(0f, 0f, 900f, 80f), "", 64f, TMPro.TextAlignmentOptions.Center, ArenaCardHud.Paper);
        Centre(nameText.rectTransform, new Vector2(900f, 80f), new Vector2(0f, -322f));
        nameText.outlineColor = new Color(0.02f, 0.03f, 0.06f, 0.9f);
        nameText.outlineWidth = 0.12f;

        // Full-screen dark layer that the fixed intro fades out.
        fadeImage = Raw("Fade", Stretch("Fade", root.transform), faceTexture, new Rect(0f, 0f, 1f, 1f));

        // The chosen map's name with the lines drawn either side of it, over
        // the already lit stage as the cameras settle.
        titleGroup = Centred("Title", root.transform, new Vector2(1200f, 200f), new Vector2(0f, 300f));
        titleGroupAlpha = titleGroup.gameObject.AddComponent<CanvasGroup>();
        titleGroupAlpha.blocksRaycasts = false;
        titleKicker = ArenaCardHud.Text("Title kicker", titleGroup, new ArenaHudRect(0f, 0f, 800f, 28f), "ENTERING", 20f, TMPro.TextAlignmentOptions.Center, new Color(1f, 1f, 1f, 0.85f));
        Centre(titleKicker.rectTransform, new Vector2(800f, 28f), new Vector2(0f, 52f));
        titleKicker.characterSpacing = 16f;
        title = ArenaCardHud.Text("Title name", titleGroup, new ArenaHudRect(0f, 0f, 1100f, 96f), "", 84f, TMPro.TextAlignmentOptions.Center, ArenaCardHud.Gold);
        Centre(title.rectTransform, new Vector2(1100f, 96f), new Vector2(0f, -6f));
        title.outlineColor = new Color(0.02f, 0.03f, 0.06f, 0.95f);
        title.outlineWidth = 0.16f;
        lineLeft = Line(titleGroup, true);
        lineRight = Line(titleGroup, false);

        // Stays hidden until Draw sees selecting or Play starts an intro.
        root.SetActive(false);
    }

    internal void Draw(bool selecting, bool randomHovered)
    {
        // Caps the step at 0.05 s so a frame hitch cannot jump the hover ramp.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
        if (state == State.Idle)
        {
            if (root.activeSelf != selecting) root.SetActive(selecting);
            if (!selecting) { hover = 0f; return; }
            // Ramps over 0.22 s; at 60 fps each frame adds about 0.076, so a full fade takes about
            // 13 frames.
            hover = Mathf.MoveTowards(hover, randomHovered ? 1f : 0f, dt / 0.22f);
            canvas.sortingOrder = 24940;
            float eased = Smooth(hover);
            doorsGroup.alpha = 1f;
            // Openness and crack both 0, so OpenDoors shows the single closed face.
            OpenDoors(0f, 0f);
            // The ? fades in and grows while the random choice is hovered.
            centreGroup.alpha = eased;
            centre.localScale = Vector3.one * (0.94f + 0.06f * eased);
            fadeImage.gameObject.SetActive(false);
            titleGroupAlpha.alpha = 0f;
            kicker.text = "";
            nameText.text = "";
            // Idle spin is 20 degrees a second with dust at normal speed.
            Animate(Time.unscaledTime, 20f, 1f);
            return;
        }
        if (!root.activeSelf) root.SetActive(true);
        // Raised above the idle order while an intro plays.
        canvas.sortingOrder = 26000;
        if (state == State.Bubbles)
        {
            // The wipe draws itself; the intro only waits for it to report Finished.
            if (bubbles.Finished) Finish();
            else bubbles.Draw();
            return;
        }
        float elapsed = Time.unscaledTime - started;

        if (state == State.Random)
        {
            fadeImage.gameObject.SetActive(false);
            titleGroupAlpha.alpha = 0f;
            doorsGroup.alpha = 1f;
            // The ring spins fast while the names roll and slows as they settle.
            float bounce = elapsed < RollTime
                ? Mathf.Lerp(260f, 30f, Smooth(elapsed / RollTime))
                : 30f;
            // Door openness: 0 until 1.6 s, reaching 1 at 2.55 s with a cubic ease in and out.
            float o = EaseInOut(Mathf.Clamp01((elapsed - DoorsStart) / DoorsTime));

            // A short pop of the centre as the drawn name lands.
            float pop = elapsed > RollTime
                ? Mathf.Sin(Mathf.Clamp01((elapsed - RollTime) / 0.3f) * Mathf.PI) * 0.06f
                : 0f;

            // Cycle the names, slowing down until the drawn one lands.
            if (elapsed < RollTime)
            {
                // Names advances through every title in order from the random start index,
                // wrapping at the end.
                if (Time.unscaledTime >= nextName && names.Length > 0)
                {
                    shownName = (shownName + 1) % names.Length;
                    nameText.text = names[shownName];
                    // A click per name, rising in pitch as the roll slows.
                    float tNow = elapsed / RollTime;
                    // Pitch rises from 1 to 1.25 across the roll.
                    Sound("UI", "Click", 0.55f, 1f + 0.25f * tNow);
                    // Gap between names grows from 0.05 s to 0.24 s with the square of progress;
                    // halfway through it is 0.05 + 0.19 × 0.25 ≈ 0.0975 s.
                    nextName = Time.unscaledTime + Mathf.Lerp(0.05f, 0.24f, tNow * tNow);
                }
                nameText.color = Color.Lerp(ArenaCardHud.Paper,
                    new Color(1f, 1f, 1f, 0.75f), 0.5f);
                nameText.transform.localScale = Vector3.one;
            }
            else
            {
                // Once the roll ends the drawn title replaces whatever name was showing.
                nameText.text = finalName;
                // Over 0.35 s the name turns from white to gold and shrinks from 1.18 to normal
                // scale.
                float landed = Mathf.Clamp01((elapsed - RollTime) / 0.35f);
                if (!landedSound)
                {
                    landedSound = true;
                    Sound("UI", "Unit Unlocked", 0.9f, 1f);
                }
                nameText.color = Color.Lerp(Color.white, ArenaCardHud.Gold, landed);
                nameText.transform.localScale = Vector3.one * (1f + 0.18f * (1f - Smooth(landed)));
            }
            kicker.text = "RANDOM MAP";
            // Switches to the bubble wipe before the doors open, hides every curtain layer and
            // shows the drawn map's skin under the wipe.
            if (bubblesAfterRoll && elapsed >= DoorsStart)
            {
                bubblesAfterRoll = false;
                state = State.Bubbles;
                centreGroup.alpha = titleGroupAlpha.alpha = doorsGroup.alpha = 0f;
                fadeImage.gameObject.SetActive(false);
                ArenaMapSkins.Current?.Show(bubblesMap);
                bubbles.Begin();
                bubbles.Draw();
                return;
            }

            // Played once at 1.45 s, when the cameras start to fly.
            if (!doorsSound && elapsed >= RandomFlyStart)
            {
                doorsSound = true;
                Sound("Effects", "FanBlow", 1f, 1f);
            }
            // The crack value brings in the seam glow over 0.35 s after the roll, just before the
            // doors part.
            OpenDoors(o, Smooth(Mathf.Clamp01((elapsed - RollTime) / 0.35f)));

            // The centre fades and grows as the doors open.
            centreGroup.alpha = 1f - Smooth(Mathf.Clamp01((elapsed - DoorsStart + 0.1f) / FixedFade));
            float diving = Smooth(Mathf.Clamp01((elapsed - DoorsStart + 0.1f) / FixedFade));
            centre.localScale = Vector3.one * (1f + pop + 0.45f * diving);
            // Dust moves 2.5 times faster at the start of the roll and slows to normal speed by
            // its end.
            Animate(Time.unscaledTime, bounce, 1f + 1.5f * (1f - Mathf.Clamp01(elapsed / RollTime)));
            // 3.75 s equals RandomFlyStart plus FlyTime, so Finish comes as the cameras land.
            if (elapsed >= 3.75f) Finish();
        }
        else
        {
            doorsGroup.alpha = 0f;
            centreGroup.alpha = 0f;
            // At a fixed stage the map is already lit; any leftover darkness
            // eases off in time with the cameras.
            float fade = 1f - Mathf.Clamp01(elapsed / FixedFade);
            fadeImage.gameObject.SetActive(fade > 0f);
            fadeImage.color = new Color(1f, 1f, 1f, fade * fade * (3f - 2f * fade));
            // Title visibility: fades in from 0.2 s to 0.55 s, holds, then fades out from 1.55 s
            // to 2.05 s.
            float tt = Mathf.Clamp01((elapsed - 0.2f) / 0.35f)
                * (1f - Mathf.Clamp01((elapsed - 1.55f) / 0.5f));
            if (!titleSound && elapsed >= 0.2f)
            {
                titleSound = true;
                Sound("UI", "Swosh", 0.45f, 1.1f);
            }
            titleGroupAlpha.alpha = Smooth(tt);
            titleGroup.anchoredPosition = new Vector2(0f,
                300f + 18f * (1f - Smooth(Mathf.Clamp01((elapsed - 0.2f) / 0.6f))));
            // Lines grow from 0 to 260 units between 0.25 s and 0.95 s.
            float tl = 260f * Smooth(Mathf.Clamp01((elapsed - 0.25f) / FixedFade));
            lineLeft.sizeDelta = new Vector2(tl, 2f);
            lineRight.sizeDelta = new Vector2(tl, 2f);
            // Lines start half the title width out, at least 200, plus 30; a 600-wide title puts
            // them at ±330, and their pivots make them grow outward from there.
            float gap = Mathf.Max(200f, title.preferredWidth * 0.5f) + 30f;
            lineLeft.anchoredPosition = new Vector2(-gap, -6f);
            lineRight.anchoredPosition = new Vector2(gap, -6f);
            if (elapsed >= FlyTime) Finish();
        }
    }

    /// <summary>
    /// Starts an intro for the given map; cameras are captured first so their current poses become
    /// the landing poses.
    /// </summary>
    internal void Play(bool random, int map, int mapCount, Camera[] cameras)
    {
        bubbles?.Hide();
        CaptureCameras(cameras);
        var skins = ArenaMapSkins.Current;
        // Theme is null when no skins are loaded, so such maps take the random or fixed path.
        var theme = skins?.ThemeOf(map);
        bubblesAfterRoll = false;
        // A random bubble map only arms the switch and falls through to the normal random setup,
        // so the name roll still plays first.
        if (theme == ArenaMapTheme.BikiniBottom && random)
        {
            bubblesAfterRoll = true;
            bubblesMap = map;
            // The wipe is created on first need, loading frames from the theme's Transition
            // folder, and reused by later intros.
            if (bubbles == null)
            {
                var frames = System.IO.Path.Combine(mapsDirectory, theme.Folder, "Transition");
                bubbles = new ArenaBubbleWipe(root.transform, frames, sound);
            }
        }
        else if (theme == ArenaMapTheme.BikiniBottom)
        {
            // A fixed bubble map skips the curtain entirely; the camera fly follows the wipe's own
            // progress instead of elapsed time.
            state = State.Bubbles;
            hover = 0f;
            centreGroup.alpha = titleGroupAlpha.alpha = doorsGroup.alpha = 0f;
            fadeImage.gameObject.SetActive(false);
            if (bubbles == null)
            {
                var frames = System.IO.Path.Combine(mapsDirectory, theme.Folder, "Transition");
                bubbles = new ArenaBubbleWipe(root.transform, frames, sound);
            }
            skins.Show(map);
            root.SetActive(true);
            bubbles.Begin();
            // Drawn at once so the first frame already shows the intro.
            Draw(false, false);
            return;
        }
        state = random ? State.Random : State.Fixed;
        started = Time.unscaledTime;
        hover = 0f;
        // Always at least one entry, so the roll has a name to show even when the map count is 0.
        names = new string[Mathf.Max(1, mapCount)];
        for (int i = 0; i < names.Length; i++) names[i] = ArenaMapSkins.Title(i);
        finalName = ArenaMapSkins.Title(map);
        // The roll starts at a random title rather than always the first.
        shownName = Random.Range(0, names.Length);
        nextName = 0f;
        title.text = finalName;
        landedSound = doorsSound = titleSound = false;
        // A swoosh for a random map, the fan blow for a fixed one.
        if (random)
            Sound("UI", "Swosh", 0.55f, 0.9f);
        else
            Sound("Effects", "FanBlow", 1f, 1f);
        root.SetActive(true);
        Draw(false, false);
    }

    // Where each camera lands and the stage point it orbits round.
    private void CaptureCameras(Camera[] cameras)
    {
        cameraHeld = true;
        for (int i = 0; i < 2; i++)
        {
            captured[i] = cameras != null && i < cameras.Length && cameras[i];
            if (!captured[i]) continue;
            var t = cameras[i].transform;
            endPos[i] = t.position;
            endRot[i] = t.rotation;
            var f = t.forward;
            const float lookY = 12f;
            // Orbit point is where the forward ray reaches height 12; a camera at y 40 looking
            // down with forward.y −0.5 gives d = 56. Near-flat views, a point behind the camera,
            // or one over 400 away fall back to 60.
            float d = Mathf.Abs(f.y) > 0.05f ? (lookY - t.position.y) / f.y : 60f;
            if (d <= 0f || d > 400f) d = 60f;
            pivot[i] = t.position + f * d;
        }
    }

    // Called after the game has placed this frame's cameras: each starts
    // raised, further out and swung round its pivot, then eases back to the
    // pose it had when the intro started.
    internal void Apply(Camera[] cameras)
    {
        // Nothing to do unless a capture happened; while Idle, progress stays 1 so the cameras are
        // put back on their landing poses.
        if (!cameraHeld || cameras == null) return;
        float e = 1f;
        if (state == State.Bubbles) e = bubbles.Progress;
        else if (state != State.Idle)
        {
            // In the random intro progress stays 0, holding the cameras at their far start pose,
            // until 1.45 s.
            float start = state == State.Random ? RandomFlyStart : 0f;
            e = Mathf.Clamp01((Time.unscaledTime - started - start) / FlyTime);
        }
        for (int i = 0; i < 2 && i < cameras.Length; i++)
        {
            var cam = cameras[i];
            if (!cam || !captured[i]) continue;
            // Base field of view comes from the preset for this camera's aspect; the fly-in widens
            // it by up to 12 degrees.
            float fov = ArenaCameraPreset.FieldOfView(cam.aspect);
            if (e >= 1f)
            {
                // At full progress the camera snaps exactly to its captured pose.
                cam.transform.SetPositionAndRotation(endPos[i], endRot[i]);
                cam.fieldOfView = fov;
                continue;
            }
            float t = 1f - Mathf.Pow(1f - e, 3f); // easeOutCubic
            // The two cameras swing round their pivots in opposite directions.
            float dir = i == 0 ? 1f : -1f;
            var arm = endPos[i] - pivot[i];
            // At progress 0 the camera is swung 42 degrees, 2.6 times farther out and 26 units
            // higher; at progress 0.5, t = 0.875, so pull is 1.2, height 3.25 and swing 21
            // degrees.
            float swing = dir * 42f * (1f - EaseInOut(e));
            float pull = Mathf.Lerp(2.6f, 1f, t);
            Vector3 a = pivot[i] + Quaternion.Euler(0f, swing, 0f) * (arm * pull)
                + Vector3.up * (26f * (1f - t));
            var lookRot = Quaternion.LookRotation(pivot[i] - a, Vector3.up);
            // Adds up to 8 degrees of roll, opposite for each camera, shrinking as the camera
            // settles.
            var rot = lookRot * Quaternion.Euler(0f, 0f, dir * 8f * (1f - t));
            // From progress 0.7 to 1.0 the rolled rotation blends into the plain look-at.
            float props = Smooth(Mathf.Clamp01((e - FixedFade) / 0.3f));
            cam.transform.SetPositionAndRotation(a, Quaternion.Slerp(rot, lookRot, props));
            cam.fieldOfView = fov + 12f * (1f - t);
        }
        if (state == State.Idle) cameraHeld = false;
    }

    /// <summary>
    /// Returns to Idle and hides everything; the next Apply then releases the cameras.
    /// </summary>
    private void Finish()
    {
        state = State.Idle;
        hover = 0f;
        bubbles?.Hide();
        root.SetActive(false);
    }

    /// <summary>
    /// Openness o slides each half out by 1.02 times its width, fully off screen at 1; crack sets
    /// the seam glow. With both at 0 the halves are hidden and the single face shows.
    /// </summary>
    private void OpenDoors(float o, float crack)
    {
        float width = leftDoor.rect.width;
        leftDoor.anchoredPosition = new Vector2(-width * o * 1.02f, 0f);
        rightDoor.anchoredPosition = new Vector2(rightDoor.rect.width * o * 1.02f, 0f);
        bool movedFinal = o <= 0f && crack <= 0f;
        closedFace.enabled = movedFinal;
        leftDoor.gameObject.SetActive(!movedFinal);
        rightDoor.gameObject.SetActive(!movedFinal);

        // Glow is crack scaled by how shut the doors are and is gone once o reaches 0.625; at o =
        // 0.3 it is about crack × 0.53.
        float edge = crack * (1f - Smooth(o * DoorsStart));
        var hot = new Color(1f, 0.82f, 0.4f, edge);
        leftEdge.color = rightEdge.color = hot;
        foreach (var g in seamGlows) g.color = new Color(1f, 0.75f, 0.3f, 0.45f * edge);
    }

    /// <summary>
    /// Advances ring and dust by real time since the last call, never backwards, and wraps the ring
    /// angle at 360 degrees.
    /// </summary>
    private void Animate(float now, float spinSpeed, float dustSpeed)
    {
        float step = Mathf.Max(0f, now - animNow);
        animNow = now;
        ringAngle = Mathf.Repeat(ringAngle + step * spinSpeed, 360f);
        dustTime += step * dustSpeed;
        ring.rectTransform.localEulerAngles = new Vector3(0f, 0f, -ringAngle);
        // The "?" bobs 8 units about its 40-unit offset.
        mark.rectTransform.anchoredPosition = new Vector2(0f, 40f + Mathf.Sin(now * DoorsStart) * 8f);
        float pulse = 0.5f + 0.5f * Mathf.Sin(now * 2.2f);
        mark.color = Color.Lerp(ArenaCardHud.Gold, new Color(1f, 0.88f, 0.55f), pulse * 0.5f);
        for (int i = 0; i < dust.Length; i++)
        {
            var s = dustSeed[i];
            // Each mote rises at its own speed from −380 to 440 units and wraps, with alpha
            // following a sine so it fades at both ends of its path.
            float y = Mathf.Repeat(s.y + dustTime * 0.05f * s.z, 1f);
            dust[i].anchoredPosition = new Vector2(
                s.x * 430f + Mathf.Sin(now * 0.7f + i) * 12f, -380f + y * 820f);
            dust[i].GetComponent<RawImage>().color = new Color(1f, 0.8f, 0.4f, 0.55f * s.z * Mathf.Sin(y * Mathf.PI));
        }
    }

    /// <summary>
    /// Smoothstep on a clamped input: 0 → 0, 0.5 → 0.5, 1 → 1 with flat ends.
    /// </summary>
    private static float Smooth(float x)
    {
        x = Mathf.Clamp01(x);
        return x * x * (3f - 2f * x);
    }

    /// <summary>
    /// Cubic ease in and out on a clamped input: 0.25 → 0.0625, 0.75 → 0.9375.
    /// </summary>
    private static float EaseInOut(float x)
    {
        x = Mathf.Clamp01(x);
        return x < 0.5f ? 4f * x * x * x : 1f - Mathf.Pow(-2f * x + 2f, 3f) / 2f;
    }

    /// <summary>
    /// New rect filling its parent edge to edge.
    /// </summary>
    private static RectTransform Stretch(string name, Transform parent)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        return rect;
    }

    /// <summary>
    /// New rect anchored and pivoted at the parent's centre, with a given size and offset.
    /// </summary>
    private static RectTransform Centred(string name, Transform parent,
        Vector2 size, Vector2 at)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        Size(rect, size, at);
        return rect;
    }

    private static void Size(RectTransform r, Vector2 size, Vector2 at)
    {
        r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
        r.sizeDelta = size;
        r.anchoredPosition = at;
    }
    private static void Centre(RectTransform r, Vector2 size, Vector2 at) => Size(r, size, at);

    /// <summary>
    /// Full-parent raw image showing only the uv sub-rectangle of the texture, not clickable.
    /// </summary>
    private static RawImage Raw(string name, Transform parent, Texture texture, Rect uv)
    {
        var raw = new GameObject(name, typeof(RectTransform)).AddComponent<RawImage>();
        raw.transform.SetParent(parent, false);
        var r = raw.rectTransform;
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.offsetMin = r.offsetMax = Vector2.zero;
        raw.texture = texture;
        raw.uvRect = uv;
        raw.raycastTarget = false;
        return raw;
    }

    /// <summary>
    /// Adds a 70-unit glow and a 2-unit seam line on the door's inner edge; the right door's glow
    /// flips its uv with a negative width so the bright end faces the seam on both sides. Returns
    /// the seam line, whose colour OpenDoors sets.
    /// </summary>
    private Image Edge(RectTransform door, bool left)
    {
        var raw = new GameObject("Seam glow", typeof(RectTransform))
            .AddComponent<RawImage>();
        raw.transform.SetParent(door, false);
        var r = raw.rectTransform;
        r.anchorMin = new Vector2(left ? 1f : 0f, 0f);
        r.anchorMax = new Vector2(left ? 1f : 0f, 1f);
        r.pivot = new Vector2(left ? 1f : 0f, 0.5f);
        r.sizeDelta = new Vector2(70f, 0f);
        r.anchoredPosition = Vector2.zero;
        raw.texture = edgeTexture;
        raw.uvRect = left ? new Rect(0f, 0f, 1f, 1f) : new Rect(1f, 0f, -1f, 1f);
        raw.color = new Color(1f, 0.75f, 0.3f, 0f);
        raw.raycastTarget = false;
        seamGlows.Add(raw);

        var image = new GameObject("Seam", typeof(RectTransform)).AddComponent<Image>();
        image.transform.SetParent(door, false);
        var rr = image.rectTransform;
        rr.anchorMin = new Vector2(left ? 1f : 0f, 0f);
        rr.anchorMax = new Vector2(left ? 1f : 0f, 1f);
        rr.pivot = new Vector2(left ? 1f : 0f, 0.5f);
        rr.sizeDelta = new Vector2(2f, 0f);
        rr.anchoredPosition = Vector2.zero;
        image.raycastTarget = false;
        return image;
    }

    // 2px gold lines either side of the title.
    private static RectTransform Line(Transform parent, bool left)
    {
        var image = new GameObject(left ? "Line left" : "Line right", typeof(RectTransform)).AddComponent<Image>();
        image.transform.SetParent(parent, false);
        image.color = new Color(1f, 0.78f, 0.3f, 0.9f);
        image.raycastTarget = false;
        var r = image.rectTransform;
        r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
        r.pivot = new Vector2(left ? 1f : 0f, 0.5f);
        r.sizeDelta = new Vector2(0f, 2f);
        return r;
    }

    // Dark backdrop, slightly lighter towards the centre.
    private static Texture2D Radial()
    {
        Texture2D t = new Texture2D(256, 144, TextureFormat.RGB24, false)
        {
            name = "Map intro backdrop",
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        var pixels = new Color[256 * 144];
        for (int y = 0; y < 144; y++)
            for (int x = 0; x < 256; x++)
            {
                float dx = (x / 255f - 0.5f) * 1.6f;
                float dy = y / 143f - 0.55f;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                pixels[y * 256 + x] = Color.Lerp(Glow, Ink, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(d * 1.5f)));
            }
        t.SetPixels(pixels);
        // No mipmaps, and the pixel copy is released once uploaded.
        t.Apply(false, true);
        return t;
    }

    // The ring behind the "?".
    private static Texture2D Ring()
    {
        Texture2D t = new Texture2D(512, 512, TextureFormat.RGBA32, false)
        {
            name = "Map intro ring",
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        var pixels = new Color[512 * 512];
        float c = 255.5f;
        for (int y = 0; y < 512; y++)
            for (int x = 0; x < 512; x++)
            {
                float dx = x - c;
                float dy = y - c;
                float d = Mathf.Sqrt(dx * dx + dy * dy) / c;
                float a = 0f;
                // Heavy outer band plus a thin echo band inside it.
                a = Mathf.Max(a, 1f - Mathf.Clamp01(Mathf.Abs(d - 0.92f) * c / 1.6f));
                a = Mathf.Max(a, 0.45f * (1f - Mathf.Clamp01(Mathf.Abs(d - 0.86f) * c / 1f)));
                // Dashes around the outer edge.
                float ang = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg + 360f;
                // Dashes every 15 degrees, 1.4 degrees wide, in the outermost 5 percent of the
                // radius.
                if (d > 0.95f && d < 1f && Mathf.Repeat(ang, 15f) < 1.4f)
                    a = Mathf.Max(a, 0.9f);
                // Four marks on the diagonals.
                if (d > 0.95f && d < 1f && Mathf.Repeat(ang + 45f, 90f) < 0.9f)
                    a = 1f;
                pixels[y * 512 + x] = new Color(1f, 1f, 1f, a);
            }
        t.SetPixels(pixels);
        t.Apply(false, true);
        return t;
    }

    private static Texture2D Dot()
    {
        Texture2D t = new Texture2D(16, 16, TextureFormat.RGBA32, false)
        {
            name = "Map intro dust",
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
            {
                float dx = x - 7.5f;
                float dy = y - 7.5f;
                float d = Mathf.Sqrt(dx * dx + dy * dy) / 7.5f;
                // Alpha falls off as (1 − d)², reaching 0 at the 7.5-pixel radius.
                t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d)));
            }
        t.Apply(false, true);
        return t;
    }

    // Horizontal gradient, strongest at the far end.
    private static Texture2D EdgeGlow()
    {
        Texture2D t = new Texture2D(64, 1, TextureFormat.RGBA32, false)
        {
            name = "Map intro seam",
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        for (int x = 0; x < 64; x++)
        {
            // Cubic ramp: halfway along the alpha is only 0.125.
            float f = x / 63f;
            t.SetPixel(x, 0, new Color(1f, 1f, 1f, f * f * f));
        }
        t.Apply(false, true);
        return t;
    }

    /// <summary>
    /// Destroying the root removes every child built here; the textures are destroyed separately
    /// because HideAndDontSave objects are not unloaded automatically.
    /// </summary>
    public void Dispose()
    {
        bubbles?.Dispose();
        if (root) Object.Destroy(root);
        foreach (var texture in new[] { faceTexture, ringTexture, dotTexture, edgeTexture })
            if (texture) Object.Destroy(texture);
    }
}
