using System.IO;
using System.Linq;
using DM;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI.Components.Tags;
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
        public void BodyColoursSetInTheCreatorAreSavedAndWornByTheReloadedUnit()
        {
            UnitEditorManager editor = OpenCreator();
            GameObject body = editor.unitBaseBlueprints[0].UnitBaseBlueprint.UnitBase;
            DatabaseID id = body.GetComponent<Unit>().Entity.GUID;
            // The plug-in's colour dialog is missing; its edit is the creator's body settings for the body shown.
            UnitBaseSettings colours = UnitBaseData.ForEditor(editor);
            colours.baseMod = id.m_modID;
            colours.baseId = id.m_ID;
            colours.colors.Add(new BaseColorValue { key = UnitBaseColorCatalog.For(body).First().Key, red = 0xFF0000, blue = 0x0000FF, team = true });
            var (unit, file) = SaveReloadSpawn(editor);
            Assert.NotNull(UnitFormationData.ExtractPayload(file, UnitBaseData.JsonKey));
            Assert.Contains(unit.GetComponentsInChildren<Renderer>().SelectMany(renderer => renderer.sharedMaterials), material => material && material.color.r > 0.99f && material.color.g < 0.01f && material.color.b < 0.01f);
        }

        [Fact]
        public void HandWeaponSettingsSetInTheCreatorAreSavedAndAppliedToTheReloadedUnitsWeapon()
        {
            UnitEditorManager editor = OpenCreator();
            host.Input("ui", "click", "Weapon Club");
            // The plug-in's weapon dialog is missing; its edit is the creator's right-hand settings.
            var slot = new WeaponSlotSettings { weaponId = 5002 };
            slot.values.Add(new WeaponSettingValue { key = "w:scale.x", number = 2f });
            UnitWeaponData.ForEditor(editor).right = slot;
            var (unit, file) = SaveReloadSpawn(editor);
            Assert.NotNull(UnitFormationData.ExtractPayload(file, UnitWeaponData.JsonKey));
            Weapon weapon = unit.WeaponHandler.rightWeapon;
            Assert.Equal(2f, weapon.GetComponent<WeaponRuntimeState>().Settings.values.Single().number);
            Assert.Equal(2f * unit.unitBlueprint.RightWeapon.transform.localScale.x, weapon.transform.localScale.x, 3);
        }

        [Fact]
        public void ASpawnerAbilitysChosenUnitAndWavesAreSavedWithTheUnitAndLoadBack()
        {
            var ability = new GameObject("Summoner");
            Object.DontDestroyOnLoad(ability);
            var id = new DatabaseID(0, 7002);
            HarmonyLib.AccessTools.Field(typeof(CharacterItem), "m_entity").SetValue(ability.AddComponent<SpecialAbility>(), new DatabaseEntity(id, "Summoner"));
            ability.AddComponent<SpawnerAbilityBehaviour>();
            ContentDatabase.Instance().AssetLoader.AddAsset(id, ability);
            UnitEditorManager editor = OpenCreator();
            editor.EquipNewAbility(ability.GetComponent<CharacterItem>());
            // The plug-in's spawner panel is missing; its edit is the equipped ability's slot of the creator.
            WeaponSlotSettings slot = UnitAbilityData.ForEditor(editor).slots.Single();
            slot.values.Add(new WeaponSettingValue { key = "a:spawner/unit", text = "0:3002" });
            slot.values.Add(new WeaponSettingValue { key = "a:spawner/count", number = 3f });
            var (unit, file) = SaveReloadSpawn(editor);
            Assert.Contains("a:spawner/unit", file);
            Assert.True(SpawnerAbilityData.TryGetRuntimeSettings(unit.unitBlueprint, 0, out SpawnerAbilitySettings settings));
            Assert.Equal((new DatabaseID(0, 3002), 3), (settings.UnitId, settings.Count));
            Assert.NotNull(unit.GetComponentInChildren<SpawnerAbilityBehaviour>());
        }

        /// <summary>An item asset of the content database with its entity id, under a root kept across scenes.</summary>
        private static T Item<T>(int id, string name) where T : Component
        {
            var asset = new GameObject(name);
            Object.DontDestroyOnLoad(asset);
            T item = asset.AddComponent<T>();
            HarmonyLib.AccessTools.Field(typeof(T), "m_entity").SetValue(item, new DatabaseEntity(new DatabaseID(0, id), name));
            ContentDatabase.Instance().AssetLoader.AddAsset(new DatabaseID(0, id), asset);
            return item;
        }

        [Fact]
        public void AFormationAndBehaviourProfileSetInTheCreatorAreSavedAndTheReloadedUnitSpawnsWithThem()
        {
            UnitEditorManager editor = OpenCreator();
            host.Input("ui", "click", "Weapon Club");
            // The plug-in's formation and behaviour pages are missing; their edit is the creator's draft.
            UnitBlueprint draft = UnitEditorDraft.ForEditor(editor);
            UnitFormationData.Set(draft, new UnitFormation { units = { new FormationMember { unit = new DatabaseID(0, 3002), right = 2f } } });
            string targeting = typeof(EnemyLeastWeightTargeting).FullName;
            UnitBehaviourData.Set(draft, new UnitBehaviourSettings { profiles = new[] { new BehaviourProfile { type = targeting, targeting = true, fields = new[] { BehaviourRules.RadiusField }, values = new[] { 5f } } } });
            var (unit, file) = SaveReloadSpawn(editor);
            Assert.NotNull(UnitFormationData.ExtractPayload(file, UnitFormationData.JsonKey));
            Assert.NotNull(UnitFormationData.ExtractPayload(file, "betterTracingBehaviour"));
            Assert.False(BehaviourRules.InRadius(6f, UnitBehaviourData.Profile(unit.unitBlueprint, targeting, true)));
            Assert.Equal("Royal Defense", unit.GetComponent<FormationSpawnGroup>().Members.Single().unitBlueprint.Name);
        }

        [Fact]
        public void ColoursPickedForAnEquippedItemGoToItsPrivateCopyWhichIsSavedAndWorn()
        {
            var hat = Item<CharacterItem>(7004, "Hat");
            var felt = hat.gameObject.AddComponent<MeshRenderer>();
            felt.sharedMaterial = new Material(Shader.Find("Standard"));
            hat.DefaultColors = new[] { new CharacterItem.RendererMaterialWrapper { renderer = felt, m_paletteIndex = 3, m_hasTeamColor = true } };
            ColorPalette palette = ContentDatabase.Instance().GetUnitEditorColorPalette();
            ColorPaletteEntry[] colors = palette.Colors;
            var paint = new Material(Shader.Find("Standard")) { name = "Paint" };
            palette.Colors = new[] { new ColorPaletteEntry { m_material = paint } };
            try
            {
                UnitEditorManager editor = OpenCreator();
                var shared = new PropItemData();
                editor.EquipNewProp(hat, shared);
                var worn = (System.Collections.Generic.List<UnitEditorManager.EquipedClothingWrapper>)HarmonyLib.AccessTools.Field(typeof(UnitEditorManager), "equipedClothes").GetValue(editor);
                PropItemData copy = worn.Single().propData;
                // The copy holds every colour slot of the item; the creator's colour pick changes only it.
                Assert.Equal(new[] { 3 }, copy.m_colors);
                Assert.Equal(new[] { true }, copy.m_isTeamColor);
                (copy.m_colors[0], copy.m_isTeamColor[0]) = (0, false);
                Assert.Empty(shared.m_colors ?? new int[0]);
                var (unit, _) = SaveReloadSpawn(editor);
                Assert.Equal(0, unit.unitBlueprint.m_propData.Single().m_colors[0]);
                Assert.Equal(paint, unit.GetComponentsInChildren<CharacterItem>().Single(item => item.Entity.Name == "Hat").GetComponent<MeshRenderer>().sharedMaterial);
            }
            finally { palette.Colors = colors; }
        }

        [Fact]
        public void ATechnicalItemsAbilitySwitchedOffInTheCreatorIsSavedAndSpawnsInactive()
        {
            var blink = Item<SpecialAbility>(7003, "Blink");
            blink.gameObject.AddComponent(System.AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType("TIComponents.AddMeleeBlinkBehaviour")).First(type => type != null));
            UnitEditorManager editor = OpenCreator();
            host.Input("ui", "click", "Weapon Club");
            editor.EquipNewAbility(blink);
            // The plug-in's ability panel is missing; its edit is the equipped ability's slot of the creator.
            UnitAbilityData.ForEditor(editor).slots.Add(new WeaponSlotSettings { weaponId = 7003, values = { new WeaponSettingValue { key = "a:ti/enabled", number = 0f } } });
            var (unit, file) = SaveReloadSpawn(editor);
            Assert.Contains("a:ti/enabled", file);
            Assert.False(unit.GetComponentsInChildren<SpecialAbility>(true).Single().gameObject.activeSelf);
            Assert.Null(unit.GetComponentInChildren<BlinkDagger>(true));
        }

        [Fact]
        public void EachBodyKeepsItsOwnRiderProfileAndTheSavedUnitSpawnsWithItsRider()
        {
            UnitEditorManager editor = OpenCreator();
            foreach (string button in new[] { "Body Elephant", "Rider Royal Defense", "Body Humanoid" }) host.Input("ui", "click", button);
            Assert.Empty(UnitRiderRuntime.ForEditor(editor).slots);
            host.Input("ui", "click", "Body Elephant");
            Assert.Equal(3002, UnitRiderRuntime.ForEditor(editor).riderIds.Single());
            var (unit, file) = SaveReloadSpawn(editor);
            Assert.Contains("betterTracingRiders", file);
            Assert.Contains(Object.FindObjectsOfType<Unit>(), rider => rider.IsRider && rider.GetComponent<Mount>().OtherData == unit.data && rider.unitBlueprint.Name == "Royal Defense");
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
        public void AnIceArrowUnitStartsWithoutDamageAndAChosenOneIsSavedAsChosenWhileAStoredOneLoadsAsNoDamage()
        {
            var shot = Item<ProjectileEntity>(7005, "Ice Arrow");
            shot.gameObject.AddComponent<ProjectileHit>();
            shot.gameObject.AddComponent<ProjectileHitAddEffect>().EffectPrefab = new GameObject("Ice").AddComponent<Effect_IceArrow>();
            shot.GetComponent<ProjectileHitAddEffect>().EffectPrefab.transform.SetParent(shot.transform);
            UnitEditorManager editor = OpenCreator();
            host.Input("ui", "click", "Weapon Cannon");
            editor.EquipProjectile(shot, true);
            // The Ice Arrow's native band is no damage; the damage slider is then set to 1.
            Assert.Equal(IceArrowDamage.NoDamage, editor.GetStatValue(UnitEditorManager.StatsWrapper.UnitStat.Damage));
            editor.SetStatValue(UnitEditorManager.StatsWrapper.UnitStat.Damage, 1f);
            var (unit, file) = SaveReloadSpawn(editor);
            Assert.Equal(IceArrowDamage.ChosenOne, unit.unitBlueprint.damageMultiplier);
            ContentDatabase database = ContentDatabase.Instance();
            var stored = JsonUtility.FromJson<SerializedUnitBlueprint>(file.Replace(IceArrowDamage.ChosenOne.ToString(System.Globalization.CultureInfo.InvariantCulture), "1"));
            Assert.Equal(IceArrowDamage.NoDamage, UnitBlueprint.DeserializedUnit(stored, database.AssetLoader, database.LandfallContentDatabase).damageMultiplier);
        }

        [Fact]
        public void AnIceArrowMultiplierOfOneLoadsAsNoDamageAndSavesBack()
        {
            Assert.Equal(IceArrowDamage.NoDamage, IceArrowDamage.LoadedMultiplier(1f, true));
            Assert.Equal(IceArrowDamage.ChosenOne, IceArrowDamage.SavedMultiplier(1f, true));
            Assert.Equal(1f, IceArrowDamage.LoadedMultiplier(1f, false));
            Assert.Equal(2f, IceArrowDamage.SavedMultiplier(2f, true));
            Assert.Equal(0f, IceArrowDamage.ShotDamage(50f, true, IceArrowDamage.NoDamage));
            Assert.Equal(50f, IceArrowDamage.ShotDamage(50f, false, IceArrowDamage.NoDamage));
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
