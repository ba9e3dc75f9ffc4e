using System.Linq;
using Xunit;

namespace Program.Tests
{
    [Collection("host")]
    public sealed class ArenaMatchBotTests
    {
        private readonly HostFixture host;
        public ArenaMatchBotTests(HostFixture host) { this.host = host; }

        /// <summary>NO FRIEND? PLAY VS BOT seats the bot blue (tests/scripts/match-bot.txt); in the match it waits for its gold, pushes once its gold
        /// is full and pays for the card.</summary>
        [Fact]
        public void TheLobbyBotPlaysBlueAndPushesAtFullGold()
        {
            ArenaMatchRules match = ArenaMatchTests.StartMatch(host, "match-bot.txt");
            ArenaSession session = ArenaSession.Current;
            ArenaBot bot = session.Bot;
            Assert.True(ArenaMatchTests.Field<ArenaLocalInput>(session, "input").Seats[1].Bot);
            host.Run.RunFrames(30);
            Assert.Equal(0, bot.Plays);
            match.Gold[1] = 10;
            host.RunUntil(() => bot.Plays > 0, 300, "the bot's play at full gold");
            Assert.Contains(bot.Decisions, d => d.Contains("attack at"));
            Assert.True(match.Gold[1] < 9, "the bot paid for its card");
        }
    }
}
