/*
 * Draws the restricted deployment area for each of two sides in red over that side's camera. Show
 * builds or rebuilds a side's mesh only when the territory version changes; Hide just clears the
 * visibility flags. BeforeCamera, hooked to Camera.onPreCull, draws the visible meshes on layer 9
 * only while the current session is ready and owns the pointer. Dispose unhooks the callback and
 * destroys the meshes and material.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Rendering;

internal sealed class ArenaPlacementOverlay : IDisposable {
    private readonly ArenaDeploymentTerritory territory;
    private readonly Camera[] cameras;
    private readonly Material material;
    private readonly bool[] visible = new bool[2];
    private readonly Mesh[] meshes = new Mesh[2];
    private readonly int[] versions = {-1, -1};

    internal ArenaPlacementOverlay(ArenaDeploymentTerritory territory, Camera[] cameras) {
        this.territory = territory;
        this.cameras = cameras;
        var shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default");
        if (!shader) throw new InvalidOperationException("Arena placement overlay shader is unavailable.");
        material = new Material(shader) {
            name = "Arena restricted deployment area",
            hideFlags = HideFlags.HideAndDontSave,
            renderQueue = 3000
        };
        // These set alpha blending, no culling, no depth writes and a LessEqual depth test, so
        // overlapping translucent quads blend and stay hidden behind nearer geometry; vertex
        // colors supply the tint.
        material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
        material.SetInt("_Cull", (int)CullMode.Off);
        material.SetInt("_ZWrite", 0);
        material.SetInt("_ZTest", (int)CompareFunction.LessEqual);
        material.color = Color.white;
        Camera.onPreCull += BeforeCamera;
    }

    internal void Hide() { visible[0] = visible[1] = false; }

    internal void Show(int side, UnitBlueprint blueprint) {
        if (side < 0 || side > 1 || !blueprint || !blueprint.UnitBase) return;
        // Anywhere-spawn spells are allowed at any arena position,
        // so the deployment mask does not apply.
        if (ArenaSpellPlacement.Anywhere(blueprint)) {
            visible[side] = false;
            return;
        }

        // The version is stored after a rebuild, so later Shows reuse the mesh until the territory
        // changes.
        if (!meshes[side] || versions[side] != territory.Version) {
            Rebuild(side);
            versions[side] = territory.Version;
        }
        visible[side] = true;
    }

    private void BeforeCamera(Camera camera) {
        var session = ArenaSession.Current;
        if (!session || !session.Ready || !session.OwnsPointer) return;
        for (var side = 0; side < 2; side++) {
            // The camera for each side is looked up through ArenaSession.View, so a side is drawn
            // only on its mapped camera.
            if (camera == cameras[ArenaSession.View(side)] && visible[side] && meshes[side]) Graphics.DrawMesh(meshes[side], Matrix4x4.identity, material, 9, camera, 0, null, ShadowCastingMode.Off, false);
        }
    }

    private void Rebuild(int side) {
        var territory = ArenaPlacementMask.Create(this.territory, side);
        var vertices = new List<Vector3>();
        var colors = new List<Color>();
        var triangles = new List<int>();
        // Each quad takes its corner heights from ArenaPlacementMask.Height at its x edges, raised
        // by offset, and is split into triangles 0-2-1 and 0-3-2.
        Action<ArenaPlacementSearch.Region, Color, float> Rectangle = (r, color, offset) => {
            var x = (r.MinX + r.MaxX) * 0.5f;
            var z = (r.MinZ + r.MaxZ) * 0.5f;
            var first = vertices.Count;
            vertices.Add(new Vector3(r.MinX, ArenaPlacementMask.Height(r.MinX, x, z) + offset, r.MinZ));
            vertices.Add(new Vector3(r.MaxX, ArenaPlacementMask.Height(r.MaxX, x, z) + offset, r.MinZ));
            vertices.Add(new Vector3(r.MaxX, ArenaPlacementMask.Height(r.MaxX, x, z) + offset, r.MaxZ));
            vertices.Add(new Vector3(r.MinX, ArenaPlacementMask.Height(r.MinX, x, z) + offset, r.MaxZ));
            for (var i = 0; i < 4; i++) colors.Add(color);
            triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 1);
            triangles.Add(first); triangles.Add(first + 3); triangles.Add(first + 2);
        };
        foreach (var region in territory.Fill) Rectangle(region, new Color(0.92f, 0.08f, 0.12f, 0.32f), 0f);
        // Each border edge becomes a wide faint strip (0.16 half-width) and a narrow strong strip
        // (0.065), lifted 0.004 and 0.008 above the fill. An edge with different X values runs
        // along x and widens in z; otherwise it widens in x.
        foreach (var edge in territory.Border) {
            Func<float, ArenaPlacementSearch.Region> Strip = width => edge.X1 != edge.X2
                ? new ArenaPlacementSearch.Region(edge.X1, edge.X2, edge.Z1 - width, edge.Z1 + width)
                : new ArenaPlacementSearch.Region(edge.X1 - width, edge.X1 + width, edge.Z1, edge.Z2);
            Rectangle(Strip(0.16f), new Color(1f, 0.2f, 0.26f, 0.12f), 0.004f);
            Rectangle(Strip(0.065f), new Color(1f, 0.2f, 0.26f, 0.86f), 0.008f);
        }
        var mesh = meshes[side];
        // The mesh is reused across rebuilds and cleared instead of being recreated.
        if (!mesh) meshes[side] = mesh = new Mesh { name = "Arena deployment mask " + side, hideFlags = HideFlags.HideAndDontSave };
        else mesh.Clear();
        mesh.SetVertices(vertices);
        mesh.SetColors(colors);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
    }

    public void Dispose() {
        Hide();
        Camera.onPreCull -= BeforeCamera;
        foreach (var mesh in meshes) if (mesh) UnityEngine.Object.Destroy(mesh);
        if (material) UnityEngine.Object.Destroy(material);
    }
}
