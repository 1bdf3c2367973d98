// Stand-in for Valheim (the game): ZNet's connections — TCP listen/connect, the peer-info handshake, ZDO replication.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using UnityEngine;

public partial class ZNet
{
    float m_syncTimer;
    // Per peer: the data/owner revision of each ZDO that peer is known to have.
    Dictionary<ZNetPeer, Dictionary<ZDOID, ulong>> m_peerRevisions = new Dictionary<ZNetPeer, Dictionary<ZDOID, ulong>>();

    // For the host loop: true while network messages can arrive (a dedicated server process, a host started with --port,
    // a process that has joined a server), at the menu too, whose frames make a restarted world or rejoin: frames then
    // run in real time. Only these three ever have a peer.
    public static bool IsNetworkActive() => HostSettings.Server || HostSettings.Listen || s_wasClient;

    static bool s_wasClient;

    float m_listenRetryTimer;
    bool m_listenWarned;

    void StartListening()
    {
        try
        {
            // The listener binds to the loopback address only, so only processes on this machine
            // can connect, while the game's dedicated server takes players from other machines.
            m_listener = new TcpListener(IPAddress.Loopback, HostSettings.Port);
            m_listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_listener.Start();
            ZLog.Log("ZNet: listening on port " + HostSettings.Port);
        }
        catch (Exception e)
        {
            m_listener = null;
            m_listenRetryTimer = 2f;
            if (!m_listenWarned) ZLog.LogWarning("ZNet: cannot listen on port " + HostSettings.Port + ": " + e.Message);
            m_listenWarned = true;
        }
    }

    void StopListening()
    {
        if (m_listener == null) return;
        try { m_listener.Stop(); } catch (Exception) { }
        m_listener = null;
    }

    void Connect()
    {
        s_wasClient = true;
        m_connectionStatus = ConnectionStatus.Connecting;
        ZLog.Log("ZNet: connecting to " + m_serverHost + ":" + m_serverHostPort);
        ZSocket socket = null;
        try { socket = ZSocket.Connect(m_serverHost, m_serverHostPort, HostSettings.PlayerName); }
        catch (Exception e) { ZLog.LogWarning("ZNet: connect failed: " + e.Message); }
        if (socket == null)
        {
            ZLog.Log("ZNet: failed to connect to " + m_serverHost + ":" + m_serverHostPort);
            m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
            return;
        }
        OnNewConnection(new ZNetPeer(socket, true));
    }

