/// <summary>
/// Plain data record of one input event: source device, guest, key, buttons, wheel and position.
/// </summary>
internal struct ArenaDeviceEvent
{
    public long Device;
    public uint Guest;
    public int Kind;
    public int Key;
    public int Buttons;
    public int Wheel;
    public bool Down;
    public bool Absolute;
    public float X;
    public float Y;
}
