/*
 * Holds the state of a two-side match and advances it with Tick. StartLocal moves Waiting to
 * Battle. At 180s, Battle either finishes on crowns or enters Overtime, and Overtime finishes on
 * the first crown lead. Otherwise, at 300s a tiebreaker drains the towers for 4s before finishing.
 * Tower health arrives through SetHealth, and gold accrues in Tick and is spent through
 * CommitDeploy. A destroyed king tower ends the match in either playing phase, and results become
 * ready 2.2s after finishing.
 */
using System;

// Regulation, overtime, sudden death, tiebreaker and the elixir clock, kept as
// plain rules state that can be ticked and rendered separately.
internal enum ArenaMatchPhase { Waiting, Lobby = Waiting, Battle, Overtime, Tiebreaker, Finished }
/// <summary>
/// Stays None until the match finishes; Finish replaces any reason with Draw when there is no
/// winner.
/// </summary>
internal enum ArenaMatchEnd { None, Crowns, King, SuddenDeath, Tiebreaker, Draw }

internal sealed class ArenaMatchRules
{
    public const int ArcherHealth = 1750, KingHealth = 3000;
    public const float RegulationSeconds = 180, OvertimeSeconds = 120;
    public const float TiebreakerIntroSeconds = 0.8f, TiebreakerDrainSeconds = 3.2f;
    public const float ResultDelaySeconds = 2.2f;

    public ArenaMatchPhase Phase { get; private set; }
    public ArenaMatchEnd Ending { get; private set; }
    public int Winner { get; private set; } = -1;
    public double Elapsed { get; private set; }
    public double TiebreakerElapsed { get; private set; }
    public double FinishElapsed { get; private set; }
    // Receives (owner, card) while dealing; returning true keeps that card out
    // of the player's opening hand.
    public Func<int, int, bool> KeepOutOfOpeningHand;
    /// <summary>
    /// Seconds left to the current deadline: 180 in Battle or 300 in Overtime, minus Elapsed; zero
    /// once the tiebreaker starts or the match is finished.
    /// </summary>
    public float Remaining { get { return Phase == ArenaMatchPhase.Finished || Phase == ArenaMatchPhase.Tiebreaker ? 0f
                         : (float)Math.Max(0, (Phase == ArenaMatchPhase.Overtime ? RegulationSeconds + OvertimeSeconds : RegulationSeconds) - Elapsed); } }
    public bool ResultsReady { get { return Phase == ArenaMatchPhase.Finished && FinishElapsed >= ResultDelaySeconds; } }
    /// <summary>
    /// Stays at zero through the 0.8s intro, then rises linearly to 1 over 3.2s; a
    /// TiebreakerElapsed of 2.4 gives 0.5.
    /// </summary>
    public float TiebreakerProgress { get { return (float)Math.Max(0, Math.Min(1, (TiebreakerElapsed - TiebreakerIntroSeconds) / TiebreakerDrainSeconds)); } }
    /// <summary>
    /// Each side's gold starts at 5 and is capped at 10 everywhere it is added.
    /// </summary>
    public readonly double[] Gold = { 5, 5 };
    /// <summary>
    /// Indices 0-2 are red towers and 3-5 are blue; the first of each three is the king, so tower %
    /// 3 == 0 identifies kings.
    /// </summary>
    public readonly float[] Health = { KingHealth, ArcherHealth, ArcherHealth, KingHealth, ArcherHealth, ArcherHealth };
    public readonly ArenaDeckCycle[] Cycles = { new ArenaDeckCycle(), new ArenaDeckCycle() };
    // Deals both opening hands and starts the battle; only from the waiting phase.
    public bool StartLocal(Random random = null)
    {
        if (Phase != ArenaMatchPhase.Waiting) return false;
        random = random ?? new Random();
        for (int owner = 0; owner < Cycles.Length; owner++)
        {
            // The loop variable is copied because a for-loop variable is shared across iterations,
            // and the lambda would otherwise see its final value.
            int ownedBy = owner;
            Cycles[owner].Deal(random, KeepOutOfOpeningHand == null ? (Func<int, bool>)null
                : card => KeepOutOfOpeningHand(ownedBy, card));
        }
        Phase = ArenaMatchPhase.Battle;
        return true;
    }

    public bool Start(bool localReady, bool remoteReady, bool separated)
    {
        // Short-circuits, so StartLocal runs only when both players are ready and separated.
        return localReady && remoteReady && separated && StartLocal();
    }

    /// <summary>
    /// Counts destroyed towers on the opposing side (side 0 inspects indices 3-5); a fallen king
    /// counts as 3 crowns regardless of the archer towers.
    /// </summary>
    public int Crowns(int side) { int b = ((1 - side) * 3); if (Health[b] <= 0) return 3; return (Health[b + 1] <= 0 ? 1 : 0) + (Health[b + 2] <= 0 ? 1 : 0); }

    // Health updates apply only while playing and are clamped to the tower's maximum.
    public void SetHealth(int tower, float health)
    {
        // Ignores invalid towers, non-finite values and any update outside Battle or Overtime, so
        // external updates cannot overwrite the tiebreaker drain.
        if (tower < 0 || tower >= 6 || !Playing || float.IsNaN(health) || float.IsInfinity(health)) return;
        Health[tower] = Math.Max(0f, Math.Min(tower % 3 == 0 ? KingHealth : ArcherHealth, health));
    }

