/*
 * Registers the plugin, applies its Harmony patches, adds a main-menu launcher, and turns a copy
 * of the base temple map into the arena map. A launch sets MelneRenGameMode and loads the private
 * map asset. The scene-manager patches then set Selected, swap the arena name for the base scene,
 * and report a placeholder current map. A loading-screen patch can hand the hiding of the loading
 * screen to loadGate. Once GameScene loads, PrepareArena builds the geometry, waits for the water
 * environment, configures the cameras, creates the session and waits for the deck before
 * completing the gate. Every wait rechecks the load generation, and a failure sends the game back
 * to the main menu.
 */
using BepInEx;
using BepInEx.Bootstrap;
using DM;
using Dummiesman;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEntities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

[BepInPlugin(Id, "MelneRen", "1.1.303")]
[BepInDependency("me.fern.toyBox", "2.0.0")]
[BepInDependency("ixmeren.tabs.better_tracing", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("ixmeren.melneren.unit_runtime", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("me.fern.damageIndicator", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class MelneRen : BaseUnityPlugin
{
    public const string Id = "ixmeren.melneren";
    public const string MapName = "MelneRen";
    /// <summary>
    /// The scene actually loaded for the arena. SceneAliasPatch swaps the arena name for it, and
    /// CurrentNamePatch maps it back.
    /// </summary>
    public const string BaseMap = "05_AsiaTemple_VC";
    /// <summary>
    /// Scales the placement camera offset in ConfigureCamera.
    /// </summary>
    public const float MapScale = 0.66095996f;
    /// <summary>
    /// MapIdPatch answers lookups for this ID with the private asset.
    /// </summary>
    public static readonly DatabaseID MapId = new DatabaseID(1739210401, 1);
    internal static MelneRen Instance;
    public static MapAsset Asset;
    /// <summary>
    /// True while the arena map is being loaded or played. SelectPatch sets it; LeavePatch and
    /// failed launches clear it.
    /// </summary>
    internal static bool Selected;
    /// <summary>
    /// While this is set, CurrentNamePatch reports a placeholder instead of the real current map.
    /// SceneAliasPatch clears it as soon as scene loading begins.
    /// </summary>
    internal static bool ForceFullLoad;
    private string assetDir;
    private GameObject arenaRoot;
    private ArenaLoadingScreen loading;
    /// <summary>
    /// PrepareArena keeps the generation it started with and stops as soon as IsCurrent rejects
    /// that number.
    /// </summary>
    private readonly ArenaLoadGate loadGate = new();
    private float loadStartedAt;
    /// <summary>
    /// The generation that PrepareArena was last started for; -1 means none. It stops a repeated
    /// GameScene load from building the same generation twice.
    /// </summary>
    private int buildingGeneration = -1;
    /// <summary>
    /// Keeps a second launch coroutine from being queued while one is already waiting.
    /// </summary>
    private bool menuLaunchQueued;
    private ArenaMainMenu mainMenu;
    private readonly ArenaSteamInput steamInput = new();
    private readonly ArenaForeignOverlays overlays = new();
    /// <summary>
    /// Remembers that overlays were hidden, so Restore runs once after the arena is left.
    /// </summary>
    private bool hidingOverlays;

    /// <summary>
    /// Converts each axis with ArenaMapScale: x and z share the horizontal rule, and y uses the
    /// height rule.
    /// </summary>
    internal static Vector3 MapPosition(Vector3 point)
    {
        return new Vector3(
            ArenaMapScale.Horizontal(point.x),
            ArenaMapScale.Height(point.y),
            ArenaMapScale.Horizontal(point.z));
    }

    /// <summary>
    /// False when there is no plugin instance; otherwise true while the gate has a pending load or
    /// the loading screen is visible.
    /// </summary>
    internal static bool Loading => Instance && (Instance.loadGate.Pending || Instance.loading && Instance.loading.Visible);
    internal static void ReportLoading(float progress, string label, string detail = "")
    {
        Instance?.loading?.Report(progress, label, detail);
    }
    internal static float PreparationProgress
    {
        // Reports 1 when there is no instance or no loading screen.
        get => Instance && Instance.loading ? Instance.loading.TargetProgress : 1f;
    }
    internal static void ShowRemainingLoading()
    {
        Instance?.loading?.ShowRemaining();
    }
    internal static IEnumerator FinishPreparation()
    {
        // Unlike the other helpers, this one requires an existing Instance that has a loading
        // screen.
        return Instance.loading.Finish();
    }
    internal static void BeginDeckPreparation()
    {
        if (!Instance) return;
        Instance.loading.Begin();
        Instance.loading.HideForDeck();
    }
    internal static void PreparationFailed(Exception error)
    {
        Instance?.FailLoad(error);
    }

    private void Awake()
    {
        // Instance is set first because the static helpers and the patches all go through it.
        Instance = this;
        ArenaConsoleWindow.Minimize();
        Logger.LogInfo("BepInEx console window: " + ArenaConsoleWindow.Result);
        loading = gameObject.AddComponent<ArenaLoadingScreen>();
        assetDir = Path.Combine(Path.GetDirectoryName(Info.Location), "Assets");
        var harmony = new Harmony(Id);
        // Applies every Harmony patch in this assembly, including the ones below. The tracing
        // integration is optional, so a failure there is logged as a warning and startup
        // continues.
        harmony.PatchAll(typeof(MelneRen).Assembly);
        ArenaNavigationIsolation.Install(harmony);
        try { Tabs.PersistentHealth.Mod.ArenaTracingServices.Install(harmony); }
        catch (Exception error) { Logger.LogWarning("Arena customization integration: " + error); }
        mainMenu = new ArenaMainMenu(
            LaunchFromMainMenu,
            message => Logger.LogInfo(message));
        Logger.LogInfo("MelneRen enabled; ToyBox dependency loaded.");
    }

    private void OnDestroy()
    {
        ArenaNavigationIsolation.Release();
        Tabs.PersistentHealth.Mod.ArenaTracingServices.Release();
        ArenaPreviewCache.Dispose();
        ArenaWhirlpoolAssets.Release();
        ArenaBoulderAssets.Release();
        ArenaBombAssets.Release();
        ArenaLightningAssets.Release();
        ArenaSolarAssets.Release();
        ArenaGoldMineAssets.Release();
        ArenaMysteriousBarrelsBurst.ClearAll();
        ArenaMysteriousBarrelsAssets.Release();
        ArenaNecromancyAssets.Release();
        ArenaNecromancyFlow.Clear();
        ArenaMummyCoffinFall.ClearAll();
        ArenaMummyCoffinAssets.Release();
    }

    internal void LogBuilding(string message, bool error = false)
    {
        if (error) Logger.LogError(message);
        else Logger.LogInfo(message);
    }

    /// <summary>
    /// Built once and cached in Asset. It clones the base map asset and clears its secret flag,
    /// type and index. It then gives the clone a shallow-copied entity carrying MapId and an empty
    /// unlock key, written into the private m_entity field by reflection. Returns null when the
    /// content database has no base map.
    /// </summary>
    internal static MapAsset GetOrCreatePrivateMap()
    {
        if (Asset) return Asset;
        var host = ContentDatabase.Instance().GetAllMapAssetsOrdered().FirstOrDefault(m => m.MapName == BaseMap);
        if (!host) return null;
        Asset = UnityEngine.Object.Instantiate(host);
        Asset.name = "MelneRen";
        Asset.MapName = MapName;
        Asset.m_isSecret = false;
        Asset.m_MapType = default(MapAsset.MapType);
        Asset.m_mapIndex = -1;
        var entity = host.Entity.ShallowCopy();
        entity.Name = "MelneRen";
        entity.GUID = MapId;
        entity.SetUnlockKey("");
        var imageData = new Texture2D(2, 2);
        // The icon is replaced only when preview.png decodes; LoadImage resizes the 2x2 texture to
        // the image's size.
        if (ImageConversion.LoadImage(imageData, File.ReadAllBytes(Path.Combine(Instance.assetDir, "preview.png"))))
            entity.SetSpriteIcon(Sprite.Create(imageData, new Rect(0, 0, imageData.width, imageData.height), new Vector2(.5f, .5f)));
        AccessTools.Field(typeof(MapAsset), "m_entity").SetValue(Asset, entity);
        Instance.Logger.LogInfo("Created private MelneRen map for the main-menu launcher.");
        return Asset;
    }

    /// <summary>
    /// Polls the menu every 0.2 s of real time for the plugin's whole life. An exception is logged
    /// and polling carries on at the next tick.
    /// </summary>
    private IEnumerator Start()
    {
        while (true)
        {
            try { mainMenu.Tick(); }
            catch (Exception error) { Logger.LogError("MelneRen menu setup failed: " + error); }
            yield return new WaitForSecondsRealtime(.2f);
        }
    }

    private void LaunchFromMainMenu()
    {
        // Ignored when a launch is already queued or the current scene is not the main menu.
        if (menuLaunchQueued || !TABSSceneManager.IsInMainMenuScene()) return;
        menuLaunchQueued = true;
        StartCoroutine(LaunchWhenMenuReady());
    }

    private IEnumerator LaunchWhenMenuReady()
    {
        // Waits up to 15 real seconds for the menu scene to finish loading. It launches only if
        // the game is still on the menu and no longer loading. The finally block clears the queue
        // flag on every exit, including yield break.
        float deadline = Time.realtimeSinceStartup + 15f;
        while (TABSSceneManager.IsLoading && TABSSceneManager.IsInMainMenuScene()
            && Time.realtimeSinceStartup < deadline)
            yield return null;
        try
        {
            if (!TABSSceneManager.IsInMainMenuScene()) yield break;
            if (TABSSceneManager.IsLoading)
            {
                Logger.LogWarning("MelneRen launch cancelled: the native menu is still loading. The button can be retried.");
                yield break;
            }
            // State left from an earlier load is reset first; SelectPatch sets Selected again when
            // LoadMap receives the arena map.
            loadGate.Cancel();
            Selected = false;
            ForceFullLoad = false;
            MapAsset map = GetOrCreatePrivateMap();
            if (!map) { Logger.LogError("MelneRen map is unavailable."); yield break; }
            StartArenaMap(map);
        }
        finally { menuLaunchQueued = false; }
    }

    internal static void ReloadArena()
    {
        // Falls back to the main menu when there is no instance or the map cannot be built.
        MapAsset map = Instance ? GetOrCreatePrivateMap() : null;
        if (map) Instance.StartArenaMap(map);
        else TABSSceneManager.LoadMainMenu();
    }

    private void StartArenaMap(MapAsset map)
    {
        try
        {
            CampaignPlayerDataHolder.StartedPlayingSandbox();
            ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>()
                .SetGameMode<MelneRenGameMode>();
            TABSSceneManager.LoadMap(map, true);
            Logger.LogInfo("MelneRen launched from an explicit main-menu selection.");
        }
        catch (Exception error)
        {
            loadGate.Cancel();
            Selected = false;
            ForceFullLoad = false;
            Logger.LogError("Could not launch MelneRen: " + error);
            TABSSceneManager.LoadMainMenu();
        }
    }

    /// <summary>
    /// Called from SelectPatch and LeavePatch. Entering the arena begins a gate, starts the load
    /// timer and begins the loading screen in its deck-hidden mode; leaving cancels both.
    /// </summary>
    internal void BeginTransition(bool arena)
    {
        ArenaNavigationIsolation.SetArena(arena);
        ArenaBetterTracing.SetArena(arena);
        if (arena) { loadGate.Begin(); loadStartedAt = Time.realtimeSinceStartup; loading.Begin(); loading.HideForDeck(); }
        else { loadGate.Cancel(); loading.Cancel(); }
    }

    internal bool DeferLoadingScreen(LoadingScreenHandler handler, Action onFinished)
    {
        // Returns true only while the arena is selected and the gate accepts the deferral.
        // ArenaLoadingScreenPatch then skips the native HideLoadingScreen.
        return Selected && loadGate.Defer( handler.HideLoadingScreen, onFinished);
    }

    internal void OnGameSceneLoaded()
    {
        // Starts preparation at most once per gate generation, and only while an arena load is
        // pending.
        if (!Selected || !loadGate.Pending || buildingGeneration == loadGate.Generation) return;
        buildingGeneration = loadGate.Generation;
        StartCoroutine(PrepareArena(buildingGeneration));
    }

    private bool IsCurrentLoad(int generation)
    {
        return Selected && loadGate.IsCurrent(generation);
    }

    private IEnumerator PrepareArena(int generation)
    {
        yield return null;
        if (!IsCurrentLoad(generation)) yield break;
        ReportLoading(.1f, "Loading arena");
        ArenaNativeWater environment = null;
        Exception failure = null;
        // Build is wrapped in try/catch, and C# does not allow a yield inside a try block that has
        // a catch clause. So the error is stored here and handled after the block.
        try { environment = Build(); }
        catch (Exception error) { failure = error; }
        if (failure != null) { FailLoad(failure); yield break; }
        // Checks every frame until the environment is Ready or reports a Failure, and exits
        // quietly if a newer or cancelled load replaces this one. A destroyed environment ends the
        // loop and counts as a failure.
        while (environment && !environment.Ready && environment.Failure == null)
        {
            if (!IsCurrentLoad(generation)) yield break;
            yield return null;
        }
        if (!IsCurrentLoad(generation)) yield break;
        if (!environment || environment.Failure != null)
        {
            FailLoad(environment ? environment.Failure
                : new InvalidOperationException("Arena environment was removed during loading."));
            yield break;
        }
        ArenaSession session = null;
        ReportLoading(.2f, "Preparing deck selection");
        try
        {
            ConfigureCamera();
            // Pushes pending transform changes to the physics scene before the session is created
            // on the new arena.
            Physics.SyncTransforms();
            session = arenaRoot.AddComponent<ArenaSession>();
            session.Initialize(Path.GetDirectoryName(Info.Location), steamInput);
        }
        catch (Exception error) { failure = error; }
        if (failure != null) { FailLoad(failure); yield break; }
        while (session && !session.DeckReady && session.Failure == null)
        {
            if (!IsCurrentLoad(generation)) yield break;
            yield return null;
        }
        if (!IsCurrentLoad(generation)) yield break;
        if (!session || session.Failure != null)
        {
            FailLoad(session ? session.Failure
                : new InvalidOperationException("Arena session was removed during loading."));
            yield break;
        }
        // The gate completes only once the deck is ready; troop previews are not waited for.
        loading.HideForDeck();
        loadGate.Complete(generation);
        Logger.LogInfo("MelneRen deck selection available after " + (Time.realtimeSinceStartup - loadStartedAt).ToString("F2") + " seconds; troop previews continue preparing in the background.");
    }

    private void FailLoad(Exception exception)
    {
        Logger.LogError("Arena construction failed: " + exception);
        loadGate.Cancel();
        TABSSceneManager.LoadMainMenu();
    }

    /// <summary>
    /// Creates the arena root in the base scene and loads three OBJ layers under it, each placed at
    /// y 12 with identity rotation and unit scale. The order matters: Structure must load before
    /// the bridge collision, the skins and the environment use it.
    /// </summary>
    private ArenaNativeWater Build()
    {
        arenaRoot = new GameObject("MelneRen");
        SceneManager.MoveGameObjectToScene(arenaRoot, SceneManager.GetSceneByName(BaseMap));
        ToyBox.ToyBuilding structure = null;
        ToyBox.ToyBuilding details = null;
        foreach (string layer in new[] { "Structure", "Details", "KingActivation" })
        {
            // Before the KingActivation layer loads, objects under arenaRoot with any of the four
            // king names are disabled and renamed with a backup suffix. Only the Structure and
            // Details layers exist under the root at that point.
            if (layer == "KingActivation")
                foreach (Transform st in arenaRoot.GetComponentsInChildren<Transform>(true))
                    if (st.name == "RED_03_King" || st.name == "BLUE_03_King"
                        || st.name == "RED_06_King_Cannon" || st.name == "BLUE_06_King_Cannon")
                    { st.gameObject.SetActive(false); st.name += "__OriginalStaticBackup"; }
            string path = Path.Combine(assetDir, "MelneRen_" + layer + ".obj");
            GameObject child = new OBJLoader().Load(path);
            child.name = "MelneRen " + layer;
            child.transform.SetParent(arenaRoot.transform, false);
            child.transform.position = new Vector3(0f, 12f, 0f);
            child.transform.rotation = Quaternion.identity;
            child.transform.localScale = Vector3.one;
            var building = child.AddComponent<ToyBox.ToyBuilding>();
            building.path = path;
            // Structure and KingActivation count as map layers with colliders, while Details is
            // visual only; physics stays off for all three.
            bool physicalLayer = layer != "Details";
            building.IsMapLayer = physicalLayer;
            building.CollidersEnabled = physicalLayer;
            building.PhysicsEnabled = false;
            if (layer == "Structure") structure = building;
            if (layer == "Details") details = building;
        }
        ArenaBridgeCollision.Apply(structure);
        arenaRoot.AddComponent<ArenaMapSkins>()
            .Initialize(structure.gameObject, details.gameObject, assetDir);
        ArenaKingActivation.Load(arenaRoot, assetDir);
        ArenaTowerDamage.Load(arenaRoot, assetDir);
        var environment = arenaRoot.AddComponent<ArenaNativeWater>();
        environment.Initialize(structure);
        arenaRoot.AddComponent<ArenaBattleHud>();
        Logger.LogInfo("MelneRen geometry loaded automatically from private mod assets.");
        return environment;
    }

    /// <summary>
    /// Points the map settings and every movement camera at a centre of (0, 12, 0) with radius
    /// 82.62. The squared radius, about 6826, is stored too. Private fields are written by
    /// reflection.
    /// </summary>
    private void ConfigureCamera()
    {
        Vector3 center = new Vector3(0f, 12f, 0f);
        float mapRadius = 82.62f;
        if (MapSettings.Instance)
        {
            MapSettings.Instance.m_mapCenter = center;
            MapSettings.Instance.m_mapRadius = mapRadius;
            MapSettings.Instance.teamBorder = 0f;
        }
        foreach (CameraMovement movement in UnityEngine.Object.FindObjectsOfType<CameraMovement>())
        {
            AccessTools.Field(typeof(CameraMovement), "m_mapCenter").SetValue(movement, center);
            AccessTools.Field(typeof(CameraMovement), "m_mapRadius").SetValue(movement, mapRadius);
            AccessTools.Field(typeof(CameraMovement), "m_mapRadiusSqr").SetValue(movement, mapRadius * mapRadius);
            movement.Velocity = Vector3.zero;
        }
        foreach (SandboxPlacementCamera placement in UnityEngine.Object.FindObjectsOfType<SandboxPlacementCamera>())
        {
            // Example: the offset (0, 71.5, -72.5) times MapScale puts the camera at about (0,
            // 59.26, -47.92), looking at the centre. That pose is also saved as the camera's
            // default and start pose.
            Vector3 cameraPosition = center + new Vector3(0f, 71.5f, -72.5f) * MapScale;
            placement.transform.position = cameraPosition;
            placement.transform.LookAt(center);
            AccessTools.Field(typeof(SandboxPlacementCamera), "placementDefaultPos").SetValue(placement, cameraPosition);
            AccessTools.Field(typeof(SandboxPlacementCamera), "cameraPlacementStartPosition").SetValue(placement, cameraPosition);
            AccessTools.Field(typeof(SandboxPlacementCamera), "m_freelookStartRotation").SetValue(placement, placement.transform.rotation);
        }
    }

    private void LateUpdate()
    {
        // Hides foreign overlays on every frame while the arena is selected. Restore runs once, on
        // the first frame after Selected turns false.
        if (Selected)
        {
            hidingOverlays = true;
            overlays.Hide();
        }
        else if (hidingOverlays)
        {
            hidingOverlays = false;
            overlays.Restore();
        }
    }

    private void OnApplicationQuit() { steamInput.Shutdown(); }
}

[HarmonyPatch(typeof(LandfallContentDatabase), nameof(LandfallContentDatabase.GetMapAsset))]
internal static class MapIdPatch
{
    private static bool Prefix(DatabaseID id, ref MapAsset __result)
    {
        // Other IDs fall through to the original; MapId returns the private asset and skips it.
        if (id != MelneRen.MapId) return true;
        __result = MelneRen.GetOrCreatePrivateMap(); return false;
    }
}

[HarmonyPatch(typeof(TABSSceneManager), nameof(TABSSceneManager.LoadMap))]
internal static class SelectPatch
{
    private static void Prefix(MapAsset map)
    {
        // Does nothing while a load is under way or when map is null. Example cases: base→arena,
        // arena→arena and arena→other all set ForceFullLoad (the last because Selected is still
        // true then), while other→other leaves it false.
        if (TABSSceneManager.IsLoading || !map) return;
        bool arena = map.MapName == "MelneRen";
        MelneRen.ForceFullLoad = arena || MelneRen.Selected;
        MelneRen.Selected = arena;
        MelneRen.Instance?.BeginTransition(arena);
    }
}

[HarmonyPatch(typeof(TABSSceneManager), nameof(TABSSceneManager.GetCurrentMap))]
internal static class CurrentNamePatch
{
    private static void Postfix(ref string __result)
    {
        // While ForceFullLoad is set, the placeholder name is returned. Otherwise, with the arena
        // selected, the base scene's name is reported as the arena's.
        if (MelneRen.ForceFullLoad) __result = "MelneRen_ForceSceneReload";
        else if (MelneRen.Selected && __result == "05_AsiaTemple_VC") __result = "MelneRen";
    }
}

[HarmonyPatch(typeof(TABSSceneManager), "LoadMapAndGameScenes")]
internal static class SceneAliasPatch
{
    private static void Prefix(ref string mapName)
    {
        // Clears ForceFullLoad once scene loading starts. For the arena name, it loads the base
        // scene instead and writes the expected scene and a false same-level flag into the
        // manager's static fields.
        MelneRen.ForceFullLoad = false;
        if (mapName != "MelneRen") return;
        mapName = "05_AsiaTemple_VC";
        AccessTools.Field(typeof(TABSSceneManager), "m_ExpectedScene").SetValue(null, mapName);
        AccessTools.Field(typeof(TABSSceneManager), "m_LoadedSameLevel").SetValue(null, false);
    }
}

[HarmonyPatch(typeof(TABSSceneManager), nameof(TABSSceneManager.GetCurrentMapAsset))]
internal static class CurrentAssetPatch
{
    private static void Postfix(ref MapAsset __result)
    {
        // The private asset is reported only while the arena is selected and the base scene is the
        // active one.
        if (MelneRen.Selected && SceneManager.GetActiveScene().name == MelneRen.BaseMap)
            __result = MelneRen.Asset;
    }
}

[HarmonyPatch(typeof(TABSSceneManager), nameof(TABSSceneManager.LoadScene))]
internal static class LeavePatch
{
    private static void Prefix()
    {
        // Any LoadScene call clears the arena state and cancels the gate.
        MelneRen.Selected = false;
        MelneRen.ForceFullLoad = false;
        MelneRen.Instance?.BeginTransition(false);
    }
}

[HarmonyPatch(typeof(TABSSceneManager), "OnSceneLoaded")]
internal static class ArenaSceneReadyPatch
{
    private static void Postfix(Scene scene)
    {
        // A finished GameScene load is what triggers PrepareArena.
        if (scene.name == "GameScene") MelneRen.Instance?.OnGameSceneLoaded();
    }
}

[HarmonyPatch(typeof(LoadingScreenHandler), nameof(LoadingScreenHandler.HideLoadingScreen))]
internal static class ArenaLoadingScreenPatch
{
    private static bool Prefix(LoadingScreenHandler __instance, Action onFinished)
    {
        // Returning false skips the native hide whenever the plugin has deferred it.
        return !MelneRen.Instance || !MelneRen.Instance.DeferLoadingScreen(__instance, onFinished);
    }
}

/// <summary>
/// The empty overrides keep the base sandbox mode's update, team-cleared and winner logic from
/// running. Entering placement resets MatchOver and opens the curtains when a controller exists.
/// </summary>
public sealed class MelneRenGameMode : Landfall.TABS.GameMode.SandboxGameMode
{
    public override void Update() { }

    public override void OnEnterPlacementState()
    {
        MatchOver = false;
        if (CurtainController) CurtainController.OpenCurtains();
    }

    public override void OnEnterBattleState()
    {
        Brush?.OnEnterBattleState();
    }

    public override void OnClearedTeam(Team team) { }
    public override void DecideWinner(Team winningTeam, string subText) { }
    public override void OnWinnerDecided(Team winningTeam, string subText) { }
}

[HarmonyPatch(typeof(Landfall.TABS.GameMode.GameModeService), nameof(Landfall.TABS.GameMode.GameModeService.IsGameModeRestricted))]
internal static class ArenaFixedRulesPatch
{
    private static void Postfix(Landfall.TABS.GameMode.GameModeService __instance, ref bool __result)
    {
        // Forces a restricted result while MelneRenGameMode is current; any other mode keeps the
        // original answer.
        if (__instance.CurrentGameMode is MelneRenGameMode) __result = true;
    }
}
