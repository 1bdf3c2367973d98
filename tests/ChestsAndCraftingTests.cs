/*
 * Drives the host through scripted console input and checks its output for buff chests, coin
 * drops, recipe overrides, station timing and plant growth. Play gives each test a fresh world
 * under one seed. The recipe test instead keeps a live host, so it can rewrite a data file between
 * two sessions.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Muckheim.Tests
{
    public class ChestsAndCraftingTests
    {
        /// <summary>
        /// A new save root per call, so every run builds its world from scratch.
        /// </summary>
        private static string Play(params string[] input) =>
            HostProcess.Run("--seed t4 --save " + HostProcess.NewSaveRoot(), input);

        [Fact]
        public void ABuffChestIsPaidForOpenedOnceAndBrokenOnlyWhenOpen()
        {
            // One large chest goes through its states. Unpaid, an interaction only shows the price
            // and hits or removal are refused. Paid, the first interaction raises a skill, the
            // second raises nothing and a later hit breaks it. A small chest is then opened and
            // hit by console commands.
            string output = Play("/start", "/wait 1", "buffchest 2", "/wait 1", "/look", "/interact", "/attack 50", "/remove",
                "buffchest coins 50", "/interact", "/interact", "/skills", "/attack 50", "/wait 1",
                "buffchest 1", "/wait 1", "buffchest open", "buffchest hit", "buffchest coins 1500", "/inventory", "/quit");

            Assert.Matches(@"TreasureChest_meadows at 5\.0 m: Large buff chest \| \[E\] Pay 50 coins: \+15 levels in a random skill \| \(floating text: Cost: 50g\)", output);
            Assert.Contains("[HUD] Large buff chest costs 50 coins (you have 0).", output);
            Assert.Contains("Buff chest: blocked WearNTear.RPC_Damage on a locked chest.", output);
            Assert.Contains("Remove TreasureChest_meadows at 5.0 m", output);
            Assert.Contains("Buff chest: blocked WearNTear.Remove on a locked chest.", output);
            Assert.Contains("[Console] buffchest: added 50 coins.", output);
            // The 50 coins added earlier were spent on the chest, so the last 1500 alone split
            // into a full stack of 999 and one of 501.
            Assert.Contains("Inventory: Coins x999, Coins x501", output); // more than one stack of coins
            // The hits raise Unarmed, so the chest's random skill may start above 0.
            Match raised = Regex.Match(output, @"Large buff chest raised (\w+) from (\d+) to (\d+)\.");
            Assert.True(raised.Success, output);
            Assert.Equal(1, HostProcess.Count(output, "Large buff chest raised"));
            Assert.Equal(15, int.Parse(raised.Groups[3].Value) - int.Parse(raised.Groups[2].Value));
            Assert.Contains(raised.Groups[1].Value + ": level " + raised.Groups[3].Value + ",", output);
            Assert.Contains("[Console] buffchest: opening Small buff chest.", output);
            raised = Regex.Match(output, @"Small buff chest raised \w+ from (\d+) to (\d+)\.");
            Assert.Equal(5, int.Parse(raised.Groups[2].Value) - int.Parse(raised.Groups[1].Value));
            Assert.Contains("[Console] buffchest: hit TreasureChest_meadows (unlocked).", output);
            // One break comes from the /attack after the large chest was opened, the other from
            // the console hit on the small chest.
            Assert.Equal(2, HostProcess.Count(output, "Buff chest: an opened chest was hit and broke."));
        }

        [Fact]
        public void OnlyAWildCreatureDropsCoins()
        {
            string table = HostProcess.PluginFile("BUFF-CHESTS.yaml");
            // The upper bound is read from the shipped BUFF-CHESTS.yaml, so the range check
            // follows the data file.
            int max = int.Parse(Regex.Match(table, @"gold_drop_max: (\d+)").Groups[1].Value);
            // Four deaths: a wild Greydwarf, a Boar tamed before the hit, the test dummy and the
            // player. Only the first should drop coins.
            string output = Play("/start", "/wait 1", "spawn Greydwarf", "/wait 0.2", "/attack 1000", "/wait 0.5", "/look",
                "spawn Boar", "/wait 0.2", "tame", "/attack 1000", "dummy", "/wait 0.2", "/attack 1000", "/hurt 1000", "/wait 1", "/quit");

            Match drop = Regex.Match(output, @"Gold drop: Greydwarf dropped (\d+) coins\.");
            Assert.True(drop.Success, output);
            int coins = int.Parse(drop.Groups[1].Value);
            Assert.InRange(coins, 1, max);
            Assert.Contains("Coins at", output);
            Assert.Contains("[Console] Tamed 1 creatures", output);
            Assert.Contains("Hit Boar for 1000 damage: health 0/10 (dead)", output);
            Assert.Contains("Test dummy died.", output);
            Assert.Contains("Viking took 1000 damage: health 0/25 (dead)", output);
            Assert.Equal(1, HostProcess.Count(output, "Gold drop:"));
        }

        [Fact]
        public void RecipeOverridesShowDumpAndAreUndoneAtTheNextMenu()
        {
            // A private copy of the plug-in folder, so overwriting RECIPES.yaml below affects no
            // other test.
            string plugins = HostProcess.CopyPlugins();
            using var host = new HostProcess.Live($"--save {HostProcess.NewSaveRoot()} --plugins {plugins}");
            host.Send("/start", "/wait 1", "recipes show Torch", "recipes show Club", "recipes dump");
            // WaitFor returns the output so far; its length is later cut from the full output so
            // that after covers only the second session.
            string before = host.WaitFor("recipes: wrote");
            // The host waits for its next input line, so the file changes between the two sessions.
            File.WriteAllText(Path.Combine(plugins, "RECIPES.yaml"), "recipes: {}\n");
            // Back at the menu the overrides are undone, so Torch yields 1 again and the wood
            // chest shows its unmodified cost.
            host.Send("/logout", "/wait 1", "recipes show Torch", "recipes show piece_chest_wood", "/quit");
            string after = host.Finish().Substring(before.Length);

            Assert.Contains("[Console] recipes: Recipe_Torch -> 2x Torch at none level 1: 1 Wood (+0/level) 1 Resin (+0/level)", before);
            Assert.Contains("[Console] recipes: Recipe_Club -> 1x Club at none level 1: 6 Wood (+3/level)", before);
            // The dump holds the unmodified recipes: Club matches what was shown, while Torch's
            // amount is 1 although the override made it 2.
            string dump = File.ReadAllText(Path.Combine(plugins, "RECIPES-VANILLA.yaml"));
            Assert.Contains("  Recipe_Club:  # Club: Club, max quality 4\n    amount: 1\n    station: none\n    station_level: 1\n    resources:\n      - {item: Wood, amount: 6, per_level: 3}", dump.Replace("\r", ""));
            Assert.Matches(@"Recipe_Torch:[^\n]*\n    amount: 1\n", dump.Replace("\r", ""));
            Assert.Contains("[Console] recipes: Recipe_Torch -> 1x Torch", after);
            Assert.Contains("[Console] recipes: piece piece_chest_wood near piece_workbench: 10 Wood", after);
        }

        [Fact]
        public void StationsWorkFiveTimesFasterAndFoodBurnsAtTheVanillaTime()
        {
            // Items are picked up with /interact and fed to the stations. The two /look snapshots
            // fall about 48 s and 481 s after the stations are spawned.
            string output = Play("/start", "/wait 1", "spawn smelter", "spawn fermenter", "spawn piece_cookingstation",
                "spawn piece_beehive", "spawn piece_sapcollector", "spawn CopperOre", "spawn Coal 2", "spawn MeadBaseTasty",
                "spawn RawMeat", "/wait 0.2", "/interact CopperOre", "/interact Coal", "/interact Coal", "/interact MeadBaseTasty",
                "/interact RawMeat", "/interact smelter", "/interact fermenter", "/interact piece_cookingstation",
                "/inspect smelter", "/inspect fermenter", "/inspect piece_cookingstation", "/inspect piece_beehive",
                "/inspect piece_sapcollector", "/wait 48", "/look", "/wait 433", "/look", "/quit");

            Assert.DoesNotContain("StationSpeed: expected one burn factor", output);
            Assert.Contains("Smelter.m_secPerProduct = 6\n", output);
            Assert.Contains("Fermenter.m_fermentationDuration = 480\n", output);
            Assert.Contains("CookingStation.m_conversion = [RawMeat -> CookedMeat in 5s]", output);
            Assert.Contains("Beehive.m_secPerUnit = 240\n", output);
            Assert.Contains("SapCollector.m_secPerUnit = 12\n", output);
            // looks[0] runs up to the sap extractor's line in the first /look; looks[1] starts
            // with the rest of that line and runs into the second /look.
            string[] looks = output.Split("piece_sapcollector at 2.0 m: Sap extractor");
            Assert.Contains("Smelter: CopperOre -> Copper", looks[0]);
            Assert.Contains("Cooking station ( CookedMeat (done) 48s", looks[0]);
            // About 48 s in, the beehive is still short of its first 240 s unit, while the sap
            // collector at 12 s per unit holds 48 / 12 = 4.
            Assert.Contains("Beehive ( Honey 0/4, next in 191s )", looks[0]);
            Assert.StartsWith(" ( Sap 4/10", looks[1]);
            Assert.Contains("CookingStation: CookedMeat burnt after 50.0s", output); // 5 x 25 s x 2, as in the game
            // About 481 s in, the 480 s fermentation is done and the beehive holds 481 / 240 = 2
            // honey.
            Assert.Contains("Fermenter ( MeadBaseTasty, Ready )", looks[1]);
            Assert.Contains("Beehive ( Honey 2/4", looks[1]);
        }

        [Fact]
        public void APlantGrowsTwentyTimesFaster()
        {
            string output = Play("/start", "/wait 1", "spawn sapling_carrot", "/wait 0.1", "/inspect sapling_carrot",
                "/wait 251", "/look", "/quit");

            Assert.Contains("Plant.m_growTime = 200\n", output);
            Assert.Contains("Plant.m_growTimeMax = 250\n", output);
            // A grow time between 200 and 250 s is passed by the 251 s wait; the pattern accepts
            // any report from 200 to 259 s.
            Assert.Matches(@"Plant: sapling_carrot grew into Pickable_Carrot after 2[0-5]\ds", output);
            Assert.Matches(@"Pickable_Carrot at [\d.]+ m: Carrot", output);
        }
    }
}