    public void Tick(float dt)
    {
        if (dt < 0 || float.IsNaN(dt) || float.IsInfinity(dt)) return;
        if (Phase == ArenaMatchPhase.Finished) { FinishElapsed += dt; return; }
        if (Phase == ArenaMatchPhase.Tiebreaker) { TickTiebreaker(dt); return; }
        if (!Playing) return;
        bool redKing = Health[0] <= 0, blueKing = Health[3] <= 0;
        // A king loss ends the match before any other check; the side whose king fell loses, and
        // if both kings fall the match is a draw.
        if (redKing || blueKing) { Finish(redKing && blueKing ? -1 : (blueKing ? 0 : 1), ArenaMatchEnd.King); return; }
        // In overtime, any crown difference ends the match at once in favour of the side with more
        // crowns.
        if (Phase == ArenaMatchPhase.Overtime && Crowns(0) != Crowns(1)) { Finish(Crowns(0) <= Crowns(1) ? 1 : 0, ArenaMatchEnd.SuddenDeath); return; }
        double left = dt;
        while (left > 0 && Playing)
        {
            // Splits dt at 120, 180, 240 and 300s so each slice uses a single multiplier and the
            // phase checks land exactly on the boundaries. Example: Elapsed 119 with dt 2 gives 1s
            // at x1, then 1s at x2.
            double next = Elapsed < 120 ? 120 : Elapsed < 180 ? 180 : Elapsed < 240 ? 240 : 300;
            double slice = Math.Min(left, next - Elapsed);
            // Income is GoldMultiplier / 2.8 per second for each side.
            for (int side = 0; side < 2; side++) Gold[side] = Math.Min(10, Gold[side] + slice * GoldMultiplier / 2.8);
            Elapsed += slice; left -= slice;
            if (Elapsed >= RegulationSeconds && Phase == ArenaMatchPhase.Battle)
            {
                // Unequal crowns at the end of regulation decide the match; equal crowns continue
                // into overtime.
                if (Crowns(0) != Crowns(1)) { Finish(Crowns(0) <= Crowns(1) ? 1 : 0, ArenaMatchEnd.Crowns); return; }
                Phase = ArenaMatchPhase.Overtime;
            }
            if (Elapsed >= RegulationSeconds + OvertimeSeconds) { BeginTiebreaker(); return; }
        }
    }

    /// <summary>
    /// Multiplier is x1 before 120s, x2 until 240s and x3 afterward.
    /// </summary>
    public int GoldMultiplier { get { return Elapsed < 120 ? 1 : (Elapsed < 240 ? 2 : 3); } }
    public bool Playing { get { return Phase == ArenaMatchPhase.Battle || Phase == ArenaMatchPhase.Overtime; } }

    double LowestStandingHealth(int side)
    {
        double value = double.MaxValue;
        for (int i = side * 3; i < side * 3 + 3; i++) if (Health[i] > 0) value = Math.Min(value, Health[i]);
        return value;
    }
    int tiebreakerWinner = -1;
    double tiebreakerLoss;
    readonly float[] tiebreakerHealth = new float[6];
    void BeginTiebreaker()
    {
        double red = LowestStandingHealth(0), blue = LowestStandingHealth(1);
        // The side whose weakest standing tower has more health wins, and a difference under 1e-4
        // is a draw. Example: red 400 and blue 900 means blue wins.
        tiebreakerWinner = Math.Abs(red - blue) < 1e-4 ? -1 : (red > blue ? 0 : 1);
        // Drains exactly enough to bring the weaker of the two lowest towers to zero.
        tiebreakerLoss = Math.Min(red, blue);
        // Takes a snapshot so each tick subtracts the total drain from the starting values instead
        // of compounding.
        Array.Copy(Health, tiebreakerHealth, Health.Length);
        TiebreakerElapsed = 0; Phase = ArenaMatchPhase.Tiebreaker;
    }
    void TickTiebreaker(float dt)
    {
        // Clamped to 4s in total, so progress stops at 1 and Finish triggers.
        TiebreakerElapsed = Math.Min(TiebreakerIntroSeconds + TiebreakerDrainSeconds, TiebreakerElapsed + dt);
        double lost = tiebreakerLoss * TiebreakerProgress;
        for (int i = 0; i < Health.Length; i++) Health[i] = (float)Math.Max(0, tiebreakerHealth[i] - lost);
        if (TiebreakerProgress >= 1) Finish(tiebreakerWinner, ArenaMatchEnd.Tiebreaker);
    }
    void Finish(int winner, ArenaMatchEnd reason)
    {
        Winner = winner; Ending = winner < 0 ? ArenaMatchEnd.Draw : reason;
        Phase = ArenaMatchPhase.Finished; FinishElapsed = 0;
    }

    public bool CanSpend(int side, int slot, double cost)
    {
        // Requires slot 0-3 and a finite cost of 1-10; the 1e-8 tolerance lets accumulated
        // floating-point gold that equals the cost pass.
        return Playing && side >= 0 && side < 2 && slot >= 0 && slot < 4
            && !double.IsNaN(cost) && !double.IsInfinity(cost) && cost >= 1 && cost <= 10
            && Gold[side] + 1e-8 >= cost;
    }

    public bool CommitDeploy(int side, int slot, double cost)
    {
        if (!CanSpend(side, slot, cost)) return false;
        // The clamp absorbs the CanSpend tolerance, so gold never goes negative.
        Gold[side] = Math.Max(0, Gold[side] - cost);
        Cycles[side].Play(slot);
        return true;
    }

    // Passive income only. Cards still require the normal spend path.
    internal double GrantIncome(int side, double amount)
    {
        if (!Playing || side < 0 || side >= Gold.Length
            || double.IsNaN(amount) || double.IsInfinity(amount) || amount <= 0) return 0;
        double before = Gold[side];
        Gold[side] = Math.Min(10, before + amount);
        // Returns the amount actually added after the cap: 9.5 plus 1 returns 0.5.
        return Gold[side] - before;
    }
}
