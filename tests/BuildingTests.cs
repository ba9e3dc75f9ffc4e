using System.IO;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using Tabs.PersistentHealth.Mod;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    [Collection("host")]
    public sealed class BuildingTests
    {
        private static readonly string[] Cards = { "Squire Forge", "Bolt Bastion", "Slingshot Tower", "Gold Mine", "Mysterious Barrels", "Soul Eater", "Mummy Coffin" };
        private readonly HostFixture host;
        public BuildingTests(HostFixture host) { this.host = host; }

        private static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        [Fact]
        public void BuildingCardsRegisterJoinTheRosterAndSeedTheirContentOnce()
        {
            Arena.ToLobby(host);
            Assert.True(ArenaBuildingUnits.Forge && ArenaBuildingUnits.Bastion && ArenaBuildingUnits.Slingshot);
            Assert.True(ArenaGoldMineUnits.Blueprint && ArenaMysteriousBarrelsUnits.Blueprint && ArenaNecromancyUnits.Blueprint && ArenaMummyCoffinUnits.Blueprint);
            Assert.Equal(new[] { 1, 2, 3 }, new[] { ArenaBuildingUnits.Forge, ArenaBuildingUnits.Bastion, ArenaBuildingUnits.Slingshot }.Select(ArenaBuildingUnits.Kind));
            string[] roster = ArenaSession.Current.BotRoster.Entries.Select(e => e.Card.Unit.Name).ToArray();
            Assert.All(Cards, card => Assert.Contains(card, roster));

            // Seeded once into the game's custom content folders: the three towers, their icons and the "Arena Buildings" faction.
            string units = CustomContentFilePaths.UnitDirectoryPath, factions = ArenaBuildingNames.FactionRoot();
            foreach (string id in new[] { "-2_1739210501", "-2_1739210502", "-2_1739210504" })
                Assert.True(File.Exists(Path.Combine(units, id, id + ".unit")) && File.Exists(Path.Combine(units, id, "icon.png")), id);
            string faction = File.ReadAllText(Path.Combine(factions, "-2_1739210503", "-2_1739210503.TABSFaction"));
            Assert.Contains("1739210504", faction);
            Assert.True(File.Exists(ArenaBuildingNames.MarkerPath()) && File.Exists(ArenaBuildingNames.SlingshotMarkerPath()));
            string forge = File.ReadAllText(Path.Combine(units, "-2_1739210501", "-2_1739210501.unit"));
            Assert.Contains("\"arenaLocalBuildingDecay\"", forge);
            Assert.Contains("\"arenaLocalRoyale\"", forge);

            // The seeded, editable Slingshot Tower stands in for its template in content lookups.
            Assert.Equal(ArenaSavedUnitSelection.SlingshotEditable, DM.ContentDatabase.Instance().GetUnitBlueprint(ArenaSavedUnitSelection.SlingshotTemplate).Entity.GUID);
        }

        [Fact(Skip = "Passes alone; in the full suite a second arena launch in the shared game does not reach the match (open)")]
        public void BuildingsArePlacedInAMatchAndDoTheirJobs()
        {
            string decks = Path.Combine(BepInEx.Paths.ConfigPath, "MelneRen", "decks.json");
            Directory.CreateDirectory(Path.GetDirectoryName(decks));
            File.WriteAllText(decks, "{\"Version\":1,\"Players\":[[\"-2_1739210513\",\"-2_1739210516\",\"-2_1739210502\",\"-2_1\",\"-2_2\",\"-2_3\",\"-2_4\",\"-2_5\"],"
                + "[\"-2_1\",\"-2_2\",\"-2_3\",\"-2_4\",\"-2_5\",\"-2_6\",\"-2_7\",\"-2_8\"]]}");
            var log = host.LogFromNow();
            Arena.Play(host, "buildings-match.txt", 0f);
            ArenaSession session = ArenaSession.Current;
            ArenaMatchRules match = Field<ArenaMatchRules>(session, "match");
            host.RunUntil(() => match.Playing, 600, "the match start");

            // Play the barrels, the coffin and the bastion as they come to hand, each at its own spot on the red side; troops cycle the hand.
            Vector3[] spots = { new Vector3(-12f, 12f, -7f), new Vector3(-12f, 12f, 7f), new Vector3(-18f, 12f, 0f) };
            var placed = new System.Collections.Generic.Dictionary<string, Unit>();
            host.RunUntil(() =>
            {
                UnitBlueprint Hand(int slot) { int card = session.BotHandCard(0, slot); return card < 0 ? null : session.BotRoster.Entries[card].Card.Unit; }
                int building = Enumerable.Range(0, 4).FirstOrDefault(s => Hand(s) && ArenaBuildingPreviewRange.IsBuilding(Hand(s)), -1);
                if (building >= 0 && session.BotPlay(0, building, spots[placed.Count], out _, out Unit unit)) placed[unit.unitBlueprint.Name] = unit;
                else if (building < 0 && match.Gold[0] >= 9) session.BotPlay(0, 0, new Vector3(-10f, 12f, 0f), out _, out _);
                return placed.Count == 3;
            }, 2400, "the barrels, the coffin and the bastion placed");
            Assert.All(placed.Values, unit => Assert.True(unit.GetComponent<ArenaPlaceableBuilding>() && ArenaPlaceableBuilding.Active.Contains(unit.GetComponent<ArenaPlaceableBuilding>())));

            // The barrels burst at two thirds of their health and release a Halfling; the coffin decays 2.7 % a second.
            Unit barrels = placed["Mysterious Barrels"], coffin = placed["Mummy Coffin"];
            float coffinHealth = coffin.data.health;
            barrels.data.healthHandler.TakeDamage(70f, Vector3.forward);
            host.RunUntil(() => barrels.GetComponent<ArenaMysteriousBarrels>().Released == 1, 120, "a barrel burst");
            host.RunUntil(() => Object.FindObjectsOfType<Unit>().Any(u => u.unitBlueprint && u.unitBlueprint.Entity.GUID == ArenaMysteriousBarrelsHalfling.Id), 120, "the Halfling released");
            Assert.True(coffin.data.health < coffinHealth);
            // The bastion's native crossbow is mounted on its turret.
            Assert.Contains(placed["Bolt Bastion"].GetComponentsInChildren<RangeWeapon>(true), w => w.name.StartsWith("Crossbow"));
            Assert.DoesNotContain(log(), l => l.Contains("could not release its saved Halfling"));
        }
    }
}
