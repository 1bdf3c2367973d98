// Stand-in for Valheim (the game): the world session's ZDOs by id — create, find, destroy, save and load.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class ZDOMan
{
    static ZDOMan s_instance;
    public static ZDOMan instance => s_instance;

    // This process's user id: the owner id of what it simulates and the first half of every ZDOID it makes.
    static readonly long s_sessionID = NewSessionID();

    Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    uint m_nextUid = 1u;
    // Ids destroyed since the last network send (multiplayer).
    internal readonly List<ZDOID> m_destroySendList = new List<ZDOID>();
    // Destroyed in this session: late updates from peers do not bring them back.
    readonly HashSet<ZDOID> m_deadZDOs = new HashSet<ZDOID>();

    public ZDOMan(int width)
    {
        s_instance = this;
        ZDOExtraData.Reset();
    }

    static long NewSessionID()
    {
        var rnd = new System.Random(Guid.NewGuid().GetHashCode());
        long id = 0L;
        while (id == 0L) id = ((long)rnd.Next(1, int.MaxValue) << 20) ^ rnd.Next();
        return Math.Abs(id);
    }

    public static long GetSessionID() => s_sessionID;

    public void ShutDown()
    {
        if (s_instance == this) s_instance = null;
        foreach (ZDO zdo in m_objectsByID.Values) zdo.Invalidate();
        m_objectsByID.Clear();
        ZDOExtraData.Reset();
    }

    public int NrOfObjects() => m_objectsByID.Count;

    internal IEnumerable<ZDO> AllZDOs() => m_objectsByID.Values;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, m_nextUid++);
        ZDO zdo = CreateNewZDO(id, position, prefabHash);
        zdo.SetOwner(s_sessionID);
        return zdo;
    }

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHashIn = 0)
    {
        ZDO zdo = new ZDO(uid, position);
        zdo.SetPrefab(prefabHashIn);
        m_objectsByID[uid] = zdo;
        zdo.IndexValues();
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    // Removes the ZDO from the world (and from every peer).
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.ContainsKey(zdo.m_uid)) return;
        m_destroySendList.Add(zdo.m_uid);
        RemoveZDO(zdo);
    }

    // Drops the ZDO locally (also when a peer reports it destroyed).
    internal void RemoveZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        m_deadZDOs.Add(zdo.m_uid);
        ZDOExtraData.Release(zdo);
        zdo.Invalidate();
        if (ZNetScene.instance != null) ZNetScene.instance.OnZDODestroyed(zdo);
    }

    // Adds a ZDO received from a peer or read from the save (its values go into the hash index).
    internal ZDO AddReceived(ZDOID id, ZPackage data)
    {
        if (m_deadZDOs.Contains(id)) return null;
        if (!m_objectsByID.TryGetValue(id, out ZDO zdo))
        {
            zdo = new ZDO(id, Vector3.zero);
            m_objectsByID[id] = zdo;
        }
        zdo.Deserialize(data);
        zdo.IndexValues();
        return zdo;
    }

    // ---- world save: every persistent ZDO ----
    public void SaveAsync(BinaryWriter writer)
    {
        var list = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.Persistent) list.Add(zdo);
        writer.Write(s_sessionID);
        writer.Write(m_nextUid);
        writer.Write(list.Count);
        var pkg = new ZPackage();
        foreach (ZDO zdo in list)
        {
            pkg.Clear();
            zdo.Serialize(pkg);
            writer.Write(zdo.m_uid.UserID);
            writer.Write(zdo.m_uid.ID);
            byte[] data = pkg.GetArray();
            writer.Write(data.Length);
            writer.Write(data);
        }
    }

    // Loads the saved ZDOs; nobody owns them until a peer comes near (the server assigns owners).
    public void Load(BinaryReader reader, int version)
    {
        reader.ReadInt64();
        reader.ReadUInt32();
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            var id = new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
            byte[] data = reader.ReadBytes(reader.ReadInt32());
            ZDO zdo = AddReceived(id, new ZPackage(data));
            if (zdo != null) zdo.SetOwnerInternal(0L);
        }
        ZLog.Log("Loaded " + count + " zdos");
    }
}
