using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using UnityEngine;
using UnityEngine.SceneManagement;

// A computer opponent for the Royale: it builds a deck and drafts, defends the tower
// being hit, answers units shooting a tower from across the river, and attacks when its
// gold is full. The three levels differ in reaction time, mistakes, scatter and how big
// a threat has to be before it is answered.
sealed partial class ArenaBot
{
    readonly ArenaSession session;
    // The bot is seat 1 unless told otherwise.
    internal const int Seat = 1;
    internal readonly int Side;
    /// <summary>
    /// Seats are 0 and 1, so the enemy is the other one.
    /// </summary>
    int Enemy { get { return 1 - Side; } }
    internal readonly Level Difficulty;

    internal enum Level { Easy, Normal, Hard }
    internal static Level Chosen = Level.Normal;
    static readonly string[] LevelNames = { "EASY", "NORMAL", "HARD" };
    internal static string Name(Level level) { return LevelNames[(int)level]; }

    // --- tuning, per level -------------------------------------------------------
    readonly float reaction;     // base seconds before answering a tower being hit
    readonly float checkEvery;   // seconds between considered plays
    readonly float playGap;      // floor between two plays
    readonly float mistakes;     // chance of picking at random among the top three
    readonly float scatter;      // how far off-target a dropped unit lands
    readonly float attackAt;      // gold to attack with
    readonly float answerAbove;  // a threat worth answering regardless of gold
    readonly float aggression;

    readonly System.Random random = new System.Random();

    // --- state -------------------------------------------------------------------
    float clock;
    float nextCheck;
    float nextPlay;             // not before this, whatever the gold says
    float reactAt = -1f;        // a scheduled answer to a tower being hit
    float followAt = -1f;       // support the lead unit
    int followLane;
    Unit followTank;     // the unit being chased
    Unit pushTank;       // a tank the bot sent to walk open
    int pushStage;      // 0 - heading past its own tower; 1 - on to the bridge; 2 - done
    readonly System.Collections.Generic.Dictionary<Unit, float> sniperAnswered =
        new System.Collections.Generic.Dictionary<Unit, float>();
    internal string LastReason { get; private set; }
    Unit LastUnit;

    // Damage that is already on its way to each enemy, and when it lands. Without this
    // the bot sends the same squad again while the first wave is still in the flight.
    readonly Dictionary<Unit, Vector2> incoming = new Dictionary<Unit, Vector2>();
    bool punishBroke;
    float lastBack = -99f;
    /// <summary>
    /// lastBack starts at -99, so the first push from the back is allowed at once.
    /// </summary>
    bool BackFree { get { return clock - lastBack >= 6f; } }
    internal int Plays { get; private set; }
    readonly float[] towerHealth = new float[6];

    internal ArenaBot(ArenaSession session, Level level, int side = Seat)
    {
        this.session = session;
        Difficulty = level;
        Side = side;
        switch (level)
        {
            case Level.Easy:
                reaction = 1.6f; checkEvery = 2.2f; playGap = 2.2f; mistakes = 0.35f;
                scatter = 1.8f; attackAt = 9.95f; answerAbove = 320f; aggression = 0.35f;
                break;
            case Level.Hard:
                reaction = 0.45f; checkEvery = 1.0f; playGap = 0.6f; mistakes = 0.00f;
                scatter = 0.3f; attackAt = 9.95f; answerAbove = 110f; aggression = 0.8f; punishBroke = true;
                break;
            default:
                reaction = 0.9f; checkEvery = 1.5f; playGap = 1.1f; mistakes = 0.12f;
                scatter = 0.9f; attackAt = 9.95f; answerAbove = 170f; aggression = 0.6f;
                break;
        }
    }

    // --- the deck it brings -------------------------------------------------------

    ArenaBotCard[] catalogue;
    float medianHealth;

    ArenaBotCard[] Catalogue
    {
        get
        {
            // The catalogue and the median are computed once, on first use, from the roster at
            // that moment.
            if (catalogue != null) return catalogue;
            catalogue = ArenaBotCards.Classify(session.BotRoster);
            // Only troops with known member health count. The upper middle element is used, so for
            // 4 healths sorted 80, 100, 150, 300 the median is 150.
            float[] healths = catalogue.Where(c => c.Troop && c.MemberHealth > 0).Select(c => c.MemberHealth).OrderBy(h => h).ToArray();
            // 100 is the fallback when the roster has no such troop. The tank threshold and the
            // answer size both scale from this value.
            medianHealth = healths.Length > 0 ? healths[healths.Length / 2] : 100f;
            return catalogue;
        }
    }

    internal void BuildDeck(ArenaDeckSelection deck)
    {
        ArenaBotCard[] all = Catalogue;
        // Costs are read from the roster before any total is taken. BuildDeck is the only place
        // here that sets them.
        foreach (ArenaBotCard card in all) card.Cost = session.BotRoster.CostFor(card.Blueprint);
        int[] order = Enumerable.Range(0, all.Length).OrderBy(i => random.Next()).ToArray();
        List<int> chosen = new List<int>();
        // A deck that cannot answer a spell, or has nothing for a tower, is a deck that
        // loses - so those two slots are filled first.
        foreach (ArenaBotRole need in new[] { ArenaBotRole.Spell, ArenaBotRole.Siege })
            foreach (int i in order)
                if (all[i].Is(need) && (need != ArenaBotRole.Spell || all[i].DamageSpell)) { chosen.Add(i); break; }
        foreach (int i in order)
            if (chosen.Count < 8 && !chosen.Contains(i)) chosen.Add(i);

        // The average cost is what keeps a deck honest: a deck of cheap cards spends its
        // whole life broke, and a deck of expensive ones dies before it acts.
        double total = chosen.Sum(i => (double)all[i].Cost);
        double low = chosen.Count * 2.5, high = chosen.Count * 4.5;
        // The loop runs until the total sits strictly inside the bounds. For 8 cards that is an
        // average cost above 2.5 and below 4.5, meaning a total between 20 and 36 exclusive.
        while (total <= low || total >= high)
        {
            int swapOut = -1, swapIn = -1;
            // Each pass makes the single swap that moves the total furthest in the needed
            // direction: up when it is too low, down when it is too high. When no swap improves on
            // the current total, swapOut stays -1 and the loop stops, so an unreachable range
            // cannot loop forever.
            double best = total;
            for (int at = 0; at < chosen.Count; at++)
            {
                ArenaBotCard card = all[chosen[at]];
                foreach (int i in order)
                {
                    if (chosen.Contains(i)) continue;
                    // The deck's only damage spell may be swapped out only for another damage
                    // spell, so the slot filled first is never lost.
                    if (card.DamageSpell && !all[i].DamageSpell && chosen.Count(c => all[c].DamageSpell) == 1) continue;
                    // The same rule applies to the deck's only siege card.
                    if (card.Is(ArenaBotRole.Siege) && !all[i].Is(ArenaBotRole.Siege) && chosen.Count(c => all[c].Is(ArenaBotRole.Siege)) == 1) continue;
                    double next = total + all[i].Cost - card.Cost;
                    if (total <= low ? next > best : next < best) { best = next; swapOut = at; swapIn = i; }
                }
            }
            if (swapOut < 0) break;
            chosen[swapOut] = swapIn;
            total = best;
        }
        deck.Cards.Clear();
        // The deck is shuffled again so that the cards picked first for their role do not always
        // lead.
        deck.Cards.AddRange(chosen.OrderBy(i => random.Next()));
        Note("deck: " + string.Join(", ", deck.Cards.Select(i => all[i].Blueprint.Name)));
    }

