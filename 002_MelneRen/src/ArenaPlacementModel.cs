/*
 * Turns a unit blueprint's preview formation into standalone baked meshes with copied materials,
 * each placed where its formation member would stand. Build makes the model and a disabled bake
 * camera, then starts the Capture coroutine on MelneRen.Instance, so callers must poll Ready or
 * Error instead of getting a result at once. Capture runs the sample's Settle steps, then bakes
 * every visible renderer of each sample root into a Part. The sample and bake camera are released
 * whether capture ends or fails. Dispose destroys the owned meshes and copied materials.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;

internal sealed class ArenaPlacementModel : IDisposable {
    /// <summary>
    /// Each part records whether this model created its mesh, so Dispose destroys only those meshes
    /// and leaves shared assets alone.
    /// </summary>
    internal readonly List<Part> Parts = new List<Part>();
    internal readonly List<Vector3> UnitPositions = new List<Vector3>();
    internal readonly List<ArenaPreviewFormation.Member> Members = new List<ArenaPreviewFormation.Member>();
    private ArenaPreviewNative sample;
    private Camera bakeCamera;
    /// <summary>
    /// Set by Dispose; Capture checks it between settle steps so a disposed model stops without
    /// filling the cleared lists.
    /// </summary>
    private bool disposed;
    internal float Ground;
    /// <summary>
    /// Ready becomes true only after coverage passes; Error holds any exception from settling,
    /// baking or the coverage check.
    /// </summary>
    internal bool Ready;
    internal Exception Error;

    internal static ArenaPlacementModel Build(UnitBlueprint blueprint, Team team, Camera camera) {
        // Spell blueprints skip native sampling and get their preview from ArenaSpellPlacement
        // instead.
        if (ArenaSpellUnits.Is(blueprint)) return ArenaSpellPlacement.Preview(blueprint);
        var model = new ArenaPlacementModel();
        try {
            model.sample = new ArenaPreviewNative(blueprint, team);
            var camera_holder = new GameObject("Arena effect capture camera");
            camera_holder.SetActive(false);
            model.bakeCamera = camera_holder.AddComponent<Camera>();
            model.bakeCamera.enabled = false;
            // The bake camera keeps the player camera's rotation with the team's yaw removed (90
            // degrees for Red, -90 otherwise); particle, line and trail bakes use this camera for
            // their camera-facing geometry.
            model.bakeCamera.transform.rotation = Quaternion.Inverse(Quaternion.Euler(0f, team == Team.Red ? 90f : -90f, 0f)) * camera.transform.rotation;
            MelneRen.Instance.StartCoroutine(model.Capture());
            return model;
        } catch {
            // A failure during setup disposes the partly built sample and camera before
            // rethrowing.
            model.Dispose();
            throw;
        }
    }

    private IEnumerator Capture() {
        var settling = sample.Settle();
        while (!disposed) {
            bool next;
            // MoveNext is stepped by hand because C# forbids yield inside a try that has a catch;
            // a settling exception is stored in Error and ends the capture.
            try { next = settling.MoveNext(); } catch (Exception exception) {
                Error = exception;
                ReleaseSample();
                yield break;
            }
            if (!next) break;
            yield return settling.Current;
        }
        // Dispose may have run during settling, and the lists are already cleared by then.
        if (disposed) yield break;

        try {
            Members.AddRange(sample.Members);
            UnitPositions.AddRange(Members.Select(m => m.Position));
            foreach (var root in sample.Roots()) {
                // Each root goes to the member whose sample origin is nearest; for example, a root
                // at (1,0,0) with origins (0,0,0) and (5,0,0) goes to member 0.
                var member = Enumerable.Range(0, Members.Count)
                    .OrderBy(i => (root.transform.position - sample.Origins[i]).sqrMagnitude).First();
                // The camera sits 10 units behind the member's origin along its own forward and 1
                // unit higher.
                bakeCamera.transform.position = sample.Origins[member] - bakeCamera.transform.forward * 10f + Vector3.up;
                // The matrices apply right to left: first shift the sample origin to zero, then
                // rotate by the member's facing and move to the member's position.
                var placement = Matrix4x4.TRS(Members[member].Position, Members[member].Facing, Vector3.one) *
                                Matrix4x4.Translate(-sample.Origins[member]);
                foreach (var renderer in VisibleRenderers(root)) {
                    Mesh mesh = null;
                    var skinned = renderer is SkinnedMeshRenderer;
                    var effect = renderer is ParticleSystemRenderer || renderer is LineRenderer || renderer is TrailRenderer;
                    var owns = skinned || effect;
                    // Skinned and effect renderers are baked into new meshes that this part owns.
                    if (owns) {
                        mesh = new Mesh { name = "Arena native placement pose", hideFlags = HideFlags.HideAndDontSave };
                        if (skinned) ((SkinnedMeshRenderer)renderer).BakeMesh(mesh);
                        else if (renderer is ParticleSystemRenderer particles) particles.BakeMesh(mesh, bakeCamera);
                        else if (renderer is LineRenderer lines) lines.BakeMesh(mesh, bakeCamera);
                        else ((TrailRenderer)renderer).BakeMesh(mesh, bakeCamera);
                    } else {
                        // Readable static meshes are copied and owned. Unreadable ones stay as
                        // shared references that Dispose must not destroy.
                        mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                        if (mesh && mesh.isReadable) {
                            mesh = UnityEngine.Object.Instantiate(mesh);
                            mesh.hideFlags = HideFlags.HideAndDontSave;
                            owns = true;
                        }
                    }
                    if (!mesh) continue;
                    // Empty bakes are dropped, and the mesh is destroyed only if it was created
                    // here.
                    if (mesh.vertexCount == 0) {
                        if (owns) UnityEngine.Object.Destroy(mesh);
                        continue;
                    }
                    // Skinned bakes use the renderer's position and rotation at unit scale; other
                    // renderers use the full local-to-world matrix.
                    var rendererMatrix = skinned
                        ? Matrix4x4.TRS(renderer.transform.position, renderer.transform.rotation, Vector3.one)
                        : renderer.transform.localToWorldMatrix;
                    if (effect) {
                        var center = mesh.bounds.center;
                        var rendererCenter = renderer.bounds.center;
                        // If an effect mesh's bounds center is already nearer the renderer's world
                        // bounds center untransformed, the mesh is treated as world-space and gets
                        // identity. For example, mesh center (10,0,0) equal to renderer center
                        // (10,0,0) gives distance 0.
                        if ((center - rendererCenter).sqrMagnitude < (rendererMatrix.MultiplyPoint3x4(center) - rendererCenter).sqrMagnitude) rendererMatrix = Matrix4x4.identity;
                    }
                    Parts.Add(new Part {
                        Mesh = mesh,
                        Matrix = placement * rendererMatrix,
                        Materials = renderer.sharedMaterials.Select(m => m ? new Material(m) { hideFlags = HideFlags.HideAndDontSave } : null).ToArray(),
                        OwnsMesh = owns, Effect = effect, Member = member,
                        Name = root.name + "/" + renderer.name
                    });
                }
            }
            if (!ArenaPreviewCoverage.Complete(Members.Count, Parts.Where(p => p.Mesh && p.Mesh.vertexCount > 0 && p.Materials.Any(m => m)).Select(p => p.Member))) throw new InvalidOperationException("Native preview did not capture every formation member.");
            Ready = true;
        } catch (Exception exception) {
            Error = exception;
        } finally {
            ReleaseSample();
        }
    }

    private void ReleaseSample() {
        sample?.Dispose();
        sample = null;
        if (bakeCamera) UnityEngine.Object.Destroy(bakeCamera.gameObject);
        bakeCamera = null;
    }

    /// <summary>
    /// For each LOD group, only renderers of the first non-empty level are kept; renderers found
    /// only in other levels are excluded. The final scan omits inactive objects and yields only the
    /// five listed renderer types.
    /// </summary>
    private static IEnumerable<Renderer> VisibleRenderers(GameObject root) {
        var excluded = new HashSet<Renderer>();
        foreach (var lod_group in root.GetComponentsInChildren<LODGroup>(true)) {
            var lods = lod_group.GetLODs();
            // LOD is a struct, so when no level matches, FirstOrDefault yields null renderers and
            // the group is skipped.
            var first = lods.FirstOrDefault(l => l.renderers != null && l.renderers.Length != 0).renderers;
            if (first == null) continue;
            foreach (var lod in lods) {
                if (lod.renderers == null) continue;
                foreach (var renderer in lod.renderers) if (renderer && !Enumerable.Contains(first, renderer)) excluded.Add(renderer);
            }
        }
        foreach (var renderer in root.GetComponentsInChildren<Renderer>())
            if (renderer.enabled && !ArenaPlaceableBuilding.HiddenProxy(renderer) && !excluded.Contains(renderer) &&
                (renderer is MeshRenderer || renderer is SkinnedMeshRenderer || renderer is ParticleSystemRenderer || renderer is LineRenderer || renderer is TrailRenderer)) yield return renderer;
    }

    /// <summary>
    /// Repeat calls do nothing. Distinct keeps a mesh or material referenced by several parts from
    /// being destroyed twice.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        ReleaseSample();
        foreach (var mesh in Parts.Where(p => p.OwnsMesh).Select(p => p.Mesh).Where(m => m).Distinct())
            UnityEngine.Object.Destroy(mesh);
        foreach (var material in Parts.SelectMany(p => p.Materials).Where(m => m).Distinct())
            UnityEngine.Object.Destroy(material);
        Parts.Clear(); UnitPositions.Clear(); Members.Clear();
    }

    /// <summary>
    /// One baked mesh with its final world matrix, its material copies and the index of its
    /// formation member.
    /// </summary>
    internal sealed class Part {
        internal Mesh Mesh;
        internal Matrix4x4 Matrix;
        internal Material[] Materials;
        internal bool OwnsMesh;
        internal bool Effect;
        internal int Member;
        internal string Name;
    }
}
