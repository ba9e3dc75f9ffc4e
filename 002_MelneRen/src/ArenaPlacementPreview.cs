/*
 * Builds and draws a translucent preview of the selected unit, or of its whole formation, for one
 * side. Preloading has two steps: BeginPreload asks ArenaPreviewCache for a request and notes the
 * start time, then repeated FinishPreload calls resolve the model, wait for it to be ready and
 * build an Appearance that maps each source material to a hologram copy, warmed by one offscreen
 * render. Show takes the prepared data for a blueprint, plans formation floors and passes member
 * bounds to the session. BeforeCamera, hooked to Camera.onPreCull, then draws the meshes for the
 * side's viewing camera. Failures and retries drop a blueprint from every bookkeeping collection
 * and dispose only data not shared with the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

// Translucent ghost of the selected unit under the cursor, drawn for the
// marked camera just before it culls.
internal sealed class ArenaPlacementPreview : IDisposable
{
    /// <summary>
    /// Side index, 0 or 1. It selects cameras[side], the layer bit 30 + side and the sign of the
    /// 90° yaw used by every placement matrix.
    /// </summary>
    private readonly int side;
    private readonly Camera[] cameras;
    /// <summary>
    /// Culling masks of both cameras as they were at construction. Dispose uses them to restore
    /// only the preview layer bit.
    /// </summary>
    private readonly int[] masks;
    private readonly Shader shader;
    private readonly ArenaPlacementName name;
    /// <summary>
    /// The warm-up camera and texture are created on first use in WarmGraphics. warming and
    /// warmAppearance are non-null only while warmCamera.Render runs, which is how BeforeCamera
    /// recognises the warm-up pass.
    /// </summary>
    private Camera warmCamera;
    private RenderTexture warmTexture;
    private ArenaPlacementModel warming;
    private Appearance warmAppearance;
    /// <summary>
    /// These three are borrowed from the selected blueprint's Appearance in Show. They are null
    /// whenever nothing is selected.
    /// </summary>
    private Dictionary<Material, Material> materials;
    private Dictionary<Material, Color> colors;
    private HashSet<Material> buildingMaterials;
    private ArenaPlacementModel model;
    private UnitBlueprint selected;
    private Vector3 position;
    private ArenaFormationPlacement plan;
    private bool visible;
    private bool disposed;
    private bool validPlacement;
    private ArenaBoulderPreview boulderPreview;
    private ArenaLightningPreview lightningPreview;
    private ArenaRadioactivePreview radioactivePreview;
    private ArenaSolarPreview solarPreview;
    private ArenaSpellPreviewOutline spellOutline;
    /// <summary>
    /// Last tint state written to the hologram materials: -1 none, 0 disallowed, 1 allowed.
    /// ClearModel resets it to -1, so the next Show always recolours.
    /// </summary>
    private int appliedColors = -1;
    /// <summary>
    /// cached holds models and prepared holds finished appearances. A blueprint in failed is
    /// skipped by BeginPreload until Dispose clears the set. began holds start times for timeouts
    /// and requests holds in-flight cache requests. shared marks blueprints whose model and
    /// appearance belong to the cache, so this class must not dispose them. retries counts restarts
    /// per blueprint.
    /// </summary>
    private readonly Dictionary<UnitBlueprint, ArenaPlacementModel> cached = new Dictionary<UnitBlueprint, ArenaPlacementModel>();
    private readonly Dictionary<UnitBlueprint, Appearance> prepared = new Dictionary<UnitBlueprint, Appearance>();
    private readonly HashSet<UnitBlueprint> failed = new HashSet<UnitBlueprint>();
    private readonly Dictionary<UnitBlueprint, float> began = new Dictionary<UnitBlueprint, float>();
    private readonly Dictionary<UnitBlueprint, ArenaPreviewCache.Request> requests = new Dictionary<UnitBlueprint, ArenaPreviewCache.Request>();
    private readonly HashSet<UnitBlueprint> shared = new HashSet<UnitBlueprint>();
    private readonly Dictionary<UnitBlueprint, int> retries = new Dictionary<UnitBlueprint, int>();
    /// <summary>
    /// Reused on every Show call to avoid allocating: one bound and one found-flag per formation
    /// member.
    /// </summary>
    private readonly List<Bounds> memberBounds = new List<Bounds>();
    private readonly List<bool> memberFound = new List<bool>();
    internal int PreparedCount { get { return prepared.Count; } }
    internal int FailedCount { get { return failed.Count; } }
    /// <summary>
    /// Requests whose model is native, present, not yet ready and without an error.
    /// </summary>
    internal int PendingNative { get { return requests.Values.Count(r => r.Native && r.Model != null && !r.Model.Ready && r.Model.Error == null); } }
    /// <summary>
    /// Pushes every pending start time forward so paused time does not count toward the timeouts.
    /// For example, a start of 10 s suspended for 5 s becomes 15 s, and the 30 s native limit then
    /// expires at 45 s instead of 40 s.
    /// </summary>
    internal void SuspendPreload(float seconds)
    {
        foreach (UnitBlueprint key in began.Keys.ToArray()) began[key] += seconds;
    }
    internal void BeginPreload(UnitBlueprint blueprint)
    {
        // Null blueprints and blueprints without a unit base are ignored. A second call for a
        // blueprint that is pending, cached or failed does nothing.
        if (disposed || !blueprint || !blueprint.UnitBase || requests.ContainsKey(blueprint) || cached.ContainsKey(blueprint) || failed.Contains(blueprint)) return;
        try
        {
            ArenaPreviewCache.Request request = ArenaPreviewCache.Begin(blueprint, side, cameras[side]);
            requests.Add(blueprint, request);
            // The cache may hand back a model at once; otherwise FinishPreload resolves it later.
            if (request.Model != null) cached.Add(blueprint, request.Model);
            if (request.Shared) shared.Add(blueprint);
            began.Add(blueprint, Time.realtimeSinceStartup);
        }
        catch (Exception exception) { Fail(blueprint, exception); }
    }
    /// <summary>
    /// Returns true when there is nothing left to wait for: the appearance is built or the
    /// blueprint has failed. Returns false when the caller must poll again. The stages are: resolve
    /// the model (8 s limit), wait for it to be ready (30 s limit), then reuse or build an
    /// Appearance.
    /// </summary>
    internal bool FinishPreload(UnitBlueprint blueprint)
    {
        if (disposed || failed.Contains(blueprint) || prepared.ContainsKey(blueprint)) return true;
        ArenaPreviewCache.Request request;
        if (!requests.TryGetValue(blueprint, out request)) return false;
        if (request.Model == null)
        {
            try
            {
                if (!ArenaPreviewCache.Resolve(request, blueprint, side, cameras[side]))
                {
                    if (Time.realtimeSinceStartup - began[blueprint] > 8f) { Fail(blueprint, new System.TimeoutException("Preview source did not resolve.")); return true; }
                    return false;
                }
                cached[blueprint] = request.Model;
                // The start time is reset, so the 30 s readiness limit counts from resolution and
                // not from the original request.
                began[blueprint] = Time.realtimeSinceStartup;
            }
            catch (Exception exception) { if (RetryPreload(blueprint)) return false; Fail(blueprint, exception); return true; }
        }
        ArenaPlacementModel capture = request.Model;
        // A model error restarts the preload up to two times through RetryPreload before the
        // blueprint is marked as failed.
        if (capture.Error != null) { if (RetryPreload(blueprint)) return false; Fail(blueprint, capture.Error); return true; }
        if (!capture.Ready)
        {
            if (Time.realtimeSinceStartup - began[blueprint] > 30f) { Fail(blueprint, new System.TimeoutException("Native preview initialization timed out.")); return true; }
            return false;
        }
        // The cache already built an appearance, so it is reused and marked shared so that Fail
        // and Dispose leave it alone.
        if (request.Appearance != null)
        {
            prepared.Add(blueprint, request.Appearance);
            shared.Add(blueprint);
            began.Remove(blueprint);
            requests.Remove(blueprint);
            return true;
        }
        Appearance appearance = new Appearance();
        bool spell = ArenaSpellUnits.Is(blueprint);
        // For spell, lightning, bomb and boulder units, material deduplication is skipped, so each
        // source material gets its own copy.
        bool lightningUnit = spell || ArenaLightningUnits.Is(blueprint) || ArenaBombUnits.Is(blueprint) || ArenaBoulderUnits.Is(blueprint);
        // Deduplicates copies within this blueprint: sources with equal HologramKey share one
        // copy. For example, two untextured, non-effect, non-building white materials both map to
        // a single translucent copy.
        var frameMaterials = new Dictionary<HologramKey, Material>();
        try
        {
            appearance.Scales = new float[capture.Members.Count];
            // Snapshot of each member's preview scale at capture time. RefreshScales later
            // compares current values against it.
            for (int member = 0; member < appearance.Scales.Length; member++) appearance.Scales[member] = ArenaCardStats.PreviewScale(capture.Members[member].Blueprint);
            foreach (ArenaPlacementModel.Part part in capture.Parts)
            {
                foreach (Material source in part.Materials)
                {
                    // A material used by several parts, or already mapped, is processed only once.
                    if (!source || appearance.Materials.ContainsKey(source)) continue;
                    bool building = !spell && !part.Effect && part.Member >= 0 && part.Member < capture.Members.Count && ArenaBuildingUnits.Is(capture.Members[part.Member].Blueprint);
                    // The base colour comes from _Color, otherwise from _TintColor doubled,
                    // otherwise white.
                    Color sourceColor = source.HasProperty("_Color") ? source.color : source.HasProperty("_TintColor") ? source.GetColor("_TintColor") * 2f : Color.white;
                    bool hasTexture = source.HasProperty("_MainTex");
                    HologramKey key = new HologramKey
                    {
                        Effect = part.Effect,
                        Building = building,
                        HasTexture = hasTexture,
                        Color = sourceColor,
                        Texture = hasTexture ? source.mainTexture : null,
                        Scale = hasTexture ? source.mainTextureScale : default(Vector2),
                        Offset = hasTexture ? source.mainTextureOffset : default(Vector2)
                    };
                    Material copy;
                    // Reusing a shared copy still records this source's building flag and colour,
                    // so recolouring in Show finds it.
                    if (!lightningUnit && frameMaterials.TryGetValue(key, out copy))
                    {
                        appearance.Materials.Add(source, copy);
                        if (building) appearance.BuildingMaterials.Add(source);
                        appearance.Colors.Add(source, sourceColor);
                        continue;
                    }
                    Shader effectShader = part.Effect ? Shader.Find("Sprites/Default") : null;
                    // Each special unit type gets its own material factory. Spells use queue value
                    // 5000. All other units get a new material on Sprites/Default for effect
                    // parts, or on the class shader otherwise, at render queue 2499.
                    copy = ArenaLightningUnits.Is(blueprint) ? ArenaLightningAssets.Ghost(source) : ArenaBombUnits.Is(blueprint) ? ArenaBombAssets.SurfaceMaterial(source, true, false) : ArenaBoulderUnits.Is(blueprint) ? ArenaBoulderRendering.Create(source, true) : spell ? ArenaSpellRendering.Create(source, 5000) : new Material(effectShader ? effectShader : shader) { name = "Arena translucent unit preview", hideFlags = HideFlags.HideAndDontSave, renderQueue = 2499, enableInstancing = true };
                    appearance.Materials.Add(source, copy);
                    if (building) appearance.BuildingMaterials.Add(source);
                    // Non-spell copies are set to the Standard shader's alpha-blend mode. Only
                    // building materials keep depth writes on.
                    if (!spell)
                    {
                        copy.SetFloat("_Mode", 2f);
                        copy.SetFloat("_Glossiness", 0f);
                        copy.SetFloat("_Metallic", 0f);
                        copy.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                        copy.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                        copy.SetInt("_ZWrite", building ? 1 : 0);
                        copy.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
                        copy.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
                        copy.SetOverrideTag("RenderType", "Transparent");
                        copy.EnableKeyword("_ALPHABLEND_ON");
                    }
                    if (source.HasProperty("_MainTex"))
                    {
                        copy.mainTexture = source.mainTexture;
                        copy.mainTextureScale = source.mainTextureScale;
                        copy.mainTextureOffset = source.mainTextureOffset;
                    }
                    appearance.Colors.Add(source, sourceColor);
                    if (!lightningUnit) frameMaterials.Add(key, copy);
                    // The initial tint assumes an allowed placement. Show recolours when the
                    // allowed flag differs from appliedColors.
                    copy.color = building ? ArenaHologramStyle.BuildingColor(appearance.Colors[source], true) : ArenaHologramStyle.Color(appearance.Colors[source], side, true);
                }
            }
            // The offscreen render happens before the appearance is registered. If it throws, the
            // catch below disposes the appearance and fails the blueprint.
            WarmGraphics(capture, appearance);
            prepared.Add(blueprint, appearance);
            // When Commit returns true, the cache holds the appearance, so it is marked shared and
            // is not disposed here.
            if (ArenaPreviewCache.Commit(request, appearance)) shared.Add(blueprint);
            began.Remove(blueprint);
            requests.Remove(blueprint);
            return true;
        }
        catch (Exception exception) { appearance.Dispose(); Fail(blueprint, exception); return true; }
    }
    /// <summary>
    /// Allows two restarts per blueprint: attempts 0→1 and 1→2 return true. Once the count reaches
    /// 2 it returns false and the caller fails the blueprint. A restart disposes an unshared model,
    /// clears every entry and calls BeginPreload again, which proceeds because the blueprint is not
    /// in failed.
    /// </summary>
    private bool RetryPreload(UnitBlueprint blueprint)
    {
        int attempts;
        retries.TryGetValue(blueprint, out attempts);
        if (attempts >= 2) return false;
        retries[blueprint] = attempts + 1;
        ArenaPlacementModel capture;
        if (cached.TryGetValue(blueprint, out capture) && !shared.Contains(blueprint)) capture.Dispose();
        cached.Remove(blueprint);
        requests.Remove(blueprint);
        began.Remove(blueprint);
        shared.Remove(blueprint);
        BeginPreload(blueprint);
        return true;
    }
    // Per-member scale relative to the captured one, refreshed once per frame.
    private int scalesFrame = -1;
    private float[] capturedScales;
    private float[] scales;
    /// <summary>
    /// Unit-type flags of the selection, computed once in Show so the per-camera draw does not
    /// query them again.
    /// </summary>
    private bool selSpell, selSolar, selBoulder, selNecromancy, selRadioactive;
    private bool selLightning;
    private bool selBomb;
    public ArenaPlacementPreview(PlacementCursor source, Transform parent, int side, Camera[] cameras)
    {
        // The placement cursor is only checked for presence here.
        if (!(bool)source) throw new InvalidOperationException("Native TABS placement cursor is missing.");
        this.side = side;
        this.cameras = cameras;
        name = new ArenaPlacementName(parent);
        // Falls back through three shaders. The constructor throws if none is found.
        shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Transparent/Diffuse") ?? Shader.Find("Sprites/Default");
        if (!shader) throw new InvalidOperationException("Unit preview transparency shader is unavailable.");
        masks = new[] { cameras[0].cullingMask, cameras[1].cullingMask };
        // The + operator binds tighter than <<, so this is bit 30 + side; side 1 uses bit 31. The
        // bit is added to this side's camera and removed from the other, which keeps layer-30+side
        // draws out of the opponent's view.
        cameras[side].cullingMask |= 1 << 30 + side;
        cameras[1 - side].cullingMask &= ~(1 << 30 + side);
        Camera.onPreCull += BeforeCamera;
    }
    public void Show(UnitBlueprint blueprint, Vector3 point, bool allowed)
    {
        // Any call that cannot show a preview hides the current one, so a stale ghost never stays
        // on screen.
        if (disposed || !blueprint || !blueprint.UnitBase) { Hide(); return; }
        // Selection state is rebuilt only when the blueprint changes, or when the previous attempt
        // found no model.
        if ((UnityEngine.Object)selected != (UnityEngine.Object)blueprint || model == null)
        {
            ClearModel();
            selected = blueprint;
            selSpell = ArenaSpellUnits.Is(blueprint);
            selSolar = ArenaSolarUnits.Is(blueprint);
            selBoulder = ArenaBoulderUnits.Is(blueprint);
            selNecromancy = ArenaNecromancyUnits.Is(blueprint);
            selRadioactive = ArenaRadioactiveUnits.Is(blueprint);
            selLightning = ArenaLightningUnits.Is(blueprint);
            selBomb = ArenaBombUnits.Is(blueprint);
            Appearance appearance;
            // Both the prepared appearance and the cached model must exist. Until FinishPreload
            // completes, the preview stays hidden.
            if (!prepared.TryGetValue(blueprint, out appearance) || !cached.TryGetValue(blueprint, out model)) { Hide(); return; }
            materials = appearance.Materials;
            colors = appearance.Colors;
            buildingMaterials = appearance.BuildingMaterials;
            capturedScales = appearance.Scales;
            scales = new float[model.Members.Count];
            // A value of -1 forces the next RefreshScales to recompute instead of reusing this
            // frame's values.
            scalesFrame = -1;
        }
        if (model?.Error != null) { Fail(blueprint, model.Error); return; }
        if (model == null || !model.Ready) { Hide(); return; }
        position = point;
        validPlacement = allowed;
        var session = ArenaSession.Current;
        // Without a session or a formation plan there is nowhere to place members, so the preview
        // hides.
        plan = session ? ArenaFormationPlacement.Plan(session, side, model.Members, point) : null;
        if (plan == null) { Hide(); return; }
        visible = true;
        RefreshScales();
        int colorState = allowed ? 1 : 0;
        // Materials are recoloured only when the allowed state flips, not on every cursor move.
        if (appliedColors != colorState)
        {
            appliedColors = colorState;
            foreach (KeyValuePair<Material, Material> entry in materials)
                entry.Value.color = buildingMaterials.Contains(entry.Key) ? ArenaHologramStyle.BuildingColor(colors[entry.Key], allowed) : ArenaHologramStyle.Color(colors[entry.Key], side, allowed);
        }
        memberBounds.Clear();
        memberFound.Clear();
        // Per-member bounds are collected only for formations with more than one member. A single
        // unit passes an empty list to the session.
        if (model.Members.Count > 1)
        {
            for (int member = 0; member < model.Members.Count; member++)
            {
                memberBounds.Add(default(Bounds));
                memberFound.Add(false);
            }
            Quaternion rotate = Quaternion.Euler(0f, side == 0 ? 90f : -90f, 0f);
            // The anchor sits at the cursor point, rotated toward the side's facing and lowered by
            // the model's ground offset, so the captured ground lands on the point.
            Matrix4x4 anchor = Matrix4x4.TRS(position, rotate, Vector3.one) * Matrix4x4.Translate(Vector3.down * model.Ground);
            foreach (ArenaPlacementModel.Part part in model.Parts)
            {
                if (part.Effect || !part.Mesh) continue;
                // The formation offset moves each member from its rotated captured offset to its
                // planned floor. For example, floor (5,0,2), point (4,0,0) and rotated offset
                // (1,0,1) give (0,0,1).
                Vector3 formation = plan.Floors[part.Member] - (position + rotate * model.Members[part.Member].Position);
                Bounds candidate = ArenaPlacementNameLayout.TransformBounds(part.Mesh.bounds, Scale(part, Matrix4x4.Translate(formation) * anchor * part.Matrix));
                if (!memberFound[part.Member])
                {
                    memberBounds[part.Member] = candidate;
                    memberFound[part.Member] = true;
                }
                else
                {
                    Bounds combined = memberBounds[part.Member];
                    combined.Encapsulate(candidate);
                    memberBounds[part.Member] = combined;
                }
            }
        }
        // session is non-null here, because a null session would already have produced a null plan
        // and returned.
        session.RevealPlacementPreview(side, memberBounds);
    }
    private void BeforeCamera(Camera camera)
    {
        // Warm-up pass: draws the capture at its captured matrices on layer 30 + side for the warm
        // camera only, then returns so the normal preview logic is skipped.
        if (camera == warmCamera && warming != null)
        {
            foreach (ArenaPlacementModel.Part part in warming.Parts)
                for (int sub = 0; part.Mesh && sub < part.Mesh.subMeshCount; sub++)
                {
                    if (part.Materials.Length == 0) continue;
                    // Submeshes beyond the material count reuse the last material.
                    Material source = part.Materials[Mathf.Min(sub, part.Materials.Length - 1)];
                    Material hologram;
                    if (source && warmAppearance.Materials.TryGetValue(source, out hologram)) Graphics.DrawMesh(part.Mesh, part.Matrix, hologram, 30 + side, camera, sub, null, UnityEngine.Rendering.ShadowCastingMode.Off, false);
                }
            return;
        }
        var session = ArenaSession.Current;
        Camera marked = cameras[ArenaSession.View(side)];
        // The draw happens only for the camera currently viewing this side, and only while the
        // session is ready and owns the pointer.
        if (disposed || !visible || model == null || plan == null || camera != marked || !session || !session.Ready || !session.OwnsPointer) return;
        RefreshScales();
        // Non-solar spells get a ring. Boulders use their hit radius and show travel distance.
        if (selSpell && !selSolar)
        {
            if (spellOutline == null) spellOutline = new ArenaSpellPreviewOutline();
            bool boulder = selBoulder;
            float hit = ArenaCardStats.Radius(selected);
            spellOutline.Draw(camera, side, position, boulder ? ArenaBoulderRules.HitRadius(hit) : hit, boulder ? ArenaBoulderPreview.TravelDistance(session, side, selected, position) : 0f);
        }
        // Units with a preview range, such as buildings, also get a ring at that range.
        float range = ArenaBuildingPreviewRange.For(selected);
        if (range > 0f)
        {
            if (spellOutline == null) spellOutline = new ArenaSpellPreviewOutline();
            spellOutline.Draw(camera, side, position, range, 0f);
        }
        // Radioactive, solar and lightning units are drawn entirely by their dedicated previews,
        // and the method returns before any unit meshes are drawn.
        if (selRadioactive)
        {
            if (radioactivePreview == null) radioactivePreview = new ArenaRadioactivePreview();
            radioactivePreview.Draw(camera, side, selected, position);
            return;
        }
        if (selSolar)
        {
            if (solarPreview == null) solarPreview = new ArenaSolarPreview();
            solarPreview.Draw(camera, side, selected, position, validPlacement);
            return;
        }
        if (selLightning)
        {
            if (lightningPreview == null) lightningPreview = new ArenaLightningPreview();
            lightningPreview.Draw(camera, side, selected, position);
            return;
        }
        if (selBomb)
        {
            float radius = ArenaCardStats.Radius(selected);
            // The bomb mask box is 0.05 tall and as wide as the diameter, centred just above the
            // ground. For example, radius 3 gives a 6 × 0.05 × 6 box centred 0.025 up.
            session.SpellUnitMask?.PreviewBounds(camera, new Bounds(position + Vector3.up * 0.025f, new Vector3(radius * 2f, 0.05f, radius * 2f)));
        }
        else if (selSpell)
        {
            session.SpellUnitMask?.Preview(camera, position, ArenaSpellPlacement.Size(selected), selBoulder);
        }
        Quaternion rotate = Quaternion.Euler(0f, side == 0 ? 90f : -90f, 0f);
        Matrix4x4 anchor = Matrix4x4.TRS(position, rotate, Vector3.one) * Matrix4x4.Translate(Vector3.down * model.Ground);
        bool boulderPreview = selBoulder;
        Matrix4x4 boulderPose = Matrix4x4.identity;
        if (boulderPreview)
        {
            if (this.boulderPreview == null) this.boulderPreview = new ArenaBoulderPreview();
            // The boulder preview returns the pose the mesh should use. Below, it replaces the
            // anchor, part matrix and scaling for every part.
            boulderPose = this.boulderPreview.Draw(camera, side, selected, position, anchor);
        }
        if (selBomb) ArenaBombPreview.Draw(camera, side, selected, position);
        foreach (ArenaPlacementModel.Part part in model.Parts)
        {
            for (int sub = 0; part.Mesh && sub < part.Mesh.subMeshCount; sub++)
            {
                if (part.Materials.Length == 0) continue;
                Material source = part.Materials[Mathf.Min(sub, part.Materials.Length - 1)];
                Material hologram;
                if (!source || !materials.TryGetValue(source, out hologram)) continue;
                Vector3 formation = plan.Floors[part.Member] - (position + rotate * model.Members[part.Member].Position);
                Matrix4x4 matrix = Scale(part, Matrix4x4.Translate(formation) * anchor * part.Matrix);
                if (boulderPreview) matrix = Matrix4x4.Translate(formation) * boulderPose;
                // Non-spell meshes are first passed to the spell mask's ProtectPreview, so the
                // mask can account for them before the hologram draw.
                if (!selSpell) session.SpellUnitMask?.ProtectPreview(camera, part.Mesh, matrix, hologram, sub);
                Graphics.DrawMesh(part.Mesh, matrix, hologram, ArenaSession.PreviewLayer(side), camera, sub, null, UnityEngine.Rendering.ShadowCastingMode.Off, false);
            }
        }
    }
    internal void UpdateName(bool show)
    {
        Bounds bounds;
        // The name label is hidden when not requested or when no mesh bounds exist.
        if (!show || !TryNameBounds(out bounds)) { name.Hide(); return; }
        name.Show(cameras[ArenaSession.View(side)], selected.Name, bounds, 1f);
    }
    /// <summary>
    /// Returns the union of the bounds of all non-effect meshes across every member, placed exactly
    /// as BeforeCamera places them. It returns false when nothing is shown or no mesh exists.
    /// </summary>
    internal bool TryNameBounds(out Bounds bounds)
    {
        bounds = default(Bounds);
        if (disposed || !visible || !selected || model == null || plan == null) return false;
        RefreshScales();
        Quaternion rotate = Quaternion.Euler(0f, side == 0 ? 90f : -90f, 0f);
        Matrix4x4 anchor = Matrix4x4.TRS(position, rotate, Vector3.one) * Matrix4x4.Translate(Vector3.down * model.Ground);
        bool found = false;
        foreach (ArenaPlacementModel.Part part in model.Parts)
        {
            if (part.Effect || !part.Mesh) continue;
            Vector3 formation = plan.Floors[part.Member] - (position + rotate * model.Members[part.Member].Position);
            Bounds candidate = ArenaPlacementNameLayout.TransformBounds(part.Mesh.bounds, Scale(part, Matrix4x4.Translate(formation) * anchor * part.Matrix));
            if (!found) { bounds = candidate; found = true; }
            else bounds.Encapsulate(candidate);
        }
        return found;
    }
    private void RefreshScales()
    {
        // Runs at most once per frame. Show, BeforeCamera and TryNameBounds may all call it within
        // one frame.
        if (scalesFrame == Time.frameCount) return;
        scalesFrame = Time.frameCount;
        for (int member = 0; member < scales.Length; member++) scales[member] = ArenaPreviewDimensions.Ratio(ArenaCardStats.PreviewScale(model.Members[member].Blueprint), capturedScales[member]);
    }
    /// <summary>
    /// Scales the part about its member's planned floor point instead of the origin. For example,
    /// scale 2 with floor (3,0,0) moves a point at (4,0,0) to (5,0,0). A scale of exactly 1 skips
    /// the extra matrices.
    /// </summary>
    private Matrix4x4 Scale(ArenaPlacementModel.Part part, Matrix4x4 matrix)
    {
        float scale = scales[part.Member];
        if (scale == 1f) return matrix;
        Vector3 center = plan.Floors[part.Member];
        return Matrix4x4.Translate(center) * Matrix4x4.Scale(Vector3.one * scale) * Matrix4x4.Translate(-center) * matrix;
    }
    public void Hide()
    {
        visible = false;
        name.Hide();
        // Also clears the member bounds the session was given for this side.
        ArenaSession.Current?.ClearPlacementPreview(side);
    }
    /// <summary>
    /// Clears the selection if it is this blueprint, disposes unshared data, and removes the
    /// blueprint from all pending collections. failed.Add returns false on a repeat, so the warning
    /// is logged once per blueprint.
    /// </summary>
    private void Fail(UnitBlueprint blueprint, Exception error)
    {
        if ((UnityEngine.Object)selected == (UnityEngine.Object)blueprint) ClearModel();
        Appearance appearance;
        if (prepared.TryGetValue(blueprint, out appearance))
        {
            if (!shared.Contains(blueprint)) appearance.Dispose();
            prepared.Remove(blueprint);
        }
        ArenaPlacementModel capture;
        if (cached.TryGetValue(blueprint, out capture))
        {
            if (!shared.Contains(blueprint)) capture.Dispose();
            cached.Remove(blueprint);
        }
        began.Remove(blueprint);
        requests.Remove(blueprint);
        shared.Remove(blueprint);
        if (failed.Add(blueprint)) UnityEngine.Debug.LogWarning("MelneRen: unit placement preview could not be built for " + blueprint.name + ": " + error.Message);
    }
    private void WarmGraphics(ArenaPlacementModel capture, Appearance appearance)
    {
        if (!warmCamera)
        {
            GameObject holder = new GameObject("Arena preview graphics warmup") { hideFlags = HideFlags.HideAndDontSave };
            warmCamera = holder.AddComponent<Camera>();
            warmCamera.enabled = false;
            warmCamera.orthographic = true;
            warmCamera.cullingMask = 1 << 30 + side;
            warmCamera.clearFlags = CameraClearFlags.SolidColor;
            warmCamera.backgroundColor = Color.clear;
            // The warm camera's rotation removes the side yaw from the side camera's rotation, so
            // it sees the capture from roughly the player's view direction.
            warmCamera.transform.rotation = Quaternion.Inverse(Quaternion.Euler(0f, side == 0 ? 90f : -90f, 0f)) * cameras[side].transform.rotation;
            warmTexture = new RenderTexture(64, 64, 16) { hideFlags = HideFlags.HideAndDontSave };
            warmTexture.Create();
            warmCamera.targetTexture = warmTexture;
        }
        Bounds bounds = new Bounds();
        bool first = true;
        foreach (ArenaPlacementModel.Part part in capture.Parts)
        {
            if (!part.Mesh) continue;
            Bounds local = part.Mesh.bounds;
            Vector3 center = part.Matrix.MultiplyPoint3x4(local.center);
            Vector3 extents = part.Matrix.MultiplyVector(Vector3.right * local.extents.x);
            Vector3 up = part.Matrix.MultiplyVector(Vector3.up * local.extents.y);
            Vector3 forward = part.Matrix.MultiplyVector(Vector3.forward * local.extents.z);
            // Turns the oriented local box into an axis-aligned one: each world extent is the sum
            // of the absolute components of the three transformed half-axes.
            Vector3 world = new Vector3(Mathf.Abs(extents.x) + Mathf.Abs(up.x) + Mathf.Abs(forward.x), Mathf.Abs(extents.y) + Mathf.Abs(up.y) + Mathf.Abs(forward.y), Mathf.Abs(extents.z) + Mathf.Abs(up.z) + Mathf.Abs(forward.z));
            Bounds candidate = new Bounds(center, world * 2f);
            if (first) { bounds = candidate; first = false; }
            else bounds.Encapsulate(candidate);
        }
        // The radius is at least 1, so tiny or empty captures still get a usable view. The camera
        // backs off 2r + 10 along its forward axis, and the far plane at 4r + 20 covers the far
        // side of the bounds.
        float radius = Mathf.Max(1f, bounds.extents.magnitude);
        warmCamera.orthographicSize = radius;
        warmCamera.aspect = 1f;
        warmCamera.nearClipPlane = 0.1f;
        warmCamera.farClipPlane = radius * 4f + 20f;
        warmCamera.transform.position = bounds.center - warmCamera.transform.forward * (radius * 2f + 10f);
        warming = capture;
        warmAppearance = appearance;
        // finally clears the warm-up fields even if rendering throws, so later BeforeCamera calls
        // do not draw the warm-up pass again.
        try { warmCamera.Render(); } finally { warming = null; warmAppearance = null; }
    }
    private void ClearModel()
    {
        Hide();
        // Returns every selection field to its empty state. appliedColors is set to -1 so the next
        // selection is recoloured.
        model = null; plan = null; materials = null; colors = null; buildingMaterials = null; selected = null; appliedColors = -1;
        selSpell = selSolar = selBoulder = selNecromancy = selRadioactive = selLightning = selBomb = false;
    }
    public void Dispose()
    {
        // A second call does nothing. The preCull hook is removed first so no draw runs against
        // released data.
        if (disposed) return;
        disposed = true;
        Camera.onPreCull -= BeforeCamera;
        ClearModel();
        name.Dispose();
        if (boulderPreview != null) { boulderPreview.Dispose(); boulderPreview = null; }
        if (lightningPreview != null) { lightningPreview.Dispose(); lightningPreview = null; }
        if (radioactivePreview != null) { radioactivePreview.Dispose(); radioactivePreview = null; }
        if (solarPreview != null) { solarPreview.Dispose(); solarPreview = null; }
        if (spellOutline != null) { spellOutline.Dispose(); spellOutline = null; }
        foreach (KeyValuePair<UnitBlueprint, Appearance> entry in prepared) if (!shared.Contains(entry.Key)) entry.Value.Dispose();
        prepared.Clear();
        foreach (KeyValuePair<UnitBlueprint, ArenaPlacementModel> entry in cached) if (!shared.Contains(entry.Key)) entry.Value.Dispose();
        cached.Clear();
        began.Clear();
        failed.Clear();
        requests.Clear();
        shared.Clear();
        retries.Clear();
        if (warmCamera) UnityEngine.Object.Destroy(warmCamera.gameObject);
        warmCamera = null;
        if (warmTexture)
        {
            warmTexture.Release();
            UnityEngine.Object.Destroy(warmTexture);
        }
        warmTexture = null;
        int mask = 1 << 30 + side;
        for (int index = 0; index < 2; index++)
        {
            // Clears the preview bit, then copies back that bit's value from the saved mask. All
            // other bits keep any changes made since construction.
            if (cameras[index]) cameras[index].cullingMask = cameras[index].cullingMask & ~mask | masks[index] & mask;
        }
    }
    /// <summary>
    /// Hologram materials for one blueprint, keyed by source material, with each source's base
    /// colour and the set of sources belonging to buildings.
    /// </summary>
    internal sealed class Appearance : IDisposable
    {
        internal readonly Dictionary<Material, Material> Materials = new Dictionary<Material, Material>();
        internal readonly Dictionary<Material, Color> Colors = new Dictionary<Material, Color>();
        internal readonly HashSet<Material> BuildingMaterials = new HashSet<Material>();
        internal float[] Scales;
        public void Dispose()
        {
            // Several sources can share one copy through deduplication, so distinct copies are
            // gathered first and each is destroyed once.
            foreach (Material material in new HashSet<Material>(Materials.Values)) if (material) UnityEngine.Object.Destroy(material);
            Materials.Clear();
            Colors.Clear();
            BuildingMaterials.Clear();
        }
    }
    /// <summary>
    /// Identifies a hologram copy by every field that affects its look. GetHashCode reads only some
    /// of the fields, but equal keys still produce equal hashes.
    /// </summary>
    private struct HologramKey : IEquatable<HologramKey>
    {
        internal bool Effect;
        internal bool Building;
        internal bool HasTexture;
        internal Texture Texture;
        internal Vector2 Scale;
        internal Vector2 Offset;
        internal Color Color;
        public bool Equals(HologramKey other) { return Effect == other.Effect && Building == other.Building && HasTexture == other.HasTexture && Texture == other.Texture && Scale == other.Scale && Offset == other.Offset && Color == other.Color; }
        public override bool Equals(object other) { return other is HologramKey && Equals((HologramKey)other); }
        public override int GetHashCode() { return (Texture ? Texture.GetInstanceID() : 0) * 397 ^ Color.GetHashCode() ^ (Building ? 1 : 0) ^ (Effect ? 2 : 0); }
    }
}
