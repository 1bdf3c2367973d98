/*
 * Checks that the buff chest table and the recipe table read YAML strictly, and that recipe
 * overrides are applied to live game recipes and then undone. The buff chest tests edit the text
 * of the shipped plugin file and check that the table loaded from it is still in place after a bad
 * edit. The recipe tests parse inline YAML, then bind it against a temporary ObjectDB holding one
 * workbench recipe. Each Bind replaces the one before it, so the final empty Bind leaves no
 * overrides behind for later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace Muckheim.Tests
{
    // The rules under buff chests and recipes: the buff chest table, the recipe table and the recipe override/undo pass.
    public class ChestsAndCraftingRuleTests
    {
        /// <summary>
        /// The file is read once, and every test builds its edits from this text instead of writing
        /// files.
        /// </summary>
        static readonly string Chests = HostProcess.PluginFile("BUFF-CHESTS.yaml");
        static void ParseChests(string text) => BuffChestTable.Parse(new StringReader(text));

        /// <summary>
        /// The cases cover out-of-range numbers, a removed cost line, an unknown pool word, an
        /// extra or empty skill list, an unknown biome key, a zero multiplier and a repeated key.
        /// </summary>
        [Theory] // every check fails the whole table and keeps the table loaded before
        [InlineData("skill_cap: 150", "skill_cap: 99")]
        [InlineData("    cost: 50\n", "")]
        [InlineData("skills: any", "skills: sometimes")]
        [InlineData("Swim]", "Swim, All]")]
        [InlineData("[Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed, Jump, Sneak, Run, Swim]", "[]")]
        [InlineData("  Swamp:", "  Swampland:")]
        [InlineData("gold_drop_max: 5", "gold_drop_max: 5\nloot_multiplier: 0")]
        [InlineData("gold_drop_max: 5", "gold_drop_max: 5\ngold_drop_max: 6")]
        public void BuffChestTableRejectsBadValuesAndKeepsTheLoadedOne(string find, string replace)
        {
            // The asserts below rely on the unedited file having skill_cap 150, gold_drop_max 5
            // and three tiers, so a rejected parse must change none of them.
            InProcess.AssertEditRejected(ParseChests, Chests, find, replace);
            Assert.Equal(150f, BuffChestTable.SkillCap);
            Assert.Equal(5, BuffChestTable.GoldDropMax);
            Assert.Equal(3, BuffChestTable.Tiers.Length);
        }

        [Fact] // pools are matched loosely, blank prefabs dropped, a biome without a key gets none
        public void BuffChestTableReadsPoolsPrefabsAndRewards()
        {
            // The quoted ' Any ' has spaces and a capital letter, and the Mistlands list gains an
            // empty name; only the real prefab should survive.
            ParseChests(Chests.Replace("skills: any", "skills: ' Any '")
                .Replace("Mistlands: [TreasureChest_mistlands]", "Mistlands: ['', TreasureChest_mistlands]"));
            Assert.Equal(new[] { "TreasureChest_mistlands" }, BuffChestTable.PrefabsFor(Array.IndexOf(TerrainGenerator.Order, "Mistlands")));
            Assert.Empty(BuffChestTable.PrefabsFor(Array.IndexOf(TerrainGenerator.Order, "DeepNorth")));
            // An index past the end of TerrainGenerator.Order also gives an empty result.
            Assert.Empty(BuffChestTable.PrefabsFor(99));
            Assert.Equal("+5 levels in a random skill", BuffChestTable.Tiers[0].RewardText());
            Assert.Equal("+15 levels in a random skill", BuffChestTable.Tiers[1].RewardText());
            Assert.Equal("max out a random combat/movement skill", BuffChestTable.Tiers[2].RewardText());
            // Thirteen is the length of the skill list replaced in the fifth rejected case.
            Assert.Equal(13, BuffChestTable.CombatMovementSkills.Count);
        }

        [Theory]
        [InlineData("recipes: {R: {amount: 0}}", "amount must be >= 1")]
        [InlineData("recipes: {R: {station_level: 0}}", "station_level must be >= 1")]
        [InlineData("recipes: {R: {repair_station: ' '}}", "a station name is empty")]
        [InlineData("recipes: {R: }", "Recipe override R is empty")]
        [InlineData("recipes: {R: {resources: [{item: Wood}]}}", "every resource needs")]
        [InlineData("recipes: {R: {resources: [{item: Wood, amount: 1}, {item: Wood, amount: 2}]}}", "Wood is listed twice")]
        [InlineData("pieces: {P: {resources: [{item: ' ', amount: 1}]}}", "every resource needs")]
        [InlineData("pieces: {P: {resources: [{item: Wood, amount: 1}, {item: Wood, amount: 1}]}}", "Wood is listed twice")]
        public void RecipeTableRejectsBadEntries(string yaml, string message)
        {
            InProcess.AssertInvalid(() => RecipeTable.Parse(new StringReader(yaml)), message);
        }

        [Fact]
        public void RecipeTableAcceptsNoStationZeroAmountsAndMissingSections()
        {
            // The repeated key R is caught by the YAML reader itself, so this is a YamlException
            // rather than a table rule.
            Assert.ThrowsAny<YamlDotNet.Core.YamlException>(() => RecipeTable.Parse(new StringReader("recipes: {R: {amount: 1}, R: {amount: 2}}")));
            // Zero amounts are allowed on resources even though a recipe amount must be at least
            // 1, and station none is kept as the plain string.
            var config = RecipeTable.Parse(new StringReader("recipes: {R: {station: none, resources: [{item: Wood, amount: 0, per_level: 0}]}}"));
            Assert.Equal("none", config.Recipes["R"].Station);
            Assert.Empty(config.Pieces);
            // Empty text gives empty collections rather than null.
            config = RecipeTable.Parse(new StringReader(""));
            Assert.Empty(config.Recipes);
            Assert.Empty(config.Pieces);
        }

        static ItemDrop Item(string name) => InProcess.Inactive(name).AddComponent<ItemDrop>();

        static void Bind(string yaml) => RecipeTable.Bind(RecipeTable.Parse(new StringReader(yaml)));

        [Fact] // Overrides take the game's per-level cost and recover flag, bad names leave values, removal restores
        public void RecipeOverridesMergeWithTheGameRecipeAndAreUndone()
        {
            InProcess.EnsureLog();
            ItemDrop wood = Item("Wood"), resin = Item("Resin"), torch = Item("T4Torch");
            var bench = InProcess.Inactive("piece_workbench").AddComponent<CraftingStation>();
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_T4Torch";
            recipe.m_item = torch;
            recipe.m_craftingStation = bench;
            var vanilla = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 3, m_amountPerLevel = 2, m_recover = false } };
            recipe.m_resources = vanilla;
            var dbObject = InProcess.Inactive("T4ObjectDB");
            var db = dbObject.AddComponent<ObjectDB>();
            db.m_items = new List<GameObject> { wood.gameObject, resin.gameObject, torch.gameObject };
            db.m_recipes = new List<Recipe> { recipe };
            // The object is activated only after both lists are filled, so the database is
            // complete when it goes live.
            dbObject.SetActive(true);
            try
            {
                Bind("recipes: {Recipe_T4Torch: {amount: 2, station: none, resources: [{item: Wood, amount: 1}, {item: Resin, amount: 4, per_level: 1}]}}");
                Assert.Equal(2, recipe.m_amount);
                Assert.Null(recipe.m_craftingStation);
                Assert.Equal(2, recipe.m_resources.Length);
                // Wood has no per_level in the override, so it keeps the game's 2 and its recover
                // flag of false; Resin has no game entry, so it takes per_level 1 from the YAML
                // and recover true.
                Assert.Equal((1, 2, false), (recipe.m_resources[0].m_amount, recipe.m_resources[0].m_amountPerLevel, recipe.m_resources[0].m_recover));
                Assert.Equal((4, 1, true), (recipe.m_resources[1].m_amount, recipe.m_resources[1].m_amountPerLevel, recipe.m_resources[1].m_recover));

                // This binding replaces the first one: amount 3 still applies, but the unknown
                // item, the unknown station and the missing recipe leave those values at the
                // game's originals.
                Bind("recipes: {Recipe_T4Torch: {amount: 3, station: forge, resources: [{item: Nothing, amount: 1}]}, Recipe_Missing: {amount: 2}}");
                Assert.Equal(3, recipe.m_amount);
                Assert.Same(bench, recipe.m_craftingStation);
                // Same checks that this is the original array object, not an equal copy.
                Assert.Same(vanilla, recipe.m_resources);

                Bind("recipes: {}");
                // 1 is the amount the recipe had before any binding, since the test never set it.
                Assert.Equal(1, recipe.m_amount);
                Assert.Same(bench, recipe.m_craftingStation);
                Assert.Same(vanilla, recipe.m_resources);
            }
            finally
            {
                // Unbinding in finally restores the recipe even when an assert above fails.
                Bind("");
                UnityEngine.Object.Destroy(dbObject);
            }
        }
    }
}
