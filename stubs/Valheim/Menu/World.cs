// Stand-in for Valheim (the game): a world's identity (name, seed, uid, generator version) and its metadata file (.fwl).
using System;
using System.Collections.Generic;
using System.IO;

public partial class World
{
    public const int c_currentWorldGenVersion = 2;
    /// <summary>
    /// LoadWorld accepts only version 1 of this stub's own .fwl layout. A metadata file written by
    /// Valheim, which uses a different, higher-numbered layout, is logged as a failure and gives
    /// null here instead of a loaded world.
    /// </summary>
    const int c_metaVersion = 1;

    public string m_fileName = "";
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public List<string> m_startingGlobalKeys = new List<string>();
    public int m_worldGenVersion;
    public bool m_menu;
    public bool m_needsDB;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public uint m_saveNumber;

    // The seed the menu's "new world" field holds for the next world GetCreateWorld makes (null: random).
    internal static string s_newWorldSeed;
    static readonly System.Random s_seedRandom = new System.Random();

    public World()
    {
    }

    public World(string name, string seed)
    {
        m_name = name;
        m_fileName = name;
        m_seedName = seed ?? "";
        m_seed = m_seedName.Length == 0 ? 0 : m_seedName.GetStableHashCode();
        m_uid = name.GetStableHashCode() + Utils.GenerateUID();
        m_worldGenVersion = c_currentWorldGenVersion;
    }

    public static World GetMenuWorld()
    {
        return new World("menu", "") { m_menu = true };
    }

    public static string GenerateSeed()
    {
        const string chars = "abcdefghijklmnpqrstuvwxyzABCDEFGHIJKLMNPQRSTUVWXYZ023456789";
        char[] seed = new char[10];
        lock (s_seedRandom)
            for (int i = 0; i < seed.Length; i++) seed[i] = chars[s_seedRandom.Next(chars.Length)];
        return new string(seed);
    }

    // Loads the world with this name, or makes and saves a new one.
    public static World GetCreateWorld(string name, FileHelpers.FileSource source)
    {
        ZLog.Log("Get create world " + name);
        if (SaveSystem.TryGetSaveByName(name, SaveDataType.World, out SaveWithBackups save) && !save.IsDeleted)
        {
            World loaded = LoadWorld(save.PrimaryFile);
            if (loaded != null) return loaded;
        }
        ZLog.Log(" creating");
        string seed = s_newWorldSeed ?? GenerateSeed();
        s_newWorldSeed = null;
        World world = new World(name, seed) { m_fileSource = source };
        world.SaveWorldMetaData(DateTime.Now);
        SaveSystem.InvalidateCache(SaveDataType.World);
        return world;
    }

    public static bool HaveWorld(string name)
    {
        return SaveSystem.TryGetSaveByName(name, SaveDataType.World, out SaveWithBackups save) && !save.IsDeleted;
    }

    public static World LoadWorld(SaveFile saveFile)
    {
        try
        {
            byte[] data = FileHelpers.ReadAllBytes(saveFile.PathPrimary, saveFile.m_source);
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                int version = reader.ReadInt32();
                if (version != c_metaVersion) throw new InvalidDataException("unknown world file version " + version);
                World world = new World();
                world.m_name = reader.ReadString();
                world.m_seedName = reader.ReadString();
                world.m_seed = reader.ReadInt32();
                world.m_uid = reader.ReadInt64();
                world.m_worldGenVersion = reader.ReadInt32();
                int keys = reader.ReadInt32();
                for (int i = 0; i < keys; i++) world.m_startingGlobalKeys.Add(reader.ReadString());
                world.m_saveNumber = reader.ReadUInt32();
                reader.ReadInt64();
                world.m_fileName = saveFile.FileName;
                world.m_fileSource = saveFile.m_source;
                world.m_needsDB = FileHelpers.Exists(world.GetDBPath(), world.m_fileSource);
                return world;
            }
        }
        catch (Exception e)
        {
            ZLog.LogWarning("Failed to load world " + saveFile.PathPrimary + ": " + e.Message);
            return null;
        }
    }

    public static string GetWorldSavePath(FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto)
    {
        return SaveSystem.GetWorldsSaveRootPath(fileSource);
    }

    public string GetRootPath(FileHelpers.FileSource fileSource)
    {
        return GetWorldSavePath(fileSource).Replace('\\', '/').TrimEnd('/') + "/" + m_fileName;
    }

    public string GetMetaPath() => GetRootPath(m_fileSource) + ".fwl";

    public string GetDBPath() => GetRootPath(m_fileSource) + ".db";

    // Writes NAME.fwl next to the .db: through NAME.fwl.new, the previous one kept as NAME.fwl.old.
    public void SaveWorldMetaData(DateTime now)
    {
        if (m_menu) return;
        m_saveNumber = SaveSystem.NextSaveNumber();
        FileWriter.WriteReplacing(GetMetaPath(), Splatform.CloudStorageFileGrouping.Worlds, m_fileSource, w =>
        {
            w.Write(c_metaVersion);
            w.Write(m_name);
            w.Write(m_seedName);
            w.Write(m_seed);
            w.Write(m_uid);
            w.Write(m_worldGenVersion);
            w.Write(m_startingGlobalKeys.Count);
            foreach (string key in m_startingGlobalKeys) w.Write(key);
            w.Write(m_saveNumber);
            w.Write(now.Ticks);
        });
        SaveSystem.InvalidateCache(SaveDataType.World);
    }

    public void SaveWorldFWLData(DateTime now)
    {
        SaveWorldMetaData(now);
    }

    public override string ToString() => m_name + " (seed " + m_seedName + ")";
}
