/*
 * Draws eight small octahedron flecks spreading out from a landing point during the 0.3 s after
 * LandTime. The mesh and material are built once and cached, and nothing is drawn if the shader is
 * not found. Graphics.DrawMesh lasts one frame, so this has to be called every frame.
 */
using Landfall.TABS;
using UnityEngine;

internal static class ArenaDeploymentParticles
{
    private static Mesh fleck;
    private static Material material;

    internal static void Draw(float elapsed, Vector3 floor)
    {
        float t = (elapsed - ArenaDeploymentMotion.LandTime) / .3f;
        if (t < 0 || t >= 1) return;
        if (!fleck)
        {
            fleck = new Mesh { name = "Arena landing fleck" };
            fleck.vertices = new[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
            fleck.triangles = new[] { 0,4,3,0,3,5,0,5,2,0,2,4, 1,3,4,1,5,3,1,2,5,1,4,2 };
            fleck.RecalculateNormals();
        }
        if (!material)
        {
            var shader = Shader.Find("Sprites/Default");
            if (!shader) return;
            material = new Material(shader) { name = "Arena landing light", color = new Color(1, .88f, .58f, 1) };
        }

        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.PI / 4;
            // Each fleck's ring radius grows from 0.3 to 0.95, and it rises along a sine arc whose
            // peak depends on i % 3.
            var position = floor + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * (.3f + t * .65f) +
                Vector3.up * (.06f + Mathf.Sin(t * Mathf.PI) * (.16f + (i % 3) * .05f));
            float size = .08f * (1 - t);
            Graphics.DrawMesh(fleck,
                Matrix4x4.TRS(position, Quaternion.Euler(i * 20, i * 35, i * 15), new Vector3(size * .7f, size, size * .7f)),
                material, 0, null, 0, null, UnityEngine.Rendering.ShadowCastingMode.Off, false);
        }
    }
}
