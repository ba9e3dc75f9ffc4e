/*
 * Builds a visual-only copy of the native Dynamite explosion and plays clones of it at bomb
 * bursts. Prepare finds the Dynamite projectile, takes the object its SpawnObject spawns, and
 * strips that copy of scripts, colliders and rigidbodies. It then sets every particle system to
 * manual, non-looping, local-space playback, and keeps the template under a hidden, inactive
 * storage object. Prepare must succeed before any instance is built. Each instance clones the
 * template at a point and scales it by the native explosion radius. Draw then steps its particles
 * to an outside clock time and plays the captured sound once; Release drops the shared cache.
 */
using System;
using System.Linq;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using TFBGames;
using Unity.Entities;
using UnityEngine;

/// <summary>One native Dynamite explosion visual for a Bomb.</summary>
internal sealed class ArenaBombExplosion : IDisposable
{
    internal const float VisualScaleMultiplier = 1.1f;

    /// <summary>Cache the native Dynamite explosion VFX and explosion sound once.</summary>
    internal static void Prepare(ContentDatabase database)
    {
        // An existing template means the cache is reused; after Release clears it, the next call
        // rebuilds everything.
        if (template) return;
        // The projectile is looked up by entity GUID first, and by prefab name on the next line
        // only if that finds nothing.
        GameObject Projectile = database.GetAllProjectiles().FirstOrDefault(Candidate => Candidate && Candidate.GetComponent<ProjectileEntity>()?.Entity.GUID.m_ID == 1287544297);
        Projectile ??= database.GetAllProjectiles().FirstOrDefault(Candidate => Candidate && Candidate.name == "P_Dynamite");
        // The source is the spawned object of the first SpawnObject child, inactive ones included,
        // whose spawned object holds an Explosion.
        GameObject Source = Projectile ? Projectile.GetComponentsInChildren<SpawnObject>(true).FirstOrDefault(Candidate => Candidate && Candidate.objectToSpawn && Candidate.objectToSpawn.GetComponentInChildren<Explosion>(true))?.objectToSpawn : null;
        if (!Source) throw new InvalidOperationException("The native Dynamite Thrower explosion is unavailable.");
        NativeVisualRadius = Source.GetComponentInChildren<Explosion>(true).radius;
        // The radius later divides the requested radius in the constructor, so NaN, infinite, zero
        // or negative values are rejected here.
        if (!ArenaSpellPlacementRules.Finite(NativeVisualRadius) || NativeVisualRadius <= 0f) throw new InvalidOperationException("Invalid native Dynamite scale reference.");

        PlaySoundEffect Emitter = Source.GetComponent<PlaySoundEffect>();
        hasSound = Emitter;
        if (hasSound) sound = (AudioPathData)AccessTools.Field(typeof(PlaySoundEffect), "soundPathData").GetValue(Emitter);

        // The storage object is inactive and survives scene loads, so the template under it stays
        // dormant for the whole session.
        storage = new GameObject("Arena Bomb native VFX storage"); storage.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(storage);
        try
        {
            template = UnityEngine.Object.Instantiate(Source, storage.transform, false);
            template.name = "A Bomb! / native Dynamite visuals only";
            template.SetActive(false);
            // DestroyImmediate removes the behaviour, collision and physics components at once,
            // before any clone is made.
            foreach (MonoBehaviour Script in template.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(Script);
            foreach (Collider Collision in template.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(Collision);
            foreach (Rigidbody Body in template.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(Body);
            ParticleSystem[] Systems = template.GetComponentsInChildren<ParticleSystem>(true);
            // The root must carry a ParticleSystem because Draw drives only the root system, with
            // children included.
            if (Systems.Length == 0 || !template.GetComponent<ParticleSystem>()) throw new InvalidOperationException("Native Dynamite particles are unavailable.");
            foreach (ParticleSystem System in Systems)
            {
                System.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule Main = System.main;
                Main.playOnAwake = false; Main.loop = false;
                // Hierarchy scaling lets the root localScale set in the constructor resize the
                // particles, and local space keeps them attached to the root.
                Main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                Main.simulationSpace = ParticleSystemSimulationSpace.Local;
                Main.stopAction = ParticleSystemStopAction.None;
                Main.useUnscaledTime = false;
                ParticleSystem.CollisionModule Collision = System.collision; Collision.enabled = false;
                ParticleSystem.TriggerModule Trigger = System.trigger; Trigger.enabled = false;
            }
            MelneRen.Instance.LogBuilding($"A Bomb!: resolved P_Dynamite -> {Source.name}; {Systems.Length} native particle systems, visual-only and compact.");
        }
        catch
        {
            // A half-built cache is discarded so a later Prepare starts clean; the exception still
            // propagates to the caller.
            Release();
            throw;
        }
    }

    internal ArenaBombExplosion(Transform parent, Vector3 point, float radius)
    {
        if (!template) throw new InvalidOperationException("Bomb native visuals were not prepared.");
        // The clone is inactive because the template is, and it stays hidden until the first Draw.
        root = UnityEngine.Object.Instantiate(template, parent, false);
        position = point;
        root.transform.position = point;
        root.transform.rotation = Quaternion.LookRotation(Vector3.up);
        // Example: radius 1.215 with the default native radius 3.5 gives 1.215 / 3.5 × 1.1 ≈
        // 0.382.
        root.transform.localScale = Vector3.one * (radius / NativeVisualRadius * VisualScaleMultiplier);
        particles = root.GetComponent<ParticleSystem>();
    }

    internal void Draw(double seconds)
    {
        // Negative times, meaning before the burst, draw nothing.
        if (seconds < 0d || !root) return;
        if (!started)
        {
            started = true;
            root.SetActive(true);
            // Simulate with restart true resets all child systems to time zero before any
            // stepping.
            particles.Simulate(0f, true, true, false);
            try
            {
                // Sound failures are only logged, so the visual still plays.
                if (hasSound) ServiceLocator.GetService<SoundPlayer>()?.PlaySoundEffectNonAlloc(sound, 1f, position, SoundEffectVariations.MaterialType.Default, null, 1f);
            }
            catch (Exception ExceptionSound) { Debug.LogWarning($"MelneRen: Bomb sound unavailable: {ExceptionSound.Message}"); }
        }
        // Example: simulated 0.50 and seconds 0.52 step 0.02 without restart; equal or earlier
        // times give a step of zero and leave the particles alone.
        float Step = (float)Math.Max(0d, seconds - simulated);
        if (Step > 0f)
        {
            particles.Simulate(Step, true, false, false);
            simulated = seconds;
        }
    }

    /// <summary>
    /// Repeat calls do nothing.
    /// </summary>
    public void Dispose() { if (!disposed) { disposed = true; if (root) { root.SetActive(false); UnityEngine.Object.Destroy(root); } } }

    internal static void Release()
    {
        template = null;
        if (storage) UnityEngine.Object.Destroy(storage);
        storage = null; hasSound = false; sound = null;
    }

    /// <summary>
    /// Stays at 3.5 until Prepare reads the native radius, and Release does not reset it.
    /// </summary>
    internal static float NativeVisualRadius { get; private set; } = 3.5f;
    static GameObject storage, template; static AudioPathData sound; static bool hasSound;
    readonly GameObject root; readonly ParticleSystem particles; readonly Vector3 position; bool started, disposed; double simulated;
}
