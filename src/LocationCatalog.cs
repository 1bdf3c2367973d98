/*
 * Deserializes a YAML location catalog with underscored key names, rejecting duplicate keys, and
 * validates every part before returning it. Afterwards every location type has a non-negative
 * Minimum and a non-empty list of variants that are unique across the whole catalog. Draw weights
 * and any per-biome loot tables are also checked. Invalid content throws InvalidDataException
 * naming the offending type, variant or biome. At runtime it reports whether a variant is disabled
 * and turns a roll in [0, 1] into a loot draw count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Muckheim
{
    /// <summary>Location types and world chest loot tables.</summary>
    internal sealed class LocationCatalog
    {
        public Dictionary<string, LocationType> Locations { get; set; }
        public Dictionary<string, LootTable> LootTables { get; set; }
        /// <summary>
        /// The index is the number of entries drawn and the value is its relative weight; the
        /// default {0, 1} always draws exactly one entry.
        /// </summary>
        public float[] LootDrawWeights { get; set; } = { 0f, 1f };

        internal static LocationCatalog Parse(TextReader reader)
        {
            IDeserializer deserializer = new DeserializerBuilder()
                .WithNamingConvention(UnderscoredNamingConvention.Instance)
                .WithDuplicateKeyChecking()
                .Build();
            LocationCatalog catalog = deserializer.Deserialize<LocationCatalog>(reader);
            // A missing or empty locations map is rejected as well as an empty document.
            if (catalog == null || catalog.Locations == null || catalog.Locations.Count == 0)
                throw new InvalidDataException(
                    "The world location catalog must contain at least one location type.");

            // One ordinal set spans all types, so a variant may belong to only one type, which
            // keeps IsDisabled unambiguous.
            HashSet<string> variants = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, LocationType> location in catalog.Locations)
            {
                LocationType value = location.Value;
                if (string.IsNullOrWhiteSpace(location.Key) || value == null
                    || value.Minimum == null || value.Minimum.Value < 0
                    || value.Variants == null || value.Variants.Count == 0)
                    throw new InvalidDataException("Location type '" + location.Key
                        + "' requires a non-negative minimum and a non-empty variants list.");
                // A disabled type spawns nothing, so a positive minimum could never be met.
                if (value.Disabled && value.Minimum.Value > 0)
                    throw new InvalidDataException("Location type '" + location.Key
                        + "' is disabled, so its minimum must be 0.");
                foreach (string variant in value.Variants)
                {
                    if (string.IsNullOrWhiteSpace(variant) || !variants.Add(variant))
                        throw new InvalidDataException("Location variant '" + variant
                            + "' is empty or appears more than once.");
                }
            }
            float[] weights = catalog.LootDrawWeights;
            // Rejecting a zero sum keeps PickLootDraws from scaling every roll to 0.
            if (weights == null || weights.Length == 0 || weights.Any(w => w < 0)
                || weights.Sum() <= 0)
                throw new InvalidDataException("loot_draw_weights requires non-negative weights"
                    + " for drawing 0, 1, 2, ... entries, not all 0.");
            // A missing loot_tables section counts as empty. Keys must match names in
            // TerrainGenerator.Order, because loot lookup indexes tables by those names.
            foreach (KeyValuePair<string, LootTable> table in catalog.LootTables
                ?? new Dictionary<string, LootTable>())
            {
                if (Array.IndexOf(TerrainGenerator.Order, table.Key) < 0)
                    throw new InvalidDataException(
                        "Unknown biome in world chest loot tables: " + table.Key);
                if (table.Value == null)
                    throw new InvalidDataException("World chest loot for " + table.Key + " is empty.");
                table.Value.Validate("World chest loot for " + table.Key);
            }
            return catalog;
        }

        /// <summary>Whether a variant belongs to a disabled location type (spawns nothing).</summary>
        internal bool IsDisabled(string variant)
        {
            // Scans every type; an unknown variant yields false.
            foreach (LocationType type in Locations.Values)
                if (type.Disabled && type.Variants.Contains(variant))
                    return true;
            return false;
        }

        /// <summary>Roll-based draw count: pick by cumulative weight, roll in [0, 1].</summary>
        internal int PickLootDraws(float roll)
        {
            // Example: with weights {1, 2, 1} and roll 0.6, pick is 2.4; it becomes 1.4 after
            // index 0 and -0.6 after index 1, so 1 is returned.
            float pick = roll * LootDrawWeights.Sum();
            for (int d = 0; d < LootDrawWeights.Length; d++)
            {
                pick -= LootDrawWeights[d];
                // Counts with weight 0 are never returned, either here or by the fallback below.
                if (pick < 0 && LootDrawWeights[d] > 0) return d;
            }
            // roll == 1f: last drawable count.
            return Array.FindLastIndex(LootDrawWeights, w => w > 0);
        }
    }

    /// <summary>One location type: a dungeon and its variants.</summary>
    internal sealed class LocationType
    {
        /// <summary>Minimum number of this type that must exist. 0 = no guarantee.</summary>
        public int? Minimum { get; set; }
        /// <summary>The type's variants spawn nothing.</summary>
        public bool Disabled { get; set; }
        /// <summary>
        /// Compared ordinally and unique across the catalog.
        /// </summary>
        public List<string> Variants { get; set; }
        /// <summary>
        /// Parse does not check Biome, Biomes or Note.
        /// </summary>
        public string Biome { get; set; }

        /// <summary>Allowed biomes, any of them.</summary>
        public List<string> Biomes { get; set; }
        public string Note { get; set; }
    }
}
