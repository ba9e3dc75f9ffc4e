using System.IO;
using System.Linq;
using DM;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.UnitEditor;
using Landfall.TABS.Workshop;
using Tabs.PersistentHealth.Mod;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Program.Tests
{
    [Collection("host")]
    public sealed class Part001EditorTests
    {
        private readonly HostFixture host;
        public Part001EditorTests(HostFixture host) { this.host = host; }

        /// <summary>Main menu, then the unit creator through its button, with a cleared unit.</summary>
        private UnitEditorManager OpenCreator()
        {
            TABSSceneManager.LoadMainMenu();
            host.RunUntil(() => !TABSSceneManager.IsLoading && SceneManager.GetActiveScene().name == "MainMenu" && GameObject.Find("UnitCreatorButton"), 60, "main menu");
            host.Input("ui", "click", "UnitCreatorButton");
            host.RunUntil(() => Object.FindObjectOfType<UnitEditorManager>(), 10, "unit creator");
            host.Input("ui", "click", "Clear");
            return Object.FindObjectOfType<UnitEditorManager>();
        }

        /// <summary>Saves the edited unit to its file, reads the custom content folder again as a new run does, and spawns the unit read back.</summary>
        private (Unit Unit, string File) SaveReloadSpawn(UnitEditorManager editor)
        {
            host.Input("ui", "click", "Save");
            DatabaseID id = editor.GetCurrentID();
            string path = ContentDatabase.Instance().GetUnitBlueprint(id).FilePath;
            new LocalCustomContentLoader().SearchForLocalCustomContent();
            UnitBlueprint saved = ContentDatabase.Instance().GetUnitBlueprint(id);
            host.Input("ui", "click", "Spawn");
            host.RunUntil(() => Object.FindObjectsOfType<Unit>().Any(u => u.unitBlueprint == saved), 3, "spawned unit");
            Unit unit = Object.FindObjectsOfType<Unit>().First(u => u.unitBlueprint == saved);
            host.Run.RunFrames(1);
            return (unit, File.ReadAllText(path));
        }

        [Fact]
        public void MeleeDistanceMovementIsSavedToTheUnitFileAndTheSpawnedUnitKeepsItsRange()
        {
            UnitEditorManager editor = OpenCreator();
            host.Input("ui", "click", "Movement " + UnitCreatorMeleeDistanceMovementSupport.DisplayName);
            var (unit, file) = SaveReloadSpawn(editor);
            Assert.Contains(typeof(MeleeDistanceMovement).FullName, file);
            Assert.Contains(unit.unitBlueprint.MovementComponents, MeleeDistanceRules.IsMarker);
            Assert.NotNull(unit.GetComponent<MeleeDistanceRangeEnforcer>());
        }

        [Fact]
        public void FleeDistanceAndRetreatSpeedAreSavedAndTheSpawnedUnitsEntityCarriesThem()
        {
            UnitEditorManager editor = OpenCreator();
            host.Run.RunFrames(1);
            host.Input("ui", "click", "Movement Flee Distance");
            foreach (string button in new[] { "Flee distance +", "Flee distance +", "Retreat speed +", "Retreat speed +" }) host.Input("ui", "click", button);
            var (unit, file) = SaveReloadSpawn(editor);
            Assert.Equal(12f, JsonUtility.FromJson<FleeDistanceSettings>(UnitFormationData.ExtractPayload(file, FleeDistanceData.JsonKey)).distance);
            Assert.Equal(1.2f, FleeDistanceData.Get(unit.unitBlueprint).speed, 3);
            var owner = unit.GetComponent<Unity.Entities.GameObjectEntity>();
            Assert.Equal(12f, owner.EntityManager.GetComponentData<FleeDistance>(owner.Entity).Value);
            Assert.Equal(1.2f, unit.GetComponent<FleeDistanceLease>().Settings.speed, 3);
        }

        [Fact]
        public void ArmMovementAndBalanceStatsAreSavedAndLoadBackIntoTheCreatorAndTheSpawnedUnit()
        {
            UnitEditorManager editor = OpenCreator();
            foreach (string button in new[] { "Arm Movement +", "Arm Movement +", "Balance +" }) host.Input("ui", "click", button);
            var (unit, file) = SaveReloadSpawn(editor);
            Assert.NotNull(UnitFormationData.ExtractPayload(file, StandaloneUnitData.JsonKey));
            Assert.Equal(3f, unit.unitBlueprint.ArmLimitMultiplier, 3);
            Assert.Equal(2f, unit.unitBlueprint.balanceMultiplier, 3);
            editor.LoadUnit(unit.unitBlueprint);
            Assert.Equal(3f, editor.GetStatValue(UnitCreatorArmMovementStatSupport.ArmMovementStat), 3);
            Assert.Equal(2f, editor.GetStatValue(UnitCreatorArmMovementStatSupport.BalanceStat), 3);
        }

        [Fact]
        public void EachStoreRidesTheUnitJsonUnderItsKeyThroughSaveAndLoad()
        {
            ContentDatabase database = ContentDatabase.Instance();
            UnitBlueprint unit = ScriptableObject.CreateInstance<UnitBlueprint>();
            unit.UnitBase = database.LandfallContentDatabase.GetUnitBases().First();
            DatabaseID body = unit.UnitBase.GetComponent<Unit>().Entity.GUID;
            unit.MovementComponents.Add(new FleeDistance { Value = 10f });
            FleeDistanceData.Set(unit, new FleeDistanceSettings { distance = 17f, speed = 1.5f });
            UnitFormationData.Set(unit, new UnitFormation { units = { new FormationMember { unit = new DatabaseID(0, 3001), right = 2f } } });
            UnitBaseData.Set(unit, new UnitBaseSettings { baseMod = body.m_modID, baseId = body.m_ID, colors = { new BaseColorValue { key = "c:Torso/0", red = 0xFF0000, blue = 0x0000FF, team = true } } });
            UnitBehaviourData.Set(unit, new UnitBehaviourSettings { profiles = new[] { new BehaviourProfile { type = "t", targeting = true, fields = new[] { BehaviourRules.RadiusField }, values = new[] { 9f } } } });
            UnitAbilityData.Set(unit, new UnitAbilitySettings { slots = { new WeaponSlotSettings { values = { new WeaponSettingValue { key = "a:spawner/waves", number = 3f } } } } });
            string json = JsonUtility.ToJson(unit.SerializedUnit(new DatabaseID(-1, 77)), true);
            var loaded = UnitBlueprint.DeserializedUnit(JsonUtility.FromJson<SerializedUnitBlueprint>(json), database.AssetLoader, database.LandfallContentDatabase);
            Assert.Equal(17f, FleeDistanceData.Get(loaded).distance);
            Assert.Equal(1.5f, FleeDistanceData.Get(loaded).speed);
            Assert.Equal(17f, loaded.MovementComponents.OfType<FleeDistance>().Single().Value);
            Assert.Equal(2f, UnitFormationData.Get(loaded).units.Single().right);
            Assert.Equal(0x0000FF, UnitBaseData.Get(loaded).colors.Single().blue);
            Assert.False(BehaviourRules.InRadius(10f, UnitBehaviourData.Profile(loaded, "t", true)));
            Assert.Equal(3f, UnitAbilityData.Get(loaded).slots.Single().values.Single().number);
            loaded.Spawn(new Vector3(0f, 0f, 40f), Quaternion.identity, Team.Blue, out Unit spawned);
            Assert.NotNull(spawned.GetComponent<UnitBaseColors>());
            Object.Destroy(spawned.gameObject);
        }

        [Fact]
        public void AbsentOrUnreadableKeysLoadNativeValues()
        {
            ContentDatabase database = ContentDatabase.Instance();
            UnitBlueprint unit = ScriptableObject.CreateInstance<UnitBlueprint>();
            unit.MovementComponents.Add(new FleeDistance { Value = 8f });
            string json = JsonUtility.ToJson(unit.SerializedUnit(new DatabaseID(-1, 78)));
            Assert.Null(UnitFormationData.ExtractPayload(json, FleeDistanceData.JsonKey));
            var log = host.LogFromNow();
            foreach (string text in new[] { json, json.Substring(0, json.LastIndexOf('}')) + ",\"" + FleeDistanceData.JsonKey + "\":{\"distance\":\"far\"}}" })
            {
                var loaded = UnitBlueprint.DeserializedUnit(JsonUtility.FromJson<SerializedUnitBlueprint>(text), database.AssetLoader, database.LandfallContentDatabase);
                Assert.Null(FleeDistanceData.Get(loaded));
                Assert.Null(UnitWeaponData.Get(loaded));
                Assert.Single(loaded.MovementComponents.OfType<FleeDistance>());
            }
            Assert.Contains(log(), line => line.Contains("Could not read Flee Distance settings"));
        }

        [Fact]
        public void PayloadLookupMatchesOnlyTopLevelKeys()
        {
            const string json = "{\"a\":{\"betterTracingBase\":1},\"s\":\"\\\"betterTracingBase\\\":2\",\"betterTracingBase\" : {\"x\":[1,{}]}}";
            Assert.Equal("{\"x\":[1,{}]}", UnitFormationData.ExtractPayload(json, UnitBaseData.JsonKey));
            Assert.Null(UnitFormationData.ExtractPayload("{\"a\":{\"betterTracingBase\":1}}", UnitBaseData.JsonKey));
        }
    }
}
