/*
 * `Apply` finds the one child mesh named "02_Twin_Bridges" in a building. It builds a collision
 * mesh from the render mesh by dropping whole decorative submeshes and high cap and rail
 * triangles, and by pulling high rail vertices inward. It then assigns the result to the existing
 * MeshCollider. The added component owns that mesh and destroys it together with itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ToyBox;

/// <summary>Adds a passable approximation of the decorative bridge meshes.</summary>
internal sealed class ArenaBridgeCollision : MonoBehaviour
{
    /// <summary>
    /// Both thresholds are in mesh-local units. A triangle is dropped only when all three of its
    /// corners lie above the threshold.
    /// </summary>
    private const float CapMinY = 0.66095996f;
    private const float RailMinY = 0.3672f;
    private Mesh collisionMesh;

    internal static void Apply(ToyBuilding structure)
    {
        // `Single` throws when no filter, or more than one, has this name.
        MeshFilter visualFilter = structure.GetComponentsInChildren<MeshFilter>(true)
            .Single(filter => filter.name == "02_Twin_Bridges");
        MeshRenderer visual = visualFilter.GetComponent<MeshRenderer>();
        MeshCollider collider = visualFilter.GetComponent<MeshCollider>();
        Mesh source = visualFilter.sharedMesh;
        // `WithoutPosts` and `WithoutRailEnds` index materials by submesh, so the two counts must
        // match.
        if (!source || !visual || !collider || visual.sharedMaterials.Length != source.subMeshCount)
            throw new InvalidOperationException("Arena bridge collision geometry is unavailable.");

        // `WithoutRailEnds` only moves vertex positions and never reorders them, so these indices
        // remain valid for its vertex array.
        int[] triangles = WithoutPosts(source, visual.sharedMaterials);
        ArenaBridgeCollision component = structure.gameObject.AddComponent<ArenaBridgeCollision>();
        // The index format is set before the vertices, so a source that needs 32-bit indices can
        // fit its vertices into the new mesh.
        component.collisionMesh = new Mesh {
            name = "MelneRen bridges - passable corner posts",
            indexFormat = source.indexFormat,
            vertices = WithoutRailEnds(source, visual.sharedMaterials),
            triangles = triangles,
        };
        component.collisionMesh.RecalculateBounds();
        collider.sharedMesh = component.collisionMesh;
    }

    internal static int[] WithoutPosts(Mesh source, Material[] materials)
    {
        Vector3[] vertices = source.vertices;
        List<int> retained = new List<int>();
        for (int part = 0; part < source.subMeshCount; part++)
        {
            // A missing material counts as an empty name, so all of its triangles are kept.
            string material = materials[part] ? materials[part].name : "";
            bool decorativeStone = material == "CR_Stone" || material == "CR_Gold";
            // Stone and gold submeshes are left out of the collision mesh entirely.
            if (decorativeStone) continue;
            int[] triangles = source.GetTriangles(part);
            bool hideLowWood = material == "CR_Wood" || material == "CR_WoodDark";
            for (int i = 0; i < triangles.Length; i += 3)
            {
                // Light-stone triangles whose corners all lie above the cap height are dropped.
                // Any corner at or below it keeps the triangle.
                if (material == "CR_StoneLight" &&
                    vertices[triangles[i]].y > CapMinY &&
                    vertices[triangles[i + 1]].y > CapMinY &&
                    vertices[triangles[i + 2]].y > CapMinY) continue;
                if (hideLowWood &&
                    vertices[triangles[i]].y > RailMinY &&
                    vertices[triangles[i + 1]].y > RailMinY &&
                    vertices[triangles[i + 2]].y > RailMinY) continue;
                retained.Add(triangles[i]); retained.Add(triangles[i + 1]); retained.Add(triangles[i + 2]);
            }
        }
        return retained.ToArray();
    }

    /// <summary>Pulls rail vertices inside each gate rather than deleting the wide gate triangles. This keeps the ordinary walkable landing surface contiguous with the ramp below.</summary>
    internal static Vector3[] WithoutRailEnds(Mesh source, Material[] materials)
    {
        Vector3[] vertices = source.vertices;
        // High wood vertices are clamped to x within ±1.1016: 1.5 becomes 1.1016, −2 becomes
        // −1.1016, and 0.5 is unchanged.
        const float insideX = 1.1016f;
        for (int part = 0; part < source.subMeshCount; part++)
        {
            string material = materials[part] ? materials[part].name : "";
            if (material != "CR_Wood" && material != "CR_WoodDark") continue;
            // A vertex shared by several triangles is visited more than once, but clamping again
            // gives the same result.
            foreach (int index in source.GetTriangles(part))
                if (vertices[index].y > RailMinY)
                    vertices[index].x = Math.Max(-insideX, Math.Min(insideX, vertices[index].x));
        }
        // `Mesh.vertices` returns a copy, so the source render mesh stays unchanged.
        return vertices;
    }

    /// <summary>
    /// Frees the generated collision mesh together with the component.
    /// </summary>
    private void OnDestroy()
    {
        if (collisionMesh) Destroy(collisionMesh);
    }
}
