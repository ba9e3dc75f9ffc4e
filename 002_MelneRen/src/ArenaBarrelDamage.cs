/*
 * Tracks who owns a barrel explosion so its damage can be attributed to, and filtered by, the
 * spawning unit. Spawn replaces Instantiate in the timed removal and kill spawners through the
 * transpiler, and it stamps barrel clones with a TeamHolder that names the source unit. Around
 * Explode, a prefix calls Begin, which saves and replaces the thread-static owner, team and
 * explosion and clears the blast's ignore flags. A finalizer calls End to restore them, so nested
 * explosions unwind like a stack. Filter and SelfHit read that state, and a compatibility prefix
 * dedups barrel detonations per explosion.
 */
using System;


using System.Reflection;

using System.Runtime.CompilerServices;

using System.Collections.Generic;

using System.Reflection.Emit;

using HarmonyLib;

using UnityEngine;

using Landfall.TABS;



internal static class ArenaBarrelDamage {

    /// <summary>
    /// Thread-static, so each thread keeps its own current blast; Begin sets all three and End puts
    /// back the outer values.
    /// </summary>
    [ThreadStatic] private static Unit owner;

    [ThreadStatic] private static Team? team;

    [ThreadStatic] private static Explosion activeExplosion;



    // Null outside MelneRen, keeping native ownership semantics intact.

    internal static Unit Owner {

        // Reads the raw field elsewhere; outside MelneRen this accessor always yields null.
        get { return MelneRen.Selected ? owner : null; }

    }



    /// <summary>
    /// Snapshot that Begin returns and End consumes. The Previous fields hold the outer state.
    /// Explosion is set only when Begin changed that explosion's flags, and IgnoreRoot and
    /// IgnoreTeamMates keep the flags' original values.
    /// </summary>
    internal struct Scope {

        internal Unit Previous;

        internal Team? PreviousTeam;

        internal Explosion Explosion;

        internal bool IgnoreRoot;

        internal bool IgnoreTeamMates;

        internal Explosion PreviousExplosion;

    }



