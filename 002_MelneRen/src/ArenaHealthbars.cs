/*
 * Gives each arena unit two health bar views, one per side, each on layer 30 plus its side and
 * placed for that side's camera. A postfix on the bar's Init attaches the placement component,
 * records the side-0 view in a shared unit-to-bar map and builds the side-1 copy by calling Init
 * again under a static flag. A prefix on the bar's LateUpdate replaces the game's per-frame work
 * for these views, and its postfix fills the bars from unit health and refreshes tower numbers. A
 * spawn postfix creates a bar for any unit with no live registered one.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Order 1000 makes this LateUpdate run after LateUpdate calls of default-order scripts in the same
/// frame.
/// </summary>
[DefaultExecutionOrder(1000)]
sealed class ArenaHealthbarFacing : MonoBehaviour
{
    /// <summary>
    /// Private fields of the game's bar, read by reflection to rebuild its scale for tower bars.
    /// </summary>
    static readonly FieldInfo NativeScale = AccessTools.Field(typeof(Landfall.TABC.TABCUnitUI), "startScale");
    static readonly FieldInfo SizeMultiplier = AccessTools.Field(typeof(Landfall.TABC.TABCUnitUI), "currSizeMultiplier");
    /// <summary>
    /// Holds only side-0 views; side-1 views reach the unit through the side-0 view's OtherView.
    /// </summary>
    internal static readonly Dictionary<Landfall.TABS.Unit, Landfall.TABC.TABCUnitUI> Bars = new Dictionary<Landfall.TABS.Unit, Landfall.TABC.TABCUnitUI>();
    internal static readonly HashSet<ArenaHealthbarFacing> Active = new HashSet<ArenaHealthbarFacing>();
    internal Landfall.TABS.Unit Unit;
    internal int Side;
    internal GameObject OtherView;
    internal Landfall.TABC.TABCUnitUI View;

    void OnEnable() { Active.Add(this); }
    void OnDisable() { Active.Remove(this); }

    void OnDestroy()
    {
        // Removes the entry only if it still points at this view, so a newer bar registered for
        // the same unit is kept.
        if (Side == 0 && Unit != null && Bars.TryGetValue(Unit, out var view) && view == View) Bars.Remove(Unit);
        if (OtherView) Destroy(OtherView);
    }

    void LateUpdate()
    {
        // Only towers with an activated king are placed again here; every arena bar is already
        // placed from the LateUpdate prefix.
        if (!Unit || !View || !ArenaSession.Current) return;
        var tower = Unit.GetComponent<ArenaTower>();
        if (tower && tower.KingActivated) Place(ArenaSession.Current.CameraForSide(Side));
    }

    internal void Place(Camera camera)
    {
        if (!Unit || !Unit.data) return;
        // Bars of tower defenders are switched off rather than placed.
        if (ArenaTowerDefender.Is(Unit)) { gameObject.SetActive(false); return; }

        var tower = Unit.GetComponent<ArenaTower>();
        var head = Unit.data.head ? Unit.data.head : Unit.data.mainRig ? Unit.data.mainRig.transform : null;
        if (!head) return;
        var placed = Unit.GetComponent<ArenaPlaceableBuilding>();
        var world = tower ? tower.BarPosition : placed ? placed.BarPosition : head.position + Vector3.up * 1.2f;
        // Reads as (menu open) or no camera or (tower destroyed) or point behind the camera;
        // hidden bars are parked far below the scene instead of disabled.
        if (ArenaSession.Current && ArenaSession.Current.MenuOpen || !camera || tower && tower.Destroyed ||
            camera.transform.InverseTransformPoint(world).z <= 0f)
        { transform.position = Vector3.down * 1000f; return; }

        if (tower && View && !Unit.data.Dead)
        {
            // Enlarges a living tower's bar to 2.86 times the game's own scaled size.
            transform.localScale = (Vector3)NativeScale.GetValue(View) * (float)SizeMultiplier.GetValue(View) * 2.86f;
            // Placed here first so BarHalfSize measures the bar at the tower with its new scale
            // before a layout is chosen.
            transform.SetPositionAndRotation(world, camera.transform.rotation);
            // Index / 3 equal to Side marks a tower of the viewing side, e.g. index 4 gives side
            // 1.
            if (tower.Index / 3 == Side) world = ArenaTowerBarLayout.BehindOwnTower(camera, tower.BodyBounds, Side);
            else if (tower.KingActivated) world = ArenaTowerBarLayout.AboveCannon(camera, tower.CannonBounds, tower.BodyBounds, BarHalfSize(camera));
            else world = ArenaTowerBarLayout.AboveSilhouette(camera, tower.VisualBounds, world, BarHalfSize(camera).y);
        }
        // Tower bars copy the camera rotation and stay parallel to the screen; other bars turn to
        // face away from the camera position.
        transform.SetPositionAndRotation(world, tower ? camera.transform.rotation : Quaternion.LookRotation(world - camera.transform.position));
    }

    readonly Vector3[] barCorners = new Vector3[4];

    Vector2 BarHalfSize(Camera camera)
    {
        if (!View.m_HealthBar) return Vector2.zero;
        View.m_HealthBar.rectTransform.GetWorldCorners(barCorners);
        var minX = float.PositiveInfinity;
        var maxX = float.NegativeInfinity;
        var minY = float.PositiveInfinity;
        var maxY = float.NegativeInfinity;
        foreach (var corner in barCorners)
        {
            var screen = camera.WorldToScreenPoint(corner);
            minX = Mathf.Min(minX, screen.x); maxX = Mathf.Max(maxX, screen.x);
            minY = Mathf.Min(minY, screen.y); maxY = Mathf.Max(maxY, screen.y);
        }
        // Projects the fill image's corners to screen and returns 0.7 of its pixel width and
        // height, e.g. a 200×20 box gives (140, 14); no fill image gives zero.
        return new Vector2((maxX - minX) * 0.7f, (maxY - minY) * 0.7f);
    }

    TextMeshProUGUI towerNumbers;
    int shownHealth = -1, shownMaximum = -1;

    internal void UpdateTowerNumbers(Landfall.TABC.TABCUnitUI bar)
    {
        var tower = Unit ? Unit.GetComponent<ArenaTower>() : null;
        if (!tower || !bar.m_HealthBar) return;
        // Built once per component, stretched over the fill image and put on the same layer as its
        // bar.
        if (!towerNumbers)
        {
            // Hides existing text children with this name so only these numbers show on the bar.
            foreach (var text in bar.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (text.name == "BetterHealthbarsText") text.gameObject.SetActive(false);
            var go = new GameObject("Arena tower health numbers", typeof(RectTransform));
            go.layer = 30 + Side;
            var rect = (RectTransform)go.transform;
            rect.SetParent(bar.m_HealthBar.rectTransform, false);
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
            towerNumbers = go.AddComponent<TextMeshProUGUI>();
            towerNumbers.font = bar.Nameplate && bar.Nameplate.font ? bar.Nameplate.font : TMP_Settings.defaultFontAsset;
            towerNumbers.alignment = TextAlignmentOptions.Center;
            towerNumbers.color = Color.white;
            towerNumbers.fontStyle = FontStyles.Bold;
            towerNumbers.enableWordWrapping = false;
            towerNumbers.raycastTarget = false;
            towerNumbers.enableAutoSizing = true;
            towerNumbers.fontSizeMin = 8f; towerNumbers.fontSizeMax = 36f;
            // Counts each time the number text is created.
            ForegroundRevision++;
        }
        var health = Mathf.CeilToInt(tower.Health);
        var maximum = Mathf.CeilToInt(tower.Maximum);
        // Values are rounded up, so 123.2 of 500 shows "124 / 500", and the text is set again only
        // when a rounded value changes.
        if (health == shownHealth && maximum == shownMaximum) return;
        shownHealth = health; shownMaximum = maximum;
        towerNumbers.text = health + " / " + maximum;
    }

    internal int ForegroundRevision;
}

[HarmonyPatch(typeof(Landfall.TABC.TABCUnitUI), "Init")]
static class ArenaHealthbarInitPatch
{
    /// <summary>
    /// Set only during the nested Init, telling the re-entered Postfix that it is building the
    /// side-1 view.
    /// </summary>
    static bool creatingSecondView;

    static void Postfix(Landfall.TABC.TABCUnitUI __instance, Landfall.TABS.Unit unit)
    {
        if (!MelneRen.Selected || !ArenaSession.Current) return;
        var facing = __instance.GetComponent<ArenaHealthbarFacing>();
        if (!facing) facing = __instance.gameObject.AddComponent<ArenaHealthbarFacing>();
        facing.Unit = unit; facing.View = __instance; facing.Side = creatingSecondView ? 1 : 0;
        foreach (var child in __instance.GetComponentsInChildren<Transform>(true))
            child.gameObject.layer = 30 + facing.Side;
        ArenaHealthbarCanvases.Attach(facing);
        // The side-1 view stops here, so only the side-0 view is registered and spawns a copy.
        if (creatingSecondView) return;
        ArenaHealthbarFacing.Bars[unit] = __instance;
        var bars = ServiceLocator.GetService<UnitHealthbars>();
        var prefab = bars ? AccessTools.Field(typeof(UnitHealthbars), "healthBar").GetValue(bars) as GameObject : null;
        if (!prefab) return;
        try
        {
            creatingSecondView = true;
            // Init on the copy re-enters this Postfix with the flag set, which makes the copy side
            // 1.
            facing.OtherView = Object.Instantiate(prefab);
            facing.OtherView.GetComponent<Landfall.TABC.TABCUnitUI>().Init(unit);
        }
        finally
        {
            creatingSecondView = false;
            // Runs even if the nested Init throws, after the flag is cleared, and binds the unit
            // to the side-0 view last.
            unit.InitializeHealthBar(__instance);
        }
    }
}

[HarmonyPatch(typeof(Landfall.TABC.TABCUnitUI), "LateUpdate")]
static class ArenaHealthbarValuePatch
{
    static readonly System.Reflection.MethodInfo Scale = AccessTools.Method(typeof(Landfall.TABC.TABCUnitUI), "CheckForCorrectScaling");
    /// <summary>
    /// Open-instance delegate to the private scaling method, called once per frame for each arena
    /// bar.
    /// </summary>
    static readonly System.Action<Landfall.TABC.TABCUnitUI> CheckScale = (System.Action<Landfall.TABC.TABCUnitUI>)System.Delegate.CreateDelegate(typeof(System.Action<Landfall.TABC.TABCUnitUI>), Scale);
    static readonly FieldInfo Done = AccessTools.Field(typeof(Landfall.TABC.TABCUnitUI), "done");

    static bool Prefix(Landfall.TABC.TABCUnitUI __instance)
    {
        if (!ArenaSession.Current) return true;
        var facing = __instance.GetComponent<ArenaHealthbarFacing>();
        if (!facing) return true;
        // A bar whose unit or unit data is gone destroys itself and skips the original.
        if (!facing.Unit || !facing.Unit.data) { Object.Destroy(__instance.gameObject); return false; }
        CheckScale(__instance);
        var doneField = Done;
        // The private done flag makes the out animation play once.
        if (facing.Unit.data.Dead && !(bool)doneField.GetValue(__instance))
        {
            __instance.GetComponent<CodeAnimation>()?.PlayOut();
            doneField.SetValue(__instance, true);
        }
        facing.Place(ArenaSession.Current.CameraForSide(facing.Side));
        // Skips the game's LateUpdate; Harmony still runs the Postfix below.
        return false;
    }

    static void Postfix(Landfall.TABC.TABCUnitUI __instance)
    {
        if (!ArenaSession.Current) return;
        var facing = __instance.GetComponent<ArenaHealthbarFacing>();
        if (!facing || !facing.Unit || !facing.Unit.data) return;
        var data = facing.Unit.data;
        // Keeps the fill in 0..1; a max health of zero or less gives an empty bar.
        var fraction = data.maxHealth > 0f ? Mathf.Clamp01(data.health / data.maxHealth) : 0f;
        if (__instance.m_HealthBar) __instance.m_HealthBar.fillAmount = fraction;
        // The trailing bar closes 5 × deltaTime of its gap each frame, e.g. 10% at a deltaTime of
        // 0.02.
        if (__instance.m_WhiteHealthBar) __instance.m_WhiteHealthBar.fillAmount = Mathf.Lerp(__instance.m_WhiteHealthBar.fillAmount, fraction, Time.deltaTime * 5f);
        facing.UpdateTowerNumbers(__instance);
    }
}

[HarmonyPatch(typeof(UnitHealthbars), "HandleUnitSpawned")]
static class ArenaEnsureUnitHealthbar
{
    static void Postfix(UnitHealthbars __instance, Landfall.TABS.Unit unit)
    {
        if (!MelneRen.Selected || !ArenaSession.Current || !unit) return;
        // A destroyed view left in the map counts as missing, so a new bar is made.
        if (ArenaHealthbarFacing.Bars.TryGetValue(unit, out var bar) && bar) return;
        var prefab = AccessTools.Field(typeof(UnitHealthbars), "healthBar").GetValue(__instance) as GameObject;
        if (!prefab) return;
        // This Init passes through the Init postfix, which builds both side views.
        Object.Instantiate(prefab).GetComponent<Landfall.TABC.TABCUnitUI>().Init(unit);
    }
}
