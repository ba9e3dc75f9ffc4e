/*
 * Runs a two-sided deck draft over card indices into kinds until both decks hold DeckSize cards.
 * In Draft mode the sides alternate through Pick, with turn sizes cycling 1, 2, 2, 1 and a timer
 * per turn. In RngDraft mode a fixed plan of steps becomes one Offer at a time, the picker calls
 * Choose, and a reveal pause follows before the next offer. Tick drives both timers and fills the
 * turn or chooses at random when one runs out. Revision goes up whenever a pick lands or a new
 * offer appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
/// <summary>Two-sided draft of units, spells and buildings, by alternating picks or seeded random offers. No live objects or Unity.</summary>
internal sealed class ArenaDraft
{
    /// <summary>
    /// Bonus and Chosen index into Cards and stay -1 when unset; Number and Count place this step
    /// among the plan steps of the same kind.
    /// </summary>
    internal sealed class Offer { internal ArenaDraftKind Kind; internal int Picker; internal int Number, Count; internal int[] Cards; internal bool GiveRest; internal int Bonus = -1, Chosen = -1; }
    private sealed class Step { internal ArenaDraftKind Kind; internal int Picker; internal bool GiveRest, Bonus; }
    internal const int DeckSize = 8;
    internal const float TurnSeconds = 20f, RevealSeconds = 1.1f;
    internal readonly ArenaDraftMode Mode; internal readonly int First;
    internal int Turn { get; private set; }
    internal int PicksLeft { get; private set; }
    internal float Remaining { get; private set; } = TurnSeconds;
    internal float Reveal { get; private set; }
    private readonly ArenaDraftKind[] kinds; private readonly Random random;
    private readonly List<Step> plan = new List<Step>(); private int step = 0, turnIndex = 0;
    private static readonly int[] TurnSizes = { 1, 2, 2, 1 };
    internal Offer Current { get; private set; }
    internal readonly List<int>[] Decks = { new List<int>(), new List<int>() };
    internal int Revision { get; private set; }
    internal Action<int> Chosen;

    internal ArenaDraft(ArenaDraftMode mode, ArenaDraftKind[] kinds, Random random)
    {
        this.Mode = mode; this.kinds = kinds; this.random = random ?? new Random(); First = this.random.Next(2);
        if (mode == ArenaDraftMode.RngDraft)
        {
            // Nine alternating unit steps; each side gets one spell and one building step, and one spell step carries a bonus.
            int n = 9;
            for (int i = 0; i < n; i++)
                plan.Add(new Step { Kind = ArenaDraftKind.Units, Picker = i % 2 == 0 ? First : 1 - First, GiveRest = true });
            for (int side = 0; side < 2; side++)
            {
                // The loop variable is an index parity, not a side number; pickers alternate by
                // parity, so each group belongs to one picker. Indices 0–8 hold five even and four
                // odd steps, so First gets one step more.
                var idx = Enumerable.Range(0, n).Where(i => i % 2 == side).OrderBy(_ => this.random.Next()).ToArray();
                plan[idx[0]].Kind = ArenaDraftKind.Spells; plan[idx[1]].Kind = ArenaDraftKind.Buildings; plan[idx[1]].GiveRest = false;
            }
            // There are exactly two spell steps, so Next(2) always names one of them.
            plan.Where(s => s.Kind == ArenaDraftKind.Spells).ElementAt(this.random.Next(2)).Bonus = true;
            NextOffer();
        }
        else { Turn = First; PicksLeft = 1; }
    }
    internal bool Finished => Decks[0].Count >= DeckSize && Decks[1].Count >= DeckSize;
    internal bool Owned(int card) => Decks[0].Contains(card) || Decks[1].Contains(card);
    internal int Owner(int card) => Decks[0].Contains(card) ? 0 : Decks[1].Contains(card) ? 1 : -1;
    internal int Picker => Mode == ArenaDraftMode.RngDraft ? Current != null ? Current.Picker : -1 : (Finished ? -1 : Turn);
    internal bool Waiting => Reveal > 0f;
    internal bool CanPick(int side, int card) => Mode == ArenaDraftMode.Draft && !Finished && side == Turn && card >= 0 && card < kinds.Length && !Owned(card);
    internal bool Pick(int side, int card)
    {
        if (!CanPick(side, card)) return false;
        Decks[side].Add(card); PicksLeft--; Revision++;
        // The turn passes once its picks are used or the side's deck is full; otherwise only the
        // timer restarts.
        if (PicksLeft <= 0 || Decks[side].Count >= DeckSize) PassTurn(); else Remaining = TurnSeconds;
        return true;
    }
    private void PassTurn()
    {
        if (Finished) return;
        // A full opponent is skipped, so the same side keeps picking. From turnIndex 0 the order
        // runs First 1, other 2, First 2, other 1, First 1, and PicksLeft never exceeds the cards
        // a side still needs.
        int other = 1 - Turn; turnIndex++; if (Decks[other].Count < DeckSize) Turn = other;
        PicksLeft = Math.Min(TurnSizes[turnIndex % TurnSizes.Length], DeckSize - Decks[Turn].Count); Remaining = TurnSeconds;
    }

    /// <summary>Choose the current RNG Draft card for a picker. On a step that gives the rest,
    /// the first other card that is not the bonus goes to the other side.</summary>
    internal bool Choose(int side, int index)
    {
        var offer = Current;
        if (Mode != ArenaDraftMode.RngDraft || offer == null || Waiting || side != offer.Picker || index < 0 || index >= offer.Cards.Length) return false;
        offer.Chosen = index; Decks[side].Add(offer.Cards[index]);
        // A listener that throws cannot stop the pick from completing.
        try { Chosen?.Invoke(offer.Cards[index]); } catch { }
        // The handed card is the lowest index other than the chosen card and the bonus. It is
        // withheld when the other deck is full.
        if (offer.GiveRest && Decks[1 - side].Count < DeckSize)
            foreach (var card in offer.Cards.Where((_, i) => i != index && i != offer.Bonus).Take(1))
                Decks[1 - side].Add(card);
        Reveal = RevealSeconds; Revision++; return true;
    }
    /// <summary>Which side received the card at this index of the current offer, or -1.
    /// The bonus never goes to a side.</summary>
    internal int Receiver(int index)
    {
        var offer = Current;
        if (offer == null || offer.Chosen < 0) return -1;
        if (index == offer.Chosen) return offer.Picker;
        if (!offer.GiveRest || index == offer.Bonus) return -1;
        // Such an index always exists, because GiveRest needs two cards and a bonus only joins
        // offers that already had two.
        var handed = Enumerable.Range(0, offer.Cards.Length).First(i => i != offer.Chosen && i != offer.Bonus);
        return index == handed ? 1 - offer.Picker : -1;
    }

    internal void Tick(float dt)
    {
        // The check !(dt > 0f) also rejects NaN, so zero, negative or NaN steps change nothing.
        if (Finished || !(dt > 0f)) return;
        if (Reveal > 0f)
        {
            Reveal -= dt;
            if (Reveal <= 0f) { Reveal = 0f; step++; NextOffer(); }
            return;
        }
        Remaining -= dt;
        if (Remaining > 0f) return;
        if (Mode == ArenaDraftMode.RngDraft)
        {
            // A picker who times out gets a random index, which may be the bonus card.
            if (Current != null) Choose(Current.Picker, this.random.Next(Current.Cards.Length));
        }
        else
        {
            // On timeout, random free cards fill the rest of the current turn.
            var free = Enumerable.Range(0, kinds.Length).Where(c => !Owned(c)).ToArray();
            int side = Turn;
            // The loop ends once the turn passes, so a timeout never picks for the other side.
            while (Turn == side && PicksLeft > 0 && !Finished && free.Length > 0)
            {
                var left = free.Where(c => !Owned(c)).ToArray();
                if (left.Length == 0) break;
                Pick(side, left[this.random.Next(left.Length)]);
            }
            Remaining = TurnSeconds;
        }
    }
    private void NextOffer()
    {
        Current = null; Remaining = TurnSeconds;
        while (step < plan.Count)
        {
            var st = plan[step];
            // Steps whose picker is already full, or whose pool is empty, are skipped with no
            // offer.
            if (Decks[st.Picker].Count >= DeckSize) { step++; continue; }
            var cards = Build(st.Kind);
            if (cards.Length == 0) { step++; continue; }
            int bonus = -1;
            if (st.Bonus && cards.Length > 1)
            {
                // The bonus is one extra free unit; without one the offer keeps its cards.
                var extra = Enumerable.Range(0, kinds.Length).Where(c => !Owned(c) && !cards.Contains(c) && kinds[c] == ArenaDraftKind.Units).OrderBy(_ => this.random.Next()).Take(1).ToArray();
                if (extra.Length > 0) { cards = cards.Concat(extra).ToArray(); bonus = cards.Length - 1; }
            }
            // Number counts steps of this kind up to here, skipped ones included, so the second of
            // two spell steps reads 2 of 2.
            Current = new Offer { Kind = st.Kind, Picker = st.Picker, Cards = cards, Bonus = bonus,
                GiveRest = st.GiveRest && cards.Length > 1, Number = plan.Take(step + 1).Count(p => p.Kind == st.Kind), Count = plan.Count(p => p.Kind == st.Kind) };
            Revision++;
            return;
        }
        // When the plan runs out, a side still short of a full deck gets a unit offer.
        foreach (int sideToFinish in new[] { First, 1 - First })
            if (Decks[sideToFinish].Count < DeckSize)
            {
                var cards = Build(ArenaDraftKind.Units);
                // Build draws from one free pool for both sides, so an empty result here is also
                // empty for the other side.
                if (cards.Length == 0) break;
                // The new step lets the step++ after the reveal move past the plan end, so each
                // later call returns here until both decks are full or the pool is empty.
                plan.Add(new Step { Kind = ArenaDraftKind.Units, Picker = sideToFinish, GiveRest = true }); step = plan.Count - 1;
                Current = new Offer { Kind = ArenaDraftKind.Units, Picker = sideToFinish, Cards = cards, GiveRest = cards.Length > 1, Number = 1, Count = 1 };
                Revision++;
                return;
            }
    }
    /// <summary>
    /// Offers draw only unowned cards and shrink when the pool runs low; an empty array means every
    /// card is owned.
    /// </summary>
    private int[] Build(ArenaDraftKind kind)
    {
        var pool = Enumerable.Range(0, kinds.Length).Where(c => !Owned(c)).ToList();
        if (kind == ArenaDraftKind.Buildings)
        {
            // Two buildings and one unit, topped up to three cards from the rest of the pool.
            var first = pool.Where(c => kinds[c] == ArenaDraftKind.Buildings).OrderBy(_ => random.Next()).Take(2).ToArray();
            var second = pool.Where(c => kinds[c] == ArenaDraftKind.Units).OrderBy(_ => random.Next()).Take(1).ToArray();
            var cards = first.Concat(second).ToList(); if (cards.Count < 3) cards.AddRange(pool.Except(cards).OrderBy(_ => random.Next()).Take(3 - cards.Count));
            return cards.ToArray();
        }
        var pick = pool.Where(c => kinds[c] == kind).OrderBy(_ => random.Next()).Take(2).ToList();
        // With one spell left, a spell offer is that spell plus one random card of any kind.
        if (pick.Count < 2) pick.AddRange(pool.Except(pick).OrderBy(_ => random.Next()).Take(2 - pick.Count));
        return pick.ToArray();
    }
    internal static ArenaDraftKind KindOf(ArenaCardFactions factions)
    {
        // Spells wins over Buildings, so a card with both flags counts as a spell and a card with
        // neither counts as a unit.
        return (factions & ArenaCardFactions.Spells) != 0 ? ArenaDraftKind.Spells
            : (factions & ArenaCardFactions.Buildings) != 0 ? ArenaDraftKind.Buildings : ArenaDraftKind.Units;
    }
}