    /// <summary>
    /// Walks from the component up through every ancestor and matches names case-insensitively, so
    /// a collider under an object named "ExplosionBombBarrel(Clone)" still counts; a null component
    /// gives false.
    /// </summary>
    internal static bool IsBarrel(Component source) {

        if (!source) return false;

        for (Transform t = source.transform; t; t = t.parent) {

            string n = t.name;

            if (n.IndexOf("ExplosionBombBarrel", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("BarrelE_Explosion", StringComparison.OrdinalIgnoreCase) >= 0
                || n.StartsWith("BarrelArmor_", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("Wings_Leg_BarrelRoller", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("StayCombatFix_BarrelExplosion", StringComparison.OrdinalIgnoreCase))
                return true;

        }

        return false;

    }



    /// <summary>
    /// Priority: the spawner of the nearest TeamHolder, then the shooter of an enclosing tower
    /// projectile, then the component's own parent Unit; a null source gives null.
    /// </summary>
    internal static Unit SourceUnit(Component source) {

        TeamHolder holder = source ? source.GetComponentInParent<TeamHolder>() : null;

        Unit unit = holder && holder.spawner

            ? holder.spawner.GetComponentInParent<Unit>() : null;

        ArenaTowerProjectile projectile = source

            ? source.GetComponentInParent<ArenaTowerProjectile>() : null;

        if (!unit && projectile) unit = projectile.Shot.Shooter;

        if (!unit && source) unit = source.GetComponentInParent<Unit>();

        return unit;

    }



    internal static GameObject Spawn(GameObject original, Vector3 position,

                                     Quaternion rotation, Component source) {

        // AllowSpawn can veto, and the caller then gets null instead of a clone.
        if (!ArenaBarrelRoller.AllowSpawn(source, original)) return null;

        GameObject clone = UnityEngine.Object.Instantiate(original, position, rotation);

        // Non-barrel originals, or any spawn while MelneRen is not selected, come back as plain
        // clones.
        if (!MelneRen.Selected || !original || !IsBarrel(original.transform))

            return clone;

        Unit unit = SourceUnit(source);

        if (!unit) return clone;

        // Any existing TeamHolder is reused. Setting spawner to the source unit lets a later
        // SourceUnit call on the clone resolve back to that unit.
        TeamHolder holder = clone.GetComponent<TeamHolder>();

        if (!holder) holder = clone.AddComponent<TeamHolder>();

        holder.team = unit.Team;

        holder.spawner = unit.gameObject;

        ArenaTowerShot.Capture(clone, source);

        return clone;

    }



    internal static Scope Begin(Explosion source) {

        // The outer values are captured before clearing, so End can restore them.
        Scope state = new Scope { Previous = owner, PreviousTeam = team,

                                  PreviousExplosion = activeExplosion };

        // Clearing first means a non-barrel explosion nested inside a barrel blast does not
        // inherit the outer owner.
        owner = null;

        team = null;

        activeExplosion = null;

        if (!MelneRen.Selected || !IsBarrel(source)) return state;

        owner = SourceUnit(source);

        TeamHolder holder = source.GetComponentInParent<TeamHolder>();

        // The team comes from the owner if there is one, else from the holder only when it is Blue
        // or Red, else from a tower projectile that carries a team.
        if (owner) team = owner.Team;

        else if (holder && (holder.team == Team.Blue || holder.team == Team.Red))

            team = holder.team;

        else {

            ArenaTowerProjectile projectile = source.GetComponentInParent<ArenaTowerProjectile>();

            if (projectile && projectile.Shot.HasTeam) team = projectile.Shot.SourceTeam;

        }

        // Without a team, the explosion is left untouched and state.Explosion stays null, so End
        // restores no flags.
        if (!team.HasValue) return state;

        state.Explosion = source;

        state.IgnoreRoot = source.ignoreRoot;

        state.IgnoreTeamMates = source.ignoreTeamMates;

        activeExplosion = source;

        // Clears ignoreRoot and ignoreTeamMates so the blast can reach the caster and teammates;
        // Filter then decides which of them stay.
        IncludeCaster();

        return state;

    }



    internal static void End(Scope state) {

        // Flags are restored only on the explosion that Begin changed, before the outer
        // thread-static values come back.
        if (state.Explosion) {

            state.Explosion.ignoreRoot = state.IgnoreRoot;

            state.Explosion.ignoreTeamMates = state.IgnoreTeamMates;

        }

        owner = state.Previous;

        team = state.PreviousTeam;

        activeExplosion = state.PreviousExplosion;

    }



    internal static bool SelfHit(Unit victim, Unit damager) {

        // True when an owner exists, the victim is that owner, and the damager is absent or the
        // owner itself: owner A with victim A and no damager gives true, while damager B gives
        // false.
        return Owner && victim == owner && (!damager || damager == owner);

    }



    internal static bool SelfHit(Damagable victim, Unit damager, Explosion source) {

        // The extra check that source is the active explosion keeps damage from some other blast
        // from counting as a self hit.
        return MelneRen.Selected && source

            && source == activeExplosion && victim

            && SelfHit(victim.GetComponentInParent<Unit>(), damager);

    }



    private static void IncludeCaster() {

        // Applies only while a barrel blast with a resolved team is active.
        if (!MelneRen.Selected || !activeExplosion || !team.HasValue) return;

        activeExplosion.ignoreRoot = false;

        activeExplosion.ignoreTeamMates = false;

    }



    /// <summary>
    /// Keeps null colliders, colliders with no unit, the owner's own colliders and enemies, and
    /// drops every other teammate; tower colliders count as their tower's Unit. With a Blue owner,
    /// hits [owner arm, blue ally, red enemy] become [owner arm, red enemy]. When the team came
    /// from a holder or projectile and there is no owner, all same-team units are dropped.
    /// </summary>
    internal static Collider[] Filter(Collider[] hits) {

        Unit source = Owner;

        if (!MelneRen.Selected || !team.HasValue) return hits;

        // Re-clears the ignore flags so they stay off for the whole query.
        IncludeCaster();

        ArenaBarrelRoller.Queried(activeExplosion);

        Team sourceTeam = team.Value;

        return Array.FindAll(hits, collider => {

            if (!collider) return true;

            ArenaTower tower = ArenaFriendlyTowerCombat.TowerOf(collider);

            Unit unit = tower ? tower.Unit

                : collider.GetComponentInParent<Unit>();

            return !unit || unit == source || unit.Team != sourceTeam;

        });

    }

}



[HarmonyPatch(typeof(Explosion), "Explode")]

internal static class ArenaBarrelExplosionPatch {

    /// <summary>
    /// Runs last among prefixes. Begin always runs, even when AllowExplosion then skips the
    /// original, so the finalizer always has a scope to restore.
    /// </summary>
    [HarmonyPriority(Priority.Last)]

    private static bool Prefix(Explosion __instance,

                               out ArenaBarrelDamage.Scope __state) {

        __state = ArenaBarrelDamage.Begin(__instance);

        return ArenaBarrelRoller.AllowExplosion(__instance);

    }

    private static Exception Finalizer(Exception __exception,

                                       ArenaBarrelDamage.Scope __state) {

        // Complete runs only after a successful blast. End sits in finally so the thread-static
        // state unwinds even if Complete throws. Returning the exception rethrows it unchanged.
        try {

            if (__exception == null) ArenaBarrelRoller.Complete(__state.Explosion);

        } finally { ArenaBarrelDamage.End(__state); }

        return __exception;

    }

}



[HarmonyPatch(typeof(RemoveAfterSeconds), "TriggerRemoval")]

internal static class ArenaBarrelRemovalSpawnPatch {

    private static IEnumerable<CodeInstruction> Transpiler(

            IEnumerable<CodeInstruction> instructions) => Rewrite(instructions);

    /// <summary>
    /// Each matching Instantiate(original, position, rotation) call keeps its three arguments on
    /// the stack. Loading argument 0 (the instance) adds the fourth, which matches Spawn(original,
    /// position, rotation, source). The copy keeps the original call's labels and blocks.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Rewrite(

            IEnumerable<CodeInstruction> instructions) {

        MethodInfo replacement = AccessTools.Method(typeof(ArenaBarrelDamage), nameof(ArenaBarrelDamage.Spawn));

        int found = 0;

        foreach (CodeInstruction instruction in instructions) {

            var method = instruction.operand as MethodInfo;

            if (method != null && method.DeclaringType == typeof(UnityEngine.Object)
                && method.Name == nameof(UnityEngine.Object.Instantiate)
                && method.ReturnType == typeof(GameObject)
                && method.GetParameters().Length == 3
                && method.GetParameters()[1].ParameterType == typeof(Vector3)
                && method.GetParameters()[2].ParameterType == typeof(Quaternion)) {

                // Pass the spawning component as the source of the clone.
                yield return new CodeInstruction(instruction)

                    { opcode = OpCodes.Ldarg_0, operand = null };

                yield return new CodeInstruction(OpCodes.Call, replacement);

                found++;

            } else yield return instruction;

        }

        // Both patched methods must hold exactly two matching calls; any other count throws while
        // patching, so no hook is left half installed.
        if (found != 2)
            throw new InvalidOperationException(
                "MelneRen: native barrel removal spawn changed; ownership hook could not be installed safely.");

    }

}



[HarmonyPatch(typeof(KillAfterSeconds), "Spawn")]

internal static class ArenaBarrelTimedSpawnPatch {

    private static IEnumerable<CodeInstruction> Transpiler(

            IEnumerable<CodeInstruction> instructions) => ArenaBarrelRemovalSpawnPatch.Rewrite(instructions);

}



internal static class ArenaBarrelDetonation {

    /// <summary>
    /// True only when all four hold: (true, true, false, true) gives true, and consumed = true
    /// gives false.
    /// </summary>
    internal static bool Consume(bool allowed, bool queried, bool consumed,

                                 bool validCaster)

        => allowed && queried && !consumed && validCaster;

}



[HarmonyPatch]

internal static class ArenaBarrelDetonationCompatibility {

    private static Type Kind => AccessTools.TypeByName("StayCombatFix.BarrelRollerDeathLogic");

    private static MethodBase Find() => Kind?.GetMethod(

        "TryBlockDuplicateBarrelExplosion", BindingFlags.Static | BindingFlags.NonPublic,

        null, new[] { typeof(Explosion) }, null);

    /// <summary>
    /// Prepare skips the whole patch when the type or method looked up by name is absent.
    /// </summary>
    private static bool Prepare() => Find() != null;

    private static MethodBase TargetMethod() => Find();

    /// <summary>
    /// For barrel explosions of scoped units, replaces the duplicate check with a per-explosion
    /// permit flag. The first call reports "not duplicate", marks the permit and calls
    /// MarkRecentBarrelExplosion, and later calls report duplicate. Other explosions fall through
    /// to the original.
    /// </summary>
    private static bool Prefix(Explosion explosion, ref bool __result) {

        if (!MelneRen.Selected || !explosion

            || !ArenaBarrelDamage.IsBarrel(explosion)) return true;

        Unit unit = ArenaBarrelDamage.SourceUnit(explosion);

        if (!ArenaBarrelRoller.Scoped(unit)) return true;

        ArenaBarrelBlastPermit permit = explosion.GetComponent<ArenaBarrelBlastPermit>();

        if (!permit) permit = explosion.gameObject.AddComponent<ArenaBarrelBlastPermit>();

        __result = permit.DedupSeen;

        permit.DedupSeen = true;

        if (!__result) AccessTools.Method(Kind, "MarkRecentBarrelExplosion",

            new[] { typeof(Transform) })?.Invoke(null, new object[] { unit.transform });

        return false;

    }

}
