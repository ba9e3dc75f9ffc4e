/*
 * Caches placement previews for unit cards in memory and on disk so they can be reused instead of
 * rebuilt. BeginCatalogue starts a pass by fixing the cache folder and both environment hashes.
 * For each card, Begin builds a key from the environment, a formation revision string, the side
 * and the camera rotation, then returns a memory hit or starts a background disk read. Resolve
 * polls that read and restores it, or builds natively at most once per frame, and Commit stores
 * the result in memory and queues a disk write. CompleteCatalogue then evicts entries the pass did
 * not touch, and all of this shares static state with background write tasks that DrainWrites
 * collects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Constructs saved card previews without suspending the host. Geometry,
/// resolved materials, and source pixels are saved in memory and on disk.
/// Non-readable meshes resolve by mesh key and then require formation agreement.
/// Changed formations, ambiguous or missing meshes, and damaged images
/// regenerate with native previews.
/// </summary>
internal static class ArenaPreviewCache {
    /// <summary>
    /// Entries by request key; the dictionary owns each model and appearance and disposes them on
    /// replacement in Commit, eviction in CompleteCatalogue, or Dispose.
    /// </summary>
    private static readonly Dictionary<string, Entry> memory = new Dictionary<string, Entry>();
    /// <summary>
    /// Memoised revision strings per blueprint, cleared at the start and end of each catalogue pass
    /// so a blueprint changed between passes is recomputed.
    /// </summary>
    private static readonly Dictionary<UnitBlueprint, string> revisions = new Dictionary<UnitBlueprint, string>();
    /// <summary>
    /// Source texture to content hash, so each texture is read back and PNG-encoded only once until
    /// Dispose clears the map.
    /// </summary>
    private static readonly Dictionary<Texture, string> textureKeys = new Dictionary<Texture, string>();
    /// <summary>
    /// Decoded textures keyed by hash plus sampler settings, so one image saved with two wrap or
    /// filter setups yields two separate instances.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Non-readable loaded meshes by MeshKey; a key shared by two distinct meshes is moved into
    /// ambiguous and never resolves.
    /// </summary>
    private static readonly Dictionary<string, Mesh> assets = new Dictionary<string, Mesh>();
    private static readonly HashSet<string> ambiguous = new HashSet<string>();
    /// <summary>
    /// Keys requested during the current pass; CompleteCatalogue keeps only these in memory.
    /// </summary>
    private static readonly HashSet<string> used = new HashSet<string>();
    internal static int MemoryHits { get; private set; }
    internal static int DiskHits { get; private set; }
    internal static int NativeBuilds { get; private set; }
    internal static int LegacyHits { get; private set; }
    internal static int RestoreFailures { get; private set; }
    /// <summary>
    /// True while any queued write is still running; finished tasks stay in the list until
    /// DrainWrites removes them.
    /// </summary>
    internal static bool Saving { get {
        return writes.Any(t => !t.IsCompleted);
    } }
    private static string directory;
    private static string environment;
    private static string legacyEnvironment;
    private static bool warned;
    /// <summary>
    /// Frame of the last native build, with -1 meaning none yet this pass; Resolve uses it to allow
    /// one build per frame.
    /// </summary>
    private static int nativeFrame = -1;
    private static readonly List<Task> writes = new List<Task>();

    /// <summary>
    /// Both environment keys are computed here, once per pass, because they hash every config file
    /// and scan all loaded assemblies. Clearing revisions and used makes every key in this pass
    /// fresh, and DrainWrites reports faults from writes left over from an earlier pass.
    /// </summary>
    internal static void BeginCatalogue() {
        ArenaPreviewFormation.BeginCatalogue();
        directory = Path.Combine(Paths.CachePath, "MelneRen", "placement-v" + 1);
        environment = EnvironmentKey(false);
        legacyEnvironment = EnvironmentKey(true);
        revisions.Clear();
        used.Clear();
        RefreshAssets();
        RestoreFailures = LegacyHits = NativeBuilds = DiskHits = MemoryHits = 0;
        nativeFrame = -1;
        DrainWrites();
        Debug.Log("MelneRen: preview cache catalogue opened; pose environment " + environment + ".");
    }

    /// <summary>
    /// Readable meshes are skipped because Snapshot stores their geometry inline. Example: meshes A
    /// and B share a key, so A is stored, B removes it and marks the key ambiguous, and a third
    /// mesh C with that key is skipped because the key is already in ambiguous.
    /// </summary>
    private static void RefreshAssets() {
        assets.Clear();
        ambiguous.Clear();
        foreach (Mesh mesh in Resources.FindObjectsOfTypeAll<Mesh>()) {
            if (!mesh || mesh.isReadable) continue;
            string key = MeshKey(mesh);
            Mesh previous;
            if (assets.TryGetValue(key, out previous) && previous != mesh) { ambiguous.Add(key); assets.Remove(key); }
            else if (!ambiguous.Contains(key)) assets[key] = mesh;
        }
    }

    /// <summary>
    /// Hashes the game module id, Unity version, colour space, plugin assemblies under the plugin
    /// folder other than this one, and config files. The non-legacy form keeps only assemblies that
    /// PosePlugin accepts and config text that Config returns non-empty. The legacy form includes
    /// everything, so its key matches snapshots saved under that wider environment.
    /// </summary>
    private static string EnvironmentKey(bool legacy) {
        StringBuilder text = new StringBuilder("arena-native-pose-1\n")
            .Append(typeof(UnitBlueprint).Module.ModuleVersionId).Append('|')
            .Append(Application.unityVersion).Append('|').Append(QualitySettings.activeColorSpace);
        // Ordinal ordering by name keeps the hash the same across runs regardless of assembly load
        // order.
        foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .OrderBy(a => a.FullName, StringComparer.Ordinal)) {
            string location;
            // Reading Location can throw for some assemblies; those are left out of the hash.
            try { location = assembly.Location; } catch { continue; }
            if (string.IsNullOrEmpty(location) || !location.StartsWith(Paths.PluginPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || assembly == typeof(MelneRen).Assembly) continue;
            if (!legacy && !ArenaPreviewIdentity.PosePlugin(assembly.GetName().Name)) continue;
            text.Append('\n').Append(assembly.FullName).Append(':').Append(assembly.ManifestModule.ModuleVersionId);
        }
        // Files that cannot be read are skipped instead of failing the whole key, and sorting by
        // path keeps the order stable.
        if (Directory.Exists(Paths.ConfigPath)) foreach (string file in Directory.GetFiles(Paths.ConfigPath, "*.cfg", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal)) {
            try {
                string value = File.ReadAllText(file);
                if (!legacy) value = ArenaPreviewIdentity.Config(Path.GetFileName(file), value);
                if (legacy || value.Length > 0) text.Append('\n').Append(Path.GetFileName(file)).Append(':').Append(value);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return ArenaPreviewDisk.Hash(Encoding.UTF8.GetBytes(text.ToString()));
    }

    /// <summary>
    /// Builds a text from each formation member's position and facing plus the full serialized
    /// blueprint tree, so any change to formation, stats or nested units changes the cache key. The
    /// result is memoised until the next pass clears revisions.
    /// </summary>
    private static string Revision(UnitBlueprint blueprint) {
        string revision;
        if (revisions.TryGetValue(blueprint, out revision)) return revision;
        StringBuilder text = new StringBuilder();
        var path = new HashSet<UnitBlueprint>();
        foreach (ArenaPreviewFormation.Member member in ArenaPreviewFormation.Read(blueprint)) {
            text.Append(JsonUtility.ToJson(member.Position)).Append(JsonUtility.ToJson(member.Facing));
            Add(member.Blueprint, 0);
        }
        revision = text.ToString();
        revisions[blueprint] = revision;
        return revision;
        // path holds only the current chain of blueprints. A blueprint already on that chain, or a
        // depth past 8, throws, while the removal in finally lets the same blueprint appear again
        // in a sibling branch, such as two identical riders. A null blueprint still writes a
        // placeholder, so a missing mount or rider still changes the text.
        void Add(UnitBlueprint bp, int depth) {
            if (!bp) { text.Append("null;"); return; }
            if (depth > 8 || !path.Add(bp)) throw new InvalidOperationException("Invalid preview blueprint dependencies.");
            try {
                text.Append(JsonUtility.ToJson(bp.SerializedUnit(default(DatabaseID))));
                // The spell radius tag is added on its own, and then the else-if chain below adds
                // at most one asset revision; the whirlpool tag is reached only by spell units
                // that matched none of the earlier types.
                if (ArenaSpellUnits.Is(bp)) text.Append("|numeric-spell-radius:").Append(ArenaCardStats.PreviewKey(bp));
                if (ArenaBuildingUnits.Is(bp)) text.Append("|building:").Append(ArenaBuildingUnits.PreviewRevision(bp));
                if (ArenaBoulderUnits.Is(bp)) text.Append("|boulder-v1:").Append(ArenaBoulderAssets.Revision);
                else if (ArenaLightningUnits.Is(bp)) text.Append("|lightning-v04:").Append(ArenaLightningAssets.Revision);
                else if (ArenaBombUnits.Is(bp)) text.Append("|bomb-v1:").Append(ArenaBombAssets.Revision);
                else if (ArenaRadioactiveUnits.Is(bp)) text.Append("|radioactive-v06:").Append(ArenaRadioactiveAssets.Revision);
                else if (ArenaOrbitalUnits.Is(bp)) text.Append("|orbital-v1:").Append(ArenaOrbitalAssets.Revision);
                else if (ArenaSolarUnits.Is(bp)) text.Append("|solar-native-v1:").Append(ArenaSolarAssets.Revision(bp));
                else if (ArenaSpellUnits.Is(bp)) text.Append("|whirlpool-v2:").Append(ArenaWhirlpoolAssets.Revision);
                // Round-trip "R" formatting with the invariant culture gives the same text for
                // equal floats on any system locale.
                text.Append('|').Append(bp.balanceMultiplier.ToString("R", CultureInfo.InvariantCulture))
                    .Append('|').Append(bp.balanceForceMultiplier.ToString("R", CultureInfo.InvariantCulture))
                    .Append('|').Append(bp.neckLimitMultiplier.ToString("R", CultureInfo.InvariantCulture))
                    .Append('|').Append(bp.dragMultiplier.ToString("R", CultureInfo.InvariantCulture))
                    .Append('|').Append(bp.scaleWeapons).Append('|').Append(bp.weaponSeparation.ToString("R", CultureInfo.InvariantCulture));
                // The contents of the saved file become part of the revision, so editing that file
                // invalidates previews that use it.
                string special = ArenaTowerDefenderBlueprint.SavedPath(bp);
                if (!string.IsNullOrEmpty(special) && File.Exists(special)) text.Append(File.ReadAllText(special));
                Add(bp.Mount, depth + 1);
                foreach (UnitBlueprint rider in bp.UnitRiders ?? new UnitBlueprint[0]) Add(rider, depth + 1);
            } finally { path.Remove(bp); }
        }
    }
    /// <summary>
    /// The inner hash binds environment and revision; the outer one adds side and camera rotation.
    /// Example: the same blueprint on side 0 and on side 1, or under a rotated camera, gets
    /// different keys and separate cache entries.
    /// </summary>
    private static string Key(string environment, string revision, int side, Camera camera) {
        return ArenaPreviewDisk.Hash(Encoding.UTF8.GetBytes(
            ArenaPreviewDisk.Hash(Encoding.UTF8.GetBytes(environment + revision)) + "|" + side + "|" +
            JsonUtility.ToJson(camera.transform.rotation)));
    }

    /// <summary>
    /// Carries one card's state from Begin through Resolve to Commit. Shared marks a model owned by
    /// the memory cache. Generated is set for every build in Resolve, and Native only for builds of
    /// non-spell units.
    /// </summary>
    internal sealed class Request {
        internal string Key;
        internal ArenaPlacementModel Model;
        internal ArenaPlacementPreview.Appearance Appearance;
        internal Task<DiskResult> Read;
        internal ArenaPreviewSnapshot Migrate;
        internal bool Shared;
        internal bool Native, Generated;
    }
    /// <summary>
    /// Legacy is set when the snapshot was found under the legacy key; Resolve passes it on as
    /// Migrate so Commit saves it again under the current key.
    /// </summary>
    internal sealed class DiskResult {
        internal ArenaPreviewSnapshot Snapshot;
        internal bool Legacy;
    }

    /// <summary>
    /// A memory hit needs a ready, error-free model whose part meshes are all still alive, because
    /// destroyed Unity objects test false. Bind can still throw when the formation changed; the
    /// catch then leaves a key with no model and no read, so Resolve goes straight to a native
    /// build.
    /// </summary>
    internal static Request Begin(UnitBlueprint blueprint, int side, Camera camera) {
        Request request = new Request();
        try {
            string revision = Revision(blueprint);
            request.Key = Key(environment, revision, side, camera);
            used.Add(request.Key);
            Entry entry;
            if (memory.TryGetValue(request.Key, out entry) && entry.Model.Ready && entry.Model.Error == null) {
                if (entry.Model.Parts.All(p => p.Mesh)) { Bind(entry.Model, blueprint); request.Model = entry.Model; request.Appearance = entry.Appearance; request.Shared = true; MemoryHits++; return request; }
            }
            // The key, legacy key and folder are copied into locals so the background task never
            // reads static fields that a later BeginCatalogue may replace.
            string key = request.Key;
            string legacy = Key(legacyEnvironment, revision, side, camera);
            string folder = directory;
            // Tries the current key first and falls back to the legacy key; a null result means
            // neither file was usable.
            request.Read = Task.Run(() => {
                ArenaPreviewSnapshot restored = ArenaPreviewDisk.Read(folder, key);
                if (restored != null) return new DiskResult { Snapshot = restored };
                restored = ArenaPreviewDisk.Read(folder, legacy);
                return restored == null ? null : new DiskResult { Snapshot = restored, Legacy = true };
            });
        } catch (Exception error) { Warn(error); }
        return request;
    }

    /// <summary>
    /// Returning false means the caller should try again on a later frame. The order is an existing
    /// model, then a pending read, then a finished restore, and finally a native build.
    /// </summary>
    internal static bool Resolve(Request request, UnitBlueprint blueprint, int side, Camera camera) {
        if (request.Model != null) return true;
        if (request.Read != null && !request.Read.IsCompleted) return false;
        // The read is taken off the request before restoring, so a restore that fails is never
        // tried again and the next call builds natively.
        Task<DiskResult> finished = request.Read; request.Read = null;
        // A faulted or cancelled read, or one that found nothing, falls through to the native
        // build.
        if (finished != null && finished.Status == TaskStatus.RanToCompletion && finished.Result != null) {
            try { request.Model = Restore(finished.Result.Snapshot, blueprint); DiskHits++; if (finished.Result.Legacy) { request.Migrate = finished.Result.Snapshot; LegacyHits++; } return true; }
            catch (Exception error) { RestoreFailures++; Warn(error); }
        }
        // Only one request per frame gets a native build; others return false and retry next
        // frame, which spreads the cost of builds over several frames.
        if (nativeFrame == Time.frameCount) return false;
        nativeFrame = Time.frameCount;
        request.Model = ArenaPlacementModel.Build(blueprint, (Team)side, camera);
        request.Generated = true; request.Native = !ArenaSpellUnits.Is(blueprint);
        if (request.Native) NativeBuilds++;
        return true;
    }

    /// <summary>
    /// Replaces any earlier entry for the key, disposing it unless it holds this very model, as it
    /// does after a memory hit. Only built or migrated models are written to disk; a memory or disk
    /// hit sets none of these flags and is not rewritten.
    /// </summary>
    internal static bool Commit(Request request, ArenaPlacementPreview.Appearance appearance) {
        if (request.Key == null) return false;
        Entry previous;
        if (memory.TryGetValue(request.Key, out previous) && previous.Model != request.Model) { previous.Appearance.Dispose(); previous.Model.Dispose(); }
        memory[request.Key] = new Entry { Model = request.Model, Appearance = appearance }; request.Shared = true;
        if (request.Generated || request.Native || request.Migrate != null) {
            try {
                // A legacy snapshot is written as read, under the new key, so no readback is
                // needed for it.
                ArenaPreviewSnapshot snapshot = request.Migrate ?? Snapshot(request.Model);
                request.Migrate = null;
                string key = request.Key, folder = directory;
                writes.Add(Task.Run(() => ArenaPreviewDisk.Write(folder, key, snapshot)));
            } catch (Exception error) { Warn(error); }
        }
        return true;
    }

    /// <summary>
    /// Checks a cached or restored model against the blueprint's current formation, then replaces
    /// its member list with the fresh one so later use sees current member data.
    /// </summary>
    private static void Bind(ArenaPlacementModel model, UnitBlueprint blueprint) {
        List<ArenaPreviewFormation.Member> members = ArenaPreviewFormation.Read(blueprint);
        // The member count and formation coverage must match the current blueprint. Only parts
        // with vertices and at least one live material count towards coverage; spell previews are
        // not native captures (the solar one is an undrawn label quad), so, as in Build, they skip it.
        if (members.Count != model.Members.Count) throw new InvalidDataException("Cached formation changed.");
        if (!ArenaSpellUnits.Is(blueprint) && !ArenaPreviewCoverage.Complete(members.Count, model.Parts.Where(p => p.Mesh && p.Mesh.vertexCount > 0 && p.Materials.Any(m => m)).Select(p => p.Member))) throw new InvalidDataException("Cached preview is missing formation geometry.");
        model.Members.Clear(); model.Members.AddRange(members);
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not skip the next task; only the first fault reaches the
    /// log because Warn reports once.
    /// </summary>
    internal static void DrainWrites() {
        for (int i = writes.Count - 1; i >= 0; i--) if (writes[i].IsCompleted) {
            if (writes[i].IsFaulted) Warn(writes[i].Exception.GetBaseException());
            writes.RemoveAt(i);
        }
    }
    /// <summary>
    /// The unused keys are copied to an array first so entries can be removed without changing the
    /// dictionary while it is being enumerated.
    /// </summary>
    internal static void CompleteCatalogue() {
        foreach (string key in memory.Keys.Where(key => !used.Contains(key)).ToArray()) { memory[key].Appearance.Dispose(); memory[key].Model.Dispose(); memory.Remove(key); }
        revisions.Clear();
    }

    /// <summary>
    /// Identifies a mesh by name, vertex count, submesh count and exact bounds; two different
    /// meshes equal in all of these collide, and RefreshAssets then marks the key ambiguous.
    /// </summary>
    private static string MeshKey(Mesh mesh) {
        Bounds b = mesh.bounds;
        float[] values = { b.center.x, b.center.y, b.center.z, b.extents.x, b.extents.y, b.extents.z };
        return ArenaPreviewDisk.Hash(Encoding.UTF8.GetBytes(mesh.name + "|" + mesh.vertexCount + "|" + mesh.subMeshCount + "|" +
            string.Join(",", values.Select(n => n.ToString("R", CultureInfo.InvariantCulture)))));
    }

    /// <summary>
    /// Meshes and non-null materials are deduplicated, and parts refer to them by index, with -1
    /// for an empty material slot. Non-readable meshes are saved as an asset key with empty arrays.
    /// Readable ones are flattened at 3 floats per vertex or normal, 4 per tangent or colour and 2
    /// per UV, with topology and indices per submesh. Validate runs before the snapshot is
    /// returned.
    /// </summary>
    private static ArenaPreviewSnapshot Snapshot(ArenaPlacementModel model) {
        Mesh[] meshes = model.Parts.Select(p => p.Mesh).Distinct().ToArray();
        Material[] materials = model.Parts.SelectMany(p => p.Materials).Where(m => m).Distinct().ToArray();
        var data = new ArenaPreviewSnapshot {
            Ground = model.Ground,
            Members = model.Members.Count,
            Meshes = meshes.Select(mesh => !mesh.isReadable ? new ArenaPreviewSnapshot.MeshData {
                Asset = MeshKey(mesh), Vertices = new float[0], Normals = new float[0], Tangents = new float[0],
                UV = new float[0], Colors = new float[0], Topologies = new int[0], Indices = new int[0][]
            } : new ArenaPreviewSnapshot.MeshData {
                Vertices = mesh.vertices.SelectMany(v => new float[] { v.x, v.y, v.z }).ToArray(),
                Normals = mesh.normals.SelectMany(v => new float[] { v.x, v.y, v.z }).ToArray(),
                Tangents = mesh.tangents.SelectMany(v => new float[] { v.x, v.y, v.z, v.w }).ToArray(),
                UV = mesh.uv.SelectMany(v => new float[] { v.x, v.y }).ToArray(),
                Colors = mesh.colors.SelectMany(v => new float[] { v.r, v.g, v.b, v.a }).ToArray(),
                Topologies = Enumerable.Range(0, mesh.subMeshCount).Select(i => (int)mesh.GetTopology(i)).ToArray(),
                Indices = Enumerable.Range(0, mesh.subMeshCount).Select(i => mesh.GetIndices(i)).ToArray()
            }).ToArray(),
            Materials = materials.Select(material => {
                // The saved colour comes from _Color, or else _TintColor doubled, or else white.
                Color color = material.HasProperty("_Color") ? material.color : material.HasProperty("_TintColor") ? material.GetColor("_TintColor") * 2 : Color.white;
                Texture texture = material.HasProperty("_MainTex") ? material.mainTexture : null;
                var scale = texture ? material.mainTextureScale : Vector2.one;
                var offset = texture ? material.mainTextureOffset : Vector2.zero;
                return new ArenaPreviewSnapshot.MaterialData {
                    Color = new[] { color.r, color.g, color.b, color.a },
                    Texture = texture ? SaveTexture(texture) : "",
                    Scale = new[] { scale.x, scale.y }, Offset = new[] { offset.x, offset.y },
                    WrapU = texture ? (int)texture.wrapModeU : 0, WrapV = texture ? (int)texture.wrapModeV : 0,
                    Filter = texture ? (int)texture.filterMode : 0, Aniso = texture ? texture.anisoLevel : 0
                };
            }).ToArray(),
            Parts = model.Parts.Select(part => new ArenaPreviewSnapshot.PartData {
                Mesh = Array.IndexOf(meshes, part.Mesh), Member = part.Member, Effect = part.Effect, Name = part.Name,
                Matrix = Enumerable.Range(0, 16).Select(i => part.Matrix[i]).ToArray(),
                Materials = part.Materials.Select(m => m ? Array.IndexOf(materials, m) : -1).ToArray()
            }).ToArray()
        };
        ArenaPreviewDisk.Validate(data);
        return data;
    }

    /// <summary>
    /// Turns a texture into PNG bytes and a content-hash key by blitting it into a temporary sRGB
    /// render target and reading the pixels back. The previous active target and sRGB write flag
    /// are restored in finally, and sizes outside 1 to 8192 are rejected.
    /// </summary>
    private static string SaveTexture(Texture source) {
        string key;
        if (textureKeys.TryGetValue(source, out key)) return key;
        byte[] bytes;
        Texture2D readback = null; RenderTexture temporary = null, previous = RenderTexture.active; bool srgb = GL.sRGBWrite;
        try {
            if (source.width <= 0 || source.height <= 0 || source.width > 8192 || source.height > 8192) throw new InvalidDataException("Invalid preview texture dimensions.");
            temporary = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // sRGB writing is switched on only when the project uses linear colour space.
            GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear;
            Graphics.Blit(source, temporary); RenderTexture.active = temporary;
            readback = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, false);
            readback.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            readback.Apply(false, false);
            bytes = readback.EncodeToPNG();
        } finally { RenderTexture.active = previous; GL.sRGBWrite = srgb; if (temporary) RenderTexture.ReleaseTemporary(temporary); if (readback) UnityEngine.Object.Destroy(readback); }
        key = ArenaPreviewDisk.Hash(bytes);
        string file = ArenaPreviewDisk.TexturePath(directory, key);
        bool exists = false;
        // A key already written or queued this session, or a file already present with a matching
        // hash, is not written again; an unreadable file counts as missing.
        try { exists = textureKeys.ContainsValue(key) || File.Exists(file) && ArenaPreviewDisk.Hash(File.ReadAllBytes(file)) == key; }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        // The PNG is written in the background from the captured bytes; the key is returned at
        // once and recorded for the source texture.
        if (!exists) writes.Add(Task.Run(() => ArenaPreviewDisk.AtomicWrite(file, bytes)));
        textureKeys[source] = key;
        return key;
    }

    /// <summary>
    /// The cache key adds sampler settings to the hash; for example, one hash loaded once with
    /// repeat and once with clamp wrapping gives two textures. Files over 64 MiB are rejected
    /// before reading, and a hash mismatch marks the file as damaged.
    /// </summary>
    private static Texture2D LoadTexture(ArenaPreviewSnapshot.MaterialData settings) {
        string hash = settings.Texture;
        string key = hash + ":" + settings.WrapU + ":" + settings.WrapV + ":" + settings.Filter + ":" + settings.Aniso;
        Texture2D cached; if (textures.TryGetValue(key, out cached) && cached) return cached;
        string file = ArenaPreviewDisk.TexturePath(directory, hash);
        if (!File.Exists(file) || new FileInfo(file).Length > 64L * 1024L * 1024L) throw new InvalidDataException("Cached preview texture is missing.");
        byte[] bytes = File.ReadAllBytes(file);
        if (ArenaPreviewDisk.Hash(bytes) != hash) throw new InvalidDataException("Cached preview texture is damaged.");
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, false) {
            name = "Arena cached preview texture", hideFlags = HideFlags.HideAndDontSave
        };
        try {
            // Passing true makes the decoded texture no longer readable on the CPU; sizes over
            // 8192 are rejected, and any failure destroys the new texture before rethrowing.
            if (!texture.LoadImage(bytes, true) || texture.width > 8192 || texture.height > 8192) throw new InvalidDataException("Cached preview texture could not be decoded.");
            texture.wrapModeU = (TextureWrapMode)settings.WrapU; texture.wrapModeV = (TextureWrapMode)settings.WrapV;
            texture.filterMode = (FilterMode)settings.Filter; texture.anisoLevel = settings.Aniso;
            textures[key] = texture;
            return texture;
        } catch { UnityEngine.Object.Destroy(texture); throw; }
    }

    /// <summary>
    /// Rebuilds a model from a snapshot. Each mesh is either looked up as a loaded native asset or
    /// built from the stored arrays, materials use the Standard shader with the saved colour and
    /// texture, and parts are bound by index. Bind then checks the result against the current
    /// formation.
    /// </summary>
    private static ArenaPlacementModel Restore(ArenaPreviewSnapshot data, UnitBlueprint blueprint) {
        var model = new ArenaPlacementModel { Ground = data.Ground };
        var owned = new List<Mesh>(); var originals = new List<Material>();
        try {
            model.Members.AddRange(ArenaPreviewFormation.Read(blueprint));
            // A different member count means the formation has changed since saving, so the
            // snapshot is rejected.
            if (model.Members.Count != data.Members) throw new InvalidDataException("Cached formation changed.");
            model.UnitPositions.AddRange(model.Members.Select(m => m.Position));
            Mesh[] meshes = data.Meshes.Select(d => {
                if (d.Asset.Length > 0) {
                    Mesh native;
                    if (assets.TryGetValue(d.Asset, out native) && native) return native;
                    // One rescan picks up meshes loaded since the last scan before the lookup is
                    // given up.
                    RefreshAssets();
                    if (assets.TryGetValue(d.Asset, out native) && native) return native;
                    throw new InvalidDataException("Native preview mesh is unavailable or ambiguous.");
                }
                Mesh mesh = new Mesh {
                    name = "Arena cached placement pose", hideFlags = HideFlags.HideAndDontSave,
                    indexFormat = d.Vertices.Length / 3 > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16
                }; owned.Add(mesh);
                mesh.vertices = Enumerable.Range(0, d.Vertices.Length / 3).Select(i => new Vector3(d.Vertices[i * 3], d.Vertices[i * 3 + 1], d.Vertices[i * 3 + 2])).ToArray();
                mesh.normals = Enumerable.Range(0, d.Normals.Length / 3).Select(i => new Vector3(d.Normals[i * 3], d.Normals[i * 3 + 1], d.Normals[i * 3 + 2])).ToArray();
                mesh.tangents = Enumerable.Range(0, d.Tangents.Length / 4).Select(i => new Vector4(d.Tangents[i * 4], d.Tangents[i * 4 + 1], d.Tangents[i * 4 + 2], d.Tangents[i * 4 + 3])).ToArray();
                mesh.uv = Enumerable.Range(0, d.UV.Length / 2).Select(i => new Vector2(d.UV[i * 2], d.UV[i * 2 + 1])).ToArray();
                mesh.colors = Enumerable.Range(0, d.Colors.Length / 4).Select(i => new Color(d.Colors[i * 4], d.Colors[i * 4 + 1], d.Colors[i * 4 + 2], d.Colors[i * 4 + 3])).ToArray();
                mesh.subMeshCount = d.Indices.Length;
                // One SetIndices call per submesh, each with its saved topology, so Topologies
                // must hold an entry for every submesh in Indices.
                for (int i = 0; i < d.Indices.Length; i++) mesh.SetIndices(d.Indices[i], (MeshTopology)d.Topologies[i], i);
                mesh.RecalculateBounds();
                return mesh;
            }).ToArray();
            Material[] materials = data.Materials.Select(d => {
                var material = new Material(Shader.Find("Standard")) {
                    name = "Arena cached preview source", hideFlags = HideFlags.HideAndDontSave,
                    color = new Color(d.Color[0], d.Color[1], d.Color[2], d.Color[3])
                }; originals.Add(material);
                if (d.Texture.Length > 0) {
                    Texture2D texture = LoadTexture(d);
                    material.mainTexture = texture;
                    material.mainTextureScale = new Vector2(d.Scale[0], d.Scale[1]);
                    material.mainTextureOffset = new Vector2(d.Offset[0], d.Offset[1]);
                }
                return material;
            }).ToArray();
            foreach (ArenaPreviewSnapshot.PartData part in data.Parts) {
                Matrix4x4 matrix = default(Matrix4x4); for (int i = 0; i < 16; i++) matrix[i] = part.Matrix[i];
                model.Parts.Add(new ArenaPlacementModel.Part {
                    Mesh = meshes[part.Mesh], OwnsMesh = data.Meshes[part.Mesh].Asset.Length == 0, Matrix = matrix,
                    Materials = part.Materials.Select(i => i >= 0 ? materials[i] : null).ToArray(),
                    Member = part.Member, Effect = part.Effect, Name = part.Name
                });
            }
            Bind(model, blueprint);
            model.Ready = true;
            return model;
        } catch {
            // On failure, only meshes and materials created here are destroyed; native meshes and
            // cached textures stay, and parts are cleared before Dispose so it does not reach them
            // again.
            foreach (Mesh mesh in owned) if (mesh) UnityEngine.Object.Destroy(mesh);
            foreach (Material material in originals) if (material) UnityEngine.Object.Destroy(material);
            model.Parts.Clear(); model.Dispose(); throw;
        }
    }

    /// <summary>
    /// Logs only the first error; warned is never reset in this class, so later failures fall back
    /// to native previews without another warning.
    /// </summary>
    private static void Warn(Exception error) {
        if (warned) return; warned = true;
        Debug.LogWarning("MelneRen: saved preview cache unavailable; using native previews. " + error.Message);
    }
    /// <summary>
    /// Releases every cached entry and decoded texture and clears textureKeys, so textures are
    /// encoded again on next use; queued write tasks are left as they are.
    /// </summary>
    internal static void Dispose() {
        foreach (Entry entry in memory.Values) { entry.Appearance.Dispose(); entry.Model.Dispose(); }
        memory.Clear(); revisions.Clear(); textureKeys.Clear();
        foreach (Texture2D texture in textures.Values) if (texture) UnityEngine.Object.Destroy(texture);
        textures.Clear(); assets.Clear(); ambiguous.Clear(); used.Clear();
    }
    /// <summary>
    /// Pairs a model with the appearance built for it, so both are disposed together.
    /// </summary>
    private sealed class Entry { internal ArenaPlacementModel Model; internal ArenaPlacementPreview.Appearance Appearance; }
}
