/*
 * Keeps the scene's bomb drops and runs each one from placement to cleanup. Create builds a Drop
 * from a blueprint's card stats, draws its first frame, starts its sound track and adds it to the
 * list. FixedUpdate advances every clock only while the scene simulation plays, applies damage on
 * the burst step and removes finished drops. When the simulation is not playing, FixedUpdate only
 * holds the audio at the current elapsed time. LateUpdate redraws each visual with sub-step
 * interpolation, and Clear or OnDestroy disposes everything.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using UnityEngine;
using Unity.Entities;

/// <summary>Owns the Bomb clocks, damage, visuals and sounds of a scene.</summary>
[DefaultExecutionOrder(15500)]
internal sealed class ArenaBombSystem : MonoBehaviour
{
    internal ArenaSession Session;

    internal sealed class Drop
    {
        internal Team Team;
        internal Vector3 Point;
        internal float Radius;
        internal ArenaBombClock Clock;
        internal ArenaSpellAudio.Track Sound;
        internal ArenaBombVisual Visual;
        internal bool Finished => Clock.Finished;
    }

    internal Drop Create(UnitBlueprint bp, Team team, Vector3 point)
    {
        float bodyRadius = ArenaSpellPlacement.Size(bp);
        float delay = 1.1f;
        delay = MelneRenLocal.RoyaleUnitSettings.For(bp).DeploymentDelay;
        // In an editor scene the bomb falls with no deployment delay.
        if (ArenaSpellSimulation.Editor(gameObject.scene) != null) delay = 0f;
        Drop drop = new Drop
        {
            Team = team,
            Point = point,
            Radius = ArenaCardStats.Radius(bp),
            Clock = new ArenaBombClock(bp.damageMultiplier, bp.attackSpeedMultiplier, delay,
                ArenaCardStats.Damage(bp),
                ArenaCardStats.Has(bp, ArenaCardStat.Fall) ? (float?)ArenaCardStats.Get(bp, ArenaCardStat.Fall, (float)ArenaBombRules.FallSeconds) : null,
                ArenaCardStats.Has(bp, ArenaCardStat.Fuse) ? (float?)ArenaCardStats.Get(bp, ArenaCardStat.Fuse, 1f) : null)
        };
        // If the visual or the sound fails, the visual is disposed and the drop is never added.
        try
        {
            drop.Visual = new ArenaBombVisual(transform, point, (int)team, bodyRadius, drop.Radius);
            drop.Visual.Draw(drop.Clock, 0f);
            drop.Sound = Sound(drop.Clock, point, bp);
            drops.Add(drop);
            return drop;
        }
        catch
        {
            drop.Visual?.Dispose();
            throw;
        }
    }

    static bool Alive(Unit unit) => unit && unit.gameObject.activeInHierarchy && unit.data && !unit.data.Dead && unit.data.mainRig;

    /// <returns>The number of enemy targets damaged inside the native flat explosion.</returns>
    internal int Apply(Drop drop, IEnumerable<Unit> units)
    {
        if (units == null || drop.Clock.Damage <= 0f) return 0;
        // The targets are copied into a reused list, so the enumeration runs once before any
        // damage is dealt.
        hit.Clear(); impactTargets.Clear(); impactTargets.AddRange(units);
        // Friendly-fire handling is scoped to the bomb's team and always ended in the finally
        // block.
        var Team = ArenaFriendlyFire.BeginTeam(drop.Team);
        int Applied = 0;
        try
        {
            foreach (Unit Target in impactTargets)
            {
                // Skips dead, same-team, other-scene, defender, captive, preview-sample and
                // spell-body units; hit.Add also drops duplicates.
                if (!Alive(Target) || Target.Team == drop.Team || Target.gameObject.scene != gameObject.scene || ArenaTowerDefender.Is(Target) || ArenaMummyCaptive.Is(Target) || ArenaPreviewNative.IsSample(Target) || Target.GetComponent<ArenaSpellBody>() || !hit.Add(Target)) continue;
                ArenaTower Tower = Target.GetComponent<ArenaTower>();
                ArenaPlaceableBuilding Building = Target.GetComponent<ArenaPlaceableBuilding>();
                // Uses the point of the target's bounds closest to the blast, tested in XZ only,
                // so a large body counts when its edge is inside the radius.
                Vector3 ClosestGeometry = Tower ? Tower.DamageBounds.ClosestPoint(drop.Point) : Building ? Building.BodyBounds.ClosestPoint(drop.Point) : ArenaBodyGeometry.Read(Target).Bounds.ClosestPoint(drop.Point);
                if (!ArenaBombRules.Inside(ClosestGeometry.x - drop.Point.x, ClosestGeometry.z - drop.Point.z, drop.Radius)) continue;
                HealthHandler Health = Target.data.healthHandler; if (!Health) continue;
                // Crown towers get a separate damage value from ArenaSpellDamage.ForTarget.
                Health.TakeDamage(ArenaSpellDamage.ForTarget(drop.Clock.Damage, ArenaSpellStructure.CrownTower(Target)), Vector3.zero); Applied++;
            }
        }
        finally { ArenaFriendlyFire.End(Team); hit.Clear(); impactTargets.Clear(); }
        return Applied;
    }

    void FixedUpdate()
    {
        if (drops.Count == 0) return;
        if (!ArenaSpellSimulation.Playing(gameObject.scene))
        {
            // While not playing, the sound is held at the current elapsed time with playing false.
            foreach (Drop Idle in drops) ArenaSpellAudio.Advance(Idle.Sound, Idle.Clock.Elapsed, false);
            return;
        }
        float dt = Time.fixedDeltaTime; if (!(dt > 0f)) return;
        // Iterates backwards because Remove deletes from the list during the loop.
        for (int Index = drops.Count - 1; Index >= 0; Index--)
        {
            Drop drop = drops[Index];
            drop.Clock.Advance(dt);
            ArenaSpellAudio.Advance(drop.Sound, drop.Clock.Elapsed, true);
            // A missing World or TeamSystem yields null, which Apply turns into zero hits.
            if (drop.Clock.BurstThisStep) Apply(drop, World.Active?.GetExistingManager<TeamSystem>()?.GetAllUnits());
            if (drop.Finished) Remove(drop);
        }
    }

    void LateUpdate()
    {
        if (!ArenaSpellSimulation.Active(gameObject.scene)) return;
        // Time since the last fixed step, clamped to one step, smooths the visuals between ticks.
        float Interpolation = ArenaSpellSimulation.Playing(gameObject.scene) ? Mathf.Clamp(Time.time - Time.fixedTime, 0f, Time.fixedDeltaTime) : 0f;
        foreach (Drop drop in drops) drop.Visual.Draw(drop.Clock, Interpolation);
    }

    /// <summary>
    /// Track order: the fall loop from the delay, a landing one-shot at contact, then the fuse loop
    /// starting 0.02 seconds after contact.
    /// </summary>
    static ArenaSpellAudio.Track Sound(ArenaBombClock clock, Vector3 point, UnitBlueprint card) => ArenaSpellAudio.Begin(point, card).Timed("bomb_fall", clock.FallSeconds, ArenaSpellSynth.BombFall, clock.Delay).OneShot("bomb_land", clock.Contact).Timed("bomb_fuse", clock.FuseSeconds, ArenaSpellSynth.BombFuse, clock.Contact + .02d);

    internal void Remove(Drop drop) { drop.Visual?.Dispose(); ArenaSpellAudio.End(drop.Sound); drops.Remove(drop); }
    internal void Clear() { for (int i = drops.Count - 1; i >= 0; i--) Remove(drops[i]); hit.Clear(); }

    void OnDestroy() { Clear(); }

    readonly List<Drop> drops = new List<Drop>();
    readonly List<Unit> impactTargets = new List<Unit>();
    readonly HashSet<Unit> hit = new HashSet<Unit>();
}
