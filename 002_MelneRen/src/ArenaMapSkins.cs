/*
 * Loads each theme in ArenaMapTheme.All from an OBJ file under the Maps folder, parents it under
 * this component and switches which map is visible. Map numbers are 0 for the classic arena and
 * 1..n for the themes that loaded, in load order, so a failed theme shifts the numbers of the ones
 * after it. Initialize must run first: it collects the classic renderers, loads every theme and
 * then shows ArenaMapChoice.Round. The static Current instance backs the menu lookups Title,
 * CardTitle and Note. Show hides and shows renderers, roots, native water and night lighting
 * together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using Debug = UnityEngine.Debug;

// The arena's extra maps: each theme's .obj is loaded from its folder under
// Maps, parented under the arena, and shown in place of the classic arena
// when picked.
internal sealed class ArenaMapSkins : MonoBehaviour {
	// The last one created.
	internal static ArenaMapSkins Current;

	// 0 is the classic arena; further maps are the loaded themes in order.
	internal const int Classic = 0;
	const string ClassicTitle = "CLASSIC ARENA";
	const string ClassicNote = "Stone towers, green lawns and a river";

	// The map's title for the menu.
	internal static string Title(int map) {
		if (map == Classic) { return ClassicTitle; }
		ArenaMapSkins instance = Current;
		// With no live instance, or for -1 (the random pick) or a number past the loaded themes,
		// the random entry's text comes back; map 0 has already returned above.
		if (!instance || map <= 0 || map > instance.skins.Count) { return "RANDOM"; }
		// Theme numbers are one-based over skins, so map 1 reads skins[0].
		return instance.skins[map - 1].Theme.Title;
	}

	// The map's two-line title for the menu's card, '\n' where it wraps.
	internal static string CardTitle(int map) {
		// Both a null Current and a null ThemeOf result (classic, random, out of range) fall back
		// to Title, and so does a theme that leaves CardTitle null.
		return Current?.ThemeOf(map)?.CardTitle ?? Title(map);
	}

	internal static string Note(int map) {
		if (map == Classic) { return ClassicNote; }
		ArenaMapSkins instance = Current;
		// Same range rule as Title, with the random entry's note as the fallback.
		if (!instance || map <= 0 || map > instance.skins.Count) { return "A new map every round"; }
		return instance.skins[map - 1].Theme.Note;
	}

	// The map number of a theme id, or -1 when no loaded map has it.
	internal int IndexOf(string id) {
		// Returns a one-based map number, so the first loaded theme is 1. The -1 for an absent id
		// is a value Show turns into Classic.
		for (int i = 0; i < skins.Count; i++) {
			if (skins[i].Theme.Id == id) { return i + 1; }
		}
		return -1;
	}

	internal ArenaMapTheme ThemeOf(int map) {
		// Null for classic (0), for negatives and for numbers past the loaded themes.
		return map <= 0 || map > skins.Count ? null : skins[map - 1].Theme;
	}

	/// <summary>
	/// Classic plus each theme that loaded, so with all six loaded the count is 7 and valid numbers
	/// are 0..6.
	/// </summary>
	internal int Count { get { return 1 + skins.Count; } }
	/// <summary>
	/// Stays at -1 until the first Show, so that first call never returns early.
	/// </summary>
	internal int Shown { get; private set; } = -1;

	readonly List<Skin> skins = new List<Skin>();
	/// <summary>
	/// Renderers of the classic arena that are turned off while a theme is shown; tower renderers
	/// are never added here.
	/// </summary>
	readonly List<Renderer> classic = new List<Renderer>();

	sealed class Skin {
		internal ArenaMapTheme Theme;
		internal GameObject Root;
	}

	// structure is the whole original map, details its climbables. Each loaded
	// map hides them both whenever it is shown.
	internal void Initialize(GameObject structure, GameObject details, string assetDir) {
		// Set before anything loads, so the static lookups use this instance from here on.
		Current = this;
		// Passing true also collects renderers under inactive children, so they are toggled with
		// the rest.
		foreach (Renderer r in structure.GetComponentsInChildren<Renderer>(true)) {
			if (!IsTower(r.transform)) { classic.Add(r); }
		}
		// details is optional; when given, all of its renderers count as classic, with no tower
		// filter.
		if (details) {
			foreach (Renderer r in details.GetComponentsInChildren<Renderer>(true)) { classic.Add(r); }
		}
		// Each map ships as <Folder>/<Obj> with its own textures and audio beside
		// it, Folder naming a subfolder of Maps. A map that fails to load says
		// why, once, and Classic still plays.
		foreach (ArenaMapTheme theme in ArenaMapTheme.All) {
			GameObject root = null;
			// Load returns null without throwing when the OBJ is missing, so that theme is skipped
			// with only a log line.
			try { root = Load(theme, Path.Combine(assetDir, "Maps", theme.Folder)); }
			catch (Exception e) {
				Debug.LogWarning("MelneRen: " + theme.Name + " is unavailable: " + e);
				// A throw after the root was named and parented would leave a half-built object
				// under this one; it is found by that name and destroyed.
				Transform partial = transform.Find("MelneRen " + theme.Name);
				if (partial) { Destroy(partial.gameObject); }
				root = null;
			}
			// Only themes with a root get a number, so every later theme's number drops by one
			// after a failure.
			if (root) { skins.Add(new Skin { Theme = theme, Root = root }); }
		}
		// A Round outside 0..Count-1 is shown as Classic by Show's range check.
		Show(ArenaMapChoice.Round);
	}

	// True for anything the arena's maps put in place.
	internal static bool Owns(Transform t) {
		// Walks from t up through each parent, so every child of a loaded map root, and this
		// object itself, counts as owned.
		for (; t; t = t.parent) {
			if (t.GetComponent<ArenaMapSkins>()) { return true; }
		}
		return false;
	}

	static bool IsTower(Transform t) {
		// Objects whose names hold _03_ or _06_ stay visible on every map.
		for (; t; t = t.parent) { if (t.name.Contains("_03_") || t.name.Contains("_06_")) { return true; } }
		return false;
	}

	internal void Show(int map) {
		// Out-of-range numbers, including -1, show Classic; for example, 9 with a Count of 7
		// becomes 0.
		if (map < 0 || map >= Count) { map = Classic; }
		// Skips the renderer, water and lighting work when the map does not change.
		if (Shown == map) { return; }
		bool g = map == Classic;
		// The null check skips renderers destroyed since Initialize collected them.
		foreach (Renderer r in classic) { if (r) { r.enabled = g; } }
		// The arena's native water is visible only on Classic.
		ArenaNativeWater.Current?.SetVisible(g);
		for (int i = 0; i < skins.Count; i++) {
			// Only the chosen theme's root stays active; map i + 1 pairs with skins[i].
			if (skins[i].Root) { skins[i].Root.SetActive(map == i + 1); }
		}
		ArenaMapTheme active = ThemeOf(map);
		// These calls come after the roots are toggled, so the chosen root is already active.
		// Bikini Bottom rebinds its river, and any other native-water theme applies native water
		// if ready.
		if (active == ArenaMapTheme.BikiniBottom) { skins[map - 1].Root.GetComponent<ArenaBikiniLife>().BindRiver(); }
		else if (active != null && active.NativeWater) { skins[map - 1].Root.GetComponent<ArenaLavaEffects>().ApplyNativeIfReady(); }
		// Only night maps and the underwater map recolour the world; the
		// others keep the default lighting.
		if (active != null && (active.Night || active == ArenaMapTheme.BikiniBottom)) { ArenaNightLighting.Apply(active); } else { ArenaNightLighting.Restore(); }
		// Recorded last, so a throw above leaves Shown unchanged and a retry is not skipped by the
		// early return.
		Shown = map;
	}

	// The map asset's marker meshes sit over the points the effects use. They
	// are read and removed rather than left floating.
	GameObject Load(ArenaMapTheme theme, string folder) {
		string path = Path.Combine(folder, theme.Obj);
		// A missing OBJ only logs and returns null, so Initialize skips the theme without its
		// warning path.
		if (!File.Exists(path)) {
			Debug.Log("MelneRen: no " + theme.Name + " assets at " + folder);
			return null;
		}
		Stopwatch watch = Stopwatch.StartNew();
		// The stopwatch times only the OBJ load and setup for the log line below.
		GameObject go = new Dummiesman.OBJLoader().Load(path);
		go.name = "MelneRen " + theme.Name;
		// Parented with worldPositionStays false, then given a world position at y 12, matching
		// ArenaMapScale.OriginY.
		go.transform.SetParent(transform, false);
		go.transform.position = new Vector3(0f, 12f, 0f);
		go.transform.rotation = Quaternion.identity;
		// Bikini Bottom is mirrored on z by its negative scale; the other themes keep unit scale.
		go.transform.localScale = theme == ArenaMapTheme.BikiniBottom ? new Vector3(1f, 1f, -1f) : Vector3.one;
		// The markers are read before the effects are initialised. ReadMarkers takes a null group
		// and returns an empty list, so a missing pop group yields no sites.
		List<ArenaLavaEffects.Site> sites = ReadMarkers(theme.PopMarkers != null ? go.transform.Find(theme.PopMarkers) : null);
		List<ArenaLavaEffects.Site> lights = theme.LightMarkers != null ? ReadMarkers(go.transform.Find(theme.LightMarkers)) : new List<ArenaLavaEffects.Site>();
		List<ArenaLavaEffects.Site> pads = theme.PadMarkers != null ? ReadMarkers(go.transform.Find(theme.PadMarkers)) : new List<ArenaLavaEffects.Site>();
		Transform frog = theme.FrogModel != null ? go.transform.Find(theme.FrogModel) : null;
		ArenaLavaEffects effects = go.AddComponent<ArenaLavaEffects>();
		effects.Initialize(theme, folder, sites, lights, pads, frog);
		// Deactivated once the effects are set up; Show activates it when this map is picked. The
		// life components below are added to the inactive object.
		go.SetActive(false);
		if (theme == ArenaMapTheme.Sunbreak) { go.AddComponent<ArenaSunbreakLife>().Initialize(effects, folder); }
		if (theme == ArenaMapTheme.Playroom) { go.AddComponent<ArenaPlayroomLife>().Initialize(effects, folder); }
		if (theme == ArenaMapTheme.BikiniBottom) { go.AddComponent<ArenaBikiniLife>().Initialize(effects, folder); }
		Debug.Log("MelneRen: " + theme.Name + " loaded in " + watch.ElapsedMilliseconds + " ms (" + sites.Count + " pop sites, " + lights.Count + " lamp lights).");
		return go;
	}

	static List<ArenaLavaEffects.Site> ReadMarkers(Transform markers) {
		List<ArenaLavaEffects.Site> sites = new List<ArenaLavaEffects.Site>();
		// A missing marker group yields an empty list and nothing to destroy.
		if (!markers) { return sites; }
		foreach (MeshFilter filter in markers.GetComponentsInChildren<MeshFilter>(true)) {
			Mesh mesh = filter.sharedMesh;
			if (!mesh) { continue; }
			Vector3[] vertices = mesh.vertices;
			int[] triangles = mesh.triangles;
			// Each full triangle becomes one site; the i + 2 bound leaves out a trailing partial
			// group of indices.
			for (int i = 0; i + 2 < triangles.Length; i += 3) {
				// TransformPoint goes through the filter's parents too, so each site carries the
				// root's y 12 offset and Bikini Bottom's z mirroring.
				Vector3 a = filter.transform.TransformPoint(vertices[triangles[i]]);
				Vector3 b = filter.transform.TransformPoint(vertices[triangles[i + 1]]);
				Vector3 c = filter.transform.TransformPoint(vertices[triangles[i + 2]]);
				// Larger marker triangles mark spurting sites.
				float longest = Mathf.Max(new[] { (a - b).magnitude, (b - c).magnitude, (c - a).magnitude });
				// The site is the triangle's centroid, and it spurts when the longest edge exceeds
				// 0.09; edges of 0.05, 0.07 and 0.1 give a spurting site.
				sites.Add(new ArenaLavaEffects.Site { Position = (a + b + c) / 3f, Spurt = longest > 0.09f });
			}
		}
		// Unity's Destroy takes effect at the end of the frame, after the sites have been read
		// into plain data.
		Destroy(markers.gameObject);
		return sites;
	}

	void OnDestroy() {
		// Restores the default lighting so a night or underwater look does not outlive the maps.
		// Current is cleared only if no newer instance has replaced it.
		ArenaNightLighting.Restore();
		if (Current == this) { Current = null; }
	}
}

/// <summary>
/// Plain data for one theme: asset and marker names, colours and switches that the effects and
/// lighting read. The field defaults below apply to any theme that does not set them; for example,
/// Night is true for Lava and Haunted, the two themes that leave it unset.
/// </summary>
internal sealed class ArenaMapTheme {
	internal static readonly ArenaMapTheme Lava = new ArenaMapTheme {
		Id = "lava", Name = "Molten Kingdom", Title = "MOLTEN KINGDOM",
		Note = "Rivers of lava under a night sky",
		Folder = "Lava", Obj = "MelneRen_Lava.obj", PopMarkers = "LAVA_PopSites", Prefix = "LV_",
		Liquid = "Lava", FlowTexture = "LavaFlow.png", FallTexture = "LavaFall.png",
		PopSound = "lava_pop_", SpurtSound = "lava_spurt_", AmbientSound = "lava_ambient_loop", FallSound = "lavafall_loop",
		Glows = { { "LV_LavaCrack", new Color(1f, 0.42f, 0.08f) }, { "LV_LavaRim", new Color(1f, 0.7f, 0.21f) }, { "LV_LavaGlow", new Color(1f, 0.35f, 0.07f) } },
		Seam = new Color(1f, 0.78f, 0.3f), Drop = new Color(1f, 0.76f, 0.25f), Bubble = new Color(1f, 0.55f, 0.13f), Ring = new Color(1f, 0.7f, 0.21f), SiteLight = new Color(1f, 0.45f, 0.16f), Sky = new Color(0.045f, 0.03f, 0.075f),
		AmbientSky = new Color(0.2f, 0.18f, 0.3f), AmbientEquator = new Color(0.22f, 0.13f, 0.15f), AmbientGround = new Color(0.2f, 0.08f, 0.04f),
		Moon = new Color(0.62f, 0.68f, 1f), MoonScale = 0.38f
	};

	internal static readonly ArenaMapTheme Haunted = new ArenaMapTheme {
		Id = "haunted", Name = "Spooky Swamp", Title = "SPOOKY SWAMP",
		Note = "Toxic slime in a spooky swamp",
		Folder = "Haunted", Obj = "MelneRen_Haunted.obj", PopMarkers = "HAUNT_PopSites", LightMarkers = "HAUNT_Lights", PadMarkers = "HAUNT_Pads", FrogModel = "HAUNT_FrogModel", TileGlow = false, Swamp = true, FlowScale = 0f, FallScale = 0.5f, ChurnFps = 3f, PopBubble = false, PopRing = false,
		Prefix = "HH_", Liquid = "Slime", FlowTexture = "SlimeFlow.png", FallTexture = "SlimeFlow.png",
		PopSound = "slime_pop_", SpurtSound = "slime_spurt_", AmbientSound = "slime_ambient_loop", FallSound = "slimefall_loop",
		Glows = {
			{ "HH_SlimeRim", new Color(0.72f, 1f, 0.36f) }, { "HH_SlimeGlow", new Color(0.44f, 0.88f, 0.17f) }, { "HH_WindowGlow", new Color(1f, 0.78f, 0.35f) },
			{ "HH_LanternGlow", new Color(1f, 0.83f, 0.44f) }, { "HH_EyeGlow", new Color(0.55f, 1f, 0.24f) }, { "HH_MushGlow", new Color(0.9f, 0.64f, 1f) },
			{ "HH_CandleGlow", new Color(1f, 0.65f, 0.25f) }, { "HH_CryptGlow", new Color(0.49f, 1f, 0.29f) }
		},
		Seam = new Color(0.62f, 1f, 0.3f), Drop = new Color(0.8f, 1f, 0.44f), Bubble = new Color(0.56f, 0.94f, 0.24f), Ring = new Color(0.72f, 1f, 0.36f), SiteLight = new Color(0.45f, 1f, 0.3f), SiteLightDivisor = 10, SiteRange = 9f, SpurtRange = 12f, SiteIntensity = 1.4f, SpurtIntensity = 2f, Sky = new Color(0.03f, 0.05f, 0.07f),
		AmbientSky = new Color(0.17f, 0.21f, 0.29f), AmbientEquator = new Color(0.13f, 0.2f, 0.15f), AmbientGround = new Color(0.06f, 0.13f, 0.06f),
		Moon = new Color(0.62f, 0.74f, 1f), MoonScale = 0.42f, FogStart = 80f, FogEnd = 240f // the swamp's own cold dusk
	};

	internal static readonly ArenaMapTheme Sakura = new ArenaMapTheme {
		Id = "sakura", Name = "Sakura Springs", Title = "SAKURA SPRINGS",
		Note = "Cherry blossoms on a floating isle",
		Folder = "Sakura", Obj = "MelneRen_Sakura.obj", PopMarkers = "SAKURA_FallSites", Prefix = "SK_",
		Liquid = "Water", FlowTexture = "WaterFlow.png", FallTexture = "WaterFall.png",
		PopSound = "", SpurtSound = "", AmbientSound = "water_stream_loop", FallSound = "waterfall_loop",
		Glows = { { "SK_LanternGlow", new Color(1f, 0.86f, 0.52f) }, { "SK_ShrineGlow", new Color(1f, 0.8f, 0.46f) }, { "SK_Foam", new Color(0.92f, 0.98f, 1f) } },
		Seam = new Color(1f, 1f, 1f), Drop = new Color(0.85f, 0.95f, 1f), Bubble = new Color(0.6f, 0.85f, 0.95f), Ring = new Color(0.8f, 0.95f, 1f), SiteLight = new Color(1f, 1f, 1f), TileGlow = false, Night = false, Pops = false, SiteLights = false,
		Blossom = true, LiquidQueueShift = 100, NativeWater = true, FlowScale = 0f, FallScale = 2.6f, ChurnFps = 3f, AmbientVolume = 0.26f
	};

	internal static readonly ArenaMapTheme Sunbreak = new ArenaMapTheme {
		Id = "sunbreak", Name = "Coral Shores", Title = "CORAL SHORES",
		Note = "A sandstone arena by the sea",
		Folder = "SunbreakCove", Obj = "MelneRen_SunbreakCove.obj", Prefix = "SC_",
		Liquid = "Water", FlowTexture = "WaterFlow.png", AmbientSound = "ocean_surf_loop", AmbientVolume = 0.21f, TileGlow = false, Night = false, Pops = false, SiteLights = false,
		NativeWater = true, FlatWaterSourceUv = new Vector2(0.193f, -0.155f), LiquidQueueShift = 100, FlowScale = 0f, ChurnFps = 3f,
		Glows = { { "SC_FoamSoft", new Color(0.65f, 0.86f, 0.82f, 0.78f) } }
	};

	internal static readonly ArenaMapTheme Playroom = new ArenaMapTheme {
		Id = "playroom", Name = "Playroom", Title = "PLAYROOM",
		Note = "A toy room with a ball pit river",
		Folder = "WindowFort", Obj = "MelneRen_WindowFort.obj", Prefix = "WF_",
		Liquid = null, FlowTexture = null, TileGlow = false, Night = false, Pops = false, SiteLights = false
	};

	internal static readonly ArenaMapTheme BikiniBottom = new ArenaMapTheme {
		Id = "bikini-bottom", Name = "Krusty Krab Vs Chum Bucket", Title = "KRUSTY KRAB VS CHUM BUCKET", CardTitle = "KRUSTY KRAB\nVS CHUM BUCKET",
		Note = "An underwater neighborhood between two restaurants", Folder = "BikiniBottom", Obj = "MelneRen_BikiniBottom.obj", Prefix = "BB_",
		// No glowing tiles, no pops and no site lights underwater.
		TileGlow = false, Night = false, Pops = false, SiteLights = false, NativeWater = true,
		// Teal water colour and near fog.
		Sky = new Color(0.24f, 0.57f, 0.72f), FogStart = 46f, FogEnd = 183f,
		AmbientSky = new Color(0.64f, 0.79f, 0.86f), AmbientEquator = new Color(0.5f, 0.68f, 0.74f), AmbientGround = new Color(0.54f, 0.55f, 0.48f), Moon = new Color(0.88f, 0.97f, 1f), MoonScale = 0.92f,
		Glows = { { "BB_LoopLime", new Color(0.66f, 0.78f, 0.5f) }, { "BB_LoopAqua", new Color(0.47f, 0.78f, 0.82f) }, { "BB_LoopPink", new Color(0.75f, 0.61f, 0.78f) }, { "BB_LoopBlue", new Color(0.4f, 0.65f, 0.85f) } }
	};

	/// <summary>
	/// Initialize loads the themes in this order, which fixes the map numbers: Lava is 1 and Bikini
	/// Bottom is 6 when all of them load.
	/// </summary>
	internal static readonly ArenaMapTheme[] All = new ArenaMapTheme[] { Lava, Haunted, Sakura, Sunbreak, Playroom, BikiniBottom };

	// A map travels as an OBJ in its own folder with its textures and audio.
	internal string Id;
	internal string Name;
	internal string Title; // uppercase: the map menu shows caps only
	// The card's two-line title, '\n' marking the wrap; null falls back to Title.
	internal string CardTitle;
	internal string Note;
	/// <summary>
	/// Folder is a subfolder of Maps, and Obj is the file name inside it.
	/// </summary>
	internal string Folder;
	internal string Obj;
	/// <summary>
	/// Names of child groups found under the loaded root; leaving them null skips the lookup.
	/// </summary>
	internal string PopMarkers;      // marker meshes over the pop sites
	internal string LightMarkers;    // marker meshes over the lamp lights
	internal string PadMarkers;
	internal string FrogModel;
	internal bool Swamp;
	internal Color Seam;
	internal Color Drop;
	internal Color Bubble;
	internal bool Blossom;      // Sakura's falling petals
	internal int LiquidQueueShift;
	internal bool NativeWater;
	internal string Prefix;     // this map's own object prefix
	internal string Liquid;
	internal string FlowTexture;
	internal Color Ring;
	internal Color SiteLight;
	internal Color Sky;
	internal Color AmbientSky;
	internal Color AmbientEquator;
	internal Color AmbientGround;
	internal Color Moon;
	internal string FallTexture;
	internal string PopSound;
	internal string SpurtSound;
	internal string AmbientSound;
	internal string FallSound;
	/// <summary>
	/// Defaults for themes that leave these fields unset.
	/// </summary>
	internal bool TileGlow = true;
	internal float FlowScale = 1f;
	internal float FallScale = 1f;
	internal float ChurnFps = 8f;
	internal bool PopBubble = true;
	internal bool PopRing = true;
	internal bool Night = true;
	internal bool Pops = true;
	internal bool SiteLights = true;
	internal float AmbientVolume = 0.18f;
	internal Vector2 FlatWaterSourceUv = new Vector2(0.3f, 0.3f);
	internal float LampRange = 11f;
	internal float LampIntensity = 2.6f;
	internal float GreenLampRange = 10f;
	internal float GreenLampIntensity = 2.2f;
	internal Dictionary<string, Color> Glows = new Dictionary<string, Color>();
	internal Color WarmLight = new Color(1f, 0.72f, 0.4f);
	internal Color GreenLight = new Color(0.45f, 1f, 0.3f);
	internal int SiteLightDivisor = 14;
	internal float SiteRange = 10f;
	internal float SpurtRange = 13f;
	internal float SiteIntensity = 1.9f;
	internal float SpurtIntensity = 2.6f;
	internal float MoonScale = 0.38f;
	internal float FogStart = 95f;
	internal float FogEnd = 260f;
}
