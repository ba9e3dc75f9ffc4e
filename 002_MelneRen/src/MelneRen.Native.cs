/*
 * Replaces the base map's battlefield water with a generated river attached to the arena building,
 * and hides the base map's own surfaces. Initialize starts the Attach coroutine, which runs over
 * two frames. The first frame's step clones the native Water settings and water material onto a
 * new mesh with a trigger box, hides base-map renderers, colliders and foliage, and builds
 * boundary, barrier and floor colliders. The second step rescans A* navigation over those
 * colliders and only then sets Ready. Restore undoes all recorded changes; it runs on any failure
 * and on OnDestroy. Once Ready, FixedUpdate pushes units caught inside the river channel out to
 * the nearer bank.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Pathfinding;

using BepInEx.Logging;
using HarmonyLib;

using Unity.Entities;
using Unity.Entities.Hybrid;

using UnityEngine;
using UnityEngine.SceneManagement;

using ToyBox;
using TFBGames;

using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.UnitPlacement;

/// <summary>
/// The arena supplies land, water and a bridge. The TABS battlefield itself is suppressed.
/// </summary>
public sealed class ArenaNativeWater :
    MonoBehaviour
{
    /// <summary>
    /// Scene searched by Bind; it must already be loaded, or GetRootGameObjects has nothing usable
    /// and Bind throws.
    /// </summary>
    public const string BaseMap = "05_AsiaTemple_VC";
    /// <summary>
    /// Reflects SceneSettings' non-public instance field "offset"; when this is null, Bind and
    /// Restore both skip all team-settings changes.
    /// </summary>
    private static readonly FieldInfo TeamOffset =
        typeof(SceneSettings).GetField("offset", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Arena building passed to Bind; RebuildNavigation reads its bounds, and Restore clears it.
    /// </summary>
    private ToyBuilding bound;
    /// <summary>
    /// Each key is a component Bind disabled, and the value is the enabled state Restore writes
    /// back. Only enabled components are recorded, so the value is true.
    /// </summary>
    private readonly Dictionary<Renderer, bool> hiddenRenderers = new Dictionary<Renderer, bool>();
    private readonly Dictionary<Collider, bool> hiddenColliders = new Dictionary<Collider, bool>();
    private readonly Dictionary<FadingFoliage, bool> hiddenFoliage = new Dictionary<FadingFoliage, bool>();
    /// <summary>
    /// Undo closures captured per recast graph by RebuildNavigation and run once by Restore.
    /// </summary>
    private readonly List<Action> restoreGraphSettings = new List<Action>();
    /// <summary>
    /// Every collider object created here, including walls, ground pieces and slabs, so that
    /// Restore can destroy them all.
    /// </summary>
    private readonly List<GameObject> unitBoundary = new List<GameObject>();
    /// <summary>
    /// River wall colliders, also held in unitBoundary; Restore clears this list along with it.
    /// </summary>
    internal readonly List<Collider> RiverGuards = new List<Collider>();
    private GameObject river;
    private GameObject waterfalls;
    private Material nativeMaterial;
    private Mesh riverMesh;
    /// <summary>
    /// Assigned in CreateRiverBarrier during the first Attach step, before Ready is set.
    /// </summary>
    internal static ArenaNativeWater Current;
    /// <summary>
    /// The river's trigger BoxCollider; null before Bind or after Restore destroys the river.
    /// </summary>
    internal Collider WaterCollider => river ? river.GetComponent<Collider>() : null;
    internal Material RiverMaterial => nativeMaterial;
    internal Material FallMaterial => waterfalls ? waterfalls.GetComponent<ArenaWaterfalls>()?.SurfaceMaterial : null;

    /// <summary>
    /// Unscaled half-length of the river channel; FixedUpdate multiplies it by 0.7344, so 19.8
    /// becomes about 14.54.
    /// </summary>
    private const float RiverEndZ = 19.800f;
    private readonly ManualLogSource Logger = BepInEx.Logging.Logger.CreateLogSource("MelneRen Water");
    /// <summary>
    /// Becomes true only after both Attach steps succeed; Restore sets it back to false.
    /// </summary>
    public bool Ready { get; private set; }
    public Exception Failure { get; private set; }

    /// <summary>
    /// Only schedules the work, so nothing exists when this returns; callers must watch Ready or
    /// Failure.
    /// </summary>
    public void Initialize(ToyBuilding arena)
    {
        StartCoroutine(Attach(arena));
    }

    /// <summary>
    /// Environment processing is spread across several scene updates.  It must be attached only
    /// after the native battlefield's own generated objects and materials have been added.
    /// </summary>
    private IEnumerator Attach(ToyBuilding arena)
    {
        // Give the environment a render frame before grabbing source materials.
        yield return null;
        // A failure anywhere in this step records Failure, undoes partial work through Restore and
        // ends the coroutine, leaving Ready false.
        try
        {
            Bind(arena);
            CreateUnitBoundary();
            CreateRiverBarrier();
            CreateFieldSlabs();
            // The containment component is added only when every collider above was built without
            // an exception.
            gameObject.AddComponent<ArenaBarrierContainment>().Initialize(this);
        }
        catch (Exception failure)
        {
            Failure = failure;
            Logger.LogError(failure);
            Restore();
            yield break;
        }

        // Wait one more update before enabling navigation scanning.
        yield return null;

        try
        {
            // Guards against the river having been destroyed during the frame between the two
            // steps.
            if (!river)
                throw new InvalidOperationException("Arena river initialization failed.");

            RebuildNavigation();
            Ready = true;
            // The river is shown when there is no ArenaMapSkins.Current, or when its Shown value
            // is 0.
            SetVisible(!ArenaMapSkins.Current || ArenaMapSkins.Current.Shown == 0);
        }
        catch (Exception failure)
        {
            Failure = failure;
            Logger.LogError(failure);
            Restore();
        }
    }

    /// <summary>
    /// Bind makes no state change until both native sources are found, so a throw at the check
    /// below leaves nothing to undo.
    /// </summary>
    private void Bind(ToyBuilding arena)
    {
        var source = SceneManager.GetSceneByName(BaseMap);
        var roots = source.GetRootGameObjects();
        // Includes inactive objects and leaves out any Water under a ToyBuilding.
        var waters = roots.SelectMany(o => o.GetComponentsInChildren<Water>(true))
                          .Where(w => !w.GetComponentInParent<ToyBuilding>())
                          .ToArray();
        foreach (var candidate in waters)
            Logger.LogInfo("Native source Water: " + candidate.name +
                           " damage=" + candidate.damageOverTime +
                           " force=" + candidate.force +
                           " offset=" + candidate.waterSinkOffset +
                           " layer=" + candidate.gameObject.layer +
                           " position=" + candidate.transform.position);
        // Picks the Water that has a Collider and the highest damageOverTime; for example, damages
        // of 5 and 2 pick 5. On a tie the first found wins, because OrderByDescending is stable.
        var nativeWater = waters.Where(w => w.GetComponent<Collider>()).OrderByDescending(w => w.damageOverTime).FirstOrDefault();
        // The same filtered set is disabled later, so renderers under the arena, units, the
        // placement cursor or ArenaMapSkins stay visible.
        var renderers = roots.SelectMany(o => o.GetComponentsInChildren<Renderer>(true))
                             .Where(r => !r.GetComponentInParent<ToyBuilding>() &&
                                         !r.GetComponentInParent<Unit>() &&
                                         !r.GetComponentInParent<PlacementCursor>() &&
                                         !ArenaMapSkins.Owns(r.transform))
                             .ToArray();
        // One entry per renderer and material pair whose shader name or material name contains
        // "water", compared case-insensitively.
        var pairs = renderers.SelectMany(r => r.sharedMaterials.Where(m => m && m.shader)
                                                 .Select(m => new { renderer = r, material = m }))
                             .Where(p => p.material.shader.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                         p.material.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0)
                             .ToArray();
        foreach (var pair in pairs)
            Logger.LogInfo("Native water material: " + pair.renderer.name + " / " + pair.material.name +
                           " / " + pair.material.shader.name);
        // Scoring: a renderer named AsiaWater scores 100, a shader name containing "water" scores
        // 20, and a match on the material name alone scores 0. The highest score wins.
        var nativeRender = pairs.OrderByDescending(p => p.renderer.name == "AsiaWater" ? 100
                            : p.material.shader.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0 ? 20 : 0)
                            .FirstOrDefault();
        if (nativeWater == null || nativeRender == null)
            throw new InvalidOperationException("Native TABS water source unavailable.");

        bound = arena;
        // Saves SceneSettings' team offset, rotation, swap flag and edge type, then points them at
        // the arena's position and yaw with straight edges and no swap. Restore writes the saved
        // values back.
        teamSettings = SceneSettings.Instance;
        if (teamSettings && TeamOffset != null)
        {
            oldTeamCenter = (Vector3)TeamOffset.GetValue(teamSettings);
            oldTeamRotation = teamSettings.m_Rotation;
            oldTeamSwap = teamSettings.m_TeamIsSwapped;
            oldEdgeType = teamSettings.m_EdgeType;
            TeamOffset.SetValue(teamSettings, arena.transform.position);
            teamSettings.m_Rotation = arena.transform.eulerAngles.y;
            teamSettings.m_TeamIsSwapped = false;
            teamSettings.m_EdgeType = TeamEdge.EdgeType.Straight;
        }
        // Working on a copy means the Destroy in Restore never touches the scene's own material.
        nativeMaterial = new Material(nativeRender.material);
        nativeMaterial.name = "MelneRen - Native " + nativeRender.material.name;

        // The river is a child of the arena, with local y -1.33 × 0.66096 ≈ -0.879 and a uniform
        // scale of 0.66096.
        river = new GameObject("MelneRen_Native_River");
        river.transform.SetParent(arena.transform, false);
        river.layer = nativeWater.gameObject.layer;
        river.transform.localPosition = new Vector3(0.00f, -1.33f, 0.00f) * 0.66096f;
        river.transform.localScale = Vector3.one * 0.66096f;
        var filter = river.AddComponent<MeshFilter>();
        // Kept in a field so that Restore can destroy the generated mesh.
        riverMesh = BuildRiverMesh();
        filter.sharedMesh = riverMesh;
        var renderer = river.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = nativeMaterial;
        // Copies the native UV animation components when present; see CopyNativeComponent for what
        // is copied.
        CopyNativeComponent<UVAnimation>(nativeRender.renderer.gameObject, river);
        CopyNativeComponent<UVAnimationCurve>(nativeRender.renderer.gameObject, river);

        // Match the native animation controls to this one displayed material.
        var uv = river.GetComponent<UVAnimation>();
        // The river renderer has one material, so the animation index is set to 0.
        if (uv)
        {
            uv.materialIndex = 0;
            uv.useSharedMaterial = true;
        }
        var curve = river.GetComponent<UVAnimationCurve>();
        // Zeroing the random terms gives a steady animation speed and amount.
        if (curve)
        {
            curve.randomSpeed = 0.0f;
            curve.randomAmount = 0.0f;
        }

        // The local size matches the mesh, 5.98 wide by 46 long. The center at -2 with a height of
        // 4 makes the trigger span local y -4 to 0, so its top lies at the water surface.
        var boxCollider = river.AddComponent<BoxCollider>();
        boxCollider.isTrigger = true;
        boxCollider.size = new Vector3(5.980f, 4.000f, 46.000f);
        boxCollider.center = new Vector3(0.0f, -2.0f, 0.0f);

        // Clone the current TABS water behavior/settings and coordinate transform. The visible
        // material and trigger above remain the only rendered/colliding surfaces.
        var nativeComponent = river.AddComponent<Water>();
        // Force and deadForce are copied, stream force is removed, and damage is one tenth of the
        // source; for example, 50 becomes 5.
        nativeComponent.force = nativeWater.force;
        nativeComponent.deadForce = nativeWater.deadForce;
        nativeComponent.streamForce = 0.0f;
        var originalCollider = nativeWater.GetComponent<Collider>();
        // Re-expresses the native sink level relative to the native collider's top. For example, y
        // 10, offset -1 and top 12 give -3.
        nativeComponent.waterSinkOffset = nativeWater.transform.position.y + nativeWater.waterSinkOffset - originalCollider.bounds.max.y;
        nativeComponent.damageOverTime = nativeWater.damageOverTime / 10.0f;

        // Parented to this object rather than the arena, but given the river's world position and
        // rotation.
        waterfalls = new GameObject("MelneRen_Native_Waterfalls");
        waterfalls.transform.SetParent(transform, false);
        waterfalls.transform.position = river.transform.position;
        waterfalls.transform.rotation = river.transform.rotation;
        waterfalls.transform.localScale = Vector3.one * 0.66096f;
        waterfalls.AddComponent<ArenaWaterfalls>().Initialize(nativeMaterial);

        // Hide the native battlefield's foliage, surfaces and colliders. The arena building,
        // units and placement helpers are left untouched.
        foreach (var foliage in roots.SelectMany(o => o.GetComponentsInChildren<FadingFoliage>(true)))
        {
            // Only enabled foliage outside the arena, units and placement cursor is recorded, so
            // Restore re-enables just what was turned off here.
            if (foliage && foliage.enabled &&
                !foliage.GetComponentInParent<ToyBuilding>() &&
                !foliage.GetComponentInParent<Unit>() &&
                !foliage.GetComponentInParent<PlacementCursor>())
            {
                hiddenFoliage[foliage] = true;
                foliage.enabled = false;
            }
        }
        // This reuses the earlier filtered renderer set, which also contains the native water
        // renderer.
        foreach (var surface in renderers)
            if (surface && surface.enabled)
            {
                hiddenRenderers[surface] = true;
                surface.enabled = false;
            }
        // Disables every enabled base-map collider except those under the arena and those
        // IsPlacementCollider accepts.
        foreach (var item in roots)
            foreach (var collider in item.GetComponentsInChildren<Collider>(true))
                if (collider && collider.enabled &&
                    !collider.GetComponentInParent<ToyBuilding>() &&
                    !IsPlacementCollider(collider))
                {
                    hiddenColliders[collider] = true;
                    collider.enabled = false;
                }

        // Adds the Depth flag to each camera that exists now; cameras created later don't get it,
        // and Restore does not clear it.
        foreach (var camera in Camera.allCameras)
            camera.depthTextureMode |= DepthTextureMode.Depth;

        Logger.LogInfo("Native river attached: shader=" + nativeMaterial.shader.name +
                       " source=" + nativeWater.name + " damage/sec%=" + nativeWater.damageOverTime +
                       " bounds=" + boxCollider.bounds + " sink=" + nativeComponent.waterSinkOffset);
        // Pushes the transform changes above into physics so that later queries in this frame see
        // them.
        Physics.SyncTransforms();
    }

    /// <summary>
    /// Toggles only the river's renderer and the waterfalls; the trigger and the Water behaviour
    /// stay active either way.
    /// </summary>
    internal void SetVisible(bool visible)
    {
        var renderer = river ? river.GetComponent<Renderer>() : null;
        if (renderer) renderer.enabled = visible;
        if (waterfalls) waterfalls.SetActive(visible);
    }

    /// <summary>
    /// Placement colliders are those on layers 23 or 24, the one named CursorCollisionCheck, or any
    /// under a Unit or PlacementCursor.
    /// </summary>
    private static bool IsPlacementCollider(Collider collider)
    {
        return collider.gameObject.layer == 23 || collider.gameObject.layer == 24 ||
               collider.name == "CursorCollisionCheck" || collider.GetComponentInParent<Unit>() ||
               collider.GetComponentInParent<PlacementCursor>();
    }

    /// <summary>
    /// Four walls of unscaled height 36 centered at y 22, which overlap at the corners. Rear walls
    /// sit at x ±(35.1 + 0.3) = ±35.4 and span z 2 × (18.855 + 0.6) = 38.91. Side walls span x 2 ×
    /// (35.1 + 0.6) = 71.4.
    /// </summary>
    private void CreateUnitBoundary()
    {
        const float length = 35.100f, width = 18.855f, thickness = 0.6f;
        AddBoundary("red rear", new Vector3(-length - thickness * 0.5f, 22.0f, 0.0f), new Vector3(thickness, 36.0f, 2.0f * (width + thickness)));
        AddBoundary("blue rear", new Vector3(length + thickness * 0.5f, 22.0f, 0.0f), new Vector3(thickness, 36.0f, 2.0f * (width + thickness)));
        AddBoundary("south side", new Vector3(0.0f, 22.0f, -width - thickness * 0.5f), new Vector3(2.0f * (length + thickness), 36.0f, thickness));
        AddBoundary("north side", new Vector3(0.0f, 22.0f, width + thickness * 0.5f), new Vector3(2.0f * (length + thickness), 36.0f, thickness));
        Physics.SyncTransforms();
    }

    /// <summary>
    /// The position goes through MelneRen.MapPosition while the size is multiplied directly by
    /// 0.7344. Layer 9 is also the layer the navmesh and the deck raycasts use.
    /// </summary>
    private void AddBoundary(string name, Vector3 position, Vector3 size)
    {
        var guard = new GameObject("Arena unit boundary - " + name);
        guard.transform.SetParent(transform, false);
        guard.transform.position = MelneRen.MapPosition(position);
        guard.layer = 9;
        guard.AddComponent<ArenaUnitBoundary>();
        guard.AddComponent<BoxCollider>().size = size * 0.7344f;
        unitBoundary.Add(guard);
    }

    /// <summary>
    /// Walls from ArenaBridgePassage become river barriers; its ground pieces are plain layer-9
    /// boxes without the barrier component.
    /// </summary>
    private void CreateRiverBarrier()
    {
        Current = this;
        foreach (var wall in ArenaBridgePassage.Walls())
            AddRiverWall(wall.Name, wall.Position, wall.Size);
        foreach (var ground in ArenaBridgePassage.Ground())
        {
            var support = new GameObject("Arena bridge corner ground - " + ground.Name);
            support.transform.SetParent(transform, false);
            support.layer = 9;
            support.transform.position = MelneRen.MapPosition(ground.Position);
            support.AddComponent<BoxCollider>().size = ground.Size * 0.7344f;
            unitBoundary.Add(support);
        }
        Physics.SyncTransforms();
    }

    /// <summary>
    /// Two floor slabs, one on each side of the river. Each is centered at x ±(2.69 + 35.1) / 2 =
    /// ±18.895 and is 35.1 - 2.69 = 32.41 wide, so it runs from the water edge to the rear
    /// boundary.
    /// </summary>
    private void CreateFieldSlabs()
    {
        const float waterHalfX = 2.69f, boundaryX = 35.100f, fieldWidth = 18.855f;
        foreach (float side in new[] { -1.0f, 1.0f })
        {
            var slab = new GameObject("Arena field floor slab " + (side < 0.0f ? "left" : "right"));
            slab.transform.SetParent(transform, false);
            slab.layer = 9;
            slab.transform.position = MelneRen.MapPosition(new Vector3(side * (waterHalfX + boundaryX) * 0.5f, 9.930f, 0.0f));
            slab.AddComponent<BoxCollider>().size = new Vector3(boundaryX - waterHalfX, 4.000f, fieldWidth * 2.0f) * 0.7344f;
            unitBoundary.Add(slab);
        }
        // Syncs so that the deck raycasts see the new slabs. A ray that hits anything other than
        // the bridge returns NaN, and that step is skipped.
        Physics.SyncTransforms();
        CreateDeckSlabs(waterHalfX * 0.7344f);
    }

    /// <summary>
    /// Steps along world x from -span to span in 0.25 strips on two lanes at z ±9.9 × 0.7344 ≈
    /// ±7.27. With span ≈ 1.976 this makes 16 strips per lane, and the last one is about 0.20 long.
    /// </summary>
    private void CreateDeckSlabs(float span)
    {
        // Casts down from y 40 over 40 units against layer 9, ignoring triggers. The result is NaN
        // unless the first hit is the collider named 02_Twin_Bridges.
        float Surface(float x, float z)
        {
            if (!Physics.Raycast(new Vector3(x, 40.0f, z), Vector3.down, out var hit, 40.0f,
                                 1 << 9, QueryTriggerInteraction.Ignore) || hit.collider.name != "02_Twin_Bridges")
                return float.NaN;
            return hit.point.y;
        }

        float halfWidth = 2.64f * 0.7344f;
        for (float sideSign = -1.0f; sideSign <= 1.0f; sideSign += 2.0f)
        {
            float z = sideSign * 9.9f * 0.7344f;
            for (float start = -span; start < span - 0.001f; start += 0.25f)
            {
                float a = Surface(start, z), b = Surface(Mathf.Min(start + 0.25f, span), z);
                if (float.IsNaN(a) || float.IsNaN(b)) continue;
                // Uses the lower of the two end samples less 0.04; the 1-unit slab is centered 0.5
                // below that, so its top sits just under the bridge surface.
                float height = Mathf.Min(a, b) - 0.04f;
                float length = Mathf.Min(0.25f, span - start);
                var slab = new GameObject("Arena bridge deck slab");
                slab.transform.SetParent(transform, false);
                slab.layer = 9;
                slab.transform.position = new Vector3(start + length * 0.5f, height - 0.5f, z);
                slab.AddComponent<BoxCollider>().size = new Vector3(length, 1.0f, halfWidth * 2.0f);
                unitBoundary.Add(slab);
            }
        }
        Physics.SyncTransforms();
    }

    /// <summary>
    /// Built like AddBoundary, but it carries ArenaRiverBarrier and its collider is also listed in
    /// RiverGuards.
    /// </summary>
    private void AddRiverWall(string name, Vector3 position, Vector3 size)
    {
        var guard = new GameObject("Arena river barrier - " + name);
        guard.transform.SetParent(transform, false);
        guard.transform.position = MelneRen.MapPosition(position);
        guard.layer = 9;
        guard.AddComponent<ArenaRiverBarrier>();
        var collider = guard.AddComponent<BoxCollider>();
        collider.size = size * 0.7344f;
        RiverGuards.Add(collider);
        unitBoundary.Add(guard);
    }

    /// <summary>
    /// Runs only while this river is Ready, MelneRen is selected, and the arena session and the ECS
    /// world exist.
    /// </summary>
    private void FixedUpdate()
    {
        if (!Ready || !MelneRen.Selected || !ArenaSession.Current || !ArenaSession.Current.Ready ||
            World.Active == null)
            return;
        var teams = World.Active.GetExistingManager<TeamSystem>();
        if (teams == null) return;
        bool moved = false;
        foreach (var unit in teams.GetAllUnits())
        {
            // Skips units from other scenes, dead units, tower units and preview samples.
            if (!unit || unit.gameObject.scene != gameObject.scene || !unit.data || unit.data.Dead ||
                unit.GetComponent<ArenaTower>() || ArenaPreviewNative.IsSample(unit)) continue;
            var rig = unit.data.mainRig;
            if (!rig) continue;
            var position = rig.position;
            const float halfBridgeLength = RiverEndZ * 0.7344f;
            // A unit counts as in the channel when |x| < 2.85 × 0.7344 ≈ 2.09, its height is below
            // ArenaMapScale.Height(11.9), and |z| < 14.54.
            if (Mathf.Abs(position.x) >= 2.85f * 0.7344f ||
                position.y >= ArenaMapScale.Height(11.9f) || Mathf.Abs(position.z) >= halfBridgeLength)
                continue;
            // Units left of -0.05 go to the negative bank and units right of 0.05 to the positive
            // bank. Inside that 0.1 band, Red goes negative and every other team goes positive.
            float sign = position.x < -0.05f ? -1.0f : position.x > 0.05f ? 1.0f : (unit.Team == Team.Red ? -1.0f : 1.0f);
            // The target x is ±3.35 × 0.7344 ≈ ±2.46, just past the channel edge. y is a fixed
            // world 13.15, and z is clamped to ±17.5 × 0.7344 ≈ ±12.85.
            var target = new Vector3(sign * 3.350f * 0.7344f, 13.15f,
                                     Mathf.Clamp(position.z, -17.5f * 0.7344f, 17.5f * 0.7344f));
            // One offset, measured from the main rig, moves every rigidbody, so the ragdoll keeps
            // its pose. Positions are read before any are written.
            var offset = target - position;
            var parts = unit.GetComponentsInChildren<Rigidbody>();
            var original = new Vector3[parts.Length];
            for (int partIndex = 0; partIndex < parts.Length; partIndex++)
                original[partIndex] = parts[partIndex].position;
            for (int partIndex = 0; partIndex < parts.Length; partIndex++)
            {
                parts[partIndex].position = original[partIndex] + offset;
                // Zeroing x and any downward y stops the unit sliding back in or falling; z
                // velocity is kept.
                var velocity = parts[partIndex].velocity;
                velocity.x = 0.0f;
                velocity.y = Mathf.Max(0.0f, velocity.y);
                parts[partIndex].velocity = velocity;
            }
            moved = true;
        }
        if (moved)
            Physics.SyncTransforms();
    }

    /// <summary>
    /// Copies only public instance fields; properties and non-public fields are not copied, and
    /// reference-type fields end up pointing at the same objects. It does nothing when the source
    /// lacks T.
    /// </summary>
    private void CopyNativeComponent<T>(GameObject source, GameObject target) where T : Component
    {
        var original = source.GetComponent<T>();
        if (!original) return;
        var copy = target.AddComponent<T>();
        foreach (var field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public))
            field.SetValue(copy, field.GetValue(original));
    }

    /// <summary>
    /// For each RecastGraph, saves its settings into two undo closures, then rasterizes only
    /// layer-9 colliders inside the arena bounds grown by 4 per axis. Radius, cell size and contour
    /// error are capped at 0.5, 0.2 and 0.25, so a radius of 0.75 becomes 0.5 while 0.3 stays.
    /// </summary>
    private void RebuildNavigation()
    {
        if (!AstarPath.active || !bound)
            throw new InvalidOperationException("Arena navigation services are unavailable.");
        var bounds = bound.GetBounds();
        foreach (var graph in AstarPath.active.graphs.OfType<RecastGraph>())
        {
            var mask = graph.mask;
            var colliders = graph.rasterizeColliders;
            var meshes = graph.rasterizeMeshes;
            var terrain = graph.rasterizeTerrain;
            var center = graph.forcedBoundsCenter;
            var size = ((NavmeshBase)graph).forcedBoundsSize;
            float radius = graph.characterRadius;
            float cell = graph.cellSize;
            float contour = graph.contourMaxError;
            restoreGraphSettings.Add(() =>
            {
                // Skips the undo when AstarPath has gone or no longer holds this graph.
                if (!AstarPath.active || !AstarPath.active.graphs.Contains(graph)) return;
                graph.mask = mask; graph.rasterizeColliders = colliders; graph.rasterizeMeshes = meshes;
                graph.rasterizeTerrain = terrain; graph.forcedBoundsCenter = center;
                ((NavmeshBase)graph).forcedBoundsSize = size;
            });
            restoreGraphSettings.Add(() =>
            {
                if (!AstarPath.active || !AstarPath.active.graphs.Contains(graph)) return;
                graph.characterRadius = radius; graph.cellSize = cell; graph.contourMaxError = contour;
            });
            graph.mask = 1 << 9;
            graph.rasterizeColliders = true;
            graph.rasterizeMeshes = false;
            graph.rasterizeTerrain = false;
            graph.characterRadius = Mathf.Min(radius, 0.5f);
            graph.cellSize = Mathf.Min(cell, 0.2f);
            graph.contourMaxError = Mathf.Min(contour, 0.25f);
            Logger.LogInfo("Arena navigation graph " + Array.IndexOf(AstarPath.active.graphs, graph) +
                           " radius " + radius + " -> " + graph.characterRadius + "; cell " + cell + " -> " + graph.cellSize);
            graph.forcedBoundsCenter = bounds.center;
            ((NavmeshBase)graph).forcedBoundsSize = bounds.size + Vector3.one * 4.0f;
        }
        // Temporary tower footprints exist only for the Scan call and are destroyed in the finally
        // block, even when it throws.
        var temporaryGuards = new List<GameObject>();
        try
        {
            // Searches only active children by exact name; missing or duplicated towers change the
            // count checked below.
            foreach (var tower in GetComponentsInChildren<Transform>())
                if (tower.name == "RED_03_King" || tower.name == "BLUE_03_King" ||
                    tower.name == "RED_03_Princess_North" || tower.name == "RED_03_Princess_South" ||
                    tower.name == "BLUE_03_Princess_North" || tower.name == "BLUE_03_Princess_South")
                {
                    var renderers = tower.GetComponentsInChildren<Renderer>();
                    if (renderers.Length == 0) continue;
                    var b = renderers[0].bounds;
                    foreach (var item in renderers) b.Encapsulate(item.bounds);
                    var guard = new GameObject("Arena tower navigation footprint");
                    temporaryGuards.Add(guard);
                    guard.layer = 9;
                    // Spans from y 11 to the top of the tower renderers, padded 0.3 on each side
                    // in x and z. For example, a top of 20 gives a center at 15.5 and a height of
                    // 9.
                    guard.transform.position = new Vector3(b.center.x, (11.0f + b.max.y) * 0.5f, b.center.z);
                    guard.AddComponent<BoxCollider>().size =
                        new Vector3(b.size.x + 0.6f, b.max.y - 11.0f, b.size.z + 0.6f);
                }
            if (temporaryGuards.Count != 6)
                throw new InvalidOperationException("Expected six tower navigation footprints.");
            Physics.SyncTransforms();
            AstarPath.active.Scan();
        }
        finally
        {
            foreach (var guard in temporaryGuards)
            {
                // Deactivates first because Destroy is deferred to the end of the frame; this
                // takes the collider out of physics immediately.
                guard.SetActive(false);
                UnityEngine.Object.Destroy(guard);
            }
        }
        Logger.LogInfo("MelneRen navigation rebuilt with six tower footprints, four perimeter barriers, inset river guards and eight passable bridge corner ground sections.");
    }

    /// <summary>
    /// A flat 65 × 9 vertex grid gives 585 vertices and 1024 triangles over 5.98 × 46 centered at
    /// the origin. UVs are the position times 0.1, so z 23 maps to v 2.3.
    /// </summary>
    private Mesh BuildRiverMesh()
    {
        const int lengthSegments = 64, widthSegments = 8;
        const float width = 5.98f, length = 46.00f;
        var vertices = new Vector3[(lengthSegments + 1) * (widthSegments + 1)];
        var uv = new Vector2[vertices.Length];
        var colors = new Color[vertices.Length];
        for (int row = 0; row <= lengthSegments; row++)
            for (int column = 0; column <= widthSegments; column++)
            {
                int index = row * (widthSegments + 1) + column;
                float x = -width * 0.5f + width * column / widthSegments;
                float z = -length * 0.5f + length * row / lengthSegments;
                vertices[index] = new Vector3(x, 0.0f, z);
                uv[index] = new Vector2(x * 0.1f, z * 0.1f);
                colors[index] = Color.white;
            }
        var triangles = new List<int>();
        for (int row = 0; row < lengthSegments; row++)
            for (int column = 0; column < widthSegments; column++)
            {
                int a = row * (widthSegments + 1) + column;
                int b = a + widthSegments + 1;
                // Winding is clockwise seen from above, Unity's front-face order, so the surface
                // faces up.
                triangles.Add(a); triangles.Add(b); triangles.Add(a + 1);
                triangles.Add(a + 1); triangles.Add(b); triangles.Add(b + 1);
            }
        var generated = new Mesh
        {
            name = "MelneRen native water surface",
            vertices = vertices,
            uv = uv,
            colors = colors,
            triangles = triangles.ToArray(),
        };
        generated.RecalculateNormals();
        generated.RecalculateBounds();
        return generated;
    }

    /// <summary>
    /// Undoes in order: created objects, hidden components, graph settings, team settings, then the
    /// copied material and mesh. The cleared collections and null teamSettings keep a later call
    /// from reapplying them.
    /// </summary>
    private void Restore()
    {
        foreach (var item in unitBoundary)
            if (item) UnityEngine.Object.Destroy(item);
        unitBoundary.Clear(); RiverGuards.Clear();
        if (river) UnityEngine.Object.Destroy(river);
        if (waterfalls) UnityEngine.Object.Destroy(waterfalls);
        waterfalls = null;
        foreach (var pair in hiddenRenderers)
            if (pair.Key) pair.Key.enabled = pair.Value;
        foreach (var pair in hiddenColliders)
            if (pair.Key) pair.Key.enabled = pair.Value;
        foreach (var pair in hiddenFoliage)
            if (pair.Key) pair.Key.enabled = pair.Value;
        hiddenRenderers.Clear(); hiddenColliders.Clear(); hiddenFoliage.Clear();
        // Restores graph fields only; no rescan is run here.
        foreach (var restore in restoreGraphSettings)
            restore();
        restoreGraphSettings.Clear();
        if (teamSettings && TeamOffset != null)
        {
            TeamOffset.SetValue(teamSettings, oldTeamCenter);
            teamSettings.m_Rotation = oldTeamRotation;
            teamSettings.m_TeamIsSwapped = oldTeamSwap;
            teamSettings.m_EdgeType = oldEdgeType;
        }
        teamSettings = null;
        if (nativeMaterial) UnityEngine.Object.Destroy(nativeMaterial);
        if (riverMesh) UnityEngine.Object.Destroy(riverMesh);
        bound = null; river = null; Ready = false;
    }

    /// <summary>
    /// Non-null only between Bind's save and Restore, which is what gates the team-settings
    /// write-back.
    /// </summary>
    private Landfall.TABS.SceneSettings teamSettings;
    private Vector3 oldTeamCenter;
    private float oldTeamRotation;
    private bool oldTeamSwap;
    private TeamEdge.EdgeType oldEdgeType;

    /// <summary>
    /// Destroying this component runs Restore, so the base map's state comes back.
    /// </summary>
    private void OnDestroy()
    {
        Restore();
    }
}
