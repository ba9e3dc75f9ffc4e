/*
 * Ends three matches in a row by breaking tower 3, then clicks one results button each time with
 * the first mouse, at x 240, 480 and 720. This covers the rematch, mode-select and main-menu
 * paths. ReadyAndStart replays the deck, map and start windows of the script to begin each
 * following match from wherever the previous click left the session.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Program.Tests
{
    [Collection("host")]
    public sealed class ArenaMatchResultsTests
    {
        private readonly HostFixture host;
        public ArenaMatchResultsTests(HostFixture host) { this.host = host; }

        const string Script = "launch-deck-normals.txt";

        /// <summary>Each results button clicked with red's mouse: REMATCH replays the mode from deck confirmation, GAME MODES goes
        /// back to the lobby's mode cards, MAIN MENU leaves the arena.</summary>
        [Fact]
        public void ResultsScreenRematchGameModesAndMainMenu()
        {
            ArenaMatchRules match = ArenaMatchTests.StartMatch(host);
            ArenaSession session = ArenaSession.Current;
            EndAndClick(match, 240);
            // The match is read again from the session after the click rather than reusing the
            // finished instance held above.
            match = ArenaMatchTests.Field<ArenaMatchRules>(session, "match");
            Assert.Equal(ArenaMatchPhase.Lobby, match.Phase);
            Assert.Equal(ArenaDraftMode.Normal, ArenaMatchTests.Field<ArenaDraftMode?>(session, "gameMode"));
            match = ReadyAndStart(session, 7f);
            EndAndClick(match, 480);
            Assert.Null(ArenaMatchTests.Field<ArenaDraftMode?>(session, "gameMode"));
            host.RunUntil(() => GameObject.Find("MelneRen lobby"), 60, "the lobby's mode cards");
            match = ReadyAndStart(session, 4.8f);
            EndAndClick(match, 720);
            host.RunUntil(() => Arena.InMainMenu, 300, "the main menu");
        }

        ArenaMatchRules ReadyAndStart(ArenaSession session, float from)
        {
            // A caller coming back from the mode cards starts earlier, so the 4.8 to 5.1 part is
            // replayed first; a rematch starts at 7 and skips it.
            if (from < 7f) Arena.Play(host, Script, from, 5.1f);
            Arena.Play(host, Script, 7f, 7.2f);
            Arena.Play(host, Script, 8.9f, 9.1f);
            host.RunUntil(() => ArenaMatchTests.Field<ArenaMapMenu>(session, "maps").Open, 600, "the map menu");
            Arena.Play(host, Script, 30f, 30.1f);
            ArenaMatchRules match = ArenaMatchTests.Field<ArenaMatchRules>(session, "match");
            host.RunUntil(() => match.Phase != ArenaMatchPhase.Lobby, 300, "the match start");
            return match;
        }

        void EndAndClick(ArenaMatchRules match, int x)
        {
            // 5000 damage on tower 3 ends the match at once, as the king's fall does in the full
            // match test.
            Object.FindObjectsOfType<ArenaTower>().First(t => t.Index == 3).Unit.data.healthHandler.TakeDamage(5000f, Vector3.forward);
            host.RunUntil(() => match.ResultsReady, 400, "the results screen");
            host.Run.RunFrames(5);
            // Each event goes to the first mouse with two frames after it so it is read before the
            // next one. The cursor goes to (0, 1080) first, then to the button at (x, 476), then
            // presses and releases the left button.
            foreach (string[] e in new[] { new[] { "move", "0", "1080" }, new[] { "move", x.ToString(), "476" }, new[] { "down", "Left" }, new[] { "up", "Left" } })
            {
                host.Input("mouse1", e[0], e.Skip(1).ToArray());
                host.Run.RunFrames(2);
            }
            host.Run.RunFrames(10);
        }
    }
}