    internal void DraftPick(ArenaDraft draft)
    {
        // Picks only on the bot's own turn. It also waits until the draft timer has dropped to 19
        // s or below, which gives the pick a delay rather than an instant choice.
        if (draft.Picker != Side || draft.Waiting || draft.Finished || draft.Remaining > 19f) return;
        ArenaBotCard[] all = Catalogue;
        List<int> deck = draft.Decks[Side];
        bool needsSiege = !deck.Any(i => all[i].Is(ArenaBotRole.Siege));
        bool needsAnswer = !deck.Any(i => all[i].DamageSpell);
        double total = deck.Sum(i => session.BotRoster.CostFor(all[i].Blueprint));

        ArenaDraft.Offer offer = draft.Current;
        // With an offer, the choice is limited to the offered cards. Without one, any card the
        // draft still allows can be picked.
        IEnumerable<int> options = offer != null ? (IEnumerable<int>)offer.Cards : Enumerable.Range(0, all.Length).Where(i => draft.CanPick(Side, i));
        int best = -1; double bestScore = double.NegativeInfinity;
        foreach (int option in options)
        {
            double average = (total + session.BotRoster.CostFor(all[option].Blueprint)) / (deck.Count + 1);
            // The random part is worth at most 1. A missing siege card adds 10 and a missing
            // damage spell adds 8, so those needs always win. A cost average of 4.5 costs 0.65
            // points.
            double score = random.NextDouble() - 0.65 * Math.Abs(average - 3.5);
            if (needsSiege && all[option].Is(ArenaBotRole.Siege)) score += 10;
            if (needsAnswer && all[option].DamageSpell) score += 8;
            // On the last pick, a card that leaves the deck's average cost outside
            // the range is held against it.
            if (deck.Count == 7 && (average <= 2.5 || average >= 4.5)) score -= 7;
            if (score > bestScore) { bestScore = score; best = option; }
        }
        // With no options, such as an empty offer, nothing is picked.
        if (best < 0) return;
        if (offer == null) draft.Pick(Side, best);
        else draft.Choose(Side, Array.IndexOf(offer.Cards, best));
    }

    internal void MatchStarted()
    {
        // The first check comes 1.5 s into the match and the first play no earlier than 2 to 3 s,
        // so the bot does not act on the opening frame.
        clock = 0f; nextCheck = 1.5f; nextPlay = 2f + (float)random.NextDouble();
        reactAt = followAt = -1f; followTank = null;
        ArenaMatchRules rules = session.BotMatch;
        // Tower health is seeded from the rules, so the first tick does not read the starting
        // values as damage.
        for (int index = 0; index < 6; index++) towerHealth[index] = rules.Health[index];
        Note("match started (" + Name(Difficulty) + ")");
    }

    // --- the eyes ---------------------------------------------------------------

    // A unit the enemy plays is answered after the level's reaction time, with some
    // jitter; a spell is not.
    internal void EnemyPlayed(Landfall.TABS.UnitBlueprint blueprint, Vector3 point)
    {
        // A spell gets no answer, because its effect is already over by the time any answer would
        // land.
        if (ArenaSpellUnits.Is(blueprint)) return;
        float again = reaction * (0.7f + 0.6f * (float)random.NextDouble());
        // Only moves the answer earlier. The jitter spans 0.7 to 1.3 of the reaction, so at easy
        // it falls between 1.12 and 2.08 s.
        if (reactAt < 0f || clock + again < reactAt) reactAt = clock + again;
    }

    internal void Tick(float dt)
    {
        // This also rejects NaN, because every comparison with NaN is false. Without it the clock
        // could become NaN and no timer would ever fire again.
        if (!(dt > 0f)) return;
        clock += dt;
        ArenaMatchRules rules = session.BotMatch;
        // A tower losing health is answered sooner when nothing of ours stands by it.
        for (int index = Side * 3; index < Side * 3 + 3; index++)
        {
            // The 0.5 margin keeps tiny float drift from counting as a hit. An answer already
            // scheduled is not pushed back by later hits.
            if (rules.Health[index] < towerHealth[index] - 0.5f && reactAt < 0f)
                reactAt = clock + reaction * (Defended(TowerCentre(index), 9f) ? 1f : 0.5f);
            // The snapshot is taken every tick, so a hit is only noticed as a drop since the
            // previous tick.
            towerHealth[index] = rules.Health[index];
        }
        PushProgress();
        if (followAt >= 0f && clock >= followAt)
        {
            followAt = -1f;
            Support();
        }
        bool react = reactAt >= 0f && clock >= reactAt;
        bool full = rules.Gold[Side] >= attackAt;
        // A check goes ahead only when an answer is due, the periodic check is due, or gold is
        // full and the play floor has passed. Full gold skips the wait for the next check but
        // never the floor.
        if (!react && clock < nextCheck && !(full && clock >= nextPlay)) return;
        // The play floor holds even for a due reaction. The reaction is not cleared here, so it
        // stays pending and fires on the first tick after the floor passes.
        if (clock < nextPlay) return;
        if (react) reactAt = -1f;
        // The next check is spaced by checkEvery times a factor from 0.8 to 1.2. At normal, 1.5 s
        // gives 1.2 to 1.8 s, so the bot does not act on a fixed beat.
        nextCheck = clock + checkEvery * (0.8f + 0.4f * (float)random.NextDouble());
        // This short floor is set before Think. A successful Play raises it to the level's
        // playGap, so 0.45 s only applies when the check ends without a play.
        nextPlay = clock + 0.45f;
        Think();
    }

    /// <summary>
    /// Our own half is where x times Sign is positive. Seat 0 defends negative x and seat 1
    /// positive x.
    /// </summary>
    float Sign { get { return Side == 0 ? -1 : 1; } }

    /// <summary>
    /// Exactly zero counts as the right lane, 1.
    /// </summary>
    static int Lane(float z) { return z < 0f ? -1 : 1; }

    void Scan()
    {
        enemies.Clear(); mine.Clear();
        List<Unit> all = World.Active?.GetExistingManager<TeamSystem>()?.GetAllUnits();
        if (all == null) return;
        Scene scene = session.gameObject.scene;
        foreach (Unit unit in all)
        {
            if (!unit || !unit.data || unit.data.Dead || !unit.data.mainRig) continue;
            if (unit.gameObject.scene != scene) continue;
            if (unit.isUnitCopy) continue;
            if (ArenaPreviewNative.IsSample(unit)) continue;
            if (unit.GetComponent<ArenaTower>())
                continue;
            if (ArenaTowerDefender.Is(unit))
                continue;
            if (unit.GetComponent<ArenaSpellBody>())
                continue;
            Seen seen = new Seen
            {
                Unit = unit, At = unit.data.mainRig.position, Velocity = unit.data.mainRig.velocity,
                Health = unit.data.health, Max = unit.data.maxHealth,
                Ranged = unit.api && unit.api.IsRangedUnit,
                Siege = MelneRenLocal.BuildingKinds.OnlyBuildings(unit),
                Building = ArenaSpellStructure.Is(unit),
            };
            ArenaPlaceableBuilding placed = unit.GetComponent<ArenaPlaceableBuilding>();
            if (placed) seen.At = placed.BodyBounds.center;
            ((int)unit.Team == Side ? mine : enemies).Add(seen);
        }
    }

    ArenaTower Tower(int index)
    {
        // Returns null when the tower is missing. Callers treat a centre at the origin as the
        // fallback.
        foreach (ArenaTower tower in session.Towers) if (tower && tower.Index == index) return tower;
        return null;
    }

    // The match tells the truth about whether a tower stands.
    bool Standing(int index)
    {
        ArenaTower tower = Tower(index);
        // A tower only counts as standing while the object exists, is not marked destroyed and has
        // health left in the match rules.
        return tower && !tower.Destroyed && session.BotMatch.Health[index] > 0;
    }

