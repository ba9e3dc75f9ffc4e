using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DM;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Program.Tests
{
    /// <summary>Each spell card: registered through the content database, in the roster, and cast in a match by playing its card.</summary>
    [Collection("host")]
    public sealed class SpellCastTests
    {
        private readonly HostFixture host;
        public SpellCastTests(HostFixture host) { this.host = host; }

        // Red's saved deck: a Squire and the seven spells (shipped card ids -2_1, -2_20 .. -2_26).
        private static readonly string[] Deck = { "-2_1", "-2_20", "-2_21", "-2_22", "-2_23", "-2_24", "-2_25", "-2_26" };

        /// <summary>From wherever the game is, to a battle in which red's deck holds every spell.</summary>
        private static ArenaSession ToMatch(HostFixture host)
        {
            ArenaSession current = ArenaSession.Current;
            if (current && current.Ready && current.BotMatch.Playing && current.BotRoster.Entries.Count(e => ArenaSpellUnits.Is(e.Card.Unit)) == 7) return current;
            Arena.SaveDecks(Deck);
            Arena.PlayFromLobby(host, "spells-match.txt", 30f);
            ArenaSession session = ArenaSession.Current;
            host.RunUntil(() => ((ArenaMapMenu)typeof(ArenaSession).GetField("maps", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(session)).Open && session.Ready && !MelneRen.Loading, 1500, "the map menu");
            Arena.Play(host, "spells-match.txt", 30f);
            host.RunUntil(() => session.BotMatch.Playing, 300, "the spell match");
            return session;
        }

        /// <summary>Red plays the spell's card at the point: the card is cycled into red's hand, gold is topped up, then the card is played.</summary>
        private static bool Play(HostFixture host, ArenaSession session, Func<UnitBlueprint, bool> spell, Vector3 point)
        {
            ArenaMatchRules match = session.BotMatch;
            ArenaSpellSystem spells = session.GetComponent<ArenaSpellSystem>();
            for (int i = 0; i < 1200 && spells && spells.Count > 0; i++) host.Run.RunFrames(1);
            int card = Array.FindIndex(session.BotRoster.Entries, e => spell(e.Card.Unit));
            for (int i = 0; i < 8 && !Enumerable.Range(0, 4).Any(s => session.BotHandCard(0, s) == card); i++) match.Cycles[0].Play(0);
            int slot = Enumerable.Range(0, 4).First(s => session.BotHandCard(0, s) == card);
            match.GrantIncome(0, 10);
            return session.BotPlay(0, slot, point, out _, out _);
        }

        private static UnitBlueprint Registered(DatabaseID template, Func<UnitBlueprint, bool> spell, ArenaSession session)
        {
            UnitBlueprint blueprint = ContentDatabase.Instance().GetUnitBlueprint(template);
            Assert.True(spell(blueprint));
            Assert.Contains(session.BotRoster.Entries, e => spell(e.Card.Unit));
            return blueprint;
        }

        private static bool Whirlpool(UnitBlueprint blueprint) => ArenaSpellUnits.Is(blueprint) && blueprint.UnitBase.GetComponent<ArenaSpellBody>().Kind == 0;

        private static ArenaTower Tower(ArenaSession session, int index) => session.Towers.First(t => t.Index == index);

        /// <summary>A blue Squire standing at the point, spawned as a placed card is.</summary>
        private static Unit Enemy(ArenaSession session, Vector3 point)
        {
            UnitBlueprint squire = session.BotRoster.Entries.First(e => e.Card.Unit.Name == "R. Squire").Card.Unit;
            squire.Spawn(ArenaSpellPlacement.Floor(point) + Vector3.up * 0.1f, Quaternion.Euler(0f, -90f, 0f), Team.Blue, out Unit unit, 1f, false, true);
            SceneManager.MoveGameObjectToScene(unit.gameObject, session.gameObject.scene);
            unit.UnfreezeBody();
            return unit;
        }

        /// <summary>Runs until the tower has lost health or the frames run out; returns what it lost.</summary>
        private float Hurt(ArenaTower tower, int frames)
        {
            float before = tower.Unit.data.health;
            for (int i = 0; i < frames && tower.Unit.data.health >= before; i++) host.Run.RunFrames(1);
            return before - tower.Unit.data.health;
        }

        [Fact]
        public void WhirlpoolHoldsAndDamagesATroopAndLessTheCrownTower()
        {
            ArenaSession session = ToMatch(host);
            Registered(ArenaSpellUnits.TemplateId, Whirlpool, session);
            ArenaTower tower = Tower(session, 4);
            Vector3 center = tower.GroundPosition + Vector3.left * 1.5f;
            Assert.True(Play(host, session, Whirlpool, center));
            // 20 a tick (the first as the pull starts), 60% on a crown tower
            Assert.Equal(12f, Hurt(tower, 300), 2);
            Unit enemy = Enemy(session, center + Vector3.back * 1.5f);
            host.Run.RunFrames(45);
            // the troop takes the next tick whole and is held in the pull instead of walking off
            Assert.Equal(20f, enemy.data.maxHealth - enemy.data.health, 2);
            Assert.True(Vector3.Distance(enemy.data.mainRig.position, center) < 3.3f);
        }

        [Fact]
        public void BoulderRollsDownItsLaneIntoTheCrownTower()
        {
            ArenaSession session = ToMatch(host);
            Registered(ArenaBoulderUnits.TemplateId, ArenaBoulderUnits.Is, session);
            ArenaTower tower = Tower(session, 4);
            Assert.True(Play(host, session, ArenaBoulderUnits.Is, new Vector3(-3.2f, 12f, 7.27f)));
            // 60 a hit, 60% on a crown tower
            Assert.Equal(36f, Hurt(tower, 600), 2);
        }

        [Fact]
        public void BombBlastsTheEnemyUnderIt()
        {
            ArenaSession session = ToMatch(host);
            Registered(ArenaBombUnits.TemplateId, ArenaBombUnits.Is, session);
            Vector3 point = new Vector3(-9.8f, 12f, -3f);
            Assert.True(Play(host, session, ArenaBombUnits.Is, point));
            ArenaBombClock clock = session.GetComponent<ArenaSpellSystem>().Casts.Last().Bomb.Clock;
            // The enemy steps in just before the fuse burns down: placed earlier, it would walk off during the fall.
            host.RunUntil(() => clock.Elapsed > clock.Burst - 0.2, 400, "the burning fuse");
            Unit enemy = Enemy(session, point + Vector3.right * 0.8f);
            host.RunUntil(() => clock.Elapsed > clock.Burst - 0.02, 30, "the last fuse step");
            float before = enemy.data.health;
            host.RunUntil(() => clock.Exploded, 3, "the bomb's blast");
            Assert.Equal(75f, before - enemy.data.health, 2);
        }

        [Fact]
        public void LightningBallStrikesTheCrownTower()
        {
            ArenaSession session = ToMatch(host);
            Registered(ArenaLightningUnits.TemplateId, ArenaLightningUnits.Is, session);
            ArenaTower tower = Tower(session, 5);
            Assert.True(Play(host, session, ArenaLightningUnits.Is, tower.GroundPosition));
            Assert.Equal(180f, Hurt(tower, 400), 2);
        }

        [Fact]
        public void RadioactiveZoneTicksOnTheCrownTowerAndMarksIt()
        {
            ArenaSession session = ToMatch(host);
            Registered(ArenaRadioactiveUnits.TemplateId, ArenaRadioactiveUnits.Is, session);
            ArenaTower tower = Tower(session, 4);
            Assert.True(Play(host, session, ArenaRadioactiveUnits.Is, tower.GroundPosition));
            Assert.Equal(6f, Hurt(tower, 600), 2);
            Assert.NotNull(tower.Unit.GetComponent<ArenaRadioactiveStatus>());
            // a troop that steps in takes the next tick (10) whole and a potion dose
            host.Run.RunFrames(50);
            Unit enemy = Enemy(session, tower.GroundPosition + Vector3.back * 2f);
            host.Run.RunFrames(15);
            Assert.Equal(10f, enemy.data.maxHealth - enemy.data.health, 2);
            Assert.NotNull(enemy.GetComponentInChildren<PotionEffect>());
        }

        [Fact]
        public void SolarMaelstromBlastsTheCrownTower()
        {
            ArenaSession session = ToMatch(host);
            Registered(ArenaSolarUnits.TemplateId, ArenaSolarUnits.Is, session);
            ArenaTower tower = Tower(session, 5);
            Assert.True(Play(host, session, ArenaSolarUnits.Is, tower.GroundPosition));
            Assert.True(Hurt(tower, 400) > 0f);
        }

        [Fact]
        public void OrbitalCannonPulsesOnTheCrownTower()
        {
            ArenaSession session = ToMatch(host);
            Registered(ArenaOrbitalUnits.TemplateId, ArenaOrbitalUnits.Is, session);
            ArenaTower tower = Tower(session, 3);
            Assert.True(Play(host, session, ArenaOrbitalUnits.Is, tower.GroundPosition));
            // 60 a pulse, 60% on a crown tower
            Assert.Equal(36f, Hurt(tower, 400), 2);
        }
    }
}
