/*
 * Overrides crafting recipes and build-piece costs from a YAML table after the game builds its
 * item database, and adds a terminal command to inspect or dump them. Harmony postfixes on
 * ObjectDB.Awake and CopyOtherDB call Reapply on the live database. Reapply snapshots any recipe
 * or build piece it has not seen yet, restores every snapshot, then applies RecipeTable's recipe
 * and piece entries by asset name and collects problems for the log. The two snapshot dictionaries
 * are the shared state: they feed the restore step, the station lookup, the per-ingredient
 * defaults and the dump, so Reapply must have filled them before any of those run.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using YamlDotNet.RepresentationModel;
using YamlDotNet.Serialization;

namespace Muckheim
{
    /// <summary>
    /// Data-driven crafting: Recipes merges the recipe and build piece overrides from
    /// RECIPES.yaml onto the game's Recipe and Piece assets whenever ObjectDB is built.
    /// The game's own values are snapshotted first and restored on every rebuild, so the
    /// overrides are the whole story. Names in the file are the game's own asset names;
    /// "recipes dump" writes every loaded recipe and build piece out as a reference sheet,
    /// grouped by station and by build tool (use it as a template).
    /// </summary>
    internal static class Recipes
    {
        /// <summary>The reference sheet "recipes dump" writes, next to RECIPES.yaml.</summary>
        internal const string VanillaDumpFile = "RECIPES-VANILLA.yaml";

        // The game's recipes, as loaded, so a rebuild can take an override away again.
        private static readonly Dictionary<Recipe, Snapshot> Vanilla = new Dictionary<Recipe, Snapshot>();

        // The build pieces the recipes file knows by name, and what the game made of them.
        private static readonly Dictionary<Piece, PieceSnapshot> VanillaPieces = new Dictionary<Piece, PieceSnapshot>();

        /// <summary>
        /// The values one recipe had when it was first seen, used to undo overrides on each rebuild
        /// and as the source for the dump.
        /// </summary>
        private sealed class Snapshot
        {
            internal int Amount;
            internal bool Enabled;
            internal CraftingStation Station;
            internal CraftingStation RepairStation;
            internal int MinStationLevel;
            /// <summary>
            /// The array reference as loaded, not a copy; overrides assign fresh arrays instead of
            /// editing this one, so it keeps the game's ingredients for restores and per-ingredient
            /// defaults.
            /// </summary>
            internal Piece.Requirement[] Resources;
        }

        /// <summary>
        /// The same for a build piece, which has no amount, level or repair station of its own.
        /// </summary>
        private sealed class PieceSnapshot
        {
            internal bool Enabled;
            internal CraftingStation Station;
            internal Piece.Requirement[] Resources;
            /// <summary>
            /// Name of the item whose build table first listed the piece; only the dump uses it,
            /// for grouping.
            /// </summary>
            internal string Tool;
        }

        /// <summary>
        /// Called once with the plugin's Harmony instance; both database rebuild paths share one
        /// postfix, and the terminal hook adds the console command.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            // The game rebuilds ObjectDB.instance.m_recipes on Awake and when another
            // database is copied over it.
            HarmonyMethod rebuilt = new HarmonyMethod(typeof(Recipes), nameof(ObjectDbPostfix));
            // Awake builds the recipe list for the first time, so overrides land as soon as the
            // database exists.
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake)), postfix: rebuilt);
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB)), postfix: rebuilt);
            // InitTerminal runs when a terminal is set up, which is where console commands are
            // registered.
            harmony.Patch(AccessTools.Method(typeof(Terminal), nameof(Terminal.InitTerminal)),
                postfix: new HarmonyMethod(typeof(Recipes), nameof(RegisterCommands)));
        }

        private static void ObjectDbPostfix(ObjectDB __instance)
        {
            // Only the live ObjectDB.instance is rewritten; a postfix on any other ObjectDB
            // returns without changing anything.
            if (__instance != ObjectDB.instance)
            {
                return;
            }
            Reapply();
        }

        /// <summary>
        /// Restores every snapshotted recipe and build piece to the game's values, then
        /// applies the overrides from RECIPES.yaml.
        /// </summary>
        internal static void Reapply()
        {
            ObjectDB db = ObjectDB.instance;
            // Nothing is snapshotted before the recipe list exists; RecipesCommand relies on that
            // to tell that the database is not loaded yet.
            if (db == null || db.m_recipes == null || db.m_recipes.Count == 0)
            {
                return;
            }
            // Snapshots are keyed by object reference and taken once. A recipe already present is
            // not captured again, because on a later rebuild it still holds the overrides from the
            // previous pass, and those would become its "game" values.
            foreach (Recipe recipe in db.m_recipes.Where(r => r != null && !Vanilla.ContainsKey(r)))
            {
                Vanilla[recipe] = new Snapshot
                {
                    Amount = recipe.m_amount,
                    Enabled = recipe.m_enabled,
                    Station = recipe.m_craftingStation,
                    RepairStation = recipe.m_repairStation,
                    MinStationLevel = recipe.m_minStationLevel,
                    Resources = recipe.m_resources
                };
            }
            // Build pieces are only reachable from the items that carry their tools.
            foreach (GameObject item in db.m_items.Where(i => i != null))
            {
                // Items with no ItemDrop or no build table are skipped; only tool items lead to
                // build pieces.
                ItemDrop itemDrop = item.GetComponent<ItemDrop>();
                PieceTable pieces = itemDrop != null ? itemDrop.m_itemData.m_shared.m_buildPieces : null;
                if (pieces == null || pieces.m_pieces == null)
                {
                    continue;
                }
                foreach (Piece piece in pieces.m_pieces.Where(g => g != null).Select(g => g.GetComponent<Piece>()))
                {
                    // A piece listed by several tools is recorded once, under the first tool met
                    // in m_items order.
                    if (piece != null && !VanillaPieces.ContainsKey(piece))
                    {
                        VanillaPieces[piece] = new PieceSnapshot
                        {
                            Enabled = piece.m_enabled,
                            Station = piece.m_craftingStation,
                            Resources = piece.m_resources,
                            Tool = item.name
                        };
                    }
                }
            }
            // Pieces are restored before any override is read, so an entry removed from the file
            // takes effect on the next rebuild.
            foreach (KeyValuePair<Piece, PieceSnapshot> snapshot in VanillaPieces.Where(p => p.Key != null))
            {
                snapshot.Key.m_enabled = snapshot.Value.Enabled;
                snapshot.Key.m_craftingStation = snapshot.Value.Station;
                snapshot.Key.m_resources = snapshot.Value.Resources;
            }
            // Put the game's values back before the overrides are applied.
            foreach (KeyValuePair<Recipe, Snapshot> snapshot in Vanilla.Where(p => p.Key != null))
            {
                Recipe recipe = snapshot.Key;
                Snapshot value = snapshot.Value;
                recipe.m_amount = value.Amount;
                recipe.m_enabled = value.Enabled;
                recipe.m_craftingStation = value.Station;
                recipe.m_repairStation = value.RepairStation;
                recipe.m_minStationLevel = value.MinStationLevel;
                recipe.m_resources = value.Resources;
            }
            // The restore above has already run, so an empty table leaves everything at the game's
            // values rather than leaving old overrides in place.
            Dictionary<string, RecipeTable.Entry> overrides = RecipeTable.Overrides;
            Dictionary<string, RecipeTable.PieceEntry> pieceOverrides = RecipeTable.PieceOverrides;
            if (overrides.Count == 0 && pieceOverrides.Count == 0)
            {
                return;
            }
            // Several recipes can share a name; each one with the name receives the same entry.
            Dictionary<string, List<Recipe>> byName = db.m_recipes.Where(r => r != null)
                .GroupBy(r => r.name).ToDictionary(g => g.Key, g => g.ToList());
            Dictionary<string, CraftingStation> stations = Stations();
            List<string> problems = new List<string>();

            // Counts matched names, not recipe objects. For example, three entries with one
            // unknown name log "applied 2 of 3".
            int applied = 0;
            foreach (KeyValuePair<string, RecipeTable.Entry> entry in overrides)
            {
                if (!byName.TryGetValue(entry.Key, out List<Recipe> recipes))
                {
                    problems.Add($"unknown recipe {entry.Key}");
                    continue;
                }
                foreach (Recipe recipe in recipes)
                {
                    ApplyEntry(db, recipe, entry.Key, entry.Value, stations, problems);
                }
                applied++;
            }
            // And the same for the build pieces the game's assets carry.
            Dictionary<string, List<Piece>> piecesByName = VanillaPieces.Keys.Where(p => p != null)
                .GroupBy(p => p.gameObject.name).ToDictionary(g => g.Key, g => g.ToList());
            // piecesByName is keyed by prefab object name and covers only pieces reachable from a
            // tool item, so a piece no tool lists is reported as unknown.
            int appliedPieces = 0;
            foreach (KeyValuePair<string, RecipeTable.PieceEntry> entry in pieceOverrides)
            {
                if (!piecesByName.TryGetValue(entry.Key, out List<Piece> pieces))
                {
                    problems.Add($"unknown piece {entry.Key}");
                    continue;
                }
                foreach (Piece piece in pieces)
                {
                    ApplyPiece(db, piece, entry.Key, entry.Value, stations, problems);
                }
                appliedPieces++;
            }
            // One summary line per rebuild, with the problem count appended only when there are
            // problems.
            Plugin.Log.LogInfo($"Recipes: applied {applied} of {overrides.Count} recipe overrides and {appliedPieces} of "
                + $"{pieceOverrides.Count} piece overrides from RECIPES.yaml{(problems.Count > 0 ? $" ({problems.Count} problems)" : "")}.");
            if (problems.Count > 0)
            {
                foreach (string problem in problems)
                {
                    Plugin.Log.LogWarning($"Recipes: {problem}");
                }
                // Each problem goes to the log; the warning shows just the count and the first
                // one.
                Plugin.Warn($"RECIPES.yaml has {problems.Count} problems (see the log): {problems[0]}");
            }
        }

        /// <summary>
        /// Writes one table entry onto a recipe that Reapply has just restored. Each scalar changes
        /// only when the entry sets it, so unset fields keep the game's value. Station names go
        /// through TryStation, where "none" clears the station. Failures are added to problems
        /// instead of thrown, so one bad entry does not stop the others.
        /// </summary>
        private static void ApplyEntry(ObjectDB db, Recipe recipe, string name, RecipeTable.Entry entry,
            Dictionary<string, CraftingStation> stations, List<string> problems)
        {
            if (entry.Amount.HasValue)
            {
                recipe.m_amount = entry.Amount.Value;
            }
            if (entry.Enabled.HasValue)
            {
                recipe.m_enabled = entry.Enabled.Value;
            }
            if (entry.StationLevel.HasValue)
            {
                recipe.m_minStationLevel = entry.StationLevel.Value;
            }
            if (entry.Station != null)
            {
                if (TryStation(entry.Station, stations, out CraftingStation station))
                {
                    recipe.m_craftingStation = station;
                }
                else
                {
                    problems.Add($"{name}: unknown station {entry.Station}");
                }
            }
            if (entry.RepairStation != null)
            {
                if (TryStation(entry.RepairStation, stations, out CraftingStation station))
                {
                    recipe.m_repairStation = station;
                }
                else
                {
                    problems.Add($"{name}: unknown repair_station {entry.RepairStation}");
                }
            }
            // Without a resources key the restored ingredients stay as they are.
            if (entry.Resources == null)
            {
                return;
            }
            // The lookup cannot miss, because Reapply snapshotted every non-null recipe in
            // db.m_recipes before calling this. Defaults come from the game's values, not from the
            // recipe's current array.
            Piece.Requirement[] defaults = Vanilla[recipe].Resources ?? new Piece.Requirement[0];
            List<Piece.Requirement> resources = new List<Piece.Requirement>();
            foreach (RecipeTable.Resource cost in entry.Resources)
            {
                // Items are looked up by prefab name, the same names the dump writes.
                GameObject prefab = db.GetItemPrefab(cost.Item);
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null)
                {
                    problems.Add($"{name}: unknown item {cost.Item} (ingredients left unchanged)");
                    // One unknown item abandons the whole list. The recipe keeps its restored
                    // ingredients; for example, [Wood 4, a bad name] adds Wood to the local list
                    // and then returns before anything is assigned.
                    return;
                }
                // Matching is by item name. The entry's list replaces the whole array, so an
                // ingredient left out of the entry is dropped. Fields the file cannot set are
                // copied from the game's requirement for the same item.
                Piece.Requirement vanilla = defaults.FirstOrDefault(r => r != null && r.m_resItem != null && r.m_resItem.name == item.name);
                // Example: the game has Wood at amount 4 with per-level 2, and the entry gives
                // Wood amount 6 and no per_level; the result is amount 6 with per-level 2. An item
                // the game's recipe never used gets per-level 0, no extra amount, no upgrade flag,
                // and recover true.
                resources.Add(new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = cost.Amount,
                    m_amountPerLevel = cost.PerLevel ?? (vanilla != null ? vanilla.m_amountPerLevel : 0),
                    m_extraAmountOnlyOneIngredient = vanilla != null ? vanilla.m_extraAmountOnlyOneIngredient : 0,
                    m_upgraderResource = vanilla != null && vanilla.m_upgraderResource,
                    m_recover = vanilla == null || vanilla.m_recover
                });
            }
            // A new array is assigned, so the snapshot's array is left as loaded.
            recipe.m_resources = resources.ToArray();
        }

        /// <summary>
        /// Same flow as ApplyEntry for a build piece: only enabled and station are scalar,
        /// per-level cost always comes from the game's matching requirement, and recover can be set
        /// per resource.
        /// </summary>
        private static void ApplyPiece(ObjectDB db, Piece piece, string name, RecipeTable.PieceEntry entry,
            Dictionary<string, CraftingStation> stations, List<string> problems)
        {
            if (entry.Enabled.HasValue)
            {
                piece.m_enabled = entry.Enabled.Value;
            }
            if (entry.Station != null)
            {
                if (TryStation(entry.Station, stations, out CraftingStation station))
                {
                    piece.m_craftingStation = station;
                }
                else
                {
                    problems.Add($"{name}: unknown station {entry.Station}");
                }
            }
            if (entry.Resources == null)
            {
                return;
            }
            // Cannot miss, since piecesByName was built from VanillaPieces' keys.
            Piece.Requirement[] defaults = VanillaPieces[piece].Resources ?? new Piece.Requirement[0];
            List<Piece.Requirement> resources = new List<Piece.Requirement>();
            foreach (RecipeTable.PieceResource cost in entry.Resources)
            {
                GameObject prefab = db.GetItemPrefab(cost.Item);
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null)
                {
                    problems.Add($"{name}: unknown item {cost.Item} (resources left unchanged)");
                    return;
                }
                Piece.Requirement vanilla = defaults.FirstOrDefault(r => r != null && r.m_resItem != null && r.m_resItem.name == item.name);
                // recover is the entry's value if given, else the game's for the same item, else
                // true.
                resources.Add(new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = cost.Amount,
                    m_amountPerLevel = vanilla != null ? vanilla.m_amountPerLevel : 0,
                    m_extraAmountOnlyOneIngredient = vanilla != null ? vanilla.m_extraAmountOnlyOneIngredient : 0,
                    m_upgraderResource = vanilla != null && vanilla.m_upgraderResource,
                    m_recover = cost.Recover ?? (vanilla == null || vanilla.m_recover)
                });
            }
            piece.m_resources = resources.ToArray();
        }

        // Station lookup: the game's own stations, by the name the recipes and pieces
        // use for them. "none" always stands for no station at all.
        private static Dictionary<string, CraftingStation> Stations()
        {
            // Names compare case-insensitively. The lookup is built from snapshots, so a station
            // stays nameable even after overrides have moved every recipe off it. Pieces that
            // carry a CraftingStation component are included, so a station that no recipe uses can
            // still be named.
            Dictionary<string, CraftingStation> stations = new Dictionary<string, CraftingStation>(StringComparer.OrdinalIgnoreCase);
            foreach (CraftingStation station in Vanilla.Values.SelectMany(s => new[] { s.Station, s.RepairStation })
                .Concat(VanillaPieces.Values.Select(s => s.Station))
                .Concat(VanillaPieces.Keys.Where(p => p != null).Select(p => p.GetComponent<CraftingStation>()))
                .Where(s => s != null))
            {
                // When two stations share an object name, the later one seen wins.
                stations[station.gameObject.name] = station;
            }
            return stations;
        }

        private static bool TryStation(string name, Dictionary<string, CraftingStation> stations, out CraftingStation station)
        {
            station = null;
            // "none", in any letter case, succeeds with station left null, which clears the field;
            // any other name must be in the lookup.
            return string.Equals(name, RecipeTable.NoStation, StringComparison.OrdinalIgnoreCase) || stations.TryGetValue(name, out station);
        }

        private static string StationName(CraftingStation station)
        {
            // A null station is written back as the no-station word, so dump output and show
            // output can be read back by TryStation.
            return station != null ? station.gameObject.name : RecipeTable.NoStation;
        }

        /// <summary>
        /// The game's own recipes, grouped by the station each is made at, ready for the
        /// file to be copied from and edited.
        /// </summary>
        private static string VanillaYaml()
        {
            // Built from snapshots, so the dump shows the game's values even while overrides are
            // active.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# The game's own crafting recipes, written by the `recipes dump` dev command (Valheim " + Version.GetVersionString() + ").");
            sb.AppendLine("# Reference only: the mod never reads this file. To change a recipe, copy its block into RECIPES.yaml and edit it.");
            sb.AppendLine("# per_level is the extra cost per upgrade level; it is only listed for items that can be upgraded.");
            sb.AppendLine("# Build pieces are under pieces: at the end, grouped by build tool.");
            sb.AppendLine();
            sb.AppendLine("recipes:");
            // Recipes without a station sort first, then stations by name ignoring case.
            foreach (IGrouping<string, KeyValuePair<Recipe, Snapshot>> station in Vanilla.Where(p => p.Key != null && p.Key.m_item != null)
                .GroupBy(p => StationName(p.Value.Station)).OrderBy(g => g.Key == RecipeTable.NoStation ? 0 : 1).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                CraftingStation first = station.First().Value.Station;
                sb.AppendLine();
                // The header's display name comes from the first recipe's station; recipes with no
                // station get "(no station)".
                sb.AppendLine("  # ---- " + station.Key + (first != null ? " (" + Localize(first.m_name) + ")" : " (no station)") + " ----");
                foreach (KeyValuePair<Recipe, Snapshot> entry in station.OrderBy(p => p.Value.MinStationLevel).ThenBy(p => p.Key.name, StringComparer.OrdinalIgnoreCase))
                {
                    Recipe recipe = entry.Key;
                    Snapshot snapshot = entry.Value;
                    ItemDrop.ItemData.SharedData item = recipe.m_item.m_itemData.m_shared;
                    // per_level is only written for items with more than one quality level,
                    // matching the header note.
                    bool upgradeable = item.m_maxQuality > 1;
                    sb.AppendLine("  " + Key(recipe.name) + ":  # " + recipe.m_item.name + ": " + Localize(item.m_name)
                        + (upgradeable ? ", max quality " + item.m_maxQuality : ""));
                    if (!snapshot.Enabled)
                    {
                        sb.AppendLine("    enabled: false");
                    }
                    sb.AppendLine("    amount: " + snapshot.Amount);
                    sb.AppendLine("    station: " + StationName(snapshot.Station));
                    // A level of 0 is written as 1; the show command uses the same floor.
                    sb.AppendLine("    station_level: " + Math.Max(1, snapshot.MinStationLevel));
                    // repair_station is written only when it is set and differs from the crafting
                    // station.
                    if (snapshot.RepairStation != null && snapshot.RepairStation != snapshot.Station)
                    {
                        sb.AppendLine("    repair_station: " + StationName(snapshot.RepairStation));
                    }
                    sb.AppendLine("    resources:");
                    foreach (Piece.Requirement resource in (snapshot.Resources ?? new Piece.Requirement[0]).Where(r => r != null && r.m_resItem != null))
                    {
                        sb.AppendLine("      - {item: " + Key(resource.m_resItem.name) + ", amount: " + resource.m_amount
                            + (upgradeable ? ", per_level: " + resource.m_amountPerLevel : "") + "}");
                    }
                }
            }
            sb.AppendLine();
            sb.AppendLine("pieces:");
            // Known tools come first in this order; any other tool gets rank 99, then sorts by
            // name.
            string[] toolOrder = { "Hammer", "Hoe", "Cultivator" };
            foreach (IGrouping<string, KeyValuePair<Piece, PieceSnapshot>> tool in VanillaPieces.Where(p => p.Key != null)
                .GroupBy(p => p.Value.Tool).OrderBy(g => Array.IndexOf(toolOrder, g.Key) >= 0 ? Array.IndexOf(toolOrder, g.Key) : 99)
                .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // The tool's display name is looked up from its item prefab; if that fails, the
                // header has only the prefab name.
                GameObject prefab = ObjectDB.instance.GetItemPrefab(tool.Key);
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                sb.AppendLine();
                sb.AppendLine("  # ---- " + tool.Key + (item != null ? " (" + Localize(item.m_itemData.m_shared.m_name) + ")" : "") + " ----");
                // Within a tool, pieces sort by their category value, then by name.
                foreach (KeyValuePair<Piece, PieceSnapshot> entry in tool.OrderBy(p => p.Key.m_category).ThenBy(p => p.Key.gameObject.name, StringComparer.OrdinalIgnoreCase))
                {
                    Piece piece = entry.Key;
                    PieceSnapshot snapshot = entry.Value;
                    sb.AppendLine("  " + Key(piece.gameObject.name) + ":  # " + Localize(piece.m_name) + " (" + piece.m_category + ")");
                    if (!snapshot.Enabled)
                    {
                        sb.AppendLine("    enabled: false");
                    }
                    sb.AppendLine("    station: " + StationName(snapshot.Station));
                    sb.AppendLine("    resources:");
                    foreach (Piece.Requirement resource in (snapshot.Resources ?? new Piece.Requirement[0]).Where(r => r != null && r.m_resItem != null))
                    {
                        // recover is written only when false; a copied entry without it falls back
                        // to the game's value, which for these pieces is true.
                        sb.AppendLine("      - {item: " + Key(resource.m_resItem.name) + ", amount: " + resource.m_amount + (resource.m_recover ? "" : ", recover: false") + "}");
                    }
                }
            }
            return sb.ToString();
        }

        private static string Key(string name)
        {
            // Names made only of letters, digits and underscores stay bare; others become YAML
            // single-quoted scalars with inner quotes doubled, so a name like a's b becomes 'a''s
            // b'.
            return new Regex("^[A-Za-z0-9_]+$").IsMatch(name) ? name : "'" + name.Replace("'", "''") + "'";
        }

        private static string Localize(string token)
        {
            // Before localization is available the raw token is returned unchanged.
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        // One recipe as it stands right now, for `recipes show`.
        private static string Describe(Recipe recipe)
        {
            // Shows current, post-override values. Example: a recipe making 1 item at level 0 with
            // 4 Wood at per-level 2 reads "... -> 1x ... at ... level 1: 4 Wood (+2/level)".
            StringBuilder sb = new StringBuilder($"{recipe.name} -> {recipe.m_amount}x {recipe.m_item.name}"
                + (recipe.m_enabled ? "" : " (disabled)") + $" at {StationName(recipe.m_craftingStation)} level {Math.Max(1, recipe.m_minStationLevel)}:");
            foreach (Piece.Requirement resource in (recipe.m_resources ?? new Piece.Requirement[0]).Where(r => r != null && r.m_resItem != null))
            {
                sb.Append($" {resource.m_amount} {resource.m_resItem.name} (+{resource.m_amountPerLevel}/level)");
            }
            return sb.ToString();
        }

        // One build piece as it stands right now, for `recipes show`.
        private static string Describe(Piece piece)
        {
            // Pieces have no level, so only the station, the costs and non-recovered resources are
            // shown.
            StringBuilder sb = new StringBuilder(piece.gameObject.name + (piece.m_enabled ? "" : " (disabled)") + $" near {StationName(piece.m_craftingStation)}:");
            foreach (Piece.Requirement resource in (piece.m_resources ?? new Piece.Requirement[0]).Where(r => r != null && r.m_resItem != null))
            {
                sb.Append($" {resource.m_amount} {resource.m_resItem.name}" + (resource.m_recover ? "" : " (not recovered)"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Postfix on Terminal.InitTerminal; it writes straight into the terminal's private static
        /// command table, found by reflection.
        /// </summary>
        private static void RegisterCommands()
        {
            // The terminal's command registry is private; register straight into it.
            if (!(AccessTools.Field(typeof(Terminal), "commands").GetValue(null) is IDictionary<string, Terminal.ConsoleCommand> commands))
            {
                // If the field is missing or is not a dictionary of commands, an error is logged
                // and the command is not registered.
                Plugin.Log.LogError("Terminal command registry not found; recipes was not registered.");
                return;
            }
            // Assigning by key replaces any earlier entry, so repeated InitTerminal calls keep a
            // single command.
            commands["recipes"] = new Terminal.ConsoleCommand("recipes",
                "[show <item, recipe or piece> | dump] Show a recipe or build piece as currently applied, or write every game recipe and piece to RECIPES-VANILLA.yaml.",
                RecipesCommand, true, false, false, false, false, true, null, false, false, false);
            // If the terminal is already up, refresh the tab-completion list.
            Terminal terminal = UnityEngine.Object.FindFirstObjectByType<Terminal>();
            if (terminal != null)
            {
                // The private refresh is invoked by reflection so the new command appears in
                // completion without a restart.
                AccessTools.Method(typeof(Terminal), "updateCommandList").Invoke(terminal, null);
            }
        }

        private static void RecipesCommand(Terminal.ConsoleEventArgs args)
        {
            ObjectDB db = ObjectDB.instance;
            // An empty snapshot table means Reapply has not run on a loaded database yet.
            if (db == null || Vanilla.Count == 0)
            {
                args.Context.AddString("recipes: the item database is not loaded.");
                return;
            }
            // Only the subcommand is lower-cased; the name argument is compared ignoring case
            // further down.
            string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            if (sub == "dump")
            {
                // The dump lands in the mod's config folder beside RECIPES.yaml.
                string path = Path.Combine(ServerConfig.Folder, VanillaDumpFile);
                try
                {
                    File.WriteAllText(path, VanillaYaml());
                    args.Context.AddString($"recipes: wrote {Vanilla.Count} recipes and {VanillaPieces.Count} pieces to {path}");
                }
                catch (Exception ex)
                {
                    // Write failures are reported in the console instead of being thrown to the
                    // terminal.
                    args.Context.AddString($"recipes: could not write {path}: {ex.Message}");
                }
                return;
            }
            if (sub == "show" && args.Length > 2)
            {
                string name = args[2];
                // Matches a recipe's own name or the name of the item it makes, so one item name
                // can list several recipes.
                List<Recipe> recipes = db.m_recipes.Where(r => r != null && r.m_item != null && (string.Equals(r.name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(r.m_item.name, name, StringComparison.OrdinalIgnoreCase))).ToList();
                // Only pieces reachable from a tool item, and therefore snapshotted, can be shown.
                List<Piece> pieces = VanillaPieces.Keys.Where(p => p != null && string.Equals(p.gameObject.name, name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (recipes.Count == 0 && pieces.Count == 0)
                {
                    // With nothing found, the two loops below do nothing, so this message is the
                    // only output.
                    args.Context.AddString($"recipes: no recipe or piece named or making {name}.");
                }
                foreach (Recipe recipe in recipes)
                {
                    args.Context.AddString("recipes: " + Describe(recipe));
                }
                foreach (Piece piece in pieces)
                {
                    args.Context.AddString("recipes: piece " + Describe(piece));
                }
                return;
            }
            // Anything else falls through here, including "show" with no name, and the message
            // reports how many overrides are loaded.
            args.Context.AddString($"recipes: usage: recipes show <item, recipe or piece> | recipes dump ({RecipeTable.Overrides.Count} recipe and {RecipeTable.PieceOverrides.Count} piece overrides active).");
        }
    }
}
