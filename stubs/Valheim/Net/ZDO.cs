// Stand-in for Valheim (the game): a networked object's data — prefab, position, owner and values by key hash.
using System.Collections.Generic;
using UnityEngine;

public partial class ZDO
{
    public enum ObjectType : byte
    {
        Default,
        Terrain
    }

    public ZDOID m_uid = ZDOID.None;

    int m_prefab;
    Vector3 m_position = Vector3.zero;
    Quaternion m_rotation = Quaternion.identity;
    long m_owner;
    bool m_valid = true;
    // Registered in ZDOMan: only then are its values in ZDOExtraData's index.
    internal bool m_indexed;

    public uint DataRevision;
    public uint OwnerRevision;

    public bool Persistent;
    public bool Distant;
    public ObjectType Type;

    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public override string ToString() => m_uid.ToString();

    public bool IsValid() => m_valid;
    internal void Invalidate()
    {
        m_valid = false;
        m_indexed = false;
    }

    void Changed() => DataRevision++;

    // ---- prefab, transform, owner ----
    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab) return;
        m_prefab = prefab;
        Changed();
    }

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos;
        Changed();
    }

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rot)
    {
        if (m_rotation == rot) return;
        m_rotation = rot;
        Changed();
    }

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    // Taken over from the network: the owner without raising the revision.
    internal void SetOwnerInternal(long uid) => m_owner = uid;

    public void SetType(ObjectType type) => Type = type;

    // ---- values by hash ----
    void Store<T>(Dictionary<int, T> dict, ZDOExtraData.Type type, int hash, T value)
    {
        if (dict.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        dict[hash] = value;
        if (m_indexed) ZDOExtraData.Add(type, hash, m_uid);
        Changed();
    }

    public void Set(int hash, float value) => Store(m_floats, ZDOExtraData.Type.Float, hash, value);
    public void Set(int hash, Vector3 value) => Store(m_vec3, ZDOExtraData.Type.Vec3, hash, value);
    public void Set(int hash, Quaternion value) => Store(m_quats, ZDOExtraData.Type.Quat, hash, value);
    public void Set(int hash, int value) => Store(m_ints, ZDOExtraData.Type.Int, hash, value);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, long value) => Store(m_longs, ZDOExtraData.Type.Long, hash, value);
    public void Set(int hash, string value) => Store(m_strings, ZDOExtraData.Type.String, hash, value ?? "");

    public void Set(int hash, byte[] bytes)
    {
        m_byteArrays[hash] = bytes;
        if (m_indexed) ZDOExtraData.Add(ZDOExtraData.Type.ByteArray, hash, m_uid);
        Changed();
    }

    public void Set(KeyValuePair<int, int> hashPair, ZDOID id)
    {
        Set(hashPair.Key, id.UserID);
        Set(hashPair.Value, (long)id.ID);
    }

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] bytes) => Set(name.GetStableHashCode(), bytes);
    public void Set(string name, ZDOID id) => Set(GetHashZDOID(name), id);

    // The two long keys a ZDOID value is kept under, as the game does.
    public static KeyValuePair<int, int> GetHashZDOID(string name) =>
        new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;

    public bool GetVec3(int hash, out Vector3 value) => m_vec3.TryGetValue(hash, out value);

    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair)
    {
        long user = GetLong(hashPair.Key, 0L);
        uint id = (uint)GetLong(hashPair.Value, 0L);
        return user == 0L || id == 0u ? ZDOID.None : new ZDOID(user, id);
    }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));

    internal IEnumerable<KeyValuePair<ZDOExtraData.Type, int>> ValueKeys()
    {
        foreach (int h in m_floats.Keys) yield return new KeyValuePair<ZDOExtraData.Type, int>(ZDOExtraData.Type.Float, h);
        foreach (int h in m_vec3.Keys) yield return new KeyValuePair<ZDOExtraData.Type, int>(ZDOExtraData.Type.Vec3, h);
        foreach (int h in m_quats.Keys) yield return new KeyValuePair<ZDOExtraData.Type, int>(ZDOExtraData.Type.Quat, h);
        foreach (int h in m_ints.Keys) yield return new KeyValuePair<ZDOExtraData.Type, int>(ZDOExtraData.Type.Int, h);
        foreach (int h in m_longs.Keys) yield return new KeyValuePair<ZDOExtraData.Type, int>(ZDOExtraData.Type.Long, h);
        foreach (int h in m_strings.Keys) yield return new KeyValuePair<ZDOExtraData.Type, int>(ZDOExtraData.Type.String, h);
        foreach (int h in m_byteArrays.Keys) yield return new KeyValuePair<ZDOExtraData.Type, int>(ZDOExtraData.Type.ByteArray, h);
    }

    // Enters every value of this ZDO into the static index (after load or when received from a peer).
    internal void IndexValues()
    {
        m_indexed = true;
        foreach (var pair in ValueKeys()) ZDOExtraData.Add(pair.Key, pair.Value, m_uid);
    }

    // ---- binary form (world save and network) ----
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(m_owner);
        pkg.Write(Persistent);
        pkg.Write(Distant);
        pkg.Write((byte)Type);
        pkg.Write(m_floats.Count);
        foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vec3.Count);
        foreach (var kv in m_vec3) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_quats.Count);
        foreach (var kv in m_quats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_ints.Count);
        foreach (var kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count);
        foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count);
        foreach (var kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_byteArrays.Count);
        foreach (var kv in m_byteArrays) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    // Replaces this ZDO's data with the package's (values are re-indexed by the caller when the ZDO is registered).
    public void Deserialize(ZPackage pkg)
    {
        if (m_indexed) ZDOExtraData.Release(this);
        m_floats.Clear(); m_vec3.Clear(); m_quats.Clear(); m_ints.Clear(); m_longs.Clear(); m_strings.Clear(); m_byteArrays.Clear();
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        m_owner = pkg.ReadLong();
        Persistent = pkg.ReadBool();
        Distant = pkg.ReadBool();
        Type = (ObjectType)pkg.ReadByte();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_floats[k] = pkg.ReadSingle(); }
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_vec3[k] = pkg.ReadVector3(); }
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_quats[k] = pkg.ReadQuaternion(); }
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_ints[k] = pkg.ReadInt(); }
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_longs[k] = pkg.ReadLong(); }
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_strings[k] = pkg.ReadString(); }
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); m_byteArrays[k] = pkg.ReadByteArray(); }
        if (m_indexed) IndexValues();
    }
}
