// Data-driven deterministic dual-beam card effect for Necromancer.
using System;
using System.Collections.Generic;
using HarmonyLib;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitEditor;

/// <summary>
/// Keeps one animation clock per loaded scene, keyed by scene handle, and advances it at most once
/// per rendered frame and only while playing, so every necromancer in a scene reads the same time.
/// </summary>
internal static class ArenaNecromancyFlow
{
  /// <summary>
  /// Frame starts at -1 so the first call always counts as a new frame; Advanced records whether
  /// Seconds already took this frame's deltaTime.
  /// </summary>
  private sealed class Entry {
    internal double Seconds;
    internal bool Advanced;
    internal int Frame = -1;
  }
  private static readonly Dictionary<int, Entry> scenes = new Dictionary<int, Entry>();
  /// <summary>
  /// Entries are removed when their scene unloads, so a later scene with a new handle starts its
  /// clock from zero.
  /// </summary>
  static ArenaNecromancyFlow() {
    SceneManager.sceneUnloaded += new UnityAction<Scene>(Unloaded);
  }
  private static void Unloaded(Scene scene)
  {
    scenes.Remove(scene.handle);
  }
  /// <summary>
  /// Creates the entry on first use. The first call in a new frame clears Advanced, and the first
  /// playing call then adds deltaTime once. For example, with deltaTime 0.02, three playing calls
  /// in one frame add 0.02 in total, not 0.06. When not playing, the time is returned unchanged.
  /// </summary>
  internal static double Seconds(Scene scene, bool playing) {
    Entry entry;
    if (!scenes.TryGetValue(scene.handle, out entry)) {
      entry = new Entry();
      scenes.Add(scene.handle, entry);
    }
    if (entry.Frame != Time.frameCount) {
      entry.Frame = Time.frameCount;
      entry.Advanced = false;
    }
    if (playing && !entry.Advanced) {
      entry.Seconds += Time.deltaTime;
      entry.Advanced = true;
    }
    return entry.Seconds;
  }
  internal static void Clear() { scenes.Clear(); }
}

// Project a native stun to its release so beams do not outlive it.
[HarmonyPatch(typeof(StunEffect), "Ping")]
internal static class ArenaNecromancyNativeStun
{
  /// <summary>
  /// Runs after each StunEffect.Ping and looks for the Unit among the stun's parents. If that unit
  /// has a necromancer, it passes the delay plus twice the stun time, with negatives clamped to
  /// zero. For example, delay 0.5 and time 1 give 2.5 seconds.
  /// </summary>
  private static void Postfix(StunEffect __instance) {
    Unit unit = __instance ? __instance.GetComponentInParent<Unit>() : null;
    ArenaNecromancy owner = unit ? unit.GetComponent<ArenaNecromancy>() : null;
    if (owner) {
      owner.NativeStun(Mathf.Max(0f, __instance.stunDelay) +
                       2f * Mathf.Max(0f, __instance.stunTime));
    }
  }
}

[DefaultExecutionOrder(16050)]
internal sealed class ArenaNecromancy : MonoBehaviour
{
  private Unit unit;
  private ArenaNecromancyVisual visual;
  /// <summary>
  /// Both arrays are indexed by attack slot 0 and 1, matching the slots of the dual attack's links.
  /// </summary>
  private readonly Unit[] targets = new Unit[2];
  private readonly Vector3[] endpoints = new Vector3[2];
  private ArenaNecromancyRules.DualAttack attacks;
  private ArenaNecromancyRules.Clock clock;
  private bool initialized, sample, fixedDecay;
  private float range, percent, retargetPause, decay, nativeStun, turnSpeed;
  /// <summary>
  /// search counts down to the next target scan, and pendingLoss holds decay that has not yet been
  /// taken from health.
  /// </summary>
  private double search, pendingLoss;
  private Vector3 lastAim;

  internal Unit Target {
    // Returns null when no slot is primary (PrimarySlot below zero).
    get { return attacks == null || attacks.PrimarySlot < 0 ? null :
              targets[attacks.PrimarySlot]; }
  }
  internal int TargetCount { get { return attacks != null ? attacks.Count : 0; } }
  internal Unit SecondaryTarget {
    // There is only a secondary target when both slots are busy, and it is the slot other than the
    // primary.
    get { return attacks == null || attacks.Count != 2 ? null :
              targets[1 - attacks.PrimarySlot]; }
  }
  internal double DamageDelivered { get; private set; }
  internal ArenaNecromancyRules.Phase State {
    get { return clock != null ? clock.State : ArenaNecromancyRules.Phase.Idle; }
  }

