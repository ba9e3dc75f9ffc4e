/*
 * Controls which arena look is visible: the scene's classic renderers minus the towers, or one of
 * the OBJ skins loaded from each theme's folder under Maps. Initialize records the classic
 * renderers, tries each theme in ArenaMapTheme.All, keeps those that load and shows
 * ArenaMapChoice.Round. Map index 0 is the classic and index i is skins[i - 1], so indices depend
 * on which themes loaded. Show toggles the classic renderers and native water, activates one skin
 * root, and applies or restores night lighting. The static Current points at the last initialized
 * instance, and Title and Note read through it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Dummiesman;
using UnityEngine;
using Object = UnityEngine.Object;

// The classic arena plus the skins loaded as OBJ from the mod's folder; only the
// skins whose assets are present are offered.
internal sealed class ArenaMapSkins : MonoBehaviour {
    internal static ArenaMapSkins Current;
    internal const int Classic = 0;

    private const string ClassicTitle = "CLASSIC ARENA";
    private const string ClassicNote = "Stone towers, green lawns and a river";

    /// <summary>
    /// Returns the classic title for 0, the theme title for 1 up to the loaded skin count, and
    /// RANDOM for anything else, such as -1 or an index past the loaded skins.
    /// </summary>
    internal static string Title(int map) {
        if (map == Classic)
        {
            return ClassicTitle;
        }

        var skins = Current;
        if (!skins || map <= 0 || map > skins.skins.Count)
        {
            return "RANDOM";
        }

        return skins.skins[map - 1].Theme.Title;
    }

    /// <summary>
    /// Uses the same index rule as Title; out-of-range indices, including -1, get the random note.
    /// </summary>
    internal static string Note(int map) {
        if (map == Classic)
        {
            return ClassicNote;
        }
        var skins = Current;
        return skins && map > 0 && map <= skins.skins.Count ? skins.skins[map - 1].Theme.Note : "A new map every round";
    }

    /// <summary>
    /// Returns a map index, not a list index, so a match at skins[0] yields 1; it returns -1 when
    /// no loaded skin has that id.
    /// </summary>
    internal int IndexOf(string id) {
        for (int i = 0; i < skins.Count; i++) {
            if (skins[i].Theme.Id == id) {
                return i + 1;
            }
        }

        return -1;
    }

    internal ArenaMapTheme ThemeOf(int map) => map > 0 && map <= skins.Count ? skins[map - 1].Theme : null;
    internal int Count => 1 + skins.Count;

    /// <summary>
    /// Starts at -1 so the first Show always does its switching, even for the classic map.
    /// </summary>
    internal int Shown { get; private set; } = -1;
    private readonly List<Skin> skins = new List<Skin>();

    // The classic's renderers, switched off whenever a skin shows.
    private readonly List<Renderer> classic = new List<Renderer>();

    private sealed class Skin {
        internal ArenaMapTheme Theme;
        internal GameObject Root;
    }

    internal void Initialize(GameObject structure, GameObject details, string assetDir) {
        Current = this;

        foreach (var renderer in structure.GetComponentsInChildren<Renderer>(true)) {
            // The towers stay up for every skin.
            if (!IsTower(renderer.transform)) {
                classic.Add(renderer);
            }
        }

        if (details) {
            foreach (var renderer in details.GetComponentsInChildren<Renderer>(true)) {
                classic.Add(renderer);
            }
        }

        foreach (var theme in ArenaMapTheme.All) {
            GameObject root = null;
            try {
                // Load returns null when the OBJ file is absent, and that theme is then left out
                // with only an info log.
                root = Load(theme, Path.Combine(assetDir, "Maps", theme.Folder));
            } catch (Exception e) {
                Debug.LogWarning("MelneRen: " + theme.Name + " is unavailable: " + e);
                // A failed load may leave its partial object behind.
                Transform partial = transform.Find("MelneRen " + theme.Name);
                if (partial) {
                    Destroy(partial.gameObject);
                }

                root = null;
            }
            if (root) {
                skins.Add(new Skin { Theme = theme, Root = root });
            }
        }

        // Round may exceed the loaded count when themes failed; Show then falls back to the
        // classic map.
        Show(ArenaMapChoice.Round);
    }

    /// <summary>
    /// True when t or any ancestor carries an ArenaMapSkins component, which marks objects
    /// belonging to the loaded skins.
    /// </summary>
    internal static bool Owns(Transform t) {
        for (; t; t = t.parent) {
            if (t.GetComponent<ArenaMapSkins>()) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A renderer counts as a tower if its own name or any ancestor's name contains _03_ or _06_.
    /// </summary>
    private static bool IsTower(Transform t) {
        for (; t; t = t.parent) {
            if (t.name.Contains("_03_") || t.name.Contains("_06_")) {
                return true;
            }
        }

        return false;
    }

    internal void Show(int map) {
        // Out-of-range indices, including ArenaMapChoice.Random, show the classic map.
        if (map < 0 || map >= Count) {
            map = Classic;
        }
        if (Shown == map) {
            return;
        }

        bool on = map == Classic;
        foreach (var renderer in classic) {
            if (renderer) {
                renderer.enabled = on;
            }
        }

        // The native water follows the classic renderers and is visible only while map 0 shows.
        ArenaNativeWater.Current?.SetVisible(on);

        foreach (var skin in skins) {
            if (skin.Root) {
                // Adding 1 to the list position turns it into a map index, so only the matching
                // root is active; for map 0 every skin root is off.
                skin.Root.SetActive(map == skins.IndexOf(skin) + 1);
            }
        }

        ArenaMapTheme theme = ThemeOf(map);
        // Only night themes change the lighting; the classic map and day themes such as Sakura
        // call Restore.
        if (theme != null && theme.Night) {
            ArenaNightLighting.Apply(theme);
        } else {
            ArenaNightLighting.Restore();
        }

        Shown = map;
    }

    private GameObject Load(ArenaMapTheme theme, string folder) {
        string path = Path.Combine(folder, theme.Obj);
        if (!File.Exists(path)) {
            Debug.Log("MelneRen: no " + theme.Name + " assets at " + folder);
            return null;
        }

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var loaded = new OBJLoader().Load(path);
        // The name must match the lookup in Initialize's failure path, which finds and removes a
        // partial load by it.
        loaded.name = "MelneRen " + theme.Name;
        loaded.transform.SetParent(transform, false);
        // Sets the world position after parenting, so the skin sits at ArenaMapScale.OriginY
        // whatever the parent's transform is.
        loaded.transform.position = new Vector3(0, ArenaMapScale.OriginY, 0);
        loaded.transform.rotation = Quaternion.identity;
        loaded.transform.localScale = Vector3.one;

        // Effect placement is baked into the OBJ as named marker meshes.
        List<ArenaLavaEffects.Site> pops = ReadMarkers(loaded.transform.Find(theme.PopMarkers));
        // Optional groups fall back to empty lists, and the frog to null, when the theme names
        // none.
        List<ArenaLavaEffects.Site> lights = theme.LightMarkers != null ? ReadMarkers(loaded.transform.Find(theme.LightMarkers)) : new List<ArenaLavaEffects.Site>();
        List<ArenaLavaEffects.Site> pads = theme.PadMarkers != null ? ReadMarkers(loaded.transform.Find(theme.PadMarkers)) : new List<ArenaLavaEffects.Site>();
        Transform frog = theme.FrogModel != null ? loaded.transform.Find(theme.FrogModel) : null;

        loaded.AddComponent<ArenaLavaEffects>().Initialize(theme, folder, pops, lights, pads, frog);
        // Skins stay inactive until Show picks them.
        loaded.SetActive(false);
        Debug.Log("MelneRen: " + theme.Name + " loaded in " + stopwatch.ElapsedMilliseconds + " ms (" + pops.Count
                  + " pop sites, " + lights.Count + " lamp lights).");
        return loaded;
    }

    // Consumes a marker group: each triangle's centroid becomes a site, and a longest
    // edge over 0.09 marks it as a spurt.
    private static List<ArenaLavaEffects.Site> ReadMarkers(Transform markers) {
        var sites = new List<ArenaLavaEffects.Site>();
        if (!markers)
        {
            return sites;
        }

        foreach (var filter in markers.GetComponentsInChildren<MeshFilter>(true)) {
            var mesh = filter.sharedMesh;
            if (!mesh) {
                continue;
            }

            var v = mesh.vertices;
            var t = mesh.triangles;
            // Steps one triangle at a time, and the i + 2 bound skips a trailing partial index
            // set. Example: edges of 0.05, 0.1 and 0.08 give a longest edge of 0.1, so that
            // centroid becomes a spurt site.
            for (int i = 0; i + 2 < t.Length; i += 3) {
                var a = filter.transform.TransformPoint(v[t[i]]);
                var b = filter.transform.TransformPoint(v[t[i + 1]]);
                var c = filter.transform.TransformPoint(v[t[i + 2]]);
                float longest = Mathf.Max(
                    new[] { (a - b).magnitude, (b - c).magnitude, (c - a).magnitude });
                sites.Add(new ArenaLavaEffects.Site { Position = (a + b + c) / 3, Spurt = longest > 0.09f });
            }
        }

        // The markers are read once, so they go.
        Destroy(markers.gameObject);
        return sites;
    }

    /// <summary>
    /// Restores lighting so a night theme does not outlive the skins, and clears Current only if no
    /// newer instance has replaced it.
    /// </summary>
    private void OnDestroy() {
        ArenaNightLighting.Restore();
        if (Current == this)
        {
            Current = null;
        }
    }
}
