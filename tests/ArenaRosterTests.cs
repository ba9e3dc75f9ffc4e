/*
 * Tests for the arena's card roster edits and the card costs and stats read from saved unit files,
 * all on the shared host fixture. The first two drive the deck editor through lobby scripts, wait
 * for a new ArenaSession with the lobby up, then check the edits file and the roster size. The
 * third round-trips ArenaRosterEdits directly through save, load and apply. The last three check
 * how a card's cost and stats follow unit files the game writes. Each test that touches the edits
 * file deletes it before and after through NoEdits, so no test sees another's edits.
 */
using System.IO;
using System.Linq;
using System.Text;
using DM;
using Landfall.TABS;
using Xunit;

namespace Program.Tests
{
    [Collection("host")]
    public sealed class ArenaRosterTests
    {
        private readonly HostFixture host;
        public ArenaRosterTests(HostFixture host) { this.host = host; }

        /// <summary>
        /// With the file gone, Load yields empty edits, as the third test asserts right after
        /// calling this.
        /// </summary>
        private static void NoEdits() { if (File.Exists(ArenaRosterEdits.FilePath)) File.Delete(ArenaRosterEdits.FilePath); }
        /// <summary>
        /// A reload puts a new session in ArenaSession.Current, so this reads the reloaded roster,
        /// not the one a test started with.
        /// </summary>
        private static int RosterSize() => ArenaMatchTests.Field<MelneRenRoster>(ArenaSession.Current, "roster").Entries.Length;

        [Fact]
        public void DeckEditorKeepsSixteenCardsInPlaySavesTheRosterAndTheLobbyReloadsWithIt()
        {
            NoEdits();
            try
            {
                // The edits file must still be absent after this first part of the script, so the
                // size taken next is the unedited roster's.
                Arena.PlayFromLobby(host, "launch-roster.txt", 6f);
                ArenaSession first = ArenaSession.Current;
                int before = RosterSize();
                Assert.False(File.Exists(ArenaRosterEdits.FilePath));
                Arena.Play(host, "launch-roster.txt", 6f);
                // Waiting for a different Current session as well as LobbyUp keeps the old lobby,
                // still up before the reload, from passing the wait.
                host.RunUntil(() => ArenaSession.Current != first && Arena.LobbyUp, 3000, "the lobby reloaded with the edited roster");
                Assert.Single(ArenaRosterEdits.Load().Removed);
                Assert.Equal(before - 1, RosterSize());
            }
            finally
            {
                // Runs even when an assertion fails, so a half-made edits file never leaks into
                // later tests.
                NoEdits();
                Arena.ToMainMenu(host);
            }
        }

        [Fact]
        public void EditorAddsACustomUnitFoundBySearchTunesItAndRemovesItAgain()
        {
            NoEdits();
            try
            {
                Arena.PlayFromLobby(host, "launch-roster-add.txt", 8.2f);
                ArenaSession first = ArenaSession.Current;
                int before = RosterSize();
                // Tab, where the script presses Enter, puts the typed damage in and takes no card out of the deck.
                Arena.Play(host, "launch-roster-add.txt", 8.2f, 9.4f);
                host.Input("keyboard1", "down", "Tab");
                host.Run.RunFrames(3);
                host.Input("keyboard1", "up", "Tab");
                Arena.Play(host, "launch-roster-add.txt", 9.5f);
                host.RunUntil(() => ArenaSession.Current != first && Arena.LobbyUp, 3000, "the lobby reloaded with the added unit");
                var edits = ArenaRosterEdits.Load();
                // Assert.Single also returns the one added id, whose tuned gold must then be
                // positive.
                string id = Assert.Single(edits.Added);
                Assert.True(edits.TryGet(id, ArenaTuneStat.Gold, out float gold) && gold > 0f);
                edits.TryGet(id, ArenaTuneStat.Health, out float health);
                edits.TryGet(id, ArenaTuneStat.Damage, out float damage);
                // The values typed in the editor, kept by the Tab press, must be saved as health
                // 330 and damage 2.5.
                Assert.Equal((330f, 2.5f), (health, damage));
                Assert.Equal(before + 1, RosterSize());
                // The reloaded roster must hold exactly one Cannon, with the saved tuning applied
                // to its blueprint.
                var cannon = Assert.Single(ArenaMatchTests.Field<MelneRenRoster>(ArenaSession.Current, "roster").Entries, e => e.Card.Unit.Name == "Cannon");
                Assert.Equal((330f, 2.5f), (cannon.Card.Unit.health, cannon.Card.Unit.damageMultiplier));

                Arena.PlayFromLobby(host, "roster-remove.txt");
                // Removing the added unit must bring the roster back to its size before the add.
                host.RunUntil(() => Arena.LobbyUp && RosterSize() == before, 3000, "the lobby reloaded without the removed unit");
                Assert.Empty(ArenaRosterEdits.Load().Added);
            }
            finally
            {
                NoEdits();
                Arena.ToMainMenu(host);
            }
        }

