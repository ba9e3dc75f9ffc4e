/*
 * Captures local keyboard and mouse input through Win32 raw input on a dedicated background thread
 * and queues the decoded events for the game to drain. The constructor starts Run, which registers
 * a hidden window class, creates a message-only window, claims the mouse and keyboard raw-input
 * usages for it and pumps messages until it is stopped. The window procedure Receive decodes
 * WM_INPUT packets into a concurrent queue that Drain empties on the caller's thread. When the
 * loop ends, the registrations that were active before are put back and the window and class are
 * removed. Dispose ends the loop by posting WM_CLOSE to the window.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

internal sealed class ArenaRawDevices : IDisposable
{
    /// <summary>
    /// Mirrors the Win32 RAWINPUTDEVICE layout, so its field order must not change, because
    /// Marshal.SizeOf of this struct is passed as the element size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Registration
    {
        public ushort Page, Usage;
        public uint Flags;
        public IntPtr Window;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct WindowClass
    {
        public uint Style;
        public IntPtr Procedure;
        public int ClassExtra, WindowExtra;
        public IntPtr Instance, Icon, Cursor, Background;
        public string MenuName, ClassName;
    }

    private delegate IntPtr WindowProc(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)] private struct Message
    {
        public IntPtr Window;
        public uint Id;
        public UIntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public int X, Y;
        public uint Private;
    }

    /// <summary>
    /// Returns uint.MaxValue on failure, which is the only error value Registered checks for.
    /// </summary>
    [DllImport("user32", SetLastError = true)] private static extern uint GetRegisteredRawInputDevices([Out] Registration[] list, ref uint count, uint size);
    [DllImport("user32", SetLastError = true)] private static extern bool RegisterRawInputDevices(Registration[] list, uint count, uint size);
    [DllImport("user32", SetLastError = true, CharSet = CharSet.Unicode)] private static extern ushort RegisterClass(ref WindowClass wc);
    [DllImport("user32", CharSet = CharSet.Unicode)] private static extern bool UnregisterClass(string name, IntPtr instance);
    [DllImport("user32", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr CreateWindowEx(uint ex, string cls, string name, uint style, int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
    [DllImport("kernel32", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string name);
    [DllImport("user32")] private static extern int GetMessage(out Message message, IntPtr window, uint min, uint max);
    [DllImport("user32")] private static extern bool TranslateMessage(ref Message message);
    [DllImport("user32")] private static extern IntPtr DispatchMessage(ref Message message);
    [DllImport("user32")] private static extern IntPtr DefWindowProc(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32")] private static extern bool DestroyWindow(IntPtr window);
    [DllImport("user32")] private static extern void PostQuitMessage(int code);
    [DllImport("user32")] private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32")]
    private static extern uint GetRawInputData(IntPtr input, uint command, [Out] byte[] data, ref uint size, uint headerSize);

    [DllImport("user32")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [DllImport("user32")] private static extern int GetSystemMetrics(int index);

    /// <summary>
    /// Filled by Receive on the input thread and emptied by Drain or Dispose on other threads,
    /// which is why it is a concurrent queue.
    /// </summary>
    private readonly ConcurrentQueue<ArenaDeviceEvent> events = new ConcurrentQueue<ArenaDeviceEvent>();
    private readonly Thread thread;
    /// <summary>
    /// Keeps the window-procedure delegate alive for the object's lifetime, because native code
    /// holds only a function pointer and the delegate could otherwise be collected while the window
    /// still calls it.
    /// </summary>
    private readonly ArenaRawDevices.WindowProc procedure;
    /// <summary>
    /// Set on success and again in Run's finally block, so the constructor's wait also ends early
    /// when setup fails.
    /// </summary>
    private readonly ManualResetEvent initialized = new ManualResetEvent(false);
    private readonly uint process = (uint)Process.GetCurrentProcess().Id;
    private IntPtr window;
    /// <summary>
    /// Volatile because Dispose and Receive write it while the message loop on the input thread
    /// reads it.
    /// </summary>
    private volatile bool stopping;

    public string Error { get; private set; } = "";

    /// <summary>
    /// Blocks for up to 2.5 s until Run has registered input or failed; after a timeout it only
    /// records Error and the thread keeps running.
    /// </summary>
    public ArenaRawDevices()
    {
        procedure = new ArenaRawDevices.WindowProc(Receive);
        thread = new Thread(Run) { IsBackground = true, Name = "MelneRen local input" };
        thread.Start();
        if (!initialized.WaitOne(2500)) Error = "Local input did not initialize in time.";
    }

    /// <summary>
    /// Uses the two-call pattern: first a null buffer to get the count, then a buffer of that size.
    /// </summary>
    private Registration[] Registered()
    {
        uint size = (uint)Marshal.SizeOf<Registration>(), count = 0;
        if (GetRegisteredRawInputDevices(null, ref count, size) == uint.MaxValue) throw new Win32Exception();
        Registration[] list = new Registration[count];
        if (count > 0 && GetRegisteredRawInputDevices(list, ref count, size) == uint.MaxValue)
            throw new Win32Exception();
        // Take trims the result in case the second call reported fewer entries than the array
        // holds.
        return list.Take((int)count).ToArray();
    }

    /// <summary>
    /// Every window step runs on this one thread, because GetMessage only retrieves messages for
    /// windows owned by the calling thread.
    /// </summary>
    private void Run()
    {
        IntPtr module = GetModuleHandle(null);
        // A GUID suffix gives each instance its own class name, so RegisterClass cannot fail on a
        // name that is already taken.
        string name = "MelneRenInput_" + Guid.NewGuid().ToString("N");
        Registration[] previous = null;
        bool registered = false;
        try
        {
            // Saves any existing generic-desktop mouse (usage 2) and keyboard (usage 6)
            // registrations so the finally block can reinstate them.
            previous = Registered().Where(r => r.Page == 1 && (r.Usage == 2 || r.Usage == 6)).ToArray();
            var wc = new ArenaRawDevices.WindowClass
            {
                Procedure = Marshal.GetFunctionPointerForDelegate(procedure),
                Instance = module,
                ClassName = name
            };
            if (RegisterClass(ref wc) == 0) throw new Win32Exception();
            // Parent -3 is HWND_MESSAGE, which makes a message-only window that is never shown.
            window = CreateWindowEx(0, name, "", 0, 0, 0, 0, 0, new IntPtr(-3), IntPtr.Zero, module, IntPtr.Zero);
            if (window == IntPtr.Zero) throw new Win32Exception();
            // Flags 0x2100 are RIDEV_INPUTSINK and RIDEV_DEVNOTIFY: input still arrives when the
            // process is not in the foreground, and device removal is reported. Within a process
            // this replaces any earlier target for these usages, which is why they were saved
            // first.
            if (!RegisterRawInputDevices(new[]
            {
                new Registration { Page = 1, Usage = 2, Flags = 0x2100, Window = window },
                new Registration { Page = 1, Usage = 6, Flags = 0x2100, Window = window }
            }, 2, (uint)Marshal.SizeOf<Registration>())) throw new Win32Exception();
            registered = true;
            initialized.Set();
            // Ends when GetMessage returns 0 after PostQuitMessage, returns -1 on error, or when
            // stopping is set.
            while (!stopping && GetMessage(out var message, IntPtr.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref message);
                DispatchMessage(ref message);
            }
        }
        catch (Exception error)
        {
            Error = "Local keyboard/mouse input: " + error.Message;
        }
        finally
        {
            if (registered)
            {
                try
                {
                    // Only usages that still point at this window are restored, so a registration
                    // made since then by other code is left alone.
                    var now = Registered();
                    foreach (ushort usage in new ushort[] { 2, 6 })
                        if (now.Any(r => r.Page == 1 && r.Usage == usage && r.Window == window))
                        {
                            var old = previous.FirstOrDefault(r => r.Usage == usage);
                            // FirstOrDefault returns a zeroed struct when nothing was saved, which
                            // is detected by Usage 0; flag 1 (RIDEV_REMOVE) with a null window
                            // then drops the usage entirely.
                            if (old.Usage == 0) old = new Registration { Page = 1, Usage = usage, Flags = 0x00000001 };
                            RegisterRawInputDevices(new[] { old }, 1, (uint)Marshal.SizeOf<Registration>());
                        }
                }
                catch (Exception error)
                {
                    Error = "Restoring local input: " + error.Message;
                }
            }
            if (window != IntPtr.Zero) DestroyWindow(window);
            window = IntPtr.Zero;
            UnregisterClass(name, module);
            // Releases the constructor if setup failed before the first Set.
            initialized.Set();
        }
    }

    public bool Foreground
    {
        get
        {
            // Reads the process that owns the foreground window; input counts as local only when
            // that process is this one.
            GetWindowThreadProcessId(GetForegroundWindow(), out uint active);
            return active == process;
        }
    }

    /// <summary>
    /// Runs on the input thread for each message DispatchMessage sends to the hidden window.
    /// </summary>
    private IntPtr Receive(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            // 0xff is WM_INPUT. Because sink mode also delivers input in the background, packets
            // are dropped unless this process owns the foreground window.
            if (message == 0xff && Foreground && !stopping)
            {
                // Once 8192 events are pending, the whole backlog is discarded and a Kind 3 event
                // marks the gap for the consumer.
                if (events.Count >= 8192)
                {
                    while (events.TryDequeue(out _)) { }
                    events.Enqueue(new ArenaDeviceEvent { Kind = 3 });
                }
        // The header size is sizeof(RAWINPUTHEADER): 24 bytes for a 64-bit process and 16 for a
        // 32-bit one.
        uint size = 0, header = (uint)(IntPtr.Size == 8 ? 24 : 16);
                // The first call passes a null buffer and only reports the packet size (0x10000003
                // is RID_INPUT). Packets larger than 4096 bytes or smaller than the header are
                // skipped.
                if (GetRawInputData(lParam, 0x10000003, null, ref size, header) != uint.MaxValue &&
                    size <= 4096 && size >= header)
                {
                    byte[] data = new byte[size];
                    if (GetRawInputData(lParam, 0x10000003, data, ref size, header) != uint.MaxValue &&
                        ArenaRawPacket.TryDecode(data, IntPtr.Size, out ArenaDeviceEvent packet))
                    {
                        // Absolute mice report 0 to 65535. These are scaled to the virtual desktop
                        // (metrics 78 and 79) or to the primary screen (0 and 1); for example, X
                        // 16384 on a 1920-pixel screen becomes about 480.
                        if (packet.Absolute)
                        {
                            // Reads the RAWMOUSE flags word just after the header; bit 0x02
                            // selects virtual-desktop coordinates.
                            bool virtualDesktop = (BitConverter.ToUInt16(data, (int)header) & 0x02) != 0;
                            packet.X = packet.X * GetSystemMetrics(virtualDesktop ? 78 : 0) / 65535f;
                            packet.Y = packet.Y * GetSystemMetrics(virtualDesktop ? 79 : 1) / 65535f;
                        }
                        events.Enqueue(packet);
                    }
                }
            }
            // 0xfe is WM_INPUT_DEVICE_CHANGE, and wParam 2 means a device was removed; a Kind 2
            // event carries its handle.
            if (message == 0xfe && wParam.ToInt64() == 2) events.Enqueue(new ArenaDeviceEvent { Kind = 2, Device = lParam.ToInt64() });
            // WM_CLOSE from Dispose returns zero without reaching DefWindowProc, so the window is
            // destroyed in Run's finally block rather than here.
            if (message == 0x10)
            {
                stopping = true;
                PostQuitMessage(0);
                return IntPtr.Zero;
            }
        }
        catch (Exception error)
        {
            // Exceptions are caught so none propagate into the native caller; the message still
            // falls through to DefWindowProc.
            Error = "Reading local input: " + error.Message;
        }

        return DefWindowProc(hwnd, message, wParam, lParam);
    }

    /// <summary>
    /// Calls receive on the caller's thread until the queue is empty, including events added while
    /// draining.
    /// </summary>
    public void Drain(Action<ArenaDeviceEvent> receive)
    {
        while (events.TryDequeue(out ArenaDeviceEvent value)) receive(value);
    }

    public void Dispose()
    {
        stopping = true;
        // If the window was never created, only the stopping flag is set and the loop sees it at
        // its next message.
        if (window != IntPtr.Zero) PostMessage(window, 0x10, IntPtr.Zero, IntPtr.Zero);
        // Waits at most 1.5 s, then clears the queue whether or not the thread has finished.
        if (thread.IsAlive) thread.Join(1500);
        while (events.TryDequeue(out _)) { }
    }
}
