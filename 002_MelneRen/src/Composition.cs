/*
 * Builds preview samples of a unit and its saved formation. ArenaPreviewFormation reads the
 * formation's members through reflection into the plugin located by ArenaBetterTracing.Find.
 * ArenaPreviewNative clones each member's blueprint, spawns it at a distant station inside its own
 * local-physics scene and strips it to an inert, invisible body. Settle then steps that scene's
 * physics, and Dispose tears everything down. The static Spawning flag, the registry of active
 * previews and the ArenaPreviewActor marker count are shared with the Harmony prefixes, which use
 * IsSample to skip the game's normal handling of those units. ArenaPreviewIdentity decides which
 * plugins and config settings are compared, and ArenaPreviewSnapshot is a plain container for
 * captured geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>Reads Better Tracing's saved formation by reflection, without taking a dependency on its assembly.</summary>
internal static class ArenaPreviewFormation
{
    /// <summary>
    /// Reflection handles are resolved once by Bind and stay null when the plugin or a member is
    /// absent. Every use guards against that, so a missing plugin simply yields no formation.
    /// </summary>
    private static Type formationType;
    private static System.Reflection.MethodInfo get, resolve, set, readJson, restore;

    /// <summary>
    /// Replaces both weak tables, so formations that were not found get looked up again and every
    /// cached frame is dropped. The tables hold their keys weakly, so they never keep a blueprint
    /// alive.
    /// </summary>
    internal static void BeginCatalogue()
    {
        attempted = new ConditionalWeakTable<UnitBlueprint, object>();
        frames = new ConditionalWeakTable<UnitBlueprint, Frame>();
    }

    private static void Bind()
    {
        // Binding stops once the type is found; while it is still missing, each call searches
        // again.
        if (formationType != null) return;
        var plugin = ArenaBetterTracing.Find();
        formationType = plugin?.GetType("Tabs.PersistentHealth.Mod.UnitFormationData", false);
        if (formationType == null) return;
        get = AccessTools.Method(formationType, "Get", new[] { typeof(UnitBlueprint) });
        resolve = AccessTools.Method(formationType, "ResolveMember");
        set = AccessTools.Method(formationType, "Set");
        readJson = AccessTools.Method(formationType, "ReadJson", new[] { typeof(string), typeof(object) });
        restore = AccessTools.Method(formationType, "RestoreSerialized", new[] { typeof(SerializedUnitBlueprint), typeof(UnitBlueprint) });
    }

    // When no formation is known yet, parse the unit's saved file lazily,
    // import it through Better Tracing's own loader, and remember the attempt
    // so an absent formation is only looked for once.
    private static object Data(UnitBlueprint bp, bool hydrate = false)
    {
        var data = get?.Invoke(null, new object[] { bp });
        // `!bp` uses Unity's destroyed-object test. A formation that is already known, a read
        // without hydration, or an earlier attempt all return without touching the disk.
        if (data != null || !hydrate || !bp || attempted.TryGetValue(bp, out _)
            || readJson == null || restore == null) return data;
        // The attempt is recorded before the file checks, so a missing file or a file without a
        // formation is not read again until BeginCatalogue resets the table.
        attempted.Add(bp, new object());
        string path = ArenaTowerDefenderBlueprint.SavedPath(bp);
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
        string text = System.IO.File.ReadAllText(path);
        if (text.IndexOf("\"betterTracingFormation\"", StringComparison.Ordinal) < 0) return null;
        // The plugin's reader fills a fresh serialized copy from the file text, that copy is
        // restored onto the blueprint, and the formation is then queried again.
        var serialized = bp.SerializedUnit(bp.Entity.GUID);
        readJson.Invoke(null, new object[] { text, serialized });
        restore.Invoke(null, new object[] { serialized, bp });
        return get?.Invoke(null, new object[] { bp });
    }

    private static readonly Dictionary<(Type Type, string Name), System.Reflection.FieldInfo> fields =
        new Dictionary<(Type Type, string Name), System.Reflection.FieldInfo>();

    private static object Field(object obj, string name)
    {
        if (obj == null) return null;
        var key = (obj.GetType(), name);
        // A missing field is cached as null too, so a failed lookup is not repeated for the same
        // runtime type and name.
        if (!fields.TryGetValue(key, out var field)) fields[key] = field = AccessTools.Field(key.Item1, name);
        return field?.GetValue(obj);
    }

    internal static void ClearCloneFormation(UnitBlueprint copy)
    {
        Bind();
        // Setting the clone's formation to null keeps a clone from inheriting the source's
        // companions. Clone calls this for every copy it makes.
        set?.Invoke(null, new object[] { copy, null });
    }

    internal static Vector3 PlacementOffset(UnitBlueprint blueprint)
    {
        Bind();
        // This call does not hydrate, so only formations that are already loaded affect the
        // offset.
        var data = Data(blueprint);
        // Missing, non-float, NaN or infinite fields read as 0. Placement right 2 and forward -1
        // therefore give the offset (2, 0, -1).
        float Number(string name) => Field(data, name) is float value && !float.IsNaN(value) && !float.IsInfinity(value) ? value : 0;
        return Field(data, "customPlacement") is bool on && on
            ? new Vector3(Number("placementRight"), 0, Number("placementForward"))
            : Vector3.zero;
    }

    /// <summary>Base first, then its companions, as Better Tracing layers the formation.</summary>
    internal sealed class Member
    {
        internal UnitBlueprint Blueprint;
        internal Vector3 Position;
        /// <summary>
        /// Position and Facing are relative to the formation root and are built up by composing
        /// each parent's pose in Read.
        /// </summary>
        internal Quaternion Facing;
    }

    /// <summary>
    /// Per-blueprint cache of one Read result, valid only in the frame that built it and only for
    /// the same formation object.
    /// </summary>
    private sealed class Frame
    {
        internal int Number;
        internal object Data;
        internal List<Member> Members;
    }

    private static ConditionalWeakTable<UnitBlueprint, object> attempted = new ConditionalWeakTable<UnitBlueprint, object>();
    private static ConditionalWeakTable<UnitBlueprint, Frame> frames = new ConditionalWeakTable<UnitBlueprint, Frame>();

    internal static List<Member> Read(UnitBlueprint blueprint)
    {
        var members = new List<Member>();
        if (!blueprint) return members;
        // Spell units skip formation lookup and come back as a single member at the origin with no
        // rotation.
        if (ArenaSpellUnits.Is(blueprint)) { members.Add(new Member { Blueprint = blueprint, Position = Vector3.zero, Facing = Quaternion.identity }); return members; }
        Bind();
        var data = Data(blueprint, true);
        // The cached list is reused only within the same frame and for the same formation
        // reference, and callers share that list instance.
        if (frames.TryGetValue(blueprint, out var cached) && cached.Number == Time.frameCount && cached.Data == data) return cached.Members;
        // Holds only the blueprints on the current recursion chain, because Stack removes each one
        // in finally. A blueprint may therefore appear in sibling branches but never inside
        // itself.
        var path = new HashSet<UnitBlueprint>();

        // A custom placement shifts the root back by its offset.
        var root = Field(data, "customPlacement") is bool on && on
            ? new Vector3(-Number(data, "placementRight"), 0, -Number(data, "placementForward"))
            : Vector3.zero;
        // Same guard as in PlacementOffset: missing, non-float or non-finite values become 0.
        float Number(object obj, string field) => Field(obj, field) is float value && !float.IsNaN(value) && !float.IsInfinity(value) ? value : 0;
        void Stack(UnitBlueprint bp, Vector3 position, Quaternion facing, int depth)
        {
            // Recursion stops after nine levels (depth 0 to 8), on a destroyed blueprint or one
            // without a unit base, and on any cycle back to an ancestor.
            if (!bp || !bp.UnitBase || depth > 8 || !path.Add(bp)) return;
            try
            {
                members.Add(new Member { Blueprint = bp, Position = position, Facing = facing });
                // Only the root (depth 0) may load a saved file; companions use formations that
                // are already known. Without a units list, or without ResolveMember, the member
                // has no companions.
                if (!(Field(Data(bp, depth == 0), "units") is System.Collections.IEnumerable riders) || resolve == null) return;
                foreach (var slot in riders)
                {
                    if (slot == null) continue;
                    // An unresolvable companion aborts the whole read. The exception leaves Read
                    // before the cache is written, so the next call retries.
                    if (!(resolve.Invoke(null, new[] { slot }) is UnitBlueprint rider) || !rider || !rider.UnitBase) throw new InvalidOperationException("A saved preview companion is not ready.");
                    var local = new Vector3(Number(slot, "right"), 0, Number(slot, "forward"));
                    // The local offset is rotated by the parent's facing and the slot's yaw is
                    // added. A parent at the origin with yaw 90 and a slot at right 1 places the
                    // rider at (0, 0, -1).
                    Stack(rider, position + facing * local, facing * Quaternion.Euler(0, Number(slot, "rotation"), 0), depth + 1);
                }
            }
            finally { path.Remove(bp); }
        }

        // With right 2 and forward 1 the root starts at (-2, 0, -1), so the custom offset cancels
        // out at the base.
        Stack(blueprint, root, Quaternion.identity, 0);
        // ConditionalWeakTable.Add throws when the key already exists, so any stale frame is
        // removed first.
        frames.Remove(blueprint);
        frames.Add(blueprint, new Frame { Number = Time.frameCount, Data = data, Members = members });
        return members;
    }
}

/// <summary>Which plugins and settings count toward a preview's identity.</summary>
internal static class ArenaPreviewIdentity
{
    internal static bool PosePlugin(string name)
    {
        string[] owned = { "MelneRen", "ArenaRoguelite", "CombatStatsTracker", "BetterHealthbars", "DamageIndicator", "QuietEpicStartup", "PersonalMapExpansion" };
        // Returns true for any plugin not on the list, compared without regard to case.
        return !Array.Exists(owned, item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase));
    }

    internal static string Config(string name, string contents)
    {
        var masked = new[] { "BepInEx.cfg", "tabsarena.arena_roguelite.cfg", "ixmeren.tabs.combat_stats_tracker.cfg", "example.modder.betterHealthbars.cfg", "example.modder.damageIndicator.cfg", "ixmeren.tabs.quiet_epic_startup.cfg" };
        // Listed config files normalise to an empty string, so edits to them never change the
        // identity.
        if (Array.Exists(masked, item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase))) return "";
        // Settings are compared by section and key, regardless of order, spacing or comments.
        var settings = new SortedDictionary<string, string>(StringComparer.Ordinal);
        string section = "";
        foreach (string raw in contents.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
            if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2).Trim(); continue; }
            int equals = line.IndexOf('=');
            // Keys are stored as section, newline, key; a later duplicate overwrites an earlier
            // one, and lines with no '=' or with '=' first are ignored. For example, "[A]"
            // followed by " x = 1 " yields the entry "A\nx=1".
            if (equals > 0) settings[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
        }
        // SortedDictionary with the ordinal comparer fixes the output order, so reordered files
        // give the same string.
        return string.Join("\n", settings.Select(setting => setting.Key + "=" + setting.Value));
    }
}

/// <summary>Isolated physics scene in which a unit's formation is spawned for preview.</summary>
internal sealed class ArenaPreviewNative : IDisposable
{
    /// <summary>
    /// Set only while the constructor spawns, so the prefixes can suppress effects before a unit
    /// carries its marker.
    /// </summary>
    internal static bool Spawning;
    /// <summary>
    /// identity numbers both scene names and clone IDs; station advances per member, so every
    /// sample gets its own origin 60 units further along x.
    /// </summary>
    private static int identity, station;
    internal readonly List<ArenaPreviewFormation.Member> Members;
    /// <summary>
    /// Holds one origin per spawned member; Near tests positions against these.
    /// </summary>
    internal readonly List<Vector3> Origins = new List<Vector3>();
    private readonly List<UnitBlueprint> blueprints = new List<UnitBlueprint>();
    private readonly List<GameObject> floorProxies = new List<GameObject>();
    private Scene scene;
    private bool disposed;

    /// <summary>
    /// Claims a component as a sample when it sits under a marker, lives in a preview scene, or
    /// lies within a station's bounds.
    /// </summary>
    internal static bool IsSample(Component component)
    {
        if (!component) return false;
        if (active.Count == 0 && ArenaPreviewActor.Count == 0) return false; // no preview: the hot path does nothing
        // A marker on the component's own object or any parent is the cheapest proof and is
        // checked first.
        if (component.GetComponentInParent<ArenaPreviewActor>()) return true;
        // A unit that has migrated out of its scene can no longer prove a
        // preview ancestor, so station bounds claim it.
        foreach (var preview in active) if (preview.scene == component.gameObject.scene || preview.Near(component.transform.position)) return true;
        return false;
    }

    internal static bool IsSamplePosition(Vector3 position)
    {
        foreach (var preview in active) if (preview.Near(position)) return true;
        return false;
    }

    private bool Near(Vector3 position)
    {
        // A half-width of 24 matches the 48-unit floor, and stations 60 apart keep neighbouring
        // boxes from overlapping.
        foreach (var origin in Origins) if (Mathf.Abs(position.x - origin.x) < 24 && Mathf.Abs(position.z - origin.z) < 24) return true;
        return false;
    }

    internal ArenaPreviewNative(UnitBlueprint blueprint, Team team)
    {
        Members = ArenaPreviewFormation.Read(blueprint);
        // A local physics mode gives the scene its own physics scene, which Settle steps by hand.
        scene = UnityEngine.SceneManagement.SceneManager.CreateScene("Arena placement sample " + (++identity), new UnityEngine.SceneManagement.CreateSceneParameters(UnityEngine.SceneManagement.LocalPhysicsMode.Physics3D));
        // Registering before anything spawns lets IsSample and the prefixes recognise the units
        // while they are being created.
        active.Add(this);

        var original = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        // The random state, active scene and selection are saved here so the finally block can
        // restore them whatever happens.
        var random = UnityEngine.Random.state;
        bool spells = MelneRen.Selected;
        try
        {
            UnityEngine.SceneManagement.SceneManager.SetActiveScene(scene);
            Spawning = true;
            // The selection is cleared while spawning and restored afterwards.
            MelneRen.Selected = false;
            foreach (var member in Members)
            {
                // Each member gets a fresh clone map, so blueprints are shared only within that
                // member's own mount and rider tree.
                var copy = Clone(member.Blueprint, new Dictionary<UnitBlueprint, UnitBlueprint>(), 0);
                var origin = new Vector3(10000 + (++station) * 60, 0, 10000);
                Origins.Add(origin);
                Floor(origin, scene);
                // A second floor in the original scene is tracked as a proxy; Settle leaves it
                // where it is and Dispose destroys it.
                Floor(origin, original, true);
                // The spawn point is 0.1 above the floor's top face, which lies at the origin's
                // height.
                var results = copy.Spawn(origin + Vector3.up * 0.1f, Quaternion.identity, team, out _, 1, false, true);
                var roots = results.Where(r => r).Select(r => r.transform.root.gameObject).Distinct();
                // Spawned roots may land in another scene, so they are moved in and made inert
                // right away.
                foreach (var root in roots) { UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(root, scene); Prepare(root); }
                // Objects created directly in the sample scene are prepared as well.
                foreach (var root in scene.GetRootGameObjects()) Prepare(root);
            }
        }
        catch
        {
            // Dispose runs before the finally block restores state, so a failed construction
            // leaves no registered preview behind.
            Dispose();
            throw;
        }
        finally
        {
            Spawning = false;
            MelneRen.Selected = spells;
            UnityEngine.Random.state = random;
            UnityEngine.SceneManagement.SceneManager.SetActiveScene(original);
        }
    }

    /// <summary>
    /// The clone map is filled before recursing, so a mount or rider reached twice reuses its copy
    /// and a cycle returns the existing copy. Depth beyond 8 throws.
    /// </summary>
    private UnitBlueprint Clone(UnitBlueprint source, Dictionary<UnitBlueprint, UnitBlueprint> copied, int depth)
    {
        if (!source || depth > 8) throw new InvalidOperationException("Invalid preview mount or rider.");
        if (copied.TryGetValue(source, out var existing)) return existing;
        var copy = UnityEngine.Object.Instantiate(source);
        copy.SetValues(source);
        // Every copy is tracked so that Dispose can destroy it.
        blueprints.Add(copy);
        copied.Add(source, copy);
        ArenaPreviewFormation.ClearCloneFormation(copy);
        var unique = source.Entity.ShallowCopy();
        // Each clone gets its own entity with a fresh ID taken from the shared identity counter,
        // set through the private entity field.
        unique.GUID = new DatabaseID(1739210499, ++identity);
        AccessTools.Field(typeof(UnitBlueprint), "m_entity").SetValue(copy, unique);
        copy.forceNoRandomSize = true;
        // Clones carry no custom rider.
        copy.SetNoCustomRider();
        if (source.Mount) copy.Mount = Clone(source.Mount, copied, depth + 1);
        // Destroyed riders are dropped and the remaining ones are cloned recursively into the
        // private Riders field.
        AccessTools.Field(typeof(UnitBlueprint), "Riders").SetValue(copy, source.UnitRiders?.Where(r => r).Select(r => Clone(r, copied, depth + 1)).ToArray());
        return copy;
    }

    private void Floor(Vector3 origin, Scene destination, bool proxy = false)
    {
        var floor = new GameObject(proxy ? "Arena sample ground query" : "Arena sample ground");
        // A one-unit-thick box centred half a unit down puts its top surface exactly at the
        // origin.
        floor.transform.position = origin - Vector3.up * 0.5f;
        floor.layer = 9;
        floor.AddComponent<BoxCollider>().size = new Vector3(48, 1, 48);
        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(floor, destination);
        if (proxy) floorProxies.Add(floor);
    }

    /// <summary>
    /// Makes every unit under the root inert and invisible; repeated calls add the marker only
    /// once.
    /// </summary>
    private static void Prepare(GameObject root)
    {
        foreach (var unit in root.GetComponentsInChildren<Unit>(true))
        {
            // The marker lets IsSample recognise the unit; the unit itself
            // is kept inert and side-effect free.
            if (!unit.GetComponent<ArenaPreviewActor>()) unit.gameObject.AddComponent<ArenaPreviewActor>();
            unit.enabled = false; unit.api.enabled = false; unit.api.SetActive(false);
            unit.api.forceSupressFromWinCondition = true;
            unit.FreezeBody(); unit.data.canFall = false; unit.data.takeFallDamage = false;
            unit.data.immunityForSeconds = float.PositiveInfinity; unit.Input.inputDirection = Vector3.zero;
        }
        foreach (var effect in root.GetComponentsInChildren<PlacementSpawnEffects>(true)) effect.gameObject.SetActive(false);
        foreach (var sound in root.GetComponentsInChildren<UnitSounds>(true)) sound.enabled = false;
        foreach (var health in root.GetComponentsInChildren<HealthHandler>(true)) health.enabled = false;
        foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            if (behaviour && behaviour.GetType().Assembly != typeof(Unit).Assembly) behaviour.enabled = false;
        // Renderers are switched off, not destroyed, so the geometry stays in place.
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true)) renderer.forceRenderingOff = true;
        foreach (var source in root.GetComponentsInChildren<AudioSource>(true)) { source.Stop(); source.enabled = false; }
        foreach (var light in root.GetComponentsInChildren<Light>(true)) light.enabled = false;
    }

    internal System.Collections.IEnumerator Settle()
    {
        // Step the sample's own physics scene at the fixed rate until 1.2 s
        // of simulated time have passed.
        float simulatedAt = Time.fixedTime, settledSeconds = 0;
        while (!disposed && settledSeconds < 1.2f)
        {
            // Adopt root objects from other scenes that appear near a sample
            // station, then prepare everything before stepping.
            for (int index = 0; index < UnityEngine.SceneManagement.SceneManager.sceneCount; index++)
            {
                var other = UnityEngine.SceneManagement.SceneManager.GetSceneAt(index);
                if (other == scene || !other.isLoaded) continue;
                foreach (var root in other.GetRootGameObjects())
                    if (root && !floorProxies.Contains(root) && Near(root.transform.position))
                        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(root, scene);
            }
            foreach (var root in scene.GetRootGameObjects()) Prepare(root);
            // Catches up with fixed time in whole steps, with a 10% tolerance. With a 0.02 step
            // and 0.05 elapsed, it runs two steps and leaves 0.01 for the next frame.
            while (Time.fixedTime - simulatedAt >= Time.fixedDeltaTime * 0.9f)
            {
                scene.GetPhysicsScene().Simulate(Time.fixedDeltaTime);
                simulatedAt += Time.fixedDeltaTime;
                settledSeconds += Time.fixedDeltaTime;
            }
            // Yielding once per frame makes the settle take about 1.2 s of game time; Dispose ends
            // the loop at its next check.
            yield return null;
        }
    }

    /// <summary>
    /// Only the sample-scene floor is filtered out by name; the proxy floors live in the original
    /// scene.
    /// </summary>
    internal IEnumerable<GameObject> Roots() => scene.GetRootGameObjects().Where(r => r.name != "Arena sample ground");

    public void Dispose()
    {
        // Repeated calls do nothing. Unregistering first stops station and scene matching for this
        // preview, though marker checks still apply to its units.
        if (disposed) return; disposed = true;
        active.Remove(this);
        foreach (var proxy in floorProxies) if (proxy) UnityEngine.Object.Destroy(proxy);
        floorProxies.Clear();
        if (scene.IsValid())
        {
            foreach (var root in scene.GetRootGameObjects()) if (root) UnityEngine.Object.Destroy(root);
            // Roots are destroyed before the scene is unloaded, and the cloned blueprints are
            // destroyed after it.
            UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(scene);
        }
        foreach (var blueprint in blueprints) if (blueprint) UnityEngine.Object.Destroy(blueprint);
        blueprints.Clear();
    }

    /// <summary>
    /// Registry that IsSample and IsSamplePosition scan; entries are added in the constructor and
    /// removed in Dispose.
    /// </summary>
    private static readonly List<ArenaPreviewNative> active = new List<ArenaPreviewNative>();
}

/// <summary>Lifetime markers for native sample actors.</summary>
internal sealed class ArenaPreviewActor : MonoBehaviour
{
    /// <summary>
    /// Counts live markers, so IsSample keeps checking while any marked unit exists even when no
    /// preview is active.
    /// </summary>
    internal static int Count { get; private set; }
    private void Awake() { Count++; }
    private void OnDestroy() { Count--; }
}

// These prefixes skip the game's handling of preview samples; everything
// originating outside a preview runs unchanged.
[HarmonyLib.HarmonyPatch(typeof(TFBGames.UnitsSpawnMonitor), "OnUnitAwake")]
internal static class ArenaPreviewSpawnNotification { private static bool Prefix(Unit unit) { return !ArenaPreviewNative.Spawning && !ArenaPreviewNative.IsSample(unit); } }
/// <summary>
/// Destroy notifications are skipped for samples, matching the skipped awake notifications.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(TFBGames.UnitsSpawnMonitor), "OnUnitDestroyed")]
internal static class ArenaPreviewDestroyNotification { private static bool Prefix(Unit unit) { return !ArenaPreviewNative.IsSample(unit); } }
/// <summary>
/// Returning false from a prefix skips the original method, so samples never start their AI.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Landfall.TABS.AI.UnitAPI), "Start")]
internal static class ArenaPreviewAI { private static bool Prefix(Landfall.TABS.AI.UnitAPI __instance) { return !ArenaPreviewNative.IsSample(__instance); } }
/// <summary>
/// Sample APIs write no ECS values.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Landfall.TABS.AI.UnitAPI), "UpdateECSValues")]
internal static class ArenaPreviewNoECSWrites { private static bool Prefix(Landfall.TABS.AI.UnitAPI __instance) { return !ArenaPreviewNative.IsSample(__instance); } }
/// <summary>
/// This prefix does not skip the original; it only stops a sample rider from setting component
/// data.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Landfall.TABS.AI.UnitAPI), "SetIsRider")]
internal static class ArenaPreviewRider { private static void Prefix(Landfall.TABS.AI.UnitAPI __instance, ref bool setComponentData) { if (ArenaPreviewNative.IsSample(__instance)) setComponentData = false; } }
/// <summary>
/// Samples skip the unit's own Start.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Unit), "Start")]
internal static class ArenaPreviewUnitStart { private static bool Prefix(Unit __instance) { return !ArenaPreviewNative.IsSample(__instance); } }
/// <summary>
/// Sounds are judged by position alone, and all of them are muted while spawning.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(SoundPlayer), "Play")]
internal static class ArenaPreviewSound { private static bool Prefix(Vector3 position) { return !ArenaPreviewNative.Spawning && !ArenaPreviewNative.IsSamplePosition(position); } }
// Preview samples are destroyed together with their scene, so their
// GameObjects are kept out of the runtime garbage collector's tracking.
// Real combat units keep tracking.
[HarmonyLib.HarmonyPatch(typeof(Landfall.TABS.RuntimeCleanup.RuntimeGarbageCollector), "AddGameObject")]
internal static class ArenaPreviewGarbageTracking { private static bool Prefix(GameObject go) { return !ArenaPreviewNative.Spawning && (!go || !ArenaPreviewNative.IsSample(go.transform)); } }

/// <summary>Captured preview geometry: meshes, materials and the placed parts of every member.</summary>
internal sealed class ArenaPreviewSnapshot
{
    /// <summary>
    /// Plain container with no logic; Asset starts empty and every array stays null until assigned.
    /// </summary>
    internal sealed class MeshData
    {
        internal string Asset = "";
        internal float[] Vertices, Normals, Tangents, UV, Colors;
        internal int[] Topologies;
        internal int[][] Indices;
    }

    /// <summary>
    /// Holds texture, color, scale and offset values plus four integer settings, and performs no
    /// checks of its own.
    /// </summary>
    internal sealed class MaterialData
    {
        internal string Texture = "";
        internal float[] Color, Scale, Offset;
        internal int WrapU, WrapV, Filter, Aniso;
    }

    internal sealed class PartData
    {
        /// <summary>
        /// Mesh, Member and Materials are plain ints, and nothing here checks them against the
        /// snapshot's arrays or member count.
        /// </summary>
        internal int Mesh, Member;
        internal int[] Materials;
        internal float[] Matrix;
        internal bool Effect;
        internal string Name;
    }

    /// <summary>
    /// No field is initialised here, so the arrays stay null until whoever builds the snapshot
    /// fills them.
    /// </summary>
    internal float Ground;
    internal int Members;
    internal MeshData[] Meshes;
    internal MaterialData[] Materials;
    internal PartData[] Parts;
}
