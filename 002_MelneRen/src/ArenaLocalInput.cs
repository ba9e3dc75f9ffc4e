/*
 * Turns raw device events into per-seat input for two local players. ArenaLocalInput.Receive
 * routes each event. Unbound host devices set the loose flags or join an empty seat: Space binds a
 * keyboard, then a left button binds a mouse. Bound devices drive that seat's keys, buttons and
 * motion. Seats keep held keys and button state across frames but clear every per-frame flag in
 * BeginFrame, so reads between BeginFrame calls see only that frame's events. Remote guests and
 * controllers claim seats through the same Guest field, and losing a device or guest unbinds the
 * whole seat.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Throttles a held direction. A changed (x, y) steps at once, the same value again only after 0.42
/// s, then every 0.16 s. A neutral input resets it, so the next press counts as new.
/// </summary>
internal sealed class ArenaPadRepeat {
    private int lastX, lastY;
    private float repeat;

    /// <summary>
    /// Returns the horizontal step and puts the vertical one in stepY; both are zero while waiting.
    /// For example, a press first polled at 5.0 steps at once, returns 0 until 5.42, steps then,
    /// and steps again from 5.58 while unchanged.
    /// </summary>
    internal int Step(int x, int y, out int stepY) {
        stepY = 0;
        if (x == 0 && y == 0) {
            lastX = lastY = 0;
            return 0;
        }
        // Unscaled time keeps the repeat timing unaffected by a paused or scaled game clock.
        float now = UnityEngine.Time.unscaledTime;
        // A direction press must move exactly once. Repeating deck X in the
        // same call makes every other press carry from its wall back to center.
        // Vertical intent is separate so slots and shop rows leave a diagonal
        // intact for the store instead of consuming it in the grid.
        if (x != lastX || y != lastY) {
            lastX = x;
            lastY = y;
            repeat = now + 0.42f;
            stepY = y;
            return x;
        }
        if (now < repeat) return 0;
        repeat = now + 0.16f;
        stepY = y;
        return x;
    }
}

/// <summary>
/// One player's input slot. Binding fields (Keyboard, Mouse, Controller, Guest, Bot) persist until
/// Unbind. The public flags and axes are per-frame results. The held keys, mouseHeld and caps carry
/// over between frames.
/// </summary>
internal sealed class ArenaLocalSeat {
    public long Keyboard, Mouse;
    public uint Guest;
    public bool Bot, Shop, Click, Toggle, Pause, Rebind, ResetView, ToggleBuildings, CancelCard, Inspect;
    public float DeltaX, DeltaY, Wheel, MoveX, MoveZ, Height, LookX, LookY;
    public bool Fast;
    public int FactionStep, UnitStep, DeckX, DeckY;
    private bool mouseHeld, clickCaptured;
    private float clickDeltaX, clickDeltaY;
    public bool ControllerHeld, Released;
    public readonly List<TextKey> TextKeys = new List<TextKey>();
    /// <summary>
    /// -1 means no controller and no card chosen this frame. X and Y are a normalized pointer
    /// starting at the centre.
    /// </summary>
    public int Controller = -1, CardSlot = -1;
    public float X = 0.5f, Y = 0.5f;
    private readonly HashSet<int> keys = new HashSet<int>();
    private bool caps;

    public struct TextKey {
        public int Key;
        public bool Shift, Control, Alt, Caps;
    }

    /// <summary>
    /// A seat counts as joined with a bot, a controller, or both a keyboard and a mouse; a keyboard
    /// alone is still waiting for its mouse.
    /// </summary>
    public bool Joined { get { return Bot || Controller >= 0 || Keyboard != 0 && Mouse != 0; } }

    public bool PointerHeld { get { return Controller < 0 ? mouseHeld : ControllerHeld; } }

    /// <summary>
    /// Clears only per-frame output. Held keys, mouseHeld, ControllerHeld and caps survive, so a
    /// key held over many frames stays Held without firing its press flags again.
    /// </summary>
    public void BeginFrame() {
        Click = Toggle = Pause = Rebind = ResetView = ToggleBuildings = CancelCard = Inspect = false;
        CardSlot = -1;
        DeltaX = DeltaY = Wheel = 0;
        MoveX = MoveZ = Height = LookX = LookY = 0;
        FactionStep = UnitStep = DeckX = DeckY = 0;
        Fast = false;
        TextKeys.Clear();
        Released = false;
        clickCaptured = false;
        HasClickPosition = false;
    }

    public void Key(int key, bool down) {
        if (down) {
            // Add returns false for a key already held, so auto-repeat downs are not fresh.
            bool fresh = keys.Add(key);
            if (fresh && key == 20) caps = !caps;
            // Repeats still produce text keys for typing, but the command flags below fire only on
            // a fresh press. Modifiers are read from keys already held, checking the generic and
            // both side-specific codes.
            TextKeys.Add(new TextKey { Key = key,
                Shift = Held(16) || Held(160) || Held(161),
                Control = Held(17) || Held(162) || Held(163),
                Alt = Held(18) || Held(164) || Held(165), Caps = caps });
            if (!fresh) return;
            if (key == 9) Toggle = true;
            if (key == 27) Pause = true;
            if (key == 113) Rebind = true;
            if (key == 90) ResetView = true;
            // Digits remain stable across every winner's unit set. Ctrl is kept
            // out of this path: host save/load and keyboard layout shortcuts
            // must not select a battlefield card.
            if (key >= 49 && key <= 52 && !Held(17) && !Held(18)) CardSlot = key - 49;
            if (key >= 97 && key <= 100 && !Held(17) && !Held(18)) CardSlot = key - 97;
            // This check excludes every control and alt code, stricter than the card-slot check
            // above, which tests only the generic codes.
            if (key == 67 && !Held(17) && !Held(162) && !Held(163)
                && !Held(18) && !Held(164) && !Held(165)) ToggleBuildings = true;
        } else keys.Remove(key);
    }

    public bool Held(int key) { return keys.Contains(key); }

    /// <summary>
    /// Click fires only on an up-to-down edge. The first click of a frame snapshots the motion
    /// accumulated so far, so Cursor can place the click where it happened. A down-to-up edge sets
    /// Released.
    /// </summary>
    public void Button(bool down) {
        if (down && !mouseHeld) {
            if (!Click) {
                clickDeltaX = DeltaX;
                clickDeltaY = DeltaY;
                clickCaptured = true;
            }
            Click = true;
        }
        if (!down && mouseHeld) Released = true;
        mouseHeld = down;
    }

    /// <summary>
    /// Set once per frame by Cursor when a mouse click was captured, and cleared by BeginFrame.
    /// </summary>
    public bool HasClickPosition { get; private set; }
    public float ClickX { get; private set; }
    public float ClickY { get; private set; }

    /// <summary>
    /// Moves the normalized pointer by a pixel delta, ignoring non-finite input. The size floors
    /// keep each clamp range non-empty: at width 32 X stays in [0.0625, 0.125]. At width 1000 the
    /// range is [0.002, 0.972], and dx = 100 from 0.5 gives 0.6.
    /// </summary>
    public void Cursor(float dx, float dy, float width, float height) {
        if (float.IsNaN(dx) || float.IsInfinity(dx) || float.IsNaN(dy) || float.IsInfinity(dy)) return;
        width = Math.Max(32f, width); height = Math.Max(42f, height);
        // Preserve a mouse click's true primitive position before applying any
        // later motion in the same frame. OS cursor and absolute pointer input
        // are otherwise collapsed into one indistinguishable normalized ray.
        if (Controller < 0 && Click && clickCaptured && !HasClickPosition) {
            // Uses X before this call's motion plus only the delta that preceded the click.
            ClickX = Clamp(X + clickDeltaX / width, 2f / width, 1f - 28f / width);
            ClickY = Clamp(Y + clickDeltaY / height, 2f / height, 1f - 38f / height);
            HasClickPosition = true;
        }
        X = Clamp(X + dx / width, 2f / width, 1f - 28f / width);
        Y = Clamp(Y + dy / height, 2f / height, 1f - 38f / height);
    }

    /// <summary>
    /// Also drops held keys and buttons, so nothing stays stuck after a device loss or clear.
    /// </summary>
    public void ClearHeld() {
        keys.Clear();
        mouseHeld = ControllerHeld = false;
        BeginFrame();
    }

    public void Unbind() {
        Keyboard = Mouse = 0;
        Guest = 0u;
        Controller = -1;
        Shop = false;
        ClearHeld();
    }

    /// <summary>
    /// When min exceeds max, min wins.
    /// </summary>
    internal static float Clamp(float value, float min, float max) { return Math.Max(min, Math.Min(max, value)); }
}

internal sealed class ArenaLocalInput {
    /// <summary>
    /// Event kinds as produced by the packet decoder for mouse and keyboard, plus device-gone and
    /// clear-all.
    /// </summary>
    private const int KindButtons = 0, KindKey = 1, KindGone = 2, KindClear = 3;
    /// <summary>
    /// Button bit flags, tested by masking against ArenaDeviceEvent.Buttons.
    /// </summary>
    private const int ButtonLeft = 1, ButtonLeftUp = 2, ButtonRight = 4, ButtonMiddle = 16;
    private const int KeyEscape = 27, KeySpace = 32;

    public readonly ArenaLocalSeat[] Seats = { new ArenaLocalSeat(), new ArenaLocalSeat() };
    /// <summary>
    /// Last absolute position per device, used to turn absolute pointer reports into deltas.
    /// </summary>
    private readonly Dictionary<long,Tuple<float,float>> absolutePositions = new Dictionary<long,Tuple<float,float>>();
    /// <summary>
    /// Devices whose current Escape press has already raised HostPause.
    /// </summary>
    private readonly HashSet<long> hostEscape = new HashSet<long>();
    private readonly HashSet<uint> guests = new HashSet<uint>();
    /// <summary>
    /// Per-frame input from host devices not bound to any seat.
    /// </summary>
    internal bool LoosePressed, LooseReleased, LooseEscape, LooseRight, LooseMiddle;
    internal float LooseWheel;
    /// <summary>
    /// Returning false drops an event before any state changes.
    /// </summary>
    internal Func<ArenaDeviceEvent, bool> EventFilter { get; set; }
    internal Func<int, uint> ControllerGuest { get; set; }
    internal int RemoteGuests { get { return guests.Count; } }
    internal bool HostPause { get; private set; }
    public bool Ready { get { return Seats.All(s => s.Joined); } }
    /// <summary>
    /// Index of the first unjoined seat, or -1 when all are joined.
    /// </summary>
    public int Pending { get { return Array.FindIndex(Seats, s => !s.Joined); } }

    public void BeginFrame() {
        HostPause = false;
        LoosePressed = LooseReleased = LooseEscape = LooseRight = LooseMiddle = false; LooseWheel = 0;
        foreach (ArenaLocalSeat seat in Seats) seat.BeginFrame();
    }

    public void ClearHeld() {
        HostPause = false;
        hostEscape.Clear();
        foreach (ArenaLocalSeat seat in Seats) seat.ClearHeld();
        absolutePositions.Clear();
    }

    /// <summary>
    /// Replaces the set of connected remote guests, ignoring id 0, and unbinds any seat whose guest
    /// is gone.
    /// </summary>
    internal void RemoteRoster(IEnumerable<uint> connected) {
        guests.Clear();
        foreach (uint id in connected) if (id != 0u) guests.Add(id);
        foreach (ArenaLocalSeat seat in Seats) if (seat.Guest != 0u && !guests.Contains(seat.Guest)) seat.Unbind();
    }

    public void Receive(ArenaDeviceEvent e) {
        if (EventFilter != null && !EventFilter(e)) return;
        if (e.Kind == KindClear) { ClearHeld(); return; }
        // Device 0 is never bound, so it can neither join nor drive a seat.
        if (e.Device == 0) return;
        if (e.Kind == KindGone) {
            foreach (ArenaLocalSeat seat in Seats) if (seat.Keyboard == e.Device || seat.Mouse == e.Device) seat.Unbind();
            absolutePositions.Remove(e.Device);
            return;
        }
        // Keyboard events match a seat's keyboard; every other kind matches its mouse.
        ArenaLocalSeat bound = Seats.FirstOrDefault(s => e.Kind == KindKey ? s.Keyboard == e.Device : s.Mouse == e.Device);
        // The host's private binding stays private over the network. Drop a
        // remote event that reuses the same native device id; never forward it.
        if (bound != null && bound.Guest != e.Guest) return;
        // This branch applies only when no host seat is waiting to join; otherwise the Escape
        // falls through to LooseEscape below.
        if (bound == null && e.Guest == 0u && e.Kind == KindKey && e.Key == KeyEscape) {
            if (!Seats.Any(s => !s.Joined && s.Guest == 0u)) {
                // Some title menus consume Escape to close their own screen. A
                // detached key-down remains a separate host pause intent; it
                // fires once per press, and re-arms when that key is released.
                if (e.Down) {
                    if (hostEscape.Add(e.Device)) HostPause = true;
                } else hostEscape.Remove(e.Device);
                return;
            }
        }
        if (bound == null && e.Guest == 0u && e.Kind == KindKey && e.Key == KeyEscape && e.Down) LooseEscape = true;
        // Loose wheel uses the same scale as seats: a raw wheel value of 240 adds 2.
        if (bound == null && e.Guest == 0u && e.Kind == KindButtons) {
            LooseWheel += e.Wheel / 120f;
            if ((e.Buttons & ButtonLeft) != 0) LoosePressed = true;
            if ((e.Buttons & ButtonRight) != 0) LooseRight = true;
            if ((e.Buttons & ButtonMiddle) != 0) LooseMiddle = true;
            if ((e.Buttons & ButtonLeftUp) != 0) LooseReleased = true;
        }
        // Unbound device: try to place it in a seat instead of driving one.
        if (bound == null) {
            ArenaLocalSeat seat;
            if (e.Guest != 0u) {
                seat = Seats.FirstOrDefault(s => s.Guest == e.Guest);
                if (seat == null) {
                    // A remote input cannot steal a co-host's private keyboard;
                    // it may only claim the shared empty seat with South/Space.
                    if (e.Kind != KindKey || e.Key != KeySpace || !e.Down) return;
                    seat = Seats.FirstOrDefault(s => !s.Joined && s.Guest == 0u && s.Keyboard == 0);
                    if (seat == null) return;
                    seat.Guest = e.Guest;
                }
                if (seat.Controller >= 0) return; // pads use the existing explicit A join
            } else seat = Seats.FirstOrDefault(s => !s.Joined && s.Guest == 0u);
            if (seat == null) return;
            // For each seat, Space is keyboard South; its first left button binds the mouse.
            if (e.Kind == KindKey && e.Key == KeySpace && e.Down && seat.Keyboard == 0) {
                seat.Keyboard = e.Device;
                // Space stays held until its release arrives, but BeginFrame wipes the join
                // press's text key and frame flags so it does not also act as input.
                seat.Key(KeySpace, true);
                seat.BeginFrame();
            } else if (e.Kind == KindButtons && (e.Buttons & ButtonLeft) != 0 && seat.Keyboard != 0 && seat.Mouse == 0) {
                // The binding press leaves the button held but not clicked, so it selects nothing,
                // and its later release still reports Released.
                seat.Mouse = e.Device; seat.ClearHeld(); seat.Button(true); seat.Click = false;
            }
        } else if (e.Kind == KindKey) bound.Key(e.Key, e.Down);
        else {
            float dx = e.X, dy = e.Y;
            if (e.Absolute) { Tuple<float, float> old;
                // The first absolute report only seeds the position and moves nothing.
                if (absolutePositions.TryGetValue(e.Device, out old)) { dx = e.X - old.Item1; dy = e.Y - old.Item2; } else dx = dy = 0;
                absolutePositions[e.Device] = Tuple.Create(e.X, e.Y);
            }
            // Motion is added before the button bits so a click in this event snapshots delta that
            // includes it.
            bound.DeltaX += dx; bound.DeltaY += dy; bound.Wheel += e.Wheel / 120f;
            if ((e.Buttons & ButtonLeft) != 0) bound.Button(true);
            if ((e.Buttons & ButtonLeftUp) != 0) bound.Button(false);
            if ((e.Buttons & ButtonRight) != 0) bound.CancelCard = true;
            if ((e.Buttons & ButtonMiddle) != 0) bound.Inspect = true;
        }
    }

    // A is the South button: it both joins and follows every local player.
    public bool JoinController(int id) {
        // Only ids 0 to 3 may join, each at most once. A guest's controller reuses that guest's
        // seat. A host controller takes a free host seat, replacing a half-bound keyboard there
        // through Unbind.
        if (id < 0 || id > 3 || Seats.Any(s => s.Controller == id)) return false;
        uint guest = ControllerGuest == null ? 0u : ControllerGuest(id);
        ArenaLocalSeat seat = guest == 0u
            ? Seats.FirstOrDefault(s => !s.Joined && s.Guest == 0u)
            : Seats.FirstOrDefault(s => s.Guest == guest);
        if (seat == null) seat = Seats.FirstOrDefault(s => !s.Joined && s.Guest == 0u && s.Keyboard == 0);
        if (seat == null || seat.Joined) return false;
        seat.Unbind();
        seat.Guest = guest;
        seat.Controller = id;
        return true;
    }

    internal bool ControllerOwns(ArenaLocalSeat seat, int id) {
        // Any controller may drive a host seat; a guest seat needs a controller mapped to that
        // same guest.
        return seat.Guest == 0u ? true : seat.Guest != 0u && ControllerGuest != null && ControllerGuest(id) == seat.Guest;
    }

    public void DisconnectController(int id) {
        foreach (ArenaLocalSeat seat in Seats) if (seat.Controller == id) seat.Unbind();
    }

    /// <summary>
    /// Each axis is +1, -1 or 0 from two sets of held keys; holding both sides cancels to 0.
    /// </summary>
    public void KeyboardAxes(ArenaLocalSeat s) {
        s.MoveX = (s.Held(68) ? 1 : 0) - (s.Held(65) ? 1 : 0);
        s.MoveZ = (s.Held(87) ? 1 : 0) - (s.Held(83) ? 1 : 0);
        s.Height = (s.Held(69) || s.Held(KeySpace) ? 1 : 0) - (s.Held(81) || s.Held(17) ? 1 : 0);
        s.Fast = s.Held(16);
    }

    /// <summary>
    /// Maps a stick value outside the zone onto 0 to 1 with its sign. With zone 8000, raw 16000
    /// gives 8000 / 24767 ≈ 0.32. The int cast lets Abs take -32768, giving 32768, which Min then
    /// caps at 1.
    /// </summary>
    public static float Deadzone(short raw, int zone) {
        int value = Math.Abs((int)raw);
        return value <= zone ? 0 : Math.Sign(raw) * Math.Min(1f, (value - zone) / (float)(short.MaxValue - zone));
    }
}
