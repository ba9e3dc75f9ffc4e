// Stand-in for the game's unit editor (Landfall.TABS.UnitEditor): manager, wrappers, pages and cells.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DM;
using Landfall.TABS.AI.Components;
using System.Runtime.CompilerServices;
using GamepadUI.StateManager.Core;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.Workshop;
using UnityEngine;
using UnityEngine.UI;

namespace Landfall.TABS.UnitEditor
{
    public class UnitEditorManager : MonoBehaviour
    {
        public enum StatMode { All, Humanoid, NonHumanoid }
        public enum WeaponMode { RightHand, LeftHand, BothHands }
        public enum UnitBaseUnlocked { Default, Campaign, Secret }
        public enum UnitBaseRestrictions { None, NoWeapons, NoClothes }

        public class UnitBaseWrapper : ScriptableObject
        {
            public UnitBlueprint UnitBaseBlueprint;
            public string BaseDisplayName;
            public Sprite BaseIcon;
            public UnitBaseRestrictions UnitBaseRestriction;
            public string displayName;
            public int accessLevel;
            public UnitBaseUnlocked Condition;
        }

        public class StatsWrapper
        {
            public enum UnitStat { Health, Size, Mass, MovementSpeed, AttackSpeed, Damage, HeadSize, RiderSize, Cost, Gravity }
            public string name;
            public string description;
            public UnitStat unitStat;
            public float defaultValue;
            public float minValue;
            public float maxValue;
            public StatMode statsMode;
            private float currentValue;
            public float Value => currentValue;
            public void Initialize() => currentValue = defaultValue;
            public void SetValue(float value) => currentValue = Mathf.Clamp(value, minValue, maxValue);
        }

        public struct MovementTypeWrapper
        {
            public string DisplayName;
        }

        public class EquipedWrapper
        {
            public CharacterItem prop;
            public PropItemData propData;
            public CharacterItem spawnedProp;
        }
        public class EquipedClothingWrapper : EquipedWrapper { }
        public class EquipedSpecialAbility : EquipedWrapper { }
        public class EquipedWeaponWrapper : EquipedWrapper
        {
            public bool isRightHanded;
            public ProjectileEntity projectile;
        }

        public static bool isTestingUnit;

        public UnitBaseWrapper[] unitBaseBlueprints = Array.Empty<UnitBaseWrapper>();
        public UnitBaseWrapper[] UnitBases { get => unitBaseBlueprints; set => unitBaseBlueprints = value; }
        public StatsWrapper[] Stats =
        {
            Stat(StatsWrapper.UnitStat.Health, 100f, 1f, 100000f), Stat(StatsWrapper.UnitStat.Size, 1f, 0.1f, 10f),
            Stat(StatsWrapper.UnitStat.Mass, 1f, 0.1f, 100f), Stat(StatsWrapper.UnitStat.MovementSpeed, 1f, 0f, 10f),
            Stat(StatsWrapper.UnitStat.AttackSpeed, 1f, 0.1f, 10f), Stat(StatsWrapper.UnitStat.Damage, 1f, 0f, 100f),
        };
        public MovementTypeWrapper[] MovementTypes =
        {
            new MovementTypeWrapper { DisplayName = "Default" }, new MovementTypeWrapper { DisplayName = "Flee Distance" },
            new MovementTypeWrapper { DisplayName = "Keep Ranged Distance" }, new MovementTypeWrapper { DisplayName = "Never Stop Running" },
        };
        public List<IMovementComponent> MovementTypesComponents = new List<IMovementComponent>
        {
            new KeepPreferredDistance(), new FleeDistance { Value = 10f }, new KeepRangedDistance(), new NeverStopRunning(),
        };
        public WeaponMode WeaponHandMode;
        public UnitEditorUIManager UIManager;

        private UnitBlueprint loadedUnit;
        private int currentUnitBase;
        private int currentMovementType;
        private bool m_hasRider;
        private DatabaseID m_currentRider;
        private DatabaseID m_currentID;
        private ProjectileEntity projectileMainHand;
        private ProjectileEntity projectileOffhand;
        private List<EquipedClothingWrapper> equipedClothes = new List<EquipedClothingWrapper>();
        private List<EquipedSpecialAbility> equipedAbilities = new List<EquipedSpecialAbility>();
        private EquipedWeaponWrapper mainHand;
        private EquipedWeaponWrapper offHand;
        private GameObject spawnedUnit;
        private Camera m_Camera;

        private void Awake()
        {
            foreach (StatsWrapper stat in Stats) stat?.Initialize();
        }