        [Fact]
        public void RosterFileRoundTripsTooFewCardsPlayTheBaseListAndAMissingOrBrokenFileMeansNoEdits()
        {
            Arena.ToLobby(host);
            var cards = MelneRenRoster.BaseUnits();
            // Ids come from each base entry's second item, the form Removed and Tune take.
            string[] ids = cards.Select(c => ArenaRosterEdits.Id(c.Item2)).ToArray();
            var edits = new ArenaRosterEdits();
            edits.Removed.Add(ids[0]);
            edits.Tune(ids[1], ArenaTuneStat.Gold, 5f);
            try
            {
                NoEdits();
                Assert.Empty(ArenaRosterEdits.Load().Removed);
                edits.Save();
                var loaded = ArenaRosterEdits.Load();
                Assert.True(loaded.Matches(edits));
                Assert.Equal(cards.Length - 1, loaded.Apply(cards, ArenaRosterCatalog.Find).Length);
                // Removing ids from index 12 on as well as ids[0] leaves at most eleven cards, ids
                // 1 to 11; Apply then hands back the very base array.
                loaded.Removed.UnionWith(ids.Skip(12));
                Assert.Same(cards, loaded.Apply(cards, ArenaRosterCatalog.Find));
                loaded.Removed.UnionWith(ids.Skip(7));
                Assert.Same(cards, loaded.Apply(cards, ArenaRosterCatalog.Find));

                var log = host.LogFromNow();
                // Unreadable JSON must give empty edits and log the read failure instead of
                // throwing.
                File.WriteAllText(ArenaRosterEdits.FilePath, "{ not json");
                Assert.Empty(ArenaRosterEdits.Load().Removed);
                Assert.Contains(log(), l => l.Contains("card changes could not be read"));
                // A file saying Version 2 is dropped whole, even though its Removed list is well
                // formed.
                File.WriteAllText(ArenaRosterEdits.FilePath, "{\"Version\":2,\"Removed\":[\"" + ids[0] + "\"]}");
                Assert.Empty(ArenaRosterEdits.Load().Removed);
            }
            finally { NoEdits(); }
        }

        [Fact]
        public void ACardTakesTheCostTheGameSavesInItsUnitFileWhileTheArenaRuns()
        {
            Arena.ToLobby(host);
            var entry = ArenaMatchTests.Field<MelneRenRoster>(ArenaSession.Current, "roster").Entries.First(e => e.Card.Unit.Name == "R. Squire");
            // A card without a fixed cost takes its cost from its unit file; the file's text is
            // kept to restore it afterwards.
            Assert.False(entry.FixedCost);
            UnitBlueprint unit = entry.Card.Unit;
            string saved = File.ReadAllText(unit.FilePath);
            try
            {
                UnitBlueprint edited = UnityEngine.Object.Instantiate(unit);
                edited.customCost = 700;
                File.WriteAllBytes(unit.FilePath, DatabaseSerializer.Serialize(edited.SerializedUnit(unit.Entity.GUID)));
                // A saved custom cost of 700 shows as a card cost of 7.0, a hundredth of it.
                host.RunUntil(() => entry.Cost == 7.0, 120, "the card's saved cost");
                // An empty file is no valid save, so the last good cost of 7.0 and its rarity tier
                // stay.
                File.WriteAllText(unit.FilePath, "");
                host.Run.RunFrames(60);
                Assert.Equal(7.0, entry.Cost);
                Assert.Equal(ArenaGoldRules.RarityTier(7.0), (int)entry.Card.Rarity);
            }
            finally { File.WriteAllText(unit.FilePath, saved); }
            // Once the original file is back, the card returns to its starting cost of 1.5.
            host.RunUntil(() => entry.Cost == 1.5, 120, "the card's first cost back");
        }

