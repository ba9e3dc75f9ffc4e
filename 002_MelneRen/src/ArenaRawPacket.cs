/*
 * Decodes one raw input record into an ArenaDeviceEvent. It reads a header of kind, total length
 * and device handle, then a mouse or keyboard payload at an offset set by the pointer size.
 */
using System;

internal static class ArenaRawPacket {
    private const int KindMouse = 0, KindKeyboard = 1;
    private const int ButtonWheel = 0x400;
    private const int InvalidKey = 255;

    public static bool TryDecode(byte[] bytes, int pointerSize, out ArenaDeviceEvent e) {
        e = default(ArenaDeviceEvent);
        // The payload starts after the header, which is 24 bytes with 8-byte pointers and 16
        // otherwise.
        int offset = pointerSize == 8 ? 24 : 16;
        if (bytes == null || bytes.Length < offset) return false;
        int kind = BitConverter.ToInt32(bytes,0), length = BitConverter.ToInt32(bytes,4);
        // The declared length must cover the header and fit the buffer.
        if (length > bytes.Length || length < offset) return false;
        // BitConverter is host-endian and Arena currently outputs Windows raw-input data.
        e.Device = pointerSize == 8 ? BitConverter.ToInt64(bytes,8) : BitConverter.ToUInt32(bytes,8);
        e.Kind = kind;
        if (kind == KindMouse && length >= offset+24) {
            e.Absolute = (BitConverter.ToUInt16(bytes,offset)&1)!=0;
            e.Buttons = BitConverter.ToUInt16(bytes,offset+4);
            // Wheel is read only when the wheel flag is set.
            if ((e.Buttons & ButtonWheel) != 0) e.Wheel = BitConverter.ToInt16(bytes,offset+6);
            e.X = BitConverter.ToInt32(bytes,offset+12); e.Y = BitConverter.ToInt32(bytes,offset+16);
            return true;
        }
        if (kind == KindKeyboard && length >= offset+16) {
            e.Key = BitConverter.ToUInt16(bytes,offset+6);
            // A clear low flag bit marks a key-down.
            e.Down = (BitConverter.ToUInt16(bytes,offset+2)&1) == 0;
            return e.Key != InvalidKey;
        }
        return false;
    }
}
