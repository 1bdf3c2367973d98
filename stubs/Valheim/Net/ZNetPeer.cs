// Stand-in for Valheim (the game): a connected peer — its connection, user id, character and reference position.
using System;
using UnityEngine;

public partial class ZNetPeer : IDisposable
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    // The peer-info handshake has completed.
    public bool IsReady() => m_uid != 0L;

    public Vector3 GetRefPos() => m_refPos;

    public void Dispose()
    {
        m_rpc?.Dispose();
        m_socket = null;
    }
}
