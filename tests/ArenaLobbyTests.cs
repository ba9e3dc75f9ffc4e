using System.Reflection;
using Xunit;

namespace Program.Tests
{
    [Collection("host")]
    public sealed class ArenaLobbyTests
    {
        private readonly HostFixture host;
        public ArenaLobbyTests(HostFixture host) { this.host = host; }

        [Fact(Skip = "Seat pairing gets no raw input in a second arena session of one process (user32 stand-in after ArenaRawDevices re-registers); passes as the first session")]
        public void TwoLocalPlayersPairTheirSeatsAndPickNormals()
        {
            Arena.PlayFromLobby(host, "launch-lobby-pair.txt");
            host.Run.RunFrames(5);
            ArenaSession session = ArenaSession.Current;
            ArenaLocalInput input = ArenaDeckTests.Field<ArenaLocalInput>(session, "input");
            Assert.True(input.Ready, input.Seats[0].Keyboard + "/" + input.Seats[0].Mouse + " " + input.Seats[1].Keyboard + "/" + input.Seats[1].Mouse + " interactive=" + ArenaDeckTests.Field<bool>(session, "arenaInputInteractive") + " menu=" + session.MenuOpen);
            Assert.NotEqual(input.Seats[0].Keyboard, input.Seats[1].Keyboard);
            Assert.NotEqual(input.Seats[0].Mouse, input.Seats[1].Mouse);
            Assert.Equal(ArenaDraftMode.Normal, (ArenaDraftMode?)typeof(ArenaSession).GetField("gameMode", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(session));
        }

        [Fact(Skip = "Passes alone; in the full suite it depends on the state earlier arena tests leave (open)")]
        public void MainMenuButtonLeavesTheArena()
        {
            Arena.PlayFromLobby(host, "launch-lobby-leave.txt");
            host.RunUntil(() => Arena.InMainMenu, 240, "the main menu after leaving the arena");
        }
    }
}