  /// <summary>
  /// Clears all runtime state so that a re-enabled component builds its attacks again through
  /// Initialize.
  /// </summary>
  private void OnEnable() {
    initialized = false;
    clock = null;
    attacks = null;
    for (int i = 0; i < targets.Length; i++) { targets[i] = null; }
    search = pendingLoss = 0d;
    nativeStun = 0f;
    DamageDelivered = 0d;
  }

  private void Start() { Initialize(); }

  /// <summary>
  /// Exits without setting initialized when the unit, its data, a positive max health or the visual
  /// is missing, and FixedUpdate retries it every step. Each stat falls back to the default shown
  /// when the blueprint lacks it. Building movement replaces the decay rate, and FixedHealth makes
  /// that rate absolute health per second rather than a percent of max health.
  /// </summary>
  private void Initialize() {
    unit = GetComponent<Unit>();
    visual = GetComponentInChildren<ArenaNecromancyVisual>(true);
    // Preview copies are flagged as samples so they never drain or decay.
    if (!unit || !unit.data || unit.data.maxHealth <= 0f || !visual) { return; }
    sample = unit.isUnitCopy || ArenaPreviewNative.IsSample(unit) ||
      ArenaPreviewNative.Spawning;
    UnitBlueprint blueprint = unit.unitBlueprint;
    range = ArenaCardStats.Get(blueprint, ArenaCardStat.AttackRange, 7f);
    percent = ArenaCardStats.Get(blueprint, ArenaCardStat.MaxHealthDpsPercent, 5f);
    retargetPause = ArenaCardStats.Get(blueprint, ArenaCardStat.RetargetDelay, .15f);
    turnSpeed = ArenaCardStats.Get(blueprint, ArenaCardStat.HandTurnSpeed, 60f);
    decay = ArenaCardStats.Get(blueprint, ArenaCardStat.HealthDecayPercent, 0f);
    fixedDecay = false;
    MelneRenLocal.BuildingMovement movement;
    if (MelneRenLocal.BuildingKinds.TryMovement(blueprint, out movement))
    {
      decay = movement.DecayPerSecond;
      fixedDecay = movement.Mode == MelneRenLocal.DecayMode.FixedHealth;
    }
    attacks = new ArenaNecromancyRules.DualAttack(
      ArenaCardStats.Get(blueprint, ArenaCardStat.AttackWindup, .8f),
      ArenaCardStats.Get(blueprint, ArenaCardStat.BeamExtension, 7f / 15f),
      ArenaCardStats.Get(blueprint, ArenaCardStat.Interval, .2f), retargetPause);
    // Shared-orb movement uses the primary clock's idle state.
    clock = attacks.Orb;
    initialized = true;
    lastAim = transform.position;
    for (int slot = 0; slot < endpoints.Length; slot++) { endpoints[slot] = lastAim; }
    // Starts both beam endpoints at the unit's own position, at time zero.
    visual.Apply(attacks, 0d, endpoints);
  }

  private static bool Alive(Unit candidate) {
    return candidate && candidate.gameObject.activeInHierarchy &&
      candidate.data && !candidate.data.Dead && candidate.data.health > 0f;
  }
  /// <summary>
  /// Gives false for samples, dead units, loading, or a deployment that is still waiting. When
  /// MelneRen is selected, an arena session in this scene must have spells playing. Otherwise the
  /// game must be in battle state, and in the unit creator only while a unit is being tested.
  /// </summary>
  private bool Playing() {
    if (sample || !Alive(unit) || MelneRen.Loading) { return false; }
    ArenaUnitDeployment waiting = unit.GetComponent<ArenaUnitDeployment>();
    if (waiting && waiting.Waiting) { return false; }
    ArenaSession arena = ArenaSession.Current;
    if (MelneRen.Selected) {
      return arena && arena.gameObject.scene == gameObject.scene &&
        arena.SpellsPlaying;
    }
    GameStateManager gameState =
      ServiceLocator.GetService<GameStateManager>();
    if (gameState == null || gameState.GameState != GameState.BattleState) {
      return false;
    }
    return !(ServiceLocator.GetService<GameModeService>()?.CurrentGameMode
      is UnitCreatorGameMode) || UnitEditorManager.isTestingUnit;
  }

  /// <summary>
  /// A target must be a live enemy in the same scene and not a copy, sample, defender, captive or
  /// spell body. It also needs a finite, positive max health and a health handler, and a tower must
  /// also allow this unit to attack it.
  /// </summary>
  private bool Eligible(Unit candidate) {
    if (!Alive(candidate) || candidate == unit || candidate.Team == unit.Team ||
        candidate.gameObject.scene != gameObject.scene ||
        candidate.isUnitCopy || ArenaPreviewNative.IsSample(candidate) ||
        ArenaTowerDefender.Is(candidate) || ArenaMummyCaptive.Is(candidate) ||
        candidate.GetComponent<ArenaSpellBody>() ||
        candidate.data.maxHealth <= 0f ||
        !ArenaNecromancyRules.Finite(candidate.data.maxHealth) ||
        !candidate.data.healthHandler) { return false; }
    ArenaTower tower = candidate.GetComponent<ArenaTower>();
    return !tower || tower.CanBeAttackedBy(unit);
  }

