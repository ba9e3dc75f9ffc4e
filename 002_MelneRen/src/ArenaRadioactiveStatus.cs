/*
 * Keeps a timed half-strength status on units in a static map, with at most one component per
 * unit: Apply creates or extends it, and FixedUpdate counts it down only on fixed steps while the
 * scene is playing. Other code reads the status through Affects, SpeedScale, ProductionRate and
 * Misses. Two Harmony patches pass the owner's production rate from a spawner's Update into its
 * schedule's Advance through a shared static Rate. ArenaRadioactiveMiss turns a fired projectile
 * and its velocities sideways.
 */
using UnityEngine; using Landfall.TABS; using System; using System.Collections.Generic; using HarmonyLib; using System.Reflection; using Unity.Entities;
/// <summary>
/// Native halving for the listed being itself.
/// </summary>
[DefaultExecutionOrder(16500)]
internal sealed class ArenaRadioactiveStatus:MonoBehaviour
{
    /// <summary>
    /// One entry per unit; OnDestroy removes an entry only while it still points at the dying
    /// component, and Clear removes a whole scene's entries.
    /// </summary>
    static readonly Dictionary<Unit,ArenaRadioactiveStatus> active=new Dictionary<Unit,ArenaRadioactiveStatus>();
    static readonly System.Random chance=new System.Random();
    Unit unit; float remaining, lastFixed; ArenaRadioactiveLook look;
    internal static bool Any{get{return active.Count>0;}}
    /// <summary>
    /// The cheap Count check runs first; a destroyed component left in the map, or one with no time
    /// remaining, does not count.
    /// </summary>
    internal static bool Affects(Unit unit){return active.Count>0&&unit&&ArenaSpellSimulation.Active(unit.gameObject.scene)&&active.TryGetValue(unit,out var s)&&s&&s.remaining>0;}
    internal static float SpeedScale(Unit unit){return Affects(unit)?.5f:1;}
    internal static bool Producer(Unit unit){return unit&&(unit.GetComponent<ArenaGoldMine>()||Forge(unit));}
    static bool Forge(Unit unit)
    {
        return unit.unitBlueprint && ArenaBuildingUnits.Forge
            && unit.unitBlueprint.UnitBase == ArenaBuildingUnits.Forge.UnitBase;
    }
    internal static double ProductionRate(Unit unit){return Affects(unit)?.5:1;}
    internal static bool Misses(RangeWeapon weapon)
    {
        // A null weapon or missing connectedData yields a null unit, so Affects is false and no
        // random number is drawn.
        return Affects(weapon&&weapon.connectedData?weapon.connectedData.unit:null)&&chance.NextDouble()<.5;
    }
    internal static float MissSign(){return chance.Next(2)==0?-1:1;}

    internal static void Apply(Unit unit,float seconds)
    {
        if (!unit || !(seconds>0)) return;
        // The !status test also replaces a map entry whose component was destroyed but not yet
        // removed.
        if (!active.TryGetValue(unit,out var status) || !status)
        {
            status=unit.gameObject.AddComponent<ArenaRadioactiveStatus>();
            status.unit=unit; active[unit]=status;
            if (ArenaSpellStructure.Is(unit)) status.look=ArenaRadioactiveLook.Attach(unit);
        }
        // Max means a reapply only extends the status: with 3 seconds remaining, Apply(unit,1.5f)
        // leaves 3.
        status.remaining=Mathf.Max(status.remaining,seconds);
        // Marking the current fixed step stops FixedUpdate from counting down a status during the
        // same step in which it was applied.
        status.lastFixed=Time.fixedTime;
    }

    void FixedUpdate()
    {
        if(!unit||!unit.data||unit.data.Dead||!ArenaSpellSimulation.Active(gameObject.scene))
        {Destroy(this);return;}
        // While paused, remaining holds; the lastFixed check allows one decrement per fixed step.
        if (!ArenaSpellSimulation.Playing(gameObject.scene)||lastFixed==Time.fixedTime) return;
        lastFixed=Time.fixedTime; remaining-=Time.fixedDeltaTime;
        if(remaining<=0)Destroy(this);
    }
    void LateUpdate(){look?.Tick(remaining);}
    void OnDestroy()
    {
        look?.Dispose();
        // ReferenceEquals lets a unit that Unity already treats as destroyed still serve as the
        // key, and s==this keeps a newer replacement entry.
        if(!ReferenceEquals(unit,null)&&active.TryGetValue(unit,out var s)&&s==this)active.Remove(unit);
    }

