/*
 * Builds cached, per-blueprint data for a native Solar Maelstrom combat move and draws its
 * placement preview. ArenaSolarAssets finds the move among a blueprint's child objects and reads
 * that slot's saved settings from the Better Tracing assembly by reflection. It then fingerprints
 * them so that equal configurations share one inactive Profile, which holds a configured copy of
 * the spawned effect plus its measured radii and timing. ArenaSolarPreview scales those radii by
 * the unit's native size and rebuilds a glowing procedural mesh at up to 30 Hz for the placement
 * cursor. ArenaSolarPulseRate keeps one collider per Damagable in a blast and wires repeating
 * counters to pulse emitters, while reference counts and Used stamps let Prune trim the profile
 * cache back toward 16 entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using HarmonyLib;
using Newtonsoft.Json;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using DM;

internal static class ArenaSolarAssets
{
    internal static readonly DatabaseID AbilityId = new DatabaseID(-1, 1149600942);
    internal static GameObject Ability;
    internal static Sprite Icon;
    private static Texture2D iconTexture;
    /// <summary>
    /// Keyed by Fingerprint, so blueprints whose move sits at the same slot with the same saved
    /// values share one Profile.
    /// </summary>
    private static readonly Dictionary<ulong, Profile> profiles = new Dictionary<ulong, Profile>();
    private static readonly Quaternion Upward = Quaternion.LookRotation(Vector3.up);
    /// <summary>
    /// Counter stamped into Profile.Used on every lookup or creation; Prune evicts the lowest stamp
    /// first.
    /// </summary>
    private static long sequence;

    /// <summary>
    /// Resolves the move lazily and, once it exists, loads the icon once. If the database has not
    /// produced the move yet, it returns with Icon unset, so a later call retries.
    /// </summary>
    internal static void Ensure()
    {
        if (!Ability) Ability = ContentDatabase.Instance().LandfallContentDatabase.GetCombatMove(AbilityId);
        if (!Ability) return;
        if (!Icon)
        {
            // The 2x2 size is replaced by LoadImage; its final true argument drops the CPU-side
            // pixel copy after upload.
            iconTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(iconTexture, File.ReadAllBytes(Path.Combine(ArenaWhirlpoolAssets.DirectoryPath, "SolarMaelstrom.png")), true))
                throw new InvalidDataException("Solar Maelstrom icon is invalid.");
            Icon = Sprite.Create(iconTexture, new Rect(0, 0, iconTexture.width, iconTexture.height), new Vector2(0.5f, 0.5f));
        }
    }

    /// <summary>
    /// Returns the named type from the first loaded assembly that ArenaBetterTracing.Is accepts, or
    /// null; later accepted assemblies are never consulted.
    /// </summary>
    private static Type Tracing(string name)
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            if (ArenaBetterTracing.Is(assembly))
                return assembly.GetType("Tabs.PersistentHealth.Mod." + name, false);
        return null;
    }

    /// <summary>
    /// Reports the first child slot whose SpecialAbility is this move (-1 if none), then calls
    /// UnitAbilityData.Get(bp).At(index, id) for its saved settings. Returns null when the move is
    /// absent, the type or either method cannot be found, or Get yields null.
    /// </summary>
    private static object Settings(UnitBlueprint bp, out int index)
    {
        index = -1;
        GameObject[] children = bp.objectsToSpawnAsChildren ?? Array.Empty<GameObject>();
        for (int i = 0; i < children.Length; i++)
        {
            // Null or destroyed child entries are skipped rather than throwing.
            SpecialAbility special = children[i] ? children[i].GetComponent<SpecialAbility>() : null;
            if (special && special.Entity.GUID == AbilityId) { index = i; break; }
        }
        if (index < 0) return null;
        Type data = Tracing("UnitAbilityData");
        if (data == null) return null;
        object set = AccessTools.Method(data, "Get", new[] { typeof(UnitBlueprint) })?.Invoke(null, new object[] { bp });
        return set == null ? null : AccessTools.Method(set.GetType(), "At", new[] { typeof(int), typeof(DatabaseID) })?.Invoke(set, new object[] { index, AbilityId });
    }

    /// <summary>
    /// Folds the slot index, then every saved key's characters and number, into a 64-bit FNV-1a
    /// style hash (xor, then multiply). With null settings only the index is hashed, so index 2 and
    /// index -1 still give different keys. Non-float numbers and absent keys contribute 0 or
    /// nothing.
    /// </summary>
    private static ulong Fingerprint(object settings, int index)
    {
        ulong hash = 14695981039346656037UL;
        void Add(uint value) { hash ^= value; hash *= 1099511628211UL; }
        Add((uint)index);
        if (settings != null)
        {
            System.Collections.IEnumerable values = AccessTools.Field(settings.GetType(), "values")?.GetValue(settings) as System.Collections.IEnumerable;
            if (values != null) foreach (object value in values)
            {
                string key = AccessTools.Field(value.GetType(), "key")?.GetValue(value) as string ?? "";
                for (int i = 0; i < key.Length; i++) Add(key[i]);
                object number = AccessTools.Field(value.GetType(), "number")?.GetValue(value);
                Add((uint)(number is float n ? n.GetHashCode() : 0));
            }
        }
        return hash;
    }

    /// <summary>
    /// Returns the cached Profile for this configuration with a fresh Used stamp, or builds one by
    /// cloning the move, applying saved settings, copying its spawned effect and measuring it.
    /// Throws when the move is not loaded, settings cannot be applied, or nothing is spawned.
    /// References is not changed here.
    /// </summary>
    internal static Profile For(UnitBlueprint bp)
    {
        Ensure();
        if (!Ability) throw new InvalidOperationException("The native Solar Maelstrom ability is not loaded yet.");
        int index;
        object settings = Settings(bp, out index);
        ulong key = Fingerprint(settings, index);
        if (profiles.TryGetValue(key, out Profile profile))
        {
            profile.Used = ++sequence;
            return profile;
        }
        profile = new Profile();
        profile.Holder = new GameObject("Arena Solar Maelstrom settings (inactive)");
        // The holder is deactivated before anything is instantiated under it, so the cloned move
        // and effect never run their components; they serve only as data.
        profile.Holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(profile.Holder);
        try
        {
            GameObject root = UnityEngine.Object.Instantiate(Ability, profile.Holder.transform, false);
            if (settings != null)
            {
                MethodInfo apply = AccessTools.Method(Tracing("UnitAbilityRuntime"), "Apply");
                if (apply == null) throw new InvalidOperationException("Saved Solar Maelstrom ability settings cannot be applied by this Better Tracing version.");
                apply.Invoke(null, new object[] { root, settings, Ability });
            }
            SpawnObject spawn = root.GetComponent<SpawnObject>();
            if (!spawn || !spawn.objectToSpawn) throw new InvalidOperationException("Solar Maelstrom has no native effect to cast.");
            profile.Effect = UnityEngine.Object.Instantiate(spawn.objectToSpawn, profile.Holder.transform, false);
            profile.Effect.SetActive(false);
            // Radius takes the largest blast of any kind, CoreRadius only damaging blasts with
            // non-negative force, and Reach only blasts that deal flat or percent damage to
            // non-teammates.
            foreach (Explosion explosion in profile.Effect.GetComponentsInChildren<Explosion>(true))
            {
                float radius = Radius(explosion, profile.Effect);
                profile.Radius = Mathf.Max(profile.Radius, radius);
                if (explosion.damage > 0f && explosion.force >= 0f) profile.CoreRadius = Mathf.Max(profile.CoreRadius, radius);
                if ((explosion.damage > 0f || explosion.percentDamage > 0f) && !explosion.onlyTeamMates) profile.Reach = Mathf.Max(profile.Reach, radius);
            }
            RemoveAfterSeconds removal = profile.Effect.GetComponent<RemoveAfterSeconds>();
            // Life is the removal timer plus its extra random range, or 12 when the effect has no
            // RemoveAfterSeconds.
            profile.Life = removal ? Mathf.Max(0f, removal.seconds) + Mathf.Max(0f, removal.extraRandom) : 12f;
            DelayEvent charge = root.GetComponent<DelayEvent>();
            profile.Charge = charge ? Mathf.Max(0f, charge.delay) : 0f;
            profile.Spacing = Mathf.Max(0f, spawn.timeBetweenSpawns);
            // A spawner that waits before its first spawn adds one interval to the charge, e.g.
            // delay 1.5 with spacing 0.5 gives Charge 2.0.
            if (spawn.waitBeforeFirstSpawn) profile.Charge += profile.Spacing;
            profile.Count = Mathf.Max(0, spawn.numberToSpawn);
            // The clamps give 0.05 floors and keep Reach between CoreRadius and Radius. E.g.
            // Radius 8 with no damaging core and Reach 0 gives CoreRadius 8 and Reach 8.
            profile.Radius = Mathf.Max(0.05f, profile.Radius);
            profile.CoreRadius = Mathf.Clamp(profile.CoreRadius > 0f ? profile.CoreRadius : profile.Radius, 0.05f, profile.Radius);
            profile.Reach = Mathf.Clamp(Mathf.Max(profile.Reach, profile.CoreRadius), 0.05f, profile.Radius);
            profile.Used = ++sequence;
            // Added before Prune and passed as newest, so the profile being returned cannot be
            // evicted in the same call.
            profiles.Add(key, profile);
            Prune(profile);
            return profile;
        }
        catch
        {
            // Destroying the holder removes the cloned move and any effect copy made before the
            // failure; the profile never entered the cache, and the exception is rethrown.
            profile.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Starts from the blast's own radius and any ExplosionRadiusCurve. The first
    /// EffectRadiusVisuals on the blast or an ancestor inside the effect that lists this blast
    /// overrides the per-blast target radius, factor and curve. The curve's peak and the factor are
    /// combined by ArenaPreviewDimensions.Radius.
    /// </summary>
    internal static float Radius(Explosion explosion, GameObject effect)
    {
        float radius = explosion.radius;
        float factor = 1f;
        ExplosionRadiusCurve curveScaling = explosion.GetComponent<ExplosionRadiusCurve>();
        AnimationCurve curve = curveScaling ? curveScaling.radiusCurve : null;
        Type visual = Tracing("EffectRadiusVisuals");
        if (visual != null) for (Transform t = explosion.transform; t && t.IsChildOf(effect.transform); t = t.parent)
        {
            Component component = t.GetComponent(visual);
            if (!component) continue;
            Explosion[] explosions = AccessTools.Field(visual, "blasts")?.GetValue(component) as Explosion[];
            int index = explosions == null ? -1 : Array.IndexOf(explosions, explosion);
            if (index < 0) continue;
            float[] targets = AccessTools.Field(visual, "targets")?.GetValue(component) as float[];
            float[] factors = AccessTools.Field(visual, "factors")?.GetValue(component) as float[];
            AnimationCurve[] curves = AccessTools.Field(visual, "nativeCurves")?.GetValue(component) as AnimationCurve[];
            // Each array applies only if it is long enough for the index; a shorter array leaves
            // the earlier value in place.
            if (targets != null && index < targets.Length) radius = targets[index];
            if (factors != null && index < factors.Length) factor = factors[index];
            if (curves != null && index < curves.Length) curve = curves[index];
            break;
        }
        return ArenaPreviewDimensions.Radius(radius, CurvePeak(curve), factor, 1f);
    }

    /// <summary>
    /// Highest value the curve reaches, counting both keyframes and the bulge of each segment
    /// between them, floored at 0; a null or empty curve gives 0.
    /// </summary>
    internal static float CurvePeak(AnimationCurve curve)
    {
        if (curve == null || curve.length == 0) return 0f;
        Keyframe[] keys = curve.keys;
        float peak = keys[0].value;
        for (int i = 1; i < keys.Length; i++)
        {
            Keyframe a = keys[i - 1], b = keys[i];
            float span = b.time - a.time;
            peak = Mathf.Max(peak, b.value);
            // Zero-length spans and infinite (stepped) tangents have no smooth bulge, so only the
            // key value counts there.
            if (span <= 0f || float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) continue;
            // Unity's weighted-mode flags are In = 1 and Out = 2, and an unweighted tangent uses
            // the default one-third weight. E.g. keys (0, 0, out 3) and (1, 0, in -3) give control
            // values 0, 1, 1, 0, a cubic whose maximum is 0.75.
            float outWeight = ((int)a.weightedMode & 2) != 0 ? a.outWeight : 0.33333334f;
            float inWeight = ((int)b.weightedMode & 1) != 0 ? b.inWeight : 0.33333334f;
            peak = Mathf.Max(peak, ArenaPreviewDimensions.CubicPeak(a.value, a.value + a.outTangent * span * outWeight, b.value - b.inTangent * span * inWeight, b.value));
        }
        return Mathf.Max(0f, peak);
    }

    /// <summary>
    /// While more than 16 profiles are cached, evicts the least recently used one that has no
    /// References and is not newest. It stops early when none qualifies, so the cache can stay
    /// above 16.
    /// </summary>
    private static void Prune(Profile newest = null)
    {
        while (profiles.Count > 16)
        {
            ulong oldest = 0;
            Profile candidate = null;
            foreach (KeyValuePair<ulong, Profile> entry in profiles)
                if (entry.Value != newest && entry.Value.References == 0 && (candidate == null || entry.Value.Used < candidate.Used)) { oldest = entry.Key; candidate = entry.Value; }
            if (candidate == null) return;
            profiles.Remove(oldest);
            candidate.Dispose();
        }
    }

    /// <summary>
    /// True only when the move sits among the blueprint's children; the settings that are looked up
    /// are discarded.
    /// </summary>
    internal static bool Equipped(UnitBlueprint bp)
    {
        int ignored;
        Settings(bp, out ignored);
        return ignored >= 0;
    }

    /// <summary>
    /// Uses the same fingerprint as the cache key, printed as 16 hex digits, so the text follows
    /// the slot index and saved values.
    /// </summary>
    internal static string Revision(UnitBlueprint bp)
    {
        int index;
        return "native-area211:" + Fingerprint(Settings(bp, out index), index).ToString("X16");
    }

    /// <summary>
    /// Drops one reference, never below 0, and prunes so that a profile that just became
    /// unreferenced can be evicted.
    /// </summary>
    internal static void Unuse(Profile profile)
    {
        profile.References = Mathf.Max(0, profile.References - 1);
        Prune();
    }

    /// <summary>
    /// Copies only the effect's meshes and materials into a flat, component-free hierarchy under
    /// parent, rotated so its forward axis points up. It reads the unconfigured move, so Ability
    /// must already be loaded.
    /// </summary>
    internal static GameObject StaticModel(Transform parent)
    {
        GameObject root = new GameObject("Solar Maelstrom native model");
        root.transform.SetParent(parent, false);
        root.transform.localRotation = Upward;
        GameObject effect = Ability.GetComponent<SpawnObject>().objectToSpawn;
        foreach (MeshFilter source in effect.GetComponentsInChildren<MeshFilter>(true))
        {
            MeshRenderer renderer = source.GetComponent<MeshRenderer>();
            if (!source.sharedMesh || !renderer) continue;
            GameObject child = new GameObject(source.name, typeof(MeshFilter), typeof(MeshRenderer));
            child.transform.SetParent(root.transform, false);
            // Composing the effect's world-to-local with the source's local-to-world gives the
            // source pose in effect space; column 3 holds its translation.
            Matrix4x4 local = effect.transform.worldToLocalMatrix * source.transform.localToWorldMatrix;
            child.transform.localPosition = local.GetColumn(3);
            child.transform.localRotation = local.rotation;
            child.transform.localScale = local.lossyScale;
            child.GetComponent<MeshFilter>().sharedMesh = source.sharedMesh;
            child.GetComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
        }
        return root;
    }

    internal static ArenaPlacementModel Preview(UnitBlueprint bp)
    {
        return ArenaSolarPreview.Model(bp);
    }

    /// <summary>
    /// Clears Ability as well as the caches, so the next Ensure looks the move up again.
    /// </summary>
    internal static void Release()
    {
        foreach (Profile profile in profiles.Values) profile.Dispose();
        profiles.Clear();
        if (Icon) UnityEngine.Object.Destroy(Icon);
        if (iconTexture) UnityEngine.Object.Destroy(iconTexture);
        Icon = null; iconTexture = null; Ability = null;
    }

    /// <summary>
    /// Holder owns the cloned move and the Effect copy, so disposing destroys both. References
    /// counts current users and Used holds the last access stamp.
    /// </summary>
    internal sealed class Profile : IDisposable
    {
        internal GameObject Holder, Effect;
        internal float Radius, CoreRadius, Reach, Life, Charge, Spacing;
        internal int Count, References;
        internal long Used;
        public void Dispose()
        {
            if (Holder) UnityEngine.Object.Destroy(Holder);
            Holder = null; Effect = null;
        }
    }
}

internal static class ArenaSolarContent
{
    private static bool preparing, ready;
    internal static void Ensure(ContentDatabase database) { }
}

internal sealed class ArenaSolarPreview : IDisposable
{
    private readonly Material material;
    private readonly Mesh mesh = new Mesh { name = "Solar Maelstrom animated placement", hideFlags = HideFlags.HideAndDontSave };
    private readonly List<Vector3> vertices = new List<Vector3>(4096);
    private readonly List<Color> colors = new List<Color>(4096);
    private readonly List<int> indices = new List<int>(6144);
    private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
    /// <summary>
    /// int.MinValue and the -1 radii guarantee that the first Draw builds the mesh.
    /// </summary>
    private int tick = int.MinValue;
    private float radius = -1f, core = -1f, reach = -1f;
    internal ArenaSolarPreview()
    {
        // The temporary UI material is destroyed in finally, so only the material returned by
        // ArenaSpellRendering.Create is kept, even if Create throws.
        Material source = new Material(Shader.Find("UI/Default")) { color = Color.white, mainTexture = Texture2D.whiteTexture };
        try { material = ArenaSpellRendering.Create(source, 5000); }
        finally { UnityEngine.Object.Destroy(source); }
        mesh.MarkDynamic();
    }

    /// <summary>
    /// Fetches or builds the profile on every call and rebuilds the mesh only when the 30 Hz frame
    /// number changes or a scaled radius changes. E.g. at 10.02 s the frame is 300, so draws until
    /// about 10.033 s reuse the mesh.
    /// </summary>
    internal void Draw(Camera camera, int side, UnitBlueprint blueprint, Vector3 position, bool valid)
    {
        ArenaSolarAssets.Profile profile = ArenaSolarAssets.For(blueprint);
        float scale = ArenaCardStats.NativeSize(blueprint);
        float nextRadius = profile.Radius * scale, nextCore = profile.CoreRadius * scale, nextReach = profile.Reach * scale;
        float time = Time.unscaledTime; int frame = Mathf.FloorToInt(time * 30f);
        if (frame != tick || radius != nextRadius || core != nextCore || reach != nextReach) { tick = frame; radius = nextRadius; core = nextCore; reach = nextReach; Build(time); }
        // Invalid placements get a translucent red-orange tint through the property block, leaving
        // the shared material untouched.
        properties.SetColor("_Color", valid ? Color.white : new Color(1f, 0.2f, 0.12f, 0.7f));
        ArenaSpellSimulation.Mask(camera.gameObject.scene)?.PreviewBounds(camera, new Bounds(position + Vector3.up * 0.4f, new Vector3(radius * 2f, 3f, radius * 2f)));
        // The mesh is drawn 0.12 above the ground point, for this camera only, on the side's
        // preview layer and without shadows.
        Graphics.DrawMesh(mesh, Matrix4x4.Translate(position + Vector3.up * 0.12f), material, ArenaSession.PreviewLayer(side), camera, 0, properties, ShadowCastingMode.Off, false);
    }

    private static Color Gold(float alpha) => new Color(1f, 0.57f, 0.055f, alpha);
    private static Color Light(float alpha) => new Color(1f, 0.91f, 0.45f, alpha);
    /// <summary>
    /// Point on the horizontal XZ plane at the given angle in radians and distance, lifted by
    /// height.
    /// </summary>
    private static Vector3 Polar(float angle, float length, float height = 0f) => new Vector3(Mathf.Cos(angle) * length, height, Mathf.Sin(angle) * length);
    /// <summary>
    /// Appends four coloured vertices and the triangles (a, b, c) and (a, c, d), so corners must be
    /// passed in order around the quad.
    /// </summary>
    private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color ca, Color cb, Color cc, Color cd)
    { int i = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d); colors.Add(ca); colors.Add(cb); colors.Add(cc); colors.Add(cd); indices.Add(i); indices.Add(i + 1); indices.Add(i + 2); indices.Add(i); indices.Add(i + 2); indices.Add(i + 3); }
    /// <summary>
    /// A ring between two radii built from quads across the sweep, coloured from inside to outside,
    /// so an outer alpha of 0 gives a soft edge. 96 segments give 384 vertices.
    /// </summary>
    private void Band(float inner, float outer, Color inside, Color outside, float start = 0f, float sweep = Mathf.PI * 2f, int segments = 96, float height = 0f)
    {
        for (int i = 0; i < segments; i++)
        {
            float a = start + sweep * i / segments, b = start + sweep * (i + 1) / segments;
            Quad(Polar(a, inner, height), Polar(b, inner, height), Polar(b, outer, height), Polar(a, outer, height), inside, inside, outside, outside);
        }
    }
    /// <summary>
    /// Regenerates everything from time and the cached radii: a soft fill to radius, a bright ring
    /// at reach, a pulsing disk with a crisp rim at core, six rotating arms, a central target with
    /// twelve rays and eighteen drifting sparks.
    /// </summary>
    private void Build(float time)
    {
        vertices.Clear(); colors.Clear(); indices.Clear();
        float pulse = 0.5f + 0.5f * Mathf.Sin(time * 2.2f);
        // The rim thickness is 1.2% of core, but never below 0.035.
        float edge = Mathf.Max(0.035f, core * 0.012f);
        Band(0f, radius * 0.58f, Gold(0.035f), Gold(0.022f)); Band(radius * 0.58f, radius, Gold(0.022f), Gold(0f));
        float ringWidth = Mathf.Max(0.05f, reach * 0.008f);
        Band(reach * 0.9f, reach - ringWidth, Gold(0f), Gold(0.12f)); Band(reach - ringWidth, reach, Gold(0.55f), Light(0.75f));
        Band(0f, core * 0.62f, Gold(0.17f + 0.025f * pulse), Gold(0.085f)); Band(core * 0.62f, core, Gold(0.085f), Gold(0f));
        Band(core - edge, core, Gold(0.45f), Light(0.68f)); Band(core, core + edge, Light(0.68f), Gold(0f));
        for (int arm = 0; arm < 6; arm++)
        {
            // The arms are 60 degrees apart and turn at 0.32 rad/s. Each sweeps 1.15 rad while
            // moving from 36% to 86% of core and thickening from 0.5 to 2 edge widths.
            float startAngle = time * 0.32f + arm * Mathf.PI / 3f;
            for (int segment = 0; segment < 24; segment++)
            {
                float t = segment / 24f, u = (segment + 1) / 24f;
                float a = startAngle + t * 1.15f, b = startAngle + u * 1.15f;
                float inner = core * (0.36f + 0.5f * t), outer = core * (0.36f + 0.5f * u);
                float thicknessA = edge * (0.5f + 1.5f * t), thicknessB = edge * (0.5f + 1.5f * u);
                // sin(t·π) alpha makes each arm fade in and out at both ends.
                Color head = Light(0.6f * Mathf.Sin(t * Mathf.PI)), tail = Gold(0.6f * Mathf.Sin(u * Mathf.PI));
                Quad(Polar(a, inner - thicknessA, 0.025f), Polar(b, outer - thicknessB, 0.025f), Polar(b, outer + thicknessB, 0.025f), Polar(a, inner + thicknessA, 0.025f), head, tail, tail, head);
            }
        }
        // Target size is 22% of core, capped at 1.15, breathing by 2.5% in step with the core
        // pulse.
        float target = Mathf.Min(core * 0.22f, 1.15f) * (1f + 0.025f * Mathf.Sin(time * 2.2f));
        Band(0f, target * 0.7f, Light(0.76f), Gold(0.6f), height: 0.055f); Band(target * 0.7f, target * 1.8f, Gold(0.32f), Gold(0f), height: 0.05f);
        Band(target * 0.74f, target * 0.82f, Light(0.8f), Gold(0.65f), height: 0.065f);
        for (int ray = 0; ray < 12; ray++)
        {
            // Rays turn opposite to the arms, at 0.22 rad/s.
            float angle = ray * Mathf.PI / 6f - time * 0.22f;
            Quad(Polar(angle - 0.045f, target * 0.95f, 0.06f), Polar(angle, target * 1.34f, 0.06f), Polar(angle + 0.045f, target * 0.95f, 0.06f), Polar(angle, target * 0.83f, 0.06f), Gold(0.25f), Light(0.8f), Gold(0.25f), Gold(0.5f));
        }
        for (int spark = 0; spark < 18; spark++)
        {
            // Each spark repeats every 5 seconds with its own phase offset, drifting from 40% to
            // 97% of core while rising up to 0.25 and fading at both ends of its path.
            float stage = Mathf.Repeat(time * 0.2f + spark * 0.618034f, 1f);
            float angle = spark * 2.399963f - time * (0.23f + spark * 0.007f);
            float distance = core * (0.4f + 0.57f * stage), height = 0.09f + 0.25f * Mathf.Sin(stage * Mathf.PI);
            float size = core * 0.012f * (0.75f + 0.5f * Mathf.Sin(stage * Mathf.PI));
            Vector3 center = Polar(angle, distance, height), along = Polar(angle, size, 0f), across = Polar(angle + Mathf.PI / 2f, size * 1.8f);
            Color color = Light(0.65f * Mathf.Sin(stage * Mathf.PI));
            Quad(center - along, center + across, center + along, center - across, color, color, color, color);
        }
        // Vertices and colours are set before triangles so that every index refers to an existing
        // vertex; fresh bounds keep culling correct.
        mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetTriangles(indices, 0); mesh.RecalculateBounds();
    }

    /// <summary>
    /// One member at the origin and a single material-less square, half-width CoreRadius times
    /// native size, flagged OwnsMesh.
    /// </summary>
    internal static ArenaPlacementModel Model(UnitBlueprint bp)
    {
        float size = ArenaSolarAssets.For(bp).CoreRadius * ArenaCardStats.NativeSize(bp);
        Mesh mesh = new Mesh { name = "Solar placement label bounds", hideFlags = HideFlags.HideAndDontSave };
        mesh.vertices = new[] { new Vector3(-size, 0f, -size), new Vector3(size, 0f, -size), new Vector3(size, 0f, size), new Vector3(-size, 0f, size) };
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 }; mesh.RecalculateBounds();
        return new ArenaPlacementModel {
            Members = { new ArenaPreviewFormation.Member { Blueprint = bp, Position = Vector3.zero, Facing = Quaternion.identity } },
            UnitPositions = { Vector3.zero },
            Parts = { new ArenaPlacementModel.Part { Mesh = mesh, OwnsMesh = true, Member = 0, Name = "Solar targeting centre", Matrix = Matrix4x4.identity, Materials = Array.Empty<Material>() } },
            Ready = true
        };
    }
    public void Dispose()
    {
        if (mesh) UnityEngine.Object.Destroy(mesh);
        if (material) UnityEngine.Object.Destroy(material);
    }
}

// Keeps only the collider nearest the blast centre for each Damagable hit.
internal sealed class ArenaSolarPulseRate : MonoBehaviour
{
    internal readonly ArenaSolarRateClock Clock = new ArenaSolarRateClock();

    /// <summary>
    /// Reused buffers: nearest holds the kept colliders, and pools maps each Damagable to its slot
    /// in nearest.
    /// </summary>
    private readonly List<Collider> nearest = new List<Collider>();
    private readonly Dictionary<Damagable, int> pools = new Dictionary<Damagable, int>();

    /// <summary>
    /// A collider passes through unchanged when its rigidbody has no Damagable parent, including
    /// null entries. A later hit on the same Damagable replaces the kept one only if it is strictly
    /// closer, and the order follows first appearance.
    /// </summary>
    internal Collider[] Filter(Collider[] hits, Vector3 center)
    {
        nearest.Clear();
        pools.Clear();
        foreach (Collider collider in hits)
        {
            Rigidbody body = collider ? collider.attachedRigidbody : null;
            Damagable damagable = body ? body.GetComponentInParent<Damagable>() : null;
            if (!damagable)
            {
                nearest.Add(collider);
                continue;
            }
            int index;
            if (!pools.TryGetValue(damagable, out index))
            {
                pools.Add(damagable, nearest.Count);
                nearest.Add(collider);
            }
            else if ((collider.ClosestPoint(center) - center).sqrMagnitude <
                     (nearest[index].ClosestPoint(center) - center).sqrMagnitude)
                nearest[index] = collider;
        }
        // When nothing merged, the original array comes back without allocating. E.g. [arm, torso,
        // wall], with torso the closer of two colliders on one Damagable, becomes [torso, wall].
        return nearest.Count == hits.Length ? hits : nearest.ToArray();
    }

    /// <summary>
    /// For each repeating CountEvent, every persistent Explode listener on an Explosion that can
    /// hit enemies gets an ArenaSolarPulseRate. These are added to one emitter on the counter,
    /// which starts counting when the counter is automatic or not set to wait; a counter with no
    /// such listener gets no emitter.
    /// </summary>
    internal static void Configure(GameObject effect)
    {
        foreach (CountEvent counter in effect.GetComponentsInChildren<CountEvent>(true))
        {
            if (!counter.repeat || counter.countEvent == null) continue;
            ArenaSolarPulseEmitter emitter = null;
            for (int i = 0; i < counter.countEvent.GetPersistentEventCount(); i++)
            {
                Explosion explosion = counter.countEvent.GetPersistentTarget(i) as Explosion;
                if (!explosion || counter.countEvent.GetPersistentMethodName(i) != "Explode" || explosion.onlyTeamMates) continue;
                ArenaSolarPulseRate pulse = explosion.GetComponent<ArenaSolarPulseRate>() ?? explosion.gameObject.AddComponent<ArenaSolarPulseRate>();
                // One emitter is reused across a counter's listeners, so all its pulses land in
                // one list.
                emitter = emitter ?? counter.GetComponent<ArenaSolarPulseEmitter>() ?? counter.gameObject.AddComponent<ArenaSolarPulseEmitter>();
                emitter.Counter = counter;
                emitter.Pulses.Add(pulse);
            }
            if (emitter && (counter.auto || !counter.startwaiting)) emitter.StartCounting();
        }
    }
}