  /// <summary>
  /// Uses a tower or building aim point first, then the torso, then the rig's centre of mass, then
  /// the transform.
  /// </summary>
  private static Vector3 Aim(Unit candidate, Vector3 from)
  {
    ArenaTower tower = candidate.GetComponent<ArenaTower>();
    if (tower) { return tower.AimPoint(from); }
    ArenaPlaceableBuilding building =
      candidate.GetComponent<ArenaPlaceableBuilding>();
    if (building) { return building.AimPoint(from); }
    return candidate.data.torso ? candidate.data.torso.position :
      candidate.data.mainRig ? candidate.data.mainRig.worldCenterOfMass :
      candidate.transform.position;
  }
  /// <summary>
  /// Checks horizontal distance only, and the out value is the squared distance. For range 7, a
  /// point 5 units along both x and z gives 50, which is more than 49, so it is out of range.
  /// </summary>
  private bool InRange(Unit candidate, out float distance) {
    Vector3 point = Aim(candidate, transform.position);
    float dx = point.x - transform.position.x;
    float dz = point.z - transform.position.z;
    distance = dx * dx + dz * dz;
    return distance <= range * range;
  }

  // The target attack is a held dual beam: sight is enforced while active.
  private bool Visible(Unit candidate, bool holding) {
    Vector3 source = transform.TransformPoint(ArenaNecromancyAssets.Active);
    Vector3 aim = Aim(candidate, source);
    ArenaTower tower = candidate.GetComponent<ArenaTower>();
    return holding ?
      ArenaFriendlyTowerCombat.ClearLockSight(unit, source, aim, 513, tower, candidate) :
      ArenaFriendlyTowerCombat.ClearSight(unit, source, aim, 513, tower, candidate);
  }

  /// <summary>
  /// A value of 0 means no health handler, and FixedUpdate treats a link identity of 0 as an empty
  /// slot.
  /// </summary>
  private static int Identity(Unit candidate) {
    return candidate && candidate.data && candidate.data.healthHandler ?
      candidate.data.healthHandler.GetInstanceID() : 0;
  }
  /// <summary>
  /// For each slot that can acquire, this picks the nearest eligible, unreserved, in-range and
  /// visible enemy. Reserved keeps both slots off the same target. Because distance &gt;= best is
  /// skipped, a tie keeps the first unit in the list.
  /// </summary>
  private void Acquire() {
    List<Unit> all = World.Active?.GetExistingManager<TeamSystem>()?.GetAllUnits();
    if (all == null) { return; }
    for (int slot = 0; slot < targets.Length; slot++) {
      if (!attacks.CanAcquire(slot)) { continue; }
      Unit selected = null;
      float best = float.PositiveInfinity;
      foreach (Unit candidate in all) {
        float distance;
        if (!Eligible(candidate) || attacks.Reserved(Identity(candidate)) ||
            !InRange(candidate, out distance) || distance >= best ||
            !Visible(candidate, false)) { continue; }
        selected = candidate;
        best = distance;
      }
      // Lock the component now rather than trusting this frame's cache.
      if (selected && attacks.Acquire(slot, Identity(selected))) {
        targets[slot] = selected;
        endpoints[slot] = Aim(selected, visual.OrbWorld);
      }
    }
  }

  private void Release(int slot)
  {
    // The visual drop starts only when the attack reports that the slot was actually released.
    if (attacks.Release(slot)) { visual.BeginDrop(); }
    targets[slot] = null;
  }
  private void Stop()
  {
    if (attacks == null) { return; }
    for (int slot = 0; slot < targets.Length; slot++) { Release(slot); }
  }
  /// <summary>
  /// Keeps the longest pending stun rather than adding stuns together, and drops both beams at
  /// once.
  /// </summary>
  internal void NativeStun(float seconds) {
    if (seconds <= 0f || !ArenaNecromancyRules.Finite(seconds)) { return; }
    nativeStun = Mathf.Max(nativeStun, seconds);
    Stop();
  }