    // Both sides, when a connection opens: the handshake RPCs (Muckheim registers its own RPCs in a postfix).
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        m_peerRevisions[peer] = new Dictionary<ZDOID, ulong>();
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        peer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
        if (m_isServer)
        {
            peer.m_rpc.Register("ServerHandshake", RPC_ServerHandshake);
            peer.m_rpc.Register<ZDOID>("CharacterID", RPC_CharacterID);
        }
        else
        {
            peer.m_rpc.Register<int>("Error", RPC_Error);
            peer.m_rpc.Register<bool, string>("ClientHandshake", RPC_ClientHandshake);
            peer.m_rpc.Invoke("ServerHandshake");
        }
    }

    void RPC_ServerHandshake(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        ZLog.Log("ZNet: handshake from " + rpc.GetSocket().GetHostName());
        // The salt sent here is always empty, and the client's answer carries the password as it
        // is; in the game, the client answers with a hash of the password and the server's salt.
        rpc.Invoke("ClientHandshake", !string.IsNullOrEmpty(m_serverPassword), "");
    }

    void RPC_ClientHandshake(ZRpc rpc, bool needPassword, string serverPasswordSalt)
    {
        m_tempPasswordRpc = rpc;
        if (!needPassword)
        {
            SendPeerInfo(rpc, "");
            return;
        }
        string known = ClientPassword();
        ZLog.Log("ZNet: the server asks for a password");
        OnPasswordEntered(known ?? "");
    }

    ZRpc m_tempPasswordRpc;

    static string ClientPassword()
    {
        PropertyInfo prop = typeof(FejdStartup).GetProperty("ServerPassword", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        if (prop != null && prop.GetValue(null) is string pwd && pwd.Length > 0) return pwd;
        FieldInfo field = typeof(FejdStartup).GetField("ServerPassword", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        if (field != null && field.GetValue(null) is string pwd2 && pwd2.Length > 0) return pwd2;
        return HostSettings.Password;
    }

    // The password the player typed (here: the one the join was started with).
    public void OnPasswordEntered(string pwd)
    {
        if (m_tempPasswordRpc == null || !m_tempPasswordRpc.IsConnected()) return;
        SendPeerInfo(m_tempPasswordRpc, pwd ?? "");
    }

    void SendPeerInfo(ZRpc rpc, string password = "")
    {
        var pkg = new ZPackage();
        pkg.Write(ZDOMan.GetSessionID());
        pkg.Write(c_networkVersion);
        pkg.Write(GetReferencePosition());
        pkg.Write(m_isServer ? (m_serverName ?? "") : (HostSettings.PlayerName ?? ""));
        if (m_isServer)
        {
            pkg.Write(m_world != null ? m_world.m_name : "");
            pkg.Write(m_world != null ? m_world.m_seedName : "");
            pkg.Write(m_world != null ? m_world.m_seed : 0);
            pkg.Write(m_world != null ? m_world.m_uid : 0L);
            pkg.Write(m_world != null ? m_world.m_worldGenVersion : 0);
            pkg.Write(m_netTime);
        }
        else
        {
            pkg.Write(password ?? "");
        }
        rpc.Invoke("PeerInfo", pkg);
    }

    // The handshake: the server checks the client's version and password and answers with the world; the client is then connected.
    void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        long uid = pkg.ReadLong();
        string version = pkg.ReadString();
        Vector3 refPos = pkg.ReadVector3();
        string name = pkg.ReadString();
        if (m_isServer)
        {
            string password = pkg.ReadString();
            if (version != c_networkVersion)
            {
                ZLog.Log("ZNet: peer " + name + " has an incompatible version " + version);
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorVersion);
                return;
            }
            // Only the version, the password and an already connected session are checked here,
            // while the game also refuses players on its ban list, players absent from its
            // permitted list when that list is in use, and joins to a full server.
            if (!string.IsNullOrEmpty(m_serverPassword) && password != m_serverPassword)
            {
                ZLog.Log("ZNet: peer " + name + " gave a wrong password");
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorPassword);
                return;
            }
            if (GetPeer(uid) != null)
            {
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorAlreadyConnected);
                return;
            }
            peer.m_refPos = refPos;
            peer.m_playerName = name;
            SendPeerInfo(rpc);
            peer.m_uid = uid;
            m_routedRpc.AddPeer(peer);
            ZLog.Log("ZNet: player " + name + " (" + rpc.GetSocket().GetHostName() + ") connected");
        }
        else
        {
            string worldName = pkg.ReadString();
            string seedName = pkg.ReadString();
            int seed = pkg.ReadInt();
            long worldUid = pkg.ReadLong();
            int genVersion = pkg.ReadInt();
            m_netTime = pkg.ReadDouble();
            m_world = new World(worldName, seedName) { m_seed = seed, m_uid = worldUid, m_worldGenVersion = genVersion };
            InitWorldGenerator();
            peer.m_refPos = refPos;
            peer.m_playerName = name;
            peer.m_uid = uid;
            m_routedRpc.AddPeer(peer);
            m_connectionStatus = ConnectionStatus.Connected;
            ZLog.Log("ZNet: connected to world '" + worldName + "'");
        }
    }

    void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        ZLog.Log("ZNet: the server refused the connection: " + m_connectionStatus);
    }

    void RPC_Disconnect(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        if (!m_isServer) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        RemovePeer(peer);
    }

    void RPC_CharacterID(ZRpc rpc, ZDOID id)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) peer.m_characterID = id;
    }

    void ClosePeer(ZNetPeer peer)
    {
        if (peer.m_rpc != null && peer.m_rpc.IsConnected())
        {
            SendZDOs(peer, true);
            peer.m_rpc.Invoke("Disconnect");
        }
        peer.Dispose();
    }

    // A peer left: its character and other unsaved objects go, its saved ones have no owner until someone comes near.
    void RemovePeer(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        m_peerRevisions.Remove(peer);
        m_routedRpc?.RemovePeer(peer);
        ZLog.Log("ZNet: peer " + peer.m_playerName + " disconnected");
        if (m_isServer && m_zdoMan != null && peer.m_uid != 0L)
        {
            var owned = new List<ZDO>();
            foreach (ZDO zdo in m_zdoMan.AllZDOs())
                if (zdo.GetOwner() == peer.m_uid) owned.Add(zdo);
            foreach (ZDO zdo in owned)
            {
                if (zdo.Persistent) zdo.SetOwner(0L);
                else m_zdoMan.DestroyZDO(zdo);
            }
        }
        peer.Dispose();
    }

    void UpdateNetwork(float dt)
    {
        if (m_isServer && m_openServer && m_listener == null && !m_shutDown)
        {
            m_listenRetryTimer -= dt;
            if (m_listenRetryTimer <= 0f) StartListening();
        }
        if (m_listener != null)
        {
            try
            {
                while (m_listener.Pending())
                {
                    TcpClient client = m_listener.AcceptTcpClient();
                    OnNewConnection(new ZNetPeer(ZSocket.Accepted(client), false));
                }
            }
            catch (Exception e) { ZLog.LogWarning("ZNet: accept failed: " + e.Message); }
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (m_shutDown) return;
            if (!m_peers.Contains(peer)) continue;
            bool connected = peer.m_rpc.Update(dt);
            // A handler may have ended the session (e.g. a restart's logout).
            if (m_shutDown) return;
            if (!connected)
            {
                if (!m_isServer && m_connectionStatus != ConnectionStatus.Connected && !IsError(m_connectionStatus))
                    m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
                else if (!m_isServer && !IsError(m_connectionStatus))
                    m_connectionStatus = ConnectionStatus.ErrorDisconnected;
                RemovePeer(peer);
            }
        }
        if (m_shutDown) return;
        m_syncTimer -= dt;
        if (m_syncTimer <= 0f)
        {
            m_syncTimer = 0.1f;
            foreach (ZNetPeer peer in m_peers.ToArray())
                if (peer.IsReady()) SendZDOs(peer, false);
            if (m_zdoMan != null) m_zdoMan.m_destroySendList.Clear();
        }
        // A client whose connection failed or ended goes back to the menu.
        if (!m_isServer && !m_leaving && IsError(GetConnectionStatus()))
        {
            m_leaving = true;
            ZLog.Log("ZNet: connection ended: " + GetConnectionStatus());
            foreach (ZNetPeer peer in m_peers.ToArray()) ClosePeer(peer);
            m_peers.Clear();
            if (Game.instance != null) Game.instance.Logout(false, true);
        }
    }

    // ---- ZDO replication: each side sends what it owns (the server sends everything), changed since the peer last had it ----
    static ulong Revision(ZDO zdo) => ((ulong)zdo.OwnerRevision << 32) | zdo.DataRevision;

    void SendZDOs(ZNetPeer peer, bool flush)
    {
        if (m_zdoMan == null || !peer.IsReady() || !m_peerRevisions.TryGetValue(peer, out Dictionary<ZDOID, ulong> known)) return;
        var pkg = new ZPackage();
        pkg.Write(m_isServer ? m_netTime : 0.0);
        pkg.Write(GetReferencePosition());
        var changed = new List<ZDO>();
        foreach (ZDO zdo in m_zdoMan.AllZDOs())
        {
            if (!m_isServer && !zdo.IsOwner()) continue;
            if (m_isServer && zdo.GetOwner() == peer.m_uid && known.ContainsKey(zdo.m_uid)) continue;
            ulong rev = Revision(zdo);
            if (known.TryGetValue(zdo.m_uid, out ulong had) && had == rev) continue;
            changed.Add(zdo);
        }
        pkg.Write(changed.Count);
        var data = new ZPackage();
        foreach (ZDO zdo in changed)
        {
            data.Clear();
            zdo.Serialize(data);
            pkg.Write(zdo.m_uid);
            pkg.Write(zdo.OwnerRevision);
            pkg.Write(zdo.DataRevision);
            pkg.Write(data);
            known[zdo.m_uid] = Revision(zdo);
        }
        List<ZDOID> destroyed = m_zdoMan.m_destroySendList;
        pkg.Write(destroyed.Count);
        foreach (ZDOID id in destroyed)
        {
            pkg.Write(id);
            known.Remove(id);
        }
        if (changed.Count == 0 && destroyed.Count == 0 && !m_isServer && !flush && m_refSentTimer > 0f)
        {
            m_refSentTimer -= 0.1f;
            return;
        }
        m_refSentTimer = 1f;
        peer.m_rpc.Invoke("ZDOData", pkg);
    }

    float m_refSentTimer;

    void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null || m_zdoMan == null) return;
        m_peerRevisions.TryGetValue(peer, out Dictionary<ZDOID, ulong> known);
        double netTime = pkg.ReadDouble();
        if (!m_isServer) m_netTime = netTime;
        peer.m_refPos = pkg.ReadVector3();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDOID id = pkg.ReadZDOID();
            uint ownerRev = pkg.ReadUInt();
            uint dataRev = pkg.ReadUInt();
            ZPackage data = pkg.ReadPackage();
            ZDO local = m_zdoMan.GetZDO(id);
            // What this process owns is kept, unless the other side took it over later.
            if (local != null && local.IsOwner() && ownerRev <= local.OwnerRevision) continue;
            ZDO zdo = m_zdoMan.AddReceived(id, data);
            if (zdo == null) continue;
            zdo.OwnerRevision = ownerRev;
            zdo.DataRevision = dataRev;
            if (known != null) known[id] = Revision(zdo);
        }
        int destroyedCount = pkg.ReadInt();
        for (int i = 0; i < destroyedCount; i++)
        {
            ZDOID id = pkg.ReadZDOID();
            ZDO zdo = m_zdoMan.GetZDO(id);
            if (zdo == null) continue;
            known?.Remove(id);
            if (m_isServer) m_zdoMan.DestroyZDO(zdo);
            else m_zdoMan.RemoveZDO(zdo);
        }
    }
}
