using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Muckheim
{
    /// <summary>
    /// Server-authoritative data: the five data files in the plugin folder define the world. They are loaded when the
    /// main menu wakes. On connect the server sends the terrain file, the client part of the buff chests and the
    /// recipes file to the joining client. A client that receives nothing, or data it cannot read, refuses the
    /// connection, so host and clients only ever run identical data.
    /// </summary>
    internal static class ServerConfig
    {
        internal const string TerrainFile = "TERRAIN-GEN.yaml";
        internal const string LocationsFile = "WORLD-LOCATIONS.yaml";
        internal const string RaidFile = "RAID-TABLE.yaml";
        internal const string BuffChestsFile = "BUFF-CHESTS.yaml";
        internal const string RecipesFile = "RECIPES.yaml";
        private const string Rpc = "MuckheimServerConfig";
        private const int WireVersion = 3;

        private static byte[] _recipeBytes;

        internal static byte[] TerrainBytes { get; private set; }
        internal static string Folder => Path.GetDirectoryName(typeof(ServerConfig).Assembly.Location);

        /// <summary>
        /// Registration order is not significant; the four patches touch different methods.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"),
                postfix: new HarmonyMethod(typeof(ServerConfig), nameof(OnNewConnectionPostfix)));
            harmony.Patch(AccessTools.Method(typeof(ZNet), "RPC_PeerInfo"),
                prefix: new HarmonyMethod(typeof(ServerConfig), nameof(PeerInfoPrefix)));
            harmony.Patch(AccessTools.Method(typeof(FejdStartup), "Awake"),
                prefix: new HarmonyMethod(typeof(ServerConfig), nameof(MenuAwakePrefix)));
            harmony.Patch(AccessTools.Method(typeof(FejdStartup), "ShowConnectError"),
                postfix: new HarmonyMethod(typeof(ServerConfig), nameof(ShowConnectErrorPostfix)));
        }

        /// <summary>Read the data files from the plugin folder (validating) and install them as terrain source,
        /// location catalog, raid table, buff chests and recipes, for the host's own world and for the data sent to
        /// joining clients. Returns false (defaults stay) if any is missing or invalid.</summary>
        internal static bool LoadLocal()
        {
            var missing = new List<string>();
            // Every file is checked before any is read, so one warning names all missing files and
            // nothing is bound.
            foreach (var name in new[] { TerrainFile, LocationsFile, RaidFile, BuffChestsFile, RecipesFile })
                if (!File.Exists(Path.Combine(Folder, name))) missing.Add(name);
            if (missing.Count > 0)
            {
                _localLoaded = false;
                Plugin.Log.LogWarning("Muckheim data files missing from " + Folder + ": " + string.Join(", ", missing) + ". This install can join Muckheim servers but cannot host a world.");
                return false;
            }
            try
            {
                // Terrain and recipes are read as raw bytes so the exact file contents can later
                // be sent to clients.
                var terrainBytes = File.ReadAllBytes(Path.Combine(Folder, TerrainFile));
                var terrain = TerrainSettings.Parse(Reader(terrainBytes));
                LocationCatalog catalog;
                using (var r = File.OpenText(Path.Combine(Folder, LocationsFile)))
                    catalog = LocationCatalog.Parse(r);
                using (var r = File.OpenText(Path.Combine(Folder, RaidFile)))
                    RaidTable.Parse(r);
                using (var r = File.OpenText(Path.Combine(Folder, BuffChestsFile)))
                    BuffChestTable.Parse(r);
                var recipeBytes = File.ReadAllBytes(Path.Combine(Folder, RecipesFile));
                var recipes = RecipeTable.Parse(Reader(recipeBytes));

                // Terrain, catalog and recipes are bound only after all five files parsed, so an
                // exception above leaves the earlier bindings in place.
                TerrainBytes = terrainBytes;
                TerrainPatcher.Bind(terrain);
                TerrainLocations.BindCatalog(catalog);
                BuffChests.ResetCaches();
                _recipeBytes = recipeBytes;
                RecipeTable.Bind(recipes);
                _localLoaded = true;
                Plugin.Log.LogInfo("Loaded Muckheim data files from " + Folder + " (skill cap " + BuffChestTable.SkillCap + ").");
                return true;
            }
            catch (Exception e)
            {
                _localLoaded = false;
                Plugin.Warn("Muckheim data files in " + Folder + " are invalid: " + e.Message);
                Plugin.Log.LogError(e);
                return false;
            }
        }

        private static TextReader Reader(byte[] bytes) => new StreamReader(new MemoryStream(bytes), System.Text.Encoding.UTF8);

        private static readonly AccessTools.FieldRef<ZNetPeer, ZRpc> PeerRpc =
            AccessTools.FieldRefAccess<ZNetPeer, ZRpc>("m_rpc");

        /// <summary>
        /// Runs each time the main menu wakes, so edited files are reread on every return to the
        /// menu.
        /// </summary>
        private static void MenuAwakePrefix() => LoadLocal();

        /// <summary>False when this install's data files are missing or invalid: it can still join servers, but it
        /// has no data to send to joining clients.</summary>
        private static bool _localLoaded;

        private static void OnNewConnectionPostfix(ZNet __instance, ZNetPeer peer)
        {
            // Reset per connection so the outcome of an earlier connection neither accepts nor
            // explains this one.
            _received = false;
            _receiveError = null;
            _rejectReason = null;
            // Only clients receive the data; a server registers no handler.
            if (__instance.IsServer()) return;
            // The handler is registered when the connection opens, before the server sends its
            // data during the peer-info handshake.
            PeerRpc(peer).Register<ZPackage>(Rpc, RPC_ServerConfig);
        }

        /// <summary>Server: send its data right after the peer-info handshake. Client: refuse the connection if the
        /// data never arrived; the reason is shown on the connection-failed panel (ShowConnectErrorPostfix).</summary>
        private static bool PeerInfoPrefix(ZNet __instance, ZRpc rpc)
        {
            if (__instance.IsServer())
            {
                if (!_localLoaded)
                {
                    Plugin.Log.LogError("Cannot send Muckheim data to a joining client: this server's data files did not load.");
                    // Returning true lets the handshake go on without data; the client then finds
                    // nothing received and refuses.
                    return true;
                }
                // Wire format: version, then the terrain file, the client part of the buff chests (including the
                // skill cap), and the recipes file.
                var pkg = new ZPackage();
                // The write order must match the reads in RPC_ServerConfig exactly; any change to
                // it needs a new WireVersion.
                pkg.Write(WireVersion);
                pkg.Write(TerrainBytes);
                BuffChestTable.WriteClientPart(pkg);
                pkg.Write(_recipeBytes);
                rpc.Invoke(Rpc, pkg);
                return true;
            }
            // The server sends in its prefix, ahead of its own peer-info handling, so a client
            // running Muckheim has its data by the time it handles peer info.
            if (_received) return true;
            // Client: the server never sent usable data - it is not running Muckheim, or runs another version.
            // Reject the connection before the player enters the world.
            _rejectReason = _receiveError != null
                ? "This server runs a different version of Muckheim (" + _receiveError + "). You left before entering the world, so nothing was changed. Make sure the server and every player use the same Muckheim version."
                : "This server is not running Muckheim, so you left before entering the world to keep its world safe. If you host it: install Muckheim on the server (see the Muckheim mod page).";
            Plugin.Log.LogError(_rejectReason);
            // Returning false skips the game's own peer-info handling, so the player never enters
            // the world.
            ZNet.SetExternalError(ZNet.ConnectionStatus.ErrorVersion);
            return false;
        }

        /// <summary>The base game is showing its connection-failed panel; replace its text with the rejection reason.</summary>
        private static void ShowConnectErrorPostfix(FejdStartup __instance)
        {
            // Rewrites only a visible panel. The reason is cleared after use, so later unrelated
            // failures keep the game's own text.
            if (_rejectReason == null || !__instance.m_connectionFailedPanel.activeSelf) return;
            Traverse.Create(__instance).Field("m_connectionFailedError").Property("text").SetValue(_rejectReason);
            _rejectReason = null;
        }

        private static void RPC_ServerConfig(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                var version = pkg.ReadInt();
                // The version is read first because every later read depends on the layout of that
                // version.
                if (version != WireVersion)
                    throw new InvalidDataException("server data format " + version + ", this client expects " + WireVersion + "; update the Muckheim mod");
                var terrainBytes = pkg.ReadByteArray();
                var terrain = TerrainSettings.Parse(Reader(terrainBytes));
                BuffChestTable.ReadClientPart(pkg);
                var recipeBytes = pkg.ReadByteArray();
                var recipes = RecipeTable.Parse(Reader(recipeBytes));

                // Terrain and recipes are bound only after both parsed.
                TerrainBytes = terrainBytes;
                TerrainPatcher.Bind(terrain);
                BuffChests.ResetCaches();
                _recipeBytes = recipeBytes;
                RecipeTable.Bind(recipes);
                // Set last, so any exception above leaves it false and the connection is refused.
                _received = true;
                Plugin.Log.LogInfo("Received Muckheim data from the server (skill cap " + BuffChestTable.SkillCap + ").");
            }
            catch (Exception e)
            {
                // Kept for the rejection text; _received stays false.
                _receiveError = e.Message;
                Plugin.Log.LogError(e);
            }
        }

        private static bool _received;
        /// <summary>Why the server's data failed to parse or apply (version skew, corrupt file).</summary>
        private static string _receiveError;
        private static string _rejectReason;
    }
}
