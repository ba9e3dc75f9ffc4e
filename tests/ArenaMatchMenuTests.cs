using UnityEngine;
using Xunit;

namespace Program.Tests
{
    [Collection("host")]
    public sealed class ArenaMatchMenuTests
    {
        private readonly HostFixture host;
        public ArenaMatchMenuTests(HostFixture host) { this.host = host; }

        /// <summary>Escape on red's keyboard opens the game's own pause menu and holds the match clock; its Resume button closes it
        /// and the match runs on.</summary>
        [Fact]
        public void EscapeOpensTheNativePauseMenuAndResumeReturnsToTheMatch()
        {
            ArenaMatchRules match = ArenaMatchTests.StartMatch(host);
            ArenaSession session = ArenaSession.Current;
            host.Run.RunFrames(5);
            host.Input("keyboard1", "down", "Escape");
            host.Run.RunFrames(2);
            host.Input("keyboard1", "up", "Escape");
            host.Run.RunFrames(2);
            Assert.True(session.MenuOpen);
            double elapsed = match.Elapsed;
            host.Run.RunFrames(30);
            Assert.Equal((0f, elapsed), (Time.timeScale, match.Elapsed));
            host.Input("ui", "click", "Resume");
            host.Run.RunFrames(30);
            Assert.False(session.MenuOpen);
            Assert.True(match.Elapsed > elapsed);
        }
    }
}
