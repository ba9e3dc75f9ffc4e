// Stand-in for the game's unit creator scene: the editor with its unit bases, movement types and buttons (load, save, spawn), opened from the main menu's UnitCreator button.
using System.Linq;
using DM;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.UnitEditor;
using Landfall.TABS.Workshop;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class EditorScene
{
    public const string Name = "UnitCreator";

    public static void Register()
    {
        EditorPalette.Register();
        SceneManager.RegisterScene(Name, Build);
        SceneManager.sceneLoaded += (scene, mode) =>
        {
            if (scene.name == GameStandIn.MainMenuScene && GameObject.Find("UnitCreatorButton")?.GetComponent<Button>() is Button button)
                button.onClick.AddListener(() => SceneManager.LoadScene(Name));
        };
    }

    private static void Build()
    {
        new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        var ground = new GameObject("Ground").AddComponent<BoxCollider>();
        ground.size = new Vector3(50f, 2f, 50f);
        ground.center = new Vector3(0f, -1f, 0f);
        var canvas = new GameObject("UnitCreatorUI", typeof(RectTransform)).AddComponent<Canvas>();
        var ui = canvas.gameObject.AddComponent<UnitEditorUIManager>();
        var manager = new GameObject("UnitEditor").AddComponent<UnitEditorManager>();
        manager.UIManager = ui;
        ContentDatabase database = ContentDatabase.Instance();
        manager.unitBaseBlueprints = database.LandfallContentDatabase.GetUnitBases().Select(body =>
        {
            var wrapper = ScriptableObject.CreateInstance<UnitEditorManager.UnitBaseWrapper>();
            wrapper.UnitBaseBlueprint = ScriptableObject.CreateInstance<UnitBlueprint>();
            wrapper.UnitBaseBlueprint.UnitBase = body;
            wrapper.BaseDisplayName = wrapper.displayName = body.name;
            return wrapper;
        }).ToArray();
        for (int i = 0; i < manager.MovementTypes.Length; i++)
        {
            int index = i;
            AddButton(canvas, "Movement " + manager.MovementTypes[i].DisplayName, () => manager.SetMovementType(index));
        }
        // A stat cell per stat with a step button each way standing in for its slider.
        foreach (UnitEditorManager.StatsWrapper stat in manager.Stats)
        {
            var cell = new GameObject("Stat " + stat.name, typeof(RectTransform)).AddComponent<UnitEditorStatCell>();
            cell.transform.SetParent(canvas.transform, false);
            cell.m_NameText = cell.gameObject.AddComponent<LocalizeText>();
            cell.Init(stat);
            float step = (float)System.Math.Pow(10, System.Math.Floor(System.Math.Log10(stat.maxValue - stat.minValue))) / 10f;
            AddButton(canvas, stat.name + " +", () => manager.SetStatValue(stat.unitStat, manager.GetStatValue(stat.unitStat) + step));
            AddButton(canvas, stat.name + " -", () => manager.SetStatValue(stat.unitStat, manager.GetStatValue(stat.unitStat) - step));
        }
        // The creator's weapon list: the weapons the built-in units hold, into the right hand ("Weapon ...") or the left ("Left Weapon ...").
        foreach (WeaponItem weapon in database.LandfallContentDatabase.GetUnitBlueprints().Select(unit => unit.RightWeapon ? unit.RightWeapon.GetComponent<WeaponItem>() : null).Where(item => item).Distinct().ToArray())
        {
            AddButton(canvas, "Weapon " + weapon.Entity.Name, () => manager.SpawnWeapon(weapon, true, new PropItemData()));
            AddButton(canvas, "Left Weapon " + weapon.Entity.Name, () => manager.SpawnWeapon(weapon, false, new PropItemData()));
        }
        // The body list.
        for (int i = 0; i < manager.unitBaseBlueprints.Length; i++)
        {
            int index = i;
            AddButton(canvas, "Body " + manager.unitBaseBlueprints[i].BaseDisplayName, () => manager.SwitchUnitBase(index));
        }
        // The unit list: a select cell per built-in unit (its pick seats the rider).
        var unitList = new GameObject("Unit List", typeof(RectTransform)).AddComponent<UnitEditorListSelectScreen>();
        unitList.transform.SetParent(canvas.transform, false);
        foreach (UnitBlueprint unit in database.LandfallContentDatabase.GetUnitBlueprints().ToArray())
        {
            Button button = AddButton(unitList, "Rider " + unit.Name, null);
            var cell = button.gameObject.AddComponent<UnitEditorRiderSelectCell>();
            cell.unit = unit;
            button.onClick.AddListener(cell.SelectUnit);
        }
        // The prop and ability lists: the content database's items that are not weapons.
        foreach (CharacterItem item in database.AssetLoader.AllAssets.OfType<GameObject>().Select(asset => asset.GetComponent<CharacterItem>()).Where(item => item && !(item is WeaponItem)).ToArray())
        {
            if (!(item is SpecialAbility)) { AddButton(canvas, "Prop " + item.Entity.Name, () => manager.EquipNewProp(item)); continue; }
            var cell = AddButton(canvas, "Ability " + item.Entity.Name, () => manager.EquipNewAbility(item)).gameObject.AddComponent<UnitEditorAbilityCell>();
            cell.nameText = cell.gameObject.AddComponent<LocalizeText>();
            cell.Initialize(item);
        }
        foreach (UnitBlueprint unit in database.UserContentDatabase.GetUnitBlueprints().ToArray())
            AddButton(canvas, "Load " + unit.Name, () => manager.LoadUnit(unit));
        AddButton(canvas, "Save", manager.SaveUnit);
        AddButton(canvas, "Clear", manager.ClearUnit);
        // Spawns the unit as the content database holds it (a saved unit as read from its file), else the editor's blueprint.
        AddButton(canvas, "Spawn", () =>
        {
            UnitBlueprint unit = database.UserContentDatabase.GetUnitBlueprint(manager.GetCurrentID()) ?? manager.GetBlueprint();
            unit?.Spawn(new Vector3(0f, 0f, 5f), Quaternion.identity, Team.Red, out Unit _);
            if (unit) Debug.Log("Spawned " + unit.Name + ": movement " + string.Join(", ", unit.MovementComponents.Select(m => m is FleeDistance flee ? "FleeDistance " + flee.Value : m.GetType().Name))
                + ", arm limit " + unit.ArmLimitMultiplier + ", balance " + unit.balanceMultiplier + ", riders " + string.Join(", ", (unit.UnitRiders ?? new UnitBlueprint[0]).Select(rider => rider.Name)));
        });
        AddButton(canvas, "Back", TABSSceneManager.LoadMainMenu);
        Debug.Log("Unit creator loaded");
    }

    internal static Button AddButton(Component parent, string name, UnityAction click)
    {
        var button = new GameObject(name, typeof(RectTransform)).AddComponent<Button>();
        button.transform.SetParent(parent.transform, false);
        if (click != null) button.onClick.AddListener(click);
        button.gameObject.AddComponent<TextMeshProUGUI>().text = name;
        return button;
    }
}
