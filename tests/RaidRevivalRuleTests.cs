/*
 * Calls the raid and revival logic in-process: the raid table parser and its night schedule, raid
 * timing, the admin check for starting a raid, and RevivalParticipant's countdown. RaidTable keeps
 * its table in static state, so each test parses what it needs first. A rejected parse must leave
 * the last accepted table in place.
 */
using System;
using System.IO;
using Xunit;

namespace Muckheim.Tests
{
    // The rules under raids, test dummies, revival and the final fight: the raid table's parser and schedule, raid timing, revival rules.
    public class RaidRevivalRuleTests
    {
        static readonly string Shipped = HostProcess.PluginFile("RAID-TABLE.yaml");
        static void Parse(string text) => RaidTable.Parse(new StringReader(text));

        const string Lists = "raid: [{prefab: A, weight: 1}], water_raid: [{prefab: W, weight: 1}]";
        /// <summary>
        /// Tier 0 ramps from 1 to 4 mobs over three normal nights, tier 1 has a single normal
        /// night, and tier 2 has none.
        /// </summary>
        static readonly string Schedule = "stop_before_sunrise_seconds: 30\nmultiplayer_multiplier: 0.5\n" +
            "final_fight: {start_area_radius: 50, boss_health_multiplier: 1}\ntiers:\n" +
            "  - {nights_until_boss: 3, mobs_first_night: 1, mobs_last_night: 4, mobs_during_boss: 9, boss: B, " + Lists + "}\n" +
            "  - {nights_until_boss: 1, mobs_last_night: 5, mobs_during_boss: 0, boss: C, " + Lists + "}\n" +
            "  - {nights_until_boss: 0, mobs_during_boss: 7, boss: D, boss_level: 3, " + Lists + "}\n";

        [Theory]
        [InlineData("stop_before_sunrise_seconds: 30", "stop_before_sunrise_seconds: 0")]
        [InlineData("multiplayer_multiplier: 0.5", "")]
        [InlineData("  start_area_radius: 50", "  start_area_radius: 0")]
        [InlineData("    boss_level: 1", "    boss_level: 4")]
        [InlineData("        level: 2", "        level: 0")]
        [InlineData("tiers:", "stop_before_sunrise_seconds: 20\ntiers:")]
        public void ParseRejectsAnInvalidTableAndKeepsThePreviousOne(string find, string replace)
        {
            // Each edit breaks one rule: a zero sunrise margin, a missing multiplayer multiplier,
            // a zero start radius, boss level 4, mob level 0 or a duplicate key. The find texts
            // rely on the shipped file's exact indentation.
            InProcess.AssertEditRejected(Parse, Shipped, find, replace);
            // These are the shipped table's values, not Schedule's three tiers and multiplier of
            // 1.
            Assert.Equal(30f, RaidTable.StopBeforeSunriseSeconds);
            Assert.Equal(2, RaidTable.Tiers.Length);
            Assert.Equal(0.5f, RaidTable.FinalFight.BossHealthMultiplier);
        }

        /// <summary>
        /// With Schedule, day 2 gets 1 + (4 - 1) / 2 = 2.5 mobs, rounded to 2. Day 4 is tier 0's
        /// boss night, day 5 is tier 1's only normal night and day 6 is its boss night.
        /// </summary>
        [Theory]
        [InlineData(-5, 0, false, 1)]
        [InlineData(1, 0, false, 1)]
        [InlineData(2, 0, false, 2)] // 2.5 rounds to even
        [InlineData(3, 0, false, 4)]
        [InlineData(4, 0, true, 9)]
        [InlineData(5, 1, false, 5)] // a single normal night takes the last count
        [InlineData(6, 1, true, 0)]
        [InlineData(7, 2, true, 7)] // no normal nights: every night is a boss night
        [InlineData(100, 2, true, 7)] // the last tier repeats
        public void ForDayWalksTheTiersRampsTheCountsAndRepeatsTheLastTier(int day, int tier, bool boss, int mobs)
        {
            Parse(Schedule);
            RaidTable.Night night = RaidTable.ForDay(day);
            Assert.Equal((tier, boss, mobs), (night.TierIndex, night.IsBoss, night.Mobs));
        }

