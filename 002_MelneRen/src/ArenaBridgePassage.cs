/*
 * Describes invisible boxes as name, centre and size. Walls gives the corridor walls around two
 * bridge lanes, mirrored on both banks and both ends. Ground gives the walking pads, each mirrored
 * in x and z.
 */
using System.Collections.Generic;

internal static class ArenaBridgePassage
{
    internal struct Box
    {
        internal string Name;
        internal UnityEngine.Vector3 Position;
        internal UnityEngine.Vector3 Size;
        internal Box(string name, UnityEngine.Vector3 position, UnityEngine.Vector3 size)
        {
            Name = name;
            Position = position;
            Size = size;
        }
    }

    internal const float BankX = 2.58f, EndZ = 19.8f;

    internal const float LaneZ = 9.9f, HalfWidth = 2.75f;

    internal const float CornerBankX = 1.5f, CornerSpan = 1.25f, Thickness = .22f;

    internal static List<Box> Walls()
    {
        var walls = new List<Box>();
        // With the lane at 9.9 and half width 2.75, a lane spans z 7.15 to 12.65 on each side.
        const float innerZ = ArenaBridgePassage.LaneZ - ArenaBridgePassage.HalfWidth;
        const float outerZ = ArenaBridgePassage.LaneZ + ArenaBridgePassage.HalfWidth;
        foreach (float sign in new[] { -1f, 1f })
        {
            float x = sign * ArenaBridgePassage.BankX, cornerX = sign * CornerBankX;
            // For each bank this adds one middle wall and five walls per end, 22 in all, and then
            // four rails follow.
            Wall(walls, "bank middle " + sign, x, -innerZ + CornerSpan, x, innerZ - CornerSpan);
            foreach (float end in new[] { -1f, 1f })
            {
                Wall(walls, "bank end " + sign + " " + end, x, end * (outerZ + CornerSpan), x, end * ArenaBridgePassage.EndZ);
                Wall(walls, "corner inner bank " + sign + " " + end, cornerX, end * (innerZ - CornerSpan), cornerX, end * innerZ);
                Wall(walls, "corner inner return " + sign + " " + end, x, end * (innerZ - CornerSpan), cornerX, end * (innerZ - CornerSpan));
                Wall(walls, "corner outer bank " + sign + " " + end, cornerX, end * outerZ, cornerX, end * (outerZ + CornerSpan));
                Wall(walls, "corner outer return " + sign + " " + end, cornerX, end * (outerZ + CornerSpan), x, end * (outerZ + CornerSpan));
            }
        }
        // Two rails per lane at z = ±7.15 and ±12.65, each running from x -1.5 to the corner bank.
        foreach (float lane in new[] { -1f, 1f })
            foreach (float side in new[] { -1f, 1f })
            {
                float z = lane * ArenaBridgePassage.LaneZ + side * ArenaBridgePassage.HalfWidth;
                Wall(walls, "bridge rail " + lane + " " + side, -1.5f, z, CornerBankX, z);
            }
        return walls;
    }

    // Thin but generously tall boxes keep all distinct corridors equally reliable.
    private static void Wall(List<Box> walls, string name, float x1, float z1, float x2, float z2)
    {
        // The box is centred on the segment at height 12 and padded by Thickness on both axes. The
        // bank middle at x 2.58 spans z -5.9 to 5.9, giving a centre of (2.58, 12, 0) and a size
        // of (.22, 2.5, 12.02).
        walls.Add(new Box(name, new UnityEngine.Vector3((x1 + x2) * .5f, 12f, (z1 + z2) * .5f),
            new UnityEngine.Vector3(System.Math.Abs(x2 - x1) + Thickness, 2.5f, System.Math.Abs(z2 - z1) + Thickness)));
    }

    internal static List<Box> Ground()
    {
        var surfaces = new List<Box>();
        // Eight pads: x ±2.45, z ±7.15 or ±12.65, and a size of 1.9 by .12 by 2.72.
        foreach (float middleSign in new[] { -1f, 1f })
            foreach (float outerSign in new[] { -1f, 1f })
                foreach (float laneSide in new[] { -1f, 1f })
                    surfaces.Add(new Box(middleSign + " " + outerSign + " " + laneSide,
                        new UnityEngine.Vector3(middleSign * 4.9f * .5f, 12.01f,
                            outerSign * LaneZ + laneSide * HalfWidth),
                        new UnityEngine.Vector3(1.9000001f, .12f, 2.7f + .02f)));
        return surfaces;
    }
}
