/*
 * Drives the arena lobby through scripted launch input and checks the state it leaves behind. Two
 * local players end up on distinct keyboards and mice with the Normal mode chosen, the main menu
 * is reached from the lobby, and the guide opens on its own only while its marker file is absent.
 * Session state is read through non-public fields with the shared reflection helper.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Program.Tests
{
    [Collection("host")]
    public sealed class ArenaLobbyTests
    {
        private readonly HostFixture host;
        public ArenaLobbyTests(HostFixture host) { this.host = host; }

        [Fact]
        public void TwoLocalPlayersPairTheirSeatsAndPickNormals()
        {
            Arena.PlayFromLobby(host, "launch-lobby-pair.txt");
            host.Run.RunFrames(5);
            ArenaSession session = ArenaSession.Current;
            ArenaLocalInput input = ArenaMatchTests.Field<ArenaLocalInput>(session, "input");
            // The failure message lists each seat's keyboard and mouse along with the interactive
            // flag and the menu state, so a seat left unpaired shows which device is missing.
            Assert.True(input.Ready, input.Seats[0].Keyboard + "/" + input.Seats[0].Mouse + " " + input.Seats[1].Keyboard + "/" + input.Seats[1].Mouse + " interactive=" + ArenaMatchTests.Field<bool>(session, "arenaInputInteractive") + " menu=" + session.MenuOpen);
            Assert.NotEqual(input.Seats[0].Keyboard, input.Seats[1].Keyboard);
            Assert.NotEqual(input.Seats[0].Mouse, input.Seats[1].Mouse);
            Assert.Equal(ArenaDraftMode.Normal, (ArenaDraftMode?)typeof(ArenaSession).GetField("gameMode", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(session));
        }

        [Fact]
        public void MainMenuButtonLeavesTheArena()
        {
            Arena.PlayFromLobby(host, "launch-lobby-leave.txt");
            host.RunUntil(() => Arena.InMainMenu, 240, "the main menu after leaving the arena");
        }
    
        [Fact]
        public void GuideOpensByItselfOnceThenFromTheQuestionMarkAndPagesToItsEnd()
        {
            // Deleting the marker makes this a first run, so the guide must open by itself and
            // write the marker again.
            string marker = Path.Combine(BepInEx.Paths.ConfigPath, "MelneRen", "guide-shown.txt");
            if (File.Exists(marker)) File.Delete(marker);
            var log = host.LogFromNow();
            Arena.PlayFromLobby(host, "launch-guide.txt", 4.5f);
            var lobby = ArenaMatchTests.Field<ArenaLobbyMenu>(ArenaSession.Current, "lobby");
            Assert.True(lobby.Editing && File.Exists(marker));
            // Input between 4.5 and 5.1 seconds of the script must leave the guide open; only the
            // input from 5.1 on closes it.
            Arena.Play(host, "launch-guide.txt", 4.5f, 5.1f);
            host.Run.RunFrames(2);
            Assert.True(lobby.Editing);
            Arena.Play(host, "launch-guide.txt", 5.1f);
            host.Run.RunFrames(2);
            Assert.False(lobby.Editing);
            Assert.DoesNotContain(log(), l => l.Contains("guide picture"));
        }
    }
}