        /// <summary>
        /// With multiplier 0.5, 10 mobs for 3 players give 6 each and 6 mobs for 2 players give 4.
        /// A positive total gives at least 1, and a zero or negative one gives 0.
        /// </summary>
        [Theory]
        [InlineData(10, 1, 10)]
        [InlineData(10, 3, 6)]
        [InlineData(6, 2, 4)]
        [InlineData(1, 4, 1)]
        [InlineData(0, 3, 0)]
        [InlineData(-3, 1, 0)]
        public void MobsPerPlayerScalesTheTotalAndSplitsIt(int mobs, int players, int expected)
        {
            Parse(Schedule);
            Assert.Equal(expected, RaidTable.MobsPerPlayer(mobs, players));
        }

        /// <summary>
        /// With a 1000 s day, each result lies at the same offset into a day that is later than
        /// lastDay and after now. For example, at 2900 with day 1 raided, day 2's 2851 is already
        /// past, so the result is 3851.
        /// </summary>
        [Theory]
        [InlineData(2900, 1, 3851)]
        [InlineData(100, 0, 1851)]
        [InlineData(1900, 0, 2851)]
        [InlineData(500, 3, 4851)]
        public void NextRaidNeverRaidsADayTwiceOrInThePast(double now, int lastDay, double expected)
        {
            Assert.Equal(expected, RaidTime.NextRaidTime(now, 1000, lastDay), 6);
        }

        [Theory]
        [InlineData(false, true, true, "not ready")]
        [InlineData(true, false, true, "not ready")]
        [InlineData(true, true, false, "not a server admin")]
        [InlineData(true, true, true, "started")]
        public void StartRaidRequestChecksConnectionThenAdmin(bool server, bool ready, bool admin, string result)
        {
            int asked = 0, started = 0;
            // The counters show that the admin callback runs only when both checks pass, and the
            // start callback only after it returns true.
            string text = RaidCommandRequest.Execute(server, ready, () => { asked++; return admin; }, () => { started++; return "started"; });
            Assert.Contains(result, text);
            Assert.Equal(server && ready ? 1 : 0, asked);
            Assert.Equal(result == "started" ? 1 : 0, started);
        }

        [Fact]
        public void ParticipantCountsDownThenNeedsOneReviverForFiveSeconds()
        {
            // After the countdown, b arrives without gaining and then gains 1 s per tick. True on
            // the fifth tick shows that b listed twice counts once.
            var p = new RevivalParticipant<string>();
            p.Die();
            Assert.False(p.TryDie());
            Assert.Equal(30, p.RemainingSeconds);
            Assert.False(p.Update(29.5, new[] { "a" }));
            Assert.False(p.Update(2, new[] { "a" })); // ends the countdown; the rest is dropped
            Assert.False(p.Update(1, new[] { "a" })); // a new reviver gains nothing on its first tick
            for (int i = 0; i < 3; i++) Assert.False(p.Update(1, new[] { "a" }));
            Assert.False(p.Update(1, new[] { "b" })); // a left: its time is forgotten, b starts over
            for (int i = 0; i < 4; i++) Assert.False(p.Update(1, new[] { "b", "b" }));
            Assert.True(p.Update(1, new[] { "b" }));
            Assert.False(p.IsDead);
            Assert.Throws<InvalidOperationException>(() => p.Update(1, new string[0]));
        }

        [Fact]
        public void DeathsAddThirtySunrisesTakeTenAndACheatReviveKeepsTheDelay()
        {
            // The delay goes 30, then 60 after a second death, then 50 after a sunrise while the
            // running countdown stays 60, then 80. ReviveImmediately succeeds only while dead.
            var p = new RevivalParticipant<string>();
            p.Die();
            Assert.True(p.ReviveImmediately());
            Assert.False(p.ReviveImmediately());
            p.Die();
            Assert.Equal(60, p.DelaySeconds);
            p.Sunrise(1);
            Assert.Equal((50, 60.0), (p.DelaySeconds, p.RemainingSeconds));
            p.ReviveImmediately();
            p.Die();
            Assert.Equal((80, 80.0), (p.DelaySeconds, p.RemainingSeconds));
            var restored = RevivalParticipant<string>.Restore(80, true, true);
            Assert.Equal((true, 80.0), (restored.IsDead, restored.RemainingSeconds));
        }
    }
}
