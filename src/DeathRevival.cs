/*
 * Runs a server-authoritative death and revival cycle for players and test dummies, and keeps it
 * in persistent ZDOs so it survives restarts. On the server, Update drives a fixed tick that
 * rebuilds who is online and alive, applies sunrise counts, advances each dead participant's
 * countdown and revival, writes status onto grave ZDOs, detects game over and pushes state to
 * clients. Clients request their state after connecting, report their own deaths and respawns, and
 * cache replies in static fields. Harmony patches read those statics to block spawning, redirect
 * it to the grave, hold the camera there, keep the screen visible and label tombstones. A peer
 * must register its player id through a state request before the server accepts that peer's death,
 * respawn or cheat RPCs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Muckheim;

/// <summary>
/// One component instance is expected. Awake publishes it in _instance, and every static patch and
/// RPC handler reads that field and treats null as the system being unavailable.
/// </summary>
internal sealed class DeathRevival : MonoBehaviour
{
    /// <summary>
    /// Server-side record for one player or test dummy, stored under its "P:" or "D:" key. Data is
    /// the persistent ZDO that SaveParticipant copies these fields into, and Rules holds the
    /// countdown and revival timers. WasOnline and HasReviver are never saved, so both start false
    /// after a load.
    /// </summary>
    private sealed class Participant
    {
        internal string Key;
        internal int Kind;
        internal long PlayerId;
        /// <summary>
        /// Set only for dummies; players keep ZDOID.None here.
        /// </summary>
        internal ZDOID DummyId;
        internal string Name;
        internal ZDO Data;
        internal RevivalParticipant<string> Rules;
        /// <summary>
        /// For a dummy this is the dummy's own ZDOID; for a player it is the tombstone ZDO, which
        /// AcknowledgeRespawn resets to None.
        /// </summary>
        internal ZDOID GraveId;
        internal Vector3 GravePosition;
        /// <summary>
        /// True when a grave ZDO or at least a finite death position is known. Revivers are only
        /// searched for while it is true, and ForceRespawn and the spawn patch depend on it.
        /// </summary>
        internal bool HasGrave;
        /// <summary>
        /// Set when Rules reports a completed revival of a player, and cleared only by
        /// AcknowledgeRespawn once the player has actually spawned.
        /// </summary>
        internal bool PendingRespawn;
        internal bool HasReviver;
        /// <summary>
        /// Kept in memory only. A dead participant seen online while this is false gets its
        /// countdown restarted, so time spent offline does not count toward revival.
        /// </summary>
        internal bool WasOnline;
        /// <summary>
        /// ZDOID of the character that died. RecordPlayerDeath compares against it so that a
        /// repeated report of the same death adds no second delay.
        /// </summary>
        internal ZDOID LastDeathId;
    }

    /// <summary>
    /// Per-grave snapshot shown in the HUD. SendState writes these fields in the same order that
    /// HandleStateResponse reads them back.
    /// </summary>
    private sealed class StatusEntry
    {
        internal string Name;
        internal float Remaining;
        internal Vector3 Position;
        internal bool HasReviver;
        internal float ReviveRemaining;
    }

    /// <summary>
    /// RPC names. RegisterRpc registers all of them on every peer on both sides, and each handler
    /// checks its own role.
    /// </summary>
    private const string StateRequestRpc = "Muckheim_RevivalStateRequest";
    private const string StateResponseRpc = "Muckheim_RevivalState";
    private const string PlayerDeathRpc = "Muckheim_RevivalPlayerDeath";
    private const string DummyDeathRpc = "Muckheim_RevivalDummyDeath";
    private const string RespawnedRpc = "Muckheim_RevivalRespawned";
    private const string RespawnCheatRpc = "Muckheim_RevivalRespawnCheat";
    private const string RespawnCheatResultRpc = "Muckheim_RevivalRespawnCheatResult";

    /// <summary>
    /// Keys under which participant and world state is persisted in ZDOs. SaveParticipant writes
    /// and LoadParticipants reads the same keys, so renaming one drops that value from existing
    /// worlds.
    /// </summary>
    private const string StateKind = "muckheim_revival_kind";
    private const string StateIdentity = "muckheim_revival_identity";
    private const string StatePlayerId = "muckheim_revival_player_id";
    private const string StateDummyId = "muckheim_revival_dummy_id";
    private const string StateDelay = "muckheim_revival_delay";
    private const string StateHasDied = "muckheim_revival_has_died";
    private const string StateDead = "muckheim_revival_dead";
    private const string StatePending = "muckheim_revival_pending";
    private const string StateGrave = "muckheim_revival_grave_id";
    private const string StateLastDeath = "muckheim_revival_last_death";
    private const string StateGravePosition = "muckheim_revival_grave_pos";
    private const string StateName = "muckheim_revival_name";
    private const string WorldGameOver = "muckheim_revival_game_over";
    private const string WorldSunrise = "muckheim_revival_sunrise";
    /// <summary>
    /// Keys written on tombstone ZDOs. TombStoneDespawnPrefix reads them on every machine to build
    /// the grave label and to decide whether vanilla despawn may run.
    /// </summary>
    private const string GraveReserved = "muckheim_revival_reserved";
    private const string GravePlayerId = "muckheim_revival_owner";
    private const string GraveRemaining = "muckheim_revival_remaining";
    private const string GraveReviving = "muckheim_revival_progress";
    private const string GraveRespawnReady = "muckheim_revival_respawn_ready";
    /// <summary>
    /// Values stored under StateKind. LoadParticipants skips any kind other than player or dummy,
    /// and FindWorldData accepts only WorldKind.
    /// </summary>
    private const int PlayerKind = 1;
    private const int DummyKind = 2;
    private const int WorldKind = 0;
    /// <summary>
    /// All timers use real time. The server ticks every 0.2 seconds and pushes state to peers every
    /// 0.75 seconds, while clients retry state requests and death reports every 4 seconds.
    /// </summary>
    private const float ServerTickSeconds = 0.2f;
    private const float StateSyncSeconds = 0.75f;
    private const float ClientRequestSeconds = 4f;
    /// <summary>
    /// FindGrave compares squared distances against this value, so the limit there is 256.
    /// </summary>
    private const float GraveSearchDistance = 16f;
    private const float RespawnRequestTimeoutSeconds = 10f;
    /// <summary>
    /// Stable hashes keep these marker keys identical across sessions and machines. The world store
    /// and graves are found through ZDOExtraData's integer index under these hashes.
    /// </summary>
    private static readonly int StateMarker = "muckheim_revival_state".GetStableHashCode();
    private static readonly int GraveMarker = "muckheim_revival_grave".GetStableHashCode();

    private static DeathRevival _instance;
    /// <summary>
    /// Participants by key, filled from saved ZDOs by LoadParticipants and extended by
    /// GetOrCreateParticipant. The map is cleared whenever a different world is loaded.
    /// </summary>
    private readonly Dictionary<string, Participant> _participants = new();
    /// <summary>
    /// Together with the next two sets, rebuilt from scratch on every server tick by
    /// RefreshOnlineParticipants.
    /// </summary>
    private readonly Dictionary<string, Vector3> _livingPositions = new();
    private readonly HashSet<string> _onlinePlayers = new();
    private readonly HashSet<string> _livingPlayers = new();
    /// <summary>
    /// Maps a peer to its player id. Only HandleStateRequest fills it, and death, respawn and cheat
    /// RPCs from a peer with no entry are rejected.
    /// </summary>
    private readonly Dictionary<ZRpc, long> _peerPlayerIds = new();
    /// <summary>
    /// First host name that claimed each player id this session. It is never persisted, so claims
    /// start over when the server restarts.
    /// </summary>
    private readonly Dictionary<long, string> _playerHosts = new();
    /// <summary>
    /// Static so HandleStateResponse and the HUD can share it. On the server it is refilled from
    /// the server's own participants every frame.
    /// </summary>
    private static readonly List<StatusEntry> _statusEntries = new();

    /// <summary>
    /// World-level ZDO holding the game-over flag and the last processed sunrise index.
    /// </summary>
    private ZDO _worldData;
    private ZRpc _requestedPeer;
    private long _requestedPlayerId;
    private int _clientRequestAttempts;
    private int _deathReportAttempts;
    private float _nextClientRequest;
    private float _nextDeathReport;
    private float _nextServerTick;
    private float _nextStateSync;
    private float _localSpawnWait;
    private readonly HudText _statusText = new("MuckheimRevivalStatus", 0.15f, 0.8f);
    /// <summary>
    /// Static mirror of the local player's revival state. It is written from the server's own
    /// records, from state responses, or by the local death and spawn hooks, and the spawn, camera,
    /// HUD and black-screen patches read it.
    /// </summary>
    private static bool _localStateKnown;
    private static bool _localDead;
    private static bool _localDeathConfirmed;
    private static bool _localPendingRespawn;
    private static bool _localHasGrave;
    private static bool _localGameOver;
    private static bool _localHasReviver;
    private static float _localReviveRemaining;
    private static int _localDelay;
    private static float _localRemaining;
    private static Vector3 _localGravePosition;
    /// <summary>
    /// Details of the last local death, kept so that UpdateClient can resend the same report until
    /// the server confirms the death.
    /// </summary>
    private static long _localDeathPlayerId;
    private static ZDOID _localDeathId;
    private static ZDOID _localDeathGraveId;
    private static Vector3 _localDeathPosition;
    /// <summary>
    /// The tombstone most recently set up, with its owner and time. PlayerDeathPostfix reuses it
    /// when it belongs to the dying player and is at most 2 seconds old.
    /// </summary>
    private static ZDOID _lastCreatedGraveId;
    private static long _lastCreatedGraveOwner;
    private static float _lastCreatedGraveAt;
    private float _lastServerTick;
    /// <summary>
    /// Increases with each cheat request, so that a reply can be matched to the one request still
    /// pending.
    /// </summary>
    private int _nextRespawnRequestId;
    private int _pendingRespawnRequestId;
    /// <summary>
    /// Non-null while a client cheat request awaits its reply. Update clears it after the deadline
    /// or on disconnect.
    /// </summary>
    private ZRpc _pendingRespawnPeer;
    private Terminal _pendingRespawnTerminal;
    private float _pendingRespawnDeadline;
    private long _lastSunriseIndex;
    private long _loadedWorldUid;
    private bool _serverReady;
    private bool _gameOver;
    private bool _loggedPersistenceFailure;
    private bool _loggedClientRequestFailure;
    /// <summary>
    /// Set by BlockSpawn after its first log line so that repeated blocked spawn attempts are not
    /// logged every frame. HandleStateResponse resets it.
    /// </summary>
    private bool _wasClientWaiting;

    /// <summary>
    /// Installs every hook by method name. Prefixes that return false replace the game method, and
    /// postfixes run after it. A missing game method is logged and skipped, so the rest of the
    /// hooks still install.
    /// </summary>
    internal static void Apply(Harmony harmony)
    {
        Patch(harmony, typeof(ZNet), "OnNewConnection", "RegisterRpc", true);
        Patch(harmony, typeof(Player), "OnDeath", "PlayerDeathPrefix", false);
        Patch(harmony, typeof(Player), "OnDeath", "PlayerDeathPostfix", true);
        Patch(harmony, typeof(Player), nameof(Player.OnSpawned), "PlayerSpawnedPostfix", true);
        Patch(harmony, typeof(Terminal), "InitTerminal", "RegisterCommands", true);
        Patch(harmony, typeof(Player), "CreateTombStone", "CreateTombStonePrefix", false);
        Patch(harmony, typeof(TombStone), "Setup", "TombStoneSetupPostfix", true);
        Patch(harmony, typeof(TombStone), "UpdateDespawn", "TombStoneDespawnPrefix", false);
        Patch(harmony, typeof(Game), "FindSpawnPoint", "FindSpawnPointPrefix", false);
        Patch(harmony, typeof(GameCamera), "UpdateCamera", "UpdateCameraPrefix", false);
        Patch(harmony, typeof(Hud), "UpdateBlackScreen", "UpdateBlackScreenPostfix", true);
    }

    private static void Patch(Harmony harmony, Type type, string methodName, string patchName, bool postfix)
    {
        MethodInfo original = AccessTools.Method(type, methodName);
        if (original == null)
        {
            Plugin.Log.LogError($"{type.Name}.{methodName} not found; death/revival integration is incomplete.");
            return;
        }
        // The patch is looked up by name on this class, so each name passed from Apply must match
        // a static method here.
        HarmonyMethod patch = new(typeof(DeathRevival), patchName);
        if (postfix)
        {
            harmony.Patch(original, postfix: patch);
        }
        else
        {
            harmony.Patch(original, prefix: patch);
        }
    }

    private void Awake()
    {
        // Only the most recently awakened component is reachable through _instance.
        _instance = this;
    }

    /// <summary>
    /// True only on a server whose store has loaded and has flagged game over. It is false on
    /// clients and before loading.
    /// </summary>
    internal static bool ServerGameOver => _instance != null && _instance._serverReady && _instance._gameOver;

    /// <summary>
    /// Checks the cheat-request timeout first, because that runs even when no world is connected.
    /// The rest of the frame then splits into server and client work.
    /// </summary>
    private void Update()
    {
        if (_pendingRespawnPeer != null)
        {
            if (!_pendingRespawnPeer.IsConnected() || Time.realtimeSinceStartup >= _pendingRespawnDeadline)
            {
                CompleteRespawnCheat("Respawn failed: no response from the server.");
            }
        }
        // Without a network every cached state is dropped and the store is marked unloaded, so the
        // next world reloads from its own ZDOs.
        if (ZNet.instance == null)
        {
            ResetClientState();
            _serverReady = false;
            _loadedWorldUid = 0;
            return;
        }
        if (ZNet.instance.IsServer())
        {
            // Nothing runs until the persistent store for the current world exists. A failed load
            // is retried on every frame.
            if (!EnsureServerStore()) return;
            UpdateServer();
            UpdateLocalServerState();
        }
        else
        {
            UpdateClient();
        }
        // While dead or awaiting respawn with a known grave, the network reference position stays
        // on the grave, so the area around it is kept loaded for the camera and the spawn.
        if (_localDead || _localPendingRespawn)
            if (_localHasGrave)
                ZNet.instance.SetReferencePosition(_localGravePosition);
    }

    /// <summary>
    /// Runs at most once per tick. The order matters: the presence sets are rebuilt first, so that
    /// revivers, graves and the game-over check all see the same snapshot, and peers are synced
    /// last.
    /// </summary>
    private void UpdateServer()
    {
        float now = Time.realtimeSinceStartup;
        if (now < _nextServerTick) return;
        // The first tick after a reset advances nothing, and a long stall is capped. For example,
        // a 12-second gap between ticks counts as only 5 seconds of countdown.
        float elapsed = _lastServerTick == 0f ? 0f : Mathf.Min(5f, now - _lastServerTick);
        _lastServerTick = now;
        _nextServerTick = now + ServerTickSeconds;
        RefreshOnlineParticipants();
        ProcessSunrises();
        TickParticipants(elapsed);
        UpdateGraves();
        CheckGameOver();
        if (now >= _nextStateSync)
        {
            _nextStateSync = now + StateSyncSeconds;
            SyncPeers();
        }
    }

    /// <summary>
    /// Loads the persistent store once per world UID. It finds or creates the world ZDO, restores
    /// the game-over flag and sunrise index, then loads all participants. A changed UID triggers a
    /// full reload.
    /// </summary>
    private bool EnsureServerStore()
    {
        long worldUid = ZNet.instance.GetWorldUID();
        if (_serverReady && _loadedWorldUid == worldUid) return true;
        if (ZDOMan.instance == null || worldUid == 0) return false;
        // Cleared before loading so that no participant from a previous world carries over.
        _participants.Clear();
        _worldData = FindWorldData();
        if (_worldData == null)
        {
            _worldData = CreatePersistentZdo(Vector3.zero);
            if (_worldData == null) return PersistenceFailure("Could not create persistent death/revival world state.");
            _worldData.Set(StateMarker, true);
            _worldData.Set(StateKind, WorldKind);
            _worldData.Set(StateIdentity, "world");
        }
        _gameOver = _worldData.GetBool(WorldGameOver);
        long currentSunriseIndex = SunriseIndex(ZNet.instance.GetTimeSeconds());
        // A world with no stored index starts from the current one, so the first load applies no
        // sunrise cycles after the fact.
        _lastSunriseIndex = _worldData.GetLong(WorldSunrise, currentSunriseIndex);
        _worldData.Set(WorldSunrise, _lastSunriseIndex);
        LoadParticipants();
        _loadedWorldUid = worldUid;
        _serverReady = true;
        _lastServerTick = Time.realtimeSinceStartup;
        Plugin.Log.LogInfo($"Death/revival state loaded for world {worldUid}.");
        return true;
    }

    /// <summary>
    /// Logs only the first failure. It also clears _serverReady, which keeps the spawn patch
    /// blocking and makes EnsureServerStore retry on the next frame.
    /// </summary>
    private bool PersistenceFailure(string message)
    {
        if (!_loggedPersistenceFailure)
        {
            Plugin.Log.LogError(message + " Respawns remain blocked until persistence is available.");
            _loggedPersistenceFailure = true;
        }
        _serverReady = false;
        return false;
    }

    /// <summary>
    /// Scans every state-marked ZDO and returns the first one tagged as the world record with
    /// identity "world", or null when none exists yet.
    /// </summary>
    private ZDO FindWorldData()
    {
        foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.Int, StateMarker))
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo != null && zdo.IsValid() && zdo.GetBool(StateMarker) &&
                zdo.GetInt(StateKind, -1) == WorldKind && zdo.GetString(StateIdentity, "") == "world")
                return zdo;
        }
        return null;
    }

    /// <summary>
    /// Rebuilds participants from their saved ZDOs. Entries of another kind or with an empty
    /// identity are skipped, and if two ZDOs share a key the later one replaces the earlier.
    /// </summary>
    private void LoadParticipants()
    {
        foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.Int, StateMarker))
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || !zdo.IsValid() || !zdo.GetBool(StateMarker)) continue;
            int kind = zdo.GetInt(StateKind, -1);
            if (kind != PlayerKind && kind != DummyKind) continue;
            string key = zdo.GetString(StateIdentity, "");
            // Missing values default to the minimum delay and to not dead, so a partly written
            // record still loads.
            int delay = zdo.GetInt(StateDelay, RevivalRules.MinimumDelaySeconds);
            bool hasDied = zdo.GetBool(StateHasDied);
            bool wasDead = zdo.GetBool(StateDead);
            ZDOID graveId = zdo.GetZDOID(StateGrave);
            Vector3 persistedGravePosition = zdo.GetVec3(StateGravePosition, Vector3.zero);
            if (string.IsNullOrEmpty(key))
            {
                Plugin.Log.LogError("Ignoring a persisted revival participant with no identity.");
                continue;
            }
            // HasGrave is restored when a grave id was saved, or when the participant was dead and
            // the stored position is finite.
            Participant participant = new()
            {
                Key = key,
                Kind = kind,
                PlayerId = zdo.GetLong(StatePlayerId, 0),
                DummyId = zdo.GetZDOID(StateDummyId),
                Name = zdo.GetString(StateName, "Unknown"),
                Data = zdo,
                Rules = RevivalParticipant<string>.Restore(delay, hasDied, wasDead),
                GraveId = graveId,
                LastDeathId = zdo.GetZDOID(StateLastDeath),
                GravePosition = persistedGravePosition,
                HasGrave = !graveId.IsNone() || (wasDead && IsValidPosition(persistedGravePosition)),
                PendingRespawn = zdo.GetBool(StatePending)
            };
            if (wasDead)
            {
                // A dead participant's countdown restarts in full on load, so time spent while the
                // world was offline is not credited.
                participant.Rules.RestartCountdown();
            }
            _participants[key] = participant;
            // Saved right away so the ZDO holds every key in the current format.
            SaveParticipant(participant);
        }
    }

    /// <summary>
    /// Rebuilds the online, living and position sets from ready peers, the host's own player and
    /// all test dummies. Any dead character found here is recorded, so a missed death report is
    /// still caught.
    /// </summary>
    private void RefreshOnlineParticipants()
    {
        _onlinePlayers.Clear();
        _livingPlayers.Clear();
        _livingPositions.Clear();
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (peer == null || !peer.IsReady()) continue;
            // A peer that has not yet sent a state request has no player id. It is counted as
            // online and living under a "J:" key, which keeps it out of the game-over count of
            // dead participants.
            if (!_peerPlayerIds.TryGetValue(peer.m_rpc, out long playerId))
            {
                _onlinePlayers.Add("J:" + peer.m_uid);
                _livingPlayers.Add("J:" + peer.m_uid);
                continue;
            }
            string key = PlayerKey(playerId);
            _onlinePlayers.Add(key);
            if (peer.m_characterID.IsNone()) continue;
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character == null || !character.IsValid()) continue;
            // A dead character is recorded on every tick, relying on RecordPlayerDeath to ignore
            // repeats of the same death ZDO.
            if (character.GetBool(ZDOVars.s_dead))
            {
                ZDO fallbackGrave = FindGrave(playerId, character.GetPosition());
                RecordPlayerDeath(
                    playerId,
                    peer.m_playerName,
                    character.GetPosition(),
                    fallbackGrave?.m_uid ?? ZDOID.None,
                    character.m_uid);
            }
            else
            {
                _livingPlayers.Add(key);
                _livingPositions[key] = character.GetPosition();
            }
        }
        // The host's or single player's own character is never a peer, so it is checked directly
        // through the local profile and player.
        Game game = Game.instance;
        PlayerProfile profile = game != null ? game.GetPlayerProfile() : null;
        Player player = Player.m_localPlayer;
        if (profile != null && (player || ZNet.IsSinglePlayer))
        {
            long id = profile.GetPlayerID();
            if (id != 0)
            {
                string key = PlayerKey(id);
                _onlinePlayers.Add(key);
                if (player && !player.IsDead())
                {
                    _livingPlayers.Add(key);
                    _livingPositions[key] = player.transform.position;
                }
                else if (player && player.IsDead())
                {
                    ZDO grave = FindGrave(id, player.transform.position);
                    RecordPlayerDeath(id, profile.GetName(), player.transform.position, grave?.m_uid ?? ZDOID.None,
                        player.GetComponent<ZNetView>().GetZDO().m_uid);
                }
            }
        }
        // A dead participant who is seen online after being offline has the countdown restarted,
        // exactly as MarkPlayerOnline does.
        foreach (string key in _onlinePlayers)
        {
            if (_participants.TryGetValue(key, out Participant participant))
            {
                if (participant.Rules.IsDead && !participant.WasOnline)
                {
                    participant.Rules.RestartCountdown();
                    SaveParticipant(participant);
                }
                participant.WasOnline = true;
            }
        }
        // Only players are marked offline; dummy entries keep their WasOnline value.
        foreach (Participant participant in _participants.Values)
        {
            if (participant.Kind == PlayerKind && !_onlinePlayers.Contains(participant.Key))
            {
                participant.WasOnline = false;
            }
        }
        // Dummies count as online participants; dead ones are recorded, and TryDie in
        // RecordDummyDeath guards against counting a death twice.
        foreach (ZDO dummy in TestDummies.AllParticipants())
        {
            if (!dummy.GetBool(ZDOVars.s_dead))
            {
                string key = DummyKey(dummy.m_uid);
                _livingPlayers.Add(key);
                _livingPositions[key] = dummy.GetPosition();
            }
            else
            {
                RecordDummyDeath(dummy);
            }
        }
    }

    /// <summary>
    /// Passes the number of sunrises crossed since the last check to every participant's rules,
    /// then persists the new index. For example, a stored index of 3 and a current index of 5 gives
    /// 2 cycles.
    /// </summary>
    private void ProcessSunrises()
    {
        long index = SunriseIndex(ZNet.instance.GetTimeSeconds());
        if (index > _lastSunriseIndex)
        {
            // The cycle count is capped so that the cast to int cannot overflow.
            int cycles = (int)Math.Min(int.MaxValue, index - _lastSunriseIndex);
            foreach (Participant participant in _participants.Values)
            {
                participant.Rules.Sunrise(cycles);
                SaveParticipant(participant);
            }
            _lastSunriseIndex = index;
            _worldData.Set(WorldSunrise, _lastSunriseIndex);
            Plugin.Log.LogInfo($"Applied {cycles} sunrise penalty reduction(s).");
        }
        else if (index < _lastSunriseIndex)
        {
            // If world time moved backwards, only the index is lowered; no cycles are applied.
            _lastSunriseIndex = index;
            _worldData.Set(WorldSunrise, index);
        }
    }

    /// <summary>
    /// Counts whole days from time 120 onward. Time 120 begins index 0, each further
    /// DayLengthSeconds adds one, and any earlier time gives -1.
    /// </summary>
    private static long SunriseIndex(double time)
    {
        return (long)Math.Floor((time - 120.0) / DayNightCycle.DayLengthSeconds);
    }

    /// <summary>
    /// Advances every dead participant by the elapsed time, passing the keys of living participants
    /// standing near the grave. Iterates over a copy of the values.
    /// </summary>
    private void TickParticipants(float elapsed)
    {
        foreach (Participant participant in _participants.Values.ToList())
        {
            if (!participant.Rules.IsDead) continue;
            // A dummy record whose ZDO is no longer a loaded test dummy is left frozen until that
            // dummy is back.
            if (participant.Kind == DummyKind && !TestDummies.IsDummy(ZDOMan.instance.GetZDO(participant.DummyId)))
                continue;
            Vector3 gravePosition = participant.HasGrave ? GetCurrentGravePosition(participant) : participant.GravePosition;
            List<string> reviversInRange = new List<string>();
            bool hasReviver = false;
            // Without a grave no reviver is ever found, so such a participant can only come back
            // through ForceRespawn.
            if (participant.HasGrave)
            {
                foreach (KeyValuePair<string, Vector3> living in _livingPositions)
                {
                    // A participant cannot revive themselves.
                    if (living.Key == participant.Key) continue;
                    if (RevivalRules.IsWithinRevivalRadiusSquared((living.Value - gravePosition).sqrMagnitude))
                    {
                        reviversInRange.Add(living.Key);
                        hasReviver = true;
                    }
                }
            }
            // The reviving flag is shown only once the countdown has reached zero; before that,
            // nearby participants do not count as reviving.
            participant.HasReviver = participant.Rules.RemainingSeconds <= 0 && hasReviver;
            bool wasDead = participant.Rules.IsDead;
            // A true result is treated as a completed revival. Dummies are reactivated at once,
            // while players are only flagged to respawn at the grave.
            if (participant.Rules.Update(elapsed, reviversInRange))
            {
                if (participant.Kind == DummyKind)
                {
                    if (!TestDummies.Revive(ZDOMan.instance.GetZDO(participant.DummyId)))
                    {
                        // If reactivation fails, the dummy is restored as dead with its delay
                        // unchanged, so the revival repeats on a later tick.
                        participant.Rules = RevivalParticipant<string>.Restore(participant.Rules.DelaySeconds, true, true);
                        Plugin.Log.LogError($"Could not reactivate revived test dummy {participant.Key}.");
                        SaveParticipant(participant);
                        continue;
                    }
                }
                else
                {
                    participant.PendingRespawn = true;
                }
                Plugin.Log.LogInfo($"{participant.Name} was revived.");
            }
            if (wasDead) SaveParticipant(participant);
        }
    }

    /// <summary>
    /// Copies each player's revival status onto the grave ZDO for every machine to display, and
    /// refreshes the cached grave position. For a dummy, the grave position simply follows the
    /// dummy.
    /// </summary>
    private void UpdateGraves()
    {
        foreach (Participant participant in _participants.Values)
        {
            if (!participant.HasGrave) continue;
            if (participant.Kind == DummyKind)
            {
                ZDO dummy = ZDOMan.instance.GetZDO(participant.DummyId);
                if (dummy != null && dummy.IsValid())
                {
                    participant.GravePosition = dummy.GetPosition();
                    SaveParticipant(participant);
                }
                continue;
            }
            ZDO grave = ZDOMan.instance.GetZDO(participant.GraveId);
            if (grave != null && grave.IsValid())
            {
                // The server takes ownership on every pass, so its values on the grave are the
                // ones that sync.
                grave.SetOwner(ZDOMan.GetSessionID());
                grave.Set(GraveMarker, true);
                grave.Set(GraveReserved, participant.Rules.IsDead || participant.PendingRespawn);
                grave.Set(GravePlayerId, participant.PlayerId);
                grave.Set(GraveRemaining, (float)participant.Rules.RemainingSeconds);
                grave.Set(GraveReviving, participant.HasReviver);
                grave.Set(GraveRespawnReady, participant.PendingRespawn);
                participant.GravePosition = grave.GetPosition();
                SaveParticipant(participant);
            }
        }
    }

    /// <summary>
    /// Game over happens once the online participants, including all dummies, contain none that are
    /// living. Once set, it stays persisted until ForceRespawn clears it.
    /// </summary>
    private void CheckGameOver()
    {
        if (_gameOver) return;
        HashSet<string> participantsOnline = new HashSet<string>(_onlinePlayers);
        foreach (ZDO dummy in TestDummies.AllParticipants())
            participantsOnline.Add(DummyKey(dummy.m_uid));
        int livingParticipants = 0;
        foreach (string key in participantsOnline)
        {
            // A key counts as living if that participant is alive right now, has no record, or has
            // a record that is not dead. For example, two online players with one recorded dead
            // gives 2 online and 1 living.
            if (_livingPlayers.Contains(key) ||
                !_participants.TryGetValue(key, out Participant participant) ||
                !participant.Rules.IsDead)
                livingParticipants++;
        }
        // RevivalRules decides the outcome from the two counts.
        if (!RevivalRules.IsGameOver(participantsOnline.Count, livingParticipants)) return;
        _gameOver = true;
        _worldData.Set(WorldGameOver, true);
        Plugin.Log.LogError("Game over: no living participants remain online. A new Muckheim world starts shortly.");
        // Pushed immediately instead of waiting for the next sync interval.
        SyncPeers();
    }

    /// <summary>
    /// Sends state only to peers that have registered a player id; others have no record to
    /// receive.
    /// </summary>
    private void SyncPeers()
    {
        ZNet network = ZNet.instance;
        if (network == null || !network.IsServer()) return;
        foreach (ZNetPeer peer in network.GetPeers())
        {
            if (peer == null || !peer.IsReady()) continue;
            if (_peerPlayerIds.TryGetValue(peer.m_rpc, out long playerId))
                SendState(peer.m_rpc, playerId);
        }
    }

    /// <summary>
    /// Wire layout: game over, player id, whether a record exists, the player's state, then the
    /// count and fields of each dead entry. HandleStateResponse reads fields in exactly this order.
    /// </summary>
    private void SendState(ZRpc rpc, long playerId)
    {
        ZPackage package = new();
        package.Write(_gameOver);
        package.Write(playerId);
        bool hasPlayer = _participants.TryGetValue(PlayerKey(playerId), out Participant participant);
        package.Write(hasPlayer);
        // A player with no record gets the default state for a new player.
        RevivalStateWire state = hasPlayer
            ? new RevivalStateWire
            {
                Dead = participant.Rules.IsDead,
                Delay = participant.Rules.DelaySeconds,
                Remaining = (float)participant.Rules.RemainingSeconds,
                Pending = participant.PendingRespawn,
                HasGrave = participant.HasGrave,
                GravePosition = participant.GravePosition,
                Name = participant.Name,
                HasReviver = participant.HasReviver,
                ReviveRemaining = (float)participant.Rules.ReviveRemainingSeconds,
            }
            : RevivalStateWire.NewPlayer();
        state.Write(package);
        // Every dead participant with a grave is included, not only the recipient, so the HUD can
        // announce nearby revivals.
        List<StatusEntry> deadNames = DeadStatusEntries();
        package.Write(deadNames.Count);
        foreach (StatusEntry dead in deadNames)
        {
            package.Write(dead.Name);
            package.Write(dead.Remaining);
            package.Write(dead.Position);
            package.Write(dead.HasReviver);
            package.Write(dead.ReviveRemaining);
        }
        rpc.Invoke(StateResponseRpc, package);
    }

    /// <summary>
    /// Builds status entries for dead participants that have a grave. Remaining and revival times
    /// are narrowed to float for the wire.
    /// </summary>
    private List<StatusEntry> DeadStatusEntries()
    {
        return _participants.Values
            .Where(p => p.Rules.IsDead && p.HasGrave)
            .Select(dead => new StatusEntry
            {
                Name = dead.Name ?? "Unknown", Remaining = (float)dead.Rules.RemainingSeconds, Position = dead.GravePosition,
                HasReviver = dead.HasReviver, ReviveRemaining = (float)dead.Rules.ReviveRemainingSeconds,
            })
            .ToList();
    }

    /// <summary>
    /// Lets the host's own player use the same static state as a client would, rebuilt every frame
    /// from the server's records.
    /// </summary>
    private void UpdateLocalServerState()
    {
        _statusEntries.Clear();
        _statusEntries.AddRange(DeadStatusEntries());
        Game game = Game.instance;
        PlayerProfile profile = game != null ? game.GetPlayerProfile() : null;
        if (profile == null) return;
        if (_participants.TryGetValue(PlayerKey(profile.GetPlayerID()), out Participant participant))
            SetLocalState(participant, _gameOver);
        else
        {
            // The host with no record is alive, and its state counts as known only once the store
            // has loaded.
            _localStateKnown = _serverReady;
            _localDead = false;
            _localDeathConfirmed = false;
            _localPendingRespawn = false;
            _localHasGrave = false;
            _localGameOver = _gameOver;
            _localDelay = RevivalRules.MinimumDelaySeconds;
            _localRemaining = 0f;
            _localHasReviver = false;
            _localReviveRemaining = (float)RevivalRules.RevivalSeconds;
        }
    }

    /// <summary>
    /// Copies a participant into the local statics. Server-side data always counts as confirmed, so
    /// a dead participant is also marked as confirmed.
    /// </summary>
    private static void SetLocalState(Participant participant, bool gameOver)
    {
        _localStateKnown = true;
        _localDead = participant.Rules.IsDead;
        _localDeathConfirmed = participant.Rules.IsDead;
        _localPendingRespawn = participant.PendingRespawn;
        _localHasGrave = participant.HasGrave;
        _localGameOver = gameOver;
        _localDelay = participant.Rules.DelaySeconds;
        _localRemaining = (float)participant.Rules.RemainingSeconds;
        _localGravePosition = participant.GravePosition;
        _localHasReviver = participant.HasReviver;
        _localReviveRemaining = (float)participant.Rules.ReviveRemainingSeconds;
    }

    /// <summary>
    /// Keeps asking the server for state until a reply for the current server and player arrives,
    /// and resends an unconfirmed local death report every 4 seconds.
    /// </summary>
    private void UpdateClient()
    {
        ZNet network = ZNet.instance;
        Game game = Game.instance;
        PlayerProfile profile = game != null ? game.GetPlayerProfile() : null;
        if (profile == null || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected)
        {
            _requestedPeer = null;
            _requestedPlayerId = 0;
            ResetClientState();
            return;
        }
        ZNetPeer server = network.GetServerPeer();
        if (server == null || !server.IsReady()) return;
        long playerId = profile.GetPlayerID();
        // A new server connection or a new player id invalidates the cached state, so the next
        // request goes out at once.
        if (!ReferenceEquals(_requestedPeer, server.m_rpc) || _requestedPlayerId != playerId)
        {
            _requestedPeer = server.m_rpc;
            _requestedPlayerId = playerId;
            _clientRequestAttempts = 0;
            _localStateKnown = false;
            _localDead = false;
            _localDeathConfirmed = false;
            _localPendingRespawn = false;
            _nextClientRequest = 0f;
        }
        if (!_localStateKnown && Time.realtimeSinceStartup >= _nextClientRequest)
        {
            _nextClientRequest = Time.realtimeSinceStartup + ClientRequestSeconds;
            _clientRequestAttempts++;
            // After the third request with no answer the failure is logged once, while requests
            // keep going out.
            if (!_loggedClientRequestFailure && _clientRequestAttempts >= 3)
            {
                Plugin.Log.LogError("No revival authorization has arrived from the server; respawn remains blocked.");
                _loggedClientRequestFailure = true;
            }
            ZPackage package = new();
            package.Write(playerId);
            server.m_rpc.Invoke(StateRequestRpc, package);
        }
        // A local death stays unconfirmed until the server's reply reports this player dead; until
        // then the report is resent.
        if (_localDead && !_localDeathConfirmed && Time.realtimeSinceStartup >= _nextDeathReport)
        {
            if (_instance != null)
            {
                _instance._nextDeathReport = Time.realtimeSinceStartup + ClientRequestSeconds;
                _instance._deathReportAttempts++;
                if (!_instance._loggedClientRequestFailure && _instance._deathReportAttempts >= 3)
                {
                    Plugin.Log.LogError("The server has not acknowledged the death report; respawn remains blocked.");
                    _instance._loggedClientRequestFailure = true;
                }
            }
            SendDeathReport(_localDeathPlayerId, _localDeathPosition, _localDeathGraveId, _localDeathId);
        }
    }
    /// <summary>
    /// Clears the flags the patches check, leaving delay and grave position as they were. Clearing
    /// the HUD list stops stale graves from showing.
    /// </summary>
    private static void ResetClientState()
    {
        _localStateKnown = false; _localDead = false; _localDeathConfirmed = false; _localPendingRespawn = false;
        _localHasGrave = false; _localGameOver = false; _localHasReviver = false;
        _statusEntries.Clear();
    }

    /// <summary>
    /// Runs after every new connection on both host and client, so each side can receive every RPC;
    /// each handler checks its own role.
    /// </summary>
    private static void RegisterRpc(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>(StateRequestRpc, HandleStateRequest);
        peer.m_rpc.Register<ZPackage>(StateResponseRpc, HandleStateResponse);
        peer.m_rpc.Register<ZPackage>(PlayerDeathRpc, HandlePlayerDeath);
        peer.m_rpc.Register<ZPackage>(DummyDeathRpc, HandleDummyDeath);
        peer.m_rpc.Register<ZPackage>(RespawnedRpc, HandleRespawned);
        peer.m_rpc.Register<int>(RespawnCheatRpc, HandleRespawnCheat);
        peer.m_rpc.Register<int, string>(RespawnCheatResultRpc, HandleRespawnCheatResult);
    }

    /// <summary>
    /// Adds a "respawn" command by writing into Terminal's private static command table, replacing
    /// any entry with the same name. The constructor arguments are passed by position.
    /// </summary>
    private static void RegisterCommands()
    {
        FieldInfo commandsField = AccessTools.Field(typeof(Terminal), "commands");
        if (commandsField?.GetValue(null) is not IDictionary<string, Terminal.ConsoleCommand> commands)
        {
            Plugin.Log.LogError("Terminal command registry not found; the respawn cheat was not registered.");
            return;
        }
        commands["respawn"] = new Terminal.ConsoleCommand(
            "respawn", "Instantly respawn yourself.", RespawnCheatCommand,
            true, false, false, false, false, true, null, false, false, false);
        // An already open console is told to rebuild its command list so the new command shows up.
        Terminal console = UnityEngine.Object.FindFirstObjectByType<Terminal>();
        if (console != null)
        {
            AccessTools.Method(typeof(Terminal), "updateCommandList").Invoke(console, null);
        }
    }

    /// <summary>
    /// On the host the respawn runs at once. A client sends one request at a time with a new id and
    /// a 10-second deadline, and the reply arrives in HandleRespawnCheatResult or times out in
    /// Update.
    /// </summary>
    private static void RespawnCheatCommand(Terminal.ConsoleEventArgs args)
    {
        if (_instance == null || ZNet.instance == null)
        {
            args.Context.AddString("Respawn failed: no world is connected.");
            return;
        }
        PlayerProfile profile = Game.instance == null ? null : Game.instance.GetPlayerProfile();
        if (profile == null || profile.GetPlayerID() == 0)
        {
            args.Context.AddString("Respawn failed: your player identity is unavailable.");
            return;
        }
        if (ZNet.instance.IsServer())
        {
            args.Context.AddString(_instance.ForceRespawn(profile.GetPlayerID()));
            return;
        }
        ZNetPeer server = ZNet.instance.GetServerPeer();
        if (server == null || !server.IsReady())
        {
            args.Context.AddString("Respawn failed: server connection is not ready.");
            return;
        }
        if (_instance._pendingRespawnPeer != null)
        {
            args.Context.AddString("A respawn request is already pending.");
            return;
        }
        _instance._pendingRespawnPeer = server.m_rpc;
        _instance._pendingRespawnTerminal = args.Context;
        _instance._pendingRespawnRequestId = ++_instance._nextRespawnRequestId;
        _instance._pendingRespawnDeadline = Time.realtimeSinceStartup + RespawnRequestTimeoutSeconds;
        server.m_rpc.Invoke(RespawnCheatRpc, _instance._pendingRespawnRequestId);
    }

    /// <summary>
    /// Server side of the cheat. It always replies with the request id and a message, so the client
    /// can match the reply and stop waiting.
    /// </summary>
    private static void HandleRespawnCheat(ZRpc rpc, int requestId)
    {
        DeathRevival instance = _instance;
        ZNet network = ZNet.instance;
        ZNetPeer peer = FindPeer(rpc);
        string result;
        if (instance == null || network == null || !network.IsServer() || peer == null || !peer.IsReady())
        {
            result = "Respawn failed: server connection is not ready.";
        }
        else if (!network.IsAdmin(rpc.GetSocket().GetHostName()))
        {
            // The admin check uses the requesting socket's host name.
            result = "Respawn failed: you are not a server admin.";
        }
        else if (!instance._peerPlayerIds.TryGetValue(rpc, out long playerId))
        {
            result = "Respawn failed: your player identity is not registered.";
        }
        else
        {
            result = instance.ForceRespawn(playerId);
        }
        rpc.Invoke(RespawnCheatResultRpc, requestId, result);
    }

    /// <summary>
    /// Replies from another peer, with another id, or arriving after the request timed out (when
    /// the pending peer was already cleared) are logged and ignored.
    /// </summary>
    private static void HandleRespawnCheatResult(ZRpc rpc, int requestId, string result)
    {
        if (_instance == null || !ReferenceEquals(_instance._pendingRespawnPeer, rpc) ||
            _instance._pendingRespawnRequestId != requestId)
        {
            Plugin.Log.LogWarning("Received an unexpected respawn cheat response.");
            return;
        }
        _instance.CompleteRespawnCheat(result);
    }

    /// <summary>
    /// Shows the result in the console that issued the command, or logs it when none is stored,
    /// then frees the slot for the next request.
    /// </summary>
    private void CompleteRespawnCheat(string result)
    {
        if (_pendingRespawnTerminal != null)
        {
            _pendingRespawnTerminal.AddString(result);
        }
        else
        {
            Plugin.Log.LogWarning(result);
        }
        _pendingRespawnPeer = null;
        _pendingRespawnTerminal = null;
    }

    /// <summary>
    /// Revives the dead test dummy closest to the given position, by squared distance, skipping
    /// records whose ZDO is not a loaded dummy. It reports the outcome as a message.
    /// </summary>
    internal static string ReviveNearestDummy(Vector3 position)
    {
        DeathRevival instance = _instance;
        if (instance == null || !instance._serverReady) return "Dummy revive failed: the revival system is not ready.";
        var target = instance._participants.Values
            .Where(p => p.Kind == DummyKind && p.Rules.IsDead)
            .Select(p => new { Participant = p, Dummy = ZDOMan.instance.GetZDO(p.DummyId) })
            .Where(d => TestDummies.IsDummy(d.Dummy))
            .OrderBy(d => (d.Dummy.GetPosition() - position).sqrMagnitude)
            .FirstOrDefault();
        if (target == null) return "Dummy revive failed: no dead test dummy found.";
        Participant dummy = target.Participant;
        if (!dummy.Rules.ReviveImmediately()) return "Dummy revive failed: the dummy is not dead.";
        // If reactivation fails, the record is put back to dead with the same delay so that it can
        // be retried later.
        if (!TestDummies.Revive(target.Dummy))
        {
            dummy.Rules = RevivalParticipant<string>.Restore(dummy.Rules.DelaySeconds, true, true);
            SaveParticipant(dummy);
            return $"Dummy revive failed: could not reactivate test dummy {target.Dummy.m_uid}.";
        }
        SaveParticipant(dummy);
        Plugin.Log.LogInfo($"{dummy.Name} was revived by cheat.");
        return $"Revived test dummy {target.Dummy.m_uid}.";
    }

    /// <summary>
    /// Skips the countdown and reviver for a dead player. It marks them as pending respawn, clears
    /// game over and pushes state out at once.
    /// </summary>
    private string ForceRespawn(long playerId)
    {
        if (!_serverReady || !_participants.TryGetValue(PlayerKey(playerId), out Participant participant) || !participant.Rules.IsDead)
            return "Respawn failed: the server does not have a dead-player state for you.";
        if (!participant.HasGrave)
        {
            // With no grave ZDO, a finite death position still counts as a grave, so the player
            // can be sent there.
            if (!IsValidPosition(participant.GravePosition)) return "Respawn failed: no valid death location is available.";
            participant.HasGrave = true;
        }
        if (!participant.Rules.ReviveImmediately()) return "Respawn failed: your player is not dead.";
        participant.PendingRespawn = true;
        participant.WasOnline = true;
        // Forcing a respawn also lifts game over for the whole world.
        _gameOver = false;
        _worldData.Set(WorldGameOver, false);
        SaveParticipant(participant);
        SyncPeers();
        PlayerProfile localProfile = Game.instance == null ? null : Game.instance.GetPlayerProfile();
        // When the target is the host's own player, the local statics are refreshed right away
        // instead of on the next frame.
        if (localProfile != null && localProfile.GetPlayerID() == playerId) UpdateLocalServerState();
        return "Respawn authorized. Loading your grave location.";
    }

    /// <summary>
    /// Registers the peer's player id and answers with its state. This is the first step every
    /// client must take before its other RPCs are accepted.
    /// </summary>
    private static void HandleStateRequest(ZRpc rpc, ZPackage package)
    {
        DeathRevival instance = _instance;
        ZNet network = ZNet.instance;
        ZNetPeer peer = FindPeer(rpc);
        if (instance == null || network == null || !network.IsServer() || peer == null || !peer.IsReady()) return;
        if (!instance.EnsureServerStore()) return;
        long playerId = package.ReadLong();
        // Zero marks a missing identity, and such a request is dropped.
        if (playerId == 0)
        {
            Plugin.Log.LogWarning("Rejected a revival state request with an empty player identity.");
            return;
        }
        // A player identity stays with the user (socket host name) that first claimed it, and the
        // server's own player's identity is never a client's.
        string host = rpc.GetSocket().GetHostName();
        PlayerProfile local = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if ((instance._playerHosts.TryGetValue(playerId, out string owner) && owner != host) ||
            (local != null && local.GetPlayerID() == playerId))
        {
            Plugin.Log.LogWarning("Rejected a revival state request for another user's player identity.");
            return;
        }
        // Binds the id to this host and this connection, and restarts a dead player's countdown if
        // they were offline.
        instance._playerHosts[playerId] = host;
        instance._peerPlayerIds[rpc] = playerId;
        instance.MarkPlayerOnline(playerId);
        instance.SendState(rpc, playerId);
    }

    /// <summary>
    /// Parses the whole package before checking that it matches the current request, so the HUD
    /// list is refreshed even from a reply that is otherwise ignored.
    /// </summary>
    private static void HandleStateResponse(ZRpc rpc, ZPackage package)
    {
        bool gameOver = package.ReadBool();
        long playerId = package.ReadLong();
        bool hasPlayer = package.ReadBool();
        RevivalStateWire state = RevivalStateWire.Read(package);
        int deadCount = package.ReadInt();
        // A count outside 0 to 256 aborts the parse before any entry is read, and the previous
        // list stays.
        if (deadCount < 0 || deadCount > 256)
        {
            Plugin.Log.LogError("Received an invalid revival status list.");
            return;
        }
        _statusEntries.Clear();
        for (int i = 0; i < deadCount; i++)
            _statusEntries.Add(new StatusEntry
            {
                Name = package.ReadString(), Remaining = package.ReadSingle(), Position = package.ReadVector3(),
                HasReviver = package.ReadBool(), ReviveRemaining = package.ReadSingle(),
            });
        // Only a reply for the player id and server connection that were requested updates the
        // local state.
        if (_instance == null || playerId != _instance._requestedPlayerId || !ReferenceEquals(rpc, _instance._requestedPeer))
            return;
        // When the server has no record but the client believes it died, the client stays dead and
        // unconfirmed, so respawn stays blocked while the death report is retried.
        if (!hasPlayer && _localDead)
        {
            _localStateKnown = true;
            _localGameOver = gameOver;
            if (!_instance._loggedClientRequestFailure)
            {
                Plugin.Log.LogError("The server has not confirmed this death; respawn remains blocked.");
                _instance._loggedClientRequestFailure = true;
            }
            return;
        }
        // Otherwise the server's view replaces the local one, with the delay clamped to the
        // minimum and the timers clamped at zero.
        _localStateKnown = true;
        _localDead = state.Dead;
        _localDeathConfirmed = hasPlayer && state.Dead;
        _localDelay = Math.Max(RevivalRules.MinimumDelaySeconds, state.Delay);
        _localRemaining = Math.Max(0f, state.Remaining);
        _localPendingRespawn = state.Pending;
        _localHasGrave = state.HasGrave;
        _localGravePosition = state.GravePosition;
        _localGameOver = gameOver;
        _localHasReviver = state.HasReviver;
        _localReviveRemaining = Math.Max(0f, state.ReviveRemaining);
        // A valid reply resets the retry counters and allows the next blocked spawn reason to be
        // logged again.
        _instance._wasClientWaiting = false;
        _instance._loggedClientRequestFailure = false;
        _instance._clientRequestAttempts = 0;
        _instance._deathReportAttempts = 0;
    }

    /// <summary>
    /// Accepts a death report only from a registered peer for its own player id. Its fields are
    /// read in the order SendDeathReport writes them.
    /// </summary>
    private static void HandlePlayerDeath(ZRpc rpc, ZPackage package)
    {
        DeathRevival instance = _instance;
        ZNet network = ZNet.instance;
        ZNetPeer peer = FindPeer(rpc);
        if (instance == null || network == null || !network.IsServer() || peer == null || !peer.IsReady()) return;
        if (!instance.EnsureServerStore()) return;
        long playerId = package.ReadLong();
        Vector3 position = package.ReadVector3();
        ZDOID graveId = package.ReadZDOID();
        ZDOID deathId = package.ReadZDOID();
        if (playerId == 0 || !instance._peerPlayerIds.TryGetValue(rpc, out long registeredId) || playerId != registeredId)
        {
            Plugin.Log.LogWarning("Rejected a death report without a matching revival state request.");
            return;
        }
        instance.RecordPlayerDeath(playerId, peer.m_playerName, position, graveId, deathId);
    }

    /// <summary>
    /// The dummy is checked on the server: the ZDO must be a test dummy that is actually dead
    /// before a death is recorded.
    /// </summary>
    private static void HandleDummyDeath(ZRpc rpc, ZPackage package)
    {
        DeathRevival instance = _instance;
        ZNet network = ZNet.instance;
        if (instance == null || network == null || !network.IsServer()) return;
        ZDOID dummyId = package.ReadZDOID();
        ZDO dummy = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(dummyId);
        if (!TestDummies.IsDummy(dummy) || !dummy.GetBool(ZDOVars.s_dead))
        {
            Plugin.Log.LogWarning("Rejected an invalid test dummy death report.");
            return;
        }
        instance.RecordDummyDeath(dummy);
    }

    /// <summary>
    /// Accepts the client's notice that it has spawned, but only for the player id registered to
    /// that connection.
    /// </summary>
    private static void HandleRespawned(ZRpc rpc, ZPackage package)
    {
        DeathRevival instance = _instance;
        ZNet network = ZNet.instance;
        ZNetPeer peer = FindPeer(rpc);
        if (instance == null || network == null || !network.IsServer() || peer == null || !peer.IsReady()) return;
        long playerId = package.ReadLong();
        if (playerId == 0 || !instance._peerPlayerIds.TryGetValue(rpc, out long registeredId) || playerId != registeredId)
        {
            Plugin.Log.LogWarning("Rejected a respawn acknowledgement without a matching revival state request.");
            return;
        }
        instance.AcknowledgeRespawn(playerId);
    }

    /// <summary>
    /// Server only. Finds the ready peer that owns this RPC connection by reference; clients always
    /// get null.
    /// </summary>
    private static ZNetPeer FindPeer(ZRpc rpc)
    {
        ZNet network = ZNet.instance;
        if (network == null || !network.IsServer()) return null;
        return network.GetPeers().FirstOrDefault(peer => peer != null && ReferenceEquals(peer.m_rpc, rpc));
    }

    /// <summary>
    /// A dead player coming back online has the countdown restarted in full, and the participant is
    /// then marked online.
    /// </summary>
    private void MarkPlayerOnline(long playerId)
    {
        if (!_participants.TryGetValue(PlayerKey(playerId), out Participant participant)) return;
        if (participant.Rules.IsDead && !participant.WasOnline)
        {
            participant.Rules.RestartCountdown();
            SaveParticipant(participant);
        }
        participant.WasOnline = true;
    }

    /// <summary>
    /// Records a player death and its grave, creating the participant on first death. A repeated
    /// report of the same death ZDO only refreshes the grave, while a new death goes through
    /// TryDie, which starts the next countdown.
    /// </summary>
    private void RecordPlayerDeath(long playerId, string name, Vector3 position, ZDOID graveId, ZDOID deathId)
    {
        if (playerId == 0 || !_serverReady) return;
        string key = PlayerKey(playerId);
        Participant participant = GetOrCreateParticipant(key, PlayerKind, playerId, ZDOID.None, name);
        if (participant == null) return;
        participant.WasOnline = true;
        // Repeated joins send the same death ZDO, and restoring it must not add another delay.
        bool sameDeath = !deathId.IsNone() && participant.LastDeathId == deathId;
        // The same death after the player was already revived is ignored, so a late resend cannot
        // kill them again.
        if (sameDeath && !participant.Rules.IsDead) return;
        // With no grave id, the player's own grave within 16 units of the position is searched for
        // instead.
        ZDO grave = graveId.IsNone() ? FindGrave(playerId, position) : ZDOMan.instance.GetZDO(graveId);
        if (grave != null && grave.IsValid())
        {
            participant.GraveId = grave.m_uid;
            participant.GravePosition = grave.GetPosition();
            participant.HasGrave = true;
            MarkGrave(grave, playerId, true);
        }
        else if (!sameDeath || !graveId.IsNone() || participant.GraveId.IsNone())
        {
            // The raw position becomes the grave when no grave ZDO was found. The only exception
            // is a repeated death with no grave id, where a grave id already stored is kept.
            participant.GravePosition = position;
            participant.HasGrave = IsValidPosition(position);
            participant.GraveId = graveId;
        }
        // A repeated death stops here, before TryDie, so no extra delay is added.
        if (sameDeath)
        {
            SaveParticipant(participant);
            return;
        }
        // A newly started death also clears any earlier pending respawn.
        if (participant.Rules.TryDie())
        {
            participant.PendingRespawn = false;
            Plugin.Log.LogInfo($"{name} died. Revival countdown: {participant.Rules.DelaySeconds} seconds.");
        }
        else if (!participant.HasGrave && !graveId.IsNone())
        {
            participant.GraveId = graveId;
            participant.HasGrave = true;
        }
        // Stored last, so the next report of this same death is recognized.
        if (!deathId.IsNone()) participant.LastDeathId = deathId;
        SaveParticipant(participant);
    }

    /// <summary>
    /// A dummy uses its own ZDO as its grave. TryDie returning false ends the call, so only a new
    /// death is recorded.
    /// </summary>
    private void RecordDummyDeath(ZDO dummy)
    {
        if (!_serverReady || !TestDummies.IsDummy(dummy)) return;
        string key = DummyKey(dummy.m_uid);
        Participant participant = GetOrCreateParticipant(key, DummyKind, 0, dummy.m_uid, "Test dummy");
        if (participant == null || !participant.Rules.TryDie()) return;
        participant.GravePosition = dummy.GetPosition();
        participant.HasGrave = true;
        participant.GraveId = dummy.m_uid;
        participant.PendingRespawn = false;
        SaveParticipant(participant);
        Plugin.Log.LogInfo($"Test dummy died. Revival countdown: {participant.Rules.DelaySeconds} seconds.");
    }

    /// <summary>
    /// Returns an existing record unchanged, without updating its name, or creates one backed by a
    /// new persistent ZDO. It returns null when persistence fails, and callers then skip recording.
    /// </summary>
    private Participant GetOrCreateParticipant(string key, int kind, long playerId, ZDOID dummyId, string name)
    {
        if (_participants.TryGetValue(key, out Participant existing))
            return existing;
        ZDO zdo = CreatePersistentZdo(Vector3.zero);
        if (zdo == null)
        {
            PersistenceFailure($"Could not persist revival state for {key}.");
            return null;
        }
        Participant participant = new()
        {
            Key = key,
            Kind = kind,
            PlayerId = playerId,
            DummyId = dummyId,
            Name = string.IsNullOrEmpty(name) ? (kind == DummyKind ? "Test dummy" : "Unknown") : name,
            Data = zdo,
            Rules = new RevivalParticipant<string>(),
        };
        _participants.Add(key, participant);
        SaveParticipant(participant);
        return participant;
    }

    /// <summary>
    /// Creates a hidden ZDO at the given position, owned by the server session and marked
    /// persistent so it is saved with the world. Clients always get null.
    /// </summary>
    private ZDO CreatePersistentZdo(Vector3 position)
    {
        if (ZDOMan.instance == null || !ZNet.instance.IsServer()) return null;
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, 0);
        if (zdo == null) return null;
        zdo.SetOwner(ZDOMan.GetSessionID());
        zdo.Persistent = true;
        return zdo;
    }

    /// <summary>
    /// Writes every field on each call, so the ZDO always mirrors the in-memory record. A record
    /// whose ZDO is missing or invalid is skipped.
    /// </summary>
    private static void SaveParticipant(Participant participant)
    {
        if (participant.Data == null || !participant.Data.IsValid()) return;
        participant.Data.Set(StateMarker, true);
        participant.Data.Set(StateKind, participant.Kind);
        participant.Data.Set(StateIdentity, participant.Key);
        participant.Data.Set(StatePlayerId, participant.PlayerId);
        participant.Data.Set(StateDummyId, participant.DummyId);
        participant.Data.Set(StateDelay, participant.Rules.DelaySeconds);
        participant.Data.Set(StateHasDied, participant.Rules.HasDied);
        participant.Data.Set(StateDead, participant.Rules.IsDead);
        participant.Data.Set(StatePending, participant.PendingRespawn);
        participant.Data.Set(StateGrave, participant.GraveId);
        participant.Data.Set(StateLastDeath, participant.LastDeathId);
        participant.Data.Set(StateGravePosition, participant.GravePosition);
        participant.Data.Set(StateName, participant.Name ?? "Unknown");
    }

    /// <summary>
    /// Returns the nearest grave marked for this player within 16 units, or null. A grave at
    /// exactly that distance still qualifies, since only greater distances are skipped.
    /// </summary>
    private static ZDO FindGrave(long playerId, Vector3 position)
    {
        if (ZDOMan.instance == null) return null;
        ZDO nearest = null;
        float nearestDistance = GraveSearchDistance * GraveSearchDistance;
        foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.Int, GraveMarker))
        {
            ZDO grave = ZDOMan.instance.GetZDO(id);
            if (grave == null || !grave.IsValid() || !grave.GetBool(GraveMarker) ||
                grave.GetLong(GravePlayerId, 0) != playerId) continue;
            float distance = (grave.GetPosition() - position).sqrMagnitude;
            if (distance > nearestDistance) continue;
            nearest = grave;
            nearestDistance = distance;
        }
        return nearest;
    }

    /// <summary>
    /// Tags a tombstone as belonging to the player's revival and keeps it persistent. Only the
    /// server takes ownership; a client just sets the values.
    /// </summary>
    private static void MarkGrave(ZDO grave, long playerId, bool reserved)
    {
        if (grave == null || !grave.IsValid()) return;
        // The server is the only full-ownership authority for death/revival markers.
        if (ZNet.instance != null && ZNet.instance.IsServer())
            grave.SetOwner(ZDOMan.GetSessionID());
        grave.Set(GraveMarker, true);
        grave.Set(GraveReserved, reserved);
        grave.Set(GravePlayerId, playerId);
        grave.Persistent = true;
    }

    /// <summary>
    /// Refreshes the cached grave position from the grave ZDO when it is loaded, so a moved
    /// tombstone is followed; otherwise the last known position is used.
    /// </summary>
    private Vector3 GetCurrentGravePosition(Participant participant)
    {
        if (!participant.GraveId.IsNone())
        {
            ZDO grave = ZDOMan.instance.GetZDO(participant.GraveId);
            if (grave != null && grave.IsValid()) participant.GravePosition = grave.GetPosition();
        }
        return participant.GravePosition;
    }

    /// <summary>
    /// Ends the respawn cycle. It deletes this player's graves that hold no items and forgets the
    /// grave id, so the next death starts fresh.
    /// </summary>
    private void AcknowledgeRespawn(long playerId)
    {
        if (!_participants.TryGetValue(PlayerKey(playerId), out Participant participant)) return;
        participant.PendingRespawn = false;
        participant.WasOnline = true;
        RemoveEmptyGraves(playerId);
        participant.GraveId = ZDOID.None;
        SaveParticipant(participant);
        Plugin.Log.LogInfo($"{participant.Name} respawned at their grave.");
    }

    /// <summary>
    /// Replaces vanilla tombstone creation, since it always returns false. Items are scattered on
    /// the ground within 1.5 units of the body, raised 0.5, and the inventory is emptied. No items
    /// drop when the KeepInventory key is set.
    /// </summary>
    private static bool CreateTombStonePrefix(Player __instance)
    {
        if (__instance == null || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(GlobalKeys.KeepInventory))
            return false;
        Inventory inventory = __instance.GetInventory();
        if (inventory.NrOfItems() == 0) return false;
        if (!ZoneSystem.instance.GetGlobalKey(GlobalKeys.KeepEquipped))
            AccessTools.Method(typeof(Humanoid), "UnequipAllItems").Invoke(__instance, null);
        Vector3 center = __instance.GetCenterPoint();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
        {
            if (item.m_dropPrefab == null) continue;
            Vector2 randomOffset = UnityEngine.Random.insideUnitCircle * 1.5f;
            Vector3 position = center + new Vector3(randomOffset.x, 0.5f, randomOffset.y);
            ItemDrop.DropItem(item, item.m_stack, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }
        inventory.RemoveAll();
        return false;
    }

    /// <summary>
    /// Removes only graves owned by this player whose stored items are empty, so graves with loot
    /// stay. Loaded instances are destroyed through the scene, and unloaded ones by their ZDO.
    /// </summary>
    private static void RemoveEmptyGraves(long playerId)
    {
        if (ZDOMan.instance == null || ZNetScene.instance == null) return;
        foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.Int, GraveMarker).ToList())
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || !zdo.IsValid() || !zdo.GetBool(GraveMarker) ||
                zdo.GetLong(GravePlayerId, 0) != playerId) continue;
            if (!string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_items, ""))) continue;
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZNetView instance = ZNetScene.instance.FindInstance(zdo);
            if (instance) ZNetScene.instance.Destroy(instance.gameObject);
            else ZDOMan.instance.DestroyZDO(zdo);
        }
    }

    /// <summary>
    /// Clears the last-tombstone record before death handling, so the postfix can only reuse a
    /// tombstone set up during this death.
    /// </summary>
    private static void PlayerDeathPrefix(Player __instance)
    {
        if (__instance == null || __instance != Player.m_localPlayer) return;
        ZNetView nview = __instance.GetComponent<ZNetView>();
        if (!nview || !nview.IsOwner()) return;
        _lastCreatedGraveId = ZDOID.None;
        _lastCreatedGraveOwner = 0;
        _lastCreatedGraveAt = 0f;
    }

    /// <summary>
    /// Runs for the owned local player after death. It finds or creates the grave, then either
    /// records the death directly on the host or sets local state and reports the death to the
    /// server.
    /// </summary>
    private static void PlayerDeathPostfix(Player __instance)
    {
        if (__instance == null || __instance != Player.m_localPlayer) return;
        ZNetView nview = __instance.GetComponent<ZNetView>();
        if (!nview || !nview.IsOwner())
        {
            // With ownership unverified, the player is marked dead and confirmed with no grave, so
            // spawning stays blocked and no report is sent.
            _localStateKnown = true;
            _localDead = true;
            _localDeathConfirmed = true;
            _localHasGrave = false;
            Plugin.Log.LogError("Could not verify ownership of the local dead player; respawn remains blocked.");
            return;
        }
        Game game = Game.instance;
        PlayerProfile profile = game == null ? null : game.GetPlayerProfile();
        if (profile == null)
        {
            Plugin.Log.LogError("Could not identify the player who died; revival state was not recorded.");
            _localStateKnown = true;
            _localDead = true;
            _localDeathConfirmed = true;
            _localHasGrave = false;
            return;
        }
        long playerId = profile.GetPlayerID();
        ZDO graveZdo = null;
        // A tombstone set up for this player within the last 2 seconds is reused; otherwise an
        // empty one is created.
        if (_lastCreatedGraveOwner == playerId && Time.realtimeSinceStartup - _lastCreatedGraveAt <= 2f)
            graveZdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(_lastCreatedGraveId);
        if (graveZdo == null) graveZdo = CreateEmptyGrave(__instance, profile.GetName(), playerId);
        Vector3 position = graveZdo != null ? graveZdo.GetPosition() : __instance.transform.position;
        ZDOID graveId = graveZdo == null ? ZDOID.None : graveZdo.m_uid;
        if (graveZdo == null)
        {
            Plugin.Log.LogWarning($"Could not create or find a tombstone for {profile.GetName()}; using the death location as the revival point.");
        }
        // The host records the death in its own store. Clients only set their local state and
        // report to the server.
        if (_instance != null && ZNet.instance != null && ZNet.instance.IsServer())
        {
            if (_instance.EnsureServerStore())
                _instance.RecordPlayerDeath(playerId, profile.GetName(), position, graveId, nview.GetZDO().m_uid);
        }
        else
        {
            // A client may mark its local state, but only the server-owned ZDO is authoritative.
            _localStateKnown = true;
            _localDead = true;
            _localDeathConfirmed = false;
            _localPendingRespawn = false;
            _localHasGrave = graveZdo != null || IsValidPosition(position);
            _localGameOver = false;
            // The local delay is only an estimate until the server replies: the last known delay
            // plus DeathIncreaseSeconds, and never below the minimum.
            _localDelay = Math.Max(RevivalRules.MinimumDelaySeconds, _localDelay + RevivalRules.DeathIncreaseSeconds);
            _localRemaining = _localDelay;
            _localGravePosition = position;
            if (graveZdo != null) MarkGrave(graveZdo, playerId, true);
            _localDeathPlayerId = playerId;
            _localDeathPosition = position;
            _localDeathGraveId = graveId;
            _localDeathId = nview.GetZDO().m_uid;
            if (_instance != null)
            {
                // The first report counts as one attempt, and the resend in UpdateClient waits 4
                // seconds.
                _instance._deathReportAttempts = 1;
                _instance._nextDeathReport = Time.realtimeSinceStartup + ClientRequestSeconds;
            }
            SendDeathReport(playerId, position, graveId, nview.GetZDO().m_uid);
        }
    }

    /// <summary>
    /// Spawns the player's tombstone prefab at the body and runs its Setup, which triggers
    /// TombStoneSetupPostfix, then reserves it. It returns null and cleans up if any required part
    /// is missing.
    /// </summary>
    private static ZDO CreateEmptyGrave(Player player, string name, long playerId)
    {
        if (ZNetScene.instance == null)
        {
            Plugin.Log.LogError("Cannot create a tombstone: the network scene is unavailable.");
            return null;
        }
        if (!player.m_tombstone)
        {
            Plugin.Log.LogError("Cannot create a tombstone: the player has no tombstone prefab.");
            return null;
        }
        GameObject tombstone = UnityEngine.Object.Instantiate(player.m_tombstone, player.GetCenterPoint(), player.transform.rotation);
        ZNetView nview = tombstone.GetComponent<ZNetView>();
        if (!nview || !nview.IsValid())
        {
            Plugin.Log.LogError("Cannot create a tombstone: the prefab has no valid network view.");
            UnityEngine.Object.Destroy(tombstone);
            return null;
        }
        TombStone tombStone = tombstone.GetComponent<TombStone>();
        if (!tombStone)
        {
            Plugin.Log.LogError("Cannot create a tombstone: the prefab has no TombStone component.");
            ZNetScene.instance.Destroy(tombstone);
            return null;
        }
        tombStone.Setup(name, playerId);
        ZDO zdo = nview.GetZDO();
        MarkGrave(zdo, playerId, true);
        return zdo;
    }

    /// <summary>
    /// Client only. Sends the death with its position, grave id and death ZDO in the order
    /// HandlePlayerDeath reads them.
    /// </summary>
    private static void SendDeathReport(long playerId, Vector3 position, ZDOID graveId, ZDOID deathId)
    {
        if (ZNet.instance == null || ZNet.instance.IsServer()) return;
        ZNetPeer server = ZNet.instance.GetServerPeer();
        if (server == null || !server.IsReady())
        {
            Plugin.Log.LogError("Death occurred before the server connection was ready; the server cannot persist it.");
            return;
        }
        ZPackage package = new();
        package.Write(playerId);
        package.Write(position);
        package.Write(graveId);
        package.Write(deathId);
        server.m_rpc.Invoke(PlayerDeathRpc, package);
    }

    /// <summary>
    /// Runs when the owned local player spawns after a revival. It acknowledges the respawn to the
    /// server or to the host's own store, clears the local dead flags and restores full health.
    /// </summary>
    private static void PlayerSpawnedPostfix(Player __instance)
    {
        if (__instance == null) return;
        ZNetView nview = __instance.GetComponent<ZNetView>();
        if (!nview || !nview.IsOwner()) return;
        if (!_localPendingRespawn) return;
        Game game = Game.instance;
        PlayerProfile profile = game == null ? null : game.GetPlayerProfile();
        if (profile == null) return;
        long playerId = profile.GetPlayerID();
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            if (_instance != null) _instance.AcknowledgeRespawn(playerId);
        }
        else if (ZNet.instance != null)
        {
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null && server.IsReady())
            {
                ZPackage package = new();
                package.Write(playerId);
                server.m_rpc.Invoke(RespawnedRpc, package);
            }
        }
        // The local flags are cleared even when no server peer was ready; the server keeps its
        // pending flag until an acknowledgement arrives.
        _localPendingRespawn = false;
        _localDead = false;
        _localDeathConfirmed = false;
        _localHasReviver = false;
        if (_instance != null) _instance._localSpawnWait = 0f;
        __instance.SetHealth(__instance.GetMaxHealth());
    }

    /// <summary>
    /// Tags every tombstone as a revival grave for its owner and notes it for PlayerDeathPostfix to
    /// reuse. It reserves the grave at once when the local player is already dead and owns it.
    /// </summary>
    private static void TombStoneSetupPostfix(TombStone __instance, string ownerName, long ownerUID)
    {
        if (__instance == null) return;
        ZNetView nview = __instance.GetComponent<ZNetView>();
        if (!nview || !nview.IsValid()) return;
        ZDO grave = nview.GetZDO();
        grave.Set(GraveMarker, true);
        grave.Set(GravePlayerId, ownerUID);
        grave.Persistent = true;
        _lastCreatedGraveId = grave.m_uid;
        _lastCreatedGraveOwner = ownerUID;
        _lastCreatedGraveAt = Time.realtimeSinceStartup;
        Game game = Game.instance;
        PlayerProfile profile = game == null ? null : game.GetPlayerProfile();
        if (_localDead && profile != null && profile.GetPlayerID() == ownerUID)
            grave.Set(GraveReserved, true);
    }

    /// <summary>
    /// Keeps reserved graves from despawning. The label on every tombstone is updated from the
    /// grave keys, and only unreserved graves continue to vanilla despawn.
    /// </summary>
    private static bool TombStoneDespawnPrefix(TombStone __instance)
    {
        if (!__instance) return true;
        ZNetView nview = __instance.GetComponent<ZNetView>();
        if (!nview || !nview.IsValid()) return true;
        ZDO zdo = nview.GetZDO();
        if (!zdo.GetBool(GraveMarker)) return true;
        string ownerName = zdo.GetString(ZDOVars.s_ownerName, "Grave");
        float remaining = zdo.GetFloat(GraveRemaining, 0f);
        // Label priority: respawn ready, then revival in progress, then seconds left rounded up,
        // then ready. For example, 12.3 seconds left gives the owner name followed by " - 13s".
        string status = zdo.GetBool(GraveRespawnReady) ? " - Respawn ready"
            : zdo.GetBool(GraveReviving) ? " - Revival in progress"
            : (remaining > 0f ? " - " + Mathf.CeilToInt(remaining) + "s" : " - Ready for revival");
        string text = zdo.GetBool(GraveReserved) ? ownerName + status : ownerName;
        Container container = __instance.GetComponent<Container>();
        if (container != null) container.m_name = text;
        object worldText = AccessTools.Field(typeof(TombStone), "m_worldText").GetValue(__instance);
        if (worldText != null)
            AccessTools.Property(worldText.GetType(), "text").SetValue(worldText, text);
        // A reserved grave runs only the floater update and the position check, and skips the rest
        // of UpdateDespawn.
        if (!zdo.GetBool(GraveReserved)) return true;
        if (Traverse.Create(__instance).Field("m_floater").GetValue<GameObject>())
            Traverse.Create(__instance).Method("UpdateFloater").GetValue();
        if (nview.IsOwner())
            Traverse.Create(__instance).Method("PositionCheck").GetValue();
        return false;
    }

    /// <summary>
    /// Decides whether the local player may spawn, and where. Returning false with a false result
    /// makes the game call again later. Only a pending respawn with a loaded grave area spawns at
    /// the grave; a plain living player uses the vanilla spawn.
    /// </summary>
    private static bool FindSpawnPointPrefix(ref Vector3 point, ref bool usedLogoutPoint, float dt, ref bool __result)
    {
        if (ZNet.instance == null || Game.instance == null) return true;
        if (_instance == null) return BlockSpawn("Death/revival system is unavailable; respawn remains blocked.", ref __result);
        if (Game.instance.GetPlayerProfile() == null) return BlockSpawn("Cannot authorize respawn because the local player profile is unavailable.", ref __result);
        if (ZNet.instance.IsServer())
        {
            if (!_instance._serverReady) return BlockSpawn("Waiting for persistent revival state.", ref __result);
            // The host refreshes its local state from the server records before deciding.
            _instance.UpdateLocalServerState();
        }
        else if (!_localStateKnown)
        {
            // A client that has no state yet requests it right away instead of waiting for the
            // next frame.
            _instance.UpdateClient();
            return BlockSpawn("Waiting for the server to authorize this spawn.", ref __result);
        }
        if (_localGameOver) return BlockSpawn("This world is lost. A new Muckheim world starts shortly.", ref __result);
        if (_localDead) return BlockSpawn("Waiting for revival at the grave.", ref __result);
        if (!_localPendingRespawn) return true;
        if (!_localHasGrave) return BlockSpawn("Revival is complete, but the grave position is unavailable.", ref __result);
        // Spawning waits at least the game's respawn load duration, with time accumulated across
        // calls, and also until the grave area is ready.
        _instance._localSpawnWait += Mathf.Max(0f, dt);
        ZNet.instance.SetReferencePosition(_localGravePosition);
        if (_instance._localSpawnWait < Game.instance.m_respawnLoadDuration || ZNetScene.instance == null ||
            !ZNetScene.instance.IsAreaReady(_localGravePosition)) return BlockSpawn("Loading the grave area.", ref __result);
        // Spawning at the grave is flagged as a logout-point spawn.
        point = _localGravePosition;
        usedLogoutPoint = true;
        __result = true;
        return false;
    }

    /// <summary>
    /// Always refuses the spawn. It logs only the first reason in a waiting spell, until a state
    /// response clears the flag.
    /// </summary>
    private static bool BlockSpawn(string reason, ref bool result)
    {
        result = false;
        if (_instance != null && !_instance._wasClientWaiting)
            Plugin.Log.LogInfo(reason);
        if (_instance != null) _instance._wasClientWaiting = true;
        return false;
    }

    /// <summary>
    /// While dead, pending respawn or game over with a known grave, and with the player dead or
    /// absent, the camera is fixed 4 units up and 7 back from a point 1 above the grave, looking at
    /// it. Sleeping or teleporting players keep the normal camera.
    /// </summary>
    private static bool UpdateCameraPrefix(GameCamera __instance, float dt)
    {
        if (__instance == null || !_localStateKnown) return true;
        if (!_localDead && !_localGameOver && !_localPendingRespawn) return true;
        if (!_localHasGrave || Game.instance == null || Game.instance.IsShuttingDown()) return true;
        Player player = Player.m_localPlayer;
        if (player && (!player.IsDead() || player.IsSleeping() || player.IsTeleporting())) return true;
        if (!player && !_localPendingRespawn && !_localDead && !_localGameOver) return true;
        Camera camera = Traverse.Create(__instance).Field("m_camera").GetValue<Camera>();
        if (!camera) camera = __instance.GetComponentInChildren<Camera>();
        if (!camera) return true;
        Vector3 target = _localGravePosition + Vector3.up;
        camera.transform.position = target + new Vector3(0f, 4f, -7f);
        camera.transform.LookAt(target);
        return false;
    }

    /// <summary>
    /// Forces the loading screen to fully transparent while waiting for status, dead, pending
    /// respawn or game over, so the grave view stays visible. Sleeping and teleporting keep their
    /// fade.
    /// </summary>
    private static void UpdateBlackScreenPostfix(Hud __instance, Player player, float dt)
    {
        bool waitingForStatus = ZNet.instance != null && ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected && !_localStateKnown;
        if (__instance == null || (!waitingForStatus && !_localDead && !_localGameOver && !_localPendingRespawn) ||
            Game.instance == null || Game.instance.IsShuttingDown()) return;
        if (player && (player.IsSleeping() || player.IsTeleporting())) return;
        object loadingScreen = Traverse.Create(__instance).Field("m_loadingScreen").GetValue();
        if (loadingScreen != null) Traverse.Create(loadingScreen).Property("alpha").SetValue(0f);
    }

    private void LateUpdate()
    {
        _statusText.Show(StatusMessage());
    }

    /// <summary>
    /// Chooses the HUD line: a waiting notice before state is known, the player's own revival
    /// status while dead or pending, and otherwise the first dead participant's grave within
    /// revival radius of the local player. It returns null during game over or when nothing
    /// applies.
    /// </summary>
    private string StatusMessage()
    {
        if (ZNet.instance == null) return null;
        string message = null;
        if (!_localStateKnown && ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected)
            message = "Checking death and revival status with the server...";
        else if (!_localStateKnown) return null;
        else if (_localGameOver) return null;
        else if (_localPendingRespawn)
            message = "Revival complete\nReturning you to your grave...";
        else if (_localDead)
            message = _localRemaining > 0f
                ? "Waiting for revival\n" + Mathf.CeilToInt(_localRemaining) + " seconds remaining"
                : _localHasReviver
                    ? "A participant is reviving you\nRevival in " + Mathf.CeilToInt(_localReviveRemaining) + " seconds - stay near your grave"
                    : "Countdown complete\nA living participant must stay within 2.5m of your grave for 5 seconds";
        else
        {
            // Without a local player, the distance is measured from the world origin.
            StatusEntry nearby = _statusEntries.FirstOrDefault(entry =>
                (entry.Position - (Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero)).sqrMagnitude <= RevivalRules.RevivalRadius * RevivalRules.RevivalRadius);
            if (nearby != null)
                message = nearby.Remaining > 0f
                    ? "Revival for " + nearby.Name + " begins in " + Mathf.CeilToInt(nearby.Remaining) + " seconds"
                    : nearby.HasReviver
                        ? "Reviving " + nearby.Name + " - " + Mathf.CeilToInt(nearby.ReviveRemaining) + " seconds remaining, stay by the grave"
                        : nearby.Name + " is ready for revival";
        }
        return message;
    }

    /// <summary>
    /// The host records the dummy's death directly, while a client forwards the dummy's id to the
    /// server, which checks it again.
    /// </summary>
    private static void SendDummyDeath(ZDO dummy)
    {
        if (dummy == null || !dummy.IsValid() || ZNet.instance == null) return;
        if (ZNet.instance.IsServer())
        {
            if (_instance != null) _instance.RecordDummyDeath(dummy);
            return;
        }
        ZNetPeer server = ZNet.instance.GetServerPeer();
        if (server == null || !server.IsReady()) return;
        ZPackage package = new();
        package.Write(dummy.m_uid);
        server.m_rpc.Invoke(DummyDeathRpc, package);
    }

    /// <summary>
    /// For example, player id 123 gives "P:123".
    /// </summary>
    private static string PlayerKey(long playerId)
    {
        return "P:" + playerId;
    }

    /// <summary>
    /// For example, a ZDOID with user id 5 and id 42 gives "D:5:42".
    /// </summary>
    private static string DummyKey(ZDOID id)
    {
        return "D:" + id.UserID + ":" + id.ID;
    }

    /// <summary>
    /// Accepts any finite position, including the zero vector; only NaN or infinite components
    /// fail.
    /// </summary>
    private static bool IsValidPosition(Vector3 position)
    {
        return !float.IsNaN(position.x) && !float.IsInfinity(position.x) &&
               !float.IsNaN(position.y) && !float.IsInfinity(position.y) &&
               !float.IsNaN(position.z) && !float.IsInfinity(position.z);
    }

    /// <summary>
    /// The stored grave position is always written out, but it counts only while the local state is
    /// known, the player is dead and a grave exists.
    /// </summary>
    internal static bool TryGetLocalGravePosition(out Vector3 position)
    {
        position = _localGravePosition;
        return _localStateKnown && _localDead && _localHasGrave;
    }

    /// <summary>
    /// Entry point for test dummy code to report a dummy's death from either side.
    /// </summary>
    internal static void NotifyDummyDeath(ZDO dummy)
    {
        SendDummyDeath(dummy);
    }
}
