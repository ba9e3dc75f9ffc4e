/*
 * Adds a Solar Maelstrom area spell to the Arena mode. ArenaSolarUnits clones the whirlpool spell
 * unit into the content database as a separate spell unit. ArenaSolarSystem turns each cast into a
 * hidden root that, after a delay, spawns the profile's effect prefab a set number of times,
 * scales it and cleans it up once its lifetime ends. While an effect's explosion runs, Harmony
 * patches on Explosion.Explode fill the thread-static scope in ArenaSolarDamage and restore it
 * afterwards. The TakeDamage patch reads that scope to clip damage to reach, scale pulsed damage
 * by elapsed seconds and adjust crown-tower damage.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

/// <summary>
/// Links pulse clocks to a CountEvent on the same object. Destroyed pulse entries are skipped
/// through Unity's bool conversion.
/// </summary>
sealed class ArenaSolarPulseEmitter:MonoBehaviour{internal CountEvent Counter;internal readonly List<ArenaSolarPulseRate> Pulses=new List<ArenaSolarPulseRate>();
 internal void StartCounting(){foreach(var pulse in Pulses)if(pulse)pulse.Clock.Start(Time.time);}
 internal void StopCounting(){foreach(var pulse in Pulses)if(pulse)pulse.Clock.Stop();}}

/// <summary>
/// Runs after the CountEvent starts, so each clock's first Tick measures from this moment.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(CountEvent),"StartCounting")] static class ArenaSolarPulseStart{static void Postfix(CountEvent __instance){__instance.GetComponent<ArenaSolarPulseEmitter>()?.StartCounting();}}
/// <summary>
/// Clocks are stopped only for non-auto count events. Clocks of auto events keep running across
/// StopCounting.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(CountEvent),"StopCounting")] static class ArenaSolarPulseStop{static void Postfix(CountEvent __instance){if(!__instance.auto)__instance.GetComponent<ArenaSolarPulseEmitter>()?.StopCounting();}}

/// <summary>
/// Measures seconds between ticks. Start does nothing while already counting, so a repeat start
/// never resets the last time.
/// </summary>
sealed class ArenaSolarRateClock{bool counting;float last;
 internal void Start(float now){if(counting||!Finite(now))return;counting=true;last=now;}
 internal void Stop(){counting=false;}
 /// <summary>
 /// A tick on a stopped clock starts it and returns 0. For example, Start(10), then Tick(10.5)
 /// returns .5 and Tick(11.5) returns 1. Non-finite, zero or backward elapsed time returns 0.
 /// </summary>
 internal float Tick(float now){if(!Finite(now))return 0;if(!counting){Start(now);return 0;}var elapsed=now-last;last=now;return Finite(elapsed)&&elapsed>0?elapsed:0;}
 static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}}

/// <summary>
/// Owns every live cast in its scene and is the only place that creates, advances and removes them.
/// </summary>
sealed class ArenaSolarSystem:MonoBehaviour{readonly List<Cast> casts=new List<Cast>();
 /// <summary>
 /// Age accumulates fixed time. Emitted counts spawned effects. Finished makes Remove run only
 /// once. Materials holds the clones that Remove destroys.
 /// </summary>
 internal sealed class Cast{internal ArenaSolarAssets.Profile Profile;internal GameObject Root;internal ArenaSolarVisual Visual;internal Team Team;internal Vector3 Center;internal float Age,Delay,Size;internal int Emitted;internal bool Finished;internal readonly List<Material> Materials=new List<Material>();}
 /// <summary>
 /// The profile reference is taken before anything can fail, so the catch below can release it with
 /// Unuse.
 /// </summary>
 internal Cast Create(UnitBlueprint bp,Team team,Vector3 center){if(!ArenaSolarAssets.Equipped(bp))throw new InvalidOperationException("Equip Solar Maelstrom in the spell's Abilities tab before casting.");var profile=ArenaSolarAssets.For(bp);profile.References++;
  // The 1.3 default is replaced by the unit's deployment delay, or by 0 in an editor scene, and
  // the charge is then added. For example, a deployment delay of 1 with a charge of .5 gives 1.5,
  // or .5 in the editor.
  var cast=new Cast{Profile=profile,Team=team,Center=ArenaSpellPlacement.Floor(center),Size=ArenaCardStats.NativeSize(bp),Delay=1.3f};cast.Delay=MelneRenLocal.RoyaleUnitSettings.For(bp).DeploymentDelay;if(ArenaSpellSimulation.Editor(gameObject.scene)!=null)cast.Delay=0;cast.Delay+=profile.Charge;
  // The root starts inactive, .1 above the floor, and is scaled by Size. The visual radius is
  // Radius*Size. On failure the root is destroyed and the reference is released before rethrowing.
  try{cast.Root=new GameObject("Solar Maelstrom cast — no unit");cast.Root.SetActive(false);cast.Root.transform.SetParent(transform,false);cast.Root.transform.position=cast.Center+Vector3.up*.1f;cast.Root.transform.localScale=Vector3.one*cast.Size;cast.Visual=new ArenaSolarVisual(cast.Root,profile.Radius*cast.Size);casts.Add(cast);return cast;}catch{if(cast.Root)Destroy(cast.Root);ArenaSolarAssets.Unuse(profile);throw;}}
 /// <summary>
 /// LookRotation(Vector3.up) turns the effect's forward axis upward. The TeamHolder is forced to
 /// the cast's team instead of taking its team on Awake.
 /// </summary>
 void Spawn(Cast cast){var root=Instantiate(cast.Profile.Effect,cast.Root.transform,false);root.transform.localPosition=Vector3.zero;root.transform.localRotation=Quaternion.LookRotation(Vector3.up);var effect=root.AddComponent<ArenaSolarEffect>();effect.Team=cast.Team;effect.Center=cast.Center;effect.Reach=cast.Profile.Reach*cast.Size;var holder=root.GetComponent<TeamHolder>();if(!holder)holder=root.AddComponent<TeamHolder>();holder.getRootTeamOnAwake=false;holder.team=cast.Team;holder.spawner=cast.Root;
  // Stops effects from snapping themselves to the ground.
  foreach(var move in root.GetComponentsInChildren<GoToGround>(true)){move.goOnAwake=false;move.enabled=false;}
  // Each renderer gets its own material copies, hidden, not saved and drawn in render queue 4998.
  // Empty slots stay null. The copies are tracked so Remove can destroy them.
  foreach(var renderer in root.GetComponentsInChildren<Renderer>(true)){var shared=renderer.sharedMaterials;var clones=new Material[shared.Length];for(var i=0;i<shared.Length;i++)if(shared[i]){clones[i]=new Material(shared[i]){hideFlags=HideFlags.HideAndDontSave,renderQueue=4998};cast.Materials.Add(clones[i]);}renderer.sharedMaterials=clones;cast.Visual.Include(renderer);}
  // Explosion radii are scaled after activation. For example, a radius of 4 at Size 1.5 becomes 6.
  ArenaSolarPulseRate.Configure(root);cast.Root.SetActive(true);root.SetActive(true);foreach(var explosion in root.GetComponentsInChildren<Explosion>(true))explosion.radius*=cast.Size;
  // Values and tangents are scaled together so the curve keeps its shape. A new curve is assigned
  // because keys returns a copy. For example, a value of 2 at Size 1.5 becomes 3.
  foreach(var curve in root.GetComponentsInChildren<ExplosionRadiusCurve>(true)){var animation=curve.radiusCurve;if(animation==null)continue;var keys=animation.keys;for(var i=0;i<keys.Length;i++){keys[i].value*=cast.Size;keys[i].inTangent*=cast.Size;keys[i].outTangent*=cast.Size;}curve.radiusCurve=new AnimationCurve(keys){preWrapMode=animation.preWrapMode,postWrapMode=animation.postWrapMode};}
  cast.Visual.Activate();}
 /// <summary>
 /// Runs only while the scene's simulation is playing. The list is walked backwards because Remove
 /// deletes entries from it.
 /// </summary>
 void FixedUpdate(){if(casts.Count==0||!ArenaSpellSimulation.Playing(gameObject.scene))return;for(var i=casts.Count-1;i>=0;i--){var cast=casts[i];cast.Age+=Time.fixedDeltaTime;var guard=32;
   // Emits every effect already due in one step, up to 32 per step. For example, with Delay 1,
   // Spacing .5 and Count 3, spawns happen at ages 1, 1.5 and 2.
   while(cast.Emitted<cast.Profile.Count&&guard-->0&&cast.Age>=cast.Delay+cast.Emitted*cast.Profile.Spacing){Spawn(cast);cast.Emitted++;}
   // Lifetime is delay + (count-1)*spacing + life + 1. For example, 1 + 2*.5 + 4 + 1 = 7 seconds,
   // after which the cast is removed once everything has been emitted.
   var duration=cast.Delay+Mathf.Max(0,cast.Profile.Count-1)*cast.Profile.Spacing+cast.Profile.Life+1;if(cast.Age>=duration&&cast.Emitted>=cast.Profile.Count)Remove(cast);}}
 /// <summary>
 /// The Finished flag keeps a second call from destroying objects or releasing the profile twice.
 /// </summary>
 internal void Remove(Cast cast){if(cast.Finished)return;cast.Finished=true;casts.Remove(cast);cast.Visual?.Dispose();if(cast.Root)Destroy(cast.Root);foreach(var material in cast.Materials)if(material)Destroy(material);cast.Materials.Clear();ArenaSolarAssets.Unuse(cast.Profile);}
 internal void Clear(){for(var i=casts.Count-1;i>=0;i--)Remove(casts[i]);}
 void OnDestroy(){Clear();}}

sealed class ArenaSolarEffect:MonoBehaviour{internal Team Team;internal Vector3 Center;internal float Reach;
 /// <summary>
 /// Returns true, meaning no clipping, for a null unit or a reach that is not positive. Distance is
 /// horizontal only and is measured to the nearest point of a tower's or building's bounds,
 /// otherwise to the main rig or the transform. For example, a reach of 5 with an offset of (3,4)
 /// gives 25&lt;=25, so the unit is reached.
 /// </summary>
 internal bool Reaches(Unit unit){if(!unit||!(Reach>0))return true;var tower=unit.GetComponent<ArenaTower>();var building=unit.GetComponent<ArenaPlaceableBuilding>();var point=tower?tower.DamageBounds.ClosestPoint(Center):building?building.BodyBounds.ClosestPoint(Center):unit.data&&unit.data.mainRig?unit.data.mainRig.position:unit.transform.position;var dx=point.x-Center.x;var dz=point.z-Center.z;return dx*dx+dz*dz<=Reach*Reach;}}

sealed class ArenaSolarVisual:IArenaSpellVisual,IDisposable{readonly float radius;readonly ArenaSpellUnitMask mask;readonly List<Renderer> renderers=new List<Renderer>();bool registered;
 public GameObject Root{get;private set;}
 /// <summary>
 /// With no root the bounds are default. Otherwise the base box sits 2 above the root and is
 /// 2*radius wide and max(8, .7*radius) tall, so radius 10 gives 20×8×20. It grows to include each
 /// enabled, active renderer whose bounds are finite.
 /// </summary>
 public Bounds Bounds{get{if(!Root)return default(Bounds);var bounds=new Bounds(Root.transform.position+Vector3.up*2,new Vector3(radius*2,Mathf.Max(8,radius*.7f),radius*2));foreach(var renderer in renderers)if(renderer&&renderer.enabled&&renderer.gameObject.activeInHierarchy){var rendererBounds=renderer.bounds;if(ArenaSpellPlacementRules.Finite(rendererBounds.center.x)&&ArenaSpellPlacementRules.Finite(rendererBounds.center.y)&&ArenaSpellPlacementRules.Finite(rendererBounds.center.z)&&ArenaSpellPlacementRules.Finite(rendererBounds.size.x)&&ArenaSpellPlacementRules.Finite(rendererBounds.size.y)&&ArenaSpellPlacementRules.Finite(rendererBounds.size.z))bounds.Encapsulate(rendererBounds);}return bounds;}}
 /// <summary>
 /// The mask may be null, so later calls use ?. on it.
 /// </summary>
 internal ArenaSolarVisual(GameObject root,float radius){Root=root;this.radius=radius;mask=ArenaSpellSimulation.Mask(root.scene);}
 /// <summary>
 /// Registers with the mask at most once, whatever the number of calls.
 /// </summary>
 internal void Activate(){if(!registered){mask?.Add(this);registered=true;}}
 internal void Include(Renderer renderer){renderers.Add(renderer);}
 /// <summary>
 /// Unregisters and nulls Root, so Bounds returns default afterwards.
 /// </summary>
 public void Dispose(){if(registered)mask?.Remove(this);registered=false;renderers.Clear();Root=null;}}

/// <summary>
/// Thread-static state set only while an effect's explosion runs. Scope saves the previous values
/// so nested explosions restore them correctly.
/// </summary>
static class ArenaSolarDamage{[ThreadStatic]internal static ArenaSolarEffect Current;[ThreadStatic]internal static ArenaSolarPulseRate Pulse;[ThreadStatic]internal static float PulseSeconds;internal struct Scope{internal ArenaSolarEffect Previous;internal Explosion Explosion;internal bool Ignore,Only;internal ArenaSolarPulseRate PreviousPulse;internal float PreviousSeconds;}
 /// <summary>
 /// With no current effect the hits are returned unchanged. In the editor, colliders under spell
 /// bodies are dropped, while null entries are kept. Elsewhere, tower-defender colliders are
 /// dropped. An active pulse then applies its own filter at its position.
 /// </summary>
 internal static Collider[] Filter(Collider[] hits){var effect=Current;if(!effect)return hits;if(ArenaSpellSimulation.Editor(effect.gameObject.scene)!=null){hits=Array.FindAll(hits,hit=>!hit||!hit.GetComponentInParent<ArenaSpellBody>());}else if(Array.Exists(hits,Rooftop))hits=Array.FindAll(hits,hit=>!Rooftop(hit));return Pulse?Pulse.Filter(hits,Pulse.transform.position):hits;}
 static bool Rooftop(Collider hit){return hit&&hit.attachedRigidbody&&hit.attachedRigidbody.GetComponentInParent<ArenaTowerDefender>();}
 /// <summary>
 /// Pushes ready, living tower defenders within the horizontal radius, following the explosion's
 /// team flags. The push comes from the explosion's xz at deck height +.1. Force is multiplied by
 /// deltaTime*100 or by 1, and by clamp(drag/3, .1, 1), so a drag of 1.5 gives .5. Only rigidbodies
 /// whose nearest Unit is this unit are pushed, and their velocity is then damped by 10%.
 /// </summary>
 internal static void Knockback(Explosion explosion,ArenaSolarEffect source){var session=ArenaSession.Current;if(!explosion||!source||explosion.force==0||explosion.radius<=0||!session||session.gameObject.scene!=source.gameObject.scene)return;var position=explosion.transform.position;var seconds=explosion.deltaTime?Time.deltaTime*100:1;foreach(var tower in session.Towers)if(tower&&!tower.Destroyed)foreach(var defender in tower.Defenders){var unit=defender?defender.Actor:null;if(!defender||!defender.ReadyToDefend||!unit.data||unit.data.Dead||explosion.ignoreTeamMates&&unit.Team==source.Team||explosion.onlyTeamMates&&unit.Team!=source.Team)continue;var center=unit.data.mainRig.position;var dx=center.x-position.x;var dz=center.z-position.z;if(dx*dx+dz*dz>explosion.radius*explosion.radius)continue;var point=new Vector3(position.x,defender.DeckY+.1f,position.z);foreach(var rigidbody in unit.GetComponentsInChildren<Rigidbody>())if(rigidbody&&!rigidbody.isKinematic&&rigidbody.GetComponentInParent<Unit>()==unit){WilhelmPhysicsFunctions.AddAxplosionForceWithMinWeight(rigidbody,seconds*explosion.force*Mathf.Clamp(rigidbody.drag/3,.1f,1),point,explosion.radius,ForceMode.Impulse,explosion.minMassCap);rigidbody.velocity*=.9f;}}}}

[HarmonyLib.HarmonyPatch(typeof(Explosion),"Explode")] static class ArenaSolarExplosionScope{
/// <summary>
/// High priority, so the scope is set before normal-priority prefixes run.
/// </summary>
[HarmonyLib.HarmonyPriority(800)]
static bool Prefix(Explosion __instance,out ArenaSolarDamage.Scope __state){
 // Saves the outer scope, then resets it to "no effect" with a default of 1 second.
 __state=new ArenaSolarDamage.Scope{Previous=ArenaSolarDamage.Current,PreviousPulse=ArenaSolarDamage.Pulse,PreviousSeconds=ArenaSolarDamage.PulseSeconds};ArenaSolarDamage.Current=null;ArenaSolarDamage.Pulse=null;ArenaSolarDamage.PulseSeconds=1;
 // Explosions outside an effect run normally. When the simulation is inactive or paused, the pulse
 // clock stops and the explosion is skipped. Pulses apply only to positive damage. In the editor,
 // teammate-only explosions are skipped and the rest may hit teammates.
 var effect=__instance.GetComponentInParent<ArenaSolarEffect>();if(!effect)return true;var pulse=__instance.damage>0?__instance.GetComponent<ArenaSolarPulseRate>():null;if(!ArenaSpellSimulation.Active(effect.gameObject.scene)||!ArenaSpellSimulation.Playing(effect.gameObject.scene)){if(pulse)pulse.Clock.Stop();return false;}__state.Explosion=__instance;__state.Ignore=__instance.ignoreTeamMates;__state.Only=__instance.onlyTeamMates;ArenaSolarDamage.Current=effect;if(pulse){ArenaSolarDamage.Pulse=pulse;ArenaSolarDamage.PulseSeconds=pulse.Clock.Tick(Time.time);}if(ArenaSpellSimulation.Editor(effect.gameObject.scene)!=null){if(__instance.onlyTeamMates)return false;__instance.ignoreTeamMates=false;}return true;}
 /// <summary>
 /// Knockback runs only when the prefix recorded an effect explosion.
 /// </summary>
 static void Postfix(Explosion __instance,ArenaSolarDamage.Scope __state){if(__state.Explosion)ArenaSolarDamage.Knockback(__instance,ArenaSolarDamage.Current);}
 /// <summary>
 /// Runs even if Explode throws. It restores the team flags and the outer scope, then passes the
 /// exception on unchanged.
 /// </summary>
 static Exception Finalizer(Exception __exception,ArenaSolarDamage.Scope __state){if(__state.Explosion){__state.Explosion.ignoreTeamMates=__state.Ignore;__state.Explosion.onlyTeamMates=__state.Only;}ArenaSolarDamage.Current=__state.Previous;ArenaSolarDamage.Pulse=__state.PreviousPulse;ArenaSolarDamage.PulseSeconds=__state.PreviousSeconds;return __exception;}}

[HarmonyLib.HarmonyPatch(typeof(HealthHandler),"TakeDamage")] static class ArenaSolarCrownDamage{[HarmonyLib.HarmonyPriority(800)]static bool Prefix(HealthHandler __instance,ref float damage){
 // Acts only during an effect's explosion with positive damage. Outside the editor, units beyond
 // reach take nothing. Pulsed damage is multiplied by elapsed seconds, so 20 over .5 s becomes 10.
 var effect=ArenaSolarDamage.Current;if(!effect||damage<=0)return true;var unit=__instance.GetComponentInParent<Unit>();if(ArenaSpellSimulation.Editor(effect.gameObject.scene)==null&&!effect.Reaches(unit))return false;if(ArenaSolarDamage.Pulse)damage*=ArenaSolarDamage.PulseSeconds;if(ArenaSpellStructure.CrownTower(unit))damage=ArenaSpellDamage.ForTarget(damage,true);return true;}}

/// <summary>
/// Forces conditional events on kind-5 spell bodies to fail, so the unit's trigger abilities never
/// fire.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(ConditionalEvent),"CheckConditions")]
static class ArenaSolarBodyAbilityTrigger{static void Prefix(ConditionalEvent __instance,ref bool forceFail){var body=__instance.GetComponentInParent<ArenaSpellBody>();if(body&&body.Kind==5)forceFail=true;}}

/// <summary>
/// registering blocks re-entry and failed blocks retries after an error. Blueprint is set only on
/// success.
/// </summary>
static class ArenaSolarUnits{internal static UnitBlueprint Blueprint;internal static readonly DatabaseID BaseId=new DatabaseID(1739210401,131),TemplateId=new DatabaseID(1739210401,132),SavedId=new DatabaseID(-2,1739210514);static bool registering,failed;
 internal static bool Is(UnitBlueprint bp){var prefab=bp?bp.UnitBase:null;return prefab&&prefab.GetComponent<ArenaSpellBody>()?.Kind==5;}
 /// <summary>
 /// Returns early when already registered, busy, failed, or missing the whirlpool unit or the
 /// database. A missing ability returns without marking failure, so a later call retries. The
 /// private database dictionaries are reached through reflection.
 /// </summary>
 internal static void Ensure(DM.ContentDatabase database){if(Blueprint||registering||failed||!ArenaSpellUnits.Whirlpool||database?.LandfallContentDatabase==null)return;registering=true;GameObject storage=null;try{ArenaSolarAssets.Ensure();if(!ArenaSolarAssets.Ability)return;var native=database.LandfallContentDatabase;var bases=(Dictionary<DatabaseID,GameObject>)HarmonyLib.AccessTools.Field(typeof(DM.LandfallContentDatabase),"m_unitBases").GetValue(native);var blueprints=(Dictionary<DatabaseID,UnitBlueprint>)HarmonyLib.AccessTools.Field(typeof(DM.LandfallContentDatabase),"m_unitBlueprints").GetValue(native);var loaded=(Dictionary<DatabaseID,UnityEngine.Object>)HarmonyLib.AccessTools.Field(typeof(DM.AssetLoader),"m_nonStreamableAssets").GetValue(database.AssetLoader);
 // Thrown into the catch below, which marks registration as failed and leaves existing entries
 // untouched.
 if(bases.ContainsKey(BaseId)||blueprints.ContainsKey(TemplateId)||loaded.ContainsKey(BaseId)||loaded.ContainsKey(TemplateId))throw new InvalidOperationException("Solar Maelstrom identity is occupied; existing content was preserved.");
 // Kept inactive and DontDestroyOnLoad, so the cloned prefab persists across scenes without
 // waking. The inherited visual is destroyed and the kind is set to 5.
 storage=new GameObject("Arena Solar Maelstrom prefab storage");storage.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(storage);var base0=ArenaSpellUnits.Whirlpool;var prefab=UnityEngine.Object.Instantiate(base0.UnitBase,storage.transform,false);prefab.name="Solar Maelstrom (spell)";var unit=prefab.GetComponent<Unit>();var body=prefab.GetComponent<ArenaSpellBody>();if(body.Visual){body.Visual.SetActive(false);UnityEngine.Object.Destroy(body.Visual);}body.Kind=5;
 // A shallow copy, so the whirlpool's own entity keeps its ID and name.
 var entity=unit.Entity.ShallowCopy();entity.GUID=BaseId;entity.Name=prefab.name;entity.SetSpriteIcon(ArenaSolarAssets.Icon);HarmonyLib.AccessTools.Field(typeof(Unit),"m_entity").SetValue(unit,entity);
 // The placement square is set to 8×2×8, offset one unit up. The placement mesh comes from the
 // static model when it has one.
 body.Visual=ArenaSolarAssets.StaticModel(prefab.transform);var mesh=body.Visual.GetComponentInChildren<MeshFilter>(true);object square=unit.PlacementSquare;HarmonyLib.AccessTools.Field(typeof(PlacementSquare),"m_size").SetValue(square,new Vector3(8,2,8));HarmonyLib.AccessTools.Field(typeof(PlacementSquare),"m_offset").SetValue(square,Vector3.up);HarmonyLib.AccessTools.Field(typeof(Unit),"m_placementSquare").SetValue(unit,square);if(mesh)HarmonyLib.AccessTools.Field(typeof(Unit),"m_placementMesh").SetValue(unit,mesh.sharedMesh);
 var blueprint=UnityEngine.Object.Instantiate(base0);blueprint.name="Solar Maelstrom";var blueprintEntity=base0.Entity.ShallowCopy();blueprintEntity.GUID=TemplateId;blueprintEntity.Name=blueprint.name;blueprintEntity.SetSpriteIcon(ArenaSolarAssets.Icon);HarmonyLib.AccessTools.Field(typeof(UnitBlueprint),"m_entity").SetValue(blueprint,blueprintEntity);
 // The equipped ability is spawned as a child of the unit, and the cost is fixed at 500.
 blueprint.UnitBase=prefab;blueprint.objectsToSpawnAsChildren=new[]{ArenaSolarAssets.Ability};blueprint.customCost=500;blueprint.useCustomCost=true;blueprint.health=1;blueprint.damageMultiplier=blueprint.attackSpeedMultiplier=1;blueprint.UnitDescription="Native Solar Maelstrom spell. Edit the equipped Solar Maelstrom ability for its damage, radius, forces, pulse timing and effect lifetime. In Arena casts, positive repeating area damage is per second; the separate blast and allied healing keep their saved amounts. Cast once at the chosen point; native unit trigger range/cooldown and body movement are unused. Deployment delay and the native charge delay apply. No unit or health bar is spawned in MelneRen. Crown towers take 60% of positive spell damage; troops and placed buildings take full damage.";
 unit.unitBlueprint=blueprint;ArenaBuildingUnits.Silence(blueprint);ArenaPlaceableBuilding.Freeze(prefab);
 // All four dictionaries gain the entries before Blueprint is set, so a thrown error leaves
 // Blueprint null.
 bases.Add(BaseId,prefab);blueprints.Add(TemplateId,blueprint);loaded.Add(BaseId,prefab);loaded.Add(TemplateId,blueprint);Blueprint=blueprint;
 // On failure, the storage object and its prefab are destroyed. registering is cleared on every
 // path.
 MelneRen.Instance.LogBuilding("Registered Solar Maelstrom: native ability -1:1149600942 equipped and editable; 5-gold spell.",false);}catch(Exception e){failed=true;if(storage)UnityEngine.Object.Destroy(storage);MelneRen.Instance.LogBuilding("Solar Maelstrom registration failed: "+e,true);}finally{registering=false;}}
 /// <summary>
 /// Appends the spell to the editor's base list once, copying the first entry's restriction.
 /// Nothing is added if registration failed or the list is empty.
 /// </summary>
 internal static void RegisterEditor(Landfall.TABS.UnitEditor.UnitEditorManager editor){Ensure(DM.ContentDatabase.Instance());if(!Blueprint||editor.UnitBases==null||editor.UnitBases.Length==0||System.Linq.Enumerable.Any(editor.UnitBases,b=>b.UnitBaseBlueprint&&b.UnitBaseBlueprint.UnitBase==Blueprint.UnitBase))return;editor.UnitBases=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(editor.UnitBases,new[]{new Landfall.TABS.UnitEditor.UnitEditorManager.UnitBaseWrapper{UnitBaseBlueprint=Blueprint,BaseDisplayName="Solar Maelstrom (spell)",BaseIcon=ArenaSolarAssets.Icon,UnitBaseRestriction=editor.UnitBases[0].UnitBaseRestriction}}));}}
