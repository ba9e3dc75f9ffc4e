/*
 * Swaps a bridge model's collider for a trimmed copy of its render mesh. Submeshes are filtered by
 * material name: stone and gold parts are dropped, and high cap and rail triangles are removed.
 * High rail vertices are also pulled inward in x. The added component owns the generated mesh and
 * destroys it with the object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ToyBox;

internal sealed class ArenaBridgeCollision : MonoBehaviour
{
    private Mesh collisionMesh;
    private const float CapMinY = .66095996f;
    private const float RailMinY = .3672f;

    internal static void Apply(ToyBuilding structure)
    {
        // Single throws unless exactly one child filter has this name.
        var filter = structure.GetComponentsInChildren<MeshFilter>(true).Single(filter => filter.name == "02_Twin_Bridges");
        var visual = filter.GetComponent<MeshRenderer>();
        var collider = filter.GetComponent<MeshCollider>();
        Mesh source = filter.sharedMesh;
        // WithoutPosts and WithoutRailEnds index the materials by submesh, so the two counts must
        // match.
        if (!source || !visual || !collider || visual.sharedMaterials.Length != source.subMeshCount)
            throw new InvalidOperationException("Arena bridge collision geometry is unavailable.");
        int[] triangles = WithoutPosts(source, visual.sharedMaterials);
        var host = structure.gameObject.AddComponent<ArenaBridgeCollision>();
        // Initializer order matters: the index format must precede vertices, and vertices must
        // precede the triangles that index them.
        host.collisionMesh = new Mesh
        {
            name = "MelneRen bridges - passable corner posts",
            // Bridge sections exceed the 65,535-vertex limit of the default index format.
            indexFormat = source.indexFormat,
            vertices = WithoutRailEnds(source, visual.sharedMaterials),
            triangles = triangles
        };
        host.collisionMesh.RecalculateBounds();
        collider.sharedMesh = host.collisionMesh;
    }

    internal static int[] WithoutPosts(Mesh source, UnityEngine.Material[] materials)
    {
        Vector3[] vertices = source.vertices;
        var result = new List<int>();
        // Kept triangles from every submesh are merged into one index list, so the collider has a
        // single submesh.
        for (int subMesh = 0; subMesh < source.subMeshCount; ++subMesh)
        {
            // A missing material yields an empty name, so that submesh is kept whole.
            string material = materials[subMesh] ? materials[subMesh].name : "";
            if (material == "CR_Stone" || material == "CR_Gold") continue;
            int[] triangles = source.GetTriangles(subMesh);
            bool keepRails = material == "CR_Wood" || material == "CR_WoodDark";
            for (int i = 0; i < triangles.Length; i += 3)
            {
                // A triangle is dropped only when all three corners are above the threshold, so
                // triangles that straddle it stay.
                bool capLip = material == "CR_StoneLight" && vertices[triangles[i]].y > CapMinY &&
                    vertices[triangles[i + 1]].y > CapMinY && vertices[triangles[i + 2]].y > CapMinY;
                bool railFinial = keepRails && vertices[triangles[i]].y > RailMinY &&
                    vertices[triangles[i + 1]].y > RailMinY && vertices[triangles[i + 2]].y > RailMinY;
                if (!capLip && !railFinial)
                {
                    result.Add(triangles[i]);
                    result.Add(triangles[i + 1]);
                    result.Add(triangles[i + 2]);
                }
            }
        }
        return result.ToArray();
    }

    internal static Vector3[] WithoutRailEnds(Mesh source, UnityEngine.Material[] materials)
    {
        // Mesh.vertices returns a copy, so the source mesh is not altered.
        Vector3[] vertices = source.vertices;
        const float limit = 1.1015999f;
        for (int subMesh = 0; subMesh < source.subMeshCount; ++subMesh)
        {
            string material = materials[subMesh] ? materials[subMesh].name : "";
            if (material != "CR_Wood" && material != "CR_WoodDark") continue;
            foreach (int i in source.GetTriangles(subMesh))
                if (vertices[i].y > RailMinY) vertices[i].x = Math.Max(-limit, Math.Min(limit, vertices[i].x));
        }
        return vertices;
    }

    private void OnDestroy()
    {
        // A mesh made in code is not freed with its GameObject, so it is destroyed here.
        if (collisionMesh) UnityEngine.Object.Destroy(collisionMesh);
    }
}
