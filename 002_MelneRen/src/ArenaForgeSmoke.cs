/*
 * Gives a placed building a looping chimney smoke effect, but only for buildings that cannot be
 * attacked and have a positive ChimneyRadius, and never for preview spawns or samples. The first
 * successful Attach builds one soft round texture and material, which every later smoke shares.
 * Each Attach then creates an inactive child under the building's Visual and configures a
 * ParticleSystem and its renderer. It adds this component with Owner and Smoke set, then activates
 * the child. From then on, OnEnable and every Update play the smoke while Owner is alive, and stop
 * and clear it otherwise.
 */
using UnityEngine;
using UnityEngine.Rendering;

internal sealed class ArenaForgeSmoke : MonoBehaviour
{
    /// <summary>
    /// Shared by all smoke instances and built at most once. HideAndDontSave keeps them out of the
    /// hierarchy, unsaved and not unloaded as unused.
    /// </summary>
    private static Material? material;
    private static Texture2D? texture;
    public ArenaPlaceableBuilding? Owner;
    public ParticleSystem? Smoke;

    internal static void Attach(ArenaPlaceableBuilding? building)
    {
        if (!building || building!.AllowAttack || building.ChimneyRadius <= 0f ||
            ArenaPreviewNative.Spawning || ArenaPreviewNative.IsSample(building))
            return;
        if (!material)
        {
            var shader = Shader.Find("Sprites/Default");
            // Without the shader no smoke is made, and material stays null, so the next Attach
            // tries again.
            if (!shader)
                return;
            var generated = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                { name = "Forge soft smoke", wrapMode = TextureWrapMode.Clamp,
                  filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            texture = generated;
            var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Maps pixel centres to -1..1. For x = 0: (0.5 / 64) * 2 - 1 ≈ -0.984.
                    float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                    // Gives 1 minus the squared radius, clamped, so it is 1 at the centre and 0 on
                    // and outside the unit circle, which includes the corners.
                    float distance = Mathf.Clamp01(1f - dx * dx - dy * dy);
                    // A smoothstep of that value gives a soft edge. For example, d = 0.5 gives
                    // 0.25 * (3 - 1) = 0.5 alpha.
                    pixels[y * 64 + x] = new Color(1f, 1f, 1f, distance * distance * (3f - 2f * distance));
                }
            // No mipmaps are generated, and the CPU copy of the pixels is released after upload.
            texture.SetPixels(pixels); texture.Apply(false, true);
            material = new Material(shader) { name = "Forge chimney smoke", mainTexture = texture,
                                              color = Color.white, hideFlags = HideFlags.HideAndDontSave };
        }

        var holder = new GameObject("Forge chimney smoke");
        // The child stays inactive while it is configured. The particle system therefore cannot
        // start early, and OnEnable runs only once Owner and Smoke are assigned.
        holder.SetActive(false);
        holder.transform.SetParent(building.Visual!.transform, false);
        holder.transform.localPosition = building.ChimneyPosition;
        // Turning -90° about X points the emitter cone's forward (+Z) up along the Visual's +Y.
        holder.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        var particles = holder.AddComponent<ParticleSystem>();
        particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = particles.main;
        main.duration = 4f; main.loop = true; main.prewarm = false; main.playOnAwake = false;
        // World simulation leaves puffs where they were emitted, even if the building moves.
        main.useUnscaledTime = false; main.simulationSpace = ParticleSystemSimulationSpace.World;
        // At 2.6 particles per second and at most 3.5 s of life, about 9 are alive at once, under
        // the cap of 16.
        main.scalingMode = ParticleSystemScalingMode.Hierarchy; main.maxParticles = 16;
        main.startLifetime = new ParticleSystem.MinMaxCurve(2.8f, 3.5f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.35f, 0.46f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.23f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.61f, 0.64f, 0.67f, 0.36f));
        main.gravityModifier = 0f;
        var emission = particles.emission;
        emission.enabled = true; emission.rateOverTime = 2.6f;
        var shape = particles.shape;
        shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Cone;
        shape.radius = building.ChimneyRadius; shape.angle = 5f; shape.length = 0.015f;
        var velocity = particles.velocityOverLifetime;
        // Drift is applied in the holder's rotated frame, so its direction follows the building's
        // orientation.
        velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.Local;
        velocity.x = 0.045f; velocity.y = 0.018f; velocity.z = 0f;
        var size = particles.sizeOverLifetime;
        size.enabled = true;
        // Multiplies the start size over each particle's life: 0.45× at birth, 1.2× at a quarter,
        // 3.1× at death. A 0.2 puff ends at 0.62.
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 0.45f), new Keyframe(0.25f, 1.2f), new Keyframe(1f, 3.1f)));
        var color = particles.colorOverLifetime;
        color.enabled = true;
        var gradient = new Gradient();
        // Alpha fades in to full by 14% of life, falls to 0.65 at 65%, and is gone at the end. The
        // colour stays white, so the tint comes from startColor.
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.14f),
                    new GradientAlphaKey(0.65f, 0.65f), new GradientAlphaKey(0f, 1f) });
        color.color = new ParticleSystem.MinMaxGradient(gradient);
        var rotation = particles.rotationOverLifetime;
        rotation.enabled = true; rotation.z = 0.12f;
        var collision = particles.collision;
        collision.enabled = false;
        var noise = particles.noise;
        noise.enabled = false;

        var renderer = holder.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.alignment = ParticleSystemRenderSpace.View;
        renderer.sortMode = ParticleSystemSortMode.Distance;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false; renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;

        var smoke = holder.AddComponent<ArenaForgeSmoke>();
        smoke.Owner = building; smoke.Smoke = particles;
        holder.SetActive(true);
    }

    private void OnEnable() => Refresh();
    private void Update() => Refresh();
    // End the chimney when the Forge is gone or no longer alive.
    private void Refresh()
    {
        // Nothing is done once the particle system has been destroyed.
        if (!Smoke)
            return;
        if (!Owner || !Owner!.Alive)
            Stop();
        else if (!Smoke!.isPlaying)
            Smoke.Play(false);
    }
    private void Stop()
    {
        if (Smoke) Smoke!.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
    }
    /// <summary>
    /// Disabling clears live particles, so they do not linger or resume later.
    /// </summary>
    private void OnDisable() => Stop();
}
