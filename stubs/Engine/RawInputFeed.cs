// Stand-in for the OS input devices: resolves the plug-ins' P/Invokes of user32, kernel32 and xinput1_4 to the C stand-ins
// in stubs/native, and feeds the input script's keyboard and mouse events to the user32 stand-in as raw input per device,
// its padN lines to the xinput1_4 stand-in, and its guestN and steam lines to the Steam library stand-in once loaded.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static class RawInputFeed
    {
        private static readonly HashSet<Assembly> resolved = new();
        private static readonly Dictionary<string, Vector2> pointers = new();

        private static readonly Dictionary<int, (int buttons, int lt, int rt, int lx, int ly, int rx, int ry)> pads = new();
        private static readonly List<uint> guests = new();
        private static IntPtr steam;

        [DllImport("user32")]
        private static extern int StandInRawInput(long device, int kind, int flags, int buttons, int wheel, int x, int y, int key, int down);
        [DllImport("xinput1_4")]
        private static extern int StandInPad(int index, int on, int buttons, int lt, int rt, int lx, int ly, int rx, int ry);
        [DllImport("kernel32")]
        private static extern IntPtr StandInModule([MarshalAs(UnmanagedType.LPStr)] string file);

        /// <summary>Points an assembly's DllImports of the Windows libraries at the stand-ins beside the stand-in assembly.</summary>
        public static void Resolve(Assembly assembly)
        {
            if (!resolved.Add(assembly)) return;
            NativeLibrary.SetDllImportResolver(assembly, (name, from, path) =>
            {
                string file = Path.Combine(Path.GetDirectoryName(typeof(RawInputFeed).Assembly.Location), "lib" + Path.GetFileNameWithoutExtension(name) + ".so");
                return File.Exists(file) && NativeLibrary.TryLoad(file, out IntPtr handle) ? handle : IntPtr.Zero;
            });
        }

        static RawInputFeed()
        {
            Resolve(typeof(RawInputFeed).Assembly);
            InputScript.Fired += Feed;
        }
        internal static void Attach() { }

        // Device handles: mouseN is 0x1000+N, keyboardN is 0x2000+N.
        private static void Feed(InputEvent e)
        {
            if (e.Device.StartsWith("pad")) { Pad(int.Parse(e.Device.Substring(3), CultureInfo.InvariantCulture) - 1, e); return; }
            if (e.Device.StartsWith("guest") || e.Device == "steam") { Steam(e); return; }
            bool mouse = e.Device.StartsWith("mouse"), keyboard = e.Device.StartsWith("keyboard");
            if (!mouse && !keyboard) return;
            long device = (mouse ? 0x1000 : 0x2000) + int.Parse(e.Device.Substring(mouse ? 5 : 8), CultureInfo.InvariantCulture);
            if (keyboard)
            {
                StandInRawInput(device, 1, 0, 0, 0, 0, 0, VirtualKey(e.Args[0]), e.Action == "down" ? 1 : 0);
                return;
            }
            switch (e.Action)
            {
                case "move":
                    {
                        var to = new Vector2(float.Parse(e.Args[0], CultureInfo.InvariantCulture), float.Parse(e.Args[1], CultureInfo.InvariantCulture));
                        Vector2 from = pointers.TryGetValue(e.Device, out Vector2 p) ? p : new Vector2(Screen.width / 2f, Screen.height / 2f);
                        pointers[e.Device] = to;
                        // Raw mice report relative motion with y growing downwards.
                        StandInRawInput(device, 0, 0, 0, 0, (int)Math.Round(to.x - from.x), (int)Math.Round(from.y - to.y), 0, 0);
                        break;
                    }
                case "down":
                case "up":
                    {
                        int button = e.Args.Length == 0 ? 0 : e.Args[0] switch { "Left" => 0, "Right" => 1, "Middle" => 2, var n => int.Parse(n, CultureInfo.InvariantCulture) };
                        int flag = (e.Action == "down" ? 1 : 2) << (2 * button);
                        StandInRawInput(device, 0, 0, flag, 0, 0, 0, 0, 0);
                        break;
                    }
                case "scroll":
                    StandInRawInput(device, 0, 0, 0x400, (int)(120 * float.Parse(e.Args[0], CultureInfo.InvariantCulture)), 0, 0, 0, 0);
                    break;
            }
        }

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        // padN is XInput slot N-1: connect, disconnect, down/up BUTTON, stick left|right X Y (-1..1), trigger left|right V (0..1).
        private static void Pad(int index, InputEvent e)
        {
            bool on = pads.TryGetValue(index, out var s);
            switch (e.Action)
            {
                case "connect": on = true; s = default; break;
                case "disconnect": on = false; break;
                case "down": s.buttons |= PadButton(e.Args[0]); break;
                case "up": s.buttons &= ~PadButton(e.Args[0]); break;
                case "stick":
                    {
                        int x = (int)Math.Round(Math.Clamp(Number(e.Args[1]), -1f, 1f) * 32767), y = (int)Math.Round(Math.Clamp(Number(e.Args[2]), -1f, 1f) * 32767);
                        if (e.Args[0] == "left") { s.lx = x; s.ly = y; } else { s.rx = x; s.ry = y; }
                        break;
                    }
                case "trigger":
                    {
                        int v = (int)Math.Round(Math.Clamp(Number(e.Args[1]), 0f, 1f) * 255);
                        if (e.Args[0] == "left") s.lt = v; else s.rt = v;
                        break;
                    }
            }
            if (on) pads[index] = s; else pads.Remove(index);
            StandInPad(index, on ? 1 : 0, s.buttons, s.lt, s.rt, s.lx, s.ly, s.rx, s.ry);
        }

        /// <summary>XInput button bit of a button name: A, B, X, Y, LB, RB, Back, Start, LS, RS, Up, Down, Left, Right.</summary>
        private static int PadButton(string name) => name switch
        {
            "Up" => 0x1, "Down" => 0x2, "Left" => 0x4, "Right" => 0x8, "Start" => 0x10, "Back" => 0x20, "LS" => 0x40, "RS" => 0x80,
            "LB" => 0x100, "RB" => 0x200, "A" => 0x1000, "B" => 0x2000, "X" => 0x4000, "Y" => 0x8000,
            _ => int.Parse(name, NumberStyles.HexNumber, CultureInfo.InvariantCulture)
        };

        // guestN is Remote Play session N: connect, disconnect, move X Y (screen pixels), down/up Left|Right, scroll DY,
        // keydown/keyup KEY; "steam overlay open|close". They reach the Steam library stand-in once the plug-in has loaded it;
        // guests connected before that join it then.
        private static unsafe void Steam(InputEvent e)
        {
            uint session = e.Device == "steam" ? 0 : uint.Parse(e.Device.Substring(5), CultureInfo.InvariantCulture);
            if (e.Action == "connect" && !guests.Contains(session)) guests.Add(session);
            if (e.Action == "disconnect") guests.Remove(session);
            if (steam == IntPtr.Zero)
            {
                EngineLoop.BeforeUpdate -= Join;
                if ((steam = StandInModule("arena_steam_api64.dll")) == IntPtr.Zero) { if (guests.Count > 0) EngineLoop.BeforeUpdate += Join; return; }
                Join();
            }
            var guest = (delegate* unmanaged[Cdecl]<uint, int, int>)NativeLibrary.GetExport(steam, "StandInGuest");
            var send = (delegate* unmanaged[Cdecl]<uint, int, int, float, float, int, int, int>)NativeLibrary.GetExport(steam, "StandInGuestEvent");
            switch (e.Action)
            {
                case "connect": guest(session, 1); break;
                case "disconnect": guest(session, 0); break;
                case "overlay": ((delegate* unmanaged[Cdecl]<int, int>)NativeLibrary.GetExport(steam, "StandInOverlay"))(e.Args[0] == "open" ? 1 : 0); break;
                case "move": send(session, 1, 1, Number(e.Args[0]) / Screen.width, 1f - Number(e.Args[1]) / Screen.height, 0, 0); break;
                case "down": case "up": send(session, e.Action == "down" ? 2 : 3, e.Args[0] == "Right" ? 2 : 1, 0, 0, 0, 0); break;
                case "scroll": send(session, 4, Number(e.Args[0]) >= 0 ? 1 : 2, Math.Abs(Number(e.Args[0])), 0, 0, 0); break;
                case "keydown": case "keyup": send(session, e.Action == "keydown" ? 5 : 6, HidUsage(e.Args[0]), 0, 0, 0, 0); break;
            }
        }

        /// <summary>Once the plug-in has loaded the Steam library, the guests connected so far join it.</summary>
        private static unsafe void Join()
        {
            if (steam == IntPtr.Zero) steam = StandInModule("arena_steam_api64.dll");
            if (steam == IntPtr.Zero) return;
            EngineLoop.BeforeUpdate -= Join;
            var guest = (delegate* unmanaged[Cdecl]<uint, int, int>)NativeLibrary.GetExport(steam, "StandInGuest");
            foreach (uint session in guests) guest(session, 1);
        }

        /// <summary>USB HID keyboard usage of a key name: letters, digits, Enter, Escape, Backspace, Tab, Space, F1-F12, modifiers.</summary>
        public static int HidUsage(string name)
        {
            if (name.Length == 1 && char.IsLetter(name[0])) return 4 + char.ToUpperInvariant(name[0]) - 'A';
            if (name.Length == 1 && char.IsDigit(name[0])) return name[0] == '0' ? 39 : 30 + name[0] - '1';
            if (name.Length > 5 && name.StartsWith("Alpha")) return HidUsage(name.Substring(5));
            if (name.Length > 1 && name[0] == 'F' && int.TryParse(name.Substring(1), out int f)) return 57 + f;
            return name switch
            {
                "Enter" or "Return" => 40, "Escape" => 41, "Backspace" => 42, "Tab" => 43, "Space" => 44,
                "LeftControl" or "Control" => 224, "LeftShift" or "Shift" => 225, "LeftAlt" or "Alt" => 226,
                _ => int.Parse(name, NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            };
        }

        /// <summary>Windows virtual-key code of a key name: letters, digits, F1-F12 and the named keys.</summary>
        public static int VirtualKey(string name)
        {
            if (name.Length == 1 && char.IsLetterOrDigit(name[0])) return char.ToUpperInvariant(name[0]);
            if (name.Length > 5 && name.StartsWith("Alpha")) return name[5];
            if (name.Length > 1 && name[0] == 'F' && int.TryParse(name.Substring(1), out int f)) return 0x6F + f;
            return name switch
            {
                "Space" => 0x20, "Enter" or "Return" => 0x0D, "Escape" => 0x1B, "Tab" => 0x09, "Backspace" => 0x08,
                "LeftArrow" or "Left" => 0x25, "UpArrow" or "Up" => 0x26, "RightArrow" or "Right" => 0x27, "DownArrow" or "Down" => 0x28,
                "LeftShift" or "Shift" => 0xA0, "RightShift" => 0xA1, "LeftControl" or "Control" => 0xA2, "RightControl" => 0xA3,
                "LeftAlt" or "Alt" => 0xA4, "Delete" => 0x2E, "Minus" => 0xBD, "Plus" or "Equals" => 0xBB, "Question" or "Slash" => 0xBF,
                _ => int.TryParse(name, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code) ? code : 0xFF
            };
        }
    }
}
