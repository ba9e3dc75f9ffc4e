/*
 * Loads a Steam API library from the mod's Native folder and binds its flat exports to delegates
 * by name. It uses them to run Remote Play Together direct input, so guest keyboard and mouse
 * events reach the caller separately from the host's. Enable must succeed first: until then
 * Guests, Poll, GuestCursor, ConfineGuest, InviteUI and ControllerGuest return early or return an
 * empty or default value. Poll drains queued Steam callbacks, tracking only the overlay flag, then
 * copies input events in batches through one shared unmanaged buffer. Disable turns direct input
 * off and shows hidden cursors again, and Shutdown also stops controller input and Steam and frees
 * the buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

// Calls the Steam flat API directly from the mod's own native library. Manual
// dispatch means Steam callbacks are only handled while Poll runs.
internal sealed class ArenaSteamInput
{
    /// <summary>
    /// Byte stride of one input event in the read buffer; Poll reads event i at offset i * 64, and
    /// the buffer holds 256 such slots, or 16384 bytes.
    /// </summary>
    private const int RemoteSize = 64;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetHandle();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void VoidCall();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void PipeCall(int pipe);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)] private delegate bool NextCallback(int pipe, out Callback message);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint FindInterface(int user, [MarshalAs(UnmanagedType.LPStr)] string version);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int InitFlat(System.Text.StringBuilder error);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)] private delegate bool BoolCall(nint self);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)] private delegate bool IsTogetherCall(nint self, uint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint CountCall(nint self);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint SessionCall(nint self, int index);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void InstanceCall(nint self);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint ReadCall(nint self, nint events, uint count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void VisibilityCall(nint self, uint session, [MarshalAs(UnmanagedType.I1)] bool visible);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void PositionCall(nint self, uint session, float x, float y);

    /// <summary>
    /// Filled by NextCallback with a callback id plus a pointer and size for its payload; Poll
    /// reads Data before calling freeCallback for that message.
    /// </summary>
    private struct Callback
    {
        public int User;
        public int Id;
        public nint Data;
        public int Size;
    }

    /// <summary>
    /// module stays loaded across Enable and Disable cycles, and buffer is allocated once and
    /// released only by Shutdown.
    /// </summary>
    private nint module, remote, buffer;
    private int pipe;
    /// <summary>
    /// Kept separate from enabled, so Disable followed by Enable reuses the Steam connection and
    /// only binds the remote play functions again.
    /// </summary>
    private bool initialized;
    private bool enabled;
    private CountCall count;
    private SessionCall session;
    private IsTogetherCall isTogether;
    private BoolCall enable, showUI;
    private InstanceCall disable;
    private ReadCall read;
    private VisibilityCall visibility;
    private PositionCall position;
    private PipeCall runFrame, freeCallback;
    private NextCallback nextCallback;
    /// <summary>
    /// Sessions whose cursor GuestCursor hid; Disable makes each one visible again before turning
    /// direct input off.
    /// </summary>
    private readonly HashSet<uint> hiddenCursors = new HashSet<uint>();

    /// <summary>
    /// Optional Steam Input state; if any step of EnableControllerMapping fails,
    /// controllerInitialized stays false and controller features are skipped while direct input
    /// keeps working.
    /// </summary>
    private nint controllerInput;
    private bool controllerInitialized;
    private ControllerCall controller;
    private ControllerSessionCall controllerSession;
    private InputFrameCall controllerFrame;
    private BoolCall controllerShutdown;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint InterfaceCall();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool InputInitCall(nint self, [MarshalAs(UnmanagedType.I1)] bool explicitFrames);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate ulong ControllerCall(nint self, int index);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint ControllerSessionCall(nint self, ulong handle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void InputFrameCall(nint self, [MarshalAs(UnmanagedType.I1)] bool reserved);

    public string Status { get; private set; } = "Steam input has not been connected.";
    public bool OverlayOpen { get; private set; }
    public bool Enabled => enabled;

    public bool Enable(string modDirectory)
    {
        // A second call after a successful Enable returns true without doing anything.
        if (enabled) return true;
        try
        {
            // The native library is 64-bit only, so a 32-bit process fails here before anything is
            // loaded.
            if (IntPtr.Size != 8) throw new NotSupportedException("64-bit Windows is required.");
            string appId = Environment.GetEnvironmentVariable("SteamAppId");
            string gameId = Environment.GetEnvironmentVariable("SteamGameId");
            // Either variable being set is enough to pass; the check runs before the library is
            // loaded.
            if (string.IsNullOrEmpty(appId) && string.IsNullOrEmpty(gameId))
                throw new InvalidOperationException("Launch modded TABS through your existing Steam/RetroArch entry, then reopen MelneRen.");
            if (module == IntPtr.Zero)
            {
                module = LoadLibraryW(Path.Combine(modDirectory, "Native", "arena_steam_api64.dll"));
                if (module == IntPtr.Zero) throw new InvalidOperationException("The private Steam input library could not be loaded (" + Marshal.GetLastWin32Error() + ").");
            }
            if (!initialized)
            {
                // InitFlat writes its error text into this buffer, which then becomes part of the
                // Status message.
                var message = new System.Text.StringBuilder(1024);
                var init = Function<InitFlat>("SteamAPI_InitFlat");
                // A nonzero return is treated as failure, and initialized stays false.
                if (init(message) != 0) throw new InvalidOperationException("Steam connection failed: " + message);
                initialized = true;
                pipe = Function<GetHandle>("SteamAPI_GetHSteamPipe")();
                // Manual dispatch is set up before Poll uses runFrame, nextCallback and
                // freeCallback.
                Function<VoidCall>("SteamAPI_ManualDispatch_Init")();
                runFrame = Function<PipeCall>("SteamAPI_ManualDispatch_RunFrame");
                freeCallback = Function<PipeCall>("SteamAPI_ManualDispatch_FreeLastCallback");
                nextCallback = Function<NextCallback>("SteamAPI_ManualDispatch_GetNextCallback");
            }
            // The remote play interface is looked up again on every Enable, even when Steam was
            // already initialized.
            remote = Function<FindInterface>("SteamInternal_FindOrCreateUserInterface")(
                Function<GetHandle>("SteamAPI_GetHSteamUser")(), "STEAMREMOTEPLAY_INTERFACE_VERSION004");
            if (remote == IntPtr.Zero) throw new NotSupportedException("Steam Remote Play Direct Input is unavailable. Update Steam before testing again.");
            count = Function<CountCall>("SteamAPI_ISteamRemotePlay_GetSessionCount");
            session = Function<SessionCall>("SteamAPI_ISteamRemotePlay_GetSessionID");
            isTogether = Function<IsTogetherCall>("SteamAPI_ISteamRemotePlay_BSessionRemotePlayTogether");
            enable = Function<BoolCall>("SteamAPI_ISteamRemotePlay_BEnableRemotePlayTogetherDirectInput");
            disable = Function<InstanceCall>("SteamAPI_ISteamRemotePlay_DisableRemotePlayTogetherDirectInput");
            read = Function<ReadCall>("SteamAPI_ISteamRemotePlay_GetInput");
            visibility = Function<VisibilityCall>("SteamAPI_ISteamRemotePlay_SetMouseVisibility");
            position = Function<PositionCall>("SteamAPI_ISteamRemotePlay_SetMousePosition");
            showUI = Function<BoolCall>("SteamAPI_ISteamRemotePlay_ShowRemotePlayTogetherUI");
            // Allocated only once, so an Enable after Disable reuses the same 256-slot buffer.
            if (buffer == IntPtr.Zero) buffer = Marshal.AllocHGlobal(256 * RemoteSize);
            // If Steam refuses, enabled stays false, and the catch block sets Status and calls
            // Disable.
            if (!enable(remote)) throw new NotSupportedException("This Steam session refused separate keyboard/mouse input. The match is blocked to prevent shared controls.");
            enabled = true;
            // Failures in controller setup are swallowed there, so Enable still succeeds without
            // controller mapping.
            EnableControllerMapping();
            Status = "Direct Input connected. Invite one or two Remote Play Together guests; the first two players to join take the sides.";
            return true;
        }
        catch (Exception ex)
        {
            // Any exception lands here, including the NotSupportedException that Function throws
            // for a missing export, and its text becomes the status.
            Status = ex.Message;
            // The loaded module, the Steam connection and the buffer are kept, so a later Enable
            // can retry.
            Disable();
            return false;
        }
    }

    public uint[] Guests()
    {
        if (!enabled) return Array.Empty<uint>();
        var result = new List<uint>();
        // Capped at 16 sessions; ids of 0, sessions that are not together, and duplicates are
        // dropped, so sessions 5, 0, 5, 7 that are all together yield 5 and 7.
        uint total = Math.Min(count(remote), 16u);
        for (int i = 0; i < total; i++)
        {
            uint id = session(remote, i);
            if (id != 0 && isTogether(remote, id) && !result.Contains(id)) result.Add(id);
        }
        return result.ToArray();
    }

    private void EnableControllerMapping()
    {
        if (controllerInitialized) return;
        try
        {
            controllerInput = Function<InterfaceCall>("SteamAPI_SteamInput_v007")();
            if (controllerInput == IntPtr.Zero) return;
            var init = Function<InputInitCall>("SteamAPI_ISteamInput_Init");
            controller = Function<ControllerCall>("SteamAPI_ISteamInput_GetControllerForGamepadIndex");
            controllerSession = Function<ControllerSessionCall>("SteamAPI_ISteamInput_GetRemotePlaySessionID");
            controllerFrame = Function<InputFrameCall>("SteamAPI_ISteamInput_RunFrame");
            controllerShutdown = Function<BoolCall>("SteamAPI_ISteamInput_Shutdown");
            // The delegates are bound even when Init returns false, but only a true result turns
            // on controller frames in Poll and lookups in ControllerGuest.
            controllerInitialized = init(controllerInput, true);
        }
        catch
        {
            // Any exception, such as a missing export, leaves controller mapping off.
            controllerInitialized = false;
            controllerInput = IntPtr.Zero;
        }
    }

    internal uint ControllerGuest(int index)
    {
        // Only gamepad indexes 0 to 3 are queried; a disabled state, an out-of-range index or a
        // zero controller handle all give 0.
        if (!enabled || !controllerInitialized || index < 0 || index > 3) return 0;
        ulong handle = controller(controllerInput, index);
        return handle == 0 ? 0 : controllerSession(controllerInput, handle);
    }

    public void Poll(Action<ArenaRemoteEvent> receive)
    {
        if (!enabled) return;
        // Controller state is advanced first, since Init was asked for explicit frames.
        if (controllerInitialized) controllerFrame(controllerInput, false);
        runFrame(pipe);
        // At most 256 callbacks are handled per Poll, and the rest wait for the next call.
        for (int message = 0; message < 256 && nextCallback(pipe, out var callback); message++)
        {
            // Only callback id 331 is inspected, and its first payload byte sets OverlayOpen; the
            // finally frees every message even if reading throws, so the queue keeps moving.
            try { if (callback.Id == 331 && callback.Size > 0) OverlayOpen = Marshal.ReadByte(callback.Data) != 0; }
            finally { freeCallback(pipe); }
        }
        // Up to 8 reads of 256 events, so at most 2048 events per Poll; a read returning fewer
        // than 256 ends the loop early.
        for (int pass = 0; pass < 8; pass++)
        {
            uint total = read(remote, buffer, 256);
            // A count above the buffer's 256 slots would read past its end, so Poll throws to its
            // caller instead.
            if (total > 256) throw new InvalidDataException("Invalid Steam event count.");
            // Each event is copied out of its 64-byte slot before receive sees it, because the
            // next pass overwrites the slots.
            for (int i = 0; i < total; i++) receive(Marshal.PtrToStructure<ArenaRemoteEvent>(IntPtr.Add(buffer, i * RemoteSize)));
            if (total < 256) break;
        }
    }

    public void GuestCursor(uint id, bool visible)
    {
        if (!enabled || id == 0) return;
        visibility(remote, id, visible);
        // Tracked so that Disable can restore the cursor; showing it again removes the id.
        if (visible) hiddenCursors.Remove(id); else hiddenCursors.Add(id);
    }

    public void ConfineGuest(uint id, float x, float y)
    {
        // A disabled state or id 0 makes this a no-op.
        if (enabled && id != 0) position(remote, id, x, y);
    }

    /// <summary>
    /// Returns false without calling Steam while disabled.
    /// </summary>
    public bool InviteUI() { return enabled && showUI(remote); }

    public void Disable()
    {
        if (enabled)
        {
            // Cursors are restored while direct input is still on, before disable is called.
            foreach (var id in hiddenCursors) visibility(remote, id, true);
            hiddenCursors.Clear();
            disable(remote);
            enabled = false;
        }
        // Cleared even when not enabled, since a failed Enable also ends up here.
        OverlayOpen = false;
    }

    public void Shutdown()
    {
        // Direct input and cursors are reset before controller input and Steam are shut down.
        Disable();
        if (controllerInitialized)
        {
            controllerShutdown(controllerInput);
            controllerInitialized = false;
            controllerInput = IntPtr.Zero;
        }
        // After this a later Enable calls InitFlat again; the module itself is never unloaded.
        if (initialized) { Function<VoidCall>("SteamAPI_Shutdown")(); initialized = false; }
        if (buffer != IntPtr.Zero) { Marshal.FreeHGlobal(buffer); buffer = IntPtr.Zero; }
    }

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint LoadLibraryW(string path);
    [DllImport("kernel32", CharSet = CharSet.Ansi)]
    private static extern nint GetProcAddress(nint module, string name);

    /// <summary>
    /// Resolves an export by name from module, so the library must already be loaded; a missing
    /// export throws NotSupportedException, which Enable turns into its Status text.
    /// </summary>
    private T Function<T>(string name) where T : class
    {
        var address = GetProcAddress(module, name);
        if (address == IntPtr.Zero) throw new NotSupportedException("Steam API is missing " + name);
        return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
    }
}
