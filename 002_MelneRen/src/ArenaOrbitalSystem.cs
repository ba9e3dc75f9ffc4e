/*
 * Runs Orbital Cannon strikes in the arena scene. Create builds a Strike from the card's stats
 * with its clock, beam visual and timed sound, then adds it to the list. FixedUpdate advances
 * every clock by the fixed step while the simulation plays, delivers each due pulse against the
 * team roster, and marks or observes slow on nearby enemies between ArenaOrbitalSlow.Begin and
 * End. LateUpdate draws the visuals at an interpolated time. A finished strike is removed together
 * with its visual and sound, and the shared slow state is cleared once none remain.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using UnityEngine;
using Unity.Entities;
using Object = UnityEngine.Object;

[DefaultExecutionOrder(15500)]
sealed class ArenaOrbitalSystem : MonoBehaviour
{
    /// <summary>
    /// Holds one strike's settings copied from its card, the clock that decides pulses and beam
    /// time, the visual and sound it owns, and its hit and burn counters.
    /// </summary>
    internal sealed class Strike
    {
        internal Team Team;
        internal Vector3 Point;
        internal float Radius, Damage, Slow, BurnDamage, BurnSeconds;
        internal ArenaOrbitalClock Clock;
        internal ArenaOrbitalVisual Visual;
        internal ArenaSpellAudio.Track Sound;
        internal int Hits, Burned;
        internal bool Finished => Clock.Finished;
    }
    /// <summary>
    /// Scratch buffers reused by Pulse and emptied after each call.
    /// </summary>
    readonly List<Strike> strikes = new List<Strike>();
    readonly List<Unit> snapshot = new List<Unit>();
    readonly HashSet<Unit> visited = new HashSet<Unit>();
    /// <summary>
    /// Grows on every creation attempt, so each visual receives a distinct seed.
    /// </summary>
    static int seed;
    internal ArenaSession Session;
    internal System.Collections.Generic.IReadOnlyList<Strike> Strikes => strikes;

    internal Strike Create(UnitBlueprint bp, Team team, Vector3 point)
    {
        ArenaOrbitalAssets.Ensure();
        // Defaults apply when the card has no value. The slow is a percentage divided by 100, so
        // 80 becomes 0.8.
        float delay = ArenaCardStats.Get(bp, ArenaCardStat.StrikeDelay, 2.5f);
        int ticks = Mathf.RoundToInt(ArenaCardStats.Get(bp, ArenaCardStat.TickCount, 8f));
        var strike = new Strike
        {
            Team = team, Point = point, Radius = ArenaCardStats.Radius(bp), Damage = ArenaCardStats.Damage(bp),
            Slow = ArenaCardStats.Get(bp, ArenaCardStat.SlowPercent, 80f) / 100f,
            BurnDamage = ArenaCardStats.Get(bp, ArenaCardStat.BurnDamage, 200f),
            BurnSeconds = ArenaCardStats.Get(bp, ArenaCardStat.BurnSeconds, 4f),
            Clock = new ArenaOrbitalClock(delay, ArenaCardStats.Interval(bp), ticks),
        };
        // If the visual constructor throws, the error reaches the caller and the strike is never
        // added to the list.
        try { strike.Visual = new ArenaOrbitalVisual(transform, point, strike.Radius, strike.Clock, Session, ++seed); }
        catch { strike.Visual?.Dispose(); throw; }
        strike.Sound = Track(strike.Clock, point, bp);
        strikes.Add(strike);
        return strike;
    }
    /// <summary>
    /// Schedules sounds on clock time. The mark plays at 0; the charge ends at the strike delay
    /// when more than 0.15 s remains before it; the strike sound plays at the delay; the beam loop
    /// runs from just after the delay to 0.3 s past beam end; and the beam-end and sizzle sounds
    /// follow. With a 2.5 s delay the charge starts at about 2.133 s.
    /// </summary>
    static ArenaSpellAudio.Track Track(ArenaOrbitalClock clock, Vector3 point, UnitBlueprint card)
    {
        var track = ArenaSpellAudio.Begin(point, card).OneShot("orbital_mark_appear", 0d);
        double chargeStart = clock.Delay - 0.36666666666666664;
        if (chargeStart > 0.15) track.Timed("orbital_charge", chargeStart, ArenaSpellSynth.OrbitalCharge, 0.36666666666666664);
        return track.OneShot("orbital_strike", clock.Delay).Loop("orbital_beam_loop", clock.Delay + 0.05, clock.BeamEnd + 0.3).OneShot("orbital_beam_end", clock.BeamEnd).OneShot("orbital_sizzle", clock.BeamEnd + 0.6 - 0.2);
    }

    static bool Alive(Unit unit) => unit && unit.gameObject.activeInHierarchy && unit.data && !unit.data.Dead && unit.data.mainRig;
    /// <summary>
    /// A target must be alive, on another team, in this component's scene, and not a preview
    /// sample, tower defender, captive or spell body.
    /// </summary>
    bool Enemy(Strike strike, Unit unit) =>
        Alive(unit) && unit.Team != strike.Team && unit.gameObject.scene == gameObject.scene
        && !ArenaPreviewNative.IsSample(unit) && !ArenaTowerDefender.Is(unit) && !ArenaMummyCaptive.Is(unit)
        && !unit.GetComponent<ArenaSpellBody>();
    /// <summary>
    /// Towers and placeable buildings are measured at the point of their bounds nearest the strike
    /// centre, so any part reaching the beam counts. Other units use their main rig.
    /// </summary>
    static Vector3 Position(Unit unit, Vector3 centre)
    {
        var tower = unit.GetComponent<ArenaTower>();
        if (tower) return tower.DamageBounds.ClosestPoint(centre);
        var building = unit.GetComponent<ArenaPlaceableBuilding>();
        return building ? building.BodyBounds.ClosestPoint(centre) : unit.data.mainRig.position;
    }
    bool InBeam(Strike strike, Unit unit)
    {
        Vector3 at = Position(unit, strike.Point);
        // Only the horizontal x/z offset is tested; height is ignored.
        return ArenaOrbitalRules.Inside(at.x - strike.Point.x, at.z - strike.Point.z, strike.Radius);
    }

    /// <summary>Damages enemies inside the beam now, using one snapshot of the roster and a seen-set.</summary>
    internal int Pulse(Strike strike, IEnumerable<Unit> roster, bool last)
    {
        if (roster == null) return 0;
        // The roster is copied first, so damage that changes it cannot disturb the loop, and
        // visited keeps a unit listed twice from being hit twice.
        visited.Clear(); snapshot.Clear(); snapshot.AddRange(roster);
        int hits = 0;
        // The damage is bracketed by the strike's team, and End runs in finally even if damage
        // throws.
        Team? ff = ArenaFriendlyFire.BeginTeam(strike.Team);
        try
        {
            foreach (Unit unit in snapshot)
            {
                if (!Enemy(strike, unit) || !visited.Add(unit) || !InBeam(strike, unit)) continue;
                bool crown = ArenaSpellStructure.CrownTower(unit);
                // Crown towers receive the reduced amount from ForTarget.
                if (strike.Damage > 0f && unit.data.healthHandler) unit.data.healthHandler.TakeDamage(ArenaSpellDamage.ForTarget(strike.Damage, crown), Vector3.zero, null, default(DamageType));
                hits++; strike.Hits++;
                // Only the last pulse ignites, and only units still alive after its damage. A
                // failed burn is logged and the rest of the units are still processed.
                if (last && Alive(unit) && strike.BurnDamage > 0f && strike.BurnSeconds > 0f)
                {
                    try { ArenaOrbitalFire.Apply(unit, strike.BurnDamage, strike.BurnSeconds, crown); strike.Burned++; }
                    catch (Exception error) { MelneRen.Instance.LogBuilding("Orbital Cannon fire skipped: " + error.Message, true); }
                }
            }
            return hits;
        }
        finally { ArenaFriendlyFire.End(ff); snapshot.Clear(); visited.Clear(); }
    }

    void FixedUpdate()
    {
        if (strikes.Count == 0) return;
        // While paused, the sound is kept aligned to the held clock and nothing else advances.
        if (!ArenaSpellSimulation.Playing(gameObject.scene)) { foreach (Strike held in strikes) ArenaSpellAudio.Advance(held.Sound, held.Clock.Elapsed, false); return; }
        var roster = World.Active?.GetExistingManager<TeamSystem>()?.GetAllUnits();
        ArenaOrbitalSlow.Begin();
        // Iterates backwards because Remove deletes strikes from this list.
        for (int i = strikes.Count - 1; i >= 0; i--)
        {
            Strike strike = strikes[i];
            int due = strike.Clock.Advance(Time.fixedDeltaTime);
            // One fixed step can owe several pulses, and this test flags only the final one. With
            // Delivered at 8 after advancing, due 2 and Pulses 8, p=0 gives 7 and p=1 gives 8, so
            // only the second pulse ignites.
            for (int p = 0; p < due; p++) Pulse(strike, roster, strike.Clock.Delivered - due + p + 1 == strike.Clock.Pulses);
            if (strike.Slow > 0f && roster != null && strike.Clock.Elapsed < strike.Clock.BeamEnd)
                foreach (Unit unit in roster)
                {
                    // Structures are never slowed.
                    if (!Enemy(strike, unit) || ArenaSpellStructure.Is(unit)) continue;
                    // Units inside a firing beam are marked with the slow fraction.
                    if (strike.Clock.Firing && InBeam(strike, unit)) ArenaOrbitalSlow.Mark(unit, strike.Slow);
                    else
                    {
                        // Only units near the beam have their ground speed observed.
                        Vector3 at = unit.data.mainRig.position;
                        // The observed ring reaches 6 units past the radius, and squared distances
                        // avoid a square root.
                        float dx = at.x - strike.Point.x, dz = at.z - strike.Point.z, near = strike.Radius + 6f;
                        if (dx * dx + dz * dz < near * near)
                        {
                            Vector3 motion = unit.data.mainRig.velocity;
                            motion.y = 0f;
                            ArenaOrbitalSlow.Observe(unit, motion.magnitude);
                        }
                    }
                }
            ArenaSpellAudio.Advance(strike.Sound, strike.Clock.Elapsed, true);
            if (strike.Finished) Remove(strike);
        }
        // End is called once, after every strike has marked or observed its units.
        ArenaOrbitalSlow.End();
    }

    void LateUpdate()
    {
        if (!ArenaSpellSimulation.Active(gameObject.scene)) return;
        // Interpolate the simulation clock between fixed steps so the beam and
        // particles are drawn smoothly at any refresh rate.
        float frame = ArenaSpellSimulation.Playing(gameObject.scene) ? Mathf.Clamp(Time.time - Time.fixedTime, 0f, Time.fixedDeltaTime) : 0f;
        // The added frame time is 0 while paused, so the drawn time matches the held clock.
        foreach (Strike strike in strikes) strike.Visual.Draw(strike.Clock.Elapsed + frame);
    }

    /// <summary>Safe early-death path: remove visual, sound and snare state.</summary>
    internal void Remove(Strike strike)
    {
        strike.Visual?.Dispose();
        ArenaSpellAudio.End(strike.Sound);
        strikes.Remove(strike);
        // The slow state is shared by all strikes, so it is cleared only when the last one goes.
        if (strikes.Count == 0) ArenaOrbitalSlow.Clear();
    }
    internal void Clear()
    {
        // Iterates backwards because Remove shrinks the list.
        for (int i = strikes.Count - 1; i >= 0; i--) Remove(strikes[i]);
        snapshot.Clear(); visited.Clear(); ArenaOrbitalSlow.Clear();
    }
    /// <summary>
    /// Destroying the component tears down every remaining strike.
    /// </summary>
    void OnDestroy() => Clear();
}
