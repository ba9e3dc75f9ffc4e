using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

/// <summary>
/// Spawns summons for one ability slot on the owning unit, but only while the battle is in its day
/// state, and stops for good once the owner dies.
/// </summary>
public sealed class SpawnerAbilityBehaviour : MonoBehaviour
{
    readonly List<Unit> m_summons = new List<Unit>();
    Unit m_owner;
    Landfall.TABS.GameState.GameStateManager m_gameStateManager;
    SpawnerAbilitySettings m_settings;
    UnitBlueprint m_spawnBlueprint;
    SpawnerSchedule m_schedule;
    SpawnerBlueprintLease m_recipe;
    bool m_warnedMissingBlueprint;

    IEnumerator Start()
    {
        // One frame is necessary because runtime parameters are initialized by the same setup pass that creates this behavior.
        yield return null;
        m_owner = GetComponentInParent<Unit>();
        if (m_owner == null)
            yield break;
        // The slot index is this component's position among the spawners whose nearest Unit is the
        // owner. Spawners under a nested unit are excluded, so their indices stay aligned with the
        // owner's blueprint data.
        int abilityIndex = System.Array.IndexOf(
            m_owner.GetComponentsInChildren<SpawnerAbilityBehaviour>(true)
                .Where(spawner => spawner.GetComponentInParent<Unit>() == m_owner).ToArray(),
            this);
        // A negative index or missing settings leaves the settings null, and Update then returns
        // without doing anything.
        if (abilityIndex < 0 || !SpawnerAbilityData.TryGetRuntimeSettings(m_owner.unitBlueprint, abilityIndex, out SpawnerAbilitySettings settings))
            yield break;
        m_settings = settings;
        // Resolve one service reference. The native day/prep state remains the single source of truth.
        m_gameStateManager = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
        m_schedule = new SpawnerSchedule(m_settings);
    }

    void Update()
    {
        if (m_owner == null || m_settings == null)
            return;
        // Disabling instead of destroying keeps OnDestroy for the lease release, and keeps the
        // spawner from firing from a corpse.
        if (m_owner.dead || m_owner.data == null || m_owner.data.Dead || m_owner.data.health <= 0f)
        {
            enabled = false;
            return;
        }
        bool dayTime = m_gameStateManager != null && m_gameStateManager.GameState == Landfall.TABS.GameState.GameState.BattleState;
        // Dead or destroyed summons are dropped before the count reaches the schedule, so the
        // living limit frees a slot as soon as a summon dies.
        m_summons.RemoveAll(unit => unit == null || unit.dead || unit.data == null || unit.data.Dead || unit.data.health <= 0f);
        // The schedule always advances, even at night or for remotely controlled owners. Only a
        // local, daytime owner is allowed to start waves.
        int wavesToStart = m_schedule.Advance(
            dayTime,
            !m_owner.IsRemotelyControlled,
            Time.deltaTime,
            m_summons.Count);
        // Match native day behavior: abandon queued summons once the cycle resumes preparation.
        if (!dayTime)
            m_summons.Clear();
        // One schedule step can start several waves at once after a long frame, and each start
        // creates one unit.
        for (int wave = 0; wave < wavesToStart; wave++)
            SpawnConfiguredUnit();
    }

