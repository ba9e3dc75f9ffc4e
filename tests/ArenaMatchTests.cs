/*
 * Covers the match rules two ways: end to end through a scripted local session, and directly on a
 * bare ArenaMatchRules driven by Tick, SetHealth and CommitDeploy. The static helpers are shared
 * with the other arena test classes. StartMatch brings a session to a running match, CardFirst
 * rigs side 0's hand and waits for its gold, and Place selects the first hand card and clicks with
 * one player's devices. Deployment territory and the cross-bank rule for tower hits are checked as
 * plain policies.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    [Collection("host")]
    public sealed class ArenaMatchTests
    {
        private readonly HostFixture host;
        public ArenaMatchTests(HostFixture host) { this.host = host; }

        /// <summary>
        /// Looks only on the runtime type, so a private field declared on a base class is not
        /// found. A missing name ends in a NullReferenceException and a wrong T in an
        /// InvalidCastException.
        /// </summary>
        internal static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        /// <summary>Two local players (or red and the bot) pair, pick NORMALS, take eight cards each unless their saved deck is
        /// complete already, and start a match (tests/scripts/launch-deck-normals.txt, match-bot.txt).</summary>
        internal static ArenaMatchRules StartMatch(HostFixture host, string script = "launch-deck-normals.txt")
        {
            Arena.PlayFromLobby(host, script, 5.3f);
            ArenaSession session = ArenaSession.Current;
            var decks = Field<ArenaDeckSelection[]>(session, "decks");
            host.Run.RunFrames(10);
            // Each tuple pairs a side with a window of script time. Windows with side -1 always
            // run, while a side's window is skipped once that side's saved deck is complete, so a
            // finished deck is not picked again.
            foreach (var (side, from, to) in new[] { (0, 5.3f, 7f), (-1, 7f, 7.2f), (1, 7.2f, 8.85f), (-1, 8.85f, 9.1f) })
                if (side < 0 || !decks[side].Complete) Arena.Play(host, script, from, to);
            host.RunUntil(() => Field<ArenaMapMenu>(session, "maps").Open && session.Ready && !MelneRen.Loading, 1500, "the map menu after both decks are ready");
            Arena.Play(host, script, 30f);
            ArenaMatchRules match = Field<ArenaMatchRules>(session, "match");
            host.RunUntil(() => match.Phase != ArenaMatchPhase.Lobby, 120, "the match start");
            return match;
        }

        /// <summary>A match through the session: both players place a card with keys 1 and a click on the floor (gold is taken, the
        /// hand cycles), a princess tower takes damage through its health handler (its bar shows in both split views) and falls (a crown, the king wakes), the king
        /// falls and the match ends with the results screen.</summary>
        [Fact]
        public void TwoLocalPlayersPlayAMatchToTheResults()
        {
            Arena.SaveDecks(null); // troop decks, not another test's saved spells
            ArenaMatchRules match = StartMatch(host);
            ArenaSession session = ArenaSession.Current;
            host.Run.RunFrames(30);
            double gold = match.Gold[0];
            Assert.True(gold > 5.0);
            // The hand is copied so its old first card can still be compared after the play
            // changes it.
            int[] hand = (int[])match.Cycles[0].Hand.Clone();
            int next = match.Cycles[0].Next;
            Place(host, 1, 320);
            Place(host, 2, 1520);
            Assert.True(match.Gold[0] < gold - 0.9, "red paid for the card");
            // Key 1 plays hand slot 0, which must now hold the card that was Next and no longer
            // the one played.
            Assert.Equal(next, match.Cycles[0].Hand[0]);
            Assert.NotEqual(hand[0], match.Cycles[0].Hand[0]);
            var spawned = Field<System.Collections.Generic.List<Landfall.TABS.Unit>>(session, "spawned");
            Assert.Contains(spawned, u => u && u.Team == Landfall.TABS.Team.Red);
            Assert.Contains(spawned, u => u && u.Team == Landfall.TABS.Team.Blue);

            ArenaTower[] towers = UnityEngine.Object.FindObjectsOfType<ArenaTower>();
            ArenaTower princess = towers.First(t => t.Index == 4), king = towers.First(t => t.Index == 3);
            var log = host.LogFromNow();
            // After the first hit the match's health for tower 4 reads 750 within 1, so the match
            // mirrors damage taken through the unit's own health handler.
            princess.Unit.data.healthHandler.TakeDamage(1000f, Vector3.forward);
            host.Run.RunFrames(2);
            Assert.Equal(750f, match.Health[4], 1f);
            Assert.True(ArenaHealthbarFacing.Bars.TryGetValue(princess.Unit, out var bar) && bar && bar.GetComponent<ArenaHealthbarFacing>().OtherView, "a health bar per split view");
            princess.Unit.data.healthHandler.TakeDamage(1000f, Vector3.forward);
            host.Run.RunFrames(2);
            Assert.True(princess.Destroyed);
            // Tower 4's fall credits side 0 with one crown and wakes the king, tower 3, whose 5000
            // damage then ends the match for side 0 with a King ending.
            Assert.Equal(1, match.Crowns(0));
            Assert.True(king.KingActivated);
            king.Unit.data.healthHandler.TakeDamage(5000f, Vector3.forward);
            host.Run.RunFrames(2);
            Assert.Equal(ArenaMatchPhase.Finished, match.Phase);
            Assert.Equal(0, match.Winner);
            Assert.Equal(ArenaMatchEnd.King, match.Ending);
            host.RunUntil(() => match.ResultsReady, 200, "the results screen");
            Assert.Contains(log(), l => l.Contains("Unit died"));
        }

        /// <summary>Puts red's deck card (by default its sturdiest troop: no spell, no building) in hand slot 1, waits for its gold
        /// and returns it.</summary>
        internal static Landfall.TABS.UnitBlueprint CardFirst(HostFixture host, ArenaMatchRules match, ArenaSession session, int troop = -1)
        {
            var roster = Field<MelneRenRoster>(session, "roster");
            var deck = Field<ArenaDeckSelection[]>(session, "decks")[0].Cards;
            Landfall.TABS.UnitBlueprint Card(int card) => roster.Entries[deck[card]].Card.Unit;
            // By default, spells, buildings and units with FriendlyLeastHealthTargeting are
            // dropped from the eight deck slots, and the one with the most health is taken; First
            // throws if none is left.
            if (troop < 0) troop = Enumerable.Range(0, 8).Where(c => !ArenaSpellUnits.Is(Card(c)) && !ArenaProbeScope.Footprint(Card(c)).Building && !(Card(c).TargetingComponent is Landfall.TABS.AI.Components.Tags.FriendlyLeastHealthTargeting))
                .OrderByDescending(c => Card(c).health).First();
            // The hand holds deck slot numbers. For example, hand {2, 5, 0, 7} with troop 5 gives
            // at = 1 and then {5, 2, 0, 7}; with troop 4, which is not held, it gives {4, 5, 0, 7}
            // and card 2 leaves the hand.
            int[] hand = match.Cycles[0].Hand;
            int at = Array.IndexOf(hand, troop);
            if (at >= 0) hand[at] = hand[0];
            hand[0] = troop;
            host.RunUntil(() => match.Gold[0] >= roster.CostFor(Card(troop)), 600, "gold for the card");
            return Card(troop);
        }

        internal static void Place(HostFixture host, int player, int x, int y = 500)
        {
            string mouse = "mouse" + player, keyboard = "keyboard" + player;
            // The cursor is set on the point before key 1 selects the first hand card, then moved
            // 20 pixels right so a fresh move event follows the selection before the left click
            // places it. Each step gets a few frames to be read.
            host.Input(mouse, "move", x.ToString(), y.ToString());
            host.Input(keyboard, "down", "1");
            host.Run.RunFrames(3);
            host.Input(keyboard, "up", "1");
            host.Run.RunFrames(3);
            host.Input(mouse, "move", (x + 20).ToString(), y.ToString());
            host.Run.RunFrames(3);
            host.Input(mouse, "down", "Left");
            host.Run.RunFrames(3);
            host.Input(mouse, "up", "Left");
            host.Run.RunFrames(2);
        }

        [Fact]
        public void GoldFillsAtOneEvery2Point8SecondsThenDoubleFrom120AndTripleFrom240()
        {
            var match = new ArenaMatchRules();
            Assert.True(match.StartLocal(new System.Random(1)));
            // At one gold per 2.8 seconds, 28 seconds give 10. Gold is zeroed before each measured
            // tick so the value is only that tick's income.
            match.Gold[0] = 0;
            match.Tick(28f);
            Assert.Equal(10.0, match.Gold[0], 6);
            match.Gold[0] = 0;
            // 28 plus 92 brings the clock to 120, where the rate doubles, so 2.8 seconds now give
            // 2.
            match.Tick(92f);
            match.Gold[0] = 0;
            match.Tick(2.8f);
            Assert.Equal(2.0, match.Gold[0], 4);
            Assert.Equal(2, match.GoldMultiplier);
            // At 182.8 seconds regulation is over, so the phase is Overtime. Another 60 puts the
            // clock at 242.8, past 240, where 2.8 seconds give 3.
            match.Tick(60f);
            Assert.Equal(ArenaMatchPhase.Overtime, match.Phase);
            match.Tick(60f);
            match.Gold[0] = 0;
            match.Tick(2.8f);
            Assert.Equal(3.0, match.Gold[0], 4);
        }

        [Fact]
        public void CrownsAtRegulationEndWinElseOvertimeSuddenDeath()
        {
            var match = new ArenaMatchRules();
            match.StartLocal(new System.Random(1));
            // Zeroing tower 1 credits side 1 with a crown, and with the crowns uneven when 180
            // seconds run out, side 1 wins on crowns.
            match.SetHealth(1, 0f);
            Assert.Equal(1, match.Crowns(1));
            match.Tick(180f);
            Assert.Equal(ArenaMatchPhase.Finished, match.Phase);
            Assert.Equal((1, ArenaMatchEnd.Crowns), (match.Winner, match.Ending));

            var overtime = new ArenaMatchRules();
            overtime.StartLocal(new System.Random(1));
            // With crowns even at 181 seconds the match goes to Overtime, where the first tower to
            // fall, here tower 5, ends it for side 0.
            overtime.Tick(181f);
            Assert.Equal(ArenaMatchPhase.Overtime, overtime.Phase);
            overtime.SetHealth(5, 0f);
            overtime.Tick(0.1f);
            Assert.Equal((0, ArenaMatchEnd.SuddenDeath), (overtime.Winner, overtime.Ending));
            // Zeroing tower 3 alone is worth three crowns to side 0.
            Assert.Equal(3, new Func<int>(() => { var m = new ArenaMatchRules(); m.StartLocal(); m.SetHealth(3, 0f); return m.Crowns(0); })());
        }

        [Fact]
        public void TiebreakerDrainsTheLowestTowerAndTheHealthierSideWinsOrDraws()
        {
            var match = new ArenaMatchRules();
            match.StartLocal(new System.Random(1));
            // Tick(300) with no crowns taken enters the Tiebreaker. After its intro and drain,
            // tower 1 at 1000 has fallen and tower 4 at 1200 has lost the same 1000, keeping about
            // 200, so side 1 wins.
            match.SetHealth(1, 1000f);
            match.SetHealth(4, 1200f);
            match.Tick(300f);
            Assert.Equal(ArenaMatchPhase.Tiebreaker, match.Phase);
            match.Tick(ArenaMatchRules.TiebreakerIntroSeconds + ArenaMatchRules.TiebreakerDrainSeconds);
            Assert.Equal((1, ArenaMatchEnd.Tiebreaker), (match.Winner, match.Ending));
            Assert.Equal(0f, match.Health[1]);
            Assert.Equal(200f, match.Health[4], 2f);

            var even = new ArenaMatchRules();
            even.StartLocal(new System.Random(1));
            // With all towers equal, the tiebreaker ends 4 seconds later in a draw with winner -1.
            even.Tick(300f);
            even.Tick(4f);
            Assert.Equal((-1, ArenaMatchEnd.Draw), (even.Winner, even.Ending));
        }

        [Fact]
        public void ACardCostingMoreThanTheGoldHeldIsRefusedAndPlayCyclesTheHand()
        {
            var match = new ArenaMatchRules();
            // Deploys are refused before StartLocal. After it side 0 holds 5 gold: a cost of 6 is
            // refused and leaves the gold alone, while 3.5 is taken, leaving 1.5.
            Assert.False(match.CommitDeploy(0, 0, 3));
            match.StartLocal(new System.Random(2));
            int played = match.Cycles[0].Hand[1], next = match.Cycles[0].Next;
            Assert.False(match.CommitDeploy(0, 1, 6));
            Assert.Equal(5.0, match.Gold[0]);
            Assert.True(match.CommitDeploy(0, 1, 3.5));
            Assert.Equal(1.5, match.Gold[0], 6);
            Assert.Equal(next, match.Cycles[0].Hand[1]);
            Assert.DoesNotContain(played, match.Cycles[0].Hand);
        }

        [Fact]
        public void EachSidePlacesOnItsOwnFieldAndAFallenPrincessOpensThatLanesPocketAndBridge()
        {
            var zones = new ArenaDeploymentTerritory();
            Vector3 At(float x, float z, float y = 12f) => new Vector3(x, y, z);
            // Side 0 places at negative x and side 1 at positive x. Points near x 0, at z 14, or
            // at height 14 instead of the floor's 12 are refused.
            Assert.True(zones.Allows(0, At(-10f, 0f)));
            Assert.True(zones.Allows(1, At(10f, 0f)));
            Assert.False(zones.Allows(0, At(10f, 0f)));
            Assert.False(zones.Allows(0, At(-1f, 0f)), "the river");
            Assert.False(zones.Allows(0, At(-10f, 14f)), "past the side barrier");
            Assert.False(zones.Allows(0, At(-10f, 0f, 14f)), "off the floor");
            Assert.False(zones.Allows(0, At(5f, -5f)));
            // Only a princess tower's first fall returns true and opens its lane: tower 3 opens
            // nothing, and a second report for tower 4 changes nothing. The opened area, for side
            // 0 alone, covers (5, -5) and the bridge at (0, -7), but not the other lane or x 12,
            // until Reset.
            Assert.False(zones.TowerFell(3, -7.27f), "the king opens nothing");
            Assert.True(zones.TowerFell(4, -7.27f));
            Assert.False(zones.TowerFell(4, -7.27f));
            Assert.True(zones.Allows(0, At(5f, -5f)));
            Assert.True(zones.Allows(0, At(0f, -7f)), "the bridge deck");
            Assert.False(zones.Allows(0, At(5f, 5f)), "the other lane stays closed");
            Assert.False(zones.Allows(0, At(12f, -5f)), "beyond the pocket");
            Assert.False(zones.Allows(1, At(-5f, -5f)));
            zones.Reset();
            Assert.False(zones.Allows(0, At(5f, -5f)));
        }

        [Fact]
        public void ATowerTakesHitsOnlyFromAttackersOnItsOwnBankUnlessCrossBridgeAttacksAreOn()
        {
            // The second argument is the attacker's x. With cross-bridge attacks off, 1 from the
            // middle is refused and 3 is accepted only on the bank the third argument selects: -3
            // with true and 3 with false pass. With them on, either bank passes, but NaN never
            // does.
            Assert.True(MelneRenLocal.RoyaleBridgePolicy.AllowsTower(false, -3f, true));
            Assert.False(MelneRenLocal.RoyaleBridgePolicy.AllowsTower(false, -1f, true));
            Assert.False(MelneRenLocal.RoyaleBridgePolicy.AllowsTower(false, 1f, false));
            Assert.True(MelneRenLocal.RoyaleBridgePolicy.AllowsTower(false, 3f, false));
            Assert.False(MelneRenLocal.RoyaleBridgePolicy.AllowsTower(false, 3f, true));
            Assert.True(MelneRenLocal.RoyaleBridgePolicy.AllowsTower(true, 3f, true));
            Assert.False(MelneRenLocal.RoyaleBridgePolicy.AllowsTower(true, float.NaN, true));
        }
    }
}
