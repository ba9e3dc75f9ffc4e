/*
 * Makes a unit a gold mine that pays gold on a production clock and wears itself out. Setup is
 * lazy: Start and then each FixedUpdate retry until the unit and its mine visual exist, reading
 * period, yield and decay from the card stats. While the match is live, each fixed step advances
 * the clock, credits the session per payout and removes health in proportion to the time advanced.
 * It kills the unit when the clock expires or health runs out, and its death pays once. LateUpdate
 * maps production progress onto the visual's animation loop.
 */
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.UI;

[DefaultExecutionOrder(16000)]
internal sealed class ArenaGoldMine : MonoBehaviour
{
    private Unit unit;
    private ArenaGoldMineVisual visual;
    private ArenaGoldMineRules.Clock clock;
    private bool initialized, sample, fixedHealth;
    private float period, rate;
    private int goldYield;
    private double lifetime, pendingLoss;
    private bool deathPaid;
    internal int Payouts { get; private set; }
    internal double GoldGranted { get; private set; }
    internal double DeathGold { get; private set; }
    internal double ActiveSeconds => clock?.Elapsed ?? 0d;
    internal float ProductionSeconds => period;
    internal double LifetimeSeconds => lifetime;

    /// <summary>
    /// Each enable starts a fresh clock and counters and makes Initialize run again.
    /// </summary>
    private void OnEnable()
    {
        clock = new ArenaGoldMineRules.Clock();
        initialized = false;
        pendingLoss = 0d;
        Payouts = 0;
        GoldGranted = 0d;
        DeathGold = 0d;
        deathPaid = false;
    }

    /// <summary>
    /// Called every fixed step, so it also settles deaths from other causes, at most once and never
    /// for samples.
    /// </summary>
    private void PayDeath()
    {
        if (deathPaid || sample || !unit || !unit.data || !unit.data.Dead)
            return;
        deathPaid = true;
        var session = ArenaSession.Current;
        if (session && session.gameObject.scene == gameObject.scene)
            DeathGold = session.GoldMineDeath(unit);
    }

    private void Start()
    {
        Initialize();
    }

    private void Initialize()
    {
        unit = GetComponent<Unit>();
        visual = GetComponentInChildren<ArenaGoldMineVisual>(true);
        // Leaves initialized false so that FixedUpdate tries again.
        if (!unit || !unit.data || unit.data.maxHealth <= 0f || !visual)
            return;
        // Samples (unit copies, preview samples or anything spawned by a preview) never produce,
        // decay or animate.
        sample = unit.isUnitCopy || ArenaPreviewNative.IsSample(unit)
            || ArenaPreviewNative.Spawning;
        period = ArenaCardStats.Get(unit.unitBlueprint,
            ArenaCardStat.ProductionInterval, 13f);
        goldYield = Mathf.RoundToInt(ArenaCardStats.Get(unit.unitBlueprint,
            ArenaCardStat.GoldYield, 1f));
        rate = ArenaCardStats.Get(unit.unitBlueprint,
            ArenaCardStat.HealthDecayPercent, 1.0752689f);
        fixedHealth = false;
        // A movement entry overrides the decay rate. With FixedHealth it is absolute health per
        // second; otherwise it is a percent of max health per second.
        if (MelneRenLocal.BuildingKinds.TryMovement(unit.unitBlueprint,
            out MelneRenLocal.BuildingMovement mode))
        {
            rate = mode.DecayPerSecond;
            fixedHealth = mode.Mode == MelneRenLocal.DecayMode.FixedHealth;
        }
        lifetime = ArenaGoldMineRules.Life(unit.data.maxHealth, rate, fixedHealth);
        initialized = true;
        if (!sample)
            visual.Apply(0d);
    }

    /// <summary>
    /// Outside MelneRen mode the mine runs only in battle, and in the unit creator only while a
    /// unit is being tested.
    /// </summary>
    private bool Playing()
    {
        if (!unit || !unit.data || unit.data.Dead || unit.data.health <= 0f
            || sample || MelneRen.Loading)
            return false;
        var slots = unit.GetComponent<ArenaUnitDeployment>();
        if (slots && slots.Waiting)
            return false;
        var session = ArenaSession.Current;
        if (MelneRen.Selected)
            return session && session.gameObject.scene == gameObject.scene
                && session.SpellsPlaying;
        var state = ServiceLocator.GetService<GameStateManager>();
        if (state == null || state.GameState != GameState.BattleState)
            return false;
        return !(ServiceLocator.GetService<GameModeService>()?.CurrentGameMode
            is UnitCreatorGameMode) || UnitEditorManager.isTestingUnit;
    }

    private void FixedUpdate()
    {
        if (!initialized)
            Initialize();
        if (!initialized)
            return;
        PayDeath();
        if (!Playing())
            return;
        var blocked = ArenaLightningStatus.Blocks(unit);
        var before = clock.Elapsed;
        var payouts = clock.Advance(Time.fixedDeltaTime, period, lifetime, !blocked,
            ArenaRadioactiveStatus.ProductionRate(unit));
        for (var i = 0; i < payouts; i++)
        {
            Payouts++;
            var session = ArenaSession.Current;
            if (session && session.gameObject.scene == gameObject.scene)
                GoldGranted += session.GoldMineIncome(unit, goldYield);
        }
        // Health decay follows only the time the clock actually advanced.
        var elapsed = clock.Elapsed - before;
        if (rate > 0f && elapsed > 0d)
        {
            // Example: max health 1000 at 1.0752689 percent loses about 10.75 health per second,
            // about 0.215 per 0.02 s step. pendingLoss keeps whatever the float health did not
            // absorb, so small losses add up.
            pendingLoss += (fixedHealth
                ? rate
                : (double)unit.data.maxHealth * rate / 100d) * elapsed;
            var next = (float)System.Math.Max(0d, unit.data.health - pendingLoss);
            pendingLoss -= unit.data.health - next;
            unit.data.health = next;
        }
        // Health is forced to zero before Die and the death is paid at once, so it is settled in
        // the same step.
        if (clock.Expired || unit.data.health <= 0f)
        {
            unit.data.health = 0f;
            unit.data.healthHandler.Die();
            PayDeath();
        }
    }

    private void LateUpdate()
    {
        if (initialized && !sample && visual && unit && unit.data && !unit.data.Dead)
            visual.Apply(clock.Producing / period
                * ArenaGoldMineAssets.Data.loopSeconds);
    }
}
