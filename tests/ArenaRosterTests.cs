using System.IO;
using System.Linq;
using Xunit;

namespace Program.Tests
{
    [Collection("host")]
    public sealed class ArenaRosterTests
    {
        private readonly HostFixture host;
        public ArenaRosterTests(HostFixture host) { this.host = host; }

        private static void NoEdits() { if (File.Exists(ArenaRosterEdits.FilePath)) File.Delete(ArenaRosterEdits.FilePath); }
        private static int RosterSize() => ArenaDeckTests.Field<MelneRenRoster>(ArenaSession.Current, "roster").Entries.Length;

        [Fact]
        public void DeckEditorKeepsSixteenCardsInPlaySavesTheRosterAndTheLobbyReloadsWithIt()
        {
            NoEdits();
            try
            {
                Arena.PlayFromLobby(host, "launch-roster.txt", 6f);
                ArenaSession first = ArenaSession.Current;
                int before = RosterSize();
                Assert.False(File.Exists(ArenaRosterEdits.FilePath));
                Arena.Play(host, "launch-roster.txt", 6f);
                host.RunUntil(() => ArenaSession.Current != first && Arena.LobbyUp, 3000, "the lobby reloaded with the edited roster");
                Assert.Single(ArenaRosterEdits.Load().Removed);
                Assert.Equal(before - 1, RosterSize());
            }
            finally
            {
                NoEdits();
                Arena.ToMainMenu(host);
            }
        }

        [Fact]
        public void EditorAddsACustomUnitFoundBySearchWithItsGoldAndTheReloadedRosterDealsIt()
        {
            NoEdits();
            try
            {
                Arena.PlayFromLobby(host, "launch-roster-add.txt", 8.2f);
                ArenaSession first = ArenaSession.Current;
                int before = RosterSize();
                Arena.Play(host, "launch-roster-add.txt", 8.2f);
                host.RunUntil(() => ArenaSession.Current != first && Arena.LobbyUp, 3000, "the lobby reloaded with the added unit");
                var edits = ArenaRosterEdits.Load();
                Assert.True(edits.TryGet(Assert.Single(edits.Added), ArenaTuneStat.Gold, out float gold) && gold > 0f);
                Assert.Equal(before + 1, RosterSize());
                Assert.Contains(ArenaDeckTests.Field<MelneRenRoster>(ArenaSession.Current, "roster").Entries, e => e.Card.Unit.Name == "Cannon");
            }
            finally
            {
                NoEdits();
                Arena.ToMainMenu(host);
            }
        }

        [Fact]
        public void RosterFileRoundTripsTooFewCardsPlayTheBaseListAndABrokenFileMeansNoEdits()
        {
            Arena.ToLobby(host);
            var cards = MelneRenRoster.BaseUnits();
            string[] ids = cards.Select(c => ArenaRosterEdits.Id(c.Item2)).ToArray();
            var edits = new ArenaRosterEdits();
            edits.Removed.Add(ids[0]);
            edits.Tune(ids[1], ArenaTuneStat.Gold, 5f);
            try
            {
                edits.Save();
                var loaded = ArenaRosterEdits.Load();
                Assert.True(loaded.Matches(edits));
                Assert.Equal(cards.Length - 1, loaded.Apply(cards, ArenaRosterCatalog.Find).Length);
                loaded.Removed.UnionWith(ids.Skip(7));
                Assert.Same(cards, loaded.Apply(cards, ArenaRosterCatalog.Find));

                var log = host.LogFromNow();
                File.WriteAllText(ArenaRosterEdits.FilePath, "{ not json");
                Assert.Empty(ArenaRosterEdits.Load().Removed);
                Assert.Contains(log(), l => l.Contains("card changes could not be read"));
                File.WriteAllText(ArenaRosterEdits.FilePath, "{\"Version\":2,\"Removed\":[\"" + ids[0] + "\"]}");
                Assert.Empty(ArenaRosterEdits.Load().Removed);
            }
            finally { NoEdits(); }
        }
    }
}
