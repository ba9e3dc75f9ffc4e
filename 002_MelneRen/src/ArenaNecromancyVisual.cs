/*
 * Drives one unit's necromancy orb, tracking hand and beam effects. Apply is called with the
 * attack clocks and target points; it poses the orb and fades the gray orb. While the orb has
 * power or a beam is live, it hooks BeforeCamera into Camera.onPreCull, binds to the scene's unit
 * mask and builds per-camera mesh copies. BeforeCamera draws each effect part for an accepted
 * camera through DrawPart, which redoes per-vertex facing alpha only when the 30 Hz frame or the
 * camera pose changes. ReleaseView undoes the hook and the mask registration when nothing is
 * visible, on disable and on destroy.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

internal sealed class ArenaNecromancyVisual : MonoBehaviour, IArenaSpellVisual
{
    /// <summary>
    /// Holds the gray orb renderers whose power is above zero; Apply adds and removes them. The set
    /// is static, so it spans every instance.
    /// </summary>
    internal static bool Transient(Renderer renderer) { return transient.Contains(renderer); }
    private static readonly HashSet<Renderer> transient = new HashSet<Renderer>();
    private Unit unit;
    private Transform ground;
    private Transform orb;
    private Transform hand;
    private Renderer gray;
    private readonly ArenaNecromancyRules.Heading heading = new ArenaNecromancyRules.Heading();
    private ArenaNecromancyRules.Clock clock;
    private ArenaNecromancyRules.DualAttack attacks;
    private ArenaSpellUnitMask mask;
    private Camera editorCamera;
    private UnitEditorManager editor;
    /// <summary>
    /// Built on the first visible Apply, with one entry per item of ArenaNecromancyAssets.Effects.
    /// </summary>
    private ViewPart[] parts;
    private MaterialPropertyBlock grayBlock;
    private MaterialPropertyBlock glowBlock;
    private MaterialPropertyBlock effectBlock;
    /// <summary>
    /// Seconds from the last Apply. They drive beam flow, the cast spin, the color frame and the
    /// light pulse.
    /// </summary>
    private double flow;
    /// <summary>
    /// Aim points from Apply. They are indexed in step with attacks.Links, and Bounds and
    /// BeforeCamera loop over their length.
    /// </summary>
    private Vector3[] targets;
    /// <summary>
    /// Orb base saved by BeginDrop. The Stop phase eases from here back to Rest.
    /// </summary>
    private Vector3 stopOrb;
    private Vector3 orbBase;
    /// <summary>
    /// Keeps the onPreCull subscription single, so it is added once and removed once.
    /// </summary>
    private bool subscribed;
    private bool registered;

    /// <summary>
    /// Per-part view state with one mesh copy, color array and set of cache keys per camera slot.
    /// The slot is side + 2 * link, so slots 0 and 1 serve the two sides for the first target and
    /// slots 2 and 3 serve the second.
    /// </summary>
    private sealed class ViewPart
    {
        internal ArenaNecromancyAssets.Part Source;
        internal Mesh[] Meshes;
        internal Color32[][] Colors;
        /// <summary>
        /// Holds the 30 Hz frame of the last alpha pass for each slot. int.MinValue forces the
        /// first pass.
        /// </summary>
        internal int[] ColorFrame;
        /// <summary>
        /// Holds the source geometry frame last uploaded to each slot. Only beam parts read it.
        /// </summary>
        internal int[] GeometryFrame;
        internal Vector3[] CameraPosition;
        internal Vector3[] CameraForward;
        internal Vector3[] Vertices;
        internal Vector3[] Normals;
        internal float Alpha;
        internal float EdgePower;
        internal ArenaNecromancyFacing.Edge Edge;
        internal bool Cull;
        internal Color Tint;
    }

    internal Vector3 OrbLocal { get; private set; }
    /// <summary>
    /// Falls back to this object's own position when there is no ground transform.
    /// </summary>
    internal Vector3 OrbWorld { get { return ground ? ground.TransformPoint(OrbLocal) : transform.position; } }
    internal float HandYaw { get { return (float)heading.Angle; } }
    /// <summary>
    /// Counts links 0 and 1 whose BeamPower is positive, so the result is 0, 1 or 2, and 0 before
    /// the first Apply.
    /// </summary>
    internal int VisibleBeams
    {
        get
        {
            int a = attacks != null && attacks.Links[0].Clock.BeamPower > 0 ? 1 : 0;
            int b = attacks != null && attacks.Links[1].Clock.BeamPower > 0 ? 1 : 0;
            return a + b;
        }
    }
    /// <summary>
    /// Rotates about HandPivot by HandYaw: it shifts the pivot to the origin, turns, then shifts
    /// back, so a point at HandPivot stays fixed.
    /// </summary>
    private Matrix4x4 HandFrame
    {
        get
        {
            return Matrix4x4.TRS(ArenaNecromancyAssets.HandPivot, Quaternion.Euler(0f, HandYaw, 0f), Vector3.one)
                * Matrix4x4.Translate(-ArenaNecromancyAssets.HandPivot);
        }
    }

    GameObject IArenaSpellVisual.Root { get { return gameObject; } }
    /// <summary>
    /// Starts from a 1.6 * scale cube around the orb, grows it to cover each live beam target, then
    /// Expand adds 1.4 * scale to the size. At scale 1 with no beams the box is 3.0 wide.
    /// </summary>
    Bounds IArenaSpellVisual.Bounds
    {
        get
        {
            float scale = ground ? Mathf.Abs(ground.lossyScale.x) : 1f;
            Bounds value = new Bounds(OrbWorld, Vector3.one * (1.6f * scale));
            if (attacks != null)
            {
                for (int i = 0; i < targets.Length; i++)
                {
                    if (attacks.Links[i].Clock.BeamPower > 0) value.Encapsulate(targets[i]); // Live beams stretch from the orb to their target.
                }
            }
            value.Expand(scale * 1.4f);
            return value;
        }
    }

    private void Awake()
    {
        ArenaNecromancyAssets.Ensure();
        unit = GetComponentInParent<Unit>();
        ground = unit ? unit.transform : transform.parent;
        orb = transform.Find("Dormant orb");
        hand = transform.Find("Tracking hand");
        gray = orb.GetComponent<Renderer>();
        // All three orb positions start at Rest, so a Stop before any BeginDrop eases from rest.
        OrbLocal = orbBase = stopOrb = ArenaNecromancyAssets.Rest;
        grayBlock = new MaterialPropertyBlock();
        glowBlock = new MaterialPropertyBlock();
        effectBlock = new MaterialPropertyBlock();
    }

    internal void BeginDrop()
    {
        // Saves where the orb is now, so the Stop phase eases from this point instead of jumping.
        stopOrb = orbBase;
    }
    internal void Track(Vector3 aim, float seconds, float speed)
    {
        if (!ground || !hand) return;
        // Works in ground-local space relative to the hand pivot, so the yaw is independent of how
        // the unit is turned.
        Vector3 direction = ground.InverseTransformPoint(aim) - ArenaNecromancyAssets.HandPivot;
        // Skips aims almost straight above or below the pivot (horizontal length under 0.001),
        // where the yaw has no meaning.
        if (direction.x * direction.x + direction.z * direction.z < 0.000001f) return;
        // Atan2(x, z) gives degrees from +Z toward +X. The hand's rest yaw is taken off before the
        // heading advances toward it over seconds at speed.
        heading.Advance(Math.Atan2(direction.x, direction.z) * (180 / Math.PI) - ArenaNecromancyAssets.HandForwardYaw,
            seconds, speed);
        hand.localRotation = Quaternion.Euler(0f, HandYaw, 0f);
    }
    internal void Apply(ArenaNecromancyRules.DualAttack connections, double seconds, Vector3[] aims)
    {
        if (!orb) return;
        attacks = connections;
        ArenaNecromancyRules.Clock state = clock = connections.Orb;
        flow = seconds;
        targets = aims;
        // Track 1 of the attack animation gives the orb's active pose at this time.
        ArenaNecromancyAssets.Pose attack = ArenaNecromancyAssets.SampleAttack(1, seconds);
        if (state.State == ArenaNecromancyRules.Phase.Wake)
        {
            // Wake moves from Rest toward the attack position by power: at power 0.5 the orb sits
            // halfway.
            orbBase = Vector3.Lerp(ArenaNecromancyAssets.Rest, attack.Position, state.Power);
        }
        else if (state.State == ArenaNecromancyRules.Phase.Extend || state.State == ArenaNecromancyRules.Phase.Attack)
        {
            orbBase = attack.Position;
        }
        else if (state.State == ArenaNecromancyRules.Phase.Stop)
        {
            // Stop runs over 0.2333 s, easing with 0.3t + 0.7t², so t = 0.5 gives 0.325 of the way
            // back. Between 0.2333 s and 0.3 s a half-sine bob of 0.003 upward plays, peaking near
            // 0.2667 s.
            double t = Math.Min(1, state.Age / 0.23333333333333334);
            orbBase = Vector3.Lerp(stopOrb, ArenaNecromancyAssets.Rest, (float)(0.3 * t + 0.7 * t * t));
            if (t >= 1 && state.Age < 0.3)
                orbBase += Vector3.up * (0.003f * Mathf.Sin((float)((state.Age - 0.23333333333333334)
                    / 0.06666666666666665 * Math.PI)));
        }
        else
        {
            orbBase = ArenaNecromancyAssets.Rest;
        }
        // Turning the base about the hand pivot makes the orb follow the tracking hand.
        OrbLocal = HandFrame.MultiplyPoint3x4(orbBase);
        orb.localPosition = OrbLocal;
        orb.localRotation = Quaternion.Euler(0f, HandYaw, 0f) * attack.Rotation;
        orb.localScale = attack.Scale;
        float power = state.Power;
        // A transition means power strictly between 0 and 1. Only then does the gray orb use the
        // transition material and fade with alpha 1 - power, so power 0.25 gives alpha 0.75.
        bool transition = power > 0 && power < 1;
        // The gray orb hides once power is effectively 1, when the effect parts replace it.
        gray.enabled = power < 0.99999f;
        Material graySurface = transition ? ArenaNecromancyAssets.Transition : ArenaNecromancyAssets.Idle;
        if (gray.sharedMaterial != graySurface) gray.sharedMaterial = graySurface;
        grayBlock.SetColor("_Color", new Color(1f, 1f, 1f, transition ? 1 - power : 1));
        gray.SetPropertyBlock(grayBlock);
        if (power > 0) transient.Add(gray); else transient.Remove(gray);
        // Effect work runs only while the orb has power or a beam is live. Otherwise the camera
        // hook and the mask registration are dropped.
        if (power > 0 || VisibleBeams > 0)
        {
            EditorView();
            BindMask();
            if (parts == null) CreateParts();
            UpdateGeometry();
            ArenaNecromancyAssets.UpdateFlow(seconds);
            // Subscribes once; ReleaseView clears the flag when it unsubscribes.
            if (!subscribed)
            {
                subscribed = true;
                Camera.onPreCull += BeforeCamera;
            }
        }
        else ReleaseView();
    }
    private void EditorView()
    {
        // Acts only while testing in the unit editor with MelneRen.Selected false. It caches the
        // manager and its private m_Camera, read by reflection, then reuses or adds the editor
        // view on the manager so the scene gets a scope at the unit's ground position.
        if (MelneRen.Selected || !UnitEditorManager.isTestingUnit) return;
        if (!editor) editor = FindObjectOfType<UnitEditorManager>();
        if (!editor) return;
        if (!editorCamera) editorCamera = AccessTools.Field(typeof(UnitEditorManager), "m_Camera").GetValue(editor) as Camera;
        if (!editorCamera) return;
        if (ArenaSpellSimulation.Editor(gameObject.scene) != null) return;
        ArenaNecromancyEditorView owner = editor.GetComponent<ArenaNecromancyEditorView>();
        if (!owner) owner = editor.gameObject.AddComponent<ArenaNecromancyEditorView>();
        owner.Ensure(gameObject.scene, editorCamera, ground.position);
    }

    /// <summary>
    /// Follows the scene's current mask: when the mask changes it leaves the old one and joins the
    /// new one once. Apply and every BeforeCamera call this, so a swapped mask is picked up before
    /// drawing.
    /// </summary>
    private void BindMask()
    {
        ArenaSpellUnitMask source = ArenaSpellSimulation.Mask(gameObject.scene);
        if (!ReferenceEquals(mask, source))
        {
            if (registered) mask?.Remove(this);
            registered = false;
            mask = source;
        }
        if (mask != null && !registered)
        {
            mask.Add(this);
            registered = true;
        }
    }
    private void CreateParts()
    {
        parts = new ViewPart[ArenaNecromancyAssets.Effects.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            ArenaNecromancyAssets.Part source = ArenaNecromancyAssets.Effects[i];
            ArenaNecromancyAssets.Surface profile = ArenaNecromancyAssets.Data.materials[source.Material];
            // Materials 0, 1 and 4 use white and the others use the profile's linear base color.
            // Materials 2 and up are then scaled by emission, capped at 2.8.
            Color tint = source.Material == 0 || source.Material == 1 || source.Material == 4 ? Color.white
                : new Color(profile.baseColorLinear[0], profile.baseColorLinear[1], profile.baseColorLinear[2]);
            if (source.Material >= 2) tint *= Mathf.Min(2.8f, profile.emissionStrength);
            ViewPart part = new ViewPart { Source = source, Vertices = source.Vertices, Normals = source.Normals, Tint = tint,
                Alpha = source.Material == 0 ? 1f : source.Material == 1 ? 0.62f : profile.softOpacity ?? (source.Material == 2 ? 0.75f : 0.22f),
                EdgePower = profile.edgeFacingPower ?? (source.Material == 1 ? 1.15f : 0.4f), Cull = profile.backfaceCulling };
            // The edge curve is cached on the profile, so parts sharing a material share it.
            // Material 0 uses its own curve in DrawPart instead.
            if (source.Material != 0 && profile.Edge == null) profile.Edge = new ArenaNecromancyFacing.Edge(part.EdgePower);
            if (source.Material != 0) part.Edge = profile.Edge;
            // Nodes 3 and up (beam and cast) get four slots, two sides times two links. The other
            // nodes get two.
            int cameras = source.Node >= 3 ? 4 : 2;
            part.Meshes = new Mesh[cameras];
            part.Colors = new Color32[cameras][];
            part.ColorFrame = new int[cameras];
            part.GeometryFrame = new int[cameras];
            part.CameraPosition = new Vector3[cameras];
            part.CameraForward = new Vector3[cameras];
            for (int j = 0; j < cameras; j++)
            {
                // Each slot needs its own mesh copy because the vertex colors depend on the
                // camera. MarkDynamic suits their frequent rewrites.
                part.Meshes[j] = UnityEngine.Object.Instantiate(source.Mesh);
                part.Meshes[j].name = "Necromancy retained view " + j + " / " + source.Name;
                part.Meshes[j].MarkDynamic();
                part.Colors[j] = new Color32[source.Vertices.Length];
                part.ColorFrame[j] = part.GeometryFrame[j] = int.MinValue;
            }
            parts[i] = part;
        }
    }
    /// <summary>
    /// Only while a beam is live: advances the shared beam geometry to the current flow and points
    /// beam parts at it. DrawPart uploads it when the frame changes.
    /// </summary>
    private void UpdateGeometry()
    {
        if (VisibleBeams == 0) return;
        foreach (ViewPart part in parts)
        {
            if (part.Source.Node == 3)
            {
                ArenaNecromancyAssets.Part source = part.Source;
                ArenaNecromancyAssets.UpdateBeam(source, flow);
                part.Vertices = source.FlowVertices;
                part.Normals = source.FlowNormals;
            }
        }
    }
    /// <summary>
    /// Maps mesh X to the side axis, mesh Y along the beam and mesh -Z to the top axis, starting
    /// 0.49 * scale past the origin. For origin (0,0,0), destination (0,0,10), scale 1 and length
    /// 0.5, the start is z = 0.49 and Y spans (10 - 0.49) * 0.5 = 4.755.
    /// </summary>
    internal static Matrix4x4 BeamFrame(Vector3 origin, Vector3 destination, float scale, float length)
    {
        Vector3 delta = destination - origin;
        float distance = delta.magnitude;
        // Coincident points fall back to +Z so the frame still has a direction.
        Vector3 forward = distance > 0.00001f ? delta / distance : Vector3.forward;
        Vector3 side = Vector3.Cross(Vector3.up, forward);
        // A vertical beam makes Cross(up, forward) vanish, so +Z is used as the reference axis
        // instead.
        if (side.sqrMagnitude < 0.00001f) side = Vector3.Cross(Vector3.forward, forward);
        side.Normalize();
        Vector3 top = Vector3.Cross(forward, side).normalized;
        Vector3 start = origin + forward * (0.49f * scale);
        Matrix4x4 value = Matrix4x4.identity;
        value.SetColumn(0, new Vector4(side.x * scale, side.y * scale, side.z * scale, 0));
        // Max(0, …) keeps the Y column from flipping when the target is within 0.49 * scale.
        Vector3 depth = forward * (Mathf.Max(0, distance - 0.49f * scale) * length);
        value.SetColumn(1, new Vector4(depth.x, depth.y, depth.z, 0));
        value.SetColumn(2, new Vector4(-top.x * scale, -top.y * scale, -top.z * scale, 0));
        value.SetColumn(3, new Vector4(start.x, start.y, start.z, 1));
        return value;
    }
    /// <summary>
    /// Runs before culling for every camera. It draws only for a live unit and an accepted camera,
    /// and each draw targets that camera alone.
    /// </summary>
    private void BeforeCamera(Camera camera)
    {
        if (!this || !gameObject.activeInHierarchy || clock == null || parts == null || !camera || !unit || !unit.data || unit.data.Dead) return;
        ArenaSession session = ArenaSession.Current;
        int side = 0;
        // In this scene's arena session, only session cameras draw: side 0 for the side-0 camera
        // and 1 for any other. Outside a session, only the editor camera, or else the main camera,
        // draws.
        if (session && session.gameObject.scene == gameObject.scene)
        {
            if (!session.UsesCamera(camera)) return;
            side = ReferenceEquals(camera, session.CameraForSide(0)) ? 0 : 1;
        }
        else if (!ReferenceEquals(camera, editorCamera ? editorCamera : Camera.main)) return;
        BindMask();
        float scale = Mathf.Abs(ground.lossyScale.x);
        float power = clock.Power;
        Matrix4x4 orbMatrix, auraMatrix;
        Matrices(out orbMatrix, out auraMatrix);
        foreach (ViewPart part in parts)
        {
            ArenaNecromancyAssets.Part source = part.Source;
            bool beam = source.Node == 3, cast = source.Node == 4;
            // Orb (node 1) and aura parts draw once, scaled by orb power.
            if (!beam && !cast)
            {
                if (power > 0) DrawPart(part, camera, side, source.Node == 1 ? orbMatrix : auraMatrix, power);
                continue;
            }
            for (int i = 0; i < targets.Length; i++)
            {
                ArenaNecromancyRules.Clock link = attacks.Links[i].Clock;
                // Beams draw per link with real length and beam power; cast parts draw only during
                // that link's Attack phase.
                if (beam && (link.Length <= 0.00001f || link.BeamPower <= 0)) continue;
                if (cast && (link.State != ArenaNecromancyRules.Phase.Attack || power <= 0)) continue;
                Vector3 destination = targets[i];
                // A beam runs from the orb to the target and is stretched by the link length. A
                // cast frame is only aimed from the target toward the orb.
                Matrix4x4 matrix = BeamFrame(beam ? OrbWorld : destination, beam ? destination : OrbWorld, scale,
                    beam ? link.Length : 1);
                if (cast)
                {
                    // A cast keeps unit length, sits at the target and spins -720° per 4 s of
                    // flow. At flow 1 that is -180°.
                    matrix.SetColumn(1, matrix.GetColumn(1).normalized * scale);
                    matrix.SetColumn(3, new Vector4(destination.x, destination.y, destination.z, 1));
                    matrix *= Matrix4x4.Rotate(Quaternion.AngleAxis((float)(-720 * (flow / 4 % 1)), Vector3.up));
                }
                // The link index picks slots 2 and 3 for the second target, so each side and link
                // keeps its own colors.
                DrawPart(part, camera, side + 2 * i, matrix, beam ? link.BeamPower : power);
            }
        }
        if (power > 0)
        {
            Vector3 point = OrbWorld + ground.TransformVector(new Vector3(-0.045f, -0.045f, 0.06f));
            // The pulse swings 1 ± 0.14 as sin(3π·flow), a period of 2/3 s, offset by the atlas
            // phase.
            float pulse = 1 + 0.14f * Mathf.Sin((float)(Math.PI * 12 * (flow / 4 + ArenaNecromancyAssets.Data.orb.atlasPhaseOriginTurns)));
            Light(camera, point, 0.56f * scale, new Color(0.13f, 1f, 0.065f, power * 0.65f * pulse));
            Light(camera, point, 0.19f * scale, new Color(0.72f, 1f, 0.58f, power * 0.92f * pulse));
        }
    }
    private void Matrices(out Matrix4x4 orbMatrix, out Matrix4x4 auraMatrix)
    {
        ArenaNecromancyAssets.Pose attack = ArenaNecromancyAssets.SampleAttack(1, flow);
        ArenaNecromancyAssets.Pose cast = ArenaNecromancyAssets.SampleAttack(2, flow);
        // OrbLocal already includes the hand rotation, so only the yaw times the attack rotation
        // is applied here.
        orbMatrix = ground.localToWorldMatrix * Matrix4x4.TRS(OrbLocal,
            Quaternion.Euler(0f, HandYaw, 0f) * attack.Rotation, attack.Scale);
        // The aura uses the cast pose shifted by the orb's offset from its attack position, so it
        // follows the orb during Wake and Stop. It is turned about the hand pivot and scaled by
        // clock.Aura.
        auraMatrix = ground.localToWorldMatrix * HandFrame * Matrix4x4.TRS(
            cast.Position + orbBase - attack.Position, cast.Rotation, cast.Scale * clock.Aura);
    }
    /// <summary>
    /// Records the orb and aura meshes with the Reveal material into the caller's buffer. The
    /// guards match BeforeCamera and also require power above zero.
    /// </summary>
    internal void RevealOrb(CommandBuffer buffer)
    {
        if (!this || !gameObject.activeInHierarchy || clock == null || parts == null || clock.Power <= 0 || !ground || !unit || !unit.data || unit.data.Dead) return;
        Matrix4x4 orbMatrix, auraMatrix;
        Matrices(out orbMatrix, out auraMatrix);
        foreach (ViewPart part in parts)
            if (part.Source.Node == 1 || part.Source.Node == 2)
                buffer.DrawMesh(part.Source.Mesh, part.Source.Node == 1 ? orbMatrix : auraMatrix,
                    ArenaNecromancyAssets.Reveal, 0, 0);
    }
    private void DrawPart(ViewPart view, Camera camera, int side, Matrix4x4 matrix, float strength)
    {
        ArenaNecromancyAssets.Part source = view.Source;
        Matrix4x4 inverse = matrix.inverse;
        Vector4 rightColumn = matrix.GetColumn(0), upColumn = matrix.GetColumn(1), backColumn = matrix.GetColumn(2);
        Vector3 scaleSquares = new Vector3(rightColumn.sqrMagnitude, upColumn.sqrMagnitude, backColumn.sqrMagnitude);
        // Skips a draw when any axis has squared length under 1e-12, because the inverse would be
        // meaningless.
        if (Mathf.Min(scaleSquares.x, Mathf.Min(scaleSquares.y, scaleSquares.z)) < 0.000000000001f) return;
        // Axes orthogonal within a relative 1e-5 count as rigid. Then facing is computed in object
        // space from the eye mapped by the inverse; otherwise each vertex is done in world space
        // with inverse-transpose normals.
        bool rigid = Mathf.Abs(Vector4.Dot(rightColumn, upColumn)) <= 0.00001f * Mathf.Sqrt(scaleSquares.x * scaleSquares.y)
            && Mathf.Abs(Vector4.Dot(rightColumn, backColumn)) <= 0.00001f * Mathf.Sqrt(scaleSquares.x * scaleSquares.z)
            && Mathf.Abs(Vector4.Dot(upColumn, backColumn)) <= 0.00001f * Mathf.Sqrt(scaleSquares.y * scaleSquares.z);
        Vector3 eye = camera.transform.position, eyeDirection = camera.transform.forward;
        ArenaNecromancyFacing facing = new ArenaNecromancyFacing(camera.orthographic ? inverse.MultiplyVector(-eyeDirection) : inverse.MultiplyPoint3x4(eye),
            scaleSquares, camera.orthographic);
        Matrix4x4 objectNormals = inverse.transpose;
        // Uploads beam geometry only when the source frame has moved on since this slot's last
        // upload.
        if (source.Node == 3 && view.GeometryFrame[side] != source.GeometryFrame)
        {
            Mesh mesh = view.Meshes[side];
            mesh.vertices = view.Vertices;
            mesh.normals = view.Normals;
            mesh.uv = source.FlowUV;
            mesh.bounds = source.FlowMesh.bounds;
            view.GeometryFrame[side] = source.GeometryFrame;
        }
        Color32[] colors = view.Colors[side];
        // The color frame is floor(flow * 30), so flow 1.05 gives 31. Alpha is redone when that
        // changes or the camera moves or turns.
        int secondColor = (int)Math.Floor(flow * 30);
        bool recolor = view.ColorFrame[side] != secondColor || view.CameraPosition[side] != eye || view.CameraForward[side] != eyeDirection;
        if (recolor) for (int i = 0; i < colors.Length; i++)
        {
            float signed;
            if (rigid) signed = facing.Get(view.Vertices[i], view.Normals[i]);
            else {
                Vector3 world = matrix.MultiplyPoint3x4(view.Vertices[i]);
                Vector3 normal = objectNormals.MultiplyVector(view.Normals[i]).normalized;
                Vector3 direction = camera.orthographic ? -eyeDirection : (eye - world).normalized;
                signed = Vector3.Dot(normal, direction);
            }
            // Culled materials count only front-facing values. Double-sided ones use the absolute
            // facing.
            float facingSide = view.Cull ? (signed > 0 ? signed : 0) : (signed < 0 ? -signed : signed);
            float x = view.Alpha;
            if (source.Material == 0)
            {
                // Material 0 is clear on back faces. Front faces get 0.58 + 0.40 * (0.017 + 0.983
                // * edge⁵): about 0.587 facing the camera and 0.98 edge-on.
                if (signed <= 0) x = 0;
                else {
                    float edge = 1 - Mathf.Clamp01(facingSide);
                    float edgeSquared = edge * edge;
                    x *= 0.58f + 0.40f * (0.017f + 0.983f * edgeSquared * edgeSquared * edge);
                }
            }
            else x *= view.Edge.Get(facingSide);
            // Clamps and rounds the alpha to a byte. Color channels stay white because the tint
            // comes from the property block.
            colors[i] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(x) * 255 + 0.5f));
        }
        if (recolor)
        {
            view.Meshes[side].colors32 = colors;
            view.ColorFrame[side] = secondColor;
            view.CameraPosition[side] = eye;
            view.CameraForward[side] = eyeDirection;
        }
        Color tint = view.Tint;
        // Strength rides in the tint's alpha through the property block, separate from the
        // per-vertex facing alpha.
        tint.a = strength;
        effectBlock.SetColor("_Color", tint);
        // The material depends on whether a mask is bound. The draw goes only to this camera, with
        // no shadows cast or received.
        Graphics.DrawMesh(view.Meshes[side], matrix, ArenaNecromancyAssets.EffectMaterial(source.Material, mask != null), 0, camera, 0, effectBlock,
            ShadowCastingMode.Off, false);
    }
    private void Light(Camera camera, Vector3 point, float size, Color color)
    {
        glowBlock.SetColor("_Color", color);
        // The quad takes the camera's rotation, so the glow always faces the viewer.
        Graphics.DrawMesh(ArenaNecromancyAssets.GlowQuad, Matrix4x4.TRS(point, camera.transform.rotation, Vector3.one * size), ArenaNecromancyAssets.GlowMaterial(mask != null), 0, camera, 0, glowBlock,
            ShadowCastingMode.Off, false);
    }
    /// <summary>
    /// The mesh copies are kept, so a later Apply can reuse them without rebuilding.
    /// </summary>
    private void ReleaseView()
    {
        if (subscribed) { Camera.onPreCull -= BeforeCamera; subscribed = false; }
        if (registered) { mask?.Remove(this); registered = false; }
        mask = null;
    }
    private void OnDisable() { ReleaseView(); if (gray) transient.Remove(gray); }
    private void OnDestroy()
    {
        ReleaseView();
        if (gray) transient.Remove(gray);
        // Destroys the per-slot mesh copies made in CreateParts.
        if (parts != null) foreach (ViewPart part in parts) foreach (Mesh mesh in part.Meshes) if (mesh) UnityEngine.Object.Destroy(mesh);
    }
}