  /// <summary>
  /// For drain time within the step, half of it is taken off dt: with dt 0.02 and DrainingSeconds
  /// 0.5, this gives 0.01. In percent mode, max health 1000 at 2% is 20 HP per second, so the step
  /// costs 0.2. pendingLoss keeps only what health could not absorb. At zero health, the beams stop
  /// and the unit dies, and false tells FixedUpdate to skip damage.
  /// </summary>
  private bool Decay(float dt) {
    if (decay <= 0f) { return true; }
    double drainingAverage = dt - .5d * Math.Min(dt, attacks.DrainingSeconds);
    double percentPerSecond = fixedDecay ? decay :
      unit.data.maxHealth * decay / 100d;
    pendingLoss += percentPerSecond * drainingAverage;
    float next = (float)Math.Max(0d, unit.data.health - pendingLoss);
    pendingLoss -= unit.data.health - next;
    unit.data.health = next;
    if (next > 0f) { return true; }
    Stop();
    unit.data.healthHandler.Die(null);
    return false;
  }

  private void FixedUpdate() {
    if (!initialized) { Initialize(); }
    if (!initialized || !Playing()) { return; }
    float dt = Time.fixedDeltaTime;
    if (dt <= 0f) { return; }
    // Stun time counts down in fixed steps, and while any blocker holds, both beams are stopped
    // after the links are checked.
    nativeStun = Mathf.Max(0f, nativeStun - dt);
    bool blocked = nativeStun > 0f || ArenaBoulderStatus.Blocks(unit) ||
      ArenaLightningStatus.Blocks(unit) || unit.api && !unit.api.Active;
    for (int slot = 0; slot < targets.Length; slot++) {
      Unit candidate = targets[slot];
      // Held links are dropped when the target is no longer eligible, its health handler has
      // changed, or it has left range or sight.
      if (attacks.Links[slot].Identity == 0) { continue; }
      float distance;
      if (!Eligible(candidate) || Identity(candidate) != attacks.Links[slot].Identity ||
          !InRange(candidate, out distance) || !Visible(candidate, true)) { Release(slot); }
    }
    if (blocked) { Stop(); }
    search = Math.Max(0d, search - dt);
    // Rescans at most once every 0.15 seconds, and only while a slot can take a target.
    if (!blocked && search <= 0d && (attacks.CanAcquire(0) || attacks.CanAcquire(1)))
    {
      search = .15d;
      Acquire();
    }
    ArenaNecromancyRules.DualAttack.Exposure exposure = attacks.Advance(dt);
    if (!Decay(dt)) { return; }
    float drain = ArenaRadioactiveStatus.SpeedScale(unit);
    for (int slot = 0; slot < targets.Length; slot++) {
      Unit candidate = targets[slot];
      // Exposure is scaled by the unit's radioactive speed scale before it is turned into damage.
      double delta = exposure.For(slot) * drain;
      if (!Eligible(candidate)) { continue; }
      endpoints[slot] = Aim(candidate, visual.OrbWorld);
      if (delta <= 0d || percent <= 0f) { continue; }
      float amount = (float)ArenaNecromancyRules.Damage(candidate.data.maxHealth,
        percent, delta);
      float before = candidate.data.health;
      // Count real remaining HP only.
      Team? attribution = ArenaFriendlyFire.BeginTeam(unit.Team);
      try { candidate.data.healthHandler.TakeDamage(amount, Vector3.zero, null); }
      finally { ArenaFriendlyFire.End(attribution); }
      // If the target's data is gone, the damage counted is capped by the health it had before.
      // For example, 3 health before and 5 damage counts as 3.
      float dealt = candidate && candidate.data ?
        Mathf.Max(0f, before - candidate.data.health) :
        Mathf.Min(before, amount);
      DamageDelivered += dealt;
      // Credit the necromancer through the stock DealDamage channel.
      if (dealt > 0f && unit) { unit.DealDamage(dealt); }
      // A target killed by this hit frees its slot at once.
      if (!Eligible(candidate)) { Release(slot); }
    }
  }

  private void LateUpdate()
  {
    // Does visual work only: it drops stale links, refreshes endpoints, turns the hand toward the
    // primary target while playing, and draws with the scene's shared clock.
    if (!initialized || sample || !visual || !Alive(unit)) { return; }
    for (int slot = 0; slot < targets.Length; slot++)
    {
      if (attacks.Links[slot].Identity != 0 && !Eligible(targets[slot]))
      { Release(slot); }
      if (targets[slot])
      { endpoints[slot] = Aim(targets[slot], visual.OrbWorld); }
    }
    Unit primary = Target;
    if (primary) { lastAim = Aim(primary, visual.OrbWorld); }
    bool playing = Playing();
    if (primary && playing)
    { visual.Track(lastAim, Time.deltaTime, turnSpeed); }
    visual.Apply(attacks, ArenaNecromancyFlow.Seconds(gameObject.scene,
      playing), endpoints);
  }

  private void OnDisable()
  {
    // Only the target references are cleared here, and OnEnable resets everything else.
    for (int slot = 0; slot < targets.Length; slot++) { targets[slot] = null; }
  }
}
