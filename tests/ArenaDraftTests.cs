/*
 * Tests of the lobby's draft modes: a snake draft between two players, a snake draft with the bot,
 * a random draft against the bot, and the bot building its own deck in normals. Each test loads
 * the lobby with PlayFromLobby up to a chosen script time. ToMatch then waits for the draft to
 * finish, plays the rest of the script to start the match, and checks that both decks are full and
 * share no card.
 */
using System.Linq;
using Xunit;

namespace Program.Tests
{
    [Collection("host")]
    public sealed class ArenaDraftTests
    {
        private readonly HostFixture host;
        public ArenaDraftTests(HostFixture host) { this.host = host; }

        private void ToMatch(ArenaSession session, string script, float mapAt)
        {
            // The wait also accepts a phase past Lobby, because the match may already have left
            // the lobby by the time the draft is checked; the limit is 2400 frames.
            host.RunUntil(() => ArenaMatchTests.Field<ArenaDraft>(session, "draft").Finished && session.Ready && !MelneRen.Loading &&
                (ArenaMatchTests.Field<ArenaMapMenu>(session, "maps").Open || ArenaMatchTests.Field<ArenaMatchRules>(session, "match").Phase != ArenaMatchPhase.Lobby), 2400, "the map menu after the draft");
            Arena.Play(host, script, mapAt);
            host.RunUntil(() => ArenaMatchTests.Field<ArenaMatchRules>(session, "match").Phase != ArenaMatchPhase.Lobby, 120, "the match start");
            var decks = ArenaMatchTests.Field<ArenaDeckSelection[]>(session, "decks");
            // Each deck must hold DeckSize different cards.
            Assert.All(decks, d => Assert.Equal(ArenaDraft.DeckSize, d.Cards.Distinct().Count()));
            // No card may sit in both decks, since each drafted card goes to one player only.
            Assert.Empty(decks[0].Cards.Intersect(decks[1].Cards));
        }

        [Fact]
        public void TwoPlayersSnakeDraftFillBothDecksAndTheMatchStarts()
        {
            Arena.PlayFromLobby(host, "launch-draft.txt", 20f);
            ArenaSession session = ArenaSession.Current;
            Assert.Equal(ArenaDraftMode.Draft, ArenaMatchTests.Field<ArenaDraft>(session, "draft").Mode);
            ToMatch(session, "launch-draft.txt", 20f);
        }
    
        [Fact]
        public void TheBotTakesItsOwnTurnsInASnakeDraft()
        {
            Arena.PlayFromLobby(host, "launch-draft-bot.txt", 22f);
            ArenaSession session = ArenaSession.Current;
            Assert.Equal(ArenaDraftMode.Draft, ArenaMatchTests.Field<ArenaDraft>(session, "draft").Mode);
            Assert.NotNull(ArenaMatchTests.Field<ArenaBot>(session, "bot"));
            ToMatch(session, "launch-draft-bot.txt", 22f);
        }

        [Fact]
        public void RngDraftAgainstTheHardBotFillsBothDecks()
        {
            // Chosen is set to Normal before the load, so the Hard difficulty checked below cannot
            // be a value left over from an earlier test.
            ArenaBot.Chosen = ArenaBot.Level.Normal;
            Arena.PlayFromLobby(host, "launch-rng-bot.txt", 27f);
            ArenaSession session = ArenaSession.Current;
            Assert.Equal(ArenaDraftMode.RngDraft, ArenaMatchTests.Field<ArenaDraft>(session, "draft").Mode);
            Assert.Equal(ArenaBot.Level.Hard, ArenaMatchTests.Field<ArenaBot>(session, "bot").Difficulty);
            ToMatch(session, "launch-rng-bot.txt", 27f);
        }
    
        [Fact]
        public void TheBotBuildsItsOwnDeckInNormals()
        {
            Arena.SaveDecks(null); // red builds its deck from the first eight cards
            Arena.PlayFromLobby(host, "launch-bot-normals.txt", 30f);
            ArenaSession session = ArenaSession.Current;
            Assert.NotNull(ArenaMatchTests.Field<ArenaBot>(session, "bot"));
            host.RunUntil(() => ArenaMatchTests.Field<ArenaMapMenu>(session, "maps").Open && session.Ready && !MelneRen.Loading, 1500, "the map menu after both decks are ready");
            Arena.Play(host, "launch-bot-normals.txt", 30f);
            host.RunUntil(() => ArenaMatchTests.Field<ArenaMatchRules>(session, "match").Phase != ArenaMatchPhase.Lobby, 120, "the match start");
            var decks = ArenaMatchTests.Field<ArenaDeckSelection[]>(session, "decks");
            // Red's deck holds the first eight cards, while the bot's deck only needs DeckSize
            // different cards, whichever ones they are.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 7 }, decks[0].Cards.OrderBy(c => c));
            Assert.Equal(ArenaDraft.DeckSize, decks[1].Cards.Distinct().Count());
        }
    }
}
