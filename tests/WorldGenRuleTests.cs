/*
 * Unit tests that call the world-generation rules directly, without a game process: parsing
 * TerrainSettings and LocationCatalog from text, choosing the seed, drawing loot counts from
 * weights, the mandatory-location pass, the baked layout and the binary terrain capture. The
 * settings text is the plug-in's own TERRAIN-GEN.yaml, which the rejection cases edit one key at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Muckheim.Tests
{
    // The rules under world generation: the data file parsers, the layout, the mandatory pass and the capture format.
    public class WorldGenRuleTests
    {
        static readonly string Terrain = HostProcess.PluginFile("TERRAIN-GEN.yaml");
        static LocationCatalog Catalog(string text) => LocationCatalog.Parse(new StringReader(text));

        /// <summary>
        /// Each pair breaks one thing: a radius that is too small, a blank seed, a removed enabled
        /// key, a negative preview height, a miscased biome name, or a biome missing its size key.
        /// </summary>
        [Theory]
        [InlineData("world_radius: 1000", "world_radius: 99")]
        [InlineData("seed: ~", "seed: \" \"")]
        [InlineData("enabled: true", "")]
        [InlineData("preview_inland_height: 45", "preview_inland_height: -25")]
        [InlineData("  DeepNorth:", "  Deepnorth:")]
        [InlineData("    size: 0.2\n    height_offset: 8", "    height_offset: 8")]
        public void TerrainSettingsRejectMissingOrOutOfRangeKeys(string find, string replace)
        {
            // Checking that the search text is present first stops a change to the shipped file
            // from turning Replace into a no-op that would make the test pass wrongly.
            Assert.Contains(find, Terrain);
            Assert.Throws<InvalidDataException>(() => TerrainSettings.Parse(new StringReader(Terrain.Replace(find, replace))));
        }

        /// <summary>
        /// The configured seed wins only when the settings are enabled and the game's seed is
        /// non-empty; a null configured seed keeps the game's seed.
        /// </summary>
        [Theory]
        [InlineData(true, "Cfg", "abc", "Cfg")]
        [InlineData(false, "Cfg", "abc", "abc")]
        [InlineData(true, "Cfg", "", "")]
        [InlineData(true, null, "abc", "abc")]
        public void ConfiguredSeedReplacesOnlyEnabledPlayerWorlds(bool enabled, string configured, string game, string expected)
        {
            Assert.Equal(expected, TerrainSeed.ForNewWorld(new TerrainSettings { Enabled = enabled, Seed = configured }, game));
        }

        /// <summary>
        /// Each extra text is appended to a valid catalog whose location A uses variant V1. The
        /// cases are a disabled location that still has a minimum, V1 reused by B, a missing
        /// minimum, all-zero weights, an unknown biome, an empty item list and min above max. The
        /// error message must name the broken rule.
        /// </summary>
        [Theory]
        [InlineData("  B: {minimum: 1, disabled: true, variants: [V2]}\n", "is disabled")]
        [InlineData("  B: {minimum: 0, variants: [V1]}\n", "appears more than once")]
        [InlineData("  B: {variants: [V2]}\n", "non-negative minimum")]
        [InlineData("loot_draw_weights: [0, 0]\n", "loot_draw_weights")]
        [InlineData("loot_tables:\n  Ocean: {items: [{item: Coins}]}\n", "Unknown biome")]
        [InlineData("loot_tables:\n  Meadows: {items: []}\n", "at least one item")]
        [InlineData("loot_tables:\n  Meadows: {items: [{item: Coins, min: 3, max: 2}]}\n", "min <= max")]
        public void LocationCatalogRejectsInvalidEntries(string extra, string message)
        {
            InProcess.AssertInvalid(() => Catalog("locations:\n  A: {minimum: 1, variants: [V1], biome: Meadows}\n" + extra), message);
        }

        [Theory]
        [InlineData(new[] { 0f, 2f, 1f }, 0f, 1)]
        [InlineData(new[] { 0f, 2f, 1f }, 1f, 2)]
        [InlineData(new[] { 2f, 0f, 1f }, 0.6f, 0)]
        [InlineData(new[] { 1f, 0f, 0f }, 1f, 0)]
        public void LootDrawsFollowTheWeights(float[] weights, float roll, int draws)
        {
            // The index of the chosen weight is the number of draws. Zero weights are never
            // picked: with {0, 2, 1} even roll 0 gives one draw, and with {1, 0, 0} roll 1 still
            // gives zero draws.
            Assert.Equal(draws, new LocationCatalog { LootDrawWeights = weights }.PickLootDraws(roll));
        }

        [Fact]
        public void MandatoryPassForcesOnlyMissingMinimumsAndNamesATypeItCannotMeet()
        {
            // Temple's minimum is already met by T, Crypts needs 3 but only C1 is placed once,
            // Gone fails the existence check, and Caves has minimum 0.
            var catalog = Catalog("locations:\n  Temple: {minimum: 1, variants: [T]}\n  Crypts: {minimum: 3, variants: [C1, C2, Gone]}\n  Caves: {minimum: 0, variants: [K]}\n");
            var tried = new List<string>();
            var missing = new List<string>();
            int Placed(string v) => v == "T" || v == "C1" ? 1 : 0;
            // The placement callback records each variant it tries and succeeds only for C2, at
            // relax level 1; every other variant returns -1.
            var results = MandatoryLocations.Ensure(catalog, Placed, v => v != "Gone",
                v => { tried.Add(v); return v == "C2" ? 1 : -1; }, new Random(1), missing.Add);

            // Caves, with minimum 0, gets no result. Temple is already met, so nothing is forced
            // and T is never tried. Crypts has 1 existing and needs 2 more, both forced as C2, and
            // Gone is reported as missing.
            Assert.Equal(new[] { "Temple", "Crypts" }, results.ConvertAll(r => r.Type));
            Assert.Empty(results[0].Forced);
            Assert.Equal(1, results[1].Existing);
            Assert.Equal(2, results[1].Forced.Count);
            Assert.All(results[1].Forced, f => Assert.Equal(("C2", 1), (f.Variant, f.RelaxLevel)));
            Assert.Equal(new[] { "Gone" }, missing);
            Assert.DoesNotContain("T", tried);

            // When every placement returns -1, the pass throws and names the type with its count
            // and minimum.
            var error = Assert.Throws<InvalidOperationException>(() => MandatoryLocations.Ensure(catalog, Placed, v => true, v => -1, new Random(1), v => { }));
            Assert.Contains("'Crypts' has 1 of its required minimum 3", error.Message);
        }

        [Fact]
        public void LayoutBakesOnlyAUsableGridAndIsEmptyOutsideIt()
        {
            var settings = TerrainSettings.Parse(new StringReader(Terrain));
            // A 0.2 m cell over a 6000 m radius is refused as an unusable grid.
            Assert.Throws<InvalidOperationException>(() => new TerrainGenerator(6000, 1, settings).Bake(0.2));
            var layout = new TerrainGenerator(100, 7, settings);
            layout.Bake(3);
            var centre = layout.Lookup(0, 0);
            // At radius 100 baked with 3 m cells, the centre is full Meadows land and a point 500
            // m out has no land at all.
            Assert.Equal((TerrainGenerator.Meadows, 1d), (centre.Biome, centre.Land));
            Assert.Equal(0d, layout.Lookup(0, 500).Land);
            // Value noise floors negative coordinates: -0.5 lies between its lattice neighbours -1 and 0.
            double a = TerrainNoise.Value(-1, 0, 3, 0), b = TerrainNoise.Value(0, 0, 3, 0), mid = TerrainNoise.Value(-0.5, 0, 3, 0);
            Assert.InRange(mid, Math.Min(a, b), Math.Max(a, b));
        }

        /// <summary>
        /// Writes a header with Width 2 and the given scale, then the heights as floats and any
        /// extra padding bytes, and rewinds the stream; the valid files here carry exactly nine
        /// heights.
        /// </summary>
        static MemoryStream CaptureFile(float scale, float[] heights, int extra = 0)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            new TerrainCapture { Seed = 1, Radius = 100, WorldVersion = 3000100, SettingsHash = "h", ZoneSize = 64, Width = 2, Scale = scale }.WriteHeader(writer);
            foreach (float h in heights) writer.Write(h);
            for (int i = 0; i < extra; i++) writer.Write((byte)0);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public void CaptureSamplesBilinearlyAndRejectsBrokenFiles()
        {
            float[] heights = { 0, 1, 2, 10, 11, 12, 20, 21, 22 };
            var capture = TerrainCapture.Read(CaptureFile(32, heights));
            // Heights run row by row along Z over a 3 × 3 grid with 32 m spacing from -32. So
            // (-16, 16) sits halfway between 10, 11, 20 and 21, giving 15.5, and (31, 31) gives
            // 11.96875 and 21.96875 along X, then 21.65625.
            Assert.Equal(11f, capture.Sample(0, 0));
            Assert.Equal(15.5f, capture.Sample(-16, 16));
            Assert.Equal(21.65625f, capture.Sample(31, 31));
            Assert.Throws<ArgumentOutOfRangeException>(() => capture.Sample(40, 0));

            // One trailing byte, a scale of 30, or a NaN height must each make Read throw
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => TerrainCapture.Read(CaptureFile(32, heights, 1)));
            Assert.Throws<InvalidDataException>(() => TerrainCapture.Read(CaptureFile(30, heights)));
            heights[4] = float.NaN;
            Assert.Throws<InvalidDataException>(() => TerrainCapture.Read(CaptureFile(32, heights)));
            var bad = CaptureFile(32, heights);
            // The stream was rewound, so this byte overwrites the first header byte instead of
            // appending.
            bad.WriteByte(0);
            bad.Position = 0;
            Assert.Throws<InvalidDataException>(() => TerrainCapture.Read(bad));
        }
    }
}
