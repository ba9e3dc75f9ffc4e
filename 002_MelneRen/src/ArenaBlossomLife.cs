/*
 * Fills the scene with two looping world-space particle systems, drifting cherry petals and
 * flapping butterflies, parented under this object. Initialize builds both through MakeSystem and
 * then tunes each one. Materials and owned textures come from the given ArenaLavaEffects, and the
 * fade gradient and butterfly sheet come from ArenaSwampLife. The petal texture is drawn
 * procedurally.
 */
using UnityEngine;

internal sealed class ArenaBlossomLife : MonoBehaviour
{
    private const int HiResWidth = 48, HiResHeight = 48;
    private ArenaLavaEffects fx;
    private ParticleSystem petals;
    private ParticleSystem butterflies;

    /// <summary>
    /// Counts 0 for any system that is not built yet.
    /// </summary>
    internal int ParticleCount =>
        (petals ? petals.particleCount : 0) +
        (butterflies ? butterflies.particleCount : 0);

    internal void Initialize(ArenaLavaEffects effects)
    {
        fx = effects;

        // Petals use render queue 3002 and butterflies use 3001.
        petals = MakeSystem(
            "Cherry petals",
            fx.Own(PetalTexture()),
            420,
            3002);
        var mainPetals = petals.main;
        // At 32 per second with 9 to 13 s lifetimes, about 352 petals are alive at once, under the
        // cap of 420.
        mainPetals.startLifetime = new(9, 13);
        mainPetals.startSize = new(0.13f, 0.22f);
        mainPetals.startColor = new(new Color(1, 0.72f, 0.84f), new Color(1, 0.86f, 0.93f));
        mainPetals.startRotation = new(0, Mathf.PI * 2);
        mainPetals.gravityModifier = 0.028f;

        var emitPetals = petals.emission;
        emitPetals.rateOverTime = 32;

        var petalShape = petals.shape;
        petalShape.enabled = true;
        petalShape.shapeType = ParticleSystemShapeType.Box;
        petalShape.scale = new(84, 1, 58);
        petals.transform.position = new(0, 21, 0);

        var spin = petals.rotationOverLifetime;
        spin.enabled = true;
        spin.z = new(-2.2f, 2.2f);

        var waft = petals.noise;
        waft.enabled = true;
        waft.strength = 0.9f;
        waft.frequency = 0.18f;
        waft.scrollSpeed = 0.2f;
        waft.damping = true;

        // Y is set explicitly so that all three axes use the same two-constant curve mode; X gives
        // a steady drift toward +x.
        var drift = petals.velocityOverLifetime;
        drift.enabled = true;
        drift.space = ParticleSystemSimulationSpace.World;
        drift.x = new(0.25f, 0.6f);
        drift.y = new(0, 0);
        drift.z = new(-0.15f, 0.15f);

        var petalFade = petals.colorOverLifetime;
        petalFade.enabled = true;
        petalFade.color = ArenaSwampLife.Fade();

        butterflies = MakeSystem(
            "Butterflies",
            fx.Own(ArenaSwampLife.ButterflySheet()),
            24,
            3001);
        var mainFlies = butterflies.main;
        mainFlies.startLifetime = new(9, 13);
        mainFlies.startSize = new(0.42f, 0.56f);
        mainFlies.startColor = new(Color.white, new(1, 0.78f, 0.9f));
        mainFlies.startRotation = new(0, Mathf.PI * 2);

        var emitFlies = butterflies.emission;
        // At 2 per second with 9 to 13 s lifetimes, about 22 butterflies are alive at once, under
        // the cap of 24.
        emitFlies.rateOverTime = 2;

        var flyShape = butterflies.shape;
        flyShape.enabled = true;
        flyShape.shapeType = ParticleSystemShapeType.Box;
        flyShape.scale = new(76, 1.4f, 52);
        butterflies.transform.position = new(0, 13.1f, 0);

        var turn = butterflies.noise;
        turn.enabled = true;
        turn.strength = 1.3f;
        turn.frequency = 0.3f;
        turn.scrollSpeed = 0.3f;
        turn.damping = true;

        var flap = butterflies.textureSheetAnimation;
        flap.enabled = true;
        flap.numTilesX = 2;
        flap.numTilesY = 1;
        flap.animation = ParticleSystemAnimationType.WholeSheet;
        // Seventy cycles over a 9 to 13 s life flip the two tiles about 5 to 8 times a second.
        flap.cycleCount = 70;

        var flyFade = butterflies.colorOverLifetime;
        flyFade.enabled = true;
        flyFade.color = ArenaSwampLife.Fade();
    }

    /// <summary>
    /// Builds a looping, prewarmed, unscaled-time system with no emission and no shape; callers set
    /// both afterwards. The object stays inactive while the renderer and material are set up.
    /// </summary>
    private ParticleSystem MakeSystem(string name, Texture texture, int max, int queue)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.SetActive(false);

        var system = go.AddComponent<ParticleSystem>();
        var main = system.main;
        main.loop = true;
        main.playOnAwake = true;
        main.maxParticles = max;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.useUnscaledTime = true;
        main.startSpeed = 0;
        main.prewarm = true;

        var emit = system.emission;
        emit.rateOverTime = 0;

        var shape = system.shape;
        shape.enabled = false;

        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.material = fx.Unlit(name, Color.white, texture, queue);
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.sortMode = ParticleSystemSortMode.Distance;
        go.SetActive(true);
        return system;
    }

    /// <summary>
    /// Maps each pixel centre to the range -1 to 1. The body widens toward the top through a square
    /// root, narrows near the tip, and gets a sharp edge from the factor of 14; a notch is cut
    /// above ny 0.72. For example, the centre pixel has a lobe of about 0.44, so its alpha clamps
    /// to 1.
    /// </summary>
    private static Texture2D PetalTexture()
    {
        var petalTexture = new Texture2D(HiResWidth, HiResHeight, TextureFormat.RGBA32, false)
        {
            name = "Cherry petal",
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        var pixels = new Color[HiResWidth * HiResHeight];
        for (int y = 0; y < HiResWidth; y++)
        {
            for (int x = 0; x < HiResWidth; x++)
            {
                float nx = (x + 0.5f) / HiResWidth * 2 - 1;
                float ny = (y + 0.5f) / HiResHeight * 2 - 1;
                var lobe = 0.62f * Mathf.Sqrt(Mathf.Clamp01((ny + 0.95f) / 1.9f));
                var cleft = 1 - Mathf.Pow(Mathf.Clamp01((ny - 0.35f) / 0.62f), 2);
                var alpha = Mathf.Clamp01((lobe * cleft - Mathf.Abs(nx)) * 14);
                var cut = ny > 0.72f && Mathf.Abs(nx) < 0.12f * (ny - 0.72f) / 0.25f + 0.02f ? 0 : 1;
                var shadow = alpha * cut;
                var tint = Color.Lerp(new(0.93f, 0.55f, 0.72f), Color.white, Mathf.Clamp01((ny + 1) / 1.6f));
                pixels[y * HiResWidth + x] = new(tint.r, tint.g, tint.b, shadow);
            }
        }
        petalTexture.SetPixels(pixels);
        // Uploads the texture without mipmaps and marks it no longer readable, freeing the CPU
        // copy.
        petalTexture.Apply(false, true);
        return petalTexture;
    }
}
