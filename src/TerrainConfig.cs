/*
 * Turns a terrain YAML file into checked settings, and picks the seed a new world uses. Parse
 * reads the YAML with underscored key names and rejects duplicate keys. It range-checks every
 * scalar, then copies the biome dictionary into an array in TerrainGenerator.Order, so that
 * Biome(index) can look biomes up by number. TerrainSeed uses the configured seed only for worlds
 * whose game seed is non-empty, and hashes seed strings into an int.
 */
using System;
using System.Collections.Generic;
using System.IO;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Muckheim
{
    internal static class TerrainSeed
    {
        /// <summary>
        /// A null or empty game seed marks a world that is not a player world.
        /// </summary>
        internal static bool IsPlayerWorld(string gameSeed) => !string.IsNullOrEmpty(gameSeed);

        /// <summary>
        /// Reads Enabled.Value, so the settings must come from Parse, which rejects a missing
        /// enabled key. Otherwise the game seed is returned unchanged.
        /// </summary>
        internal static string ForNewWorld(TerrainSettings settings, string gameSeed)
            => settings.Enabled.Value && IsPlayerWorld(gameSeed) && settings.Seed != null ? settings.Seed : gameSeed;

        /// <summary>
        /// Stable string hash over two interleaved lanes of characters,
        /// stopping at the first NUL character.
        /// </summary>
        internal static int ToWorldSeed(string seed)
        {
            if (seed == null) throw new ArgumentNullException(nameof(seed));
            // Even-indexed characters feed lane a and odd-indexed ones feed lane b, each as x*33
            // XOR char. For "ab": a = 177573^97 = 177604 and b = 177573^98 = 177607.
            if (seed.Length == 0) return 0;
            var a = 5381;
            var b = 5381;
            for (var index = 0; index < seed.Length; index += 2)
            {
                // A NUL ends hashing, so "ab\0c" hashes like "ab". This is why Parse rejects
                // configured seeds that contain NUL.
                if (seed[index] == '\0') break;
                a = a * 33 ^ seed[index];
                if (index + 1 >= seed.Length || seed[index + 1] == '\0') break;
                b = b * 33 ^ seed[index + 1];
            }
            // Overflow wraps here because C# integer arithmetic is unchecked by default.
            return a + b * 1566083941;
        }
    }

    /// <summary>
    /// TERRAIN-GEN.yaml settings. Every key is required and verified during parsing.
    /// </summary>
    internal sealed class TerrainSettings
    {
        public bool? Enabled { get; set; }
        public string Seed { get; set; }
        public int WorldRadius { get; set; }
        public float LocationDensity { get; set; }
        public double GridCellSize { get; set; }
        /// <summary>
        /// The NaN defaults make an omitted key fail its Finite check. Omitted zero-default fields
        /// fail their Positive or range checks instead, and a missing enabled key stays null and
        /// fails HasValue.
        /// </summary>
        public double OceanLandThreshold { get; set; } = double.NaN;
        public double BaseHeight { get; set; } = double.NaN;
        public double WarpFraction { get; set; }
        public double BorderFraction { get; set; }
        public double CoastMargin { get; set; }
        public double CoastWidth { get; set; }
        public Dictionary<string, BiomeSettings> Biomes { get; set; }
        public float PreviewInlandHeight { get; set; } = float.NaN;
        public double PreviewLocationRadius { get; set; }
        public double LocationMaxBorderBlend { get; set; } = double.NaN;

        /// <summary>
        /// Indexed by position in TerrainGenerator.Order. It stays null until Parse fills it, so
        /// calling Biome earlier throws.
        /// </summary>
        private BiomeSettings[] _orderedBiomes;

        internal BiomeSettings Biome(int index) => _orderedBiomes[index];

        internal static TerrainSettings Parse(TextReader reader)
        {
            var settings = new DeserializerBuilder()
                .WithNamingConvention(UnderscoredNamingConvention.Instance)
                .WithDuplicateKeyChecking()
                .Build()
                .Deserialize<TerrainSettings>(reader);
            // Every scalar failure gives the same message. Seed may be omitted, but if present it
            // must be non-blank and NUL-free. PreviewInlandHeight must lie above the ocean floor,
            // and LocationMaxBorderBlend must be in (0, 0.5].
            if (settings == null || !settings.Enabled.HasValue || settings.WorldRadius < 100 || settings.WorldRadius > 6000
                || (settings.Seed != null && (string.IsNullOrWhiteSpace(settings.Seed) || settings.Seed.IndexOf('\0') >= 0))
                || !Positive(settings.LocationDensity) || !Positive(settings.GridCellSize) || settings.GridCellSize < 1d || settings.GridCellSize > 20d
                || !Finite(settings.OceanLandThreshold) || settings.OceanLandThreshold < 0d || settings.OceanLandThreshold > 1d
                || !Finite(settings.BaseHeight) || settings.BaseHeight < 0d || settings.BaseHeight > 1d
                || !Positive(settings.WarpFraction) || !Positive(settings.BorderFraction)
                || !Positive(settings.CoastMargin) || !Positive(settings.CoastWidth)
                || !Finite(settings.PreviewInlandHeight) || settings.PreviewInlandHeight <= CoastalTerrain.OceanFloor || !Positive(settings.PreviewLocationRadius)
                || !Finite(settings.LocationMaxBorderBlend) || settings.LocationMaxBorderBlend <= 0d || settings.LocationMaxBorderBlend > 0.5d)
                throw new InvalidDataException("Invalid TERRAIN-GEN.yaml: check the radius and terrain parameters.");
            // Checks only the count here; each required name is then looked up individually below.
            if (settings.Biomes == null || settings.Biomes.Count != TerrainGenerator.BiomeCount)
                throw new InvalidDataException("TERRAIN-GEN.yaml requires exactly the eight named biomes.");
            settings._orderedBiomes = new BiomeSettings[TerrainGenerator.BiomeCount];
            for (var index = 0; index < TerrainGenerator.BiomeCount; ++index)
            {
                var name = TerrainGenerator.Order[index];
                // Angle may be any finite value. HeightOffset must also fit in a float's range.
                if (!settings.Biomes.TryGetValue(name, out var biome) || biome == null || !Finite(biome.Angle) || !Finite(biome.Distance) || biome.Distance < 0d || !Positive(biome.Size)
                    || !Finite(biome.HeightOffset) || biome.HeightOffset < float.MinValue || biome.HeightOffset > float.MaxValue)
                    throw new InvalidDataException($"Biome '{name}' requires a finite angle and height_offset, a non-negative distance, and a positive size.");
                settings._orderedBiomes[index] = biome;
            }
            return settings;
        }

        /// <summary>
        /// Float properties widen to double when passed to these helpers, so one check serves both
        /// types.
        /// </summary>
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        private static bool Positive(double value) => Finite(value) && value > 0d;
    }

    internal sealed class BiomeSettings
    {
        /// <summary>
        /// NaN defaults make any omitted biome key fail validation in Parse.
        /// </summary>
        public double Angle { get; set; } = double.NaN;
        public double Distance { get; set; } = double.NaN;
        public double Size { get; set; } = double.NaN;
        public double HeightOffset { get; set; } = double.NaN;
    }
}