        private static StatsWrapper Stat(StatsWrapper.UnitStat stat, float value, float min, float max) =>
            new StatsWrapper { name = stat.ToString(), unitStat = stat, defaultValue = value, minValue = min, maxValue = max, statsMode = StatMode.All };

        private void Start() { if (!m_Camera) m_Camera = Camera.main; }

        private void OnDestroy() { isTestingUnit = false; }

        public DatabaseID GetCurrentID() => m_currentID;

        public void SetMovementType(int index) { if (index >= 0 && index < MovementTypesComponents.Count) currentMovementType = index; }

        public float GetStatValue(StatsWrapper.UnitStat stat) => Stats.FirstOrDefault(s => s != null && s.unitStat == stat)?.Value ?? 1f;

        public void SetStatValue(StatsWrapper.UnitStat stat, float value) => Stats.FirstOrDefault(s => s != null && s.unitStat == stat)?.SetValue(value);

        public EquipedWeaponWrapper GetEquipedWeapon(bool rightHand) => rightHand ? mainHand : offHand;

        /// <summary>What the creator's equipped list shows: clothes, abilities, then the hands' weapons.</summary>
        public List<EquipedWrapper> GetEquipedItems() =>
            equipedClothes.Concat<EquipedWrapper>(equipedAbilities).Concat(new EquipedWrapper[] { mainHand, offHand }.Where(w => w != null)).ToList();

