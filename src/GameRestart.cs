using System;
using System.Collections;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace Muckheim
{
    // When a run is won or lost, the Muckheim world is deleted after a
    // countdown. A listen-server host gets a freshly seeded world under
    // the same name; clients leave, and on a dedicated server they
    // rejoin it on their own.
    internal sealed class GameRestart : MonoBehaviour
    {
        internal const int RestartDelaySeconds = 30;

        // ZRpc delivery is asynchronous; give clients a few seconds to
        // actually be disconnected before the world is deleted under
        // the host's feet.
        private const float LogoutGraceSeconds = 3f;

        // Clients rejoin on their own; if their connection attempt
        // fails (say, while the server is still restarting), they
        // would be back at the main menu. Keep retrying until they get in.
        private const float FirstRejoinDelaySeconds = 15f;
        /// <summary>
        /// Attempt 1 runs 15 s after the restart and each later one 20 s after the previous.
        /// Attempt 20 runs near 395 s, and the client gives up at the next check.
        /// </summary>
        private const float RejoinRetrySeconds = 20f;
        private const int MaxRejoinAttempts = 20;

        /// <summary>
        /// Server and clients register and call this RPC name; it must match on both sides.
        /// </summary>
        private const string RestartRpc = "Muckheim_WorldRestart";
        /// <summary>
        /// Stored in each character's custom data, so the world check travels with the character.
        /// </summary>
        private const string WorldUidKey = "muckheim_world_uid";

        // Hand-offs between the save write and the next menu frame.
        private static string _pendingDeleteWorld;
        /// <summary>
        /// These fields are static, so they are still set after the switch from the game to the
        /// main menu.
        /// </summary>
        private static FreshWorld _pendingFreshWorld;
        private static string _lastPassword;

        // The server the client last joined, kept for rejoining after
        // a restart.
        private static ServerJoinData _lastJoin = ServerJoinData.None;
        private static readonly AccessTools.FieldRef<FejdStartup, ServerJoinData> JoinServerRef =
            AccessTools.FieldRefAccess<FejdStartup, ServerJoinData>("m_joinServer");
        private static readonly AccessTools.FieldRef<FejdStartup, ServerJoinData> QueuedJoinServerRef =
            AccessTools.FieldRefAccess<FejdStartup, ServerJoinData>("m_queuedJoinServer");
        private static bool _rejoinPending;
        private static int _rejoinAttempts;
        private static float _nextRejoinAt;

        private int _lastAnnounced;

        // Title shown in the countdown messages.
        private string _endTitle;

        // Server-side.
        private float _restartAt = -1f;
        private bool _restarting;
        private float _logoutAt;
        private float _nextTick;

        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(
                original: AccessTools.Method(typeof(ZNet), nameof(ZNet.OnNewConnection)),
                postfix: new HarmonyMethod(typeof(GameRestart), nameof(RegisterRpc)));

            // The finished world is deleted when the main menu starts,
            // before it lists the worlds.
            harmony.Patch(
                original: AccessTools.Method(typeof(FejdStartup), nameof(FejdStartup.Awake)),
                prefix: new HarmonyMethod(typeof(GameRestart), nameof(FejdStartupAwakePrefix)));

            harmony.Patch(
                original: AccessTools.Method(typeof(FejdStartup), nameof(FejdStartup.JoinServer)),
                prefix: new HarmonyMethod(typeof(GameRestart), nameof(JoinServerPrefix)));
            harmony.Patch(
                original: AccessTools.Method(typeof(ZNet), nameof(ZNet.OnPasswordEntered)),
                prefix: new HarmonyMethod(typeof(GameRestart), nameof(PasswordEnteredPrefix)));
            // A restarted run is a new game: a character from the
            // previous world comes back fresh with starting gear.
            harmony.Patch(
                original: AccessTools.Method(typeof(Player), nameof(Player.OnSpawned)),
                prefix: new HarmonyMethod(typeof(GameRestart), nameof(OnSpawnedPrefix)) { priority = Priority.High });
        }

        // ----- server -------------------------------------------------

        private void Update()
        {
            // Menu work runs every frame; server work is throttled to four times a second.
            UpdateMenu();

            if (Time.realtimeSinceStartup < _nextTick) return;
            _nextTick = Time.realtimeSinceStartup + 0.25f;

            UpdateServer();
        }

        private void UpdateServer()
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || ZoneSystem.instance == null || Game.instance == null)
            {
                // Leaving the game, or running as a client, clears any countdown, so it never
                // carries into the next session.
                _restartAt = -1f;
                _restarting = false;
                return;
            }

            float now = Time.realtimeSinceStartup;

            if (_restarting)
            {
                // Once clients have been told, the end condition is no longer checked, and the
                // restart can no longer be cancelled.
                if (now >= _logoutAt) Restart();
                return;
            }

            string reason = EndReason();
            if (reason == null)
            {
                // If the end condition goes away during the countdown,
                // the restart is off.
                if (_restartAt >= 0f)
                {
                    _restartAt = -1f;
                    Plugin.Log.LogInfo("World restart cancelled: the run is no longer over.");
                    NightRaids.BroadcastRaidWarning("The world restart was cancelled.");
                }
                return;
            }

            if (_restartAt < 0f)
            {
                _restartAt = now + RestartDelaySeconds;
                _lastAnnounced = -1;
                _endTitle = reason == "victory" ? "Victory!" : "Game Over";
                Plugin.Log.LogInfo($"Run over ({reason}): deleting the world in {RestartDelaySeconds} s.");
            }

            float remaining = _restartAt - now;
            // Rounding up means 29.1 s left shows as 30. Each whole second is announced once, and
            // zero is never announced.
            int seconds = Mathf.CeilToInt(remaining);
            if (seconds > 0 && seconds != _lastAnnounced)
            {
                _lastAnnounced = seconds;
                NightRaids.BroadcastRaidWarning(
                    $"{_endTitle}\nDeleting world in {seconds} {(seconds == 1 ? "second" : "seconds")}.");
            }
            if (remaining > 0f) return;

            // The flag tells clients whether to rejoin on their own (true) or only leave (false).
            bool dedicated = net.IsDedicated();
            Plugin.Log.LogInfo(dedicated
                ? "Restarting the world: telling clients to rejoin."
                : "Restarting the world: sending clients back to the menu.");
            foreach (ZNetPeer peer in net.GetPeers())
            {
                // Only ready peers have the RPC registered and are told.
                if (peer.IsReady()) peer.m_rpc.Invoke(RestartRpc, dedicated);
            }

            _restarting = true;
            _logoutAt = now + LogoutGraceSeconds;
        }

        private static string EndReason()
        {
            ZoneSystem zone = ZoneSystem.instance;
            if (zone.GetGlobalKey(GlobalKeys.defeated_bonemass)) return "victory";
            if (WinCondition.Enabled && zone.GetGlobalKey(WinCondition.VictoryKey)) return "victory";
            if (DeathRevival.ServerGameOver) return "game over";
            return null;
        }

        private void Restart()
        {
            // The flags are cleared first, so an abort below is not retried on every tick.
            _restarting = false;
            _restartAt = -1f;

            World world = ZNet.World;
            // Nothing is deleted unless the loaded world lives in the Muckheim save folder.
            if (world == null || !SaveFolders.IsInMuckheimFolder(world.GetDBPath()))
            {
                Plugin.Log.LogError("World restart aborted: the loaded world is not in the Muckheim save folder.");
                return;
            }

            _pendingDeleteWorld = world.m_name;
            // Only a listen-server host records what the new world needs: the same name, file
            // source and starting keys. The seed will be new.
            if (!ZNet.instance.IsDedicated())
            {
                _pendingFreshWorld = new FreshWorld
                {
                    Name = world.m_name,
                    Source = world.m_fileSource,
                    StartingGlobalKeys = new System.Collections.Generic.List<string>(world.m_startingGlobalKeys),
                };
            }
            Plugin.Log.LogInfo($"Restarting the world: saving and closing '{world.m_name}'; it is deleted and replaced with a new seed.");
            // Logout saves the finished world before leaving it. It is
            // deleted and replaced from the menu.
            Game.instance.Logout(true, true);
        }

        // By now the old world is closed, so its files can be deleted.
        // Nothing is touched here from inside Game.Logout.
        private static void FejdStartupAwakePrefix()
        {
            // The pending name is cleared before any work, so a failure is not repeated on the
            // next menu load.
            if (_pendingDeleteWorld == null) return;
            string name = _pendingDeleteWorld;
            _pendingDeleteWorld = null;

            try
            {
                // The cache is invalidated before the lookup, so the lookup sees the save written
                // by Logout. It is invalidated again afterwards, so the menu no longer lists the
                // removed files.
                SaveSystem.InvalidateCache(SaveDataType.World);
                if (SaveSystem.TryGetSaveByName(name, SaveDataType.World, out SaveWithBackups save))
                {
                    // Validate all path lists before deleting any file.
                    foreach (SaveFile file in save.AllFiles)
                        foreach (string path in file.AllPaths)
                            if (!SaveFolders.IsInMuckheimFolder(path))
                            {
                                Plugin.Log.LogError($"World restart: '{name}' has a file outside the Muckheim save folder ({path}); nothing was deleted.");
                                return;
                            }

                    // A failed delete is logged, and the remaining files are still tried. The
                    // leftover name then stops CreateFreshWorld from making a world.
                    foreach (SaveFile file in save.AllFiles)
                        if (!SaveSystem.Delete(file))
                            Plugin.Log.LogError($"World restart: could not delete a file of '{name}'.");
                }
                SaveSystem.InvalidateCache(SaveDataType.World);
                Plugin.Log.LogInfo($"World restart: deleted the finished world '{name}'.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"World restart: deleting '{name}' failed: {ex}");
            }
        }

        // Main menu: a listen-server host makes its new world here; a
        // client of a dedicated server rejoins from here.
        private void UpdateMenu()
        {
            FejdStartup fejd = FejdStartup.instance;
            // Runs only on the main menu with no network session.
            if (fejd == null || ZNet.instance != null) return;

            if (_pendingFreshWorld != null) CreateFreshWorld(fejd);
            if (_rejoinPending && Time.realtimeSinceStartup >= _nextRejoinAt) Rejoin(fejd);
        }

        private static void CreateFreshWorld(FejdStartup fejd)
        {
            FreshWorld pending = _pendingFreshWorld;
            // Cleared first, so a failure is reported once instead of on every frame.
            _pendingFreshWorld = null;
            const string Manual = "The run is over, but \"{0}\" could not be replaced. Make a new world.";
            try
            {
                // Never overwrite a world that still exists under this
                // name (the delete may have failed).
                if (World.HaveWorld(pending.Name))
                {
                    Plugin.Log.LogError($"World restart: '{pending.Name}' still exists, so no new world was made.");
                    Plugin.Warn(string.Format(Manual, pending.Name));
                    return;
                }
                // Cached data under this name belongs to the deleted world.
                AltBiomeWorldData.RemoveCache(pending.Name);

                World world = new World(pending.Name, World.GenerateSeed())
                {
                    m_fileSource = pending.Source,
                    m_needsDB = false,
                    m_startingGlobalKeys = pending.StartingGlobalKeys,
                };
                SaveSystem.SetSaveNumber(0u);
                world.SaveWorldFWLData(DateTime.Now);
                SaveSystem.InvalidateCache(SaveDataType.World);

                // Refresh the menu's world list so the new world shows up.
                Traverse.Create(fejd).Method(
                    nameof(FejdStartup.UpdateWorldList), new[] { typeof(bool) })
                    .GetValue(true);
                Plugin.Log.LogInfo($"World restart: '{world.m_name}' is a new world (seed {world.m_seedName}); start it to play.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"World restart: could not create the new world '{pending.Name}': {ex}");
                Plugin.Warn(string.Format(Manual, pending.Name));
            }
        }

        // ----- client -------------------------------------------------

        private static void JoinServerPrefix(FejdStartup __instance)
        {
            // Recorded at every join, so a rejoin always targets the last server joined.
            _lastJoin = JoinServerRef(__instance);
        }

        private static void PasswordEnteredPrefix(string pwd)
        {
            // An empty entry keeps the previously stored password.
            if (!string.IsNullOrEmpty(pwd)) _lastPassword = pwd;
        }

        private static void RegisterRpc(ZNetPeer peer)
        {
            // Registered on every connection. The handler ignores calls that do not come from the
            // server peer.
            peer.m_rpc.Register<bool>(RestartRpc, HandleRestart);
        }

        private static bool FromServer(ZRpc rpc)
        {
            ZNet net = ZNet.instance;
            ZNetPeer server = net != null && !net.IsServer() ? net.GetServerPeer() : null;
            // Only the client's connection to its server is accepted. On the server, IsServer is
            // true, so the call is always ignored.
            return server != null && ReferenceEquals(server.m_rpc, rpc);
        }

        private static void HandleRestart(ZRpc rpc, bool rejoin)
        {
            if (!FromServer(rpc)) return;

            if (!rejoin)
            {
                // Listen server: the host starts the new world; this
                // client goes back to the menu like a fresh start.
                Plugin.Log.LogInfo("World restart: leaving; the host starts the new world.");
            }
            else if (_lastJoin.IsValid)
            {
                _rejoinPending = true;
                _rejoinAttempts = 0;
                // The first attempt waits 15 s to give the server time to bring up the new world.
                _nextRejoinAt = Time.realtimeSinceStartup + FirstRejoinDelaySeconds;
                Plugin.Log.LogInfo("World restart: leaving; will rejoin the same server for the new world.");
            }
            else
            {
                Plugin.Log.LogWarning("World restart: the server address is unknown; rejoin it from the menu.");
            }

            if (Game.instance != null) Game.instance.Logout(true, true);
        }

        private static void Rejoin(FejdStartup fejd)
        {
            // The count is checked before it is raised, so attempts 1 to 20 run, and the 21st call
            // gives up.
            if (_rejoinAttempts >= MaxRejoinAttempts)
            {
                _rejoinPending = false;
                Plugin.Log.LogError($"World restart: could not rejoin after {_rejoinAttempts} attempts.");
                Plugin.Warn("Could not rejoin the new Muckheim world. Join it again from the menu.");
                return;
            }
            _rejoinAttempts++;
            // The next attempt is scheduled before this one starts. A successful spawn clears
            // _rejoinPending in OnSpawnedPrefix, which ends the loop.
            _nextRejoinAt = Time.realtimeSinceStartup + RejoinRetrySeconds;
            Plugin.Log.LogInfo($"World restart: rejoining (attempt {_rejoinAttempts}/{MaxRejoinAttempts}).");

            fejd.OnConnectionFailedOk();
            // Reuse the password entered for the last join.
            if (_lastPassword != null)
                AccessTools.Property(typeof(FejdStartup), "ServerPassword").SetValue(null, _lastPassword);

            // Queue the last server and start the character as if joining it.
            QueuedJoinServerRef(fejd) = _lastJoin;
            fejd.OnCharacterStart();
        }

        // Only the local player is checked.
        private static void OnSpawnedPrefix(Player __instance)
        {
            // Other players are stamped and reset on their own clients.
            if (__instance != Player.m_localPlayer || ZNet.instance == null) return;

            // Spawning in any world ends the rejoin loop.
            _rejoinPending = false;

            string uid = ZNet.instance.GetWorldUID().ToString();
            // A character with no stored UID is stamped without a reset.
            if (__instance.m_customData.TryGetValue(WorldUidKey, out string seen) && seen != uid)
            {
                // A character belongs to one world instance, even though
                // the world name usually stays the same across restarts.
                ResetCharacter(__instance);
                Plugin.Log.LogInfo("New world: this character starts fresh.");
            }
            // The stamp is written on every spawn, so the next world change is detected.
            __instance.m_customData[WorldUidKey] = uid;
        }

        private static void ResetCharacter(Player player)
        {
            player.UnequipAllItems();
            player.GetInventory().RemoveAll();
            player.ResetCharacter();
            player.ClearFood();

            // A new run starts without a forsaken power.
            player.SetGuardianPower("");
            player.m_guardianPowerCooldown = 0f;

            // Health is filled after the reset and the cleared food, so it matches the fresh
            // character's maximum.
            player.SetHealth(player.GetMaxHealth());
            player.GiveDefaultItems();
        }

        // ----- UI -----------------------------------------------------

        private GUIStyle _bannerStyle;

        private void OnGUI()
        {
            string banner = null;
            if (FejdStartup.instance != null && ZNet.instance == null && _rejoinPending)
                banner = $"Waiting for the new Muckheim world... (attempt {_rejoinAttempts}/{MaxRejoinAttempts})";
            if (banner == null) return;

            if (_bannerStyle == null)
            {
                // The style is built here because GUI.skin is only available inside OnGUI.
                _bannerStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 26,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                };
                _bannerStyle.normal.textColor = new Color(1f, 0.85f, 0.4f);
            }
            GUI.Label(new Rect(0f, 110f, Screen.width, 50f), banner, _bannerStyle);
        }

        private sealed class FreshWorld
        {
            internal string Name;
            internal FileHelpers.FileSource Source;
            internal System.Collections.Generic.List<string> StartingGlobalKeys;
        }
    }
}
