using System;
using System.IO;
using Host;
using Xunit;

namespace Program.Tests
{
    /// <summary>One game run for the whole suite: the engine stand-in is process-wide, as a game is.</summary>
    public sealed class HostFixture
    {
        public GameRun Run { get; }
        public HostFixture()
        {
            string game = Path.Combine(Path.GetTempPath(), "program-tests-game-" + Environment.ProcessId);
            if (Directory.Exists(game)) Directory.Delete(game, true);
            Run = new GameRun(game);
            Run.Boot();
            Run.RunFrames(2);
        }
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
