/*
 * Checks the arena's movement and combat rules in a live host. Other plugins' navigation and
 * camera possession are suspended and restored, and troops, a mounted elephant and a car cross
 * only by the bridge. Barrel rollers arm and blast once, friendly fire is blocked, and blast stuns
 * reach only enemies in range. The pure policies behind these are tested directly: barrier
 * geometry, navigation patch filtering, tower path endpoints and bridge waypoints. Match reuses
 * the running match where it can or sets up a fresh one, and PlayTroop and Drop put units into it.
 * One test runs a separate host process without the tracing integration.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using TFBGames;
using Unity.Entities;
using UnityEngine;
using Xunit;
using P = ArenaBarrierPolicy.Point;

namespace Program.Tests
{
    /// <summary>Issue 11: the arena's navigation isolation, its use of part 001, containment and bridge steering.</summary>
    [Collection("host")]
    public sealed class ArenaNavTests
    {
        private readonly HostFixture host;
        public ArenaNavTests(HostFixture host) { this.host = host; }

        [Fact]
        public void ArenaSuspendsOtherNavigationAndPossessionAndRestoresNavigationOnLeaving()
        {
            Arena.ToMainMenu(host);
            var look = AccessTools.Method(typeof(UnitAPI), "SetLookDirection");
            // Lists the declaring types of the prefixes the tracing plugin put on
            // UnitAPI.SetLookDirection, so their removal and return can be compared.
            string[] Tracing() => Harmony.GetPatchInfo(look).Prefixes.Where(p => p.owner == "ixmeren.tabs.better_tracing").Select(p => p.PatchMethod.DeclaringType.Name).ToArray();
            var setting = ServiceLocator.GetService<GlobalSettingsHandler>().GetSettingsInstance("GAMEPLAY_BETTER_TRACING");
            string[] before = Tracing();
            int value = setting.currentValue;
            Assert.Contains("BetterTracingObstacleDirectionPatch", before);
            Arena.ToLobby(host);
            Assert.Empty(Tracing());
            Assert.True(ArenaNavigationIsolation.SuspendedTargets >= 4);
            Assert.Equal((0, true), (setting.currentValue, setting.DisableChanges));
            var possess = Object.FindObjectOfType<CameraAbilityPossess>();
            // EnterUnit is called directly through reflection on a tower's unit, and possession
            // must still not start.
            AccessTools.Method(typeof(CameraAbilityPossess), "EnterUnit").Invoke(possess, new object[] { ArenaSession.Current.Towers.First().Unit });
            Assert.False(possess.IsPossessing);
            Arena.ToMainMenu(host);
            Assert.Equal(before, Tracing());
            // Leaving restores the same prefixes, the setting's earlier value and its unlocked
            // state, with nothing left suspended.
            Assert.Equal((0, value, false), (ArenaNavigationIsolation.SuspendedTargets, setting.currentValue, setting.DisableChanges));
        }

        /// <summary>A match whose decks hold the troop, the troop cycled into the side's hand, gold topped up, the card played at the point.</summary>
        internal static Unit PlayTroop(HostFixture host, string troop, string card, Vector3 point, int side = 0)
        {
            ArenaSession session = Match(host, troop, card, side);
            host.Run.RunFrames(1); // one purchase a frame
            // The side's four hand slots are searched for the troop by unit name; Match has
            // already cycled it into hand, so First finds it. Ten gold is granted so the purchase
            // never waits on income.
            int slot = Enumerable.Range(0, 4).First(s => session.BotRoster.Entries[session.BotHandCard(side, s)].Card.Unit.Name == troop);
            session.BotMatch.GrantIncome(side, 10);
            Assert.True(session.BotPlay(side, slot, point, out _, out Unit unit));
            return unit;
        }

        /// <summary>A running match, a new one before overtime runs out into the field-clearing tiebreaker, whose side holds the troop in hand.</summary>
        internal static ArenaSession Match(HostFixture host, string troop = "R. Squire", string card = "-2_1", int side = 0)
        {
            ArenaSession session = ArenaSession.Current;
            // Checks the four hand slots and, when the troop is absent, plays slot 0 to cycle the
            // hand, trying up to eight times. Calling it in the condition below already rotates
            // the current hand.
            bool InDeck() => Enumerable.Range(0, 8).Any(_ => { bool held = Enumerable.Range(0, 4).Any(s => session.BotRoster.Entries[session.BotHandCard(side, s)].Card.Unit.Name == troop); if (!held) session.BotMatch.Cycles[side].Play(0); return held; });
            // A new match is set up when there is no ready, playing session, when more than 240
            // seconds have run, or when cycling does not bring the troop into hand.
            if (!session || !session.Ready || !session.BotMatch.Playing || session.BotMatch.Elapsed > 240 || !InDeck())
            {
                // The requested card goes first, followed by the first seven others; for "-2_27"
                // that gives "-2_27", "-2_1", "-2_2", "-2_3", "-2_5", "-2_6", "-2_9", "-2_10".
                var cards = new[] { "-2_1", "-2_2", "-2_3", "-2_5", "-2_6", "-2_9", "-2_10", "-2_11" }.Where(c => c != card).Take(7).Prepend(card);
                Arena.SaveDecks(cards);
                // The script is played up to 10 seconds, the test waits up to 1500 frames for the
                // map menu with the session ready and loading done, and then the rest of the
                // script from 10 on starts the match.
                Arena.PlayFromLobby(host, "spells-match.txt", 10f);
                session = ArenaSession.Current;
                host.RunUntil(() => ArenaMatchTests.Field<ArenaMapMenu>(session, "maps").Open && session.Ready && !MelneRen.Loading, 1500, "the map menu");
                Arena.Play(host, "spells-match.txt", 10f);
                host.RunUntil(() => session.BotMatch.Playing, 600, "the match");
                Assert.True(InDeck());
            }
            return session;
        }

        /// <summary>A unit that no card holds, dropped into the match the way the arena drops the barrels' Halfling.</summary>
        internal static Unit Drop(HostFixture host, UnitBlueprint blueprint, Vector3 point, Team team)
        {
            ArenaSession session = Match(host);
            // A yaw of 90 degrees turns a red unit toward positive x, which is blue's bank; -90
            // turns a blue unit toward red's.
            blueprint.Spawn(point, Quaternion.Euler(0f, team == Team.Red ? 90f : -90f, 0f), team, out Unit unit);
            // The unit's roots are moved into the session's scene before it is unfrozen and
            // activated. Its drop point is then given to the bridge guidance, and deployment
            // collision is told it was placed.
            foreach (GameObject root in ArenaDeploymentCollision.Roots(unit)) UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(root, session.gameObject.scene);
            unit.UnfreezeBody();
            unit.api.SetActive(true, null);
            ArenaBridgeGuidance.Remember(unit, point);
            ArenaDeploymentCollision.OnPlaced(unit);
            return unit;
        }

        [Fact]
        public void TroopCrossesTheRiverOverTheBridgeOnly()
        {
            CrossesOverTheBridge(PlayTroop(host, "R. Squire", "-2_1", new Vector3(-8f, 12f, 2f)), 1200);
        }

        /// <summary>The unit reaches blue's bank, and wherever it is over the river it is on the bridge deck (z 5.3 .. 9.3).</summary>
        private void CrossesOverTheBridge(Unit unit, int frames)
        {
            var path = new List<Vector3>();
            // Sampling stops once the unit reaches x 3.5, dies, is destroyed or runs out of
            // frames. A unit already past 3.5 or gone at the start leaves the path empty, and Last
            // then throws.
            for (int i = 0; i < frames && unit && !unit.data.Dead && unit.data.mainRig.position.x < 3.5f; i++) { host.Run.RunFrames(1); path.Add(unit.data.mainRig.position); }
            Assert.True(path.Last().x >= 3.5f, unit.name + " crossed to blue's bank: " + path.Last());
            // Every sample within 1.1 of the river's middle counts as over the river.
            Assert.All(path.Where(p => Mathf.Abs(p.x) < 1.1f), p => Assert.InRange(p.z, 5.3f, 9.3f));
        }

        /// <summary>A player's custom unit on the game's elephant base, with a Squire riding it.</summary>
        internal static UnitBlueprint Elephant()
        {
            var blueprint = ScriptableObject.CreateInstance<UnitBlueprint>();
            // The private entity field is set through reflection to give the new blueprint its ID
            // and name.
            AccessTools.Field(typeof(UnitBlueprint), "m_entity").SetValue(blueprint, new DatabaseEntity(new DatabaseID(-2, 900001), "R. Sacred Elephant"));
            blueprint.UnitBase = DM.ContentDatabase.Instance().LandfallContentDatabase.GetUnitBase(new DatabaseID(0, 2002));
            blueprint.health = 3000f;
            blueprint.SetCustomUnit(0, "elephant.unit");
            blueprint.SetCustomRider(new[] { ArenaShippedUnits.Cards().First(c => c.Item2.Name == "R. Squire").Item2 });
            return blueprint;
        }

        [Fact]
        public void ElephantCarriesItsRiderRoundTheTowersOverTheBridge()
        {
            Unit elephant = Drop(host, Elephant(), new Vector3(-8f, 12f, 2f), Team.Red);
            // The rider is the first unit among the elephant's spawned objects that is not the
            // elephant itself.
            Unit rider = elephant.spawnedObjects.Select(o => o.GetComponent<Unit>()).First(u => u && u != elephant);
            Assert.True(ArenaIceGiantTowerPassage.Elephant(elephant) && ArenaLargeUnitBody.IsLarge(elephant));
            CrossesOverTheBridge(elephant, 600);
            Assert.True(elephant.GetComponent<ArenaElephantNavigation>());
            Assert.Equal(elephant, ArenaMountedBody.Root(rider));
            // After the crossing the rider still sits within 0.3 of the elephant along x.
            Assert.InRange(rider.data.mainRig.position.x - elephant.data.mainRig.position.x, -0.3f, 0.3f);
        }

        [Fact]
        public void BarrelRollerPassesTroopsAndBlowsUpOnceAtAnEnemyTowerSparingAllies()
        {
            ArenaSession session = Match(host);
            // The target is the standing blue tower other than index 3 whose ground z is closest
            // to 7.27, the z of the bridge deck's waypoints.
            ArenaTower tower = session.Towers.Where(t => !t.Destroyed && t.Unit.Team == Team.Blue && t.Index != 3).OrderBy(t => Mathf.Abs(t.GroundPosition.z - 7.27f)).First();
            UnitBlueprint Card(string name) => ArenaShippedUnits.Cards().First(c => c.Item2.Name == name).Item2;
            // The red Giant stands beside the tower's aim point. The blue Squire at x 3.5 stands
            // on the lane ahead of the roller at x 1.5.
            Unit ally = Drop(host, Card("R. Giant"), tower.AimPoint(new Vector3(0f, 12f, 7.27f)) + new Vector3(-0.9f, 0f, 0.6f), Team.Red);
            Unit enemy = Drop(host, Card("R. Squire"), new Vector3(3.5f, 12f, 7.27f), Team.Blue);
            Unit roller = Drop(host, DM.ContentDatabase.Instance().LandfallContentDatabase.GetUnitBlueprint(new DatabaseID(0, 846602731)), new Vector3(1.5f, 12f, 7.27f), Team.Red);
            var log = host.LogFromNow();
            for (int i = 0; i < 900 && !roller.data.Dead; i++)
            {
                host.Run.RunFrames(1);
                // Each frame the roller's target must be nothing or the chosen tower, never the
                // Squire in its way.
                Assert.True(!roller.data.targetData || roller.data.targetData == tower.Unit.data, "the roller targets " + roller.data.targetData);
            }
            host.Run.RunFrames(30);
            string[] lines = log().ToArray();
            // Thirty more frames let the log fill. Exactly one 120 hit on the tower from the
            // roller and none on the red Giant show a single blast that spared the ally.
            Assert.True(roller.data.Dead && !ally.data.Dead);
            Assert.Single(lines, l => l.Contains(tower.Unit.name + " (Blue) took 120 from Barrel Roller (Red)"));
            Assert.DoesNotContain(lines, l => l.Contains("R. Giant (Red) took 120"));
        }

        [Fact]
        public void CarDrivesOverTheBridgeToBluesBankAndHeadbuttsFromItsNose()
        {
            Unit car = PlayTroop(host, "R. The car", "-2_27", new Vector3(-8f, 12f, 2f));
            Assert.True(ArenaLargeUnitBody.IsVehicle(car));
            CrossesOverTheBridge(car, 1500);
            // its ram, a one-metre blast from the hull's middle, reaches a tower only from the hull's nose
            var log = host.LogFromNow();
            host.RunUntil(() => log().Any(l => l.Contains("(Blue) took 50 from R. The car (Red)")), 1500, "the car rams a blue tower");
            Assert.True(car.GetComponentInChildren<Explosion>().transform.localPosition == Vector3.zero, "the blast is put back in the hull's middle");
        }

        [Fact]
        public void FriendlyDamageIsBlockedAndEnemyDamageLands()
        {
            Unit red = PlayTroop(host, "R. Squire", "-2_1", new Vector3(-8f, 12f, 2f));
            Unit friend = PlayTroop(host, "R. Squire", "-2_1", new Vector3(-8f, 12f, 5f));
            Unit enemy = PlayTroop(host, "R. Squire", "-2_1", new Vector3(8f, 12f, 3f), 1);
            float health = red.data.health;
            // A hit credited to a red friend and a hit made inside a BeginTeam(Red) scope without
            // an attacker are both blocked. End in finally restores the earlier scope even if the
            // hit throws.
            red.data.healthHandler.TakeDamage(30f, Vector3.forward, friend);
            Team? outer = ArenaFriendlyFire.BeginTeam(Team.Red);
            try { red.data.healthHandler.TakeDamage(30f, Vector3.forward); }
            finally { ArenaFriendlyFire.End(outer); }
            Assert.Equal(health, red.data.health);
            red.data.healthHandler.TakeDamage(30f, Vector3.forward, enemy);
            Assert.Equal(health - 30f, red.data.health);
        }

        [Fact]
        public void BarrelRollerArmsOnlyNextToAnEnemyStructureForOneBlast()
        {
            Unit roller = PlayTroop(host, "R. Squire", "-2_1", new Vector3(-8f, 12f, -3f));
            // a troop that wears the roller's barrel armour is taken for the barrel roller
            new GameObject("BarrelArmor_Test", typeof(DodgeMove)).transform.SetParent(roller.transform, false);
            Assert.True(ArenaBarrelRoller.IsRoller(roller));
            host.RunUntil(() => !ArenaUnitDeployment.Deploying(roller), 300, "the deployment");
            // Indices 0 and 3 are left out, so each side's tower here is one of its other standing
            // towers.
            Unit Tower(Team team) => ArenaSession.Current.Towers.First(t => !t.Destroyed && t.Unit.Team == team && t.Index != 0 && t.Index != 3).Unit;
            Unit own = Tower(Team.Red), enemy = Tower(Team.Blue);
            var barrel = new GameObject("ExplosionBombBarrel");
            ArenaBarrelRoller.Arm(roller, enemy);
            // Far from any structure, Arm leaves the roller unarmed and refuses a barrel spawn.
            Assert.False(ArenaBarrelRoller.Armed(roller) || ArenaBarrelRoller.AllowSpawn(roller, barrel));
            Vector3 aim = ArenaBarrelRoller.Aim(enemy, roller.data.mainRig.position);
            // Shift moves the roller to 0.5 from the enemy tower's aim point, on the line back
            // toward where it stood, so it is next to the structure.
            ArenaMountedBody.Shift(roller, aim + (roller.data.mainRig.position - aim).normalized * 0.5f - roller.data.mainRig.position);
            // Next to its own tower it stays unarmed; only the enemy tower arms it.
            ArenaBarrelRoller.Arm(roller, own);
            Assert.False(ArenaBarrelRoller.Armed(roller));
            ArenaBarrelRoller.Arm(roller, enemy);
            Assert.True(ArenaBarrelRoller.Armed(roller) && ArenaBarrelRoller.AllowSpawn(roller, barrel));
            // the blast (its spawner is the roller) is let through once: it spends the arm and takes the roller with it
            barrel.AddComponent<TeamHolder>().spawner = roller.gameObject;
            barrel.AddComponent<Explosion>();
            host.Run.RunFrames(2);
            Assert.True(barrel.GetComponent<ArenaBarrelBlastPermit>().Allowed && roller.data.Dead);
            Assert.False(ArenaBarrelRoller.Armed(roller));
        }

        [Fact]
        public void ExplosionOfATroopWithAbilityStunStunsEnemiesInItsRadiusOnly()
        {
            Unit red = PlayTroop(host, "R. Squire", "-2_1", new Vector3(-8f, 12f, 2f));
            new GameObject("BarrelArmor_Test", typeof(DodgeMove)).transform.SetParent(red.transform, false);
            Unit blue = PlayTroop(host, "R. Squire", "-2_1", new Vector3(8f, 12f, 2f), 1);
            Unit far = PlayTroop(host, "R. Squire", "-2_1", new Vector3(8f, 12f, -6f), 1);
            host.RunUntil(() => !ArenaUnitDeployment.Deploying(far), 300, "the deployment");
            // The options are set on the blueprint, so finally puts them back to Defaults even
            // when a step fails.
            MelneRenLocal.RoyaleUnitSettings.Set(red.unitBlueprint, new MelneRenLocal.RoyaleUnitOptions(1.3f, false, 2f));
            try
            {
                // an unarmed barrel roller's barrel does not explode, so it stuns no one
                var barrel = new GameObject("ExplosionBombBarrel");
                barrel.AddComponent<TeamHolder>().spawner = red.gameObject;
                barrel.transform.position = blue.data.mainRig.position;
                // The explosions carry zero damage, so only the stun status is measured.
                barrel.AddComponent<Explosion>().damage = 0f;
                host.Run.RunFrames(2);
                Assert.False(barrel.GetComponent<ArenaBarrelBlastPermit>().Allowed || ArenaBoulderStatus.Blocks(blue));
                // The second explosion has red as its spawner but is not a barrel, so no arming is
                // needed; afterwards only blue, next to it, is blocked, while far at z -6 and red
                // itself are not.
                var blast = new GameObject("Blast");
                blast.AddComponent<TeamHolder>().spawner = red.gameObject;
                blast.transform.position = blue.data.mainRig.position;
                blast.AddComponent<Explosion>().damage = 0f;
                host.Run.RunFrames(2);
            }
            finally { MelneRenLocal.RoyaleUnitSettings.Set(red.unitBlueprint, MelneRenLocal.RoyaleUnitOptions.Defaults); }
            Assert.Equal((true, false, false), (ArenaBoulderStatus.Blocks(blue), ArenaBoulderStatus.Blocks(far), ArenaBoulderStatus.Blocks(red)));
        }

        [Fact]
        public void WithoutBetterTracingAMatchStillSendsTroopsOverTheBridgeToTheTower()
        {
            // the staged host in its own process, started without part 001, on saved decks of eight troops
            string game = Path.Combine(Path.GetTempPath(), "nav-without-tracing-" + System.Environment.ProcessId);
            // The staging folder is named by process ID and cleared first, so a folder left over
            // from an earlier run cannot change the result.
            if (Directory.Exists(game)) Directory.Delete(game, true);
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config", "MelneRen"));
            string deck = "[\"-2_1\",\"-2_2\",\"-2_3\",\"-2_4\",\"-2_5\",\"-2_6\",\"-2_7\",\"-2_8\"]";
            // Both players get the same eight-card deck, written into the staged config folder.
            File.WriteAllText(Path.Combine(game, "BepInEx", "config", "MelneRen", "decks.json"), "{\"Players\":[" + deck + "," + deck + "],\"Version\":1}");
            List<string> lines = HostFixture.RunHostProcess(game, "nav-troop-match.txt", 3000,
                l => l.StartsWith("[Info   :Unity Log] Unit hit: Club (Blue) took") && l.Contains("(Red)"), "--without", "BetterTracing");
            // The folder is removed before the asserts, so it is gone even when one of them fails.
            Directory.Delete(game, true);
            Assert.DoesNotContain(lines, l => l.Contains("Loading [Better Tracing"));
            Assert.Contains(lines, l => l.Contains("MelneRen loading: Match prepared"));
            Assert.Contains(lines, l => l.StartsWith("[Info   :Unity Log] Unit hit: Club (Blue) took") && l.Contains("(Red)"));
        }

        [Fact]
        public void PartOneIntegrationsBindThroughReflection()
        {
            Arena.ToMainMenu(host);
            // The arena's tracing services must report the same enabled state as the tracing
            // plugin itself.
            Assert.Equal(Tabs.PersistentHealth.Mod.BetterTracingPlugin.IsEnabled(), Tabs.PersistentHealth.Mod.ArenaTracingServices.Enabled);
            var arm = AccessTools.Method(typeof(Tabs.PersistentHealth.Mod.SpawnLocomotionRuntime), "Arm");
            Assert.Contains(Harmony.GetPatchInfo(arm).Prefixes, p => p.owner == "ixmeren.melneren");
            var catalog = (System.Collections.IDictionary)AccessTools.Field(typeof(Tabs.PersistentHealth.Mod.BehaviourCatalog), "Registered").GetValue(null);
            Assert.True(catalog.Contains(typeof(MelneRenLocal.BuildingMovement).FullName));
            // a saved formation (base + a companion one to the right) is read for the arena's previews and placement
            var squire = ArenaShippedUnits.Cards().First(c => c.Item2.Name == "R. Squire").Item2;
            var archer = ArenaShippedUnits.Cards().First(c => c.Item2.Name == "R. Archer").Item2;
            var formation = new Tabs.PersistentHealth.Mod.UnitFormation { customPlacement = true, placementRight = 0.5f };
            formation.units.Add(new Tabs.PersistentHealth.Mod.FormationMember { unit = archer.Entity.GUID, right = 1f, forward = 2f });
            // With placementRight 0.5 and the archer 1 to the right and 2 forward, the archer
            // reads back at (0.5, 0, 2) and the placement offset at (0.5, 0, 0). Finally clears
            // the formation so later tests see the Squire without one.
            Tabs.PersistentHealth.Mod.UnitFormationData.Set(squire, formation);
            try
            {
                var members = ArenaPreviewFormation.Read(squire);
                Assert.Equal(new[] { squire, archer }, members.Select(m => m.Blueprint));
                Assert.Equal(new Vector3(0.5f, 0f, 2f), members[1].Position);
                Assert.Equal(new Vector3(0.5f, 0f, 0f), ArenaPreviewFormation.PlacementOffset(squire));
            }
            finally { Tabs.PersistentHealth.Mod.UnitFormationData.Set(squire, null); }
        }

        [Fact]
        public void NavigationPolicySuppressesOnlyOtherPluginsNavigation()
        {
            // Any patch on Pathfinding.Seeker and the ground path recovery prefix on UnitAPI are
            // suppressed, while the tracing safety, target change and colour postfixes stay.
            Assert.True(ArenaNavigationPolicy.Suppress("Pathfinding.Seeker", "Some.Patch", "Prefix"));
            Assert.True(ArenaNavigationPolicy.Suppress("Landfall.TABS.AI.UnitAPI", "X.GroundPathRecoveryMovementPatch", "Prefix"));
            Assert.False(ArenaNavigationPolicy.Suppress("Landfall.TABS.AI.UnitAPI", "X.BetterTracingSafetyInitPatch", "Postfix"));
            Assert.False(ArenaNavigationPolicy.Suppress("Landfall.TABS.AI.UnitAPI", "X.BehaviourTargetChangePatch", "Postfix"));
            Assert.False(ArenaNavigationPolicy.Suppress("Landfall.TABS.TeamColor", "X.TracingColorPatch", "Postfix"));
            Assert.False(ArenaNavigationPolicy.RuntimeNavigation("TracingEditorPanel"));
            // OffOption gives the index of the Disabled option, 2 here, and -1 for the
            // flip-colours setting, whose options are only Off and On.
            Assert.Equal(2, ArenaNavigationPolicy.OffOption(new SettingsInstance { m_settingsKey = "NAVIGATION_MODE", options = new[] { "A", "B", "Disabled" } }));
            Assert.Equal(-1, ArenaNavigationPolicy.OffOption(new SettingsInstance { m_settingsKey = "GAMEPLAY_FLIP_COLORS", options = new[] { "Off", "On" } }));
        }

        [Fact]
        public void BarrierKeepsBodiesOnTheFieldAndOutOfTheRiverExceptOnTheBridges()
        {
            // The argument scales the field: the side wall lies at -35.1 × 0.7344 = -25.777, and a
            // body with these sizes is held 0.335 inside it, at -25.442, so x -25.6 is refused.
            var field = ArenaBarrierPolicy.Create(0.7344f);
            Assert.True(field.Allows(new P(-5f, 3f), 0.3f, 0.3f));
            Assert.True(field.Allows(new P(0f, 7.27f), 0.3f, 0.3f));
            Assert.False(field.Allows(new P(0f, 0f), 0.3f, 0.3f));
            Assert.False(field.Allows(new P(-25.6f, 3f), 0.3f, 0.3f));
            Assert.False(field.Allows(new P(float.NaN, 3f), 0.3f, 0.3f));
            // a walk across the water stops at the bank, a walk into the wall slides along it
            Assert.True(field.Constrain(new P(-5f, 0f), new P(5f, 0f), 0.3f, 0.3f, out P bank));
            Assert.Equal(-(1.9755358f + 0.335f), bank.X, 3);
            Assert.Equal(0f, bank.Z, 3);
            field.Constrain(new P(-20f, 10f), new P(-30f, 12f), 0.3f, 0.3f, out P wall);
            Assert.Equal(-35.1f * 0.7344f + 0.335f, wall.X, 3);
            Assert.Equal(12f, wall.Z, 3);
            Assert.True(field.Traversable(new P(-5f, 7.27f), new P(5f, 7.27f)));
            Assert.False(field.Traversable(new P(-5f, 0f), new P(5f, 0f)));
            // With a size of 30 at the river's middle, Constrain returns false.
            Assert.False(field.Constrain(new P(0f, 0f), new P(1f, 0f), 30f, 0.3f, out _));
        }

        [Fact]
        public void TowerPathsEndAtTheFootprintAndCrossByTheBridge()
        {
            if (!ArenaSession.Current || !ArenaSession.Current.Ready) Arena.ToLobby(host);
            ArenaTower tower = ArenaSession.Current.Towers.First(t => !t.Destroyed && t.Unit.Team == Team.Blue && t.Index != 3);
            Bounds reach = tower.DamageBounds;
            // The tower's damage bounds widened by 0.8 on x and z give the reach a path must end
            // at.
            reach.Expand(new Vector3(0.8f, 0f, 0.8f));
            var near = new Vector3(reach.max.x + 3f, 12f, reach.center.z + 0.5f);
            Pathfinding.ABPath path = ArenaTowerPathEndpoint.Construct(near, tower.GroundPosition, null, Entity.Null);
            // From 3 beyond that reach, the path ends on the reach's far x edge, keeping the
            // start's z and taking the tower's ground height.
            Assert.Equal((reach.max.x, near.z, tower.GroundPosition.y), (path.endPoint.x, path.endPoint.z, path.endPoint.y));
            // from red's bank the path ends on the lane's bridge deck
            Assert.Equal(-3.672f, ArenaTowerPathEndpoint.Construct(new Vector3(-10f, 12f, tower.GroundPosition.z), tower.GroundPosition, null, Entity.Null).endPoint.x, 3);
            // a car has passed the tower's front once its rear is 1.2 beyond it, or its nose is at it while facing downfield
            Assert.Equal((true, true, false), (ArenaCarTowerApproach.PassedFront(5f, 3.7f, 5f, 0f), ArenaCarTowerApproach.PassedFront(5.04f, 7f, 5f, 0.95f), ArenaCarTowerApproach.PassedFront(5.2f, 7f, 5f, 0.95f)));
        }

        [Fact]
        public void BridgeWaypointsLeadOverTheLaneDeckAndRoundTheKingTower()
        {
            Vector3 Waypoint(float x, float z, Vector3 to) { Assert.True(ArenaBridgeGuidance.TryWaypoint(Entity.Null, new Vector3(x, 12f, z), to, out Vector3 w)); return w; }
            var far = new Vector3(10f, 12f, 5f);
            // From red's bank the waypoint is the deck's red end at x -3.672. Once on the deck at
            // x -3 it is the far end at 3.672, both at z 7.27.
            Assert.Equal(new Vector3(-3.672f, 12.088128f, 7.2705593f), Waypoint(-10f, 3f, far));
            Assert.Equal(new Vector3(3.672f, 12.088128f, 7.2705593f), Waypoint(-3f, 7f, far));
            // From far back at x -20 and -25, the waypoints at z -3.966 and 3.966 lead round the
            // king tower, on the side of the target's z.
            Assert.Equal(new Vector3(-16.8912f, 12.088128f, -3.96576f), Waypoint(-20f, 0f, new Vector3(10f, 12f, -5f)));
            Assert.Equal(new Vector3(-24.235199f, 12.088128f, 3.96576f), Waypoint(-25f, 1f, far));
            // A target on the same bank, at x -2, gets no waypoint.
            Assert.False(ArenaBridgeGuidance.TryWaypoint(Entity.Null, new Vector3(-10f, 12f, 3f), new Vector3(-2f, 12f, 3f), out _));
        }
    }
}
