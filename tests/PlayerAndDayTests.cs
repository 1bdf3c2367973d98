using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Muckheim.Tests
{
    /// <summary>Day/night, forsaken powers, skill cap, player capacity, achievements and logos (J6-J8, J15, J16, J27, J28).
    /// In the "BuffChestTable" collection: the skill cap tests parse the shipped table into its static state.</summary>
    [Collection("BuffChestTable")]
    public class PlayerAndDayTests
    {
        private static object Rule(Type type, string method, params object[] args) =>
            type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        private static void WithPlayer(Action<Player> test)
        {
            InProcess.EnsureLog();
            // Inactive, so no Awake registers it with the game; the inventory Awake would make is set here.
            var player = InProcess.Inactive("T2Player").AddComponent<Player>();
            typeof(Humanoid).GetField("m_inventory", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(player, new Inventory("Inventory", null, 8, 4));
            test(player);
        }

        [Fact] // J6
        public void ANewWorldStartsAt544SecondsADayLasts480AndASavedWorldKeepsItsTime()
        {
            string save = HostProcess.NewSaveRoot();
            string output = HostProcess.Run("--save " + save + " --seed t2day", "/start", "/inspect _EnvMan", "/screen", "/wait 10",
                "/screen", "/wait 400", "/screen", "/wait 80", "/screen", "skiptime 1400", "/quit");

            Assert.Contains("EnvMan.m_dayLengthSec = 480", output);
            string[] screens = HostProcess.Screens(output);
            // The game's start time (2040 s at 1800 s a day) rescaled to 480 s a day: day 1, just before morning.
            Assert.Contains("World: day 1, night", screens[0]);
            Assert.Contains("World: day 1, day", screens[1]);
            Assert.Contains("World: day 1, night", screens[2]);
            Assert.Contains("World: day 2, day", screens[3]);
            double saved = HostProcess.Number(output, @"World saved \(.*net time ([\d.]+) \)");
            Assert.InRange(saved, 544 + 490 + 1400, 544 + 490 + 1400 + 3);

            output = HostProcess.Run("--save " + save, "/start", "/screen", "/quit");
            Assert.Contains($"(net time {saved.ToString("0.0", CultureInfo.InvariantCulture)})", output);
            Assert.Contains("World: day 5,", HostProcess.Screens(output)[0]);
            Assert.InRange(HostProcess.Number(output, @"World saved \(.*net time ([\d.]+) \)"), saved, saved + 2);
        }

        [Fact] // J7, J8
        public void AForsakenPowerLasts120SecondsAndItsCooldownIsCutTo420()
        {
            string output = HostProcess.Run("--save " + HostProcess.NewSaveRoot(),
                "/start", "/power GP_Eikthyr", "/wait 1", "/inspect Player", "/wait 118", "/screen", "/wait 2", "/screen", "/quit");

            Assert.Contains("Forsaken power buffs last 120 seconds (7 powers)", output);
            Assert.Contains("Forsaken power GP_Eikthyr active for 120 s, cooldown 1200 s", output);
            float cooldown = HostProcess.Number(output, @"Player\.m_guardianPowerCooldown = ([\d.]+)");
            Assert.InRange(cooldown, 410f, 420f);
            string[] screens = HostProcess.Screens(output);
            Assert.Contains("Effect: Eikthyr", screens[0]);
            Assert.DoesNotContain("Effect: Eikthyr", screens[1]);
        }

        [Fact] // J15
        public void SkillsRiseByUseAndCheatToTheConfiguredCapAndFactorAndRollsScaleAbove100()
        {
            // 300 unarmed hits at level 149 fill a third of the next level; 1000 reach the cap and go no further.
            string[] input = new[] { "/start", "raiseskill Swords 200", "raiseskill Unarmed 149", "dummy", "/wait 0.5" }
                .Concat(Enumerable.Repeat("/attack 0", 300)).Append("/skills").Concat(Enumerable.Repeat("/attack 0", 700)).Append("/skills").ToArray();
            string output = HostProcess.Run("--save " + HostProcess.NewSaveRoot(), input);
            Assert.Matches(@"Unarmed: level 149, .*, next level 33%", output);
            Assert.Matches(@"Unarmed: level 150, .*, next level 0%", output);

            Assert.Contains("Skill Swords = 150", output);
            Assert.Contains("Swords: level 150, factor 1.5, rolls 1.275..1.5", output);
            Assert.InRange(HostProcess.Number(output, @"Swords: level 150.*\(rolled ([\d.]+)\)"), 1.275f, 1.5f);
            Assert.Contains("Knives: level 0, factor 0, rolls 0.25..0.55", output);
        }

        [Fact] // J16
        public void ANewCharacterCarriesTwiceTheWeightInFiveRows()
        {
            string output = HostProcess.Run("--save " + HostProcess.NewSaveRoot(), "/start", "/inspect Player", "/inventory", "/inspect _Hud", "/quit");

            Assert.Contains("Player.m_maxCarryWeight = 300", output);
            Assert.Contains("Inventory size: 8x5, 0 stacks, weight 0.0/600.0", output);
            Assert.Contains("InventoryGui.m_playerGridHeight = 5", output);
        }

        [Fact] // J28
        public void LogosAreSwappedOnceOnAClientAndNotOnADedicatedServer()
        {
            string output = HostProcess.Run("--save " + HostProcess.NewSaveRoot(), "/wait 6", "/quit");
            // Swapped once each: a swap that did not stick would be logged again at every 0.2 s scan.
            Assert.Single(Regex.Matches(output, "Logo: 'Valheim_DeepNorth_Logo' -> 'Muckheim_Logo' on Menu/Logo\n"));
            Assert.Single(Regex.Matches(output, "Logo: 'Logo2_menu_highres' -> 'Muckheim_Logo_MenuAlt' on Menu/LogoMenu"));

            output = HostProcess.Run("--server --port 47631 --password secret12 --save " + HostProcess.NewSaveRoot(), "/wait 6", "/quit");
            Assert.Contains("server started for world", output);
            Assert.DoesNotContain("Logo:", output);
        }

        [Fact] // J27
        public void PlayingUnlocksAndCountsNothingAndTheGameIsMarkedModded()
        {
            string[] input = { "/start", "/wait 1", "spawn gd_king", "/wait 0.2", "/attack 100000", "/hurt 1000", "/wait 1", "/quit" };
            string vanilla = HostProcess.Run($"--save {HostProcess.NewSaveRoot()} --plugins {HostProcess.NewSaveRoot()}", input);
            Assert.Contains("Achievement unlocked: defeated_gdking", vanilla);
            Assert.Contains("Achievement stat EnemyKills = 1", vanilla);
            Assert.Contains("Achievement stat Deaths = 1", vanilla);
            Assert.DoesNotContain("(modded)", vanilla);

            string output = HostProcess.Run("--save " + HostProcess.NewSaveRoot(), input);
            Assert.Contains("Hit gd_king for 100000 damage: health 0/2500 (dead)", output);
            Assert.Contains("ZNet: server started for world 'Muckheim' (modded)", output);
            Assert.DoesNotContain("Achievement unlocked", output);
            Assert.DoesNotContain("Achievement stat", output);
        }

        /// <summary>The shipped BUFF-CHESTS.yaml's cap (150), read as the plug-in reads it.</summary>
        private static float LoadShippedCap()
        {
            BuffChestTable.Parse(new System.IO.StringReader(HostProcess.PluginFile("BUFF-CHESTS.yaml")));
            return SkillCap.Cap();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static float CappedAt100(float level, int steps) => Mathf.Clamp(level, 0f, 100f) + steps * 100;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static float NoCap(float level) => level * 2f;

        [Fact] // J15: the transpiler swaps exactly the float constant 100 for the current cap
        public void SkillCapReplacesOnlyTheFloatConstant100()
        {
            InProcess.EnsureLog();
            var harmony = new Harmony("muckheim.tests.skillcap");
            var transpiler = new HarmonyMethod(typeof(SkillCap).GetMethod("ReplaceLevelCap", BindingFlags.NonPublic | BindingFlags.Static));
            try
            {
                harmony.Patch(typeof(PlayerAndDayTests).GetMethod(nameof(CappedAt100), BindingFlags.NonPublic | BindingFlags.Static), transpiler: transpiler);
                harmony.Patch(typeof(PlayerAndDayTests).GetMethod(nameof(NoCap), BindingFlags.NonPublic | BindingFlags.Static), transpiler: transpiler);
                float cap = LoadShippedCap();
                Assert.True(cap > 100f);
                Assert.Equal(cap, CappedAt100(1000f, 0));
                Assert.Equal(50f + 200f, CappedAt100(50f, 2)); // the integer 100 stays
                Assert.Equal(8f, NoCap(4f));
            }
            finally { harmony.UnpatchAll(harmony.Id); }
        }

        [Theory] // J15: the skill factor is level/100, between 0 and cap/100
        [InlineData(-10f, 0f)]
        [InlineData(50f, 0.5f)]
        [InlineData(120f, 1.2f)]
        [InlineData(100000f, -1f)]
        public void SkillFactorIsBoundedByTheCap(float level, float expected)
        {
            float cap = LoadShippedCap();
            if (expected < 0f) expected = cap / 100f;
            Assert.Equal(expected, (float)Rule(typeof(SkillCap), "Factor", level), 3);
        }

        [Theory] // J16: rows clamp to 0..9, the inventory is rows + 1 high and the clamped value is stored
        [InlineData(4, 5, "4")]
        [InlineData(12, 10, "9")]
        [InlineData(-3, 1, "0")]
        public void InventoryRowsClampAtNine(int rows, int height, string stored) => WithPlayer(player =>
        {
            Assert.False((bool)Rule(typeof(PlayerCapacity), "SetInventorySizePrefix", player, rows));
            Assert.Equal(height, player.GetInventory().GetHeight());
            Assert.True(player.TryGetUniqueKeyValue("invrows", out string value));
            Assert.Equal(stored, value);
        });

        [Fact] // J16: only a missing invrows key is seeded with 4; saved rows are kept
        public void OnSpawnSeedsInvrowsOnlyWhenMissing() => WithPlayer(player =>
        {
            Rule(typeof(PlayerCapacity), "OnSpawnedPrefix", player);
            Assert.True(player.TryGetUniqueKeyValue("invrows", out string seeded));
            Assert.Equal("4", seeded);
            player.AddUniqueKeyValue("invrows", "7");
            Rule(typeof(PlayerCapacity), "OnSpawnedPrefix", player);
            Assert.True(player.TryGetUniqueKeyValue("invrows", out string kept));
            Assert.Equal("7", kept);
        });

        [Theory] // J7: only a cooldown above 420 s is lowered
        [InlineData(1200f, 420f)]
        [InlineData(420.5f, 420f)]
        [InlineData(300f, 300f)]
        [InlineData(0f, 0f)]
        public void GuardianPowerCooldownIsOnlyLowered(float cooldown, float expected) => WithPlayer(player =>
        {
            player.m_guardianPowerCooldown = cooldown;
            Rule(typeof(GuardianPowerCooldown), "ClampCooldown", player);
            Assert.Equal(expected, player.m_guardianPowerCooldown);
        });

        [Fact] // J8: only GP_ effects get 120 s; null entries and other effects are left alone
        public void OnlyForsakenPowersGetTheNewDuration()
        {
            InProcess.EnsureLog();
            var db = InProcess.Inactive("T2ObjectDB").AddComponent<ObjectDB>();
            var power = ScriptableObject.CreateInstance<StatusEffect>();
            power.name = "GP_Test";
            power.m_ttl = 300f;
            var rested = ScriptableObject.CreateInstance<StatusEffect>();
            rested.name = "Rested";
            rested.m_ttl = 480f;
            db.m_StatusEffects = new System.Collections.Generic.List<StatusEffect> { null, power, rested };
            Rule(typeof(GuardianPowerDuration), "SetDurations", db);
            Assert.Equal(120f, power.m_ttl);
            Assert.Equal(480f, rested.m_ttl);
        }
    }
}
