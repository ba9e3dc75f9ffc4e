/*
 * Ramps a freshly spawned unit's automatic locomotion from a held, rotation-locked state up to
 * native strength over a short fixed time. Harmony postfixes on spawn, FreezeBody and UnfreezeBody
 * create a per-unit record, lock rotations while the unit is frozen and later remove exactly those
 * locks. Prefixes on movement, rotation, gait animation and steering read a strength factor from
 * that record, scale forces, torque multipliers and turn rates, and restore the native values
 * afterward. Each record lives in a weak table keyed by the unit and is dropped whenever an
 * eligibility check fails, the ramp finishes or the unit dies. A separate patch takes over
 * second-hand reaching for a weapon already held by the other hand.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using AccessTools = HarmonyLib.AccessTools;
using GameModeService = Landfall.TABS.GameMode.GameModeService;
using GameStateManager = Landfall.TABS.GameState.GameStateManager;
using HarmonyPatch = HarmonyLib.HarmonyPatch;
using HarmonyPriority = HarmonyLib.HarmonyPriority;
using Priority = HarmonyLib.Priority;
using Object = UnityEngine.Object;
using Rigidbody = UnityEngine.Rigidbody;
using RigidbodyConstraints = UnityEngine.RigidbodyConstraints;
using Unit = Landfall.TABS.Unit;
using UnitBlueprint = Landfall.TABS.UnitBlueprint;
using UnitCreatorGameMode = Landfall.TABS.GameMode.UnitCreatorGameMode;

namespace Tabs.PersistentHealth.Mod;

// Shared locomotion startup between spawn and its fixed completion time.
// This ledger removes precisely the locks added by a hold and restores the
// original force/torque values after each scaled call. Manual input, death
// and gameplay governors win.
internal sealed class SpawnLocomotionPolicy
   {
      /// <summary>
      /// The ramp lasts this many accumulated physics seconds after release and starts at
      /// MinimumStrength. Until it finishes, the unit turns at most HeadingRate degrees per second
      /// of frame time.
      /// </summary>
      internal const float Duration = .45f;
      internal const float MinimumStrength = .15f;
      internal const float HeadingRate = 180f;
      /// <summary>
      /// _lastPhysics starts as NaN, so the first finite fixed time always advances the ramp,
      /// because NaN never compares equal to anything.
      /// </summary>
      float _elapsed, _lastPhysics = float.NaN;
      /// <summary>
      /// A value of -1 makes the next HeadingBudget call with any other frame number refill the
      /// budget.
      /// </summary>
      int _headingFrame = -1;
      float _headingRemaining;

      internal bool Holding { get; private set; }

      internal bool Finished { get; private set; }

      /// <summary>
      /// True once any time has been counted since the last Hold or Release. Strength and Heading
      /// use it to drop the grounded requirement once the ramp has begun.
      /// </summary>
      internal bool Started => _elapsed > 0f;

      static bool Finite( float value ) => !float.IsNaN( value ) && !float.IsInfinity( value );

      /// <summary>
      /// Clamps a step to [0, .05] seconds and treats NaN or infinity as 0. A long frame or hitch
      /// therefore advances the ramp or the heading budget by at most .05 s.
      /// </summary>
      static float Delta( float value ) =>
         Finite( value ) ? Math.Max( 0f, Math.Min( .05f, value ) ) : 0f;

      /// <summary>
      /// Zeroes strength and turning and restarts the ramp clock. After Finish it does nothing, so
      /// a finished ramp cannot be held again.
      /// </summary>
      internal void Hold()
      {
         if( Finished ) return;
         Holding = true; _elapsed = 0f;
         _lastPhysics = float.NaN; _headingFrame = -1;
      }

      /// <summary>
      /// Starts the ramp from zero elapsed time; a later Hold resets it again.
      /// </summary>
      internal void Release()
      {
         if( Finished ) return;
         Holding = false; _elapsed = 0f;
         _lastPhysics = float.NaN; _headingFrame = -1;
      }

      /// <summary>
      /// Terminal state: every later query returns full strength or an unlimited heading budget.
      /// </summary>
      internal void Finish()
      {
         Finished = true; Holding = false;
      }

      /// <summary>
      /// Advances the clock at most once per distinct physicsTime, so force, torque and gait
      /// queries in the same fixed step share one value. The result is a smoothstep from .15 to 1:
      /// at .225 s elapsed, x is .5 and x²(3−2x) is .5, giving .15 + .85 × .5 = .575.
      /// </summary>
      internal float Strength( float physicsTime, float delta )
      {
         if( Finished ) return 1f;
         if( Holding ) return 0f;
         if( Finite( physicsTime ) && physicsTime != _lastPhysics )
         {
            _lastPhysics = physicsTime;
            _elapsed += Delta( delta );
         }
         // Reaching Duration finishes the policy for good, so the returned 1 holds from then on.
         if( _elapsed >= Duration ) { Finish(); return 1f; }
         var x = _elapsed / Duration;
         return MinimumStrength + (1f - MinimumStrength) * x * x * (3f - 2f * x);
      }

      /// <summary>
      /// Refills the budget once per rendered frame as HeadingRate times the clamped delta, for
      /// example 180 × .016 = 2.88 degrees. All calls in the same frame share whatever SpendHeading
      /// leaves.
      /// </summary>
      internal float HeadingBudget( int frame, float delta )
      {
         if( Finished ) return float.PositiveInfinity;
         if( Holding ) return 0f;
         if( frame != _headingFrame )
         {
            _headingFrame = frame;
            _headingRemaining = HeadingRate * Delta( delta );
         }
         return _headingRemaining;
      }

      /// <summary>
      /// Ignores non-finite or non-positive angles and floors the remainder at zero.
      /// </summary>
      internal void SpendHeading( float degrees )
      {
         if( Finite( degrees ) && degrees > 0f )
            _headingRemaining = Math.Max( 0f, _headingRemaining - degrees );
      }
   }

internal static class SpawnLocomotionRuntime
   {
      /// <summary>
      /// Every rotation axis is frozen while the unit is held; position stays free.
      /// </summary>
      const RigidbodyConstraints LockMask = RigidbodyConstraints.FreezeRotation;

      sealed class Startup
      {
         /// <summary>
         /// Health at arm time. Get retires the record once current health drops more than .001
         /// below it.
         /// </summary>
         internal readonly float Health;
         internal Rigidbody Body;
         /// <summary>
         /// Holds only the constraint bits this record set itself, so RestoreLocks can clear them
         /// without touching locks that were already present.
         /// </summary>
         internal RigidbodyConstraints AddedLocks = default;
         internal Rigidbody Head;
         internal RigidbodyConstraints AddedHeadLocks = default;
         internal readonly SpawnLocomotionPolicy Policy = new();

         internal Startup( Unit unit ) { Health = unit.data.health; }

         /// <summary>
         /// Clears just the recorded bits and forgets both bodies. For example, if the body already
         /// had FreezeRotationX, Hold records only Y and Z, and this leaves X frozen.
         /// </summary>
         internal void RestoreLocks()
         {
            if( Body != null ) Body.constraints &= ~AddedLocks;
            if( Head != null ) Head.constraints &= ~AddedHeadLocks;
            AddedLocks = default;
            Body = null;
            AddedHeadLocks = default;
            Head = null;
         }
      }

      /// <summary>
      /// Carries a scaled value from prefix to postfix. Applied lets the End method tell whether
      /// the native method overwrote the value in between.
      /// </summary>
      internal struct ForceScope
      {
         internal bool Changed;
         internal UnityEngine.Vector3 Original;
         internal UnityEngine.Vector3 Applied;
      }

      internal struct TorqueScope
      {
         internal bool Changed;
         internal float Original;
         internal float Applied;
      }

      // Runtime only, auto-released by the GC. No JSON, file, config or
      // battle-result path participates here.
      static readonly ConditionalWeakTable<Unit, Startup> Units = new();
      /// <summary>
      /// Reflection handle for MovementHandler's private force field, used by Release to clear
      /// retained thrust.
      /// </summary>
      static readonly FieldInfo MovementForce = AccessTools.Field( typeof( MovementHandler ), "force" );

      /// <summary>
      /// Skips copies, riders, mounts and units without a main rig or an enabled MovementHandler.
      /// It also skips units spawned in the unit creator outside battle. Cancel runs first because
      /// ConditionalWeakTable.Add throws when the key is already present, and Cancel also undoes
      /// locks left by an earlier record.
      /// </summary>
      internal static void Arm( Unit unit )
      {
         if( !BetterTracingPlugin.IsEnabled() || unit?.data?.mainRig == null ||
             unit.isUnitCopy || unit.IsRider ||
             (ServiceLocator.GetService<GameModeService>()?.CurrentGameMode is UnitCreatorGameMode &&
              ServiceLocator.GetService<GameStateManager>()?.GameState != Landfall.TABS.GameState.GameState.BattleState) ||
             unit.GetComponent<Mount>() != null ||
             unit.GetComponentInChildren<MovementHandler>()?.enabled != true )
            return;

         Cancel( unit );
         Units.Add( unit, new Startup( unit ) );
      }

      /// <summary>
      /// Locks are undone before the record is dropped. Finish makes any reference still held
      /// elsewhere report full strength.
      /// </summary>
      internal static void Cancel( Unit unit )
      {
         if( unit == null || !Units.TryGetValue( unit, out var startup ) ) return;
         startup.RestoreLocks();
         startup.Policy.Finish();
         Units.Remove( unit );
      }

      // Re-read eligibility at each effect; if the unit died, lost health, came
      // under remote or player possession, plays a static animation or its
      // policy finished, retire the startup instead of applying stale locks.
      static Startup Get( DataHandler data )
      {
         var unit = data?.unit;
         if( unit == null || !Units.TryGetValue( unit, out var startup ) )
            return null;
         // Any one of these conditions ends the record through Cancel, which restores its locks,
         // so callers that receive null fall back to native behaviour.
         if( !BetterTracingPlugin.IsEnabled() ||
             unit.dead || data.Dead || unit.isUnitCopy || unit.IsRider ||
             unit.IsRemotelyControlled || unit.api?.IsRemotelyControlled == true ||
             unit.api?.IsPossessed == true || data.playingStaticAnim ||
             startup.Policy.Finished || data.health < startup.Health - .001f )
         {
            Cancel( unit );
            return null;
         }
         return startup;
      }

      // Lock the rotation of the main body while the native freeze holds the
      // unit, recording only the constraints this hold added itself.
      internal static void Hold( Unit unit )
      {
         // Policy.Hold runs before the rig checks, so a kinematic or missing main rig still yields
         // zero strength even though no lock is added.
         var startup = Get( unit?.data );
         if( startup == null ) return;
         startup.Policy.Hold();

         var body = unit.data.mainRig;
         if( body == null || body.isKinematic ) return;
         if( startup.Body != null && startup.Body != body )
            startup.RestoreLocks();   // old unit/body relationship is no longer authoritative
         startup.Body = body;
         // Records only the bits not already set. It must be computed before the write below;
         // reversing the two lines would record nothing.
         startup.AddedLocks |= LockMask & ~body.constraints;
         body.constraints |= LockMask;

         // Apply the same locks to the head body, unless it is the main body,
         // kinematic or belongs to another unit.
         var head = unit.data.head != null ? unit.data.head.GetComponent<Rigidbody>() : null;
         // A different or vanished head has its old locks undone first, so locks never stay on a
         // body the record no longer tracks.
         if( startup.Head != head )
         {
            if( startup.Head != null )
               startup.Head.constraints &= ~startup.AddedHeadLocks;
            startup.Head = null;
            startup.AddedHeadLocks = default;
         }
         // A head that fails these checks is not recorded, while the main-body locks above stay in
         // place.
         if( head == null || head == body || head.isKinematic ||
             head.GetComponentInParent<Unit>() != unit )
            return;
         startup.Head = head;
         startup.AddedHeadLocks |= LockMask & ~head.constraints;
         head.constraints |= LockMask;
      }

      // Release exactly what this instance added. An original kinematic or
      // constraint configuration is never disturbed. Existing velocity and
      // governors remain part of the unit.
      internal static void Release( Unit unit )
      {
         var startup = Get( unit?.data );
         if( startup == null ) return;
         // Without a main rig there is nothing to resync, so the record is dropped entirely.
         if( unit.data.mainRig == null ) { Cancel( unit ); return; }

         // Policy.Release runs after the locks come off and restarts the ramp clock at zero for
         // the following physics ticks.
         startup.RestoreLocks();
         startup.Policy.Release();

         // Remove MovementHandler's retained thrust, which must not become an
         // instantaneous completion impulse. Friction, input and governors still
         // control the unit going forward.
         SeedStationaryState( unit.data );
         // Holding is already false here, so SeedStationaryState only resets lastPos; this line
         // does the velocity sync explicitly.
         unit.data.currentVelocity = unit.data.mainRig.velocity;
         var mover = unit.GetComponentInChildren<MovementHandler>();
         if( mover != null ) MovementForce.SetValue( mover, UnityEngine.Vector3.zero );
      }

      // While a startup is tracked, keep the last position at the current pose,
      // and while it is held, also keep the current velocity at the body's own.
      internal static void SeedStationaryState( DataHandler data )
      {
         // Called as a prefix to every DataHandler.BatchedUpdate and once from Release.
         var startup = Get( data );
         if( startup == null || data.mainRig == null ) return;
         data.lastPos = data.mainRig.position;
         if( startup.Policy.Holding ) data.currentVelocity = data.mainRig.velocity;
      }

      // One factor in [.15,1] (0 while held) multiplies every automatic
      // locomotion effect during battle. Manual players and other governors
      // keep the native full strength.
      static float Strength( DataHandler data )
      {
         var startup = Get( data );
         if( startup == null ) return 1f;
         if( startup.Policy.Holding ) return 0f;
         // Returns full strength when a player controls the unit, the rig is missing, the unit is
         // airborne before any ramp time is counted, muscle control is at most .4 or not a number,
         // the unit API is inactive, or the game is not in battle. None of these cases advance the
         // clock.
         if( data.input?.hasControl == true ||
             (data.mainRig == null ||
              (!data.isGrounded && !startup.Policy.Started)) ||
             (!(data.muscleControl > .4f) ||
              data.unit.api?.Active != true ||
              ServiceLocator.GetService<GameStateManager>()?.GameState !=
              Landfall.TABS.GameState.GameState.BattleState) )
            return 1f;

         // Cancelling once finished means later calls find no record and skip all the checks.
         var strength = startup.Policy.Strength( UnityEngine.Time.fixedTime, UnityEngine.Time.fixedDeltaTime );
         if( startup.Policy.Finished ) Cancel( data.unit );
         return strength;
      }

      /// <summary>
      /// Returning false makes the Harmony prefix skip MovementHandler.Move while the unit is held.
      /// A strength of exactly 1 leaves the scope unchanged, so EndForce does nothing.
      /// </summary>
      internal static bool BeginForce( DataHandler data, ref UnityEngine.Vector3 force, out ForceScope scope )
      {
         scope = default;
         var strength = Strength( data );
         if( strength == 0f ) return false;
         if( strength < 1f )
         {
            scope = new ForceScope { Changed = true, Original = force, Applied = force * strength };
            force = scope.Applied;
         }
         return true;
      }

      internal static void EndForce( ref UnityEngine.Vector3 force, ForceScope scope )
      {
         // Restores only if the value still equals the scaled one; a new force written by native
         // code is kept. Running twice, from postfix and finalizer, is harmless because after the
         // first restore the value no longer matches Applied unless the two are equal.
         if( scope.Changed && force == scope.Applied ) force = scope.Original;
      }

      internal static bool BeginTorque( DataHandler data, ref float multiplier, out TorqueScope scope )
      {
         scope = default;
         var strength = Strength( data );
         if( strength == 0f ) return false;
         // Multipliers that FormationMember.Finite rejects pass through unscaled.
         if( strength < 1f && FormationMember.Finite( multiplier ) )
         {
            scope = new TorqueScope { Changed = true, Original = multiplier, Applied = multiplier * strength };
            multiplier = scope.Applied;
         }
         return true;
      }

      internal static void EndTorque( ref float multiplier, TorqueScope scope )
      {
         if( scope.Changed && multiplier == scope.Applied ) multiplier = scope.Original;
      }

      // Only gait states 1 to 3 are scaled; every other state keeps full strength.
      internal static float GaitStrength( DataHandler data, int state ) =>
         state >= 1 && state <= 3 ? Strength( data ) : 1f;

      // Scale native gait rotation multipliers in a restorable copy.
      internal static bool BeginGait( DataHandler data, int state, ref float multiplier, out TorqueScope scope )
      {
         scope = default;
         // Outside gait states 1 to 3 this is always 1, so those states pass through without
         // touching the multiplier.
         var strength = GaitStrength( data, state );
         if( strength == 0f ) return false;
         if( strength < 1f && FormationMember.Finite( multiplier ) )
         {
            scope = new TorqueScope { Changed = true, Original = multiplier, Applied = multiplier * strength };
            multiplier = scope.Applied;
         }
         return true;
      }

      internal static void HoldAnimation( DataHandler data, AnimationHandler animation )
      {
         // Forces animation state 0 on each call while the unit is held; after release the native
         // state is left alone.
         if( animation != null && Get( data )?.Policy.Holding == true )
            animation.currentState = 0;
      }

      // Limit automatic steering to the policy's per-frame heading budget.
      // Held policies allow no turn, finished policies pass through, and
      // player input keeps native immediate steering.
      internal static void Heading( GeneralInput input, DataHandler data, ref UnityEngine.Quaternion rotation )
      {
         var startup = Get( data );
         // A held unit skips the grounded, muscle, activity and battle checks, so it can never
         // turn. A released unit steers natively whenever any of those checks fails.
         if( startup == null || input?.Direction == null ||
             !input.AllowRotationChange || input.hasControl ||
             (!startup.Policy.Holding &&
              (!data.isGrounded && !startup.Policy.Started ||
               !(data.muscleControl > .4f) ||
               data.unit.api?.Active != true ||
               ServiceLocator.GetService<GameStateManager>()?.GameState !=
               Landfall.TABS.GameState.GameState.BattleState)) )
            return;
         // Example: with a 2.88-degree budget and a requested 10-degree turn, RotateTowards yields
         // 2.88 degrees and the spend empties the budget, so a second call in the same frame
         // cannot turn further.
         var current = input.Direction.rotation;
         rotation = UnityEngine.Quaternion.RotateTowards( current, rotation,
            startup.Policy.HeadingBudget( UnityEngine.Time.frameCount, UnityEngine.Time.deltaTime ) );
         startup.Policy.SpendHeading( UnityEngine.Quaternion.Angle( current, rotation ) );
      }
   }

[HarmonyPatch( typeof( AnimationTorque ), "Animate" )]
internal static class SpawnLocomotionAnimationTorquePatch
   {
      /// <summary>
      /// The bool result of SpawnLocomotionGait.Torque decides whether the native Animate runs.
      /// </summary>
      [MethodImpl( MethodImplOptions.NoInlining )]
      static bool Prefix( AnimationTorque __instance, DataHandler ___data,
         ref AnimationTorqueInstance currentAnimation ) =>
         SpawnLocomotionGait.Torque( __instance, ___data, ref currentAnimation );
   }

// Register a startup after an ordinary unit spawn.
[HarmonyPatch]
internal static class SpawnLocomotionArmPatch
   {
      /// <summary>
      /// Picks the one declared Spawn overload that has a by-ref Unit parameter. Single throws if
      /// none or several match, so patching fails rather than hitting the wrong overload.
      /// </summary>
      static MethodBase TargetMethod() =>
         AccessTools.GetDeclaredMethods( typeof( UnitBlueprint ) )
            .Single( method => method.Name == "Spawn" &&
               method.GetParameters().Any( parameter => parameter.ParameterType == typeof( Unit ).MakeByRefType() ) );

      /// <summary>
      /// unitToSpawn binds to the target method's parameter of that name. Priority.Last places this
      /// postfix after higher-priority postfixes.
      /// </summary>
      [MethodImpl( MethodImplOptions.NoInlining )]
      [HarmonyPriority( Priority.Last )]
      static void Postfix( Unit unitToSpawn ) => SpawnLocomotionRuntime.Arm( unitToSpawn );
   }

[HarmonyPatch( typeof( Unit ), "FreezeBody" )]
internal static class SpawnLocomotionHoldPatch
   {
      /// <summary>
      /// Runs after the native freeze, so the locks are added on top of the frozen state.
      /// </summary>
      [MethodImpl( MethodImplOptions.NoInlining )]
      [HarmonyPriority( Priority.Last )]
      static void Postfix( Unit __instance ) => SpawnLocomotionRuntime.Hold( __instance );
   }

[HarmonyPatch( typeof( Unit ), "UnfreezeBody" )]
internal static class SpawnLocomotionReleasePatch
   {
      /// <summary>
      /// Runs after the native unfreeze, removing only this record's locks and starting the ramp.
      /// </summary>
      [MethodImpl( MethodImplOptions.NoInlining )]
      [HarmonyPriority( Priority.Last )]
      static void Postfix( Unit __instance ) => SpawnLocomotionRuntime.Release( __instance );
   }

[HarmonyPatch( typeof( DataHandler ), "BatchedUpdate" )]
internal static class SpawnLocomotionIdleAnchorPatch
   {
      /// <summary>
      /// Runs before each batched update, so the native step sees lastPos at the body's current
      /// position.
      /// </summary>
      [MethodImpl( MethodImplOptions.NoInlining )]
      static void Prefix( DataHandler __instance ) => SpawnLocomotionRuntime.SeedStationaryState( __instance );
   }

[HarmonyPatch( typeof( MovementHandler ), "Move" )]
internal static class SpawnLocomotionForcePatch
   {
      /// <summary>
      /// __state carries the scope from this prefix to the postfix and finalizer of the same call.
      /// </summary>
      [MethodImpl( MethodImplOptions.NoInlining )]
      static bool Prefix( MovementHandler __instance, ref UnityEngine.Vector3 ___force,
         out SpawnLocomotionRuntime.ForceScope __state ) =>
         SpawnLocomotionRuntime.BeginForce( __instance.data, ref ___force, out __state );

      [MethodImpl( MethodImplOptions.NoInlining )]
      static void Postfix( ref UnityEngine.Vector3 ___force, SpawnLocomotionRuntime.ForceScope __state ) =>
         SpawnLocomotionRuntime.EndForce( ref ___force, __state );

      /// <summary>
      /// The finalizer also runs when Move throws and restores the force. Being void, it leaves the
      /// exception unchanged.
      /// </summary>
      [MethodImpl( MethodImplOptions.NoInlining )]
      static void Finalizer( ref UnityEngine.Vector3 ___force, SpawnLocomotionRuntime.ForceScope __state ) =>
         SpawnLocomotionRuntime.EndForce( ref ___force, __state );
   }

[HarmonyPatch( typeof( RotationHandler ), "BatchedFixedUpdate" )]
internal static class SpawnLocomotionTorquePatch
   {
      /// <summary>
      /// Same pattern, applied to RotationHandler's rotation multiplier.
      /// </summary>
      [MethodImpl( MethodImplOptions.NoInlining )]
      static bool Prefix( DataHandler ___data, ref float ___rotationMultiplier,
         out SpawnLocomotionRuntime.TorqueScope __state ) =>
         SpawnLocomotionRuntime.BeginTorque( ___data, ref ___rotationMultiplier, out __state );

      [MethodImpl( MethodImplOptions.NoInlining )]
      static void Postfix( ref float ___rotationMultiplier, SpawnLocomotionRuntime.TorqueScope __state ) =>
         SpawnLocomotionRuntime.EndTorque( ref ___rotationMultiplier, __state );

      [MethodImpl( MethodImplOptions.NoInlining )]
      static void Finalizer( ref float ___rotationMultiplier, SpawnLocomotionRuntime.TorqueScope __state ) =>
         SpawnLocomotionRuntime.EndTorque( ref ___rotationMultiplier, __state );
   }

[HarmonyPatch( typeof( GeneralInput ), "SetRotation" )]
internal static class SpawnLocomotionHeadingPatch
   {
      /// <summary>
      /// Rewrites the requested rotation before SetRotation applies it.
      /// </summary>
      [MethodImpl( MethodImplOptions.NoInlining )]
      [HarmonyPriority( Priority.Last )]
      static void Prefix( GeneralInput __instance, DataHandler ___data, ref UnityEngine.Quaternion rotation ) =>
         SpawnLocomotionRuntime.Heading( __instance, ___data, ref rotation );
   }

// Retire the startup once the unit has died.
[HarmonyPatch( typeof( HealthHandler ), "Die", typeof( Unit ) )]
internal static class SpawnLocomotionDeathPatch
   {
      [MethodImpl( MethodImplOptions.NoInlining )]
      static void Postfix( HealthHandler __instance )
      {
         // Only a confirmed death retires the record here; otherwise Get's own checks decide
         // later.
         var data = __instance.GetComponent<DataHandler>();
         if( data?.Dead == true || data?.unit?.dead == true )
            SpawnLocomotionRuntime.Cancel( data.unit );
      }
   }

// When a unit reaches for the second grip of a weapon already held by its
// other hand, pull that hand toward its grip point and attach it once it is
// close enough. Far or non-finite targets are skipped without native handling.
[HarmonyPatch( typeof( HoldingHandler ), "ReachForObject" )]
internal static class SpawnWeaponSecondGripPatch
   {
      [MethodImpl( MethodImplOptions.NoInlining )]
      static bool Prefix( HoldingHandler __instance, Holdable holdable, HoldingHandler.HandType handType,
         DataHandler ___data, Rigidbody ___rightHand, Rigidbody ___leftHand,
         ref UnityEngine.ConfigurableJoint ___rightHandJoint,
         ref UnityEngine.ConfigurableJoint ___leftHandJoint )
      {
         // Returning true lets the native ReachForObject run; every false return replaces it for
         // that call.
         if( !BetterTracingPlugin.IsEnabled() || __instance.simpleAttach ||
             holdable?.rig == null || ___data?.unit == null || ___data.Dead ||
             ___data.playingStaticAnim || ___data.unit.isUnitCopy ||
             ___data.unit.IsRider || ___data.unit.IsRemotelyControlled ||
             ___data.unit.api?.IsRemotelyControlled == true ||
             ___data.unit.GetComponent<Mount>() != null ) return true;

         // When the right hand reaches, the left hand is the previous holder. Its joint must sit
         // on this holdable's object and connect to that hand, and both hands must belong to this
         // unit; otherwise native handling runs.
         var right = handType == HoldingHandler.HandType.Right;
         var hand = right ? ___rightHand : ___leftHand;
         var previous = right ? ___leftHand : ___rightHand;
         var joint = right ? ___leftHandJoint : ___rightHandJoint;
         if( hand == null || previous == null || joint == null ||
             joint.gameObject != holdable.gameObject || joint.connectedBody != previous ||
             hand.GetComponentInParent<Unit>() != ___data.unit ||
             previous.GetComponentInParent<Unit>() != ___data.unit ) return true;

         var grip = right ? holdable.holdableData.rightHand : holdable.holdableData.leftHand;
         var target = holdable.transform.TransformPoint( grip.localPosition );
         var delta = target - hand.position;
         // Non-finite offsets, or targets farther than 15 units (225 squared), stop here without
         // native handling.
         if( !TracingGeometry.IsFinite( delta ) || delta.sqrMagnitude > 15f * 15f ) return false;

         holdable.rig.isKinematic = false;
         var collider = hand.GetComponentInChildren<UnityEngine.Collider>();
         if( collider != null ) collider.enabled = false;
         // Each call adds a fixed-size velocity-change impulse toward the grip, independent of
         // mass, until the hand is within .4 units (.16 squared).
         hand.AddForceAtPosition( delta.normalized *
            (TFBGames.FixedTimeStepService.SmallForceCoefficient * 100),
            hand.position, UnityEngine.ForceMode.VelocityChange );
         if( delta.sqrMagnitude >= .16f ) return false;

         // The new joint goes into the reaching hand's field. Both bodies are then stopped so the
         // attachment starts at rest, and WasGrabbed is called with the unit's data and the hand
         // transform.
         var created = JointActions.AttachJoint( hand, holdable, target, grip.rotation, false, 0 );
         if( right ) ___rightHandJoint = created;
         else ___leftHandJoint = created;
         hand.velocity = hand.angularVelocity = default;
         holdable.rig.velocity = holdable.rig.angularVelocity = default;
         holdable.WasGrabbed( ___data, hand.transform );
         return false;
      }
   }
