/*
 * Builds and animates a bomb spell's visuals under a parent transform: a scaled model holding the
 * shell, a bending fuse mesh, an ember and a spark mesh, plus a ground circle of the burst radius
 * and an explosion object. The constructor creates the parts and registers with a scene mask; if
 * any step throws, it disposes whatever was built and rethrows. Each frame, Draw reads a clock to
 * pose the falling model, bend and shorten the fuse, and move the ember and sparks. After the
 * burst it hides the model, fades the circle and hands drawing to the explosion. A static preview
 * draws the same circle through Graphics.DrawMesh without creating objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

internal sealed class ArenaBombVisual : IDisposable, IArenaSpellVisual
{
    private readonly Transform pose;
    private readonly Transform ember;
    private readonly GameObject sparks;
    private readonly Mesh sparkMesh;
    /// <summary>
    /// Eight sparks of six vertices each.
    /// </summary>
    private readonly UnityEngine.Vector3[] sparkVertices = new Vector3[48];
    private readonly GameObject model;
    private readonly Mesh fuse;
    private readonly Vector3[] fuseBaseVertices;
    private readonly Vector3[] fuseBaseNormals;
    private readonly Vector3[] fuseCenters;
    private readonly Vector3[] fuseVertices;
    private readonly Vector3[] fuseNormals;
    /// <summary>
    /// Starts far from any real flex so the first FlexFuse call is never skipped by its change
    /// threshold.
    /// </summary>
    private Vector3 lastFlex = new Vector3(99, 99, 99);
    private readonly Renderer circle;
    private readonly MaterialPropertyBlock block =
        new MaterialPropertyBlock();
    private readonly ArenaBombExplosion explosion;
    private readonly ArenaSpellUnitMask mask;
    private readonly Renderer[] renderers;
    private readonly float size;
    private readonly float radius;
    public GameObject Root { get; private set; }
    private bool disposed;

    public Bounds Bounds
    {
        get
        {
            // Starts as a thin box covering the burst circle at ground level, e.g. radius 2 gives
            // 4 by 0.05 by 4, then grows to cover each enabled renderer in an active hierarchy.
            Bounds result = new Bounds(
                Root.transform.position +
                    Vector3.up * 0.025f,
                new Vector3(radius * 2.0f, 0.05f,
                    radius * 2.0f));
            foreach (var renderer in renderers)
                if (renderer && renderer.enabled &&
                    renderer.gameObject.activeInHierarchy)
                    result.Encapsulate(renderer.bounds);
            return result;
        }
    }

    /// <param name="effectRadius">
    /// The simulation's already promoted radius.
    /// </param>
    internal ArenaBombVisual(
        Transform parent,
        Vector3 point,
        int side,
        float size,
        float? effectRadius = null)
    {
        ArenaBombAssets.Ensure();
        this.size = size;
        // Without a given radius it is derived from size, e.g. size 2 gives 2.43.
        radius = effectRadius ?? 1.215f * size;
        Root = new GameObject("A Bomb! spell");
        Root.transform.SetParent(parent, false);
        Root.transform.position = point;
        Root.transform.rotation = Quaternion.Euler(0,
            side == 0 ? 90.0f : -90.0f, 0);
        // Dispose null-checks each field, so it can clean up a half-built instance here.
        try
        {
            model = new GameObject("Falling bomb and fuse");
            pose = model.transform;
            pose.SetParent(Root.transform, false);
            pose.localScale = Vector3.one * (size * 0.36f);

            ArenaBombAssets.Part("Forged shell", pose,
                ArenaBombAssets.Hull.Mesh,
                ArenaBombAssets.Hull.BattleMaterials);

            // A copy, so per-instance vertex and index edits leave the shared asset mesh
            // untouched.
            fuse = Object.Instantiate(ArenaBombAssets.Fuse.Mesh);
            fuse.name = "Bomb burning braid";
            fuse.MarkDynamic();
            fuseBaseVertices = fuse.vertices;
            fuseBaseNormals = fuse.normals;
            fuseVertices = new Vector3[fuseBaseVertices.Length];
            fuseNormals = new Vector3[fuseBaseNormals.Length];
            int rings = ArenaBombAssets.Data.fuseRings,
                sides = ArenaBombAssets.Data.fuseSides;
            // One center per ring for three parts, each the average of that ring's vertices; ring
            // i owns vertices i*sides through i*sides+sides-1.
            fuseCenters = new Vector3[3 * rings];
            for (int i = 0; i < fuseCenters.Length; i++)
            {
                for (int s = 0; s < sides; s++)
                    fuseCenters[i] +=
                        fuseBaseVertices[i * sides + s];
                fuseCenters[i] /= sides;
            }
            // Lateral sway is the intended acceleration response. The
            // attachment keeps the braid visibly bound, so its mid-air
            // swing need not be constrained to the shell silhouette.
            var bounds = fuse.bounds;
            bounds.Expand(0.6f);
            fuse.bounds = bounds;
            ArenaBombAssets.Part("Shortening fuse", pose, fuse,
                ArenaBombAssets.Fuse.BattleMaterials);
            ember = ArenaBombAssets.Part("Contact-lit ember", pose,
                ArenaBombAssets.Ember,
                new[] { ArenaBombAssets.EmberMaterial }).transform;
            sparkMesh = new Mesh
            {
                name = "Bomb short fuse sparks",
                hideFlags = HideFlags.HideAndDontSave,
            };
            sparkMesh.MarkDynamic();
            int[] emberIndices =
                ArenaBombAssets.Ember.triangles;
            // The ember's triangles are repeated eight times, each copy offset by 6, so every
            // spark reuses the ember topology over its own six vertices; this relies on those
            // triangles indexing only vertices 0 to 5.
            int[] sparkIndices = new int[
                emberIndices.Length * 8];
            for (int i = 0; i < 8; i++)
                for (int s = 0; s < emberIndices.Length; s++)
                    sparkIndices[i * emberIndices.Length + s] =
                        emberIndices[s] + i * 6;
            // Vertices go in before triangles because Unity rejects triangle indices beyond the
            // current vertex count.
            sparkMesh.vertices = sparkVertices;
            sparkMesh.triangles = sparkIndices;
            sparks = ArenaBombAssets.Part("Short fuse sparks", pose,
                sparkMesh,
                new[] { ArenaBombAssets.EmberMaterial });

            GameObject blast = ArenaBombAssets.Part("Exact burst radius",
                Root.transform, ArenaBombAssets.Circle,
                new[] { ArenaBombAssets.CircleMaterial });
            blast.transform.localPosition = Vector3.up * 0.025f;
            blast.transform.localScale = Vector3.one * radius;
            circle = blast.GetComponent<Renderer>();
            // The explosion is centered 0.55 model units above the point, using the same size*0.36
            // scale as the model.
            explosion = new ArenaBombExplosion(Root.transform,
                point + Vector3.up * (0.55f * size * 0.36f),
                radius);
            renderers =
                Root.GetComponentsInChildren<Renderer>(true);
            mask = ArenaSpellSimulation.Mask(
                parent.gameObject.scene);
            // With no mask for the scene, registration is skipped; Dispose tolerates this the same
            // way.
            mask?.Add(this);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// -1 never matches a ring count, so the first Draw always writes the fuse index buffers.
    /// </summary>
    private int remainingSegments = -1;
    internal void Draw(ArenaBombClock clock, float interpolation)
    {
        double age = clock.VisualAge(interpolation);
        double source = clock.SourceSeconds(age);
        bool exploded = clock.Exploded;
        model.SetActive(!exploded);
        double postStrike = Math.Max(0, age - clock.Burst);
        // Before the burst the circle holds alpha 0.78; afterwards it falls linearly to zero over
        // 0.22 s, e.g. 0.11 s after gives 0.5, and at zero the renderer is disabled.
        float fade = exploded
            ? Mathf.Clamp01(1 - (float)postStrike / 0.22f)
            : 0.78f;
        block.SetColor("_Color", new Color(1.0f, 0.78f, 0.32f, fade));
        circle.SetPropertyBlock(block);
        circle.enabled = fade > 0;
        if (exploded)
        {
            explosion.Draw((float)postStrike);
            return;
        }

        double axisAge = clock.BodySourceSeconds(age);
        ArenaBombAssets.Pose(axisAge,
            out Vector3 deviation, out Quaternion attitude);
        pose.localPosition = deviation * size;
        pose.localRotation = attitude;
        Vector3 flex = ArenaBombAssets.Flex(axisAge);
        FlexFuse(flex);
        bool contact = age >= clock.Contact;
        // Stays 1 until contact, since a negative elapsed time clamps, then burns down over 1.7333
        // s divided by AttackSpeed; e.g. AttackSpeed 2 and 0.4333 s after contact gives 0.5.
        float fraction = Mathf.Clamp01(1.0f -
            (float)((age - clock.Contact) * clock.AttackSpeed /
                1.7333333333333334));
        // With 11 rings and fraction 0.5 this keeps 5 segments, each drawn with sides*6 indices
        // (two triangles per quad); the index buffers are rewritten only when this count changes.
        int usedRings = Mathf.Clamp(Mathf.CeilToInt(
            fraction * (ArenaBombAssets.Data.fuseRings - 1)), 0,
            ArenaBombAssets.Data.fuseRings - 1);
        if (usedRings != remainingSegments)
        {
            remainingSegments = usedRings;
            for (int part = 0; part < 3; part++)
                fuse.SetTriangles(
                    ArenaBombAssets.Fuse.Indices[part], 0,
                    usedRings * ArenaBombAssets.Data.fuseSides * 6,
                    part, false);
        }
        ember.gameObject.SetActive(contact);
        // Adds flex scaled by fraction squared, the same u-squared falloff FlexFuse applies, so
        // the ember stays on the bent fuse.
        Vector3 lower = ArenaBombAssets.FusePoint(fraction) +
            flex * (fraction * fraction);
        ember.localPosition = lower;
        // Pulses the ember by up to 10% at 71 radians per second of source time.
        ember.localScale = Vector3.one *
            (0.063f *
                (1 + 0.1f * Mathf.Sin((float)source * 71)));
        sparks.SetActive(contact);
        // The contact test in the loop condition leaves the vertices untouched before contact,
        // while the sparks object is inactive.
        for (int i = 0; contact && i < 8; i++)
        {
            const float phase = 0.618034f;
            // Each spark's life phase runs 0 to 1 and wraps 3.7 times per second; the golden-ratio
            // offset and golden-angle heading spread the eight sparks in time and around the fuse.
            float po = Mathf.Repeat(
                (float)(age - clock.Contact) * 3.7f + i * phase,
                1);
            float angle = i * 2.39996f;
            // A parabolic arc: outward 0.19*po and up 0.28*po - 0.22*po², so a spark rises and
            // then starts to fall.
            Vector3 origin = lower + new Vector3(
                Mathf.Cos(angle) * 0.19f * po,
                0.28f * po - 0.22f * po * po,
                Mathf.Sin(angle) * 0.19f * po);
            for (int q = 0; q < 6; q++)
            {
                Vector3 n = q switch
                {
                    0 => Vector3.up,
                    1 => Vector3.down,
                    2 => Vector3.left,
                    3 => Vector3.right,
                    4 => Vector3.forward,
                    _ => Vector3.back,
                };
                // Six tips along the axes, stretched vertically, that shrink to a point as po
                // nears 1.
                sparkVertices[i * 6 + q] = origin + Vector3.Scale(n,
                    new Vector3(0.008f, 0.032f, 0.008f)) * (1 - po);
            }
        }
        if (contact)
        {
            sparkMesh.vertices = sparkVertices;
            sparkMesh.RecalculateBounds();
        }
    }

    private void FlexFuse(Vector3 flex)
    {
        // Skips rebuilding when flex moved less than 1e-5 units since the last upload.
        if ((flex - lastFlex).sqrMagnitude < 1e-10f) return;
        lastFlex = flex;
        int rings = ArenaBombAssets.Data.fuseRings;
        int sides = ArenaBombAssets.Data.fuseSides;
        for (int part = 0; part < 3; part++)
            for (int ring = 0; ring < rings; ring++)
            {
                int index = part * rings + ring;
                int from = part * rings + Mathf.Max(0, ring - 1);
                int to = part * rings + Mathf.Min(rings - 1, ring + 1);
                // u runs 0 at the first ring to 1 at the last, so the base stays put and the tip
                // takes the full flex; e.g. with 5 rings, ring 2 has u 0.5 and moves 0.25*flex.
                float u = (float)ring / (rings - 1);
                float uFrom = (float)(from - part * rings) / (rings - 1);
                float uTo = (float)(to - part * rings) / (rings - 1);
                // Rotates the ring from its rest tangent, taken between its neighbors and clamped
                // at the ends, to the bent tangent, so cross-sections follow the curve; for ring 2
                // of 5 the tangent gains flex*(0.5625-0.0625).
                Quaternion twist = Quaternion.FromToRotation(
                    fuseCenters[to] - fuseCenters[from],
                    fuseCenters[to] - fuseCenters[from] +
                        flex * (uTo * uTo - uFrom * uFrom));
                Vector3 deflected = fuseCenters[index] + flex * (u * u);
                for (int side = 0; side < sides; side++)
                {
                    int i = index * sides + side;
                    fuseVertices[i] = deflected + twist *
                        (fuseBaseVertices[i] - fuseCenters[index]);
                    // Normals are only rotated, since the shift does not change their direction.
                    fuseNormals[i] = twist * fuseBaseNormals[i];
                }
            }
        fuse.vertices = fuseVertices;
        fuse.normals = fuseNormals;
    }

    public void Dispose()
    {
        // Repeat calls do nothing, so the constructor's catch and a later owner call can both
        // reach here.
        if (disposed) return;
        disposed = true;
        mask?.Remove(this);
        explosion?.Dispose();
        if (fuse) Object.Destroy(fuse);
        if (sparkMesh) Object.Destroy(sparkMesh);
        if (Root)
        {
            // Deactivated first because Object.Destroy takes effect only at the end of the frame.
            Root.SetActive(false);
            Object.Destroy(Root);
            Root = null;
        }
    }
}

internal static class ArenaBombPreview
{
    /// <summary>
    /// Draws only for the given camera and only for the current frame, so it must be called every
    /// frame the preview should show; side 0's session camera uses layer 30 and any other camera
    /// uses 30 plus side.
    /// </summary>
    internal static void Draw(Camera camera, int side,
        Landfall.TABS.UnitBlueprint bp, Vector3 point)
    {
        float radius = ArenaCardStats.Radius(bp);
        block.SetColor("_Color",
            new Color(1.0f, 0.8f, 0.4f, 0.75f));
        Graphics.DrawMesh(ArenaBombAssets.Circle,
            Matrix4x4.TRS(point + Vector3.up * 0.025f,
                Quaternion.identity,
                Vector3.one * radius),
            ArenaBombAssets.CircleMaterial,
            camera == ArenaSession.Current?.CameraForSide(0) ?
                30 : 30 + side,
            camera, 0,
            block, ShadowCastingMode.Off, false);
    }

    /// <summary>
    /// One block shared by every call; the color is set before each draw.
    /// </summary>
    private static readonly MaterialPropertyBlock block =
        new MaterialPropertyBlock();
}
