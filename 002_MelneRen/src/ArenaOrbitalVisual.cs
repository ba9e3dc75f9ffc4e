/*
 * Draws a purely visual orbital-strike effect at a ground point. The constructor lays out
 * randomized particles from a seed, adds itself to the scene's spell mask and hooks
 * Camera.onPreCull. Draw only stores the effect's time. Before each accepted camera culls,
 * BeforeCamera chooses one of two per-camera layer sets and has Build rebuild every layer's quads
 * from the stored time and the clock's Delay and BeamEnd. It then draws each non-empty layer with
 * its material. Dispose undoes the hook, the mask entry and the meshes, and a Harmony postfix
 * releases shared assets when MelneRen is destroyed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

internal sealed class ArenaOrbitalVisual : IDisposable, IArenaSpellVisual {
    /// <summary>
    /// One Quads mesh per texture. BeforeCamera draws layer i with ArenaOrbitalAssets.Materials[i],
    /// so the two arrays share the same index order.
    /// </summary>
    static readonly int LayerCount = ArenaOrbitalAssets.TextureOf.Length;
    /// <summary>
    /// Start of the targeting phase, in the same time units as the value passed to Draw; Build
    /// compares it directly with t.
    /// </summary>
    const double WarningTime = 0.36666666666666664;

    internal readonly GameObject Root;

    readonly Vector3 point;
    readonly float radius;
    readonly float scale;
    readonly ArenaOrbitalClock clock;
    readonly ArenaSession session;
    readonly ArenaSpellUnitMask mask;
    readonly Camera editorCamera;
    /// <summary>
    /// Indexed [set][layer]. Set 0 serves the side-0 or editor camera and set 1 any other accepted
    /// camera, so each camera gets meshes oriented to itself.
    /// </summary>
    readonly Quads[][] layers;        // per camera
    readonly Puff[] puffs = new Puff[12];
    readonly Shard[] shards = new Shard[30];
    readonly Ray[] rays = new Ray[8];
    readonly Spark[] sparks = new Spark[30];
    readonly float[] crown = new float[12];
    /// <summary>
    /// Last time given to Draw, clamped to zero or more; each camera callback rebuilds from this
    /// value.
    /// </summary>
    double age;
    bool disposed;

    GameObject IArenaSpellVisual.Root {
        get { return Root; }
    }

    Bounds IArenaSpellVisual.Bounds {
        // A box centred 3 units above the point, three radii wide and 8 units tall, covering the
        // beam base and the outward debris.
        get { return new Bounds(point + Vector3.up * 3f, new Vector3(radius * 3f, 8f, radius * 3f)); }
    }

    internal ArenaOrbitalVisual(Transform parent, Vector3 point, float radius, ArenaOrbitalClock clock, ArenaSession session, int seed) {
        ArenaOrbitalAssets.Ensure();
        this.point = point;
        this.radius = radius;
        this.clock = clock;
        this.session = session;
        // Size factor applied wherever Build multiplies by k. For example, a radius twice
        // authorRadius doubles beam widths, spark reach and shard sizes.
        scale = radius / ArenaOrbitalAssets.Data.authorRadius;
        Root = new GameObject("Orbital Cannon • visual only");
        Root.transform.SetParent(parent, false);
        Root.transform.position = point;
        layers = new Quads[2][];
        for (int inv = 0; inv < 2; inv++) {
            layers[inv] = new Quads[LayerCount];
            for (int l = 0; l < LayerCount; l++) layers[inv][l] = new Quads();
        }
        // Every random layout value comes from one System.Random seeded here, drawn in a fixed
        // order. The same seed gives the same layout, but reordering these loops changes it.
        RandomState state;
        state.random = new System.Random(seed);
        // Twelve puffs spaced evenly (about 0.52 rad apart) with up to ±0.2 rad of jitter, so the
        // dust ring stays even but irregular.
        for (int i = 0; i < puffs.Length; i++) {
            puffs[i] = new Puff {
                Angle = i * Mathf.PI * 2f / puffs.Length + Range(-0.2f, 0.2f, ref state),
                Out = Range(1.6f, 2.6f, ref state),
                Size = Range(0.6f, 1f, ref state),
                Spin = Range(0f, 6.28f, ref state)
            };
        }

        for (int i = 0; i < shards.Length; i++) {
            // Indices 16 to 29 are the 14 embers: faster, lower-arcing and smaller than the first
            // 16 debris shards. Build also gives them a shorter life.
            bool ember = i >= 16;
            shards[i] = new Shard {
                Angle = Range(0f, 6.28f, ref state),
                Ember = ember,
                Speed = ember ? Range(3.5f, 6.5f, ref state) : Range(2.5f, 5f, ref state),
                Up = ember ? Range(3f, 6f, ref state) : Range(4f, 7.5f, ref state),
                Size = ember ? Range(0.08f, 0.12f, ref state) : Range(0.1f, 0.2f, ref state)
            };
        }

        for (int i = 0; i < sparks.Length; i++) {
            sparks[i] = new Spark {Offset = Range(0f, .3f, ref state), Period = Range(.24f, .37f, ref state)};
        }

        // Crown ribbon angles, spaced evenly around the beam with ±0.15 rad of jitter.
        for (int i = 0; i < crown.Length; i++) crown[i] = i * Mathf.PI * 2f / crown.Length + Range(-0.15f, 0.15f, ref state);
        // Thin red streaks offset 0.6 to 1.5 units from the beam axis. On delays their appearance
        // after the beam lands, and Off sets how early before BeamEnd they begin to fade.
        for (int i = 0; i < rays.Length; i++) {
            float angle = i * Mathf.PI * 2f / rays.Length + Range(-0.3f, 0.3f, ref state);
            float distance = Range(0.6f, 1.5f, ref state);
            rays[i] = new Ray {
                Offset = new Vector2(Mathf.Cos(angle) * distance, Mathf.Sin(angle) * distance),
                Width = Range(0.02f, 0.04f, ref state),
                On = Range(0.03f, 0.2f, ref state),
                Off = Range(0.4f, 0.75f, ref state)
            };
        }

        // The mask may be null, hence the null-conditional calls here and in Dispose.
        mask = ArenaSpellSimulation.Mask(parent.gameObject.scene);
        mask?.Add(this);
        UnitEditorManager manager = parent.GetComponentInParent<UnitEditorManager>();
        // Reads the editor's private camera field through reflection. If no UnitEditorManager is
        // found, or the value is not a Camera, editorCamera stays null and only session cameras
        // draw the effect.
        if (manager) editorCamera = AccessTools.Field(typeof(UnitEditorManager), "m_Camera").GetValue(manager) as Camera;
        // A static event: Dispose must remove this handler, otherwise the event keeps this
        // instance reachable and it keeps drawing.
        Camera.onPreCull += BeforeCamera;
    }

    /// <summary>
    /// No geometry work happens here; meshes are rebuilt lazily per camera in BeforeCamera.
    /// </summary>
    internal void Draw(double time) {
        age = Math.Max(0, time);
    }

    /// <summary>
    /// Runs for every camera in the scene. With a session, only cameras it uses are accepted.
    /// Without one, only the editor camera is; all others return early.
    /// </summary>
    void BeforeCamera(Camera camera) {
        if (disposed || !Root || !Root.activeInHierarchy || !camera) return;
        int inv;
        if (session) {
            if (!session.UsesCamera(camera)) return;
            inv = camera == session.CameraForSide(0) ? 0 : 1;
        } else if (camera == editorCamera) {
            inv = 0;
        } else return;
        Build(layers[inv], camera, age);
        // Build makes vertices relative to the strike point, and this translation places them in
        // the world.
        var matrix = Matrix4x4.Translate(point);
        for (int i = 0; i < LayerCount; i++) {
            if (!layers[inv][i].Empty)
                Graphics.DrawMesh(layers[inv][i].Mesh, matrix, ArenaOrbitalAssets.Materials[i],
                    0, camera, 0, null, ShadowCastingMode.Off, false);
        }
    }

    /// <summary>
    /// Smoothstep from e0 to e1. If e1 &lt;= e0 it becomes a hard step at e1. Example: e0=0,
    /// e1=0.27, x=0.135 gives k=0.5 and a result of 0.5·0.5·(3−1)=0.5.
    /// </summary>
    static float Smooth(double e0, double e1, double x) {
        if (e1 <= e0) return x >= e1 ? 1 : 0;
        float k = Mathf.Clamp01((float) ((x - e0) / (e1 - e0)));
        return k * k * (3 - 2 * k);
    }

    /// <summary>
    /// Unclamped: callers keep k in 0..1 by passing Smooth results.
    /// </summary>
    static float Lerp(float a, float b, float k) => a + (b - a) * k;

    /// <summary>
    /// Clears every layer, appends quads for each phase that is active at t, then uploads all
    /// layers. The phases are the warning disc before Delay, the targeting line between WarningTime
    /// and Delay, and the beam from Delay until 0.6 after BeamEnd. Impact flash, ripple, dust,
    /// debris and ground dimming follow.
    /// </summary>
    void Build(Quads[] q, Camera camera, double t) {
        foreach (Quads b in q) b.Clear();
        double statementEnd = clock.Delay;
        double beamEnd = clock.BeamEnd;
        // Time by which the beam and its glow have fully faded.
        double fade = beamEnd + 0.6;
        float k = scale;
        float sky = ArenaOrbitalAssets.Data.skyHeight;

        Vector3 toCamera = camera.transform.position - point;
        toCamera.y = 0;
        // Horizontal axis perpendicular to the camera direction, so vertical strips turn toward
        // the camera about the Y axis. If the camera is almost straight above the point
        // (horizontal distance under 0.01), world right is used instead.
        Vector3 right = toCamera.sqrMagnitude > 1e-4f ? Vector3.Cross(Vector3.up, toCamera.normalized) : Vector3.right;
        Vector3 cameraRight = camera.transform.right;
        Vector3 cameraUp = camera.transform.up;

        // Warning opacity fades in over the first 0.27 and out between Delay+0.03 and Delay+0.17.
        float edge = Smooth(0, 0.27, t) * (1 - Smooth(statementEnd + 0.03, statementEnd + 0.17, t));
        if (edge > 0) {
            // The disc starts 35% oversize, tightens to 0.96 by 0.3 and settles at 1 by 0.43.
            float spread = t < 0.3 ? Lerp(1.35f, 0.96f, Smooth(0, 0.3, t)) : Lerp(0.96f, 1, Smooth(0.3, 0.43, t));
            // Spin phase that accelerates toward Delay. The divisor is at least 0.2, so a very
            // short Delay cannot make it explode.
            float rotor = (float) (t * 1.6 + t * t * 2.2 / Math.Max(0.2, statementEnd));
            // Brightness pulses between 0.56 and 1.0, plus up to 0.25 extra in the last 0.4 before
            // Delay.
            float bm = 0.78f + 0.22f * Mathf.Sin(rotor * Mathf.PI * 2) +
                       0.25f * Smooth(statementEnd - 0.4, statementEnd, t);
            var colour = new Color(bm, bm, bm, edge);
            Ground(q[(int) ArenaOrbitalAssets.Layer.Disc], Vector3.zero, radius * spread, 0, colour);
            // The sweep shrinks from 0.7 to 0.25 of the disc. Max keeps the end from falling
            // before WarningTime; if Delay is short, Smooth degenerates to a step.
            float progress = Lerp(0.7f, 0.25f, Smooth(WarningTime, Math.Max(WarningTime, statementEnd - 0.1), t));
            Ground(q[(int) ArenaOrbitalAssets.Layer.Sweep], Vector3.zero, radius * spread * progress / 0.9f, 0, colour);
            Ground(q[(int) ArenaOrbitalAssets.Layer.Rotor], Vector3.zero, radius * spread, (float) (-t * Math.PI * 2 * 1.15),
                new Color(1, 1, 1, edge));
        }

        // The targeting line appears only when the warning window runs more than 0.05 past
        // WarningTime.
        if (t >= WarningTime && t < statementEnd && statementEnd > WarningTime + 0.05) {
            double createT = t - WarningTime;
            // Flicker during the first 0.2: time is cut into 30 slots per unit and every slot with
            // remainder 1 dims to alpha 0.25. Example: createT=0.04 gives slot 1, and 1 % 3 = 1,
            // so it is dimmed.
            bool createOff = createT < 0.2 && (int) (createT * 30) % 3 == 1;
            float tray = Lerp(0.065f, 0.13f, Smooth(statementEnd - 0.6, statementEnd, t));
            float trayAlpha = createOff ? 0.25f : 1;
            Strip(q[(int) ArenaOrbitalAssets.Layer.Pillar], Vector2.zero, 0, sky, tray, tray, 0.5f, 1, (float) t,
                new Color(1, 0.55f, 0.5f, trayAlpha), right);
            float cap = Lerp(0.22f, 0.55f, Smooth(WarningTime, statementEnd, t));
            Ground(q[(int) ArenaOrbitalAssets.Layer.Ground], Vector3.up * 0.01f, cap, 0,
                new Color(1, 0.3f, 0.25f, trayAlpha));
        }

        // Main beam phase, from impact until fade.
        if (t >= statementEnd && t < fade) {
            float appear = Smooth(statementEnd, statementEnd + 0.1, t);
            // The beam's lower end drops from sky height to the ground over 0.1. At the first
            // instant top equals bottom, so Strip draws nothing.
            float endness = sky * (1 - appear);
            // Width multiplier: it overshoots from 0.3 to 1.14 within 0.13, settles to 1 by 0.6,
            // then wobbles ±4% with period 0.67 until BeamEnd. After that it narrows to 0.7 and
            // then to 0.02 at fade.
            float pillar = t < statementEnd + 0.13 ? Lerp(0.3f, 1.14f, Smooth(statementEnd, statementEnd + 0.13, t)) :
                t < statementEnd + 0.6 ? Lerp(1.14f, 1, Smooth(statementEnd + 0.13, statementEnd + 0.6, t)) :
                t < beamEnd ? 1 + 0.04f * Mathf.Sin((float) ((t - statementEnd) / 0.67 * Math.PI * 2)) :
                t < beamEnd + 0.33 ? Lerp(1, 0.7f, Smooth(beamEnd, beamEnd + 0.33, t)) :
                Lerp(0.7f, 0.02f, Smooth(beamEnd + 0.33, fade, t));
            float pillarAlpha = 1 - Smooth(beamEnd + 0.27, fade, t);
            float expansion = (float) ((t - statementEnd) * 0.9);
            Quads beam = q[(int) ArenaOrbitalAssets.Layer.Pillar];
            // Five nested strips: wider ones are fainter, inner ones use the other half of the
            // texture's u range, and each scrolls faster than the one outside it.
            Strip(beam, Vector2.zero, endness, sky, 3.6f * k * pillar, 2 * k * pillar, 0, 0.5f, expansion,
                new Color(0.8f, 0.5f, 0.5f, 0.16f * pillarAlpha), right);
            Strip(beam, Vector2.zero, endness, sky, 2.16f * k * pillar, 1.35f * k * pillar, 0, 0.5f, expansion * 1.1f,
                new Color(1, 1, 1, 0.55f * pillarAlpha), right);
            Strip(beam, Vector2.zero, endness, sky, 1.08f * k * pillar, .8f * k * pillar, 0, .5f, expansion * 1.25f,
                new Color(1, 1, 1, .95f * pillarAlpha), right);
            Strip(beam, Vector2.zero, endness, sky, 0.437f * k * pillar, 0.38f * k * pillar, 0.5f, 1,
                expansion * 1.4f, new Color(1, 1, 1, pillarAlpha), right);
            Strip(beam, Vector2.zero, endness, sky, 0.299f * k * pillar, 0.26f * k * pillar, 0.5f, 1,
                expansion * 1.7f, new Color(1, 1, 1, pillarAlpha), right);
            foreach (Ray ray in rays) {
                // Each ray starts On after impact. Its fade begins (1−Off)·0.5 before BeamEnd and
                // only drops it to 40%; pillarAlpha and the fade cutoff finish it.
                double rayStart = statementEnd + ray.On, rayEnd = beamEnd - (1 - ray.Off) * 0.5;
                if (t < rayStart || t > fade) continue;
                float rayAlpha = 0.45f * Smooth(rayStart, rayStart + 0.1, t) * (1 - Smooth(rayEnd, rayEnd + 0.2, t) * 0.6f) * pillarAlpha;
                Strip(beam, ray.Offset * k, endness, sky, ray.Width * (1 + ray.Offset.magnitude * 0.5f), ray.Width,
                    0.5f, 1, expansion * 1.6f, new Color(1, 0.3f, 0.25f, rayAlpha), right);
            }

            // Shock rings, crown ribbons and sparks are drawn only while this is above zero, from
            // just after impact until 0.27 past BeamEnd.
            float pillarIn = Smooth(statementEnd, statementEnd + 0.07, t) * (1 - Smooth(beamEnd - 0.33, beamEnd + 0.27, t));
            if (pillarIn > 0) {
                float tr = (float) (t - statementEnd);
                Vector3 camToPoint = camera.transform.position - point;
                // Three rings offset by a third of a 0.45-long cycle. Each grows from 0.7 to 1.15
                // of 3k with alpha sin(ring·π), which is zero at both ends, and its rotation
                // changes each cycle.
                for (int wave = 0; wave < 3; wave++) {
                    float phase = tr / 0.45f + wave / 3f;
                    int cycle = Mathf.FloorToInt(phase);
                    float ring = phase - cycle;
                    Ground(q[(int) ArenaOrbitalAssets.Layer.Flash], Vector3.up * 0.045f, 3 * k * (.7f + .45f * ring),
                        wave * 2.1f + cycle * 1.7f, new Color(1, 1, 1, Mathf.Sin(ring * Mathf.PI) * pillarIn));
                }

                for (int i = 0; i < crown.Length; i++) {
                    float angle = crown[i];
                    float sway = 0.6f + 0.4f * Mathf.Sin(tr * 11 + i * 1.7f);
                    Vector3 side = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                    // Each crown ribbon runs from 0.9k to 1.9k out from the axis, rising 0.75
                    // units and scaled by the current beam width.
                    Vector3 inner = side * (0.9f * k * pillar), outer = side * (1.9f * k * pillar) + Vector3.up * (0.75f * pillar);
                    Ribbon(beam, inner, outer, 0.18f * k, 0.35f * k, 0, .5f,
                        -tr * 1.5f, -tr * 1.5f + 0.15f,
                        new Color(1, 0.5f, 0.4f, 0.6f * pillarIn * sway), camToPoint);
                }

                for (int i = 0; i < sparks.Length; i++) {
                    Spark spark = sparks[i];
                    // This local age hides the field of the same name. Each spark starts Offset
                    // after impact and relaunches every Period, and slot counts the launches.
                    float age = tr - spark.Offset;
                    if (age < 0) continue;
                    int slot = Mathf.FloorToInt(age / spark.Period);
                    float phase = age / spark.Period - slot;
                    // Integer hash of spark index and launch number, so each relaunch gets a new
                    // but repeatable direction, reach and height without using the seeded Random.
                    uint tag = (uint) (i * 73856093 ^ slot * 19349663);
                    // Direction 0 to 6.282 rad, reach 2.4k to 4.2k, and arc height 0.2 to 0.794,
                    // each taken from a different digit range of the tag.
                    float direction = (tag % 6283) / 1000f;
                    float spread = (2.4f + (tag / 6283 % 1000) / 1000f * 1.8f) * k;
                    float height = .2f + (tag / 6283000 % 100) / 100f * .6f;
                    Vector3 side = new Vector3(Mathf.Cos(direction), 0, Mathf.Sin(direction));
                    float distance = Mathf.Lerp(1 * k, spread, phase);
                    // The head moves from k out to the reach along a parabola, 4·phase·(1−phase),
                    // which peaks at phase 0.5 at a height of 0.15 plus the arc height.
                    Vector3 head = side * distance + Vector3.up * (.15f + height * 4 * phase * (1 - phase));
                    Vector3 realTail = head - side * (.5f * k) - Vector3.up * (height * (1 - 2 * phase) * .3f);
                    Ribbon(beam, realTail, head, .03f, .05f, .5f, 1, 0, .1f,
                        new Color(1, .45f, .3f, pillarIn * (1 - phase * phase)), camToPoint);
                }
            }

            float flash = Smooth(statementEnd, statementEnd + 0.07, t) *
                          (t < beamEnd ? 1 : Lerp(1, 0.8f, Smooth(beamEnd - 0.3, beamEnd, t))) * pillarAlpha;
            Ground(q[(int) ArenaOrbitalAssets.Layer.Ground], Vector3.up * 0.012f, 2.6f * k, 0,
                new Color(1, 0.35f, 0.28f, flash));
            Ground(q[(int) ArenaOrbitalAssets.Layer.Ground], Vector3.up * 0.014f, 1.1f * k, 0,
                new Color(1, 0.8f, 0.7f, flash * 0.8f));
        }

        // Bright burst for the first 0.33 after impact: a camera-facing card in layer 9 plus two
        // ground glows.
        if (t >= statementEnd && t < statementEnd + 0.33) {
            float appear = Smooth(statementEnd, statementEnd + 0.1, t);
            float size = Lerp(0.1f, 1.7f, appear) + 0.4f * Smooth(statementEnd + 0.1, statementEnd + 0.3, t);
            float alpha = Smooth(statementEnd - 0.03, statementEnd + 0.03, t) * (1 - Smooth(statementEnd + 0.13, statementEnd + 0.33, t));
            Card(q[9], Vector3.up * 0.5f, size * 1.5f * k, new Color(1, 0.85f, 0.8f, alpha), cameraRight, cameraUp);
            Ground(q[(int) ArenaOrbitalAssets.Layer.Ground], Vector3.up * 0.03f, size * 1.3f * k, 0,
                new Color(1, 0.9f, 0.85f, alpha));
            Ground(q[(int) ArenaOrbitalAssets.Layer.Ground], Vector3.up * 0.035f, size * 0.9f * k, 0,
                new Color(1, 1, 1, alpha));
        }

        // The ripple ring reaches 0.7 of the radius in 0.33, then 1.18 of the radius by 1.4,
        // fading as it goes.
        if (t >= statementEnd && t < statementEnd + 1.4) {
            float progress = t < statementEnd + 0.33 ? Lerp(0.5f, radius * 0.7f, Smooth(statementEnd + 0.03, statementEnd + 0.33, t)) :
                Lerp(radius * 0.7f, radius * 1.18f, Smooth(statementEnd + 0.33, statementEnd + 1.4, t));
            float alpha = Smooth(statementEnd, statementEnd + 0.07, t) *
                          (t < statementEnd + 0.8 ? Lerp(1, 0.7f, Smooth(statementEnd + 0.07, statementEnd + 0.8, t)) :
                              Lerp(0.7f, 0, Smooth(statementEnd + 0.8, statementEnd + 1.4, t)));
            Ground(q[(int) ArenaOrbitalAssets.Layer.Ripple], Vector3.up * 0.04f, progress, 0,
                new Color(1, 1, 1, alpha));
        }

        if (t >= statementEnd && t < fade + 0.2) {
            float dust = Smooth(statementEnd, statementEnd + 0.1, t) *
                         (t < beamEnd ? 1 : Lerp(0.7f, 0, Smooth(beamEnd, fade + 0.2, t)));
            float expansion = Smooth(statementEnd + 0.03, fade, t);
            float rise = Smooth(statementEnd + 0.03, statementEnd + 0.47, t);
            foreach (Puff puff in puffs) {
                // Puffs rise outward to 75% of their reach in about 0.44, then drift to the full
                // reach as expansion goes to 1.
                float distance = Lerp(0.6f, puff.Out * 0.75f, rise) + puff.Out * 0.25f * expansion;
                distance *= k;
                Vector3 position = new Vector3(Mathf.Cos(puff.Angle) * distance, 0.15f + 0.1f * expansion, Mathf.Sin(puff.Angle) * distance);
                float size = puff.Size * k * (t < statementEnd + 0.67 ? Lerp(0.5f, 1.2f, Smooth(statementEnd, statementEnd + 0.67, t)) : Lerp(1.2f, 1.7f, expansion));
                Ground(q[(int) ArenaOrbitalAssets.Layer.Dust], position, size, puff.Spin + (float) t * 0.3f,
                    new Color(1, 1, 1, dust));
            }
        }

        if (t >= statementEnd && t < statementEnd + 1.7) {
            float age = (float) (t - statementEnd - 0.03);
            if (age > 0) {
                foreach (Shard shard in shards) {
                    // Embers live 1 time unit and debris shards 1.4; a shard past its life is
                    // skipped.
                    float life = shard.Ember ? 1 : 1.4f;
                    if (age > life) continue;
                    // Ballistic height with 4.9 as half of 9.8 gravity, floored at 0.06 so shards
                    // rest on the ground. Example: Up=5 at age 0.5 gives 0.2+2.5−1.225=1.475.
                    float height = Mathf.Max(0.06f, 0.2f + shard.Up * age - 4.9f * age * age);
                    Vector3 position = new Vector3(Mathf.Cos(shard.Angle) * shard.Speed * age * k, height,
                        Mathf.Sin(shard.Angle) * shard.Speed * age * k);
                    float alpha = 1 - Smooth(life * 0.75f, life, age);
                    var colour = shard.Ember ? new Color(1, 0.35f, 0.12f, alpha) : new Color(0.45f, 0.12f, 0.06f, alpha);
                    Card(q[9], position, shard.Size * k * (shard.Ember ? 1 : 1.3f), colour, cameraRight, cameraUp);
                }
            }
        }

        // The ground dimming outlasts the beam, holding until 9 after fade and then fading over
        // 0.67.
        double reset = fade + 9;
        if (t >= statementEnd + 0.07 && t < reset + 0.67) {
            float dim = Smooth(statementEnd + 0.07, statementEnd + 0.2, t) * (t < beamEnd ? 0.9f : 1) *
                        (1 - Smooth(reset, reset + 0.67, t));
            Ground(q[(int) ArenaOrbitalAssets.Layer.BoatDim], Vector3.up * 0.005f, radius * 1.15f, 0,
                new Color(1, 1, 1, dim));
            // The shadow fades earlier than the dimming, between BeamEnd−0.33 and BeamEnd+0.83.
            float shade = Smooth(statementEnd + 0.07, statementEnd + 0.2, t) *
                          (1 - Smooth(beamEnd - 0.33, beamEnd + 0.83, t));
            Ground(q[(int) ArenaOrbitalAssets.Layer.BoatShadow], Vector3.up * 0.008f, radius * 1.15f, 0,
                new Color(1, 1, 1, shade));
        }

        // Every layer is uploaded, including empty ones, so geometry from the previous build is
        // removed.
        foreach (Quads layer in q) layer.Upload();
    }

    struct Puff { internal float Angle, Out, Size, Spin; }
    struct Shard { internal float Angle, Speed, Up, Size; internal bool Ember; }
    struct Ray { internal Vector2 Offset; internal float Width, On, Off; }

    /// <summary>
    /// Horizontal square with half-extent half, rotated by angle about Y, with UVs covering 0..1.
    /// </summary>
    static void Ground(Quads q, Vector3 centre, float half, float angle, Color color) {
        float cos = Mathf.Cos(angle) * half, sin = Mathf.Sin(angle) * half;
        Vector3 a = new Vector3(cos, 0, sin), b = new Vector3(-sin, 0, cos);
        q.Add(centre - a - b, centre - a + b, centre + a + b, centre + a - b,
            new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0), color);
    }

    /// <summary>
    /// Vertical quad from bottom to top, tapering from halfBottom to halfTop along the right axis.
    /// V is height/12 plus scroll, so the texture repeats every 12 units of height and slides as
    /// scroll grows.
    /// </summary>
    static void Strip(Quads q, Vector2 offset, float bottom, float top, float halfBottom, float halfTop,
        float u0, float u1, float scroll, Color color, Vector3 right) {
        if (top - bottom < 0.01f) return;
        Vector3 off = new Vector3(offset.x, 0, offset.y);
        float depth0 = bottom / 12f + scroll;
        float depth1 = top / 12f + scroll;
        q.Add(off + Vector3.up * bottom - right * halfBottom, off + Vector3.up * top - right * halfTop,
            off + Vector3.up * top + right * halfTop, off + Vector3.up * bottom + right * halfBottom,
            new Vector2(u0, depth0), new Vector2(u0, depth1), new Vector2(u1, depth1), new Vector2(u1, depth0), color);
    }

    /// <summary>
    /// Widens segment a–b perpendicular to both the segment and the view direction. eye is the
    /// camera position relative to the strike point, the same space as a and b. Segments pointing
    /// at the camera are skipped.
    /// </summary>
    static void Ribbon(Quads q, Vector3 a, Vector3 b, float halfA, float halfB, float u0, float u1,
        float v0, float v1, Color color, Vector3 eye) {
        Vector3 cross = Vector3.Cross(b - a, eye - (a + b) * 0.5f);
        if (cross.sqrMagnitude < 1e-8f) return;
        cross.Normalize();
        q.Add(a - cross * halfA, b - cross * halfB, b + cross * halfB, a + cross * halfA,
            new Vector2(u0, v0), new Vector2(u0, v1), new Vector2(u1, v1), new Vector2(u1, v0), color);
    }

    /// <summary>
    /// Camera-facing square built from the camera's right and up vectors.
    /// </summary>
    static void Card(Quads q, Vector3 centre, float half, Color color, Vector3 right, Vector3 up) {
        Vector3 r = right * half, u = up * half;
        q.Add(centre - r - u, centre - r + u, centre + r + u, centre + r - u,
            new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0), color);
    }

    /// <summary>
    /// Safe to call more than once thanks to the disposed flag; BeforeCamera also checks that flag.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        Camera.onPreCull -= BeforeCamera;
        mask?.Remove(this);
        foreach (Quads[] layer in layers) foreach (Quads q in layer) if (q.Mesh) Object.Destroy(q.Mesh);
        if (Root) Object.Destroy(Root);
    }

    /// <summary>
    /// One dynamic mesh fed from CPU-side lists. Build calls Clear, then Add any number of times,
    /// then Upload, each time a camera renders.
    /// </summary>
    sealed class Quads {
        /// <summary>
        /// HideAndDontSave meshes are not cleaned up with the scene, so Dispose destroys them
        /// explicitly.
        /// </summary>
        internal readonly Mesh Mesh = new Mesh {name = "Orbital Cannon layer", hideFlags = HideFlags.HideAndDontSave};
        readonly List<Vector3> points = new List<Vector3>();
        readonly List<Vector2> uv = new List<Vector2>();
        readonly List<Color> colors = new List<Color>();
        readonly List<int> indices = new List<int>();

        internal bool Empty => points.Count == 0;

        internal Quads() {
            Mesh.MarkDynamic();
        }

        internal void Clear() {
            points.Clear(); uv.Clear(); colors.Clear(); indices.Clear();
        }

        internal void Add(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud, Color color) {
            // Nearly invisible quads are dropped, so a layer whose quads are all faded stays Empty
            // and BeforeCamera skips its draw call.
            if (color.a <= 0.002f) return;
            int first = points.Count;
            points.Add(a); points.Add(b); points.Add(c); points.Add(d);
            uv.Add(ua); uv.Add(ub); uv.Add(uc); uv.Add(ud);
            colors.Add(color); colors.Add(color); colors.Add(color); colors.Add(color);
            // Two triangles, a-b-c and a-c-d, per quad.
            indices.Add(first); indices.Add(first + 1); indices.Add(first + 2);
            indices.Add(first); indices.Add(first + 2); indices.Add(first + 3);
        }

        internal void Upload() {
            Mesh.Clear();
            if (Empty) return;
            Mesh.SetVertices(points);
            Mesh.SetUVs(0, uv);
            Mesh.SetColors(colors);
            Mesh.SetTriangles(indices, 0);
            // A fixed box 40 wide and 44 tall, centred 20 units up, is set instead of computing
            // bounds from the vertices; culling uses this box.
            Mesh.bounds = new Bounds(Vector3.up * 20, new Vector3(40, 44, 40));
        }
    }
    struct Spark { internal float Offset, Period; }

    struct RandomState {
        public System.Random random;
    }

    /// <summary>
    /// Uniform value in [a, b), since NextDouble is below 1.
    /// </summary>
    static float Range(float a, float b, ref RandomState state) {
        return a + (float) state.random.NextDouble() * (b - a);
    }
}

/// <summary>
/// After MelneRen.OnDestroy, this postfix releases the shared orbital assets and the spell audio.
/// </summary>
[HarmonyPatch(typeof(MelneRen), "OnDestroy")]
static class ArenaOrbitalReleasePatch {
    static void Postfix() {
        ArenaOrbitalAssets.Release();
        ArenaSpellAudio.Release();
    }
}
