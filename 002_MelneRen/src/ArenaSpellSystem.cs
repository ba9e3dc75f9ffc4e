/*
 * Runs arena spell casts. Create checks the blueprint, team and placement, then either hands the
 * cast to a sub-system component added on first use (solar, boulder, orbital, radioactive,
 * lightning or bomb), or builds a whirlpool cast with its own clock, visual and scheduled audio.
 * All casts share one list. While at least one whirlpool cast exists, FixedUpdate refreshes a
 * shared target table every 0.1 s of simulated time, applies tick damage to enemies inside the
 * radius, and computes one velocity change per root unit that is then pushed into every rigidbody
 * sharing that root. LateUpdate redraws whirlpool visuals, and Remove, Clear and OnDestroy tear
 * casts down.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using UnityEngine;
using Unity.Entities;

/// <summary>
/// The high execution order makes this component's FixedUpdate and LateUpdate run after scripts
/// with lower order values in the same step.
/// </summary>
[DefaultExecutionOrder(15000)]
internal sealed class ArenaSpellSystem : MonoBehaviour
{
    internal ArenaSession Session;
    internal int Count => casts.Count;
    internal IReadOnlyList<Cast> Casts => casts;
    readonly List<Cast> casts = new List<Cast>();
    /// <summary>
    /// Filled by RefreshTargets and shared by every whirlpool cast, so a unit's rigidbodies and
    /// components are looked up once rather than once per cast.
    /// </summary>
    readonly Dictionary<Unit, Target> targets = new Dictionary<Unit, Target>();
    /// <summary>
    /// Scratch collections reused on each refresh; removed exists so entries leave the dictionary
    /// only after it has been enumerated.
    /// </summary>
    readonly HashSet<Unit> seen = new HashSet<Unit>();
    readonly List<Unit> removed = new List<Unit>();
    /// <summary>
    /// Seconds until the next target refresh; a new whirlpool sets it to 0, so its first live step
    /// sees current targets.
    /// </summary>
    float refresh;
    ArenaBoulderSystem boulders;
    ArenaBombSystem bombs;
    ArenaLightningSystem lightning;
    ArenaRadioactiveSystem radioactive;
    ArenaSolarSystem solar;
    ArenaOrbitalSystem orbital;
    /// <summary>
    /// Ahead is the look-ahead time for barrier probes, StuckSpeed the fraction of flow distance a
    /// unit must cover per step, and TurnBack and SideStep are commit times in seconds for a
    /// reversed or side-stepped slide.
    /// </summary>
    const float Ahead = 0.12f;
    const float SlideSpeed = 2.5f;
    const float TurnBack = 0.8f;
    const float StuckAfter = 0.3f;
    const float StuckSpeed = 0.3f;
    const float SideStep = 0.5f;

    internal Cast Create(UnitBlueprint blueprint, Team team, Vector3 center)
    {
        // Outside the editor the center must pass spell placement, and only the Blue and Red teams
        // may cast; anything else throws before any state changes.
        if (!ArenaSpellUnits.Is(blueprint) ||
        (ArenaSpellSimulation.Editor(gameObject.scene) == null && !ArenaSpellPlacement.Allows(center)) ||
            (team != Team.Blue && team != Team.Red))
            throw new InvalidOperationException("Invalid spell cast.");
        // The kind checks run in a fixed order, so a blueprint matching several kinds goes to the
        // first match; only a blueprint matching none becomes a whirlpool.
        if (ArenaSolarUnits.Is(blueprint))
        {
            // Each sub-system is added to this object the first time its kind is cast; the solar
            // one is the only one not given the Session.
            if (!solar) solar = gameObject.AddComponent<ArenaSolarSystem>();
            var cast = new Cast { Team = team, Center = center,
                Solar = solar.Create(blueprint, team, center) };
            casts.Add(cast);
            return cast;
        }
        if (ArenaBoulderUnits.Is(blueprint))
        {
            const string Reason = "Boulder requires a legal troop placement spot.";
            // Outside the editor a boulder also needs a troop placement the session accepts for
            // this team, and a missing session counts as refusal.
            if (ArenaSpellSimulation.Editor(gameObject.scene) == null &&
                (!Session || !Session.CanPlaceTroop((int)team, blueprint, center)))
                throw new InvalidOperationException(Reason);
            if (!boulders)
            {
                boulders = gameObject.AddComponent<ArenaBoulderSystem>();
                boulders.Session = Session;
            }
            var cast = new Cast { Team = team, Center = center,
                Boulder = boulders.Create(blueprint, team, center) };
            casts.Add(cast);
            return cast;
        }

        if (ArenaOrbitalUnits.Is(blueprint))
        {
            if (!orbital)
            {
                orbital = gameObject.AddComponent<ArenaOrbitalSystem>();
                orbital.Session = Session;
            }
            var cast = new Cast { Team = team, Center = center,
                Orbital = orbital.Create(blueprint, team, center) };
            casts.Add(cast);
            return cast;
        }
        if (ArenaRadioactiveUnits.Is(blueprint))
        {
            if (!radioactive)
            {
                radioactive = gameObject.AddComponent<ArenaRadioactiveSystem>();
                radioactive.Session = Session;
            }
            var cast = new Cast { Team = team, Center = center,
                Radioactive = radioactive.Create(blueprint, team, center) };
            casts.Add(cast);
            return cast;
        }
        if (ArenaLightningUnits.Is(blueprint))
        {
            if (!lightning)
            {
                lightning = gameObject.AddComponent<ArenaLightningSystem>();
                lightning.Session = Session;
            }
            var cast = new Cast { Team = team, Center = center,
                Lightning = lightning.Create(blueprint, team, center) };
            casts.Add(cast);
            return cast;
        }
        if (ArenaBombUnits.Is(blueprint))
        {
            const string Reason = "A Bomb! requires a legal troop placement spot in your territory.";
            if (ArenaSpellSimulation.Editor(gameObject.scene) == null &&
                (!Session || !Session.CanPlaceTroop((int)team, blueprint, center)))
                throw new InvalidOperationException(Reason);
            if (!bombs)
            {
                bombs = gameObject.AddComponent<ArenaBombSystem>();
                bombs.Session = Session;
            }
            var cast = new Cast { Team = team, Center = center,
                Bomb = bombs.Create(blueprint, team, center) };
            casts.Add(cast);
            return cast;
        }
        {
        // The drawn ring uses the placement size while damage and pull use the card radius, so the
        // two can differ.
        float radius = ArenaSpellPlacement.Size(blueprint);
        float deployment = 1.1f;
        // The 1.1 s default is always replaced by the blueprint's deployment delay, and the editor
        // then drops it to zero so the swirl starts at once.
        deployment = MelneRenLocal.RoyaleUnitSettings.For(blueprint).DeploymentDelay;
        if (ArenaSpellSimulation.Editor(gameObject.scene) != null) deployment = 0f;
        // Interval and duration are passed as null when the card lacks those stats, so the clock
        // supplies its own values; pull strength defaults to 100.
        var cast = new Cast
        {
            Team = team, Center = center, Radius = ArenaCardStats.Radius(blueprint),
            Pull = ArenaWhirlpoolOrbit.Strength(
                ArenaCardStats.Get(blueprint, ArenaCardStat.PullStrength, 100f)),
            Clock = new ArenaWhirlpoolClock(blueprint.damageMultiplier, blueprint.attackSpeedMultiplier,
                deployment, ArenaCardStats.Damage(blueprint),
                ArenaCardStats.Has(blueprint, ArenaCardStat.Interval)
                    ? (float?)ArenaCardStats.Interval(blueprint) : null,
                ArenaCardStats.Has(blueprint, ArenaCardStat.Duration)
                    ? (float?)ArenaCardStats.Get(blueprint, ArenaCardStat.Duration, 5.1f) : null)
        };
        cast.Visual = new ArenaWhirlpoolVisual(transform, center, radius);
        var clock = cast.Clock;
        // Audio is laid on the clock's timeline: with ready 2.0 and 5 active seconds, bloom plays
        // at 0.9, the loop runs from 1.9 to 7.2, and drain plays at 7.0.
        double ready = clock.DeploymentDelay;
        double end = ready + clock.ActiveSeconds;
        cast.Sound = ArenaSpellAudio.Begin(center, blueprint)
            .OneShot("whirlpool_ocean_surge_bloom",
                Math.Max(0, ready - 1.1))
            .Loop("whirlpool_ocean_surge_current_loop",
                ready - 0.1, end + 0.2)
            .OneShot("whirlpool_ocean_surge_drain", end);
        // Tick sounds are scheduled only for a finite positive interval; the epsilon drops a tick
        // landing exactly on end, and the 600 s cap bounds the loop. With ready 1.1, interval 1
        // and end 6.1, ticks fall at 1.1 through 5.1.
        if (!double.IsInfinity(clock.TickSeconds) && clock.TickSeconds > 0)
        {
            for (double tick = ready;
                 tick < end - 0.000001 && tick < ready + 600;
                 tick += clock.TickSeconds)
                cast.Sound.OneShot("whirlpool_ocean_surge_tick", tick);
        }
        casts.Add(cast);
        refresh = 0;
        return cast;
        }
    }

    internal void Remove(Cast cast)
    {
        // Releases the cast from whichever sub-system owns it, stops its audio, disposes any
        // visual and drops its holds; the target table is emptied once no casts remain.
        casts.Remove(cast);
        if (cast.Boulder != null) boulders?.Remove(cast.Boulder);
        if (cast.Bomb != null) bombs?.Remove(cast.Bomb);
        if (cast.Lightning != null) lightning?.Remove(cast.Lightning);
        if (cast.Radioactive != null) radioactive?.Remove(cast.Radioactive);
        if (cast.Solar != null) solar?.Remove(cast.Solar);
        if (cast.Orbital != null) orbital?.Remove(cast.Orbital);
        ArenaSpellAudio.End(cast.Sound);
        cast.Visual?.Dispose();
        cast.Holds.Clear();
        if (casts.Count == 0) targets.Clear();
    }

    internal void Clear()
    {
        // Walks backwards because Remove shrinks the list; each existing sub-system is then told
        // to clear its own state.
        for (int i = casts.Count - 1; i >= 0; i--) Remove(casts[i]);
        if (boulders) boulders.Clear();
        if (bombs) bombs.Clear();
        if (lightning) lightning.Clear();
        if (radioactive) radioactive.Clear();
        if (solar) solar.Clear();
        if (orbital) orbital.Clear();
        targets.Clear();
        seen.Clear();
        removed.Clear();
        refresh = 0;
    }

    void OnDestroy() => Clear();

    /// <summary>
    /// Besides being alive, a unit must be active and have a main rig, because positions and
    /// velocities are read from that rig.
    /// </summary>
    static bool Alive(Unit unit)
        => unit && unit.gameObject.activeInHierarchy && unit.data && !unit.data.Dead &&
           unit.data.mainRig;

    /// <summary>
    /// Tower defenders are excluded here because RefreshTargets adds ready defenders separately,
    /// flagged so they are pulled but not damaged.
    /// </summary>
    bool Eligible(Unit unit)
        => Alive(unit) && unit.gameObject.scene == gameObject.scene &&
           !ArenaTowerDefender.Is(unit) && !ArenaPreviewNative.IsSample(unit) &&
           !unit.GetComponent<ArenaSpellBody>() &&
           !ArenaMummyCaptive.Is(unit);

    void RefreshTargets()
    {
        seen.Clear();
        removed.Clear();
        // Regular units come from the TeamSystem of the active entity world; without that world
        // only tower defenders are tracked.
        var teams = World.Active?.GetExistingManager<TeamSystem>()?.GetAllUnits();
        if (teams != null) foreach (var unit in teams)
        {
            if (!Eligible(unit)) continue;
            seen.Add(unit);
            Track(unit, false);
        }
        if (Session) foreach (var tower in Session.Towers)
        {
            if (!tower || tower.Destroyed) continue;
            foreach (var defender in tower.Defenders)
            {
                // seen.Add returns false for a unit already gathered, so a defender is never
                // tracked twice in one refresh.
                if (!defender || !defender.ReadyToDefend || !Alive(defender.Actor) ||
                    defender.Actor.gameObject.scene != gameObject.scene ||
                    !seen.Add(defender.Actor)) continue;
                Track(defender.Actor, true);
            }
        }
        // Targets not found in this refresh are dropped, along with their holds in every cast, so
        // departed units stop being steered.
        foreach (var item in targets) if (!seen.Contains(item.Key)) removed.Add(item.Key);
        foreach (var unit in removed)
        {
            targets.Remove(unit);
            foreach (var cast in casts) cast.Holds.Remove(unit);
        }
    }

    void Track(Unit unit, bool defender)
    {
        // Bodies are collected once per unit; a body whose nearest Unit ancestor is some other,
        // nested Unit is left out.
        if (!targets.TryGetValue(unit, out var target))
        {
            var bodies = new List<Rigidbody>();
            foreach (var body in unit.GetComponentsInChildren<Rigidbody>(true))
                if (body.GetComponentInParent<Unit>() == unit) bodies.Add(body);
            target = new Target { Unit = unit, Bodies = bodies.ToArray(),
                Tower = unit.GetComponent<ArenaTower>(),
                Building = unit.GetComponent<ArenaPlaceableBuilding>(),
                Deployment = unit.GetComponent<ArenaUnitDeployment>(),
                Defender = defender };
            // Towers, placeable buildings and stationary building kinds are never pulled, though
            // towers and buildings can still take damage.
            target.Stationary = target.Tower || target.Building;
            target.Stationary |= MelneRenLocal.BuildingKinds.Stationary(unit);
            targets.Add(unit, target);
        }
        // Root and Deployment are refreshed on every call, so a unit that mounts or finishes
        // deploying is picked up at the next refresh; a defender is always its own root.
        target.Root = defender ? unit : ArenaMountedBody.Root(unit);
        target.Deployment = unit.GetComponent<ArenaUnitDeployment>();
    }

    static Vector3 Position(Target target, Vector3 center)
    {
        // For structures the point nearest the center is used, so a tower counts as inside once
        // any part of its damage bounds reaches the circle.
        if (target.Tower)
            return target.Tower.DamageBounds.ClosestPoint(center);
        if (target.Building)
            return target.Building.BodyBounds.ClosestPoint(center);
        return target.Unit.data.mainRig.position;
    }

    static bool Inside(Cast cast, Vector3 point)
    {
        // Height is ignored and the edge is inclusive: with radius 3, an offset of (2, 2) gives 8
        // ≤ 9, so the point is inside.
        float x = point.x - cast.Center.x, z = point.z - cast.Center.z;
        return x * x + z * z <= cast.Radius * cast.Radius;
    }

    void FixedUpdate()
    {
        bool gone = false;
        // Finished delegated casts are removed here; gone records whether any whirlpool cast
        // exists, and without one the rest of the step is skipped.
        for (int index = casts.Count - 1; index >= 0; index--)
        {
            var cast = casts[index];
            if (cast.Boulder == null && cast.Bomb == null && cast.Lightning == null &&
                cast.Radioactive == null && cast.Solar == null && cast.Orbital == null) gone = true;
            else if (cast.Boulder?.Finished == true || cast.Bomb?.Finished == true ||
                     cast.Lightning?.Finished == true || cast.Radioactive?.Finished == true ||
                     cast.Solar?.Finished == true || cast.Orbital?.Finished == true) Remove(cast);
        }
        if (!gone) return;
        if (casts.Count == 0) return;
        // When the fight is not advancing, only the audio is brought to each clock's elapsed time
        // and nothing moves or takes damage.
        if (!ArenaSpellSimulation.Playing(gameObject.scene))
        {
            foreach (var cast in casts)
                ArenaSpellAudio.Advance(cast.Sound, cast.Clock?.Elapsed ?? 0, false);
            return;
        }
        // The clock, the pull and the impulse all belong to the same simulated
        // fixed step, so none of them runs when the fight is not advancing.
        float fixedStep = Time.fixedDeltaTime;
        if (fixedStep <= 0) return;
        refresh -= fixedStep;
        if (refresh <= 0)
        {
            RefreshTargets();
            refresh = .1f;
        }
        for (int index = casts.Count - 1; index >= 0; index--)
        {
            var cast = casts[index];
            if (cast.Boulder != null || cast.Bomb != null || cast.Lightning != null ||
                cast.Radioactive != null || cast.Solar != null || cast.Orbital != null) continue;
            // Damage is scaled by the number of ticks that fell in this step: two ticks of 40 deal
            // 80 in one hit.
            int ticks = cast.Clock.Advance(fixedStep);
            ArenaSpellAudio.Advance(cast.Sound, cast.Clock.Elapsed, true);
            if (ticks > 0 && cast.Clock.Damage > 0)
            {
                // The friendly-fire team is switched to the caster's team for these hits and
                // restored in finally even if a hit throws.
                var previousTeam = ArenaFriendlyFire.BeginTeam(cast.Team);
                try
                {
                    foreach (var item in targets.Values)
                    {
                        var unit = item.Unit;
                        // Tower defenders take no damage here, but are still pulled below.
                        if (item.Defender || !Alive(unit) || unit.Team == cast.Team ||
                            !Inside(cast, Position(item, cast.Center))) continue;
                        var health = unit.data.healthHandler;
                        if (!health) continue;
                        health.TakeDamage(ArenaSpellDamage.ForTarget(cast.Clock.Damage * ticks, item.Tower),
                            Vector3.zero, null, default(DamageType));
                    }
                }
                finally { ArenaFriendlyFire.End(previousTeam); }
            }
            // Removal comes after damage, so the last tick still lands.
            if (cast.Clock.Finished) Remove(cast);
        }
        foreach (var item in targets.Values)
        {
            // The delta is reset first so a unit left out this step carries no stale push; riders,
            // stationary targets and deploying units get none.
            item.OrbitDelta = default;
            var unit = item.Unit;
            // A unit that is still deploying is left where it is.
            if (!Alive(unit) || item.Root != unit || item.Stationary ||
                item.Deployment && item.Deployment.Waiting) continue;
            Vector3 position = unit.data.mainRig.position, field = default;
            int count = 0;
            float pull = 0;
            foreach (var cast in casts)
            {
                if (cast.Boulder != null || cast.Bomb != null || cast.Lightning != null ||
                    cast.Radioactive != null || cast.Solar != null || cast.Orbital != null ||
                    !cast.Clock.Active || unit.Team == cast.Team ||
                    ArenaBoulderStatus.Blocks(unit)) continue;
                float x = position.x - cast.Center.x, z = position.z - cast.Center.z;
                // Holding uses hysteresis: with radius 4, a unit is captured only within 4 but
                // keeps being pulled until it is beyond 5.5.
                float cutoff = cast.Radius + 1.5f;
                if (!cast.Holds.TryGetValue(unit, out var hold))
                {
                    if (!Inside(cast, position)) continue;
                    // A unit entered mid-swirl takes the field at its own current
                    // distance: it is spun round where it stands rather than dragged
                    // in first.
                    hold = new Hold { Radius = Mathf.Sqrt(x * x + z * z), Last = position };
                    cast.Holds.Add(unit, hold);
                }
                else if (x * x + z * z > cutoff * cutoff) continue;
                // Defenders are capped at 0.6 pull, keep their starting orbit radius and take the
                // raw flow without barrier steering.
                float strength = item.Defender ? Mathf.Min(cast.Pull, .6f) : cast.Pull;
                if (!item.Defender)
                    hold.Radius = ArenaWhirlpoolOrbit.Close(hold.Radius, cast.Radius, strength, fixedStep);
                ArenaWhirlpoolOrbit.Velocity(x, z, hold.Radius, unit.GetInstanceID(), strength,
                    out float vx, out float vz);
                field += item.Defender ? new Vector3(vx, 0, vz)
                    : Around(unit, cast, hold, position, new Vector3(vx, 0, vz), fixedStep);
                count++;
                pull += strength;
            }
            if (count == 0) continue;
            // Overlapping casts are averaged, and the gap to the current horizontal velocity is
            // scaled and clamped: at dt 0.02 and pull 1, a gap of 4 times the gain 0.36 is 1.44,
            // clamped to 1.2.
            pull /= count;
            Vector3 velocity = unit.data.mainRig.velocity;
            velocity.y = 0;
            item.OrbitDelta = Vector3.ClampMagnitude(
                (field / count - velocity) * Mathf.Min(1f, fixedStep * 18f * pull),
                60f * pull * fixedStep);
        }
        // Deltas are applied only after all are computed, so a rider's bodies take the delta of
        // the root it shares with its mount; kinematic and inactive bodies are skipped.
        foreach (var item in targets.Values)
        {
            if (!Alive(item.Unit) || item.Stationary ||
                item.Deployment && item.Deployment.Waiting) continue;
            if (item.Root == null || !targets.TryGetValue(item.Root, out var root) ||
                root.OrbitDelta.sqrMagnitude < 1e-7f) continue;
            foreach (var body in item.Bodies)
                if (body && !body.isKinematic && body.gameObject.activeInHierarchy)
                    body.AddForce(root.OrbitDelta, ForceMode.VelocityChange);
        }
    }

    /// <summary>
    /// Steers one unit's orbital flow around barriers. A probe travels speed × Ahead along a
    /// direction and fails if it would carry the unit beyond the larger of the cast radius and its
    /// current distance, or if a barrier blocks it.
    /// </summary>
    static Vector3 Around(Unit unit, Cast cast, Hold hold, Vector3 position,
        Vector3 flow, float dt)
    {
        Vector3 from = new Vector3(position.x - cast.Center.x, 0, position.z - cast.Center.z);
        float distance = from.magnitude;
        float ring = ArenaWhirlpoolOrbit.Ring(cast.Radius);
        float speed = Mathf.Max(SlideSpeed, flow.magnitude);
        float limit = Mathf.Max(cast.Radius, distance);
        bool Open(Vector3 direction)
        {
            if (direction == Vector3.zero) return false;
            if ((from + direction * speed * Ahead).sqrMagnitude > limit * limit)
                return false;
            return !ArenaBarrierContainment.Blocked(unit, position, direction * speed * Ahead,
                out _, out _);
        }
        // Commit counts down the time left on a chosen slide; while above zero, no new side-step
        // is picked.
        hold.Commit = Mathf.Max(0, hold.Commit - dt);
        Vector3 moved = position - hold.Last;
        moved.y = 0;
        hold.Last = position;
        // Stuck grows while the unit covers less than 30% of the flow distance, for example under
        // 0.015 at flow 2.5 and dt 0.02, and decays otherwise.
        hold.Stuck = moved.magnitude < flow.magnitude * StuckSpeed * dt
            ? hold.Stuck + dt : Mathf.Max(0, hold.Stuck - dt);
        if (hold.Stuck >= StuckAfter && hold.Commit <= 0)
        {
            hold.Stuck = 0;
            Vector3 tangent = new Vector3(flow.z, 0, -flow.x).normalized;
            // The side-step is turned toward the center when the unit is outside the ring and away
            // from it when inside, and flipped if that way is blocked.
            if (Vector3.Dot(tangent, distance > ring ? -from : from) < 0) tangent = -tangent;
            if (!Open(tangent)) tangent = -tangent;
            if (Open(tangent)) { hold.Slide = tangent; hold.Commit = SideStep; }
        }
        if (hold.Commit > 0 && Open(hold.Slide)) return hold.Slide * speed;
        // With an open path the slide state is dropped and the plain flow is returned.
        if (!ArenaBarrierContainment.Blocked(unit, position, flow * Ahead, out bool vertical, out bool horizontal))
        {
            hold.Slide = default;
            hold.Commit = 0;
            return flow;
        }
        // Once blocked, the orbit radius stops shrinking below the unit's current distance, but
        // never drops under the ring.
        hold.Radius = Mathf.Max(ring, Mathf.Min(hold.Radius, distance));
        // The slide axis follows the blocked orientation; fallbacks run from the previous slide to
        // this plane, then inward, then the reverse plane committed for TurnBack seconds, and
        // finally no push at all.
        Vector3 plane = vertical && (!horizontal || Mathf.Abs(flow.x) >= Mathf.Abs(flow.z))
            ? new Vector3(0, 0, -Mathf.Sign(flow.x)) : new Vector3(Mathf.Sign(flow.z), 0, 0);
        Vector3 radial = distance > ring ? -from / distance : default;
        if (Open(hold.Slide)) return hold.Slide * speed;
        if (Open(plane)) { hold.Slide = plane; return plane * speed; }
        if (Open(radial)) { hold.Slide = radial; return radial * speed; }
        if (Open(-plane)) { hold.Slide = -plane; hold.Commit = TurnBack; return -plane * speed; }
        hold.Slide = default;
        return default;
    }

    void LateUpdate()
    {
        // While playing, the clock is drawn ahead by the time since the last fixed step, clamped
        // to one step, so the swirl moves smoothly between physics updates.
        if (!ArenaSpellSimulation.Active(gameObject.scene)) return;
        foreach (var cast in casts)
        {
            if (cast.Boulder != null || cast.Bomb != null || cast.Lightning != null ||
                cast.Radioactive != null || cast.Solar != null || cast.Orbital != null) continue;
            cast.Visual.Draw(cast.Clock.VisualTime(ArenaSpellSimulation.Playing(gameObject.scene) ?
                Mathf.Clamp(Time.time - Time.fixedTime, 0, Time.fixedDeltaTime) :
                // Paused with no live fixed step, this redraws the last clock.
                0));
        }
    }

    /// <summary>
    /// A delegated cast has exactly one sub-system reference set; a whirlpool cast has none of them
    /// and uses Clock, Visual, Radius, Pull and Holds instead.
    /// </summary>
    internal sealed class Cast
    {
        internal ArenaBoulderSystem.Roll Boulder;
        internal ArenaBombSystem.Drop Bomb;
        internal ArenaLightningSystem.Bolt Lightning;
        internal ArenaRadioactiveSystem.Zone Radioactive;
        internal ArenaSolarSystem.Cast Solar;
        internal ArenaOrbitalSystem.Strike Orbital;
        internal ArenaSpellAudio.Track Sound;
        internal Team Team;
        internal Vector3 Center;
        internal float Radius, Pull;
        internal ArenaWhirlpoolClock Clock;
        internal ArenaWhirlpoolVisual Visual;
        internal readonly Dictionary<Unit, Hold> Holds = new Dictionary<Unit, Hold>();
    }

    /// <summary>
    /// Per-unit orbit state inside one cast: the target orbit radius, the current detour direction,
    /// last step's position, and the commit and stuck timers in seconds.
    /// </summary>
    internal sealed class Hold
    {
        internal float Radius;
        internal Vector3 Slide, Last;
        internal float Commit, Stuck;
    }

    /// <summary>
    /// OrbitDelta is the velocity change computed for a root target in the current fixed step.
    /// </summary>
    sealed class Target
    {
        internal Unit Unit, Root;
        internal Rigidbody[] Bodies;
        internal ArenaTower Tower;
        internal ArenaPlaceableBuilding Building;
        internal ArenaUnitDeployment Deployment;
        internal bool Stationary;
        internal bool Defender;
        internal Vector3 OrbitDelta;
    }
}
