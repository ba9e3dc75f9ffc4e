/*
 * Shows a full-screen UI transition driven by real time, so it ignores the time scale. The
 * constructor first tries a frame clip made of a JSON layout, PNG atlases and a WAV soundtrack. If
 * any part fails, it builds seeded procedural bubbles instead. Begin shows the wipe, starts the
 * clock and plays any audio. Draw is called each frame, Finished reports the end, Hide stops
 * everything, and Dispose frees the textures and clip it made.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

internal sealed class ArenaBubbleWipe : IDisposable
{
    [Serializable]
    private sealed class ClipLayout
    {
        public float fps;
        public int width, height, padding, columns, rows;
        /// <summary>
        /// One entry per frame: an atlas tile index, or -1 to show nothing.
        /// </summary>
        public int[] tiles;
    }

    private sealed class Bubble
    {
        internal RawImage Image;
        internal float Lane, Delay, Travel, Diameter, Phase;
        internal Color Tint;
    }

    private const float FallbackDuration = 1.55f;
    private const int Columns = 9, Waves = 6;
    private readonly RectTransform root;
    private ClipLayout layout;
    private Texture2D[] atlases;
    private RawImage clipImage;
    private AudioSource source;
    private AudioClip soundtrack;
    private Texture2D bubbleArt;
    private Bubble[] bubbles;
    private float started, duration = FallbackDuration;
    private int displayedTile;

    private float Elapsed => Time.realtimeSinceStartup - started;
    internal float Progress => Mathf.Clamp01(Elapsed / duration);
    /// <summary>
    /// Ends after the duration, or up to .25 s later while the soundtrack is still playing.
    /// </summary>
    internal bool Finished => Elapsed >= duration && (!source || !source.isPlaying || Elapsed >= duration + .25f);

    internal ArenaBubbleWipe(Transform parent, string folder, ArenaUiSounds uiSounds)
    {
        root = new GameObject("Rising bubble wipe", typeof(RectTransform)).transform as RectTransform;
        root.SetParent(parent, false);
        root.anchorMin = Vector2.zero;
        root.anchorMax = Vector2.one;
        root.offsetMin = root.offsetMax = Vector2.zero;
        if (!TryLoadClip(folder, uiSounds)) BuildFallback();
        // Starts hidden until Begin.
        Hide();
    }

    private bool TryLoadClip(string folder, ArenaUiSounds uiSounds)
    {
        try
        {
            var data = JsonUtility.FromJson<ClipLayout>(File.ReadAllText(Path.Combine(folder, "clip.json")));
            // Each tile must lie in -1 up to the frame count, and at least one must be drawable.
            if (data == null || data.fps < 1 || data.fps > 120 || data.width < 2 || data.height < 2 ||
                data.width > 2048 || data.height > 2048 || data.padding < 0 || data.padding > 8 ||
                data.columns < 1 || data.columns > 8 || data.rows < 1 || data.rows > 8 ||
                data.tiles == null || data.tiles.Length == 0 || data.tiles.Length > 720 ||
                data.tiles.Any(tile => tile < -1 || tile >= data.tiles.Length) || data.tiles.Max() < 0)
                throw new InvalidDataException("Invalid bubble clip layout.");
            int tilesPerAtlas = data.columns * data.rows;
            int atlasWidth = (data.width + data.padding * 2) * data.columns;
            int atlasHeight = (data.height + data.padding * 2) * data.rows;
            if (Mathf.Max(atlasWidth, atlasHeight) > SystemInfo.maxTextureSize)
                throw new InvalidDataException("Bubble clip atlas exceeds the supported texture size.");
            // With 4 × 4 tiles per atlas and a highest tile of 40, this loads 40 / 16 + 1 = 3
            // atlases.
            atlases = new Texture2D[1 + data.tiles.Max() / tilesPerAtlas];
            for (int atlasIndex = 0; atlasIndex < atlases.Length; ++atlasIndex)
            {
                var atlas = atlases[atlasIndex] = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = $"Bubble transition atlas {atlasIndex + 1}",
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };
                // Every atlas must match the size derived from the layout exactly.
                if (!atlas.LoadImage(File.ReadAllBytes(Path.Combine(folder, $"atlas-{atlasIndex:00}.png")), true) ||
                    atlas.width != atlasWidth || atlas.height != atlasHeight)
                    throw new InvalidDataException("Invalid bubble clip atlas.");
            }
            soundtrack = ArenaSpellAudio.Wave("Bubble transition soundtrack", File.ReadAllBytes(Path.Combine(folder, "bubbles.wav")), true);
            // The longer of frame time and sound: 90 tiles at 30 fps against a 2.8 s sound give 3
            // s.
            duration = Mathf.Max(data.tiles.Length / data.fps, soundtrack.length);
            clipImage = Image("Keyed bubble clip", null);
            var fitter = clipImage.gameObject.AddComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            fitter.aspectRatio = (float)data.width / data.height;
            source = root.gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // Plays while the listener is paused, as non-spatial sound.
            source.ignoreListenerPause = true;
            source.spatialBlend = 0;
            source.reverbZoneMix = 0;
            source.outputAudioMixerGroup = uiSounds?.GetUiMixerGroup();
            source.clip = soundtrack;
            layout = data;
            return true;
        }
        catch (Exception error)
        {
            Debug.LogWarning("MelneRen: bubble transition clip unavailable: " + error.Message);
            // Undoes anything built before the failure, so the fallback starts clean.
            if (clipImage) UnityEngine.Object.Destroy(clipImage.gameObject);
            if (source) UnityEngine.Object.Destroy(source);
            source = null;
            ReleaseClip();
            duration = FallbackDuration;
            return false;
        }
    }

    private void BuildFallback()
    {
        bubbleArt = MakeBubble();
        bubbles = new Bubble[Columns * Waves];
        // A fixed seed gives the same layout every run. Next is called in a fixed order (delay,
        // diameter, tint, lane, travel, phase), and reordering those calls changes the layout.
        var random = new System.Random(483);
        float Next() => (float)random.NextDouble();
        for (int wave = 0; wave < Waves; ++wave)
            for (int column = 0; column < Columns; ++column)
            {
                int index = wave * Columns + column;
                // Delay is at most 5 × .051 + .05 = .305, so .94 - delay stays above .6. Every
                // bubble therefore finishes by progress .94.
                float delay = wave * .051f + Next() * .05f;
                float diameter = Mathf.Lerp(.075f, .31f, Next());
                Color tint = Color.Lerp(new Color(.81f, .91f, 1f), new Color(.98f, 1, 1), Next());
                bubbles[index] = new Bubble
                {
                    Image = Image("Rising bubble", bubbleArt),
                    Lane = (column + .5f + (Next() - .5f) * .8f) / Columns,
                    Delay = delay,
                    Travel = Mathf.Lerp(.6f, .94f - delay, Next()),
                    Diameter = diameter,
                    Phase = Next() * Mathf.PI * 2,
                    Tint = tint
                };
            }
    }

    private RawImage Image(string name, Texture texture)
    {
        var image = new GameObject(name, typeof(RectTransform)).AddComponent<RawImage>();
        image.transform.SetParent(root, false);
        image.texture = texture;
        // Not hit by UI raycasts, so the wipe does not catch pointer input.
        image.raycastTarget = false;
        return image;
    }

    internal void Begin()
    {
        // Forces the first Draw to apply a tile.
        displayedTile = int.MinValue;
        root.gameObject.SetActive(true);
        started = Time.realtimeSinceStartup;
        if (source) source.Play();
    }

    internal void Draw()
    {
        if (layout != null)
        {
            // Follows the audio position while it plays, to stay in sync: 44100 samples at 44100
            // Hz and 30 fps gives tile 30.
            int tile = Mathf.Clamp((int)(((source.isPlaying ? (float)source.timeSamples / soundtrack.frequency : Elapsed) * layout.fps)), 0, layout.tiles.Length - 1);
            ShowTile(layout.tiles[tile]);
            return;
        }
        float progress = Progress, height = root.rect.height;
        foreach (var bubble in bubbles)
        {
            // The bubble's own progress, shown only strictly between 0 and 1.
            float local = (progress - bubble.Delay) / bubble.Travel;
            var image = bubble.Image;
            image.enabled = local > 0 && local < 1;
            if (!image.enabled) continue;
            // Rises from below the bottom edge to above the top edge.
            float y = Mathf.Lerp(-.22f, 1.23f, local);
            float lateral = Mathf.Sin(bubble.Phase + local * 6.4f) * .042f;
            var rect = image.rectTransform;
            // Both anchors sit on one point, so sizeDelta is the absolute size.
            rect.anchorMax = rect.anchorMin = new Vector2(bubble.Lane + lateral, y);
            rect.anchoredPosition = Vector2.zero;
            // Grows from .87 to full size over the first .29 of its travel.
            float baseSize = height * bubble.Diameter * (.87f + .13f * Soft(0, .29f, local));
            float squash = Mathf.Sin(bubble.Phase + local * 10) * .06f;
            // Opposite squash on each axis makes the bubble wobble.
            rect.sizeDelta = new Vector2(baseSize * (1 + squash), baseSize * (1 - squash));
            image.color = bubble.Tint;
        }
    }

    private void ShowTile(int tile)
    {
        // Skips the UV update when the tile has not changed.
        if (tile == displayedTile) return;
        displayedTile = tile;
        clipImage.enabled = tile >= 0;
        if (tile < 0) return;
        int tilesPerAtlas = layout.columns * layout.rows;
        int localTile = tile % tilesPerAtlas;
        var atlas = atlases[tile / tilesPerAtlas];
        int tileWidth = layout.width + layout.padding * 2;
        int tileHeight = layout.height + layout.padding * 2;
        // With 4 columns, width 320 and padding 2, local tile 5 starts at x = 324 + 2 = 326.
        int x = localTile % layout.columns * tileWidth + layout.padding;
        // Unity UVs use the opposite vertical origin from the packed layout data.
        int y = atlas.height - (localTile / layout.columns * tileHeight + layout.padding + layout.height);
        clipImage.texture = atlas;
        clipImage.uvRect = new Rect((float)x / atlas.width, (float)y / atlas.height,
            (float)layout.width / atlas.width, (float)layout.height / atlas.height);
    }

    private static float Soft(float lower, float upper, float value) =>
        Mathf.SmoothStep(0, 1, Mathf.InverseLerp(lower, upper, value));

    private static Texture2D MakeBubble()
    {
        var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "Arena bubble wipe art", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
        var pixels = new Color[128 * 128];
        for (int y = 0; y < 128; ++y)
            for (int x = 0; x < 128; ++x)
            {
                // Pixel centres are mapped onto -1 to 1.
                float px = (2 * x + 1) / 128f - 1, py = (2 * y + 1) / 128f - 1;
                float radius = Mathf.Sqrt(px * px + py * py);
                float edge = Soft(.76f, .92f, radius);
                Color water = Color.Lerp(new Color(.2f, .61f, .9f), new Color(.71f, .94f, 1), Soft(-.9f, .65f, py));
                Color lens = Color.Lerp(new Color(.16f, .43f, .76f), new Color(.62f, .77f, .99f), Soft(-.76f, .75f, py - px));
                Color value = Color.Lerp(water, lens, edge * .86f);
                // A bright ring around radius .819.
                float rim = 1 - Soft(.012f, .052f, Mathf.Abs(radius - .819f));
                value = Color.Lerp(value, new Color(.83f, .96f, 1), rim * .62f);
                float crescent = (px + .32f) * (px + .32f) / .105f + (py + .29f * px - .45f) * (py + .29f * px - .45f) / .011f;
                float small = (px + .57f) * (px + .57f) / .009f + (py - .2f) * (py - .2f) / .013f;
                // Two elliptical highlights blend toward white.
                value = Color.Lerp(value, Color.white, Mathf.Max(1 - Soft(.42f, 1.4f, crescent), .83f * (1 - Soft(.2f, 1, small))));
                // Alpha fades to zero between radius .929 and .981, so the corners are
                // transparent.
                value.a = (.72f + .25f * edge) * (1 - Soft(.929f, .981f, radius));
                pixels[y * 128 + x] = value;
            }
        texture.SetPixels(pixels);
        // Uploads the pixels and makes the texture non-readable.
        texture.Apply(false, true);
        return texture;
    }

    internal void Hide()
    {
        if (source) source.Stop();
        root.gameObject.SetActive(false);
    }

    private void ReleaseClip()
    {
        if (atlases != null)
            foreach (var atlas in atlases) if (atlas) UnityEngine.Object.Destroy(atlas);
        if (soundtrack) UnityEngine.Object.Destroy(soundtrack);
        atlases = null;
        soundtrack = null;
    }

    public void Dispose()
    {
        if (root) { Hide(); UnityEngine.Object.Destroy(root.gameObject); }
        ReleaseClip();
        if (bubbleArt) UnityEngine.Object.Destroy(bubbleArt);
    }
}
