/*
 * End-to-end tests that run the game with Muckheim's terrain and location generation and compare
 * what the player sees, read from "pos" and other log lines, against the same generator run inside
 * the test, against a capture file the game writes, or against the game's own terrain when the
 * plug-in is absent. Visit builds the input script that teleports to each point and prints the
 * position, and Positions parses those lines back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Muckheim.Tests
{
    public class WorldGenTests
    {
        static TerrainSettings Settings(string text) => TerrainSettings.Parse(new StringReader(text));
        static LocationCatalog Catalog(string text) => LocationCatalog.Parse(new StringReader(text));

        // "pos" lines: (x, z, biome, ground height).
        static List<(float X, float Z, string Biome, float H)> Positions(string output) =>
            Regex.Matches(output, @"Player position \(X,Y,Z\): \((\S+), \S+, (\S+)\), biome: (\w+), ground height: (\S+)")
                .Select(m => (HostProcess.Float(m.Groups[1].Value.TrimEnd(',')), HostProcess.Float(m.Groups[2].Value), m.Groups[3].Value, HostProcess.Float(m.Groups[4].Value))).ToList();

        /// <summary>
        /// Reads the seed from the "layout baked" line, which must report radius 1000; if no such
        /// line exists, int.Parse gets an empty string and throws FormatException.
        /// </summary>
        static int BakedSeed(string output) => int.Parse(Regex.Match(output, @"layout baked: radius 1000 m, seed (-?\d+)").Groups[1].Value);

        /// <summary>
        /// For example, Visit((300, 0)) gives "/start", "/wait 2", "goto 300 0", "/wait 3", "pos",
        /// "/quit".
        /// </summary>
        static string[] Visit(params (int X, int Z)[] points) =>
            new[] { "/start", "/wait 2" }.Concat(points.SelectMany(p => new[] { $"goto {p.X} {p.Z}", "/wait 3", "pos" })).Append("/quit").ToArray();

        // HostProcess.Run with MUCKHEIM_TERRAIN_CAPTURE set for the host.
        static string RunCapturing(string arguments, string file, params string[] input)
        {
            using var host = new HostProcess.Live(arguments, file);
            host.Send(input);
            return host.Finish();
        }

        /// <summary>
        /// (0, 950) lies just inside the 1000 m continent on the coast, and (0, 1500) lies beyond
        /// it on the ocean floor; the asserts read them as seen[^2] and seen[^1].
        /// </summary>
        static readonly (int X, int Z)[] Points = { (300, 0), (-400, 300), (0, -600), (500, 500), (0, 950), (0, 1500) };

        [Fact]
        public void NewWorldsUseTheConfiguredContinentAndOthersKeepTheGameTerrain()
        {
            // A private copy of the plug-in folder, so the edited TERRAIN-GEN.yaml does not reach
            // other tests.
            string plugins = HostProcess.CopyPlugins();
            string terrain = HostProcess.PluginFile("TERRAIN-GEN.yaml").Replace("seed: ~", "seed: MuckTest");
            File.WriteAllText(Path.Combine(plugins, "TERRAIN-GEN.yaml"), terrain);
            string save = HostProcess.NewSaveRoot();
            string output = HostProcess.Run($"--save {save} --seed Other --plugins {plugins}", Visit(Points));

            Assert.Contains("New world 'Muckheim' uses the Muckheim continent (radius 1000 m).", output);
            Assert.Equal(1, HostProcess.Count(output, "uses the Muckheim")); // not the menu's world
            int seed = BakedSeed(output);
            // The baked seed must come from the configured text MuckTest, not from the "Other"
            // seed given on the command line.
            Assert.Equal(TerrainSeed.ToWorldSeed("MuckTest"), seed);
            byte[] fwl = File.ReadAllBytes(Path.Combine(save, "Muckheim", "worlds_local", "Muckheim.fwl"));
            // The world file must contain the bytes BitConverter produces for 3001000.
            Assert.Contains(Convert.ToHexString(BitConverter.GetBytes(3001000)), Convert.ToHexString(fwl));

            // Rebuilds the layout in the test with the logged seed and the same settings, so the
            // biome at each visited point can be predicted: land below 0.5 means Ocean, otherwise
            // the name comes from Order.
            var layout = new TerrainGenerator(1000, seed, Settings(terrain));
            layout.Bake(3);
            var seen = Positions(output);
            Assert.Equal(Points.Length, seen.Count);
            foreach (var p in seen)
            {
                var s = layout.Lookup(p.X, p.Z);
                Assert.Equal(s.Land < 0.5 ? "Ocean" : TerrainGenerator.Order[s.Biome], p.Biome);
            }
            Assert.Equal("Ocean", seen[^1].Biome);
            Assert.Equal(-25f, seen[^1].H); // the ocean floor outside the continent
            Assert.InRange(seen[^2].H, -24.9f, 29.9f); // the coast slopes from it to the water line
            Assert.True(seen.Select(p => p.Biome).Distinct().Count() >= 3);

            // A river centre in the Mistlands (+6 m) of a larger world is carved below the water line (30 m).
            File.WriteAllText(Path.Combine(plugins, "TERRAIN-GEN.yaml"), terrain.Replace("world_radius: 1000", "world_radius: 3000"));
            var river = Positions(HostProcess.Run($"--save {HostProcess.NewSaveRoot()} --plugins {plugins}", Visit((-560, -1010))))[0];
            Assert.Equal("Mistlands", river.Biome);
            Assert.InRange(river.H, 25f, 29.9f);

            // The same seed without the plug-in: the game's own terrain, kept when the plug-in opens that world.
            save = HostProcess.NewSaveRoot();
            // An empty plug-in folder runs the game without Muckheim on the same seed, and the
            // height at every point must then differ.
            string vanilla = HostProcess.Run($"--save {save} --seed MuckTest --plugins {HostProcess.NewSaveRoot()}", Visit(Points));
            Assert.DoesNotContain("Muckheim continent", vanilla);
            var plain = Positions(vanilla).Select(p => p.H).ToList();
            Assert.Equal(Points.Length, plain.Count);
            for (int i = 0; i < Points.Length; i++) Assert.NotEqual(seen[i].H, plain[i]);
            // Without the plug-in the new world went to the (stand-in) cloud folder.
            Directory.Move(Path.Combine(save, "worlds"), Path.Combine(Directory.CreateDirectory(Path.Combine(save, "Muckheim")).FullName, "worlds"));
            // With the vanilla worlds folder moved under Muckheim, this run with the plug-in opens
            // that world and must keep its heights exactly.
            vanilla = HostProcess.Run($"--save {save}", Visit(Points));
            Assert.DoesNotContain("Muckheim continent", vanilla);
            Assert.Equal(plain, Positions(vanilla).Select(p => p.H));
        }

        [Fact] // Also buff chest placement
        public void LocationsMeetTheirMinimumsAndWorldChestsGetLoot()
        {
            string save = HostProcess.NewSaveRoot();
            // "/locations" prints the placement lists that the rest of the test reads.
            string output = HostProcess.Run($"--save {save} --seed abc", "/start", "/wait 2", "/locations", "/quit");
            int guaranteed = output.IndexOf("Guaranteed StartTemple for player spawning");
            int report = output.IndexOf("Location minimum report (type | minimum | existing | forced variants):");
            // The guaranteed StartTemple line must come before the minimum report.
            Assert.True(guaranteed > 0 && report > guaranteed);
            // Split(':', 2) takes the text after the report header's colon, so the first row must
            // be StartTemple with minimum 1 and one already existing.
            Assert.StartsWith("\n  StartTemple | 1 | 1 |", output.Substring(report).Split(':', 2)[1]);
            var crypts = Regex.Match(output, @"  Crypts \| 2 \| (\d+) \| (.*)");
            // For Crypts, the existing count plus the forced variants, counted by their "relax
            // level" text, must reach the minimum of 2.
            Assert.True(int.Parse(crypts.Groups[1].Value) + Regex.Matches(crypts.Groups[2].Value, "relax level").Count >= 2);
            Assert.Contains("Disabled location SunkenCrypt4: 0 placed.", output);
            int Placed(string name) => HostProcess.Count(output, "  " + name + " at ");
            Assert.Equal(1, Placed("StartTemple"));
            Assert.True(Placed("Crypt2") >= 2);
            Assert.Equal(0, Placed("SunkenCrypt4"));
            // Quantity 10 in the game, scaled by (1000 / 10000)² to 1.
            Assert.Equal(1, Placed("Dolmen01"));
            Assert.Equal(1, Placed("Runestone_Meadows"));

            var dolmen = Regex.Match(output, @"  Dolmen01 at (-?\d+) (-?\d+)");
            var spawn = Regex.Match(output, @"Spawning player at \((\S+), \S+, (\S+)\)");
            // A second run on the same save reopens the world, goes to the dolmen, opens its
            // chest, then visits two more points so that more zones are generated.
            output = HostProcess.Run($"--save {save}", "/start", "/wait 2", $"goto {dolmen.Groups[1].Value} {dolmen.Groups[2].Value}",
                "/wait 3", "/interact TreasureChest_meadows", "goto 300 -300", "/wait 3", "goto -300 300", "/wait 3", "/quit");
            var loot = Regex.Match(output, @"World chest loot \(Meadows, TreasureChest_meadows\): added (.*)\.");
            string contents = Regex.Match(output, "TreasureChest_meadows contains: (.*)").Groups[1].Value;
            // Each entry such as "3 Coins" must appear in the chest contents as "Coins x" with a
            // count of at least 3.
            foreach (string added in loot.Groups[1].Value.Split(", "))
            {
                string[] parts = added.Split(' ');
                var have = Regex.Match(contents, parts[1] + @" x(\d+)");
                Assert.True(have.Success && int.Parse(have.Groups[1].Value) >= int.Parse(parts[0]), added + " not in " + contents);
            }

            // Buff chests: the plan is logged, chests spawn only in generated zones that the plan gave chests.
            Assert.Matches(@"Buff chests planned \(biome \| placed/wanted \| relaxed\):(\n  \w+ \| \d+/\d+ \| \d+){8}\n  total \| \d+/\d+", output);
            // The zone index is floor((coordinate + 32) / 64), so 300 gives 5 and -300 gives
            // floor(-4.1875) = -5. Every zone that got chests must lie within one zone of a
            // visited point.
            var visited = new[] { (HostProcess.Float(spawn.Groups[1].Value.TrimEnd(',')), HostProcess.Float(spawn.Groups[2].Value.TrimEnd(','))),
                (HostProcess.Float(dolmen.Groups[1].Value), HostProcess.Float(dolmen.Groups[2].Value)), (300f, -300f), (-300f, 300f) }
                .Select(p => (X: (int)Math.Floor((p.Item1 + 32) / 64), Z: (int)Math.Floor((p.Item2 + 32) / 64))).ToList();
            var zones = Regex.Matches(output, @"Buff chests: spawned (\d+) in zone (-?\d+),(-?\d+)\.");
            Assert.NotEmpty(zones);
            foreach (Match zone in zones)
            {
                Assert.True(int.Parse(zone.Groups[1].Value) >= 1);
                int zx = int.Parse(zone.Groups[2].Value), zz = int.Parse(zone.Groups[3].Value);
                Assert.Contains(visited, v => Math.Abs(v.X - zx) <= 1 && Math.Abs(v.Z - zz) <= 1);
            }
        }

        [Fact]
        public void TerrainCaptureReadsBackTheGeneratorsHeights()
        {
            // The capture file lives in a fresh root and is deleted in finally, even when an
            // assert fails.
            string file = Path.Combine(HostProcess.NewSaveRoot(), "terrain.bin");
            try
            {
                string output = RunCapturing($"--save {HostProcess.NewSaveRoot()} --seed abc", file,
                    "/start", "/wait 400", "goto 300 0", "/wait 3", "pos", "goto -250 -410", "/wait 3", "pos", "/quit");
                Assert.Contains("Terrain capture complete: " + file, output);
                TerrainCapture capture;
                using (var stream = File.OpenRead(file)) capture = TerrainCapture.Read(stream);
                // The capture header must carry the baked seed, radius 1000 and the world version
                // 3001000.
                Assert.Equal(BakedSeed(output), capture.Seed);
                Assert.Equal(1000, capture.Radius);
                Assert.Equal(3001000, capture.WorldVersion);
                var seen = Positions(output);
                Assert.Equal(2, seen.Count);
                // Each height printed by "pos" must match the bilinear sample of the capture
                // within 0.01.
                foreach (var p in seen) Assert.Equal(p.H, capture.Sample(p.X, p.Z), 0.01f);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void PreviewPlacesEveryMinimumOrNamesTheTypeThatFails()
        {
            TerrainSettings settings = Settings(HostProcess.PluginFile("TERRAIN-GEN.yaml"));
            // Previews the shipped catalog on seed 12345 with the shipped settings, and every type
            // must reach its minimum.
            var layout = new TerrainGenerator(settings.WorldRadius, 12345, settings);
            layout.Bake(settings.GridCellSize);
            LocationCatalog catalog = Catalog(HostProcess.PluginFile("WORLD-LOCATIONS.yaml"));
            var placed = TerrainLocations.Preview(layout, settings, catalog);
            foreach (var type in catalog.Locations)
                Assert.True(placed.Count(p => p.Type == type.Key) >= type.Value.Minimum, type.Key);
            Assert.Contains(placed, p => p.Type == "StartTemple");

            // The Volcanoes type asks for a Lava biome, which the preview cannot satisfy, so it
            // must throw and name that type.
            var impossible = Catalog("locations:\n  StartTemple: {minimum: 1, variants: [StartTemple], biome: Meadows}\n  Volcanoes: {minimum: 1, variants: [Volcano1], biome: Lava}\n");
            var error = Assert.Throws<InvalidOperationException>(() => TerrainLocations.Preview(layout, settings, impossible));
            Assert.Contains("'Volcanoes'", error.Message);
        }
    }
}
