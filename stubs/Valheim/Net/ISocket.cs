// Stand-in for Valheim (the game): one connection to a peer, sending and receiving whole packages.
public partial interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    bool GotNewData();
    void Close();
    void Dispose();
    string GetHostName();
}
