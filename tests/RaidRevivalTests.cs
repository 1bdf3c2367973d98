/*
 * Drives raids, the night-sealed dungeon, test dummies, death, revival and the final fight through
 * the host, reading console, log and screen lines from its output. All runs share one seed. Tests
 * that need a dummy call WorldWithDummy to create and save a world with one, then reload that save
 * and move relative to the dummy's saved x and z.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Muckheim.Tests
{
    // Night raids, dungeon curfew, test dummies, death and revival, the final fight: through the host.
    public class RaidRevivalTests
    {
        private const string Args = "--seed a1 --save ";

        /// <summary>
        /// Collects the distances of Greyling and Greydwarf lines in /look output, keeping only
        /// those farther than 10 m.
        /// </summary>
        private static float[] RaidMobs(string part) => Regex.Matches(part, @"^(Greyling|Greydwarf) at ([\d.]+) m:", RegexOptions.Multiline)
            .Select(m => HostProcess.Float(m.Groups[2].Value)).Where(d => d > 10f).ToArray();

        /// <summary>
        /// Writes at most two decimals with a period, so goto commands read the same in any
        /// culture.
        /// </summary>
        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        // Phase one: a new world with a dummy in front of the player; returns the save root and the dummy's x and z.
        private static (string save, float x, float z) WorldWithDummy()
        {
            string save = HostProcess.NewSaveRoot();
            // Spawning the dummy and quitting saves the world with it. The spawn line gives its x
            // and z, skipping the height.
            string output = HostProcess.Run(Args + save, "/start", "/wait 3", "dummy", "/quit");
            Match m = Regex.Match(output, @"Spawned a test dummy at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
            Assert.True(m.Success, output);
            return (save, HostProcess.Float(m.Groups[1].Value), HostProcess.Float(m.Groups[2].Value));
        }

        [Fact]
        public void NightRaidRampsUpBringsTheBossAndWaterMobsAtSea()
        {
            // Splitting on the position lines separates the snapshots. parts[1] is the look 6 s
            // into the first raid, parts[2] is the look 215 s later, and parts[3] is everything
            // after the goto out to 1150, 0.
            string output = HostProcess.Run(Args + HostProcess.NewSaveRoot(), "/start", "/wait 3", "startraid", "/wait 6", "pos",
                "/look 200", "pos", "/wait 215", "/look 200", "pos", "startraid", "/wait 6", "startraid", "/wait 6",
                "goto 1150 0", "/wait 4", "startraid", "/wait 8", "/look 200", "/quit");
            string[] parts = output.Split("[Console] Player position");
            Assert.Contains("[Console] Advanced time to day 1; the raid will start when night arrives.", output);
            Assert.Contains("Night 1 (tier 0): 1 player(s).", output);
            Assert.Contains("[HUD] The forest stirs. Greydwarfs are coming!", output);
            Assert.Contains("Raid: 2 mob(s) per player", output);
            // Only one raider is farther than 10 m on night 1; the later look counts every
            // Greyling or Greydwarf line.
            Assert.Single(RaidMobs(parts[1]));
            Assert.Equal(2, Regex.Matches(parts[2], @"^(Greyling|Greydwarf) at", RegexOptions.Multiline).Count);
            Assert.Contains("Night 3 (tier 0, boss night)", output);
            Assert.Contains("[HUD] Eikthyr answers the night. The boss is coming!", output);
            Assert.Contains("Boss Eikthyr spawned at", output);
            Assert.Contains("is at sea; spawning water mobs.", parts[3]);
            Assert.Matches(@"(?m)^Serpent at [\d.]+ m:", parts[3]);
        }

        [Fact] // startraid's refusal while a time skip runs
        public void StartRaidIsRefusedWhileTheNightIsSkipped()
        {
            // /sleep starts skipping the night, which the first startraid runs into.
            string output = HostProcess.Run(Args + HostProcess.NewSaveRoot(), "/start", "/wait 1", "/sleep", "startraid", "/wait 13", "startraid", "/quit");
            Assert.Contains("Cannot start a raid while another time skip is in progress.", output);
            Assert.Contains("Advanced time to day", output);
        }

        [Fact]
        public void DungeonIsSealedAtNightAndCastsThePlayerOut()
        {
            string save = HostProcess.NewSaveRoot();
            // The first run only finds a Crypt2; the second reuses the save, so the crypt is in
            // the same place.
            Match m = Regex.Match(HostProcess.Run(Args + save, "/start", "/wait 2", "/locations Crypt2", "/quit"), @"Crypt2 at ([-\d]+) ([-\d]+)");
            Assert.True(m.Success);
            // The night from startraid keeps the entrance shut, and 300 s of skipped time opens
            // it. The second startraid then throws the player out between the two position checks.
            string output = HostProcess.Run(Args + save, "/start", "/wait 2", $"goto {m.Groups[1].Value} {m.Groups[2].Value}", "/wait 4",
                "startraid", "/wait 3", "/interact Entrance", "skiptime 300", "/wait 1", "/interact Entrance", "/wait 3", "pos",
                "startraid", "/wait 5", "pos", "/quit");
            Assert.Contains("[HUD] The dungeon is sealed at night.", output);
            Assert.Matches(@"Interact Entrance at [\d.]+ m: False[\s\S]*Interact Entrance at [\d.]+ m: True", output);
            Assert.Contains("[HUD] Night falls. The dungeon casts you out!", output);
            float[] ys = Regex.Matches(output, @"Player position \(X,Y,Z\): \([-\d.]+, ([-\d.]+),").Select(p => HostProcess.Float(p.Groups[1].Value)).ToArray();
            // Heights above 3000 count as inside the dungeon.
            Assert.True(ys[^2] > 3000f && ys[^1] < 3000f, string.Join(", ", ys));
        }

        [Fact]
        public void DummyDiesWithoutCoinsIsRevivedAndDrawsTheRaidAlone()
        {
            var (save, x, z) = WorldWithDummy();
            // The revive fails before the dummy is dead; two hits kill it, and 32 s beside it
            // cover the 30 s countdown. Killing the player after startraid leaves the revived
            // dummy to draw the raid alone.
            string output = HostProcess.Run(Args + save, "/start", "/wait 2", "dummy revive", "/attack 30", "/attack 30",
                $"goto {F(x)} {F(z - 1f)}", "/wait 32", "/screen", "/wait 4", "startraid", "/hurt 1000", "/wait 6", "/look 200", "/quit");
            Assert.Contains("[Console] Dummy revive failed: no dead test dummy found.", output);
            Assert.Matches(@"Status: Reviving Test dummy - \d seconds remaining, stay by the grave", HostProcess.Screens(output)[0]);
            Assert.Contains("Test dummy died. Revival countdown: 30 seconds.", output);
            Assert.DoesNotContain("Gold drop", output);
            Assert.Contains("Test dummy was revived.", output);
            Assert.Contains("Night 1 (tier 0): 1 player(s).", output);
            float[] mobs = RaidMobs(output);
            Assert.Single(mobs);
            Assert.InRange(mobs[0], 26.5f, 153.5f);
        }

        [Fact]
        public void DeadPlayerWaitsIsRevivedAtTheGraveAndAllDeadIsGameOver()
        {
            var (save, x, z) = WorldWithDummy();
            // The player dies 1 m from the dummy and must be back beside it 45 s later. The second
            // death ends in the respawn command, and the last /attack kills the dummy before the
            // player's final death, leaving nobody alive.
            string output = HostProcess.Run(Args + save, "/start", "/wait 2", "buffchest coins 50", $"goto {F(x)} {F(z - 1f)}", "/wait 3",
                "/hurt 1000", "/wait 1", "/interact Player_tombstone", "/look", "/screen", "/wait 45", "pos",
                "/hurt 1000", "/wait 1", "respawn", "/wait 12", "skiptime 480", "/wait 3", "/hurt 1000", "/wait 1", "respawn", "/wait 12",
                "/attack 1000", "/hurt 1000", "/wait 2", "/quit");
            Assert.Contains("Player_tombstone contains: (empty)", output);
            // The 50 coins land on the ground rather than in the grave.
            Assert.Matches(@"(?m)^Coins at [\d.]+ m: Coins x50", output);
            Assert.Contains("Status: Waiting for revival / 29 seconds remaining", output);
            Assert.Contains("[Info   :Muckheim] Waiting for revival at the grave.", output);
            Assert.Contains("Viking was revived.", output);
            Assert.Contains("Viking respawned at their grave.", output);
            Match p = Regex.Match(output, @"Player position \(X,Y,Z\): \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
            Assert.InRange(HostProcess.Float(p.Groups[1].Value), x - 1f, x + 1f);
            Assert.InRange(HostProcess.Float(p.Groups[2].Value), z - 2f, z);
            Assert.Contains("Viking died. Revival countdown: 60 seconds.", output);
            Assert.Contains("[Console] Respawn authorized. Loading your grave location.", output);
            // The third death adds 30 to the 60, less 10 for each sunrise since the second (skiptime makes one at least).
            string between = output.Split("Revival countdown: 60 seconds.")[1];
            // Adds up every sunrise applied between the second and third deaths; one sunrise gives
            // 90 - 10 = 80 s.
            int sunrises = Regex.Matches(between.Split("Viking died.")[0], @"Applied (\d+) sunrise").Sum(s => int.Parse(s.Groups[1].Value));
            Assert.True(sunrises >= 1);
            Assert.Contains($"Viking died. Revival countdown: {90 - 10 * sunrises} seconds.", between);
            Assert.Contains("Game over: no living participants remain online.", output);
        }

        [Fact]
        public void FinalBossAtTheStartPointWinsTheRun()
        {
            // The skipped time comes before the player reaches 0, 0, where the final fight starts.
            string output = HostProcess.Run(Args + HostProcess.NewSaveRoot(), "/start", "/wait 3", "skiptime 1950", "/wait 2", "goto 0 0",
                "/wait 20", "/attack 100000", "/wait 2", "/screen", "/quit");
            Assert.Contains("[HUD] The final fight begins! / The Elder has come for you. Defeat it to win.", output);
            Match m = Regex.Match(output, @"Final fight started by player .*: gd_king \(level 1\) at .* with (\d+) of (\d+) health\.");
            Assert.True(m.Success, output);
            // Half of maximum health, compared with integer division; the shipped table's
            // boss_health_multiplier is 0.5.
            Assert.Equal(int.Parse(m.Groups[2].Value) / 2, int.Parse(m.Groups[1].Value));
            Assert.Matches(@"Hit gd_king for 100000 damage: health 0/\d+ \(dead\)", output);
            Assert.Contains("[HUD] Victory! / Deleting world in 30 seconds.", output);
            // The seconds are left open because the screen is taken after the countdown has begun.
            Assert.Matches(@"Screen:\s+HUD: Victory! / Deleting world in \d+ seconds\.", output);
        }
    }
}
