/*
 * Tests the timing clocks and damage helpers that the spell casts rest on, using plain arithmetic
 * with no host. Each clock is built with its timing values and advanced in fixed steps. The test
 * counts how often it reports a tick, burst, hit or pulse, and checks derived times at their
 * boundaries. The class is not in the host collection, because nothing here touches the game.
 */
using System;
using System.Linq;
using Xunit;

namespace Program.Tests
{
    /// <summary>The clocks and damage rules the spell casts rest on.</summary>
    public sealed class SpellRulesTests
    {
        [Fact]
        public void CrownTowersTakeSixtyPercentOfSpellDamage()
        {
            // For example, 100 damage becomes 60 against a crown tower and stays 100 against
            // anything else.
            Assert.Equal(60f, ArenaSpellDamage.ForTarget(100f, true), 3);
            Assert.Equal(100f, ArenaSpellDamage.ForTarget(100f, false), 3);
        }

        [Fact]
        public void WhirlpoolTicksOnDeploymentThenEveryHalfSecondUntilItsWindowEnds()
        {
            var clock = new ArenaWhirlpoolClock(1f, 1f, 1.1f);
            Assert.Equal(0, clock.Advance(1f));
            // The second full second covers the first tick at 1.1 s and the next at 1.6 s, so that
            // step returns 2.
            Assert.Equal(2, clock.Advance(1f));
            int ticks = 2;
            while (!clock.Finished) ticks += clock.Advance(0.1f);
            // one tick at 1.1 s, then one each 0.5 s within the 5.1 s window
            Assert.Equal(11, ticks);
            Assert.Equal(40f, new ArenaWhirlpoolClock(2f, 1f).Damage);
            // With the last two values at zero, no tick happens even over 3 s.
            Assert.Equal(0, new ArenaWhirlpoolClock(1f, 0f, 0f).Advance(3f));
        }

        [Fact]
        public void BombBurstsOnceAfterDelayFallAndFuse()
        {
            var clock = new ArenaBombClock(1f, 1f, 1.3f);
            // The burst time is the sum of a 1.3 s delay, a 2.0 s fall and a fuse of about 1.733
            // s, which comes to about 5.033 s.
            Assert.Equal(1.3 + 2.0 + 1.7333333333333334, clock.Burst, 6);
            int bursts = 0;
            // At most 500 steps of 0.02 s, or 10 s, leaves room past the 5.033 s burst while still
            // stopping if the clock never finishes.
            for (int i = 0; i < 500 && !clock.Finished; i++) { clock.Advance(0.02f); if (clock.BurstThisStep) bursts++; }
            Assert.Equal(1, bursts);
            Assert.Equal(75f, clock.Damage);
            // attack speed 2 halves the fuse; a NaN delay falls back to the card default
            Assert.Equal(1.7333333333333334 / 2, new ArenaBombClock(1f, 2f, 0f).FuseSeconds, 6);
            Assert.Equal(1.3f, new ArenaBombClock(1f, 1f, float.NaN).Delay);
        }

        [Fact]
        public void BoulderSweepsWhileRollingAndSinksAtTheEnd()
        {
            var clock = new ArenaBoulderClock(10f, 5f, 60f, 1f);
            // With a 1 s wait and a speed of 5, the 10 units take 2 s, so the roll ends at 3.0 s.
            Assert.Equal(3.0, clock.End, 6);
            clock.Advance(0.5f);
            Assert.True(clock.Waiting);
            Assert.False(clock.SweptThisStep);
            clock.Advance(1f);
            Assert.True(clock.SweptThisStep);
            // After 1.5 s the boulder has rolled (1.5 − 1) × 5 = 2.5.
            Assert.Equal(2.5f, clock.Travel, 3);
            clock.Advance(2f);
            Assert.True(clock.EndedThisStep);
            // By 3.5 s the travel stops at the full 10 rather than 12.5.
            Assert.Equal(10f, clock.Travel, 3);
            Assert.True(ArenaBoulderRules.Swept(6f, 0f, 2f, 5f, 0f, 1f));
            // Only the first value changes between these two calls, so the sweep edge lies between
            // 6.0 and 6.1.
            Assert.False(ArenaBoulderRules.Swept(6.1f, 0f, 2f, 5f, 0f, 1f));
            Assert.Equal(0.95f, ArenaBoulderRules.SlowFactor(1.5f), 3);
            Assert.True(ArenaBoulderRules.Heavy(3f));
        }

