/*
 * Gives units hit by the radioactive zone the game's native potion debuff and a green tint.
 * `ArenaRadioactivePotions` looks for the `PotionEffect` prefab: first through potion-named unit
 * blueprints, then as a single named asset. `Apply` attaches that effect to a unit and pings it
 * once per extra dose. It also records the owning unit, so the Harmony prefix can freeze the
 * effect's `Update` while that unit's spell simulation is paused. `ArenaRadioactiveLook` blends
 * renderer colours toward the potion's colour through property blocks. `ArenaRadioactiveRules`
 * holds the zone's constants, the dose formula and the circle test.
 */
using DM;
using HarmonyLib;
using Landfall.TABS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

internal static class ArenaRadioactiveContent {
 private static bool preparing, ready;
 internal static void Ensure(ContentDatabase database) {
 }
}
internal sealed class ArenaRadioactiveLook {
 /// <summary>
 /// `Block` is changed on every tint, while `Original` keeps the renderer's starting block so that
 /// `Dispose` can restore it.
 /// </summary>
 private sealed class Part{internal Renderer Renderer;internal Color Color;internal MaterialPropertyBlock Original,Block;}
 /// <summary>
 /// `applied` starts at -1, which no tint strength can be, so the first `Tick` always writes.
 /// </summary>
 private readonly List<Part> parts=new List<Part>();private static readonly AccessTools.FieldRef<PotionEffect,Gradient> gradient=AccessTools.FieldRefAccess<PotionEffect,Gradient>("colorGradient");private const float Tint=.6f,FadeSeconds=.75f;private Color tint;private float applied=-1;
 /// <summary>
 /// Returns null until the potion prefab is known. The tint is the end of the potion's private
 /// colour gradient, with a fixed green used when there is none. Particle, trail and line
 /// renderers, renderers without `_Color`, and anything under a tower defender are left alone. The
 /// base colour comes from the existing block, falling back to the material's colour when the block
 /// has none.
 /// </summary>
 internal static ArenaRadioactiveLook Attach(Unit unit){PotionEffect potion=ArenaRadioactivePotions.Prefab;if(!potion)return null;ArenaRadioactiveLook look=new ArenaRadioactiveLook();var colors=gradient(potion);look.tint=colors?.Evaluate(1)??new Color(.35f,.9f,.2f);look.tint.a=1;foreach(Renderer renderer in unit.GetComponentsInChildren<Renderer>(true)){if(!renderer||renderer is ParticleSystemRenderer||renderer is TrailRenderer||renderer is LineRenderer||!renderer.sharedMaterial||!renderer.sharedMaterial.HasProperty("_Color")||renderer.GetComponentInParent<ArenaTowerDefender>())continue;var block=new MaterialPropertyBlock();var original=new MaterialPropertyBlock();renderer.GetPropertyBlock(block);renderer.GetPropertyBlock(original);var color=block.GetColor("_Color");look.parts.Add(new Part{Renderer=renderer,Color=color!=default(Color)?color:renderer.sharedMaterial.GetColor("_Color"),Original=block,Block=original});}return look;}
 /// <summary>
 /// The strength fades linearly over the last 0.75 s. Remaining 2 s gives 0.6, and 0.375 s gives
 /// 0.6 * 0.5 = 0.3. An unchanged strength skips all renderer writes.
 /// </summary>
 internal void Tick(float remaining){float f=Tint*Mathf.Clamp01(remaining/FadeSeconds);if(Mathf.Approximately(f,applied))return;applied=f;foreach(Part part in parts)if(part.Renderer){part.Block.SetColor("_Color",Color.Lerp(part.Color,tint,f));part.Renderer.SetPropertyBlock(part.Block);}}
 internal void Dispose(){foreach(Part part in parts)if(part.Renderer)part.Renderer.SetPropertyBlock(part.Original);parts.Clear();}
}
internal static class ArenaRadioactivePotions {
 /// <summary>
 /// Maps each applied effect instance to the unit it was applied to, without keeping the effect
 /// alive.
 /// </summary>
 private sealed class Owner{internal Unit Unit;}private static readonly ConditionalWeakTable<PotionEffect,Owner> affected=new ConditionalWeakTable<PotionEffect,Owner>();
 internal static PotionEffect Prefab{get;private set;}
 /// <summary>
 /// The first match wins: the right weapon's spawned objects, then the left's, then the right and
 /// left projectiles, blueprint by blueprint.
 /// </summary>
 internal static void Ensure(){if(Prefab)return;var content=ContentDatabase.Instance()?.LandfallContentDatabase;if(content!=null)foreach(var blueprint in content.GetUnitBlueprints()){if(!blueprint||blueprint.name.IndexOf("potion",StringComparison.OrdinalIgnoreCase)<0)continue;foreach(var weapon in new[]{blueprint.RightWeapon,blueprint.LeftWeapon})if(weapon)foreach(var range in weapon.GetComponentsInChildren<RangeWeapon>(true))if(range.ObjectToSpawn){var found=Find(range.ObjectToSpawn);if(found!=null){Prefab=found;return;}}
   foreach(var projectileEntity in new[]{blueprint.rightProjectile,blueprint.leftProjectile})if(projectileEntity){var found=Find(projectileEntity.gameObject);if(found!=null){Prefab=found;return;}}}
  // The fallback accepts only exactly one prefab asset, not a scene object, with that name; none
  // or several throws.
  var matches=Resources.FindObjectsOfTypeAll<PotionEffect>().Where(p=>p&&!p.gameObject.scene.IsValid()&&p.name=="E_PotionEffect").ToArray();if(matches.Length==1){Prefab=matches[0];return;}throw new InvalidOperationException("The Farmer Potion Seller's native PotionEffect prefab was not found unambiguously; no substitute debuff was applied.");}
 /// <summary>
 /// A breadth-first search through the object graph, stopping after 128 visited objects. It follows
 /// only public or `[SerializeField]` fields, and reads at most 32 elements of any array or list.
 /// </summary>
 private static PotionEffect Find(GameObject projectile){Queue<GameObject> queue=new Queue<GameObject>();HashSet<GameObject> seen=new HashSet<GameObject>();queue.Enqueue(projectile);while(queue.Count>0&&seen.Count<128){GameObject o=queue.Dequeue();if(!o||!seen.Add(o))continue;foreach(Component component in o.GetComponentsInChildren<Component>(true)){if(!component)continue;if(component is PotionEffect p)return p;if(component is AddObjectEffect add&&add.EffectPrefab is PotionEffect added)return added;foreach(FieldInfo field in component.GetType().GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)){if(!field.IsPublic&&!field.IsDefined(typeof(SerializeField),true))continue;if(typeof(GameObject).IsAssignableFrom(field.FieldType)||typeof(Component).IsAssignableFrom(field.FieldType)){object value=field.GetValue(component);GameObject v=value as GameObject??(value as Component)?.gameObject;if(v&&!seen.Contains(v))queue.Enqueue(v);}else if(field.FieldType.IsArray||(field.FieldType.IsGenericType&&field.FieldType.GetGenericTypeDefinition()==typeof(List<>))){if(field.GetValue(component) is System.Collections.IEnumerable enumerable){int count=0;foreach(object value in enumerable){if(++count>32)break;GameObject v=value as GameObject??(value as Component)?.gameObject;if(v&&!seen.Contains(v))queue.Enqueue(v);}}}}}}return null;}
 /// <summary>
 /// Dead units and doses below 1 are ignored. If the game's helper returns an effect that is not
 /// under this unit, the unit's own effect with the same ID is used instead.
 /// </summary>
 internal static void Apply(Unit unit,int doses){if(!unit||!unit.data||unit.data.Dead||doses<1)return;Ensure();var added=UnitEffectBase.AddEffectToTarget(unit.gameObject,Prefab) as PotionEffect;if(added&&added.GetComponentInParent<Unit>()!=unit){added=null;foreach(PotionEffect candidate in unit.GetComponentsInChildren<PotionEffect>(true))if(candidate.effectID==Prefab.effectID&&candidate.GetComponentInParent<Unit>()==unit){added=candidate;break;}}
  // A manually spawned effect is triggered once with `DoEffect`, which uses up one dose.
  if(!added){added=UnityEngine.Object.Instantiate(Prefab,unit.transform,false);added.transform.SetPositionAndRotation(unit.transform.position,Quaternion.identity);added.ShouldSkipDeadTests=false;added.DoEffect();doses--;}
  // Remove comes before Add because the table throws on a key it already holds. With 4 doses on
  // the manual path: one `DoEffect` plus 3 pings.
  affected.Remove(added);affected.Add(added,new Owner{Unit=unit});for(int i=0;i<doses;i++)added.Ping();}
 /// <summary>
 /// Effects that are untracked, whose unit is gone, or whose scene has no active simulation update
 /// normally; the rest update only while the simulation is playing.
 /// </summary>
 internal static bool MayUpdate(PotionEffect effect){return !affected.TryGetValue(effect,out Owner owner)||!owner.Unit||!ArenaSpellSimulation.Active(owner.Unit.gameObject.scene)||ArenaSpellSimulation.Playing(owner.Unit.gameObject.scene);}
 internal static void Release(){Prefab=null;}
}
/// <summary>
/// Returning false skips the original `Update`, which pauses the debuff.
/// </summary>
[HarmonyPatch(typeof(PotionEffect),"Update")]internal static class ArenaRadioactivePotionPausePatch{private static bool Prefix(PotionEffect __instance){return ArenaRadioactivePotions.MayUpdate(__instance);}}
internal static class ArenaRadioactiveRules {
 internal const float Damage=10,Interval=1,Radius=3.4f,ProducerSlowSeconds=12,ProducerRate=.5f,StructureMissChance=.5f,StructureAttackSpeed=.5f,MissMetres=2.4f,StatusGrace=.5f;internal const int Ticks=5;internal const double Cleanup=.65;
 /// <summary>
 /// Up to 3 personal hits give 1 dose; after that the count doubles per hit, capped at 2^10. So 5
 /// hits give 4 doses and 20 hits give 1024. `Inside` is a circle test on the XZ plane that
 /// includes the boundary.
 /// </summary>
 internal static int Doses(int personalHit){return personalHit<=3?1:1<<Math.Min(10,personalHit-3);} internal static bool Inside(float x,float z,float radius){return x*x+z*z<=radius*radius;}
}
