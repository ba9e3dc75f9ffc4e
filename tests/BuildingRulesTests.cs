/*
 * Unit tests for the pure rule types behind building cards: health decay, barrel bursts, coffin
 * and beam drain clocks, the gold mine's payout clock and one-time content seeding. Each rule is
 * driven with fixed time steps and checked against totals worked out by hand, so no game is
 * running. The seeding test works in its own temporary folder and deletes it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MelneRenLocal;
using Xunit;

namespace Program.Tests
{
    /// <summary>The rules the building cards rest on: decay, burst thresholds, drain ticks, the production clock and one-time seeding.</summary>
    public sealed class BuildingRulesTests
    {
        [Fact]
        public void DecayIsAPercentOfMaxHealthOrAFixedRateAndStopsAtZero()
        {
            // Percent mode: 5 % of 200 max health is 10 a second, so 2 s leaves 180. Fixed mode
            // takes 5 a second, leaving 190.
            Assert.Equal(180f, BuildingRules.HealthAfter(200f, 200f, 5f, DecayMode.PercentMaxHealth, 2f));
            Assert.Equal(190f, BuildingRules.HealthAfter(200f, 200f, 5f, DecayMode.FixedHealth, 2f));
            // 500 % of 200 for 2 s would take 2000 from 10; health stops at 0 instead of going
            // negative.
            Assert.Equal(0f, BuildingRules.HealthAfter(10f, 200f, 500f, DecayMode.PercentMaxHealth, 2f));
            // A NaN rate changes nothing rather than poisoning health.
            Assert.Equal(200f, BuildingRules.HealthAfter(200f, 200f, float.NaN, DecayMode.PercentMaxHealth, 2f));
            // 150 is refused as a percent rate but accepted as a fixed rate of 150 health a
            // second.
            Assert.False(BuildingRules.TryRate("150", DecayMode.PercentMaxHealth, out _));
            Assert.True(BuildingRules.TryRate("150", DecayMode.FixedHealth, out float rate) && rate == 150f);
            // The saved option in the unit document: written, read back and clamped.
            string json = BuildingSave.Write("{\"m_name\":\"Forge\"}", new BuildingMovement { DecayKind = 1, DecayPerSecond = 3.5f });
            // DecayKind 1 written into the document reads back as FixedHealth with the same rate.
            Assert.True(BuildingSave.Read(json, out BuildingMovement movement));
            Assert.Equal((DecayMode.FixedHealth, 3.5f), (movement.Mode, movement.DecayPerSecond));
            // A cut-off document fails to read rather than yielding a default.
            Assert.False(BuildingSave.Read("{\"arenaLocalBuildingDecay\":", out _));
        }

        [Fact]
        public void BarrelsBurstOnceAtEachThirdOfHealth()
        {
            var progress = new ArenaMysteriousBarrelsRules.Progress();
            // 140 of 200 is still above the first threshold at two thirds (about 133.3), so
            // nothing bursts.
            Assert.Equal(0, progress.Observe(140, 200));
            // 133 is below two thirds, so one barrel bursts.
            Assert.Equal(1, progress.Observe(133, 200));
            // Healing back to full releases nothing and does not re-arm the barrel already burst.
            Assert.Equal(0, progress.Observe(200, 200));
            // 120 is still above one third (about 66.7), so no new burst.
            Assert.Equal(0, progress.Observe(120, 200));
            // Falling to 0 crosses the last two thresholds in one call and bursts both, for 3 in
            // all.
            Assert.Equal(2, progress.Observe(0, 200));
            Assert.Equal(3, progress.Released);
            var decay = new ArenaMysteriousBarrelsRules.DecayClock();
            float health = 200f;
            // 50 steps of 0.1 s is 5 s; at 2 % of 200 a second that is 4 a second, so 20 is lost,
            // ending at 180.
            for (int i = 0; i < 50; i++) health = decay.Advance(health, 200f, 2f, false, 0.1f);
            Assert.Equal(180f, health, 3);
        }

        [Fact]
        public void CoffinDrainsInWholeIntervalsOnceTrapped()
        {
            var clock = new ArenaMummyCoffinRules.Clock(0.6, 0.45, 0.5, 1.0, 0.6);
            // Start succeeds only once; a second call reports the clock already running.
            Assert.True(clock.Start());
            Assert.False(clock.Start());
            double ticks = 0;
            // 100 steps of 0.05 s drive the clock through 5 s and sum the drain ticks it returns.
            for (int i = 0; i < 100; i++) ticks += clock.Advance(0.05);
            Assert.Equal(ArenaMummyCoffinRules.Phase.Trapped, clock.State);
            Assert.True(clock.TrappedSeconds > 2 && clock.TrappedSeconds < 4);
            // Ticks count only whole trapped seconds, so the total is the floor of the trapped
            // time.
            Assert.Equal(Math.Floor(clock.TrappedSeconds), ticks);
            // 5 % of 400 for one tick is 20; a NaN tick count deals nothing.
            Assert.Equal(20, ArenaMummyCoffinRules.Damage(400, 5, 1));
            Assert.Equal(0, ArenaMummyCoffinRules.Damage(400, 5, double.NaN));
            // The constructor rejects a second argument of 0.01 with ArgumentException.
            Assert.Throws<ArgumentException>(() => new ArenaMummyCoffinRules.Clock(0.6, 0.01, 0.5, 1.0, 0.6));
        }

        [Fact]
        public void ShrineBeamsDrainTwoTargetsInPulses()
        {
            var attack = new ArenaNecromancyRules.DualAttack(0.8, 0.467, 0.2, 0.6);
            // A target id may hold only one beam, so the second beam cannot take target 11 but can
            // take 12.
            Assert.True(attack.Acquire(0, 11));
            Assert.False(attack.Acquire(1, 11));
            Assert.True(attack.Acquire(1, 12));
            double first = 0, second = 0;
            // 60 steps of 0.05 s is 3 s; each step's exposure is summed per beam.
            for (int i = 0; i < 60; i++) { var exposure = attack.Advance(0.05); first += exposure.For(0); second += exposure.For(1); }
            Assert.Equal(2, attack.Count);
            // Both beams must drain for the same time, between 1.4 and 1.8 s of the 3 s.
            Assert.True(first >= 1.4 && first <= 1.8 && first == second, "beams drained " + first + " and " + second + " s");
            // Drain time comes in whole pulses of 0.2 s, so the total divided by 0.2 has no
            // fraction.
            Assert.Equal(0, Math.Round(first / 0.2, 6) % 1);
            // 5 % of 220 for one unit of exposure is 11.
            Assert.Equal(11, ArenaNecromancyRules.Damage(220, 5, 1));
        }

        [Fact]
        public void GoldMineClockPaysEachPeriodAndStopsAtItsLifetime()
        {
            Assert.Equal(93d, ArenaGoldMineRules.Life(220f, ArenaGoldMineRules.DecayPercent, false));
            // A fixed decay of 2 a second empties 220 health in 110 s. A rate of 0 means the mine
            // never expires.
            Assert.Equal(110d, ArenaGoldMineRules.Life(220f, 2f, true));
            Assert.Equal(double.PositiveInfinity, ArenaGoldMineRules.Life(220f, 0f, false));
            var clock = new ArenaGoldMineRules.Clock();
            int paid = 0;
            // 93 * 50 + 100 steps of 0.02 s run 95 s, past the 93 s lifetime. With a 13 s period
            // that pays floor(93 / 13) = 7 times, and the clock reports expired.
            for (int i = 0; i < 93 * 50 + 100; i++) paid += clock.Advance(0.02, 13, 93);
            Assert.Equal(7, paid);
            Assert.True(clock.Expired);
            var halved = new ArenaGoldMineRules.Clock();
            // At a pace of 0.5, 13 s counts as 6.5 s, so the first call pays nothing and the
            // second completes the 13 s period.
            Assert.Equal(0, halved.Advance(13, 13, 93, true, 0.5));
            Assert.Equal(1, halved.Advance(13, 13, 93, true, 0.5));
            // With the flag false, even a full period pays nothing.
            Assert.Equal(0, new ArenaGoldMineRules.Clock().Advance(13, 13, 93, false));
        }

        [Fact]
        public void SeedingWritesOnceAndNeverOverwrites()
        {
            string root = Path.Combine(Path.GetTempPath(), "arena-seed-" + Guid.NewGuid().ToString("N"));
            string units = Path.Combine(root, "Units"), factions = Path.Combine(root, "Factions"), marker = Path.Combine(root, "marker"), addition = Path.Combine(root, "slingshot");
            byte[] Text(string s) => Encoding.UTF8.GetBytes(s);
            try
            {
                Directory.CreateDirectory(Path.Combine(units, "forge"));
                // A unit file the user already has must survive seeding untouched.
                File.WriteAllText(Path.Combine(units, "forge", "forge.unit"), "user's own");
                // The first seed writes the missing unit, faction and icon files and reports true.
                Assert.True(ArenaBuildingContentFiles.Seed(marker, units, factions, "forge", "bastion", "faction",
                    () => Text("forge"), () => Text("bastion"), () => Text("faction"), () => Text("icon1"), () => Text("icon2")));
                Assert.Equal("user's own", File.ReadAllText(Path.Combine(units, "forge", "forge.unit")));
                Assert.Equal("bastion", File.ReadAllText(Path.Combine(units, "bastion", "bastion.unit")));
                Assert.Equal("faction", File.ReadAllText(Path.Combine(factions, "faction", "faction.TABSFaction")));
                File.Delete(Path.Combine(units, "bastion", "bastion.unit"));
                // Once the marker exists, seeding reports false without calling any payload, even
                // one that throws, and does not restore the deleted unit file.
                Assert.False(ArenaBuildingContentFiles.Seed(marker, units, factions, "forge", "bastion", "faction",
                    () => throw new InvalidOperationException(), null, null, null, null));
                Assert.False(File.Exists(Path.Combine(units, "bastion", "bastion.unit")));
                // A payload that fails leaves no files and no marker behind.
                Assert.Throws<IOException>(() => ArenaBuildingContentFiles.SeedAddition(addition, units, factions, "slingshot", "faction",
                    () => Text("slingshot"), () => throw new IOException("no icon"), bytes => bytes));
                // Neither the addition's marker nor its unit folder is left after the icon payload
                // throws.
                Assert.False(File.Exists(addition) || Directory.Exists(Path.Combine(units, "slingshot")));
                // The addition migrates the faction in place and keeps the old bytes as a backup.
                Assert.True(ArenaBuildingContentFiles.SeedAddition(addition, units, factions, "slingshot", "faction",
                    () => Text("slingshot"), () => Text("icon3"), bytes => Text(Encoding.UTF8.GetString(bytes) + "+slingshot")));
                // The faction file is rewritten through the given transform, and the untouched
                // bytes are kept beside it with a ".before-slingshot" suffix.
                Assert.Equal("faction+slingshot", File.ReadAllText(Path.Combine(factions, "faction", "faction.TABSFaction")));
                Assert.Equal("faction", File.ReadAllText(Path.Combine(factions, "faction", "faction.TABSFaction.before-slingshot")));
                // The addition's marker stops a second run before any of the null payloads are
                // used.
                Assert.False(ArenaBuildingContentFiles.SeedAddition(addition, units, factions, "slingshot", "faction", null, null, null));
                // Writes go through temporary files, and none may be left anywhere under the root.
                Assert.Empty(Directory.GetFiles(root, "*.tmp", SearchOption.AllDirectories));
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
