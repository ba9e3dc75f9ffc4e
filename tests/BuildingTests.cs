/*
 * Plays the building cards in a real bot match through the shared host. Blue places a building and
 * red an R. Squire beside it, and each test checks that card's behaviour from hit logs, unit state
 * and component counters. ToMatch builds the match once and caches it in a static field, so later
 * tests reuse the same session while it is still playing. Pair clears the field before each
 * placement, and Play cycles a side's hand until the card can be played.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using Tabs.PersistentHealth.Mod;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// Shares the single running game with the other "host" tests, so tests run one after another
    /// and depend on the cleanup in Pair.
    /// </summary>
    [Collection("host")]
    public sealed class BuildingTests
    {
        /// <summary>
        /// The card names that must all appear in the bot roster.
        /// </summary>
        private static readonly string[] Cards = { "Squire Forge", "Bolt Bastion", "Slingshot Tower", "Gold Mine", "Mysterious Barrels", "Soul Eater", "Mummy Coffin" };
        private readonly HostFixture host;
        public BuildingTests(HostFixture host) { this.host = host; }

        [Fact]
        public void BuildingCardsRegisterJoinTheRosterAndSeedTheirContentOnce()
        {
            Arena.ToLobby(host);
            // Blueprint references are tested through Unity's object truth check, so a destroyed
            // or missing blueprint fails here.
            Assert.True(ArenaBuildingUnits.Forge && ArenaBuildingUnits.Bastion && ArenaBuildingUnits.Slingshot);
            Assert.True(ArenaGoldMineUnits.Blueprint && ArenaMysteriousBarrelsUnits.Blueprint && ArenaNecromancyUnits.Blueprint && ArenaMummyCoffinUnits.Blueprint);
            // Kind numbers the three tower types 1, 2 and 3 in this order.
            Assert.Equal(new[] { 1, 2, 3 }, new[] { ArenaBuildingUnits.Forge, ArenaBuildingUnits.Bastion, ArenaBuildingUnits.Slingshot }.Select(ArenaBuildingUnits.Kind));
            string[] roster = ArenaSession.Current.BotRoster.Entries.Select(e => e.Card.Unit.Name).ToArray();
            Assert.All(Cards, card => Assert.Contains(card, roster));

            // Seeded once into the game's custom content folders: the three towers, their icons and the "Arena Buildings" faction.
            string units = CustomContentFilePaths.UnitDirectoryPath, factions = ArenaBuildingNames.FactionRoot();
            // Each seeded tower has its unit file and an icon in a folder named after its id.
            foreach (string id in new[] { "-2_1739210501", "-2_1739210502", "-2_1739210504" })
                Assert.True(File.Exists(Path.Combine(units, id, id + ".unit")) && File.Exists(Path.Combine(units, id, "icon.png")), id);
            string faction = File.ReadAllText(Path.Combine(factions, "-2_1739210503", "-2_1739210503.TABSFaction"));
            // The seeded faction file lists the third tower's id.
            Assert.Contains("1739210504", faction);
            // Both markers must exist, the base seeding's and the later Slingshot addition's.
            Assert.True(File.Exists(ArenaBuildingNames.MarkerPath()) && File.Exists(ArenaBuildingNames.SlingshotMarkerPath()));
            string forge = File.ReadAllText(Path.Combine(units, "-2_1739210501", "-2_1739210501.unit"));
            // The seeded Forge carries both saved option blocks in its unit document.
            Assert.Contains("\"arenaLocalBuildingDecay\"", forge);
            Assert.Contains("\"arenaLocalRoyale\"", forge);

            // The seeded, editable Slingshot Tower stands in for its template in content lookups.
            Assert.Equal(ArenaSavedUnitSelection.SlingshotEditable, DM.ContentDatabase.Instance().GetUnitBlueprint(ArenaSavedUnitSelection.SlingshotTemplate).Entity.GUID);
        }

        // Blue plays the buildings and red the Squires: blue's princess tower 4 is felled at the start, so red may place a troop on blue's side right beside them,
        // at a spot out of reach of the blue towers' defenders.
        private static readonly string[] Deck = { "-2_1739210502", "-2_1739210504", "-2_1739210512", "-2_1739210513", "-2_1739210515", "-2_1739210516", "-2_1739210501", "-2_1" };
        /// <summary>
        /// Cached across tests so the slow match setup runs once while the same session is still
        /// playing.
        /// </summary>
        private static ArenaSession prepared;

        private ArenaSession ToMatch()
        {
            // Reuses the cached match only if it is the current session and still running;
            // otherwise a fresh match is built.
            if (prepared && prepared == ArenaSession.Current && prepared.BotMatch.Playing) return prepared;
            // The decks must be saved before the lobby script starts the match, or the bots would
            // not hold these cards.
            Arena.SaveDecks(Deck);
            Arena.PlayFromLobby(host, "buildings-match.txt", 10f);
            ArenaSession session = ArenaSession.Current;
            // The script is run in two parts because the map menu must be open and loading
            // finished before the rest of the script is played.
            host.RunUntil(() => ArenaMatchTests.Field<ArenaMapMenu>(session, "maps").Open && session.Ready && !MelneRen.Loading, 1500, "the map menu");
            Arena.Play(host, "buildings-match.txt", 10f);
            host.RunUntil(() => session.BotMatch.Playing, 600, "the match start");
            // 5000 damage is enough to fell the tower, which opens blue's side for red's
            // placements.
            session.Towers.First(t => t.Index == 4).Unit.data.healthHandler.TakeDamage(5000f, Vector3.forward);
            return prepared = session;
        }

        /// <summary>Clears the troops and buildings of earlier tests, then blue plays the building and red a Squire 1.6 m in front of it.</summary>
        private (Unit building, Unit squire) Pair(string card, float x = 4.5f, float z = 11.5f)
        {
            ArenaSession session = ToMatch();
            // A second pass catches units that appeared during the first pass's 30 frames.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (Unit u in Object.FindObjectsOfType<Unit>())
                    if (u.data && !u.data.Dead && !u.GetComponent<ArenaTower>() && !u.GetComponent<ArenaTowerDefender>()) u.data.healthHandler.Die();
                host.Run.RunFrames(30);
            }
            // The building is dropped from a height of 12 so it lands on the ground at (x, z).
            Unit building = Play(session, 1, card, new Vector3(x, 12f, z));
            return (building, Play(session, 0, "R. Squire", building.transform.position + Vector3.left * 1.6f));
        }

        private Unit Play(ArenaSession session, int side, string card, Vector3 point)
        {
            int index = Array.FindIndex(session.BotRoster.Entries, e => e.Card.Unit.Name == card);
            // Plays the first slot up to 8 times until the card sits in one of the four hand
            // slots.
            for (int i = 0; i < 8 && !Enumerable.Range(0, 4).Any(s => session.BotHandCard(side, s) == index); i++) session.BotMatch.Cycles[side].Play(0);
            // The 10 income covers the card's cost so the play cannot fail on gold.
            session.BotMatch.GrantIncome(side, 10);
            // One frame lets the granted gold take effect before the play.
            host.Run.RunFrames(1);
            // The card is played from whichever slot now holds it, and the spawned unit is
            // returned.
            Assert.True(session.BotPlay(side, Enumerable.Range(0, 4).First(s => session.BotHandCard(side, s) == index), point, out _, out Unit unit), card);
            return unit;
        }

        /// <summary>
        /// Converts seconds to frames at 60 a second.
        /// </summary>
        private void Seconds(float seconds) => host.Run.RunFrames((int)(seconds * 60f));

        [Fact]
        public void BoltBastionAndSlingshotTowerShootATroopInRangeWhichFightsThem()
        {
            foreach ((string card, float damage) in new[] { ("Bolt Bastion", 80f), ("Slingshot Tower", 40f) })
            {
                var log = host.LogFromNow();
                (Unit tower, Unit squire) = Pair(card);
                Assert.True(tower.GetComponent<ArenaPlaceableBuilding>() && ArenaPlaceableBuilding.Active.Contains(tower.GetComponent<ArenaPlaceableBuilding>()));
                Vector3 at = tower.transform.position;
                Seconds(4f);
                // The tower must hit the Squire for exactly its card's damage: 80 for the Bastion,
                // 40 for the Slingshot.
                Assert.Contains(log(), l => l.Contains("Unit hit: R. Squire (Red) took " + damage + " from " + card + " (Blue)"));
                // At least two Squire blows on the tower show the troop fights back rather than
                // ignoring the building.
                Assert.True(log().Count(l => l.Contains("Unit hit: " + card + " (Blue) took") && l.Contains("from R. Squire (Red)")) >= 2, "the squire's blows");
                // Under 0.01 m of drift shows the tower is not knocked about.
                Assert.True((tower.transform.position - at).magnitude < 0.01f, "the tower stands still");
            }
        }

        [Fact]
        public void BuildingsDecayPerTheirMode()
        {
            // The Squire Forge loses 1 % of its 650 a second, the Bolt Bastion 2.5 % of its 800.
            foreach ((string card, float perSecond) in new[] { ("Squire Forge", 6.5f), ("Bolt Bastion", 20f) })
            {
                (Unit building, Unit squire) = Pair(card);
                // The Squire is killed so only decay lowers the building's health.
                squire.data.healthHandler.Die();
                // The first 2 s let decay settle before the reading is taken; the second 2 s are
                // measured to within 0.5.
                Seconds(2f);
                float health = building.data.health;
                Seconds(2f);
                Assert.Equal(2f * perSecond, health - building.data.health, 0.5);
            }
        }

        [Fact]
        public void SquireForgeSummonsRSquiresBesideItForItsSideAtHalfPaceWhileIrradiated()
        {
            (Unit forge, Unit squire) = Pair("Squire Forge");
            squire.data.healthHandler.Die();
            var summons = new System.Collections.Generic.List<(Unit Unit, float Time, Vector3 At)>();
            // Waits up to 900 frames until a new living R. Squire of id (-2, 1) appears, recording
            // when and where it appeared.
            void Next(string what)
            {
                int before = summons.Count;
                host.RunUntil(() =>
                {
                    foreach (Unit u in Object.FindObjectsOfType<Unit>())
                        if (u.unitBlueprint && u.unitBlueprint.Entity.GUID == new DatabaseID(-2, 1) && !u.data.Dead && summons.All(s => s.Unit != u))
                            summons.Add((u, Time.time, u.data.mainRig.position));
                    return summons.Count > before;
                }, 900, what);
            }
            // A wave every 5 s (the spawner's default), one R. Squire each, in front of the Forge on its side.
            Next("an R. Squire from the Forge");
            Next("a second R. Squire");
            // Waves must come 5 s apart, compared to one decimal place.
            Assert.Equal(5f, summons[1].Time - summons[0].Time, 1);
            // Every summon belongs to the Forge's team and appears within 4 m of it.
            Assert.All(summons, s => Assert.True(s.Unit.Team == forge.Team && (s.At - forge.transform.position).magnitude < 4f, "beside the Forge"));
            // The first summon must have moved more than 2 m since it appeared.
            Assert.True((summons[0].Unit.data.mainRig.position - summons[0].At).magnitude > 2f, "the first summon walks off");
            // Irradiated, its clock runs at half pace: the next wave 10 s later.
            ArenaRadioactiveStatus.Apply(forge, 12f);
            Next("an R. Squire from the irradiated Forge");
            // 12 s of radiation covers the next wave, which now comes 10 s after the last.
            Assert.Equal(10f, summons[2].Time - summons[1].Time, 1);
        }

        [Fact]
        public void GoldMineProducesGoldForItsSide()
        {
            ArenaMatchRules match = ToMatch().BotMatch;
            (Unit building, Unit squire) = Pair("Gold Mine");
            squire.data.healthHandler.Die();
            ArenaGoldMine mine = building.GetComponent<ArenaGoldMine>();
            // Blue's gold is zeroed so the total can be worked out from the elapsed time.
            match.Gold[1] = 0;
            float start = Time.time;
            // The wait allows the mine's full production time plus 120 frames.
            host.RunUntil(() => mine.Payouts == 1, (int)(mine.ProductionSeconds * 60f) + 120, "the mine's first payout");
            Assert.True(mine.GoldGranted > 0);
            // The expected gold is the elapsed time divided by 2.8, times the match's gold
            // multiplier, plus the mine's payout, to one decimal place.
            Assert.Equal((Time.time - start) / 2.8 * match.GoldMultiplier + mine.GoldGranted, match.Gold[1], 1);
        }

        [Fact]
        public void MummyCoffinGrabsAnEnemyDrainsItAndFallsOpenOnDeath()
        {
            (Unit coffin, Unit squire) = Pair("Mummy Coffin");
            ArenaMummyCoffin grab = coffin.GetComponent<ArenaMummyCoffin>();
            // The coffin must reach the Trapped phase within 300 frames with the Squire as its
            // target.
            host.RunUntil(() => grab.State == ArenaMummyCoffinRules.Phase.Trapped, 300, "the squire trapped");
            Assert.Equal(squire, grab.Target);
            Assert.True(ArenaMummyCaptive.Is(squire));
            float health = squire.data.health;
            Seconds(2f);
            // 2 s of trapping must lower the Squire's health and show delivered damage.
            Assert.True(squire.data.health < health && grab.DamageDelivered > 0);
            coffin.data.healthHandler.Die();
            // Killing the coffin must free the captive; the wait ends when a falling coffin opens
            // or the Squire is already free.
            host.RunUntil(() => ArenaMummyCoffinFall.Active.Any(f => f.Released) || !ArenaMummyCaptive.Is(squire), 600, "the coffin fallen open");
            Seconds(1f);
            Assert.False(ArenaMummyCaptive.Is(squire));
            // The Squire is released alive, not killed with the coffin.
            Assert.False(squire.data.Dead);
        }

        [Fact]
        public void MysteriousBarrelsBurstAtAThirdOfHealthLostAndReleaseAHalfling()
        {
            var log = host.LogFromNow();
            Unit barrels = Pair("Mysterious Barrels").building;
            // 70 damage must set off exactly one burst.
            barrels.data.healthHandler.TakeDamage(70f, Vector3.forward);
            host.RunUntil(() => barrels.GetComponent<ArenaMysteriousBarrels>().Released == 1, 120, "a barrel burst");
            // A live unit with the Halfling's id must appear after the burst.
            host.RunUntil(() => Object.FindObjectsOfType<Unit>().Any(u => u.unitBlueprint && u.unitBlueprint.Entity.GUID == ArenaMysteriousBarrelsHalfling.Id && !u.data.Dead), 120, "the Halfling released");
            // No failure to spawn the saved Halfling may be logged.
            Assert.DoesNotContain(log(), l => l.Contains("could not release its saved Halfling"));
        }

        [Fact]
        public void SoulEaterBeamsDrainTwoEnemiesInRange()
        {
            var log = host.LogFromNow();
            (Unit shrine, Unit squire) = Pair("Soul Eater");
            ArenaNecromancy beams = shrine.GetComponent<ArenaNecromancy>();
            host.RunUntil(() => beams.DamageDelivered > 0, 300, "the beam's drain");
            Assert.Equal(squire, beams.Target);
            Seconds(1f);
            // The Squire's lost health must equal the beam's delivered damage, so nothing else
            // hurt it.
            Assert.Equal(squire.data.maxHealth - (float)beams.DamageDelivered, squire.data.health, 1);
            // A second enemy in range takes the second beam.
            Unit second = Play(ToMatch(), 0, "R. Squire", shrine.transform.position + new Vector3(-1.6f, 0f, -1.5f));
            // Both beams must be held, the second on the new Squire, which must be losing health.
            host.RunUntil(() => beams.TargetCount == 2 && beams.SecondaryTarget == second && second.data.health < second.data.maxHealth, 300, "the second beam's drain");
            Assert.DoesNotContain(log(), l => l.Contains("Exception"));
        }

        [Fact]
        public void ATroopPathsAroundABuildingInItsWayToAnEnemyBuilding()
        {
            ArenaSession session = ToMatch();
            (Unit mine, Unit first) = Pair("Gold Mine", 6f, -4.5f);
            first.data.healthHandler.Die();
            // Red's Forge is placed between red's new Squire and the mine, so the Squire must go
            // around it.
            Unit forge = Play(session, 0, "Squire Forge", new Vector3(-5f, 12f, -6.5f));
            Unit squire = Play(session, 0, "R. Squire", new Vector3(-8f, 12f, -5.5f));
            Assert.True(ArenaBuildingObstacles.TryBounds(forge, out Bounds box));
            bool routed = false;
            host.RunUntil(() =>
            {
                Vector3 at = squire.data.mainRig.position;
                // Each frame the Squire's ground position is checked at the box's height, so it
                // must never stand inside the Forge's footprint.
                Assert.False(box.Contains(new Vector3(at.x, box.center.y, at.z)), "the squire walked into the forge at " + at);
                routed |= ArenaBuildingNavigation.UsingRoute(squire);
                // The wait ends once the Squire targets the mine and has passed x = 2.
                return squire.data.targetData == mine.data && at.x > 2f;
            }, 900, "the squire over the bridge to the mine");
            // At least once during the walk, the Squire must have been on a route around the
            // building.
            Assert.True(routed);
        }
    }
}
