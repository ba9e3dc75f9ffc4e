// Stand-in for UnityEngine.Input, fed by the host's input script (timed key, mouse and click events per device).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    /// <summary>One line of the input script: at Time seconds, Device does Action with Args.</summary>
    public sealed class InputEvent
    {
        public float Time;
        public string Device, Action;
        public string[] Args;
        public override string ToString() => Time.ToString(CultureInfo.InvariantCulture) + " " + Device + " " + Action + " " + string.Join(" ", Args);
    }

    /// <summary>The host's input script: "SECONDS DEVICE ACTION [ARGS]" lines, '#' comments; fired in order as the unscaled frame clock passes them.</summary>
    public static class InputScript
    {
        private static readonly List<InputEvent> queue = new();
        /// <summary>Every fired event; device stand-ins (Input, raw input, UI clicks) listen here.</summary>
        public static event Action<InputEvent> Fired;

        static InputScript() { EngineLoop.BeforeUpdate += Pump; RawInputFeed.Attach(); }

        public static void Load(IEnumerable<string> lines)
        {
            foreach (string raw in lines)
            {
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3) throw new FormatException("input script line needs SECONDS DEVICE ACTION: " + raw);
                queue.Add(new InputEvent { Time = float.Parse(parts[0], CultureInfo.InvariantCulture), Device = parts[1], Action = parts[2], Args = parts.Skip(3).ToArray() });
            }
            queue.Sort((a, b) => a.Time.CompareTo(b.Time));
        }

        public static void Fire(InputEvent e)
        {
            Debug.Log("Input: " + e);
            Fired?.Invoke(e);
        }

        private static void Pump()
        {
            Input.NewFrame();
            while (queue.Count > 0 && queue[0].Time <= Time.unscaledTime)
            {
                InputEvent e = queue[0];
                queue.RemoveAt(0);
                Fire(e);
            }
        }
    }

    public static class Input
    {
        private static readonly HashSet<int> held = new(), down = new(), up = new();
        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }

        static Input()
        {
            InputScript.Fired += e =>
            {
                if (!e.Device.StartsWith("mouse")) return;
                switch (e.Action)
                {
                    case "move": mousePosition = new Vector3(float.Parse(e.Args[0], CultureInfo.InvariantCulture), float.Parse(e.Args[1], CultureInfo.InvariantCulture), 0f); break;
                    case "scroll": mouseScrollDelta = new Vector2(0f, float.Parse(e.Args[0], CultureInfo.InvariantCulture)); break;
                    case "down": { int b = Button(e.Args); held.Add(b); down.Add(b); break; }
                    case "up": { int b = Button(e.Args); held.Remove(b); up.Add(b); break; }
                }
            };
        }
        private static int Button(string[] args) => args.Length == 0 ? 0 : args[0] switch { "Left" => 0, "Right" => 1, "Middle" => 2, var n => int.Parse(n) };
        internal static void NewFrame() { down.Clear(); up.Clear(); mouseScrollDelta = Vector2.zero; }

        public static bool GetMouseButton(int button) => held.Contains(button);
        public static bool GetMouseButtonDown(int button) => down.Contains(button);
        public static bool GetMouseButtonUp(int button) => up.Contains(button);
    }
}
