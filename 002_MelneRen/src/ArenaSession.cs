/*
 * Runs a two-player local arena match inside the game's sandbox scene as a Unity component.
 * Initialize builds the cameras, HUDs, card assets, input devices and sounds, then the
 * PrepareMatch coroutine preloads per-side troop previews (once) and spawns six towers, adding two
 * defenders to each princess tower. Each frame Update calls Tick, which gathers raw-device,
 * controller and Steam remote-guest input and then branches on the match phase: mode picking,
 * draft or deck building and map choice, live play with card purchases, and tiebreaker or results.
 * LateUpdate and OnGUI then draw HUDs, names, cursors and errors from the same shared state:
 * match, decks, input.Seats, towers and spawned. Fail records the first error, and Restore
 * (reached from Leave, ReloadForCards or OnDisable) tears everything down and returns the cursor
 * to its saved state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DM;
using GamepadUI.StateManager.Core;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using TFBGames;
using Unity.Entities;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed class ArenaSession : MonoBehaviour
{
    /// <summary>
    /// Indexed by the integer value of the chosen mode and used only for the map menu title; an
    /// index outside this array falls back to a fixed title.
    /// </summary>
    static readonly string[] ModeNames = {"NORMALS", "DRAFT", "RNG DRAFT"};

    readonly ArenaLocalInput input = new ArenaLocalInput();
    readonly ArenaMenuInputGate menuInput = new ArenaMenuInputGate();
    readonly ArenaControllers controllers = new ArenaControllers();
    readonly ArenaRemotePlayers remote = new ArenaRemotePlayers();
    /// <summary>
    /// One card HUD per side, where index 0 is the red team and index 1 the blue team, matching the
    /// RED/BLUE tower prefixes. The HUDs are created in Initialize, so they are null before it
    /// runs.
    /// </summary>
    readonly ArenaCardHud[] cards = new ArenaCardHud[2];
    /// <summary>
    /// Per-side deck choices. While a bot plays blue, slot 1 holds the bot's deck and the human
    /// blue deck waits in humanBlueDeck.
    /// </summary>
    readonly ArenaDeckSelection[] decks = {new ArenaDeckSelection(), new ArenaDeckSelection()};
    /// <summary>
    /// Mode to start once a map is picked from the lobby; -1 means nothing is queued.
    /// </summary>
    int mapMode = -1;
    /// <summary>
    /// Synthetic seat fed from the operating-system mouse while seat 0 has no paired device (see
    /// SystemPointer).
    /// </summary>
    readonly ArenaLocalSeat systemSeat = new ArenaLocalSeat();
    readonly ArenaWeaponPassage weaponPassage = new ArenaWeaponPassage();
    readonly ArenaDeckPreparation deckPreparation = new ArenaDeckPreparation();
    readonly ArenaPlacementOccupancy occupancy = new ArenaPlacementOccupancy();
    readonly ArenaPlacementPreview[] previews = new ArenaPlacementPreview[2];
    ArenaMatchRules match = new ArenaMatchRules();
    readonly ArenaDeploymentTerritory territory = new ArenaDeploymentTerritory();
    readonly List<ArenaTower> towers = new List<ArenaTower>();
    readonly List<Unit> spawned = new List<Unit>();
    readonly List<GameObject> towerVisuals = new List<GameObject>();
    readonly List<UnitBlueprint> privateBlueprints = new List<UnitBlueprint>();
    readonly ArenaSavedUnitRevision defenderRevision = new ArenaSavedUnitRevision();
    /// <summary>
    /// Frame number of each side's last successful purchase, so TryPurchase refuses a second
    /// purchase for the same side in the same frame; -1 means no purchase yet.
    /// </summary>
    readonly int[] lastPurchaseFrame = {-1, -1};
    readonly ArenaTowerMeleeVisibility meleeVisibility = new ArenaTowerMeleeVisibility();

    /// <summary>
    /// paused starts true so that the first SetPaused(true) call only needs to resync the time
    /// service.
    /// </summary>
    bool paused = true, arenaInputInteractive, menuWasOpen;
    /// <summary>
    /// An empty string means no failure. Fail sets it once, and Ready, DeckReady and most loops
    /// stop as soon as it is non-empty.
    /// </summary>
    string error = "";
    ArenaSteamInput steam;
    ArenaDraftMode? gameMode;
    ArenaDraft draft;
    ArenaLobbyMenu lobby;
    ArenaMapMenu maps;
    ArenaMapBox mapBox;
    ArenaMapIntro mapIntro;
    Texture2D[] mapPictures, mapPortraits;
    bool mapSettled, mapAfterReady;
    ArenaCardAssets cardAssets;
    ArenaGoldSpend goldSpend;
    ArenaUiSounds uiSounds;
    MelneRenRoster roster;
    ArenaDeckStore deckStore;
    ArenaSpellSystem spells;
    UnitBlueprint defenderBlueprint;
    string defenderRefreshWarning;
    ArenaBot bot;
    ArenaDeckSelection humanBlueDeck;
    PlacementUI ui;
    ArenaNativeShop nativeShop;
    ArenaSplitViews views;
    ArenaPlacementTargeting placement;
    ArenaPlacementOverlay placementOverlay;
    ArenaRawDevices raw;
    Landfall.TABS.GameMode.BaseGameMode mode;
    UIStateManager.InterfaceStateManager menus;
    SettingsHandler nativeSettings;
    CursorLockMode oldLock;
    bool oldCursor, started, spawning, leaving, finished, wasInteractive;
    bool previewsReady, deckReady, preloading, previewValidation;
    GUIStyle label, title;
    Texture2D pointer;
    internal ArenaSpellUnitMask SpellUnitMask;

    public static ArenaSession Current { get; private set; }
    /// <summary>
    /// The whole lobby counts as shop-open, so ApplyCursor confines the cursor instead of locking
    /// it while menus are used.
    /// </summary>
    public bool ShopOpen => match.Phase == ArenaMatchPhase.Lobby || input.Seats.Any(s => s.Shop);
    /// <summary>
    /// Ready becomes true only after PrepareMatch has finished spawning towers and the previews are
    /// preloaded; purchases and battle drawing depend on it.
    /// </summary>
    public bool Ready => started && !spawning && previewsReady && error.Length == 0;
    /// <summary>
    /// DeckReady is set in Initialize before PrepareMatch runs, so the lobby and deck building can
    /// work while previews are still loading.
    /// </summary>
    internal bool DeckReady => started && deckReady && error.Length == 0;
    internal Exception Failure { get; private set; }
    /// <summary>
    /// True while the arena draws its own pointers. When it turns false, ApplyCursor gives the
    /// system cursor back, unlocked and visible.
    /// </summary>
    internal bool OwnsPointer =>
        started && !leaving && !MelneRen.Loading && !MenuOpen && Application.isFocused && raw != null && raw.Foreground &&
        steam?.OverlayOpen != true;

    /// <summary>
    /// Matches either split-view camera, and is false before Initialize has created the views.
    /// </summary>
    internal bool UsesCamera(Camera camera) =>
        started && views != null && (views.Cameras[0] == camera || views.Cameras[1] == camera);
    /// <summary>
    /// Returns null before start, so callers such as the name labels must handle a missing camera.
    /// </summary>
    internal Camera CameraForSide(int side) => started && views != null ? views.Cameras[side] : null;
    internal bool MenuOpen => ArenaNativeMenus.Open(ui, menus, nativeSettings);
    internal void RevealPlacementPreview(int side, IList<Bounds> members)
    {
        placement?.RevealPreview(side, members);
    }

    internal void ClearPlacementPreview(int side)
    {
        placement?.ClearPreview(side);
    }
    /// <summary>
    /// The mode-picking lobby screen shows only before any mode is chosen; once gameMode has a
    /// value, the lobby moves on to Picking.
    /// </summary>
    bool LobbyActive => match.Phase == ArenaMatchPhase.Lobby && !gameMode.HasValue && DeckReady && !finished && lobby != null;
    bool MapIntroPlaying => mapIntro != null && mapIntro.Playing;
    bool MapMenuOpen => maps != null && maps.Open && match.Phase == ArenaMatchPhase.Lobby && DeckReady && !finished;
    /// <summary>
    /// With a bot there is a single human view, so View maps every side to view 0 and Picking is
    /// the only split-screen case.
    /// </summary>
    internal bool SharedView => bot != null;
    internal static int View(int side) => Current && Current.SharedView ? 0 : side;
    /// <summary>
    /// Gives layer 30 for view 0 and layer 31 for view 1; in shared view both sides use layer 30.
    /// </summary>
    internal static int PreviewLayer(int side) => 30 + View(side);
    /// <summary>
    /// Split screen is off in the mode lobby and the map menu. In shared (bot) view it is on only
    /// while picking, and not during the map intro.
    /// </summary>
    bool SplitView => !LobbyActive && !MapMenuOpen && (!SharedView || (Picking && !MapIntroPlaying));
    bool Picking => match.Phase == ArenaMatchPhase.Lobby && gameMode.HasValue && !MapMenuOpen && DeckReady && !finished;
    /// <summary>
    /// Side whose deck HUD shows in the lobby outside picking. With a bot it is 0; during a draft
    /// it is the current picker, clamped to 0; otherwise it is 0 until red confirms and then 1.
    /// </summary>
    int DeckViewer => bot != null ? 0 : (draft != null ? Math.Max(0, draft.Picker) : (decks[0].Confirmed ? 1 : 0));
    /// <summary>
    /// True only in the mode lobby while seat 0 has no guest, keyboard, mouse or controller and has
    /// not joined; the OS mouse then drives systemSeat.
    /// </summary>
    internal bool SystemPointer =>
        LobbyActive && !input.Seats[0].Joined && input.Seats[0].Keyboard == 0 && input.Seats[0].Mouse == 0 &&
        input.Seats[0].Controller < 0 && input.Seats[0].Guest == 0;
    /// <summary>
    /// Flips the mouse Y so that the origin is top-left, matching the GUI coordinates produced by
    /// Pixel.
    /// </summary>
    Vector2 SystemPixel => new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
    float countdown => deckPreparation.Countdown;

    internal IEnumerable<ArenaTower> Towers => towers;
    /// <summary>
    /// Differs from RoundRunning only by also requiring the game to be unpaused, so spells and
    /// income stop while paused even though the round is still running.
    /// </summary>
    internal bool SpellsPlaying =>
        Ready && match.Playing && !paused && !finished && !leaving;
    internal bool RoundRunning => Ready && match.Playing && !finished && !leaving;
    internal float RoundElapsed => (float)match.Elapsed;
    internal bool InOvertime => match.Phase == ArenaMatchPhase.Overtime;
    /// <summary>
    /// Grants gold-mine income only for a living mine unit in this scene that is not a preview
    /// sample; anything else yields 0. The value returned is what match.GrantIncome actually
    /// granted, which may be less than amount, and it is also shown as a notice.
    /// </summary>
    internal double GoldMineIncome(Unit producer, int amount)
    {
        if (!SpellsPlaying || !producer || !producer.data || producer.data.Dead ||
            producer.gameObject.scene != gameObject.scene || ArenaPreviewNative.IsSample(producer) ||
            !producer.GetComponent<ArenaGoldMine>())
            return 0;
        return ShowEarned(producer, match.GrantIncome((int)producer.Team, amount));
    }
    /// <summary>
    /// The death payout checks neither data nor Dead, because the mine is already dying; it grants
    /// a single unit of income to the mine's team.
    /// </summary>
    internal double GoldMineDeath(Unit producer)
    {
        if (!SpellsPlaying || !producer || producer.gameObject.scene != gameObject.scene ||
            ArenaPreviewNative.IsSample(producer) || !producer.GetComponent<ArenaGoldMine>())
            return 0;
        return ShowEarned(producer, match.GrantIncome((int)producer.Team, 1));
    }

    /// <summary>
    /// Shows a floating gold notice around the mine and returns granted unchanged. Nothing is shown
    /// for a zero or negative grant or before goldSpend exists, and an exception only logs a
    /// warning so that the income still counts.
    /// </summary>
    double ShowEarned(Unit producer, double granted)
    {
        if (granted <= 0 || goldSpend == null) return granted;
        try
        {
            var deployment = producer.GetComponent<ArenaUnitDeployment>();
            var visual = producer.GetComponentInChildren<ArenaGoldMineVisual>(true);
            // Fallback anchor: a zero-size box 1.5 units above the unit, used when no visible mine
            // renderer is found.
            Bounds bounds = new Bounds(producer.transform.position + Vector3.up * 1.5f, Vector3.zero);
            bool found = false;
            if (visual)
            {
                foreach (var renderer in visual.GetComponentsInChildren<Renderer>())
                {
                    if (!renderer || !renderer.enabled) continue;
                    // The first enabled renderer replaces the fallback box, and each later one
                    // grows it, so the notice spans the whole visible mine.
                    if (found) bounds.Encapsulate(renderer.bounds); else { bounds = renderer.bounds; found = true; }
                }
            }
            Bounds name;
            // The deployment is passed only when it can report name bounds; the out value itself
            // is not used here.
            goldSpend.Show(
                (int)producer.Team,
                bounds,
                granted,
                deployment != null && deployment.TryNameBounds(out name) ? deployment : null,
                true);
        }
        catch (Exception exception)
        {
            UnityEngine.Debug.LogWarning("MelneRen: gold mine notice skipped: " + exception.Message);
        }
        return granted;
    }
    internal ArenaBot Bot => bot;
    internal ArenaMatchRules BotMatch => match;
    internal MelneRenRoster BotRoster => roster;
    /// <summary>
    /// Maps the next card in the side's cycle to a roster entry index through the deck; -1 while
    /// the deck is incomplete.
    /// </summary>
    internal int BotNextCard(int side) => !decks[side].Complete ? -1 : decks[side].Cards[match.Cycles[side].Next];
    /// <summary>
    /// Hand slots are 0 to 3. Out-of-range slots and incomplete decks give -1.
    /// </summary>
    internal int BotHandCard(int side, int slot) => !decks[side].Complete || slot < 0 || slot >= 4 ? -1 : decks[side].Cards[match.Cycles[side].Hand[slot]];
    /// <summary>
    /// Lets the bot play through the same path as a human: it selects the HUD slot, then buys.
    /// Spells that may go anywhere are tried exactly at desired; troops are first moved to the
    /// nearest point that passes CanPurchase. On failure the selection is cancelled.
    /// </summary>
    internal bool BotPlay(int side, int slot, Vector3 desired, out Vector3 placed, out Unit unit)
    {
        placed = desired;
        unit = null;
        if (!Ready || paused || finished || !match.Playing || cards[side] == null)
            return false;
        cards[side].SelectForBot(slot);
        Landfall.TABS.UnitBlueprint blueprint = SelectedCard(side);
        bool played = false;
        if (blueprint && CanAfford(side, blueprint))
        {
            // The spawned count taken before the purchase detects a new troop; spell casts do not
            // add to spawned, so unit stays null for them.
            int before = spawned.Count;
            if (ArenaSpellPlacement.Anywhere(blueprint))
                played = CanPurchase(side, blueprint, desired) && TryPurchase(side, blueprint, desired);
            else
                played = ResolveTroopPosition(side, blueprint, desired,
                    p => CanPurchase(side, blueprint, p), out placed)
                    && TryPurchase(side, blueprint, placed);
            if (played && spawned.Count > before) unit = spawned[spawned.Count - 1];
        }
        if (!played) cards[side].Cancel();
        return played;
    }

    void SavePlayerDecks()
    {
        // While the bot holds slot 1, the parked human blue deck is saved instead of the bot's
        // deck.
        deckStore.Save(humanBlueDeck == null ? decks : new[] {decks[0], humanBlueDeck}, roster);
    }

    /// <summary>
    /// The bot always takes side 1. Enabling it is refused while a human is joined on blue; the
    /// human deck is parked and blue gets a fresh deck with the shop open. Disabling restores the
    /// parked deck unconfirmed, so it must be confirmed again.
    /// </summary>
    void SetBot(bool on)
    {
        var blue = input.Seats[1];
        if (blue.Bot == on) return;
        if (on)
        {
            if (blue.Joined) return;
            humanBlueDeck = decks[1];
            decks[1] = new ArenaDeckSelection();
            blue.Bot = true;
            blue.Shop = true;
            bot = new ArenaBot(this, ArenaBot.Chosen, 1);
        }
        else
        {
            blue.Bot = false;
            blue.Shop = false;
            bot = null;
            decks[1] = humanBlueDeck;
            humanBlueDeck = null;
            decks[1].Confirmed = false;
        }
    }

    void HandleBotPick(int pick)
    {
        // Lobby pick 5 toggles the bot. Pick 6 cycles its level through three values, for example
        // 2 becomes (2+1)%3 = 0, and rebuilds an active bot so the new level applies at once.
        if (pick == 5) SetBot(!input.Seats[1].Bot);
        else if (pick == 6)
        {
            ArenaBot.Chosen = (ArenaBot.Level)(((int)ArenaBot.Chosen + 1) % 3);
            if (bot != null) bot = new ArenaBot(this, ArenaBot.Chosen, 1);
        }
    }

    /// <summary>
    /// Must be called once after the component is added. Failures before started is set throw to
    /// the caller, and Restore then does nothing; after that point every exception goes to Fail
    /// instead.
    /// </summary>
    internal void Initialize(string directory, ArenaSteamInput steam)
    {
        // Each input event is accepted or dropped by menuInput using the interactivity that Tick
        // computed on the previous frame.
        input.EventFilter = value => menuInput.Accept(value, arenaInputInteractive);
        Current = this;
        this.steam = steam;
        steam.Disable();
        input.ControllerGuest = steam.ControllerGuest;
        // The cursor state is saved here so that Restore can put it back exactly.
        oldLock = Cursor.lockState;
        oldCursor = Cursor.visible;
        mode = ServiceLocator.GetService<GameModeService>().CurrentGameMode;
        ui = FindObjectOfType<PlacementUI>();
        menus = FindObjectOfType<UIStateManager.InterfaceStateManager>();
        var sandboxCamera = FindObjectOfType<SandboxPlacementCamera>();
        if (!sandboxCamera || !Camera.main || !ui)
            throw new InvalidOperationException("The TABS camera or UI is unavailable.");
        // Set before the try block so that Fail and Restore clean up everything that was partly
        // built below.
        started = true;
        try
        {
            ServiceLocator.GetService<GameStateManager>().EnterPlacementState();
            nativeShop = new ArenaNativeShop(ui);
            nativeShop.SetVisible(false);
            views = new ArenaSplitViews(transform, Camera.main, sandboxCamera);
            SpellUnitMask = new ArenaSpellUnitMask(this, views.Cameras);
            placement = new ArenaPlacementTargeting(towers, views.Cameras, territory);
            placementOverlay = new ArenaPlacementOverlay(territory, views.Cameras);
            cardAssets = new ArenaCardAssets(Path.Combine(directory, "Assets", "Cards"));
            goldSpend = new ArenaGoldSpend(transform);
            roster = new MelneRenRoster(cardAssets);
            cardAssets.PreloadPictures(roster.Entries.Select(e => e.Card));
            deckStore = new ArenaDeckStore(Path.Combine(BepInEx.Paths.ConfigPath, "MelneRen", "decks.json"));
            // Saved decks are loaded against the roster, so the roster must exist first.
            deckStore.Load(decks, roster);
            uiSounds = new ArenaUiSounds(MelneRen.Instance.transform);
            matchSounds = new ArenaMatchSounds(transform);
            for (int side = 0; side < 2; side++)
                cards[side] = new ArenaCardHud(side, roster, cardAssets, new Action(uiSounds.Click), new Action(uiSounds.Hover));
            lobby = new ArenaLobbyMenu(roster, cardAssets, new Action(uiSounds.Click));
            maps = new ArenaMapMenu(new Action(uiSounds.Click));
            mapBox = new ArenaMapBox();
            mapIntro = new ArenaMapIntro((category, effect, volume, pitch) => uiSounds?.Effect(category, effect, volume, pitch));
            ArenaMapSkins skins = ArenaMapSkins.Current;
            // The map choice is loaded against the number of available skins, or 1 when there are
            // none, and the current round's skin is shown at once.
            ArenaMapChoice.Load(skins ? skins.Count : 1);
            skins?.Show(ArenaMapChoice.Round);
            for (int side = 0; side < 2; side++)
                previews[side] = new ArenaPlacementPreview(mode.Brush.Cursor, transform, side, views.Cameras);
            mode.Brush.OnEnterBattleState();
            raw = new ArenaRawDevices();
            // A raw-device error is fatal and ends up in Fail through the catch below.
            if (raw.Error.Length != 0) throw new InvalidOperationException(raw.Error);
            gameObject.AddComponent<ArenaPointerOwnership>();
            // Steam input is enabled only when a Steam app or game id is present in the
            // environment; otherwise it stays disabled from above.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SteamAppId")) ||
                !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SteamGameId")))
                steam.Enable(directory);
            SetPaused(true);
            // Opening DeckReady here lets the lobby run while PrepareMatch preloads and builds
            // towers.
            deckReady = true;
            StartCoroutine(PrepareMatch());
        }
        catch (Exception exception) { Fail(exception); }
    }

    /// <summary>
    /// Builds the match state and is also reused by Rematch. It waits two frames, preloads previews
    /// only the first time (previewsReady is never cleared), then spawns and calibrates the towers.
    /// spawning keeps Ready false for the whole run.
    /// </summary>
    IEnumerator PrepareMatch()
    {
        spawning = true;
        yield return null;
        yield return null;
        goldSpend?.Prepare();
        if (!previewsReady)
        {
            views.Reset(0);
            views.Reset(1);
            preloading = true;
            // The preload runs unpaused; GuardPreload pauses again when it ends, however it ends.
            SetPaused(false);
            yield return GuardPreload(PreloadPlacements());
            // The coroutine is abandoned if the session stopped or failed during the preload.
            if (!started || leaving || error.Length != 0) yield break;
            SetPaused(true);
            MelneRen.ReportLoading(0.98f, "Preparing towers", "");
        }
        try
        {
            // The stock "Club" blueprint is the base for the tower units. If it is missing, First
            // throws and the catch below calls Fail.
            UnitBlueprint bluePrefab = ContentDatabase.Instance().GetAllUnitBlueprints().First(b => b && b.name == "Club");
            var defenderPrefab = ArenaTowerDefender.FindBlueprint();
            // The saved defender unit is used when it can be read and built, and the revision is
            // committed only after that succeeds. Otherwise the prefab default built below is used
            // and a warning is logged.
            defenderRevision.Watch(ArenaTowerDefenderBlueprint.SavedPath(defenderPrefab));
            if (defenderRevision.TryRead(Time.realtimeSinceStartup, out string saved))
            {
                try { defenderBlueprint = ArenaTowerDefenderBlueprint.Create(defenderPrefab, saved); defenderRevision.Commit(saved); }
                catch (Exception exception) { WarnDefenderRefresh(exception); }
            }
            if (!defenderBlueprint)
                defenderBlueprint = ArenaTowerDefenderBlueprint.Create(defenderPrefab, null);
            privateBlueprints.Add(defenderBlueprint);
            // A private copy that the scene's Club units do not share: no weapons, fixed size,
            // zero damage and empty sound paths set through reflection. Listing it in
            // privateBlueprints lets CleanupUnits destroy it.
            UnitBlueprint blue = Instantiate(bluePrefab);
            privateBlueprints.Add(blue);
            blue.name = "MelneRen stationary tower";
            blue.RightWeapon = null;
            blue.LeftWeapon = null;
            blue.minSizeRandom = blue.maxSizeRandom = blue.sizeMultiplier = 1;
            blue.damageMultiplier = 0;
            foreach (var field in new[] {"vocalPathData", "deathPathData", "footPathData"})
                AccessTools.Field(typeof(UnitBlueprint), field).SetValue(blue, new AudioPathData("", "", 1, 1));

            // Tower index is team*3+tower, where 0 is the king, 1 north and 2 south. For example
            // blue south is 1*3+2 = 5, and index%3 == 0 marks a king throughout this class.
            for (int team = 0; team < 2; team++)
                for (int tower = 0; tower < 3; tower++)
                {
                    string prefix = team == 0 ? "RED" : "BLUE";
                    string suffix = tower == 0 ? "King" : (tower == 1 ? "Princess_North" : "Princess_South");
                    // Looks up meshes such as RED_03_King or BLUE_03_Princess_South; a missing
                    // mesh aborts the preparation.
                    GameObject body = FindObject(prefix + "_03_" + suffix);
                    if (!body) throw new InvalidOperationException("Tower mesh missing: " + prefix + " " + suffix);
                    Bounds bounds = body.GetComponentInChildren<Renderer>().bounds;
                    // Health is written into the shared blueprint before each spawn, 3000 for
                    // kings and 1750 for princess towers, and is also passed to the tower as its
                    // starting value.
                    blue.health = tower == 0 ? 3000 : 1750;
                    // The unit sits at the mesh centre in x and z at the fixed height 12.25, and
                    // is moved into this component's scene so that cleanup finds it.
                    blue.Spawn(new Vector3(bounds.center.x, 12.25f, bounds.center.z),
                        Quaternion.identity, (Team)team, out Unit unit, 1, false, false);
                    if (!unit) throw new InvalidOperationException("Could not spawn a native tower unit.");
                    spawned.Add(unit);
                    SceneManager.MoveGameObjectToScene(unit.gameObject, gameObject.scene);
                    var tracked = unit.gameObject.AddComponent<ArenaTower>();
                    GameObject cannon = tower == 0 ? FindObject(prefix + "_06_King_Cannon") : null;
                    towerVisuals.Add(body);
                    if (cannon) towerVisuals.Add(cannon);
                    tracked.Initialize(unit, body, cannon, team * 3 + tower, blue.health);
                    towers.Add(tracked);
                    // Kings get the cannon behaviour; each princess tower gets defender members 0
                    // and 1, which are tracked in spawned.
                    if (tower == 0) ArenaKingCannon.Attach(tracked);
                    else for (int member = 0; member < 2; member++)
                        {
                            Unit defender = ArenaTowerDefender.Spawn(tracked, defenderBlueprint, member);
                            spawned.Add(defender);
                            SceneManager.MoveGameObjectToScene(defender.gameObject, gameObject.scene);
                        }
                }

            // Calibration input: for each princess tower, the planar distance from its centre to
            // (±1.990224, ±7.27056), taking the signs from the centre, and keeping the maximum.
            // For example a centre at (10, 8) gives a point of (1.99, 7.27) and a distance of
            // about 8.04.
            float radius = 0f;
            const float sphereX = 1.990224f, sphereZ = 7.27056f;
            foreach (ArenaTower tower in towers.Where(t => t.Index % 3 != 0))
            {
                Vector3 center = tower.BodyBounds.center;
                var sphere = new Vector2(Mathf.Sign(center.x) * sphereX, Mathf.Sign(center.z) * sphereZ);
                radius = Mathf.Max(radius, Vector2.Distance(new Vector2(center.x, center.z), sphere));
            }
            // centerGap is the largest z spacing between a team's two princess towers, taken over
            // both teams.
            float centerGap = 0;
            for (int team = 0; team < 2; team++)
            {
                var pair = towers.Where(t => t.Index / 3 == team && t.Index % 3 != 0).ToArray();
                centerGap = Mathf.Max(centerGap, Mathf.Abs(pair[0].BodyBounds.center.z - pair[1].BodyBounds.center.z));
            }
            // rear is the largest king |x| minus sphereX. All three values go to
            // ArenaTowerCombatPolicy.Calibrate.
            float rear = towers.Where(t => t.Index % 3 == 0)
                .Max(t => Mathf.Abs(t.BodyBounds.center.x) - sphereX);
            ArenaTowerCombatPolicy.Calibrate(radius, centerGap, rear);
        }
        catch (Exception exception) { Fail(exception); }
        // Three frames give the new tower components time to finish setting up before each tower's
        // Ready flag is checked.
        yield return null;
        yield return null;
        yield return null;
        if (error.Length == 0 && towers.Any(t => !t || !t.Ready))
            Fail(new InvalidOperationException("Tower initialization did not finish."));
        if (error.Length == 0)
        {
            try
            {
                // After any failure here the coroutine ends with spawning cleared and without
                // reporting the match as prepared.
                placement.PrepareTowers();
                views.Reset(0);
                views.Reset(1);
                nativeShop.SetVisible(false);
                views.HoldNativeCamera();
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
            if (error.Length != 0)
            {
                spawning = false;
                yield break;
            }
            // The match stays paused until the deck countdown starts it in Tick.
            SetPaused(true);
        }
        spawning = false;
        if (error.Length == 0)
            MelneRen.ReportLoading(1f, "Match prepared", "");
    }

    /// <summary>
    /// Called when the loading screen finishes. It acts only once deck preparation has been
    /// requested and the match is Ready; it enters the battle state still paused and then releases
    /// deck preparation.
    /// </summary>
    internal void LoadingFinished()
    {
        if (!Ready || leaving || !deckPreparation.Requested) return;
        ServiceLocator.GetService<GameStateManager>().EnterBattleState();
        SetPaused(true);
        deckPreparation.Release();
    }

    /// <summary>
    /// Started when deck selection completes. Non-draft decks are saved, the loading screen is
    /// shown if towers or previews are still pending, and after waiting for Ready it hands over to
    /// MelneRen.FinishPreparation.
    /// </summary>
    private IEnumerator FinishDeckPreparation()
    {
        if (draft == null) SavePlayerDecks();
        if (!Ready) MelneRen.ShowRemainingLoading();
        while (started && !leaving && !Ready && error.Length == 0)
            yield return null;
        if (!started || leaving || error.Length != 0) yield break;
        yield return MelneRen.FinishPreparation();
    }

    /// <summary>
    /// Steps the inner enumerator by hand because C# does not allow yield return inside a try block
    /// that has a catch; this way any exception thrown by the work goes to Fail. The finally block
    /// restores the time delta cap, clears preloading, disposes the work and pauses again.
    /// </summary>
    private IEnumerator GuardPreload(IEnumerator work)
    {
        float previousMaximumDelta = Time.maximumDeltaTime;
        try
        {
            while (started && !leaving && error.Length == 0)
            {
                bool more;
                try { more = work.MoveNext(); }
                catch (Exception exception)
                {
                    Fail(exception);
                    yield break;
                }
                if (!more) yield break;
                yield return work.Current;
            }
        }
        finally
        {
            Time.maximumDeltaTime = previousMaximumDelta;
            preloading = false;
            (work as IDisposable)?.Dispose();
            if (started && !leaving) SetPaused(true);
        }
    }

    /// <summary>
    /// First waits up to 15 real seconds for card portraits, then prepares two previews for each
    /// catalogue blueprint. A trial number n uses blueprint n/2 on side n%2, so with 100 blueprints
    /// total is 200 and trial 7 is blueprint 3 on side 1.
    /// </summary>
    IEnumerator PreloadPlacements()
    {
        float portraitStarted = Time.realtimeSinceStartup;
        while (cardAssets.PendingPictures > 0 && Time.realtimeSinceStartup - portraitStarted < 15f)
        {
            MelneRen.ReportLoading(
                0.27f,
                "Loading card portraits",
                (roster.Entries.Length - cardAssets.PendingPictures) + " / " + roster.Entries.Length);
            yield return null;
        }
        cardAssets.SettlePictures();
        UnitBlueprint[] catalogue = roster.Blueprints;
        ArenaPreviewCache.BeginCatalogue();
        int total = catalogue.Length * 2, next = 0, completed = 0;
        var pending = new List<int>();
        MelneRen.ReportLoading(0.30f, "Preparing troop previews", "0 / " + total);
        while (completed < total && started && !leaving)
        {
            // While a native menu is open, no new work starts and both previews are told to
            // suspend for the elapsed time.
            if (MenuOpen)
            {
                foreach (ArenaPlacementPreview preview in previews)
                    preview.SuspendPreload(Time.unscaledDeltaTime);
                yield return null;
                continue;
            }
            // If something changed the time scale, it is forced back to 1 through the game's time
            // service before preview work continues.
            if (!Mathf.Approximately(Time.timeScale, 1))
            {
                mode.TimeService.Unlock();
                mode.TimeService.UnPause();
                mode.TimeService.SetState(1, 0, false);
            }
            // Raises the maximum frame delta to at least 0.1 during the preload; GuardPreload
            // restores the previous value.
            Time.maximumDeltaTime = Mathf.Max(Time.maximumDeltaTime, 0.1f);
            float slice = Time.realtimeSinceStartup;
            // Each frame starts new trials only while fewer than four are pending and less than 8
            // ms of real time has been spent in this slice.
            while (next < total && pending.Count < 4 && Time.realtimeSinceStartup - slice < 0.008f)
            {
                UnitBlueprint unit = catalogue[next / 2];
                // Invalid blueprints count as completed at once, so the loop still reaches total.
                if (!unit || !unit.UnitBase)
                {
                    UnityEngine.Debug.LogWarning("MelneRen: skipped an invalid shipped card preview.");
                    next++; completed++; continue;
                }
                previews[next % 2].BeginPreload(unit);
                pending.Add(next++);
            }
            // Walks backwards so that RemoveAt does not skip the next pending trial.
            for (int index = pending.Count - 1; index >= 0; index--)
            {
                int trial = pending[index];
                if (previews[trial % 2].FinishPreload(catalogue[trial / 2]))
                {
                    pending.RemoveAt(index);
                    completed++;
                }
            }
            // Maps progress into the 0.30 to 0.98 range; for example 50 of 100 trials gives 0.30 +
            // 0.68*0.5 = 0.64. With an empty catalogue it reports full progress without dividing
            // by zero.
            MelneRen.ReportLoading(
                0.30f + 0.68f * (total == 0 ? 1f : (float)completed / total),
                ArenaPreviewCache.NativeBuilds == 0 ? "Loading saved troop previews" : "Preparing troop previews",
                completed + " / " + total);
            ArenaPreviewCache.DrainWrites();
            yield return null;
        }
        if (!started || leaving)
            yield break;
        // Keeps draining cache writes each frame until saving finishes or the session stops.
        while (ArenaPreviewCache.Saving && started && !leaving)
        {
            MelneRen.ReportLoading(0.98f, "Saving troop previews", "");
            ArenaPreviewCache.DrainWrites();
            yield return null;
        }
        ArenaPreviewCache.DrainWrites();
        if (!started || leaving) yield break;
        yield return null;
        yield return null;
        // The catalogue is completed two frames after the final drain, and only then is
        // previewsReady set.
        ArenaPreviewCache.CompleteCatalogue();
        previewsReady = true;
        UnityEngine.Debug.Log("MelneRen: placement preload complete; " + previews.Sum(p => p.PreparedCount) +
                              " prepared, " + previews.Sum(p => p.FailedCount) + " unavailable; " +
                              ArenaPreviewCache.MemoryHits + " reused in memory, " +
                              ArenaPreviewCache.DiskHits + " loaded from disk, " +
                              ArenaPreviewCache.NativeBuilds + " rebuilt; " +
                              ArenaPreviewCache.LegacyHits + " upgraded saved previews, " +
                              ArenaPreviewCache.RestoreFailures + " graphics restore failures.");
    }

    /// <summary>
    /// Searches this object's hierarchy including inactive children, and returns null when no match
    /// is found.
    /// </summary>
    GameObject FindObject(string name) =>
        GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name)?.gameObject;

    /// <summary>
    /// The defender refresh runs outside the try because it handles its own errors; any other
    /// exception in the frame goes to Fail.
    /// </summary>
    void Update()
    {
        if (!started || leaving) return;
        if (Ready && !finished) RefreshDefenders();
        try
        {
            roster?.RefreshCosts(Time.realtimeSinceStartup);
            Tick();
            if (Ready && !finished) weaponPassage.Apply(towers, gameObject.scene);
        }
        catch (Exception exception) { Fail(exception); }
    }

    /// <summary>
    /// Reloads defenders when the saved unit changes. A replacement blueprint is built, and a new
    /// pair is spawned on every standing princess tower. If anything throws, the new defenders are
    /// removed, the tower slots get their previous defenders back, the replacement is destroyed and
    /// the old set stays. On success the old defenders are removed and the blueprints are swapped.
    /// </summary>
    void RefreshDefenders()
    {
        if (!defenderBlueprint || !defenderRevision.TryRead(Time.realtimeSinceStartup, out string saved))
            return;
        UnitBlueprint replacement = null;
        var spawnedToken = new List<(ArenaTower Tower, int Member, ArenaTowerDefender Previous,
            Unit Troop)>();
        try
        {
            replacement = ArenaTowerDefenderBlueprint.Create(defenderBlueprint, saved);
            foreach (ArenaTower tower in towers)
            {
                // Kings, fallen towers and towers whose unit is dead get no defenders.
                if (!tower || tower.Index % 3 == 0 || tower.Destroyed || !tower.Unit || tower.Unit.data.Dead)
                    continue;
                for (int member = 0; member < 2; member++)
                {
                    var previous = tower.Defenders[member];
                    Unit defender = ArenaTowerDefender.Spawn(tower, replacement, member, previous);
                    spawnedToken.Add((tower, member, previous, defender));
                    SceneManager.MoveGameObjectToScene(defender.gameObject, gameObject.scene);
                }
            }
        }
        catch (Exception exception)
        {
            foreach (var item in spawnedToken)
            {
                var token = item.Troop.GetComponent<ArenaTowerDefender>();
                if (token) token.Remove();
                // Each spawn may have replaced the tower's slot, so the previous defender is put
                // back.
                item.Tower.Defenders[item.Member] = item.Previous;
            }
            if (replacement) Destroy(replacement);
            WarnDefenderRefresh(exception);
            return;
        }
        foreach (var item in spawnedToken)
        {
            // Only after every spawn has succeeded are the old defenders taken out of spawned and
            // removed.
            spawned.Add(item.Troop);
            if (item.Previous)
            {
                spawned.Remove(item.Previous.Actor);
                item.Previous.Remove();
            }
        }
        privateBlueprints.Remove(defenderBlueprint);
        Destroy(defenderBlueprint);
        defenderBlueprint = replacement;
        privateBlueprints.Add(replacement);
        // The revision is committed only after a successful swap, so a failed refresh is tried
        // again on a later frame.
        defenderRevision.Commit(saved);
        defenderRefreshWarning = null;
        UnityEngine.Debug.Log("MelneRen: refreshed rooftop defenders from the saved unit.");
    }

    /// <summary>
    /// Logs only when the message changes, so a saved unit that stays broken does not log every
    /// frame; a successful refresh clears the stored message.
    /// </summary>
    void WarnDefenderRefresh(Exception exception)
    {
        if (defenderRefreshWarning == exception.Message) return;
        defenderRefreshWarning = exception.Message;
        UnityEngine.Debug.LogWarning("MelneRen: keeping the current rooftop defenders until the saved unit can be loaded: " + exception.Message);
    }

    /// <summary>
    /// Per-frame input and phase logic. It clears the transient visuals, syncs menus and devices,
    /// works out interactivity, then handles pause and menus before dispatching to the results,
    /// lobby, resolution or live-play branch. Most branches return early, so the order of the
    /// checks decides which screen consumes the input.
    /// </summary>
    void Tick()
    {
        // Reset every frame; only ResolveMatch sets a non-zero value.
        matchResolutionDelta = 0;
        // Previews, overlay and hover are hidden every frame and shown again below only where the
        // live branch still applies.
        foreach (ArenaPlacementPreview preview in previews) preview?.Hide();
        placementOverlay?.Hide();
        placement?.ClearHover();
        bool menuOpen = MenuOpen;
        // menuClosed is true only on the frame a menu closes, and that frame is not interactive,
        // so the click that closed the menu does not reach the arena.
        bool menuClosed = menuWasOpen && !menuOpen;
        menuWasOpen = menuOpen;
        if (menuOpen) SuspendForNativeMenu();
        if (raw == null) return;
        input.BeginFrame();
        ArenaLocalSeat red = input.Seats[0], blue = input.Seats[1];
        // Device identities are captured before remote guests sync. A seat whose guest, keyboard,
        // mouse or controller changes loses its selected card and, in the lobby, its deck
        // confirmation.
        var redIdentity = (red.Guest, red.Keyboard, red.Mouse, red.Controller);
        var blueIdentity = (blue.Guest, blue.Keyboard, blue.Mouse, blue.Controller);
        remote.Sync(steam.Guests(), input, id => steam.GuestCursor(id, true));
        for (int side = 0; side < 2; side++)
        {
            var identity = side == 0 ? redIdentity : blueIdentity;
            uint guest = input.Seats[side].Guest;
            long keyboard = input.Seats[side].Keyboard, mouse = input.Seats[side].Mouse;
            int controller = input.Seats[side].Controller;
            if (identity.Item1 != guest || identity.Item2 != keyboard ||
                identity.Item3 != mouse || identity.Item4 != controller)
            {
                cards[side]?.Cancel();
                if (match.Phase == ArenaMatchPhase.Lobby) decks[side].Confirmed = false;
            }
        }
        bool focused = Application.isFocused && raw.Foreground && steam.OverlayOpen != true;
        bool phaseReady =
            match.Phase == ArenaMatchPhase.Lobby ? DeckReady : Ready;
        // The lobby needs only DeckReady, while every other phase needs the full Ready.
        bool interactive = focused && phaseReady && !MelneRen.Loading && !menuOpen &&
            !menuClosed;
        arenaInputInteractive = interactive;
        // Runs once as interactivity is lost, clearing held input, guest motion and card drags so
        // nothing stays stuck.
        if (!interactive && wasInteractive) { input.ClearHeld(); remote.ResetMotion(); foreach (var cardHud in cards) cardHud?.EndDrag(); }
        remote.Advance(Time.unscaledDeltaTime);
        steam.Poll(e => remote.Receive(e, input, Screen.width, Screen.height));
        // The Steam overlay may open during Poll, so interactivity is withdrawn again for the rest
        // of the frame.
        if (steam.OverlayOpen) { focused = interactive = arenaInputInteractive = false; menuInput.Suspend(); input.ClearHeld(); }
        foreach (var stream in remote.Streams)
        {
            int side = remote.Side(stream.Session, input);
            // Each remote guest's cursor state is updated with true whenever the arena is not
            // interactive, a menu is open, or the guest's side is unassigned or not joined.
            steam.GuestCursor(stream.Session, !interactive || MenuOpen || side < 0 || !input.Seats[side].Joined);
        }
        raw.Drain(input.Receive);
        controllers.Poll(input, Time.unscaledTime, interactive);
        wasInteractive = interactive;
        // A raw-device error found while draining is fatal and ends the frame.
        if (raw.Error.Length != 0) { Fail(new InvalidOperationException(raw.Error)); return; }
        if (menuOpen) return;
        if (!phaseReady || MelneRen.Loading) return;
        // While the lobby is editing, a seat's pause press backs out of the edit and is consumed,
        // so it does not open the pause menu.
        if (LobbyActive && lobby.Editing)
            foreach (var seat in input.Seats)
                if (seat.Pause)
                {
                    seat.Pause = false;
                    lobby.Back();
                }
        // In the mode lobby a loose Escape key counts as the host pause.
        bool hostEscape = input.HostPause || (LobbyActive && input.LooseEscape);
        bool editing = LobbyActive && lobby.Editing && hostEscape;
        if (editing) lobby.Back();
        // Any pause in the map menu closes it without a choice; BeginFrame is called again so this
        // frame's input is discarded.
        if (MapMenuOpen && (hostEscape || input.Seats.Any(s => s.Pause)))
        {
            foreach (var seat in input.Seats) seat.Pause = false;
            uiSounds.Click();
            CloseMapMenu(false);
            input.BeginFrame();
            return;
        }
        // In the mode lobby a pause first clears a pending mode, and only when none is pending
        // does it open or close the game's pause menu.
        if (LobbyActive && !lobby.Editing && !editing && (hostEscape || input.Seats.Any(s => s.Pause)))
        {
            foreach (var seat in input.Seats) seat.Pause = false;
            if (lobby.PendingMode >= 0)
            {
                uiSounds.Click();
                lobby.SetPending(-1);
                return;
            }
            if (menus) { TogglePauseMenu(); input.BeginFrame(); }
            return;
        }
        if (!editing && (input.HostPause || input.Seats.Any(s => s.Pause)))
            if (menus) { TogglePauseMenu(); input.BeginFrame(); }
        if (MenuOpen) { SuspendForNativeMenu(); return; }
        // Losing focus pauses the game except during a preload, which must keep running.
        if (!focused) { if (!preloading) SetPaused(true); return; }
        for (int side = 0; side < 2; side++)
        {
            ArenaLocalSeat seat = input.Seats[side];
            // An unjoined seat has its building toggle reset; joined seats may toggle buildings
            // only outside the lobby.
            if (!seat.Joined) placement.ResetBuildings(side);
            else if (seat.ToggleBuildings && match.Phase != ArenaMatchPhase.Lobby)
                placement.ToggleBuildings(side);
        }
        // Results screen: for a human seat, clicking action 0 starts a rematch in the same mode, 2
        // starts a rematch that picks a new mode, and 1 leaves. In shared view the actions are
        // read from HUD 0.
        if (finished)
        {
            for (int side = 0; side < 2; side++)
            {
                ArenaLocalSeat seat = input.Seats[side];
                if (!seat.Joined || seat.Bot) continue;
                MovePointer(seat);
                int action = cards[SharedView ? 0 : side].ResultAction(Pixel(side));
                if (seat.Click && action == 0)
                {
                    uiSounds.Click();
                    StartCoroutine(Rematch(true));
                    return;
                }
                if (seat.Click && action == 2)
                {
                    uiSounds.Click();
                    StartCoroutine(Rematch(false));
                    return;
                }
                if (seat.Click && action == 1)
                {
                    uiSounds.Click();
                    Leave();
                    return;
                }
            }
            return;
        }
        foreach (ArenaLocalSeat seat in input.Seats) if (seat.Rebind) seat.Unbind();
        // Lobby phase: the map menu, then mode picking, then deck building or drafting and the
        // start countdown.
        if (match.Phase == ArenaMatchPhase.Lobby)
        {
            if (MapMenuOpen)
            {
                HandleMapMenu();
                SyncDraftDecks();
                if (!preloading) SetPaused(true);
                return;
            }
            if (!gameMode.HasValue)
            {
                // A mode picked before input was ready is applied as soon as input becomes ready.
                if (lobby.PendingMode >= 0 && input.Ready)
                {
                    ChooseMode(lobby.PendingMode);
                    if (!preloading) SetPaused(true);
                    return;
                }
                if (SystemPointer)
                {
                    systemSeat.BeginFrame();
                    if (input.LoosePressed) systemSeat.Button(true);
                    if (input.LooseReleased) systemSeat.Button(false);
                    systemSeat.Wheel = input.LooseWheel;
                    if (input.LooseMiddle) systemSeat.Inspect = true;
                    if (input.LooseRight) systemSeat.CancelCard = true;
                    Vector3 systemPoint = Input.mousePosition;
                    // OS mouse coordinates are normalised to 0..1 with Y flipped; Max(1, ...)
                    // avoids a division by zero for a zero-size screen.
                    systemSeat.X = Mathf.Clamp01(systemPoint.x / Mathf.Max(1, Screen.width));
                    systemSeat.Y = Mathf.Clamp01(1 - systemPoint.y / Mathf.Max(1, Screen.height));
                    // Lobby pick codes: 3 reloads for new cards, 4 leaves, 5 and 6 change the bot,
                    // and other non-negative values choose a mode.
                    int systemPick = lobby.Handle(0, systemSeat,
                        new Vector2(systemPoint.x, Screen.height - systemPoint.y));
                    if (systemPick == 3) { ReloadForCards(); return; }
                    if (systemPick == 4) { Leave(); return; }
                    if (systemPick == 5 || systemPick == 6) { HandleBotPick(systemPick); return; }
                    if (systemPick >= 0) { ChooseMode(systemPick); if (!preloading) SetPaused(true); return; }
                }
                for (int side = 0; side < 2; side++)
                {
                    ArenaLocalSeat seat = input.Seats[side];
                    if (!seat.Joined) continue;
                    seat.Shop = true;
                    if (seat.Bot) continue;
                    MovePointer(seat);
                    cards[side].Layout();
                    // Picks are read only once DeckReady is set; otherwise -1 is used.
                    int pick = DeckReady ? lobby.Handle(side, seat, Pixel(side)) : -1;
                    if (pick == 3) { ReloadForCards(); return; }
                    if (pick == 4) { Leave(); return; }
                    if (pick == 5 || pick == 6) { HandleBotPick(pick); return; }
                    // The loop stops after a choice so the other seat cannot pick in the same
                    // frame.
                    if (pick >= 0) { ChooseMode(pick); break; }
                }
                if (!preloading) SetPaused(true);
                return;
            }
            // The draft clock advances only while input is ready and no map intro plays.
            if (draft != null && input.Ready && !MapIntroPlaying) draft.Tick(Time.unscaledDeltaTime);
            for (int side = 0; side < 2; side++)
            {
                ArenaLocalSeat seat = input.Seats[side];
                if (!seat.Joined) continue;
                seat.Shop = true;
                cards[side].Layout();
                // A bot seat drafts when a draft is running; otherwise it fills its deck once and
                // confirms it only if the deck came out complete.
                if (seat.Bot)
                {
                    if (bot != null && draft != null && input.Ready) bot.DraftPick(draft);
                    if (bot != null && draft == null && !decks[side].Confirmed)
                    {
                        bot.BuildDeck(decks[side]);
                        decks[side].Confirmed = decks[side].Complete;
                    }
                    continue;
                }
                MovePointer(seat);
                // Clicking the map badge opens the map menu from deck building, which never starts
                // a mode by itself.
                if (seat.Click && mapBox != null && mapBox.Contains(Pixel(side)))
                {
                    OpenMapMenu(-1, true);
                    if (!preloading) SetPaused(true);
                    return;
                }
                if (cards[side].InspectInput(seat, Pixel(side))) continue;
                // RNG drafts use the RNG handler; normal mode and the other draft edit the seat's
                // deck directly.
                if (draft is {Mode: ArenaDraftMode.RngDraft}) cards[side].HandleRng(seat, Pixel(side));
                else cards[side].HandleDeck(seat, Pixel(side), decks[side]);
            }
            SyncDraftDecks();
            if (!preloading) SetPaused(true);
            // Selection is complete only when input is ready and both decks are confirmed and
            // complete.
            bool selectionComplete = input.Ready && decks.All(deck => deck.Confirmed && deck.Complete);
            // Whenever deckPreparation.Request returns true, the loading handover coroutine is
            // started.
            if (deckPreparation.Request(selectionComplete)) StartCoroutine(FinishDeckPreparation());
            ArenaMapSkins skins = ArenaMapSkins.Current;
            bool mapChoices = skins && skins.Count > 1;
            // With more than one map skin the map menu is forced open once after selection.
            // mapAfterReady makes closing it count as settled even without an explicit choice.
            if (selectionComplete && mapChoices && !mapSettled && !MapIntroPlaying)
            {
                mapAfterReady = true;
                OpenMapMenu(-1, true);
                if (!preloading) SetPaused(true);
                return;
            }
            bool matchReady = selectionComplete && (mapSettled || !mapChoices) && !MapIntroPlaying;
            // deckPreparation.Tick decides the start from matchReady, Ready and the unscaled
            // delta. On start, decks are saved (non-draft), gold-mine cards are kept out of the
            // opening hand, views are reset and the game is unpaused.
            if (deckPreparation.Tick(matchReady, Ready, Time.unscaledDeltaTime))
            {
                ArenaMapSkins.Current?.Show(ArenaMapChoice.Round);
                if (draft == null) SavePlayerDecks();
                match.KeepOutOfOpeningHand = GoldMineCard;
                match.StartLocal();
                foreach (ArenaLocalSeat seat in input.Seats) { seat.Shop = true; seat.ClearHeld(); }
                for (int side = 0; side < 2; side++) { cards[side].MatchStarted(); views.Reset(side); }
                bot?.MatchStarted();
                SetPaused(false);
            }
            return;
        }
        // The tiebreaker and results advance with real time only while input is ready; otherwise
        // they tick with a delta of 0.
        if (match.Phase == ArenaMatchPhase.Tiebreaker ||
            match.Phase == ArenaMatchPhase.Finished)
        {
            ResolveMatch(input.Ready ? Time.unscaledDeltaTime : 0f);
            return;
        }
        // During play the game runs only while input.Ready holds.
        SetPaused(!input.Ready);
        // Tower deaths sync health into the match before match.Tick, and the bot thinks after the
        // rules have advanced.
        if (match.Playing && !paused) UpdateTowerDeaths();
        if (match.Playing && !paused) match.Tick(Time.deltaTime);
        if (match.Playing && !paused) bot?.Tick(Time.deltaTime);
        // match.Tick may just have entered the tiebreaker or results, which are then resolved at
        // once with a delta of 0.
        if (match.Phase == ArenaMatchPhase.Tiebreaker ||
            match.Phase == ArenaMatchPhase.Finished)
        {
            ResolveMatch(0);
            return;
        }
        MatchSounds.Update(match);
        meleeVisibility.Refresh(World.Active?.GetExistingManager<TeamSystem>()?.GetAllUnits(), gameObject.scene);
        for (int side = 0; side < 2; side++)
        {
            ArenaLocalSeat seat = input.Seats[side];
            if (!seat.Joined) continue;
            // Bot seats keep the shop open and only lay out their HUD; the bot plays through
            // BotPlay.
            if (seat.Bot) { seat.Shop = true; cards[side].Layout(); continue; }
            // Keyboard-only seats get their movement axes from keys.
            if (seat.Controller < 0) input.KeyboardAxes(seat);
            if (seat.Toggle) { uiSounds.Click(); SetShop(side, !seat.Shop); }
            if (seat.CancelCard)
            {
                if (cards[side].SelectedSlot >= 0) uiSounds.Click();
                cards[side].Cancel();
            }
            // A reset-view press recentres the view, and this frame it also suppresses purchase
            // clicks and camera movement.
            bool preview = seat.ResetView;
            if (preview) views.Reset(View(side));
            cards[side].Layout();
            // Picking a card slot or stepping units opens the shop automatically.
            if (seat.CardSlot >= 0 || seat.UnitStep != 0) seat.Shop = true;
            if (seat.Shop) MovePointer(seat);
            // The exact click position is used when the seat reported one, converted from 0..1 to
            // pixels; otherwise the current pointer position is used.
            Vector2 inspectionPoint = seat.Click && seat.HasClickPosition
                ? new Vector2(seat.ClickX * Screen.width, seat.ClickY * Screen.height)
                : Pixel(side);
            if (seat.Shop) cards[side].InspectInput(seat, inspectionPoint);
            bool inspecting = seat.Shop && cards[side].HandleBattle(seat, inspectionPoint);
            // With the shop open, the pointer targets placements or tower hover; with it closed,
            // the seat's input moves the camera, with the delta capped at 0.05 s.
            if (seat.Shop)
            {
                Landfall.TABS.UnitBlueprint selected = SelectedCard(side);
                if (!inspecting && Ready && !selected)
                    placement.TrackHover(side, views.Cameras[View(side)].ScreenPointToRay(
                        new Vector3(inspectionPoint.x, Screen.height - inspectionPoint.y, 0)));
                if (!inspecting && input.Ready && selected)
                {
                    placementOverlay.Show(side, selected);
                    Vector3 point;
                    bool found;
                    try
                    {
                        // previewValidation makes CanPurchase skip the gold check so a valid spot
                        // is still found when gold is short; the later Show call checks again with
                        // gold included to colour the preview.
                        previewValidation = true;
                        ArenaProbeScope.Begin();
                        found = placement.TryPlacementPoint(side, selected,
                            views.Cameras[View(side)].ScreenPointToRay(new Vector3(inspectionPoint.x, Screen.height - inspectionPoint.y, 0)),
                            p => CanPurchase(side, selected, p), out point);
                    }
                    finally { previewValidation = false; ArenaProbeScope.End(); }
                    if (found)
                    {
                        previews[side].Show(selected, point, CanPurchase(side, selected, point));
                        // A click buys unless it also toggled the shop or reset the view; failure
                        // feedback tells missing gold apart from a blocked spot.
                        if (seat.Click && !seat.Toggle && !preview)
                        {
                            if (!CanAfford(side, selected))
                                cards[side].Feedback("NOT ENOUGH GOLD");
                            else if (!TryPurchase(side, selected, point))
                                cards[side].Feedback("CHOOSE A CLEAR PLACEMENT SPOT");
                        }
                    }
                    else previews[side].Hide();
                }
            }
            else if (!preview) views.Move(View(side), seat, Mathf.Min(0.05f, Time.unscaledDeltaTime));
            // A released button ends any card drag, whether or not the shop is open.
            if (seat.Released) cards[side].EndDrag();
        }
    }

    /// <summary>
    /// Each tower that CheckDestroyed reports opens up territory past its z, and a fallen princess
    /// may activate its king through the policy. Every tower's health is then copied into the match
    /// each tick.
    /// </summary>
    internal void UpdateTowerDeaths()
    {
        foreach (ArenaTower tower in towers)
        {
            if (tower.CheckDestroyed())
            {
                territory.TowerFell(tower.Index, tower.BodyBounds.center.z);
                // Returns the index of the king to wake, or a negative value when nothing should
                // wake.
                int king = ArenaKingActivationPolicy.KingForDestroyedPrincess(tower.Index);
                if (king >= 0)
                    towers.FirstOrDefault(candidate => candidate && candidate.Index == king)
                        ?.ActivateKingAfterPrincessLoss();
            }
            match.SetHealth(tower.Index, tower.Health);
        }
    }

    /// <summary>
    /// The public overload always targets seat 0.
    /// </summary>
    public void SetShop(bool open) => SetShop(0, open);

    /// <summary>
    /// If the native escape menu is showing, its private resume button is clicked through
    /// reflection; otherwise the private OpenEscapeMenu is invoked on the state manager.
    /// </summary>
    internal void TogglePauseMenu()
    {
        var escapeMenu = menus.GetUIComponent<EscapeMenuComponent>();
        if (escapeMenu && escapeMenu.IsActive)
        {
            (AccessTools.Field(typeof(EscapeMenuComponent), "m_ResumeButton").GetValue(escapeMenu) as Button)?.onClick.Invoke();
            return;
        }
        AccessTools.Method(typeof(UIStateManager.InterfaceStateManager), "OpenEscapeMenu")
            .Invoke(menus, null);
    }

    /// <summary>
    /// The settings handler is recorded so that MenuOpen also counts it, and only under the
    /// MelneRen game mode.
    /// </summary>
    internal void NativeSettingsOpened(SettingsHandler settings)
    {
        if (!started || leaving || !(mode is MelneRenGameMode)) return;
        nativeSettings = settings;
        SuspendForNativeMenu();
    }

    /// <summary>
    /// Called every frame while a native menu is open, from both Tick and LateUpdate. It sets
    /// paused directly and holds the time service instead of calling SetPaused, clears input, and
    /// hides previews, overlay, gold notices, unit names, HUD cards and pointers.
    /// </summary>
    internal void SuspendForNativeMenu()
    {
        if (!started || leaving || !(mode is MelneRenGameMode)) return;
        paused = true;
        ArenaNativeMenus.Hold(mode.TimeService);
        arenaInputInteractive = false; menuWasOpen = true;
        menuInput.Suspend(); input.ClearHeld(); remote.ResetMotion();
        foreach (ArenaPlacementPreview preview in previews) preview?.Hide();
        placementOverlay?.Hide();
        placement?.ClearHover();
        goldSpend?.Hide();
        foreach (ArenaUnitDeployment name in ArenaUnitDeployment.Active)
            if (name) name.UpdateName(null, false);
        for (int side = 0; side < 2; side++)
            if (cards[side] != null)
            {
                cards[side].EndDrag();
                cards[side].SetVisible(false, match.Phase == ArenaMatchPhase.Lobby);
                cards[side].SetCursor(pointer, Pixel(side), false);
            }
    }

    /// <summary>
    /// A controller stick moves the pointer at 1000 px per second, with the frame time capped at
    /// 0.05 s; for example a full stick at 60 fps moves about 16.7 px. MoveZ is subtracted because
    /// screen Y grows downward.
    /// </summary>
    void MovePointer(ArenaLocalSeat seat)
    {
        float dt = Mathf.Min(0.05f, Time.unscaledDeltaTime);
        float sensitivity = 1000f;
        seat.Cursor(seat.DeltaX + (seat.Controller >= 0 ? seat.MoveX * sensitivity * dt : 0f),
            seat.DeltaY - (seat.Controller >= 0 ? seat.MoveZ * sensitivity * dt : 0f), Screen.width, Screen.height);
        int side = System.Array.IndexOf(input.Seats, seat);
        // In split view X stays inside the seat's own half; for example side 1 is clamped to 0.502
        // to 0.985.
        if (SplitView && side >= 0) seat.X = Mathf.Clamp(seat.X, side * .5f + .002f, side * .5f + .485f);
    }

    /// <summary>
    /// Ignored while towers are spawning or after the match finished; a valid change reapplies the
    /// cursor mode.
    /// </summary>
    internal void SetShop(int side, bool open)
    {
        if (side < 0 || side > 1 || spawning || finished) return;
        input.Seats[side].Shop = open;
        ApplyCursor();
    }

    /// <summary>
    /// Runs after every Update, so HUD, names and cursors reflect this frame's Tick. It also
    /// re-suspends for native menus opened after Tick.
    /// </summary>
    void LateUpdate()
    {
        if (!started) return;
        if (MenuOpen) SuspendForNativeMenu();
        meleeVisibility.Apply(placement, Ready && match.Playing && !finished && !leaving &&
            !MenuOpen && !MelneRen.Loading && Application.isFocused && raw != null &&
            raw.Foreground && steam.OverlayOpen != true);
        views?.SetFullscreen(!SplitView);
        views?.HoldNativeCamera();
        // While the arena does not own the pointer, the system cursor is released every frame.
        if (!OwnsPointer) ApplyCursor();
        mapIntro?.Apply(views?.Cameras);
        bool battleView =
            Ready && match.Playing && OwnsPointer && !finished;
        goldSpend?.Update(views?.Cameras, battleView && input.Ready, SpellsPlaying,
            Time.deltaTime);
        for (int side = 0; side < 2; side++)
            previews[side]?.UpdateName(battleView && input.Seats[side].Joined && input.Seats[side].Shop);
        foreach (ArenaUnitDeployment name in ArenaUnitDeployment.Active)
        {
            if (!name) continue;
            // Units without a troop or from another scene get no camera and a hidden name;
            // bot-owned units never show names.
            int team = name.Troop ? (int)name.Troop.Team : -1;
            bool roundUnit = team >= 0 && team < 2 && name.gameObject.scene == gameObject.scene;
            name.UpdateName(
                roundUnit ? CameraForSide(View(team)) : null,
                battleView && roundUnit && input.Seats[team].Joined && !input.Seats[team].Bot);
        }
        for (int side = 0; side < 2; side++)
            if (cards[side] != null)
            {
                cards[side].SetWide(!SplitView);
                cards[side].Layout();
                // Outside the lobby, HUDs show for joined human seats. In the lobby every joined
                // seat shows while picking, and otherwise only the DeckViewer side shows; the mode
                // lobby, map menu and map intro hide them all.
                cards[side].SetVisible(
                    (match.Phase == ArenaMatchPhase.Lobby ? DeckReady : Ready) &&
                    input.Seats[side].Joined && OwnsPointer && !finished && !LobbyActive && !MapMenuOpen && !MapIntroPlaying &&
                    (Picking || (!input.Seats[side].Bot && (match.Phase != ArenaMatchPhase.Lobby || side == DeckViewer))),
                    match.Phase == ArenaMatchPhase.Lobby);
                if (match.Phase == ArenaMatchPhase.Lobby) SyncDraftDecks();
                if (match.Phase == ArenaMatchPhase.Lobby)
                    cards[side].DrawDeck(decks[side], decks[1 - side].Confirmed, countdown,
                        MelneRen.PreparationProgress, Ready);
                else cards[side].DrawBattle(match, decks[side], !input.Seats[side].Shop,
                    input.Seats[side].Controller >= 0);
                // In shared view only HUD 0 draws results; bots never draw them.
                cards[side].DrawResults(match, Pixel(side),
                    finished && (side == 0 || !SharedView) &&
                    input.Seats[side].Joined && !input.Seats[side].Bot && OwnsPointer);
                // With no paired device, HUD 0 follows the OS mouse, and it is visible only once
                // the pointer texture exists.
                if (side == 0 && SystemPointer && OwnsPointer)
                    cards[0].SetCursor(pointer, SystemPixel,
                        pointer);
                else
                    cards[side].SetCursor(pointer, Pixel(side),
                        input.Seats[side].Shop && input.Seats[side].Joined && !input.Seats[side].Bot && OwnsPointer);
            }
        lobby?.Draw(LobbyActive && !MapMenuOpen && OwnsPointer, input.Seats, new[] {JoinHint(0), JoinHint(1)}, roster?.Entries.Length ?? 0);
        DrawMaps();
        // Remote guest cursors are warped to the seat pointer, or to the screen centre while the
        // shop is closed, and confined there.
        if (OwnsPointer)
            foreach (ArenaRemoteLocalBridge stream in remote.Streams)
            {
                int side = remote.Side(stream.Session, input);
                if (side < 0 || !input.Seats[side].Joined) continue;
                ArenaLocalSeat seat = input.Seats[side];
                float x = seat.Shop ? seat.X : .5f, y = seat.Shop ? seat.Y : .5f;
                if (stream.NeedsWarp(x, y)) { stream.Warp(x, y); steam.ConfineGuest(stream.Session, x, y); }
            }
    }

    /// <summary>
    /// While the arena owns the pointer, the system cursor is hidden and the arena draws its own.
    /// It is confined while shopping or on results, and locked otherwise.
    /// </summary>
    internal void ApplyCursor()
    {
        if (!OwnsPointer)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return;
        }
        CursorLockMode state = ShopOpen || finished ? CursorLockMode.Confined : CursorLockMode.Locked;
        ServiceLocator.GetService<CursorVisibilityController>()?.SetLockStateAndVisibility(state, false);
        Cursor.lockState = state; Cursor.visible = false;
    }

    /// <summary>
    /// The card must be the one currently selected, and live play must be running. The gold check
    /// is skipped only during preview validation. Barrel cards also need a resolvable halfling
    /// before the spot itself is tested.
    /// </summary>
    internal bool CanPurchase(int side, UnitBlueprint blueprint, Vector3 point)
    {
        if (!Ready || !input.Ready || side < 0 || side > 1 || !input.Seats[side].Shop || paused || finished ||
            !blueprint || !blueprint.UnitBase || !match.Playing || !roster.Allows(blueprint) ||
            SelectedCard(side) != blueprint ||
            (!previewValidation && !CanAfford(side, blueprint)))
            return false;
        UnitBlueprint puppet;
        if (ArenaProbeScope.Barrels(blueprint) &&
            !ArenaMysteriousBarrelsHalfling.TryResolve(out puppet))
            return false;
        return CanPlaceTroop(side, blueprint, point);
    }

    /// <summary>
    /// card is a deck slot, which the deck maps to a roster entry whose unit is tested as a gold
    /// mine.
    /// </summary>
    bool GoldMineCard(int side, int card) =>
        ArenaGoldMineUnits.Is(roster.Entries[decks[side].Cards[card]].Card.Unit);

    /// <summary>
    /// Follows HUD slot → hand cycle index → deck card → roster entry. For example slot 2, with a
    /// hand entry of 5 and a deck card of 17 at that index, gives roster entry 17's unit. Null when
    /// nothing is selected or the deck is incomplete.
    /// </summary>
    UnitBlueprint SelectedCard(int side)
    {
        if (side < 0 || side > 1 || cards[side] == null || cards[side].SelectedSlot < 0 || !decks[side].Complete) return null;
        return roster.Entries[decks[side].Cards[match.Cycles[side].Hand[cards[side].SelectedSlot]]].Card.Unit;
    }
    /// <summary>
    /// The selected slot is passed along so the match can price the spend for that hand slot.
    /// </summary>
    bool CanAfford(int side, UnitBlueprint blueprint) => match.CanSpend(side, cards[side].SelectedSlot, roster.CostFor(blueprint));

    /// <summary>
    /// Over-building cards (spells) check only the spell area and, unless allowed anywhere, the
    /// side's territory under the floor point. Other cards must fit in territory and the barriers,
    /// and avoid towers, this scene's buildings and occupied space.
    /// </summary>
    internal bool CanPlaceTroop(int side, UnitBlueprint blueprint, Vector3 point)
    {
        if (side < 0 || side > 1 || !blueprint || !blueprint.UnitBase) return false;
        if (ArenaProbeScope.OverBuildings(blueprint))
            return ArenaSpellPlacement.Allows(point) && (
                ArenaSpellPlacement.Anywhere(blueprint) ||
                territory.Allows(side, ArenaSpellPlacement.Floor(point)));
        if (!territory.Allows(side, point)) return false;
        var size = ArenaProbeScope.Footprint(blueprint);
        if (!ArenaBarrierContainment.Allows(point, size.HalfX, size.HalfZ))
            return false;
        foreach (ArenaTower tower in towers)
            if (ArenaPlacementTargeting.OverlapsTower(tower, size, point)) return false;
        Scene round = gameObject.scene;
        foreach (var building in ArenaPlaceableBuilding.Active)
            if (building && building.gameObject.scene == round && building.Overlaps(size, point))
                return false;
        if (size.Building)
        {
            if (ArenaBuildingObstacles.OverlapsPlacement(point, size.HalfX, size.HalfZ)) return false;
            // Buildings must also have their centre, edge midpoints and corners inside the
            // territory; for example HalfX 2 and HalfZ 1 test x in {2, 0, -2} against z in {1, 0,
            // -1}, nine points in all.
            for (int xs = 0; xs < 3; xs++)
            {
                float x = xs == 1 ? 0 : (xs == 0 ? size.HalfX : -size.HalfX);
                for (int zs = 0; zs < 3; zs++)
                {
                    float z = zs == 1 ? 0 : (zs == 0 ? size.HalfZ : -size.HalfZ);
                    if (!territory.Allows(side, point + new Vector3(x, 0, z))) return false;
                }
            }
        }
        // Occupancy is probed one unit above the floor point.
        return !occupancy.Blocked(point + Vector3.up);
    }

    internal bool ResolveTroopPosition(int side, UnitBlueprint blueprint, Vector3 desired,
        Func<Vector3, bool> available, out Vector3 point) =>
        placement.TryPlacementNear(side, blueprint, desired, available, out point);

    /// <summary>
    /// Clearance checks four points at radius along ±x and ±z; the diagonals are not checked.
    /// </summary>
    internal bool HasTroopClearance(int side, Vector3 point, float radius) =>
        territory.Allows(side, point + Vector3.right * radius) &&
        territory.Allows(side, point - Vector3.right * radius) &&
        territory.Allows(side, point + Vector3.forward * radius) &&
        territory.Allows(side, point - Vector3.forward * radius);

    /// <summary>
    /// Buys at most once per side per frame. Spells branch off; troops read their formation, anchor
    /// it so that its first member lands on a placeable spot, then plan the group. Gold is
    /// committed only after the unit spawned and was placed; any throw destroys the unit and keeps
    /// the gold.
    /// </summary>
    internal bool TryPurchase(int side, UnitBlueprint blueprint, Vector3 point)
    {
        if (side < 0 || side > 1 || lastPurchaseFrame[side] == Time.frameCount ||
            !CanPurchase(side, blueprint, point)) return false;
        if (ArenaSpellUnits.Is(blueprint)) return TryPurchaseSpell(side, blueprint, point);
        var shape = ArenaPreviewFormation.Read(blueprint);
        // Red faces +90° and blue -90° about Y, the same yaw used when spawning.
        Quaternion baseRotation = Quaternion.Euler(0, side == 0 ? 90 : -90, 0);
        if (shape.Count == 0) return false;
        // The first member's offset is rotated by the side's yaw; for example (1,0,0) for red
        // becomes (0,0,-1), so the anchor search starts one unit further along +z.
        Vector3 rotatedOffset = baseRotation * shape[0].Position;
        if (!placement.TryAnchorNear(side, blueprint, point - rotatedOffset, p =>
                CanPlaceTroop(side, blueprint, p + rotatedOffset), out Vector3 anchor))
            return false;
        ArenaFormationPlacement placementGroup =
            ArenaFormationPlacement.Plan(this, side, shape, anchor);
        if (placementGroup == null) return false;
        // The unit is spawned on the planned floor of the first member, 0.1 above it.
        point = placementGroup.Floors[0];
        int slot = cards[side].SelectedSlot;
        double cost = roster.CostFor(blueprint);
        Unit unit = null;
        try
        {
            blueprint.Spawn(point + Vector3.up * 0.1f,
                Quaternion.Euler(0, side == 0 ? 90 : -90, 0), (Team)side, out unit, 1, false,
                true);
            if (!unit) return false;
            SceneManager.MoveGameObjectToScene(unit.gameObject, gameObject.scene);
            unit.UnfreezeBody();
            placementGroup.Apply(unit, gameObject.scene);
            ArenaBridgeGuidance.Remember(unit, point);
            ArenaUnitDeployment.Place(unit);
            ArenaDeploymentCollision.OnPlaced(unit);
            if (!match.CommitDeploy(side, slot, cost))
                throw new InvalidOperationException("Card purchase changed during deployment.");
        }
        catch (Exception exception)
        {
            if (unit) unit.DestroyUnit();
            UnityEngine.Debug.LogWarning("MelneRen: placement cancelled without spending gold: " + exception.Message);
            cards[side].Feedback("PLACEMENT FAILED — GOLD KEPT");
            return false;
        }
        lastPurchaseFrame[side] = Time.frameCount;
        spawned.Add(unit);
        // The bot is told about every play by side 0.
        if (bot != null && side != 1) bot.EnemyPlayed(blueprint, point);
        PurchaseFeedback(side, point, cost, unit);
        cards[side].Played();
        previews[side]?.Hide();
        return true;
    }

    /// <summary>
    /// The spell system component is added on first use. The cast is created at the floor point,
    /// and gold is committed afterwards; any throw removes the cast and keeps the gold. Casts are
    /// not added to spawned.
    /// </summary>
    bool TryPurchaseSpell(int side, UnitBlueprint blueprint, Vector3 point)
    {
        double cost = roster.CostFor(blueprint);
        ArenaSpellSystem.Cast cast = null;
        try
        {
            if (!spells)
            {
                spells = gameObject.AddComponent<ArenaSpellSystem>();
                spells.Session = this;
            }
            cast = spells.Create(blueprint, (Team)side, ArenaSpellPlacement.Floor(point));
            if (!match.CommitDeploy(side, cards[side].SelectedSlot, cost))
                throw new InvalidOperationException("Card purchase changed during casting.");
        }
        catch (Exception exception)
        {
            if (cast != null) spells.Remove(cast);
            UnityEngine.Debug.LogWarning("MelneRen: spell cancelled without spending gold: " + exception.Message);
            cards[side].Feedback("CAST FAILED — GOLD KEPT");
            return false;
        }
        lastPurchaseFrame[side] = Time.frameCount;
        PurchaseFeedback(side, point, cost);
        cards[side].Played();
        previews[side]?.Hide();
        if (bot != null && side != 1) bot.EnemyPlayed(blueprint, point);
        return true;
    }

    /// <summary>
    /// The gold notice sits on the preview's name area when it has one, otherwise at a zero-size
    /// box 1.5 above the point. Errors only log.
    /// </summary>
    void PurchaseFeedback(int side, Vector3 point, double cost, Unit troop = null)
    {
        try
        {
            Bounds bounds;
            if (previews[side] == null || !previews[side].TryNameBounds(out bounds))
                bounds = new Bounds(point + Vector3.up * 1.5f, Vector3.zero);
            goldSpend?.Show(side, bounds, cost,
                troop ? troop.GetComponent<ArenaUnitDeployment>() : null);
        }
        catch (Exception exception)
        {
            UnityEngine.Debug.LogWarning("MelneRen: placement feedback skipped: " + exception.Message);
        }
    }

    /// <summary>
    /// Tears the round down and rebuilds it through PrepareMatch, which skips the preview preload
    /// because previewsReady stays set. A same-mode rematch begins the previous mode again once
    /// input is ready; otherwise players return to mode picking.
    /// </summary>
    IEnumerator Rematch(bool sameMode)
    {
        if (spawning) yield break;
        ArenaDraftMode? replay = sameMode ? gameMode : null;
        spawning = true;
        SetPaused(true);
        CleanupUnits();
        match = new ArenaMatchRules();
        finished = false;
        tiebreakerPrepared = false;
        deckPreparation.Reset();
        MelneRen.BeginDeckPreparation();
        ServiceLocator.GetService<GameStateManager>().EnterPlacementState();
        foreach (var deck in decks) deck.Confirmed = false;
        // Draft decks are cleared because their cards came from the finished draft; normal decks
        // keep their cards and only lose confirmation.
        if (draft != null) foreach (var deck in decks) deck.Cards.Clear();
        gameMode = null; draft = null;
        for (int side = 0; side < 2; side++) cards[side]?.SetDraft(null);
        maps?.Hide();
        mapMode = -1;
        mapSettled = mapAfterReady = false;
        for (int side = 0; side < 2; side++)
        {
            lastPurchaseFrame[side] = -1;
            input.Seats[side].Shop = false;
            input.Seats[side].ClearHeld();
        }
        yield return null;
        yield return PrepareMatch();
        if (replay.HasValue && !gameMode.HasValue && input.Ready)
            BeginMode(replay.Value);
    }

    /// <summary>
    /// Copies each draft deck only when it differs, and ties confirmation to the draft being
    /// finished.
    /// </summary>
    void SyncDraftDecks()
    {
        if (draft == null) return;
        for (int side = 0; side < 2; side++)
        {
            if (!decks[side].Cards.SequenceEqual(draft.Decks[side]))
            {
                decks[side].Cards.Clear();
                decks[side].Cards.AddRange(draft.Decks[side]);
            }
            decks[side].Confirmed = draft.Finished;
        }
    }

    void ChooseMode(int pick)
    {
        // Until input is ready the pick waits as the lobby's pending mode, and Tick applies it
        // later.
        if (input.Ready) { lobby.SetPending(-1); BeginMode((ArenaDraftMode)pick); }
        else lobby.SetPending(pick);
    }

    /// <summary>
    /// Without map skins, a lobby pick starts its mode at once. Otherwise pictures and portraits
    /// are rendered once from camera 0, failures only log, and the menu is titled with the active
    /// or pending mode.
    /// </summary>
    void OpenMapMenu(int mode, bool fromDeck)
    {
        ArenaMapSkins skins = ArenaMapSkins.Current;
        if (!skins) { if (!fromDeck && mode >= 0) BeginMode((ArenaDraftMode)mode); return; }
        uiSounds.Click();
        mapMode = mode;
        try
        {
            if (mapPictures == null && views != null)
                mapPictures = ArenaMapPictures.Render(views.Cameras[0], skins);
            if (mapPortraits == null && views != null)
                mapPortraits = ArenaMapPictures.RenderPortraits(views.Cameras[0], skins);
        }
        catch (Exception exception) { UnityEngine.Debug.LogWarning("MelneRen: map pictures skipped: " + exception.Message); }
        foreach (ArenaLocalSeat seat in input.Seats) seat.ClearHeld();
        int shownMode = gameMode.HasValue ? (int)gameMode.Value : mode;
        maps.Show(fromDeck,
            (shownMode >= 0 && shownMode < ModeNames.Length ? ModeNames[shownMode] : "MELNEREN") +
            "  •  CHOOSE A MAP", skins.Count);
        views?.Reset(0);
    }

    /// <summary>
    /// maps.Handle returns -2 to close, -1 for a random map, a skin index for a choice, and lower
    /// values for nothing. A choice decides the round's map and plays the intro before closing.
    /// </summary>
    void HandleMapMenu()
    {
        for (int side = 0; side < 2; side++)
        {
            ArenaLocalSeat seat = input.Seats[side];
            if (!seat.Joined) continue;
            seat.Shop = true;
            MovePointer(seat);
            int selected = maps.Handle(side, seat, Pixel(side));
            if (selected == -2) { CloseMapMenu(false); return; }
            if (selected >= -1)
            {
                ArenaMapSkins skins = ArenaMapSkins.Current;
                ArenaMapChoice.Decide(selected, skins ? skins.Count : 1);
                mapIntro?.Play(selected == -1, ArenaMapChoice.Round,
                    skins ? skins.Count : 1, views?.Cameras);
                CloseMapMenu(true);
                return;
            }
        }
    }

    /// <summary>
    /// Opening the menu again after a decision is allowed. mapSettled is set by an explicit choice
    /// or by the forced after-ready opening. Only a lobby-opened menu with a queued mode starts
    /// that mode.
    /// </summary>
    void CloseMapMenu(bool chosen)
    {
        if (maps == null || !maps.Open) return;
        bool selection = maps.FromDeck;
        maps.Hide();
        if (chosen || mapAfterReady) mapSettled = true;
        mapAfterReady = false;
        ArenaMapSkins.Current?.Show(ArenaMapChoice.Round);
        foreach (ArenaLocalSeat seat in input.Seats) seat.ClearHeld();
        if (!selection && chosen && mapMode >= 0) BeginMode((ArenaDraftMode)mapMode);
        mapMode = -1;
    }

    /// <summary>
    /// While the map menu is open the hovered skin is previewed. The badge appears during picking
    /// once input is ready; if rendering its pictures fails, an empty array prevents retries and no
    /// picture is shown.
    /// </summary>
    void DrawMaps()
    {
        ArenaMapSkins skins = ArenaMapSkins.Current;
        bool menu = MapMenuOpen && OwnsPointer;
        if (skins && MapMenuOpen) skins.Show(maps.Preview(ArenaMapChoice.Round));
        bool controller = input.Seats.Any(s => s.Joined && s.Controller >= 0);
        maps?.Draw(menu, mapPortraits, controller);
        mapIntro?.Draw(menu && maps.RandomHovered);
        bool badge = skins && skins.Count > 1 && match.Phase == ArenaMatchPhase.Lobby &&
                     gameMode.HasValue && !MapMenuOpen && !MapIntroPlaying && DeckReady && !finished &&
                     OwnsPointer && input.Ready;
        if (badge && mapPictures == null && views != null)
        {
            try { mapPictures = ArenaMapPictures.Render(views.Cameras[0], skins); }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning("MelneRen: map pictures skipped: " + exception.Message);
                mapPictures = new Texture2D[0];
            }
        }
        int active = ArenaMapChoice.Round;
        string label = ArenaMapSkins.Title(active);
        // A random choice shows "RANDOM:" followed by the title with " ARENA" removed.
        if (ArenaMapChoice.Choice == -1) label = "RANDOM: " + label.Replace(" ARENA", "");
        mapBox?.Draw(badge, mapPictures != null && active < mapPictures.Length ? mapPictures[active] : null,
            label, pointer, new[] {Pixel(0), Pixel(1)},
            new[]
                {input.Seats[0].Joined && input.Seats[0].Shop, input.Seats[1].Joined && input.Seats[1].Shop});
    }

    /// <summary>
    /// Normal mode keeps the saved decks. Draft modes clear and unconfirm both decks and start a
    /// draft seeded from a new Random, using each roster entry's faction kind; RNG drafts also
    /// voice each chosen card.
    /// </summary>
    void BeginMode(ArenaDraftMode mode)
    {
        uiSounds.Click();
        gameMode = mode; draft = null;
        if (mode != ArenaDraftMode.Normal)
        {
            foreach (ArenaDeckSelection deck in decks) { deck.Cards.Clear(); deck.Confirmed = false; }
            draft = new ArenaDraft(mode,
                roster.Entries.Select(e => ArenaDraft.KindOf(e.Factions)).ToArray(), new System.Random());
            if (mode == ArenaDraftMode.RngDraft) draft.Chosen = PlayPickVoice;
        }
        for (int side = 0; side < 2; side++) cards[side]?.SetDraft(draft);
    }

    /// <summary>
    /// Skipped for units where ArenaCardStats applies. It tries the unit, then its formation
    /// members, and plays the first voice found, preferring the unit base's sounds over the
    /// blueprint's; a pitch of zero or less plays at 1. At most one voice plays.
    /// </summary>
    void PlayPickVoice(int entry)
    {
        if (roster == null || entry < 0 || entry >= roster.Entries.Length) return;
        Landfall.TABS.UnitBlueprint unit = roster.Entries[entry].Card.Unit;
        if (!unit) return;
        if (ArenaCardStats.Applies(unit)) return;
        var consequents = new List<Landfall.TABS.UnitBlueprint> {unit};
        foreach (var member in ArenaPreviewFormation.Read(unit))
            if (member.Blueprint && !consequents.Contains(member.Blueprint)) consequents.Add(member.Blueprint);
        foreach (var blueprint in consequents)
        {
            UnitSounds baseSounds = blueprint.UnitBase
                ? blueprint.UnitBase.GetComponentInChildren<UnitSounds>(true)
                : null;
            bool baseVoice = baseSounds && baseSounds.VocalPathData != null &&
                             !string.IsNullOrEmpty(baseSounds.VocalPathData.Effect);
            AudioPathData voice = baseVoice ? baseSounds.VocalPathData : blueprint.VocalPathData;
            if (voice == null || string.IsNullOrEmpty(voice.Effect)) continue;
            float pitch = baseVoice ? baseSounds.Pitch : blueprint.VoicePitch;
            uiSounds?.Effect(voice.Category, voice.Effect, .8f, pitch > 0 ? pitch : 1);
            return;
        }
    }

    /// <summary>
    /// Returns early only when both the flag and the time service already agree; otherwise time is
    /// set to state 0 when paused or 1 when running.
    /// </summary>
    void SetPaused(bool value)
    {
        if (paused == value)
        {
            if (mode?.TimeService != null && mode.TimeService.IsPaused() == value) return;
        }
        paused = value;
        mode?.TimeService?.Unlock();
        mode?.TimeService?.UnPause();
        mode?.TimeService?.SetState(value ? 0 : 1, 0, true);
    }

    /// <summary>
    /// Only the first failure counts. Devices and Steam input are released and the cursor freed,
    /// while started stays true so OnGUI shows the error with a Main menu button. Deck preparation
    /// is told to fail only if it began and was not yet released.
    /// </summary>
    void Fail(Exception ex)
    {
        if (error.Length != 0) return;
        Failure = ex;
        error = ex.Message;
        UnityEngine.Debug.LogError("MelneRen: " + ex);
        raw?.Dispose();
        raw = null;
        steam?.Disable();
        SetPaused(true);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        if (deckReady && !deckPreparation.Released)
            MelneRen.PreparationFailed(ex);
    }
    /// <summary>
    /// The leaving guard makes repeated clicks harmless; Restore runs before the scene changes.
    /// </summary>
    void Leave()
    {
        if (leaving) return;
        leaving = true;
        Restore();
        TABSSceneManager.LoadMainMenu();
    }

    void ReloadForCards()
    {
        if (leaving) return;
        leaving = true;
        Restore();
        MelneRen.ReloadArena();
    }

    /// <summary>
    /// Destroys every unit in spawned plus any non-copy unit in this scene, clears spell, barrel,
    /// coffin and guidance state, shows tower meshes again, and destroys the private blueprints.
    /// The defender revision is reset so that the next PrepareMatch reads the saved unit afresh.
    /// </summary>
    void CleanupUnits()
    {
        goldSpend?.Clear();
        if (spells) spells.Clear();
        ArenaMysteriousBarrelsBurst.Clear(gameObject.scene);
        ArenaMummyCoffinFall.Clear(gameObject.scene);
        SpellUnitMask?.Clear();
        meleeVisibility.Dispose();
        placement?.ClearHover();
        territory.Reset();
        placementOverlay?.Hide();
        foreach (GameObject visual in towerVisuals) if (visual) visual.SetActive(true);
        towerVisuals.Clear();
        var owned = new HashSet<Unit>(spawned.Where(unit => unit));
        foreach (Unit unit in FindObjectsOfType<Unit>())
            if (!unit.isUnitCopy && unit.gameObject.scene == gameObject.scene) owned.Add(unit);
        foreach (Unit unit in owned)
            if (unit) unit.DestroyUnit();
        spawned.Clear();
        towers.Clear();
        ArenaBridgeGuidance.Clear();
        ArenaSightRange.Clear();
        foreach (UnitBlueprint blueprint in privateBlueprints)
            if (blueprint) Destroy(blueprint);
        privateBlueprints.Clear();
        defenderBlueprint = null;
        defenderRevision.Reset();
        defenderRefreshWarning = null;
    }

    /// <summary>
    /// Runs once, guarded by started, including from OnDisable. Time is unpaused so the game is not
    /// left frozen; each cleanup block catches its own errors, and the saved cursor state is always
    /// restored in the finally block.
    /// </summary>
    void Restore()
    {
        if (!started) return;
        started = false;
        Current = null;
        ArenaUnitTuning.RestoreAll();
        raw?.Dispose();
        raw = null;
        steam?.Disable();
        SetPaused(false);
        placement?.Dispose(); placement = null;
        try { CleanupUnits(); } catch (Exception e) { UnityEngine.Debug.LogWarning("Arena cleanup: " + e.Message); }
        try
        {
            matchSounds?.Dispose();
            matchSounds = null;
            placementOverlay?.Dispose();
            placementOverlay = null;
            goldSpend?.Dispose();
            goldSpend = null;
            foreach (ArenaPlacementPreview preview in previews) preview?.Dispose();
            SpellUnitMask?.Dispose();
            SpellUnitMask = null;
            foreach (ArenaCardHud cardHud in cards) cardHud?.Dispose();
            lobby?.Dispose();
            lobby = null;
            cardAssets?.Dispose();
            cardAssets = null;
            maps?.Dispose();
            maps = null;
            mapBox?.Dispose();
            mapBox = null;
            mapIntro?.Dispose();
            mapIntro = null;
            foreach (Texture2D[] pictures in new[] {mapPictures, mapPortraits})
                if (pictures != null) foreach (Texture2D picture in pictures) if (picture) Destroy(picture);
            mapPictures = mapPortraits = null;
            uiSounds?.Dispose();
            uiSounds = null;
            views?.Dispose();
            nativeShop?.Dispose();
            if (pointer) Destroy(pointer);
        }
        catch (Exception e) { UnityEngine.Debug.LogWarning("Arena restore: " + e.Message); }
        finally
        {
            ServiceLocator.GetService<CursorVisibilityController>()?.SetLockStateAndVisibility(oldLock, oldCursor);
            Cursor.lockState = oldLock; Cursor.visible = oldCursor;
        }
    }
    void OnDisable() => Restore();
    void OnApplicationFocus(bool focused)
    {
        // On focus changes held input and guest motion are cleared, and pending raw events are
        // drained, passing on only those of kind 2.
        if (!started) return;
        input.ClearHeld();
        remote.ResetMotion();
        raw?.Drain(event_ => { if (event_.Kind == 2) input.Receive(event_); });
    }

    /// <summary>
    /// Seat positions are stored from 0 to 1 with Y downward, so this gives GUI pixels with a
    /// top-left origin.
    /// </summary>
    Vector2 Pixel(int side) => new Vector2(input.Seats[side].X * Screen.width, input.Seats[side].Y * Screen.height);
    string JoinHint(int side)
    {
        ArenaLocalSeat seat = input.Seats[side];
        // Hints in order: a joined seat waits, a remote guest is told to click, an unpaired seat
        // is prompted depending on whether it is the pending seat or guests exist, and otherwise
        // the seat is asked to pair a mouse.
        if (seat.Joined) return "Ready — waiting for the other player";
        if (seat.Guest != 0) return "Remote guest: click your own mouse";
        if (seat.Keyboard == 0) return side == input.Pending ? "Press SPACE on your keyboard\nor A on your controller" : (input.RemoteGuests > 0 ? "Remote guest: press SPACE\nor A on your controller" : "Pair the other player's controls first");
        return "Click your mouse to pair it\nwith this keyboard";
    }
    Rect ResultButton(int side, bool leave)
    {
        // The leave button uses layout index 1 and the other button index 0.
        ArenaHudRect rectangle = ArenaMatchResultLayout.Button(Screen.width, Screen.height, leave ? 1 : 0);
        return new Rect(rectangle.X, rectangle.Y, rectangle.W, rectangle.H);
    }
    /// <summary>
    /// Skipped during loading or under a native menu. It draws deployment indicators, the
    /// split-screen divider, arena pointers, and the error panel with its Main menu button.
    /// </summary>
    void OnGUI()
    {
        if (MelneRen.Loading) return;
        if (!started || MenuOpen) return;
        ArenaDeploymentIndicator.Draw(views.Cameras);
        if (label == null)
        {
            label = new GUIStyle(GUI.skin.label) {fontSize = 16, alignment = TextAnchor.MiddleCenter, wordWrap = true};
            label.normal.textColor = Color.white;
            title = new GUIStyle(label) {fontSize = 24, fontStyle = FontStyle.Bold};
        }
        Color panelColor = new Color(.035f, .055f, .09f, .90f);
        if (SplitView && !(mapIntro != null && mapIntro.Covering))
        {
            // The 4 px divider starts just below the map badge when the badge is visible,
            // otherwise at the top of the screen.
            float divider = mapBox != null && mapBox.Visible ? mapBox.Area.Y + mapBox.Area.H + 2 : 0;
            Panel(new Rect(Screen.width * .5f - 2, divider, 4, Screen.height - divider),
                  new Color(.025f, .03f, .04f, 1f));
        }
        for (int side = 0; side < 2; side++)
        {
            ArenaLocalSeat seat = input.Seats[side];
            if (seat.Shop && seat.Joined && !seat.Bot && OwnsPointer) DrawPointer(Pixel(side), side);
            else if (side == 0 && SystemPointer && OwnsPointer)
                DrawPointer(SystemPixel, 0);
        }
        if (error.Length == 0) return;
        Panel(new Rect(Screen.width / 2 - 235, Screen.height / 2 - 90, 470, 180), panelColor);
        GUI.Label(new Rect(Screen.width / 2 - 225, Screen.height / 2 - 77, 450, 80), error, title);
        if (GUI.Button(new Rect(Screen.width / 2 + 15, Screen.height / 2 + 30, 190, 36), "Main menu")) Leave();
    }

    /// <summary>
    /// Builds the 26×36 arrow texture once. Pixels inside the polygon are white, pixels just
    /// outside it become a black outline, and the rest are clear. Rows are written as 35 - y
    /// because texture rows start at the bottom.
    /// </summary>
    void DrawPointer(Vector2 position, int side)
    {
        if (!pointer)
        {
            pointer = new Texture2D(26, 36, TextureFormat.RGBA32, false);
            pointer.filterMode = FilterMode.Point;
            var polygon = new[]
            {
                new Vector2(2, 1), new Vector2(2, 27), new Vector2(8, 22), new Vector2(13, 33),
                new Vector2(18, 31), new Vector2(13, 20), new Vector2(23, 20)
            };
            Func<float, float, bool> inside = (x, y) =>
            {
                bool result = false;
                // Crossing-number test: each polygon edge that straddles y with a crossing to the
                // right of x flips the result.
                for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
                    if (polygon[i].y > y != polygon[j].y > y &&
                        x < (polygon[j].x - polygon[i].x) * (y - polygon[i].y) /
                            (polygon[j].y - polygon[i].y) + polygon[i].x) result = !result;
                return result;
            };
            for (int y = 0; y < 36; y++)
                for (int x = 0; x < 26; x++)
                {
                    bool color = inside(x, y);
                    bool edge = !color && (inside(x - 1, y) || inside(x + 1, y) || inside(x, y - 1) || inside(x, y + 1));
                    pointer.SetPixel(x, 35 - y, color ? Color.white : (edge ? Color.black : Color.clear));
                }
            pointer.Apply();
        }
        cards[side]?.SetCursor(pointer, position, true);
    }

    /// <summary>
    /// Draws a solid rectangle by tinting the white texture, then restores the previous GUI colour.
    /// </summary>
    internal static void Panel(Rect rect, Color color)
    {
        Color old = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = old;
    }

    /// <summary>
    /// Takes the smallest |x| of an enemy princess tower's inner face, centre minus half width; for
    /// example a centre at -12 with extent 2 gives 10. When no enemy princess tower remains, the
    /// fixed 13.219199 is used.
    /// </summary>
    internal float BoulderDistance(Team team)
    {
        float sphere = float.PositiveInfinity;
        foreach (ArenaTower tower in towers)
            if (tower && tower.Index / 3 != (int)team && tower.Index % 3 != 0)
                sphere = Mathf.Min(sphere, Mathf.Abs(tower.BodyBounds.center.x) - tower.BodyBounds.extents.x);
        if (float.IsInfinity(sphere)) sphere = 13.219199f;
        return ArenaBoulderRules.Distance(sphere, 2.97432f,
            ArenaBoulderAssets.Data.radius);
    }

    /// <summary>
    /// Delta used by the current resolution tick; zero outside ResolveMatch.
    /// </summary>
    float matchResolutionDelta;
    internal float MatchResolutionDelta => matchResolutionDelta;
    /// <summary>
    /// Combat locks once the tiebreaker or results phase starts.
    /// </summary>
    internal bool MatchCombatLocked =>
        match.Phase == ArenaMatchPhase.Tiebreaker ||
        match.Phase == ArenaMatchPhase.Finished;
    ArenaMatchSounds matchSounds;
    /// <summary>
    /// Created on demand, because Restore sets it to null and Tick may still use it later.
    /// </summary>
    ArenaMatchSounds MatchSounds => matchSounds ??= new ArenaMatchSounds(transform);

    bool tiebreakerPrepared;

    /// <summary>
    /// Runs while the match is in the tiebreaker or results phase, with the game kept paused. On
    /// entering the tiebreaker it clears spells and notices and destroys every non-copy unit in
    /// this scene except towers and defenders. Tower health is then driven by the match's
    /// tiebreaker values, and finished follows ResultsReady.
    /// </summary>
    void ResolveMatch(float dt)
    {
        SetPaused(true);
        placementOverlay?.Hide();
        matchResolutionDelta = dt;
        if (match.Phase == ArenaMatchPhase.Tiebreaker && !tiebreakerPrepared)
        {
            tiebreakerPrepared = true;
            if (spells) spells.Clear();
            if (goldSpend != null) goldSpend.Clear();
            ArenaMysteriousBarrelsBurst.Clear(gameObject.scene);
            ArenaMummyCoffinFall.Clear(gameObject.scene);
            TeamSystem teams = World.Active?.GetExistingManager<TeamSystem>();
            if (teams != null)
                foreach (var unit in teams.GetAllUnits().ToArray())
                    if (unit && unit.gameObject.scene == gameObject.scene
                             && !unit.isUnitCopy && !unit.GetComponent<ArenaTower>() &&
                             !ArenaTowerDefender.Is(unit))
                        unit.DestroyUnit();
            // spawned keeps only towers afterwards, so defenders stay alive but leave the list,
            // and only the scene-wide sweep in CleanupUnits destroys them.
            spawned.RemoveAll(unit => !unit || !unit.GetComponent<ArenaTower>());
        }
        match.Tick(dt);
        if (tiebreakerPrepared)
            foreach (ArenaTower tower in towers)
                if (tower) tower.ApplyTiebreakerHealth(match.Health[tower.Index]);
        foreach (ArenaLocalSeat seat in input.Seats) { seat.Shop = true; seat.ClearHeld(); }
        MatchSounds.Update(match);
        finished = match.ResultsReady;
    }
}