    Vector3 TowerCentre(int index)
    {
        ArenaTower tower = Tower(index);
        return tower ? tower.DamageBounds.center : Vector3.zero;
    }

    float LaneZ(int lane)
    {
        for (int index = Side * 3 + 1; index < Side * 3 + 3; index++)
        {
            ArenaTower tower = Tower(index);
            if (tower && Lane(tower.DamageBounds.center.z) == lane) return tower.DamageBounds.center.z;
        }
        // Used when neither side tower of ours on that lane can be found. The only indices
        // searched are the two side towers, Side × 3 + 1 and Side × 3 + 2.
        return lane * 7.27f;
    }

    int TargetTower(Vector3 at)
    {
        // Only our standing towers are considered. It returns -1 when none stand, and callers
        // treat that as no target.
        int best = -1; float bestDistance = float.MaxValue;
        for (int index = Side * 3; index < Side * 3 + 3; index++)
        {
            if (!Standing(index)) continue;
            float distance = Flat(TowerCentre(index), at);
            if (distance < bestDistance) { bestDistance = distance; best = index; }
        }
        return best;
    }

    // troops of ours standing near a point
    bool Defended(Vector3 at, float radius)
    {
        foreach (Seen defence in mine)
            if (!defence.Building && Flat(defence.At, at) < radius) return true;
        return false;
    }

    /// <summary>
    /// Distance on the ground plane only. Height differences are ignored everywhere this is used.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) { return new Vector2(a.x - b.x, a.z - b.z).magnitude; }

    // The value of an incoming attack, per lane. An enemy counts once it is on our half,
    // and partly while it is still close and walking towards it.
    Threat FindThreat()
    {
        Threat worst = null;
        foreach (int lane in new[] { -1, 1 })
        {
            float value = 0f, weight = 0f; Vector3 centre = Vector3.zero, velocity = Vector3.zero;
            Seen lead = default(Seen); bool hasLead = false;
            foreach (Seen enemy in enemies)
            {
                if (enemy.Building || Lane(enemy.At.z) != lane) continue;
                float progress = enemy.At.x * Sign;
                // Full weight once across the centre line onto our half. Within 6 short of it, a
                // unit counts at 0.6 only while walking towards us faster than 0.3.
                float here = progress > 0f ? 1f : (progress > -6f && enemy.Velocity.x * Sign > 0.3f ? 0.6f : 0f);
                if (here <= 0f) continue;
                // A ranged unit counts 1.2×, a siege unit 1.5×, and both together 1.8×. For
                // example, a 400 health ranged siege unit fully on our half is worth 720.
                float threat = enemy.Health * here * (enemy.Ranged ? 1.2f : 1f) * (enemy.Siege ? 1.5f : 1f);
                value += threat; weight += threat;
                centre += enemy.At * threat; velocity += enemy.Velocity * threat;
                // The lead is the unit with the highest maximum health, not the one furthest
                // forward.
                if (!hasLead || enemy.Max > lead.Max) { lead = enemy; hasLead = true; }
            }
            if (!hasLead || value <= 0f) continue;
            // One heavy unit and nothing else is a tank; the same health spread over
            // several units is a swarm, and that is answered differently.
            float clusterHealth = 0;
            int cluster = 0;
            foreach (Seen enemy in enemies)
            {
                // The cluster counts every non-building enemy within 3.2 of the weighted centre,
                // from either lane.
                if (enemy.Building || Flat(enemy.At, centre / weight) >= 3.2f) continue;
                cluster++;
                clusterHealth += enemy.Health;
            }
            Threat t = new Threat
            {
                Lane = lane, Value = value, Centre = centre / weight, Velocity = velocity / weight, Lead = lead,
                Cluster = cluster, ClusterHealth = clusterHealth,
                Tank = lead.Max >= Mathf.Max(medianHealth * 1.8f, medianHealth + 250f),
                Ranged = enemies.Any(e => !e.Building && Flat(e.At, centre / weight) < 3.2f && e.Ranged),
                Siege = enemies.Any(e => !e.Building && Flat(e.At, centre / weight) < 3.2f && e.Siege),
                Defence = mine.Where(m => !m.Building && Flat(m.At, centre / weight) < 8f).Sum(m => m.Health),
            };
            // Only the heavier lane is returned, so only one lane is answered at a time.
            if (worst == null || t.Value > worst.Value) worst = t;
        }
        return worst;
    }

    // --- the hand it currently holds ------------------------------------------

    List<Option> Hand()
    {
        List<Option> hand = new List<Option>();
        for (int slot = 0; slot < 4; slot++)
        {
            int deckIndex = session.BotHandCard(Side, slot);
            ArenaBotCard[] all = Catalogue;
            // An empty slot or an out-of-range index is skipped, so the hand can hold fewer than 4
            // options.
            if (deckIndex < 0 || deckIndex >= all.Length) continue;
            hand.Add(new Option { Slot = slot, Card = all[deckIndex] });
        }
        return hand;
    }

    double Gold { get { return session.BotMatch.Gold[Side]; } }
    /// <summary>
    /// Assumes one gold per 2.8 s at a multiplier of 1. This is only used to estimate how long a
    /// wait for gold will take.
    /// </summary>
    float GoldPerSecond { get { return session.BotMatch.GoldMultiplier / 2.8f; } }

    // --- the decision ------------------------------------------------------------

    void Think()
    {
        Scan();
        List<Option> hand = Hand();
        if (hand.Count == 0) return;

        Threat threat = FindThreat();
        bool defend = threat != null
                      && (threat.Value > answerAbove || threat.Tank || threat.Siege)
                      && threat.Defence < threat.Value * 1.1f;

        // An enemy shooting one of our towers from its own half is answered first,
        // unless a large threat is already on its way.
        Seen sniper = FindSniper();
        // A sniper is answered ahead of a threat unless the threat is 600 or more.
        if (sniper.Unit && (!defend || threat.Value < 600))
            if (AnswerSniper(sniper, hand)) return;

        // an immediate answer is worth more than hoarded gold
        if (defend && Defend(threat, hand)) return;

        if (Opportunity(hand)) return;

        // While a pushed tank is still on its way, the gold is saved for its support.
        if (pushTank && pushStage < 2 && Gold < 9.95) return;

        // At hard, an enemy with its gold spent is attacked before the bot's own gold
        // is full.
        bool enemyBroke = punishBroke && session.BotMatch.Gold[Enemy] <= 2.5 && Gold >= 5;
        // The conditional and binds tighter than or, so this means defend, or (short of gold and
        // the enemy is not broke).
        if (defend || Gold < attackAt && !enemyBroke) return;

        Note("attack at " + Gold.ToString("0.0") + " gold" + (Gold < attackAt ? " (enemy broke)" : ""));
        Attack(hand);
    }

    // --- answering a threat -------------------------------------------------------

