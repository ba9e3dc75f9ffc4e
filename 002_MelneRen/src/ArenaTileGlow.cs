/*
 * Lights up the edges of arena floor tiles where living units stand. Each tile stays fully lit for
 * 9 s after its last touch and then fades over 1 s. Initialize builds one dynamic mesh of hollow
 * tile frames on two mirrored sides of 17 columns by 21 rows, using 8 vertices per tile. Every 0.1
 * s, Sample polls units and calls Touch, which maps a world point to a tile and stamps the time.
 * Update turns those times into vertex alpha and uploads colours only when something changed.
 * Current exposes the active instance.
 */
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Rendering;

internal sealed class ArenaTileGlow : MonoBehaviour
{
    internal static ArenaTileGlow Current;
    private static float[] BuildRows()
    {
        // Boundaries are -20, -19, -17, …, 17, 19, 20, giving 21 rows: two 1-unit rows at the ends
        // and 19 of 2 units between.
        List<float> rows = new List<float> { -20f };
        for (int cell = 0; cell < 20; cell++) rows.Add(-19 + 2 * cell);
        rows.Add(20f);
        return rows.ToArray();
    }
    private static readonly float[] Rows = BuildRows();
    /// <summary>
    /// Converts grid units to world units, both when building vertices and when Touch maps points
    /// back.
    /// </summary>
    private const float S = 0.66096f;
    private static int RowCount => Rows.Length - 1;
    private const float Lit = 9f;
    private const float Out = 1f;
    /// <summary>
    /// World height of the floor, used to ignore units far above or below it.
    /// </summary>
    private const float Floor = 12f;
    private const int Columns = 17;

    private Mesh mesh;
    private Color32[] colours;
    private float[] touched;
    private readonly List<int> lit = new List<int>();
    private float nextSample;
    private bool dirty;
    internal int LitCount => lit.Count;

