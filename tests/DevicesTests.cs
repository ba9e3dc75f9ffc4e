/*
 * Checks the arena's device handling and its hooks into other loaded plug-ins against one running
 * game shared through the host fixture. Each test drives the game with host.Input, advances it
 * with RunFrames or RunUntil, and reads private state by reflection through Field and Call. Lobby
 * returns an arena lobby with no seat joined, reopening it from the main menu when needed. Tests
 * that spawn units first leave the arena for the main menu and destroy what they spawned in
 * finally blocks, so the next test starts from a known scene. Tests in the "host" collection run
 * one at a time, because they share one game.
 */
using System;
using System.Linq;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using Tabs.PersistentHealth.Mod;
using Unity.Entities;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>The jobs that meet other mods (StayCombatFix, Technical Items, DamageIndicator), controllers and Steam guests.</summary>
    [Collection("host")]
    public sealed class DevicesTests
    {
        /// <summary>
        /// The one game every test in the collection drives. Scenes, sessions and static settings
        /// left by one test are what the next test finds.
        /// </summary>
        private readonly HostFixture host;
        public DevicesTests(HostFixture host) { this.host = host; }

        private static object Call(string method, params object[] args) => AccessTools.Method(method).Invoke(null, args);
        /// <summary>
        /// Reads a private instance field by name from the owner's runtime type. A wrong name makes
        /// AccessTools return null and the call throws; a T that doesn't match the field's type
        /// throws an InvalidCastException.
        /// </summary>
        private static T Field<T>(object owner, string name) => (T)AccessTools.Field(owner.GetType(), name).GetValue(owner);
        /// <summary>
        /// Looks the blueprint up again on every access. First throws if no blueprint is named
        /// Club.
        /// </summary>
        private static UnitBlueprint Club => ContentDatabase.Instance().GetAllUnitBlueprints().First(b => b.Name == "Club");

        private Unit Spawn(UnitBlueprint blueprint, Vector3 at, Team team)
        {
            // The spawned unit comes back only through the out parameter.
            blueprint.Spawn(at, Quaternion.identity, team, out Unit unit);
            return unit;
        }

        /// <summary>The arena lobby with both seats free: opened (again) from the main menu when it isn't, or when asked.</summary>
        private ArenaSession Lobby(bool relaunch = false)
        {
            // Short-circuit order matters here. The session's input is read only when no relaunch
            // is asked and the lobby is up, so ArenaSession.Current is never read while no lobby
            // exists. A seat still joined from an earlier test also forces a fresh lobby, so every
            // test starts with both seats free.
            if (relaunch || !Arena.LobbyUp || Field<ArenaLocalInput>(ArenaSession.Current, "input").Seats.Any(s => s.Joined))
            {
                Arena.ToMainMenu(host);
                // A click on the main menu's MELNEREN button opens the arena.
                host.Input("ui", "click", "MELNEREN");
            }
            // Waits until the lobby is up and the loading screen has finished. The number bounds
            // the wait, and the text names what was awaited if it times out.
            host.RunUntil(() => Arena.LobbyUp && !MelneRen.Loading, 3000, "the arena lobby");
            return ArenaSession.Current;
        }

        [Fact]
        public void ControllerPlayerTakesASeatWithAAndSteersWithTheStick()
        {
            // Keeps a reference to the seats' owner, so the seats can still be checked after the
            // pad leaves.
            ArenaLocalInput input = Field<ArenaLocalInput>(Lobby(), "input");
            try
            {
                // A second pad connects, and pressing A on it asks for a seat.
                host.Input("pad2", "connect");
                host.Input("pad2", "down", "A");
                // The test expects the second pad to show up as controller index 1.
                host.RunUntil(() => input.Seats.Any(s => s.Controller == 1), 70, "pad 2 seated");
                ArenaLocalSeat seat = input.Seats.First(s => s.Controller == 1);
                Assert.True(seat.Joined);
                // A is released before the stick moves, so only the stick is held in the frame
                // that is checked.
                host.Input("pad2", "up", "A");
                host.Input("pad2", "stick", "left", "-1", "0");
                host.Run.RunFrames(1);
                // A full left stick reads as MoveX -1 after one frame.
                Assert.Equal(-1f, seat.MoveX);
            }
            finally { host.Input("pad2", "disconnect"); }
            // Disconnecting the pad must free its seat, and every seat must drop back to
            // Controller below zero.
            host.RunUntil(() => input.Seats.All(s => s.Controller < 0), 2, "pad 2 unseated");
            // Leaves the arena, so the next test builds its own lobby.
            Arena.ToMainMenu(host);
        }

        [Fact]
        public void SteamGuestJoinsWithTheirOwnKeyboardAndMouse()
        {
            // With SteamAppId set, a session is expected to open with its Steam input enabled. The
            // finally block clears the variable again.
            Environment.SetEnvironmentVariable("SteamAppId", "1");
            try
            {
                ArenaSession session = ArenaSession.Current;
                // Relaunches when there is no live session or the current one was built with Steam
                // input disabled, so a session opened before the variable was set is rebuilt. The
                // ! relies on Unity's conversion of a destroyed or null object to false.
                session = Lobby(!session || !Field<ArenaSteamInput>(session, "steam").Enabled);
                ArenaLocalInput input = Field<ArenaLocalInput>(session, "input");
                // Guest 3 connects, then a key press and a left click from that guest's own
                // devices take a seat.
                host.Input("guest3", "connect");
                host.Input("guest3", "keydown", "Space");
                host.Input("guest3", "keyup", "Space");
                host.Input("guest3", "down", "Left");
                host.Input("guest3", "up", "Left");
                host.RunUntil(() => input.Seats.Any(s => s.Guest == 3 && s.Joined), 3, "guest 3 seated");
                // Session 3's virtual devices: keyboard -(2*3+1), mouse -(2*3+2).
                ArenaLocalSeat seat = input.Seats.First(s => s.Guest == 3);
                // For session 3: -(2*3+1) = -7 and -(2*3+2) = -8, compared as one tuple.
                Assert.Equal((-7L, -8L), (seat.Keyboard, seat.Mouse));
                host.Input("guest3", "disconnect");
                // After the guest disconnects, the seat must clear its Guest back to 0 and stop
                // being joined.
                host.RunUntil(() => seat.Guest == 0 && !seat.Joined, 2, "guest 3 gone");
            }
            finally { Environment.SetEnvironmentVariable("SteamAppId", null); }
            Arena.ToMainMenu(host); // the next arena opens without Steam
        }

        [Fact]
        public void RemoteEventsBecomeDeviceEvents()
        {
            // Runs without the game: a bare input and bridge, with events read through the filter
            // hook.
            var input = new ArenaLocalInput();
            var bridge = new ArenaRemoteLocalBridge();
            // Binds remote session 2 to this input. Events that carry any other session number are
            // expected to be dropped.
            bridge.Bind(2, input);
            var seen = new System.Collections.Generic.List<ArenaDeviceEvent>();
            // Records every device event the bridge produces, and returns false for each one.
            input.EventFilter = e => { seen.Add(e); return false; };
            // Absolute pointer reports carry normalized coordinates, which are scaled by the 1920
            // by 1080 size passed with every call.
            bridge.Receive(new ArenaRemoteEvent { Session = 2, Type = 1, Absolute = 1, X = .5f, Y = .5f }, input, 1920, 1080);
            // Relative to the first report: (0.6 - 0.5) * 1920 = 192 px in x and (0.25 - 0.5) *
            // 1080 = -270 px in y.
            bridge.Receive(new ArenaRemoteEvent { Session = 2, Type = 1, Absolute = 1, X = .6f, Y = .25f }, input, 1920, 1080);
            bridge.Receive(new ArenaRemoteEvent { Session = 2, Type = 3, ButtonOrKey = 2 }, input, 1920, 1080);
            // A wheel report with X 30 comes out as Wheel -1200, which is 30 * -40.
            bridge.Receive(new ArenaRemoteEvent { Session = 2, Type = 4, ButtonOrKey = 2, X = 30f }, input, 1920, 1080);
            bridge.Receive(new ArenaRemoteEvent { Session = 2, Type = 5, ButtonOrKey = 44 }, input, 1920, 1080);
            // This event and the next produce nothing: five events are counted for seven calls.
            // Session 5 is not bound.
            bridge.Receive(new ArenaRemoteEvent { Session = 2, Type = 6, ButtonOrKey = 100 }, input, 1920, 1080);
            bridge.Receive(new ArenaRemoteEvent { Session = 5, Type = 5, ButtonOrKey = 44 }, input, 1920, 1080);
            // The first absolute report only sets the position; the next moves by the normalized change in pixels.
            Assert.Equal(5, seen.Count);
            // Session 2's mouse is -(2*2+2) = -6, and its first report moves it by zero.
            Assert.Equal((-6L, 0f, 0f), (seen[0].Device, seen[0].X, seen[0].Y));
            Assert.Equal(192f, seen[1].X, 3);
            Assert.Equal(-270f, seen[1].Y, 3);
            Assert.Equal(8, seen[2].Buttons);
            Assert.Equal(-1200, seen[3].Wheel);
            // Session 2's keyboard is -(2*2+1) = -5. Key 44 arrives as key 32 and is down, tagged
            // with guest 2.
            Assert.Equal((-5L, 1, 32, true, 2u), (seen[4].Device, seen[4].Kind, seen[4].Key, seen[4].Down, seen[4].Guest));
        }

        [Fact]
        public void FleeUnitRetreatsAtItsOwnSpeedThroughStayCombatFix()
        {
            Arena.ToMainMenu(host); // away from the arena, whose own rules steer and save units
            // A copy, so the shared Club blueprint keeps its own movement and settings for the
            // other tests.
            UnitBlueprint flee = UnityEngine.Object.Instantiate(Club);
            flee.MovementComponents = new System.Collections.Generic.List<IMovementComponent> { new FleeDistance { Value = 10f } };
            // Flee distance 10 and retreat speed 2 are attached to the copied blueprint.
            FleeDistanceData.Set(flee, new FleeDistanceSettings { distance = 10f, speed = 2f });
            // Spawned far from the origin, 5 m apart on opposing teams, which puts the enemy
            // inside the 10 m flee distance.
            Unit runner = Spawn(flee, new Vector3(500f, 0f, 0f), Team.Red), enemy = Spawn(Club, new Vector3(500f, 0f, 5f), Team.Blue);
            // Retreat speed 2 applies only while StayCombatFix's flee test says the unit flees (enemy 5 m off, flee distance 10).
            try { host.RunUntil(() => { float speed = 1f; FleeDistanceRuntime.Speed(runner.api, ref speed); return speed == 2f; }, 30, "retreat at speed 2"); }
            finally { UnityEngine.Object.Destroy(runner.gameObject); UnityEngine.Object.Destroy(enemy.gameObject); }
        }

        [Fact]
        public void FleeTuningReadsEachSettingFromItsFieldNumber()
        {
            Arena.ToMainMenu(host); // away from the arena, whose own rules steer and save units
            UnitBlueprint flee = UnityEngine.Object.Instantiate(Club);
            flee.MovementComponents = new System.Collections.Generic.List<IMovementComponent> { new FleeDistance { Value = 10f } };
            // Each setting off its default, so every constant shows which field it reads.
            FleeDistanceData.Set(flee, new FleeDistanceSettings { distance = 10f, exitBuffer = 3f, minPath = 20f, maxPath = 30f, threatRadius = 6f, stallDelay = 5f, recoveryCooldown = 9f, attackDelay = 7f });
            Unit unit = Spawn(flee, new Vector3(600f, 0f, 0f), Team.Red);
            try
            {
                // Lets the spawned unit run two frames before the test writes its entity's
                // components.
                host.Run.RunFrames(2);
                GameObjectEntity owner = unit.GetComponent<GameObjectEntity>();
                // Entity.Null carries no flee settings, so each call made with it shows the
                // default behaviour beside the tuned one.
                Entity entity = owner.Entity, plain = Entity.Null;
                EntityManager manager = owner.EntityManager;
                // At 9 m the unit is inside the 10 m flee distance.
                manager.SetComponentData(entity, new Landfall.TABS.AI.Components.TargetData { DistanceToTarget = 9f });
                Assert.True((bool)Call("StayCombatFix.FleeShouldFleeCache:Evaluate", manager, entity, 0f));
                manager.SetComponentData(entity, new Landfall.TABS.AI.Components.TargetData { DistanceToTarget = 12.5f });
                // At 12.5 m it still flees, because 12.5 is within 10 + 3, the distance plus the
                // exit buffer.
                Assert.True((bool)Call("StayCombatFix.FleeShouldFleeCache:Evaluate", manager, entity, 0f)); // field 1: exit buffer 3
                // Records a flee exit at time 0, which starts the post-flee attack delay.
                Call("StayCombatFix.FleePostFleeAttackCooldown:RecordExit", entity, 0f);
                // At 6 s the 7 s attack delay still blocks. Under the defaults, the same time does
                // not.
                Assert.True((bool)Call("StayCombatFix.FleePostFleeAttackCooldown:Blocks", entity, 6f)); // field 8: attack delay 7
                Assert.False((bool)Call("StayCombatFix.FleePostFleeAttackCooldown:Blocks", plain, 6f));
                // An enemy at 5 m is inside the 6 m threat radius.
                Assert.True((bool)Call("StayCombatFix.FleeDistanceAiState:ShouldUseCornerEscape", entity, 5f, true)); // field 5: radius 6
                Assert.False((bool)Call("StayCombatFix.FleeDistanceAiState:ShouldUseCornerEscape", plain, 5f, true));
                // 4 s is short of the 5 s stall delay, while the defaults already call it a stall.
                Assert.False((bool)Call("StayCombatFix.FleeDistanceAiState:IsPathProgressStalled", entity, 4f)); // field 6: stall 5
                Assert.True((bool)Call("StayCombatFix.FleeDistanceAiState:IsPathProgressStalled", plain, 4f));
                Assert.False((bool)Call("StayCombatFix.FleeDistanceAiState:ShouldRecoverFromStall", entity, 1f, 5f, 0f));
                // With the same first two arguments, a last argument of 0 gives false and 6 gives
                // true.
                Assert.True((bool)Call("StayCombatFix.FleeDistanceAiState:ShouldRecoverFromStall", entity, 1f, 5f, 6f)); // fields 5, 6
                // An infinite first argument with 12 as the last one is still refused under the 9
                // s recovery cooldown.
                Assert.False((bool)Call("StayCombatFix.FleeDistanceAiState:ShouldRecoverFromStall", entity, float.PositiveInfinity, 5f, 12f)); // field 7: cooldown 9
                // The last element receives the out parameter. The threat at 5 m straight ahead is
                // inside the 6 m radius.
                var args = new object[] { entity, Vector3.zero, new Vector3(0f, 0f, 5f), Vector3.right, null };
                Call("StayCombatFix.FleeDistancePathHelper:TryResolveAwayDirection", args); // field 5: within 6, straight away
                // The resolved direction is straight away from the threat, which is Vector3.back.
                Assert.Equal(Vector3.back, (Vector3)args[4]);
                args = new object[] { entity, new Vector3(0f, 1000f, 0f), Vector3.forward, 0, null };
                // Candidate 0 is placed 25 m along forward, the midpoint of the 20 and 30 path
                // limits, and is read back from the out slot.
                Assert.True((bool)Call("StayCombatFix.FleeDistancePathHelper:AdvanceSearchCandidate", args)); // field 9: the 20..30 midpoint
                Assert.Equal(25f, ((Vector3)args[4]).z, 3);
            }
            finally { UnityEngine.Object.Destroy(unit.gameObject); }
        }

        [Fact]
        public void BalanceIsSavedAndReadThroughStayCombatFixsExtendedSave()
        {
            Arena.ToMainMenu(host); // away from the arena, whose own rules steer and save units
            UnitBlueprint unit = UnityEngine.Object.Instantiate(Club);
            // A value other than the default, so it can be found in the saved JSON.
            unit.balanceMultiplier = 0.25f;
            // The id is arbitrary. Only the balance value round-trips through the save.
            SerializedUnitBlueprint saved = unit.SerializedUnit(new DatabaseID(-1, 77));
            string json = JsonUtility.ToJson(saved, true);
            // The save object's runtime type comes from StayCombatFix, which shows that its
            // extended save is in place.
            Assert.Equal("StayCombatFix.UnitMarker.ExtraSerializedUnit", saved.GetType().FullName);
            // Reads the same JSON into the mirror class below, which sees the extended save's
            // parallel name and value lists.
            var extended = (ExtraSerialized)JsonUtility.FromJson(json, typeof(ExtraSerialized));
            // Names and values are matched by index. A missing name gives IndexOf -1, and the
            // indexer then throws.
            Assert.Equal("0.25", extended.extraFieldValues[extended.extraFieldNames.IndexOf("BetterTracing.BalanceMultiplier")]);
            var database = ContentDatabase.Instance();
            // The full JSON goes back through the game's own deserializer, so the extended reader
            // must restore the multiplier.
            UnitBlueprint loaded = UnitBlueprint.DeserializedUnit(JsonUtility.FromJson<SerializedUnitBlueprint>(json), database.AssetLoader, database.LandfallContentDatabase);
            Assert.Equal(0.25f, loaded.balanceMultiplier);
        }

        [Fact]
        public void TechnicalItemsSwapFollowsTheAbilitysSetting()
        {
            Arena.ToMainMenu(host); // away from the arena, whose own rules steer and save units
            // The units stand 8 m apart, inside the 12 m setting and away from the other tests'
            // spawns.
            Unit red = Spawn(Club, new Vector3(700f, 0f, 0f), Team.Red), blue = Spawn(Club, new Vector3(700f, 0f, 8f), Team.Blue);
            try
            {
                var ability = new GameObject("TI ability");
                ability.transform.SetParent(red.transform, false);
                var swap = ability.AddComponent(AccessTools.TypeByName("TIComponents.SwapDistanceBaseBehaviour"));
                var source = ability.AddComponent<AbilityValueSource>();
                // The key is the swap component's path followed by its field name. The single
                // number 12 overrides swapDistance.
                source.keys = new[] { UnitWeaponCatalog.ComponentPath(ability.transform, swap) + "/swapDistance" };
                source.numbers = new[] { 12f };
                // The red unit targets the blue one. The target is set again after the first
                // frame, so it is in place when the swap check runs.
                red.data.targetData = blue.data;
                host.Run.RunFrames(1);
                red.data.targetData = blue.data;
                // The swap happens only if the 12 m setting reached the component, since the units
                // are 8 m apart.
                host.RunUntil(() => Field<bool>(swap, "swapped"), 2, "swapped at 8 m under a 12 m setting");
            }
            finally { UnityEngine.Object.Destroy(red.gameObject); UnityEngine.Object.Destroy(blue.gameObject); }
        }

        [Fact]
        public void Part002HooksIntoStayCombatFixsBarrelRollerLogicAndTheDamageNumbers()
        {
            foreach (string method in new[] { "StayCombatFix.BarrelRollerDeathLogic:TryScheduleFromScope", "StayCombatFix.BarrelRollerDeathLogic:TryBlockDuplicateBarrelExplosion", "DamageIndicator.DIBehaviour:Init" })
            {
                // Reads Harmony's patch list for each method. GetPatchInfo returns null for a
                // method that nobody patched, and Prefixes then throws.
                Patches patches = Harmony.GetPatchInfo(AccessTools.Method(method));
                // At least one prefix or postfix must be owned by this plug-in's Harmony id.
                Assert.Contains(patches.Prefixes.Concat(patches.Postfixes), patch => patch.owner == MelneRen.Id);
            }
        }

        [Fact]
        public void DamageNumbersGetACopyForTheSecondView()
        {
            // An arena must be up, because the second-view copy is made only there.
            Lobby();
            Unit unit = Spawn(Club, new Vector3(800f, 0f, 0f), Team.Red);
            try
            {
                // Ten damage must produce a damage number and its copy.
                unit.data.healthHandler.TakeDamage(10f, Vector3.forward);
                GameObject copy = GameObject.Find("Arena blue damage number");
                Assert.NotNull(copy);
                // The copy sits on layer 31 and shows the same text as the original.
                Assert.Equal(31, copy.layer);
                Assert.Equal("10", copy.GetComponent<TMPro.TextMeshPro>().text);
            }
            finally { UnityEngine.Object.Destroy(unit.gameObject); }
        }
    }

    /// <summary>The extended save's fields as JSON, to read what the plug-in added.</summary>
    [Serializable]
    public sealed class ExtraSerialized
    {
        /// <summary>
        /// JsonUtility fills public fields whose names match the JSON keys, so these names must
        /// match the extended save's lists. Both lists start empty.
        /// </summary>
        public System.Collections.Generic.List<string> extraFieldNames = new(), extraFieldValues = new();
    }
}