    // Plays the best answer in hand. When it cannot afford it yet, it waits for the gold
    // if that is quick and the tower is not badly hurt; otherwise the best affordable
    // answer goes.
    bool Defend(Threat t, List<Option> hand)
    {
        // Cards costing more than the threat is worth count against themselves.
        float need = Mathf.Max(60f, medianHealth / 2f);
        float force = t.Value / need;
        for (int index = 0; index < hand.Count; index++)
        {
            Option option = hand[index];
            // Only the cost above force plus 1 is penalised, at a quarter per point. With a force
            // of 4, a 7-cost card scores its value over 1.5.
            option.Score = DefendScore(option.Card, t) / (1f + Mathf.Max(0f, (float)option.Card.Cost - force - 1f) * 0.25f);
            hand[index] = option;
        }
        // Cards scoring zero, such as heals and economy buildings, are never used as an answer.
        List<Option> ranked = hand.Where(o => o.Score > 0).OrderByDescending(o => o.Score).ToList();
        if (ranked.Count == 0) return false;
        Option option2 = Choose(ranked);

        if (option2.Card.Cost > Gold)
        {
            // The wait for the card is estimated from the current income.
            float wait = (float)(option2.Card.Cost - Gold) / GoldPerSecond;
            int target = TargetTower(t.Centre);
            // The thresholds assume 3000 health for the king tower, index 0 in each triple, and
            // 1750 for the others. A tower above 35% of that is considered healthy.
            bool healthy = target < 0 || session.BotMatch.Health[target] > (target % 3 == 0 ? 3000 : 1750) * 0.35f;
            // Waiting reschedules the reaction for when the gold should be there. It returns true
            // so that nothing else is played in the meantime.
            if (wait < 2f && healthy) { reactAt = clock + wait + 0.05f; return true; }
            // The reinforcement is not affordable - the best card that is goes instead,
            // because standing still is what lost the lane.
            List<Option> affordable = ranked.Where(o => o.Card.Cost <= Gold).ToList();
            if (affordable.Count == 0) return false;
            // ranked is sorted by score, so this is the best affordable card. This choice skips
            // the random mistake.
            option2 = affordable[0];
        }

        string why = "defend " + (t.Lane < 0 ? "left" : "right") + " vs " + Describe(t);
        Vector3? at = DefendPoint(option2.Card, t);
        if (at.HasValue && Play(option2, at.Value, why)) return true;
        // when that cannot be placed, any other affordable answer
        foreach (Option cheap in ranked)
        {
            if (cheap.Slot == option2.Slot) continue;
            if (cheap.Card.Cost > Gold) continue;
            Vector3? spot = DefendPoint(cheap.Card, t);
            if (spot.HasValue && Play(cheap, spot.Value, why)) return true;
        }
        return false;
    }

    static string Describe(Threat t)
    {
        return (t.Tank ? "tank " : "") + (t.Siege ? "siege " : "") + (t.Cluster >= 3 ? "swarm " : "") + (t.Ranged ? "ranged " : "") + "(" + t.Value.ToString("0") + ")";
    }

    float DefendScore(ArenaBotCard c, Threat t)
    {
        if (c.Is(ArenaBotRole.HealSpell)) return 0f;                 // heals troops, never stops anything

        if (c.Is(ArenaBotRole.Spell))
        {
            // A rolling spell or a bomb is only used once the threat is well into our half.
            if (c.Is(ArenaBotRole.RollingSpell) || ArenaBombUnits.Is(c.Blueprint))
                if (t.Centre.x * Sign < 2f) return 0f;

            // The spell is scored by what it would hit where it lands, ahead of the threat.
            int hit;
            float other = SpellValue(c, t.Centre + t.Velocity * 1.2f, out hit);
            // A spell is kept only if it hits at least 2 units for 70 per cost point, or deals 150
            // per cost point on any number of hits. At cost 4 those are 280 and 600.
            if ((hit < 2 || other < c.Cost * 70f) && other < c.Cost * 150f) return 0f;
            // Value per cost point, scaled by 60. 600 value at cost 4 scores 2.5, which is in the
            // same range as the troop scores below.
            return other / Mathf.Max(1f, (float)c.Cost) / 60f;
        }

        if (c.Is(ArenaBotRole.DefenceBuilding))
        {
            // A defence building is best against a tank or a siege unit.
            if (!t.Tank && !t.Siege) return 1.4f;
            return 3.2f;
        }
        if (c.Is(ArenaBotRole.EconomyBuilding)) return 0f;
        if (c.Is(ArenaBotRole.SpawnerBuilding)) return 0.8f;
        if (c.Is(ArenaBotRole.Siege)) return 0f;
        if (c.Harmless) return 0f;

        // A unit answers the threat's shape, not merely its size: a tank is answered by a
        // swarm or by melee and ranged units, a ranged unit by anything that gets into
        // its range quickly.
        float score = 0f;
        if (c.Is(ArenaBotRole.Swarm)) score = Mathf.Max(score, t.Tank ? 3.0f : (t.Cluster >= 3 ? 0.6f : 1.6f));
        if (c.Is(ArenaBotRole.Tank)) score = Mathf.Max(score, t.Ranged ? 2.2f : 1.5f);
        if (c.Is(ArenaBotRole.Melee)) score = Mathf.Max(score, t.Ranged ? 2.5f : (t.Siege ? 2.4f : 2.0f));
        if (c.Is(ArenaBotRole.Ranged)) score = Mathf.Max(score, t.Tank ? 2.0f : (t.Cluster >= 3 && !c.Is(ArenaBotRole.Swarm) ? 1.6f : 1.5f));
        return score;
    }

    // Where a card is worth putting, for that threat.
    Vector3? DefendPoint(ArenaBotCard c, Threat t)
    {
        int target = TargetTower(t.Centre);
        if (target < 0) return null;
        Vector3 tower = TowerCentre(target);
        float laneZ = LaneZ(t.Lane);
        bool across = t.Centre.x * Sign > 2f;

        if (c.Is(ArenaBotRole.Spell))
        {
            // A spell is aimed where the threat will be; a rolling one just ahead of it.
            Vector3 aim = t.Centre + t.Velocity * 1.2f;
            if (c.Is(ArenaBotRole.RollingSpell))
                aim = new Vector3(t.Centre.x + Sign * 2.5f, t.Centre.y, t.Centre.z);
            return aim;
        }

        // A building goes beside the tower when the threat is already near it, otherwise
        // in our own half towards the lane.
        if (c.IsBuilding)
        {
            // When the threat is within 6 of the tower's line, the building goes 4 behind the
            // tower, pulled 40% towards the centre line.
            if (t.Centre.x * Sign > tower.x * Sign - 6f) return new Vector3(tower.x - Sign * 4f, tower.y, Mathf.Lerp(tower.z, 0f, 0.4f));
            return new Vector3(Sign * 7.5f, tower.y, laneZ * 0.4f);
        }
        // A ranged unit is no answer standing next to our own tower: it needs to stand
        // where its own shooting reaches the threat, so this is a search over the points
        // it could hold.
        if (c.Is(ArenaBotRole.Ranged)) return RangedDefence(c, t, tower, laneZ);

        if (across)
        {
            Vector3 forward = tower - t.Centre; forward.y = 0;
            // Meets the threat on its way to the tower, up to 2.5 ahead of it and never past the
            // halfway point.
            Vector3 spot = t.Centre + forward.normalized * Mathf.Min(2.5f, forward.magnitude * 0.5f);
            return spot;
        }
        // In front of our own tower, on the lane.
        return new Vector3(Sign * 4.2f, tower.y, laneZ);
    }

