// Stand-in for Valheim (the game): the static index of which ZDOs hold a value under a given key hash, per value type.
using System.Collections.Generic;

public static partial class ZDOExtraData
{
    public enum Type
    {
        Float,
        Vec3,
        Quat,
        Int,
        Long,
        String,
        ByteArray
    }

    static readonly Dictionary<int, HashSet<ZDOID>>[] s_index = NewIndex();

    static Dictionary<int, HashSet<ZDOID>>[] NewIndex()
    {
        var index = new Dictionary<int, HashSet<ZDOID>>[7];
        for (int i = 0; i < index.Length; i++) index[i] = new Dictionary<int, HashSet<ZDOID>>();
        return index;
    }

    // Every ZDO that currently holds a value of this type under this hash (a fresh list, safe to modify the ZDOs while iterating).
    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash)
    {
        var result = new List<ZDOID>();
        if (s_index[(int)type].TryGetValue(hash, out HashSet<ZDOID> ids)) result.AddRange(ids);
        return result;
    }

    internal static void Add(Type type, int hash, ZDOID id)
    {
        Dictionary<int, HashSet<ZDOID>> byHash = s_index[(int)type];
        if (!byHash.TryGetValue(hash, out HashSet<ZDOID> ids))
        {
            ids = new HashSet<ZDOID>();
            byHash[hash] = ids;
        }
        ids.Add(id);
    }

    internal static void Remove(Type type, int hash, ZDOID id)
    {
        if (s_index[(int)type].TryGetValue(hash, out HashSet<ZDOID> ids))
        {
            ids.Remove(id);
            if (ids.Count == 0) s_index[(int)type].Remove(hash);
        }
    }

    // Drops every entry of this ZDO (it was destroyed).
    internal static void Release(ZDO zdo)
    {
        foreach (var pair in zdo.ValueKeys()) Remove(pair.Key, pair.Value, zdo.m_uid);
    }

    // A new world session starts with an empty index.
    public static void Reset()
    {
        foreach (Dictionary<int, HashSet<ZDOID>> byHash in s_index) byHash.Clear();
    }
}
