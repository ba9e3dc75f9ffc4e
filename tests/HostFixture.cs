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

        /// <summary>Fires one input-script event now, e.g. Input("ui", "click", "MELNEREN").</summary>
        public void Input(string device, string action, params string[] args) =>
            InputScript.Fire(new InputEvent { Time = Time.time, Device = device, Action = action, Args = args });
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
