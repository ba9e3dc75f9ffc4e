/*
 * Applies per-blueprint behaviour profiles to the game's unit AI through Harmony patches.
 * Targeting profiles are bound to a unit's ECS entity in a shared map whenever the unit is
 * initialized, its ECS values update, or its targeting type changes. IL rewritten into four native
 * target-finding jobs then reads that map through Constant and Score, replacing hard-coded
 * priority literals and adjusting candidate scores. Movement profiles are looked up from the
 * blueprint's active movement key and scale turn rate, preferred range and speed. Targeting radius
 * checks can drop an out-of-range target and cancel attack-target changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitBehaviourRuntime
    {
        /// <summary>
        /// Describes one native targeting job to rewrite: System names the job's outer class, and
        /// each Constants entry pairs a float literal found in that job with the profile field
        /// index that may override it.
        /// </summary>
        internal sealed class TargetHook
        {
            internal readonly string System;
            internal readonly string Type;
            internal readonly (float Value,int Index)[] Constants;
            internal TargetHook(string system,string type,params (float,int)[] constants)
            {
                System=system; Type=type; Constants=constants;
            }
        }

        /// <summary>
        /// Written only by Bind and Release, and read through Target by Constant and Score, which
        /// the rewritten job IL calls.
        /// </summary>
        private static readonly ConcurrentDictionary<Entity,BehaviourTargetSnapshot> Targets=new ConcurrentDictionary<Entity,BehaviourTargetSnapshot>();
        /// <summary>
        /// Literals are matched by exact float equality and each must occur exactly once in its
        /// job. For example, the friendly least-health job's 3f maps to field 23 and its 2f to
        /// field 24. A literal that occurs twice or not at all makes TargetTranspile throw.
        /// </summary>
        internal static readonly TargetHook[] TargetHooks=new TargetHook[]
        {
            new TargetHook("FindEnemyTargetSystem","Landfall.TABS.AI.Components.Tags.EnemyLeastWeightTargeting",(0.05f,22)),
            new TargetHook("FindFriendlyTargetSystem","Landfall.TABS.AI.Components.Tags.FriendlyLeastHealthTargeting",(3f,23),(2f,24)),
            new TargetHook("FindNearestFriendTargetSystem","Landfall.TABS.AI.Components.Tags.FindNearestFriendTargeting",(2f,24),(0.5f,25),(100000f,26),(20f,27)),
            new TargetHook("FindFriendlyHighestPriceTargetSystem","Landfall.TABS.AI.Components.Tags.FriendlyHighestPriceTargeting",(2f,24),(100000f,26))
        };

        /// <summary>
        /// Resolves the targeting profile from the API's current targeting type, falling back to
        /// the blueprint's targeting component when there is no API. A UnitBehaviourLease on the
        /// unit records which entity and snapshot were registered. When the entity is gone or no
        /// profile applies, the lease's entry is released and the lease destroyed, so the unit
        /// leaves no mapping behind.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Bind(Unit unit)
        {
            if(unit==null)return;
            var entity=unit.GetComponent<GameObjectEntity>();
            var api=unit.GetComponent<UnitAPI>();
            var settings=UnitBehaviourData.Get(unit.unitBlueprint);
            var profile=settings?.Find(BehaviourCatalog.Key(api?.CurrentTargetingType??unit.unitBlueprint?.TargetingComponent),true);
            var existing=unit.GetComponent<UnitBehaviourLease>();
            if(entity==null||entity.EntityManager==null||!entity.EntityManager.IsCreated||!entity.EntityManager.Exists(entity.Entity)||profile==null)
            {
                if(existing!=null){Release(existing.Entity,existing.Snapshot);UnityEngine.Object.Destroy(existing);}
                return;
            }
            BehaviourTargetSnapshot current;
            // Returns early only when the lease still matches the same entity, the same profile
            // instance, and the snapshot actually stored in the map. A different profile object, a
            // new entity, or a snapshot replaced by another lease all force a rebind.
            if(existing!=null&&existing.Entity==entity.Entity&&ReferenceEquals(existing.Source,profile)
                &&Targets.TryGetValue(entity.Entity,out current)&&ReferenceEquals(current,existing.Snapshot))return;
            existing??=unit.gameObject.AddComponent<UnitBehaviourLease>();
            // The old entry is removed before the new one is stored, so an entity change does not
            // leave the previous entity mapped. A new snapshot is built from the profile on every
            // rebind.
            Release(existing.Entity,existing.Snapshot);
            existing.Entity=entity.Entity;
            existing.Source=profile;
            existing.Snapshot=new BehaviourTargetSnapshot(profile);
            // Keyed by entity alone, so the rewritten jobs can find the profile knowing only the
            // entity.
            Targets[entity.Entity]=existing.Snapshot;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Release(Entity entity,BehaviourTargetSnapshot snapshot)
        {if(snapshot!=null)((ICollection<KeyValuePair<Entity,BehaviourTargetSnapshot>>)Targets).Remove(new KeyValuePair<Entity,BehaviourTargetSnapshot>(entity,snapshot));}

        private static BehaviourProfile Target(Entity entity)
        {BehaviourTargetSnapshot snapshot;return Targets.TryGetValue(entity,out snapshot)?snapshot.Profile:null;}

        /// <summary>
        /// Called from rewritten job IL with the native literal already on the stack. Returns the
        /// original when no profile is bound; otherwise returns whatever Read gives for the field,
        /// with the original as its fallback argument.
        /// </summary>
        internal static float Constant(float original,Entity entity,int field)
        {
            return Target(entity)?.Read(field,original)??original;
        }

        /// <summary>
        /// distance is the last math.length result the rewritten job saved in its added local.
        /// BehaviourRules.Score receives a null profile for unbound entities.
        /// </summary>
        internal static float Score(float original,Entity entity,float distance)
        {
            return BehaviourRules.Score(original,distance,Target(entity));
        }

        /// <summary>
        /// An automated unit is active and neither possessed nor remotely controlled. The turn,
        /// speed and attack rules apply only to such units.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Automated(UnitAPI api)
        {
            return api!=null&&api.Active&&!api.IsPossessed&&!api.IsRemotelyControlled;
        }

        /// <summary>
        /// Movement profiles are not bound per entity: each call looks them up in the blueprint's
        /// settings under activeMovement with the targeting flag false. The result is null when
        /// there are none.
        /// </summary>
        private static BehaviourProfile Movement(UnitAPI api)
        {
            var unit=api?.GetComponent<Unit>();
            var settings=UnitBehaviourData.Get(unit?.unitBlueprint);
            return settings?.Find(settings.activeMovement,false);
        }

        /// <summary>
        /// Multiplies the native turn multiplier by profile field 2, passing 1 as Read's fallback
        /// and using 1 when no movement profile exists. For example, a native 1.5 with field 2
        /// reading 0.5 gives 0.75.
        /// </summary>
        internal static float Turn(float original,UnitAPI api)
        {
            return Automated(api)?original*(Movement(api)?.Read(2,1f)??1f):original;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Preferred(UnitAPI api,ref float range)
        {
            range=BehaviourRules.Preferred(range,Movement(api));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Speed(UnitAPI api,ref float speed)
        {
            if(!Automated(api))return;
            var entity=api.GetComponent<GameObjectEntity>();
            // Every ECS access is guarded: the entity must exist and carry both TargetData and
            // HasTargetTag before their data is read.
            if(entity!=null&&entity.EntityManager!=null&&entity.EntityManager.IsCreated&&entity.EntityManager.Exists(entity.Entity)
                &&entity.EntityManager.HasComponent<Landfall.TABS.AI.Components.TargetData>(entity.Entity)
                &&entity.EntityManager.HasComponent<HasTargetTag>(entity.Entity))
            {
                var settings=UnitBehaviourData.Get(api.GetComponent<Unit>()?.unitBlueprint);
                var targeting=settings?.Find(BehaviourCatalog.Key(api.CurrentTargetingType),true);
                var target=entity.EntityManager.GetComponentData<HasTargetTag>(entity.Entity);
                // When a targeting profile exists and the current target lies outside its radius,
                // the target tag and target data are cleared and the unit stops for this call, so
                // the movement profile is skipped.
                if(targeting!=null&&target.Target!=Entity.Null
                    &&!BehaviourRules.InRadius(
                        entity.EntityManager.GetComponentData<Landfall.TABS.AI.Components.TargetData>(entity.Entity)
                        .DistanceToTarget,targeting))
                {
                    entity.EntityManager.SetComponentData(entity.Entity,
                        new HasTargetTag{Target=Entity.Null});
                    entity.EntityManager.SetComponentData(entity.Entity,
                        Landfall.TABS.AI.Components.TargetData.Null);
                    speed=0f;
                    return;
                }
            }
            // Reached when there is no entity, no target, or the target is in range; the movement
            // profile then adjusts the speed.
            speed=BehaviourRules.Speed(speed,Movement(api));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool Attack(UnitAPI api,Landfall.TABS.AI.Components.TargetData target)
        {
            if(!Automated(api))return true;
            var settings=UnitBehaviourData.Get(api.GetComponent<Unit>()?.unitBlueprint);
            var targeting=settings?.Find(BehaviourCatalog.Key(api.CurrentTargetingType),true);
            return BehaviourRules.InRadius(target.DistanceToTarget,targeting);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool AllowsTargetDistance(Unit attacker,string targetingType,float distance)
        {
            return BehaviourRules.InRadius(distance,
                UnitBehaviourData.Profile(attacker?.unitBlueprint,targetingType,true));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Install(Harmony harmony)
        {
            foreach(var hook in TargetHooks)
            {
                var method=AccessTools.Method(AccessTools.TypeByName("Landfall.TABS.AI.Systems."+hook.System+"+Job"),"Execute");
                if(method==null)throw new MissingMethodException(hook.System,"Job.Execute");
                harmony.Patch(method,transpiler:new HarmonyMethod(typeof(UnitBehaviourRuntime),nameof(TargetTranspile)));
            }
        }

        /// <summary>
        /// Returns the local slot used by an ldloc or stloc instruction, or -1 for any other
        /// opcode. The long forms carry either a LocalVariableInfo or a raw index as their operand.
        /// </summary>
        private static int Local(CodeInstruction instruction)
        {
            if(instruction.opcode==OpCodes.Ldloc_0||instruction.opcode==OpCodes.Stloc_0)return 0;
            if(instruction.opcode==OpCodes.Ldloc_1||instruction.opcode==OpCodes.Stloc_1)return 1;
            if(instruction.opcode==OpCodes.Ldloc_2||instruction.opcode==OpCodes.Stloc_2)return 2;
            if(instruction.opcode==OpCodes.Ldloc_3||instruction.opcode==OpCodes.Stloc_3)return 3;
            if(instruction.opcode!=OpCodes.Ldloc&&instruction.opcode!=OpCodes.Ldloc_S
                &&instruction.opcode!=OpCodes.Stloc&&instruction.opcode!=OpCodes.Stloc_S)return -1;
            var local=instruction.operand as LocalVariableInfo;
            return local==null?Convert.ToInt32(instruction.operand):local.LocalIndex;
        }

        /// <summary>
        /// Picks the shortest encoding: the dedicated opcodes for slots 0 to 3, the byte form up to
        /// 255, and the long form above that.
        /// </summary>
        private static CodeInstruction LoadLocal(int index)
        {
            return index==0?new CodeInstruction(OpCodes.Ldloc_0):index==1?new CodeInstruction(OpCodes.Ldloc_1)
                :index==2?new CodeInstruction(OpCodes.Ldloc_2):index==3?new CodeInstruction(OpCodes.Ldloc_3)
                :index<=byte.MaxValue?new CodeInstruction(OpCodes.Ldloc_S,(byte)index)
                :new CodeInstruction(OpCodes.Ldloc,(short)index);
        }

        /// <summary>
        /// Same encoding choice as LoadLocal, for stores.
        /// </summary>
        private static CodeInstruction StoreLocal(int index)
        {
            return index==0?new CodeInstruction(OpCodes.Stloc_0):index==1?new CodeInstruction(OpCodes.Stloc_1)
                :index==2?new CodeInstruction(OpCodes.Stloc_2):index==3?new CodeInstruction(OpCodes.Stloc_3)
                :index<=byte.MaxValue?new CodeInstruction(OpCodes.Stloc_S,(byte)index)
                :new CodeInstruction(OpCodes.Stloc,(short)index);
        }

        internal static IEnumerable<CodeInstruction> TargetTranspile(
            IEnumerable<CodeInstruction> instructions,MethodBase __originalMethod,ILGenerator generator)
        {
            // Identifies the hook by the name of the Job's outer class. Single throws when no
            // hook, or more than one, matches.
            var hook=TargetHooks.Single(item=>__originalMethod.DeclaringType.DeclaringType.Name==item.System);
            var code=instructions.ToList();
            var locals=__originalMethod.GetMethodBody().LocalVariables;
            // The first Entity-typed local is the key passed to Constant and Score to find the
            // bound profile.
            int entityLocal=locals.First(local=>local.LocalType==typeof(Entity)).LocalIndex;
            // Added local that holds the latest math.length result for Score.
            var lengthLocal=generator.DeclareLocal(typeof(float));
            int lengths=0,score=-1,scoreLocal=-1;
            // Finds the score comparison: the first two consecutive float-local loads followed by
            // a conditional branch, taking the first load as the score local. The loop stops two
            // short of the end so code[index+2] always exists.
            for(int index=0;index<code.Count-2;index++)
            {
                int first=Local(code[index]),second=Local(code[index+1]);
                if(first>=0&&second>=0&&code[index].opcode.Name.StartsWith("ldloc",StringComparison.Ordinal)
                    &&code[index+1].opcode.Name.StartsWith("ldloc",StringComparison.Ordinal)
                    &&locals[first].LocalType==typeof(float)&&locals[second].LocalType==typeof(float)
                    &&code[index+2].opcode.FlowControl==FlowControl.Cond_Branch)
                {score=index;scoreLocal=first;break;}
            }
            // Without that pattern the job's IL has an unexpected shape, so patching fails instead
            // of emitting wrong code.
            if(score<0)throw new InvalidOperationException("Native targeting score layout changed: "+hook.System);
            int[] targets=new int[hook.Constants.Length];
            var output=new List<CodeInstruction>();
            for(int index=0;index<code.Count;index++)
            {
                var instruction=code[index];
                if(index==score)
                {
                    // Inserted ahead of the comparison: score = Score(score, entity, length).
                    // Labels and exception blocks move to the first inserted instruction, so
                    // branches that targeted the comparison also run this rewrite.
                    var load=LoadLocal(scoreLocal);
                    load.labels.AddRange(instruction.labels);instruction.labels.Clear();
                    load.blocks.AddRange(instruction.blocks);instruction.blocks.Clear();
                    output.Add(load);output.Add(LoadLocal(entityLocal));
                    output.Add(new CodeInstruction(OpCodes.Ldloc,lengthLocal));
                    output.Add(new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(UnitBehaviourRuntime),nameof(Score))));
                    output.Add(StoreLocal(scoreLocal));
                }
                output.Add(instruction);
                if(instruction.operand is MethodInfo method&&method.DeclaringType.FullName=="Unity.Mathematics.math"
                    &&method.Name=="length")
                {
                    lengths++;
                    // Dup leaves the length on the stack for the native code while a copy is saved
                    // for Score.
                    output.Add(new CodeInstruction(OpCodes.Dup));
                    output.Add(new CodeInstruction(OpCodes.Stloc,lengthLocal));
                }
                // Each matching literal stays on the stack, followed by the entity and the field
                // index, so Constant consumes it and pushes its replacement. For example, in the
                // nearest-friend job, ldc.r4 0.5 becomes Constant(0.5, entity, 25).
                if(instruction.opcode==OpCodes.Ldc_R4)
                {
                    for(int slot=0;slot<hook.Constants.Length;slot++)
                    {
                        if((float)instruction.operand==hook.Constants[slot].Value)
                        {
                            targets[slot]++;
                            output.Add(LoadLocal(entityLocal));
                            output.Add(new CodeInstruction(OpCodes.Ldc_I4,hook.Constants[slot].Index));
                            output.Add(new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(UnitBehaviourRuntime),nameof(Constant))));
                        }
                    }
                }
            }
            // Exactly one length call and exactly one occurrence of each literal are required.
            // Anything else throws, so a changed job is never half-patched.
            if(lengths!=1||targets.Any(count=>count!=1))throw new InvalidOperationException("Native targeting priorities changed: "+hook.System);
            return output;
        }

        /// <summary>
        /// Adds a call after the load of Unit.turnSpeedMultiplier, so the loaded value becomes
        /// Turn(value, this); Ldarg_0 is the UnitAPI instance running SetLookDirection. Exactly one
        /// such load must exist, or patching throws.
        /// </summary>
        internal static IEnumerable<CodeInstruction> TurnTranspile(IEnumerable<CodeInstruction> instructions)
        {
            int hooks=0;
            var output=new List<CodeInstruction>();
            foreach(var instruction in instructions)
            {
                output.Add(instruction);
                if(instruction.opcode==OpCodes.Ldfld&&instruction.operand is FieldInfo field
                    &&field.DeclaringType==typeof(Unit)&&field.Name=="turnSpeedMultiplier")
                {
                    hooks++;
                    output.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    output.Add(new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(UnitBehaviourRuntime),nameof(Turn))));
                }
            }
            if(hooks!=1)throw new InvalidOperationException("Native turning multiplier changed.");
            return output;
        }
    }

    /// <summary>
    /// Binding runs after ECS initialization, after each ECS value update and after a targeting
    /// type change, so the map follows the unit's current entity and targeting profile.
    /// </summary>
    [HarmonyPatch(typeof(UnitAPI),"InitializeECSUnit")]
    internal static class BehaviourInitializePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitAPI __instance){UnitBehaviourRuntime.Bind(__instance.GetComponent<Unit>());}
    }

    [HarmonyPatch(typeof(UnitAPI),"UpdateECSValues")]
    internal static class BehaviourEcsPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitAPI __instance){UnitBehaviourRuntime.Bind(__instance.GetComponent<Unit>());}
    }

    [HarmonyPatch(typeof(UnitAPI),"SetTargetingType")]
    internal static class BehaviourTargetChangePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitAPI __instance){UnitBehaviourRuntime.Bind(__instance.GetComponent<Unit>());}
    }

    /// <summary>
    /// Runs as a postfix on the native result, so the movement profile adjusts whatever range the
    /// game computed.
    /// </summary>
    [HarmonyPatch(typeof(UnitAPI),"GetPrefferedRange")]
    internal static class BehaviourPreferredPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitAPI __instance,ref float __result)
        {UnitBehaviourRuntime.Preferred(__instance,ref __result);}
    }

    /// <summary>
    /// Priority.Last makes this prefix run after other prefixes, so it sees the speed they leave
    /// behind and may override it with zero.
    /// </summary>
    [HarmonyPatch(typeof(UnitAPI),"SetMovementSpeed",typeof(float),typeof(bool))]
    internal static class BehaviourSpeedPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(UnitAPI __instance,ref float movementSpeed)
        {UnitBehaviourRuntime.Speed(__instance,ref movementSpeed);}
    }

    [HarmonyPatch(typeof(UnitAPI),"SetLookDirection")]
    internal static class BehaviourTurnPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return UnitBehaviourRuntime.TurnTranspile(instructions);
        }
    }

    /// <summary>
    /// Returning false from the prefix cancels the native SetAttackTarget for that call.
    /// </summary>
    [HarmonyPatch(typeof(UnitAPI),"SetAttackTarget")]
    internal static class BehaviourAttackRadiusPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Prefix(UnitAPI __instance,Landfall.TABS.AI.Components.TargetData targetData)
        {
            return UnitBehaviourRuntime.Attack(__instance,targetData);
        }
    }
}
