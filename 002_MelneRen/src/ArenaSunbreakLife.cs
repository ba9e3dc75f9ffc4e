/*
 * Builds and animates the ambient scenery of a beach arena from a JSON layout and an OBJ prop
 * file. It makes a tidal ocean grid, a static seabed and shore foam sheets, and clones floats, a
 * shark fin, coconuts and a pool of gulls from the props. Initialize must run before Update,
 * because Update and UpdateScenery read the layout, floats and shark that it sets. UpdateScenery
 * runs every frame on unscaled time and drives the tide and the floats. Gull flybys and coconut
 * drops run on a roundTime clock that advances only while the session's round is running and
 * spells are playing. ResetWildlife clears both when the round stops or the component is disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dummiesman;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

internal sealed class ArenaSunbreakLife : MonoBehaviour
{
    private const float Tau = Mathf.PI * 2f;
    /// <summary>
    /// Used both to derive each coconut's FallTime and to drive its height while falling, so the
    /// nut reaches contact height exactly at FallTime.
    /// </summary>
    private const float Gravity = 9.8f;
    /// <summary>
    /// Bounds in seconds for the random wait between coconut drops.
    /// </summary>
    private const float CoconutPauseMin = 30f;
    private const float CoconutPauseMax = 50f;
    /// <summary>
    /// Seconds after landing at which a drop ends; from 17.8 up to this value the nut regrows from
    /// zero to full size at its drop point.
    /// </summary>
    private const float CoconutReset = 19f;
    private readonly System.Random random = new System.Random();
    private readonly List<TidalMesh> tideMeshes = new List<TidalMesh>();
    /// <summary>
    /// -1 means no coconut is animating; otherwise it indexes coconuts.
    /// </summary>
    private int dropIndex = -1;

    /// <summary>
    /// Property names are the JSON keys; Initialize accepts only schema 1 with a shore ocean
    /// present.
    /// </summary>
    private sealed class Layout
    {
        public int schema { get; set; }
        public float water_local_y { get; set; }
        public Field field { get; set; }
        public Shore shore { get; set; }
        public GullConfig gull_flybys { get; set; }
        /// <summary>
        /// Two xyz triples: [0] positions the left wing and [1] the right wing inside each gull
        /// body.
        /// </summary>
        public float[][] gull_wing_pivots { get; set; }
        public CoconutSite[] coconut_sites { get; set; }
        public FloatSite[] river_floats { get; set; }
        public Ambient ambient_audio { get; set; }
    }

    private sealed class Field
    {
        public float inner_x { get; set; }
        public float z_half_width { get; set; }
    }

    private sealed class Shore
    {
        public float period_seconds { get; set; }
        public Ocean ocean { get; set; }
        public Dictionary<string, Foam> geometry { get; set; }
    }

    /// <summary>
    /// x holds column coordinates and z holds row coordinates; swell and depth are per vertex,
    /// indexed row * x.Length + column.
    /// </summary>
    private sealed class Ocean
    {
        public float[] x { get; set; }
        public float[] z { get; set; }
        public float[] swell { get; set; }
        public float[] depth { get; set; }
    }

    /// <summary>
    /// rest, advance and retreat are parallel xyz lists; faces are polygons of indices into them,
    /// and bright[i] sends face i to the whitecap submesh.
    /// </summary>
    private sealed class Foam
    {
        public float[][] rest { get; set; }
        public float[][] advance { get; set; }
        public float[][] retreat { get; set; }
        public int[][] faces { get; set; }
        public bool[] bright { get; set; }
    }

    private sealed class GullConfig
    {
        /// <summary>
        /// Each array is a [min, max] pair read by Range; gulls_per_flyby[1] also sizes the gull
        /// pool.
        /// </summary>
        public float[] seconds_between_flybys { get; set; }
        public int[] gulls_per_flyby { get; set; }
        public float[] height_above_court { get; set; }
        public float[] heading_degrees { get; set; }
        public float over_court_probability { get; set; }
        public float[] speed_range { get; set; }
        public float offscreen_travel_distance { get; set; }
    }

    private sealed class FloatSite
    {
        public string model { get; set; }
        public float[] origin { get; set; }
        public float yaw_degrees { get; set; }
        public float phase { get; set; }
        public float bob { get; set; }
        /// <summary>
        /// [0] is the x sway amplitude and [1] the z sway amplitude; z is applied with its sign
        /// negated.
        /// </summary>
        public float[] drift_xz { get; set; }
        public float yaw_sway_degrees { get; set; }
    }

    private sealed class CoconutSite
    {
        public float[] drop { get; set; }
        public float[] sand_contact { get; set; }
    }

    private sealed class Ambient
    {
        public string gull { get; set; }
        public float gull_volume { get; set; }
    }

    // Moves one mesh's vertices from their rest pose toward the advance
    // pose for a positive tide and toward the retreat pose for a negative one.
    private sealed class TidalMesh
    {
        private readonly Mesh mesh;
        private readonly Vector3[] rest;
        private readonly Vector3[] rise;
        private readonly Vector3[] ebb;
        private readonly Vector3[] positions;

        /// <summary>
        /// Stores offsets from rest, so Move costs one multiply-add per vertex; advance and retreat
        /// must be at least as long as rest.
        /// </summary>
        internal TidalMesh(Mesh mesh, Vector3[] rest, Vector3[] advance, Vector3[] retreat)
        {
            this.mesh = mesh;
            this.rest = rest;
            positions = new Vector3[rest.Length];
            rise = new Vector3[rest.Length];
            ebb = new Vector3[rest.Length];
            for (int v = 0; v < rest.Length; v++)
            {
                rise[v] = advance[v] - rest[v];
                ebb[v] = retreat[v] - rest[v];
            }
            // Set once: every motion frame rebuilds these same buffers in
            // place rather than assigning a fresh array left for the GC.
            mesh.MarkDynamic();
        }

        /// <summary>
        /// Example: rest y 0, advance y 0.5, tide 0.4 gives y 0.2; a tide of 0 restores the rest
        /// pose. The one positions buffer is reused on every call.
        /// </summary>
        internal void Move(float tide)
        {
            Vector3[] direction = tide >= 0f ? rise : ebb;
            float amount = Mathf.Abs(tide);
            for (int v = 0; v < rest.Length; v++)
                positions[v] = rest[v] + direction[v] * amount;
            mesh.vertices = positions;
        }
    }

    private sealed class Bird
    {
        internal Transform Body;
        /// <summary>
        /// Left and Right are cloned as children of Body, so they follow its position and rotation.
        /// </summary>
        internal Transform Left;
        internal Transform Right;
    }

    private sealed class Coconut
    {
        internal Transform Model;
        internal Vector3 Drop;
        /// <summary>
        /// Outward is the horizontal unit direction from Drop toward Contact; it is zero when
        /// Contact lies straight below Drop.
        /// </summary>
        internal Vector3 Contact;
        internal Vector3 Outward;
        /// <summary>
        /// Time in seconds to fall from Drop.y to Contact.y, from h = g t² / 2; for a 4.9 drop this
        /// is 1 second.
        /// </summary>
        internal float FallTime;
    }

    private Layout layout;
    private Transform[] floats;
    private Bird[] birds;
    private Coconut[] coconuts;
    private ArenaCoveShark shark;
    private AudioSource gullVoice;
    /// <summary>
    /// Next unscaled time at which the tide may be recomputed.
    /// </summary>
    private float waveUpdateAt;
    /// <summary>
    /// Scaled seconds of round play; flyby and drop schedules are measured against it.
    /// </summary>
    private float roundTime;
    private float nextFlyby;
    private float nextDrop;
    private float flightStart;
    private float flightDuration;
    private float flightHeight;
    private float flightBend;
    private float dropStart;
    private Vector3 flightCenter;
    private Vector3 heading;
    private Vector3 across;
    private int birdCount;
    private bool running;
    /// <summary>
    /// Set once the lead gull's call has played in the current flyby.
    /// </summary>
    private bool called;

    internal void Initialize(ArenaLavaEffects fx, string folder)
    {
        layout = JsonConvert.DeserializeObject<Layout>(
            File.ReadAllText(Path.Combine(folder, "SunbreakCove_Layout.json"))
        );
        if (layout == null || layout.schema != 1 || layout.shore?.ocean == null)
            throw new InvalidDataException("Unrecognized Sunbreak Cove layout.");

        // The arena's existing meshes are handed to fx.Own before any new geometry is built.
        foreach (MeshFilter filter in GetComponentsInChildren<MeshFilter>(true))
            fx.Own(filter.sharedMesh);
        BuildOcean(fx);
        BuildShoreFoam(fx);
        GameObject props = new OBJLoader().Load(Path.Combine(folder, "SunbreakCove_AmbientProps.obj"));
        props.transform.SetParent(transform, false);
        // The loaded props act only as an inactive template for Clone and are destroyed once all
        // copies exist.
        props.SetActive(false);
        // OBJLoader hands each submesh of the wildlife source its own
        // material copy; own each one once so it is released with the
        // other effects.
        var owned = new HashSet<Material>();
        foreach (MeshRenderer renderer in props.GetComponentsInChildren<MeshRenderer>(true))
            foreach (Material material in renderer.sharedMaterials)
                if (material && owned.Add(material)) fx.Own(material);
        foreach (MeshFilter filter in props.GetComponentsInChildren<MeshFilter>(true))
            fx.Own(filter.sharedMesh);

        floats = new Transform[layout.river_floats.Length];
        for (int i = 0; i < floats.Length; i++)
            floats[i] = Clone(props.transform, layout.river_floats[i].model, transform);
        // flamingo is null when no float uses that model, and it is passed to the shark as is.
        Transform flamingo = Array.Find(floats, model => model.name == "FlamingoFloat");
        shark = gameObject.AddComponent<ArenaCoveShark>();
        shark.Initialize(fx, Clone(props.transform, "SharkFin", transform), flamingo, layout.water_local_y);

        coconuts = new Coconut[layout.coconut_sites.Length];
        for (int i = 0; i < coconuts.Length; i++)
        {
            CoconutSite site = layout.coconut_sites[i];
            Vector3 drop = Point(site.drop);
            Vector3 contact = Point(site.sand_contact);
            // ProjectOnPlane drops the vertical part, so Outward is the sideways roll direction
            // used after landing.
            Vector3 outward = Vector3.ProjectOnPlane(contact - drop, Vector3.up).normalized;
            Transform nut = Clone(props.transform, "Coconut", transform);
            nut.name = "Canopy coconut " + (i + 1);
            nut.localPosition = drop;
            coconuts[i] = new Coconut
            {
                Model = nut,
                Drop = drop,
                Contact = contact,
                Outward = outward,
                FallTime = Mathf.Sqrt(2f * (drop.y - contact.y) / Gravity)
            };
        }

        // Sized for the largest possible flyby, so any birdCount chosen in BeginFlyby fits the
        // pool; the lead gull is drawn slightly larger.
        birds = new Bird[layout.gull_flybys.gulls_per_flyby[1]];
        for (int i = 0; i < birds.Length; i++)
        {
            Transform body = Clone(props.transform, "SeagullBody", transform);
            body.name = "Passing gull " + (i + 1);
            body.localScale = Vector3.one * (i == 0 ? 0.74f : 0.66f);
            Transform left = Clone(props.transform, "SeagullWingLeft", body);
            Transform right = Clone(props.transform, "SeagullWingRight", body);
            left.localPosition = Point(layout.gull_wing_pivots[0]);
            right.localPosition = Point(layout.gull_wing_pivots[1]);
            body.gameObject.SetActive(false);
            birds[i] = new Bird
            {
                Body = body,
                Left = left,
                Right = right
            };
        }
        Destroy(props);

        // When no clip comes back, gullVoice stays null and Fly skips the call.
        AudioClip gull = fx.Sound(Path.Combine(folder, "Sounds"), Path.GetFileNameWithoutExtension(layout.ambient_audio.gull), false);
        if (gull)
        {
            gullVoice = fx.Voice("Coral Shores gull call");
            gullVoice.clip = gull;
            gullVoice.spatialBlend = 0.5f;
            gullVoice.volume = 0.484f * layout.ambient_audio.gull_volume;
        }
        // Poses the tide and floats immediately, so the first rendered frame is already animated.
        UpdateScenery(Time.unscaledTime);
    }

    private static Vector3 Point(float[] v) { return new Vector3(v[0], v[1], v[2]); }

    /// <summary>
    /// Transform.Find with a plain name searches only the template's direct children; a missing
    /// model stops Initialize with an exception.
    /// </summary>
    private static Transform Clone(Transform source, string name, Transform parent)
    {
        Transform found = source.Find(name);
        if (!found) throw new InvalidDataException("Missing Sunbreak Cove model: " + name);
        Transform copy = Instantiate(found.gameObject, parent, false).transform;
        copy.name = name;
        return copy;
    }

    /// <summary>
    /// Lays out a columns × rows grid. Every cell goes into the seabed, but a cell goes into the
    /// surface only when its centre lies outside the court rectangle. Example: with inner_x 10 and
    /// z_half_width 6, a cell centred at (4, 2) is skipped, leaving a hole over the court. Retreat
    /// sinks each vertex by 0.86 of its swell. UVs scale with world position, and normals stay
    /// pointing up even as the tide moves.
    /// </summary>
    private void BuildOcean(ArenaLavaEffects fx)
    {
        Transform surface = transform.Find("SUNBREAK_Native_Ocean");
        Ocean source = layout.shore.ocean;
        int columns = source.x.Length;
        int rows = source.z.Length;
        Vector3[] vertices = new Vector3[columns * rows];
        Vector3[] advanceVertices = new Vector3[vertices.Length];
        Vector3[] retreatVertices = new Vector3[vertices.Length];
        Vector2[] uv = new Vector2[vertices.Length];
        Vector3[] normals = new Vector3[vertices.Length];
        // Capacity covers every cell, the most either index list can hold.
        var strips = new List<int>((columns - 1) * (rows - 1) * 6);
        Vector3[] seabedVertices = new Vector3[vertices.Length];
        var seabedStrips = new List<int>(strips.Capacity);

        Vector2 texture = ArenaMapTheme.Sunbreak.FlatWaterSourceUv;
        for (int row = 0; row < rows; row++)
            for (int column = 0; column < columns; column++)
            {
                int index = row * columns + column;
                float x = source.x[column];
                float z = source.z[row];
                vertices[index] = new Vector3(x, layout.water_local_y, z);
                advanceVertices[index] = vertices[index] + Vector3.up * source.swell[index];
                retreatVertices[index] = vertices[index] - Vector3.up * (source.swell[index] * 0.86f);
                seabedVertices[index] = vertices[index] - Vector3.up * source.depth[index];
                uv[index] = new Vector2(x * texture.x, z * texture.y);
                normals[index] = Vector3.up;
                // The last row and column only close the quads of their neighbours, so they start
                // none of their own.
                if (row == rows - 1 || column == columns - 1) continue;
                float mx = (x + source.x[column + 1]) * 0.5f;
                float mz = (z + source.z[row + 1]) * 0.5f;
                AddQuad(seabedStrips, index, index + columns);
                if (Mathf.Abs(mx) >= layout.field.inner_x ||
                    Mathf.Abs(mz) >= layout.field.z_half_width)
                    AddQuad(strips, index, index + columns);
            }

        Mesh mesh = fx.Own(new Mesh
        {
            name = "Sunbreak Cove native ocean",
            vertices = vertices,
            uv = uv,
            normals = normals
        });
        mesh.SetTriangles(strips, 0);
        surface.GetComponent<MeshFilter>().sharedMesh = mesh;
        tideMeshes.Add(new TidalMesh(mesh, vertices, advanceVertices, retreatVertices));
        AddSeabed(fx, seabedVertices, seabedStrips);
    }

    /// <summary>
    /// nextRow is first + columns; the quad becomes triangles (first, nextRow, first + 1) and
    /// (first + 1, nextRow, nextRow + 1).
    /// </summary>
    private static void AddQuad(List<int> indices, int first, int nextRow)
    {
        indices.Add(first);
        indices.Add(nextRow);
        indices.Add(first + 1);
        indices.Add(first + 1);
        indices.Add(nextRow);
        indices.Add(nextRow + 1);
    }

    /// <summary>
    /// The seabed gets no TidalMesh, so it stays fixed while the surface above it moves.
    /// </summary>
    private void AddSeabed(ArenaLavaEffects fx, Vector3[] vertices, List<int> indices)
    {
        Mesh mesh = fx.Own(new Mesh { name = "Coral Shores seabed", vertices = vertices });
        mesh.SetTriangles(indices, 0);
        Material material = fx.Own(new Material(Shader.Find("Unlit/Color"))
        {
            name = "Cove deep sand",
            color = new Color(0.105f, 0.32f, 0.4f)
        });
        Decoration("Sunbreak seabed", mesh).sharedMaterial = material;
    }

    private void BuildShoreFoam(ArenaLavaEffects fx)
    {
        Material foamMaterial = fx.Unlit("Cove foam", new Color(0.66f, 0.91f, 0.88f, 0.78f), Texture2D.whiteTexture, 3011);
        Material whitecapMaterial = fx.Unlit("Cove whitecaps", new Color(0.91f, 0.98f, 0.92f, 0.95f), Texture2D.whiteTexture, 3012);

        // Each geometry key hides the existing children whose names start with that key and
        // replaces them with one animated mesh.
        foreach (KeyValuePair<string, Foam> entry in layout.shore.geometry)
        {
            foreach (Transform child in transform)
                if (child.name.StartsWith(entry.Key, StringComparison.Ordinal))
                    child.gameObject.SetActive(false);

            Foam source = entry.Value;
            Vector3[] vertices = Array.ConvertAll(source.rest, Point);
            Vector3[] advanceVertices = Array.ConvertAll(source.advance, Point);
            Vector3[] retreatVertices = Array.ConvertAll(source.retreat, Point);
            var foam = new List<int>();
            var whitecaps = new List<int>();
            for (int index = 0; index < source.faces.Length; index++)
            {
                int[] face = source.faces[index];
                var triangles = source.bright[index] ? whitecaps : foam;
                // A face whose first two edges have a cross product with positive y keeps its
                // order; any other face has its fan reversed, so every triangle gets the same
                // orientation relative to up.
                bool faceWindsUp = face.Length >= 3 && Vector3.Cross(
                    vertices[face[1]] - vertices[face[0]],
                    vertices[face[2]] - vertices[face[0]]
                ).y > 0f;
                // Fans from face[0]; the quad [0, 1, 2, 3] winding up gives (0, 1, 2) and (0, 2,
                // 3), and a face with fewer than three indices adds nothing.
                for (int ring = 1; ring + 1 < face.Length; ring++)
                {
                    triangles.Add(face[0]);
                    triangles.Add(face[faceWindsUp ? ring : ring + 1]);
                    triangles.Add(face[faceWindsUp ? ring + 1 : ring]);
                }
            }

            Mesh mesh = fx.Own(new Mesh { name = entry.Key, vertices = vertices, subMeshCount = 2 });
            mesh.SetTriangles(foam, 0);
            mesh.SetTriangles(whitecaps, 1);
            MeshRenderer renderer = Decoration(entry.Key + " animated", mesh);
            // Material order matches the submeshes: 0 is foam and 1 is whitecaps.
            renderer.sharedMaterials = new[] { foamMaterial, whitecapMaterial };
            tideMeshes.Add(new TidalMesh(mesh, vertices, advanceVertices, retreatVertices));
        }
    }

    /// <summary>
    /// Creates a child object with shadow casting and receiving both turned off.
    /// </summary>
    private MeshRenderer Decoration(string name, Mesh mesh)
    {
        GameObject object_ = new GameObject(name);
        object_.transform.SetParent(transform, false);
        object_.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = object_.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    private void Update()
    {
        // Scenery and the shark update every frame, even when there is no session.
        UpdateScenery(Time.unscaledTime);
        ArenaSession session = ArenaSession.Current;
        shark.Swim(session);
        if (!session || !session.RoundRunning)
        {
            if (running) ResetWildlife();
            return;
        }
        // While spells are not playing, roundTime freezes and the gulls and coconut hold their
        // poses.
        if (!session.SpellsPlaying) return;
        if (!running)
        {
            running = true;
            // The first running frame schedules the first flyby and drop, measured from a
            // roundTime of 0.
            nextFlyby = Range(layout.gull_flybys.seconds_between_flybys);
            nextDrop = Range(CoconutPauseMin, CoconutPauseMax);
        }
        roundTime += Time.deltaTime;
        if (roundTime >= nextFlyby) BeginFlyby();
        if (birdCount > 0) Fly();
        // A drop picks a random site and restarts the drop clock, then schedules the next drop 30
        // to 50 seconds later.
        if (roundTime >= nextDrop) { dropIndex = random.Next(coconuts.Length); dropStart = roundTime; nextDrop = roundTime + Range(CoconutPauseMin, CoconutPauseMax); }
        if (dropIndex >= 0) Fall();
    }

    // One shared tide value drives the ocean and every shore foam sheet,
    // so they move together.
    private void UpdateScenery(float time)
    {
        // The tide is recomputed at most 30 times per second, while the floats below move every
        // frame.
        if (time >= waveUpdateAt)
        {
            waveUpdateAt = time + 1f / 30f;
            // Example: with an 8-second period at time 2, phase is π/2 and tide is about 0.84 ×
            // 0.454 + 0.16 × 0.992 ≈ 0.54; the weights sum to 1, so tide stays within [-1, 1].
            float phase = Tau * (time % layout.shore.period_seconds) / layout.shore.period_seconds;
            float tide = 0.84f * Mathf.Sin(phase - 1.1f) +
                         0.16f * Mathf.Sin(2f * phase - 1.7f);
            foreach (TidalMesh mesh in tideMeshes) mesh.Move(tide);
        }
        for (int index = 0; index < floats.Length; index++)
        {
            FloatSite site = layout.river_floats[index];
            float phase = site.phase;
            // The sway frequencies differ on each axis and share the site's phase, so each float
            // drifts, bobs and rocks on its own cycle.
            floats[index].localPosition = Point(site.origin) + new Vector3(
                site.drift_xz[0] * Mathf.Sin(time * 0.672f + phase),
                site.bob * Mathf.Sin(time * 1.704f + phase),
                -site.drift_xz[1] * Mathf.Sin(time * 0.432f + phase));
            floats[index].localRotation = Quaternion.Euler(
                1.15f * Mathf.Sin(time * 1.32f + phase),
                site.yaw_degrees + site.yaw_sway_degrees * Mathf.Sin(time * 0.696f + phase),
                -1.95f * Mathf.Cos(time * 1.2f + phase));
        }
    }

    private float Range(float[] range) { return Range(range[0], range[1]); }
    /// <summary>
    /// Returns a uniform value between min and max; the array form uses elements [0] and [1].
    /// </summary>
    private float Range(float min, float max) { return Mathf.Lerp(min, max, (float)random.NextDouble()); }

    private void BeginFlyby()
    {
        GullConfig flyby = layout.gull_flybys;
        flightStart = roundTime;
        nextFlyby = roundTime + Range(flyby.seconds_between_flybys);
        // Duration is distance over speed; a travel distance of 60 at speed 12 takes 5 seconds.
        flightDuration = flyby.offscreen_travel_distance / Range(flyby.speed_range);
        flightHeight = Range(flyby.height_above_court[0] + 1.1f, flyby.height_above_court[1] - 1.5f);
        flightBend = Range(-4f, 4f);
        float angle = Range(flyby.heading_degrees) * Mathf.Deg2Rad;
        // 0° heads along +x and 90° along -z; across is the horizontal perpendicular used for
        // sideways offsets.
        heading = new Vector3(Mathf.Cos(angle), 0f, -Mathf.Sin(angle));
        across = Vector3.Cross(heading, Vector3.up);
        // The flock either crosses over a random point above the court or passes 21 to 26 units
        // off to one side.
        flightCenter = random.NextDouble() < flyby.over_court_probability
            ? new Vector3(Range(-17f, 17f), 0f, Range(-9f, 9f))
            : across * (random.Next(2) == 0 ? -1f : 1f) * Range(21f, 26f);
        // Random.Next excludes its upper bound, hence the +1 to make the maximum reachable.
        birdCount = random.Next(flyby.gulls_per_flyby[0], flyby.gulls_per_flyby[1] + 1);
        called = false;
    }

    private void Fly()
    {
        GullConfig flyby = layout.gull_flybys;
        float time = roundTime - flightStart;
        for (int index = 0; index < birdCount; index++)
        {
            Bird bird = birds[index];
            // Each following gull starts 0.32 s later and flies 2.4 units behind, 2.1 units aside
            // and 0.55 units higher than the one before.
            float progress = (time - index * 0.32f) / flightDuration;
            bool flying = progress >= 0f && progress < 1f;
            if (bird.Body.gameObject.activeSelf != flying) bird.Body.gameObject.SetActive(flying);
            if (!flying) continue;
            // Progress 0 to 1 carries a gull from half the travel distance before the centre to
            // half after it, bowed sideways by flightBend, which peaks at mid-flight.
            Vector3 position = flightCenter +
                               heading * (flyby.offscreen_travel_distance * (progress - 0.5f) - index * 2.4f) +
                               across * (flightBend * Mathf.Sin(Mathf.PI * progress) + index * 2.1f);
            position.y = Mathf.Clamp(flightHeight + 0.92f * Mathf.Sin(Tau * progress + index * 0.68f) + index * 0.55f,
                flyby.height_above_court[0], flyby.height_above_court[1]);
            bird.Body.localPosition = position;
            // path is the derivative of the position above, so the yaw follows the bent course;
            // Atan2(-z, x) matches the heading convention in BeginFlyby.
            Vector3 path = heading * flyby.offscreen_travel_distance + across * (flightBend * Mathf.PI * Mathf.Cos(Mathf.PI * progress));
            float turn = Mathf.Atan2(-path.z, path.x) * Mathf.Rad2Deg;
            bird.Body.localRotation = Quaternion.Euler(
                0f,
                turn,
                0f
            ) * Quaternion.Euler(
                8.6f * Mathf.Sin(progress * Tau * 1.7f + index * 0.8f),
                0f,
                2.6f * Mathf.Cos(progress * Tau)
            );
            float phase = index * 9.2f;
            // Flapping happens only while this slow sine is positive; otherwise the wings hold at
            // 8.3 degrees and the gull glides.
            float beat = Mathf.Max(0f, Mathf.Sin(time * 1.104f + phase));
            float angle = 8.3f + 32.7f * beat * Mathf.Sin(time * 14.76f + phase);
            bird.Left.localRotation = Quaternion.Euler(-angle, 0f, 0f);
            bird.Right.localRotation = Quaternion.Euler(angle, 0f, 0f);
            if (index == 0 && gullVoice)
            {
                gullVoice.transform.localPosition = position;
                // The call plays once per flyby, when the lead gull is 43% of the way across.
                if (!called && progress >= 0.43f) { gullVoice.Play(); called = true; }
            }
        }
        // Ends the flyby once the last gull's progress reaches 1, and it is hidden on that same
        // pass.
        if (time >= flightDuration + (birdCount - 1) * 0.32f) birdCount = 0;
    }

    private void Fall()
    {
        Coconut nut = coconuts[dropIndex];
        float time = roundTime - dropStart;
        if (time < nut.FallTime)
        {
            // Horizontal motion is linear while height follows the ballistic curve, so the nut
            // meets Contact exactly at FallTime.
            Vector3 position = Vector3.Lerp(nut.Drop, nut.Contact, time / nut.FallTime);
            position.y = nut.Drop.y - 0.5f * Gravity * time * time;
            nut.Model.localPosition = position;
            nut.Model.localRotation = Quaternion.AngleAxis(time * 195f, Vector3.Cross(Vector3.up, nut.Outward));
            return;
        }
        float landed = time - nut.FallTime;
        if (landed >= 17.8f)
        {
            Hang(nut);
            nut.Model.localScale = Vector3.one * Mathf.InverseLerp(17.8f, CoconutReset, landed);
            if (landed >= CoconutReset) dropIndex = -1;
            return;
        }
        // settle eases out over 1.52 s as the nut rolls 0.72 units outward and sinks 0.035.
        float settle = 1f - Mathf.Pow(1f - Mathf.Clamp01(landed / 1.52f), 2f);
        // Two hops: 0.37 high over 0.51 s, then 0.105 high over 0.26 s; after that, Bounce clamps
        // to 0.
        float bounce = landed < 0.51f
            ? Bounce(landed / 0.51f, 0.37f)
            : Bounce((landed - 0.51f) / 0.26f, 0.105f);
        nut.Model.localPosition = nut.Contact + nut.Outward * (0.72f * settle) + Vector3.up * (bounce - 0.035f * settle);
        nut.Model.localRotation = Quaternion.AngleAxis(nut.FallTime * 195f + settle * 260f, Vector3.Cross(Vector3.up, nut.Outward));
        // Shrinks to nothing between 15 and 16.6 s after landing and stays hidden until the regrow
        // at 17.8.
        nut.Model.localScale = Vector3.one * (1f - Mathf.InverseLerp(15f, 16.6f, landed));
    }

    /// <summary>
    /// A parabola that is 0 at t = 0 and t = 1; at t = 0.5 it returns peak, so 0.37 at 0.255 s
    /// after landing.
    /// </summary>
    private static float Bounce(float t, float peak)
    {
        t = Mathf.Clamp01(t);
        return 4f * peak * t * (1f - t);
    }

    /// <summary>
    /// Puts a coconut back at full size, unrotated, at its drop point.
    /// </summary>
    private static void Hang(Coconut nut)
    {
        nut.Model.localPosition = nut.Drop;
        nut.Model.localRotation = Quaternion.identity;
        nut.Model.localScale = Vector3.one;
    }

    /// <summary>
    /// Clears wildlife only if it was running, and always resets the shark's bite when the shark
    /// exists.
    /// </summary>
    private void OnDisable()
    {
        if (running) ResetWildlife();
        if (shark) shark.ResetBite();
    }

    /// <summary>
    /// Hides every gull, hangs every coconut and stops the call; the next running frame reschedules
    /// the flyby and drop from a roundTime of 0.
    /// </summary>
    private void ResetWildlife()
    {
        running = false;
        roundTime = 0f;
        birdCount = 0;
        dropIndex = -1;
        foreach (Bird bird in birds) bird.Body.gameObject.SetActive(false);
        foreach (Coconut nut in coconuts) Hang(nut);
        if (gullVoice) gullVoice.Stop();
    }
}