    internal static void Clear(UnityEngine.SceneManagement.Scene scene)
    {
        // The entries are copied out first because the dictionary cannot change while it is being
        // enumerated.
        var jobs=new List<ArenaRadioactiveStatus>();
        foreach(var s in active)if(s.Value&&s.Value.gameObject.scene==scene)jobs.Add(s.Value);
        // Setting remaining to 0 makes Affects false at once, before Destroy takes effect.
        foreach(var s in jobs){s.remaining=0;active.Remove(s.unit);Destroy(s);}
    }
}

[HarmonyPatch]
internal static class ArenaRadioactiveSpawnerOwner
{
    static MethodBase TargetMethod()
    {
        return AccessTools.Method(ArenaBetterTracing.Type("SpawnerAbilityBehaviour"),"Update");
    }
    static bool Prepare()
    {
        // When either type is not found, Prepare returns false and Harmony skips this patch.
        return ArenaBetterTracing.Type("SpawnerAbilityBehaviour")!=null
            && ArenaBetterTracing.Type("SpawnerSchedule")!=null;
    }
    internal static double Rate=1;
    /// <summary>
    /// ___m_owner is the spawner's private m_owner field, injected by Harmony.
    /// </summary>
    static void Prefix(Unit ___m_owner){Rate=ArenaRadioactiveStatus.ProductionRate(___m_owner);}
    /// <summary>
    /// This runs after Update even if Update throws, so Rate never stays at 0.5; returning the
    /// exception unchanged rethrows it.
    /// </summary>
    static Exception Finalizer(Exception __exception){Rate=1;return __exception;}
}

[HarmonyPatch]
internal static class ArenaRadioactiveSpawnerTime
{
    static MethodBase TargetMethod()
    {
        return AccessTools.Method(ArenaBetterTracing.Type("SpawnerSchedule"),"Advance");
    }
    static bool Prepare(){return ArenaBetterTracing.Type("SpawnerSchedule")!=null;}
    /// <summary>
    /// __2 is the third argument, so a schedule advanced inside an affected owner's Update moves at
    /// half speed; other calls see Rate 1.
    /// </summary>
    static void Prefix(ref float __2){__2*=(float)ArenaRadioactiveSpawnerOwner.Rate;}
}

internal static class ArenaRadioactiveMiss
{
    internal static void Apply(GameObject projectile,Vector3 target)
    {
        if(!projectile)return;
        var p=projectile.transform.position;var d=new Vector2(target.x-p.x,target.z-p.z);
        // The angle is atan(2.4 / horizontal distance), clamped to 4–35 degrees: 2.4m gives 45 and
        // clamps to 35, 24m gives about 5.7, and 60m clamps up to 4. The distance is floored at
        // 0.5.
        var angle= Mathf.Clamp(Mathf.Atan2(2.4f,Mathf.Max(.5f,d.magnitude))*Mathf.Rad2Deg,4,35)*ArenaRadioactiveStatus.MissSign();
        var turn=Quaternion.AngleAxis(angle,Vector3.up);
        // Pre-multiplying applies the turn as a yaw about world up.
        projectile.transform.rotation=turn*projectile.transform.rotation;
        foreach(var motion in projectile.GetComponentsInChildren<MoveTransform>(true))
        {
            // Motions inside a Unit are left alone, and so are those not yet velocity-ready.
            if(!motion.GetComponentInParent<Unit>()&&ArenaTowerArrowAim.VelocityReady(motion))motion.velocity=turn*motion.velocity;
        }
        foreach(var body in projectile.GetComponentsInChildren<Rigidbody>(true))
        {
            if(body&&!body.isKinematic&&!body.GetComponentInParent<Unit>())body.velocity=turn*body.velocity;
        }
    }
}
