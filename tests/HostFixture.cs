using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>One game run for the whole suite: the engine stand-in is process-wide, as a game is. Tests drive it on
    /// from whatever state the previous test left, so each brings the game to the state it needs first.</summary>
    public sealed class HostFixture
    {
        public GameRun Run { get; }
        public string GameRoot => Run.GameRoot;

        public HostFixture()
        {
            string game = Path.Combine(Path.GetTempPath(), "program-tests-game-" + Environment.ProcessId);
            if (Directory.Exists(game)) Directory.Delete(game, true);
            Run = new GameRun(game);
            Run.Boot();
            Run.RunFrames(2);
        }

        /// <summary>The log lines written from now on (loader, plug-ins and Unity log).</summary>
        public Func<List<string>> LogFromNow()
        {
            int start;
            lock (BepInEx.Logging.Logger.Lines) start = BepInEx.Logging.Logger.Lines.Count;
            return () => { lock (BepInEx.Logging.Logger.Lines) return BepInEx.Logging.Logger.Lines.Skip(start).ToList(); };
        }

        /// <summary>Runs frames until the condition holds; fails the test after maxFrames.</summary>
        public void RunUntil(Func<bool> condition, int maxFrames, string what)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return;
                Run.RunFrames(1);
            }
            Assert.True(condition(), "not reached within " + maxFrames + " frames: " + what);
        }

        /// <summary>Runs the staged host in its own process on a script of tests/scripts and returns its log lines, up to the first
        /// line that until accepts (the run is then stopped) or to the end of the run.</summary>
        public static List<string> RunHostProcess(string game, string script, int frames, Func<string, bool> until = null, params string[] args)
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "tests", "scripts"))) dir = Path.GetDirectoryName(dir);
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--frames", frames.ToString(), "--game", game, "--input", Path.Combine(dir, "tests", "scripts", script) }.Concat(args))
                start.ArgumentList.Add(arg);
            var lines = new List<string>();
            using var run = System.Diagnostics.Process.Start(start);
            for (string line; (line = run.StandardOutput.ReadLine()) != null;)
            {
                lines.Add(line);
                if (until != null && until(line)) break;
            }
            if (!run.HasExited) run.Kill();
            return lines;
        }

        /// <summary>Fires one input-script event now, e.g. Input("ui", "click", "MELNEREN").</summary>
        public void Input(string device, string action, params string[] args) =>
            InputScript.Fire(new InputEvent { Time = Time.time, Device = device, Action = action, Args = args });
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
