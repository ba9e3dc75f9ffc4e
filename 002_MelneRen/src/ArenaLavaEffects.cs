/*
 * Turns an arena map's liquid into animated effects: Initialize swaps named materials on child
 * renderers for unlit flipbook and glow materials, adds point lights, loads sounds and gives each
 * eruption site a random first burst time. Update cycles the flipbook frames and scroll offsets,
 * starts pops at sites whose time has come, and animates each live pop until it has nothing left
 * to show, then returns its pieces to pools. When the theme asks for native water, Update keeps
 * trying ApplyNative until the host's river and fall materials exist, then swaps them in and adds
 * foam layers. Generated assets are registered through Own so that OnDestroy can destroy them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

internal sealed class ArenaLavaEffects : MonoBehaviour
{
  /// <summary>
  /// Scales every pop and loop volume set in Play and Loop.
  /// </summary>
  internal const float MapVolume = .55f;

  /// <summary>
  /// Built in Initialize from the theme's seam colour and handed to ArenaTileGlow when the theme
  /// enables tile glow.
  /// </summary>
  internal Material Seam;

  /// <summary>
  /// Frames is the flipbook length. FrameFps is both the atlas column count in LoadFrames and the
  /// frame rate used when no theme is set.
  /// </summary>
  const int Frames = 32, FrameFps = 8;
  /// <summary>
  /// FirstMax bounds the random delay before a site's first burst. GapMin and GapMax bound the
  /// seconds between later bursts. Swell is how long the bubble grows before it bursts. Gravity
  /// drives the droplet arcs.
  /// </summary>
  const float FirstMax = 50, GapMin = 30, GapMax = 50, Swell = .625f, Gravity = 9.8f;

  /// <summary>
  /// One entry per animated liquid material. Update swaps its frames and scrolls its offset.
  /// </summary>
  readonly List<Flow> flows = new List<Flow>();
  readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
  /// <summary>
  /// sites and next are parallel: next[i] is the unscaled time at which sites[i] next bursts.
  /// </summary>
  readonly List<Site> sites = new List<Site>();
  readonly List<float> next = new List<float>();
  readonly List<Pop> live = new List<Pop>();
  /// <summary>
  /// Bubbles and droplets share the sphere pool because they use the same mesh, and Take reassigns
  /// the material on each reuse.
  /// </summary>
  readonly Stack<Transform> spheres = new Stack<Transform>(), rings = new Stack<Transform>();
  readonly Stack<AudioSource> voices = new Stack<AudioSource>();
  /// <summary>
  /// Looping sources that OnDisable destroys. Pooled one-shot voices live in voices instead.
  /// </summary>
  readonly List<AudioSource> loops = new List<AudioSource>();
  readonly List<AudioClip> pops = new List<AudioClip>(), spurts = new List<AudioClip>();
  ArenaMapTheme theme;
  AudioClip ambient, lavafall;
  Material drop, bubble, ring;
  Mesh sphereMesh, ringMesh;

  /// <summary>
  /// Starts at -1 so the first Update always assigns a frame texture.
  /// </summary>
  int frame = -1;

  /// <summary>
  /// Returns its argument so creation and registration can be written inline.
  /// </summary>
  internal T Own<T>(T value) where T : UnityEngine.Object { owned.Add(value); return value; }

  internal struct Site
  {
    internal Vector3 Position;
    /// <summary>
    /// Marks a geyser. It gets larger pops with more droplets, its own fall loop and a stronger,
    /// higher light.
    /// </summary>
    internal bool Spurt;
  }

  sealed class Flow
  {
    internal Material Material;
    internal Texture2D[] Frames;
    internal float Speed;
    internal bool Fall;
  }

  sealed class Pop
  {
    internal Vector3 At;
    internal bool Spurt, Played;
    internal float Start, Size;
    internal Transform Bubble, Ring;
    internal AudioSource Voice;
    internal AudioClip Clip;
    /// <summary>
    /// Drops, Velocity and DropSize are parallel lists indexed by droplet.
    /// </summary>
    internal readonly List<Transform> Drops = new List<Transform>();
    internal readonly List<Vector3> Velocity = new List<Vector3>();
    internal readonly List<float> DropSize = new List<float>();
  }

  /// <summary>
  /// Must run before Update has anything to animate. Any exception from LoadFrames or Unlit
  /// propagates out of it.
  /// </summary>
  internal void Initialize(ArenaMapTheme theme, string folder, List<Site> found, List<Site> lamps, List<Site> pads, Transform frog)
  {
    this.theme = theme;
    sites.AddRange(found);
    Texture2D[] fall;
    Texture2D[] frames = LoadFrames(Path.Combine(folder, theme.FlowTexture));
    fall = LoadFrames(Path.Combine(folder, theme.FallTexture));

    // Fall is decided by comparing the sheet reference with the fall array, so only the entry
    // built from that array scrolls as a fall.
    Material Flows(string name, Texture2D[] sheet, float speed, int queue)
    {
      Material material = Unlit(name, Color.white, sheet[0], queue + theme.LiquidQueueShift);
      flows.Add(new Flow { Material = material, Frames = sheet, Speed = speed, Fall = sheet == fall });
      return material;
    }

    Seam = Unlit("Glowing seams", theme.Seam, Texture2D.whiteTexture, 2451);
    string tone = theme.Prefix + theme.Liquid;
    // Keys are the material names expected on the imported renderers: the theme prefix plus the
    // liquid name, and the same with "Sea", "Hot" or "Fall" appended.
    Dictionary<string, Material> by = new Dictionary<string, Material>
    {
      { tone, Flows(theme.Liquid + " river", frames, .108f * theme.FlowScale, 2460) },
      { tone + "Sea", Flows(theme.Liquid + " sea", frames, .06f * theme.FlowScale, 2455) },
      { tone + "Hot", Flows(theme.Liquid + " pool", frames, .144f * theme.FlowScale, 2462) },
      { tone + "Fall", Flows(theme.Liquid + "fall", fall, .528f * theme.FallScale, 2464) }
    };
    // A glow entry replaces any flow entry with the same name. Names ending in "Crack" get queue
    // 2470 and draw after the other glows at 2468.
    foreach (KeyValuePair<string, Color> glow in theme.Glows)
    {
      by[glow.Key] = Unlit(glow.Key, glow.Value, Texture2D.whiteTexture, glow.Key.EndsWith("Crack") ? 2470 : 2468);
    }
    // The true argument includes inactive children, so hidden renderers are converted too.
    foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
    {
      Material[] mats = renderer.sharedMaterials;
      bool plain = false;
      for (int i = 0; i < mats.Length; i++)
        if (mats[i])
        {
          Material glowing;
          // Strips the " (Instance)" suffix and trims, so instanced copies match their base names.
          if (by.TryGetValue(mats[i].name.Replace(" (Instance)", "").Trim(), out glowing))
          {
            Destroy(mats[i]);
            mats[i] = glowing; continue;
          }
          // A material that is not replaced is kept, given glossiness (and a metallic value for
          // names containing "Gold"), and added to owned so OnDestroy destroys it.
          plain = true;
          bool metal = mats[i].name.Contains("Gold");
          if (mats[i].HasProperty("_Glossiness")) mats[i].SetFloat("_Glossiness", metal ? .45f : .08f);
          if (mats[i].HasProperty("_Metallic")) mats[i].SetFloat("_Metallic", metal ? .4f : 0);
          owned.Add(mats[i]);
        }
      renderer.sharedMaterials = mats;
      // A renderer whose materials were all replaced or empty stops casting and receiving shadows.
      if (!plain) { renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; }
    }
    drop = Unlit(theme.Liquid + " droplet", theme.Drop, Texture2D.whiteTexture, 2480);
    bubble = Unlit(theme.Liquid + " bubble", theme.Bubble, Texture2D.whiteTexture, 2478);
    ring = Unlit(theme.Liquid + " splash ring", theme.Ring, Texture2D.whiteTexture, 2476);
    sphereMesh = Own(Sphere()); ringMesh = Own(Ring());

    string sounds = Path.Combine(folder, "Sounds");
    if (theme.Pops)
    {
      // Looks for numbered files such as the pop sound name plus "01" through "06". Missing or
      // unreadable files are skipped, so either list may end up shorter or empty.
      for (int i = 1; i <= 6; i++) { AudioClip clip = Sound(sounds, theme.PopSound + i.ToString("00")); if (clip) pops.Add(clip); }
      for (int i = 1; i <= 3; i++) { AudioClip clip = Sound(sounds, theme.SpurtSound + i.ToString("00")); if (clip) spurts.Add(clip); }
    }
    ambient = Sound(sounds, theme.AmbientSound);
    lavafall = Sound(sounds, theme.FallSound);

    float now = Time.unscaledTime;
    // Staggers first bursts across 0 to FirstMax seconds so sites do not erupt together.
    for (int i = 0; i < sites.Count; i++) next.Add(now + UnityEngine.Random.Range(0, FirstMax));

    // Non-geyser sites get a light only at every sitePitch-th index, while geysers always get one.
    // With 40 sites and a divisor of 8, the pitch is 5 and indices 0, 5, 10 and so on are lit.
    // With fewer sites than the divisor, the pitch clamps to 1 and every site is lit.
    int sitePitch = Mathf.Max(1, sites.Count / theme.SiteLightDivisor);
    int lights = 0;
    for (int i = 0; i < sites.Count && theme.SiteLights; i++)
    {
      bool geyser = sites[i].Spurt;
      if (!geyser && i % sitePitch != 0) continue;
      AddLight(sites[i].Position + Vector3.up * (geyser ? 2.2f : 1.4f), theme.SiteLight, geyser ? theme.SpurtRange : theme.SiteRange, geyser ? theme.SpurtIntensity : theme.SiteIntensity); lights++;
    }
    // For lamps, the Spurt flag selects the green lamp colour, range and intensity instead of the
    // warm ones.
    foreach (Site lamp in lamps)
      { AddLight(lamp.Position, lamp.Spurt ? theme.GreenLight : theme.WarmLight, lamp.Spurt ? theme.GreenLampRange : theme.LampRange, lamp.Spurt ? theme.GreenLampIntensity : theme.LampIntensity); lights++; }
    Debug.Log("MelneRen: " + theme.Name + " glow lights: " + lights);
    if (theme.TileGlow) gameObject.AddComponent<ArenaTileGlow>().Initialize(Seam);
    if (theme.Swamp) gameObject.AddComponent<ArenaSwampLife>().Initialize(this, folder, found, lamps, pads, frog);
    if (theme.Blossom) gameObject.AddComponent<ArenaBlossomLife>().Initialize(this);
  }

  /// <summary>
  /// The light is parented under this object, so it goes when the map does. It casts no shadows.
  /// </summary>
  void AddLight(Vector3 at, Color color, float range, float intensity)
  {
    GameObject light = new GameObject("Map glow light");
    light.transform.SetParent(transform, false);
    light.transform.position = at;
    Light point = light.AddComponent<Light>();
    point.type = LightType.Point; point.color = color; point.range = range; point.intensity = intensity;
    point.shadows = LightShadows.None;
  }

  /// <summary>
  /// Cuts the atlas into Frames square cells, taken from FrameFps columns. A 1024 by 512 atlas
  /// gives 128-pixel cells and 4 rows, which is exactly 32 frames. An atlas with cells under 16
  /// pixels or fewer than 32 cells throws.
  /// </summary>
  Texture2D[] LoadFrames(string path)
  {
    Texture2D atlas = new Texture2D(2, 2, TextureFormat.RGB24, false);
    try
    {
      if (!atlas.LoadImage(File.ReadAllBytes(path))) throw new InvalidDataException("Invalid map texture: " + path);
      int columns = FrameFps, cell = atlas.width / columns, rows = atlas.height / cell;
      if (cell < 16 || columns * rows < Frames) throw new InvalidDataException("Unexpected lava atlas size: " + path);
      Texture2D[] frames = new Texture2D[Frames];
      for (int i = 0; i < Frames; i++)
      {
        int row = i / columns, column = i % columns;
        // Frames are registered in owned, are mipmapped and tile, because Update scrolls their
        // offset.
        Texture2D frame = Own(new Texture2D(cell, cell, TextureFormat.RGB24, true) { name = "Lava frame " + i.ToString() });
        frame.wrapMode = TextureWrapMode.Repeat; frame.filterMode = FilterMode.Trilinear; frame.anisoLevel = 4; frame.hideFlags = HideFlags.HideAndDontSave;
        // Unity's y coordinate is bottom-up while the shipped atlas is ordered top-down.
        frame.SetPixels(atlas.GetPixels(column * cell, (rows - 1 - row) * cell, cell, cell));
        // Builds mipmaps and releases the CPU copy, so these frames cannot be read back later.
        frame.Apply(true, true); frames[i] = frame;
      }
      return frames;
    }
    finally { Destroy(atlas); }
  }

  /// <summary>
  /// Builds an unlit colour-times-texture material on the UI shader. Depth test is set to
  /// LessEqual, the stencil to always-pass and all four colour channels are written, so it draws
  /// like world geometry at the given render queue. Throws if the shader cannot be found.
  /// </summary>
  internal Material Unlit(string name, Color color, Texture texture, int queue)
  {
    Shader shader = Shader.Find("UI/Default");
    if (!shader) throw new InvalidOperationException("UI/Default shader unavailable.");
    Material material = Own(new Material(shader) { name = "Arena lava / " + name, color = color, mainTexture = texture, renderQueue = queue, hideFlags = HideFlags.HideAndDontSave });
    material.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
    material.SetInt("_StencilComp", (int)UnityEngine.Rendering.CompareFunction.Always);
    material.SetInt("_Stencil", 0); material.SetInt("_StencilOp", 0);
    material.SetInt("_StencilWriteMask", 0); material.SetInt("_StencilReadMask", 255); material.SetInt("_ColorMask", 15);
    material.SetVector("_TextureSampleAdd", Vector4.zero);
    material.DisableKeyword("UNITY_UI_CLIP_RECT"); material.DisableKeyword("UNITY_UI_ALPHACLIP");
    return material;
  }

  /// <summary>
  /// Returns null when the file is absent. Any load failure is logged as a warning and also returns
  /// null, so callers only need a null check.
  /// </summary>
  internal AudioClip Sound(string folder, string name)
  {
    string path = Path.Combine(folder, name + ".wav");
    try
    {
      if (!File.Exists(path)) return null;
      return Own(ArenaSpellAudio.Wave(name, File.ReadAllBytes(path)));
    }
    catch (Exception error) { Debug.LogWarning("MelneRen: map sound skipped: " + name + ": " + error.Message); return null; }
  }

  void OnEnable()
  {
    float now = Time.unscaledTime;
    // Pushes overdue bursts into the future, so re-enabling does not fire every waiting site at
    // once.
    for (int i = 0; i < next.Count; i++) if (next[i] < now) next[i] = now + UnityEngine.Random.Range(0, FirstMax);
    if (ambient) loops.Add(Loop(ambient, transform.position, theme != null ? theme.AmbientVolume : .18f, false));
    // Adds one positional fall loop per geyser site.
    if (lavafall) foreach (Site site in sites) if (site.Spurt) loops.Add(Loop(lavafall, site.Position, .42f, true));
  }

  void OnDisable()
  {
    // Loop objects are destroyed rather than pooled. Live pops give their pieces back to the
    // pools.
    foreach (AudioSource loop in loops) if (loop) Destroy(loop.gameObject);
    loops.Clear();
    foreach (Pop pop in live) Recycle(pop);
    live.Clear();
  }

  internal Material NativeFall { get; private set; }
  internal Material FallFoam { get; private set; }
  internal bool NativeApplied { get { return nativeDone; } }
  bool nativeDone;
  const float FallMetresPerSecond = 3;
  float fallSpeed;
  readonly List<string> fallTextures = new List<string>();
  /// <summary>
  /// Leaves nativeDone false when the host or either material is missing, so Update calls it again
  /// next frame. Once both exist, it runs a single time.
  /// </summary>
  void ApplyNative()
  {
    ArenaNativeWater host = ArenaNativeWater.Current;
    Material river = host ? host.RiverMaterial : null, fall = host ? host.FallMaterial : null;
    if (!river || !fall) return;
    nativeDone = true;
    NativeFall = Own(new Material(fall) { name = "MelneRen native waterfall (" + theme.Name + ")" });
    // Records only the texture slots that hold a texture, and Update scrolls exactly these.
    foreach (string texture in NativeFall.GetTexturePropertyNames())
      if (NativeFall.GetTexture(texture)) fallTextures.Add(texture);
    Vector2 scale = new Vector2(.1512951f, .3025902f); float foamX = .24207215f;
    // Fall scroll speed in UV units per second: three times the vertical scale.
    fallSpeed = FallMetresPerSecond * scale.y;
    HashSet<Material> feet = new HashSet<Material>(), streams = new HashSet<Material>();
    // Non-fall flow materials map to the native river; the fall flow maps to the NativeFall copy.
    foreach (Flow flow in flows) if (!flow.Fall) feet.Add(flow.Material); else streams.Add(flow.Material);
    // A mesh shared by several renderers is remapped only once.
    HashSet<Mesh> mapped = new HashSet<Mesh>();
    foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
    {
      Material[] mats = renderer.sharedMaterials;
      bool changed = false;
      // Shared vertices are remapped once, even when several sub-meshes use them.
      MeshFilter filter = renderer.GetComponent<MeshFilter>();
      Mesh mesh = filter ? filter.sharedMesh : null;
      // UVs are fetched only for a mesh not yet remapped. Later renderers sharing it still get
      // their materials swapped, but leave the UVs alone.
      Vector2[] uv = mesh && !mapped.Contains(mesh) ? mesh.uv : null;
      bool[] remapped = uv != null ? new bool[uv.Length] : null;
      for (int i = 0; i < mats.Length; i++)
      {
        bool isFall = streams.Contains(mats[i]), isFeet = feet.Contains(mats[i]);
        if (isFall || isFeet)
        {
          changed = true;
          // Material slots beyond the mesh's sub-mesh count are swapped without any UV change.
          if (uv != null && i < mesh.subMeshCount)
          {
            // Fall UVs are scaled by foamX over .5 horizontally and by scale.y over .45
            // vertically. River UVs are scaled uniformly by scale.x over .3.
            Vector2 divide = isFall ? new Vector2(foamX / .5f, scale.y / .45f) : new Vector2(scale.x / .3f, scale.x / .3f);
            int[] faces = mesh.GetTriangles(i);
            foreach (int index in faces) if (!remapped[index]) { remapped[index] = true; uv[index] = Vector2.Scale(uv[index], divide); }
          }
          mats[i] = isFall ? NativeFall : river;
        }
      }
      if (changed)
      {
        // Writes the scaled UVs back and marks the mesh, so no other renderer scales them again.
        if (uv != null) { mesh.uv = uv; mapped.Add(mesh); }
        renderer.sharedMaterials = mats;
        const int foamQueue = 3100;
        // Each sub-mesh now using NativeFall gets a child foam layer. Its mesh copies the already
        // remapped vertices, UVs and normals but keeps only that sub-mesh's triangles.
        if (mesh) for (int i = 0; i < mats.Length && i < mesh.subMeshCount; i++) if (mats[i] == NativeFall)
        {
          Mesh spray = Own(new Mesh { name = "Waterfall foam", hideFlags = HideFlags.HideAndDontSave });
          spray.vertices = mesh.vertices; spray.uv = mesh.uv; spray.normals = mesh.normals;
          spray.triangles = mesh.GetTriangles(i);
          GameObject layer = new GameObject("Waterfall foam");
          layer.transform.SetParent(renderer.transform, false);
          layer.AddComponent<MeshFilter>().sharedMesh = spray;
          MeshRenderer visual = layer.AddComponent<MeshRenderer>();
          visual.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; visual.receiveShadows = false;
          // The foam material is created once and shared by all foam layers. Queue 3100 draws it
          // after the liquid queues used above.
          if (!FallFoam) FallFoam = Unlit("Waterfall foam", new Color(.8f, .97f, .97f, .85f),
            Own(FoamStreaks()), foamQueue);
          visual.sharedMaterial = FallFoam;
        }
      }
    }
    Debug.Log("MelneRen: " + theme.Name + " uses the native water (" + river.shader.name + ").");
  }

  // Vertical streaks in sixteen columns, faded by slow waves along the height.
  static Texture2D FoamStreaks()
  {
    // The fixed seed gives the same streak pattern on every run.
    const int Width = 64, Height = 128;
    Texture2D texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false) { name = "Waterfall foam streaks", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
    System.Random random = new System.Random(7);
    Color[] pixels = new Color[Width * Height];
    float[] strength = new float[16], envelope = new float[48];
    for (int group = 0; group < 16; group++) strength[group] = (float)(.35 + .65 * random.NextDouble());
    // Three random phases per column, one for each sine term below.
    for (int part = 0; part < envelope.Length; part++) envelope[part] = (float)(random.NextDouble() * Mathf.PI * 2);
    for (int x = 0; x < Width; x++)
    {
      // Each of the 16 columns spans 4 pixels. For x = 2, cell = 0.625 and across = 0.625, so
      // sin(0.625π)^2.2 is about 0.84, times that column's strength. The streak is brightest at
      // its centre and zero at its edges.
      float cell = (x + .5f) / Width * 16, across = cell - (int)cell;
      float attack = Mathf.Pow(Mathf.Sin(across * (float)Math.PI), 2.2f) * strength[(int)cell];
      for (int y = 0; y < Height; y++)
      {
        float angle = y / (float)Height * (float)Math.PI * 2;
        // Whole-number wave counts over the height make the pattern tile vertically with the
        // Repeat wrap mode.
        float shape = .5f + .32f * Mathf.Sin(angle * 2 + envelope[(int)cell * 3])
          + .22f * Mathf.Sin(angle * 3 + envelope[(int)cell * 3 + 1])
          + .14f * Mathf.Sin(angle * 5 + envelope[(int)cell * 3 + 2]);
        float alpha = Mathf.Clamp01(attack * Mathf.SmoothStep(.35f, .85f, shape));
        pixels[y * Width + x] = new Color(1, 1, 1, alpha);
      }
    }
    texture.SetPixels(pixels); texture.Apply(false, true);
    return texture;
  }

  /// <summary>
  /// Uses unscaled time, so the effects keep moving while game time is scaled or paused.
  /// </summary>
  void Update()
  {
    float now = Time.unscaledTime;
    if (theme != null && theme.NativeWater)
    {
      if (!nativeDone) ApplyNative();
      if (NativeFall) foreach (string texture in fallTextures)
      {
        Vector2 drift = NativeFall.GetTextureOffset(texture);
        // Scrolls each recorded fall texture downward at fallSpeed and keeps its horizontal
        // offset.
        NativeFall.SetTextureOffset(texture, new Vector2(drift.x, -Mathf.Repeat(now * fallSpeed, 1)));
      }
      // Foam scrolls 1.6 times faster than the fall beneath it.
      if (FallFoam) FallFoam.mainTextureOffset = new Vector2(0, -Mathf.Repeat(now * fallSpeed * 1.6f, 1));
    }
    // The local next shadows the field, which is reached below through this.next. At ChurnFps 8
    // and 10.3 seconds, 82 mod 32 gives frame 18.
    int next = (int)(now * (theme != null ? theme.ChurnFps : FrameFps)) % Frames;
    foreach (Flow flow in flows)
    {
      // Textures are swapped only when the frame index changes, but offsets move every frame.
      if (next != frame) flow.Material.mainTexture = flow.Frames[next];
      flow.Material.mainTextureOffset = new Vector2(0, -Mathf.Repeat(now * flow.Speed, 1));
    }
    frame = next;

    // With pops turned off, no new bursts start, but pops already live, such as splashes, still
    // animate.
    for (int i = 0; i < sites.Count && (theme == null || theme.Pops); i++)
    {
      if (now < this.next[i]) continue;
      live.Add(Begin(sites[i]));
      this.next[i] = now + UnityEngine.Random.Range(GapMin, GapMax);
    }
    // Walks backwards so that RemoveAt leaves the unvisited indices unchanged.
    for (int i = live.Count - 1; i >= 0; i--)
    {
      if (Animate(live[i], now)) continue;
      Recycle(live[i]); live.RemoveAt(i);
    }
  }

  Pop Begin(Site site)
  {
    // Jitters the burst position by up to 0.4 on x and z around the site.
    Pop pop = new Pop { Spurt = site.Spurt, Start = Time.unscaledTime, At = site.Position + new Vector3(UnityEngine.Random.Range(-.4f, .4f), 0, UnityEngine.Random.Range(-.4f, .4f)) };
    pop.Size = pop.Spurt ? UnityEngine.Random.Range(.5f, .8f) : UnityEngine.Random.Range(.3f, .55f);
    pop.Bubble = Take(spheres, sphereMesh, bubble); pop.Ring = Take(rings, ringMesh, ring);
    int count = pop.Spurt ? 16 : 9;
    for (int d = 0; d < count; d++)
    {
      float a = UnityEngine.Random.Range(0, 2 * Mathf.PI);
      float range = pop.Spurt ? UnityEngine.Random.Range(.8f, 2.6f) : UnityEngine.Random.Range(.5f, 1.7f);
      float rise = pop.Spurt ? UnityEngine.Random.Range(5f, 8.5f) : UnityEngine.Random.Range(2.6f, 4.6f);
      pop.Drops.Add(Take(spheres, sphereMesh, drop));
      // Each droplet gets a random compass direction, a horizontal speed in that direction and an
      // upward speed. Geysers throw wider and higher.
      pop.Velocity.Add(new Vector3(Mathf.Cos(a) * range, rise, Mathf.Sin(a) * range));
      pop.DropSize.Add(pop.Spurt ? UnityEngine.Random.Range(.13f, .22f) : UnityEngine.Random.Range(.08f, .15f));
    }
    // A geyser falls back to the pop clips when no spurt clips loaded. With neither loaded, Clip
    // stays null and Play does nothing.
    List<AudioClip> choice = pop.Spurt && spurts.Count > 0 ? spurts : pops;
    if (choice.Count > 0) pop.Clip = choice[UnityEngine.Random.Range(0, choice.Count)];
    return pop;
  }

  // A burst right where something hit the water.
  internal void Splash(Vector3 at, float size)
  {
    // The default Site is not a spurt, so a splash uses the smaller pop settings.
    Pop pop = Begin(new Site { Position = at });
    // Backdating Start by Swell skips the bubble, so the ring and droplets begin at once. Setting
    // Played with no clip keeps the splash silent.
    pop.At = at; pop.Start -= Swell; pop.Played = true; pop.Clip = null; pop.Size = size;
    for (int i = 0; i < pop.Velocity.Count; i++) { pop.Velocity[i] *= .6f; pop.DropSize[i] *= .8f; }
    live.Add(pop);
  }

  /// <summary>
  /// Returns true while anything is still showing or the burst has not happened yet. Timeline: the
  /// bubble grows over Swell seconds, the sound starts 0.16 s (0.27 s for a geyser) before the
  /// burst, the ring spreads for 0.42 s, and each droplet flies until it falls back to launch
  /// height.
  /// </summary>
  bool Animate(Pop pop, float now)
  {
    float age = now - pop.Start; bool visible = false;
    float volume = pop.Size;
    // Played ensures the clip is started once per pop.
    if (!pop.Played && age >= Swell - (pop.Spurt ? .27f : .16f)) { pop.Played = true; Play(pop); }
    if (age < Swell)
    {
      float u = age / Swell; Vector3 scale;
      // The bubble grows from 0.1 to full size over the first 60% of the swell, bulges to 1.1 by
      // 0.95 until 86%, then flattens to 1.25 by 0.55 just before bursting.
      if (u < .6f) scale = Vector3.one * Mathf.Lerp(.1f, 1, u / .6f) * volume;
      else if (u < .86f) scale = Vector3.Lerp(Vector3.one, new Vector3(1.1f, .95f, 1.1f), (u - .6f) / .26f) * volume;
      else scale = Vector3.Lerp(new Vector3(1.1f, .95f, 1.1f), new Vector3(1.25f, .55f, 1.25f), (u - .86f) / .14f) * volume;
      // The bubble sits 0.35 of its size below the surface point.
      pop.Bubble.position = pop.At + Vector3.down * volume * .35f; pop.Bubble.localScale = theme == null || theme.PopBubble ? scale : Vector3.zero; visible = true;
    }
    else pop.Bubble.localScale = Vector3.zero;
    float t = age - Swell;
    if (t >= 0 && t < .42f)
    {
      float u = t / .42f;
      pop.Ring.position = pop.At + Vector3.up * .02f;
      pop.Ring.localScale = theme == null || theme.PopRing ? Vector3.one * Mathf.Lerp(1.1f, 3.2f, u) * volume : Vector3.zero; visible = true;
    }
    else pop.Ring.localScale = Vector3.zero;
    for (int i = 0; i < pop.Drops.Count; i++)
    {
      // Flight time is the return to launch height: an upward speed of 4.9 gives 1 second.
      Vector3 launch = pop.Velocity[i]; float flight = 2 * launch.y / Gravity;
      // Before the burst, droplets are hidden, but the pop is still reported as visible so it is
      // not recycled early.
      if (t < 0 || t > flight) { pop.Drops[i].localScale = Vector3.zero; if (t < 0) visible = true; continue; }
      pop.Drops[i].position = pop.At + Vector3.up * .05f + new Vector3(launch.x * t, launch.y * t - .5f * Gravity * t * t, launch.z * t);
      // Droplets shrink linearly to 55% of their size by landing.
      pop.Drops[i].localScale = Vector3.one * pop.DropSize[i] * (1 - .45f * (t / flight)); visible = true;
    }
    return visible || t < 0;
  }

  void Play(Pop pop)
  {
    if (!pop.Clip) return;
    // Reuses a pooled voice when one exists and creates a new one otherwise.
    AudioSource voice = voices.Count > 0 ? voices.Pop() : null;
    if (!voice) voice = Voice("Lava pop voice");
    voice.transform.position = pop.At; voice.clip = pop.Clip; voice.loop = false; voice.pitch = UnityEngine.Random.Range(.88f, 1.12f); voice.volume = MapVolume * (pop.Spurt ? .85f : .7f); voice.Play();
    pop.Voice = voice;
  }

  Transform Take(Stack<Transform> pool, Mesh mesh, Material material)
  {
    // Pops past pooled entries whose objects were destroyed until it finds a live one.
    Transform item = null; while (pool.Count > 0 && !item) item = pool.Pop();
    if (!item)
    {
      GameObject host = new GameObject("Lava pop piece"); host.transform.SetParent(transform, false);
      host.AddComponent<MeshFilter>().sharedMesh = mesh;
      MeshRenderer visual = host.AddComponent<MeshRenderer>(); visual.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; visual.receiveShadows = false;
      item = host.transform;
    }
    // The material is reassigned and the scale zeroed on every take, so a piece from either use
    // starts hidden until Animate sizes it.
    item.GetComponent<MeshRenderer>().sharedMaterial = material; item.localScale = Vector3.zero; item.gameObject.SetActive(true);
    return item;
  }

  void Recycle(Pop pop)
  {
    void Back(Stack<Transform> pool, Transform t)
    {
      if (!t) return;
      t.localScale = Vector3.zero; t.gameObject.SetActive(false); pool.Push(t);
    }
    Back(spheres, pop.Bubble); Back(rings, pop.Ring);
    foreach (Transform t in pop.Drops) Back(spheres, t);
    // A voice still playing is returned only after it finishes, so its sound is not cut off by
    // reuse.
    if (pop.Voice) { if (pop.Voice.isPlaying) StartCoroutine(ReturnWhenDone(pop.Voice)); else voices.Push(pop.Voice); }
  }

  System.Collections.IEnumerator ReturnWhenDone(AudioSource voice)
  {
    while (voice && voice.isPlaying) yield return null;
    if (voice) voices.Push(voice);
  }

  AudioSource Loop(AudioClip clip, Vector3 at, float volume, bool spatial)
  {
    AudioSource source = Voice(spatial ? "Lavafall loop" : "Lava ambient loop");
    // The ambient loop is made non-spatial, so it plays at equal loudness anywhere.
    source.transform.position = at; source.clip = clip; source.loop = true; source.volume = MapVolume * volume; if (!spatial) source.spatialBlend = 0;
    // A random start point in the first 95% of the clip keeps several fall loops out of phase.
    source.time = UnityEngine.Random.Range(0, clip.length * .95f); source.Play();
    return source;
  }

  internal AudioSource Voice(string name)
  {
    GameObject host = new GameObject(name); host.transform.SetParent(transform, false);
    // Defaults to fully 3D sound with no Doppler shift and no reverb-zone mix.
    AudioSource source = host.AddComponent<AudioSource>(); source.playOnAwake = false; source.dopplerLevel = 0; source.reverbZoneMix = 0; source.spatialBlend = 1;
    // Logarithmic rolloff between 12 and 150 metres.
    source.rolloffMode = AudioRolloffMode.Logarithmic; source.minDistance = 12; source.maxDistance = 150;
    try
    {
      // Borrow the mixer group the game uses for its interface click.
      SoundPlayer player = ServiceLocator.GetService<SoundPlayer>();
      SoundEffectInstance effect = player && player.soundBank ? player.soundBank.GetSoundEffectNonAlloc("UI", "Click", 1, 1) : null;
      if (effect != null) source.outputAudioMixerGroup = effect.overrideMixerGroup ? effect.overrideMixerGroup : effect.categoryMixerGroup;
    }
    catch (Exception) { }
    return source;
  }

  static Mesh Sphere()
  {
    const int Stacks = 8, Slices = 12;
    List<Vector3> p = new List<Vector3>(); List<int> i = new List<int>();
    // 9 rings of 13 vertices. The repeated last column closes the seam, giving 117 vertices.
    for (int y = 0; y <= Stacks; y++) for (int x = 0; x <= Slices; x++)
      { float v = Mathf.PI * y / Stacks, u = 2 * Mathf.PI * x / Slices; p.Add(new Vector3(Mathf.Sin(v) * Mathf.Cos(u), Mathf.Cos(v), Mathf.Sin(v) * Mathf.Sin(u))); }
    for (int y = 0; y < Stacks; y++) for (int x = 0; x < Slices; x++)
      { int a = y * (Slices + 1) + x, b = a + Slices + 1; i.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b }); }
    Mesh mesh = new Mesh { name = "Lava pop sphere", hideFlags = HideFlags.HideAndDontSave };
    // All-zero UVs fill the channel; the materials used here are flat white textures tinted by
    // colour.
    mesh.SetVertices(p); mesh.SetTriangles(i, 0); mesh.RecalculateNormals(); mesh.SetUVs(0, new List<Vector2>(new Vector2[p.Count])); return mesh;
  }

  static Mesh Ring()
  {
    // A flat annulus of 24 steps, with an inner radius of 0.7 and an outer radius of 1, giving 48
    // vertices.
    const int Steps = 24; List<Vector3> p = new List<Vector3>(); List<int> i = new List<int>();
    for (int n = 0; n < Steps; n++)
    {
      float u = 2 * Mathf.PI * n / Steps; p.Add(new Vector3(Mathf.Cos(u) * .7f, 0, Mathf.Sin(u) * .7f)); p.Add(new Vector3(Mathf.Cos(u), 0, Mathf.Sin(u)));
    }
    // The modulo wraps the last step back to the first pair, closing the ring.
    for (int n = 0; n < Steps; n++) { int a = 2 * n, b = 2 * ((n + 1) % Steps); i.AddRange(new[] { a, b, a + 1, b, b + 1, a + 1 }); }
    Mesh mesh = new Mesh { name = "Lava splash ring", hideFlags = HideFlags.HideAndDontSave };
    mesh.SetVertices(p); mesh.SetTriangles(i, 0); mesh.RecalculateNormals(); mesh.SetUVs(0, new List<Vector2>(new Vector2[p.Count])); return mesh;
  }

  void OnDestroy()
  {
    // Entries already destroyed elsewhere are skipped by the null check.
    foreach (UnityEngine.Object value in owned) if (value) Destroy(value);
    owned.Clear();
  }
}
