/*
 * Holds the buff chest settings loaded from a YAML table. Parse reads it with underscored key
 * names and rejects repeated keys. It then checks every value, resolves skill names and biome
 * keys, and only afterwards writes the results into the static properties. The server sends the
 * part needed for tooltips with WriteClientPart, and clients apply it with ReadClientPart, which
 * must read fields in the same order. On a client the placement, prefab and loot data are reset to
 * empty or neutral values, so PrefabsFor and LootFor return nothing there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using static Skills;

namespace Muckheim;

internal static class BuffChestTable
{
    /// <summary>Raised levels are clamped to this.</summary>
    internal static float SkillCap { get; private set; } = 100f;

    /// <summary>Gold dropped by the chest; each player receives the same random amount within this range.</summary>
    internal static int GoldDropMin { get; private set; }
    /// <summary>
    /// Parse requires 0 &lt;= GoldDropMin &lt;= GoldDropMax; equal bounds are allowed.
    /// </summary>
    internal static int GoldDropMax { get; private set; }

    /// <summary>Minimum horizontal distance between buff chests within one biome.</summary>
    internal static float MinSpacing { get; private set; }

    /// <summary>Fraction of a biome window that must match before a border point joins it.</summary>
    internal static float MaxBorderBlend { get; private set; }

    /// <summary>Weight of a player's own higher skills in the random pool; 1 = equal odds.</summary>
    internal static float PreferredSkillWeight { get; private set; } = 1f;

    /// <summary>Skills of the combat and movement pools.</summary>
    internal static HashSet<SkillType> CombatMovementSkills { get; private set; }

    /// <summary>
    /// Kept in the order of the YAML list. On clients PerBiome is not sent, so each tier there
    /// keeps its default of -1.
    /// </summary>
    internal static Tier[] Tiers { get; private set; }

    /// <summary>Chest used when no table for the biome can be placed (for example 4 groups).</summary>
    internal static string FallbackPrefab { get; private set; }

    /// <summary>Multiplies the quantity of every chest line. Per-biome loot overrides it.</summary>
    internal static float LootMultiplier { get; private set; } = 1f;

    /// <summary>
    /// Indexed by position in TerrainGenerator.Order; each slot holds the non-blank prefab names
    /// for that biome and may be empty.
    /// </summary>
    private static string[][] _prefabsByBiome;
    /// <summary>
    /// Uses the same indexing; a null slot means no override for that biome. It starts empty, so
    /// LootFor returns null until a table is parsed.
    /// </summary>
    private static LootTable[] _lootByBiome = new LootTable[0];

    /// <summary>
    /// YAML shape read by Parse; with the underscored naming convention a property such as
    /// GoldDropMin maps to the key gold_drop_min.
    /// </summary>
    internal sealed class Configuration
    {
        public float      SkillCap              { get; set; }
        public int        GoldDropMin           { get; set; }
        public int        GoldDropMax           { get; set; }
        public float      MinSpacing            { get; set; }
        public float      MaxBorderBlend        { get; set; }
        public float      PreferredSkillWeight  { get; set; } = 1f;
        public float      LootMultiplier        { get; set; } = 1f;
        public string[]   CombatMovementSkills  { get; set; }
        public Tier[]     Tiers                 { get; set; }
        public Dictionary<string, string[]> ChestPrefabs { get; set; }
        public string     FallbackPrefab        { get; set; }

        /// <summary>Optional per-biome loot; quantities are plain levels and skip the host's modifier.</summary>
        public Dictionary<string, LootTable> LootTables { get; set; }
    }

    public sealed class Tier
    {
        public string   Name    { get; set; }
        /// <summary>
        /// Cost and PerBiome default to -1, so a tier that omits either key fails Parse, which
        /// requires both to be &gt;= 0.
        /// </summary>
        public int      Cost    { get; set; } = -1;
        public int      PerBiome { get; set; } = -1;
        public int      Levels  { get; set; }  // ignored with max_out
        public bool     MaxOut  { get; set; }
        /// <summary>
        /// Accepts any, prefer_combat_movement or combat_movement, trimmed and case-insensitive;
        /// null is treated as empty and throws, as does any other text. A tier that omits the key
        /// keeps Pool at its default, Any.
        /// </summary>
        public string Skills
        {
            get => Pool.ToString();
            set => Pool = (value ?? "").Trim().ToLowerInvariant() switch
            {
                "any"                  => SkillPool.Any,
                "prefer_combat_movement" => SkillPool.PreferCombatMovement,
                "combat_movement"      => SkillPool.CombatMovement,
                _ => throw new InvalidDataException("Unknown buff chest skill pool: " + value)
            };
        }

        /// <summary>
        /// YamlIgnore stops the deserializer from mapping Pool directly; it is set only through
        /// Skills or, on clients, from the number sent by the server.
        /// </summary>
        [YamlIgnore]
        internal SkillPool Pool { get; set; }

        /// <summary>Tooltip line every player sees for the tier (no player-specific text).</summary>
        internal string RewardText()
        {
            // Only CombatMovement is described as restricted, so PreferCombatMovement reads as any
            // skill. Example: Levels 5 with CombatMovement gives "+5 levels in a random
            // combat/movement skill".
            string pool = Pool == SkillPool.CombatMovement ? "a random combat/movement skill" : "a random skill";
            return MaxOut ? "max out " + pool : "+" + Levels + " levels in " + pool;
        }
    }

    internal enum SkillPool { Any, PreferCombatMovement, CombatMovement }

    /// <summary>Returns the loot override for a biome, or null for the chest.yml default.</summary>
    internal static LootTable LootFor(int biome)
    {
        // An out-of-range index gives null rather than throwing, and that includes every index on
        // a client, where the array is empty.
        return biome >= 0 && biome < _lootByBiome.Length ? _lootByBiome[biome] : null;
    }

    internal static string[] PrefabsFor(int biome)
    {
        // Returns an empty array, not null, for an out-of-range biome.
        return biome >= 0 && biome < _prefabsByBiome.Length ? _prefabsByBiome[biome] : Array.Empty<string>();
    }

    internal static void Parse(TextReader reader)
    {
        // Duplicate-key checking makes a mapping that repeats a key throw during deserialization.
        var deserializer = new DeserializerBuilder()
            .WithNamingConvention(UnderscoredNamingConvention.Instance)
            .WithDuplicateKeyChecking()
            .Build();

        var cfg = deserializer.Deserialize<Configuration>(reader);
        // MaxBorderBlend must lie in (0, 0.5]: 0.5 passes, while 0 or 0.6 fails.
        // CombatMovementSkills and LootTables may be absent, but ChestPrefabs and FallbackPrefab
        // may not.
        if (cfg == null || cfg.SkillCap < 100f
            || cfg.GoldDropMin < 0 || cfg.GoldDropMax < cfg.GoldDropMin
            || cfg.MinSpacing < 0f || cfg.MaxBorderBlend <= 0f || cfg.MaxBorderBlend > 0.5f
            || cfg.PreferredSkillWeight < 1f
            || cfg.Tiers == null || cfg.Tiers.Length == 0
            || cfg.ChestPrefabs == null || string.IsNullOrWhiteSpace(cfg.FallbackPrefab))
        {
            throw new InvalidDataException("The buff chest table requires a skill cap >= 100, a valid gold range, placement values, tiers and chest prefabs.");
        }

        var combat = new HashSet<SkillType>();
        // A missing skill list counts as empty. Names are matched case-insensitively against
        // SkillType, and None and All are refused. Repeated names collapse into one entry in the
        // set.
        foreach (string name in cfg.CombatMovementSkills ?? new string[0])
        {
            if (!Enum.TryParse(name, ignoreCase: true, out SkillType skill) ||
                skill == SkillType.None || skill == SkillType.All)
                throw new InvalidDataException("Unknown combat/movement skill in the buff chest table: " + name);
            combat.Add(skill);
        }

        for (int i = 0; i < cfg.Tiers.Length; i++)
        {
            var tier = cfg.Tiers[i];
            if (tier == null || string.IsNullOrWhiteSpace(tier.Name) || tier.Cost < 0 || tier.PerBiome < 0 || (!tier.MaxOut && tier.Levels <= 0))
                throw new InvalidDataException("Buff chest tier " + i + " requires a name, cost >= 0, per_biome >= 0 and levels > 0 (or max_out).");
            // Both PreferCombatMovement and CombatMovement need at least one listed skill; Any
            // does not.
            if (tier.Pool != SkillPool.Any && combat.Count == 0)
                throw new InvalidDataException("Buff chest tier " + i + " uses combat/movement skills but none are listed.");
        }

        // Has one slot per biome in TerrainGenerator.Order. A biome absent from ChestPrefabs or
        // mapped to null gets an empty array, and blank names are dropped, so a list of only
        // blanks also ends up empty.
        var prefabs = new string[TerrainGenerator.BiomeCount][];
        for (int i = 0; i < prefabs.Length; i++)
            prefabs[i] = cfg.ChestPrefabs.TryGetValue(TerrainGenerator.Order[i], out var list) && list != null
                ? list.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray()
                : new string[0];

        // Keys are compared exactly against TerrainGenerator.Order, so a key that differs only in
        // case is reported as unknown.
        foreach (string key in cfg.ChestPrefabs.Keys)
            if (Array.IndexOf(TerrainGenerator.Order, key) < 0)
                throw new InvalidDataException("Unknown biome in buff chest prefabs: " + key);

        if (cfg.LootMultiplier <= 0f)
            throw new InvalidDataException("The buff chest loot_multiplier must be > 0.");

        var loot = new LootTable[TerrainGenerator.BiomeCount];
        // A missing loot_tables section leaves every slot null. A biome mapped to null is accepted
        // and keeps its slot null, which LootFor reports as no override.
        foreach (var entry in cfg.LootTables ?? new Dictionary<string, LootTable>())
        {
            int index = Array.IndexOf(TerrainGenerator.Order, entry.Key);
            if (index < 0)
                throw new InvalidDataException("Unknown biome in buff chest loot tables: " + entry.Key);
            entry.Value?.Validate("Buff chest loot for " + entry.Key);
            loot[index] = entry.Value;
        }

        // Assignment starts only after every check above has passed, so an exception earlier
        // leaves the previous table fully in force.
        SkillCap = cfg.SkillCap;
        GoldDropMin = cfg.GoldDropMin;
        GoldDropMax = cfg.GoldDropMax;
        MinSpacing = cfg.MinSpacing;
        MaxBorderBlend = cfg.MaxBorderBlend;
        PreferredSkillWeight = cfg.PreferredSkillWeight;
        LootMultiplier = cfg.LootMultiplier;
        CombatMovementSkills = combat;
        Tiers = cfg.Tiers;
        FallbackPrefab = cfg.FallbackPrefab;
        _prefabsByBiome = prefabs;
        _lootByBiome = loot;
    }

    /// <summary>Server-to-client copy for the tooltip.</summary>
    internal static void WriteClientPart(ZPackage pkg)
    {
        // This field order is the wire format ReadClientPart expects, so any added or reordered
        // field must change on both sides. PerBiome, spacing, prefabs, fallback and loot are not
        // sent.
        pkg.Write(SkillCap);
        pkg.Write(GoldDropMin);
        pkg.Write(GoldDropMax);
        pkg.Write(PreferredSkillWeight);
        pkg.Write(CombatMovementSkills.Count);
        foreach (var skill in CombatMovementSkills) pkg.Write((int)skill);
        pkg.Write(Tiers.Length);
        foreach (var tier in Tiers)
        {
            pkg.Write(tier.Name);
            pkg.Write(tier.Cost);
            pkg.Write(tier.Levels);
            pkg.Write(tier.MaxOut);
            pkg.Write((int)tier.Pool);
        }
    }

    internal static void ReadClientPart(ZPackage pkg)
    {
        // Values are read into locals and checked before any property is assigned, so a rejected
        // packet leaves the client's current settings in place. Only the cap, the gold range and a
        // non-zero tier count are checked.
        var cap = pkg.ReadSingle();
        var goldMin = pkg.ReadInt();
        var goldMax = pkg.ReadInt();
        var preferredWeight = pkg.ReadSingle();
        var combat = new HashSet<SkillType>();
        for (int count = pkg.ReadInt(); count > 0; count--) combat.Add((SkillType)pkg.ReadInt());
        var tiers = new Tier[pkg.ReadInt()];
        for (int i = 0; i < tiers.Length; i++)
        {
            tiers[i] = new Tier
            {
                Name = pkg.ReadString(), Cost = pkg.ReadInt(), Levels = pkg.ReadInt(),
                MaxOut = pkg.ReadBool(), Pool = (SkillPool)pkg.ReadInt()
            };
        }

        if (cap < 100f || goldMin < 0 || goldMax < goldMin || tiers.Length == 0)
            throw new InvalidDataException("The server sent an invalid buff chest table.");

        SkillCap = cap;
        GoldDropMin = goldMin;
        GoldDropMax = goldMax;
        PreferredSkillWeight = preferredWeight;
        CombatMovementSkills = combat;
        Tiers = tiers;

        // These are server-only placement and loot values. Resetting them stops a client from
        // keeping values from an earlier parse, and LootMultiplier returns to its neutral 1.
        MinSpacing = 0f;
        MaxBorderBlend = 0f;
        FallbackPrefab = null;
        _prefabsByBiome = new string[0][];
        _lootByBiome = new LootTable[0];
        LootMultiplier = 1f;
    }
}
