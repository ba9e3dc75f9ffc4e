/*
 * Turns one remote guest session's input events into local device events that look as if they came
 * from a separate keyboard and mouse. Each session gets its own negative device ids, and Bind
 * reports the old ids as removed whenever the bridge moves to another session. Absolute pointer
 * positions are converted into pixel deltas. Warp, Advance and NeedsWarp work together so that the
 * jump after the cursor is repositioned is not treated as movement.
 */
using System;
using System.Linq;

internal sealed class ArenaRemoteLocalBridge
{
    public uint Session { get; private set; }
    /// <summary>
    /// Example: session 1 gives keyboard -3 and mouse -4, so ids never overlap between sessions.
    /// </summary>
    public long Keyboard => -(Session * 2L + 1L);
    public long Mouse => -(Session * 2L + 2L);
    public bool Absolute { get; private set; }
    private float lastX, lastY, warpX, warpY, warpRemaining;
    private bool positionKnown;

    /// <summary>
    /// Rebinding the same session does nothing. Binding 0 detaches the bridge after sending removal
    /// events for the old ids.
    /// </summary>
    public void Bind(uint session, ArenaLocalInput input)
    {
        if (Session == session) return;
        if (Session != 0)
        {
            input.Receive(new ArenaDeviceEvent { Kind = 2, Device = Keyboard });
            input.Receive(new ArenaDeviceEvent { Kind = 2, Device = Mouse });
        }
        Session = session;
        positionKnown = Absolute = false;
        warpRemaining = 0f;
    }

    public void ResetMotion()
    {
        positionKnown = false;
        warpRemaining = 0f;
    }

    /// <summary>
    /// When the warp window runs out without a matching sample, the position is forgotten so the
    /// next absolute sample sets a new baseline instead of producing a jump.
    /// </summary>
    public void Advance(float dt)
    {
        if (warpRemaining <= 0f) return;
        warpRemaining -= dt;
        if (warpRemaining <= 0f) positionKnown = false;
    }

    /// <summary>
    /// Asks for a warp only when the tracked position is more than 0.03 of the screen, in
    /// normalized units, away from the target.
    /// </summary>
    public bool NeedsWarp(float x, float y)
    {
        return Absolute && warpRemaining <= 0f && positionKnown &&
            (Math.Abs(lastX - x) > 0.03f || Math.Abs(lastY - y) > 0.03f);
    }

    /// <summary>
    /// The target is stored so the matching remote sample can be recognised, and samples are
    /// ignored for up to 0.3 s.
    /// </summary>
    public void Warp(float x, float y)
    {
        warpX = x;
        warpY = y;
        warpRemaining = 0.3f;
    }

    public void Receive(ArenaRemoteEvent e, ArenaLocalInput input, int width, int height)
    {
        if (Session == 0 || e.Session != Session) return;
        var packet = new ArenaDeviceEvent { Device = Mouse, Kind = 0, Guest = Session };
        switch (e.Type)
        {
            case 1:
                Absolute = e.Absolute != 0;
                if (Absolute)
                {
                    if (float.IsNaN(e.X) || float.IsInfinity(e.X) ||
                        float.IsNaN(e.Y) || float.IsInfinity(e.Y)) return;
                    // While a warp is pending, samples are dropped. The first one within 0.12 of
                    // the target ends the warp and becomes the baseline.
                    if (warpRemaining > 0f)
                    {
                        if (Math.Abs(e.X - warpX) < 0.12f && Math.Abs(e.Y - warpY) < 0.12f)
                        {
                            lastX = e.X;
                            lastY = e.Y;
                            positionKnown = true;
                            warpRemaining = 0f;
                        }
                        return;
                    }
                    // Example: last X 0.50, new X 0.55 and width 1920 give a delta of 96 pixels;
                    // the first sample after a reset gives 0.
                    if (positionKnown)
                    {
                        packet.X = (e.X - lastX) * width;
                        packet.Y = (e.Y - lastY) * height;
                    }
                    lastX = e.X;
                    lastY = e.Y;
                    positionKnown = true;
                }
                else
                {
                    packet.X = e.DeltaX;
                    packet.Y = e.DeltaY;
                }
                break;
            // Types 2 and 3 map button 1 to flags 1 and 2 and button 2 to flags 4 and 8; any other
            // button is dropped.
            case 2:
                if (e.ButtonOrKey != 1 && e.ButtonOrKey != 2) return;
                packet.Buttons = e.ButtonOrKey == 1 ? 1 : 4;
                break;
            case 3:
                if (e.ButtonOrKey != 1 && e.ButtonOrKey != 2) return;
                packet.Buttons = e.ButtonOrKey == 1 ? 2 : 8;
                break;
            case 4:
                if (float.IsNaN(e.X) || float.IsInfinity(e.X)) return;
                // The magnitude is capped at 10 and scaled by 120, with the sign set by
                // ButtonOrKey. For example, X 2.5 with ButtonOrKey 2 gives -300, and any other
                // ButtonOrKey gives 0.
                packet.Wheel = (int)(Math.Min(10f, Math.Abs(e.X)) * 120) * (e.ButtonOrKey == 1 ? 1 : e.ButtonOrKey == 2 ? -1 : 0);
                break;
            case 5:
            case 6:
                packet.Device = Keyboard;
                packet.Kind = 1;
                packet.Key = VirtualKey(e.ButtonOrKey);
                packet.Down = e.Type == 5;
                if (packet.Key == 0) return;
                break;
            default:
                return;
        }
        input.Receive(packet);
    }

    /// <summary>
    /// Maps codes to Windows virtual-key codes: 4–29 become A–Z, 30–38 become 1–9, 39 becomes 0,
    /// and 89–92 become 97–100. Unlisted codes return 0, which Receive drops.
    /// </summary>
    internal static int VirtualKey(int scan)
    {
        if (scan >= 4 && scan <= 29) return 65 + (scan - 4);
        if (scan >= 30 && scan <= 38) return 49 + (scan - 30);
        if (scan >= 89 && scan <= 92) return 97 + (scan - 89);
        switch (scan)
        {
            case 39: return 48;
            case 40: return 13;
            case 41: return 27;
            case 42: return 8;
            case 43: return 9;
            case 44: return 32;
            case 224: case 228: return 17;
            case 225: case 229: return 16;
            case 226: case 230: return 18;
            case 59: return 113;
            default: return 0;
        }
    }
}
