using System.IO;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    [Collection("host")]
    public sealed class ArenaMatchPlacementTests
    {
        private readonly HostFixture host;
        public ArenaMatchPlacementTests(HostFixture host) { this.host = host; }

        /// <summary>The previews prepared for the decks are saved to the disk cache; a number key shows a red hand troop as a named ghost
        /// under red's pointer, a click places the troop, which waits out its deployment delay and then drops in and takes its body.
        /// A warm launch (the cache's memory gone, as after a restart) restores every saved preview from the disk.</summary>
        [Fact]
        public void TheSelectedCardShowsItsNamedGhostAndThePlacedTroopDropsInAfterItsDelay()
        {
            var log = host.LogFromNow();
            ArenaMatchRules match = ArenaMatchTests.StartMatch(host);
            ArenaSession session = ArenaSession.Current;
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(host.GameRoot, "BepInEx", "cache", "MelneRen"), "*.preview", SearchOption.AllDirectories));
            host.Run.RunFrames(30);
            string key = (Enumerable.Range(0, 4).First(s => !ArenaSpellUnits.Is(session.BotRoster.Entries[session.BotHandCard(0, s)].Card.Unit)) + 1).ToString();
            host.Input("mouse1", "move", "320", "500");
            host.Input("keyboard1", "down", key);
            host.Run.RunFrames(3);
            host.Input("keyboard1", "up", key);
            host.Input("mouse1", "move", "340", "500");
            host.Run.RunFrames(3);
            ArenaPlacementPreview ghost = ArenaMatchTests.Field<ArenaPlacementPreview[]>(session, "previews")[0];
            Assert.True(ghost.TryNameBounds(out _), "the ghost shows with its name");
            UnitBlueprint card = ArenaMatchTests.Field<UnitBlueprint>(ghost, "selected");
            host.Input("mouse1", "down", "Left");
            host.Run.RunFrames(3);
            host.Input("mouse1", "up", "Left");
            host.Run.RunFrames(2);
            ArenaUnitDeployment drop = Object.FindObjectsOfType<ArenaUnitDeployment>().Single(d => d.Troop.Team == Team.Red);
            Unit troop = drop.Troop;
            Assert.Equal(card, troop.unitBlueprint);
            Assert.True(drop.Waiting && drop.Duration > 0.5f);
            host.RunUntil(() => !drop, (int)(drop.Duration * 60) + 60, "the drop-in");
            Assert.False(troop.data.Dead);
            Arena.ToMainMenu(host);
            ArenaPreviewCache.Dispose();
            var warm = host.LogFromNow();
            host.Input("ui", "click", "MELNEREN");
            host.RunUntil(() => warm().Any(l => l.Contains("placement preload complete")), 3000, "the warm preload");
            Assert.True(ArenaPreviewCache.DiskHits > 0 && ArenaPreviewCache.RestoreFailures == 0, "saved previews restored");
            Assert.DoesNotContain(log(), l => l.Contains("saved preview cache unavailable"));
        }
    }
}
