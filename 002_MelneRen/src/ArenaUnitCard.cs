/*
 * Holds card data, catalog loading, card views and the per-unit deployment hold. ArenaCardCatalog
 * reads catalog.json, validates it, and indexes rarity assignments by selector name; Get and
 * GetForGold turn blueprints into ArenaUnitCard values whose rarity comes from the catalog or from
 * a gold tier. ArenaUnitCardView builds a fixed 1024×1536 design, scales it to a width, and
 * fetches the portrait asynchronously, discarding results from an earlier bind or after
 * destruction. ArenaUnitDeployment is attached to a placed unit and each unit in its spawn family.
 * While its clock runs it keeps the unit frozen and inactive and draws spawn visuals and the
 * placement name, then releases the unit and removes itself.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class ArenaUnitAccess
{
    // The API's unit reference is private; fall back to the unit on the same object.
    private static readonly AccessTools.FieldRef<UnitAPI, Unit> nativeUnit =
        AccessTools.FieldRefAccess<UnitAPI, Unit>("m_unit");

    /// <summary>
    /// Unity's object truthiness also treats a destroyed Unit as false, so a stale field value
    /// falls back to the component lookup too.
    /// </summary>
    internal static Unit Actor(UnitAPI api)
    {
        Unit value = nativeUnit(api);
        return value ? value : api.GetComponent<Unit>();
    }
}

/// <summary>
/// Rarity can be overwritten later by SetGoldCost, but HasAssignedRarity keeps the value it was
/// constructed with.
/// </summary>
public sealed class ArenaUnitCard
{
    public UnitBlueprint Unit { get; }
    public DatabaseID Id => Unit.Entity.GUID;
    public ArenaCardRarity Rarity { get; private set; }
    public bool HasAssignedRarity { get; }
    public int Quantity => 1;  // the Royale card shows an available copy, not battle quantity
    /// <summary>
    /// Custom units show their raw name and stock units show their localized phrase; both then pass
    /// through ArenaCardNames.Display.
    /// </summary>
    public string DisplayName =>
        ArenaCardNames.Display(Unit.IsCustomUnit
            ? Unit.Name
            : Localizer.GetSinglePhrase(Unit.Name));
    internal ArenaUnitCard(UnitBlueprint unit, ArenaCardRarity rarity, bool assigned)
    { Unit = unit; Rarity = rarity; HasAssignedRarity = assigned; }
    /// <summary>
    /// The integer tier is cast straight to the enum, so tier numbers must line up with
    /// ArenaCardRarity values.
    /// </summary>
    internal void SetGoldCost(double gold) =>
        Rarity = (ArenaCardRarity)ArenaGoldRules.RarityTier(gold);
}

// Raw catalog text becomes a complete in-memory assignment table before the UI is built.
public sealed class ArenaCardCatalog
{
    internal sealed class Entry
    {
        public string SelectorName { get; set; }
        public ArenaCardRarity Rarity { get; set; }
    }

    /// <summary>
    /// Deserialized directly from catalog.json; Frames maps each rarity to its frame entry.
    /// </summary>
    internal sealed class Manifest
    {
        public int SchemaVersion { get; set; }
        public System.Collections.Generic.Dictionary<ArenaCardRarity, string> Frames { get; set; }
        public Entry[] Units { get; set; }
    }

    internal Manifest Data { get; }
    /// <summary>
    /// The key comparison ignores case, so "Knight" and "knight" are the same unit, and two entries
    /// differing only in case are rejected as duplicates.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Entry> entries =
        new System.Collections.Generic.Dictionary<string, Entry>(
            System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// File and JSON errors propagate unchanged; a manifest that reads but breaks the rules below
    /// raises InvalidDataException and leaves no catalog.
    /// </summary>
    public ArenaCardCatalog(string cardsDirectory)
    {
        if (cardsDirectory == null) throw new ArgumentNullException(nameof(cardsDirectory));
        Data = Newtonsoft.Json.JsonConvert.DeserializeObject<Manifest>(System.IO.File.ReadAllText(
            System.IO.Path.Combine(cardsDirectory, "catalog.json")));
        // Only schema version 1 is accepted.
        if (Data == null || Data.SchemaVersion != 1 || Data.Frames == null || Data.Units == null)
            throw new System.IO.InvalidDataException("Unsupported MelneRen card catalog.");
        // Every defined rarity needs a non-blank frame entry; extra keys are not checked.
        foreach (ArenaCardRarity rarity in (ArenaCardRarity[])System.Enum.GetValues(typeof(ArenaCardRarity)))
            if (!Data.Frames.ContainsKey(rarity) || string.IsNullOrWhiteSpace(Data.Frames[rarity]))
                throw new System.IO.InvalidDataException("Missing card frame: " + rarity);
        foreach (Entry entry in Data.Units)
        {
            // IsDefined rejects numeric rarity values that JSON can supply but the enum does not
            // name.
            if (entry == null || string.IsNullOrWhiteSpace(entry.SelectorName) ||
                !System.Enum.IsDefined(typeof(ArenaCardRarity), entry.Rarity))
                throw new System.IO.InvalidDataException("Invalid card rarity assignment.");
            if (entries.ContainsKey(entry.SelectorName))
                throw new System.IO.InvalidDataException("Duplicate card assignment: " + entry.SelectorName);
            entries.Add(entry.SelectorName, entry);
        }
    }

    // Gold has one consistent rule in both Random At Gold and Set Cost pools.
    internal ArenaUnitCard GetForGold(UnitBlueprint unit, double gold)
    {
        if (!unit) throw new ArgumentNullException(nameof(unit));
        // Marked as assigned whether or not the catalog lists the unit, because gold alone decides
        // the rarity.
        return new ArenaUnitCard(unit, (ArenaCardRarity)ArenaGoldRules.RarityTier(gold), true);
    }

    // Units are looked up by their English selector name; a Royale-prefixed name falls back to
    // the name without its prefix.
    public ArenaUnitCard Get(UnitBlueprint unit)
    {
        if (!unit || unit.Entity == null)
            throw new ArgumentException("A card needs a valid unit blueprint.", nameof(unit));
        // Stock units are matched by their English phrase whatever the current language is, so
        // catalog keys do not change with localization.
        string selectorName = unit.IsCustomUnit
            ? unit.Name
            : Localizer.GetSinglePhrase(Localizer.Language.English, unit.Name);
        bool assigned = entries.TryGetValue(selectorName, out Entry entry);
        if (!assigned && ArenaGoldRules.RoyaleName(selectorName))
            assigned = entries.TryGetValue(selectorName.TrimStart().Substring(2).Trim(), out entry);
        // An unlisted unit gets the enum's default rarity with HasAssignedRarity false.
        return new ArenaUnitCard(unit, assigned ? entry.Rarity : default(ArenaCardRarity), assigned);
    }
}

// A token from the final bind wins.  The callback may outlive the object being destroyed;
// rejecting stale callbacks keeps them off a destroyed view.
internal sealed class ArenaCardBinding
{
    /// <summary>
    /// Each Bind takes a new number and its callback keeps that number. If the first bind gets 1
    /// and a rebind gets 2, the late callback for 1 no longer matches and is dropped. Cancel bumps
    /// the number so every pending request becomes stale.
    /// </summary>
    private int generation;
    internal int Begin() => ++generation;
    internal bool IsCurrent(int request) => generation == request;
    internal void Cancel() => ++generation;
}

internal static class ArenaCardPicture
{
    /// <summary>
    /// Passes the callback straight through; any check for staleness belongs to the caller.
    /// </summary>
    internal static void Request(ArenaUnitCard card, Action<Sprite> ready)
    {
        // Landfall's UnitEntity API returns its generated sprite.
        card.Unit.Entity.GetSpriteIconAsync(ready);
    }
}

public sealed class ArenaUnitCardView : MonoBehaviour
{
    /// <summary>
    /// Hides the base property with a RectTransform cast, which Create guarantees by adding one to
    /// the object.
    /// </summary>
    internal new RectTransform transform => (RectTransform)base.transform;
    private readonly ArenaCardBinding binding = new ArenaCardBinding();

    private RectTransform design;
    private Image frame, picture;
    private LocalizeText label;
    private TextMeshProUGUI price;
    private ArenaCardAssets assets;

    public ArenaUnitCard Card { get; private set; }

    /// <summary>
    /// The object is created inactive and Create never activates it, so the caller must do that.
    /// </summary>
    public static ArenaUnitCardView Create(Transform parent, ArenaUnitCard card, ArenaCardAssets assets,
                                           float width = 240f)
    {
        if (!parent) throw new ArgumentNullException(nameof(parent));
        if (card == null) throw new ArgumentNullException(nameof(card));
        if (assets == null) throw new ArgumentNullException(nameof(assets));

        GameObject go = new GameObject("Arena unit card", typeof(RectTransform));
        go.SetActive(false);
        go.transform.SetParent(parent, false);
        ArenaUnitCardView view = go.AddComponent<ArenaUnitCardView>();
        try
        {
            view.assets = assets;
            // All child sizes and offsets are in these 1024×1536 design units; SetWidth scales the
            // whole design at once.
            view.design = Rect("Card design", go.transform, new Vector2(1024, 1536), Vector2.zero);
            // Sibling order sets the drawing order: backdrop, portrait, frame, then name and price
            // on top, so the frame overlays the picture.
            Graphic back = view.Image("Dark portrait backdrop", view.design, ArenaCardAssets.ArtRect.size, ArenaCardAssets.ArtPosition);
            back.color = Color.black;
            view.picture = view.Image("Unit portrait or native icon", view.design, ArenaCardAssets.ArtRect.size, ArenaCardAssets.ArtPosition);
            view.picture.enabled = false; // a generated icon is optional; the unit name below is the fallback
            view.frame = view.Image("Rarity frame and gold number space", view.design, new Vector2(1024, 1536), Vector2.zero);

            RectTransform nameRect = Rect("Selector unit name", view.design, new Vector2(744, 150), new Vector2(0, -414));
            var name = nameRect.gameObject.AddComponent<TextMeshProUGUI>();
            name.raycastTarget = false;
            name.color = new Color(0.13f, 0.10f, 0.06f);
            name.alignment = TextAlignmentOptions.Center;
            // The card name always uses the English font, falling back to the TextMeshPro default.
            name.font = Localizer.GetCurrentFont(Localizer.Language.English) ?? TMP_Settings.defaultFontAsset;
            if (name.font) name.fontSharedMaterial = name.font.material;
            name.fontStyle = FontStyles.Bold;
            name.enableAutoSizing = true;
            name.fontSize = 78;
            name.fontSizeMax = 78;
            name.fontSizeMin = 42;
            name.enableWordWrapping = true;
            name.richText = false;
            view.label = nameRect.gameObject.AddComponent<LocalizeText>();

            RectTransform priceRect = Rect("Gold cost", view.design, new Vector2(135, 108), new Vector2(-64, -612));
            view.price = priceRect.gameObject.AddComponent<TextMeshProUGUI>();
            view.price.raycastTarget = false;
            view.price.font = name.font;
            view.price.fontStyle = FontStyles.Bold;
            view.price.color = new Color(0.20f, 0.13f, 0.035f);
            view.price.alignment = TextAlignmentOptions.Center;
            view.price.fontSize = 100;
            view.price.enableAutoSizing = true;
            view.price.fontSizeMin = 66;
            view.price.fontSizeMax = 100;

            view.SetWidth(width);
            view.Bind(card);
            return view;
        }
        catch
        {
            // A half-built card is destroyed before the exception is rethrown.
            Destroy(go);
            throw;
        }
    }

    internal void SetCost(double gold)
    {
        price.text = ArenaGoldRules.Format(gold);
        // Rarity is updated before the frame is fetched, so the frame matches the new gold tier.
        Card.SetGoldCost(gold);
        frame.sprite = assets.Frame(Card.Rarity);
    }

    public void SetWidth(float width)
    {
        // NaN, infinite, zero and negative widths are rejected before any size changes.
        if (float.IsNaN(width) || float.IsInfinity(width) || width <= 0f)
            throw new ArgumentOutOfRangeException(nameof(width));
        ((RectTransform)transform).sizeDelta = new Vector2(width, width * 1.5f);
        // The scale maps the 1024-unit design onto the requested width; for 240 the factor is
        // 0.234375 and the card is 240×360.
        design.localScale = Vector3.one * (width / 1024f);
    }

    public void Bind(ArenaUnitCard card)
    {
        if (card == null) throw new ArgumentNullException(nameof(card));
        int request = binding.Begin();
        // Clearing the old sprite first keeps the previous card's portrait from showing while the
        // new one loads.
        picture.sprite = null;
        picture.enabled = false;
        Card = card;
        frame.sprite = assets.Frame(card.Rarity);
        // Stock units localize their name key; custom units show DisplayName literally.
        label.Localized = !card.Unit.IsCustomUnit;
        label.LocaleID = card.Unit.IsCustomUnit ? card.DisplayName : card.Unit.Name;
        assets.Picture(card, sprite =>
        {
            // Unity's !this is true once the view is destroyed, so the callback also stops when
            // the view is gone.
            if (!this || !binding.IsCurrent(request)) return;
            picture.sprite = sprite;
            // A null sprite leaves the portrait hidden, and the name label serves as the fallback.
            picture.enabled = sprite;
            picture.preserveAspect = true;
            picture.rectTransform.sizeDelta = ArenaCardAssets.ArtRect.size;
            picture.rectTransform.anchoredPosition = ArenaCardAssets.ArtPosition;
        });
    }

    /// <summary>
    /// Invalidates any pending portrait callback.
    /// </summary>
    private void OnDestroy() => binding.Cancel();

    private Image Image(string name, Transform parent, Vector2 size, Vector2 position)
    {
        Image image = Rect(name, parent, size, position).gameObject.AddComponent<Image>();
        image.raycastTarget = false;
        return image;
    }

    /// <summary>
    /// Centered anchors and pivot make the position an offset from the parent's center; the name at
    /// (0, -414) sits 414 units below the middle of the 1536-unit design.
    /// </summary>
    private static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 position)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }
}

// One unit's spawn effect and placement name live with that exact unit, not on the shared player.
// Sibling troops of a multi-spawn unit wait independently; later spawns have their own components.
internal sealed class ArenaUnitDeployment : MonoBehaviour
{
    private readonly ArenaDeploymentClock clock = new ArenaDeploymentClock();
    private Unit unit;
    private ArenaDeploymentVisual visual;
    private ArenaSpawnAimGate aimGate;
    private ArenaPlacementName placementName;
    private Renderer[] nameBodies;
    /// <summary>
    /// Ground point 0.1 below the placed position; visuals, particles and bridge memory use it as
    /// the spawn floor.
    /// </summary>
    private Vector3 floor;
    private bool bridgeRemembered;

    internal bool Waiting => clock.Waiting;
    internal float Duration => clock.Duration;
    internal Vector3 Floor => floor;
    internal float Progress => clock.Progress;
    internal Unit Troop => unit;
    /// <summary>
    /// Lists only parent placements that were still waiting when placed; OnDisable removes each
    /// entry, which also runs when the component is destroyed.
    /// </summary>
    internal static readonly HashSet<ArenaUnitDeployment> Active = new HashSet<ArenaUnitDeployment>();

    internal static bool Deploying(Unit unit)
    {
        if (!unit) return false;
        ArenaUnitDeployment state = unit.GetComponent<ArenaUnitDeployment>();
        return state && state.Waiting;
    }

    internal void ShiftFloor(Vector3 displacement)
    {
        floor += displacement;
        visual?.ShiftFloor(displacement);
    }

    // Invoked right after the base game has rebound a unit to the player and before it activates.
    internal static void Place(Unit placedUnit)
    {
        // The default is replaced at once by the unit's configured delay.
        float delay = 1.30f;
        MelneRenLocal.RoyaleUnitOptions options =
            MelneRenLocal.RoyaleUnitSettings.For(placedUnit.unitBlueprint);
        delay = options.DeploymentDelay;
        MelneRenLocal.RoyaleUnitRuntime.Attach(placedUnit, options);
        ArenaUnitDeployment state = placedUnit.gameObject.AddComponent<ArenaUnitDeployment>();
        state.floor = placedUnit.transform.position - Vector3.up * .1f;
        // With a delay of zero or less, Begin finishes straight away; the component is not
        // destroyed until the end of the frame, so the code below still runs but skips the visuals
        // because nothing is waiting.
        state.Begin(placedUnit, delay);
        // Base-game spawn effects are attached to each unit's spawned objects.  Disable and remove
        // those player VFX before the arena wave delay, or a shaman would animate before the unit lands.
        foreach (GameObject root in placedUnit.spawnedObjects ?? new[] { placedUnit.gameObject })
        {
            if (!root) continue;
            foreach (PlacementSpawnEffects effect in root.GetComponentsInChildren<PlacementSpawnEffects>())
            {
                // Destroy takes effect only at the end of the frame, so the effect is deactivated
                // first to stop it at once.
                effect.gameObject.SetActive(false);
                Destroy(effect.gameObject);
            }
        }
        if (state.Waiting)
        {
            state.visual = new ArenaDeploymentVisual(placedUnit, state.floor);
            state.placementName = new ArenaPlacementName(placedUnit.transform);
            state.nameBodies = ArenaPlacementName.Bodies(placedUnit);
            Active.Add(state);
        }

        // Spawn-children already appear through their parent; never freeze them a second time.
        foreach (Unit candidate in MelneRenLocal.RoyaleUnitRuntime.Family(placedUnit))
            if (candidate != placedUnit && !candidate.GetComponent<ArenaUnitDeployment>())
            {
                // Children take the parent's delay but get no visual, name or Active entry, so
                // only the parent draws the spawn.
                ArenaUnitDeployment childState = candidate.gameObject.AddComponent<ArenaUnitDeployment>();
                childState.floor = candidate.transform.position - Vector3.up * .1f;
                childState.Begin(candidate, delay);
            }
        ArenaDeploymentVoice.OnPlaced(placedUnit);
    }

    internal void Begin(Unit placedUnit, float delay = 1.30f)
    {
        unit = placedUnit;
        clock.SetDuration(delay);
        // The aim gate is armed before the early exit so that Finish can release it even when no
        // wait happens.
        aimGate = ArenaSpawnAimGate.Arm(unit);
        if (!Waiting) { Finish(); return; }
        ArenaSightRange.Blind(unit);

        // The whole unit holds still, but we do NOT force a sleep pose.  The unit is in the physical
        // round from the instant it's placed; only its actions and brain are withheld.
        unit.api.SetActive(false);
        // Only actions and the brain are withheld; the body is frozen in place without forcing a
        // sleep pose.
        unit.FreezeBody();
        if (unit.Input) unit.Input.inputDirection = Vector3.zero;
    }

    private void FixedUpdate()
    {
        // A missing or dead unit removes the component, and OnDisable then restores the body.
        if (!unit || !unit.data || unit.data.Dead) { Destroy(this); return; }
        if (!Waiting) return;

        // UnitInput resets this flag every tick; keep the unit asleep while other code can restore it.
        unit.api.SetActive(false);
        if (unit.Input) unit.Input.inputDirection = Vector3.zero;
        // The clock advances by the fixed timestep, so the hold lasts the configured delay in
        // physics time.
        clock.Advance(Time.fixedDeltaTime);
        if (Waiting) return;

        Finish();
    }
    /// <summary>
    /// Unfreezes, releases aiming, asks for a retarget, activates the unit, records the bridge
    /// floor once, then removes itself. By then Waiting is false, so OnDisable does not undo
    /// anything.
    /// </summary>
    private void Finish()
    {
        unit.UnfreezeBody();
        aimGate?.Release();
        ArenaSightRange.RequestDeploymentRetarget(unit);
        unit.api.SetActive(true);
        if (!bridgeRemembered)
            bridgeRemembered = ArenaBridgeGuidance.Remember(unit, floor);
        Destroy(this);
    }

    private void LateUpdate()
    {
        if (!unit || !unit.data || unit.data.Dead) { ReleaseVisual(); return; }
        if (!bridgeRemembered)
            bridgeRemembered = ArenaBridgeGuidance.Remember(unit, floor);
        if (Active.Contains(this)) ArenaDeploymentParticles.Draw(clock.Elapsed, floor);
        // For durations of at least 0.38 the visual runs on elapsed time; shorter durations speed
        // it up so it still completes. With a duration of 0.19 the factor is 2, so 0.1 s elapsed
        // gives progress 0.2. With a duration of zero or less it ends at once.
        float progress = clock.Duration <= 0f
            ? 0.38f
            : clock.Elapsed * Mathf.Max(1f, 0.38f / clock.Duration);
        if (progress >= 0.38f) { ReleaseVisual(); return; }
        // The visual is released at 0.38 progress, and the name then switches to body bounds.
        visual?.Draw(progress);
    }
    private void ReleaseVisual() { visual?.Dispose(); visual = null; }

    internal void UpdateName(Camera camera, bool show)
    {
        if (placementName == null) return;
        // Opacity comes from elapsed time against the duration; the name is hidden whenever
        // opacity is zero or less or the unit is no longer waiting.
        float opacity = ArenaPlacementNameLayout.Opacity(clock.Elapsed, Duration);
        if (!show || !Waiting || !unit || !unit.data || unit.data.Dead || opacity <= 0f)
        { placementName.Hide(); return; }
        if (TryNameBounds(out Bounds bounds))
            placementName.Show(camera, unit.unitBlueprint.Name, bounds, opacity);
        else placementName.Hide();
    }

    internal bool TryNameBounds(out Bounds bounds)
    {
        bounds = default;
        if (!Waiting || !unit || !unit.data || unit.data.Dead) return false;
        // Uses the same progress formula as LateUpdate, so the name follows the visual while it is
        // shown.
        float progress = clock.Elapsed * Mathf.Max(1f,
            0.38f / Duration);
        if (visual != null && progress < 0.38f)
            return visual.NameBounds(progress, out bounds);
        // After the visual phase, the name bounds come from the unit's renderers.
        return ArenaPlacementName.BodyBounds(nameBodies, out bounds);
    }

    /// <summary>
    /// Reactivation happens only while still waiting, so a unit disabled mid-hold is not left
    /// dormant; a dead unit is unfrozen but stays inactive.
    /// </summary>
    private void OnDisable()
    {
        ReleaseVisual();
        placementName?.Dispose();
        placementName = null;
        nameBodies = null;
        Active.Remove(this);
        // If the scene/player disables a still-preparing unit, don't leave it dormant or stiff.
        if (unit && unit.data && Waiting)
        {
            if (aimGate) Destroy(aimGate);
            unit.UnfreezeBody();
            if (!unit.data.Dead)
            {
                unit.api.SetActive(true);
            }
        }
    }
}
