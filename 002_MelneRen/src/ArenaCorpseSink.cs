/*
 * Lets a dead arena unit stand still for a few seconds, then slides it downward until its object
 * is destroyed, and builds a procedural snout mesh with a hinged jaw. A Harmony postfix on
 * HealthHandler.Die adds ArenaCorpseSink to a newly dead unit, but only while the mod's map is
 * selected and an arena session exists. It skips towers and units that already have a sink. When
 * sinking starts, the sink freezes the unit's rigidbodies and switches off its enabled colliders;
 * if the unit revives during the sink, it puts them back. ArenaCoveBreach puts an upper hull on
 * Root and a lower hull on a child Jaw, with teeth on both, starts hidden, and is then driven
 * through Show and Pose.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// All timing uses Time.unscaledTime, so the hold and the sink run at the same real-time pace
/// whatever Time.timeScale is.
/// </summary>
internal sealed class ArenaCorpseSink : MonoBehaviour
{
    // Hold the dead body upright and still for a while, then sink it out of sight.
    private const float UpStanding = 3f;
    /// <summary>
    /// Seconds of real time that the slide lasts after the upright hold ends.
    /// </summary>
    private const float SinkWindow = 1.5f;
    /// <summary>
    /// Shared registry of units that carry a sink. Awake adds the unit and OnDestroy removes it, so
    /// each entry lasts as long as its component.
    /// </summary>
    internal static readonly List<Unit> Corpses = new List<Unit>();
    private Unit unit;
    private float diedAt;
    private float sinkStarted;
    /// <summary>
    /// Total downward distance, fixed once in BeginSink.
    /// </summary>
    private float depth;
    private bool sinking;
    /// <summary>
    /// Root position taken when sinking starts. Each frame offsets from it instead of adding to the
    /// last frame, so the motion cannot drift.
    /// </summary>
    private Vector3 origin;
    /// <summary>
    /// Snapshot of each rigidbody's position and kinematic flag, taken in BeginSink and used to
    /// restore the body on revival.
    /// </summary>
    private readonly List<Body> bodies = new List<Body>();
    /// <summary>
    /// Holds only the colliders that were enabled at sink start, so a revival does not switch on
    /// colliders that were already off.
    /// </summary>
    private readonly List<Collider> colliders = new List<Collider>();

    private struct Body
    {
        public Rigidbody Rig;
        public Vector3 Position;
        public bool Kinematic;
    }

    /// <summary>
    /// AddComponent runs Awake at once, so the death time is taken in the same frame as the Die
    /// call.
    /// </summary>
    private void Awake()
    {
        unit = GetComponent<Unit>();
        diedAt = Time.unscaledTime;
        Corpses.Add(unit);
    }

    private void OnDestroy()
    {
        Corpses.Remove(unit);
    }

    private void LateUpdate()
    {
        // If the unit, its data or the session is gone, only this component is removed and the
        // body stays where it is.
        if (!unit || !unit.data || !ArenaSession.Current)
        {
            Destroy(this);
            return;
        }

        // A unit that is no longer dead has revived. If sinking had begun, its root, rigidbodies
        // and colliders are restored. During the upright hold nothing was changed, so the
        // component simply removes itself.
        if (!unit.data.Dead)
        {
            if (sinking)
            {
                transform.position = origin;
                foreach (var b in bodies)
                {
                    if (!b.Rig) continue;
                    b.Rig.position = b.Position;
                    b.Rig.isKinematic = b.Kinematic;
                }
                foreach (var c in colliders)
                {
                    if (c) c.enabled = true;
                }
            }
            Destroy(this);
            return;
        }

        if (!sinking)
        {
            // Nothing moves for the first UpStanding seconds. BeginSink runs once, on the first
            // frame after that.
            if (Time.unscaledTime - diedAt < UpStanding) return;
            BeginSink();
        }

        // Example: 0.75 s into the sink, k = 0.75 / 1.5 = 0.5 and SmoothStep gives 0.5, so the
        // body sits half of depth below origin. At 1.5 s, k clamps to 1.
        float k = Mathf.Clamp01((Time.unscaledTime - sinkStarted) / SinkWindow);
        float eased = Mathf.SmoothStep(0f, 1f, k);
        Vector3 delta = Vector3.down * (depth * eased);
        transform.position = origin + delta;
        foreach (var b in bodies)
        {
            if (!b.Rig) continue;
            // The bodies are kinematic by now, so setting position moves them without physics
            // pushing back. Each one is offset from its own snapshot.
            b.Rig.position = b.Position + delta;
        }
        // Destroying the whole object also runs OnDestroy, which drops the unit from Corpses.
        if (k >= 1f)
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Nested Unit objects are moved to this unit's parent and keep their world pose, so the corpse
    /// does not drag them down or destroy them.
    /// </summary>
    private void BeginSink()
    {
        foreach (Unit child in GetComponentsInChildren<Unit>(true))
        {
            if (child != unit)
            {
                child.transform.SetParent(transform.parent, true);
            }
        }
        origin = transform.position;
        sinkStarted = Time.unscaledTime;
        sinking = true;
        // Sink depth from the rendered top, not the root.
        float top = unit.data.mainRig ? unit.data.mainRig.position.y : origin.y;
        // The top starts at the main rig's height, or at the root's when there is no rig, and
        // rises to the highest bound of any active renderer.
        foreach (Renderer r in GetComponentsInChildren<Renderer>())
        {
            top = Mathf.Max(top, r.bounds.max.y);
        }
        // Example: a top at 20 gives a depth of 8.5; a top at 12 gives 0.5, which is raised to the
        // minimum of 2.
        depth = Mathf.Max(2f, top - 11.5f);
        foreach (Collider c in GetComponentsInChildren<Collider>())
        {
            if (c.enabled)
            {
                colliders.Add(c);
                c.enabled = false;
            }
        }
        // Velocities are cleared only on bodies that move under physics. Every body, including
        // those already kinematic, is then made kinematic, and its original flag is kept for a
        // revival.
        foreach (Rigidbody r in GetComponentsInChildren<Rigidbody>())
        {
            bodies.Add(new Body { Rig = r, Position = r.position, Kinematic = r.isKinematic });
            if (!r.isKinematic)
            {
                r.velocity = Vector3.zero;
                r.angularVelocity = Vector3.zero;
            }
            r.isKinematic = true;
        }
    }
}

[HarmonyPatch(typeof(HealthHandler), "Die", new Type[] { typeof(Unit) })]
internal static class ArenaCorpseDeathPatch
{
    private static void Postfix(HealthHandler __instance)
    {
        // Outside the selected arena, or with no session, deaths keep their normal handling.
        if (!MelneRen.Selected || !ArenaSession.Current) return;
        Unit unit = __instance.GetComponentInParent<Unit>();
        // Skips units that did not end up dead, towers, and units that already have a sink.
        if (!unit || !unit.data || !unit.data.Dead || unit.GetComponent<ArenaTower>() || unit.GetComponent<ArenaCorpseSink>()) return;
        unit.gameObject.AddComponent<ArenaCorpseSink>();
    }
}

/// <summary>
/// Built once in the constructor; after that, callers only toggle its visibility and pose it.
/// </summary>
internal sealed class ArenaCoveBreach
{
    /// <summary>
    /// Number of vertices in each cross-section ring that Hull generates.
    /// </summary>
    private const int Sides = 14;
    internal readonly Transform Root;
    internal readonly Transform Jaw;

    internal ArenaCoveBreach(ArenaLavaEffects fx, Transform parent, Material source)
    {
        Root = new GameObject("Coral Shores shark snout").transform;
        Root.SetParent(parent, false);
        Jaw = new GameObject("Coral Shores hinged lower jaw").transform;
        Jaw.SetParent(Root, false);
        // The colours follow Paint order, so materials[i] matches the triangle list i in Geometry.
        Color[] colors = { new Color(.35f, .5f, .62f), new Color(.79f, .86f, .89f), new Color(.26f, .1f, .15f), new Color(1f, .96f, .8f) };
        var materials = new Material[colors.Length];
        for (int index = 0; index < materials.Length; index++)
        {
            Material material = fx.Own(new Material(source) { name = "Coral Shores shark / " + (Paint)index, color = colors[index] });
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .19f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            materials[index] = material;
        }
        Geometry upper = new Geometry();
        // Upper hull colour rule: faces whose midpoint cosine is above -0.17 are slate; faces with
        // cosine below -0.62 past x 0.1 are mouth; the rest are belly.
        upper.Hull(new[] {
            new Section(-.43f, .270f, -.290f, -.160f), new Section(-.21f, .470f, -.220f, .019f),
            new Section(.03f, .630f, -.083f, .194f),   new Section(.27f, .670f, .121f, .293f),
            new Section(.62f, .590f, .131f, .310f),    new Section(.91f, .460f, .147f, .290f),
            new Section(1.1f, .310f, .178f, .267f),    new Section(1.225f, .120f, .208f, .253f),
            new Section(1.25f, .031f, .221f, .240f)
        }, (x, side) => side > -.17f ? Paint.Slate : x > .1f && side < -.62f ? Paint.Mouth : Paint.Belly, true);
        Geometry lower = new Geometry();
        // Lower hull colour rule: faces with cosine above 0.47 are mouth and the rest are belly.
        // Passing false selects the jaw's vertical profile in Hull.
        lower.Hull(new[] {
            new Section(-.29f, .370f, -.340f, -.040f), new Section(-.06f, .490f, -.320f, -.053f),
            new Section(.26f, .540f, -.264f, -.035f),  new Section(.58f, .510f, -.220f, .006f),
            new Section(.84f, .420f, -.165f, .042f),   new Section(1.04f, .280f, -.115f, .073f),
            new Section(1.16f, .080f, -.025f, .095f)
        }, (_, side) => side > .47f ? Paint.Mouth : Paint.Belly, false);
        // Teeth are added before Attach so they land in each mesh's tooth submesh.
        Teeth(upper, lower);
        upper.Attach(fx, Root, materials);
        lower.Attach(fx, Jaw, materials);
        Root.gameObject.SetActive(false);
    }

    private readonly struct Section
    {
        internal readonly float X, Width, Low, High;
        internal Section(float x, float width, float low, float high) { X = x; Width = width; Low = low; High = high; }
    }

    /// <summary>
    /// For each side, z sign -1 and then 1, adds a row of six teeth to each jaw plus one front
    /// tooth, so the two rows mirror each other.
    /// </summary>
    private static void Teeth(Geometry upper, Geometry lower)
    {
        float[] x = { .19f, .39f, .59f, .79f, .97f, 1.1f };
        float[] width = { .56f, .6f, .55f, .46f, .35f, .22f };
        for (int side = -1; side <= 1; side += 2)
        {
            for (int index = 0; index < x.Length; index++)
            {
                // The outward direction tilts from pure sideways toward +x as index grows; at
                // index 5 it is (0.715, 0, ±1) before normalising.
                Vector3 outward = new Vector3(index * .143f, 0f, side).normalized;
                float upY = Mathf.Lerp(.137f, .196f, index / 5f), lowY = Mathf.Lerp(-.063f, .061f, index / 5f);
                // Upper teeth point down, and the last one is 0.028 shorter. Lower teeth sit 0.06
                // further back, at 79% of the upper row's width, and point up.
                upper.Tooth(new Vector3(x[index], upY, side * width[index]), outward, .131f, .161f - (index == 5 ? .028f : 0f), false);
                lower.Tooth(new Vector3(x[index] - .06f, lowY, side * (width[index] * .79f)), outward, .116f, .142f, true);
            }
            upper.Tooth(new Vector3(1.169f, .218f, side * .077f), Vector3.right, .115f, .144f, false);
            lower.Tooth(new Vector3(1.129f, .081f, side * .067f), Vector3.right, .109f, .127f, true);
        }
    }

    internal void Show(bool visible)
    {
        // SetActive is called only when the state actually changes.
        if (Root.gameObject.activeSelf != visible) Root.gameObject.SetActive(visible);
    }

    internal void Pose(Vector3 position, Quaternion rotation, float jawAngle)
    {
        Root.localPosition = position;
        Root.localRotation = rotation;
        // The jaw opens about its local z axis; a positive jawAngle is applied as a negative
        // rotation.
        Jaw.localRotation = Quaternion.AngleAxis(-jawAngle, Vector3.forward);
    }

    /// <summary>
    /// Collects shared vertices plus one index list per Paint value; Attach turns each non-empty
    /// list into its own submesh.
    /// </summary>
    private class Geometry
    {
        private readonly List<Vector3> points = new List<Vector3>();
        private readonly List<int>[] triangles = { new List<int>(), new List<int>(), new List<int>(), new List<int>() };

        internal void Hull(Section[] rings, Func<float, float, Paint> color, bool upper)
        {
            int start = points.Count;
            foreach (Section ring in rings)
            {
                for (int point = 0; point < Sides; point++)
                {
                    float angle = Mathf.PI * 2f * point / Sides;
                    // Jaw rings: vertical is 1 wherever the cosine is 0 or more and 1 plus the
                    // cosine below that, so the upper edge is flat at High. Snout rings blend from
                    // (1 + cos) / 2 at x ≤ -0.21 to max(0, cos) at x ≥ 0.24.
                    float side = Mathf.Cos(angle), vertical = upper ? Mathf.Lerp((1f + side) * .5f, Mathf.Max(0f, side), Mathf.InverseLerp(-.21f, .24f, ring.X)) : 1f + Mathf.Min(0f, side);
                    points.Add(new Vector3(ring.X, Mathf.Lerp(ring.Low, ring.High, vertical), ring.Width * Mathf.Sin(angle)));
                }
            }
            // Neighbouring rings are joined with two triangles per quad; the modulo wraps the last
            // point of a ring back to its first.
            for (int ring = 0; ring < rings.Length - 1; ring++)
            {
                for (int point = 0; point < Sides; point++)
                {
                    int a = start + ring * Sides + point, b = start + ring * Sides + (point + 1) % Sides;
                    float facing = Mathf.Cos(Mathf.PI * 2f * (point + .5f) / Sides);
                    Paint paint = color((rings[ring].X + rings[ring + 1].X) * .5f, facing);
                    Triangle(a, b, b + Sides, paint);
                    Triangle(a, b + Sides, a + Sides, paint);
                }
            }
            // Both end rings are closed with fans from their first vertex, wound in opposite
            // directions so each cap faces out of its end.
            int last = start + (rings.Length - 1) * Sides;
            for (int point = 1; point < Sides - 1; point++)
            {
                // Caps pass a facing of 0. For the upper hull, 0 > -0.17 gives Slate; for the
                // lower hull, 0 > 0.47 fails and gives Belly.
                Triangle(start, start + point + 1, start + point, color(rings[0].X, 0f));
                Triangle(last, last + point, last + point + 1, color(rings[rings.Length - 1].X, 0f));
            }
        }

        /// <summary>
        /// Builds a tetrahedron from two base corners spread across the outward direction, a root
        /// pulled back along it, and a tip raised or lowered by height.
        /// </summary>
        internal void Tooth(Vector3 basePoint, Vector3 outward, float width, float height, bool up)
        {
            Vector3 across = Vector3.Cross(Vector3.up, outward) * width * .5f;
            Vector3 inner = basePoint - across, outer = basePoint + across;
            Vector3 root = basePoint - outward * .051f, tip = basePoint + Vector3.up * (up ? height : -height) + outward * .018f;
            Vector3 center = (inner + outer + tip + root) * .25f;
            Face(inner, outer, tip, center); Face(inner, outer, root, center); Face(inner, tip, root, center); Face(outer, tip, root, center);
        }

        private void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 center)
        {
            int start = points.Count;
            points.Add(a); points.Add(b); points.Add(c);
            bool outward = Vector3.Dot(Vector3.Cross(b - a, c - a), a - center) > 0f;
            // Each face gets three vertices of its own, so its normals come out flat. The winding
            // is swapped when needed so the face's cross product points away from the centre.
            Triangle(start, outward ? start + 1 : start + 2, outward ? start + 2 : start + 1, Paint.Tooth);
        }

        private void Triangle(int a, int b, int c, Paint paint)
        {
            var list = triangles[(int)paint];
            list.Add(a); list.Add(b); list.Add(c);
        }

        /// <summary>
        /// Empty colour lists are skipped for both materials and submeshes, in the same order, so
        /// submesh n always matches sharedMaterials[n].
        /// </summary>
        internal void Attach(ArenaLavaEffects fx, Transform root, Material[] materials)
        {
            Mesh mesh = fx.Own(new Mesh() { name = root.name });
            mesh.SetVertices(points);
            var used = new List<Material>();
            for (int index = 0; index < triangles.Length; index++)
            {
                if (triangles[index].Count > 0) used.Add(materials[index]);
            }
            mesh.subMeshCount = used.Count;
            int target = 0;
            foreach (List<int> list in triangles)
            {
                if (list.Count > 0) mesh.SetTriangles(list, target++);
            }
            mesh.RecalculateNormals();
            root.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = root.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = used.ToArray();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
    }
    private enum Paint { Slate, Belly, Mouth, Tooth }
}
