/*
 * Runs the host with fresh saves and checks the printed lines for the length of a day, forsaken
 * power timing, the skill cap, carry capacity, menu logo swaps and suppressed achievements. Two
 * tests run the host twice on one save. One checks that world time survives a reload, and the
 * other edits the saved character file between the runs.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Muckheim.Tests
{
    /// <summary>Day/night, forsaken powers, skill cap, player capacity, achievements and logos.</summary>
    public class PlayerAndDayTests
    {
        [Fact]
        public void ANewWorldStartsAt544SecondsADayLasts480AndASavedWorldKeepsItsTime()
        {
            string save = HostProcess.NewSaveRoot();
            // Screens fall 0, 10, 410 and 490 s after start. With a 480 s day, 544 and 554 s lie
            // in day 1, 954 s is still day 1 but night again, and 1034 s is day 2.
            string output = HostProcess.Run("--save " + save + " --seed t2day", "/start", "/inspect _EnvMan", "/screen", "/wait 10",
                "/screen", "/wait 400", "/screen", "/wait 80", "/screen", "skiptime 1400", "/quit");

            Assert.Contains("EnvMan.m_dayLengthSec = 480", output);
            string[] screens = HostProcess.Screens(output);
            // The game's start time (2040 s at 1800 s a day) rescaled to 480 s a day: day 1, just before morning.
            Assert.Contains("World: day 1, night", screens[0]);
            Assert.Contains("World: day 1, day", screens[1]);
            Assert.Contains("World: day 1, night", screens[2]);
            Assert.Contains("World: day 2, day", screens[3]);
            // Expected time: the 544 s start plus 490 s waited plus 1400 s skipped, 2434 s, with
            // up to 3 s for the steps in between.
            double saved = HostProcess.Number(output, @"World saved \(.*net time ([\d.]+) \)");
            Assert.InRange(saved, 544 + 490 + 1400, 544 + 490 + 1400 + 3);

            // The reload gives no seed. The stored time is printed with one decimal, and 2434 /
            // 480 ≈ 5.07 puts the world in day 5.
            output = HostProcess.Run("--save " + save, "/start", "/screen", "/quit");
            Assert.Contains($"(net time {saved.ToString("0.0", CultureInfo.InvariantCulture)})", output);
            Assert.Contains("World: day 5,", HostProcess.Screens(output)[0]);
            // Quitting saves again within 2 s of the loaded time, so the clock resumed instead of
            // restarting.
            Assert.InRange(HostProcess.Number(output, @"World saved \(.*net time ([\d.]+) \)"), saved, saved + 2);
        }

        [Fact]
        public void AForsakenPowerLasts120SecondsAndItsCooldownIsCutTo420()
        {
            // The two screens come 119 s and 121 s after activation, on either side of the 120 s
            // effect.
            string output = HostProcess.Run("--save " + HostProcess.NewSaveRoot(),
                "/start", "/power GP_Eikthyr", "/wait 1", "/inspect Player", "/wait 118", "/screen", "/wait 2", "/screen", "/quit");

            Assert.Contains("Forsaken power buffs last 120 seconds (7 powers)", output);
            Assert.Contains("Forsaken power GP_Eikthyr active for 120 s, cooldown 1200 s", output);
            // Although the activation line reports 1200 s, the player's cooldown is at most 420.
            // The lower bound leaves room for it to count down during the waits before /inspect.
            float cooldown = HostProcess.Number(output, @"Player\.m_guardianPowerCooldown = ([\d.]+)");
            Assert.InRange(cooldown, 410f, 420f);
            string[] screens = HostProcess.Screens(output);
            Assert.Contains("Effect: Eikthyr", screens[0]);
            Assert.DoesNotContain("Effect: Eikthyr", screens[1]);
        }

        [Fact]
        public void SkillsRiseByUseAndCheatToTheConfiguredCapAndFactorAndRollsScaleAbove100()
        {
            // 300 unarmed hits at level 149 fill a third of the next level; 1000 reach the cap and go no further.
            string[] input = new[] { "/start", "raiseskill Swords 200", "raiseskill Unarmed 149", "dummy", "/wait 0.5" }
                .Concat(Enumerable.Repeat("/attack 0", 300)).Append("/skills").Concat(Enumerable.Repeat("/attack 0", 700)).Append("/skills").ToArray();
            string output = HostProcess.Run("--save " + HostProcess.NewSaveRoot(), input);
            Assert.Matches(@"Unarmed: level 149, .*, next level 33%", output);
            Assert.Matches(@"Unarmed: level 150, .*, next level 0%", output);

            // The cheat asks for 200 and is clamped to the same cap of 150 that Unarmed reaches by
            // use.
            Assert.Contains("Skill Swords = 150", output);
            Assert.Contains("Swords: level 150, factor 1.5, rolls 1.275..1.5", output);
            Assert.InRange(HostProcess.Number(output, @"Swords: level 150.*\(rolled ([\d.]+)\)"), 1.275f, 1.5f);
            Assert.Contains("Knives: level 0, factor 0, rolls 0.25..0.55", output);
        }

        [Fact]
        public void ANewCharacterCarriesTwiceTheWeightInFiveRows()
        {
            string output = HostProcess.Run("--save " + HostProcess.NewSaveRoot(), "/start", "/inspect Player", "/inventory", "/inspect _Hud", "/quit");

            Assert.Contains("Player.m_maxCarryWeight = 300", output);
            Assert.Contains("Inventory size: 8x5, 0 stacks, weight 0.0/600.0", output);
            Assert.Contains("InventoryGui.m_playerGridHeight = 5", output);

            // The character saved with 12 rows (its saved "4" made "12", the player data one byte longer) gets 9.
            string save = HostProcess.NewSaveRoot();
            HostProcess.Run("--save " + save, "/start", "/quit");
            string fch = Path.Combine(save, "Muckheim", "characters_local", "viking.fch");
            byte[] old = File.ReadAllBytes(fch);
            string text = Encoding.Latin1.GetString(old);
            // Finds the row setting stored as length-prefixed strings: a 7-character key, then a
            // 1-character value. Adding 8 moves at onto the value's length byte.
            int at = text.IndexOf("\u0007invrows\u00014", StringComparison.Ordinal) + 8;
            // This is the last offset before it whose 32-bit integer equals the count of bytes
            // after it, which is the length prefix covering the rest of the file.
            int length = Enumerable.Range(0, at).Last(i => BitConverter.ToInt32(old, i) == old.Length - i - 4);
            // Swaps the 1-character value for a 2-character one, so the data grows by one byte.
            byte[] bytes = Encoding.Latin1.GetBytes(text.Substring(0, at) + "\u000212" + text.Substring(at + 2));
            // The new prefix is the old remainder, old.Length - length - 4, plus that one byte.
            BitConverter.GetBytes(old.Length - length - 3).CopyTo(bytes, length);
            File.WriteAllBytes(fch, bytes);
            output = HostProcess.Run("--save " + save, "/start", "/wait 1", "/inventory", "/quit");
            Assert.Contains("Inventory size: 8x10,", output);
        }

        [Fact]
        public void LogosAreSwappedOnceOnAClientAndNotOnADedicatedServer()
        {
            // Without /start the host stays on the main menu for 6 s, long enough for many logo
            // scans.
            string output = HostProcess.Run("--save " + HostProcess.NewSaveRoot(), "/wait 6", "/quit");
            // Swapped once each: a swap that did not stick would be logged again at every 0.2 s scan.
            Assert.Single(Regex.Matches(output, "Logo: 'Valheim_DeepNorth_Logo' -> 'Muckheim_Logo' on Menu/Logo\n"));
            Assert.Single(Regex.Matches(output, "Logo: 'Logo2_menu_highres' -> 'Muckheim_Logo_MenuAlt' on Menu/LogoMenu"));

            output = HostProcess.Run("--server --port 24615 --password secret12 --save " + HostProcess.NewSaveRoot(), "/wait 6", "/quit");
            Assert.Contains("server started for world", output);
            Assert.DoesNotContain("Logo:", output);
        }

        [Fact]
        public void PlayingUnlocksAndCountsNothingAndTheGameIsMarkedModded()
        {
            string[] input = { "/start", "/wait 1", "spawn gd_king", "/wait 0.2", "/attack 100000", "/hurt 1000", "/wait 1", "/quit" };
            // A new, empty directory as the plug-in folder makes the baseline run, in which the
            // same kill and death unlock an achievement and update two stats.
            string vanilla = HostProcess.Run($"--save {HostProcess.NewSaveRoot()} --plugins {HostProcess.NewSaveRoot()}", input);
            Assert.Contains("Achievement unlocked: defeated_gdking", vanilla);
            Assert.Contains("Achievement stat EnemyKills = 1", vanilla);
            Assert.Contains("Achievement stat Deaths = 1", vanilla);
            Assert.DoesNotContain("(modded)", vanilla);

            // With the default plug-ins the boss and the player still die, but nothing is unlocked
            // or counted and the world is marked modded.
            string output = HostProcess.Run("--save " + HostProcess.NewSaveRoot(), input);
            Assert.Contains("Hit gd_king for 100000 damage: health 0/2500 (dead)", output);
            Assert.Contains("ZNet: server started for world 'Muckheim' (modded)", output);
            Assert.DoesNotContain("Achievement unlocked", output);
            Assert.DoesNotContain("Achievement stat", output);
        }
    }
}
