/*
 * Checks the arena card draft as pure logic, with no game. A seeded Random makes every draw
 * repeatable, and Pool builds the card kinds the draft draws from. In Draft mode turns snake 1, 2,
 * 2, 1, and Tick past the turn time lets the side whose turn it is pick for free. In RngDraft mode
 * only the current picker may choose, and the round advances when Tick passes the reveal time.
 */
using System;
using System.Linq;
using Xunit;

namespace Program.Tests
{
    public sealed class DraftTests
    {
        /// <summary>
        /// Lays the kinds out as all units, then all spells, then all buildings. Pool(20, 2, 2) has
        /// 24 entries.
        /// </summary>
        private static ArenaDraftKind[] Pool(int units, int spells, int buildings) =>
            Enumerable.Repeat(ArenaDraftKind.Units, units).Concat(Enumerable.Repeat(ArenaDraftKind.Spells, spells))
                .Concat(Enumerable.Repeat(ArenaDraftKind.Buildings, buildings)).ToArray();

        [Fact]
        public void DraftTurnsSnakeOneTwoTwoOneAndTimeoutsFillWithFreeCards()
        {
            // Seed 3 fixes which side goes first and what the timeouts pick.
            var draft = new ArenaDraft(ArenaDraftMode.Draft, Pool(20, 2, 2), new Random(3));
            int first = draft.First;
            // The first turn allows one pick, so a second pick by the same side is refused.
            Assert.True(draft.Pick(first, 0));
            Assert.False(draft.Pick(first, 1));
            Assert.Equal(1 - first, draft.Picker);
            // The other side now holds a turn of two picks.
            Assert.Equal(2, draft.PicksLeft);
            // Refused: card 0 has already been taken.
            Assert.False(draft.Pick(1 - first, 0));
            // A timeout fills both of that side's picks, giving it 2 cards, and passes the turn
            // back.
            draft.Tick(ArenaDraft.TurnSeconds + 0.1f);
            Assert.Equal(2, draft.Decks[1 - first].Count);
            Assert.Equal(first, draft.Picker);
            while (!draft.Finished) draft.Tick(ArenaDraft.TurnSeconds + 0.1f);
            Assert.All(draft.Decks, d => Assert.Equal(ArenaDraft.DeckSize, d.Count));
            // No card may end up in both decks.
            Assert.Empty(draft.Decks[0].Intersect(draft.Decks[1]));
        }

        [Fact]
        public void RngDraftHandsOneOtherCardToTheOtherSideAndNeverTheBonus()
        {
            // Seed 7 over a pool of 38 cards. The loop stops only when the draft reports it is
            // finished.
            var draft = new ArenaDraft(ArenaDraftMode.RngDraft, Pool(30, 4, 4), new Random(7));
            while (!draft.Finished)
            {
                var offer = draft.Current;
                Assert.NotNull(offer);
                // Only the offer's picker may choose; the other side is refused.
                Assert.False(draft.Choose(1 - offer.Picker, 0));
                Assert.True(draft.Choose(offer.Picker, 0));
                // A bonus card goes to no one: its receiver is -1.
                if (offer.Bonus >= 0) Assert.Equal(-1, draft.Receiver(offer.Bonus));
                Assert.Equal(offer.Picker, draft.Receiver(0));
                // Passing the reveal time moves on to the next offer.
                draft.Tick(ArenaDraft.RevealSeconds + 0.01f);
            }
            Assert.All(draft.Decks, d => Assert.Equal(ArenaDraft.DeckSize, d.Count));
        }
    }
}