        public ProjectileEntity GetProjectile(EquipedWeaponWrapper wrapper)
        {
            if (wrapper == null) return null;
            ProjectileEntity chosen = wrapper.isRightHanded ? projectileMainHand : projectileOffhand;
            return chosen ? chosen : wrapper.projectile;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadUnit(UnitBlueprint blueprint)
        {
            ResetEquipment();
            loadedUnit = blueprint;
            m_currentID = blueprint && blueprint.Entity != null ? blueprint.Entity.GUID : default;
            int index = Array.FindIndex(unitBaseBlueprints, b => b && b.UnitBaseBlueprint && blueprint && b.UnitBaseBlueprint.UnitBase == blueprint.UnitBase);
            if (index >= 0) SwitchUnitBase(index);
            IMovementComponent movement = blueprint ? blueprint.MovementComponents?.FirstOrDefault() : null;
            currentMovementType = Math.Max(0, MovementTypesComponents.FindIndex(m => movement != null && m.GetType() == movement.GetType()));
            if (blueprint)
            {
                SetStatValue(StatsWrapper.UnitStat.Health, blueprint.health);
                SetStatValue(StatsWrapper.UnitStat.Size, blueprint.sizeMultiplier);
                SetStatValue(StatsWrapper.UnitStat.Mass, blueprint.massMultiplier);
                SetStatValue(StatsWrapper.UnitStat.MovementSpeed, blueprint.movementSpeedMuiltiplier);
                SetStatValue(StatsWrapper.UnitStat.AttackSpeed, blueprint.attackSpeedMultiplier);
                SetStatValue(StatsWrapper.UnitStat.Damage, blueprint.damageMultiplier);
                if (blueprint.RightWeapon) SpawnWeapon(blueprint.RightWeapon.GetComponent<CharacterItem>(), true, blueprint.RightWeaponData);
                if (blueprint.LeftWeapon) SpawnWeapon(blueprint.LeftWeapon.GetComponent<CharacterItem>(), false, blueprint.LeftWeaponData);
                projectileMainHand = blueprint.rightProjectile;
                projectileOffhand = blueprint.leftProjectile;
                for (int i = 0; i < blueprint.m_props.Length; i++)
                    if (blueprint.m_props[i]) EquipNewProp(blueprint.m_props[i].GetComponent<CharacterItem>(), i < blueprint.m_propData.Length ? blueprint.m_propData[i] : new PropItemData());
                foreach (GameObject ability in blueprint.objectsToSpawnAsChildren ?? Array.Empty<GameObject>())
                    if (ability && ability.GetComponent<CharacterItem>()) EquipNewAbility(ability.GetComponent<CharacterItem>());
            }
            RespawnUnit();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UnitBlueprint GetBlueprint()
        {
            UnitBlueprint body = currentUnitBase < unitBaseBlueprints.Length ? unitBaseBlueprints[currentUnitBase]?.UnitBaseBlueprint : null;
            UnitBlueprint source = loadedUnit ? loadedUnit : body;
            if (!source) return null;
            UnitBlueprint blueprint = Instantiate(source);
            if (body) blueprint.UnitBase = body.UnitBase;
            SetStats(blueprint);
            blueprint.MovementComponents = new List<IMovementComponent> { MovementTypesComponents[currentMovementType] };
            blueprint.RightWeapon = mainHand?.prop ? mainHand.prop.gameObject : null;
            blueprint.LeftWeapon = offHand?.prop ? offHand.prop.gameObject : null;
            blueprint.RightWeaponData = mainHand?.propData;
            blueprint.LeftWeaponData = offHand?.propData;
            blueprint.rightProjectile = GetProjectile(mainHand);
            blueprint.leftProjectile = GetProjectile(offHand);
            blueprint.m_props = equipedClothes.Where(c => c.prop).Select(c => c.prop.gameObject).ToArray();
            blueprint.m_propData = equipedClothes.Where(c => c.prop).Select(c => c.propData).ToArray();
            blueprint.objectsToSpawnAsChildren = equipedAbilities.Where(a => a.prop).Select(a => a.prop.gameObject).ToArray();
            return blueprint;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetStats(UnitBlueprint blueprint)
        {
            blueprint.health = GetStatValue(StatsWrapper.UnitStat.Health);
            blueprint.sizeMultiplier = GetStatValue(StatsWrapper.UnitStat.Size);
            blueprint.massMultiplier = GetStatValue(StatsWrapper.UnitStat.Mass);
            blueprint.movementSpeedMuiltiplier = GetStatValue(StatsWrapper.UnitStat.MovementSpeed);
            blueprint.attackSpeedMultiplier = GetStatValue(StatsWrapper.UnitStat.AttackSpeed);
            blueprint.damageMultiplier = GetStatValue(StatsWrapper.UnitStat.Damage);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchUnitBase(int index)
        {
            if (index < 0 || index >= unitBaseBlueprints.Length) return;
            currentUnitBase = index;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearUnit()
        {
            ResetEquipment();
            loadedUnit = null;
            m_currentID = default;
            currentMovementType = 0;
        }

        /// <summary>Writes the unit to the custom content folder as the game's unit file, then loads it back from there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveUnit()
        {
            UnitBlueprint blueprint = GetBlueprint();
            if (!blueprint) return;
            DatabaseID id = m_currentID.IsValid && ContentDatabase.Instance().UserContentDatabase.GetUnitBlueprint(m_currentID) ? m_currentID : new DatabaseID(-1, UnityEngine.Random.Range(1, int.MaxValue));
            string name = loadedUnit ? loadedUnit.Name : "Custom Unit";
            string path = Path.Combine(CustomContentFilePaths.UnitDirectoryPath, id.ToString(), name + CustomContentFilePaths.FileEndingUnit);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            SerializedUnitBlueprint data = blueprint.SerializedUnit(id);
            data.m_name = name;
            File.WriteAllBytes(path, DatabaseSerializer.Serialize(data));
            ContentDatabase database = ContentDatabase.Instance();
            UnitBlueprint saved = UnitBlueprint.DeserializedUnit(DatabaseSerializer.Deserialize<SerializedUnitBlueprint>(File.ReadAllBytes(path)), database.AssetLoader, database.LandfallContentDatabase);
            saved.SetCustomUnit(0, path);
            database.AddUserUnitBlueprint(saved);
            Debug.Log("Saved unit " + name + " to " + path);
            LoadUnit(saved);
        }

        private void ResetEquipment()
        {
            equipedClothes.Clear();
            equipedAbilities.Clear();
            mainHand = offHand = null;
            projectileMainHand = projectileOffhand = null;
            m_hasRider = false;
            m_currentRider = default;
            if (spawnedUnit) Destroy(spawnedUnit);
            spawnedUnit = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RespawnUnit()
        {
            if (spawnedUnit) Destroy(spawnedUnit);
            UnitBlueprint body = currentUnitBase < unitBaseBlueprints.Length ? unitBaseBlueprints[currentUnitBase]?.UnitBaseBlueprint : null;
            spawnedUnit = body && body.UnitBase ? Instantiate(body.UnitBase, transform.position, Quaternion.identity, transform) : null;
            RespawnProps();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RespawnProps()
        {
            foreach (EquipedSpecialAbility ability in equipedAbilities) SpawnAbility(ability);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SpawnAbility(EquipedSpecialAbility ability)
        {
            if (ability?.prop == null) return;
            Transform parent = spawnedUnit ? spawnedUnit.transform : transform;
            GameObject spawned = Instantiate<GameObject>(ability.prop.gameObject, parent.position, parent.rotation, parent);
            ability.spawnedProp = spawned.GetComponent<CharacterItem>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetRider(UnitBlueprint m_unit)
        {
            m_hasRider = m_unit;
            m_currentRider = m_unit && m_unit.Entity != null ? m_unit.Entity.GUID : default;
            UIManager?.UpdateRider(m_unit);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EquipNewProp(CharacterItem item) => EquipNewProp(item, new PropItemData());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EquipNewProp(CharacterItem item, PropItemData propData)
        {
            if (item is WeaponItem) { SpawnWeapon(item, WeaponHandMode != WeaponMode.LeftHand, propData); return; }
            if (item is SpecialAbility) { EquipNewAbility(item); return; }
            equipedClothes.Add(new EquipedClothingWrapper { prop = item, propData = propData, spawnedProp = Spawn(item) });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnWeapon(CharacterItem item, bool isRightHand, PropItemData propData)
        {
            var wrapper = new EquipedWeaponWrapper { prop = item, propData = propData, isRightHanded = isRightHand, spawnedProp = Spawn(item) };
            if (isRightHand) mainHand = wrapper; else offHand = wrapper;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EquipProjectile(ProjectileEntity projectile, bool rightHand)
        {
            if (rightHand) projectileMainHand = projectile; else projectileOffhand = projectile;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EquipNewAbility(CharacterItem ability)
        {
            var wrapper = new EquipedSpecialAbility { prop = ability, propData = new PropItemData() };
            equipedAbilities.Add(wrapper);
            SpawnAbility(wrapper);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveAbility(EquipedSpecialAbility equipedSpecialAbility)
        {
            if (equipedSpecialAbility?.spawnedProp) Destroy(equipedSpecialAbility.spawnedProp.gameObject);
            equipedAbilities.Remove(equipedSpecialAbility);
        }

        private CharacterItem Spawn(CharacterItem item)
        {
            if (!item) return null;
            Transform parent = spawnedUnit ? spawnedUnit.transform : transform;
            return Instantiate(item.gameObject, parent).GetComponent<CharacterItem>();
        }
    }

    public class SpecialAbility : CharacterItem { }

    public class UnitEditorUIManager : MonoBehaviour
    {
        public string CurrentPage { get; private set; }
        public UnitBlueprint CurrentRider { get; private set; }
        private List<UnitEditorManager.EquipedWrapper> shownItems = new List<UnitEditorManager.EquipedWrapper>();
        private GameObject equipedList;
        private UnitEditorManager manager;
        private void Start() { }

        /// <summary>The equipped list follows the editor: a cell per equipped item, which opens the item's tabs; a change closes open tabs.</summary>
        private void Update()
        {
            if (!manager) manager = FindObjectOfType<UnitEditorManager>();
            List<UnitEditorManager.EquipedWrapper> items = manager ? manager.GetEquipedItems() : null;
            if (items == null || items.SequenceEqual(shownItems)) return;
            shownItems = items;
            foreach (GameObject old in new[] { equipedList, transform.Find("Equipped Item")?.gameObject }.Where(o => o)) { old.SetActive(false); Destroy(old); }
            equipedList = new GameObject("Equipped", typeof(RectTransform));
            equipedList.transform.SetParent(transform, false);
            foreach (UnitEditorManager.EquipedWrapper item in shownItems)
            {
                Button cell = EditorScene.AddButton(equipedList.transform, "Equipped " + item.prop.Entity.Name, () => OpenItem(item));
                if (item is UnitEditorManager.EquipedSpecialAbility ability)
                {
                    var abilityCell = cell.gameObject.AddComponent<UnitEditorEquipedAbilityCell>();
                    abilityCell.nameText = cell.gameObject.AddComponent<LocalizeText>();
                    abilityCell.Initialize(ability);
                }
            }
        }

        /// <summary>The equipped item's tabs: its colours (a button per colour slot and palette colour) and its stats.</summary>
        private void OpenItem(UnitEditorManager.EquipedWrapper item)
        {
            if (transform.Find("Equipped Item") is Transform old) { old.gameObject.SetActive(false); Destroy(old.gameObject); }
            var panel = new GameObject("Equipped Item", typeof(RectTransform)).AddComponent<UnitEditorEquipedClothing>();
            panel.transform.SetParent(transform, false);
            panel.tabs = new[] { "Colours", "Stats" }.Select(name => new GameObject(name, typeof(RectTransform))).ToArray();
            for (int i = 0; i < panel.tabs.Length; i++)
            {
                int tab = i;
                panel.tabs[i].transform.SetParent(panel.transform, false);
                panel.tabs[i].SetActive(false);
                EditorScene.AddButton(panel.transform, panel.tabs[i].name + " tab", () => panel.SwitchTab(tab, false, false));
            }
            for (int slot = 0; slot < (item.propData?.m_colors?.Length ?? 0); slot++)
                for (int color = 0; color < ContentDatabase.Instance().GetUnitEditorColorPalette().Colors.Length; color++)
                {
                    int s = slot, c = color;
                    EditorScene.AddButton(panel.tabs[0].transform, "Item colour " + slot + " " + color, () => panel.SetColor(s, c));
                }
            panel.Setup(item);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowRiders() => NavigateToPage("Riders");
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NavigateToPage(string pageName) => CurrentPage = pageName;
        public void UpdateStatUI() { }
        public void UpdateRider(UnitBlueprint rider) => CurrentRider = rider;
    }

    public class UnitEditorUnitPage : MonoBehaviour
    {
        private LocalizeText selectedMovementTypeName;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateMovementType(UnitEditorManager.MovementTypeWrapper movementTypeWrapper)
        {
            if (selectedMovementTypeName) selectedMovementTypeName.LocaleID = movementTypeWrapper.DisplayName;
        }
    }

    public class UnitEditorStatCell : MonoBehaviour
    {
        public LocalizeText m_NameText;
        public LocalizeText m_DescriptionText;
        public UnitEditorManager.StatsWrapper Stat { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(UnitEditorManager.StatsWrapper stat)
        {
            Stat = stat;
            if (m_NameText && stat != null) m_NameText.LocaleID = stat.name;
        }
    }

    public class UnitEditorAbilityCell : MonoBehaviour
    {
        public LocalizeText nameText;
        public CharacterItem Item { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(CharacterItem item) => Item = item;
    }

    public class UnitEditorEquipedAbilityCell : MonoBehaviour
    {
        public LocalizeText nameText;
        public UnitEditorManager.EquipedSpecialAbility Wrapper { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(UnitEditorManager.EquipedSpecialAbility wrapper) => Wrapper = wrapper;
    }

    public class UnitEditorEquipedClothing : TabbedUIComponent
    {
        public GameObject[] tabs = Array.Empty<GameObject>();
        private UnitEditorManager.EquipedWrapper wrapper;
        private LocalizeText ItemName;
        private void Update() { for (int i = 0; i < tabs.Length; i++) if (tabs[i]) tabs[i].SetActive(i == CurrentTab); }

        /// <summary>A palette pick for one colour slot: the item's data takes it and the worn item shows it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetColor(int slot, int paletteIndex)
        {
            wrapper.propData.m_colors[slot] = paletteIndex;
            if (slot < wrapper.propData.m_isTeamColor.Length) wrapper.propData.m_isTeamColor[slot] = false;
            if (wrapper.spawnedProp) wrapper.spawnedProp.SetMaterialViaIndexer(slot, ContentDatabase.Instance().GetUnitEditorColorPalette().Colors[paletteIndex].m_material, paletteIndex, false);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(UnitEditorManager.EquipedWrapper equiped)
        {
            wrapper = equiped;
            if (ItemName && equiped?.prop) ItemName.LocaleID = equiped.prop.name;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool IsTabValid(int index) => index == 0 || !(wrapper is UnitEditorManager.EquipedSpecialAbility);
    }

    public class UnitEditorRiderSelectCell : MonoBehaviour
    {
        public UnitBlueprint unit;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectUnit() => FindObjectOfType<UnitEditorManager>()?.SetRider(unit);
    }

    public class UnitEditorListSelectScreen : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Back() => gameObject.SetActive(false);
    }

    public class UnitEditorUnitBaseButton : MonoBehaviour
    {
        public UnitEditorManager.UnitBaseWrapper wrapper;
    }

    public class UnitEditorUnitBaseGrid : MonoBehaviour
    {
        private List<UnitEditorUnitBaseButton> baseButtons = new List<UnitEditorUnitBaseButton>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnUnitBaseButtons(UnitEditorManager.UnitBaseWrapper[] unitBaseWrappers)
        {
            foreach (UnitEditorUnitBaseButton button in baseButtons) if (button) Destroy(button.gameObject);
            baseButtons.Clear();
            foreach (UnitEditorManager.UnitBaseWrapper w in unitBaseWrappers)
            {
                var button = new GameObject(w ? w.BaseDisplayName : "Base").AddComponent<UnitEditorUnitBaseButton>();
                button.transform.SetParent(transform, false);
                button.wrapper = w;
                baseButtons.Add(button);
            }
        }
    }
}
