/*
 * Registers a building unit cloned from the forge blueprint by writing it into the content
 * database's private dictionaries, and adds it to the unit editor's base list. It also draws
 * floating gold debit and credit cards over each local player's camera viewport. Ensure must
 * succeed before RegisterEditor adds anything, and RegisterEditor calls Ensure itself.
 * ArenaGoldSpend keeps a pool of up to 16 notices: Show fills one, Update places and fades them
 * each frame, and ArenaGoldSpendMotion supplies the curves. After Dispose every public call
 * returns early.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.UnitEditor;
using MelneRenLocal;

/// <summary>
/// Gold Mine: building derived from the forge template, 600 custom cost, 220 HP, one gold per
/// 13-second interval and percent-health decay over a 93-second lifetime.
/// </summary>
internal static class ArenaGoldMineUnits
{
    /// <summary>
    /// Keys the cloned unit base in both the unit-base dictionary and the non-streamable asset
    /// dictionary, while TemplateId keys the blueprint in the blueprint dictionary and the asset
    /// dictionary.
    /// </summary>
    internal static readonly DatabaseID BaseId = new DatabaseID(1739210401, 127);
    internal static readonly DatabaseID TemplateId = new DatabaseID(1739210401, 128);
    internal static readonly DatabaseID SavedId = new DatabaseID(-2, 1739210512);
    /// <summary>
    /// Set only after every dictionary has accepted the new entries, so a non-null value means
    /// registration finished.
    /// </summary>
    internal static UnitBlueprint Blueprint;
    /// <summary>
    /// registering blocks re-entry while Ensure runs, and failed makes one failure permanent so
    /// Ensure never retries.
    /// </summary>
    private static bool registering, failed;
    /// <summary>
    /// A null blueprint or unit base yields false; otherwise the result depends only on whether the
    /// base carries an ArenaGoldMine component.
    /// </summary>
    internal static bool Is(UnitBlueprint bp) { var go = bp ? bp.UnitBase : null; return go && go.GetComponent<ArenaGoldMine>(); }
    internal static void Ensure(DM.ContentDatabase database)
    {
        // A missing forge or database is not recorded as failure, so a later call can still
        // register once those exist.
        if (Blueprint || registering || failed || !ArenaBuildingUnits.Forge || database == null || database.LandfallContentDatabase == null) return;
        registering = true; GameObject template = null;
        try
        {
            ArenaGoldMineAssets.Ensure();
            var land = database.LandfallContentDatabase;
            // The private dictionaries are read by reflection so the new entries can be resolved
            // by ID like built-in content.
            var units = (Dictionary<DatabaseID, GameObject>)AccessTools.Field(typeof(DM.LandfallContentDatabase), "m_unitBases").GetValue(land);
            var bps = (Dictionary<DatabaseID, UnitBlueprint>)AccessTools.Field(typeof(DM.LandfallContentDatabase), "m_unitBlueprints").GetValue(land);
            var ns = (Dictionary<DatabaseID, Object>)AccessTools.Field(typeof(DM.AssetLoader), "m_nonStreamableAssets").GetValue(database.AssetLoader);
            // The throw is caught below, which sets failed and leaves the occupied entries
            // untouched.
            if (units.ContainsKey(BaseId) || bps.ContainsKey(TemplateId) || ns.ContainsKey(BaseId) || ns.ContainsKey(TemplateId)) throw new System.InvalidOperationException("Gold Mine identity is occupied; existing content was preserved.");
            // The clone lives under an inactive parent that survives scene loads, so the prefab
            // copy stays out of play; it is destroyed again if registration fails.
            template = new GameObject("Arena Gold Mine prefab storage"); template.SetActive(false); Object.DontDestroyOnLoad(template);
            var tower = ArenaBuildingUnits.Forge; var copy = Object.Instantiate(tower.UnitBase, template.transform, false); copy.name = "Gold Mine (building)";
            var unit = copy.GetComponent<Unit>(); var place = copy.GetComponent<ArenaPlaceableBuilding>();
            // Strips the forge's visual, fire and chimney before the gold mine model replaces
            // them.
            if (place.Visual) { place.Visual.SetActive(false); Object.Destroy(place.Visual); } place.Fire = null; place.ChimneyRadius = 0f; place.ChimneyPosition = Vector3.zero;
            place.AllowAttack = false; place.Visual = ArenaGoldMineAssets.Model(copy.transform);
            place.LocalMin = ArenaGoldMineAssets.Vector(ArenaGoldMineAssets.Data.boundsMin); place.LocalMax = ArenaGoldMineAssets.Vector(ArenaGoldMineAssets.Data.boundsMax); place.AssetRevision = ArenaGoldMineAssets.Revision;
            copy.AddComponent<ArenaGoldMine>();
            // Uses a shallow copy so the forge's own entity keeps its GUID, name and icon.
            var entity = unit.Entity.ShallowCopy(); entity.GUID = BaseId; entity.Name = copy.name; entity.SetSpriteIcon(ArenaGoldMineAssets.Icon);
            AccessTools.Field(typeof(Unit), "m_entity").SetValue(unit, entity);
            // The placement footprint comes from the model bounds: size is max minus min and
            // offset is their midpoint, e.g. min (-2,0,-3) and max (2,4,3) give size (4,4,6) and
            // offset (0,2,0).
            object square = unit.PlacementSquare; AccessTools.Field(typeof(PlacementSquare), "m_size").SetValue(square, place.LocalMax - place.LocalMin); AccessTools.Field(typeof(PlacementSquare), "m_offset").SetValue(square, (place.LocalMin + place.LocalMax) * 0.5f);
            // Writes the edited square back onto the unit together with the gold mine placement
            // mesh.
            AccessTools.Field(typeof(Unit), "m_placementSquare").SetValue(unit, square); AccessTools.Field(typeof(Unit), "m_placementMesh").SetValue(unit, ArenaGoldMineAssets.PlacementMesh);
            // Instantiating the forge blueprint gives an independent copy whose fields can be
            // overwritten without changing the forge.
            var bp = Object.Instantiate(tower); bp.name = "Gold Mine";
            var baseEntity = tower.Entity.ShallowCopy(); baseEntity.GUID = TemplateId; baseEntity.Name = bp.name; baseEntity.SetSpriteIcon(ArenaGoldMineAssets.Icon);
            AccessTools.Field(typeof(UnitBlueprint), "m_entity").SetValue(bp, baseEntity);
            // Removes all weapons and projectiles and zeroes damage and movement multipliers, so
            // the building neither fights nor moves; size is fixed at 1.
            bp.UnitBase = copy; bp.health = 220f; bp.customCost = 600; bp.useCustomCost = true; bp.fistRef = bp.LeftWeapon = bp.RightWeapon = null; bp.RightWeaponData = bp.LeftWeaponData = null; bp.leftProjectile = bp.rightProjectile = null; bp.damageMultiplier = bp.movementSpeedMuiltiplier = 0f; bp.sizeMultiplier = bp.minSizeRandom = bp.maxSizeRandom = 1f; bp.forceNoRandomSize = true;
            bp.UnitDescription = "Gold Mine. Costs 6 gold; 220 HP. Produces 1 gold every 13 active seconds when the full coin box finishes lowering. Decays by 1.0752688% of maximum HP each second for a 93-second lifetime. Seven deposits if it survives without combat damage. Gold yield, production interval, maximum HP, percent decay and cost are editable.";
            // Decay of 1.0752689 percent of maximum HP per second empties health in about 93
            // seconds (93 × 1.0752689 ≈ 100), which leaves room for seven 13-second production
            // intervals.
            bp.MovementComponents = new List<IMovementComponent> { new MelneRenLocal.BuildingMovement { DecayKind = 0, DecayPerSecond = 1.0752689f } };
            // These editable card numbers mirror the decay above and give the yield and interval
            // that the description promises.
            var values = new ArenaCardStats.Values();
            values.Numbers[ArenaCardStat.GoldYield] = 1f;
            values.Numbers[ArenaCardStat.ProductionInterval] = 13f;
            values.Numbers[ArenaCardStat.HealthDecayPercent] = 1.0752689f;
            ArenaCardStats.Set(bp, values);
            // Points the base back at its new blueprint so each refers to the other.
            unit.unitBlueprint = bp; ArenaBuildingUnits.Silence(bp); ArenaPlaceableBuilding.Freeze(copy);
            // Every dictionary is added to only after all preceding steps have succeeded.
            units.Add(BaseId, copy); bps.Add(TemplateId, bp); ns.Add(BaseId, copy); ns.Add(TemplateId, bp); Blueprint = bp;
            MelneRen.Instance.LogBuilding("Registered Gold Mine: 6 gold, 220 HP, one gold per 13 seconds, 93-second percent-health lifetime.", false);
        }
        catch (System.Exception ex) { failed = true; if (template) Object.Destroy(template); MelneRen.Instance.LogBuilding("Gold Mine registration failed: " + ex, true); }
        finally { registering = false; }
    }
    internal static void RegisterEditor(UnitEditorManager editor)
    {
        // Skips the editor when no blueprint exists or the base list is empty, because index 0 is
        // read next, and skips it when an entry already uses the same unit base, so repeated calls
        // add no duplicate.
        Ensure(DM.ContentDatabase.Instance()); if (!Blueprint || editor.UnitBases == null || editor.UnitBases.Length == 0 || editor.UnitBases.Any(b => b.UnitBaseBlueprint && b.UnitBaseBlueprint.UnitBase == Blueprint.UnitBase)) return;
        // Borrows the base restriction from the first existing entry.
        editor.UnitBases = editor.UnitBases.Concat(new[] { new UnitEditorManager.UnitBaseWrapper { UnitBaseBlueprint = Blueprint, BaseDisplayName = "Gold Mine (building)", BaseIcon = ArenaGoldMineAssets.Icon, UnitBaseRestriction = editor.UnitBases[0].UnitBaseRestriction } }).ToArray();
    }
}

/// <summary>Client-local gold debit or credit notice using the arena-scaled coin, font and outline.</summary>
internal sealed class ArenaGoldSpend : System.IDisposable
{
    private readonly Transform owner;
    private GameObject root;
    /// <summary>
    /// One clipping viewport per local side, indexed 0 and 1.
    /// </summary>
    private readonly RectTransform[] viewports = new RectTransform[2];
    /// <summary>
    /// Slots are created lazily: Prepare creates the first two, and Show creates more up to 16.
    /// </summary>
    private readonly Notice[] notices = new Notice[16];
    private ArenaGoldCoinData coin;
    /// <summary>
    /// warned limits logging to the first exception.
    /// </summary>
    private bool warned, disposed;
    /// <summary>
    /// Opacity is also the lower bound of the resolution-based card size in Update.
    /// </summary>
    internal const float Size = .6f, Opacity = .65f;
    internal ArenaGoldSpend(Transform owner) { this.owner = owner; }
    internal void Prepare()
    {
        // Does nothing once disposed or without an owner, and also when both the coin data and the
        // root already exist.
        if (disposed || !owner || (coin != null && root)) return;
        // Creates the canvas on first use and makes sure slots 0 and 1 exist.
        try { coin = ArenaGoldCoinData.Native(); if (!root) Create(); for (int i = 0; i < 2; i++) if (notices[i] == null) notices[i] = CreateNotice(); }
        catch (System.Exception ex) { Warn(ex); }
    }
    internal void Show(int side, Bounds bounds, double cost, ArenaUnitDeployment deployment = null, bool earned = false)
    {
        // Only sides 0 and 1 and finite positive amounts produce a card.
        if (disposed || side < 0 || side > 1 || !owner || System.Double.IsNaN(cost) || System.Double.IsInfinity(cost) || cost <= 0d) return;
        try { Prepare(); if (coin == null || !root) return; Notice notice = null;
            // Takes the first empty slot and creates its notice there, or otherwise takes the
            // first slot whose notice has run its full lifetime.
            for (int i = 0; i < notices.Length; i++) if (notices[i] == null) { notice = notices[i] = CreateNotice(); break; } else if (notices[i].Elapsed >= ArenaGoldSpendMotion.Lifetime) { notice = notices[i]; break; }
            // When all 16 notices are still live, the one with the largest elapsed time, the
            // oldest, is reused.
            if (notice == null) { notice = notices[0]; foreach (var held in notices) if (held.Elapsed > notice.Elapsed) notice = held; }
            // The card is moved into its side's viewport and stays invisible until Update places
            // it.
            notice.Side = side; notice.Bounds = bounds; notice.Deployment = deployment; notice.Elapsed = 0f; notice.Earned = earned; notice.Root.SetParent(viewports[side], false);
            notice.Amount.text = (earned ? "+" : "-") + ArenaGoldRules.Format(cost);
            // The label is at least 34 wide; a measured text width of 50 gives 54, and the card
            // becomes 93 wide.
            float width = Mathf.Max(34f, notice.Amount.GetPreferredValues(notice.Amount.text).x + 4f);
            notice.Width = width + 39f; notice.Root.sizeDelta = new Vector2(notice.Width, 40f);
            // The label is shifted left by 19.5 and the coin sits just past its right edge; with
            // width 54 the coin is at 28.5.
            notice.Amount.rectTransform.sizeDelta = new Vector2(width, 40f); notice.Amount.rectTransform.anchoredPosition = new Vector2(-19.5f, 0f);
            notice.Coin.anchoredPosition = new Vector2(width * .5f + 1.5f, 0f); notice.Visibility.alpha = 0f;
        } catch (System.Exception ex) { Warn(ex); }
    }
    private void Create()
    {
        root = new GameObject("MelneRen spent gold", typeof(RectTransform));
        // Placing the root in the owner's scene ties its lifetime to that scene.
        SceneManager.MoveGameObjectToScene(root, owner.gameObject.scene);
        var canvas = root.AddComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 24501;
        // RectMask2D clips each notice to its viewport, and the canvas group keeps it from
        // catching clicks.
        for (int i = 0; i < 2; i++) { var viewport = Rect("Owned spend viewport " + i, root.transform, Vector2.zero); viewport.gameObject.AddComponent<RectMask2D>();
            var group = viewport.gameObject.AddComponent<CanvasGroup>(); group.blocksRaycasts = false; group.interactable = false; viewports[i] = viewport; }
    }
    /// <summary>
    /// Needs root and coin to exist, which Prepare ensures before calling.
    /// </summary>
    private Notice CreateNotice()
    {
        var notice = new Notice(); notice.Root = Rect("Paid card", root.transform, new Vector2(80f, 40f));
        notice.Visibility = notice.Root.gameObject.AddComponent<CanvasGroup>(); notice.Visibility.alpha = 0f; notice.Visibility.blocksRaycasts = false; notice.Visibility.interactable = false;
        var label = Rect("Gold deducted", notice.Root, new Vector2(38f, 40f)); notice.Amount = label.gameObject.AddComponent<TextMeshProUGUI>();
        notice.Amount.font = Localizer.GetCurrentFont(0) ?? TMPro.TMP_Settings.defaultFontAsset; notice.Amount.fontStyle = TMPro.FontStyles.Bold; notice.Amount.fontSize = 26f;
        notice.Amount.color = Color.white; notice.Amount.alignment = TextAlignmentOptions.Center; notice.Amount.outlineColor = new Color(.1f, .065f, .025f, 1f);
        notice.Amount.outlineWidth = .19f; notice.Amount.enableWordWrapping = false; notice.Amount.richText = false; notice.Amount.raycastTarget = false;
        notice.Coin = Rect("Native TABS gold coin", notice.Root, new Vector2(36f, 36f)); notice.Coin.gameObject.AddComponent<ArenaGoldCoin>().Bind(coin);
        return notice;
    }
    internal void Update(Camera[] cameras, bool visible, bool advance, float deltaTime)
    {
        // Returns before any layout work when no notice is still live.
        if (disposed || !root) return; bool active = false; foreach (var held in notices) if (held != null && held.Elapsed < ArenaGoldSpendMotion.Lifetime) active = true; if (!active) return;
        // Maps each local side to a camera index and skips sides whose camera is missing or whose
        // screen size is zero.
        for (int local = 0; local < 2; local++) { int view = ArenaSession.View(local); if (cameras == null || view >= cameras.Length || !cameras[view] || Screen.width <= 0 || Screen.height <= 0) continue;
            // Anchors follow the camera's pixel rect as screen fractions; a camera covering x 960
            // to 1920 on a 1920-wide screen gets x anchors 0.5 to 1.
            var r = cameras[view].pixelRect; var viewport = viewports[local]; viewport.anchorMin = new Vector2(r.xMin / Screen.width, r.yMin / Screen.height); viewport.anchorMax = new Vector2(r.xMax / Screen.width, r.yMax / Screen.height); viewport.offsetMin = viewport.offsetMax = Vector2.zero; }
        foreach (var notice in notices) {
            if (notice == null || notice.Elapsed >= ArenaGoldSpendMotion.Lifetime) continue;
            // Time advances only for finite positive steps, so a paused frame keeps a card frozen.
            if (advance && deltaTime > 0f && !float.IsNaN(deltaTime) && !float.IsInfinity(deltaTime)) notice.Elapsed += deltaTime;
            // Drops the deployment reference once the notice expires.
            if (notice.Elapsed >= ArenaGoldSpendMotion.Lifetime) notice.Deployment = null;
            // Alpha is reset first, so every skip below leaves the card hidden for that frame.
            ArenaGoldSpendMotion.Sample(notice.Elapsed, out float animation, out float alpha, out float rise); notice.Visibility.alpha = 0f;
            int view = ArenaSession.View(notice.Side);
            if (!visible || alpha <= 0f || cameras == null || view >= cameras.Length || !cameras[view] || !cameras[view].enabled) continue;
            // Live deployment bounds replace the stored bounds when available.
            var camera = cameras[view]; var cr = camera.pixelRect; var bounds = notice.Bounds; if (notice.Deployment && notice.Deployment.TryNameBounds(out var exact)) bounds = exact; var center = camera.WorldToScreenPoint(bounds.center);
            if (center.z <= camera.nearClipPlane || !cr.Contains(new Vector2(center.x, center.y))) continue;
            // Projects all eight box corners to find the highest screen y, and drops the card if
            // any corner is behind the near plane.
            float top = float.NegativeInfinity; bool behind = false; for (int i = 0; i < 8; i++) { var world = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)); var projected = camera.WorldToScreenPoint(world); if (projected.z <= camera.nearClipPlane) { behind = true; break; } top = Mathf.Max(top, projected.y); } if (behind) continue;
            // Card size follows viewport height against 1080 in the range 0.65 to 1.5; a 540-pixel
            // viewport gives 0.5, which is raised to 0.65.
            float cardSize = Mathf.Clamp(cr.height / 1080f, Opacity, 1.5f), scale = cardSize * animation * Size, halfWidth = notice.Width * scale * .5f, halfHeight = 20f * scale;
            if (cr.width < halfWidth * 2f + 4f || cr.height < halfHeight * 2f + 4f) continue;
            // X is kept 2 pixels inside the viewport; credits sit 4 above the box top and debits
            // 37, plus the animated rise.
            float x = Mathf.Clamp(center.x, cr.xMin + halfWidth + 2f, cr.xMax - halfWidth - 2f), y = top + ((notice.Earned ? 4f : 37f) + rise * Size) * cardSize + halfHeight;
            // A card that would leave the viewport vertically is hidden rather than moved.
            if (y + halfHeight > cr.yMax - 2f || y - halfHeight < cr.yMin + 2f) continue;
            // Position is relative to the viewport's lower-left corner, because the viewport
            // anchors match the camera rect.
            notice.Root.anchorMin = notice.Root.anchorMax = Vector2.zero; notice.Root.anchoredPosition = new Vector2(x - cr.xMin, y - cr.yMin); notice.Root.localScale = Vector3.one * scale; notice.Visibility.alpha = alpha * Opacity;
        }
    }
    internal void Hide() { foreach (var notice in notices) if (notice != null && notice.Visibility) notice.Visibility.alpha = 0f; }
    /// <summary>
    /// Marks every notice as expired, so Update skips them and Show can reuse them.
    /// </summary>
    internal void Clear() { Hide(); foreach (var notice in notices) if (notice != null) { notice.Elapsed = ArenaGoldSpendMotion.Lifetime; notice.Deployment = null; } }
    /// <summary>
    /// Repeated calls do nothing after the first.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; Clear(); if (root) Object.Destroy(root); root = null; coin?.Dispose(); coin = null; }
    private void Warn(System.Exception ex) { if (!warned) { warned = true; Debug.LogWarning("MelneRen: gold placement notice unavailable: " + ex.Message); } }
    /// <summary>
    /// Creates a centred rect of the given size under the parent.
    /// </summary>
    private static RectTransform Rect(string name, Transform parent, Vector2 size)
    { var t = new GameObject(name, typeof(RectTransform)).transform; t.SetParent(parent, false); var rect = (RectTransform)t; rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f); rect.sizeDelta = size; return rect; }
    /// <summary>
    /// Elapsed starts at Lifetime, so a new notice counts as expired until Show resets it.
    /// </summary>
    private sealed class Notice { internal RectTransform Root, Coin; internal CanvasGroup Visibility; internal TextMeshProUGUI Amount; internal Bounds Bounds; internal ArenaUnitDeployment Deployment; internal int Side; internal float Elapsed = ArenaGoldSpendMotion.Lifetime, Width; internal bool Earned; }
}
internal static class ArenaGoldSpendMotion
{
    internal const float Lifetime = 1.05f;
    /// <summary>
    /// Out-of-range or non-finite time yields scale 1 with no alpha or rise. Over the first 0.18 s
    /// x goes from -1 to 0, so scale runs from 0.58 through about 1.02 at 0.09 s to 1.0. Alpha
    /// fades in over 0.045 s and out from 0.72 s to 1.05 s, and rise grows from 0 to 9 between 0.1
    /// s and 0.92 s.
    /// </summary>
    internal static void Sample(float elapsed, out float scale, out float alpha, out float rise)
    { if (float.IsNaN(elapsed) || float.IsInfinity(elapsed) || elapsed < 0f || elapsed >= Lifetime) { scale = 1f; alpha = rise = 0f; return; } float x = Clamp(elapsed / .18f) - 1f; scale = .58f + .42f * (1f + 2.4f * x * x * x + 1.4f * x * x); alpha = Smooth(elapsed / .045f) * (1f - Smooth((elapsed - .72f) / (Lifetime - .72f))); rise = 9f * Smooth((elapsed - .1f) / .82f); }
    private static float Clamp(float value) => System.Math.Max(0f, System.Math.Min(1f, value));
    /// <summary>
    /// A smoothstep on the clamped input, giving 0 at 0, 0.5 at 0.5 and 1 at 1.
    /// </summary>
    private static float Smooth(float value) { value = Clamp(value); return value * value * (3f - 2f * value); }
}