    // Where a ranged unit should hold to answer this threat: close enough for its own
    // shooting to land while keeping its distance from enemy troops.
    Vector3? RangedDefence(ArenaBotCard card, Threat threat, Vector3 tower, float laneZ)
    {
        // Where the threat will be met.
        Vector3 contact = threat.Centre + Vector3.ClampMagnitude(threat.Velocity, 3f);
        // The reach is never under 6. The ideal distance is 78% of the reach, capped at 12, so a
        // 10-reach unit aims to stand 7.8 away.
        float reach = Mathf.Max(6f, card.Range);
        float ideal = Mathf.Min(12f, reach * 0.78f);
        float best = float.NegativeInfinity;
        Vector3? choice = null;
        bool Consider(float x, float z)
        {
            // 12.1 is the drop height used for every placement here; Play uses the same value.
            Vector3 p = new Vector3(x, 12.1f, z);
            // Spots where the troop cannot be placed are skipped. When every spot fails, the
            // result is null.
            if (!session.CanPlaceTroop(Side, card.Blueprint, p)) return false;
            float reach2 = Flat(contact, p);
            // Points are lost per unit of distance from the ideal, and four times as fast once the
            // spot is past the reach.
            float score = -Mathf.Abs(reach2 - ideal) * 0.35f - Mathf.Max(0f, reach2 - reach) * 2f;
            float nearest = reach2;
            foreach (Seen e in enemies)
                if (!e.Building && !e.Siege) nearest = Mathf.Min(nearest, Flat(p, e.At));
            // Standing closer to an enemy troop than 5, or the ideal if smaller, is penalised at 2
            // per unit.
            score -= Mathf.Max(0f, Mathf.Min(ideal, 5f) - nearest) * 2f;
            // Shooting across the tower or one of our troops keeps the threat off them.
            if (BetweenOn(contact, p, tower) || mine.Exists(e => BetweenOn(contact, p, e.At))) score += 2f;
            // A spot that also reaches an enemy in the other lane is worth more.
            foreach (Seen e in enemies)
                if (!e.Building && Lane(e.At.z) != threat.Lane && Flat(p, e.At) < reach) { score += 2f; break; }
            if (score > best) { best = score; choice = p; }
            return true;
        }
        // Around our own tower first, where the tower helps.
        Consider(tower.x + Sign * 4.5f, laneZ);
        Consider(tower.x - Sign * 4.5f, laneZ);
        Consider(tower.x - Sign * 3.5f, laneZ * 0.45f);
        Consider(Sign * 6f, laneZ * 0.15f);
        // Then in line with the tower, towards the middle.
        Consider(tower.x, laneZ * 0.3f);
        return choice;
    }

    // Whether body lies close to the line from p towards contact, between the two.
    static bool BetweenOn(Vector3 contact, Vector3 p, Vector3 body)
    {
        Vector3 line = contact - p; line.y = 0f;
        Vector3 offset = body - p; offset.y = 0f;
        // along is the body's fractional position along the line from p to contact. Projecting
        // onto a zero-length line is guarded by the 0.01 floor.
        float along = Vector3.Dot(offset, line) / Mathf.Max(0.01f, line.sqrMagnitude);
        // The body must lie between 8% and 94% of the way, and within 2.5 of the line, since 6.25
        // is 2.5 squared.
        return along > 0.08f && along < 0.94f && (offset - line * along).sqrMagnitude < 6.25f;
    }

    // --- opportunity -------------------------------------------------------------

    bool Opportunity(List<Option> hand)
    {
        // First the damage spells, when together they can bring a tower down.
        if (SpellCycle(hand)) return true;

        // Then a heal for our troops that are fighting.
        if (HealSpell(hand)) return true;

        // a healer behind a tank of ours
        if (HealerForTank(hand)) return true;

        // Each affordable area spell that can be cast anywhere is tried in hand order. The first
        // one to find a use is played.
        foreach (Option area in hand.Where(o => o.Card.Is(ArenaBotRole.AreaSpell) && o.Card.Cost <= Gold && ArenaSpellPlacement.Anywhere(o.Card.Blueprint)))
        {
            // A tower low enough for this spell is finished off; easy does so half the time.
            for (int index = Enemy * 3; index < Enemy * 3 + 3; index++)
                if (Standing(index) && session.BotMatch.Health[index] <= area.Card.SpellDamage * 0.6f)
                    if (Difficulty != Level.Easy || random.NextDouble() < 0.5)
                        return Play(area, TowerCentre(index), "finish tower " + index);

            // Otherwise the spell goes where it is worth enough.
            float value;
            Vector3 best = BestSpell(area.Card, out value, out int hits);
            // The and binds first. Either 2 or more hits worth at least the larger of 250 and 100
            // per cost point, or any hits worth 170 per cost point.
            if (hits >= 2 && value >= Mathf.Max(250f, (float)area.Card.Cost * 100f) || value >= area.Card.Cost * 170f)
                return Play(area, best, "spell value: " + hits + " targets (" + value.ToString("0") + ")");
        }
        return false;
    }

    // The card a unit was played from.
    ArenaBotCard CardOf(Unit u)
    {
        Landfall.TABS.UnitBlueprint b = u ? u.unitBlueprint : null;
        if (!b) return null;
        foreach (ArenaBotCard card in Catalogue) if (card.Blueprint == b) return card;
        return null;
    }

    // Whether an enemy is close enough to be fighting there.
    bool Fighting(Vector3 at)
    {
        return enemies.Any(e => Flat(e.At, at) < 7f);
    }

    // A heal spell goes where our fighting troops are missing the most health, tanks
    // counting more, and only when enough is missing.
    bool HealSpell(List<Option> hand)
    {
        // Heals are spaced at least 4 s apart. The timer is set before the play is attempted, so a
        // failed placement also waits.
        if (clock - lastHeal < 4f) return false;
        Option heal = hand.Where(o => o.Card.Is(ArenaBotRole.HealSpell) && o.Card.Cost <= Gold && ArenaSpellPlacement.Anywhere(o.Card.Blueprint)).FirstOrDefault();
        // FirstOrDefault on a struct list gives a default Option, so a null Card means no heal was
        // found.
        if (heal.Card == null) return false;
        float radius = Mathf.Max(1.5f, heal.Card.SpellRadius);
        Vector3 best = new Vector3(); float bestMissing = 0f; int bestCount = 0;
        foreach (Seen m in mine)
        {
            if (m.Building || !Fighting(m.At)) continue;
            Vector3 at = m.At + m.Velocity * 0.8f;
            float missing = 0f; int count = 0;
            foreach (Seen other in mine)
            {
                if (other.Building || Flat(other.At, at) > radius) continue;
                float need = Mathf.Max(0f, other.Max - other.Health);
                if (need < 1f) continue;
                ArenaBotCard card = CardOf(other.Unit);
                // Missing health on a tank card counts 1.5×.
                missing += need * (card != null && card.Is(ArenaBotRole.Tank) ? 1.5f : 1f);
                count++;
            }
            if (missing > bestMissing) { bestMissing = missing; best = at; bestCount = count; }
        }
        // At least 300 missing health, and at least 90 per cost point, must be there to heal.
        if (bestMissing < Mathf.Max(300f, (float)heal.Card.Cost * 90f)) return false;
        lastHeal = clock;
        return Play(heal, best, "heal " + bestCount + " fighting troops (" + bestMissing.ToString("0") + " missing)");
    }

    // A tank of ours gets a healer close behind it, once per tank.
    bool HealerForTank(List<Option> hand)
    {
        Option healer = hand.Where(o => o.Card.Harmless && o.Card.Cost <= Gold).FirstOrDefault();
        if (healer.Card == null) return false;
        // Dead or destroyed units are removed from the set of escorted tanks.
        escorted.RemoveWhere(u => !u || !u.data || u.data.Dead);
        foreach (Seen lead in mine.OrderByDescending(m => m.Max))
        {
            if (lead.Building || escorted.Contains(lead.Unit)) continue;
            ArenaBotCard card = CardOf(lead.Unit);
            if (card == null || !card.Is(ArenaBotRole.Tank)) continue;
            Vector3 at = lead.At + new Vector3(Sign * 3f, 0, 0);
            // The healer never goes closer than 4 to the river on our half.
            if (at.x * Sign < 4f) at = new Vector3(Sign * 4.2f, at.y, LaneZ(Lane(lead.At.z)));
            // A failed placement ends the search rather than trying the next tank.
            if (!Play(healer, at, "healer behind tank " + lead.Unit.unitBlueprint.Name)) return false;
            escorted.Add(lead.Unit);
            return true;
        }
        return false;
    }

