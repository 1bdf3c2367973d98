/*
 * Reads recipe and piece overrides from YAML, checks every entry, and hands the result to Bind.
 * Parse builds a Configuration whose two dictionaries are never null. It throws
 * InvalidDataException on the first bad entry, so a file is accepted whole or not at all. Bind
 * then replaces the static Overrides and PieceOverrides and calls Recipes.Reapply, so readers of
 * those properties see the last bound file.
 */
using System.Collections.Generic;
using System.IO;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Muckheim
{
    /// Recipe and piece overrides read from YAML. Missing keys keep the current values.
    internal static class RecipeTable
    {
        /// <summary>
        /// Named in the empty-station error as the value to write for no station; Parse itself
        /// accepts it like any other name.
        /// </summary>
        internal const string NoStation = "none";

        /// <summary>
        /// Root of the YAML document; under the underscored naming convention its keys are recipes
        /// and pieces, each mapping a name to an entry.
        /// </summary>
        internal sealed class Configuration
        {
            public Dictionary<string, Entry> Recipes { get; set; }
            public Dictionary<string, PieceEntry> Pieces { get; set; }
        }

        /// <summary>
        /// Nullable members let Parse tell a key left out of the YAML (null) from a written value;
        /// the keys read as amount, enabled, station, station_level, repair_station and resources.
        /// </summary>
        public sealed class Entry
        {
            public int? Amount { get; set; }
            public bool? Enabled { get; set; }
            public string Station { get; set; }
            public int? StationLevel { get; set; }
            public string RepairStation { get; set; }
            public List<Resource> Resources { get; set; }
        }

        public sealed class Resource
        {
            public string Item { get; set; }
            /// <summary>
            /// Defaults to -1 so that a resource written without an amount fails the amount &gt;= 0
            /// check in Parse instead of passing as zero.
            /// </summary>
            public int Amount { get; set; } = -1;
            public int? PerLevel { get; set; }
        }

        public sealed class PieceEntry
        {
            public bool? Enabled { get; set; }
            public string Station { get; set; }
            public List<PieceResource> Resources { get; set; }
        }

        public sealed class PieceResource
        {
            public string Item { get; set; }
            public int Amount { get; set; } = -1;
            public bool? Recover { get; set; }
        }

        internal static Configuration Parse(TextReader reader)
        {
            // With duplicate key checking, a YAML mapping that repeats a key fails to deserialize.
            // An empty document yields null, which is replaced here by an empty Configuration.
            Configuration configuration = new DeserializerBuilder()
                .WithNamingConvention(UnderscoredNamingConvention.Instance)
                .WithDuplicateKeyChecking()
                .Build()
                .Deserialize<Configuration>(reader) ?? new Configuration();

            // Sections left out of the file become empty dictionaries, so the loops below and
            // later readers need no null checks.
            configuration.Recipes = configuration.Recipes ?? new Dictionary<string, Entry>();
            configuration.Pieces = configuration.Pieces ?? new Dictionary<string, PieceEntry>();

            foreach (var pair in configuration.Recipes)
            {
                string where = "Recipe override " + pair.Key;
                Entry entry = pair.Value;
                if (string.IsNullOrWhiteSpace(pair.Key) || entry == null)
                {
                    throw new InvalidDataException(where + " is empty.");
                }
                // Zero or negative counts are rejected, while an absent value (null) passes
                // untouched.
                if (entry.Amount.HasValue && entry.Amount.Value < 1)
                {
                    throw new InvalidDataException(where + ": amount must be >= 1.");
                }
                if (entry.StationLevel.HasValue && entry.StationLevel.Value < 1)
                {
                    throw new InvalidDataException(where + ": station_level must be >= 1.");
                }
                CheckStation(where, entry.Station);
                CheckStation(where, entry.RepairStation);
                if (entry.Resources != null)
                {
                    // Item names are compared case-sensitively, so Wood and wood count as two
                    // different resources.
                    HashSet<string> used = new HashSet<string>();
                    foreach (Resource resource in entry.Resources)
                    {
                        // An amount of 0 is allowed; only a missing or negative amount, or a
                        // negative per_level, fails.
                        if (resource == null
                            || string.IsNullOrWhiteSpace(resource.Item)
                            || resource.Amount < 0
                            || (resource.PerLevel.HasValue && resource.PerLevel.Value < 0))
                        {
                            throw new InvalidDataException(where + ": every resource needs an item and amount >= 0 (per_level >= 0).");
                        }
                        if (!used.Add(resource.Item))
                        {
                            throw new InvalidDataException(where + ": resource " + resource.Item + " is listed twice.");
                        }
                    }
                }
            }

            foreach (var pair in configuration.Pieces)
            {
                string where = "Piece override " + pair.Key;
                PieceEntry entry = pair.Value;
                if (string.IsNullOrWhiteSpace(pair.Key) || entry == null)
                {
                    throw new InvalidDataException(where + " is empty.");
                }
                CheckStation(where, entry.Station);
                if (entry.Resources != null)
                {
                    HashSet<string> used = new HashSet<string>();
                    foreach (PieceResource resource in entry.Resources)
                    {
                        if (resource == null || string.IsNullOrWhiteSpace(resource.Item) || resource.Amount < 0)
                        {
                            throw new InvalidDataException(where + ": every resource needs an item and amount >= 0.");
                        }
                        if (!used.Add(resource.Item))
                        {
                            throw new InvalidDataException(where + ": resource " + resource.Item + " is listed twice.");
                        }
                    }
                }
            }

            return configuration;
        }

        private static void CheckStation(string where, string station)
        {
            // Null means the key was left out and passes; an empty or whitespace-only name is
            // rejected.
            if (station != null && string.IsNullOrWhiteSpace(station))
            {
                throw new InvalidDataException(where + ": a station name is empty (use " + NoStation + " for no station).");
            }
        }

        /// The overrides last bound; binding reapplies the recipes.
        internal static Dictionary<string, Entry> Overrides { get; private set; } = new Dictionary<string, Entry>();
        internal static Dictionary<string, PieceEntry> PieceOverrides { get; private set; } = new Dictionary<string, PieceEntry>();

        /// <summary>
        /// Expects a Configuration from Parse, whose dictionaries are non-null; the new overrides
        /// are stored before Reapply runs so it reads the new values.
        /// </summary>
        internal static void Bind(Configuration configuration)
        {
            Overrides = configuration.Recipes;
            PieceOverrides = configuration.Pieces;
            Recipes.Reapply();
        }
    }
}
