using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Xunit;

namespace Program.Tests
{
    [Collection("host")]
    public sealed class ArenaBattleTests
    {
        private readonly HostFixture host;
        public ArenaBattleTests(HostFixture host) { this.host = host; }

        /// <summary>Red plays its sturdiest troop card west of the river: the troop walks over the bridge to the blue princess
        /// tower, its hits lower the tower's health in the match rules, and the rooftop defenders shoot it dead.</summary>
        [Fact]
        public void ATroopCrossesTheBridgeHitsTheTowerAndTheDefendersKillIt()
        {
            Arena.SaveDecks(null); // the lobby's troop decks, not another test's saved ones
            ArenaMatchRules match = ArenaMatchTests.StartMatch(host);
            ArenaSession session = ArenaSession.Current;
            UnitBlueprint card = ArenaMatchTests.CardFirst(host, match, session);
            var log = host.LogFromNow();
            ArenaMatchTests.Place(host, 1, 320);
            Unit unit = ArenaMatchTests.Field<List<Unit>>(session, "spawned").Last(u => u && u.Team == Team.Red);
            Assert.Equal(card.Name, unit.name);
            Assert.True(unit.data.mainRig.position.x < -5f);
            host.RunUntil(() => match.Health[4] < ArenaMatchRules.ArcherHealth, 900, "the troop's hit on the blue princess tower");
            Assert.True(unit.data.mainRig.position.x > 5f, "crossed the river");
            host.RunUntil(() => unit.data.Dead, 900, "the defenders' kill");
            Assert.Contains(log(), l => l.Contains("Unit hit: Club (Blue) took") && l.Contains("from " + unit.name + " (Red)"));
            Assert.Contains(log(), l => l.Contains("Unit died: " + unit.name + " (Red), killed by Royal Defense (Blue)"));
        }
    }
}
