// Stand-in for Valheim (the game): a character file (.fch): name, player id, per-world points and the player's saved data.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class PlayerProfile
{
    /// <summary>
    /// Load accepts only version 1 of this stub's own layout, and Save writes only that layout.
    /// Valheim's character files use their own, higher-numbered layout, so Load returns false for a
    /// file the game made, where the game itself would read it.
    /// </summary>
    const int c_version = 1;

    // What the profile keeps per world (by world uid), as the game does.
    public class WorldPlayerData
    {
        public bool m_haveLogoutPoint;
        public Vector3 m_logoutPoint;
        public bool m_haveDeathPoint;
        public Vector3 m_deathPoint;
        public bool m_haveCustomSpawnPoint;
        public Vector3 m_spawnPoint;
    }

    public string m_filename = "";
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    string m_playerName = "";
    long m_playerID;
    byte[] m_playerData;
    readonly Dictionary<long, WorldPlayerData> m_worldData = new Dictionary<long, WorldPlayerData>();

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto)
    {
        m_filename = filename ?? "";
        m_fileSource = fileSource == FileHelpers.FileSource.Auto ? FileHelpers.FileSource.Local : fileSource;
        m_playerName = m_filename;
        m_playerID = Utils.GenerateUID();
    }

    // The file name the game gives a new character: its name in lower case, letters, digits and '_' only.
    public static string FileNameFor(string characterName)
    {
        System.Text.StringBuilder name = new System.Text.StringBuilder();
        foreach (char c in characterName.ToLowerInvariant())
            if (char.IsLetterOrDigit(c) || c == '_') name.Append(c);
        return name.Length > 0 ? name.ToString() : "player";
    }

    public string GetName() => m_playerName;

    public void SetName(string name)
    {
        m_playerName = name;
    }

    public long GetPlayerID() => m_playerID;

    public string GetFilename() => m_filename;

    public string GetPath() => SaveSystem.GetCharacterPath(m_fileSource, m_filename);

    public bool HasPlayerData => m_playerData != null && m_playerData.Length > 0;

    // The player object's own data (skills, inventory, custom data, ...), as Player.Save writes it.
    public void SavePlayerData(Player player)
    {
        ZPackage pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, GetName());
        if (HasPlayerData) player.Load(new ZPackage(m_playerData));
        else player.GiveDefaultItems();
    }

    WorldPlayerData GetWorldData(long worldUID)
    {
        if (!m_worldData.TryGetValue(worldUID, out WorldPlayerData data))
        {
            data = new WorldPlayerData();
            m_worldData[worldUID] = data;
        }
        return data;
    }

    static long CurrentWorld() => ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;

    public bool HaveLogoutPoint() => GetWorldData(CurrentWorld()).m_haveLogoutPoint;

    public Vector3 GetLogoutPoint() => GetWorldData(CurrentWorld()).m_logoutPoint;

    public void SetLogoutPoint(Vector3 point)
    {
        WorldPlayerData data = GetWorldData(CurrentWorld());
        data.m_haveLogoutPoint = true;
        data.m_logoutPoint = point;
    }

    public void ClearLoguoutPoint()
    {
        GetWorldData(CurrentWorld()).m_haveLogoutPoint = false;
    }

    public bool HaveCustomSpawnPoint() => GetWorldData(CurrentWorld()).m_haveCustomSpawnPoint;

    public Vector3 GetCustomSpawnPoint() => GetWorldData(CurrentWorld()).m_spawnPoint;

    // Writes FOLDER/NAME.fch through NAME.fch.new, keeping the previous file as NAME.fch.old.
    public bool Save()
    {
        if (string.IsNullOrEmpty(m_filename)) return false;
        bool written = FileWriter.WriteReplacing(GetPath(), Splatform.CloudStorageFileGrouping.Characters, m_fileSource, w =>
        {
            w.Write(c_version);
            w.Write(m_playerName);
            w.Write(m_playerID);
            w.Write(m_worldData.Count);
            foreach (KeyValuePair<long, WorldPlayerData> entry in m_worldData)
            {
                w.Write(entry.Key);
                WritePoint(w, entry.Value.m_haveLogoutPoint, entry.Value.m_logoutPoint);
                WritePoint(w, entry.Value.m_haveDeathPoint, entry.Value.m_deathPoint);
                WritePoint(w, entry.Value.m_haveCustomSpawnPoint, entry.Value.m_spawnPoint);
            }
            byte[] data = m_playerData ?? Array.Empty<byte>();
            w.Write(data.Length);
            w.Write(data);
        });
        if (!written) return false;
        SaveSystem.InvalidateCache(SaveDataType.Character);
        return true;
    }

    public bool Load()
    {
        string path = GetPath();
        if (!FileHelpers.Exists(path, m_fileSource))
        {
            if (!FileHelpers.Exists(path + ".old", m_fileSource)) return false;
            path += ".old";
        }
        try
        {
            byte[] bytes = FileHelpers.ReadAllBytes(path, m_fileSource);
            using (BinaryReader r = new BinaryReader(new MemoryStream(bytes)))
            {
                int version = r.ReadInt32();
                if (version != c_version) throw new InvalidDataException("unknown character file version " + version);
                m_playerName = r.ReadString();
                m_playerID = r.ReadInt64();
                m_worldData.Clear();
                int worlds = r.ReadInt32();
                for (int i = 0; i < worlds; i++)
                {
                    WorldPlayerData data = new WorldPlayerData();
                    long uid = r.ReadInt64();
                    data.m_haveLogoutPoint = ReadPoint(r, out data.m_logoutPoint);
                    data.m_haveDeathPoint = ReadPoint(r, out data.m_deathPoint);
                    data.m_haveCustomSpawnPoint = ReadPoint(r, out data.m_spawnPoint);
                    m_worldData[uid] = data;
                }
                int length = r.ReadInt32();
                m_playerData = r.ReadBytes(length);
            }
            return true;
        }
        catch (Exception e)
        {
            ZLog.LogWarning("Failed to load character " + path + ": " + e.Message);
            return false;
        }
    }

    static void WritePoint(BinaryWriter w, bool have, Vector3 p)
    {
        w.Write(have);
        w.Write(p.x);
        w.Write(p.y);
        w.Write(p.z);
    }

    static bool ReadPoint(BinaryReader r, out Vector3 p)
    {
        bool have = r.ReadBoolean();
        p = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        return have;
    }

    // Every character save on disk (local and cloud).
    public static List<PlayerProfile> GetAllPlayerProfiles()
    {
        List<PlayerProfile> profiles = new List<PlayerProfile>();
        foreach (SaveWithBackups save in SaveSystem.GetSavesByType(SaveDataType.Character))
        {
            if (save.IsDeleted) continue;
            PlayerProfile profile = new PlayerProfile(save.PrimaryFile.FileName, save.PrimaryFile.m_source);
            if (profile.Load()) profiles.Add(profile);
        }
        return profiles;
    }
}
