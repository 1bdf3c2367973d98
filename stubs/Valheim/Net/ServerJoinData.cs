// Stand-in for Valheim (the game): which server a client joins (None, or a dedicated/loopback address).
using System;

public partial class ServerJoinData : IEquatable<ServerJoinData>
{
    public static readonly ServerJoinData None = new ServerJoinData();

    public string m_serverName = "";

    public virtual bool IsValid => false;

    public virtual string GetDataName() => "None";

    public virtual bool Equals(ServerJoinData other) => other != null && other.GetType() == GetType() && ToString() == other.ToString();
    public override bool Equals(object obj) => obj is ServerJoinData other && Equals(other);
    public override int GetHashCode() => ToString().GetHashCode();
    public override string ToString() => GetDataName() + ":" + m_serverName;
}

public partial class ServerJoinDataDedicated : ServerJoinData
{
    string m_host = "";
    public ushort m_port;

    public ServerJoinDataDedicated(string address)
    {
        int colon = address?.LastIndexOf(':') ?? -1;
        if (colon > 0 && ushort.TryParse(address.Substring(colon + 1), out ushort port))
        {
            m_host = address.Substring(0, colon);
            m_port = port;
        }
        else
        {
            m_host = address ?? "";
            m_port = 2456;
        }
        m_serverName = m_host + ":" + m_port;
    }

    public ServerJoinDataDedicated(string host, ushort port)
    {
        m_host = host ?? "";
        m_port = port;
        m_serverName = m_host + ":" + m_port;
    }

    public override bool IsValid => !string.IsNullOrEmpty(m_host) && m_port != 0;

    public override string GetDataName() => "Dedicated";

    public string GetHost() => m_host;

    public override string ToString() => m_host + ":" + m_port;
}
