/*
 * Runs a coffin unit that grabs the nearest eligible enemy, pulls it inside and damages it while
 * it stays trapped. FixedUpdate handles the gameplay: it searches for a target, drives a phase
 * clock through waking, opening, grabbing, pulling and trapping, places the captive, applies the
 * coffin's own health decay and deals damage scaled by the clock's shake output. LateUpdate reads
 * the same clock to pose the visual and rebuild the tentacle polylines. A static dictionary shared
 * by all instances records which enemy each coffin holds, so a unit held by another live coffin is
 * skipped. When the coffin dies, Fall hides or releases the captive and starts the fall sequence.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using UnityEngine;
using MelneRenLocal;
using Unity.Entities;

/// <summary>
/// The high execution order makes this script's updates run after scripts with lower order values
/// in the same frame.
/// </summary>
[DefaultExecutionOrder(16050)]
internal sealed class ArenaMummyCoffin : MonoBehaviour {
    private Unit unit;
    private ArenaMummyCoffinVisual visual;
    /// <summary>
    /// Parallel lists that are rebuilt on every LateUpdate. Each visible tentacle adds one entry of
    /// 21 points and 21 widths.
    /// </summary>
    private readonly List<Vector3[]> chains = new List<Vector3[]>();
    private readonly List<float[]> radii = new List<float[]>();
    /// <summary>
    /// Maps a claimed enemy to the coffin holding it. An entry is removed only by its owner in
    /// Drop, or all at once by Clear.
    /// </summary>
    private static readonly Dictionary<Unit, ArenaMummyCoffin> claimed = new Dictionary<Unit, ArenaMummyCoffin>();
    private ArenaMummyCoffinRules.Clock clock;
    private bool initialized, sample, fixedDecay, fallen;
    private float range, percent, decay, nativeStun;
    /// <summary>
    /// search is the cooldown in seconds before the next target scan. pendingLoss holds decay that
    /// has been computed but not yet taken off health.
    /// </summary>
    private double search, pendingLoss;
    private Unit target; private ArenaMummyCaptive captive;
    private Vector3 grabFeet, aim;
    /// <summary>
    /// The 1.72 default height is the reference size that BuildTentacles divides by, so an
    /// unmeasured target scales by 1.
    /// </summary>
    private float yawIn, yawOut, targetHeight = 1.72f, targetHalf = 0.31f;
    private int seed;
    private const int Nodes = 20;

    internal Unit Target{get{return target;}}
    internal ArenaMummyCaptive Captive{get{return captive;}}
    internal ArenaMummyCoffinRules.Phase State{get{return clock == null ? ArenaMummyCoffinRules.Phase.Idle : clock.State;}}
    internal double DamageDelivered{get;private set;}
    internal int Kills{get;private set;}
    internal int Grabs{get;private set;}

    /// <summary>
    /// Resets the per-run state so that a re-enabled coffin initializes again. Grabs and Kills keep
    /// their counts.
    /// </summary>
    private void OnEnable(){initialized=false;clock=null;target=null;captive=null;search=pendingLoss=0;nativeStun=0;DamageDelivered=0;fallen=false;}
    private void Start(){Initialize();}

    /// <summary>
    /// If this returns early, initialized stays false and FixedUpdate calls it again on the next
    /// step.
    /// </summary>
    private void Initialize(){
        unit = GetComponent<Unit>(); visual = GetComponentInChildren<ArenaMummyCoffinVisual>(true);
        if(unit == null || unit.data == null || unit.data.maxHealth <= 0f || visual == null) return;
        // Sample and preview copies never play, and LateUpdate skips them entirely.
        sample = unit.isUnitCopy || ArenaPreviewNative.IsSample(unit) || ArenaPreviewNative.Spawning;
        UnitBlueprint blueprint = unit.unitBlueprint;
        range = ArenaCardStats.Get(blueprint, ArenaCardStat.AttackRange, 6f);
        percent = ArenaCardStats.Get(blueprint, ArenaCardStat.MaxHealthDpsPercent, 5f);
        decay = ArenaCardStats.Get(blueprint, ArenaCardStat.HealthDecayPercent, 2.7f);
        fixedDecay = false;
        BuildingMovement movement;
        // A building movement setting overrides the card's decay. Decay then counts either as
        // fixed health per second or as a percent of max health.
        if(BuildingKinds.TryMovement(blueprint,out movement)){decay=movement.DecayPerSecond;fixedDecay=movement.Mode == DecayMode.FixedHealth;}
        clock = new ArenaMummyCoffinRules.Clock(ArenaCardStats.Get(blueprint,ArenaCardStat.AttackWindup,.6f),ArenaCardStats.Get(blueprint,ArenaCardStat.GrabTime,.45f),ArenaCardStats.Get(blueprint,ArenaCardStat.PullTime,.5f),ArenaCardStats.Get(blueprint,ArenaCardStat.Interval,1f),ArenaCardStats.Get(blueprint,ArenaCardStat.RetargetDelay,.6f));
        seed = GetInstanceID(); initialized = true; visual.Pose(Matrix4x4.identity,0);
    }
    private static bool Alive(Unit u){return u && u.gameObject.activeInHierarchy && u.data && !u.data.Dead && u.data.health > 0 && u.data.mainRig;}
    private bool Playing(){if(sample || !Alive(unit) || MelneRen.Loading) return false;ArenaUnitDeployment waiting=GetComponent<ArenaUnitDeployment>();if(waiting && waiting.Waiting)return false;return ArenaMysteriousBarrels.Playing(gameObject);}
    /// <summary>
    /// Besides the type checks, this rejects a unit claimed by another coffin that still exists. An
    /// entry left by a destroyed coffin compares as null and does not block the unit.
    /// </summary>
    private bool Eligible(Unit c){
        if(!Alive(c) || c==unit || c.Team==unit.Team || c.gameObject.scene!=gameObject.scene || c.isUnitCopy || ArenaPreviewNative.IsSample(c) || ArenaTowerDefender.Is(c) || c.GetComponent<ArenaSpellBody>() || c.GetComponent<ArenaTower>() || c.GetComponent<ArenaPlaceableBuilding>() || BuildingKinds.Stationary(c) || ArenaMummyCaptive.Is(c) || c.data.maxHealth <= 0 || !c.data.healthHandler) return false;
        ArenaMummyCoffin other; return !claimed.TryGetValue(c,out other) || other==this || !other;
    }
    /// <summary>
    /// Horizontal distance that ignores height. A rig offset of (3, 5, 4) gives 5.
    /// </summary>
    private float Flat(Unit c){Vector3 d=c.data.mainRig.position-transform.position;return Mathf.Sqrt(d.x*d.x+d.z*d.z);}
    /// <summary>
    /// Mounted units are resolved to their root body first. Reach grows with the visual scale but
    /// never shrinks: range 6 at scale 1.5 gives 9. The unit is claimed only if clock.Start accepts
    /// a new cycle.
    /// </summary>
    private void Acquire(){
        List<Unit> all=World.Active?.GetExistingManager<TeamSystem>()?.GetAllUnits(); if(all==null)return;
        Unit best=null;float nearest=float.PositiveInfinity,reach=range*Mathf.Max(1,visual.Scale);
        foreach(Unit raw in all){Unit body=ArenaMountedBody.Root(raw);if(!Eligible(body))continue;float d=Flat(body);if(d<=reach && d<nearest){nearest=d;best=body;}}
        if(!best || !clock.Start())return;target=best;claimed[best]=this;Grabs++;seed=seed*31+Grabs;Measure(best);
    }
    /// <summary>
    /// Combines the bounds of the unit's body renderers. If none match, the bounds stay zero-sized
    /// at the rig, which clamps to height 0.4 and half-width 0.15.
    /// </summary>
    private void Measure(Unit c){
        Bounds result=new Bounds(c.data.mainRig.position,Vector3.zero);bool first=false;
        foreach(Renderer r in c.GetComponentsInChildren<Renderer>()){if(!ArenaMummyCaptive.Body(r))continue;if(!first){result=r.bounds;first=true;}else result.Encapsulate(r.bounds);}
        targetHeight=Mathf.Clamp(result.size.y,.4f,12);targetHalf=Mathf.Clamp(Mathf.Max(result.extents.x,result.extents.z),.15f,6);
    }
    /// <summary>
    /// Removes the claim only when this coffin owns it, so one coffin never frees another coffin's
    /// target.
    /// </summary>
    private void Drop(){ArenaMummyCoffin other;if(target&&claimed.TryGetValue(target,out other)&&other==this)claimed.Remove(target);target=null;}
    /// <summary>
    /// Keeps the longest pending stun. Non-positive and non-finite durations are ignored.
    /// </summary>
    internal void NativeStun(float seconds){if(seconds>0&&ArenaMummyCoffinRules.Finite(seconds))nativeStun=Mathf.Max(nativeStun,seconds);}
    /// <summary>
    /// Returns false once the coffin has died, which tells FixedUpdate to stop. With max health
    /// 1000, 2.7 percent and dt 0.02, each step adds 0.54 to the loss.
    /// </summary>
    private bool Decay(float dt){
        if(decay <= 0)return true;pendingLoss += (fixedDecay?decay:(double)unit.data.maxHealth*decay/100d)*dt;
        // Only the amount actually removed from the float health is subtracted, so the double
        // accumulator keeps any rounding residue. If health is 0.3 against a 0.54 loss, health
        // drops to 0 and 0.24 stays pending.
        float remaining=(float)Math.Max(0d,unit.data.health-pendingLoss);pendingLoss-=unit.data.health-remaining;unit.data.health=remaining;
        if(remaining>0)return true;unit.data.healthHandler.Die(null);return false;
    }
    /// <summary>
    /// Falls back to the root transform when the visual has no coffin node.
    /// </summary>
    private Vector3 CaptiveWorld{get{return !visual.Coffin?transform.TransformPoint(ArenaMummyCoffinAssets.Captive):visual.Coffin.TransformPoint(ArenaMummyCoffinAssets.Captive);}}
    private void FixedUpdate(){
        if(!initialized)Initialize();if(!initialized||!Playing())return;float dt=Time.fixedDeltaTime;if(dt <= 0)return;
        nativeStun=Mathf.Max(0,nativeStun-dt);
        // Stuns, boulder or lightning effects, or an inactive unit API pause targeting and damage,
        // but decay continues.
        bool blocked=nativeStun>0||ArenaBoulderStatus.Blocks(unit)||ArenaLightningStatus.Blocks(unit)||(unit.api && !unit.api.Active);
        var phase=clock.State;
        // Before a capture, the cycle is abandoned if the coffin is blocked, the target becomes
        // ineligible, or the target moves 2.5 units beyond reach. Otherwise aim keeps tracking the
        // target.
        if(!captive && (phase==ArenaMummyCoffinRules.Phase.Wake||phase==ArenaMummyCoffinRules.Phase.Open)){
            if(blocked || !Eligible(target) || Flat(target)>range*Mathf.Max(1,visual.Scale)+2.5f){clock.Abort();Drop();}else aim=target.data.mainRig.position;
        }
        // A captive whose unit is gone or dead counts as a kill. The cycle finishes normally in
        // Trapped or Slam and aborts in any other phase.
        if(captive && (!captive.Unit || !captive.Unit.data || captive.Unit.data.Dead)){
            captive.Died();captive=null;Drop();Kills++;if(phase==ArenaMummyCoffinRules.Phase.Trapped||phase==ArenaMummyCoffinRules.Phase.Slam)clock.Finished();else clock.Abort();
        }
        // Scans at most every 0.15 seconds, and only while idle and not blocked.
        search=Math.Max(0,search-dt);if(!blocked&&clock.State==ArenaMummyCoffinRules.Phase.Idle&&search<=0){search=.15;Acquire();}
        // The phase before advancing is recorded so that the step leaving Open can be detected.
        var before=clock.State;double shake=clock.Advance(dt);
        // Leaving Open for any phase except Abort is the grab moment. yawIn turns the captive to
        // face the coffin, and yawOut is the coffin's own horizontal facing.
        if(before==ArenaMummyCoffinRules.Phase.Open && clock.State!=ArenaMummyCoffinRules.Phase.Open && clock.State!=ArenaMummyCoffinRules.Phase.Abort){
            if(Eligible(target)){captive=ArenaMummyCaptive.Capture(target,this);grabFeet=captive.Feet;Vector3 set=transform.position-grabFeet;set.y=0;yawIn=set.sqrMagnitude>.01f?Quaternion.LookRotation(set).eulerAngles.y:0;Vector3 fwd=transform.forward;fwd.y=0;yawOut=fwd.sqrMagnitude>.01f?Quaternion.LookRotation(fwd).eulerAngles.y:0;}
            else{clock.Abort();Drop();}
        }
        // Decay runs after the grab logic. If it kills the coffin, neither placement nor damage
        // happens on this step.
        if(!Decay(dt))return;
        if(captive)Drive();
        if(captive && clock.State==ArenaMummyCoffinRules.Phase.Trapped && shake>0 && percent>0 && !blocked){
            // The damage call is wrapped in a friendly-fire scope for the coffin's team, and the
            // finally block closes that scope even if damage throws.
            Unit prey=captive.Unit;double speed=shake*ArenaRadioactiveStatus.SpeedScale(unit);float delivered=(float)ArenaMummyCoffinRules.Damage(prey.data.maxHealth,percent,speed);float before2=prey.data.health;Team? open=ArenaFriendlyFire.BeginTeam(unit.Team);try{prey.data.healthHandler.TakeDamage(delivered,Vector3.zero,null,DamageType.Generic);}finally{ArenaFriendlyFire.End(open);}
            // Credits only the health actually lost. If the prey was destroyed, the credit is
            // capped at its previous health: 50 health against 80 delivered counts 50.
            float actual=prey && prey.data ? Mathf.Max(0,before2-prey.data.health):Mathf.Min(before2,delivered);DamageDelivered+=actual;if(actual>0)unit.DealDamage(actual);
        }
    }
    /// <summary>
    /// Never exceeds 1. For example, Fit 0.6 at scale 1.5 gives 0.9.
    /// </summary>
    private float FitScale{get{return captive==null?1:Mathf.Min(1,captive.Fit*Mathf.Max(.2f,visual.Scale));}}
    /// <summary>
    /// Squeeze lifts the captive at the grab spot. Pull moves it along an arc into the coffin. Any
    /// later phase holds it at the coffin point.
    /// </summary>
    private void Drive(){
        var phase=clock.State;Vector3 world=CaptiveWorld;
        if(phase==ArenaMummyCoffinRules.Phase.Squeeze){captive.Place(grabFeet+Vector3.up*(float)clock.Lift,yawIn,0,1);}
        else if(phase==ArenaMummyCoffinRules.Phase.Pull){
            // At p = 0.5 the feet are halfway from the rim to the coffin and raised 0.42 × scale,
            // and the pitch passes through -16.
            float p=(float)clock.PullProgress;Vector3 rim=grabFeet+Vector3.up*.18f,feet=Vector3.Lerp(rim,world,p)+Vector3.up*(.42f*Mathf.Sin(Mathf.PI*p)*visual.Scale);
            captive.Place(feet,Mathf.LerpAngle(yawIn,yawOut,Mathf.Pow(p,.8f)),-16*Mathf.Sin(Mathf.PI*p),Mathf.Lerp(1,FitScale,p));
        }else{captive.Place(world,yawOut,0,FitScale);if(phase==ArenaMummyCoffinRules.Phase.Trapped||(phase==ArenaMummyCoffinRules.Phase.Slam&&clock.Lid<20))captive.Hide();}
        // Gives the visual a point to aim at, falling back to the coffin point when the captive
        // has no rig.
        aim=captive.Unit.data.mainRig?captive.Unit.data.mainRig.position:world;
    }
    private void LateUpdate(){
        if(!initialized || sample || !visual || !unit || !unit.data)return;
        // Fall runs once, on the first frame the coffin is seen dead.
        if(unit.data.Dead){if(!fallen){fallen=true;Fall();}return;}
        // extra starts as the lid angle from the clock. Each phase then adds its own shake offsets
        // on top.
        bool active=Playing();var phase=clock.State;double shakeAge=clock.Age;double sx=0,sy=0,sz=0,lift=0,extra=clock.Lid;float pulse=0;
        // Wake trembles on two sine waves. Open uses a decaying oscillation. Trapped takes its
        // offsets, extra lid angle and pulse from the rules.
        if(phase==ArenaMummyCoffinRules.Phase.Wake){double a=clock.Tremble,t=Time.time;sx=a*Math.Sin(56.548667764616276*t);sy=a*.7*Math.Sin(69.11503837897544*t+1);}
        else if(phase==ArenaMummyCoffinRules.Phase.Open)sx=-1.6*Math.Exp(-shakeAge*6)*Math.Sin(18.84955592153876*shakeAge);
        else if(phase==ArenaMummyCoffinRules.Phase.Slam)sx=clock.SlamJolt;
        else if(phase==ArenaMummyCoffinRules.Phase.Trapped){var motion=ArenaMummyCoffinRules.Trapped(clock.TrappedSeconds,clock.Interval);sx=motion.Ax;sy=motion.Ay;sz=motion.Az;lift=motion.Lift;extra+=motion.Lid;pulse=(float)motion.Pulse;}
        visual.Pose(ArenaMummyCoffinVisual.Tilt(sx,sy,sz,lift),extra);BuildTentacles();
        // Suck rises as darkness falls, during Pull and Abort only.
        visual.Darkness=(float)clock.Darkness;visual.Flow=clock.Flow;visual.Suck=phase==ArenaMummyCoffinRules.Phase.Pull?1-(float)clock.Darkness:phase==ArenaMummyCoffinRules.Phase.Abort?1-(float)clock.Darkness:0;
        // A zero aim means nothing has been tracked yet, so the visual looks three units ahead of
        // the coffin.
        visual.Aim=aim==Vector3.zero?transform.position+transform.forward*3:aim;visual.Seed=seed;visual.Pulse=active?pulse:0;visual.Apply();
    }
    /// <summary>
    /// Six per-tentacle tables indexed by tentacle: attach height on the body, coil ellipse radii,
    /// start delay, sideways knee swing, and coil direction.
    /// </summary>
    private static readonly float[] Heights=new float[]{1.3f,1.08f,.88f,.62f,.38f,1.48f};
    private static readonly float[] Rx=new float[]{.345f,.345f,.33f,.21f,.21f,.32f};
    private static readonly float[] Ry=new float[]{.19f,.19f,.19f,.115f,.115f,.18f};
    private static readonly float[] Delay=new float[]{0,.03f,.016f,.044f,.024f,.036f};
    private static readonly float[] Swing=new float[]{-.55f,.6f,-.7f,.65f,-.5f,.5f};
    private static readonly int[] Turn=new int[]{1,-1,1,-1,1,-1};
    /// <summary>
    /// During Open, each tentacle waits 0.17 s plus its delay, then eases out over Grab seconds.
    /// With Grab 0.45 and no delay, age 0.395 gives 1 - 0.5^2.2 ≈ 0.78. In other phases the clock's
    /// Reach is used.
    /// </summary>
    private float Length(int k){return clock.State==ArenaMummyCoffinRules.Phase.Open?(clock.Age<.17+Delay[k]?0:(float)(1-Math.Pow(1-ArenaMummyCoffinRules.Clamp01((clock.Age-.17-Delay[k])/clock.Grab),2.2))):(float)clock.Reach;}
    private void BuildTentacles(){
        chains.Clear();radii.Clear();bool moving=false;for(int i=0;i<6;i++)if(Length(i)>.001f)moving=true;
        // Clears all tentacles when none is extended or there is no body or coffin node to
        // connect.
        Unit body=captive?captive.Unit:target;if(!moving||!body||!body.data||!body.data.mainRig||!visual.Coffin){visual.Tentacles(null,null);return;}
        float scale=visual.Scale,time=Time.time;Vector3 center;float before;float fit=1;
        // The coil center sits half a body height below the rig. For a captive, the body is shrunk
        // by Fit as the pull progresses, and yaw follows the same path Drive uses.
        if(captive){Vector3 p=body.data.mainRig.position;center=new Vector3(p.x,p.y-.5f*targetHeight*captive.Fit,p.z);fit=Mathf.Lerp(1,captive.Fit,(float)clock.PullProgress);before=clock.State==ArenaMummyCoffinRules.Phase.Squeeze?yawIn:Mathf.LerpAngle(yawIn,yawOut,Mathf.Pow((float)clock.PullProgress,.8f));}
        else{Vector3 p=body.data.mainRig.position;center=new Vector3(p.x,p.y-.5f*targetHeight,p.z);Vector3 set=transform.position-center;set.y=0;before=set.sqrMagnitude>.01f?Quaternion.LookRotation(set).eulerAngles.y:0;}
        Vector3 normal=Quaternion.Euler(0,before,0)*Vector3.forward,side=Vector3.Cross(Vector3.up,normal);
        // Coil size follows the measured height, with the tube thickness clamped to 0.6 to 2.5
        // times the reference.
        float bodyScale=targetHeight/1.72f*fit,tube=Mathf.Clamp(targetHeight/1.72f,.6f,2.5f)*.8f*fit;
        Vector3 slant=visual.Coffin.TransformDirection(new Vector3(0,.22f,1)).normalized,lateral=visual.Coffin.right;
        for(int i=0;i<6;i++){
            float reveal=Length(i);if(reveal<=.001f)continue;Vector3 start=visual.Coffin.TransformPoint(ArenaMummyCoffinAssets.TentacleBases[i]),reach=start+slant*(.65f*scale);
            // Each coil has 36 points winding 1.6 turns around the attach point, sinking slightly
            // as it turns.
            Vector3 attach=center+Vector3.up*(Heights[i]*bodyScale);Vector3[] ring=new Vector3[36];float phase=-Mathf.PI/2,turns=1.6f;
            for(int j=0;j<36;j++){float angle=phase+Turn[i]*turns*2*Mathf.PI*j/35;ring[j]=attach+side*(Rx[i]*tube*Mathf.Cos(angle))-normal*(Ry[i]*tube*Mathf.Sin(angle))+Vector3.up*(-.014f*(angle-phase)*Turn[i]*bodyScale);}
            Vector3 ringBase=ring[0],drop=ringBase-attach;drop.y=0;drop=drop.sqrMagnitude>1e-6f?drop.normalized:normal;Vector3 toward=(ring[1]-ring[0]).normalized;
            Vector3 knee=ringBase+drop*.55f-toward*.35f+lateral*(Swing[i]*scale)+Vector3.up*(.35f*scale);
            // 34 Bézier points plus 35 coil points make 69 control points.
            Vector3[] control=new Vector3[69];Vector3 axis=ringBase-start,u=Vector3.Cross(axis,Vector3.up).normalized,v=Vector3.Cross(u,axis).normalized;
            float amplitude=(clock.State==ArenaMummyCoffinRules.Phase.Squeeze?.05f:clock.State==ArenaMummyCoffinRules.Phase.Open?.16f:.09f)*scale;
            // A cubic Bézier runs from the base, through reach and knee, to the coil start. The
            // wobble is scaled by sin(πs), so both ends stay fixed.
            for(int j=0;j<34;j++){float s=j/33f,o=1-s;Vector3 p=o*o*o*start+3*o*o*s*reach+3*o*s*s*knee+s*s*s*ringBase;float waver=amplitude*Mathf.Pow(Mathf.Max(0,Mathf.Sin(Mathf.PI*s)),1.2f);p+=u*(waver*Mathf.Sin(Mathf.PI*2*(2.2f*s-1.4f*time)+i))+v*(.6f*waver*Mathf.Cos(Mathf.PI*2*(1.7f*s-1.1f*time)+2*i));control[j]=p;}
            // ring[0] is skipped because it equals the last Bézier point.
            for(int j=1;j<36;j++)control[33+j]=ring[j];
            float[] length=new float[control.Length];for(int j=1;j<control.Length;j++)length[j]=length[j-1]+(control[j]-control[j-1]).magnitude;
            float extended=length[length.Length-1]*reveal;Vector3[] points=new Vector3[21];float[] widths=new float[21];int segment=0;
            // Resamples 21 evenly spaced points along the revealed share of the arc length. Width
            // tapers from 0.08 × scale at the base to 0.016 × scale at the tip.
            for(int j=0;j<=Nodes;j++){float wanted=extended*j/Nodes;while(segment<control.Length-2&&length[segment+1]<wanted)segment++;float span=length[segment+1]-length[segment];points[j]=Vector3.Lerp(control[segment],control[segment+1],span>1e-6f?(wanted-length[segment])/span:0);widths[j]=(.016f+.064f*Mathf.Pow(1-j/20f,.85f))*scale;}
            chains.Add(points);radii.Add(widths);
        }
        visual.Tentacles(chains,radii);
    }
    /// <summary>
    /// Clears the visual effects and releases the claim. A living captive is hidden and a dead one
    /// is notified. If the fall sequence throws, the error is logged and the captive is released at
    /// the coffin with an upward push.
    /// </summary>
    private void Fall(){
        visual.Tentacles(null,null);visual.Darkness=0;visual.Pulse=0;visual.Apply();
        ArenaMummyCaptive prey=captive;captive=null;Drop();
        if(prey && prey.Unit && prey.Unit.data && !prey.Unit.data.Dead) prey.Hide();
        else if(prey){prey.Died();prey=null;}
        try{ArenaMummyCoffinFall.Begin(visual,prey,unit.Team);}
        catch(Exception error){MelneRen.Instance.LogBuilding("Mummy Coffin fall failed: "+error,true);if(prey)prey.Release(transform.position,transform.eulerAngles.y,Vector3.up*3);}
    }
    private void OnDisable(){Drop();}
    private void OnDestroy(){Drop();}
    /// <summary>
    /// Empties the shared claim map for every coffin.
    /// </summary>
    internal static void Clear(){claimed.Clear();}
}
