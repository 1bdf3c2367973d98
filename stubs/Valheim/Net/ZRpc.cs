// Stand-in for Valheim (the game): remote procedure calls over one peer connection, arguments carried in a ZPackage.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public partial class ZRpc : IDisposable
{
    public interface RpcMethodBase
    {
        void Invoke(ZRpc rpc, ZPackage pkg);
    }

    public class RpcMethod : RpcMethodBase
    {
        readonly Action<ZRpc> m_action;
        public RpcMethod(Action<ZRpc> action) { m_action = action; }
        public void Invoke(ZRpc rpc, ZPackage pkg) => m_action(rpc);
    }

    public class RpcMethod<T> : RpcMethodBase
    {
        readonly Action<ZRpc, T> m_action;
        public RpcMethod(Action<ZRpc, T> action) { m_action = action; }
        public void Invoke(ZRpc rpc, ZPackage pkg) => m_action(rpc, Read<T>(pkg));
    }

    public class RpcMethod<T, U> : RpcMethodBase
    {
        readonly Action<ZRpc, T, U> m_action;
        public RpcMethod(Action<ZRpc, T, U> action) { m_action = action; }
        public void Invoke(ZRpc rpc, ZPackage pkg) => m_action(rpc, Read<T>(pkg), Read<U>(pkg));
    }

    ISocket m_socket;
    readonly Dictionary<int, RpcMethodBase> m_functions = new Dictionary<int, RpcMethodBase>();
    readonly ZPackage m_pkg = new ZPackage();

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket() => m_socket;

    public bool IsConnected() => m_socket != null && m_socket.IsConnected();

    public void Dispose()
    {
        if (m_socket != null) m_socket.Dispose();
        m_socket = null;
    }

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = new RpcMethod<T>(f);
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = new RpcMethod<T, U>(f);

    // Sends the call to the other end of the connection: the method's hash, then each argument.
    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        m_pkg.Clear();
        m_pkg.Write(method.GetStableHashCode());
        Serialize(parameters, m_pkg);
        m_socket.Send(m_pkg);
    }

    // Handles every call that has arrived; false once the connection is gone.
    public bool Update(float dt)
    {
        // This stub sends no pings and keeps no timeout, so a silent connection stays open until
        // the socket reports it closed; Valheim's ZRpc pings the other end and drops a connection
        // that stops answering.
        if (m_socket == null) return false;
        while (m_socket != null && m_socket.GotNewData())
        {
            ZPackage pkg = m_socket.Recv();
            if (pkg == null) break;
            HandlePackage(pkg);
        }
        return IsConnected();
    }

    void HandlePackage(ZPackage pkg)
    {
        int hash = pkg.ReadInt();
        if (m_functions.TryGetValue(hash, out RpcMethodBase method))
        {
            try { method.Invoke(this, pkg); }
            catch (Exception e) { ZLog.LogError("ZRpc: handler failed: " + e); }
        }
    }

    // ---- argument encoding (shared with routed RPCs) ----
    public static void Serialize(object[] parameters, ZPackage pkg)
    {
        if (parameters == null) return;
        foreach (object p in parameters) WriteValue(p, pkg);
    }

    internal static void WriteValue(object p, ZPackage pkg)
    {
        switch (p)
        {
            case int v: pkg.Write(v); return;
            case uint v: pkg.Write(v); return;
            case long v: pkg.Write(v); return;
            case ulong v: pkg.Write(v); return;
            case float v: pkg.Write(v); return;
            case double v: pkg.Write(v); return;
            case bool v: pkg.Write(v); return;
            case byte v: pkg.Write(v); return;
            case short v: pkg.Write(v); return;
            case string v: pkg.Write(v); return;
            case byte[] v: pkg.Write(v); return;
            case ZPackage v: pkg.Write(v); return;
            case Vector3 v: pkg.Write(v); return;
            case Quaternion v: pkg.Write(v); return;
            case ZDOID v: pkg.Write(v); return;
            case List<string> v:
                pkg.Write(v.Count);
                foreach (string s in v) pkg.Write(s);
                return;
            case Enum v: pkg.Write(Convert.ToInt32(v)); return;
        }
        if (p == null) throw new ArgumentNullException(nameof(p), "An RPC argument can't be null.");
        MethodInfo ser = p.GetType().GetMethod("Serialize", new[] { typeof(ZPackage) });
        if (ser == null || FindDeserialize(p.GetType()) == null)
            throw new NotSupportedException("An RPC argument of type " + p.GetType().Name + " can't be encoded.");
        ser.Invoke(p, new object[] { pkg });
    }

    internal static T Read<T>(ZPackage pkg) => (T)ReadValue(typeof(T), pkg);

    internal static object ReadValue(Type type, ZPackage pkg)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(ulong)) return pkg.ReadULong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(short)) return pkg.ReadShort();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(List<string>))
        {
            int n = pkg.ReadInt();
            var list = new List<string>(n);
            for (int i = 0; i < n; i++) list.Add(pkg.ReadString());
            return list;
        }
        if (type.IsEnum) return Enum.ToObject(type, pkg.ReadInt());
        MethodInfo des = FindDeserialize(type);
        if (des == null || type.GetConstructor(Type.EmptyTypes) == null)
            throw new NotSupportedException("An RPC argument of type " + type.Name + " can't be decoded.");
        object obj = Activator.CreateInstance(type);
        object[] args = { pkg };
        des.Invoke(obj, args);
        return obj;
    }

    static MethodInfo FindDeserialize(Type type)
    {
        MethodInfo m = type.GetMethod("Deserialize", new[] { typeof(ZPackage) });
        if (m == null) m = type.GetMethod("Deserialize", new[] { typeof(ZPackage).MakeByRefType() });
        return m;
    }
}
