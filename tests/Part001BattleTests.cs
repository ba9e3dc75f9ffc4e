using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Landfall.TABS;
using Tabs.PersistentHealth.Mod;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace Program.Tests
{
    [Collection("host")]
    public sealed class Part001BattleTests
    {
        private readonly HostFixture host;
        public Part001BattleTests(HostFixture host) { this.host = host; }

        /// <summary>Queues the lines of an input script of tests/scripts before the given time, with its times taken from now, and
        /// runs the frames up to that time (the events are fired at frame start, as the host does).</summary>
        private void Script(string script, float until)
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "tests", "scripts"))) dir = Path.GetDirectoryName(dir);
            float start = Time.unscaledTime;
            host.Run.LoadInput(File.ReadAllLines(Path.Combine(dir, "tests", "scripts", script)).Select(line => line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(parts => parts.Length >= 3 && float.Parse(parts[0], CultureInfo.InvariantCulture) < until)
                .Select(parts => (start + float.Parse(parts[0], CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture) + " " + string.Join(" ", parts.Skip(1))));
            while (Time.unscaledTime < start + until) host.Run.RunFrames(1);
        }

        /// <summary>The sandbox with a red and a blue Club placed (tests/scripts/battle-sandbox.txt up to StartBattle) and a
        /// stone wall standing across the line between them, west of the river.</summary>
        private Unit[] PlaceClubsBehindAWall()
        {
            Arena.ToMainMenu(host);
            Script("battle-sandbox.txt", 3f);
            host.RunUntil(() => Object.FindObjectsOfType<Unit>().Length >= 2, 30, "two placed Clubs");
            var wall = new GameObject("Wall");
            wall.transform.position = new Vector3(-4.5f, 1.5f, 0f);
            wall.AddComponent<BoxCollider>().size = new Vector3(0.6f, 3f, 3f);
            return Object.FindObjectsOfType<Unit>().OrderBy(unit => unit.Team).ToArray();
        }

        /// <summary>Runs the battle up to 6 s; whether the red Club's detour steered it.</summary>
        private bool Battle(Unit red)
        {
            host.Input("ui", "click", "StartBattle");
            float end = Time.time + 6f;
            bool steered = false;
            var detour = red.GetComponent<LocalObstacleAvoidance>();
            while (Time.time < end && !red.data.Dead)
            {
                host.Run.RunFrames(1);
                steered |= detour && detour.IsSteering;
            }
            return steered;
        }

        [Fact]
        public void ObstacleDetourSteersTheClubAtAWallAndTheEnabledSwitchTurnsItOff()
        {
            Unit[] units = PlaceClubsBehindAWall();
            Assert.NotNull(units[0].GetComponent<LocalObstacleAvoidance>());
            Assert.True(Battle(units[0]), "the red Club's detour never steered");

            BetterTracingPlugin.SetEnabled(0);
            try
            {
                units = PlaceClubsBehindAWall();
                Assert.False(Battle(units[0]), "the detour steered with tracing off");
            }
            finally { BetterTracingPlugin.SetEnabled(1); }
        }
    }
}
