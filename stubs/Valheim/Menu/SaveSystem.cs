// Stand-in for Valheim (the game): where worlds and characters are saved, and listing/moving/deleting those saves.
using System;
using System.Collections.Generic;
using System.IO;

public static partial class SaveSystem
{
    public const string BackupMarker = "_backup_";
    static readonly Dictionary<SaveDataType, List<SaveWithBackups>> s_cache = new Dictionary<SaveDataType, List<SaveWithBackups>>();
    static uint s_saveNumber;

    public static string GetWorldsSaveRootPath(FileHelpers.FileSource fileSource)
    {
        return Utils.GetSaveDataPath(fileSource) + (FileSourceHelper.IsLocal(fileSource) ? "/worlds_local" : "/worlds");
    }

    public static string GetCharacterFolderPath(FileHelpers.FileSource fileSource)
    {
        return Utils.GetSaveDataPath(fileSource) + (FileSourceHelper.IsLocal(fileSource) ? "/characters_local/" : "/characters/");
    }

    public static string GetSavePath(SaveDataType dataType, FileHelpers.FileSource source)
    {
        string path = dataType == SaveDataType.World ? GetWorldsSaveRootPath(source) : GetCharacterFolderPath(source);
        return path.Replace('\\', '/').TrimEnd('/');
    }

    public static string GetCharacterPath(FileHelpers.FileSource fileSource, string characterName)
    {
        return GetCharacterFolderPath(fileSource).Replace('\\', '/').TrimEnd('/') + "/" + characterName + ".fch";
    }

    public static void SetSaveNumber(uint saveNumber)
    {
        s_saveNumber = saveNumber;
    }

    internal static uint NextSaveNumber() => ++s_saveNumber;

    public static void InvalidateCache(SaveDataType dataType)
    {
        s_cache.Remove(dataType);
    }

    // Every save of a type, local first, then cloud; backups (NAME_backup_*) are grouped with their save.
    public static List<SaveWithBackups> GetSavesByType(SaveDataType dataType)
    {
        if (s_cache.TryGetValue(dataType, out List<SaveWithBackups> cached)) return cached;
        List<SaveWithBackups> saves = new List<SaveWithBackups>();
        string extension = dataType == SaveDataType.World ? ".fwl" : ".fch";
        foreach (FileHelpers.FileSource source in new[] { FileHelpers.FileSource.Local, FileHelpers.FileSource.Cloud })
        {
            string folder = GetSavePath(dataType, source);
            if (!Directory.Exists(folder)) continue;
            string[] files = Directory.GetFiles(folder);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                if (!file.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) continue;
                string name = Path.GetFileNameWithoutExtension(file);
                int marker = name.IndexOf(BackupMarker, StringComparison.Ordinal);
                bool backup = marker > 0;
                if (backup) name = name.Substring(0, marker);
                SaveWithBackups save = saves.Find(s => s.m_name == name && (s.PrimaryFile == null || s.PrimaryFile.m_source == source));
                if (save == null)
                {
                    save = new SaveWithBackups(name, dataType);
                    saves.Add(save);
                }
                SaveFile saveFile = new SaveFile(file, source, dataType);
                if (backup) save.BackupFiles.Add(saveFile);
                else save.PrimaryFile = saveFile;
            }
        }
        saves.RemoveAll(s => s.PrimaryFile == null && s.BackupFiles.Count == 0);
        s_cache[dataType] = saves;
        return saves;
    }

    public static List<World> GetWorldList()
    {
        List<World> worlds = new List<World>();
        foreach (SaveWithBackups save in GetSavesByType(SaveDataType.World))
        {
            if (save.IsDeleted) continue;
            World world = World.LoadWorld(save.PrimaryFile);
            if (world != null) worlds.Add(world);
        }
        return worlds;
    }

    public static bool TryGetSaveByName(string name, SaveDataType dataType, out SaveWithBackups save)
    {
        foreach (SaveWithBackups candidate in GetSavesByType(dataType))
        {
            if (string.Equals(candidate.m_name, name, StringComparison.OrdinalIgnoreCase))
            {
                save = candidate;
                return true;
            }
        }
        save = null;
        return false;
    }

    public static bool Delete(SaveFile file)
    {
        foreach (string path in file.AllPaths)
            FileHelpers.Delete(path, file.m_source);
        if (file.IsChunked) FileHelpers.DeleteDirectory(file.ChunkedDirectory, file.m_source);
        InvalidateCache(file.m_dataType);
        foreach (string path in file.AllPaths)
            if (File.Exists(path)) return false;
        return true;
    }

    // Copies every file of the save under newName into the destination source's folder.
    public static bool Copy(SaveFile file, string newName, FileHelpers.FileSource destination)
    {
        string destFolder = GetSavePath(file.m_dataType, destination);
        string oldName = file.FileName;
        foreach (string path in file.AllPaths)
        {
            if (!File.Exists(path)) continue;
            string fileName = Path.GetFileName(path);
            string dest = destFolder + "/" + newName + fileName.Substring(oldName.Length);
            FileHelpers.Copy(path, file.m_source, dest, Grouping(file.m_dataType), destination);
        }
        InvalidateCache(file.m_dataType);
        return true;
    }

    public static bool CopyDirectory(SaveFile file, string newName, FileHelpers.FileSource destination)
    {
        if (!file.IsChunked) return false;
        string dest = GetSavePath(file.m_dataType, destination) + "/" + newName + ".chunks";
        FileHelpers.CopyDirectory(file.ChunkedDirectory, file.m_source, dest, destination, Grouping(file.m_dataType), null);
        return true;
    }

    public static bool Rename(SaveFile file, string newName)
    {
        if (!Copy(file, newName, file.m_source)) return false;
        foreach (string path in file.AllPaths)
            FileHelpers.Delete(path, file.m_source);
        InvalidateCache(file.m_dataType);
        return true;
    }

    public static bool RenameDirectory(SaveFile file, string newName)
    {
        if (!CopyDirectory(file, newName, file.m_source)) return false;
        FileHelpers.DeleteDirectory(file.ChunkedDirectory, file.m_source);
        return true;
    }

    // Moves a save between local and cloud storage.
    public static bool MoveSource(SaveFile file, bool isBackup, FileHelpers.FileSource destination, out bool cloudQuotaExceeded)
    {
        // Here cloudQuotaExceeded is always false and isBackup is ignored. Valheim, by contrast,
        // checks the cloud storage quota before it moves a save to the cloud.
        cloudQuotaExceeded = false;
        if (file.m_source == destination) return false;
        if (!Copy(file, file.FileName, destination)) return false;
        if (file.IsChunked) CopyDirectory(file, file.FileName, destination);
        return Delete(file);
    }

    internal static Splatform.CloudStorageFileGrouping Grouping(SaveDataType dataType)
    {
        return dataType == SaveDataType.World ? Splatform.CloudStorageFileGrouping.Worlds : Splatform.CloudStorageFileGrouping.Characters;
    }
}
