// Stand-in for Valheim (the game): small helpers, the save-data root among them.
using System;
using UnityEngine;

public static partial class Utils
{
    // Set by the game's -savedir argument; null means the persistent data path.
    private static string m_saveDataOverride = null;
    static readonly System.Random s_uidRandom = new System.Random();

    public static string persistantDataPath => Application.persistentDataPath;

    // Every source keeps its folders under the same root here: cloud storage is simulated by the
    // game's cloud folder names (worlds, characters) beside the local ones (worlds_local, characters_local).
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource)
    {
        string root = m_saveDataOverride ?? persistantDataPath;
        return root.Replace('\\', '/').TrimEnd('/');
    }

    public static void SetSaveDataPath(string path)
    {
        m_saveDataOverride = path;
    }

    public static long GenerateUID()
    {
        lock (s_uidRandom)
        {
            long high = s_uidRandom.Next(1, int.MaxValue);
            return (high << 20) ^ s_uidRandom.Next(0, 1 << 20) ^ DateTime.Now.Ticks % 1000003;
        }
    }

    public static Camera GetMainCamera() => Camera.main;

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }
}
