/*
 * Runs radioactive zones. Create builds a Zone from blueprint stats with a clock, a visual and a
 * scheduled audio track. FixedUpdate advances each clock by the fixed step and calls ApplyTick
 * once per tick that has come due, using the TeamSystem unit list. LateUpdate draws each zone at
 * an interpolated age. ApplyTick damages enemies in the radius and then doses them, counting hits
 * per unit across the zone's life. Finished zones are removed, and Clear or OnDestroy disposes all
 * of them and clears the scene's statuses.
 */
using UnityEngine;using System;using System.Collections.Generic;using System.Linq;
using DFCommonMethods; using ToyBox;
using Landfall.TABS; using Unity.Entities; using Landfall.TABS.AI.Systems; using Landfall.TABS.AI.Components;

[DefaultExecutionOrder(15500)]
internal sealed class ArenaRadioactiveSystem:MonoBehaviour
{
    internal ArenaSession Session;
    readonly List<Zone> zones=new List<Zone>();
    // Fixed-step scratch lists; the roster is snapshotted exactly once per tick.
    readonly List<Unit> snapshot=new List<Unit>();
    /// <summary>
    /// Guards against the same unit appearing twice in one roster; it is cleared at the start and
    /// end of every tick.
    /// </summary>
    readonly HashSet<Unit> visited=new HashSet<Unit>();

    internal Zone Create(UnitBlueprint bp,Team team,Vector3 point)
    {
        ArenaRadioactiveAssets.Ensure();ArenaRadioactivePotions.Ensure();
        float delay=1.3f;
        // The editor golden master is an instantaneous baseline. Battle keeps
        // the star-deployment delay; all timing is otherwise card/balance data.
        delay=MelneRenLocal.RoyaleUnitSettings.For(bp).DeploymentDelay;
        // Editor scenes use no deployment delay, so the first tick comes one interval after
        // placement.
        if(ArenaSpellSimulation.Editor(gameObject.scene)!=null)delay=0;
        // The tick count defaults to 5 and is rounded; the clock constructor throws for a bad
        // interval or tick count, before any visual exists.
        var area=new Zone{Team=team,Point=point,Radius=ArenaCardStats.Radius(bp),
            Damage=ArenaCardStats.Damage(bp),
            Clock=new ArenaRadioactiveClock(delay,
                ArenaCardStats.Interval(bp),
                Mathf.RoundToInt(ArenaCardStats.Get(bp,ArenaCardStat.TickCount,5)))};
        // If the visual or sound setup throws, the visual is disposed and the zone is never added.
        try
        {
            area.Visual=new ArenaRadioactiveVisual(transform,area,Session);
            area.Sound=Sound(area.Clock,area.Point,bp);
            zones.Add(area);
            return area;
        }
        catch
        {area.Visual?.Dispose();throw;}
    }
    static bool Alive(Unit unit){return unit&&unit.gameObject.activeInHierarchy&&unit.data&&!unit.data.Dead&&unit.data.mainRig;}

    /// <summary>
    /// One tick over a supplied roster. Each distinct unit in the area is
    /// damaged and dosed exactly once.
    /// </summary>
    internal int ApplyTick(Zone zone,IEnumerable<Unit> roster)
    {
        // A null roster, for example when there is no active World, gives 0 hits.
        if(roster==null)return 0;
        // The roster is copied because damage can change the live unit list during the loop.
        visited.Clear();snapshot.Clear();snapshot.AddRange(roster);int hit=0;
        // The friendly-fire scope for the zone's team is ended in finally, even if damage throws.
        var friendly=ArenaFriendlyFire.BeginTeam(zone.Team);
        try
        {
            foreach(var unit in snapshot)
        {
            // Skips allies, other scenes, preview samples, tower defenders, captives and spell
            // bodies; visited.Add returning false drops duplicates.
            if(!Alive(unit)||unit.Team==zone.Team||unit.gameObject.scene!=gameObject.scene
                ||ArenaPreviewNative.IsSample(unit)||ArenaTowerDefender.Is(unit)||ArenaMummyCaptive.Is(unit)
                ||unit.GetComponent<ArenaSpellBody>()||!visited.Add(unit))continue;
            ArenaTower tower=unit.GetComponent<ArenaTower>();ArenaPlaceableBuilding building=unit.GetComponent<ArenaPlaceableBuilding>();
            // Troops keep their root distance; towers and buildings use their bounds.
            Vector3 actor=tower?tower.DamageBounds.ClosestPoint(zone.Point):
                building?building.BodyBounds.ClosestPoint(zone.Point):unit.data.mainRig.position;
            // Only horizontal x/z distance counts; height is ignored.
            if(!ArenaRadioactiveRules.Inside(actor.x-zone.Point.x,actor.z-zone.Point.z,zone.Radius))continue;
            // Hits lasts for the zone's whole life, so a unit inside for all five ticks gets
            // counts 1 through 5, and Doses maps each count.
            zone.Hits.TryGetValue(unit,out int doses);zone.Hits[unit]=++doses;
            // Damage first; the timed effect is applied afterward and derives
            // its doses from the final count.
            if(zone.Damage>0&&unit.data.healthHandler)((Damagable)unit.data.healthHandler).
                TakeDamage(ArenaSpellDamage.ForTarget(zone.Damage,ArenaSpellStructure.CrownTower(unit)),Vector3.zero,null,DamageType.None);
            // The unit counts as hit even when Damage is 0 or it has no health handler.
            hit++;
            // A unit killed by this tick's damage gets no status or potion.
            if(!Alive(unit))continue;
            // Buildings get the timed slow (producers for 12 seconds); troops
            // get the stacking potion doses.
            float pulse=(float)zone.Clock.Interval+.5f;
            // The pulse outlasts the gap to the next tick: an interval of 1 gives 1.5 seconds, so
            // the slow stays on between ticks.
            if(ArenaSpellStructure.Is(unit))
            {
                ArenaRadioactiveStatus.Apply(unit,ArenaRadioactiveStatus.Producer(unit)?12:pulse);
            }else ArenaRadioactivePotions.Apply(unit,ArenaRadioactiveRules.Doses(doses));
            // Defenders were skipped above; here they are dosed and slowed by their own position
            // and hit count, but not damaged.
            if(tower) foreach(var defender in tower.Defenders)
            {
                if(!defender||!Alive(defender.Actor))continue;
                Vector3 position=defender.Actor.data.mainRig.position;
                if(!ArenaRadioactiveRules.Inside(position.x-zone.Point.x,position.z-zone.Point.z,zone.Radius))continue;
                zone.Hits.TryGetValue(defender.Actor,out int defenderDoses);
                zone.Hits[defender.Actor]=++defenderDoses;
                ArenaRadioactivePotions.Apply(defender.Actor,ArenaRadioactiveRules.Doses(defenderDoses));
                ArenaRadioactiveStatus.Apply(defender.Actor,pulse);
            }
        }
            return hit;
        }
        finally{ArenaFriendlyFire.End(friendly);snapshot.Clear();visited.Clear();}
    }

