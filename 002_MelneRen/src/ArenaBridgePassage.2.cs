/*
 * Produces plain box descriptions (name, centre, size) for invisible walls and ground pads around
 * two bridge lanes centred at z = ±9.9. Everything is mirrored across both x sides and both z
 * ends. Walls sit at y 12 with height 2.5, and ground pads sit at y 12.01, so callers create the
 * actual colliders from these lists.
 */
using System;
using System.Collections.Generic;

internal static class ArenaBridgePassage
{
    internal const float BankX = 2.58f;
    internal const float EndZ = 19.8f;
    internal const float LaneZ = 9.9f;
    internal const float HalfWidth = 2.75f;
    internal const float CornerBankX = 1.5f;
    internal const float CornerSpan = 1.25f;
    internal const float Thickness = 0.22f;

    internal struct Box
    {
        internal string Name;
        internal UnityEngine.Vector3 Position, Size;
        internal Box(string name, UnityEngine.Vector3 position, UnityEngine.Vector3 size) { Name = name; Position = position; Size = size; }
    }

    internal static List<Box> Walls()
    {
        var walls = new List<Box>();
        // With these constants the lane edges are sideZ = 7.15 and outerZ = 12.65.
        float sideZ = LaneZ - HalfWidth;
        float outerZ = LaneZ + HalfWidth;
        foreach (float side in new[] { -1f, 1f })
        {
            float inner = side * BankX;
            float cap = side * CornerBankX;
            // A single bank wall along x = ±2.58 spans z from −5.9 to 5.9, between the two lanes.
            Wall(walls, "bank middle " + side, inner, -sideZ + CornerSpan, inner, sideZ - CornerSpan);
            foreach (float end in new[] { -1f, 1f })
            {
                Wall(walls, "bank end " + side + " " + end, inner, end * (outerZ + CornerSpan), inner, end * EndZ);
                // The corner pieces step the bank in from x 2.58 to 1.5. This leaves each lane
                // opening at x = ±1.5 between z 7.15 and 12.65.
                Wall(walls, "corner inner bank " + side + " " + end, cap, end * (sideZ - CornerSpan), cap, end * sideZ);
                Wall(walls, "corner inner return " + side + " " + end, inner, end * (sideZ - CornerSpan), cap, end * (sideZ - CornerSpan));
                Wall(walls, "corner outer bank " + side + " " + end, cap, end * outerZ, cap, end * (outerZ + CornerSpan));
                Wall(walls, "corner outer return " + side + " " + end, cap, end * (outerZ + CornerSpan), inner, end * (outerZ + CornerSpan));
            }
        }
        foreach (float lane in new[] { -1f, 1f })
            foreach (float side in new[] { -1f, 1f })
            {
                float z = lane * LaneZ + side * HalfWidth;
                // Rails run along x from −1.5 to 1.5 at z = ±9.9 ± 2.75, on each lane's two edges.
                Wall(walls, "bridge rail " + lane + " " + side, -CornerBankX, z, CornerBankX, z);
            }
        return walls;
    }

    private static void Wall(List<Box> walls, string name, float x1, float z1, float x2, float z2)
    {
        // The box spans the two end points and is padded by the thickness on x and z. Neighbours
        // therefore overlap at shared ends. For example, the bank middle gets size (0.22, 2.5,
        // 12.02).
        walls.Add(new Box(name, new UnityEngine.Vector3((x1 + x2) * 0.5f, 12f, (z1 + z2) * 0.5f), new UnityEngine.Vector3(Math.Abs(x2 - x1) + Thickness, 2.5f, Math.Abs(z2 - z1) + Thickness)));
    }

    internal static List<Box> Ground()
    {
        var boxes = new List<Box>();
        // Eight pads are built, one per end, lane and edge, centred at x = ±2.45 on each rail
        // line.
        foreach (float end in new[] { -1f, 1f })
            foreach (float lane in new[] { -1f, 1f })
                foreach (float side in new[] { -1f, 1f })
                    boxes.Add(new Box(end + " " + lane + " " + side,
                        new UnityEngine.Vector3(end * 4.9f * 0.5f, 12.01f, lane * LaneZ + side * HalfWidth),
                        new UnityEngine.Vector3(1.9000001f, 0.12f, 2.72f)));
        return boxes;
    }
}
