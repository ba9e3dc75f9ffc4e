using System.Collections.Generic;
using System.IO;
using System.Linq;
using Landfall.TABS;
using Tabs.PersistentHealth.Mod;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>Issue 21: the settings screen with PlayerPrefs in the game folder, custom content read at boot, the sandbox's rock.</summary>
    [Collection("host")]
    public sealed class StandInMenuTests
    {
        private readonly HostFixture host;
        public StandInMenuTests(HostFixture host) { this.host = host; }

        /// <summary>The battle of sandbox-obstacle.txt until the red Club hits the blue one: the red Club's farthest distance (in z)
        /// from the line through the rock while level with it, and whether part 001's detour or ground path recovery steered it.</summary>
        private (float Off, bool Steered) RoundTheRock()
        {
            var battle = new Part001BattleTests(host);
            Unit red = battle.Place("sandbox-obstacle.txt")[0];
            var detour = red.GetComponent<LocalObstacleAvoidance>();
            var recovery = red.GetComponent<GroundPathRecovery>();
            var log = host.LogFromNow();
            float off = 0f;
            bool steered = false;
            battle.Fight(0f);
            host.RunUntil(() =>
            {
                Vector3 at = red.data.mainRig.position;
                if (Mathf.Abs(at.x) < 1.5f) off = Mathf.Max(off, Mathf.Abs(at.z - 10f));
                steered |= detour.IsSteering || recovery.IsSteering;
                return log().Any(line => line.Contains("Club (Blue) took") && line.Contains("from Club (Red)"));
            }, 900, "the red Club's hit");
            return (off, steered);
        }

        [Fact]
        public void AClubWalksRoundTheRockToItsTarget()
        {
            var (off, steered) = RoundTheRock();
            Assert.True(off > 3f && steered, "off the rock's line " + off + ", steered " + steered);
        }

        [Fact]
        public void MainMenuSettingsTurnBetterTracingOffIntoPlayerPrefsAndTheArenasSettingsShowItLockedOff()
        {
            Arena.ToMainMenu(host);
            SettingsInstance setting = ServiceLocator.GetService<GlobalSettingsHandler>().GetSettingsInstance(BetterTracingPlugin.SettingKey);
            string prefs = Path.Combine(host.GameRoot, "PersistentData", "PlayerPrefs.json");
            var log = host.LogFromNow();
            try
            {
                host.Input("ui", "click", "SettingsButton");
                host.Input("ui", "click", BetterTracingPlugin.SettingKey);
                Assert.Contains("\"GAMEPLAY_BETTER_TRACING\": 0", File.ReadAllText(prefs));
                Assert.False(RoundTheRock().Steered);
                Arena.ToMainMenu(host);
                host.Input("ui", "click", "SettingsButton");
                host.Input("ui", "click", BetterTracingPlugin.SettingKey);
                Arena.ToLobby(host);
                // the first Escape closes the play-together guide when it opened by itself
                for (int press = 0; press < 2 && !ArenaSession.Current.MenuOpen; press++)
                {
                    host.Input("keyboard1", "down", "Escape");
                    host.Run.RunFrames(2);
                    host.Input("keyboard1", "up", "Escape");
                    host.Run.RunFrames(2);
                }
                Assert.True(ArenaSession.Current.MenuOpen);
                host.Input("ui", "click", "SettingsButton");
                host.Input("ui", "click", BetterTracingPlugin.SettingKey);
                Assert.Equal(2, log().Count(line => line.EndsWith("Settings: GAMEPLAY_BETTER_TRACING Off (MelneRen)")));
                Assert.Contains("\"GAMEPLAY_BETTER_TRACING\": 1", File.ReadAllText(prefs));
                host.Input("ui", "click", "SettingsBack");
                host.Input("ui", "click", "Resume");
            }
            finally
            {
                Arena.ToMainMenu(host);
                setting.currentValue = 1;
                setting.SaveSettings();
            }
            Assert.True(BetterTracingPlugin.IsEnabled());
        }

        /// <summary>Two runs of the staged host on one game folder: the first turns Better Tracing Off and saves a unit in the
        /// creator, the next starts with it Off and places the saved unit in the sandbox without opening the creator.</summary>
        [Fact]
        public void TheNextRunStartsWithTracingOffAndPlacesTheSavedUnitInTheSandbox()
        {
            string game = Path.Combine(Path.GetTempPath(), "next-run-" + System.Environment.ProcessId);
            try
            {
                Assert.Contains(HostFixture.RunHostProcess(game, "next-run-save.txt", 120), line => line.Contains("Saved unit Custom Unit"));
                List<string> next = HostFixture.RunHostProcess(game, "next-run-sandbox.txt", 200);
                Assert.Contains("[Info   :Unity Log] Settings: GAMEPLAY_BETTER_TRACING Off", next);
                Assert.Contains(next, line => line.StartsWith("[Info   :Unity Log] Placed Custom Unit (Red)"));
            }
            finally { if (Directory.Exists(game)) Directory.Delete(game, true); }
        }
    }
}
