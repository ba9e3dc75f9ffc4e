/*
 * Draws a lightning spell three ways: a thrown orb that arcs from start to impact and leaves a
 * trail, a flash and a fading ground scorch; authored current paths over a struck unit or
 * building; and an animated placement preview. Each keeps an ArenaLightningLines mesh and rebuilds
 * it with Begin, Segment calls and Upload only when a 30-per-second tick changes, so faster frame
 * rates reuse the last upload. ArenaLightningVisual derives every pose from the Bolt's clock, so
 * Draw can take any time value rather than stepping frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;


// ---------------------------------------------------- Lightning projectile

internal sealed class ArenaLightningVisual : IDisposable, IArenaSpellVisual
{
    /// <summary>
    /// Supplies start, impact point, radius, size, tower footprints and the Delay, Flight and
    /// Impact times that every pose is derived from.
    /// </summary>
    readonly ArenaLightningSystem.Bolt bolt;
    readonly Transform core, flash;
    /// <summary>
    /// True while the orb or the impact flash is shown; the scorch and line currents do not count.
    /// </summary>
    internal bool SolidVisible =>
        (coreRenderer && coreRenderer.gameObject.activeInHierarchy) ||
        (flashRenderer && flashRenderer.gameObject.activeInHierarchy);
    readonly Renderer coreRenderer, flashRenderer, scorchRenderer;
    readonly ArenaLightningLines lines =
        new ArenaLightningLines("Lightning projectile, trail and impact current");
    readonly Mesh scorch;
    readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    readonly MaterialPropertyBlock plasmaBlock = new MaterialPropertyBlock();
    readonly ArenaSpellUnitMask mask;
    bool registered;
    /// <summary>
    /// Set once by Arc: distance is the horizontal start-to-impact length and peak the extra height
    /// added at mid-flight.
    /// </summary>
    float distance, peak;
    /// <summary>
    /// Starts at int.MinValue so the first Draw rebuilds the lines.
    /// </summary>
    int tick = int.MinValue;
    public GameObject Root { get; private set; }
    public Bounds Bounds
    {
        get
        {
            // The base box covers the ground area, 2*Radius wide and .3 tall, centered .1 above
            // the impact point. It grows to hold whichever parts are shown and the line mesh once
            // it has vertices.
            Bounds b = new Bounds(bolt.Point + Vector3.up * .1f,
                new Vector3(bolt.Radius * 2, .3f, bolt.Radius * 2));
            if (coreRenderer && coreRenderer.gameObject.activeInHierarchy)
                b.Encapsulate(coreRenderer.bounds);
            if (flashRenderer && flashRenderer.gameObject.activeInHierarchy)
                b.Encapsulate(flashRenderer.bounds);
            if (lines.Mesh.vertexCount > 0) b.Encapsulate(lines.Mesh.bounds);
            return b;
        }
    }
    internal ArenaLightningVisual(Transform parent,
        ArenaLightningSystem.Bolt bolt)
    {
        this.bolt = bolt;
        Arc();
        mask = ArenaSpellSimulation.Mask(parent.gameObject.scene);
        Root = new GameObject("Lightning Ball cast — no combat actor");
        Root.transform.SetParent(parent, false);
        // Root sits at the world origin without rotation because the scorch vertices and all line
        // points are computed in world coordinates.
        Root.transform.position = Vector3.zero;
        Root.transform.rotation = Quaternion.identity;
        // If building any part throws, Dispose destroys what was made so far and the exception is
        // rethrown.
        try
        {
            core = ArenaBombAssets.Part("Flowing plasma", Root.transform,
                ArenaLightningAssets.Core, ArenaLightningAssets.BattlePlasma)
                .transform;
            coreRenderer = core.GetComponent<Renderer>();
            ArenaBombAssets.Part("Batched living current", Root.transform,
                lines.Mesh, ArenaLightningAssets.Flying);
            flash = ArenaBombAssets.Part("Brief electric impact",
                Root.transform, ArenaLightningAssets.Core,
                ArenaLightningAssets.Flash).transform;
            flashRenderer = flash.GetComponent<Renderer>();
            // Scorch vertices are placed at absolute terrain height.
            scorch = UnityEngine.Object.Instantiate(ArenaLightningAssets.Scorch);
            scorch.name = "Lightning projected scorch";
            // The scorch mesh is a copy, so rewriting its vertices leaves the shared asset intact.
            Vector3[] v = scorch.vertices;
            for (int i = 0; i < v.Length; i++)
            {
                // Vertex x and z act as a unit footprint scaled by Radius around the impact point,
                // so a vertex at x=1 lands Radius to the side.
                float x = bolt.Point.x + v[i].x * bolt.Radius;
                float z = bolt.Point.z + v[i].z * bolt.Radius;
                v[i] = Floor(x, z, .025f);
            }
            scorch.vertices = v;
            scorch.RecalculateBounds();
            scorchRenderer = ArenaBombAssets.Part("Feathered ground burn",
                Root.transform, scorch, ArenaLightningAssets.Ground)
                .GetComponent<Renderer>();
        }
        catch { Dispose(); throw; }
    }
    /// <summary>
    /// Returns the terrain point under (x, z) raised by lift, which lets the scorch and ground
    /// spokes hug the ground.
    /// </summary>
    internal static Vector3 Floor(float x, float z, float lift)
    {
        return new Vector3(x, ArenaSpellPlacement.Height(x, z) + lift, z);
    }
    Vector3 End => bolt.Point + Vector3.up * (.75f * bolt.Size);
    /// <summary>
    /// f is the elapsed fraction of the flight, clamped so earlier times sit at Start and later
    /// ones at End. The term 4*peak*f*(1-f) is zero at both ends and equals peak at f=.5; with peak
    /// 3 it adds 2.25 at f=.25.
    /// </summary>
    Vector3 Position(double flightTime)
    {
        float f = Mathf.Clamp01((float)(flightTime / bolt.Clock.Flight));
        return Vector3.Lerp(bolt.Start, End, f) + Vector3.up *
            (4 * peak * f * (1 - f));
    }
    // Raise the arc's peak so the projectile clears any tower it crosses.
    void Arc()
    {
        Vector2 s = new Vector2(bolt.Start.x, bolt.Start.z);
        Vector2 d = new Vector2(bolt.Point.x, bolt.Point.z) - s;
        distance = d.magnitude;
        // The default height grows with range: 20 units gives 3.6, while 5 units gives .9, raised
        // to the 1.4 floor. A near-zero distance stops here with that default.
        peak = Mathf.Clamp(distance * .18f, 1.4f, 7);
        if (distance < .01f) return;
        // Footprints are widened by the orb's scaled core radius plus a margin so the orb's body,
        // not only its center, passes over.
        float pad = ArenaLightningAssets.Data.coreRadius * bolt.Size * 1.4f
            + .35f;
        foreach (Bounds b in bolt.Towers)
        {
            Vector2 min = new Vector2(b.min.x - pad, b.min.z - pad);
            Vector2 max = new Vector2(b.max.x + pad, b.max.z + pad);
            // A tower that contains either end of the path does not raise the arc.
            if (Inside(s, min, max) || Inside(s + d, min, max)) continue;
            // Slab test: near and far narrow to the fraction range of the path inside both the x
            // and z slabs. An axis with no movement either lies inside its slab or rules the tower
            // out, and near >= far means a miss.
            float near = 0, far = 1;
            bool hit = true;
            for (int a = 0; a < 2; a++)
            {
                if (Mathf.Abs(d[a]) < 1e-5f)
                { if (s[a] < min[a] || s[a] > max[a]) { hit = false; break; } }
                else
                {
                    float t0 = (min[a] - s[a]) / d[a];
                    float t1 = (max[a] - s[a]) / d[a];
                    near = Mathf.Max(near, Mathf.Min(t0, t1));
                    far = Mathf.Min(far, Mathf.Max(t0, t1));
                }
            }
            if (!hit || near >= far) continue;
            float top = b.max.y + pad;
            // At entry and exit the arc height is the straight line plus 4*peak*f*(1-f), so peak
            // rises to (top - line)/(4f(1-f)). Clamping f to .04-.96 keeps that divisor at least
            // .1536 near the ends.
            foreach (float u in new float[] { near, far })
            {
                float f = Mathf.Clamp(u, .04f, .96f);
                peak = Mathf.Max(peak,
                    (top - Mathf.Lerp(bolt.Start.y, End.y, u)) /
                    (4 * f * (1 - f)));
            }
        }
        peak = Mathf.Min(peak, 9f);
    }
    static bool Inside(Vector2 p, Vector2 min, Vector2 max)
    {
        return p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y;
    }

    internal void Draw(double time)
    {
        if (!Root) return;
        // age counts from launch and post from impact; each is negative before its moment.
        float age = (float)(time - bolt.Clock.Delay);
        float post = (float)(time - bolt.Clock.Impact);
        bool flying = age >= 0 && post < 0;
        core.gameObject.SetActive(flying);
        if (flying)
        {
            core.position = Position(age);
            // The orb spins 13 and 37 degrees per second and pulses 1.8% in scale once per second.
            core.rotation = Quaternion.Euler(13 * age, 37 * age, 0);
            core.localScale = Vector3.one * bolt.Size * (1 +
                .018f * Mathf.Sin(age * Mathf.PI * 2));
            ArenaLightningAssets.Animate(plasmaBlock, age);
            coreRenderer.SetPropertyBlock(plasmaBlock);
        }
        bool scar = post >= 0;
        // Mask registration happens once, on the first Draw; Dispose removes it only if it
        // happened.
        if (!registered) { mask?.Add(this); registered = true; }
        scorchRenderer.gameObject.SetActive(scar);
        if (scar)
        {
            // Scorch alpha falls linearly from 1 at impact to 0 at 3.6 s, for example .5 at 1.8 s.
            block.SetColor("_Color", new Color(1, 1, 1,
                Mathf.Clamp01(1 - post / 3.6f)));
            scorchRenderer.SetPropertyBlock(block);
        }
        // The flash lasts .16 s. Its scale follows a half sine that peaks at 1.35*Size at .08 s,
        // while its alpha fades to 0. The shared block gets its color set again before each
        // SetPropertyBlock.
        bool light = scar && post < .16f;
        flash.gameObject.SetActive(light);
        if (light)
        {
            flash.position = bolt.Point + Vector3.up * .5f * bolt.Size;
            flash.localScale = Vector3.one * bolt.Size *
                Mathf.Sin(Mathf.PI * post / .16f) * 1.35f;
            block.SetColor("_Color", new Color(.65f, .9f, 1, Mathf.Clamp01(
                1 - post / .16f)));
            flashRenderer.SetPropertyBlock(block);
        }
        // The steps below rebuild the line mesh only when the 30-per-second tick changes; between
        // ticks the last upload stays on screen.
        int quantized = (int)Math.Floor(time * 30);
        if (quantized == tick) return;
        tick = quantized;
        lines.Begin();
        if (flying)
            ArenaLightningAssets.AppendOrb(lines, age, Position(age), bolt.Size);
        // The trail runs back .7 s of flight time from the orb and lasts .7 s past impact. With
        // Flight 2 and age 1 it samples from 1.0 back to .3; at age 2.5, from is held at 2 while
        // to is 1.8, so it shrinks toward the impact.
        if (age > 0 && post < .7)
        {
            double from = Math.Min(age, bolt.Clock.Flight);
            double to = Math.Max(0, age - .7);
            for (int bundle = 0; bundle < 5; bundle++)
            {
                Vector3 previous = Position(from);
                for (int s = 1; s <= 48; s++)
                {
                    float f = s / 48f;
                    // Math.Min(to, from) keeps the samples from running ahead of from.
                    double clock = from + (Math.Min(to, from) - from) * f;
                    Vector3 point = Position(clock);
                    float seed = (float)clock * 27.3f + bundle * 1.8f;
                    // Jitter scales with sin(pi*f), so each strand meets the path at both ends,
                    // and each bundle's seed offset makes five distinct strands.
                    point += new Vector3(Mathf.Sin(seed), Mathf.Sin(seed * 1.3f),
                        Mathf.Cos(seed * 1.7f)) *
                        (.13f * Mathf.Sin(Mathf.PI * f) * bolt.Size);
                    Color c = (bundle % 2 == 0)
                        ? new Color(.35f, .8f, 1, 1)
                        : new Color(.03f, .42f, 1, 1);
                    // Alpha fades toward the tail and, after impact, reaches zero at .7 s. Width
                    // tapers by (1-f)^1.6, and the first two bundles are thicker.
                    c.a = (1 - f) * .65f * Mathf.Clamp01((float)
                        ((.7 - Math.Max(0, post)) / .7));
                    lines.Segment(previous, point,
                        (bundle < 2 ? .065f : .03f) * bolt.Size *
                        Mathf.Pow(1 - f, 1.6f), c);
                    previous = point;
                }
            }
        }
        if (scar)
        {
            // Thirteen ground spokes of 12 segments start .18 from the center and end at .18 plus
            // 0.6 to 2.4 times Size, with the length set per spoke by sin(i*5.7). Their angle
            // wobbles up to .075 radians over time, and points are draped .045 above the terrain.
            float ring = Mathf.Clamp01(1 - post / 3.6f);
            for (int i = 0; i < 13; i++)
            {
                float angle = i * Mathf.PI * 2 / 13;
                Vector3 last = Floor(bolt.Point.x +
                    Mathf.Cos(angle) * .18f,
                    bolt.Point.z + Mathf.Sin(angle) * .18f, .045f);
                for (int s = 1; s < 13; s++)
                {
                    float reach = (.18f + (1.5f + .9f * Mathf.Sin(i * 5.7f)) *
                        s / 12) * bolt.Size;
                    float a = angle + .075f *
                        Mathf.Sin(s * 7.1f + i * 3.7f + post * 28);
                    Vector3 next = Floor(
                        bolt.Point.x + Mathf.Cos(a) * reach,
                        bolt.Point.z + Mathf.Sin(a) * reach, .045f);
                    lines.Segment(last, next, .027f * bolt.Size,
                        new Color(.45f, .8f, 1, ring * (.6f +
                            .25f * Mathf.Sin(s - post * 22))));
                    last = next;
                }
            }
            // For the first .22 s, nine arcs leap from just above the center out to bolt.Radius in
            // a half-sine hump up to .5 high, fading to zero by .22 s.
            if (post < .22f)
                for (int i = 0; i < 9; i++)
                {
                    float angle = i * Mathf.PI * 2 / 9;
                    Vector3 last = bolt.Point + Vector3.up * .12f;
                    for (int s = 1; s <= 15; s++)
                    {
                        float f = s / 15f;
                        Vector3 next = bolt.Point + new Vector3(
                            Mathf.Cos(angle) * f * bolt.Radius,
                            .12f + Mathf.Sin(Mathf.PI * f) * .5f +
                            Mathf.Sin(s * 13f + i) * .07f,
                            Mathf.Sin(angle) * f * bolt.Radius);
                        lines.Segment(last, next, .054f * bolt.Size,
                            new Color(.65f, .93f, 1, 1 - post / .22f));
                        last = next;
                    }
                }
        }
        lines.Upload();
    }

    /// <summary>
    /// Draws the flat area circle of the card's radius for one camera: layer 30 for side 0's
    /// camera, otherwise 30 plus side.
    /// </summary>
    internal static void Preview(Camera camera, int side,
        UnitBlueprint bp, Vector3 point)
    {
        float radius = ArenaCardStats.Radius(bp);
        Graphics.DrawMesh(
            ArenaLightningAssets.Circle,
            Matrix4x4.TRS(point + Vector3.up * .035f, Quaternion.identity,
                Vector3.one * radius),
            ArenaLightningAssets.Area,
            camera == ArenaSession.Current?.CameraForSide(0)
                ? 30
                : 30 + side,
            camera, 0, null, UnityEngine.Rendering.ShadowCastingMode.Off,
            false);
    }
    /// <summary>
    /// Repeat calls are harmless for the mask and Root: registered and Root are cleared here.
    /// </summary>
    public void Dispose()
    {
        if (registered) mask?.Remove(this);
        registered = false;
        lines.Dispose();
        if (scorch) UnityEngine.Object.Destroy(scorch);
        if (Root) UnityEngine.Object.Destroy(Root);
        Root = null;
    }
}

// ------------------------------------------------ Authored receiver state

internal sealed class ArenaLightningReceiver : IDisposable
{
    /// <summary>
    /// Per-limb box: anchor transform, plus center and half-size in the anchor's unscaled local
    /// frame.
    /// </summary>
    struct Part
    {
        internal Transform Anchor;
        internal Vector3 Center, Radius;
    }

    readonly Dictionary<string, Part> parts = new Dictionary<string, Part>();
    readonly Unit unit;
    readonly ArenaTower tower;
    readonly ArenaPlaceableBuilding building;
    readonly GameObject root;
    readonly ArenaLightningLines lines;
    int tick = -1;

    internal ArenaLightningReceiver(Unit unit, ArenaTower tower,
        ArenaPlaceableBuilding building, Rigidbody[] bodies)
    {
        this.unit = unit;
        this.tower = tower;
        this.building = building;
        lines = new ArenaLightningLines("Authored electrocution paths");
        root = ArenaBombAssets.Part("Active electrocution", unit.transform,
            lines.Mesh, ArenaLightningAssets.Current);
        // Towers and buildings use their body bounds in Draw, so no limbs are measured.
        if (tower || building) return;
        Add("chest", unit.data.torso, new Vector3(.30f, .30f, .24f));
        Add("head", unit.data.head, new Vector3(.24f, .19f, .24f));
        Add("left arm", unit.data.leftHand, new Vector3(.15f, .25f, .15f));
        Add("right arm", unit.data.rightHand, new Vector3(.15f, .25f, .15f));
        Add("left leg", unit.data.legLeft, new Vector3(.14f, .30f, .17f));
        Add("right leg", unit.data.legRight, new Vector3(.14f, .30f, .17f));
        // When the torso gave no part, the main rig stands in with a taller box; back and escaping
        // fork then reuse the chest box.
        if (!parts.ContainsKey("chest"))
            Add("chest", unit.data.mainRig.transform,
                new Vector3(.30f, .45f, .25f));
        if (parts.TryGetValue("chest", out Part chest))
        {
            parts["back"] = chest;
            parts["escaping fork"] = chest;
        }
    }
    void Add(string name, Transform anchor, Vector3 fallback)
    {
        if (!anchor) return;
        Matrix4x4 toWorld = Matrix4x4.TRS(anchor.position, anchor.rotation,
            Vector3.one);
        Matrix4x4 toLocal = toWorld.inverse;
        Vector3 center = Vector3.zero;
        // Without a measurement the box is centered on the anchor, with the fallback size scaled
        // by the anchor's x scale clamped to .1-10.
        Vector3 radius = fallback * Mathf.Clamp(
            Mathf.Abs(anchor.lossyScale.x), .1f, 10);
        Rigidbody rigidBody = anchor.GetComponent<Rigidbody>() ??
            anchor.GetComponentInParent<Rigidbody>();
        bool measured = false;
        Bounds body = new Bounds();
        // Only a body of this unit is measured. Its enabled, non-trigger colliders attached
        // directly to it have their world bounds mapped into the anchor frame and merged, then
        // padded by 4% plus .025.
        if (rigidBody && rigidBody.GetComponentInParent<Unit>() == unit)
            foreach (Collider c in rigidBody.GetComponentsInChildren<Collider>(
                true))
            {
                if (!c || c.attachedRigidbody != rigidBody || c.isTrigger ||
                    !c.enabled) continue;
                Bounds local = ArenaPlacementNameLayout.TransformBounds(
                    c.bounds, toLocal);
                if (!measured) { body = local; measured = true; }
                else body.Encapsulate(local);
            }
        if (measured)
        {
            center = body.center;
            radius = body.extents * 1.04f + Vector3.one * .025f;
        }
        parts[name] = new Part { Anchor = anchor, Center = center,
            Radius = radius };
    }

    internal void Draw(float age, float fade)
    {
        if (!root || !unit) return;
        int quantized = Mathf.FloorToInt(age * 30);
        if (tick == quantized) return;
        tick = quantized;
        lines.Begin();
        // Points are built in world space and mapped into root's local space, where the mesh is
        // drawn. scale converts world widths the same way.
        Matrix4x4 world = root.transform.worldToLocalMatrix;
        float scale = world.MultiplyVector(Vector3.right).magnitude;
        // Authored frames 0-27 play at 30 per second and the last one holds after .9 s. For
        // example, age .51 gives clock 15.3, which blends frames 15 and 16 at .3.
        float clock = Mathf.Clamp(age * 30, 0, 27);
        int f0 = Mathf.FloorToInt(clock);
        int f1 = Mathf.Min(f0 + 1, 27);
        float f = clock - f0;
        bool isBuilding = tower || building;
        Bounds body = tower
            ? tower.BodyBounds
            : (building ? building.BodyBounds : default(Bounds));
        foreach (var receiver in ArenaLightningAssets.Data.receivers)
        {
            // Each path is for either buildings or units. Unit paths also need their named part
            // with a live anchor.
            if (receiver.building != isBuilding) continue;
            Part part = default(Part);
            if (!isBuilding &&
                !(parts.TryGetValue(receiver.part, out part) && part.Anchor))
                continue;
            Quaternion r = isBuilding ? Quaternion.identity
                : part.Anchor.rotation;
            Vector3 o = isBuilding
                ? body.center
                : part.Anchor.position + r * part.Center;
            Vector3 radius = part.Radius;
            if (!isBuilding && (receiver.part == "left arm" ||
                receiver.part == "right arm")
                && parts.TryGetValue("chest", out Part neck)
                && neck.Anchor)
            {
                // The arm current is bent from the shoulder to the hand.
                float side = receiver.part == "left arm" ? -1 : 1;
                // The shoulder sits 80% of the chest half-width to the side and 55% of its
                // half-height up, in the chest's frame.
                Vector3 shoulder = neck.Anchor.position + neck.Anchor.rotation *
                    (neck.Center + new Vector3(side * neck.Radius.x * .80f,
                        neck.Radius.y * .55f, 0));
                Vector3 delta = o - shoulder;
                // The arm box is centered between shoulder and hand. When that line is longer than
                // .1, the box's y axis turns along it, with a half-length of 52% of the line and
                // minimum half-sizes of .08, .10 and .08.
                o = (o + shoulder) * .5f;
                if (delta.sqrMagnitude > .01f)
                    r = Quaternion.FromToRotation(Vector3.up, delta);
                radius = new Vector3(
                    Mathf.Max(.08f, neck.Radius.x * .42f),
                    Mathf.Max(.10f, delta.magnitude * .52f),
                    Mathf.Max(.08f, neck.Radius.z * .55f));
            }
            // Widths scale with the target: building height over 3.26, or a unit box's diagonal
            // half-size over .45, clamped to .4-5.
            float segment = isBuilding ? body.size.y / 3.26f
                : Mathf.Clamp(radius.magnitude / .45f, .4f, 5);
            float width = receiver.width * 3f * segment * scale;
            Color c = new Color(.7f, .94f, 1, fade * (.85f +
                .15f * Mathf.Sin(age * 51 + receiver.width * 731)));
            // Each pose stores three floats per point.
            int count = receiver.poses[f0].Length / 3;
            Vector3 previous = default;
            for (int i = 0; i < count; i++)
            {
                Vector3 q = Vector3.Lerp(
                    ArenaLightningAssets.Point(receiver.poses[f0], i),
                    ArenaLightningAssets.Point(receiver.poses[f1], i), f);
                // For buildings, q.x and q.z scale by the half-extents plus .04 about the center,
                // and q.y runs from bottom (0) to top (1). For units, q is scaled by the box
                // half-sizes, rotated, and offset from the box center.
                Vector3 bounced = isBuilding
                    ? new Vector3(o.x + q.x * (body.extents.x + .04f),
                        body.min.y + q.y * body.size.y,
                        o.z + q.z * (body.extents.z + .04f))
                    : o + r * Vector3.Scale(q, radius);
                Vector3 current = world.MultiplyPoint3x4(bounced);
                if (i > 0) lines.Segment(previous, current, width, c);
                previous = current;
            }
        }
        lines.Upload();
    }
    public void Dispose()
    {
        lines.Dispose();
        if (root) UnityEngine.Object.Destroy(root);
    }
}

internal sealed class ArenaLightningPreview : IDisposable
{
    /// <summary>
    /// The orb is built once per tick in unit space: at the origin with size 1.
    /// </summary>
    readonly ArenaLightningLines lines =
        new ArenaLightningLines("Lightning animated placement current");
    readonly MaterialPropertyBlock plasma = new MaterialPropertyBlock();
    int tick = int.MinValue;
    internal void Draw(Camera camera, int side, UnitBlueprint blueprint,
        Vector3 point)
    {
        float now = Time.time;
        float size = ArenaSpellPlacement.Size(blueprint);
        float radius = ArenaCardStats.Radius(blueprint);
        // Each call also reports a flat box of the card's radius to the scene's mask for this
        // camera.
        ArenaSpellSimulation.Mask(camera.gameObject.scene)?.PreviewBounds(
            camera, new Bounds(point + Vector3.up * .025f,
                new Vector3(radius * 2, .05f, radius * 2)));
        int quantized = Mathf.FloorToInt(now * 30);
        if (quantized != tick)
        {
            tick = quantized;
            lines.Begin();
            ArenaLightningAssets.AppendOrb(lines, now, Vector3.zero, 1);
            lines.Upload();
        }
        ArenaLightningAssets.Animate(plasma, now);
        // Core and lines share one matrix: size*1.1 above the point, spinning at the projectile's
        // rates and scaled by size, so the lines stay on the core.
        Matrix4x4 basis = Matrix4x4.TRS(
            point + Vector3.up * (size * 1.1f),
            Quaternion.Euler(13 * now, 37 * now, 0), Vector3.one * size);
        int layer = camera == ArenaSession.Current?.CameraForSide(0)
            ? 30
            : 30 + side;
        Graphics.DrawMesh(ArenaLightningAssets.Core, basis,
            ArenaLightningAssets.Plasma, layer, camera, 0, plasma,
            UnityEngine.Rendering.ShadowCastingMode.Off, false);
        Graphics.DrawMesh(lines.Mesh, basis, ArenaLightningAssets.Current,
            layer, camera, 0, null,
            UnityEngine.Rendering.ShadowCastingMode.Off, false);
        ArenaLightningVisual.Preview(camera, side, blueprint, point);
    }
    public void Dispose() { lines.Dispose(); }
}
