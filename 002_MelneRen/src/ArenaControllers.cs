/*
 * Reads up to four XInput pads and turns their buttons, sticks and triggers into seat inputs on
 * ArenaLocalInput. Poll reads each slot, probing absent slots at most once a second and reporting
 * drops to input, then passes each connected pad to Process. Process finds new presses against the
 * previous mask, lets a seatless pad join, and otherwise fills its seat. previous is updated
 * before the interactive check, so buttons held through a non-interactive period do not fire as
 * presses later.
 */
using System.Linq;
using System.Runtime.InteropServices;

internal sealed class ArenaControllers
{
    /// <summary>
    /// Zeroed on disconnect, so buttons held at reconnection count as new presses.
    /// </summary>
    private readonly ushort[] previous = new ushort[4];
    private readonly bool[] connected = new bool[4];
    private readonly float[] nextProbe = new float[4];
    private float lastJoinAt = float.NegativeInfinity;

    [DllImport("xinput1_4.dll")]
    private static extern uint XInputGetState(uint id, out State state);

    public void Poll(ArenaLocalInput input, float now, bool interactive)
    {
        var states = new State[4];
        var available = new bool[4];
        for (var id = 0; id < 4; id++)
        {
            if (!connected[id] && now < nextProbe[id]) continue;
            if (XInputGetState((uint)id, out State state) != 0)
            {
                if (connected[id]) input.DisconnectController(id);
                connected[id] = false;
                previous[id] = 0;
                nextProbe[id] = now + 1f;
                continue;
            }
            connected[id] = true;
            states[id] = state;
            available[id] = true;
        }
        // Taken before any Process call, so joins are blocked while a seated pad holds bit 4096
        // this poll.
        var anyPairedA = input.Seats.Any(seat =>
            seat.Controller >= 0 && available[seat.Controller] && (states[seat.Controller].Pad.Buttons & 4096) != 0);
        for (var id = 0; id < 4; id++)
        {
            if (!available[id]) continue;
            var pad = states[id].Pad;
            Process(input, id, pad.Buttons, pad.LX, pad.LY, pad.RX, pad.RY, pad.LT, pad.RT, interactive, now, anyPairedA);
        }
    }

    internal void Process(ArenaLocalInput input, int id, ushort buttons, short lx = 0, short ly = 0,
        short rx = 0, short ry = 0, byte lt = 0, byte rt = 0, bool interactive = true,
        float now = -1f, bool pairedAHeld = false)
    {
        var pressed = buttons & ~previous[id];
        previous[id] = buttons;
        if (!interactive) return;
        var seat = input.Seats.FirstOrDefault(candidate => candidate.Controller == id);
        // A seat naming this pad that input says the pad does not own is unbound, and nothing else
        // runs.
        if (seat != null && !input.ControllerOwns(seat, id)) { seat.Unbind(); return; }
        if (seat == null)
        {
            // Without pairedAHeld it falls back to other seated pads' previous masks.
            var otherPairedA = pairedAHeld || input.Seats.Any(candidate =>
                candidate.Controller >= 0 && candidate.Controller != id &&
                (previous[candidate.Controller] & 4096) != 0);
            // now below 0 means no clock: joins are not spaced and lastJoinAt is never set;
            // otherwise joins are at least .25 seconds apart.
            var settled = now < 0f || now - lastJoinAt >= .25f;
            if ((pressed & 4096) != 0 && !otherPairedA && settled && input.JoinController(id) && now >= 0f)
                lastJoinAt = now;
            return;
        }
        seat.Toggle = (pressed & 32768) != 0;
        seat.Click = (pressed & 4096) != 0;
        seat.CancelCard = (pressed & 8192) != 0;
        var pressedA = (buttons & 4096) != 0;
        seat.Released = seat.ControllerHeld && !pressedA;
        seat.ControllerHeld = pressedA;
        // Rebind needs both bits of 48 held with one newly pressed; Pause is suppressed by Rebind,
        // and Inspect while bit 16 is held.
        seat.Rebind = (buttons & 48) == 48 && (pressed & 48) != 0;
        seat.Pause = (pressed & 16) != 0 && !seat.Rebind;
        seat.Inspect = (pressed & 32) != 0 && (buttons & 16) == 0;
        seat.MoveX = ArenaLocalInput.Deadzone(lx, 7849); seat.MoveZ = ArenaLocalInput.Deadzone(ly, 7849);
        seat.LookX = ArenaLocalInput.Deadzone(rx, 8689); seat.LookY = -ArenaLocalInput.Deadzone(ry, 8689);
        const int floor = 30;
        // Trigger values up to 30 count as 0, then scale to 1 at 255, e.g. 142.5 gives .5; Height
        // is right minus left, from -1 to 1.
        seat.Height = (rt > floor ? (rt - floor) / (255f - floor) : 0) -
            (lt > floor ? (lt - floor) / (255f - floor) : 0);
        seat.Fast = (buttons & 64) != 0;
        seat.ResetView = (pressed & 128) != 0;
        seat.ToggleBuildings = (pressed & 16384) != 0;
        seat.FactionStep = ((pressed & 512) != 0 ? 1 : 0) - ((pressed & 256) != 0 ? 1 : 0);
        // Bits 8 and 4 also drive DeckX; pressing both directions at once gives 0.
        seat.UnitStep = ((pressed & (512 | 8)) != 0 ? 1 : 0) - ((pressed & (256 | 4)) != 0 ? 1 : 0);
        seat.DeckX = ((buttons & 8) != 0 ? 1 : 0) - ((buttons & 4) != 0 ? 1 : 0);
        seat.DeckY = ((buttons & 2) != 0 ? 1 : 0) - ((buttons & 1) != 0 ? 1 : 0);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Pad { public ushort Buttons; public byte LT, RT; public short LX, LY, RX, RY; }
    [StructLayout(LayoutKind.Sequential)]
    private struct State { public uint Packet; public Pad Pad; }
}
