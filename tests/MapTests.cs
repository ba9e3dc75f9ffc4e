/*
 * Plays the arena's map themes in the running game and checks their loaders, the saved choice,
 * night lighting, the camera field of view and the bubble wipe's fallback. The long test pairs two
 * mice by replaying a script and picks each theme in turn from the map menu by moving the pointer
 * onto its card, then checks that theme's life during a round. Other tests copy the shipped theme
 * folders to a temp folder, damage single files there, and check what the readers throw or log,
 * deleting the copy afterward. Private session state is read through ArenaMatchTests.Field, and
 * static state that a test changes is put back in a finally block.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    [Collection("host")]
    public sealed class MapTests
    {
        private readonly HostFixture host;
        public MapTests(HostFixture host) { this.host = host; }

        /// <summary>
        /// The shipped theme folders, under the plug-in's install in the game folder.
        /// </summary>
        private string Maps => Path.Combine(host.GameRoot, "BepInEx", "plugins", "MelneRen", "Assets", "Maps");

        /// <summary>Copies the shipped theme folders into a fresh assets folder, for readers to be fed altered files.</summary>
        private string CopyMaps(params string[] folders)
        {
            // A new GUID folder for each call, so runs never share or overwrite copies. The caller
            // adds "Maps" itself.
            string root = Path.Combine(Path.GetTempPath(), "arena-maps-" + Guid.NewGuid().ToString("N"));
            foreach (string folder in folders)
                foreach (string file in Directory.GetFiles(Path.Combine(Maps, folder), "*", SearchOption.AllDirectories))
                {
                    // Keeps each file's path relative to its theme folder, so the readers see the
                    // shipped layout under the new root.
                    string target = Path.Combine(root, "Maps", folder, Path.GetRelativePath(Path.Combine(Maps, folder), file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
            // The root holds a Maps folder, and callers join "Maps" and the theme folder onto it.
            return root;
        }

        /// <summary>Fires the lines of launch-deck-normals.txt from 4 s (pairing, NORMALS, both decks, Ready) up to its map menu close, by
        /// frame count: the arena stops game time once its previews are ready.</summary>
        private void PairAndBuildDecks()
        {
            // Climbs up from the test binaries until a folder holds tests/scripts. If none does,
            // GetDirectoryName eventually returns null and Path.Combine throws.
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "tests", "scripts"))) dir = Path.GetDirectoryName(dir);
            // The replay starts its clock at 4 s of script time.
            float last = 4f;
            // Drops everything after a # and splits on spaces. Lines need a time, a device and an
            // action, and ui lines are skipped.
            foreach (string[] p in File.ReadAllLines(Path.Combine(dir, "tests", "scripts", "launch-deck-normals.txt"))
                .Select(l => l.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length >= 3 && p[1] != "ui"))
            {
                float at = float.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture);
                // Everything from 10 s on, beyond the map menu, is left out.
                if (at >= 10f) break;
                // Script seconds become frames at 60 per second: a line at 4.5 s after 4 s waits
                // round(30) = 30 frames. At least one frame always passes, so lines with the same
                // time still come in separate frames.
                host.Run.RunFrames(Math.Max(1, (int)Math.Round((at - last) * 60)));
                last = at;
                // Sends the device, the action and the remaining words as arguments.
                host.Input(p[1], p[2], p.Skip(3).ToArray());
            }
        }

        /// <summary>
        /// The component that runs each theme's life. Any theme not named here maps to
        /// ArenaBikiniLife.
        /// </summary>
        private static Type LifeOf(ArenaMapTheme theme) =>
            theme == ArenaMapTheme.Lava ? typeof(ArenaTileGlow) : theme == ArenaMapTheme.Haunted ? typeof(ArenaSwampLife)
            : theme == ArenaMapTheme.Sakura ? typeof(ArenaBlossomLife) : theme == ArenaMapTheme.Sunbreak ? typeof(ArenaCoveShark)
            : theme == ArenaMapTheme.Playroom ? typeof(ArenaPlayroomLife) : typeof(ArenaBikiniLife);

        [Fact]
        public void MapMenuOffersEveryThemeAndEachPickedThemePlaysARoundWithItsLife()
        {
            // Captures log lines from now on, for the checks after the loop.
            var log = host.LogFromNow();
            Vector2 mouse = new Vector2(675, 802); // mouse1's last position in the script
            ArenaMapSkins skins = null;
            foreach (ArenaMapTheme theme in ArenaMapTheme.All)
            {
                ArenaSession session = ArenaSession.Current;
                // Only the first theme builds the paired lobby. The later ones reuse that session
                // through a rematch.
                if (theme == ArenaMapTheme.All[0])
                {
                    // Paired lobby, NORMALS, both decks built and confirmed: the session opens the map menu.
                    Arena.ToMainMenu(host);
                    // The script's pointer positions count from the screen centre, where each new session's seats start.
                    foreach (string m in new[] { "mouse1", "mouse2" }) host.Input(m, "move", "960", "540");
                    // The script takes the first eight cards; a deck saved by the last match start would be toggled off.
                    Arena.SaveDecks(null);
                    Arena.ToLobby(host);
                    // The lobby waits for the loading screen to end before the script's timing
                    // starts.
                    host.RunUntil(() => !MelneRen.Loading, 1200, "the lobby after the loading screen");
                    PairAndBuildDecks();
                    session = ArenaSession.Current;
                }
                else
                {
                    // The next round: the rematch in the same mode (as the match result's button) back to the decks, both Ready again.
                    session.StartCoroutine((System.Collections.IEnumerator)typeof(ArenaSession).GetMethod("Rematch", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(session, new object[] { true }));
                    // The rematch counts as done when the match is back in its Lobby phase and no
                    // round runs.
                    host.RunUntil(() => ArenaMatchTests.Field<ArenaMatchRules>(session, "match").Phase == ArenaMatchPhase.Lobby && !session.RoundRunning, 600, "the rematch");
                    host.Run.RunFrames(5);
                    // Confirms both decks directly instead of pressing Ready through the seats
                    // again.
                    foreach (ArenaDeckSelection deck in ArenaMatchTests.Field<ArenaDeckSelection[]>(session, "decks")) deck.Confirmed = true;
                }
                skins = ArenaMapSkins.Current;
                // One card for Classic and one for each theme.
                Assert.Equal(1 + ArenaMapTheme.All.Length, skins.Count);
                ArenaLocalInput input = ArenaMatchTests.Field<ArenaLocalInput>(session, "input");
                // On failure, the message lists each seat's joined flag and devices and each
                // deck's confirmation and card count.
                Assert.True(input.Ready && ArenaMatchTests.Field<ArenaDeckSelection[]>(session, "decks").All(d => d.Confirmed && d.Complete), theme.Name + ": seats " +
                    string.Join(",", input.Seats.Select(x => x.Joined + "/" + x.Keyboard + "/" + x.Mouse)) + " decks " +
                    string.Join(" | ", ArenaMatchTests.Field<ArenaDeckSelection[]>(session, "decks").Select(d => d.Confirmed + ":" + d.Cards.Count)));
                ArenaMapMenu menu = ArenaMatchTests.Field<ArenaMapMenu>(session, "maps");
                // The menu opens once both sides are ready. Its contents come after the loading
                // screen.
                host.RunUntil(() => menu.Open && !MelneRen.Loading, 1200, "the map menu after the loading screen");
                // Eight cards (Classic, six themes, random) at K = 0.431: card i is centred at x = 960 + (i - 3.5) * 228.4, y = 366 from the top.
                int map = skins.IndexOf(theme.Id);
                // The seat's pointer moves by the mouse's relative motion (y down), from where it stands.
                ArenaLocalSeat seat = ArenaMatchTests.Field<ArenaLocalInput>(session, "input").Seats[0];
                // Moves by target minus current position. For card 1 the target x is 960 + (1 -
                // 3.5) * 228.4 = 389. The y difference is negated, because the device's y runs
                // opposite to the seat's.
                mouse += new Vector2(960 + (map - 3.5f) * 228.4f - seat.X * Screen.width, -(366 - seat.Y * Screen.height));
                // The move is sent as whole pixels, so the pointer can land up to a pixel short of
                // the card centre.
                host.Input("mouse1", "move", ((int)mouse.x).ToString(), ((int)mouse.y).ToString());
                host.Run.RunFrames(2);
                // The card under the pointer must be the one aimed at. The message gives where the
                // seat's pointer actually stands.
                Assert.True(map == menu.Preview(-5), "no map card under the pointer at " + seat.X * Screen.width + "," + seat.Y * Screen.height);
                // A left click, pressed and released over one frame, picks the card.
                host.Input("mouse1", "down", "Left");
                host.Run.RunFrames(1);
                host.Input("mouse1", "up", "Left");
                // The intro flies the cameras in from afar (the underwater map under its bubble wipe) and lands them on the preset.
                ArenaMapIntro intro = ArenaMatchTests.Field<ArenaMapIntro>(session, "mapIntro");
                Camera cam = ArenaMatchTests.Field<ArenaSplitViews>(session, "views").Cameras[0];
                // Six frames into the intro, the camera must still be away from its preset
                // position.
                host.Run.RunFrames(6);
                Assert.True(intro.Playing && cam.transform.position != ArenaCameraPreset.Position(0), theme.Name + " intro");
                // The underwater theme's bubble wipe must be partway through, neither at its start
                // nor at its end.
                if (theme == ArenaMapTheme.BikiniBottom) Assert.InRange(ArenaMatchTests.Field<ArenaBubbleWipe>(intro, "bubbles").Progress, 0.01f, 0.99f);
                host.RunUntil(() => session.RoundRunning, 900, "the round on " + theme.Name);
                // Gives the intro 30 frames after the round starts to land the camera on the
                // preset.
                host.Run.RunFrames(30);
                Assert.Equal(ArenaCameraPreset.Position(0), cam.transform.position);
                // The picked card is stored as the choice and is the one shown.
                Assert.Equal(map, ArenaMapChoice.Choice);
                Assert.Equal(map, skins.Shown);
                // Each theme's objects hang under a child named "MelneRen " plus the theme's name.
                Transform root = skins.transform.Find("MelneRen " + theme.Name);
                Assert.True(root.gameObject.activeInHierarchy);
                Assert.True(((Behaviour)root.GetComponent(LifeOf(theme))).isActiveAndEnabled, theme.Name + " life");
                // The effects report native water exactly when the theme asks for it.
                Assert.Equal(theme.NativeWater, root.GetComponent<ArenaLavaEffects>().NativeApplied);
                // BikiniBottom counts as night for fog and ambient light even if its Night flag is
                // not set.
                bool night = theme.Night || theme == ArenaMapTheme.BikiniBottom;
                Assert.Equal(night, RenderSettings.fog && RenderSettings.ambientSkyColor == theme.AmbientSky);
                // Each theme's moving parts are checked while its round runs.
                Life(theme, root, session);
            }
            // Classic shows the arena's river as the game's own water, with the procedural falls streaming.
            skins.Show(ArenaMapSkins.Classic);
            Assert.Equal("Landfall/Water", ArenaNativeWater.Current.RiverMaterial.shader.name);
            // The first "Downward foam" mesh's first vertex must move within six frames.
            Assert.True(Moves(ArenaNativeWater.Current.GetComponentsInChildren<MeshFilter>().First(f => f.name.StartsWith("Downward foam")).sharedMesh));
            string[] lines = log().ToArray();
            // No theme may log that it failed to load or skipped its pictures during the whole
            // run.
            Assert.DoesNotContain(lines, l => l.Contains("map pictures skipped") || ArenaMapTheme.All.Any(t => l.Contains("MelneRen: " + t.Name + " is unavailable")));
            Assert.Contains(lines, l => l.Contains("Sakura Springs uses the native water"));
            Assert.Contains(lines, l => l.Contains("Coral Shores uses the native water"));
            // Leaves the last round, so no other test takes it for its own match.
            Arena.ToMainMenu(host);
        }

        /// <summary>
        /// Searches inactive children too. First throws if no transform has that name.
        /// </summary>
        private static Transform Find(Transform root, string name) => root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        /// <summary>True when the transform moves or turns, or the mesh's first vertex moves, within a few frames.</summary>
        private bool Moves(object thing)
        {
            // Takes a position and rotation tuple or the first vertex, boxed as an object. Equals
            // then compares the values exactly, so any change at all counts as movement.
            Func<object> at = thing is Transform t ? () => (t.position, t.rotation) : () => ((Mesh)thing).vertices[0];
            object before = at();
            host.Run.RunFrames(6);
            return !before.Equals(at());
        }

        /// <summary>Each theme's life runs in its round: flows, falls and their loops, pops, tile glow, frogs, petals, tide, gulls,
        /// coconuts, the shark and its overtime breach, the toys and the overtime rocket, the underwater models.</summary>
        private void Life(ArenaMapTheme theme, Transform root, ArenaSession session)
        {
            ArenaLavaEffects fx = root.GetComponent<ArenaLavaEffects>();
            ArenaMatchRules match = ArenaMatchTests.Field<ArenaMatchRules>(session, "match");
            // Finds a theme's audio source by name, inactive ones included.
            Func<string, AudioSource> voice = name => root.GetComponentsInChildren<AudioSource>(true).First(a => a.name == name);
            if (theme.AmbientSound != null) Assert.True(voice("Lava ambient loop").isPlaying, theme.Name + " ambient");
            if (theme.Pops)
            {
                // The falling-liquid material is the one whose name ends in the theme's liquid
                // plus "fall".
                Material fall = root.GetComponentsInChildren<Renderer>().SelectMany(r => r.sharedMaterials).First(m => m && m.name.EndsWith(theme.Liquid + "fall"));
                Vector2 offset = fall.mainTextureOffset;
                Assert.True(voice("Lavafall loop").isPlaying);
                var next = ArenaMatchTests.Field<System.Collections.Generic.List<float>>(fx, "next");
                // Sets every entry of the effects' private next list to 0. The test relies on this
                // to make pops appear within the 50 frames that follow.
                for (int i = 0; i < next.Count; i++) next[i] = 0f;
                host.Run.RunFrames(50);
                // The fall's texture offset scrolls as time passes.
                Assert.NotEqual(offset, fall.mainTextureOffset);
                Assert.Contains(root.GetComponentsInChildren<Transform>(), t => t.name == "Lava pop piece" && t.localScale != Vector3.zero);
            }
            if (theme == ArenaMapTheme.Lava)
            {
                // A troop on the floor lights the tiles under it.
                DM.ContentDatabase.Instance().GetAllUnitBlueprints().First(b => b.Name == "Club").Spawn(new Vector3(-8f, 12.5f, 2f), Quaternion.identity, Landfall.TABS.Team.Red, out Landfall.TABS.Unit unit);
                host.Run.RunFrames(8);
                // At least one tile must light under the troop, and the troop is then removed.
                Assert.True(root.GetComponent<ArenaTileGlow>().LitCount > 0);
                UnityEngine.Object.Destroy(unit.gameObject);
            }
            if (theme == ArenaMapTheme.Haunted)
            {
                ArenaSwampLife swamp = root.GetComponent<ArenaSwampLife>();
                // The swamp has exactly two frogs, has live particles, and plays its chorus.
                Assert.True(swamp.FrogCount == 2 && swamp.ParticleCount > 0 && swamp.Chorus.isPlaying);
                // Frogs move on their own timing, so the test waits for the first move.
                host.RunUntil(() => swamp.Moves > 0, 320, "a frog's move");
            }
            if (theme == ArenaMapTheme.Sakura)
            {
                Assert.True(root.GetComponent<ArenaBlossomLife>().ParticleCount > 0);
                Vector2 foam = fx.FallFoam.mainTextureOffset;
                host.Run.RunFrames(3);
                // The foam on the falls scrolls within three frames.
                Assert.NotEqual(foam, fx.FallFoam.mainTextureOffset);
            }
            if (theme == ArenaMapTheme.Sunbreak)
            {
                Assert.True(Moves(Find(root, "SharkFin")) && Moves(Find(root, "FlamingoFloat")) && Moves(Find(root, "SC_ShoreFoam animated").GetComponent<MeshFilter>().sharedMesh));
                // Gulls and coconuts come 20 to 50 s into a round: the round's own clock is moved past both.
                typeof(ArenaSunbreakLife).GetField("roundTime", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(root.GetComponent<ArenaSunbreakLife>(), 60f);
                host.Run.RunFrames(20);
                Assert.True(Moves(Find(root, "Passing gull 1")));
                Assert.True(Moves(Find(root, "Canopy coconut 1")) || Moves(Find(root, "Canopy coconut 2")));
                // Ticks the match forward by the difference, so its clock lands at 181.3 s, just
                // past 180 s, and the overtime breach can show.
                match.Tick(181.3f - (float)match.Elapsed);
                host.Run.RunFrames(30);
                Assert.True(Find(root, "Coral Shores shark snout").gameObject.activeInHierarchy, "the overtime breach");
            }
            if (theme == ArenaMapTheme.Playroom)
            {
                Assert.True(Moves(Find(root, "Rolling ball")) && Moves(Find(root, "Wind-up mouse")));
                // The same step lands the clock at 180.3 s, for the overtime rocket and the edge
                // glow.
                match.Tick(180.3f - (float)match.Elapsed);
                host.Run.RunFrames(10);
                Assert.True(Moves(Find(root, "Rocket")) && Find(root, "Rocket").gameObject.activeInHierarchy, "the overtime rocket");
                // The first overtime shade found must have a private strength above zero.
                Assert.True(ArenaMatchTests.Field<float>(UnityEngine.Object.FindObjectsOfType<ArenaOvertimeShade>()[0], "strength") > 0f, "the overtime edge glow");
            }
            if (theme == ArenaMapTheme.BikiniBottom)
            {
                ArenaBikiniLife bikini = root.GetComponent<ArenaBikiniLife>();
                // The first entry of the private tracks list. Its public Target field holds the
                // transform that the track animates.
                object track = ArenaMatchTests.Field<System.Collections.IList>(bikini, "tracks")[0];
                Assert.True(Moves((Transform)track.GetType().GetField("Target").GetValue(track)));
                // The underwater river shares the native water's material.
                Assert.Equal(ArenaNativeWater.Current.RiverMaterial, ArenaMatchTests.Field<MeshRenderer>(bikini, "river").sharedMaterial);
            }
        }

        [Fact]
        public void ChoiceIsSavedAndRestoredAndOutOfRangeFallsBackToRandom()
        {
            // The saved choice is put back in the finally block, so later tests see what they
            // found.
            int before = ArenaMapChoice.Choice;
            // The private static loaded flag. Clearing it lets Load read the file again.
            FieldInfo loaded = typeof(ArenaMapChoice).GetField("loaded", BindingFlags.Static | BindingFlags.NonPublic);
            string file = Path.Combine(BepInEx.Paths.ConfigPath, "MelneRen", "map.txt");
            try
            {
                // Saves map 4 out of 7 loaded maps. The file then holds "4", and the round plays
                // map 4.
                ArenaMapChoice.Decide(4, 7);
                Assert.Equal(("4", 4), (File.ReadAllText(file), ArenaMapChoice.Round));
                ArenaMapChoice.Choice = ArenaMapChoice.Random;
                loaded.SetValue(null, false);
                // With the flag cleared, Load reads the file and restores both the choice and the
                // round.
                ArenaMapChoice.Load(7);
                Assert.Equal((4, 4), (ArenaMapChoice.Choice, ArenaMapChoice.Round));
                // A saved map past the maps that loaded this run becomes random, rolled over the loaded ones.
                loaded.SetValue(null, false);
                // Only 3 maps loaded this time, so the saved 4 is out of range.
                ArenaMapChoice.Load(3);
                Assert.Equal(ArenaMapChoice.Random, ArenaMapChoice.Choice);
                // The random round is drawn over the 3 loaded maps, from 0 to 2.
                Assert.InRange(ArenaMapChoice.Round, 0, 2);
                ArenaMapChoice.Decide(9, 7);
                // A choice of 9 past 7 loaded maps is saved as -1.
                Assert.Equal("-1", File.ReadAllText(file));
            }
            finally { ArenaMapChoice.Decide(before, 7); }
        }

        [Fact]
        public void AbsentOrBrokenThemeIsUnavailableAndClassicStillShows()
        {
            ArenaMapSkins live = ArenaMapSkins.Current;
            int round = ArenaMapChoice.Round;
            // Lava is left intact, the Playroom and Coral Shores copies are damaged below, and
            // Sakura Springs is not copied at all.
            string dir = CopyMaps("Lava", "WindowFort", "SunbreakCove");
            // A layout with schema 2 is not a layout the Playroom reader recognizes.
            File.WriteAllText(Path.Combine(dir, "Maps", "WindowFort", "WindowFort_Layout.json"), "{\"schema\":2}");
            // Without its ambient props mesh, Coral Shores fails with a missing-file error.
            File.Delete(Path.Combine(dir, "Maps", "SunbreakCove", "SunbreakCove_AmbientProps.obj"));
            var structure = new GameObject("Test classic structure");
            var floor = new GameObject("Floor", typeof(MeshRenderer));
            floor.transform.SetParent(structure.transform, false);
            var owner = new GameObject("Test map skins");
            try
            {
                var log = host.LogFromNow();
                // Round 0 selects Classic, so the new skins start on the classic structure.
                ArenaMapChoice.Round = 0;
                ArenaMapSkins skins = owner.AddComponent<ArenaMapSkins>();
                // Builds the skins from the temp copy. The one frame after it lets any loading
                // that waits on a frame finish.
                skins.Initialize(structure, null, dir);
                host.Run.RunFrames(1);
                // Classic plus Lava: 2 entries. Failed themes get no index, so their IndexOf is
                // -1.
                Assert.Equal(2, skins.Count);
                Assert.Equal(1, skins.IndexOf("lava"));
                Assert.Equal((-1, -1), (skins.IndexOf("playroom"), skins.IndexOf("sunbreak")));
                // Numbers past the loaded maps and Random read RANDOM in the menu.
                Assert.Equal(("MOLTEN KINGDOM", "RANDOM", "RANDOM"), (ArenaMapSkins.CardTitle(1), ArenaMapSkins.Title(2), ArenaMapSkins.CardTitle(-1)));
                Assert.Contains(log(), l => l.Contains("Playroom is unavailable: System.IO.InvalidDataException: Unrecognized Playroom layout."));
                Assert.Contains(log(), l => l.Contains("Coral Shores is unavailable: System.IO.FileNotFoundException"));
                Assert.Contains(log(), l => l.Contains("no Sakura Springs assets at"));
                // The half-built maps are removed; only the loaded one stays beside Classic.
                Assert.Equal(new[] { "MelneRen Molten Kingdom" }, owner.transform.Cast<Transform>().Select(t => t.name).ToArray());
                // Classic shows the original floor. Showing Lava hides it, and a number past the
                // loaded maps brings it back.
                Assert.True(floor.GetComponent<MeshRenderer>().enabled);
                skins.Show(1);
                Assert.False(floor.GetComponent<MeshRenderer>().enabled);
                // A number past the loaded maps shows Classic.
                skins.Show(5);
                Assert.Equal(ArenaMapSkins.Classic, skins.Shown);
                Assert.True(floor.GetComponent<MeshRenderer>().enabled);
            }
            finally
            {
                UnityEngine.Object.Destroy(owner);
                UnityEngine.Object.Destroy(structure);
                // Lets Destroy finish before the static Current and Round, which the new skins may
                // have replaced, are put back.
                host.Run.RunFrames(1);
                ArenaMapSkins.Current = live;
                ArenaMapChoice.Round = round;
                // Removes the temp copy, including everything altered in it.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void LifeReadersRejectBadFiles()
        {
            string dir = CopyMaps("BikiniBottom", "WindowFort", "SunbreakCove", "Lava");
            var go = new GameObject("Test theme readers");
            try
            {
                ArenaLavaEffects fx = go.AddComponent<ArenaLavaEffects>();
                string bikini = Path.Combine(dir, "Maps", "BikiniBottom"), motion = Path.Combine(bikini, "BikiniBottom_Motion.bin.gz");
                byte[] good;
                // Decompresses the shipped motion file once, so each case patches a clean copy.
                using (var gz = new GZipStream(File.OpenRead(motion), CompressionMode.Decompress)) using (var m = new MemoryStream()) { gz.CopyTo(m); good = m.ToArray(); }
                // Writes a patched copy of the good bytes back to the motion file, gzipped. Each
                // case changes only its own bytes.
                void Motion(int at, params byte[] patch)
                {
                    byte[] bytes = (byte[])good.Clone();
                    patch.CopyTo(bytes, at);
                    using var gz = new GZipStream(File.Create(motion), CompressionLevel.Fastest);
                    gz.Write(bytes);
                }
                // Magic, sampleCount 1, node 0's parent 0 (not an earlier node), pose channel 8, faces on a node without a model.
                foreach (var (at, patch, message) in new[] { (0, new byte[] { (byte)'X' }, "Unsupported"), (8, new byte[] { 1, 0 }, "Incomplete"),
                    (43, new byte[] { 0, 0 }, "Invalid parent"), (85, new byte[] { 8 }, "Invalid pose channel"), (110, new byte[] { 1 }, "Invalid face states") })
                {
                    Motion(at, patch);
                    // Each bad file must make Initialize throw InvalidDataException with the
                    // expected opening words. Each attempt adds a new component.
                    Assert.StartsWith(message, Assert.Throws<InvalidDataException>(() => go.AddComponent<ArenaBikiniLife>().Initialize(fx, bikini)).Message);
                }
                string room = Path.Combine(dir, "Maps", "WindowFort"), layout = Path.Combine(room, "WindowFort_Layout.json");
                string json = File.ReadAllText(layout);
                // Names a model the theme does not ship.
                File.WriteAllText(layout, json.Replace("\"model\": \"Shard\"", "\"model\": \"Marble\""));
                Assert.Equal("Missing Playroom model: Marble", Assert.Throws<InvalidDataException>(() => go.AddComponent<ArenaPlayroomLife>().Initialize(fx, room)).Message);
                // A track with 0 frames per second is rejected.
                File.WriteAllText(layout, json.Replace("\"fps\": 1,", "\"fps\": 0,"));
                Assert.StartsWith("Bad Playroom track", Assert.Throws<InvalidDataException>(() => go.AddComponent<ArenaPlayroomLife>().Initialize(fx, room)).Message);
                string cove = Path.Combine(dir, "Maps", "SunbreakCove"), coveLayout = Path.Combine(cove, "SunbreakCove_Layout.json");
                // The Sunbreak layout with its schema raised to 2 is rejected.
                File.WriteAllText(coveLayout, File.ReadAllText(coveLayout).Replace("\"schema\": 1", "\"schema\": 2"));
                Assert.Throws<InvalidDataException>(() => go.AddComponent<ArenaSunbreakLife>().Initialize(fx, cove));
                // A flow atlas needs 8 columns of at least 16 px and 32 frames.
                string lava = Path.Combine(dir, "Maps", "Lava");
                // A 64 by 32 atlas gives 64 / 8 = 8 px columns, which is under 16, so the flow
                // reader throws.
                File.WriteAllBytes(Path.Combine(lava, "LavaFlow.png"), new Texture2D(64, 32).EncodeToPNG());
                Assert.Throws<InvalidDataException>(() => go.AddComponent<ArenaLavaEffects>().Initialize(ArenaMapTheme.Lava, lava,
                    new System.Collections.Generic.List<ArenaLavaEffects.Site>(), new System.Collections.Generic.List<ArenaLavaEffects.Site>(),
                    new System.Collections.Generic.List<ArenaLavaEffects.Site>(), null));
            }
            finally
            {
                UnityEngine.Object.Destroy(go);
                host.Run.RunFrames(1);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void TileGlowLightsEachTouchedTileOnceOnTheFloorGridAndDarkensWhenDisabled()
        {
            var go = new GameObject("Test tile glow");
            try
            {
                ArenaTileGlow glow = go.AddComponent<ArenaTileGlow>();
                // Any shader works here: the test only counts lit tiles.
                glow.Initialize(new Material(Shader.Find("UI/Default")));
                // The same tile twice, its mirror across the river; the river itself and past the grid's end are no tiles.
                foreach (Vector3 at in new[] { new Vector3(-5f, 12f, 1f), new Vector3(-5.1f, 12f, 1.1f), new Vector3(5f, 12f, 1f), new Vector3(1f, 12f, 1f), new Vector3(-5f, 12f, 14f) })
                    glow.Touch(at);
                Assert.Equal(2, glow.LitCount);
                // Deactivating the glow must clear every lit tile.
                go.SetActive(false);
                Assert.Equal(0, glow.LitCount);
            }
            finally { UnityEngine.Object.Destroy(go); host.Run.RunFrames(1); }
        }

        [Fact]
        public void NightLightingReappliesWithoutDimmingTwiceAndRestoresTheDayAndCamerasWidenOnNarrowScreens()
        {
            // Clears any night left on from earlier, so the day captured next is the real one.
            ArenaNightLighting.Restore();
            Light sun = new GameObject("Test sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.intensity = 2f;
            sun.shadowStrength = 1f;
            (bool, Color) day = (RenderSettings.fog, RenderSettings.ambientSkyColor);
            try
            {
                ArenaNightLighting.Apply(ArenaMapTheme.Lava);
                ArenaNightLighting.Apply(ArenaMapTheme.Haunted);
                // After two applies the sun is scaled once, to 2 * MoonScale, not twice. The
                // values are those of the last theme applied.
                Assert.Equal((2f * ArenaMapTheme.Haunted.MoonScale, 0.6f, true, ArenaMapTheme.Haunted.AmbientSky), (sun.intensity, sun.shadowStrength, RenderSettings.fog, RenderSettings.ambientSkyColor));
                ArenaNightLighting.Restore();
                // Restore puts back the sun and the day's fog and ambient sky captured before.
                Assert.Equal((2f, 1f, day), (sun.intensity, sun.shadowStrength, (RenderSettings.fog, RenderSettings.ambientSkyColor)));
            }
            finally { ArenaNightLighting.Restore(); UnityEngine.Object.Destroy(sun.gameObject); }
            // At or above the reference aspect the view is the reference one; at half of it the half-angle's tangent doubles.
            Assert.Equal(ArenaCameraPreset.ReferenceFieldOfView, ArenaCameraPreset.FieldOfView(16f / 9f), 3);
            // Half the reference aspect doubles the tangent of the horizontal half-angle, which
            // gives about 59.906 degrees.
            Assert.Equal(59.906f, ArenaCameraPreset.FieldOfView(ArenaCameraPreset.ReferenceAspect / 2f), 2);
        }

        [Fact]
        public void BubbleWipeFallsBackWhenItsClipIsAbsentOrBad()
        {
            // Only the underwater theme's folder is needed, for its Transition clip.
            string dir = CopyMaps("BikiniBottom");
            string clip = Path.Combine(dir, "Maps", "BikiniBottom", "Transition");
            var parent = new GameObject("Test wipe parent", typeof(RectTransform));
            try
            {
                var log = host.LogFromNow();
                // The shipped clip loads without a warning.
                new ArenaBubbleWipe(parent.transform, clip, null);
                Assert.DoesNotContain(log(), l => l.Contains("bubble transition clip unavailable"));
                // Changing the atlas to 3 columns makes the atlas check fail.
                File.WriteAllText(Path.Combine(clip, "clip.json"), File.ReadAllText(Path.Combine(clip, "clip.json")).Replace("\"columns\": 2", "\"columns\": 3"));
                new ArenaBubbleWipe(parent.transform, clip, null);
                Assert.Contains(log(), l => l.Contains("bubble transition clip unavailable: Invalid bubble clip atlas."));
                // A layout with 0 frames per second is rejected as an invalid layout.
                File.WriteAllText(Path.Combine(clip, "clip.json"), "{\"fps\": 0}");
                new ArenaBubbleWipe(parent.transform, clip, null);
                Assert.Contains(log(), l => l.Contains("bubble transition clip unavailable: Invalid bubble clip layout."));
                // Without its clip the wipe plays rising bubbles for 1.55 s.
                var wipe = new ArenaBubbleWipe(parent.transform, Path.Combine(dir, "absent"), null);
                Assert.Equal(3, log().Count(l => l.Contains("bubble transition clip unavailable")));
                wipe.Begin();
                // At 60 frames per second, 90 frames is 1.5 s, still short of 1.55 s. Five more
                // frames reach about 1.58 s, past the end.
                host.Run.RunFrames(90);
                wipe.Draw();
                Assert.False(wipe.Finished);
                host.Run.RunFrames(5);
                Assert.True(wipe.Finished);
            }
            finally
            {
                UnityEngine.Object.Destroy(parent);
                // Lets Destroy finish before the temp copy is deleted.
                host.Run.RunFrames(1);
                Directory.Delete(dir, true);
            }
        }
    }
}
