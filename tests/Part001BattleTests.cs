/*
 * Runs battle checks inside a live game host: each check places two units from a scripted sandbox,
 * may first edit a shared blueprint's behaviour, weapon, formation, ability or rider data, then
 * starts the battle and steps frames until it can assert on positions, velocities, health, joints
 * or log lines. Place and Fight must be called in that order, since Fight clicks StartBattle on
 * whatever Place left in the scene. Many checks run twice through OnAndOff and expect the feature
 * to act only in the tracing-on pass. Blueprint edits and Harmony patches are undone in finally
 * blocks so later checks in the same host collection see the game as loaded. BattleRules calls the
 * pure rule helpers directly with worked numbers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Range = Landfall.TABS.AI.Components.Range;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI.Components.Tags;
using Tabs.PersistentHealth.Mod;
using Unity.Entities;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// xUnit runs classes of one collection one after another with one shared HostFixture, so every
    /// check here drives the same running game and must leave its blueprints as it found them.
    /// </summary>
    [Collection("host")]
    public sealed class Part001BattleTests
    {
        /// <summary>
        /// Gives frame stepping, scripted input, log capture and RunUntil waits, all against the
        /// one game instance.
        /// </summary>
        private readonly HostFixture host;
        public Part001BattleTests(HostFixture host) { this.host = host; }

        /// <summary>
        /// Looks the unit up in database 0 by the given id; the checks treat the result as shared,
        /// so an edit made through one lookup is what Place later spawns, and each edit is reset in
        /// a finally block.
        /// </summary>
        private static UnitBlueprint Blueprint(int id) => ContentDatabase.Instance().GetUnitBlueprint(new DatabaseID(0, id));
        private static UnitBlueprint Club => Blueprint(3001);
        /// <summary>
        /// Drops the height so distances measure only ground travel: (3, 2, 4) becomes (3, 0, 4),
        /// with magnitude 5.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>The sandbox with the units of a battle script placed (its lines up to StartBattle), red first; with a
        /// wall, a stone wall stands across the line between the two, west of the river.</summary>
        internal Unit[] Place(string script = "battle-sandbox.txt", bool wall = false)
        {
            // Returns to the main menu first so every placement starts from a fresh scene rather
            // than the previous check's units.
            Arena.ToMainMenu(host);
            // Walks up from the build output until a folder holding tests/scripts appears;
            // Path.GetDirectoryName of a root gives null, and Path.Combine then throws, so a
            // missing scripts folder fails here.
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "tests", "scripts"))) dir = Path.GetDirectoryName(dir);
            // Script times are offsets from this moment: each line loses everything after '#', is
            // split on spaces, and is kept only with a time plus at least two more fields and a
            // time under 3; a kept "0.5 ui click X" is queued at start + 0.5. Later lines, the
            // battle start among them, are dropped, and the loop below runs frames until the 3
            // seconds of unscaled time have passed.
            float start = Time.unscaledTime;
            // Queued as the host queues a script, so each mouse press is seen on the frame it falls in.
            host.Run.LoadInput(File.ReadAllLines(Path.Combine(dir, "tests", "scripts", script)).Select(line => line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(parts => parts.Length >= 3 && float.Parse(parts[0], CultureInfo.InvariantCulture) < 3f)
                .Select(parts => (start + float.Parse(parts[0], CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture) + " " + string.Join(" ", parts.Skip(1))));
            while (Time.unscaledTime < start + 3f) host.Run.RunFrames(1);
            // Formation companions are spawned beside their owners, so only units without
            // FormationCompanion count toward the two placed units.
            host.RunUntil(() => Object.FindObjectsOfType<Unit>().Count(unit => !unit.GetComponent<FormationCompanion>()) >= 2, 30, "two placed units");
            // The box is 0.6 thick along x, 3 high and 3 deep, centred at x = -4.5 and y = 1.5 so
            // its base rests at y = 0; it has no Rigidbody and never moves.
            if (wall)
            {
                var stone = new GameObject("Wall");
                stone.transform.position = new Vector3(-4.5f, 1.5f, 0f);
                stone.AddComponent<BoxCollider>().size = new Vector3(0.6f, 3f, 3f);
            }
            // Sorting by Team gives the order the checks index by: [0] is red, [1] is blue.
            return Object.FindObjectsOfType<Unit>().Where(unit => !unit.GetComponent<FormationCompanion>()).OrderBy(unit => unit.Team).ToArray();
        }

        /// <summary>Starts the battle and runs it for the given seconds of game time, calling each after every frame.</summary>
        internal void Fight(float seconds, Action each = null)
        {
            // Starts the battle through the host's UI input, as a player's click would.
            host.Input("ui", "click", "StartBattle");
            // Uses scaled game time, unlike Place's unscaled clock; with 0 seconds the loop never
            // runs, so Fight(0f) only clicks start and leaves the waiting to RunUntil.
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                host.Run.RunFrames(1);
                // The callback runs after every frame so a check can collect a flag or a running
                // maximum over the whole fight.
                each?.Invoke();
            }
        }

        /// <summary>Runs the test body with tracing switched on, then off, and back on at the end.</summary>
        private static void OnAndOff(Action<bool> body)
        {
            // The body sees true first, then false; if an assertion throws in the first pass the
            // second is skipped, and finally turns tracing back on either way so later checks
            // start with it enabled.
            try { foreach (bool on in new[] { true, false }) { BetterTracingPlugin.SetEnabled(on ? 1 : 0); body(on); } }
            finally { BetterTracingPlugin.SetEnabled(1); }
        }

        /// <summary>
        /// Unity's bool conversion on the component is false when it is missing or destroyed; |=
        /// keeps any single frame of steering, and the off pass must never steer at all.
        /// </summary>
        [Fact]
        public void ObstacleDetourSteersTheClubAtAWallAndTheEnabledSwitchTurnsItOff() => OnAndOff(on =>
        {
            Unit red = Place(wall: true)[0];
            var detour = red.GetComponent<LocalObstacleAvoidance>();
            bool steered = false;
            Fight(6f, () => steered |= detour && detour.IsSteering);
            Assert.Equal(on, steered);
        });

        [Fact]
        public void FastUnitCollisionGuardKeepsAFlungClubBeforeAThinWall() => OnAndOff(on =>
        {
            // A tenth of a second of battle gets the unit moving before the thin wall is dropped
            // 1.5 m to its right.
            Unit red = Place()[0];
            Fight(0.1f);
            var wall = new GameObject("Thin wall");
            wall.transform.position = red.data.mainRig.position + Vector3.right * 1.5f;
            wall.AddComponent<BoxCollider>().size = new Vector3(0.1f, 4f, 4f);
            // Every body part is flung at 40 m/s toward the 0.1 thick wall, so six frames are
            // enough to cross it; the guard must keep the main rig on the near side, while with
            // tracing off it must pass through.
            foreach (Rigidbody rig in red.GetComponentsInChildren<Rigidbody>()) rig.velocity = Vector3.right * 40f;
            host.Run.RunFrames(6);
            Assert.Equal(on, red.data.mainRig.position.x < wall.transform.position.x);
        });

        [Fact]
        public void GroundPathRecoverySteersAClubByTheSpeedTheGameAsks()
        {
            // Runs under whatever tracing state is current, which OnAndOff always leaves on; any
            // frame of steering in three seconds passes.
            var recovery = Place()[0].GetComponent<GroundPathRecovery>();
            bool steered = false;
            Fight(3f, () => steered |= recovery.IsSteering);
            Assert.True(steered);
        }

        /// <summary>
        /// Harmony calls only static patch methods, so the constraint seen by the patch is kept in
        /// a static field; each path overwrites it, leaving the last path started.
        /// </summary>
        private static Pathfinding.NNConstraint s_constraint;
        private static void SeePath(Pathfinding.Path path) => s_constraint = path.nnConstraint;

        [Fact]
        public void GroundPathsAskForWalkableNodesWhileTracingIsOn()
        {
            var harmony = new Harmony("p001.tests.paths");
            // Passed in the prefix position, SeePath runs before every StartPath; Harmony fills
            // its path parameter by matching the original method's argument name, and a void
            // prefix does not stop the original.
            harmony.Patch(AccessTools.Method(typeof(AstarPath), "StartPath"), new HarmonyMethod(typeof(Part001BattleTests), nameof(SeePath)));
            try
            {
                OnAndOff(on =>
                {
                    Place();
                    // Cleared after placement so only paths started once the battle runs are
                    // counted; if none start, the null type matches neither expected type.
                    s_constraint = null;
                    Fight(0.6f);
                    // Compared by exact type: a PathNNConstraint is also an NNConstraint, so only
                    // GetType tells the two passes apart.
                    Assert.Equal(on ? typeof(Pathfinding.PathNNConstraint) : typeof(Pathfinding.NNConstraint), s_constraint?.GetType());
                });
            }
            finally { harmony.UnpatchAll(harmony.Id); }
        }

        [Fact]
        public void MeleeDistanceClubHoldsItsPreferredRangeWithItsWeaponsReach()
        {
            // RemoveAll in finally takes away every marker, including any left by an earlier
            // failed run.
            Club.MovementComponents.Add(new MeleeDistanceMovement());
            try
            {
                Unit red = Place()[0];
                Fight(0.5f);
                var link = red.GetComponent<GameObjectEntity>();
                // Range lives on the ECS entity tied to the unit through GameObjectEntity, not on
                // the GameObject.
                Range range = link.EntityManager.GetComponentData<Range>(link.Entity);
                Assert.Equal(1.2f, range.PreferredRange);
                // The expected attack range comes from the same rule, fed the unit's attack
                // distance and its right weapon's reach with no third value.
                Assert.Equal(MeleeDistanceRules.AttackRange(red.m_AttackDistance, red.WeaponHandler.rightWeapon.maxRange, null), range.AttackRange);
                Assert.True(link.EntityManager.HasComponent<KeepPreferredDistance>(link.Entity));
            }
            finally { Club.MovementComponents.RemoveAll(MeleeDistanceRules.IsMarker); }
        }

        [Fact]
        public void ATargetingRadiusKeepsClubsFromChasingEnemiesBeyondIt()
        {
            // A single targeting profile with only a radius of 5; the two sandbox Clubs stand
            // farther apart than that, so neither should pick a target.
            UnitBehaviourData.Set(Club, new UnitBehaviourSettings { profiles = new[] { new BehaviourProfile { type = typeof(EnemyLeastWeightTargeting).FullName, targeting = true, fields = new[] { BehaviourRules.RadiusField }, values = new[] { 5f } } } });
            try
            {
                Unit red = Place()[0];
                Vector3 start = red.data.mainRig.position;
                Fight(2f);
                // The lease shows the behaviour settings reached the spawned unit, so the
                // stillness below comes from the radius rather than missing data.
                Assert.NotNull(red.GetComponent<UnitBehaviourLease>());
                Assert.True(Flat(red.data.mainRig.position - start).magnitude < 0.5f, "the red Club chased an enemy 14 m away");
            }
            finally { UnitBehaviourData.Set(Club, null); }
        }

        [Fact]
        public void ADistanceWeightLeadsTheTargetingJobToTheFartherEnemy()
        {
            UnitBehaviourData.Set(Club, new UnitBehaviourSettings { profiles = new[] { new BehaviourProfile { type = typeof(EnemyLeastWeightTargeting).FullName, targeting = true, fields = new[] { BehaviourRules.WeightField }, values = new[] { -10f } } } });
            try
            {
                Unit[] units = Place();
                // The extra blue Club stands near red; with a distance weight of -10 the placed
                // blue, units[1], must still be the target it picks.
                Club.Spawn(new Vector3(-3f, 0f, 3f), Quaternion.identity, Team.Blue, out Unit _);
                Fight(0.3f);
                Assert.Equal(units[1], units[0].data.targetData.unit);
            }
            finally { UnitBehaviourData.Set(Club, null); }
        }

        [Fact]
        public void PlacedClubsRampTheirWalkAtBattleStart()
        {
            // Slot 0 holds the speed with tracing on, slot 1 the native speed with tracing off.
            float[] speed = new float[2];
            OnAndOff(on =>
            {
                Unit red = Place()[0];
                Fight(0.2f);
                speed[on ? 0 : 1] = Flat(red.data.mainRig.velocity).magnitude;
            });
            // After 0.2 s the ramped walk must be under 80% of the native one; for example 1.2
            // against 2.0 passes, 1.7 fails.
            Assert.True(speed[0] < speed[1] * 0.8f, "ramped " + speed[0] + ", native " + speed[1]);
        }

        [Fact]
        public void AClubsFormationCannonSpawnsInItsSlotAndAddsItsCost()
        {
            UnitBlueprint cannon = Blueprint(3003);
            uint single = Club.GetUnitCost(true);
            // Puts a cannon 2 m to the Club's right; the Club's cost must now include the cannon's
            // cost on top of its own.
            UnitFormationData.Set(Club, new UnitFormation { units = { new FormationMember { unit = cannon.Entity.GUID, right = 2f } } });
            try
            {
                Assert.Equal(single + cannon.GetUnitCost(true), Club.GetUnitCost(true));
                Unit red = Place()[0];
                // Place counted only non-companion units, so the cannon is found through the
                // owner's spawn group, which must hold exactly one member.
                Unit companion = red.GetComponent<FormationSpawnGroup>().Members.Single();
                Assert.Equal(red, companion.GetComponent<FormationCompanion>().Owner);
                // Rotating the (2, 0, 0) slot by the owner's facing gives where the companion
                // should stand, within half a metre on the ground.
                Assert.True(Flat(red.transform.position + red.transform.rotation * new Vector3(2f, 0f, 0f) - companion.transform.position).magnitude < 0.5f);
                Assert.NotNull(companion.GetComponent<FormationTravelController>());
            }
            finally { UnitFormationData.Set(Club, null); }
        }

        [Fact]
        public void CannonballsFlyAtTheEditedSizeAndLifetime()
        {
            UnitBlueprint cannon = Blueprint(3003);
            var slot = new WeaponSlotSettings { weaponId = 5001, projectileId = 6001 };
            // Keys with the p: prefix edit the fired projectile; each axis of its scale is doubled
            // and its lifetime set to 0.1 s.
            foreach (string key in new[] { "p:scale.x", "p:scale.y", "p:scale.z" }) slot.values.Add(new WeaponSettingValue { key = key, number = 2f });
            slot.values.Add(new WeaponSettingValue { key = "p:lifetime", number = 0.1f });
            GameObject prefab = cannon.RightWeapon.GetComponent<RangeWeapon>().ObjectToSpawn;
            // Read before the edit so the doubled instance can be compared with the unchanged
            // asset.
            float native = prefab.transform.localScale.x;
            UnitWeaponData.Set(cannon, new UnitWeaponSettings { right = slot });
            try
            {
                // In the ranged script red carries the cannon and blue, at [1], is its target.
                Unit blue = Place("battle-ranged.txt")[1];
                WeaponProjectileState ball = null;
                Fight(0f);
                // The predicate assigns the first live projectile it finds, so the wait both
                // detects and captures the ball.
                host.RunUntil(() => ball = Object.FindObjectOfType<WeaponProjectileState>(), 300, "a fired cannonball");
                // Twice the size of the cannonball asset, which itself stays as it was.
                Assert.Equal(2f * native, ball.transform.localScale.x, 3);
                // Only the fired instance is scaled; the asset's own scale must stay as it was.
                Assert.Equal(native, prefab.transform.localScale.x);
                float fired = Time.time;
                // A destroyed ball converts to false, ending the wait.
                host.RunUntil(() => !ball, 30, "the cannonball's end");
                // Under 0.2 s confirms the edited 0.1 s lifetime ended it; blue's full health
                // confirms it expired before reaching the target.
                Assert.True(Time.time - fired < 0.2f);
                Assert.Equal(blue.data.maxHealth, blue.data.health);
            }
            finally { UnitWeaponData.Set(cannon, null); }
        }

        [Fact]
        public void TheAssassinPoofLandsItsUnitBeyondTheEnemy() => OnAndOff(on =>
        {
            Unit[] units = Place();
            // The effect is parented to red with its local transform kept, so it acts on the red
            // unit from its own position.
            new GameObject("Poof").AddComponent<AssassinPoofEffect>().transform.SetParent(units[0].transform, false);
            // Starts at float.MinValue so the first sampled x always replaces it; the enemy's x is
            // taken before the fight starts.
            float farthest = float.MinValue, enemy = units[1].data.mainRig.position.x;
            Fight(0.6f, () => farthest = Math.Max(farthest, units[0].data.mainRig.position.x));
            // Only with tracing on must red at some frame reach an x past the enemy's starting x.
            Assert.Equal(on, farthest > enemy);
        });

        [Fact]
        public void AConvertedUnitTakesUpItsMastersClubWithItsSettings()
        {
            var slot = new WeaponSlotSettings { weaponId = 5002 };
            // Keys with the w: prefix edit the weapon itself; here its x scale is doubled.
            slot.values.Add(new WeaponSettingValue { key = "w:scale.x", number = 2f });
            UnitWeaponData.Set(Club, new UnitWeaponSettings { right = slot });
            try
            {
                Unit red = Place()[0];
                Fight(0.1f);
                var spawner = new GameObject("Conversion").AddComponent<UnitSpawner>();
                spawner.transform.SetParent(red.transform, false);
                // rootUnit is private, so reflection sets red as the master whose weapon and size
                // the spawner copies.
                AccessTools.Field(typeof(UnitSpawner), "rootUnit").SetValue(spawner, red);
                spawner.unitBlueprint = Blueprint(3002);
                spawner.useRootWeapon = spawner.spawnWithRootScaleAndMass = true;
                Unit converted = spawner.Spawn();
                // Spawning with the root's weapon must not overwrite the spawner's own blueprint.
                Assert.Equal(Blueprint(3002), spawner.unitBlueprint);
                // The converted unit's club carries the master's settings: exactly one value, the
                // doubled x scale.
                Assert.Equal(2f, converted.WeaponHandler.rightWeapon.GetComponent<WeaponRuntimeState>().Settings.values.Single().number);
            }
            finally { UnitWeaponData.Set(Club, null); }
        }

        [Fact]
        public void ASpawnerAbilitySummonsItsWavesDuringBattle()
        {
            var ability = new GameObject("Summoner");
            // Kept across scene loads because Place reloads through the main menu before the
            // ability is spawned.
            Object.DontDestroyOnLoad(ability);
            // m_entity is private; giving it id 7001 lets the ability slot below, keyed by
            // weaponId 7001, find this item.
            AccessTools.Field(typeof(CharacterItem), "m_entity").SetValue(ability.AddComponent<CharacterItem>(), new DatabaseEntity(new DatabaseID(0, 7001), "Summoner"));
            ability.AddComponent<SpawnerAbilityBehaviour>();
            // The blueprint's own child objects are saved so finally can restore them.
            GameObject[] abilities = Club.objectsToSpawnAsChildren;
            Club.objectsToSpawnAsChildren = new[] { ability };
            var slot = new WeaponSlotSettings { weaponId = 7001, values = { new WeaponSettingValue { key = "a:spawner/unit", text = "0:3002" } } };
            // First wave after 0.5 s, then one per second; by 2.6 s waves near 0.5, 1.5 and 2.5 s
            // would make three, so the total limit of 2 is what keeps the count at two.
            foreach (var (key, number) in new[] { ("firstDelay", 0.5f), ("interval", 1f), ("totalLimit", 2f) }) slot.values.Add(new WeaponSettingValue { key = "a:spawner/" + key, number = number });
            UnitAbilityData.Set(Club, new UnitAbilitySettings { slots = { slot } });
            try
            {
                Place();
                Fight(2.6f);
                // Counts red units spawned from blueprint 3002, whose name is Royal Defense.
                Assert.Equal(2, Object.FindObjectsOfType<Unit>().Count(unit => unit.Team == Team.Red && unit.unitBlueprint.Name == "Royal Defense"));
            }
            finally { Club.objectsToSpawnAsChildren = abilities; UnitAbilityData.Set(Club, null); Object.Destroy(ability); }
        }

        [Fact]
        public void TheFreeHandTakesATwoHandedClubsSecondGripOnlyWithinReach() => OnAndOff(on =>
        {
            // The Holdable belongs to the Club's weapon asset, so the grips added to it appear on
            // every Club placed during the loop.
            Holdable club = Club.RightWeapon.GetComponent<Holdable>();
            Transform Grip(Vector3 at) { var grip = new GameObject("Grip").transform; grip.SetParent(club.transform, false); grip.localPosition = at; return grip; }
            // The second grip lies a hand's width from the left hand, or 20 m off.
            foreach (float offset in new[] { -0.6f, -20f })
            {
                (club.holdableData.rightHand, club.holdableData.leftHand) = (Grip(Vector3.zero), Grip(new Vector3(offset, 0f, 0f)));
                try
                {
                    Unit red = Place()[0];
                    Rigidbody hand = red.GetComponentInChildren<HoldingHandler>().leftHand;
                    // Anything within 1 m counts as near: -0.6 is near, -20 is not.
                    bool near = offset > -1f;
                    // A joint from the weapon to the left hand must exist in every case except
                    // tracing on with a far grip; tracing off keeps the game's own joint.
                    Assert.Equal(!(on && !near), red.WeaponHandler.rightWeapon.GetComponents<ConfigurableJoint>().Any(joint => joint.connectedBody == hand));
                    // The left hand's collider is switched off only when tracing is on and the
                    // grip is near.
                    Assert.Equal(on && near, !hand.GetComponent<Collider>().enabled);
                }
                finally { Object.DestroyImmediate(club.holdableData.rightHand.gameObject); Object.DestroyImmediate(club.holdableData.leftHand.gameObject); club.holdableData.rightHand = club.holdableData.leftHand = null; }
            }
        });

        [Fact]
        public void ADoubleSizedClubIsSetOntoTheGroundWhereItSpawns()
        {
            // Placement only provides a loaded battle scene; the big Club is spawned on its own.
            Place();
            // A copy is scaled so the shared Club blueprint keeps its size.
            UnitBlueprint big = Object.Instantiate(Club);
            big.sizeMultiplier = 2f;
            big.Spawn(new Vector3(-7f, 0f, 5f), Quaternion.identity, Team.Red, out Unit unit);
            // Checked at once with no frames run: the lowest solid, enabled collider must sit
            // between 0 and 0.05 above ground.
            Assert.InRange(unit.GetComponentsInChildren<Collider>().Where(collider => collider.enabled && !collider.isTrigger).Min(collider => collider.bounds.min.y), 0f, 0.05f);
        }

        [Fact]
        public void ARiderIsLiftedOntoItsSeatClearOfTheMountAndKeepsOffItsBody()
        {
            // The Club's body carries a seat just behind and into its hip; a Royal Defense rides it.
            var seat = new GameObject("Seat").AddComponent<MountPos>();
            // The seat is added to the Club's body asset, so every Club placed until finally
            // carries it.
            seat.transform.SetParent(Club.UnitBase.GetComponent<DataHandler>().hip.transform, false);
            seat.transform.localPosition = new Vector3(0f, 0.2f, -0.4f);
            Club.SetCustomRider(new[] { Blueprint(3002) });
            try
            {
                Unit mount = Place()[0];
                Fight(0.1f);
                // The rider is the one unit marked as riding whose Mount points back at the
                // mount's data.
                Unit rider = Object.FindObjectsOfType<Unit>().Single(unit => unit.IsRider && unit.GetComponent<Mount>().OtherData == mount.data);
                Rigidbody hip = rider.data.hip;
                // The rider's hip must be jointed to the mount's main rig.
                Assert.Equal(mount.data.mainRig, hip.GetComponent<ConfigurableJoint>().connectedBody);
                // The two hips ignore each other so the joint does not push against the mount's
                // own body.
                Assert.True(Physics.GetIgnoreCollision(hip.GetComponent<Collider>(), mount.data.hip.GetComponent<Collider>()));
                // Lifted one 0.025 step along the mount's up, where the hips overlap by no more than 0.05.
                Assert.InRange(Vector3.Dot(hip.position - mount.data.hip.GetComponentInChildren<MountPos>().transform.position, mount.transform.up), 0.01f, 0.04f);
            }
            finally { Club.SetNoCustomRider(); Object.DestroyImmediate(seat.gameObject); }
        }

        /// <summary>
        /// Static for the same reason as s_constraint: the Harmony postfix must be static.
        /// </summary>
        private static Vector3? s_swing;
        /// <summary>
        /// Harmony fills position by name from MeleeWeapon.Attack's argument of that name.
        /// </summary>
        private static void SeeSwing(Vector3 position) => s_swing = position;

        [Fact]
        public void AClubMeasuresItsDistanceToACarFromTheCarsSurfaceAndSwingsAtIt()
        {
            UnitBlueprint car = Object.Instantiate(Club);
            // A copy of the Club with the Car body, leaving the Club itself untouched.
            car.UnitBase = LandfallUnitDatabase.GetDatabase().UnitBaseList.Single(unit => unit.name == "Car");
            Unit red = Place()[0];
            // The car stands 4 m to red's right, on the blue side.
            car.Spawn(red.data.mainRig.position + new Vector3(4f, 0f, 0f), Quaternion.identity, Team.Blue, out Unit blue);
            Fight(0.1f);
            Assert.Equal(blue, red.data.targetData.unit);
            // TryDistance measures from red's predicted position to the car's surface; the unit's
            // own distance must match it within 0.1.
            Assert.True(blue.GetComponent<CarBodySupport>().TryDistance(red.api.GetPredictedPosition(), out float surface));
            Assert.Equal(surface, red.data.distanceToTarget, 0.1f);
            // The Club's swing aims at the point of the car's surface nearest its weapon, not at the car's centre.
            var harmony = new Harmony("p001.tests.swing");
            // A postfix records each swing's aim point after Attack has run.
            harmony.Patch(AccessTools.Method(typeof(MeleeWeapon), "Attack"), postfix: new HarmonyMethod(typeof(Part001BattleTests), nameof(SeeSwing)));
            try
            {
                s_swing = null;
                // Cleared right before the wait so only a swing made with the patch in place
                // counts.
                host.RunUntil(() => s_swing != null, 600, "a swing at the car");
                Assert.True(blue.GetComponent<CarBodySupport>().TryClosestPoint(s_swing.Value, out Vector3 point, out _));
                // The aim must lie on the car's surface, within 0.01 of the closest point, and
                // more than 0.3 from the car's main rig.
                Assert.True(Vector3.Distance(point, s_swing.Value) < 0.01f && Vector3.Distance(s_swing.Value, blue.data.mainRig.position) > 0.3f);
            }
            finally { harmony.UnpatchAll(harmony.Id); }
        }

        [Fact]
        public void ACarsRiderIsJointedToItsChassisAndKeepsOffTheCar()
        {
            GameObject body = LandfallUnitDatabase.GetDatabase().UnitBaseList.Single(unit => unit.name == "Car");
            // The seat sits at the Car body's hip origin, with no offset.
            var seat = new GameObject("Seat").AddComponent<MountPos>();
            seat.transform.SetParent(body.GetComponent<DataHandler>().hip.transform, false);
            UnitBlueprint car = Object.Instantiate(Club);
            car.UnitBase = body;
            // The copy of the Club gets the Car body and a blueprint-3002 rider.
            car.SetCustomRider(new[] { Blueprint(3002) });
            try
            {
                Place();
                car.Spawn(new Vector3(-7f, 0f, 5f), Quaternion.identity, Team.Red, out Unit chassis);
                Fight(0.1f);
                Unit rider = Object.FindObjectsOfType<Unit>().Single(unit => unit.IsRider && unit.GetComponent<Mount>().OtherData == chassis.data);
                var joint = rider.data.hip.GetComponent<ConfigurableJoint>();
                Assert.Equal(chassis.data.mainRig, joint.connectedBody);
                // The rider's hip runs 12 solver iterations while jointed to the chassis.
                Assert.Equal(12, rider.data.hip.solverIterations);
                // The rider's hip must ignore every collider of the car, not just its hip.
                Assert.All(chassis.GetComponentsInChildren<Collider>(), part => Assert.True(Physics.GetIgnoreCollision(rider.data.hip.GetComponent<Collider>(), part)));
            }
            finally { Object.DestroyImmediate(seat.gameObject); }
        }

        [Fact]
        public void ACannonWithAMagazineFiresItsThreeShotsThenReloads()
        {
            UnitBlueprint cannon = Blueprint(3003);
            var slot = new WeaponSlotSettings { weaponId = 5001 };
            // The w:@RangeWeapon#0/ keys edit the first RangeWeapon on the weapon: three rounds,
            // 0.3 s between them, then a 9 s reload.
            foreach (var (key, number) in new[] { ("magSize", 3f), ("internalCooldown", 0.3f), ("reloadTime", 9f) }) slot.values.Add(new WeaponSettingValue { key = "w:@RangeWeapon#0/" + key, number = number });
            UnitWeaponData.Set(cannon, new UnitWeaponSettings { right = slot });
            try
            {
                int shots = 0;
                Unit[] units = Place("battle-ranged.txt");
                // A million health keeps blue alive and targeted for the whole fight.
                units[1].data.health = units[1].data.maxHealth = 1e6f;
                ((RangeWeapon)units[0].WeaponHandler.rightWeapon).shootEvent.AddListener(() => shots++);
                Fight(5.5f);
                // 5.5 s allows the three-round magazine but not the 9 s reload after it, so
                // exactly three shots.
                Assert.Equal(3, shots);
            }
            finally { UnitWeaponData.Set(cannon, null); }
        }

        [Fact]
        public void ACannonballThroughAClubHurtsItOnceAtItsEditedDamageUnlessRepeatedHitsAreAllowed()
        {
            UnitBlueprint cannon = Blueprint(3003);
            // 20 below the asset's damage, so hits at the edited value are told apart from hits at
            // the original.
            float damage = cannon.RightWeapon.GetComponent<RangeWeapon>().ObjectToSpawn.GetComponent<ProjectileHit>().damage - 20f;
            try
            {
                foreach (float repeat in new[] { 0f, 1f })
                {
                    // The ball flies on through the Club's hip and torso.
                    var slot = new WeaponSlotSettings { weaponId = 5001, projectileId = 6001 };
                    // Five allowed hits with no destroy on hit let the ball pass through several
                    // body parts; allowRepeat is 0 in the first pass and 1 in the second.
                    foreach (var (key, number) in new[] { ("allowedHits", 5f), ("destroyOnHit", 0f), ("allowRepeat", repeat), ("damage", damage) }) slot.values.Add(new WeaponSettingValue { key = "p:@ProjectileHit#0/" + key, number = number });
                    UnitWeaponData.Set(cannon, new UnitWeaponSettings { right = slot });
                    Unit blue = Place("battle-ranged.txt")[1];
                    Fight(0f);
                    // Waits for the first damage, then 30 more frames for the ball to finish
                    // passing through.
                    host.RunUntil(() => blue.data.health < blue.data.maxHealth, 300, "a cannonball hit");
                    host.Run.RunFrames(30);
                    float taken = blue.data.maxHealth - blue.data.health;
                    // Without repeats the total taken must be one hit at the edited damage; with
                    // repeats, more than one hit's worth.
                    Assert.True(repeat == 0f ? Math.Abs(taken - damage) < 0.01f : taken > damage, "took " + taken);
                }
            }
            finally { UnitWeaponData.Set(cannon, null); }
        }

        [Fact]
        public void AClubsHitBlastSparesItsOwnSideAtZeroFriendlyDamageAndGrowsToItsEditedRadius()
        {
            // The Club spawns a 77-damage blast of radius 3 where it hits; its side is spared only with the friendly damage
            // multiplier at 0, set together with a blast radius of 6.
            var blast = new GameObject("Blast");
            // Kept across scene loads and parked 500 m below ground so the template itself never
            // hurts anyone.
            Object.DontDestroyOnLoad(blast);
            blast.transform.position = Vector3.down * 500f;
            var explosion = blast.AddComponent<Explosion>();
            (explosion.damage, explosion.radius, explosion.force) = (77f, 3f, 0f);
            // MeleeWeaponSpawn is added to the Club's weapon asset, so every Club swings with it
            // until finally removes it.
            var spawn = Club.RightWeapon.AddComponent<MeleeWeaponSpawn>();
            spawn.objectToSpawn = blast;
            try
            {
                foreach (bool spared in new[] { true, false })
                {
                    // The nested key reaches through the spawner to the first Explosion of its
                    // spawned object.
                    var slot = new WeaponSlotSettings { weaponId = 5002, values = { new WeaponSettingValue { key = "w:@CollisionWeapon#0/teamDamage", number = 0f },
                        new WeaponSettingValue { key = "w:@MeleeWeaponSpawn#0/spawn:@Explosion#0/radius", number = 6f } } };
                    // The spared pass applies both edits; the second pass applies none, leaving
                    // the game's own team damage and radius.
                    UnitWeaponData.Set(Club, spared ? new UnitWeaponSettings { right = slot } : null);
                    Place();
                    // Log lines are read from this point on only, so lines from earlier passes are
                    // not counted.
                    var log = host.LogFromNow();
                    Fight(0f);
                    // Any line saying something took 77 shows a blast went off; two more frames
                    // let a same-side hit from it be logged.
                    host.RunUntil(() => log().Any(line => line.Contains("took 77 from")), 900, "a blast");
                    host.Run.RunFrames(2);
                    // Same-side damage must be missing exactly when the edited settings are
                    // applied.
                    Assert.Equal(spared, !log().Any(line => line.Contains("Club (Red) took 77 from Club (Red)") || line.Contains("Club (Blue) took 77 from Club (Blue)")));
                    // The y filter skips the template parked at -500, leaving a spawned blast.
                    Explosion hit = Object.FindObjectsOfType<Explosion>().First(other => other.damage == 77f && other.transform.position.y > -100f);
                    // Scale follows the radius ratio: the edited radius of 6 against the asset's 3
                    // gives scale 2, the unedited blast keeps 3 and 1.
                    Assert.Equal(spared ? (6f, 2f) : (3f, 1f), (hit.radius, hit.transform.localScale.x));
                }
            }
            finally { UnitWeaponData.Set(Club, null); Object.DestroyImmediate(spawn); Object.Destroy(blast); }
        }

        [Fact]
        public void ACannonFiresBallsInTheProjectileColourSavedWithIt()
        {
            UnitBlueprint cannon = Blueprint(3003);
            ColorPalette palette = ContentDatabase.Instance().GetUnitEditorColorPalette();
            ColorPaletteEntry[] colors = palette.Colors;
            var paint = new Material(Shader.Find("Standard")) { name = "Paint" };
            // The palette is reduced to one entry, the paint material, so colour index 0 can only
            // mean paint.
            palette.Colors = new[] { new ColorPaletteEntry { m_material = paint } };
            // The projectile's colour slot comes after the weapon's own.
            int slot = cannon.RightWeapon.GetComponent<WeaponItem>().DefaultColors.Length;
            // Weapon colour slots get -1 and the one projectile slot gets index 0, the paint; no
            // slot uses team colour.
            cannon.RightWeaponData = new PropItemData { m_colors = Enumerable.Repeat(-1, slot).Append(0).ToArray(), m_isTeamColor = new bool[slot + 1] };
            try
            {
                Place("battle-ranged.txt");
                WeaponProjectileColors ball = null;
                Fight(0f);
                host.RunUntil(() => ball = Object.FindObjectOfType<WeaponProjectileColors>(), 300, "a coloured cannonball");
                // The fired ball's tint must match the paint saved for the projectile slot.
                Assert.True(ball.MatchesTint(paint));
            }
            finally { palette.Colors = colors; cannon.RightWeaponData = null; }
        }

        [Fact]
        public void BattleRules()
        {
            // Anti-tunnelling: a physical step crosses a surface; only the inward velocity is removed.
            Assert.True(FastUnitCollisionGuard.IsPhysicalStep(Vector3.zero, Vector3.right * 0.7f, 10f, 10f, 0.02f, 0.2f));
            // With the same limits a 0.7 step counts, 0.8 is too long and 0.05 too short.
            Assert.False(FastUnitCollisionGuard.IsPhysicalStep(Vector3.zero, Vector3.right * 0.8f, 10f, 10f, 0.02f, 0.2f));
            Assert.False(FastUnitCollisionGuard.IsPhysicalStep(Vector3.zero, Vector3.right * 0.05f, 10f, 10f, 0.02f, 0.2f));
            // The segment from 0 to 1 along x passes the surface at x = 0.5 whose normal faces
            // left.
            Assert.True(FastUnitCollisionGuard.CrossedSurface(Vector3.zero, Vector3.right, Vector3.right * 0.5f, Vector3.left));
            // With a left-facing normal, 5 along x points into the surface and is removed while z
            // stays; -5 along x points away and is kept.
            Assert.Equal(new Vector3(0f, 0f, 3f), FastUnitCollisionGuard.RemoveInwardVelocity(new Vector3(5f, 0f, 3f), Vector3.left));
            Assert.Equal(new Vector3(-5f, 0f, 3f), FastUnitCollisionGuard.RemoveInwardVelocity(new Vector3(-5f, 0f, 3f), Vector3.left));
            // Ground recovery holds a unit up on resting contact only after 0.6 s without feet.
            Assert.True(GroundPathRecovery.CanRecoverRestingContact(0.6f, 1f, 0.6f, 0.08f));
            // Lowering either the first or the third value from 0.6 to 0.5 blocks recovery.
            Assert.False(GroundPathRecovery.CanRecoverRestingContact(0.5f, 1f, 0.6f, 0.08f));
            Assert.False(GroundPathRecovery.CanRecoverRestingContact(0.6f, 1f, 0.5f, 0.08f));
            // Spawn ramp: smoothstep from 0.15 to 1 over 0.45 s of physics time, 0 while held.
            var ramp = new SpawnLocomotionPolicy();
            float strength = 0f;
            // Nine 0.025 s steps reach 0.225 s, half the 0.45 s ramp; smoothstep(0.5) is 0.5, so
            // 0.15 + 0.85 × 0.5 = 0.575.
            for (int step = 1; step <= 9; step++) strength = ramp.Strength(step * 0.025f, 0.025f);
            Assert.Equal(0.575f, strength, 3);
            // Asking again at the same time gives the same strength; it does not grow per call.
            Assert.Equal(0.575f, ramp.Strength(9 * 0.025f, 0.025f), 3);
            ramp.Hold();
            Assert.Equal(0f, ramp.Strength(1f, 0.025f));
            ramp.Release();
            // After release the ramp starts again from the floor of 0.15.
            Assert.Equal(0.15f, ramp.Strength(2f, 0f), 3);
            // Melee distance: attack range is the farthest of the unit's and its weapons', at least 0.1.
            Assert.Equal(1.4f, MeleeDistanceRules.AttackRange(0.05f, 1.4f, float.NaN));
            // With nothing usable, the 0.1 floor applies.
            Assert.Equal(0.1f, MeleeDistanceRules.AttackRange(float.NaN, -1f, null));
            // Targeting radius and distance weight of a behaviour profile.
            var profile = new BehaviourProfile { fields = new[] { BehaviourRules.RadiusField, BehaviourRules.WeightField, BehaviourRules.RadiusField }, values = new[] { 5f, 2f, float.NaN } };
            // A null profile puts every distance in radius.
            Assert.True(BehaviourRules.InRadius(5f, profile) && !BehaviourRules.InRadius(5.1f, profile) && BehaviourRules.InRadius(99f, null));
            // 13 matches the first argument plus the weight 2 times the second: 3 + 2 × 5.
            Assert.Equal(13f, BehaviourRules.Score(3f, 5f, profile));
            // Spawner waves: the first after its delay, units of a wave apart, none past the total limit, none at night.
            var schedule = new SpawnerSchedule(new SpawnerAbilitySettings { FirstDelay = 1f, Interval = 2f, Count = 2, UnitInterval = 0.5f, TotalLimit = 3 });
            // Time runs 0.5, 1, 1.5, 3.5, 8.5: nothing before the 1 s delay, the wave's first unit
            // at 1, its second 0.5 later, one more at 3.5 where the total limit of 3 allows only
            // one, then nothing.
            foreach (var (delta, starts) in new[] { (0.5f, 0), (0.5f, 1), (0.5f, 1), (2f, 1), (5f, 0) })
            {
                Assert.Equal(starts, schedule.Advance(true, true, delta, 0));
                for (int i = 0; i < starts; i++) schedule.RecordSpawn();
            }
            // With the first flag false nothing starts, even after 9 s.
            Assert.Equal(0, schedule.Advance(false, true, 9f, 0));
            // Magazine: the gap between shots is wind-up + 0.2 and a fifth of the cooldown at least, the reload the rest of it.
            Assert.Equal(0.7f, WeaponMagazineRules.ShotGap(3f, 0.5f));
            // The reload gets the rest of the cooldown: 3 - 0.7 = 2.3.
            Assert.Equal(2.3f, WeaponMagazineRules.ReloadAfter(3f, 0.7f));
            // A 2 s wind-up gives 2.2, but the gap is held to the cooldown of 1.
            Assert.Equal(1f, WeaponMagazineRules.ShotGap(1f, 2f));
            // Seat lift: the first 0.025 step that clears the mount to 0.05, capped at 0.5.
            Assert.Equal(0.1f, RiderSeatAlignment.Resolve(lift => lift < 0.09f ? 1f : 0f), 3);
            // A mount that never clears stops at the 0.5 cap.
            Assert.Equal(0.5f, RiderSeatAlignment.Resolve(lift => 1f));
            // Formation slots stack flat; a non-finite offset counts as 0.
            Assert.Equal(new Vector3(3f, 0f, 1f), UnitFormationMovement.ComposeSlot(new FormationMember { right = 2f, forward = float.NaN }, new Vector3(1f, 5f, 1f)));
        }
    }
}
