// Stand-in for the OS input devices: resolves the plug-ins' P/Invokes of user32, kernel32 and xinput1_4 to the C stand-ins
// in stubs/native, and feeds the input script's keyboard and mouse events to the user32 stand-in as raw input per device.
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

        [DllImport("user32")]
        private static extern int StandInRawInput(long device, int kind, int flags, int buttons, int wheel, int x, int y, int key, int down);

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
