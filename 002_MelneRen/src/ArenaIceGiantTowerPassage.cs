/*
 * Makes a large custom unit's upper body pass through arena tower geometry by turning off physics
 * collisions between its upper colliders and the colliders of nearby towers. For the elephant this
 * also covers the colliders of its riders. Apply is called repeatedly. Each call rebuilds the set
 * of pairs that should be ignored, ignores any pair not yet ignored and records it as owned, then
 * re-enables every owned pair that is no longer wanted. Restore re-enables all owned pairs and
 * empties the buffers. Swept bounds serve as a broad phase, so only bodies and towers whose padded
 * motion volumes overlap are paired. Static helpers give the unit's clearance and widen a tower's
 * bounds into an obstacle the unit's main rig can be tested against.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using UnityEngine;
internal sealed class ArenaIceGiantTowerPassage {
 internal static bool Elephant(Unit actor) {
  // A unit counts as the elephant only if its blueprint is custom, its name matches
  // case-insensitively and its base object's name contains "Elephant"; the next check applies the
  // same test to the ice giant and also accepts the elephant.
  return actor && actor.unitBlueprint && actor.unitBlueprint.IsCustomUnit && string.Equals(actor.unitBlueprint.Name,"R. Sacred Elephant",StringComparison.OrdinalIgnoreCase) && actor.unitBlueprint.UnitBase && actor.unitBlueprint.UnitBase.name.IndexOf("Elephant",StringComparison.OrdinalIgnoreCase)>=0; } internal static bool Is(Unit actor) {
  return Elephant(actor) || actor && actor.unitBlueprint && actor.unitBlueprint.IsCustomUnit && string.Equals(actor.unitBlueprint.Name,"R. Ice Giant",StringComparison.OrdinalIgnoreCase) && actor.unitBlueprint.UnitBase && actor.unitBlueprint.UnitBase.name.IndexOf("IceGiant",StringComparison.OrdinalIgnoreCase)>=0; } internal static bool Upper(Unit actor,Collider body) {
  if(!body)return false;
  Unit fighter=body.GetComponentInParent<Unit>();
  // A collider on another unit is upper only when the actor is the elephant and that unit's mount
  // root is the actor, so riders' whole bodies count as upper.
  if(fighter!=actor)return Elephant(actor) && fighter && ArenaMountedBody.Root(fighter)==actor;
  Rigidbody rig=body.attachedRigidbody;
  if(!rig || rig==actor.data.hip)return false;
  // The torso check runs before the main-rig check, so a torso that is also the main rig still
  // counts as upper.
  if(actor.data.torso && rig==actor.data.torso.GetComponent<Rigidbody>())return true;
  if(rig==actor.data.mainRig)return false;
  string name=rig.name;
  int parensStart=name.IndexOf('(');
  // Clone suffixes are cut before the lookup, so "Head (1)" is matched as "Head".
  if(parensStart>=0)name=name.Substring(0,parensStart).TrimEnd();
  if(upperRigs.Contains(name))return true;
  if(Elephant(actor) && name.StartsWith("Trunk",StringComparison.OrdinalIgnoreCase))return true;
  Weapon owned=body.GetComponentInParent<Weapon>();
  WeaponHandler weapons=actor.WeaponHandler;
  // Anything else counts as upper only if it belongs to the weapon held in the left or right hand.
  return owned && weapons && (owned==weapons.leftWeapon || owned==weapons.rightWeapon); } internal static float Clearance(Unit actor) {
  return Is(actor) && actor.data && actor.data.mainRig
   ? ArenaBodyGeometry.Core(actor).CrownClearance
   : ArenaLargeUnitBody.Clearance(actor); } internal static Bounds ElephantFootprint(Unit actor,
  ArenaBodyGeometry.Sample geometry) {
  // The footprint is the union of the bounds of solid, enabled, active, non-degenerate colliders,
  // so it is empty until the first one is found; with none it falls back to the whole-body bounds.
  bool found=false;Bounds footprint=new Bounds();
  if(ArenaBodyTopology.Active){
   foreach(ArenaBodyTopology.Part part in ArenaBodyTopology.Read(actor,geometry,actor.data.hip,
    actor.data.torso ? actor.data.torso.GetComponent<Rigidbody>() : null).Parts){
    Collider body=part.Collider;
    if(part.CrownSolid && body && body.enabled && !body.isTrigger && body.gameObject.activeInHierarchy){
     Bounds bounds=body.bounds;
     // A squared size under 0.000001 means a size vector shorter than 0.001, so flat or empty
     // bounds cannot distort the union.
     if(bounds.size.sqrMagnitude>=0.000001f){
      if(!found){footprint=bounds;found=true;}
      else footprint.Encapsulate(bounds);
     }
    }
   }
   return found ? footprint : geometry.Bounds;
  }
  // Without topology data the footprint takes the actor's own colliders, excluding triggers, held
  // items and every part Upper accepts, so it reflects the lower body only.
  foreach(Collider body in geometry.Colliders){
   if(!body || body.isTrigger ||
    body.GetComponentInParent<Unit>()!=actor ||
    body.GetComponentInParent<Holdable>() || Upper(actor,body))continue;
   Bounds bounds=body.bounds;
   if(bounds.size.sqrMagnitude<0.000001f)continue;
   if(!found){footprint=bounds;found=true;}
   else footprint.Encapsulate(bounds);
  }
  return found ? footprint : geometry.Bounds; } internal static Bounds CrownObstacle(Unit actor,Bounds architecture,
  ArenaBodyGeometry.Sample geometry=null) {
  geometry=geometry ?? ArenaBodyGeometry.Read(actor,false);
  if(Elephant(actor) || ArenaLargeUnitBody.IsVehicle(actor)){
   Bounds footprint=Elephant(actor) ? ElephantFootprint(actor,geometry) : geometry.Bounds;
   Vector3 offset=footprint.center-actor.data.mainRig.position;offset.y=0f;
   // Expand adds to the full size, so each horizontal side grows by half the footprint plus 0.12.
   // For example, a 4 by 3 footprint enlarges the tower by 4.24 in x and 3.24 in z, and height is
   // left unchanged.
   architecture.Expand(new Vector3(footprint.size.x+0.24f,0f,
    footprint.size.z+0.24f));
   // Shifting by the negative horizontal offset of the footprint from the main rig lets the main
   // rig's position stand in for the off-centre body.
   architecture.center-=offset;
  } else {
   // For example, a clearance of 1.5 gives a radius of 1.62, and the tower grows by 3.24 on each
   // horizontal axis.
   float radius=(Is(actor) ? geometry.CrownClearance : geometry.Clearance)+0.12f;
   architecture.Expand(new Vector3(radius*2f,0f,radius*2f));
  }
  return architecture;
 }
 
 /// <summary>
 /// Pairs this class itself switched to ignored; only these are ever re-enabled, so ignores set
 /// elsewhere are left alone.
 /// </summary>
 private readonly HashSet<KeyValuePair<Collider,Collider>> owned=new HashSet<KeyValuePair<Collider,Collider>>(PairComparer.Instance);
 /// <summary>
 /// Pairs needed by the current Apply call; anything owned but missing from this set is restored at
 /// the end of the call.
 /// </summary>
 private readonly HashSet<KeyValuePair<Collider,Collider>> wanted=new HashSet<KeyValuePair<Collider,Collider>>(PairComparer.Instance);
 /// <summary>
 /// Holds pairs to drop from owned, because owned cannot be changed while it is being enumerated.
 /// </summary>
 private readonly List<KeyValuePair<Collider,Collider>> removed=new List<KeyValuePair<Collider,Collider>>();
 private readonly List<Collider> bodies=new List<Collider>();
 private readonly List<Collider> walls=new List<Collider>(), riderBodies=new List<Collider>(),
  cannonWalls=new List<Collider>(), activeWalls=new List<Collider>();
 private readonly List<UpperBody> upperBodies=new List<UpperBody>();
 private readonly List<TowerContact> contactTowers=new List<TowerContact>(6);

 internal void Apply(Unit actor,bool enabled,IList<Unit> riders=null) {
  wanted.Clear();upperBodies.Clear();
  // If any condition fails, wanted stays empty, and the clean-up below restores every owned pair.
  if(enabled && Is(actor) && actor.data && !actor.data.Dead && actor.gameObject.activeInHierarchy &&
     MelneRen.Selected && ArenaSession.Current && ArenaSession.Current.Ready &&
     actor.gameObject.scene==ArenaSession.Current.gameObject.scene) {
   bool broadPhase=true;
   bool active=false;Bounds region=new Bounds();
   if(broadPhase){
    contactTowers.Clear();
    foreach(ArenaTower contactTower in ArenaSession.Current.Towers){
     if(!contactTower || contactTower.Destroyed || !contactTower.Ready)continue;
     Bounds towerBounds=contactTower.VisualBounds;
     // A tower's contact volume is the union of its visual and damage bounds, as it is again in
     // the tower loop below.
     towerBounds.Encapsulate(contactTower.DamageBounds);
     contactTowers.Add(new TowerContact{Bounds=towerBounds});
    }
   }
   actor.GetComponentsInChildren(true,bodies);
   if(Elephant(actor) && riders != null){
    foreach(Unit rider in riders){
     if(!rider)continue;
     // Riders' colliders are merged into the actor's list without duplicates.
     rider.GetComponentsInChildren(true,riderBodies);
     foreach(Collider body in riderBodies)
      if(!bodies.Contains(body))bodies.Add(body);
    }
   }
   foreach(Collider body in bodies){
    if(!body || !body.enabled || body.isTrigger || !body.gameObject.activeInHierarchy)continue;
    Bounds span=broadPhase ? Swept(body) : new Bounds();
    if(broadPhase){
     bool overlapsArena=false;
     foreach(TowerContact contact in contactTowers)
      if(span.Intersects(contact.Bounds)){overlapsArena=true;break;}
     // A body whose swept volume touches no tower is skipped before the more costly Upper test.
     if(!overlapsArena)continue;
    }
    if(!Upper(actor,body))continue;
    CollisionWeapon projectiles=body.GetComponentInParent<CollisionWeapon>();
    MeleeWeapon melee=projectiles ? projectiles.GetComponent<MeleeWeapon>() : null;
    Unit fighter=body.GetComponentInParent<Unit>();
    // The fighter's target tower is found from its target main rig first, then from its target
    // data.
    ArenaTower launchTarget=fighter && fighter.data && fighter.data.targetMainRig
     ? fighter.data.targetMainRig.GetComponentInParent<ArenaTower>()
     : (fighter && fighter.data && fighter.data.targetData ? fighter.data.targetData.GetComponentInParent<ArenaTower>() : null);
    if(broadPhase){if(!active){region=span;active=true;}else region.Encapsulate(span);}
    upperBodies.Add(new UpperBody{Collider=body,Fighter=fighter,Melee=melee,Target=launchTarget,Swept=span});
   }
   foreach(ArenaTower arenaTower in ArenaSession.Current.Towers){
    if(!arenaTower || arenaTower.Destroyed || !arenaTower.Ready)continue;
    Bounds bounds=arenaTower.VisualBounds;bounds.Encapsulate(arenaTower.DamageBounds);
    // A tower is skipped when no upper body was collected or when their combined swept region
    // misses it.
    if(broadPhase&&(!active||!region.Intersects(bounds)))continue;
    walls.Clear();
    if(arenaTower.Visual)arenaTower.Visual.GetComponentsInChildren(true,walls);
    if(arenaTower.Cannon){
     arenaTower.Cannon.GetComponentsInChildren(true,cannonWalls);
     foreach(Collider cannonWall in cannonWalls)
      if(!walls.Contains(cannonWall))walls.Add(cannonWall);
    }
    if(arenaTower.DamageCollider && !walls.Contains(arenaTower.DamageCollider))
     walls.Add(arenaTower.DamageCollider);
    activeWalls.Clear();
    foreach(Collider wall in walls)if(wall && wall.enabled && !wall.isTrigger && wall.gameObject.activeInHierarchy)activeWalls.Add(wall);
    foreach(UpperBody entry in upperBodies){
     if(broadPhase&&!entry.Swept.Intersects(bounds))continue;
     Collider body=entry.Collider;
     MeleeWeapon lancePolicy=entry.Melee;
     Unit fighter=entry.Fighter;
     // While the fighter is validly swinging a damaging melee weapon at this tower, its collision
     // with the damage collider is kept so the hit can land.
     bool damageAuthority=ReferenceEquals(entry.Target,arenaTower)&& lancePolicy&&lancePolicy.enabled&&
      lancePolicy.isSwinging&&lancePolicy.canDealDamage&&
      arenaTower.CanBeAttackedBy(fighter)&&
      ArenaTowerMelee.CanStartSwing(fighter,arenaTower,lancePolicy);
     foreach(Collider wall in activeWalls){
      if(ReferenceEquals(wall,arenaTower.DamageCollider)&&damageAuthority)continue;
      KeyValuePair<Collider,Collider> pair=new KeyValuePair<Collider,Collider>(body,wall);
      wanted.Add(pair);
      // Only pairs not already ignored are recorded as owned; a pair that is already owned stays
      // owned through the wanted check.
      if(!Physics.GetIgnoreCollision(body,wall)) {
       Physics.IgnoreCollision(body,wall,true);
       owned.Add(pair);
      }
     }
    }
   }
  }
  removed.Clear();
  foreach(KeyValuePair<Collider,Collider> pair in owned)if(!wanted.Contains(pair)){
   // A destroyed collider cannot be re-enabled, but its pair is still dropped from owned.
   if(pair.Key && pair.Value)Physics.IgnoreCollision(pair.Key,pair.Value,false);
   removed.Add(pair);
  }
  foreach(KeyValuePair<Collider,Collider> pair in removed)owned.Remove(pair);
 }
 private static Bounds Swept(Collider collider) {
  Bounds bounds=collider.bounds;Bounds result=bounds;
  Rigidbody body=collider.attachedRigidbody;
  // The horizon is two physics steps of at least 0.02 s each; at 0.02 s and a speed of 5 m/s the
  // bounds are stretched 0.2 m ahead.
  float fixedStep=2f*Mathf.Max(0.02f,Time.fixedDeltaTime);
  float rotationPadding=1f;
  if(body){
   Bounds translated=bounds;translated.center+=body.velocity*fixedStep;result.Encapsulate(translated);
   rotationPadding+=ArenaElephantContactPolicy.RotationPadding(bounds.extents.magnitude,
    Vector3.Distance(bounds.center,body.worldCenterOfMass),body.angularVelocity.magnitude,fixedStep);
  }
  // Expand by twice the padding grows each side by the padding, which is at least 1 plus the
  // rotation allowance.
  result.Expand(rotationPadding*2f);
  return result;
 }

 internal void Restore() {
  // Re-enables every pair this instance ignored and clears all buffers, leaving no collisions
  // suppressed.
  foreach(KeyValuePair<Collider,Collider> pair in owned)if(pair.Key && pair.Value)Physics.IgnoreCollision(pair.Key,pair.Value,false);
  owned.Clear();wanted.Clear();bodies.Clear();walls.Clear();riderBodies.Clear();
  cannonWalls.Clear();removed.Clear();upperBodies.Clear();activeWalls.Clear();
  contactTowers.Clear();
 }

 private struct UpperBody { internal Collider Collider;internal Unit Fighter;internal MeleeWeapon Melee;internal ArenaTower Target;internal Bounds Swept; }
 private struct TowerContact { internal Bounds Bounds; }
 private sealed class PairComparer:IEqualityComparer<KeyValuePair<Collider,Collider>> {
  internal static readonly PairComparer Instance=new PairComparer();
  /// <summary>
  /// Pairs are ordered and compared by reference, so (a, b) and (b, a) are distinct entries.
  /// </summary>
  public bool Equals(KeyValuePair<Collider,Collider> a,KeyValuePair<Collider,Collider> b) { return ReferenceEquals(a.Key,b.Key)&&ReferenceEquals(a.Value,b.Value); }
  public int GetHashCode(KeyValuePair<Collider,Collider> pair) { return pair.Key.GetHashCode()*397^pair.Value.GetHashCode(); }
 }
 /// <summary>
 /// Rig names compared case-insensitively after the clone suffix has been removed.
 /// </summary>
 private static readonly HashSet<string> upperRigs=new HashSet<string>(StringComparer.OrdinalIgnoreCase){
  "Torso","Head","Arm_Left","Arm_Right","Elbow_Left","Elbow_Right","Hand_Left","Hand_Right"};
}
internal static class ArenaElephantContactPolicy {
 internal static float RotationPadding(float shapeRadius,float pivotOffset,float angularSpeed,float horizon) {
  float radius=Math.Max(0f,shapeRadius)+Math.Max(0f,pivotOffset);
  float turn=Math.Abs(angularSpeed)*Math.Max(0f,horizon);
  // Below 2 radians of turn the padding is the arc length, radius times turn; beyond that it is
  // capped at twice the radius. For example, a radius of 1.5 plus 0.5 at 10 rad/s over 0.04 s
  // turns 0.4 rad, giving 0.8.
  return turn<2f ? radius*turn : radius*2f;
 }
}
