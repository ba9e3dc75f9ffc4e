/*
 * Tests of how large units, here an elephant with its rider, move in the arena. The first test
 * drops a red elephant past the bridge and waits for a hit on a blue tower. The second reads the
 * elephant's pathfinding buffer straight from the entity system and checks that the route bends
 * round the padded tower boxes. Both tests take the elephant and its rider off the field in
 * finally, because the match is shared.
 */
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Pathfinding;
using Unity.Entities;
using UnityEngine;
using Xunit;
using P = ArenaBarrierPolicy.Point;

namespace Program.Tests
{
    /// <summary>Issue 11: large units and elephants in the arena.</summary>
    [Collection("host")]
    public sealed class ArenaLargeUnitTests
    {
        private readonly HostFixture host;
        public ArenaLargeUnitTests(HostFixture host) { this.host = host; }

        private Unit Elephant(Vector3 at) => ArenaNavTests.Drop(host, ArenaNavTests.Elephant(), at, Team.Red);

        /// <summary>Takes the elephant and its rider off the field.</summary>
        private static void Remove(Unit elephant)
        {
            // spawnedObjects may hold destroyed entries, which become null and are skipped; the
            // elephant itself is appended last, so the rider dies first.
            foreach (Unit unit in elephant.spawnedObjects.Select(o => o ? o.GetComponent<Unit>() : null).Append(elephant))
                if (unit && !unit.data.Dead) unit.data.healthHandler.Die();
        }

        [Fact]
        public void ElephantOffTheBridgeWalksUpToThePrincessTowerAndHitsIt()
        {
            Unit elephant = Elephant(new Vector3(3.8f, 12f, 7.27f));
            var log = host.LogFromNow();
            try
            {
                // The hit counts whether the elephant or its rider, R. Squire, lands it; the limit
                // is 600 frames.
                host.RunUntil(() => log().Any(l => l.Contains("Unit hit: Club (Blue) took") && (l.Contains("from R. Sacred Elephant (Red)") || l.Contains("from R. Squire (Red)"))), 600, "a hit on the blue tower");
                Assert.True(elephant.GetComponent<ArenaElephantNavigation>());
            }
            finally { Remove(elephant); }
        }

        [Fact]
        public void LargeUnitsNativePathIsRepairedRoundThePaddedTowers()
        {
            Unit elephant = Elephant(new Vector3(-8f, 12f, 2f));
            Vector3[] Route()
            {
                // Reads the PathPoint buffer of the elephant's entity, which is where the repaired
                // route is written.
                var path = World.Active.GetExistingManager<EntityManager>().GetBuffer<PathPoint>(elephant.GetComponent<GameObjectEntity>().Entity);
                return Enumerable.Range(0, path.Length).Select(i => (Vector3)path[i].Value).ToArray();
            }
            host.Run.RunFrames(1);
            try
            {
                // the repair writes its route at the fixed route height, which no point of the native path has
                host.RunUntil(() => Route().Length >= 3 && Route().All(p => p.y == 12.088128f), 300, "a repaired route with a corner");
                Vector3[] route = Route();
                var boxes = ArenaLargeUnitNavigation.Obstacles(elephant);
                // A straight line from the route's first point to its last must be blocked by the
                // padded boxes, which shows the corner is needed.
                Assert.False(ArenaObstacleRoute.Clear(new P(route[0].x, route[0].z), new P(route[^1].x, route[^1].z), boxes));
            }
            finally { Remove(elephant); }
        }
    }
}
