// The start: lays out a game folder, loads the plug-ins the way BepInEx does, boots the game stand-in to its main menu and runs frames.
using System;
using System.IO;
using System.Linq;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int frames = 60;
            string input = null, game = Path.Combine(AppContext.BaseDirectory, "Game");
            var without = new System.Collections.Generic.List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--frames": frames = int.Parse(args[++i]); break;
                    case "--input": input = args[++i]; break;
                    case "--game": game = args[++i]; break;
                    case "--without": without.Add(args[++i]); break;
                    default: Console.Error.WriteLine("usage: Host [--frames N] [--input FILE] [--game DIR] [--without PLUGIN]"); return 2;
                }
            }
            BepInEx.Logging.Logger.LineWritten += Console.WriteLine;
            var run = new GameRun(game, without.ToArray());
            if (input != null) run.LoadInput(File.ReadAllLines(input));
            run.Boot();
            run.RunFrames(frames);
            return 0;
        }
    }
}
