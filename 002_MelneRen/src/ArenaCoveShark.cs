/*
 * Moves a shark fin around a closed Catmull-Rom loop at the waterline. Once overtime reaches
 * BiteTime, it plays a scripted bite that drags a floating flamingo under. Initialize samples the
 * loop into route, with cumulative arc lengths in distances, builds the breach helper and the wake
 * and splash meshes, then poses the fin once. Each Swim call picks a distance along the loop,
 * PatrolPose turns it into a position and heading, and Bite may override that pose while the bite
 * plays. Outside a round the fin cruises at CruiseSpeed; inside one its speed is fixed so it
 * arrives at BiteWaypoint exactly at BiteTime.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

internal sealed class ArenaCoveShark : MonoBehaviour
{
    /// <summary>
    /// Each span between waypoints is sampled into 24 points, so route and distances hold 28 × 24 +
    /// 1 = 673 entries; the last one closes the loop.
    /// </summary>
    private const int Subdivisions = 24;

    // Twenty-eight curved waypoints compose the irregular closed cove path.
    private static readonly Vector2[] Waypoints =
    {
        new Vector2(0f, 28f), new Vector2(0.04f, 19f), new Vector2(-0.14f, 9f),
        new Vector2(-0.17f, 1.6f), new Vector2(-0.02f, -8f), new Vector2(0.06f, -19f),
        new Vector2(0.9f, -27f), new Vector2(15f, -32f), new Vector2(31f, -29f),
        new Vector2(41f, -17f), new Vector2(44f, -1f), new Vector2(41f, 16f),
        new Vector2(32f, 29f), new Vector2(15f, 33f), new Vector2(0.1f, 28f),
        new Vector2(0.36f, 18.5f), new Vector2(0.49f, 8f), new Vector2(0.29f, -0.7f),
        new Vector2(0.1f, -9f), new Vector2(-0.11f, -18.5f), new Vector2(-1.1f, -27f),
        new Vector2(-16f, -32f), new Vector2(-32f, -29f), new Vector2(-42f, -16f),
        new Vector2(-44f, 1f), new Vector2(-41f, 17f), new Vector2(-29f, 29f),
        new Vector2(-14f, 32f),
    };

    /// <summary>
    /// Offset of the mouth grip from the body origin, in the body frame where +x is forward (see
    /// Heading); BeginBite and Bite rotate it by the body orientation.
    /// </summary>
    private static readonly Vector3 MouthGrip = new Vector3(0.9f, 0.077f, 0f);

    /// <summary>
    /// The bite happens at the start of waypoint 3's span, whose arc length is distances[3 * 24].
    /// </summary>
    private const int BiteWaypoint = 3;
    private const float CruiseSpeed = 4.6f;
    private const float OvertimeRate = 2f;
    private const float BiteTime = 181.2f;
    /// <summary>
    /// These are ages in seconds since the bite began: the mouth closes on the flamingo at ClampAt,
    /// the dive starts at DiveAt, the flamingo vanishes at FloatGoneAt, and the fin is back on
    /// patrol at ReturnAt.
    /// </summary>
    private const float ClampAt = 0.98f;
    private const float DiveAt = 1.08f;
    private const float FloatGoneAt = 2.01f;
    private const float ReturnAt = 2.39f;
    /// <summary>
    /// Nose-up pitch in degrees at the grip; GripRim and RimHeight put the grip point 0.69 back
    /// from the flamingo along the approach and 0.12 above it.
    /// </summary>
    private const float GripPitch = 10f;
    private const float GripRim = 0.69f;
    private const float RimHeight = 0.12f;

    /// <summary>
    /// route[i] is a point on the flattened loop, with y standing for world z, and distances[i] is
    /// its arc length from route[0]; distances is non-decreasing, which PatrolPose's binary search
    /// needs.
    /// </summary>
    private readonly Vector2[] route = new Vector2[Waypoints.Length * Subdivisions + 1];
    private readonly float[] distances = new float[Waypoints.Length * Subdivisions + 1];
    private Transform fin, flamingo, wake, splash;
    private Renderer finSkin;
    private ArenaCoveBreach breach;
    private Material wakeMaterial, splashMaterial;
    private Vector3 biteFrom, bitePoint, biteAim, biteContact, gripAtClose;
    private Quaternion floatingRotation, biteHeading;
    /// <summary>
    /// distance is the current arc-length position on the loop; Swim wraps it into [0, Length).
    /// </summary>
    private float waterline, distance, startingDistance, speed, bitTime;
    /// <summary>
    /// roundStarted marks that speed and startingDistance are fixed for this round; bitten marks
    /// that BeginBite has run.
    /// </summary>
    private bool roundStarted, bitten;

    /// <summary>
    /// Must run before Swim, and the fin needs a Renderer somewhere in its hierarchy. The wake
    /// becomes a child of the fin and the splash a child of this object, hidden until a bite. The
    /// fin starts at waypoint 1's arc length, and Swim(null) then advances it in cruise mode.
    /// </summary>
    internal void Initialize(ArenaLavaEffects fx, Transform fin, Transform flamingo, float waterline)
    {
        this.fin = fin;
        this.flamingo = flamingo;
        this.waterline = waterline;
        finSkin = fin.GetComponentInChildren<Renderer>(true);
        breach = new ArenaCoveBreach(fx, transform, finSkin.sharedMaterial);
        BuildRoute();
        distance = distances[Subdivisions];
        wakeMaterial = fx.Unlit("Shark wake", new Color(0.78f, 0.95f, 0.96f, 0.72f),
            Texture2D.whiteTexture, 3011);
        splashMaterial = fx.Unlit("Shark splash", Color.white, Texture2D.whiteTexture, 3012);
        wake = WaterDetail(fx, "Shark wake", MakeWake(), wakeMaterial, fin);
        splash = WaterDetail(fx, "Flamingo splash", MakeSplash(), splashMaterial, transform);
        splash.gameObject.SetActive(false);
        Swim(null);
    }

    /// <summary>
    /// Builds a uniform Catmull-Rom spline: span k runs from Waypoints[k] to Waypoints[k+1], and
    /// the neighbours on each side shape the tangents. Indices wrap, so the loop is closed and
    /// smooth.
    /// </summary>
    private void BuildRoute()
    {
        for (int waypoint = 0; waypoint < Waypoints.Length; waypoint++)
        {
            Vector2 previous = Waypoints[(waypoint + Waypoints.Length - 1) % Waypoints.Length];
            Vector2 start = Waypoints[waypoint];
            Vector2 end = Waypoints[(waypoint + 1) % Waypoints.Length];
            Vector2 following = Waypoints[(waypoint + 2) % Waypoints.Length];
            for (int step = 0; step < Subdivisions; step++)
            {
                int index = waypoint * Subdivisions + step;
                // At t = 0 the formula gives start exactly, so every waypoint lies on the route at
                // index waypoint * 24.
                float t = step / (float)Subdivisions;
                route[index] = 0.5f * (2f * start
                    + (-previous + end) * t
                    + (2f * previous - 5f * start + 4f * end - following) * t * t
                    + (-previous + 3f * start - 3f * end + following) * t * t * t);
                // distances[0] keeps its default 0; each later entry adds the chord to the
                // previous sample, which approximates the arc length.
                if (index > 0)
                {
                    distances[index] = distances[index - 1]
                        + Vector2.Distance(route[index - 1], route[index]);
                }
            }
        }
        // The extra final sample repeats route[0], so the last span closes the loop and Length
        // includes it.
        int closing = route.Length - 1;
        route[closing] = route[0];
        distances[closing] = distances[closing - 1] + Vector2.Distance(route[closing - 1], route[closing]);
    }

    private float Length { get { return distances[distances.Length - 1]; } }

    /// <summary>
    /// Patrol resumes here after the bite, 5.6 units past the bite waypoint.
    /// </summary>
    private float ReturnDistance
    {
        get { return distances[BiteWaypoint * Subdivisions] + 5.6f; }
    }

    /// <summary>
    /// After 180 s the clock runs at double rate; for example, elapsed 181.2 gives 181.2 + 1.2 =
    /// 182.4, the value Swim plans with.
    /// </summary>
    private static float PatrolClock(float elapsed)
    {
        return elapsed + Mathf.Max(0f, elapsed - 180f);
    }

    /// <summary>
    /// ~found turns a miss into the index of the first larger sample. Clamping next to [1,
    /// route.Length - 1] keeps next - 1 valid, so distance 0 gives route[0] and anything past the
    /// end uses the last span. Direction is that span's normalized chord.
    /// </summary>
    private void PatrolPose(out Vector3 position, out Vector3 direction)
    {
        int found = Array.BinarySearch(distances, distance);
        int next = Mathf.Clamp(found < 0 ? ~found : found, 1, route.Length - 1);
        float t = Mathf.InverseLerp(distances[next - 1], distances[next], distance);
        Vector2 point = Vector2.Lerp(route[next - 1], route[next], t);
        Vector2 velocity = route[next] - route[next - 1];
        position = new Vector3(point.x, waterline, point.y);
        direction = new Vector3(velocity.x, 0f, velocity.y).normalized;
    }

    internal void Swim(ArenaSession session)
    {
        // Unity's bool conversion treats a null or destroyed session as absent.
        bool active = session && session.RoundRunning;
        bool overtime = active && session.InOvertime;
        float elapsed = active ? session.RoundElapsed : 0f;

        if (active)
        {
            // On the first running frame, speed is fixed so the patrol covers the gap to the bite
            // waypoint plus a whole number of laps (at least one) exactly at BiteTime, measured
            // with PatrolClock. For example, with a loop length of 200 and a 40-unit gap: 4.6 ×
            // 182.4 = 839.04, (839.04 − 40) / 200 ≈ 4.0, so 4 laps and speed = 840 / 182.4 ≈ 4.61.
            if (!roundStarted)
            {
                roundStarted = true;
                startingDistance = distance;
                float neededDistance = Mathf.Repeat(
                    distances[BiteWaypoint * Subdivisions] - startingDistance, Length);
                float pastTime = PatrolClock(BiteTime);
                int additionalLaps = Mathf.Max(1, Mathf.RoundToInt(
                    (CruiseSpeed * pastTime - neededDistance) / Length));
                speed = (neededDistance + additionalLaps * Length) / pastTime;
            }
            // Before the bite, position is a pure function of round time, so it never drifts.
            // After the bite, patrol restarts at ReturnDistance once ReturnAt has passed, moving
            // at twice speed to match PatrolClock's doubled rate.
            float nextDistance = bitten
                ? ReturnDistance + Mathf.Max(0f, elapsed - bitTime - ReturnAt)
                    * speed * OvertimeRate
                : startingDistance + PatrolClock(elapsed) * speed;
            distance = Mathf.Repeat(nextDistance, Length);
        }
        else
        {
            // Bite state is cleared only when the session is gone or its clock is back at zero; a
            // round that merely stops keeps it.
            if (roundStarted && (!session || session.RoundElapsed == 0f))
            {
                ResetBite();
            }
            // Idle cruising uses unscaled time, so it still moves when Time.timeScale is 0.
            distance = Mathf.Repeat(distance + Time.unscaledDeltaTime * CruiseSpeed, Length);
        }

        Vector3 position;
        Vector3 direction;
        PatrolPose(out position, out direction);

        float dive = 0f;
        // The bite starts only during overtime. BeginBite records the current pose, then distance
        // jumps to ReturnDistance so position and direction already hold the pose that Bite blends
        // back to.
        if (overtime)
        {
            if (!bitten && elapsed >= BiteTime)
            {
                BeginBite(elapsed, position, direction);
                distance = ReturnDistance;
                PatrolPose(out position, out direction);
            }
            if (bitten && elapsed - bitTime < ReturnAt)
            {
                Bite(elapsed - bitTime, ref position, ref direction, out dive);
            }
            else if (bitten)
            {
                // Past ReturnAt, or once overtime ends, HideBite runs every frame; it deactivates
                // only objects that are still active.
                HideBite();
            }
        }
        else if (bitten)
        {
            HideBite();
        }

        float now = Time.unscaledTime;
        // The fin bobs slightly around the waterline and is lowered by dive while the shark goes
        // under.
        position.y = waterline + 0.017f * Mathf.Sin(now * 3.5f) - dive;
        fin.localPosition = position;
        fin.localRotation = Heading(direction)
            * Quaternion.Euler(4.4f * Mathf.Sin(now * 2.9f), 0f, 0f);
        // The wake is a child of the fin, so this offset cancels the fin's bob and dive and keeps
        // the wake 0.014 above the waterline. Its alpha reaches zero once dive reaches 0.43.
        wake.localPosition = new Vector3(0f, waterline - position.y + 0.014f, 0f);
        wake.localScale = new Vector3(1f + 0.07f * Mathf.Sin(now * 2.1f), 1f, 1f);
        wakeMaterial.color = new Color(0.78f, 0.95f, 0.96f, 0.72f * (1f - Mathf.Clamp01(dive / 0.43f)));
    }

    /// <summary>
    /// Euler(0, θ, 0) maps local +x to (cos θ, 0, −sin θ); with θ = atan2(−z, x) that becomes the
    /// unit direction (x, 0, z).
    /// </summary>
    private static Quaternion Heading(Vector3 direction)
    {
        return Quaternion.Euler(0f, Mathf.Atan2(-direction.z, direction.x) * Mathf.Rad2Deg, 0f);
    }

    /// <summary>
    /// Returns 0 before first and 1 after last, smoothstepped in between.
    /// </summary>
    private static float Ease(float first, float last, float age)
    {
        return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(first, last, age));
    }

    /// <summary>
    /// Captures the bite target once, so later flamingo or patrol motion does not move it. A zero
    /// biteAim, which happens when the flamingo is straight above or below, falls back to the
    /// patrol heading.
    /// </summary>
    private void BeginBite(float now, Vector3 position, Vector3 heading)
    {
        bitten = true;
        bitTime = now;
        biteFrom = position;
        bitePoint = flamingo.localPosition;
        floatingRotation = flamingo.localRotation;
        biteAim = Vector3.ProjectOnPlane(bitePoint - position, Vector3.up).normalized;
        if (biteAim.sqrMagnitude < 0.1f) biteAim = heading;
        biteHeading = Heading(biteAim);
        gripAtClose = bitePoint - biteAim * GripRim + Vector3.up * RimHeight;
        // This is the body origin that puts the mouth grip, rotated by the heading and GripPitch,
        // exactly on gripAtClose.
        biteContact = gripAtClose - biteHeading * Quaternion.AngleAxis(GripPitch, Vector3.forward) * MouthGrip;
        splash.localPosition = new Vector3(bitePoint.x, waterline + 0.025f, bitePoint.z) - biteAim * 0.39f;
    }

    /// <summary>
    /// age counts seconds since BeginBite. Overlapping eases stage the motion: surfacing 0.04–0.56,
    /// lunging 0.06–0.98, locking onto the flamingo 0.61–0.98, diving 1.08–2.01, and blending back
    /// to patrol 1.99–2.39.
    /// </summary>
    private void Bite(float age, ref Vector3 position, ref Vector3 direction, out float dive)
    {
        float catchIn = Ease(0.11f, 0.56f, age);
        // mouthPresent rises with catchIn and falls again as the grip closes; it moves Pose's
        // third argument between 3 and 25.
        float mouthPresent = catchIn * (1f - Ease(0.64f, ClampAt, age));
        float surfaced = Ease(0.04f, 0.56f, age);
        float lockedOnFlamingo = Ease(0.61f, ClampAt, age);
        float divingWithCatch = Ease(DiveAt, FloatGoneAt, age);
        Quaternion bodyPitch = biteHeading * Quaternion.AngleAxis(
            GripPitch + 9f * surfaced * (1f - lockedOnFlamingo) - 23f * divingWithCatch, Vector3.forward);
        Vector3 mouthTarget = Vector3.Lerp(biteFrom, biteContact, Ease(0.06f, ClampAt, age))
            + biteAim * (1.35f * divingWithCatch);
        Vector3 mouthPoint = mouthTarget;
        // Height rises from 0.48 to 0.06 below the waterline while surfacing, moves to the contact
        // height, then sinks 1.66 with the catch.
        mouthPoint.y = Mathf.Lerp(Mathf.Lerp(waterline - 0.48f, waterline - 0.06f, surfaced),
            biteContact.y, lockedOnFlamingo) - 1.66f * divingWithCatch;
        // The breach body replaces the fin from age 0.12 until the flamingo vanishes, and finSkin
        // is hidden for exactly that window.
        bool showFin = age >= RimHeight && age < FloatGoneAt;
        breach.Show(showFin);
        if (showFin)
        {
            breach.Pose(mouthPoint, bodyPitch, Mathf.Lerp(3f, 25f, mouthPresent));
        }
        finSkin.enabled = !showFin;

        // While surfaced, the fin trails 1.12 behind the mouth. returning blends position and
        // heading back to the patrol pose Swim passed in, and dive sinks the fin by 0.89 until
        // that blend completes.
        float returning = Ease(1.99f, ReturnAt, age);
        Vector3 swimPosition = mouthPoint - biteAim * (1.12f * surfaced);
        position = Vector3.Lerp(swimPosition, position, returning);
        direction = Vector3.Slerp(biteAim, direction, returning);
        dive = 0.89f * Ease(0.02f, 0.15f, age) * (1f - returning);

        // At ClampAt the lunge and lock eases are 1 and the dive ease is 0, so mouthPoint equals
        // biteContact and mouthMove is zero. The flamingo therefore switches from its fixed spot
        // to following the mouth without a jump.
        if (age < FloatGoneAt)
        {
            Vector3 mouthMove = mouthPoint + bodyPitch * MouthGrip - gripAtClose;
            flamingo.localPosition = age < ClampAt ? bitePoint : bitePoint + mouthMove;
            // The flamingo tips up to 47° about the horizontal axis across the approach and
            // shrinks as it is pulled under.
            flamingo.localRotation = Quaternion.AngleAxis(47f * divingWithCatch,
                Vector3.Cross(biteAim, Vector3.up)) * floatingRotation;
            flamingo.localScale = new Vector3(1f - 0.28f * divingWithCatch,
                1f - 0.50f * divingWithCatch, 1f - 0.26f * divingWithCatch);
        }
        else if (flamingo.gameObject.activeSelf)
        {
            // It stays inactive until ResetBite reactivates it.
            flamingo.gameObject.SetActive(false);
        }
        // burst runs from 0 to 1 across the splash window; the square root makes the ring grow
        // fast at first while alpha fades linearly.
        float burst = Mathf.InverseLerp(0.75f, 1.94f, age);
        bool showSplash = age >= 0.75f && age < 1.94f;
        if (splash.gameObject.activeSelf != showSplash) splash.gameObject.SetActive(showSplash);
        if (showSplash)
        {
            splash.localPosition = new Vector3(bitePoint.x, waterline + 0.025f, bitePoint.z)
                + biteAim * (divingWithCatch - 0.39f);
            splash.localScale = Vector3.one * Mathf.Lerp(0.32f, 1.60f, Mathf.Sqrt(burst));
            splashMaterial.color = new Color(0.88f, 0.99f, 0.98f, 0.70f * (1f - burst));
        }
    }

    /// <summary>
    /// Hides the bite visuals without restoring the flamingo, which stays hidden until ResetBite.
    /// </summary>
    private void HideBite()
    {
        if (flamingo.gameObject.activeSelf) flamingo.gameObject.SetActive(false);
        if (splash.gameObject.activeSelf) splash.gameObject.SetActive(false);
        breach.Show(false);
        finSkin.enabled = true;
    }

    /// <summary>
    /// The next running frame re-plans speed from wherever the fin is. Every reference is
    /// null-checked, so this can run before Initialize.
    /// </summary>
    internal void ResetBite()
    {
        roundStarted = false; bitten = false;
        if (flamingo)
        {
            flamingo.localScale = Vector3.one;
            flamingo.gameObject.SetActive(true);
        }
        if (splash) splash.gameObject.SetActive(false);
        if (breach != null) breach.Show(false);
        if (finSkin) finSkin.enabled = true;
    }

    /// <summary>
    /// SetParent with worldPositionStays false keeps the new object's default local pose under
    /// parent.
    /// </summary>
    private static Transform WaterDetail(ArenaLavaEffects fx, string name, Mesh mesh,
        Material material, Transform parent)
    {
        GameObject gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent, false);
        gameObject.AddComponent<MeshFilter>().sharedMesh = fx.Own(mesh);
        MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return gameObject.transform;
    }

    /// <summary>
    /// Builds two mirrored strips trailing behind the fin (negative x) in a widening V, each with
    /// 11 vertex pairs and 10 quads. The lateral offset grows from 0.06 to 0.83, the distance back
    /// from 0.18 to 2.98, and the half-width from 0.024 to 0.094.
    /// </summary>
    private static Mesh MakeWake()
    {
        var vertices = new List<Vector3>();
        var colors = new List<Color>();
        var triangles = new List<int>();
        for (int side = -1; side <= 1; side += 2)
        {
            int firstVertex = vertices.Count;
            for (int step = 0; step <= 10; step++)
            {
                float along = step / 10f;
                float lateral = side * (0.06f + 0.51f * along + 0.26f * along * along);
                float back = -0.18f - 2.8f * along;
                float width = 0.024f + 0.07f * along;
                vertices.Add(new Vector3(back, 0f, lateral + width));
                vertices.Add(new Vector3(back, 0f, lateral - width));
                // The alpha is 0 at both ends and peaks near along ≈ 0.24, where along^0.48 = 0.5.
                Color color = new Color(1f, 1f, 1f, Mathf.Sin(Mathf.PI * Mathf.Pow(along, 0.48f)) * 0.95f);
                colors.Add(color); colors.Add(color);
                if (step < 10) Quad(triangles, firstVertex + step * 2);
            }
        }
        return FoamMesh("Shark wake", vertices, colors, triangles);
    }

    /// <summary>
    /// Builds a ragged ring plus nine spray dashes, flat at y = 0. The ring has 29 vertex pairs
    /// because step 28 repeats angle 0 and closes the seam; the 7- and 11-lobe terms roughen the
    /// radius around 0.72.
    /// </summary>
    private static Mesh MakeSplash()
    {
        var vertices = new List<Vector3>();
        var colors = new List<Color>();
        var triangles = new List<int>();
        const int Segments = 28;
        for (int step = 0; step <= Segments; step++)
        {
            float angle = step * 2f * Mathf.PI / Segments;
            float radius = 0.72f + 0.070f * Mathf.Sin(angle * 7f) + 0.033f * Mathf.Cos(angle * 11f);
            Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            vertices.Add(outward * (radius - 0.06f));
            vertices.Add(outward * (radius + 0.045f));
            Color color = new Color(1f, 1f, 1f, 0.56f + 0.42f * Mathf.Sin(angle * 4f + 0.4f));
            colors.Add(color); colors.Add(color);
            if (step < Segments) Quad(triangles, step * 2);
        }
        const int Spray = 9;
        for (int step = 0; step < Spray; step++)
        {
            float angle = step * 2f * Mathf.PI / Spray;
            Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 across = new Vector3(-outward.z, 0f, outward.x) * 0.032f;
            int vertex = vertices.Count;
            // Quad only records indices, so calling it before the four vertices are added works;
            // each dash tapers from 0.97 out to 1.10.
            Quad(triangles, vertex);
            vertices.Add(outward * 0.97f + across); vertices.Add(outward * 0.97f - across);
            vertices.Add(outward * 1.10f + across * 0.15f); vertices.Add(outward * 1.10f - across * 0.15f);
            Color color = new Color(1f, 1f, 1f, 0.82f);
            colors.Add(color); colors.Add(color); colors.Add(color); colors.Add(color);
        }
        return FoamMesh("Flamingo splash", vertices, colors, triangles);
    }

    /// <summary>
    /// Expects a and a + 1 to form one edge pair and a + 2 and a + 3 the next, and adds the two
    /// triangles between them.
    /// </summary>
    private static void Quad(List<int> indices, int a)
    {
        indices.Add(a); indices.Add(a + 2); indices.Add(a + 1);
        indices.Add(a + 1); indices.Add(a + 2); indices.Add(a + 3);
    }

    private static Mesh FoamMesh(string name, List<Vector3> vertices, List<Color> colors, List<int> triangles)
    {
        Mesh mesh = new Mesh { name = name };
        mesh.SetVertices(vertices);
        mesh.SetColors(colors);
        mesh.SetTriangles(triangles, 0);
        return mesh;
    }
}