    // The health an enemy has left once the damage already on its way has landed.
    float Remaining(Seen e)
    {
        Vector2 flight;
        // Pending damage only counts before its expiry time, and the result is never below zero. A
        // unit already covered by earlier spells therefore adds little or nothing to a new spell's
        // value.
        return incoming.TryGetValue(e.Unit, out flight) && flight.y > clock ? Mathf.Max(0f, e.Health - flight.x) : e.Health;
    }

    float SpellValue(ArenaBotCard c, Vector3 centre, out int hits)
    {
        hits = 0; float value = 0f;
        float reach = c.SpellRadius;
        foreach (Seen e in enemies)
        {
            if (Flat(e.At, centre) > reach + (e.Building ? 1.2f : 0.2f)) continue;
            // It will not land on a unit that is already on its way down to one spell.
            float left = Remaining(e);
            // Units that earlier spells are expected to finish off are neither valued nor counted
            // as hits.
            if (left <= 0) continue;
            value += Mathf.Min(left, c.SpellDamage);
            hits++;
        }
        for (int index = Enemy * 3; index < Enemy * 3 + 3; index++)
        {
            if (!Standing(index)) continue;
            Vector3 body = Tower(index).DamageBounds.ClosestPoint(centre);
            if (Flat(body, centre) > reach) continue;
            // Tower hits are capped at the tower's remaining health and weighted 1.2×.
            value += Mathf.Min(session.BotMatch.Health[index], TowerDamage(c)) * 1.2f;
            hits++;
        }
        return value;
    }

    Vector3 BestSpell(ArenaBotCard c, out float value, out int hits)
    {
        Vector3 best = Vector3.zero; value = 0f; hits = 0;
        List<Vector3> centres = new List<Vector3>();
        foreach (Seen enemy in enemies)
        {
            // Buildings are aimed at where they stand; moving units at where they will be in 1.2
            // s.
            Vector3 at = enemy.Building ? enemy.At : enemy.At + enemy.Velocity * 1.2f;
            centres.Add(at);
            for (int index = Enemy * 3; index < Enemy * 3 + 3; index++)
            {
                if (!Standing(index)) continue;
                Vector3 body = Tower(index).DamageBounds.ClosestPoint(at);
                // A point halfway to a nearby tower is also tried, so one cast can catch both the
                // unit and the tower.
                if (Flat(body, at) < c.SpellRadius * 1.8f) centres.Add(Vector3.Lerp(at, body, 0.5f));
            }
        }
        foreach (Vector3 centre in centres)
        {
            float v; int h;
            v = SpellValue(c, centre, out h);
            if (v > value) { value = v; hits = h; best = centre; }
        }
        return best;
    }

    static float TowerDamage(ArenaBotCard c)
    {
        // Towers take 60% of a spell's listed damage, and all tower sums here use this share.
        return c.SpellDamage * 0.6f;
    }

    // When the damage spells in hand, with the next card, can bring a tower down, the
    // cheapest affordable one is cast on the weakest such tower.
    bool SpellCycle(List<Option> hand)
    {
        List<Option> dealers = hand.Where(o => o.Card.DamageSpell && ArenaSpellPlacement.Anywhere(o.Card.Blueprint)).ToList();
        if (dealers.Count == 0) return false;
        float total = dealers.Sum(o => TowerDamage(o.Card));
        int next = session.BotNextCard(Side);
        ArenaBotCard[] all = Catalogue;
        // Counts the next card in the cycle when it is a damage spell that can be cast anywhere.
        if (next >= 0 && next < all.Length && all[next].DamageSpell && ArenaSpellPlacement.Anywhere(all[next].Blueprint)) total += TowerDamage(all[next]);
        int weakest = -1; float weakestLeft = float.MaxValue;
        for (int index = Enemy * 3; index < Enemy * 3 + 3; index++)
        {
            if (!Standing(index)) continue;
            float left = session.BotMatch.Health[index];
            if (left <= total && left < weakestLeft) { weakestLeft = left; weakest = index; }
        }
        if (weakest < 0) return false;
        // Casts only the cheapest affordable dealer now. The rest are expected to follow on later
        // checks.
        Option spell = dealers.Where(o => o.Card.Cost <= Gold).OrderBy(o => o.Card.Cost).FirstOrDefault();
        if (spell.Card == null) return false;
        return Play(spell, TowerCentre(weakest), "spell cycle on tower " + weakest + " (" + weakestLeft.ToString("0") + " hp, spells can deal " + total.ToString("0") + ")");
    }

    // --- attack -------------------------------------------------------------------

    void Attack(List<Option> hand)
    {
        int lane = AttackLane();
        float laneZ = LaneZ(lane);

        List<Option> affordable = hand.Where(o => o.Card.Cost <= Gold && !o.Card.Is(ArenaBotRole.Spell)).ToList();
        if (affordable.Count == 0) return;

        // A push with something already walking it should be joined, not restarted.
        Seen walking = mine.Where(m => !m.Building && m.At.x * Sign < -1f).OrderByDescending(m => m.Max).FirstOrDefault();
        List<Option> guns = affordable.Where(o => o.Card.Troop && !o.Card.Is(ArenaBotRole.Tank))
                                 .OrderByDescending(o => o.Card.Is(ArenaBotRole.Ranged) ? 2 : (o.Card.Is(ArenaBotRole.Swarm) ? 1 : 0)).ToList();
        // Joins the push 70% of the time, whatever the level.
        if (walking.Unit && guns.Count > 0 && random.NextDouble() < 0.7)
        {
            Vector3 spot = walking.At + new Vector3(Sign * 3f, 0, 0); // behind it, so it is seen
            if (spot.x * Sign < 3f) spot = new Vector3(Sign * 4.2f, spot.y, LaneZ(Lane(walking.At.z)));
            Play(Choose(guns), spot, "support push");
            return;
        }

        // A tank starts from behind our king tower, so the push builds up behind it and
        // is walked forward later.
        List<Option> tanks = affordable.Where(o => o.Card.Is(ArenaBotRole.Tank)).ToList();
        // BackFree allows a push from the back at most once every 6 s.
        if (tanks.Count > 0 && !pushTank && BackFree)
        {
            Vector3 to = TowerCentre(Side * 3);
            // y is 0 here. Play always resets it to the drop height.
            Vector3 p = new Vector3(to.x + Sign * 2.5f, 0f, Mathf.Lerp(0f, laneZ, 0.45f));
            if (Play(Choose(tanks), p, "tank from the back, building a push " + (lane < 0 ? "left" : "right")))
            {
                pushTank = LastUnit;
                pushStage = 0;
                followLane = lane;
                lastBack = clock;
            }
            return;
        }

        List<Option> siege = affordable.Where(o => o.Card.Is(ArenaBotRole.Siege)).ToList();
        if (siege.Count > 0)
        {
            Option pick = Choose(siege);
            double left = Gold - pick.Card.Cost;
            // The lane counts as empty when no enemy in it is on its own half, below zero.
            bool alone = !enemies.Any(e => Lane(e.At.z) == lane && e.At.x * Sign < 0f);
            // A siege unit goes to the bridge when the lane is empty, or when a troop or an
            // area spell can still follow it with the gold left.
            bool backup = hand.Any(o => o.Slot != pick.Slot && (o.Card.Troop && !o.Card.Is(ArenaBotRole.Siege) || o.Card.Is(ArenaBotRole.AreaSpell)) && o.Card.Cost <= left + 3);
            if (alone || backup)
            {
                if (Play(pick, new Vector3(Sign * 4.2f, 0f, laneZ), alone ? "siege into empty lane" : "siege push with backup"))
                    if (backup)
                    {
                        // The backup follows shortly after.
                        followTank = LastUnit; followAt = clock + 1.2f;
                    }
                return;
            }
        }

        // Economy and spawner buildings only go down while no enemy troop is near our half.
        bool quiet = !enemies.Any(e => !e.Building && e.At.x * Sign > -4f);
        List<Option> economy = affordable.Where(o => o.Card.Is(ArenaBotRole.EconomyBuilding)).ToList();
        // A gold mine is only placed in the first 150 s of the match.
        if (economy.Count > 0 && quiet && session.BotMatch.Elapsed < 150)
        {
            Play(economy[0], SafeSpot(), "gold mine in a safe corner");
            return;
        }
        List<Option> spawners = affordable.Where(o => o.Card.Is(ArenaBotRole.SpawnerBuilding)).ToList();
        if (spawners.Count > 0 && quiet)
        {
            Play(spawners[0], new Vector3(Sign * 10f, 0f, laneZ * 0.5f), "spawner building");
            return;
        }

        // Otherwise the cheapest troop starts a push from the back.
        Option troop = affordable.Where(o => o.Card.Troop && !o.Card.Harmless).OrderBy(o => o.Card.Cost).FirstOrDefault();
        if (troop.Card != null && BackFree)
        {
            lastBack = clock;
            // Just in front of its own king tower.
            Play(troop, new Vector3(TowerCentre(Side * 3).x - Sign * 5f, 0f, laneZ * 0.6f), "start lane push");
            return;
        }

        // At full gold, a gun joins our troop furthest forward on our half, or goes to
        // the bridge.
        if (troop.Card != null && Gold >= 9.95)
        {
            // The chosen troop is the one of ours nearest the river, on its own half or within 1
            // past it.
            Seen above = mine.Where(m => !m.Building && m.At.x * Sign >= -1f).OrderBy(m => m.At.x * Sign).FirstOrDefault();
            Option guns2 = guns.Count > 0 ? Choose(guns) : troop;
            if (above.Unit)
            {
                Vector3 spot = above.At + new Vector3(Sign * 3f, 0, 0);
                spot.z = LaneZ(Lane(above.At.z));
                Play(guns2, spot, "join the walking troop at full gold");
                return;
            }
            Play(guns2, new Vector3(Sign * 4.2f, 0f, laneZ), "bridge push at full gold");
            return;
        }

        Option wall = affordable.Where(o => o.Card.IsBuilding).FirstOrDefault();
        if (wall.Card != null && Gold >= 9.95)
        {
            Play(wall, new Vector3(Sign * 7.5f, 0f, laneZ * 0.4f), "set up defence at full gold");
        }
    }

