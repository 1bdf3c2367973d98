// Stand-in for Valheim (the game): the world session's network — server or client, net time, peers, world save/load.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected,
        ErrorConnectFailed,
        ErrorPassword,
        ErrorAlreadyConnected,
        ErrorBanned,
        ErrorFull,
        ErrorKicked
    }

    const int c_dbVersion = 1;
    const string c_networkVersion = "muckheim-standin-net-1";

    static ZNet m_instance;
    public static ZNet instance => m_instance;

    // Set by the menu before the main scene loads (SetServer / SetServerHost).
    static bool m_isServer = true;
    static bool m_openServer;
    static string m_serverName = "";
    static string m_serverPassword = "";
    static World m_world;
    static string m_serverHost = "";
    static int m_serverHostPort;
    static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    static ConnectionStatus m_externalError = ConnectionStatus.None;

    public static World World => m_world;
    // As the game (a server not open to others); a listen host counts as single player while no client is connected.
    public static bool IsSinglePlayer =>
        m_isServer && !HostSettings.Server && (!m_openServer || m_instance == null || m_instance.m_peers.Count == 0);

    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";

    // The game starts a new world's clock here: day 1, shortly before morning.
    double m_netTime = 2040.0;
    int m_loadedVersion;
    byte[] m_loadedZDOs;
    byte[] m_zoneData;
    bool m_zoneDataPending;
    ZDOMan m_zdoMan;
    ZRoutedRpc m_routedRpc;
    List<ZNetPeer> m_peers = new List<ZNetPeer>();
    TcpListener m_listener;
    Vector3 m_referencePosition = Vector3.zero;
    bool m_shutDown;
    bool m_worldGenInitialized;
    bool m_leaving;

    // ---- set up by the menu ----
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        // publicServer is ignored in this stub; Valheim keeps it to decide whether the server is
        // listed publicly.
        m_isServer = server;
        m_openServer = openServer;
        m_serverName = serverName ?? "";
        m_serverPassword = password ?? "";
        m_world = world;
    }

    public static void SetServerHost(string host, int port)
    {
        m_serverHost = host ?? "";
        m_serverHostPort = port;
    }

    public static ConnectionStatus GetConnectionStatus()
    {
        if (m_instance != null && m_instance.IsServer()) return ConnectionStatus.Connected;
        if (m_externalError != ConnectionStatus.None) m_connectionStatus = m_externalError;
        return m_connectionStatus;
    }

    public static void SetExternalError(ConnectionStatus error)
    {
        m_externalError = error;
    }

    public static void ResetConnectionStatus()
    {
        m_connectionStatus = ConnectionStatus.None;
        m_externalError = ConnectionStatus.None;
    }

    static bool IsError(ConnectionStatus status) => status >= ConnectionStatus.ErrorVersion;

    // ---- lifetime ----
    void Awake()
    {
        m_instance = this;
        m_shutDown = false;
        // A clone of the prefab must not share the prefab's collections.
        m_peers = new List<ZNetPeer>();
        m_peerRevisions = new Dictionary<ZNetPeer, Dictionary<ZDOID, ulong>>();
        m_characterID = ZDOID.None;
        // The server loads its world here, after any prefix on Awake: a saved world's own clock replaces the start time.
        LoadWorldDB();
        m_zdoMan = new ZDOMan(32);
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_playerName = HostSettings.PlayerName ?? "";
        if (m_isServer)
        {
            if (m_world == null) ZLog.LogWarning("ZNet: no world was set (ZNet.SetServer); nothing will be saved");
            InitWorldGenerator();
            if (m_loadedZDOs != null)
                using (var reader = new BinaryReader(new MemoryStream(m_loadedZDOs)))
                    m_zdoMan.Load(reader, m_loadedVersion);
            m_zoneDataPending = m_zoneData != null;
            TryLoadZoneData();
            if (m_openServer) StartListening();
            ZLog.Log("ZNet: server started for world '" + (m_world != null ? m_world.m_name : "?") + "'" +
                     (IsDedicated() ? " (dedicated)" : "") + (Game.isModded ? " (modded)" : ""));
        }
        else
        {
            Connect();
        }
        Application.quitting += OnApplicationQuitting;
    }

    void Start()
    {
        TryLoadZoneData();
    }

    void OnDestroy()
    {
        Application.quitting -= OnApplicationQuitting;
        Shutdown(true);
        if (m_worldGenInitialized)
        {
            m_worldGenInitialized = false;
            WorldGenerator.Deitialize();
        }
        m_zdoMan?.ShutDown();
        m_routedRpc?.ShutDown();
        if (m_instance == this) m_instance = null;
    }

    void OnApplicationQuitting()
    {
        Shutdown(true);
    }

    void InitWorldGenerator()
    {
        if (m_world == null || m_worldGenInitialized) return;
        WorldGenerator.Initialize(m_world);
        m_worldGenInitialized = true;
    }

    // Saves the world (server) and closes every connection; the object itself goes with the scene.
    public void Shutdown(bool save = true)
    {
        if (m_shutDown) return;
        m_shutDown = true;
        if (save && m_isServer) SaveWorld(true);
        foreach (ZNetPeer peer in m_peers.ToArray()) ClosePeer(peer);
        m_peers.Clear();
        StopListening();
    }

    void Update()
    {
        float dt = Time.deltaTime;
        m_netTime += dt;
        TryLoadZoneData();
        if (Player.m_localPlayer != null) m_referencePosition = Player.m_localPlayer.transform.position;
        UpdateNetwork(dt);
    }

    void TryLoadZoneData()
    {
        if (!m_zoneDataPending || ZoneSystem.instance == null) return;
        m_zoneDataPending = false;
        using (var reader = new BinaryReader(new MemoryStream(m_zoneData)))
            ZoneSystem.instance.Load(reader, m_loadedVersion);
    }

    // ---- queries ----
    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_isServer && HostSettings.Server;

    public bool IsReady() => m_isServer || (GetServerPeer() != null && GetServerPeer().IsReady());

    public long GetWorldUID() => m_world != null ? m_world.m_uid : 0L;

    public double GetTimeSeconds() => m_netTime;

    public void SetNetTime(double time) => m_netTime = time;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetServerPeer()
    {
        if (m_isServer || m_peers.Count == 0) return null;
        return m_peers[0];
    }

    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);

    // The server's admin list: adminlist.txt in the save root, one user id a line (// comments).
    public bool IsAdmin(string hostName)
    {
        // The stub rereads adminlist.txt on every call, while Valheim checks a list it has already
        // loaded from that file.
        if (string.IsNullOrEmpty(hostName)) return false;
        string path = Path.Combine(Application.persistentDataPath ?? "", "adminlist.txt");
        if (!File.Exists(path)) return false;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("//")) continue;
            if (line == hostName) return true;
        }
        return false;
    }

    public void SetCharacterID(ZDOID id)
    {
        m_characterID = id;
        ZNetPeer server = GetServerPeer();
        if (server != null) server.m_rpc.Invoke("CharacterID", id);
    }

    // The players' character ZDOs: this process's own player and every connected peer's.
    public List<ZDO> GetAllCharacterZDOS()
    {
        var result = new List<ZDO>();
        ZDO mine = m_zdoMan != null ? m_zdoMan.GetZDO(m_characterID) : null;
        if (mine == null && Player.m_localPlayer != null)
        {
            ZNetView view = Player.m_localPlayer.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) mine = view.GetZDO();
        }
        if (mine != null) result.Add(mine);
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady() || peer.m_characterID.IsNone()) continue;
            ZDO zdo = m_zdoMan.GetZDO(peer.m_characterID);
            if (zdo != null && !result.Contains(zdo)) result.Add(zdo);
        }
        return result;
    }

    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;

    public Vector3 GetReferencePosition()
    {
        if (Player.m_localPlayer != null) return Player.m_localPlayer.transform.position;
        return m_referencePosition;
    }

    // ---- world save / load (.db: version, net time, ZDOs, then the zone system's data) ----
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        // saveOtherPlayerProfiles and waitForNextFrame are ignored in this stub, while Valheim
        // uses them to also save other players' profiles and to put the save off until the next
        // frame.
        if (m_isServer) SaveWorld(sync);
    }

    void SaveWorld(bool sync)
    {
        // sync is ignored here, and the stub always builds and writes the file on the calling
        // thread; Valheim's SaveWorld writes on a background thread when sync is false.
        if (m_world == null || m_world.m_menu || m_zdoMan == null) return;
        try
        {
            var zdoStream = new MemoryStream();
            using (var zw = new BinaryWriter(zdoStream))
            {
                m_zdoMan.SaveAsync(zw);
                zw.Flush();
            }
            byte[] zoneBytes = m_zoneData;
            if (ZoneSystem.instance != null && !m_zoneDataPending)
            {
                var zoneStream = new MemoryStream();
                using (var zs = new BinaryWriter(zoneStream))
                {
                    ZoneSystem.instance.PrepareSave();
                    ZoneSystem.instance.SaveASync(zs);
                    zs.Flush();
                }
                zoneBytes = zoneStream.ToArray();
                m_zoneData = zoneBytes;
            }
            byte[] zdoBytes = zdoStream.ToArray();
            string path = m_world.GetDBPath();
            var writer = new FileWriter(path, Splatform.CloudStorageFileGrouping.Worlds, FileHelpers.FileHelperType.Binary, m_world.m_fileSource);
            BinaryWriter w = writer.m_binary;
            // This layout, with format version 1 and a length written before the ZDO block, is the
            // stub's own, so its files do not match a world .db written by Valheim.
            w.Write(c_dbVersion);
            w.Write(m_netTime);
            w.Write(zdoBytes.Length);
            w.Write(zdoBytes);
            if (zoneBytes != null) w.Write(zoneBytes);
            writer.Finish();
            m_world.m_needsDB = true;
            m_world.SaveWorldMetaData(DateTime.Now);
            ZLog.Log("World saved ( " + m_zdoMan.NrOfObjects() + " zdos, net time " + m_netTime.ToString("0.0") + " ) to " + path);
        }
        catch (Exception e)
        {
            ZLog.LogError("Failed to save world: " + e);
        }
    }

    void LoadWorldDB()
    {
        m_loadedZDOs = null;
        m_zoneData = null;
        if (!m_isServer || m_world == null || m_world.m_menu) return;
        string path = m_world.GetDBPath();
        try
        {
            if (!FileHelpers.Exists(path, m_world.m_fileSource)) return;
            byte[] data = FileHelpers.ReadAllBytes(path, m_world.m_fileSource);
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                m_loadedVersion = reader.ReadInt32();
                // Any version other than 1 is rejected here, while Valheim's loader also reads
                // worlds saved in older versions.
                if (m_loadedVersion != c_dbVersion) throw new InvalidDataException("unknown world db version " + m_loadedVersion);
                m_netTime = reader.ReadDouble();
                m_loadedZDOs = reader.ReadBytes(reader.ReadInt32());
                long rest = data.Length - reader.BaseStream.Position;
                m_zoneData = rest > 0 ? reader.ReadBytes((int)rest) : null;
            }
            ZLog.Log("Loaded world db " + path + " (net time " + m_netTime.ToString("0.0") + ")");
        }
        catch (Exception e)
        {
            ZLog.LogError("Failed to load world db " + path + ": " + e.Message);
            m_loadedZDOs = null;
            m_zoneData = null;
        }
    }
}
