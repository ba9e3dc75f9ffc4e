/*
 * Fixed 64-byte layout; Absolute and ButtonOrKey share offset 8, so writing either one changes the
 * other.
 */
using System.Runtime.InteropServices;
[StructLayout(LayoutKind.Explicit, Size = 64)]
internal struct ArenaRemoteEvent
{
    [FieldOffset(0)] public uint Session;
    [FieldOffset(4)] public int Type;
    [FieldOffset(8)] public byte Absolute;
    [FieldOffset(8)] public int ButtonOrKey;
    [FieldOffset(12)] public float X;
    [FieldOffset(16)] public float Y;
    [FieldOffset(20)] public int DeltaX;
    [FieldOffset(24)] public int DeltaY;
}
