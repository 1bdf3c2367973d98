// Stand-in for Valheim (the game): RPCs addressed to a peer id (and optionally a ZDO), routed through the server.
using System;
using System.Collections.Generic;

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO = ZDOID.None;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    public interface RoutedMethodBase
    {
        void Invoke(long sender, ZPackage pkg);
    }

    public class RoutedMethod<T> : RoutedMethodBase
    {
        readonly Action<long, T> m_action;
        public RoutedMethod(Action<long, T> action) { m_action = action; }
        public void Invoke(long sender, ZPackage pkg) => m_action(sender, ZRpc.Read<T>(pkg));
    }

    static ZRoutedRpc s_instance;
    public static ZRoutedRpc instance => s_instance;

    readonly bool m_server;
    long m_rpcMsgID = 1L;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        s_instance = this;
    }

    public void ShutDown()
    {
        if (s_instance == this) s_instance = null;
    }

    long m_id => ZDOMan.GetSessionID();

    readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    /// <summary>
    /// This stub takes only one-argument handlers, unlike the game's ZRoutedRpc, which also has
    /// Register overloads for handlers with no argument and with several arguments.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    // Runs at once when addressed to this peer; otherwise goes to the server, which passes it on.
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode(),
        };
        ZRpc.Serialize(parameters, data.m_parameters);
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(data);
        if (targetPeerID != m_id) RouteRPC(data);
    }

    void RouteRPC(RoutedRPCData data)
    {
        var pkg = new ZPackage();
        data.Serialize(pkg);
        if (m_server)
        {
            foreach (ZNetPeer peer in m_peers)
                if (peer.IsReady() && peer.m_uid != data.m_senderPeerID &&
                    (data.m_targetPeerID == Everybody || peer.m_uid == data.m_targetPeerID))
                    peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
        else
        {
            foreach (ZNetPeer peer in m_peers)
                if (peer.IsReady()) peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        if (m_server && data.m_targetPeerID != m_id) RouteRPC(data);
    }

    void HandleRoutedRPC(RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out RoutedMethodBase method))
            {
                try { method.Invoke(data.m_senderPeerID, data.m_parameters); }
                catch (Exception e) { ZLog.LogError("Routed RPC failed: " + e); }
            }
            return;
        }
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(data.m_targetZDO) : null;
        if (zdo == null || ZNetScene.instance == null) return;
        ZNetView view = ZNetScene.instance.FindInstance(zdo);
        if (view != null) view.HandleRoutedRPC(data);
    }
}
