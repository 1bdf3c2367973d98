// Stand-in for Valheim (the game): a peer connection over TCP (the game uses Steam sockets; here loopback TCP).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

public partial class ZSocket : ISocket
{
    TcpClient m_client;
    NetworkStream m_stream;
    readonly ConcurrentQueue<byte[]> m_received = new ConcurrentQueue<byte[]>();
    readonly object m_sendLock = new object();
    volatile bool m_connected;
    volatile string m_hostName;
    readonly bool m_isHost;

    // isHost: this end is the client that connected to a host (the other end is the host).
    ZSocket(TcpClient client, string hostName, bool isHost)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        m_hostName = hostName;
        m_isHost = isHost;
        m_connected = true;
        var reader = new Thread(ReadLoop) { IsBackground = true, Name = "ZSocket" };
        reader.Start();
    }

    // Client side: connects and introduces itself with its user id (sent as the first frame).
    public static ZSocket Connect(string host, int port, string myHostName, int timeoutMs = 5000)
    {
        var client = new TcpClient();
        var task = client.ConnectAsync(host, port);
        if (!task.Wait(timeoutMs) || !client.Connected)
        {
            client.Close();
            return null;
        }
        var socket = new ZSocket(client, host + ":" + port, true);
        var hello = new ZPackage();
        hello.Write(myHostName ?? "");
        socket.Send(hello);
        return socket;
    }

    // Server side: an accepted connection; its host name arrives in the first frame.
    public static ZSocket Accepted(TcpClient client) => new ZSocket(client, null, false);

    void ReadLoop()
    {
        try
        {
            var header = new byte[4];
            while (m_connected)
            {
                if (!ReadExactly(header)) break;
                int length = BitConverter.ToInt32(header, 0);
                if (length < 0 || length > 256 * 1024 * 1024) break;
                var data = new byte[length];
                if (!ReadExactly(data)) break;
                if (!m_isHost && m_hostName == null)
                {
                    m_hostName = new ZPackage(data).ReadString();
                    continue;
                }
                m_received.Enqueue(data);
            }
        }
        catch (Exception) { }
        m_connected = false;
    }

    bool ReadExactly(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = m_stream.Read(buffer, read, buffer.Length - read);
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }

    public bool IsConnected() => m_connected || !m_received.IsEmpty;

    public void Send(ZPackage pkg)
    {
        if (!m_connected) return;
        byte[] data = pkg.GetArray();
        try
        {
            lock (m_sendLock)
            {
                m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                m_stream.Write(data, 0, data.Length);
                m_stream.Flush();
            }
        }
        catch (Exception) { m_connected = false; }
    }

    public bool GotNewData() => !m_received.IsEmpty;

    public ZPackage Recv() => m_received.TryDequeue(out byte[] data) ? new ZPackage(data) : null;

    public void Close()
    {
        m_connected = false;
        try { m_client?.Close(); } catch (Exception) { }
    }

    public void Dispose() => Close();

    // The other end's user id (a client's --name, as the server sees it).
    public string GetHostName() => m_hostName ?? "";
}
