/*
 * Tests of deck building in the arena lobby, run through timed input scripts and read back from
 * private fields with ArenaMatchTests.Field. Most tests first remove the saved deck file, so a
 * session starts empty and every card in a deck comes from the script. The last test calls
 * ArenaDeckStore directly on a temporary file to check saving, loading, a broken file and a
 * missing file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Program.Tests
{
    [Collection("host")]
    public sealed class ArenaDeckTests
    {
        private readonly HostFixture host;
        public ArenaDeckTests(HostFixture host) { this.host = host; }

        [Fact]
        public void TwoPlayersBuildDecksInNormalsTheMatchStartsAndTheDecksComeBack()
        {
            // Without a saved file both decks start empty, so the File.Exists check below can only
            // pass if the match wrote the file itself.
            Arena.SaveDecks(null);
            Arena.PlayFromLobby(host, "launch-deck-normals.txt", 30f);
            ArenaSession session = ArenaSession.Current;
            host.RunUntil(() => ArenaMatchTests.Field<ArenaMapMenu>(session, "maps").Open && session.Ready && !MelneRen.Loading, 1500, "the map menu after both decks are ready");
            // Plays the script's lines from 30 s on, once the map menu is open; these lines start
            // the match.
            Arena.Play(host, "launch-deck-normals.txt", 30f);
            host.RunUntil(() => ArenaMatchTests.Field<ArenaMatchRules>(session, "match").Phase != ArenaMatchPhase.Lobby, 120, "the match start");
            // Each player's deck must hold exactly the cards 0 to 7; OrderBy makes the check
            // ignore pick order.
            Assert.All(ArenaMatchTests.Field<ArenaDeckSelection[]>(session, "decks"), d => Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 7 }, d.Cards.OrderBy(c => c)));
            Assert.True(File.Exists(Arena.SavedDecks));

            Arena.ToLobby(host);
            // Back in the lobby, the decks are read again from ArenaSession.Current and must still
            // hold the same eight cards.
            Assert.All(ArenaMatchTests.Field<ArenaDeckSelection[]>(ArenaSession.Current, "decks"), d => Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 7 }, d.Cards.OrderBy(c => c)));
        }

        [Fact]
        public void CollectionFiltersScrollsFillsAndClearsTheDeckAndMiddleClickFlipsACard()
        {
            Arena.SaveDecks(null);
            Arena.PlayFromLobby(host, "launch-inspect.txt", 5.6f);
            host.Run.RunFrames(5);
            ArenaCardHud hud = ArenaMatchTests.Field<ArenaCardHud[]>(ArenaSession.Current, "cards")[0];
            var deck = ArenaMatchTests.Field<ArenaDeckSelection[]>(ArenaSession.Current, "decks")[0];
            string average = ArenaMatchTests.Field<TMPro.TextMeshProUGUI>(hud, "average").text;
            // At 5.6 s into the script, the collection filter is 1 and the deck holds a single
            // card.
            Assert.Equal((1, 1), (ArenaMatchTests.Field<int>(hud, "filter"), deck.Cards.Count));
            Assert.True(ArenaMatchTests.Field<ArenaDeckScroll>(hud, "scroll").Position > 0f);
            // The average of a one-card deck is that card's cost with one decimal and two spaces
            // after the label: a cost of 3 reads "AVG GOLD  3.0".
            Assert.Equal("AVG GOLD  " + ArenaMatchTests.Field<MelneRenRoster>(ArenaSession.Current, "roster").Entries[deck.Cards[0]].Cost.ToString("0.0"), average);
            // The lines after 5.6 s clear the deck and open the inspect view.
            Arena.Play(host, "launch-inspect.txt", 5.6f);
            host.Run.RunFrames(5);
            Assert.Empty(deck.Cards);
            Assert.True(ArenaMatchTests.Field<bool>(hud, "inspectOpen"));
            var rows = ArenaMatchTests.Field<List<UnityEngine.GameObject>>(hud, "rowObjects");
            var sheet = ArenaCardInfo.For(ArenaMatchTests.Field<MelneRenRoster>(ArenaSession.Current, "roster").Entries[0].Card.Unit);
            // The failure message lists the sheet's kind and rows, which shows why only one row
            // object was built.
            Assert.True(rows.Count > 1, rows.Count + " " + sheet.Kind + ": " + string.Join(",", sheet.Rows.Select(r => r.Label + "=" + r.Value)));
        }

        [Fact]
        public void StatIconsComeFromTheAssemblyResources() =>
            Assert.All(new[] { "coin", "crown", "mouse", "sword", "target" }, n => Assert.NotNull(ArenaStatIcons.Get(n)));

        [Fact]
        public void DeckStoreRoundTripsDecksAndAMissingOrBrokenFileGivesEmptyDecks()
        {
            Arena.ToLobby(host);
            MelneRenRoster roster = ArenaMatchTests.Field<MelneRenRoster>(ArenaSession.Current, "roster");
            // A GUID in the name gives each run its own file.
            string file = Path.Combine(Path.GetTempPath(), "arena-decks-" + System.Guid.NewGuid().ToString("N") + ".json");
            try
            {
                var store = new ArenaDeckStore(file);
                var decks = new[] { new ArenaDeckSelection(), new ArenaDeckSelection() };
                // Deck 0 holds eight cards in mixed order and deck 1 only two; after loading, deck
                // 0 must come back in the same order, while deck 1 must come back empty.
                decks[0].Cards.AddRange(new[] { 9, 3, 5, 1, 0, 2, 7, 4 });
                decks[1].Cards.AddRange(new[] { 1, 2 });
                store.Save(decks, roster);
                var loaded = new[] { new ArenaDeckSelection(), new ArenaDeckSelection() };
                store.Load(loaded, roster);
                Assert.Equal(decks[0].Cards, loaded[0].Cards);
                Assert.Empty(loaded[1].Cards);

                // An unreadable file must leave both decks empty and log "saved decks could not be
                // read".
                File.WriteAllText(file, "{ not json");
                var log = host.LogFromNow();
                var broken = new[] { new ArenaDeckSelection(), new ArenaDeckSelection() };
                store.Load(broken, roster);
                Assert.All(broken, d => Assert.Empty(d.Cards));
                Assert.Contains(log(), l => l.Contains("saved decks could not be read"));
                File.Delete(file);
                var quiet = host.LogFromNow();
                // Once the file is deleted, loading stays silent: no log lines at all.
                store.Load(broken, roster);
                Assert.Empty(quiet());
            }
            finally { File.Delete(file); }
        }
    }
}
