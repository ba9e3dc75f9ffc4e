/*
 * Builds and runs one map's animated liquid, glow, pop and sound effects from an ArenaMapTheme.
 * Initialize cuts atlas frames, makes unlit materials, swaps them onto child renderers by material
 * name, loads clips and places point lights. Update then steps every flow material through its
 * frames, scrolls it, schedules a pop per site and animates pooled bubble, ring and droplet
 * pieces. While the theme asks for native water, ApplyNativeIfReady retries each frame until that
 * water's materials exist, then swaps them in once, rescales UVs and adds foam overlays. Every
 * Unity object made here goes through Own, so OnDestroy can destroy it.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

    // One map's wavy lava plus the pops, lamps and ambient of a bespoke
    // dungeon. The atlases are animated in place — no per-frame texture
    // uploads, everything else is transforms and pooled meshes.
    internal sealed class ArenaLavaEffects : MonoBehaviour
    {
        // Room to set against the music without burying it.
        internal const float MapVolume = 0.484f;
        /// <summary>
        /// Frames is how many cells are cut from each atlas. FrameFps is the frame rate used only
        /// when no theme is set.
        /// </summary>
        private const int Frames = 32, FrameFps = 8;
        /// <summary>
        /// FirstMax bounds each site's random first delay in seconds. GapMin and GapMax bound the
        /// wait between later pops at one site, so a site bursts every 30 to 50 seconds.
        /// </summary>
        private const float FirstMax = 50f, GapMin = 30f, GapMax = 50f;
        /// <summary>
        /// Swell is how long the bubble grows before it bursts, and the ring and droplets start at
        /// that moment. Gravity is in metres per second squared and drives the droplet arcs.
        /// </summary>
        private const float Swell = .625f, Gravity = 9.8f;

        /// <summary>
        /// One entry per animated liquid material. Update swaps each one's atlas frame and scrolls
        /// its offset.
        /// </summary>
        private readonly List<Flow> flows = new List<Flow>();
        /// <summary>
        /// Everything registered by Own, destroyed in OnDestroy.
        /// </summary>
        private readonly List<Object> owned = new List<Object>();
        private readonly List<Site> sites = new List<Site>();
        /// <summary>
        /// Parallel to sites: next[i] is the unscaled time at which sites[i] pops next.
        /// </summary>
        private readonly List<float> next = new List<float>();
        /// <summary>
        /// Pops currently animating. Each holds pooled pieces until Recycle returns them.
        /// </summary>
        private readonly List<Pop> live = new List<Pop>();
        /// <summary>
        /// Pools of hidden pieces. Bubbles and droplets share the sphere pool, since Take sets the
        /// material on every reuse.
        /// </summary>
        private readonly Stack<Transform> spheres = new Stack<Transform>();
        private readonly Stack<Transform> rings = new Stack<Transform>();
        private readonly Stack<AudioSource> voices = new Stack<AudioSource>();
        /// <summary>
        /// Looping sources made in OnEnable and destroyed, not pooled, in OnDisable.
        /// </summary>
        private readonly List<AudioSource> loops = new List<AudioSource>();
        private readonly List<AudioClip> pops = new List<AudioClip>();
        private readonly List<AudioClip> spurts = new List<AudioClip>();
        /// <summary>
        /// Last atlas index applied. Starting at -1 makes the first Update assign textures.
        /// </summary>
        private int frame = -1;

        /// <summary>
        /// Seam glow material, handed to ArenaTileGlow when the theme enables tile glow.
        /// </summary>
        internal Material Seam;
        private ArenaMapTheme theme;
        private AudioClip ambient;
        private AudioClip lavafall;

        private Material drop, bubble, ring;
        private Mesh sphereMesh, ringMesh;
        /// <summary>
        /// Set once the native water swap has run. After that ApplyNativeIfReady returns at once.
        /// </summary>
        private bool nativeDone;
        internal Material NativeFall { get; private set; }
        internal Material FallFoam { get; private set; }
        internal bool NativeApplied { get { return nativeDone; } }
        // The fall streams at three metres a second.
        private const float FallMetresPerSecond = 3f;
        /// <summary>
        /// UV units per second for the native waterfall scroll, set when the swap runs.
        /// </summary>
        private float fallSpeed;
        /// <summary>
        /// Names of NativeFall texture properties that actually hold a texture. Update scrolls each
        /// of them.
        /// </summary>
        private readonly List<string> fallTextures = new List<string>();

        /// <summary>
        /// Registers any Unity object for destruction in OnDestroy and returns it unchanged, so
        /// creating and registering fit in one expression.
        /// </summary>
        internal T Own<T>(T value) where T : Object
        {
            owned.Add(value);
            return value;
        }

        /// <summary>
        /// found lists pop sites and lamps lists extra light positions. pads and frog are only
        /// passed on to ArenaSwampLife. The site structs are copied into sites.
        /// </summary>
        internal void Initialize(ArenaMapTheme theme, string folder, List<Site> found, List<Site> lamps,
            List<Site> pads, Transform frog)
        {
            this.theme = theme;
            sites.AddRange(found);

            // Without a flow atlas no liquid materials are built, so only glow names can match
            // renderer materials below.
            Texture2D[] flow = theme.FlowTexture != null ? LoadFrames(Path.Combine(folder, theme.FlowTexture)) : null;
            Seam = Unlit("Glowing seams", theme.Seam, Texture2D.whiteTexture, 2451);
            // Keys are the map's material names: prefix plus liquid, optionally followed by Sea,
            // Hot or Fall. For prefix P and liquid L the keys are "PL", "PLSea", "PLHot" and
            // "PLFall".
            string map = theme.Prefix, body = map + theme.Liquid;
            var by = new Dictionary<string, Material>();
            // The three variants share one frame set but scroll at different speeds and queues.
            // With FlowScale 1 the river scrolls 0.108 UV per second, the sea 0.06 and the pool
            // 0.144.
            if (flow != null)
            {
                by.Add(body, Add(theme.Liquid + " river", flow, .108f * theme.FlowScale, 2460));
                by.Add(body + "Sea", Add(theme.Liquid + " sea", flow, .06f * theme.FlowScale, 2455));
                by.Add(body + "Hot", Add(theme.Liquid + " pool", flow, .144f * theme.FlowScale, 2462));
            }
            // A fall needs the flow atlas too. When it names the same file, the flow frames are
            // reused instead of cutting the sheet a second time.
            if (flow != null && theme.FallTexture != null)
            {
                Texture2D[] fall = theme.FallTexture == theme.FlowTexture ? flow
                    : LoadFrames(Path.Combine(folder, theme.FallTexture));
                by.Add(body + "Fall", Add(theme.Liquid + "fall", fall, .528f * theme.FallScale, 2464, true));
            }
            // The indexer lets a glow replace a liquid entry with the same key, where Add would
            // throw. Names ending in "Crack" get a later queue than other glows.
            foreach (var glow in theme.Glows)
            {
                by[glow.Key] = Unlit(glow.Key, glow.Value, Texture2D.whiteTexture,
                    glow.Key.EndsWith("Crack") ? 2470 : 2468);
            }

            // Walks every renderer, including inactive ones. Names are matched after stripping "
            // (Instance)", which Unity appends to instanced material copies.
            foreach (var each in GetComponentsInChildren<Renderer>(true))
            {
                var mats = each.sharedMaterials;
                bool keep = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Empty slots are left as they are.
                    if (!(bool)mats[i]) continue;
                    Material swap;
                    if (by.TryGetValue(mats[i].name.Replace(" (Instance)", "").Trim(), out swap))
                    {
                        // The map's own material is destroyed, and the slot now holds the theme
                        // material that every matching renderer shares.
                        Destroy(mats[i]);
                        mats[i] = swap;
                    }
                    else
                    {
                        // Unmatched materials get flatter shading: gloss 0.45 and metallic 0.4
                        // when the name contains "Gold", otherwise 0.08 and 0. They are also
                        // registered, so OnDestroy destroys them.
                        keep = true;
                        bool gold = mats[i].name.Contains("Gold");
                        if (mats[i].HasProperty("_Glossiness"))
                            mats[i].SetFloat("_Glossiness", gold ? .45f : .08f);
                        if (mats[i].HasProperty("_Metallic"))
                            mats[i].SetFloat("_Metallic", gold ? .4f : 0f);
                        owned.Add(mats[i]);
                    }
                }
                each.sharedMaterials = mats;
                // A renderer left with no kept material casts and receives no shadows. That covers
                // all-liquid or all-glow renderers and renderers with no materials.
                if (!keep) { each.shadowCastingMode = ShadowCastingMode.Off; each.receiveShadows = false; }
            }

            string folderNameHere = Path.Combine(folder, "Sounds");
            // Pop materials, meshes and clips are made only when the theme has pops. Update's pop
            // loop checks the same flag.
            if (theme.Pops)
            {
                drop = Unlit(theme.Liquid + " droplet", theme.Drop, Texture2D.whiteTexture, 2480);
                bubble = Unlit(theme.Liquid + " bubble", theme.Bubble, Texture2D.whiteTexture, 2478);
                ring = Unlit(theme.Liquid + " splash ring", theme.Ring, Texture2D.whiteTexture, 2476);
                sphereMesh = Own(Sphere());
                ringMesh = Own(Ring());
                // Clips are named with two-digit suffixes, 01 to 06 for pops and 01 to 03 for
                // spurts. Missing or unreadable files give null and are skipped, so either bank
                // may end up shorter or empty.
                for (int i = 1; i <= 6; i++)
                {
                    var clip = Sound(folderNameHere, theme.PopSound + i.ToString("00"));
                    if (clip) pops.Add(clip);
                }
                for (int i = 1; i <= 3; i++)
                {
                    var clip = Sound(folderNameHere, theme.SpurtSound + i.ToString("00"));
                    if (clip) spurts.Add(clip);
                }
            }
            ambient = Sound(folderNameHere, theme.AmbientSound, true);
            lavafall = Sound(folderNameHere, theme.FallSound, false);

            float now = Time.unscaledTime;
            // Spreads first pops over the first 50 seconds so sites do not burst together.
            for (int i = 0; i < sites.Count; i++) next.Add(now + Random.Range(0f, FirstMax));

            // Every spurt site gets a taller, stronger light, but only every step-th other site
            // gets one. Example: 40 sites and divisor 8 give step 5, so sites 0, 5, 10 and so on.
            // Max keeps step at least 1 when there are fewer sites than the divisor.
            int step = Mathf.Max(1, sites.Count / theme.SiteLightDivisor), lights = 0;
            for (int i = 0; i < sites.Count && theme.SiteLights; i++)
            {
                bool high = sites[i].Spurt;
                if (!high && i % step != 0) continue;
                AddLight(sites[i].Position + Vector3.up * (high ? 2.2f : 1.4f),
                    theme.SiteLight, high ? theme.SpurtRange : theme.SiteRange,
                    high ? theme.SpurtIntensity : theme.SiteIntensity);
                lights++;
            }
            // Lamps flagged Spurt take the green colour, range and intensity, and the rest take
            // the warm set.
            foreach (var lamp in lamps)
            {
                AddLight(lamp.Position, lamp.Spurt ? theme.GreenLight : theme.WarmLight,
                    lamp.Spurt ? theme.GreenLampRange : theme.LampRange,
                    lamp.Spurt ? theme.GreenLampIntensity : theme.LampIntensity);
                lights++;
            }
            Debug.Log("MelneRen: " + theme.Name + " glow lights: " + lights);

            // Optional companions, each chosen by a theme flag. ArenaSwampLife and
            // ArenaBlossomLife receive this component, so they can use Own, Unlit, Sound and
            // Voice.
            if (theme.TileGlow) gameObject.AddComponent<ArenaTileGlow>().Initialize(Seam);
            if (theme.Swamp) gameObject.AddComponent<ArenaSwampLife>().Initialize(this, folder, found, lamps, pads, frog);
            if (theme.Blossom) gameObject.AddComponent<ArenaBlossomLife>().Initialize(this);
        }

        /// <summary>
        /// Adds a shadowless point light as a child. The world position is set after parenting.
        /// </summary>
        private void AddLight(Vector3 at, Color color, float range, float intensity)
        {
            var light = new GameObject("Map glow light");
            light.transform.SetParent(transform, false);
            light.transform.position = at;
            var each = light.AddComponent<Light>();
            each.type = LightType.Point;
            each.color = color;
            each.range = range;
            each.intensity = intensity;
            each.shadows = LightShadows.None;
        }

        // Exact square frames read from the blocky grid, top-left first.
        private Texture2D[] LoadFrames(string path)
        {
            // Cells are square: side is the sheet width over 8, and rows is the sheet height over
            // side. Example: a 1024×512 sheet gives side 128 and 4 rows, so exactly 32 cells.
            const int columns = 8;
            // The sheet is only a source. The finally block destroys it whether cutting succeeds
            // or throws.
            var sheet = new Texture2D(2, 2, TextureFormat.RGB24, false);
            try
            {
                // Throws if the bytes do not decode, if cells would be under 16 pixels, or if
                // there are fewer than 32 cells.
                if (!ImageConversion.LoadImage(sheet, File.ReadAllBytes(path)))
                    throw new InvalidDataException("Invalid map texture: " + path);
                int side = sheet.width / columns, rows = sheet.height / side;
                if (side < 16 || columns * rows < Frames)
                    throw new InvalidDataException("Unexpected lava atlas size: " + path);
                var result = new Texture2D[Frames];
                for (int i = 0; i < Frames; i++)
                {
                    // Frames run left to right, then top to bottom, but GetPixels counts y from
                    // the bottom. So the cell in row r from the top starts at (rows-1-r)*side.
                    // Example: with 4 rows, frame 9 is row 1, column 1, read from x=side,
                    // y=2*side.
                    int row = i / columns, column = i % columns;
                    var frame = new Texture2D(side, side, TextureFormat.RGB24, true)
                    { name = "Lava frame " + i, wrapMode = TextureWrapMode.Repeat,
                        filterMode = FilterMode.Trilinear, anisoLevel = 4, hideFlags = HideFlags.HideAndDontSave };
                    // Registered before it is filled, so frames cut before a failure are still
                    // destroyed later.
                    Texture2D owned = Own(frame);
                    owned.SetPixels(sheet.GetPixels(column * side, (rows - 1 - row) * side, side, side));
                    // Builds mipmaps for trilinear filtering and drops the CPU copy of the pixels.
                    owned.Apply(true, true);
                    result[i] = owned;
                }
                return result;
            }
            finally { Destroy(sheet); }
        }

        /// <summary>
        /// Makes every material on the built-in UI/Default shader and throws if the shader is
        /// missing. The caller gives the tint, texture and render queue. Liquids, glows, pop
        /// pieces, foam and the companions all use it.
        /// </summary>
        internal Material Unlit(string name, Color color, Texture texture, int queue)
        {
            Shader shader = Shader.Find("UI/Default");
            if (!shader) throw new System.InvalidOperationException("UI/Default shader unavailable.");
            var material = Own(new Material(shader)
            { name = "Arena lava / " + name, color = color, mainTexture = texture,
                renderQueue = queue, hideFlags = HideFlags.HideAndDontSave });
            // Depth-tested like ordinary geometry, and free of the UI
            // stencil masks and clipping.
            material.SetInt("unity_GUIZTestMode", 4);
            material.SetInt("_StencilComp", 8);
            material.SetInt("_Stencil", 0);
            material.SetInt("_StencilOp", 0);
            material.SetInt("_StencilWriteMask", 0);
            material.SetInt("_StencilReadMask", 255);
            material.SetInt("_ColorMask", 15);
            material.SetVector("_TextureSampleAdd", Vector4.zero);
            material.DisableKeyword("UNITY_UI_CLIP_RECT");
            material.DisableKeyword("UNITY_UI_ALPHACLIP");
            return material;
        }

        /// <summary>
        /// Returns null for a missing file without logging. Any exception while reading or
        /// converting is logged as a warning and also gives null. Loaded clips are owned.
        /// </summary>
        internal AudioClip Sound(string folder, string name, bool allowStereo = false)
        {
            string path = Path.Combine(folder, name + ".wav");
            try
            {
                if (!File.Exists(path)) return null;
                return Own(ArenaSpellAudio.Wave(name, File.ReadAllBytes(path), allowStereo));
            }
            catch (System.Exception error)
            {
                Debug.LogWarning("MelneRen: map sound skipped: " + name + ": " + error.Message);
                return null;
            }
        }

        private void OnEnable()
        {
            float now = Time.unscaledTime;
            // Sites whose time passed while disabled are rescheduled over the next 50 seconds, so
            // they do not all burst on the first frame.
            for (int i = 0; i < next.Count; i++) if (next[i] < now) next[i] = now + Random.Range(0f, FirstMax);
            // The ambient loop plays non-spatially at the theme volume, or 0.18 without a theme.
            // Each spurt site gets its own spatial lavafall loop.
            if (ambient) loops.Add(Loop(ambient, transform.position, theme != null ? theme.AmbientVolume : .18f, false));
            if (lavafall)
            {
                foreach (var site in sites)
                    if (site.Spurt) loops.Add(Loop(lavafall, site.Position, .42f, true));
            }
        }

        private void OnDisable()
        {
            // Loop sources are destroyed rather than pooled, because OnEnable always makes new
            // ones.
            foreach (var voice in loops) if (voice) Destroy(voice.gameObject);
            loops.Clear();
            // Returns live pops' pieces to the pools, so enabling again starts with no
            // half-finished pops.
            foreach (var pop in live) Recycle(pop);
            live.Clear();
        }

        /// <summary>
        /// Update calls this every frame while the theme wants native water.
        /// </summary>
        internal void ApplyNativeIfReady()
        {
            if (nativeDone || theme == null || !theme.NativeWater) return;
            var water = ArenaNativeWater.Current;
            var river = water ? water.RiverMaterial : null;
            var cascade = water ? water.FallMaterial : null;
            // If the river material, or a needed fall material, is not available yet, it returns
            // without setting nativeDone, so a later frame retries.
            if (!river || (theme.FallTexture != null && !cascade)) return;
            nativeDone = true;

            if (theme.FallTexture != null)
            {
                // The fall gets its own copy of the cascade material, so scrolling its offsets in
                // Update changes only this copy.
                NativeFall = Own(new Material(cascade)
                { name = "MelneRen native waterfall (" + theme.Name + ")" });
                foreach (string textureName in NativeFall.GetTexturePropertyNames())
                    if (NativeFall.GetTexture(textureName)) fallTextures.Add(textureName);
            }
            // Three metres a second through the artwork's own atlas.
            const float riverUvPerMetre = .1512951f;
            const float fallDownUvPerMetre = .3025902f;
            const float fallAcrossUvPerMetre = .24207215f;
            // 3 × 0.3025902 gives about 0.908 UV units per second down the fall.
            fallSpeed = FallMetresPerSecond * fallDownUvPerMetre;

            // Sorts the flow materials built in Initialize into flat and fall sets so each
            // renderer slot can be classified.
            HashSet<Material> flatWater = new HashSet<Material>(), fall = new HashSet<Material>();
            foreach (var each in flows)
            {
                if (!each.Fall) flatWater.Add(each.Material);
                else fall.Add(each.Material);
            }
            // Waterfall UVs describe the artwork's atlas and its pan rate,
            // not the theme's. Move every mesh by the per-metre ratio.
            var scaled = new HashSet<Mesh>();
            foreach (var each in GetComponentsInChildren<Renderer>(true))
            {
                var mats = each.sharedMaterials;
                bool native = false;
                var filter = each.GetComponent<MeshFilter>();
                Mesh mesh = filter ? filter.sharedMesh : null;
                // uv is null when there is no mesh or it is already scaled, and then only
                // materials change.
                Vector2[] uv = mesh && !scaled.Contains(mesh) ? mesh.uv : null;
                // A vertex used by several triangles, or by two submeshes, is scaled once only.
                bool[] done = uv != null ? new bool[uv.Length] : null;
                for (int i = 0; i < mats.Length; i++)
                {
                    bool isFall = fall.Contains(mats[i]);
                    bool isFlat = flatWater.Contains(mats[i]);
                    if (!isFall && !isFlat) continue;
                    native = true;
                    // Slots beyond the mesh's submesh count get the new material but no UV change.
                    if (uv != null && i < mesh.subMeshCount)
                    {
                        // Example: if FlatWaterSourceUv were 0.3025902 on both axes, each
                        // flat-water UV would be multiplied by 0.1512951/0.3025902 = 0.5. Fall UVs
                        // are multiplied across by the across value over 0.5 and down by the down
                        // value over 0.45.
                        var ratio = isFall
                            ? new Vector2(fallAcrossUvPerMetre / .5f, fallDownUvPerMetre / .45f)
                            : new Vector2(riverUvPerMetre / theme.FlatWaterSourceUv.x,
                                riverUvPerMetre / theme.FlatWaterSourceUv.y);
                        foreach (int vertex in mesh.GetTriangles(i))
                        {
                            if (done[vertex]) continue;
                            done[vertex] = true;
                            uv[vertex] = Vector2.Scale(uv[vertex], ratio);
                        }
                    }
                    // Flat slots share the native river material directly, while fall slots take
                    // the copied fall material.
                    mats[i] = isFall ? NativeFall : river;
                }
                if (!native) continue;
                // Writes the scaled UVs back before the foam copy below, so the foam reads the
                // rescaled coordinates.
                if (uv != null) { mesh.uv = uv; scaled.Add(mesh); }
                each.sharedMaterials = mats;
                var mesh_ = each.GetComponent<MeshFilter>() ? each.GetComponent<MeshFilter>().sharedMesh : null;
                if (mesh_)
                {
                    // For each NativeFall slot, a child object redraws the same vertices using
                    // only that submesh's triangles, in the foam material.
                    for (int i = 0; i < mats.Length && i < mesh_.subMeshCount; i++)
                    {
                        if (mats[i] != NativeFall) continue;
                        // A foam overlay copied from each waterfall submesh,
                        // drawn in the transparent pass.
                        var copy = Own(new Mesh { name = "Waterfall foam",
                            hideFlags = HideFlags.HideAndDontSave });
                        copy.vertices = mesh_.vertices; copy.uv = mesh_.uv;
                        copy.normals = mesh_.normals; copy.triangles = mesh_.GetTriangles(i);
                        var fx = new GameObject("Waterfall foam");
                        fx.transform.SetParent(each.transform, false);
                        fx.AddComponent<MeshFilter>().sharedMesh = copy;
                        var bubbles = fx.AddComponent<MeshRenderer>();
                        bubbles.shadowCastingMode = ShadowCastingMode.Off;
                        bubbles.receiveShadows = false;
                        // Created on first need at queue 3100 and scrolled in Update.
                        if (!FallFoam)
                        {
                            // Pale vertical streaks shared by every waterfall.
                            FallFoam = Unlit("Waterfall foam", new Color(.8f, .97f, .97f, .85f),
                                Own(FoamStreaks()), 3100);
                        }
                        bubbles.sharedMaterial = FallFoam;
                    }
                }
            }
            // Flat flows leave Update's frame and scroll loop, while fall flows stay in it.
            flows.RemoveAll(flow => !flow.Fall);
            Debug.Log("MelneRen: " + theme.Name + " uses the native water (" + river.shader.name + ").");
        }

        // Sixteen vertical lanes of soft white streaks whose alpha wavers
        // along the height.
        private static Texture2D FoamStreaks()
        {
            const int width = 64, height = 128;
            var streaks = new Texture2D(width, height, TextureFormat.RGBA32, false)
            { name = "Waterfall foam streaks", wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            var pixels = new Color[width * height];
            var random = new System.Random(7);
            var strength = new float[16];
            var phases = new float[48];
            for (int lane = 0; lane < 16; lane++) strength[lane] = (float)(0.35 + 0.65 * random.NextDouble());
            for (int i = 0; i < phases.Length; i++) phases[i] = (float)(random.NextDouble() * Mathf.PI * 2.0);
            for (int x = 0; x < width; x++)
            {
                // u runs from 0 to 16 across the width, and its whole part is the lane. Example:
                // x=5 gives u≈1.375, lane 1, fraction 0.375. sin(0.375π)≈0.924, and raised to 2.2
                // that is about 0.84, times the lane strength.
                float u = (x + .5f) / width * 16f;
                int lane = (int)u;
                // Bright at the lane centre, dim toward its edges.
                float core = Mathf.Pow(Mathf.Sin((u - lane) * Mathf.PI), 2.2f) * strength[lane];
                for (int y = 0; y < height; y++)
                {
                    // v covers exactly one turn over the height, and the sines use whole multiples
                    // 2, 3 and 5, so the pattern repeats seamlessly when the texture wraps
                    // vertically.
                    float v = y / (float)height * Mathf.PI * 2f;
                    float streakiness = .5f + .32f * Mathf.Sin(v * 2f + phases[lane * 3])
                        + .22f * Mathf.Sin(v * 3f + phases[lane * 3 + 1])
                        + .14f * Mathf.Sin(v * 5f + phases[lane * 3 + 2]);
                    // Unity's SmoothStep clamps streakiness to 0..1 and eases between 0.35 and
                    // 0.85. So along the height each lane's alpha moves between 35% and 85% of its
                    // core value.
                    float alpha = Mathf.Clamp01(core * Mathf.SmoothStep(.35f, .85f, streakiness));
                    pixels[y * width + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            streaks.SetPixels(pixels);
            streaks.Apply(false, true);
            return streaks;
        }

        /// <summary>
        /// Order per frame: native water swap and its scrolling, then atlas frames and offsets,
        /// then pops due, then pop animation.
        /// </summary>
        private void Update()
        {
            float now = Time.unscaledTime;
            if (theme != null && theme.NativeWater)
            {
                ApplyNativeIfReady();
                if (NativeFall)
                    foreach (string textureName in fallTextures)
                    {
                        Vector2 offset = NativeFall.GetTextureOffset(textureName);
                        NativeFall.SetTextureOffset(textureName,
                            new Vector2(offset.x, -Mathf.Repeat(now * fallSpeed, 1f)));
                    }
                if (FallFoam)
                    FallFoam.mainTextureOffset = new Vector2(0f, -Mathf.Repeat(now * fallSpeed * 1.6f, 1f));
            }
            // Example: ChurnFps 8 at 5.3 seconds gives 42 % 32 = 10. All flows share this index.
            int step = (int)(now * (theme != null ? theme.ChurnFps : FrameFps)) % Frames;
            foreach (var flow in flows)
            {
                // A texture is assigned only when the index changes, but the offset scrolls every
                // frame.
                if (step != frame) flow.Material.mainTexture = flow.Frames[step];
                flow.Material.mainTextureOffset = new Vector2(0f, -Mathf.Repeat(now * flow.Speed, 1f));
            }
            frame = step;

            // Runs when the theme has pops, or when there is no theme.
            for (int i = 0; i < sites.Count && (theme == null || theme.Pops); i++)
            {
                if (now < next[i]) continue;
                live.Add(Begin(sites[i]));
                next[i] = now + Random.Range(GapMin, GapMax);
            }
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                if (Animate(live[i], now)) continue;
                Recycle(live[i]);
                live.RemoveAt(i);
            }
        }

        /// <summary>
        /// Places the pop up to 0.4 m from its site in x and z. A spurt is larger and throws 16
        /// faster droplets, while a plain pop throws 9. Pieces come from the pools at zero scale,
        /// and Animate sizes them.
        /// </summary>
        private Pop Begin(Site site)
        {
            var pop = new Pop
            {
                Spurt = site.Spurt, Start = Time.unscaledTime,
                At = site.Position + new Vector3(Random.Range(-.4f, .4f), 0f, Random.Range(-.4f, .4f)),
                Size = site.Spurt ? Random.Range(.5f, .8f) : Random.Range(.3f, .55f)
            };
            pop.Bubble = Take(spheres, sphereMesh, bubble);
            pop.Ring = Take(rings, ringMesh, ring);
            int count = pop.Spurt ? 16 : 9;
            for (int i = 0; i < count; i++)
            {
                float around = Random.Range(0f, Mathf.PI * 2f);
                float spread = pop.Spurt ? Random.Range(.8f, 2.6f) : Random.Range(.5f, 1.7f);
                float up = pop.Spurt ? Random.Range(5f, 8.5f) : Random.Range(2.6f, 4.6f);
                pop.Drops.Add(Take(spheres, sphereMesh, drop));
                // A random horizontal angle with speed spread, plus an upward speed, gives each
                // droplet its own arc.
                pop.Velocity.Add(new Vector3(Mathf.Cos(around) * spread, up, Mathf.Sin(around) * spread));
                pop.DropSize.Add(pop.Spurt ? Random.Range(.13f, .22f) : Random.Range(.08f, .15f));
            }
            // Spurts use the spurt bank when it has clips and otherwise the pop bank. An empty
            // bank leaves Clip null, so Play does nothing.
            var bank = pop.Spurt && spurts.Count > 0 ? spurts : pops;
            if (bank.Count > 0) pop.Clip = bank[Random.Range(0, bank.Count)];
            return pop;
        }

        // A silent splash at a given point, starting at the moment of the
        // burst with a smaller, lower shower.
        internal void Splash(Vector3 at, float size)
        {
            var pop = Begin(new Site { Position = at });
            pop.At = at;
            pop.Start -= Swell;
            pop.Played = true;
            pop.Clip = null;
            pop.Size = size;
            for (int i = 0; i < pop.Velocity.Count; i++)
            {
                pop.Velocity[i] *= .6f;
                pop.DropSize[i] *= .8f;
            }
            live.Add(pop);
        }

        /// <summary>
        /// Returns false once nothing is shown and the burst has passed. Update then recycles the
        /// pop.
        /// </summary>
        private bool Animate(Pop pop, float now)
        {
            float age = now - pop.Start, size = pop.Size;
            bool live = false;
            // Sound starts 0.16 s before the burst, or 0.27 s for spurts. With Swell 0.625 that is
            // 0.465 s or 0.355 s after Start.
            if (!pop.Played && age >= Swell - (pop.Spurt ? .16f + .11f : .16f))
            {
                pop.Played = true;
                Play(pop);
            }
            if (age < Swell)
            {
                // The bubble grows from 0.1 to full size over the first 60% of the swell, spreads
                // to 1.1 wide and 0.95 tall by 86%, then flattens to 1.25 by 0.55. Example: size
                // 0.4 at age 0.25 gives phase 0.4, and 0.1 + 0.9×(0.4/0.6) = 0.7, so the scale is
                // 0.28.
                float phase = age / Swell;
                Vector3 scale;
                if (phase < .6f) scale = Vector3.one * Mathf.Lerp(.1f, 1f, phase / .6f) * size;
                else if (phase < .86f)
                    scale = Vector3.Lerp(Vector3.one, new Vector3(1.1f, .95f, 1.1f),
                        (phase - .6f) / .26f) * size;
                else
                    scale = Vector3.Lerp(new Vector3(1.1f, .95f, 1.1f),
                        new Vector3(1.25f, .55f, 1.25f), (phase - .86f) / .14f) * size;
                // The bubble sits below the burst point by 0.35 of its size.
                pop.Bubble.position = pop.At + Vector3.down * size * .35f;
                // A theme can switch the bubble off by keeping its scale zero. Timing and liveness
                // are unchanged.
                pop.Bubble.localScale = theme == null || theme.PopBubble ? scale : Vector3.zero;
                live = true;
            }
            else pop.Bubble.localScale = Vector3.zero;

            float ringAge = age - Swell;
            // After the burst the ring widens from 1.1 to 3.2 times size over 0.42 s, 2 cm above
            // the burst point.
            if (ringAge >= 0f && ringAge < .42f)
            {
                float phase = ringAge / .42f;
                pop.Ring.position = pop.At + Vector3.up * .02f;
                pop.Ring.localScale = theme == null || theme.PopRing
                    ? Vector3.one * Mathf.Lerp(1.1f, 3.2f, phase) * size : Vector3.zero;
                live = true;
            }
            else pop.Ring.localScale = Vector3.zero;

            for (int i = 0; i < pop.Drops.Count; i++)
            {
                var velocity = pop.Velocity[i];
                // Time for a droplet to return to launch height. Example: an upward speed of 4.9
                // gives 2×4.9/9.8 = 1 s.
                float flight = 2f * velocity.y / Gravity;
                // Before the burst droplets are hidden but keep the pop alive. After landing they
                // are hidden for good.
                if (ringAge < 0f || ringAge > flight)
                {
                    pop.Drops[i].localScale = Vector3.zero;
                    if (ringAge < 0f) live = true;
                    continue;
                }
                // Ballistic path from 5 cm above the burst point.
                pop.Drops[i].position = pop.At + Vector3.up * .05f + new Vector3(velocity.x * ringAge,
                    velocity.y * ringAge - Gravity * .5f * ringAge * ringAge, velocity.z * ringAge);
                // Droplets shrink to 55% of their size by the time they land.
                pop.Drops[i].localScale = Vector3.one * pop.DropSize[i] * (1f - .45f * ringAge / flight);
                live = true;
            }
            return live || ringAge < 0f;
        }

        /// <summary>
        /// Reuses a pooled voice when one is available, otherwise makes one. Pitch varies 0.88 to
        /// 1.12, and volume is 0.85 or 0.7 of MapVolume.
        /// </summary>
        private void Play(Pop pop)
        {
            if (!pop.Clip) return;
            var source = voices.Count > 0 ? voices.Pop() : null;
            if (!source) source = Voice("Lava pop voice");
            source.transform.position = pop.At;
            source.clip = pop.Clip;
            source.loop = false;
            source.pitch = Random.Range(.88f, 1.12f);
            source.volume = MapVolume * (pop.Spurt ? .85f : .7f);
            source.Play();
            pop.Voice = source;
        }

        /// <summary>
        /// Pooled entries already destroyed test false and are skipped. A new piece is made only
        /// when the pool runs dry.
        /// </summary>
        private Transform Take(Stack<Transform> pool, Mesh mesh, Material material)
        {
            Transform result = null;
            while (pool.Count > 0 && !result) result = pool.Pop();
            if (!result)
            {
                var piece = new GameObject("Lava pop piece");
                piece.transform.SetParent(transform, false);
                piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                var shown = piece.AddComponent<MeshRenderer>();
                shown.shadowCastingMode = ShadowCastingMode.Off;
                shown.receiveShadows = false;
                result = piece.transform;
            }
            result.GetComponent<MeshRenderer>().sharedMaterial = material;
            // Starts invisible, so nothing shows before Animate scales it.
            result.localScale = Vector3.zero;
            result.gameObject.SetActive(true);
            return result;
        }

        /// <summary>
        /// Hides each piece and returns it to its pool. A voice still playing goes back only when
        /// it finishes, so a sound is not cut off by reuse.
        /// </summary>
        private void Recycle(Pop pop)
        {
            System.Action<Stack<Transform>, Transform> put = (pool, each) =>
            {
                if (!each) return;
                each.localScale = Vector3.zero;
                each.gameObject.SetActive(false);
                pool.Push(each);
            };
            put(spheres, pop.Bubble);
            put(rings, pop.Ring);
            foreach (var each in pop.Drops) put(spheres, each);
            if (pop.Voice)
            {
                if (pop.Voice.isPlaying) StartCoroutine(ReturnWhenDone(pop.Voice));
                else voices.Push(pop.Voice);
            }
        }

        /// <summary>
        /// Checks once per frame and pushes the voice back only if it still exists.
        /// </summary>
        private System.Collections.IEnumerator ReturnWhenDone(AudioSource voice)
        {
            while (voice && voice.isPlaying) yield return null;
            if (voice) voices.Push(voice);
        }

        /// <summary>
        /// Starts at a random point in the first 95% of the clip, so several fall loops do not play
        /// in step. Non-spatial loops override the 3D blend set by Voice.
        /// </summary>
        private AudioSource Loop(AudioClip clip, Vector3 at, float volume, bool spatial)
        {
            var voice = Voice(spatial ? "Lavafall loop" : "Lava ambient loop");
            voice.transform.position = at;
            voice.clip = clip;
            voice.loop = true;
            voice.volume = MapVolume * volume;
            if (!spatial) voice.spatialBlend = 0f;
            voice.time = Random.Range(0f, clip.length * .95f);
            voice.Play();
            return voice;
        }

        // A 3D voice routed to the game's sound-effect mixer group.
        internal AudioSource Voice(string name)
        {
            var carrier = new GameObject(name);
            carrier.transform.SetParent(transform, false);
            var source = carrier.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.dopplerLevel = 0f;
            source.reverbZoneMix = 0f;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 12f;
            source.maxDistance = 150f;
            try
            {
                var player = ServiceLocator.GetService<SoundPlayer>();
                var event_ = player && player.soundBank
                    ? player.soundBank.GetSoundEffectNonAlloc("UI", "Click", 1f, 1f) : null;
                if (event_ != null)
                    source.outputAudioMixerGroup = event_.overrideMixerGroup
                        ? event_.overrideMixerGroup : event_.categoryMixerGroup;
            }
            catch (System.Exception) { }
            return source;
        }

        /// <summary>
        /// Unit sphere with 9 latitude rings of 13 points each, duplicating the seam, giving 8×12
        /// quads of two triangles, so 192 triangles. UVs are all zero because the pop materials use
        /// a plain white texture.
        /// </summary>
        private static Mesh Sphere()
        {
            var points = new List<Vector3>();
            var faces = new List<int>();
            const int sides = 12, caps = 8;
            for (int a = 0; a <= caps; a++)
                for (int b = 0; b <= sides; b++)
                {
                    float latitude = Mathf.PI * a / caps, longitude = Mathf.PI * 2f * b / sides;
                    points.Add(new Vector3(Mathf.Sin(latitude) * Mathf.Cos(longitude),
                        Mathf.Cos(latitude), Mathf.Sin(latitude) * Mathf.Sin(longitude)));
                }
            for (int a = 0; a < caps; a++)
                for (int b = 0; b < sides; b++)
                {
                    int p = a * (sides + 1) + b, q = p + sides + 1;
                    faces.AddRange(new[] { p, p + 1, q, p + 1, q + 1, q });
                }
            var sphere = new Mesh { name = "Lava pop sphere", hideFlags = HideFlags.HideAndDontSave };
            sphere.SetVertices(points);
            sphere.SetTriangles(faces, 0);
            sphere.RecalculateNormals();
            sphere.SetUVs(0, new List<Vector2>(new Vector2[points.Count]));
            return sphere;
        }

        /// <summary>
        /// Flat ring in the XZ plane with inner radius 0.7 and outer radius 1, in 24 segments of
        /// two triangles. The modulo closes the last segment back onto the first pair.
        /// </summary>
        private static Mesh Ring()
        {
            var points = new List<Vector3>();
            var faces = new List<int>();
            const int sides = 24;
            for (int i = 0; i < sides; i++)
            {
                float around = Mathf.PI * 2f * i / sides;
                points.Add(new Vector3(Mathf.Cos(around) * .7f, 0f, Mathf.Sin(around) * .7f));
                points.Add(new Vector3(Mathf.Cos(around), 0f, Mathf.Sin(around)));
            }
            for (int i = 0; i < sides; i++)
            {
                int a = i * 2, b = ((i + 1) % sides) * 2;
                faces.AddRange(new[] { a, b, a + 1, b, b + 1, a + 1 });
            }
            var ring = new Mesh { name = "Lava splash ring", hideFlags = HideFlags.HideAndDontSave };
            ring.SetVertices(points);
            ring.SetTriangles(faces, 0);
            ring.RecalculateNormals();
            ring.SetUVs(0, new List<Vector2>(new Vector2[points.Count]));
            return ring;
        }

        /// <summary>
        /// Destroys everything registered through Own, including the map materials kept in
        /// Initialize.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var each in owned) if (each) Destroy(each);
            owned.Clear();
        }

        private sealed class Flow
        {
            internal Material Material;
            internal Texture2D[] Frames;
            internal float Speed;
            internal bool Fall;
        }

        /// <summary>
        /// Drops, Velocity and DropSize are parallel lists, indexed alike per droplet.
        /// </summary>
        private sealed class Pop
        {
            internal Vector3 At;
            internal bool Spurt, Played;
            internal float Start, Size;
            internal Transform Bubble, Ring;
            internal AudioSource Voice;
            internal AudioClip Clip;
            internal readonly List<Transform> Drops = new List<Transform>();
            internal readonly List<Vector3> Velocity = new List<Vector3>();
            internal readonly List<float> DropSize = new List<float>();
        }
        /// <summary>
        /// Spurt marks a spurt site, which gets a larger pop, a fall loop and a taller light, or,
        /// in the lamps list, a green lamp.
        /// </summary>
        internal struct Site { internal Vector3 Position; internal bool Spurt; }

        /// <summary>
        /// Shows the first frame until Update runs. The queue is shifted by the theme's
        /// LiquidQueueShift, and the material is registered for animation.
        /// </summary>
        private Material Add(string name, Texture2D[] frames, float speed, int queue, bool isFall = false)
        {
            Material each = Unlit(name, Color.white, frames[0],
                queue + theme.LiquidQueueShift);
            flows.Add(new Flow { Material = each, Frames = frames,
                Speed = speed, Fall = isFall });
            return each;
        }
    }
