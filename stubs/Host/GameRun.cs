// The host's run: game folder layout, loader start, game boot and the frame loop; tests drive it in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace Host
{
    public sealed class GameRun
    {
        /// <summary>
        /// Frames advance by this fixed 1/60 s back to back, whereas a Unity player takes frame
        /// time from the real clock.
        /// </summary>
        public const float FrameTime = 1f / 60f;
        private static readonly ManualLogSource Unity = BepInEx.Logging.Logger.CreateLogSource("Unity Log");
        public string GameRoot { get; }
        public int Frame { get; private set; }

        /// <summary>Lays out the game folder: BepInEx's folders with the staged plug-ins copied into BepInEx/plugins.</summary>
        public GameRun(string gameRoot, params string[] without)
        {
            GameRoot = Path.GetFullPath(gameRoot);
            string plugins = Path.Combine(GameRoot, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            Copy(Path.Combine(AppContext.BaseDirectory, "plugins"), plugins, without);
            if (!without.Contains("OtherMods"))
            {
                Directory.CreateDirectory(Path.Combine(plugins, "OtherMods"));
                File.Copy(typeof(GameObject).Assembly.Location, Path.Combine(plugins, "OtherMods", "Stubs.dll"), true);
            }
            Debug.Sink = (type, message) =>
            {
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) Unity.LogError(message);
                else if (type == LogType.Warning) Unity.LogWarning(message);
                else Unity.LogInfo(message);
            };
        }

        private static void Copy(string from, string to, string[] without)
        {
            if (!Directory.Exists(from)) return;
            foreach (string dir in Directory.GetDirectories(from))
            {
                string name = Path.GetFileName(dir);
                if (without.Contains(name)) { if (Directory.Exists(Path.Combine(to, name))) Directory.Delete(Path.Combine(to, name), true); continue; }
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    string target = Path.Combine(to, name, Path.GetRelativePath(dir, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                }
            }
        }

        public void LoadInput(IEnumerable<string> script) => InputScript.Load(script);

        /// <summary>Starts the loader (plug-ins) and the game, which opens its main menu on the next frame.</summary>
        public void Boot()
        {
            GameStandIn.Register();
            // Here the host starts the chain loader with the game folder, whereas BepInEx's
            // preloader calls a parameterless Start from inside the game.
            BepInEx.Bootstrap.Chainloader.Start(GameRoot);
            GameStandIn.Start();
        }

        public void RunFrames(int count)
        {
            for (int i = 0; i < count && !Application.QuitRequested; i++)
            {
                EngineLoop.Frame(FrameTime);
                Frame++;
            }
        }
    }
}