    internal void Initialize(Material seam)
    {
        if (isActiveAndEnabled || !Current) Current = this;
        // 2 × 17 × 21 = 714 tiles.
        int count = 2 * Columns * RowCount;
        // -999 marks a tile as never touched, far older than the 10 s lit window.
        touched = new float[count]; for (int i = 0; i < count; i++) touched[i] = -999f;
        List<Vector3> points = new List<Vector3>();
        List<int> triangles = new List<int>();
        for (int side = 0; side < 2; side++)
            for (int column = 0; column < Columns; column++)
                for (int row = 0; row < RowCount; row++)
                {
                    float sign = side == 0 ? -1 : 1;
                    // Column c covers grid x from 3 + 2c to 5 + 2c, so the 17 columns span 3 to
                    // 37, the same range Touch accepts.
                    float edge = 3 + 2 * column;
                    float end = edge + 2f;
                    float z0 = Rows[row];
                    float z1 = Rows[row + 1];
                    Vector3 centre = new Vector3(sign * (edge + end) * .5f * S, 11.983f, (z0 + z1) * .5f * S);
                    float hx = (end - edge) * S * .5f;
                    float hz = (z1 - z0) * S * .5f;
                    // Only the band between the outer rectangle and one inset 0.0535 units inside
                    // it is triangulated, so each tile draws as a hollow frame of 8 triangles.
                    float border = 0.0535f;
                    int a = points.Count;
                    points.Add(centre + new Vector3(-hx, 0, -hz)); points.Add(centre + new Vector3(hx, 0, -hz)); points.Add(centre + new Vector3(hx, 0, hz)); points.Add(centre + new Vector3(-hx, 0, hz));
                    points.Add(centre + new Vector3(-hx + border, 0, -hz + border)); points.Add(centre + new Vector3(hx - border, 0, -hz + border)); points.Add(centre + new Vector3(hx - border, 0, hz - border)); points.Add(centre + new Vector3(-hx + border, 0, hz - border));
                    for (int k = 0; k < 4; k++)
                    {
                        int next = (k + 1) % 4;
                        triangles.AddRange(new[] { a + k, a + next, a + 4 + next, a + k, a + 4 + next, a + 4 + k });
                    }
                }
        // Colours start fully transparent, so no tile shows until touched.
        colours = new Color32[points.Count];
        mesh = new Mesh { name = "Molten Kingdom tile glow", hideFlags = HideFlags.HideAndDontSave };
        mesh.SetVertices(points);
        mesh.SetTriangles(triangles, 0);
        mesh.colors32 = colours;
        mesh.SetUVs(0, new List<Vector2>(new Vector2[points.Count]));
        mesh.RecalculateBounds();
        mesh.MarkDynamic();
        GameObject overlay = new GameObject("Molten Kingdom tile glow");
        overlay.transform.SetParent(transform, false);
        // World position and rotation are reset so the vertices built above sit at those world
        // coordinates.
        overlay.transform.position = Vector3.zero;
        overlay.transform.rotation = Quaternion.identity;
        overlay.transform.localScale = Vector3.one;
        overlay.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = overlay.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = seam;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    internal void Touch(Vector3 point)
    {
        if (touched == null) return;
        // The absolute value folds both sides onto one set of columns; the sign of x chooses the
        // side below.
        float x = Mathf.Abs(point.x) / S;
        float z = point.z / S;
        if (x < 3f || x >= 37f || z < -20f || z > 20f) return;
        int column = Mathf.Min(Columns - 1, (int)((x - 3f) / 2f));
        int row = 0;
        while (row < RowCount - 1 && z > Rows[row + 1]) row++;
        int side = point.x < 0f ? 0 : 1;
        int index = (side * Columns + column) * RowCount + row;
        // A tile is added to lit only once it has fully faded, so a tile that is still glowing is
        // not listed again.
        if (touched[index] < Time.time - Lit - Out) lit.Add(index);
        touched[index] = Time.time;
        dirty = true;
    }

    private void Update()
    {
        if (mesh == null) return;
        float now = Time.time;
        // Samples every 0.1 s, and also resets the schedule if the clock has moved back by more
        // than a second.
        if (now >= nextSample || now < nextSample - 1f) { nextSample = now + 0.1f; Sample(); }
        // Iterates backwards so RemoveAt does not shift entries still to be visited.
        for (int i = lit.Count - 1; i >= 0; i--)
        {
            int index = lit[i];
            float age = now - touched[index];
            // Example: age 9.4 gives alpha 1 - 0.4 / 1 = 0.6, byte 153.
            float alpha = age <= Lit ? 1f : Mathf.Clamp01(1f - (age - Lit) / Out);
            byte value = (byte)(alpha * 255f);
            for (int vertex = 0; vertex < 8; vertex++) colours[index * 8 + vertex] = new Color32(255, 255, 255, value);
            if (alpha <= 0f) lit.RemoveAt(i);
            dirty = true;
        }
        if (dirty) { mesh.colors32 = colours; dirty = false; }
    }

    private void Sample()
    {
        List<Unit> units = World.Active?.GetExistingManager<TeamSystem>()?.GetAllUnits();
        if (units == null) return;
        foreach (Unit unit in units)
        {
            // Skips dead or incomplete units and units from other scenes.
            if (!unit || !unit.data || unit.data.Dead || !unit.data.mainRig || unit.gameObject.scene != gameObject.scene) continue;
            if (unit.GetComponent<ArenaTower>() || ArenaTowerDefender.Is(unit)) continue;
            Vector3 center = unit.data.mainRig.position;
            // Keeps only units whose rig is between 10.8 and 15.5 in height.
            if (center.y < Floor - 1.2f || center.y > Floor + 3.5f) continue;
            // Four ground points plus the mass centre make the grid read as one ignited
            // rectangle, rather than assigning an individual player to a split tile.
            float radius = 0.38f * Mathf.Max(1f, unit.transform.localScale.x);
            Touch(center);
            Touch(center + new Vector3(radius, 0f, 0f));
            Touch(center + new Vector3(-radius, 0f, 0f));
            Touch(center + new Vector3(0f, 0f, radius));
            Touch(center + new Vector3(0f, 0f, -radius));
        }
    }

    private void OnEnable() { if (touched != null) Current = this; }
    /// <summary>
    /// Disabling blanks every tile and forgets all touches, so re-enabling starts dark.
    /// </summary>
    private void OnDisable() { if (colours == null) return; for (int i = 0; i < colours.Length; i++) colours[i] = new Color32(255, 255, 255, 0); for (int i = 0; i < touched.Length; i++) touched[i] = -999f; lit.Clear(); if (mesh) mesh.colors32 = colours; }
    /// <summary>
    /// The mesh was created with HideAndDontSave, so it is destroyed here explicitly.
    /// </summary>
    private void OnDestroy() { if (Current == this) Current = null; if (mesh) Destroy(mesh); }
}
