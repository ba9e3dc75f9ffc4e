/*
 * Drives the unit creator through simulated UI clicks on a shared running game, saves the edited
 * unit, reads the custom content folder again and spawns the unit read back. It then checks the
 * saved file text, the reloaded blueprint and the spawned unit's components. Most tests follow the
 * same path: OpenCreator, then button clicks, then SaveReloadSpawn. Extra settings travel in the
 * unit JSON under their own top-level keys, which UnitFormationData.ExtractPayload pulls out of
 * the raw file. Later tests skip the UI: they round-trip a blueprint through SerializedUnit and
 * DeserializedUnit directly, or call the Ice Arrow damage helpers.
 */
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
    /// <summary>
    /// Every class in the "host" collection gets the same HostFixture instance, and xUnit runs the
    /// collection's tests one after another. Item assets registered here and the loaded scene
    /// therefore carry over from test to test.
    /// </summary>
    [Collection("host")]
    public sealed class Part001EditorTests
    {
        /// <summary>
        /// The shared game host: Input sends a named UI event, RunUntil waits for a condition under
        /// a limit with a label, and Run advances frames.
        /// </summary>
        private readonly HostFixture host;
        public Part001EditorTests(HostFixture host) { this.host = host; }

        /// <summary>Main menu, then the unit creator through its button, with a cleared unit.</summary>
        private UnitEditorManager OpenCreator()
        {
            TABSSceneManager.LoadMainMenu();
            // Waiting only for the scene name could pass before the creator button exists, so
            // loading must be over and the button must be findable too.
            host.RunUntil(() => !TABSSceneManager.IsLoading && SceneManager.GetActiveScene().name == "MainMenu" && GameObject.Find("UnitCreatorButton"), 60, "main menu");
            host.Input("ui", "click", "UnitCreatorButton");
            host.RunUntil(() => Object.FindObjectOfType<UnitEditorManager>(), 10, "unit creator");
            // Clear resets the editor, so parts picked in an earlier test do not end up in this
            // test's save.
            host.Input("ui", "click", "Clear");
            return Object.FindObjectOfType<UnitEditorManager>();
        }

        /// <summary>Saves the edited unit to its file, reads the custom content folder again as a new run does, and spawns the unit read back.</summary>
        private (Unit Unit, string File) SaveReloadSpawn(UnitEditorManager editor)
        {
            host.Input("ui", "click", "Save");
            // The ID is read after Save, so it names the blueprint just written. Its FilePath is
            // taken now so the file text can be read after the rescan.
            DatabaseID id = editor.GetCurrentID();
            string path = ContentDatabase.Instance().GetUnitBlueprint(id).FilePath;
            // The lookup is repeated after the rescan, so the spawned unit is matched against the
            // blueprint the database holds once the folder has been read again.
            new LocalCustomContentLoader().SearchForLocalCustomContent();
            UnitBlueprint saved = ContentDatabase.Instance().GetUnitBlueprint(id);
            host.Input("ui", "click", "Spawn");
            // Units are matched by reference to that blueprint object, so units left in the scene
            // with other blueprints are ignored.
            host.RunUntil(() => Object.FindObjectsOfType<Unit>().Any(u => u.unitBlueprint == saved), 3, "spawned unit");
            Unit unit = Object.FindObjectsOfType<Unit>().First(u => u.unitBlueprint == saved);
            // One frame passes after the spawn before the caller inspects the unit's components.
            host.Run.RunFrames(1);
            return (unit, File.ReadAllText(path));
        }

        [Fact]
        public void MeleeDistanceMovementIsSavedToTheUnitFileAndTheSpawnedUnitKeepsItsRange()
        {
            UnitEditorManager editor = OpenCreator();
            // The label is built from DisplayName, so the click follows that constant rather than
            // a copied string.
            host.Input("ui", "click", "Movement " + UnitCreatorMeleeDistanceMovementSupport.DisplayName);
            var (unit, file) = SaveReloadSpawn(editor);
            // The type's full name in the raw file shows the movement was written, and the two
            // checks below show it survived the reload and reached the spawned unit.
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
            // Two steps on each control are expected to reach a distance of 12 and a speed of 1.2
            // in the checks below.
            foreach (string button in new[] { "Flee distance +", "Flee distance +", "Retreat speed +", "Retreat speed +" }) host.Input("ui", "click", button);
            var (unit, file) = SaveReloadSpawn(editor);
            // Distance is read from the raw file by its key, speed from the reloaded blueprint,
            // and both again from the spawned unit's entity data and lease, so file, blueprint and
            // runtime are all covered.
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
            // Two Arm Movement steps are expected to reach 3 and one Balance step to reach 2.
            foreach (string button in new[] { "Arm Movement +", "Arm Movement +", "Balance +" }) host.Input("ui", "click", button);
            var (unit, file) = SaveReloadSpawn(editor);
            Assert.NotNull(UnitFormationData.ExtractPayload(file, StandaloneUnitData.JsonKey));
            Assert.Equal(3f, unit.unitBlueprint.ArmLimitMultiplier, 3);
            Assert.Equal(2f, unit.unitBlueprint.balanceMultiplier, 3);
            // Loading the reloaded blueprint into the editor checks that the creator reads both
            // stats back, not only the spawned unit.
            editor.LoadUnit(unit.unitBlueprint);
            Assert.Equal(3f, editor.GetStatValue(UnitCreatorArmMovementStatSupport.ArmMovementStat), 3);
            Assert.Equal(2f, editor.GetStatValue(UnitCreatorArmMovementStatSupport.BalanceStat), 3);
        }

        [Fact]
        public void BodyColoursSetInTheCreatorAreSavedAndWornByTheReloadedUnit()
        {
            UnitEditorManager editor = OpenCreator();
            host.Run.RunFrames(1);
            // The palette's first colour is red.
            host.Input("ui", "click", "Colour " + UnitBaseColorCatalog.For(editor.unitBaseBlueprints[0].UnitBaseBlueprint.UnitBase).First().Name + " 0");
            // The click above picks the first colour of the first body's catalog for slot 0.
            var (unit, file) = SaveReloadSpawn(editor);
            Assert.NotNull(UnitFormationData.ExtractPayload(file, UnitBaseData.JsonKey));
            // Passes if any material on any renderer is pure red to within 0.01 per channel; empty
            // material slots are skipped by the null test.
            Assert.Contains(unit.GetComponentsInChildren<Renderer>().SelectMany(renderer => renderer.sharedMaterials), material => material && material.color.r > 0.99f && material.color.g < 0.01f && material.color.b < 0.01f);
        }

        [Fact]
        public void HandWeaponSettingsSetInTheCreatorAreSavedAndAppliedToTheReloadedUnitsWeapon()
        {
            UnitEditorManager editor = OpenCreator();
            // The Cannon in both hands; its cannonball's damage 60 -> 61 by ten steps, and projectiles per attack below its minimum of 1.
            foreach (string button in new[] { "Weapon Cannon", "Left Weapon Cannon", "Weapon settings Right", "Right Projectiles per attack -" }.Concat(Enumerable.Repeat("Right Projectile damage +", 10)))
                host.Input("ui", "click", button);
            // The button list puts the Cannon in both hands, then edits only the right hand's
            // settings.
            var (unit, file) = SaveReloadSpawn(editor);
            // The weapon store's key must sit at the top level of the saved file.
            Assert.NotNull(UnitFormationData.ExtractPayload(file, UnitWeaponData.JsonKey));
            // Both hands carry the edit; the clamped count is back at its default of 1, so it is not stored.
            foreach (Weapon weapon in new[] { unit.WeaponHandler.rightWeapon, unit.WeaponHandler.leftWeapon })
                Assert.Equal(61f, weapon.GetComponent<WeaponRuntimeState>().Settings.values.Single().number, 3);
        }

        /// <summary>Clicks the buttons in turn, a frame apart: the creator's equipped list and an item's tabs follow a frame later.</summary>
        private void Click(params string[] buttons)
        {
            // Each click is followed by one frame, so the next button can already exist when it is
            // clicked.
            foreach (string button in buttons) { host.Input("ui", "click", button); host.Run.RunFrames(1); }
        }

        [Fact]
        public void ASpawnerAbilitysChosenUnitAndWavesAreSavedWithTheUnitAndLoadBack()
        {
            UnitEditorManager editor = OpenCreator();
            // Part 001's registered Spawner; the count starts at its minimum of 1: the step below it is clamped, so two steps up make 3.
            Click("Ability Spawner", "Equipped Spawner", "Spawn unit", "Rider Royal Defense", "Units per wave -", "Units per wave +", "Units per wave +");
            // The clicks choose the Royal Defense unit for the spawner and set three units per
            // wave.
            var (unit, file) = SaveReloadSpawn(editor);
            // The spawner's chosen-unit key appearing in the raw text shows the setting was
            // written out.
            Assert.Contains("a:spawner/unit", file);
            Assert.True(SpawnerAbilityData.TryGetRuntimeSettings(unit.unitBlueprint, 0, out SpawnerAbilitySettings settings));
            // Slot 0 is the one ability equipped above; 3002 is the ID the "Rider Royal Defense"
            // button picks, as the rider test also expects. The tuple puts both values in one
            // comparison.
            Assert.Equal((new DatabaseID(0, 3002), 3), (settings.UnitId, settings.Count));
            Assert.NotNull(unit.GetComponentInChildren<SpawnerAbilityBehaviour>());
        }

        /// <summary>An item asset of the content database with its entity id, under a root kept across scenes.</summary>
        private static T Item<T>(int id, string name) where T : Component
        {
            // DontDestroyOnLoad keeps the asset alive through the main-menu load in OpenCreator.
            // Nothing removes it later, so it stays registered for the rest of the collection.
            var asset = new GameObject(name);
            Object.DontDestroyOnLoad(asset);
            T item = asset.AddComponent<T>();
            // m_entity is set by reflection to give the item the same ID it is registered under
            // just below, so lookups by that ID find this object.
            HarmonyLib.AccessTools.Field(typeof(T), "m_entity").SetValue(item, new DatabaseEntity(new DatabaseID(0, id), name));
            ContentDatabase.Instance().AssetLoader.AddAsset(new DatabaseID(0, id), asset);
            return item;
        }

        [Fact]
        public void AFormationAndBehaviourProfileSetInTheCreatorAreSavedAndTheReloadedUnitSpawnsWithThem()
        {
            UnitEditorManager editor = OpenCreator();
            host.Run.RunFrames(1);
            // A weapon is equipped first, then the companion and targeting buttons are clicked
            // without frame gaps.
            host.Input("ui", "click", "Weapon Club");
            // A companion two steps to the right whose health steps below the stat's range and stops at its minimum; a targeting radius of 5.
            foreach (string button in new[] { "Companion Royal Defense", "Companion right +", "Companion right +", "Companion Health -" }.Concat(Enumerable.Repeat("Behaviour Enemy Least Weight radius +", 5)))
                host.Input("ui", "click", button);
            var (unit, file) = SaveReloadSpawn(editor);
            // Two right steps are expected to store an offset of 2 for the single companion.
            Assert.Equal(2f, JsonUtility.FromJson<UnitFormation>(UnitFormationData.ExtractPayload(file, UnitFormationData.JsonKey)).units.Single().right);
            Assert.NotNull(UnitFormationData.ExtractPayload(file, "betterTracingBehaviour"));
            // Five radius steps are expected to give a radius of 5, so a distance of 6 must fall
            // outside it.
            Assert.False(BehaviourRules.InRadius(6f, UnitBehaviourData.Profile(unit.unitBlueprint, typeof(EnemyLeastWeightTargeting).FullName, true)));
            UnitBlueprint companion = unit.GetComponent<FormationSpawnGroup>().Members.Single().unitBlueprint;
            // Health stepped down once must stop at the stat's minimum of 1.
            Assert.Equal(("Royal Defense", 1f), (companion.Name, companion.health));
        }

        [Fact]
        public void ColoursPickedForAnEquippedItemGoToItsPrivateCopyWhichIsSavedAndWorn()
        {
            // The hat has one renderer whose default colour uses palette index 3 with team colour
            // on.
            var hat = Item<CharacterItem>(7004, "Hat");
            var felt = hat.gameObject.AddComponent<MeshRenderer>();
            felt.sharedMaterial = new Material(Shader.Find("Standard"));
            hat.DefaultColors = new[] { new CharacterItem.RendererMaterialWrapper { renderer = felt, m_paletteIndex = 3, m_hasTeamColor = true } };
            ColorPalette palette = ContentDatabase.Instance().GetUnitEditorColorPalette();
            ColorPaletteEntry[] colors = palette.Colors;
            var paint = new Material(Shader.Find("Standard")) { name = "Paint" };
            // The palette is cut to two entries, so colour 0 is the recognisable Paint material.
            // The finally block puts the original entries back for later tests.
            palette.Colors = new[] { new ColorPaletteEntry { m_material = paint }, new ColorPaletteEntry { m_material = new Material(Shader.Find("Standard")) } };
            try
            {
                UnitEditorManager editor = OpenCreator();
                // The colour tab offers the slot only once the item's copy holds every colour slot of the item.
                Click("Prop Hat", "Equipped Hat", "Item colour 0 0");
                // The hat was equipped and given palette colour 0 above.
                var (unit, _) = SaveReloadSpawn(editor);
                // The worn hat's renderer must carry Paint itself, the material of palette entry
                // 0.
                Assert.Equal(paint, unit.GetComponentsInChildren<CharacterItem>().Single(item => item.Entity.Name == "Hat").GetComponent<MeshRenderer>().sharedMaterial);
                // A pick for the saved unit loaded into the creator changes the creator's copy, not the unit's data.
                editor.LoadUnit(unit.unitBlueprint);
                // One frame lets the creator rebuild its equipped list from the loaded blueprint
                // before the next clicks.
                host.Run.RunFrames(1);
                Click("Equipped Hat", "Item colour 0 1");
                // After colour 1 is picked in the creator, the spawned unit's blueprint must still
                // hold colour 0 with team colour off.
                Assert.Equal((0, false), (unit.unitBlueprint.m_propData.Single().m_colors[0], unit.unitBlueprint.m_propData.Single().m_isTeamColor[0]));
            }
            finally { palette.Colors = colors; }
        }

        [Fact]
        public void ATechnicalItemsAbilitySwitchedOffInTheCreatorIsSavedAndSpawnsInactive()
        {
            UnitEditorManager editor = OpenCreator();
            // The last click switches the equipped Melee Blink ability off.
            Click("Weapon Club", "Ability Melee Blink", "Equipped Melee Blink", "Ability enabled");
            var (unit, file) = SaveReloadSpawn(editor);
            // The raw file must carry the enabled key for the technical item.
            Assert.Contains("a:ti/enabled", file);
            // The true argument includes inactive objects, so the ability is found even though
            // switched off. Its object must be inactive and hold no BlinkDagger.
            Assert.False(unit.GetComponentsInChildren<SpecialAbility>(true).Single().gameObject.activeSelf);
            Assert.Null(unit.GetComponentInChildren<BlinkDagger>(true));
        }

        [Fact]
        public void EachBodyKeepsItsOwnRiderProfileAndTheSavedUnitSpawnsWithItsRider()
        {
            UnitEditorManager editor = OpenCreator();
            // A rider is set on the Elephant body, then the body switches to Humanoid, which must
            // show no rider slots.
            foreach (string button in new[] { "Body Elephant", "Rider Royal Defense", "Body Humanoid" }) host.Input("ui", "click", button);
            Assert.Empty(UnitRiderRuntime.ForEditor(editor).slots);
            host.Input("ui", "click", "Body Elephant");
            // Returning to the Elephant must bring back its own rider, ID 3002.
            Assert.Equal(3002, UnitRiderRuntime.ForEditor(editor).riderIds.Single());
            var (unit, file) = SaveReloadSpawn(editor);
            Assert.Contains("betterTracingRiders", file);
            // The rider is found among all units by its mount pointing at the saved unit's data
            // and by its blueprint name.
            Assert.Contains(Object.FindObjectsOfType<Unit>(), rider => rider.IsRider && rider.GetComponent<Mount>().OtherData == unit.data && rider.unitBlueprint.Name == "Royal Defense");
        }

        [Fact]
        public void EachStoreRidesTheUnitJsonUnderItsKeyThroughSaveAndLoad()
        {
            ContentDatabase database = ContentDatabase.Instance();
            UnitBlueprint unit = ScriptableObject.CreateInstance<UnitBlueprint>();
            unit.UnitBase = database.LandfallContentDatabase.GetUnitBases().First();
            DatabaseID body = unit.UnitBase.GetComponent<Unit>().Entity.GUID;
            // The movement component holds 10 while the stored settings say 17; after the load the
            // component must read 17, so the stored settings win.
            unit.MovementComponents.Add(new FleeDistance { Value = 10f });
            FleeDistanceData.Set(unit, new FleeDistanceSettings { distance = 17f, speed = 1.5f });
            UnitFormationData.Set(unit, new UnitFormation { units = { new FormationMember { unit = new DatabaseID(0, 3001), right = 2f } } });
            // Hex integers hold the colours: red 0xFF0000 and blue 0x0000FF for the Torso slot 0
            // key, with team colour on.
            UnitBaseData.Set(unit, new UnitBaseSettings { baseMod = body.m_modID, baseId = body.m_ID, colors = { new BaseColorValue { key = "c:Torso/0", red = 0xFF0000, blue = 0x0000FF, team = true } } });
            UnitBehaviourData.Set(unit, new UnitBehaviourSettings { profiles = new[] { new BehaviourProfile { type = "t", targeting = true, fields = new[] { BehaviourRules.RadiusField }, values = new[] { 9f } } } });
            UnitAbilityData.Set(unit, new UnitAbilitySettings { slots = { new WeaponSlotSettings { values = { new WeaponSettingValue { key = "a:spawner/waves", number = 3f } } } } });
            // The blueprint is written with ID (-1, 77) and read straight back from JSON, with no
            // file involved.
            string json = JsonUtility.ToJson(unit.SerializedUnit(new DatabaseID(-1, 77)), true);
            var loaded = UnitBlueprint.DeserializedUnit(JsonUtility.FromJson<SerializedUnitBlueprint>(json), database.AssetLoader, database.LandfallContentDatabase);
            Assert.Equal(17f, FleeDistanceData.Get(loaded).distance);
            Assert.Equal(1.5f, FleeDistanceData.Get(loaded).speed);
            Assert.Equal(17f, loaded.MovementComponents.OfType<FleeDistance>().Single().Value);
            Assert.Equal(2f, UnitFormationData.Get(loaded).units.Single().right);
            Assert.Equal(0x0000FF, UnitBaseData.Get(loaded).colors.Single().blue);
            // The profile's stored radius is 9, so a distance of 10 must fall outside it.
            Assert.False(BehaviourRules.InRadius(10f, UnitBehaviourData.Profile(loaded, "t", true)));
            Assert.Equal(3f, UnitAbilityData.Get(loaded).slots.Single().values.Single().number);
            // Spawning the loaded blueprint checks that the stored base colours reach the unit as
            // a UnitBaseColors component. The unit is destroyed afterwards.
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
            // A blueprint with no extra stores, so its JSON must lack the flee key.
            string json = JsonUtility.ToJson(unit.SerializedUnit(new DatabaseID(-1, 78)));
            Assert.Null(UnitFormationData.ExtractPayload(json, FleeDistanceData.JsonKey));
            var log = host.LogFromNow();
            // The second text inserts, before the closing brace, a flee entry whose distance is a
            // string. Both texts must load with no flee or weapon settings and exactly one
            // FleeDistance component.
            foreach (string text in new[] { json, json.Substring(0, json.LastIndexOf('}')) + ",\"" + FleeDistanceData.JsonKey + "\":{\"distance\":\"far\"}}" })
            {
                var loaded = UnitBlueprint.DeserializedUnit(JsonUtility.FromJson<SerializedUnitBlueprint>(text), database.AssetLoader, database.LandfallContentDatabase);
                Assert.Null(FleeDistanceData.Get(loaded));
                Assert.Null(UnitWeaponData.Get(loaded));
                Assert.Single(loaded.MovementComponents.OfType<FleeDistance>());
            }
            // Only the unreadable text should leave this message in the log captured since
            // LogFromNow.
            Assert.Contains(log(), line => line.Contains("Could not read Flee Distance settings"));
        }

        [Fact]
        public void AnIceArrowUnitStartsWithoutDamageAndAChosenOneIsSavedAsChosenWhileAStoredOneLoadsAsNoDamage()
        {
            // A registered Ice Arrow projectile whose hit adds an Effect_IceArrow child, so the
            // creator recognises it as an Ice Arrow.
            var shot = Item<ProjectileEntity>(7005, "Ice Arrow");
            shot.gameObject.AddComponent<ProjectileHit>();
            shot.gameObject.AddComponent<ProjectileHitAddEffect>().EffectPrefab = new GameObject("Ice").AddComponent<Effect_IceArrow>();
            shot.GetComponent<ProjectileHitAddEffect>().EffectPrefab.transform.SetParent(shot.transform);
            UnitEditorManager editor = OpenCreator();
            host.Input("ui", "click", "Weapon Cannon");
            editor.EquipProjectile(shot, true);
            // The Ice Arrow's native band is no damage; the damage slider is then set to 1.
            Assert.Equal(IceArrowDamage.NoDamage, editor.GetStatValue(UnitEditorManager.StatsWrapper.UnitStat.Damage));
            // Setting damage to 1 is the chosen value that the save writes as ChosenOne.
            editor.SetStatValue(UnitEditorManager.StatsWrapper.UnitStat.Damage, 1f);
            var (unit, file) = SaveReloadSpawn(editor);
            Assert.Equal(IceArrowDamage.ChosenOne, unit.unitBlueprint.damageMultiplier);
            ContentDatabase database = ContentDatabase.Instance();
            // Replacing ChosenOne's invariant-culture text with "1" makes a file storing a plain
            // multiplier of 1, which must load as NoDamage. The invariant culture matches the
            // decimal point in the JSON.
            var stored = JsonUtility.FromJson<SerializedUnitBlueprint>(file.Replace(IceArrowDamage.ChosenOne.ToString(System.Globalization.CultureInfo.InvariantCulture), "1"));
            Assert.Equal(IceArrowDamage.NoDamage, UnitBlueprint.DeserializedUnit(stored, database.AssetLoader, database.LandfallContentDatabase).damageMultiplier);
        }

        [Fact]
        public void AnIceArrowMultiplierOfOneLoadsAsNoDamageAndSavesBack()
        {
            // For an Ice Arrow, 1 loads as NoDamage and saves as ChosenOne. Without the flag, or
            // for other values, the multiplier passes through unchanged. ShotDamage gives 0 only
            // for an Ice Arrow at NoDamage.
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
            // The key appears three times: inside a nested object, inside an escaped string, and
            // at the top level with spaces around the colon and a value holding nested brackets.
            // Only the top-level value must be returned, whole.
            const string json = "{\"a\":{\"betterTracingBase\":1},\"s\":\"\\\"betterTracingBase\\\":2\",\"betterTracingBase\" : {\"x\":[1,{}]}}";
            Assert.Equal("{\"x\":[1,{}]}", UnitFormationData.ExtractPayload(json, UnitBaseData.JsonKey));
            // When the key appears only inside a nested object, the lookup must return null.
            Assert.Null(UnitFormationData.ExtractPayload("{\"a\":{\"betterTracingBase\":1}}", UnitBaseData.JsonKey));
        }
    }
}
