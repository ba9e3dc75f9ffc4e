/*
 * Arena gives the tests their starting states: the main menu, the lobby, a deck file, and timed
 * input scripts played from tests/scripts. ArenaLaunchTests checks the MELNEREN launch from end to
 * end, and checks that a missing card catalog sends the game back to the main menu. It also tests
 * ArenaLoadGate and the readers for tower damage, king activation and the card catalog on their
 * own, with edited documents.
 */
using System;
using System.IO;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Program.Tests
{
    /// <summary>Brings the shared game to the arena states the tests start from.</summary>
    internal static class Arena
    {
        /// <summary>
        /// Both must hold: the scene name alone can match before the button exists, and
        /// GameObject.Find sees only active objects.
        /// </summary>
        internal static bool InMainMenu => SceneManager.GetActiveScene().name == "MainMenu" && GameObject.Find("MelneRen Button");
        internal static string SavedDecks => Path.Combine(BepInEx.Paths.ConfigPath, "MelneRen", "decks.json");

        /// <summary>Saves one deck of shipped card ids for both players in the session's deck file, or removes the file
        /// (the next session starts with empty decks) when deck is null.</summary>
        internal static void SaveDecks(System.Collections.Generic.IEnumerable<string> deck)
        {
            string saved = SavedDecks;
            if (deck == null) { if (File.Exists(saved)) File.Delete(saved); return; }
            // Card ids are joined without escaping, so an id must not contain a quote: the ids a
            // and b give {"Players":[["a","b"],["a","b"]],"Version":1}.
            string cards = "[\"" + string.Join("\",\"", deck) + "\"]";
            // Creates the MelneRen config folder if it does not exist yet; if it does, this does
            // nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(saved));
            File.WriteAllText(saved, "{\"Players\":[" + cards + "," + cards + "],\"Version\":1}");
        }

        internal static bool LobbyUp => GameObject.Find("MelneRen lobby") && ArenaSession.Current && ArenaSession.Current.Ready;

        internal static void ToMainMenu(HostFixture host)
        {
            // Starts no new load while one is running, then waits up to 120 frames for the button.
            if (!InMainMenu && !TABSSceneManager.IsLoading) TABSSceneManager.LoadMainMenu();
            host.RunUntil(() => InMainMenu, 120, "the main menu with its MELNEREN button");
        }

        /// <summary>Plays the lines [from, to) of an input script of tests/scripts, with its times taken from now; a script that
        /// starts from the main menu (from 0) brings the game there first.</summary>
        internal static void Play(HostFixture host, string script, float from, float to = float.MaxValue)
        {
            if (from == 0f)
            {
                ToMainMenu(host);
                // A script's pointer positions count from the screen centre, where each new session's seats start.
                foreach (string mouse in new[] { "mouse1", "mouse2" }) host.Input(mouse, "move", "960", "540");
            }
            // Climbs from the test binaries to the nearest folder that holds tests/scripts; if no
            // folder does, the climb reaches the root, GetDirectoryName returns null and
            // Path.Combine throws.
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "tests", "scripts"))) dir = Path.GetDirectoryName(dir);
            // Text after '#' is dropped and lines of fewer than three words are skipped. The line
            // "4.5 mouse1 move 100 200" becomes Input("mouse1", "move", "100", "200") at 4.5 s.
            // Only times in [from, to) are kept.
            var events = File.ReadAllLines(Path.Combine(dir, "tests", "scripts", script)).Select(l => l.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(p => p.Length >= 3).Select(p => (At: float.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture), Line: p)).Where(e => e.At >= from && e.At < to);
            // Script time maps onto unscaled time starting from now: with from 4, a line at 5.5
            // fires 1.5 s after this call, whatever the time scale is.
            float start = Time.unscaledTime - from;
            foreach (var (at, line) in events)
            {
                while (Time.unscaledTime < start + at) host.Run.RunFrames(1);
                // Events fire in file order, so a line whose time comes before an earlier line's
                // time fires at once after it.
                host.Input(line[1], line[2], line.Skip(3).ToArray());
            }
        }

        /// <summary>Plays a script that clicks MELNEREN at 1 s and acts in the lobby from 4 s on: the lobby part starts once the lobby
        /// takes input, whatever the load took.</summary>
        internal static void PlayFromLobby(HostFixture host, string script, float to = float.MaxValue)
        {
            // The wait below needs a session other than this one, so a lobby left over from an
            // earlier test cannot satisfy it.
            ArenaSession before = ArenaSession.Current;
            Play(host, script, 0f, 4f);
            host.RunUntil(() => ArenaSession.Current != before && ArenaSession.Current && ArenaSession.Current.DeckReady && !MelneRen.Loading && GameObject.Find("MelneRen lobby"), 600, "the lobby");
            host.Run.RunFrames(30);
            Play(host, script, 4f, to);
        }

        /// <summary>From wherever the game is, to the arena's lobby with the match prepared.</summary>
        internal static void ToLobby(HostFixture host)
        {
            // Returns at once when the lobby is already up, so tests reuse the shared lobby
            // instead of loading it again.
            if (LobbyUp) return;
            ToMainMenu(host);
            host.Input("ui", "click", "MELNEREN");
            host.RunUntil(() => LobbyUp, 3000, "the arena lobby");
        }
    }

    [Collection("host")]
    public sealed class ArenaLaunchTests
    {
        private readonly HostFixture host;
        public ArenaLaunchTests(HostFixture host) { this.host = host; }

        [Fact]
        public void MelneRenButtonLoadsTheArenaToTheLobby()
        {
            Arena.ToMainMenu(host);
            var log = host.LogFromNow();
            host.Input("ui", "click", "MELNEREN");
            // The launch may take up to 3000 frames to log that the match is prepared.
            host.RunUntil(() => log().Any(l => l.Contains("MelneRen loading: Match prepared")), 3000, "the match prepared");
            string[] lines = log().ToArray();
            // These load steps must each have logged during this launch.
            foreach (string step in new[] { "MelneRen launched from an explicit main-menu selection", "MelneRen geometry loaded",
                "restricted card roster", "MelneRen deck selection available", "MelneRen loading: Preparing towers" })
                Assert.Contains(lines, l => l.Contains(step));
            Assert.True(Arena.LobbyUp);
            Assert.Equal(6, UnityEngine.Object.FindObjectsOfType<ArenaTower>().Length);
            Assert.False(ServiceLocator.GetService<LoadingScreenHandler>().Showing);
            Assert.Equal("05_AsiaTemple_VC", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void MissingCardCatalogFailsTheLoadBackToTheMainMenu()
        {
            Arena.ToMainMenu(host);
            string catalog = Path.Combine(host.GameRoot, "BepInEx", "plugins", "MelneRen", "Assets", "Cards", "catalog.json");
            // The catalog is hidden under another name and restored in finally, even if the waits
            // fail, so later tests in the shared game can still load.
            File.Move(catalog, catalog + ".away");
            try
            {
                var log = host.LogFromNow();
                host.Input("ui", "click", "MELNEREN");
                host.RunUntil(() => log().Any(l => l.Contains("Arena construction failed: System.IO.FileNotFoundException")), 600, "the failed load");
                host.RunUntil(() => Arena.InMainMenu, 120, "the return to the main menu");
            }
            finally { File.Move(catalog + ".away", catalog); }
        }

        [Fact]
        public void LoadGateHoldsTheNativeHideForItsOwnLoadOnly()
        {
            var gate = new ArenaLoadGate();
            // Before any Begin, nothing is pending and Defer refuses.
            Assert.False(gate.Defer(_ => { }, null));
            int stale = gate.Begin();
            // Each Begin returns a new token, and only the latest one, current, can complete the
            // load.
            int current = gate.Begin();
            int hides = 0, finished = 0;
            Assert.True(gate.Defer(done => { hides++; done(); }, () => finished++));
            Assert.True(gate.Defer(done => { hides += 10; done(); }, () => finished++));
            // Completing with the older token does nothing and runs no callback.
            Assert.False(gate.Complete(stale));
            Assert.Equal(0, hides + finished);
            Assert.True(gate.Complete(current));
            // hides is 10 because only the second hide ran, yet finished is 2 because both finish
            // callbacks were called.
            Assert.Equal((10, 2), (hides, finished));
            Assert.False(gate.Pending);
            // A token completes only once; after that nothing is pending.
            Assert.False(gate.Complete(current));
        }

        [Fact]
        public void TowerDamageAndKingActivationReadersRejectBadDocuments()
        {
            string good = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "ArenaTowerDamage.json"));
            // The shipped file must read into six rigs.
            Assert.Equal(6, ArenaTowerDamageData.Read(good).rigs.Length);
            // Each edit changes one thing (the fps value, a rig name or a broken-stage name), and
            // the fourth document is the literal null; Read must throw InvalidDataException for
            // each.
            foreach (string bad in new[] { good.Replace("\"fps\":30", "\"fps\":24"), good.Replace("RED_03_Princess_North\",\"sources", "RED_03_Princess_East\",\"sources"),
                good.Replace("RED_03_King_Broken1", "RED_03_King_Broken0"), "null" })
                Assert.Throws<InvalidDataException>(() => ArenaTowerDamageData.Read(bad));
            string king = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "ArenaKingActivation.json"));
            // The king activation reader likewise rejects a changed sampleStep and a changed hatch
            // name.
            Assert.Throws<InvalidDataException>(() => ArenaKingActivationData.Read(king.Replace("\"sampleStep\":0.25", "\"sampleStep\":0.5")));
            Assert.Throws<InvalidDataException>(() => ArenaKingActivationData.Read(king.Replace("RED_King_Hatch_S1", "RED_King_Hatch_S2")));
        }

        [Fact]
        public void CardCatalogNeedsEveryFrameAndUniqueAssignments()
        {
            string dir = Path.Combine(Path.GetTempPath(), "arena-catalog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // An empty folder has no catalog.json, so construction throws
                // FileNotFoundException.
                Assert.Throws<FileNotFoundException>(() => new ArenaCardCatalog(dir));
                // Lists four frames; each bad document either adds Legendary and closes the object
                // or closes it without Legendary.
                const string frames = "\"Frames\":{\"Common\":\"f.png\",\"Uncommon\":\"f.png\",\"Rare\":\"f.png\",\"Epic\":\"f.png\"";
                // The three bad documents are schema version 2, a frame set without Legendary, and
                // two units whose selector names differ only in case, "A" and "a", so the
                // uniqueness check ignores case.
                foreach (string bad in new[] {
                    "{\"SchemaVersion\":2," + frames + ",\"Legendary\":\"f.png\"},\"Units\":[]}",
                    "{\"SchemaVersion\":1," + frames + "},\"Units\":[]}",
                    "{\"SchemaVersion\":1," + frames + ",\"Legendary\":\"f.png\"},\"Units\":[{\"SelectorName\":\"A\",\"Rarity\":\"Rare\"},{\"SelectorName\":\"a\",\"Rarity\":\"Epic\"}]}" })
                {
                    File.WriteAllText(Path.Combine(dir, "catalog.json"), bad);
                    Assert.Throws<InvalidDataException>(() => new ArenaCardCatalog(dir));
                }
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
