using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    [Collection("host")]
    public sealed class ArenaMatchTowerTests
    {
        private readonly HostFixture host;
        public ArenaMatchTowerTests(HostFixture host) { this.host = host; }

        /// <summary>A hit wakes a king; a princess tower at 43% shows its first damage stage, its bar numbers and a damage number
        /// copied for the second split view (the lobby's clicks played the game's UI click), at 23% its second stage; once it falls,
        /// red places a troop in the opened pocket, the blue king's cannon shoots it dead, and the corpse stands, sinks and is removed.</summary>
        [Fact]
        public void KingsWakeTowersBreakInStagesTheCannonKillsAndCorpsesSink()
        {
            Arena.SaveDecks(new[] { "-2_7", "-2_8", "-2_4", "-2_1", "-2_2", "-2_3", "-2_5", "-2_6" }); // eight troops
            ArenaMatchRules match = ArenaMatchTests.StartMatch(host);
            ArenaSession session = ArenaSession.Current;
            ArenaTower[] towers = UnityEngine.Object.FindObjectsOfType<ArenaTower>();
            ArenaTower Tower(int index) => towers.First(t => t.Index == index);
            Tower(0).Unit.data.healthHandler.TakeDamage(10f, Vector3.forward);
            host.Run.RunFrames(2);
            Assert.True(Tower(0).KingActivated, "a hit wakes the red king");
            Assert.False(Tower(3).KingActivated);

            ArenaTower princess = Tower(4);
            princess.Unit.data.healthHandler.TakeDamage(1000f, Vector3.forward);
            host.Run.RunFrames(3);
            Renderer Part(string suffix) => princess.Visual.GetComponentsInChildren<Renderer>(true).First(r => r.name == princess.Visual.name + suffix);
            Assert.True(Part("_Broken0").enabled && !Part("").enabled && !Part("_Broken1").enabled, "the first damage stage");
            Assert.Equal("750 / 1750", ArenaHealthbarFacing.Bars[princess.Unit].GetComponentsInChildren<TextMeshProUGUI>(true).First(t => t.name == "Arena tower health numbers").text);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<TextMeshPro>(), t => t.name == "Arena blue damage number" && t.gameObject.layer == 31 && t.text == "1000");
            Assert.Contains(GameObject.Find("MelneRen UI sounds").GetComponentsInChildren<AudioSource>(), v => v.clip && v.clip.name == "UI Click");
            princess.Unit.data.healthHandler.TakeDamage(350f, Vector3.forward);
            host.RunUntil(() => Part("_Broken1").enabled && !Part("_Broken0").enabled && !Part("").enabled, 150, "the second damage stage once the first has played");

            princess.Unit.data.healthHandler.TakeDamage(1000f, Vector3.forward);
            host.Run.RunFrames(2);
            Assert.True(princess.Destroyed && Tower(3).KingActivated);
            UnitBlueprint card = ArenaMatchTests.CardFirst(host, match, session);
            Vector3 pocket = session.CameraForSide(0).WorldToScreenPoint(new Vector3(9f, 12.1f, 3f));
            ArenaMatchTests.Place(host, 1, (int)pocket.x - 20, (int)pocket.y);
            var log = host.LogFromNow();
            Unit troop = ArenaMatchTests.Field<List<Unit>>(session, "spawned").Last(u => u && u.Team == Team.Red);
            Assert.True(troop.name == card.Name && troop.data.mainRig.position.x > 5f, "placed in the opened pocket");
            ArenaKingCannon cannon = Tower(3).GetComponent<ArenaKingCannon>();
            host.RunUntil(() => troop.data.Dead, 1200, "the troop's death");
            Assert.True(cannon.Shots > 0);
            Assert.Contains(log(), l => l.Contains("Unit hit: " + troop.name + " (Red) took 50 from Club (Blue)"));
            Assert.True(troop.GetComponent<ArenaCorpseSink>());
            float y = troop.transform.position.y;
            host.Run.RunFrames(120);
            Assert.Equal(y, troop.transform.position.y, 3);
            host.RunUntil(() => troop.transform.position.y < y - 0.5f, 200, "the corpse sinking");
            host.RunUntil(() => !troop, 200, "the sunk corpse's removal");
            Arena.SaveDecks(null);
        }

        /// <summary>An R. Healer (its saved unit asks for the most hurt friend) stands while red's only hurt friend is its princess
        /// tower; then, of a knight at 200/500 and a nearer shieldbearer at 200/300 (both still landing), it takes the knight and its
        /// staff's orb mends it.</summary>
        [Fact]
        public void AHealerMendsItsMostHurtTroopAndNeverItsTower()
        {
            Arena.SaveDecks(new[] { "-2_9", "-2_8", "-2_4", "-2_1", "-2_2", "-2_3", "-2_5", "-2_6" }); // R. Healer, R. Knight, R. Shieldbearer, ...
            ArenaMatchRules match = ArenaMatchTests.StartMatch(host);
            ArenaSession session = ArenaSession.Current;
            Unit PlaceAt(int card, float x, float z, float damage)
            {
                match.Gold[0] = 10;
                ArenaMatchTests.CardFirst(host, match, session, card);
                Vector3 at = session.CameraForSide(0).WorldToScreenPoint(new Vector3(x, 12.1f, z));
                ArenaMatchTests.Place(host, 1, (int)at.x - 20, (int)at.y);
                Unit placed = ArenaMatchTests.Field<List<Unit>>(session, "spawned").Last(u => u && u.Team == Team.Red);
                placed.data.healthHandler.TakeDamage(damage, Vector3.forward);
                return placed;
            }
            Unit tower = UnityEngine.Object.FindObjectsOfType<ArenaTower>().First(t => t.Index == 1).Unit;
            tower.data.healthHandler.TakeDamage(1000f, Vector3.forward); // red's north princess tower, 4.9 m from the healer
            Unit healer = PlaceAt(0, -6f, 3f, 0f);
            for (int i = 0; i < 90; i++) { host.Run.RunFrames(1); Assert.False(healer.data.targetData, "the hurt tower is no target"); }
            var log = host.LogFromNow();
            Unit knight = PlaceAt(1, -6f, 6.5f, 300f), shieldbearer = PlaceAt(2, -4f, 3f, 100f);
            host.RunUntil(() => knight.data.health > 200f, 60, "the knight mended");
            Assert.True(healer.data.targetData == knight.data && shieldbearer.data.health == 200f);
            Assert.Contains(log(), l => l.Contains("Unit hit: R. Knight (Red) took -20 from R. Healer (Red), health 220/500"));
            Arena.SaveDecks(null);
        }
    }
}
