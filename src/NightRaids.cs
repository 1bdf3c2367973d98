/*
 * Runs nightly raids on the hosting server. Update polls every two seconds and watches for the
 * change from day to night. StartNight then picks the day's tier from RaidTable, broadcasts a
 * warning, may spawn a boss, and arms a raid. Tick spreads that raid across the night by raising a
 * per-player target count, and Spawn with SpawnPosition places each mob on land or water near its
 * player. The startraid command skips time directly on the server; a client instead sends an
 * id-tagged RPC and waits for a matching reply or a timeout. Static handlers reach the shared
 * state through _instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static Muckheim.RaidTable;

namespace Muckheim
{
    /// <summary>
    /// Host-only: during the night phase of each game day, spawns a scaled group of hostile mobs
    /// near each player. Mob types, counts, levels, and timing are defined in RaidTable.
    ///
    /// Rules: no new mobs spawn once the stop buffer before sunrise is reached. Implementation
    /// spreads the raid across the night: each player's count ramps up from one mob at the first
    /// check to the full per-player amount at the spawn cutoff.
    /// </summary>
    internal class NightRaids : MonoBehaviour
    {
        /// <summary>
        /// Spawn rings start at this distance; each further ring is SpawnRingMax wide, so the
        /// search covers 30–50, then 50–100, then 100–150.
        /// </summary>
        private const float SpawnRingMin = 30f; // keep clear of the player
        private const float SpawnRingMax = 50f;
        /// <summary>
        /// Default search radius for land spawns, so land can be found even when a player is far
        /// out on water.
        /// </summary>
        private const float LandSearchMax = 150f;
        /// <summary>
        /// Random samples tried in each ring before moving one ring outward.
        /// </summary>
        private const int SpawnSamplesPerRing = 12;
        private const float SeaDepth = 2f; // ground this far below water level
        /// <summary>
        /// Land spawns may sit on ground down to this far below the water level. Ground between
        /// WadeDepth and SeaDepth below the water fits neither surface.
        /// </summary>
        private const float WadeDepth = 1f;
        /// <summary>
        /// Interval, in game time, between raid checks in Update.
        /// </summary>
        private const float CheckSeconds = 2f;
        private const float SunriseDayFraction = 0.25f; // day fraction at sunrise
        /// <summary>
        /// Real-time seconds a client waits for a startraid reply before giving up.
        /// </summary>
        private const float RequestTimeoutSeconds = 10f;
        private const string StartRaidRequestRpc = "Muckheim_StartRaid";
        private const string StartRaidResponseRpc = "Muckheim_StartRaidResult";
        private const string RaidWarningRpc = "Muckheim_RaidWarning";

        /// <summary>
        /// The terrain a spawn point must match; FitsSurface tests each sampled ground height
        /// against it.
        /// </summary>
        internal enum SpawnSurface { Land, Water }

        private static NightRaids _instance;
        /// <summary>
        /// Players with no entry are those who joined after the night started. Tick treats them as
        /// one mob behind the current target.
        /// </summary>
        private readonly Dictionary<ZDOID, int> _spawned = new Dictionary<ZDOID, int>(); // spawned so far this night, per player
        /// <summary>
        /// Players last seen at sea. It is used only to log when a player moves between land and
        /// water.
        /// </summary>
        private readonly HashSet<ZDOID> _atSea = new HashSet<ZDOID>();
        private float _nextCheck;
        private bool _wasNight;
        private bool _initialized;
        private int _lastStartedDay;
        /// <summary>
        /// True after a time skip, until the skipped night arrives or the world day moves on. While
        /// it is set, Update does nothing else.
        /// </summary>
        private bool _awaitingSkippedNight;
        private int _skippedRaidDay;
        /// <summary>
        /// The server connection a client's startraid request went to. While it is not null,
        /// further requests are refused.
        /// </summary>
        private ZRpc _pendingRequest;
        private Terminal _requestTerminal;
        private float _requestDeadline;
        /// <summary>
        /// Increasing counter for request ids. A reply must echo the id of the pending request, so
        /// a late reply to an earlier request is rejected.
        /// </summary>
        private int _nextRequestId;
        private int _pendingRequestId;

        // Current raid
        private bool _raidActive;
        /// <summary>
        /// Seconds to sunrise when the raid was armed. Tick uses it as the start of the ramp.
        /// </summary>
        private float _startRemaining; // seconds until sunrise, at night start
        private int _mobsPerPlayer; // the full spawn amount for this night
        private Tier _tier;

        /// <summary>
        /// Static RPC and command handlers reach raid state through this instance.
        /// </summary>
        private void Awake() => _instance = this;


        /// <summary>
        /// Adds startraid to the console command table whenever a terminal initialises, and
        /// registers the raid RPCs on every new peer connection.
        /// </summary>
        internal static void ApplyCommands(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Terminal), nameof(Terminal.InitTerminal)),
                postfix: new HarmonyMethod(typeof(NightRaids), nameof(RegisterCommands)));
            harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.OnNewConnection)),
                postfix: new HarmonyMethod(typeof(NightRaids), nameof(RegisterRpc)));
        }

        /// <summary>
        /// Runs for each new connection. Requests, replies and warnings therefore all travel over
        /// that peer's own RPC channel.
        /// </summary>
        private static void RegisterRpc(ZNetPeer peer)
        {
            peer.m_rpc.Register<int>(StartRaidRequestRpc, HandleStartRaidRequest);
            peer.m_rpc.Register<int, string>(StartRaidResponseRpc, HandleStartRaidResponse);
            peer.m_rpc.Register<string>(RaidWarningRpc, HandleRaidWarning);
        }

        /// <summary>
        /// Accepts a warning only from the connection to the server. On the server itself there is
        /// no server peer, so warnings that arrive over RPC are dropped there.
        /// </summary>
        private static void HandleRaidWarning(ZRpc rpc, string message)
        {
            var net = ZNet.instance;
            var server = net != null && !net.IsServer() ? net.GetServerPeer() : null;
            if (server?.m_rpc != rpc)
            {
                Plugin.Log.LogWarning("Ignored raid warning from a non-server peer.");
                return;
            }

            ShowRaidWarning(message);
        }

        private static void ShowRaidWarning(string message)
        {
            // Blank messages are ignored. Warnings are also dropped, with a log entry, before the
            // HUD exists.
            if (string.IsNullOrWhiteSpace(message)) return;
            if (MessageHud.instance == null)
            {
                Plugin.Log.LogWarning("Cannot display raid warning: message HUD is not ready.");
                return;
            }

            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// Shows the message on the host unless it is dedicated, then sends it to each peer that is
        /// ready. Peers that are not yet ready miss the warning.
        /// </summary>
        internal static void BroadcastRaidWarning(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            if (!ZNet.instance.IsDedicated()) ShowRaidWarning(message);
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer.IsReady()) peer.m_rpc.Invoke(RaidWarningRpc, message);
            }
        }

        private static void RegisterCommands()
        {
            // Reads the terminal's static command dictionary through reflection. Assigning by key
            // means that repeated initialisation replaces the entry rather than adding a second
            // one.
            var commands = AccessTools.Field(typeof(Terminal), "commands").GetValue(null)
                as IDictionary<string, Terminal.ConsoleCommand>;
            if (commands == null)
            {
                Plugin.Log.LogError("Terminal command registry not found; startraid was not registered.");
                return;
            }

            commands["startraid"] = new Terminal.ConsoleCommand("startraid", "Skip to and start the next raid.", StartRaidCommand,
                true, true, false, false, false, true);

            var terminal = UnityEngine.Object.FindFirstObjectByType<Terminal>();
            if (terminal != null)
            {
                // Refreshes the command list of a terminal that already exists, so startraid
                // becomes visible there.
                AccessTools.Method(typeof(Terminal), "updateCommandList").Invoke(terminal, null);
            }
        }

        /// <summary>
        /// On the server this skips time at once and prints the result. A client sends a request
        /// instead, and the result is printed later by CompleteRequest.
        /// </summary>
        private static void StartRaidCommand(Terminal.ConsoleEventArgs args)
        {
            if (_instance == null)
            {
                args.Context.AddString("Raid system is not ready.");
                return;
            }
            if (ZNet.instance == null)
            {
                args.Context.AddString("Cannot start a raid: no world is connected.");
                return;
            }

            if (ZNet.instance.IsServer())
            {
                args.Context.AddString(_instance.StartNextRaid());
                return;
            }

            var server = ZNet.instance.GetServerPeer();
            if (server == null || !server.IsReady())
            {
                args.Context.AddString("Cannot start a raid: the server connection is not ready.");
                return;
            }
            if (_instance._pendingRequest != null)
            {
                args.Context.AddString("A startraid request is already pending.");
                return;
            }

            // Records where the reply must come from and which terminal should print it, then tags
            // the request with a fresh id so HandleStartRaidResponse can match it.
            _instance._pendingRequest = server.m_rpc;
            _instance._requestTerminal = args.Context;
            // Real time is used here so that the timeout still runs during the time skip the
            // request itself may cause.
            _instance._requestDeadline = Time.realtimeSinceStartup + RequestTimeoutSeconds;
            _instance._pendingRequestId = ++_instance._nextRequestId;
            server.m_rpc.Invoke(StartRaidRequestRpc, _instance._pendingRequestId);
            args.Context.AddString("Requested a raid from the server.");
        }

        /// <summary>
        /// Runs on whichever side receives the request. The server status, the peer's readiness,
        /// the admin check and the raid start are handed to RaidCommandRequest.Execute, which
        /// decides the reply. The admin check and the raid start are passed as delegates, so they
        /// run only if Execute calls them. The reply always echoes the request id.
        /// </summary>
        private static void HandleStartRaidRequest(ZRpc rpc, int requestId)
        {
            var net = ZNet.instance;
            bool server = net != null && net.IsServer();
            var peer = server ? net.GetPeers().FirstOrDefault(p => p.m_rpc == rpc) : null;
            string result = RaidCommandRequest.Execute(
                server,
                peer != null && peer.IsReady(),
                () => net.IsAdmin(rpc.GetSocket().GetHostName()),
                () => _instance != null ? _instance.StartNextRaid() : "Cannot start a raid: the raid system is not ready.");
            Plugin.Log.LogInfo("startraid request: " + result);
            rpc.Invoke(StartRaidResponseRpc, requestId, result);
        }

        /// <summary>
        /// Ignores replies from any connection other than the pending one, and any reply whose id
        /// is not the current one.
        /// </summary>
        private static void HandleStartRaidResponse(ZRpc rpc, int requestId, string result)
        {
            if (_instance == null || _instance._pendingRequest != rpc ||
                _instance._pendingRequestId != requestId)
            {
                Plugin.Log.LogWarning("Received an unexpected startraid response.");
                return;
            }

            _instance.CompleteRequest(result);
        }

        /// <summary>
        /// Prints the result to the terminal that asked, or logs it if there is none. It then frees
        /// the slot so a new request can be made.
        /// </summary>
        private void CompleteRequest(string result)
        {
            if (_requestTerminal != null) _requestTerminal.AddString(result);
            else Plugin.Log.LogWarning("startraid: " + result);
            _pendingRequest = null;
            _requestTerminal = null;
        }

        private void Update()
        {
            // A pending request also ends if its connection drops or its real-time deadline
            // passes. This check runs every frame, before the two-second throttle below.
            if (_pendingRequest != null &&
                (!_pendingRequest.IsConnected() || Time.realtimeSinceStartup >= _requestDeadline))
            {
                CompleteRequest("startraid failed: no response from the server.");
            }

            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckSeconds;

            // Outside an active server world, all raid state is reset. On the next valid check,
            // the first tick then only records day or night again.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || EnvMan.instance == null ||
                ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                _initialized = false;
                _raidActive = false;
                _awaitingSkippedNight = false;
                _lastStartedDay = 0;
                return;
            }

            bool night = EnvMan.IsNight();

            // After a skip, the raid starts only inside the night window at day fraction 0.75–0.8
            // on the skipped day. If the world day has changed meanwhile, the waiting raid is
            // dropped instead.
            if (_awaitingSkippedNight)
            {
                if (EnvMan.instance.GetDay() != _skippedRaidDay)
                {
                    _awaitingSkippedNight = false;
                    Plugin.Log.LogWarning("Skipped raid could not start because the world day changed.");
                }
                else
                {
                    float fraction = EnvMan.instance.GetDayFraction();
                    if (night && fraction >= 0.75f && fraction <= 0.8f)
                    {
                        _awaitingSkippedNight = false;
                        _initialized = true;
                        // Marking night as already seen stops the ordinary night-start check from
                        // starting the same raid a second time.
                        _wasNight = true;
                        var skippedPlayers = LivingPlayers();
                        if (skippedPlayers.Count == 0)
                        {
                            Plugin.Log.LogWarning("Skipped raid could not start: no living players.");
                        }
                        else StartNight(_skippedRaidDay, skippedPlayers);
                    }
                }

                return;
            }

            // The first valid check only records whether it is night. Loading a world at night
            // therefore does not start a raid partway through that night.
            if (!_initialized)
            {
                _initialized = true;
                _wasNight = night;
                return;
            }

            // A raid starts only when day turns into night between two checks.
            if (night && !_wasNight) StartNight();
            _wasNight = night;

            if (_raidActive) Tick(night);
        }

        private static float SecondsUntilSunrise()
        {
            float fraction = EnvMan.instance.GetDayFraction();
            // Seconds over a 480 s day (DayNightCycle.DayLengthSeconds), wrapping past midnight.
            // Example: fraction 0.8 gives 0.45 * 480 = 216 s; fraction 0.1 gives 0.15 * 480 = 72 s.
            return (SunriseDayFraction - fraction + 1f) % 1f * DayNightCycle.DayLengthSeconds;
        }

        /// <summary>
        /// Living characters (valid, not dead) plus living test dummies.
        /// </summary>
        private static List<ZDO> LivingPlayers() => ZNet.instance.GetAllCharacterZDOS()
            .Where(z => z.IsValid() && !z.GetBool(ZDOVars.s_dead))
            .Concat(TestDummies.LivingParticipants())
            .ToList();

        /// <summary>
        /// Starts the raid for the current day. It is skipped when no one is alive, and any raid
        /// still running is stopped first.
        /// </summary>
        private void StartNight()
        {
            _raidActive = false;
            var players = LivingPlayers();
            if (players.Count == 0) return;
            int night = EnvMan.instance.GetDay();
            StartNight(night, players);
        }

        /// <summary>
        /// Resets the per-night state and stores the day in _lastStartedDay, which SkipToRaid
        /// passes to RaidTime.NextRaidTime. The boss and the warning come first, so both still
        /// happen even if the raid below is not armed.
        /// </summary>
        private void StartNight(int night, List<ZDO> players)
        {
            _raidActive = false;
            _spawned.Clear();
            _atSea.Clear();
            _lastStartedDay = night;

            var table = RaidTable.ForDay(night);
            bool boss = table.IsBoss;
            int tierIndex = table.TierIndex;
            _tier = RaidTable.Tiers[tierIndex];

            Plugin.Log.LogInfo($"Night {night} (tier {tierIndex}{(boss ? ", boss night" : "")}): {players.Count} player(s).");

            BroadcastRaidWarning(_tier.WarningForNight(boss));

            // Boss: spawns near a random living player, within the innermost ring.
            if (boss && players.Count > 0)
            {
                var target = players[UnityEngine.Random.Range(0, players.Count)];
                // SpawnRingMax as the maximum distance limits the boss search to the innermost
                // ring.
                var bossGo = Spawn(_tier.Boss, _tier.BossLevel, target.GetPosition(), SpawnSurface.Land, SpawnRingMax);
                if (bossGo != null)
                {
                    Plugin.Log.LogInfo($"Boss {_tier.Boss} spawned at {bossGo.transform.position} for " +
                        $"{(TestDummies.IsDummy(target) ? "test dummy" : "player")} {target.m_uid} at {target.GetPosition()}.");
                }
            }

            // A count of zero arms no raid, so only the warning and any boss appear that night.
            _mobsPerPlayer = RaidTable.MobsPerPlayer(table.Mobs, players.Count);
            if (_mobsPerPlayer == 0) return;
            _startRemaining = SecondsUntilSunrise();
            if (_startRemaining <= RaidTable.StopBeforeSunriseSeconds)
            {
                return; // too close to sunrise to spawn the raid
            }

            _spawned.Clear();
            // Each player present at night start begins at zero. Players who join later are
            // handled by the fallback in Tick.
            foreach (var p in players) _spawned[p.m_uid] = 0;
            _raidActive = true;
            Plugin.Log.LogInfo($"Raid: {_mobsPerPlayer} mob(s) per player ({table.Mobs} in the table, " +
                $"{players.Count} player(s)) over {_startRemaining - RaidTable.StopBeforeSunriseSeconds:0}s.");
        }

        /// <summary>Advance to the next scheduled raid. Server only.</summary>
        private string StartNextRaid() => SkipToRaid(null);

        /// <summary>Start a future raid on an explicit administrative day. Server only.</summary>
        internal static string StartRaidOnDay(int day)
        {
            if (_instance == null) return "Cannot start a raid: the raid system is not ready.";
            return day >= 1 ? _instance.SkipToRaid(day) : "Cannot start a raid: day must be 1 or later.";
        }

        /// <summary>
        /// Sets the world clock forward to a raid night. Without a day, the next time comes from
        /// RaidTime.NextRaidTime. With a day, the time is the night-start fraction of that day, for
        /// example day 5 at fraction f is (5 + f) day lengths. The raid itself waits for Update to
        /// see the night begin.
        /// </summary>
        private string SkipToRaid(int? day)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || EnvMan.instance == null ||
                ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                return "startraid must be run on the active server.";
            }
            if (LivingPlayers().Count == 0) return "Cannot start a raid without a living player.";
            if (_awaitingSkippedNight) return "A raid is already waiting for night to begin.";
            // Refuses to start while the world is already skipping time, or while a previous skip
            // is still waiting for its night.
            if (EnvMan.instance.IsTimeSkipping()) return "Cannot start a raid while another time skip is in progress.";

            double now = ZNet.instance.GetTimeSeconds();
            double next = day.HasValue
                ? ((day.Value + RaidTime.NightStartFraction) * EnvMan.instance.m_dayLengthSec)
                : RaidTime.NextRaidTime(now, EnvMan.instance.m_dayLengthSec, _lastStartedDay);
            int raidDay = EnvMan.instance.GetDay(next);
            // Any running raid is stopped before the clock jumps.
            _raidActive = false;
            _spawned.Clear();
            ZNet.instance.SetNetTime(next);
            _skippedRaidDay = raidDay;
            _awaitingSkippedNight = true;
            return "Advanced time to day " + raidDay + "; the raid will start when night arrives.";
        }

        /// <summary>
        /// Tops each player up to a target that ramps from one mob to _mobsPerPlayer as the cutoff
        /// nears. For example, with a span of 180 s, 90 s left above the cutoff and 6 mobs per
        /// player, progress is 0.5 and the target is floor(3) + 1 = 4.
        /// </summary>
        private void Tick(bool night)
        {
            float remaining = SecondsUntilSunrise();
            // Daylight or reaching the stop buffer ends the raid for the rest of this night.
            bool cutoff = !night || remaining <= RaidTable.StopBeforeSunriseSeconds;
            if (cutoff)
            {
                // spawn cutoff reached; end the spread-out raid.
                _raidActive = false;
                return;
            }

            // ~0 just after sunset, 1 at the spawn cutoff.
            float span = _startRemaining - RaidTable.StopBeforeSunriseSeconds;
            float progress = Mathf.Clamp01(1f - (remaining - RaidTable.StopBeforeSunriseSeconds) / span);
            int target = Mathf.Min(_mobsPerPlayer, Mathf.FloorToInt(progress * _mobsPerPlayer) + 1);

            var players = LivingPlayers();
            foreach (var player in players)
            {
                // A player with no entry starts one below the target, so a late joiner gets one
                // mob this tick rather than the whole backlog.
                if (!_spawned.TryGetValue(player.m_uid, out int spawned)) spawned = target - 1;
                var pos = player.GetPosition();
                bool atSea = IsAtSea(pos);
                if ((atSea ? _atSea.Add(player.m_uid) : _atSea.Remove(player.m_uid)))
                    Plugin.Log.LogInfo($"Raid: player {player.m_uid} is {(atSea ? "at sea; spawning water mobs" : "back on land; spawning land mobs")}.");
                // The mob list and spawn surface follow the player's current position on each
                // tick.
                var list = atSea ? _tier.WaterRaid : _tier.Raid;
                while (spawned < target)
                {
                    var pick = PickMob(list);
                    Spawn(pick.Prefab, pick.Level, pos, atSea ? SpawnSurface.Water : SpawnSurface.Land);
                    spawned++;
                }
                _spawned[player.m_uid] = spawned;
            }
        }

        /// <summary>
        /// Weighted random choice over a non-empty array. For example, with weights 1 and 3 and a
        /// roll of 2.5, the first weight leaves 1.5 and the second reaches −1.5, so the second mob
        /// is picked. The final return covers float rounding that leaves the roll just above zero.
        /// </summary>
        private static Mob PickMob(Mob[] mobs)
        {
            float roll = UnityEngine.Random.value * mobs.Sum(m => m.Weight);
            foreach (var m in mobs)
            {
                roll -= m.Weight;
                if (roll <= 0f) return m;
            }
            return mobs[mobs.Length - 1];
        }

        /// <summary>
        /// Interiors and swamps never count as sea, even where the ground lies below the water
        /// level.
        /// </summary>
        internal static bool IsAtSea(Vector3 position)
        {
            if (Character.InInterior(position)) return false;
            if (WorldGenerator.instance.GetBiome(position) == Heightmap.Biome.Swamp) return false;
            // Deep water only: the ground must lie at least SeaDepth below the water level.
            return GroundHeight(position) <= ZoneSystem.instance.m_waterLevel - SeaDepth;
        }

        /// <summary>
        /// Prefers the zone system's ground height. When that is not available, it falls back to
        /// the generated terrain height.
        /// </summary>
        internal static float GroundHeight(Vector3 position)
        {
            if (ZoneSystem.instance.GetGroundHeight(position, out float zoneHeight)
                && !Character.InInterior(new Vector3(0f, zoneHeight, 0f)))
            {
                return zoneHeight;
            }
            // Generated terrain is available even away from loaded zones.
            return WorldGenerator.instance.GetHeight(position.x, position.z);
        }

        /// <summary>
        /// Water spawns need ground at least SeaDepth below the water level. Land spawns accept
        /// ground down to WadeDepth below it.
        /// </summary>
        private static bool FitsSurface(float ground, SpawnSurface surface)
        {
            float water = ZoneSystem.instance.m_waterLevel;
            return surface == SpawnSurface.Water ? ground <= water - SeaDepth : ground >= water - WadeDepth;
        }

        /// <summary>
        /// Random angle at ring distances, scanning rings outward until one finds terrain matching
        /// the requested surface. If nothing matches, falls back to the first (innermost) sample.
        /// </summary>
        private static Vector3 SpawnPosition(Vector3 center, SpawnSurface surface, float maxDistance)
        {
            var fallback = center;
            float fallbackHeight = 0f;
            bool sampled = false;
            // Water spawns with no explicit limit search only the first ring. Land spawns search
            // out to LandSearchMax.
            float searchMax = maxDistance > 0f ? maxDistance : surface == SpawnSurface.Land ? LandSearchMax : SpawnRingMax;
            float minimum = SpawnRingMin;
            float maximum = SpawnRingMax;

            while (minimum < searchMax)
            {
                for (int i = 0; i < SpawnSamplesPerRing; i++)
                {
                    float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    float dist = UnityEngine.Random.Range(minimum, maximum);
                    var attempt = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * dist;

                    float ground = GroundHeight(attempt);
                    // The first sample is kept as the fallback, used if no ring produces a
                    // matching surface.
                    if (!sampled) { fallback = attempt; fallbackHeight = ground; sampled = true; }
                    if (FitsSurface(ground, surface)) return Surface(attempt, ground);
                }

                minimum = maximum;
                maximum += SpawnRingMax;
            }

            return Surface(fallback, fallbackHeight);
        }

        private static Vector3 Surface(Vector3 pos, float ground)
        {
            // Raises the spawn point to whichever is higher, the ground or the water, then adds
            // half a unit. Mobs over deep water therefore start at the surface rather than on the
            // sea floor.
            pos.y = Mathf.Max(ground, ZoneSystem.instance.m_waterLevel) + 0.5f;
            return pos;
        }

        /// <summary>
        /// Returns null, and spawns nothing, when the prefab name is unknown. Level is applied only
        /// above 1, and any AI is set to hunt players.
        /// </summary>
        internal static GameObject Spawn(string prefabName, int level, Vector3 center,
            SpawnSurface surface = SpawnSurface.Land, float maxDistance = 0f)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"Raid prefab '{prefabName}' not found.");
                return null;
            }
            var pos = SpawnPosition(center, surface, maxDistance);
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var character = go.GetComponent<Character>();
            if (character != null && level > 1) character.SetLevel(level);
            var ai = go.GetComponent<BaseAI>();
            if (ai != null) ai.SetHuntPlayer(true);
            return go;
        }
    }
}