    // Sends a troop to follow the unit a push is built around, ranged units first, from
    // just behind it.
    bool Support()
    {
        if (!followTank || !followTank.data || followTank.data.Dead) return false;
        Scan();
        // Reads a fresh hand and fresh positions, because support can run between checks.
        List<Option> hand = Hand();
        // Once the lead reaches the river, an area spell clears the defenders around it
        // when there are enough of them.
        if (followTank.data.mainRig.position.x * Sign < 2f)
        {
            Vector3 lead = followTank.data.mainRig.position;
            List<Seen> fighting = enemies.Where(e => !e.Building && Flat(e.At, lead) < 6f).ToList();
            Option counter = hand.Where(o => o.Card.Is(ArenaBotRole.AreaSpell) && o.Card.Cost <= Gold && ArenaSpellPlacement.Anywhere(o.Card.Blueprint)).OrderBy(o => o.Card.Cost).FirstOrDefault();
            // The defenders near the lead must be at least 2 and hold at least 90 health per cost
            // point of the spell.
            if (counter.Card != null && fighting.Count >= 2 && fighting.Sum(e => e.Health) >= counter.Card.Cost * 90)
                return Play(counter, fighting.Aggregate(Vector3.zero, (a, e) => a + e.At) / fighting.Count, "clear defenders for the push");
        }
        List<Option> options = hand.Where(o => o.Card.Cost <= Gold && o.Card.Troop && !o.Card.Is(ArenaBotRole.Tank) && !o.Card.Is(ArenaBotRole.Siege))
                                    .OrderByDescending(o => o.Card.Is(ArenaBotRole.Ranged) ? 2 : (o.Card.Is(ArenaBotRole.Swarm) ? 1 : 0)).ToList();
        if (options.Count == 0) return false;
        Vector3 lead2 = followTank.data.mainRig.position;
        Vector3 spot = lead2 + new Vector3(Sign * 3f, 0, 0); // behind the tank
        // Support never goes closer than 4 to the river on our half.
        if (spot.x * Sign < 4f) spot = new Vector3(Sign * 4.2f, spot.y, LaneZ(Lane(lead2.z)));
        return Play(Choose(options), spot, "support behind " + (followTank == pushTank ? "tank" : "building-targeter"));
    }

    // Follows the tank a push sent out: support is sent once it has passed our own tower,
    // and again as it nears the bridge.
    void PushProgress()
    {
        if (!pushTank) return;
        if (!pushTank.data || pushTank.data.Dead) { pushTank = null; return; }
        float x = pushTank.data.mainRig.position.x * Sign;
        // Uses our first side tower, index Side × 3 + 1, as the marker for passing our own towers.
        float towerX = TowerCentre(Side * 3 + 1).x * Sign;
        // Once it is across the river, it is left to itself.
        if (x < 0f) { pushTank = null; return; }
        // Waits for the play floor and for any support already scheduled.
        if (clock < nextPlay || followAt >= 0) return;
        // Stage 0 triggers once the tank is 1 past that tower. Stage 1 triggers within 6 of the
        // river.
        bool at = pushStage == 0 && x < towerX - 1f || pushStage == 1 && x < 6f;
        if (!at) return;
        followTank = pushTank;
        if (Support()) pushStage++;
        else if (pushStage == 1 && x < 3.5f) pushStage = 2;
    }

    Vector3 SafeSpot()
    {
        // away from where the squads fight: behind its own towers, on a flank
        Vector3 own = TowerCentre(Side * 3);
        float flank = Mathf.Abs(LaneZ(1));
        Vector3[] spots = { new Vector3(own.x + Sign * 2.5f, 0, -4f), new Vector3(own.x + Sign * 2.5f, 0, 4f),
                            new Vector3(own.x - Sign * 1.5f, 0, -flank - 2f), new Vector3(own.x - Sign * 1.5f, 0, flank + 2f), new Vector3(own.x + Sign * 3f, 0, 0) };
        Vector3 best = spots[0]; float bestScore = float.NegativeInfinity;
        foreach (Vector3 spot in spots)
        {
            // The distance is capped at 30, so an empty field scores on the spot's depth alone.
            float distance = 30f;
            foreach (Seen enemy in enemies) if (!enemy.Building) distance = Mathf.Min(distance, Flat(enemy.At, spot));
            // Deeper into our own half adds 0.6 per unit.
            float score = distance + 0.6f * spot.x * Sign;
            if (score > bestScore) { bestScore = score; best = spot; }
        }
        return best;
    }

    // --- snipers behind their own towers ------------------------------------------

    // An enemy on its own half that is shooting one of our towers from range.
    readonly Dictionary<Landfall.TABS.UnitBlueprint, float> reaches = new Dictionary<Landfall.TABS.UnitBlueprint, float>();

