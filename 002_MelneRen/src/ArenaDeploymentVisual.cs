/*
 * Hides a unit's eligible renderers and redraws their meshes through Graphics.DrawMesh, using a
 * matrix that raises them above a floor point and squashes them toward it. The constructor records
 * each renderer as a Part, bakes skinned poses, and sizes the fall from the unit's combined
 * height. Draw must then be called every frame, because DrawMesh draws for one frame only.
 * NameBounds measures with the same matrix, and Dispose restores the renderers and destroys the
 * meshes baked here.
 */
using System.Collections.Generic;
using UnityEngine;
/// <summary>
/// Draws a landing unit's meshes lifted and squashed while its own renderers are hidden.
/// </summary>
internal sealed class ArenaDeploymentVisual : System.IDisposable
{
    private sealed class Part
    {
        internal Renderer Source; internal SkinnedMeshRenderer Skin; internal Mesh Mesh;
        internal Material[] Materials; internal MaterialPropertyBlock Properties; internal bool WasHidden;
    }

    private readonly List<Part> parts = new List<Part>();
    private readonly List<Renderer> hiddenLowerLods = new List<Renderer>();
    private Vector3 floor;
    private readonly float drop;
    private float lastPoseTime = -1f;

    internal ArenaDeploymentVisual(Landfall.TABS.Unit unit, Vector3 floor)
    {
        this.floor = floor;
        GameObject[] roots = unit.spawnedObjects ?? new[] { unit.gameObject };
        // Only LOD0 renderers are drawn; renderers of lower LODs stay hidden until disposal.
        var active = new HashSet<Renderer>();
        var lower = new HashSet<Renderer>();
        foreach (GameObject root in roots)
        {
            if (root == null) continue;
            foreach (LODGroup group in root.GetComponentsInChildren<LODGroup>())
            {
                LOD[] levels = group.GetLODs();
                for (int i = 1; i < levels.Length; i++)
                    foreach (Renderer r in levels[i].renderers)
                        if (r != null) lower.Add(r);
            }
        }
        // The box starts as a point at the floor, so the measured height also spans any gap
        // between the floor and the lowest renderer.
        var box = new Bounds(floor, Vector3.zero);
        foreach (GameObject root in roots)
        {
            if (root == null) continue;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled || renderer.forceRenderingOff || !active.Add(renderer)) continue;
                // Renderers that were already forced off are skipped above, so clearing the flag
                // in Dispose returns these lower LODs to their prior state.
                if (lower.Contains(renderer)) { renderer.forceRenderingOff = true; hiddenLowerLods.Add(renderer); continue; }
                var skin = renderer as SkinnedMeshRenderer;
                var filter = renderer.GetComponent<MeshFilter>();
                // Only skinned renderers and mesh renderers with a shared mesh can be redrawn;
                // other renderer types stay visible.
                if (skin == null && !(renderer is MeshRenderer && filter && filter.sharedMesh)) continue;
                if (renderer.GetComponentInParent<PlacementSpawnEffects>()) continue;
                Mesh mesh;
                if (skin != null) { mesh = new Mesh { name = "Arena deployment pose" }; }
                else mesh = filter.sharedMesh;
                // The baked copy is marked dynamic because Draw bakes into it again as the pose
                // changes.
                if (skin != null) { mesh.MarkDynamic(); skin.BakeMesh(mesh); }
                var block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                parts.Add(new Part {
                    Source = renderer, Skin = skin, Mesh = mesh,
                    Materials = renderer.sharedMaterials, Properties = block, WasHidden = renderer.forceRenderingOff
                });
                box.Encapsulate(renderer.bounds);
                renderer.forceRenderingOff = true;
            }
        }
        // A box 2 units tall gives 1.6, which is raised to the 1.65 minimum; a box 3 units tall
        // gives 2.4.
        drop = Mathf.Clamp(box.size.y * 0.8f, 1.65f, 3.5f);
        Offset = drop;
    }

    internal int PartCount { get { return parts.Count; } }
    /// <summary>Current height above the floor.</summary>
    internal float Offset { get; private set; }

    internal void Draw(float elapsed)
    {
        Offset = ArenaDeploymentMotion.Height(elapsed, drop);
        var deform = Deformation(elapsed);
        var masks = ArenaSession.Current != null ? ArenaSession.Current.SpellUnitMask : null;
        foreach (Part part in parts)
        {
            if (part.Source == null || !part.Source.enabled || !part.Source.gameObject.activeInHierarchy) continue;
            // Skinned poses are baked once per distinct elapsed value, so repeated Draw calls for
            // the same time reuse the last bake.
            if (part.Skin != null && elapsed != lastPoseTime) part.Skin.BakeMesh(part.Mesh);
            var local = part.Source.localToWorldMatrix;
            if (part.Skin != null)
                local = Matrix4x4.TRS(part.Source.transform.position, part.Source.transform.rotation, Vector3.one);
            for (int i = 0; i < Mathf.Min(part.Mesh.subMeshCount, part.Materials.Length); i++)
            {
                if (part.Materials[i] == null) continue;
                var matrix = deform * local;
                Graphics.DrawMesh(part.Mesh, matrix, part.Materials[i],
                    part.Source.gameObject.layer, null, i, part.Properties,
                    part.Source.shadowCastingMode, part.Source.receiveShadows, part.Source.probeAnchor);
                masks?.ProtectWorld(part.Mesh, matrix, part.Materials[i], i, part.Source.gameObject.layer);
            }
        }
        lastPoseTime = elapsed;
    }

    private Matrix4x4 Deformation(float elapsed)
    {
        float height = ArenaDeploymentMotion.Height(elapsed, drop);
        float squash = ArenaDeploymentMotion.Squash(elapsed);
        // Points are moved so the floor is the origin, scaled there, then moved back and raised by
        // height, so the squash keeps the base on the floor. Squash 0.8 gives a scale of (1.07,
        // 0.8, 1.07); squash 1 leaves the shape unscaled.
        return Matrix4x4.Translate(floor + Vector3.up * height)
            * Matrix4x4.Scale(new Vector3(1f + (1f - squash) * 0.35f, squash,
                                          1f + (1f - squash) * 0.35f))
            * Matrix4x4.Translate(-floor);
    }
    /// <summary>
    /// Unions the live parts' mesh bounds under the same matrix Draw uses, and returns false with
    /// default bounds if no part is live. Skinned parts are measured in their last baked pose.
    /// </summary>
    internal bool NameBounds(float elapsed, out Bounds bounds)
    {
        bounds = default;
        bool any = false;
        var deform = Deformation(elapsed);
        foreach (Part part in parts)
        {
            if (part.Source == null || !part.Source.enabled || !part.Source.gameObject.activeInHierarchy) continue;
            var local = part.Source.localToWorldMatrix;
            if (part.Skin != null)
                local = Matrix4x4.TRS(part.Source.transform.position, part.Source.transform.rotation, Vector3.one);
            var part2 = ArenaPlacementNameLayout.TransformBounds(part.Mesh.bounds, deform * local);
            if (!any) { bounds = part2; any = true; } else bounds.Encapsulate(part2);
        }
        return any;
    }

    public void Dispose()
    {
        foreach (Part part in parts)
        {
            if (part.Source != null) part.Source.forceRenderingOff = part.WasHidden;
            // Shared meshes from MeshFilters are not owned here and are left alone.
            if (part.Skin != null && part.Mesh != null) Object.Destroy(part.Mesh);
        }
        parts.Clear();
        Offset = 0f;
        foreach (Renderer renderer in hiddenLowerLods)
            if (renderer != null) renderer.forceRenderingOff = false;
        hiddenLowerLods.Clear();
    }

    /// <summary>
    /// Moves the squash pivot and landing base that later Draw and NameBounds calls use.
    /// </summary>
    internal void ShiftFloor(Vector3 displacement) { floor += displacement; }
}