    void SpawnConfiguredUnit()
    {
        // The blueprint is resolved once on first use and then cached. A failed lookup is retried
        // on later waves.
        if (m_spawnBlueprint == null)
        {
            m_spawnBlueprint = DM.ContentDatabase.Instance()?.GetUnitBlueprint(m_settings.UnitId);
            if (m_spawnBlueprint != null && m_settings.HasMultipliers)
            {
                UnitBlueprint original = m_spawnBlueprint;
                // Multipliers are applied to a clone so the chosen unit's saved blueprint keeps
                // its own values.
                m_spawnBlueprint = UnityEngine.Object.Instantiate(original);
                UnitFormationData.Set(m_spawnBlueprint, UnitFormationData.Get(original));
                UnitWeaponData.Copy(m_spawnBlueprint, original);
                UnitAbilityData.Copy(m_spawnBlueprint, original);
                // This temporary session-only clone may carry a settings component and
                // multiplied values so Unit can rediscover the ability at native setup.
                // Hidden vanilla defaults remain with the clone but the source blueprint
                // stays byte-for-byte untouched.
                UnitDefaultsData.Inherit(m_spawnBlueprint, original);
                SpawnerAbilityData.Copy(m_spawnBlueprint, original);
                m_settings.ApplyMultipliers(m_spawnBlueprint);
                // The lease is released in OnDestroy, and summons bind to it so they can reference
                // the clone.
                m_recipe = new SpawnerBlueprintLease(m_spawnBlueprint);
            }
        }
        if (m_spawnBlueprint == null)
        {
            if (!m_warnedMissingBlueprint)
            {
                // This text contains only generic identifiers and the generic unit name — no
                // account identity or local filesystem location is logged.
                Unit owner = m_owner;
                UnitBlueprint blueprint = owner?.unitBlueprint;
                var entity = blueprint?.Entity;
                BetterTracingPlugin.LogPluginWarning(
                    "Spawner on '" + entity?.Name + "' could not resolve unit "
                    + $"{m_settings.UnitId.m_modID}:{m_settings.UnitId.m_ID}.");
                // The warning is logged once per behaviour even though the failed lookup repeats
                // on every wave.
                m_warnedMissingBlueprint = true;
            }
            return;
        }

        Vector3 positionOffset = GetSpawnSeparationOffset();
        // The spread is added on top of the forward separation. For example, a spread of 2 puts
        // the point anywhere within 2 m of the spot in front of the owner.
        if (m_settings.SpawnSpread > 0f)
        {
            Vector2 circlePoint = UnityEngine.Random.insideUnitCircle * m_settings.SpawnSpread;
            positionOffset += new Vector3(circlePoint.x, 0f, circlePoint.y);
        }

        Vector3 position = m_settings.SpawnLevel == SpawnerSpawnLevel.Head
            ? GetHeadLevelPosition(positionOffset)
            : GetGroundLevelPosition(positionOffset);
        // Native day spawning always produces team-facing summons. The setting is
        // a relative convenience offset, not a way to create hostile-facing units.
        Quaternion rotation = GetOwnerFacingRotation() * Quaternion.Euler(0f, m_settings.Facing, 0f);
        try
        {
            m_spawnBlueprint.Spawn(position, rotation, m_owner.Team, out Unit spawned);
            // A spawn that returns no unit is not recorded, so it does not count toward the total
            // limit.
            if (spawned == null)
                return;
            m_schedule.RecordSpawn();
            m_summons.Add(spawned);
            if (m_recipe != null)
                spawned.gameObject.AddComponent<SpawnerSummonRecipe>().Bind(m_recipe);
            // The native placement effect is removed so that only the configured spawn effect
            // plays.
            PlacementSpawnEffects native = spawned.GetComponentInChildren<PlacementSpawnEffects>();
            if (native != null)
                UnityEngine.Object.Destroy(native.gameObject);
            SpawnerSpawnEffects.Play(spawned, m_settings);
        }
        catch (Exception ex)
        {
            // Never log the local DLL path or account data. Blueprint name + exception type is enough to verify the summon without personal identifiers.
            BetterTracingPlugin.LogPluginWarning(
                $"Spawner could not create '{m_spawnBlueprint.Entity?.Name}': {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Tries the head first, then the rig centre plus 0.75 m, then 1 m above this transform.
    /// </summary>
    Vector3 GetHeadLevelPosition(Vector3 separation)
    {
        if (m_owner?.data?.head != null)
            return m_owner.data.head.position + separation;
        if (m_owner?.data?.mainRig != null)
            return m_owner.data.mainRig.position + Vector3.up * 0.75f + separation;
        return transform.position + Vector3.up + separation;
    }

    Vector3 GetGroundLevelPosition(Vector3 separation)
    {
        Vector3 start = m_owner?.data?.head != null
            ? m_owner.data.head.position + Vector3.up * 2.0f + separation
            : transform.position + Vector3.up * 4.0f + separation;
        // The cast starts above the owner and reaches 30 m down. Sorting by distance makes the
        // first accepted hit the highest surface.
        RaycastHit[] hits = Physics.RaycastAll(start, Vector3.down, 30.0f, ~0, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
        foreach (RaycastHit hit in hits)
        {
            // Normals below 0.45 y are rejected as walls or steep slopes, roughly anything steeper
            // than about 63°.
            if (hit.collider == null || hit.normal.y < 0.45f)
                continue;
            if (hit.collider.GetComponentInParent<Unit>() != null)
                continue; // Avoid accepting another combatant or the owner's own body.
            // The small lift keeps the new unit from spawning inside the ground collider.
            return hit.point + Vector3.up * 0.04f;
        }
        // When no ground is found, the summon is placed at the owner's height with the offset
        // applied.
        return (m_owner != null ? m_owner.transform.position : transform.position) + separation;
    }

    Vector3 GetSpawnSeparationOffset()
    {
        // An explicit distance overrides automatic clearance and ignores both sizes.
        if (m_settings.SpawnDistance > 0f)
            return GetOwnerFlatForward() * m_settings.SpawnDistance;

        float ownerSize = 1f;
        if (m_owner != null)
        {
            // A locally sized owner changes transform scale, not its blueprint size. Include both
            // so enlarged summoners and large summons spawn adjacent without a multiplier preset.
            Vector3 scale = m_owner.transform.lossyScale;
            ownerSize = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            if (m_owner.unitBlueprint != null)
                ownerSize = Mathf.Max(ownerSize, m_owner.unitBlueprint.sizeMultiplier);
        }

        float summonSize = m_spawnBlueprint != null
            ? Mathf.Max(0.25f, m_spawnBlueprint.sizeMultiplier)
            : 1f;
        // The physical clearance tracks body size; the small fixed term keeps the first square wave recognizable.
        float automaticDistance = Mathf.Clamp((ownerSize * 0.95f) + (summonSize * 0.8f) + 0.45f, 1.75f, 9f);
        return GetOwnerFlatForward() * automaticDistance;
    }

    Vector3 GetOwnerFlatForward()
    {
        // Use native Facing first. Speed can be reversed when damage is reversed, and a preset locked
        // by factor zero has no matching sign. During an active charge, the aimed character is ahead
        // of Facing, while movement is intentionally retained by locked-axis formation movement.
        Vector3 unitForward = m_owner != null ? m_owner.transform.forward : Vector3.forward;
        Vector3 referenceForward = m_owner?.data?.characterForwardObject != null
            ? m_owner.data.characterForwardObject.forward
            : unitForward;
        Rigidbody rig = m_owner?.data?.mainRig;
        // The plane counts as locked only when all three rotation axes are frozen. A partial
        // freeze is not enough.
        bool flatPlaneLocked = rig != null
            && (rig.constraints & (RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ))
                == (RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ);
        return SpawnerAbilitySettings.FlatForward(referenceForward, unitForward, flatPlaneLocked);
    }

    Quaternion GetOwnerFacingRotation() => Quaternion.LookRotation(GetOwnerFlatForward(), Vector3.up);

    void OnDestroy()
    {
        // Releasing here ends the clone lease when the spawner goes away.
        m_recipe?.Release();
    }
}