        [Fact]
        public void LightningHitsOnceAfterItsFlight()
        {
            var clock = new ArenaLightningClock(14.688f, 1f, 1f, 0.5f);
            Assert.Equal(1.5, clock.Impact, 4);
            int hits = 0;
            // The loop is capped at 400 steps of 0.02 s, or 8 s, which is well past the 1.5 s
            // impact.
            for (int i = 0; i < 400 && !clock.Finished; i++) { clock.Advance(0.02f); if (clock.HitThisStep) hits++; }
            Assert.Equal(1, hits);
            Assert.Equal(0.18, ArenaLightningRules.Flight(0f, 1f), 6);
        }

        [Fact]
        public void OrbitalCannonDeliversEightPulsesAfterItsStrikeDelay()
        {
            var clock = new ArenaOrbitalClock(ArenaOrbitalRules.StrikeDelay, ArenaOrbitalRules.Interval, ArenaOrbitalRules.Pulses);
            Assert.Equal(0, clock.Advance(2.8f));
            // Nothing fires by 2.8 s and the first pulse comes by 2.9 s, so the strike delay lies
            // between the two.
            Assert.Equal(1, clock.Advance(0.1f));
            Assert.True(clock.Firing);
            // One long step returns all 7 remaining pulses at once, making 8 in total, and later
            // steps return 0.
            Assert.Equal(7, clock.Advance(10f));
            Assert.Equal(0, clock.Advance(10f));
            Assert.True(clock.Finished);
            // An interval of 0.01 s is rejected when the clock is built.
            Assert.Throws<ArgumentOutOfRangeException>(() => new ArenaOrbitalClock(1f, 0.01f, 8));
        }

        [Fact]
        public void RadioactiveZoneTicksFiveTimesAndDosesDouble()
        {
            var clock = new ArenaRadioactiveClock(1.3f, ArenaRadioactiveRules.Interval, ArenaRadioactiveRules.Ticks);
            int ticks = 0;
            // Steps of 1/60 s, capped at 1000 steps or about 16.7 s, must give exactly five ticks.
            for (int i = 0; i < 1000 && !clock.Finished; i++) ticks += clock.Advance(1f / 60f);
            Assert.Equal(5, ticks);
            // The dose stays 1 for the first three ticks, then doubles to 2 and 4, and it is
            // capped at 1024 by tick 13.
            Assert.Equal(new[] { 1, 1, 1, 2, 4, 1024, 1024 }, new[] { 1, 2, 3, 4, 5, 13, 20 }.Select(ArenaRadioactiveRules.Doses));
            Assert.Equal(0f, clock.Opacity(-1));
            Assert.Throws<ArgumentOutOfRangeException>(() => new ArenaRadioactiveClock(0f, 1f, 0));
        }

        [Fact]
        public void SolarPulseClockMeasuresTheSecondsBetweenPulses()
        {
            var clock = new ArenaSolarRateClock();
            // The first tick has no earlier pulse, so it returns 0. The next returns the 0.25 s
            // gap. After Stop, a tick starts counting again from 0.
            Assert.Equal(0f, clock.Tick(10f));
            Assert.Equal(0.25f, clock.Tick(10.25f), 4);
            clock.Stop();
            Assert.Equal(0f, clock.Tick(20f));
        }

        [Fact]
        public void SpellsArePlacedOnlyInsideTheArena()
        {
            Assert.True(ArenaSpellPlacementRules.Allows(24.7f, 0f, -13.2f));
            // 24.7 on the first coordinate is allowed and 24.8 is refused, so the edge lies
            // between them. A NaN coordinate is always refused.
            Assert.False(ArenaSpellPlacementRules.Allows(24.8f, 0f, 0f));
            Assert.False(ArenaSpellPlacementRules.Allows(0f, float.NaN, 0f));
        }
    }
}
