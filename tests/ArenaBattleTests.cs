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
            ArenaMatchRules match = ArenaMatchTests.StartMatch(host);
            ArenaSession session = ArenaSession.Current;
            var roster = ArenaMatchTests.Field<MelneRenRoster>(session, "roster");
            List<int> deck = ArenaMatchTests.Field<ArenaDeckSelection[]>(session, "decks")[0].Cards;
            UnitBlueprint Card(int card) => roster.Entries[deck[card]].Card.Unit;
            int troop = Enumerable.Range(0, 8).Where(c => !ArenaSpellUnits.Is(Card(c)) && !ArenaProbeScope.Footprint(Card(c)).Building)
                .OrderByDescending(c => Card(c).health).First();
            int[] hand = match.Cycles[0].Hand;
            int at = Array.IndexOf(hand, troop);
            if (at >= 0) hand[at] = hand[0];
            hand[0] = troop;
            host.RunUntil(() => match.Gold[0] >= roster.CostFor(Card(troop)), 600, "gold for the card");
            var log = host.LogFromNow();
            ArenaMatchTests.Place(host, 1, 320);
            Unit unit = ArenaMatchTests.Field<List<Unit>>(session, "spawned").Last(u => u && u.Team == Team.Red);
            Assert.Equal(Card(troop).Name, unit.name);
            Assert.True(unit.data.mainRig.position.x < -5f);
            host.RunUntil(() => match.Health[4] < ArenaMatchRules.ArcherHealth, 900, "the troop's hit on the blue princess tower");
            Assert.True(unit.data.mainRig.position.x > 5f, "crossed the river");
            host.RunUntil(() => unit.data.Dead, 900, "the defenders' kill");
            Assert.Contains(log(), l => l.Contains("Unit hit: Club (Blue) took") && l.Contains("from " + unit.name + " (Red)"));
            Assert.Contains(log(), l => l.Contains("Unit died: " + unit.name + " (Red), killed by Royal Defense (Blue)"));
        }
    }
}