        [Fact]
        public void SavedCardCostTakesOnlyAValidSaveOfTheSameUnit()
        {
            string file = Path.Combine(Path.GetTempPath(), "arena-unit-" + System.Guid.NewGuid().ToString("N") + ".unit");
            UnitBlueprint unit = UnitBlueprint.DeserializedUnit(new SerializedUnitBlueprint { m_id = new DatabaseID(-1, 77), m_name = "T", useCustomCost = true, customCost = 123 }, null, null);
            unit.SetCustomUnit(0, file);
            // Each call writes a save with the blueprint's own id, -1 and 77, followed by the
            // given tail, then reads the cost afresh.
            uint Cost(string tail) { File.WriteAllText(file, "{\"m_id\":{\"m_modID\":-1,\"m_ID\":77}," + tail); return new ArenaSavedCardCost(unit).NativeCost; }
            try
            {
                Assert.Equal(4464u, Cost("\"useCustomCost\":true,\"customCost\":70000}"));
                // With useCustomCost false the game's auto cost counts and the negative customCost
                // is ignored.
                Assert.Equal(unit.GetAutoCost(true), Cost("\"useCustomCost\":false,\"customCost\":-5}"));
                // A negative cost, a quoted cost, a numeric flag and a cut-off file each leave the
                // blueprint's own cost of 123.
                foreach (string bad in new[] { "\"useCustomCost\":true,\"customCost\":-5}", "\"useCustomCost\":true,\"customCost\":\"300\"}", "\"useCustomCost\":1,\"customCost\":300}", "\"useCustomCost\":true," })
                    Assert.Equal(123u, Cost(bad));
                // A valid save of another unit, id 78, is ignored.
                File.WriteAllText(file, "{\"m_id\":{\"m_modID\":-1,\"m_ID\":78},\"useCustomCost\":true,\"customCost\":300}");
                Assert.Equal(123u, new ArenaSavedCardCost(unit).NativeCost);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void CardStatsSavedInsideUnitsComeBackWhenTheGameLoadsThem()
        {
            Arena.ToLobby(host);
            var shipped = ArenaMatchTests.Field<MelneRenRoster>(ArenaSession.Current, "roster").Entries.First(e => e.Card.Id == ArenaGoldMineUnits.SavedId).Card.Unit;
            Assert.Equal(13f, ArenaCardStats.Get(shipped, ArenaCardStat.ProductionInterval, 0f));
            ContentDatabase database = ContentDatabase.Instance();
            UnitBlueprint Load(string json) => UnitBlueprint.DeserializedUnit(DatabaseSerializer.Deserialize<SerializedUnitBlueprint>(Encoding.UTF8.GetBytes(json)), database.AssetLoader, database.LandfallContentDatabase);
            // Serializing the blueprint embeds its card stats in a versioned melneRenCardStats
            // object.
            string json = Encoding.UTF8.GetString(DatabaseSerializer.Serialize(ArenaGoldMineUnits.Blueprint.SerializedUnit(new DatabaseID(-1, 90))));
            Assert.Contains("\"melneRenCardStats\":{\"version\":1,\"numbers\":{", json);
            UnitBlueprint mine = Load(json);
            Assert.Equal((1f, 13f), (ArenaCardStats.Get(mine, ArenaCardStat.GoldYield, 0f), ArenaCardStats.Get(mine, ArenaCardStat.ProductionInterval, 0f)));

            // The replace turns GoldYield's value into a string and moves the number under an
            // unknown key; GoldYield then reads its default 0 while ProductionInterval keeps 13.
            UnitBlueprint skipped = Load(json.Replace("\"GoldYield\":", "\"GoldYield\":\"1\",\"Nonsense\":"));
            Assert.Equal((0f, 13f), (ArenaCardStats.Get(skipped, ArenaCardStat.GoldYield, 0f), ArenaCardStats.Get(skipped, ArenaCardStat.ProductionInterval, 0f)));
            // A block of another version is not read at all, so no stat is present.
            Assert.False(ArenaCardStats.Has(Load(json.Replace("\"version\":1", "\"version\":2")), ArenaCardStat.ProductionInterval));
        }
    }
}