    void FixedUpdate()
    {
        if(zones.Count==0)return;
        // While paused, clocks stand still and audio is only kept in step with the current elapsed
        // time.
        if(!ArenaSpellSimulation.Playing(gameObject.scene))
        {
            foreach(var zone in zones)ArenaSpellAudio.Advance(zone.Sound,zone.Clock.Elapsed,false);
            return;
        }
        // Iterating backwards lets Remove drop the current zone without skipping the next one.
        for(int i=zones.Count-1;i>=0;i--)
        {
            var zone=zones[i];int ticks=zone.Clock.Advance(Time.fixedDeltaTime);
            ArenaSpellAudio.Advance(zone.Sound,zone.Clock.Elapsed,true);
            // A single step can make more than one tick due, and each tick fetches the roster
            // again.
            for(int k=0;k<ticks;k++)
                ApplyTick(zone,World.Active?.GetExistingManager<TeamSystem>()?.GetAllUnits());
            if(zone.Finished)Remove(zone);
        }
    }
    void LateUpdate()
    {
        if(!ArenaSpellSimulation.Active(gameObject.scene))return;
        // Interpolation is the time since the last fixed step, clamped to one step, and 0 when
        // paused.
        float interpolation=ArenaSpellSimulation.Playing(gameObject.scene)
            ? Mathf.Clamp(Time.time-Time.fixedTime,0,Time.fixedDeltaTime):0;
        foreach(var zone in zones)zone.Visual.Draw(zone.Clock.VisualAge(interpolation));
    }

    internal sealed class Zone
    {
        internal Team Team;
        internal Vector3 Point;
        internal float Radius,Damage;
        internal ArenaRadioactiveClock Clock;
        internal ArenaRadioactiveVisual Visual;
        internal ArenaSpellAudio.Track Sound;
        internal bool Finished => Clock.Finished;
        internal readonly Dictionary<Unit,int>Hits=new Dictionary<Unit,int>();
    }

    /// <summary>
    /// With Delay 1.3, Interval 1 and 5 ticks, end is 6.3, tick sounds fall at 2.3 to 6.3, the loop
    /// runs 1.4 to 6.5, and cleanup plays at 6.55.
    /// </summary>
    static ArenaSpellAudio.Track Sound(ArenaRadioactiveClock clock,Vector3 point,UnitBlueprint card)
    {
        double end=clock.Delay+clock.Duration;
        var track=ArenaSpellAudio.Begin(point,card)
            .OneShot("radioactive_deploy",clock.Delay)
            .Loop("radioactive_zone_loop",clock.Delay+.1,end+.2)
            .OneShot("radioactive_cleanup",end+.25);
        // One tick sound per damage interval.
        for(int i=1;i<=clock.TickCount;i++)
            track.OneShot("radioactive_tick",clock.Delay+i*clock.Interval);
        return track;
    }
    internal void Remove(Zone zone)
    {
        // Disposes the visual and ends the sound before dropping the zone, so nothing is left
        // playing.
        zone.Visual?.Dispose();ArenaSpellAudio.End(zone.Sound);zone.Hits.Clear();zones.Remove(zone);
    }
    internal void Clear()
    {
        // Removes zones backwards and then clears the scene's statuses, so slows from these zones
        // do not outlive the system.
        for(int i=zones.Count-1;i>=0;i--)Remove(zones[i]);snapshot.Clear();visited.Clear();
        ArenaRadioactiveStatus.Clear(gameObject.scene);
    }
    void OnDestroy(){Clear();}
}
