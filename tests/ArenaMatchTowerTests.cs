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
        /// copied for the second split view (the lobby's clicks played the game's UI click); once it falls, red places a troop in the
        /// opened pocket, the blue king's cannon shoots it dead, and the corpse stands, sinks and is removed. Meanwhile a placed
        /// R. Healer, whose nearest enemy is a tower, never takes it as its target.</summary>
        [Fact]
        public void KingsWakeTowersBreakInStagesTheCannonKillsAndCorpsesSinkWhileAHealerIgnoresTowers()
        {
            Arena.SaveDecks(new[] { "-2_9", "-2_8", "-2_4", "-2_1", "-2_2", "-2_3", "-2_5", "-2_6" }); // R. Healer and seven troops
            ArenaMatchRules match = ArenaMatchTests.StartMatch(host);
            ArenaSession session = ArenaSession.Current;
            ArenaMatchTests.CardFirst(host, match, session, 0);
            ArenaMatchTests.Place(host, 1, 300);
            Unit healer = ArenaMatchTests.Field<List<Unit>>(session, "spawned").Last(u => u && u.Team == Team.Red);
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

            princess.Unit.data.healthHandler.TakeDamage(1000f, Vector3.forward);
            host.Run.RunFrames(2);
            Assert.True(princess.Destroyed && Tower(3).KingActivated);
            match.Gold[0] = 10; // the healer took red's gold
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
            Assert.True(healer.name == "R. Healer" && ArenaHealingWeapons.HasHealingAttack(healer) && !healer.data.targetData, "a healer never targets the tower");
            Arena.SaveDecks(null);
        }
    }
}
