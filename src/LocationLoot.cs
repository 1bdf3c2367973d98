/*
 * Patches ZoneSystem.SpawnLocation and Container.AddDefaultItems with Harmony. A container that
 * fills its default items while a location spawns on the server then also receives entries from
 * the catalog's loot table for the biome at the spawn position. The prefix stores that biome index
 * in a static field and the postfix reads it. The finalizer resets it to -1 whether the spawn
 * returns or throws, so containers filled outside a spawn are left alone. CheckItems separately
 * logs loot names that ObjectDB cannot resolve to an item.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Muckheim
{
    /// <summary>World chest loot: containers spawned with a location get loot drawn from
    ///  the table of the biome at the location's position.</summary>
    internal static class LocationLoot
    {
        private const string LogPrefix = "World chest loot";
        /// <summary>
        /// -1 means no qualifying spawn is in progress; otherwise it is an index into
        /// TerrainGenerator.Order.
        /// </summary>
        private static int _spawningBiome = -1;

        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "SpawnLocation"),
                prefix: new HarmonyMethod(typeof(LocationLoot), nameof(SpawnLocationPrefix)),
                finalizer: new HarmonyMethod(typeof(LocationLoot),
                    nameof(SpawnLocationFinalizer)));
            harmony.Patch(AccessTools.Method(typeof(Container), "AddDefaultItems"),
                postfix: new HarmonyMethod(typeof(LocationLoot), nameof(AddDefaultItemsPostfix)));
        }

        // Remembers the biome at the spawn position while a location spawns. Client-mode
        // spawns and non-servers are skipped.
        private static void SpawnLocationPrefix(Vector3 pos, ZoneSystem.SpawnMode mode)
        {
            // Resetting first stops a skipped spawn from inheriting the previous spawn's biome.
            _spawningBiome = -1;
            if (mode == ZoneSystem.SpawnMode.Client || ZNet.instance == null
                || !ZNet.instance.IsServer() || TerrainPatcher.Layout == null)
                return;
            _spawningBiome = TerrainPatcher.Layout.Lookup(pos.x, pos.z).Biome;
        }

        /// <summary>
        /// Harmony runs finalizers even when the original throws; returning __exception unchanged
        /// rethrows it instead of swallowing it.
        /// </summary>
        private static Exception SpawnLocationFinalizer(Exception __exception)
        {
            _spawningBiome = -1;
            return __exception;
        }

        private static void AddDefaultItemsPostfix(Container __instance)
        {
            // Containers without default items are skipped, so only containers that would be
            // filled anyway get extra loot.
            if (_spawningBiome < 0 || __instance.m_defaultItems == null
                || __instance.m_defaultItems.IsEmpty())
                return;
            LootTable table = TableFor(_spawningBiome);
            Inventory inventory = __instance.GetInventory();
            if (table == null || inventory == null)
                return;
            // Catalog is non-null here because TableFor only returns a table from it. A draw count
            // of 0 skips AddLoot but still logs "added nothing".
            int draws = TerrainLocations.Catalog.PickLootDraws(UnityEngine.Random.value);
            List<string> added = draws > 0
                ? BuffChests.AddLoot(inventory, table, draws, 1f, LogPrefix)
                : new List<string>();
            Plugin.Log.LogInfo("World chest loot (" + TerrainGenerator.Order[_spawningBiome] + ", "
                + Utils.GetPrefabName(__instance.gameObject) + "): added "
                + (added.Count > 0 ? string.Join(", ", added) : "nothing") + ".");
        }

        private static LootTable TableFor(int biome)
        {
            // Null when there is no catalog, no loot_tables section or no table for this biome's
            // name; the container then keeps only its default items.
            Dictionary<string, LootTable> tables = TerrainLocations.Catalog != null
                ? TerrainLocations.Catalog.LootTables : null;
            return tables != null
                && tables.TryGetValue(TerrainGenerator.Order[biome], out LootTable table)
                ? table : null;
        }

        /// <summary>Logs an error if a loot item does not exist.</summary>
        internal static void CheckItems()
        {
            Dictionary<string, LootTable> tables = TerrainLocations.Catalog != null
                ? TerrainLocations.Catalog.LootTables : null;
            if (tables == null || ObjectDB.instance == null)
                return;
            foreach (KeyValuePair<string, LootTable> table in tables)
                foreach (LootItem item in table.Value.Items)
                    if (ObjectDB.instance.GetItemPrefab(item.Item) == null
                        || ObjectDB.instance.GetItemPrefab(item.Item).GetComponent<ItemDrop>()
                        == null)
                        Plugin.Log.LogError("World chest loot for " + table.Key
                            + ": unknown item " + item.Item + ".");
        }
    }

    /// <summary>A list of entries; how many are drawn follows
    ///  <see cref="LocationCatalog.LootDrawWeights"/>, 0 = no loot.</summary>
    public class LootTable
    {
        public LootItem[] Items { get; set; }
        public bool Unique { get; set; } = true;

        internal void Validate(string what)
        {
            // LocationCatalog.Parse calls this for each biome table, so bad tables stop loading.
            if (Items == null || Items.Length == 0)
                throw new System.IO.InvalidDataException(what + " requires at least one item.");
            foreach (LootItem item in Items)
                if (item == null || string.IsNullOrWhiteSpace(item.Item) || item.Min < 1
                    || item.Max < item.Min || item.Weight <= 0f)
                    throw new System.IO.InvalidDataException(
                        what + ": every item requires a name, 1 <= min <= max and weight > 0.");
        }
    }

    public sealed class LootItem
    {
        public string Item { get; set; }
        /// <summary>
        /// If the YAML omits these fields, an entry defaults to exactly one item at weight 1.
        /// </summary>
        public int Min { get; set; } = 1;
        public int Max { get; set; } = 1;
        public float Weight { get; set; } = 1f;
    }
}
