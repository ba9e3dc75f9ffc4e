// Stand-in for the game's scene manager, game modes/states, placement, services and menu/UI components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GamepadUI.StateManager.Core;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.Services;
using Landfall.TABS.UnitPlacement;
using TFBGames;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Landfall.TABS
{
    /// <summary>Loads the main menu and maps (map scene plus the additive "GameScene").</summary>
    public static class TABSSceneManager
    {
        public const string MainMenuScene = "MainMenu";
        public const string GameScene = "GameScene";
        private static string m_ExpectedScene;
        private static bool m_LoadedSameLevel;
        private static MapAsset m_currentMap;
        private static bool hooked;

        public static bool IsLoading { get; private set; }

        public static bool IsInMainMenuScene() => SceneManager.GetActiveScene().name == MainMenuScene;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCurrentMap() => m_currentMap ? m_currentMap.MapName : SceneManager.GetActiveScene().name;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MapAsset GetCurrentMapAsset() => m_currentMap;

        public static void LoadMainMenu()
        {
            m_currentMap = null;
            LoadScene(MainMenuScene);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadScene(string sceneName)
        {
            Hook();
            IsLoading = true;
            m_ExpectedScene = sceneName;
            SceneManager.LoadScene(sceneName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadMap(MapAsset map, bool showLoadingScreen)
        {
            if (!map) return;
            string current = GetCurrentMap();
            m_currentMap = map;
            m_LoadedSameLevel = current == map.MapName;
            if (showLoadingScreen) ServiceLocator.GetService<LoadingScreenHandler>()?.ShowLoadingScreen();
            LoadMapAndGameScenes(map.MapName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LoadMapAndGameScenes(string mapName)
        {
            Hook();
            IsLoading = true;
            m_ExpectedScene = mapName;
            if (!m_LoadedSameLevel) SceneManager.LoadScene(mapName);
            SceneManager.LoadScene(GameScene, LoadSceneMode.Additive);
        }

        private static void Hook()
        {
            if (hooked) return;
            hooked = true;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == m_ExpectedScene && m_ExpectedScene != MainMenuScene) SceneManager.SetActiveScene(scene);
            if (scene.name != GameScene && scene.name != MainMenuScene) return;
            IsLoading = false;
            LoadingScreenHandler loading = ServiceLocator.GetService<LoadingScreenHandler>();
            if (loading && loading.Showing) loading.HideLoadingScreen(null);
        }
    }

    public class LoadingScreenHandler : MonoBehaviour
    {
        public bool Showing { get; private set; }
        public void ShowLoadingScreen() => Showing = true;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HideLoadingScreen(Action onFinished)
        {
            Showing = false;
            onFinished?.Invoke();
        }
    }

    public static class CampaignPlayerDataHolder
    {
        public static bool PlayingSandbox { get; private set; }
        public static void StartedPlayingSandbox() => PlayingSandbox = true;
    }

    public class MapSettings : MonoBehaviour
    {
        public static MapSettings Instance { get; private set; }
        public Vector3 m_mapCenter;
        public float m_mapRadius = 100f;
        public float teamBorder;
        private void Awake() => Instance = this;
    }

    public class SceneSettings : MonoBehaviour
    {
        public static SceneSettings Instance { get; private set; }
        public bool m_TeamIsSwapped;
        public float m_Rotation;
        public TeamEdge.EdgeType m_EdgeType;
        private Vector3 offset;
        private void Awake() => Instance = this;
    }

    public class TeamEdge : MonoBehaviour
    {
        public enum EdgeType { Straight, Circle, None }
    }

    public class LandfallUnitDatabase
    {
        private static readonly LandfallUnitDatabase database = new LandfallUnitDatabase();
        public List<GameObject> UnitBaseList = new List<GameObject>();
        public static LandfallUnitDatabase GetDatabase() => database;
    }

    public class RuntimeReference
    {
        public int Id;
        public Unit Unit;
    }

    /// <summary>Hands out numbered references to runtime units.</summary>
    public class RuntimeReferenceService : MonoBehaviour
    {
        private int next;
        public RuntimeReference CreateReference(Unit unit) => new RuntimeReference { Id = ++next, Unit = unit };
    }
}

namespace Landfall.TABS.Services
{
    public interface ITimeService
    {
        float CurrentTargetTimeScale { get; }
        bool IsPaused();
        bool IsLocked();
        void Pause();
        void UnPause();
        void Lock();
        void Unlock();
        void SetState(float timeScale, float transition, bool force);
    }

    /// <summary>Pause/lock over Time.timeScale.</summary>
    public class TimeService : ITimeService
    {
        private bool paused, locked;
        public float CurrentTargetTimeScale { get; private set; } = 1f;
        public bool IsPaused() => paused;
        public bool IsLocked() => locked;
        public void Pause() { if (!locked) { paused = true; Time.timeScale = 0f; } }
        public void UnPause() { if (!locked) { paused = false; Time.timeScale = CurrentTargetTimeScale; } }
        public void Lock() => locked = true;
        public void Unlock() => locked = false;
        public void SetState(float timeScale, float transition, bool force)
        {
            if (locked && !force) return;
            CurrentTargetTimeScale = timeScale;
            if (!paused) Time.timeScale = timeScale;
        }
    }
}

namespace Landfall.TABS.GameMode
{
    public class GameModeService : MonoBehaviour
    {
        public BaseGameMode CurrentGameMode { get; private set; }

        public T SetGameMode<T>() where T : BaseGameMode
        {
            if (CurrentGameMode) Destroy(CurrentGameMode.gameObject);
            var go = new GameObject(typeof(T).Name);
            DontDestroyOnLoad(go);
            T mode = go.AddComponent<T>();
            mode.Brush = go.AddComponent<UnitPlacementBrush>();
            CurrentGameMode = mode;
            return mode;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsGameModeRestricted() => CurrentGameMode is UnitCreatorGameMode;
    }

    public class BaseGameMode : MonoBehaviour
    {
        public ITimeService TimeService { get; protected set; } = new TimeService();
        public UnitPlacementBrush Brush { get; set; }
        public bool MatchOver { get; set; }
        public CurtainController CurtainController { get; set; }

        public virtual void Update() { }
        public virtual void OnEnterPlacementState() { }
        public virtual void OnEnterBattleState() { }
        public virtual void OnClearedTeam(Team team) { }
        public virtual void OnUnitSpawned(Unit unit, Team team) { }
        public virtual void OnUnitRemoved(Unit unit, Team team) { }
        public virtual void DecideWinner(Team winningTeam, string subText) => OnWinnerDecided(winningTeam, subText);
        public virtual void OnWinnerDecided(Team winningTeam, string subText) => MatchOver = true;
    }

    public class SandboxGameMode : BaseGameMode
    {
        public override void OnEnterPlacementState() { MatchOver = false; if (CurtainController) CurtainController.OpenCurtains(); }
        public override void OnEnterBattleState() { Brush?.OnEnterBattleState(); }
        public override void Update()
        {
            if (MatchOver || ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>()?.GameState != Landfall.TABS.GameState.GameState.BattleState) return;
            Team? cleared = Landfall.TABS.AI.Systems.TeamSystem.ClearedTeam();
            if (cleared == null) return;
            OnClearedTeam(cleared.Value);
            DecideWinner(cleared.Value == Team.Red ? Team.Blue : Team.Red, "");
        }
        public override void OnWinnerDecided(Team winningTeam, string subText) { base.OnWinnerDecided(winningTeam, subText); Debug.Log("Battle over: " + winningTeam + " wins"); }
    }

    public class UnitCreatorGameMode : BaseGameMode { }

    public class CurtainController : MonoBehaviour
    {
        public bool Open { get; private set; }
        public void OpenCurtains() => Open = true;
        public void CloseCurtains() => Open = false;
    }
}

namespace Landfall.TABS.GameMode.Interactables { public class Interactable : MonoBehaviour { } }

namespace Landfall.TABS.GameState
{
    public enum GameState { PlacementState, BattleState, Battle = BattleState, Fight = BattleState, Day = BattleState }

    public class GameStateManager : MonoBehaviour
    {
        public GameState GameState { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterPlacementState()
        {
            GameState = GameState.PlacementState;
            ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.OnEnterPlacementState();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterBattleState()
        {
            GameState = GameState.BattleState;
            ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.OnEnterBattleState();
        }
    }
}

namespace Landfall.TABS.WinConditions
{
    public abstract class WinCondition : MonoBehaviour { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class WinConditionIDAttribute : Attribute
    {
        public string DisplayName { get; }
        public WinConditionIDAttribute(string displayName) => DisplayName = displayName;
    }

    public class WinConditionEntry
    {
        public string DisplayName;
        public Type WinConditionType;
    }

    public class WinConditionFinder : MonoBehaviour
    {
        private BaseGameMode m_gameMode;
        private Dictionary<string, WinConditionEntry> m_winConditionEntries;
        private void Start() => FindWinConditions();

        public Dictionary<string, WinConditionEntry> Entries => m_winConditionEntries;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FindWinConditions()
        {
            m_gameMode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
            m_winConditionEntries = new Dictionary<string, WinConditionEntry>();
            foreach (Type type in typeof(WinCondition).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(WinCondition)) && !t.IsAbstract))
                m_winConditionEntries[type.Name] = new WinConditionEntry { DisplayName = type.Name, WinConditionType = type };
        }
    }
}

namespace Landfall.TABS.UnitPlacement
{
    public class BrushBehaviourBase
    {
        protected readonly UnitPlacementBrush brush;
        public BrushBehaviourBase(UnitPlacementBrush brush) => this.brush = brush;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Unit Place(Vector3 position, Quaternion rotation, Team team)
        {
            UnitBlueprint blueprint = brush ? brush.UnitToSpawn : null;
            if (!blueprint) return null;
            blueprint.Spawn(position, rotation, team, out Unit unit, 1f, false);
            if (unit) PlaceUnitBox(unit);
            return unit;
        }

        /// <summary>Registers a placed unit with the brush (its placement box).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void PlaceUnitBox(Unit unit)
        {
            if (unit && brush && !brush.Placed.Contains(unit)) brush.Placed.Add(unit);
        }
    }

    public class UnitPlacementBrush : MonoBehaviour
    {
        private UnitBlueprint m_unitToSpawn;
        private float m_blockedUntil;
        private bool m_blocked;
        public PlacementCursor Cursor;
        public Team Team;
        public readonly List<Unit> Placed = new List<Unit>();
        public BrushBehaviourBase Behaviour;

        public UnitBlueprint UnitToSpawn { [MethodImpl(MethodImplOptions.NoInlining)] get => m_unitToSpawn; set => m_unitToSpawn = value; }
        public bool CanPlace => !m_blocked && Time.unscaledTime >= m_blockedUntil;

        private void Awake()
        {
            Behaviour ??= new BrushBehaviourBase(this);
            if (!Cursor) (Cursor = new GameObject("PlacementCursor").AddComponent<PlacementCursor>()).transform.SetParent(transform, false);
        }

        public void BlockPlacement() => m_blocked = true;
        public void UnblockPlacement() => m_blocked = false;
        public void PreventPlacementBuffer(float seconds) => m_blockedUntil = Time.unscaledTime + seconds;
        public void OnEnterBattleState() { if (Cursor) Cursor.gameObject.SetActive(false); }

        public Unit Place(Vector3 position, Quaternion rotation) => CanPlace ? Behaviour?.Place(position, rotation, Team) : null;

        public void RemoveUnit(Unit unit) => RemoveUnitInternal(ref unit);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveUnitInternal(ref Unit unit)
        {
            if (!unit) return;
            Placed.Remove(unit);
            Destroy(unit.gameObject);
            unit = null;
        }
    }

    public class PlacementCursor : MonoBehaviour { }
}

namespace Landfall.TABS.RuntimeCleanup
{
    public class RuntimeGarbageCollector : MonoBehaviour
    {
        private readonly List<GameObject> objects = new List<GameObject>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddGameObject(GameObject go) { if (go) objects.Add(go); }
        public void Cleanup()
        {
            foreach (GameObject go in objects) if (go) Destroy(go);
            objects.Clear();
        }
    }
}

namespace Landfall.TABS.Modding { public static class ModdingApi { } }
namespace Landfall.TABS.GameEngine { public static class GameEngineInfo { } }
namespace Landfall.Haste { public static class HasteInfo { } }
namespace Landfall.Modding { public static class ModdingInfo { } }

namespace Landfall.TABC
{
    public class TABCUnitUI : MonoBehaviour
    {
        public Image m_HealthBar;
        public Image m_WhiteHealthBar;
        public TextMeshProUGUI Nameplate;
        public Unit Unit { get; private set; }
        private Vector3 startScale = Vector3.one;
        private float currSizeMultiplier = 1f;
        private bool done;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(Unit unit)
        {
            Unit = unit;
            startScale = transform.localScale;
            done = false;
        }

        private void CheckForCorrectScaling() => transform.localScale = startScale * currSizeMultiplier;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            if (done) return;
            if (!Unit) { done = true; gameObject.SetActive(false); return; }
            CheckForCorrectScaling();
            DataHandler data = Unit.data;
            if (data && m_HealthBar) m_HealthBar.fillAmount = data.maxHealth > 0f ? Mathf.Clamp01(data.health / data.maxHealth) : 0f;
        }
    }
}

namespace TFBGames
{
    /// <summary>Force scaling for the physics step: 1 at the default 50 Hz step.</summary>
    public class FixedTimeStepService
    {
        public static float SmallForceCoefficient => Time.fixedDeltaTime * 50f;
    }

    public class SyncProjectileEffect : MonoBehaviour { }

    /// <summary>Tracks live units; units report their Awake and OnDestroy here.</summary>
    public class UnitsSpawnMonitor
    {
        public readonly List<Unit> Units = new List<Unit>();
        public event Action<Unit> UnitSpawned;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUnitAwake(Unit unit)
        {
            if (!unit) return;
            Units.Add(unit);
            UnitSpawned?.Invoke(unit);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUnitDestroyed(Unit unit) => Units.Remove(unit);
    }
}

/// <summary>Registry of the game's services; an unregistered MonoBehaviour service is found in the scene.</summary>
public static class ServiceLocator
{
    private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

    public static void Register<T>(T service) where T : class => services[typeof(T)] = service;

    public static T GetService<T>() where T : class
    {
        if (services.TryGetValue(typeof(T), out object found) && !(found is UnityEngine.Object o && !o)) return (T)found;
        if (!typeof(UnityEngine.Object).IsAssignableFrom(typeof(T))) return null;
        var scene = UnityEngine.Object.FindObjectOfType(typeof(T)) as T;
        if (scene != null) services[typeof(T)] = scene;
        return scene;
    }
}

namespace GamepadUI { public static class GamepadUIInfo { } }
namespace GamepadUI.DynamicGrid { public class DynamicGrid : MonoBehaviour { } }
namespace GamepadUI.StateManager { public class UIStateComponent : MonoBehaviour { } }
namespace GamepadUI.StateManager.Core
{
    public class UIComponentBase : MonoBehaviour
    {
        public bool IsActive { get; set; }
        public bool IsBackgrounded { get; set; }
        public virtual void Open() { IsActive = true; OnOpen(); }
        public virtual void Close() => IsActive = false;
        protected virtual void OnOpen() { }
    }

    public class TabbedUIComponent : UIComponentBase
    {
        public int CurrentTab { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() => SwitchTab(0, true, true);
        public virtual bool IsTabValid(int index) => index >= 0;
        public void SwitchTab(int index, bool instant, bool force)
        {
            if (force || IsTabValid(index)) CurrentTab = index;
        }
    }
}
namespace GamepadInput { public static class GamepadInputInfo { } }
namespace InControl
{
    public class MouseBindingSource
    {
        public static float ScaleX = 0.05f;
        public static float ScaleY = 0.05f;
    }
}
namespace UI.Overhead { public class OverheadUI : MonoBehaviour { } }
namespace DFCommonMethods { public static class CommonMethods { } }

namespace UIStateManager
{
    public class InterfaceStateManager : MonoBehaviour
    {
        private readonly List<UIComponentBase> stack = new List<UIComponentBase>();

        public T GetUIComponent<T>() where T : UIComponentBase => FindObjectOfType<T>(true);

        private void OpenEscapeMenu()
        {
            EscapeMenuComponent menu = GetUIComponent<EscapeMenuComponent>();
            if (!menu) return;
            menu.Open();
            stack.Add(menu);
        }

        private void PopStackOnAllComponentsClosed()
        {
            if (stack.Count > 0 && stack.All(c => !c || !c.IsActive)) stack.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            PopStackOnAllComponentsClosed();
        }
    }
}

public interface ISaveLoaderService
{
    bool HasUnlockedSecret(string key);
    IEnumerable<Faction> GetFactionBar();
}

/// <summary>The player's save: unlocked secrets (by unlock key) and the faction bar.</summary>
public class SaveLoaderService : ISaveLoaderService
{
    private readonly HashSet<string> unlocked = new HashSet<string>();
    public void UnlockSecret(string key) => unlocked.Add(key);
    public bool HasUnlockedSecret(string key) => string.IsNullOrEmpty(key) || unlocked.Contains(key);
    public IEnumerable<Faction> GetFactionBar() => DM.ContentDatabase.Instance().GetAllFactions().Where(f => f && f.m_displayFaction);
}

public class SimpleButton : MonoBehaviour
{
    public bool Enabled { get; private set; } = true;
    private Image m_highlight;
    public void EnableButton() => Enabled = true;
    public void DisableButton() => Enabled = false;
}

public class SimpleStateAnimation : MonoBehaviour
{
    public enum State { OFF, ON }
    public State CurrentState { get; private set; }
    public void SetState(State state) => CurrentState = state;
}

public class PlacementUI : UIComponentBase
{
    private GameObject m_LegacyUnitSelect;
    private SimpleStateAnimation m_LegacyUnitAnimator;
    private bool m_UseGamepadInputUI;
    private GameObject topButtons, redMoney, blueMoney, m_ClearRedObject, m_ClearBlueObject, m_UnitInfoBar;
    private Faction m_selectedFaction;

    public bool IsAnyMenuOpen { get; private set; }

    private void Awake()
    {
        m_LegacyUnitSelect ??= new GameObject("LegacyUnitSelect");
        m_LegacyUnitSelect.transform.SetParent(transform, false);
    }

    private void HideUI() { if (m_LegacyUnitSelect) m_LegacyUnitSelect.SetActive(false); }

    public void RedrawFactions()
    {
        if (!m_selectedFaction) m_selectedFaction = DM.ContentDatabase.Instance().GetAllFactions().FirstOrDefault(f => f && f.m_displayFaction);
    }

    public void RedrawFactionUnits(Faction faction) => m_selectedFaction = faction;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EndBattle() => ServiceLocator.GetService<GameStateManager>()?.EnterPlacementState();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ControllerInput() { }

    private void Update() { if (m_UseGamepadInputUI) ControllerInput(); }
}

public class UnitButton : MonoBehaviour, IPointerClickHandler
{
    public DatabaseID UnitID;
    public bool Selected { get; private set; }

    public void PointerSelect() => SelectUnit(true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectUnit(bool makeSound)
    {
        UnitBlueprint blueprint = DM.ContentDatabase.Instance().GetUnitBlueprint(UnitID);
        UnitPlacementBrush brush = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.Brush;
        if (brush && blueprint) brush.UnitToSpawn = blueprint;
        Selected = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator DelayedSelect()
    {
        yield return null;
        SelectUnit(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerClick(PointerEventData eventData) => PointerSelect();
}

public class FactionButton : MonoBehaviour, IPointerDownHandler
{
    public class FactionButtonData
    {
        public Faction faction;
        public bool expandButton;
    }

    public Image m_Image;
    public FactionButtonData m_factionButtonData = new FactionButtonData();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupFaction(FactionButtonData factionButtonData) => m_factionButtonData = factionButtonData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerDown(PointerEventData eventData)
    {
        if (m_factionButtonData?.faction) FindObjectOfType<PlacementUI>()?.RedrawFactionUnits(m_factionButtonData.faction);
    }
}

public class FactionLayoutGroup : MonoBehaviour
{
    public bool Expanded;
    public int Offset, Count, Visible = 5;
    public bool IsExpandedFaction() => Expanded;
    public bool CanMoveListMore(int increment) => Offset + increment >= 0 && Offset + increment + Visible <= Count;
}

public class ExpandedFactionUI : MonoBehaviour
{
    public bool Expanded { get; private set; }
    public ExpandedFactionButton Dragging { get; private set; }
    private Vector3 lastPointer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!Dragging) return;
        Vector3 pointer = Input.mousePosition;
        Dragging.transform.position += pointer - lastPointer;
        lastPointer = pointer;
        if (Input.GetMouseButtonUp(0) || !Input.GetMouseButton(0)) Dragging = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginDragging(ExpandedFactionButton button)
    {
        Dragging = button;
        lastPointer = Input.mousePosition;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ToggleUI() => Expanded = !Expanded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator SelectFirst()
    {
        yield return null;
        GetComponentInChildren<UnitButton>()?.SelectUnit(false);
    }
}

public class ExpandedFactionButton : MonoBehaviour
{
    public Faction faction;
    public bool Shown { get; private set; } = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartDragging()
    {
        ExpandedFactionUI ui = GetComponentInParent<ExpandedFactionUI>();
        if (ui && Input.GetMouseButton(0)) ui.BeginDragging(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleFaction() => Shown = !Shown;
}

public class NextUnitButton : SimpleButton
{
    public FactionLayoutGroup m_layoutGroup;
    public int m_increament = 1;
    public Image m_arrow;
    private bool shouldBeDisabled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnUpdatedList()
    {
        shouldBeDisabled = !m_layoutGroup || !m_layoutGroup.CanMoveListMore(m_increament);
        if (shouldBeDisabled) DisableButton(); else EnableButton();
    }
}

public class MenuSettingsButton : MonoBehaviour
{
    public SettingsInstance settingsInstance;
    public string ValueText { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(SettingsInstance setting)
    {
        settingsInstance = setting;
        ShowValue();
    }

    private void ShowValue()
    {
        if (settingsInstance?.options != null && settingsInstance.currentValue >= 0 && settingsInstance.currentValue < settingsInstance.options.Length)
            ValueText = settingsInstance.options[settingsInstance.currentValue];
    }

    private void OverrideValueText(string text) => ValueText = text;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateValue(int value)
    {
        if (settingsInstance == null || settingsInstance.DisableChanges) return;
        settingsInstance.currentValue = value;
        settingsInstance.SaveSettings();
        ShowValue();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Increment(int direction)
    {
        if (settingsInstance?.options == null || settingsInstance.options.Length == 0) return;
        int n = settingsInstance.options.Length;
        UpdateValue(((settingsInstance.currentValue + direction) % n + n) % n);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenOptionsPopUp() { }
}

[Serializable]
public class SettingsInstance
{
    public string m_settingsKey;
    public string[] options;
    public int defaultValue;
    public int currentValue;
    public float sliderValue;
    public float minSliderValue, maxSliderValue = 1f;
    public bool DisableChanges;

    public float NormalizedSliderValue => maxSliderValue > minSliderValue ? Mathf.InverseLerp(minSliderValue, maxSliderValue, sliderValue) : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveSettings() => PlayerPrefs.SetInt(m_settingsKey, currentValue);
}

/// <summary>The game's settings service: gameplay, control and video settings by key.</summary>
public class GlobalSettingsHandler : MonoBehaviour
{
    private SettingsInstance[] m_gameplaySettings =
    {
        new SettingsInstance { m_settingsKey = "GAMEPLAY_FLIP_COLORS", options = new[] { "Off", "On" } },
    };
    private SettingsInstance[] m_controlSettings =
    {
        new SettingsInstance { m_settingsKey = "CONTROL_LOOK", sliderValue = 0.5f },
        new SettingsInstance { m_settingsKey = "CONTROL_INVERT_X", options = new[] { "Off", "On" } },
        new SettingsInstance { m_settingsKey = "CONTROL_INVERT_Y", options = new[] { "Off", "On" } },
    };

    public SettingsInstance GetSettingsInstance(string key) =>
        m_gameplaySettings.Concat(m_controlSettings).FirstOrDefault(s => s != null && s.m_settingsKey == key);

    public SettingsInstance[] GetGameplaySettings() => m_gameplaySettings;
}

/// <summary>The settings screen: a MenuSettingsButton per gameplay setting, named by its key (a click steps it to its next option), and SettingsBack.</summary>
public class SettingsHandler : UIComponentBase
{
    private void Awake()
    {
        var back = new GameObject("SettingsBack").AddComponent<Button>();
        back.transform.SetParent(transform, false);
        back.onClick.AddListener(Close);
        Close();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnOpen()
    {
        foreach (Transform child in transform) child.gameObject.SetActive(true);
        foreach (SettingsInstance setting in ServiceLocator.GetService<GlobalSettingsHandler>().GetGameplaySettings())
        {
            MenuSettingsButton button = GetComponentsInChildren<MenuSettingsButton>().FirstOrDefault(b => b.settingsInstance == setting);
            if (!button)
            {
                button = new GameObject(setting.m_settingsKey).AddComponent<MenuSettingsButton>();
                button.transform.SetParent(transform, false);
                button.gameObject.AddComponent<Button>().onClick.AddListener(() => { button.Increment(1); Show(button); });
            }
            button.Init(setting);
            Show(button);
        }
    }

    public override void Close()
    {
        base.Close();
        foreach (Transform child in transform) child.gameObject.SetActive(false);
    }

    private static void Show(MenuSettingsButton button) => Debug.Log("Settings: " + button.settingsInstance.m_settingsKey + " " + button.ValueText);
}

public class EscapeMenuComponent : UIComponentBase
{
    private Button m_ResumeButton;

    private void Awake()
    {
        m_ResumeButton ??= new GameObject("Resume").AddComponent<Button>();
        m_ResumeButton.transform.SetParent(transform, false);
        m_ResumeButton.onClick.AddListener(Close);
        var settings = new GameObject("SettingsButton").AddComponent<Button>();
        settings.transform.SetParent(transform, false);
        settings.onClick.AddListener(() => FindObjectOfType<SettingsHandler>(true).Open());
    }

    /// <summary>The controls viewer panel is not modelled; the escape menu's own input is this plus closing.</summary>
    private void HandleControlsViewer() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!IsActive) return;
        HandleControlsViewer();
    }
}

public class CanvasToggle : MonoBehaviour
{
    public bool On { get; private set; }
    public void TurnOn() { On = true; if (GetComponent<Canvas>() is Canvas c && c) c.enabled = true; }
    public void TurnOff() { On = false; if (GetComponent<Canvas>() is Canvas c && c) c.enabled = false; }
}

public class LocalizeText : MonoBehaviour
{
    public bool Localized = true;
    public string LocaleID;
    public TextMeshProUGUI Text => GetComponent<TextMeshProUGUI>();
}

/// <summary>Stand-in for the Polyglot localisation library's language list (reached as Polyglot.Language).</summary>
public class Polyglot
{
    /// <summary>
    /// Polyglot's own Language enum lists many more languages than these eight, Italian and
    /// Portuguese among them. An integer value here therefore need not name the same language as it
    /// does in the library.
    /// </summary>
    public enum Language { English, French, Spanish, German, Russian, Japanese, Korean, Chinese }
}

/// <summary>The game's localiser; phrases are returned as their keys (English text).</summary>
public class Localizer : Polyglot
{
    public static Language CurrentLanguage = Language.English;
    public static string GetSinglePhrase(string key) => key;
    public static string GetSinglePhrase(Language language, string key) => key;
    public static TMP_FontAsset GetCurrentFont(Language language = Language.English) => TMP_Settings.defaultFontAsset;
}

public class MouseLookPreset
{
    public string name;
    public float sensitivity = 1f;
    public bool smoothCam;
    public float damper = 10f;
}

public class MouseLook : MonoBehaviour
{
    public float sensitivity = 1f;
    public MouseLookPreset[] m_MouseLookPresets = { new MouseLookPreset { name = "Default" } };
    public int m_currentMouseLookPreset;
    private bool allowInput = true;
    public void AlowInput(bool allow) => allowInput = allow;
}

public class CursorVisibilityController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisibility(bool visible) => Cursor.visible = visible;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLockState(CursorLockMode lockState) => Cursor.lockState = lockState;
    public void SetLockStateAndVisibility(CursorLockMode lockState, bool visible)
    {
        SetLockState(lockState);
        SetVisibility(visible);
    }
}

public class UISounds : MonoBehaviour
{
    public string EnterRef = "UI/Click";
}

public class SongInstance
{
    public string songRef;
}

public class MusicHandler : MonoBehaviour
{
    private SongInstance m_currentSong;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaySong(string songRef) => m_currentSong = new SongInstance { songRef = songRef };
    public void StopMusic() => m_currentSong = null;
}

public class UnitHealthbars : MonoBehaviour
{
    private GameObject healthBar;
    private void OnEnable() { if (ServiceLocator.GetService<UnitsSpawnMonitor>() is UnitsSpawnMonitor m) m.UnitSpawned += HandleUnitSpawned; }
    private void OnDisable() { if (ServiceLocator.GetService<UnitsSpawnMonitor>() is UnitsSpawnMonitor m) m.UnitSpawned -= HandleUnitSpawned; }
    public void SetHealthBarPrefab(GameObject prefab) => healthBar = prefab;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleUnitSpawned(Unit unit)
    {
        if (!healthBar || !unit) return;
        GameObject bar = Instantiate(healthBar, transform);
        bar.SetActive(true);
        bar.GetComponent<Landfall.TABC.TABCUnitUI>()?.Init(unit);
    }
}

public class CameraMovement : MonoBehaviour
{
    private Vector3 m_mapCenter;
    private float m_mapRadius = 100f;
    private float m_mapRadiusSqr = 10000f;
    public Vector3 Velocity;
}

public class SandboxPlacementCamera : MonoBehaviour
{
    private Vector3 placementDefaultPos;
    private Vector3 cameraPlacementStartPosition;
    private Quaternion m_freelookStartRotation;
    public bool MovementAllowed { get; private set; } = true;
    public void AllowMovement(bool allow) => MovementAllowed = allow;
}

public class CameraAbilityPossess : MonoBehaviour
{
    private Canvas possessUI;
    public Unit Possessed { get; private set; }
    public bool IsPossessing => Possessed;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EnterUnit(Unit unit) { Possessed = unit; if (possessUI) possessUI.gameObject.SetActive(true); }
    public void ExitUnit() { Possessed = null; if (possessUI) possessUI.gameObject.SetActive(false); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() { if (Possessed) transform.position = Possessed.transform.position; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate() { }
}

public class MainMenuButtons : MonoBehaviour
{
    public static MainMenuButtons Instance { get; private set; }
    private void Awake() => Instance = this;
    private readonly List<Button> navigation = new List<Button>();
    private void RebuildNavigation()
    {
        navigation.Clear();
        navigation.AddRange(GetComponentsInChildren<Button>());
    }
}

public class PlacementSpawnEffects : MonoBehaviour { }

public class FadingFoliage : MonoBehaviour { }

/// <summary>Water volume of a map: pushes and damages units inside it.</summary>
public class Water : MonoBehaviour
{
    public float force = 10f;
    public float deadForce = 5f;
    public float streamForce = 1f;
    public float waterSinkOffset;
    public float damageOverTime;
}
public class UVAnimation : MonoBehaviour
{
    public Vector2 speed;
    public int materialIndex;
    public bool useSharedMaterial;
}
public class UVAnimationCurve : MonoBehaviour
{
    public AnimationCurve curve = new AnimationCurve();
    public float randomSpeed;
    public float randomAmount;
}

/// <summary>
/// Builds the game's services and menu objects in code: the persistent services, the main menu
/// (MainMenuButtons with its SANDBOX button) and the UI of the "GameScene" (placement UI, menus, camera).
/// </summary>
public static class GameMenus
{
    public static GameObject CreateServices()
    {
        var go = new GameObject("Services");
        UnityEngine.Object.DontDestroyOnLoad(go);
        var modes = go.AddComponent<GameModeService>();
        ServiceLocator.Register(modes);
        ServiceLocator.Register(go.AddComponent<GameStateManager>());
        ServiceLocator.Register(go.AddComponent<GlobalSettingsHandler>());
        ServiceLocator.Register(go.AddComponent<MusicHandler>());
        var sounds = go.AddComponent<SoundPlayer>();
        // The game's sound bank, with the UI click that menus play (a short blank clip).
        sounds.soundBank = ScriptableObject.CreateInstance<SoundBank>();
        var click = new SoundEffectInstance { soundRef = "Click", clipTypes = new[] { new SoundEffectVariations { clips = new[] { AudioClip.Create("UI Click", 2400, 1, 24000, false) } } } };
        sounds.soundBank.Categories = new[] { new SoundCategory { categoryName = "UI", soundEffects = new[] { click } } };
        ServiceLocator.Register(sounds);
        ServiceLocator.Register(go.AddComponent<CursorVisibilityController>());
        ServiceLocator.Register(go.AddComponent<Landfall.TABS.RuntimeCleanup.RuntimeGarbageCollector>());
        ServiceLocator.Register(go.AddComponent<RuntimeReferenceService>());
        ServiceLocator.Register(go.AddComponent<LoadingScreenHandler>());
        ServiceLocator.Register(new UnitsSpawnMonitor());
        ServiceLocator.Register<ISaveLoaderService>(new SaveLoaderService());
        modes.SetGameMode<SandboxGameMode>();
        return go;
    }

    public static void BuildMainMenu()
    {
        var canvas = new GameObject("MainMenuCanvas", typeof(RectTransform)).AddComponent<Canvas>();
        var menu = new GameObject("MainMenuButtons", typeof(RectTransform)).AddComponent<MainMenuButtons>();
        menu.transform.SetParent(canvas.transform, false);
        var settings = new GameObject("Settings", typeof(RectTransform)).AddComponent<SettingsHandler>();
        settings.transform.SetParent(canvas.transform, false);
        foreach (string name in new[] { "Campaign", "Sandbox", "UnitCreator", "Settings", "Quit" })
        {
            var button = new GameObject(name + "Button", typeof(RectTransform)).AddComponent<Button>();
            button.transform.SetParent(menu.transform, false);
            button.gameObject.AddComponent<UISounds>();
            var label = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            label.transform.SetParent(button.transform, false);
            label.text = name.ToUpperInvariant();
            label.gameObject.AddComponent<LocalizeText>().LocaleID = "MAINMENU_" + name.ToUpperInvariant();
            if (name == "Settings") button.onClick.AddListener(settings.Open);
            if (name == "Sandbox") button.onClick.AddListener(() => { ServiceLocator.GetService<GameModeService>()?.SetGameMode<SandboxGameMode>(); CampaignPlayerDataHolder.StartedPlayingSandbox(); TABSSceneManager.LoadMap(DM.ContentDatabase.Instance().LandfallContentDatabase.GetMapAsset(new DatabaseID(0, 1005)), true); });
        }
    }

    public static void BuildGameScene()
    {
        var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        cameraObject.AddComponent<Camera>();
        cameraObject.AddComponent<SandboxPlacementCamera>();
        cameraObject.AddComponent<MouseLook>();
        cameraObject.AddComponent<CameraMovement>();
        cameraObject.AddComponent<CameraAbilityPossess>();
        var canvas = new GameObject("GameUI", typeof(RectTransform)).AddComponent<Canvas>();
        var states = new GameObject("InterfaceStateManager").AddComponent<UIStateManager.InterfaceStateManager>();
        states.transform.SetParent(canvas.transform, false);
        var placement = new GameObject("PlacementUI", typeof(RectTransform));
        placement.transform.SetParent(canvas.transform, false);
        placement.AddComponent<Canvas>();
        placement.AddComponent<CanvasGroup>();
        placement.AddComponent<CanvasToggle>();
        placement.AddComponent<PlacementUI>().IsActive = true;
        new GameObject("EscapeMenu", typeof(RectTransform)).AddComponent<EscapeMenuComponent>().transform.SetParent(canvas.transform, false);
        new GameObject("Settings", typeof(RectTransform)).AddComponent<SettingsHandler>().transform.SetParent(canvas.transform, false);
        var bars = new GameObject("UnitHealthbars").AddComponent<UnitHealthbars>();
        var bar = new GameObject("HealthBar", typeof(RectTransform));
        bar.SetActive(false);
        bar.transform.SetParent(bars.transform, false);
        var ui = bar.AddComponent<Landfall.TABC.TABCUnitUI>();
        ui.m_WhiteHealthBar = new GameObject("White", typeof(RectTransform)).AddComponent<Image>();
        ui.m_HealthBar = new GameObject("Fill", typeof(RectTransform)).AddComponent<Image>();
        ui.Nameplate = new GameObject("Nameplate", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        foreach (Component part in new Component[] { ui.m_WhiteHealthBar, ui.m_HealthBar, ui.Nameplate }) part.transform.SetParent(bar.transform, false);
        bars.SetHealthBarPrefab(bar);
        ServiceLocator.Register(bars);
        new GameObject("WinConditionFinder").AddComponent<Landfall.TABS.WinConditions.WinConditionFinder>();
        new GameObject("SandboxBattle").AddComponent<SandboxBattleInput>();
        ServiceLocator.GetService<GameStateManager>()?.EnterPlacementState();
    }
}