    Seen FindSniper()
    {
        Seen worst = default(Seen);
        foreach (Seen e in enemies)
        {
            // Skips enemies more than 1 into our half, because those are handled as threats.
            if (e.At.x * Sign > 1f) continue;                        // behind its own half
            Unit target = e.Unit.data.targetData ? e.Unit.data.targetData.unit : null;
            ArenaTower tower = target ? target.GetComponent<ArenaTower>() : null;
            // Only targets that are our standing towers count, since towers are numbered by seat
            // in triples.
            if (!tower || tower.Destroyed || tower.Index / 3 != Side) continue;
            float reach = Reach(e.Unit);
            if (reach < 8f) continue;                                 // a melee unit does not sit off its bank
            if (Flat(tower.DamageBounds.ClosestPoint(e.At), e.At) > reach + 1.5f) continue; // not the one it is hitting
            float answered;
            // A sniper answered in the last 7 s is skipped.
            if (sniperAnswered.TryGetValue(e.Unit, out answered) && clock - answered < 7f) continue;
            // Buildings are preferred over troops, then the lowest health.
            if (!worst.Unit || (e.Building && !worst.Building) || (e.Building == worst.Building && e.Health < worst.Health))
                worst = e;
        }
        return worst;
    }

    float Reach(Unit unit)
    {
        Landfall.TABS.UnitBlueprint blueprint = unit.unitBlueprint;
        if (!blueprint) return 0f;
        float cached;
        // The reach is cached per blueprint, including 0 when the lookup throws.
        if (reaches.TryGetValue(blueprint, out cached)) return cached;
        float reach = 0f;
        try
        {
            if (ArenaBuildingPreviewRange.IsBuilding(blueprint)) reach = ArenaBuildingPreviewRange.For(blueprint);
            else if (ArenaCardStats.Weapon(blueprint) is RangeWeapon ranged)
                reach = ranged.maxRange * (blueprint.rangeMultiplier > 0f ? blueprint.rangeMultiplier : 1f);
        }
        catch { reach = 0f; }
        reaches[blueprint] = reach;
        return reach;
    }

    // A sniper is answered by an area spell cast right on it, by a ranged troop on our
    // bank within its reach, by a siege unit when it is a building, or else by a troop
    // sent to the bridge.
    bool AnswerSniper(Seen s, List<Option> hand)
    {
        int lane = Lane(s.At.z);
        float laneZ = LaneZ(lane);
        Vector3 bridge = new Vector3(Sign * 4.2f, 0f, laneZ);
        Vector3 flank = new Vector3(Sign * 3.6f, 0f, Mathf.Clamp(s.At.z, -13f, 13f));
        Option best = default(Option); float bestScore = 0f; Vector3 bestAt = bridge;
        foreach (Option option in hand)
        {
            if (option.Card.Cost > Gold) continue;
            ArenaBotCard c = option.Card;
            if (c.Harmless) continue;
            float score = 0f; Vector3 at = bridge;
            if (c.Is(ArenaBotRole.AreaSpell) && ArenaSpellPlacement.Anywhere(c.Blueprint) && c.SpellDamage >= s.Health * 0.35f)
            {
                score = 3.0f + (c.SpellDamage >= s.Health ? 1.5f : 0f) + (ArenaLightningUnits.Is(c.Blueprint) ? 0.5f : 0f);
                at = s.At;
            }
            else if (!c.Is(ArenaBotRole.Siege) && c.Troop && c.Is(ArenaBotRole.Ranged) && Flat(flank, s.At) <= c.Range * 0.95f)
            {
                score = 2.8f;
                at = flank;
            }
            else if (c.Troop && c.Is(ArenaBotRole.Siege) && s.Building) score = 2.6f;
            else if (c.Troop && !c.Is(ArenaBotRole.Siege)) score = c.Is(ArenaBotRole.Swarm) ? 2.6f : (c.Is(ArenaBotRole.Tank) ? 2.0f : 2.2f);
            // Cards costing over 4 lose 15% per extra point. A 6-cost card scores its value over
            // 1.3.
            score /= 1f + Mathf.Max(0f, (float)c.Cost - 4f) * 0.15f;
            if (score > bestScore) { bestScore = score; best = option; bestAt = at; }
        }
        if (best.Card == null) return false;
        bool played = Play(best, bestAt, "stop " + s.Unit.unitBlueprint.Name.Replace("R. ", "") + " hitting our tower from across the river");
        // The answer is only recorded when the play succeeds.
        if (played) sniperAnswered[s.Unit] = clock;
        return played;
    }

    // --- acting -------------------------------------------------------------------

    Option Choose(List<Option> options)
    {
        // At the level's mistake rate, a card is picked at random from the top three options,
        // which may be the best one anyway.
        if (options.Count > 1 && random.NextDouble() < mistakes) return options[random.Next(Mathf.Min(3, options.Count))];
        return options[0];
    }

    // Lands near the asked spot, given the level's scatter. The session validates against
    // the real gold - an over-committed decision simply finds the gold is not there yet.
    bool Play(Option option, Vector3 desired, string why)
    {
        // Spells scatter 40% as much as troops.
        float spread = scatter * (option.Card.Is(ArenaBotRole.Spell) ? 0.4f : 1f);
        // The offset is uniform in a square of plus or minus the spread, in x and z.
        desired += new Vector3((float)(random.NextDouble() * 2 - 1) * spread, 0, (float)(random.NextDouble() * 2 - 1) * spread);
        desired.y = 12.1f;

        LastReason = why;
        Vector3 at;
        if (!session.BotPlay(Side, option.Slot, desired, out at, out LastUnit))
        {
            Note("could not place " + option.Card.Blueprint.Name + " (" + why + ")");
            return false;
        }
        Plays++;
        // The play floor is playGap times a factor from 0.8 to 1.2.
        nextPlay = clock + playGap * (0.8f + 0.4f * (float)random.NextDouble());
        if (option.Card.Is(ArenaBotRole.Spell))
            foreach (Seen e in enemies)
                if (Flat(e.At, at) <= option.Card.SpellRadius + 0.3f)
                {
                    // A missing key leaves old as zero, so an expired or unknown entry starts
                    // again from zero damage.
                    Vector2 old;
                    incoming.TryGetValue(e.Unit, out old);
                    float already = old.y > clock ? old.x : 0f;
                    // Spell damage adds up across casts made within the window. Each new cast
                    // resets the window to 3.5 s from now for every unit inside the radius.
                    incoming[e.Unit] = new Vector2(already + option.Card.SpellDamage, clock + 3.5f);
                }
        Note(why + ": " + option.Card.Blueprint.Name + " at (" + at.x.ToString("0.0") + ", " + at.z.ToString("0.0") + "), gold left " + Gold.ToString("0.0"));
        return true;
    }

    struct Option { internal int Slot; internal ArenaBotCard Card; internal float Score; }
    struct Seen { internal Unit Unit; internal Vector3 At; internal Vector3 Velocity; internal float Health; internal float Max; internal bool Ranged; internal bool Siege; internal bool Building; }
    sealed class Threat { internal int Lane; internal float Value; internal float Defence; internal Vector3 Centre; internal Vector3 Velocity; internal int Cluster; internal float ClusterHealth; internal Seen Lead; internal bool Tank; internal bool Siege; internal bool Ranged; }

    // tanks that already have a healer behind them
    readonly HashSet<Unit> escorted = new HashSet<Unit>();
    internal readonly List<string> Decisions = new List<string>();
    readonly List<Seen> enemies = new List<Seen>();
    readonly List<Seen> mine = new List<Seen>();
    float lastHeal = -99f;
    /// <summary>
    /// Only the last 300 notes are kept.
    /// </summary>
    void Note(string text) { Decisions.Add(clock.ToString("0.0") + "s " + text); if (Decisions.Count > 300) Decisions.RemoveAt(0); }
}
