// Stand-in for Valheim (the game): file access for saves, local and "cloud" (simulated by the cloud folders on disk).
using System.Collections.Generic;
using System.IO;

namespace Splatform
{
    // What a cloud file belongs to (the platform groups its quota by it).
    public enum CloudStorageFileGrouping
    {
        None,
        Characters,
        Worlds,
        Other
    }
}

public static partial class FileSourceHelper
{
    // Auto resolves to local saves here; Legacy and Cloud use the game's shared folder names.
    public static bool IsLocal(FileHelpers.FileSource source)
    {
        return source == FileHelpers.FileSource.Local || source == FileHelpers.FileSource.Auto;
    }
}

public static partial class FileHelpers
{
    public enum FileSource
    {
        Auto,
        Local,
        Legacy,
        Cloud
    }

    public enum FileHelperType
    {
        Binary,
        Json
    }

    // Whether the platform offers cloud storage (Steam Cloud): a client's menu turns it on, a dedicated server has none.
    public static bool m_cloudEnabled = false;

    public static bool Exists(string path, FileSource fileSource)
    {
        // The file source is ignored here, so every source is checked on the local disk path. The
        // game looks up Cloud files in the platform's cloud storage.
        return File.Exists(path);
    }

    public static byte[] ReadAllBytes(string path, FileSource fileSource)
    {
        return File.ReadAllBytes(path);
    }

    public static void Delete(string path, FileSource fileSource)
    {
        if (File.Exists(path)) File.Delete(path);
    }

    public static void DeleteDirectory(string path, FileSource fileSource)
    {
        if (Directory.Exists(path)) Directory.Delete(path, true);
    }

    // primary -> old (replacing any old one), then new -> primary.
    public static bool ReplaceOldFile(string primaryPath, string newPath, string oldPath, Splatform.CloudStorageFileGrouping grouping, FileSource fileSource)
    {
        if (!File.Exists(newPath)) return false;
        if (File.Exists(primaryPath))
        {
            if (File.Exists(oldPath)) File.Delete(oldPath);
            File.Move(primaryPath, oldPath);
        }
        File.Move(newPath, primaryPath);
        return true;
    }

    public static void Copy(string sourcePath, string destPath, FileSource fileSource, Splatform.CloudStorageFileGrouping grouping)
    {
        CopyFile(sourcePath, destPath);
    }

    public static void Copy(string sourcePath, FileSource sourceFileSource, string destPath, Splatform.CloudStorageFileGrouping grouping, FileSource destFileSource)
    {
        CopyFile(sourcePath, destPath);
    }

    public static void CopyDirectory(string sourcePath, FileSource sourceFileSource, string destPath, FileSource destFileSource, Splatform.CloudStorageFileGrouping grouping, List<string> excludedFileNames)
    {
        Directory.CreateDirectory(destPath);
        foreach (string file in Directory.GetFiles(sourcePath))
        {
            string name = Path.GetFileName(file);
            if (excludedFileNames != null && excludedFileNames.Contains(name)) continue;
            CopyFile(file, Path.Combine(destPath, name));
        }
        foreach (string dir in Directory.GetDirectories(sourcePath))
            CopyDirectory(dir, sourceFileSource, Path.Combine(destPath, Path.GetFileName(dir)), destFileSource, grouping, excludedFileNames);
    }

    public static bool CloudMove(string sourcePath, string destPath, Splatform.CloudStorageFileGrouping grouping)
    {
        if (!File.Exists(sourcePath)) return false;
        CreateParent(destPath);
        File.Move(sourcePath, destPath, true);
        return true;
    }

    public static bool FileCopyIntoCloud(string localPath, string cloudPath, Splatform.CloudStorageFileGrouping grouping)
    {
        if (!File.Exists(localPath)) return false;
        CopyFile(localPath, cloudPath);
        return true;
    }

    public static bool FileCopyOutFromCloud(string cloudPath, string localPath, bool deleteOnCloud)
    {
        if (!File.Exists(cloudPath)) return false;
        CopyFile(cloudPath, localPath);
        if (deleteOnCloud) File.Delete(cloudPath);
        return true;
    }

    public const int CloudChunkSize = 1 << 20;

    // Large cloud files are kept as numbered chunks in the save's chunk folder (see SaveFile.ChunkedDirectory).
    public static bool CloudFileWriteInChunks(string path, byte[] data, Splatform.CloudStorageFileGrouping grouping)
    {
        string dir = ChunkDirectoryFor(path);
        Directory.CreateDirectory(dir);
        string name = Path.GetFileName(path);
        foreach (string old in Directory.GetFiles(dir, name + ".*")) File.Delete(old);
        for (int i = 0, offset = 0; offset < data.Length || i == 0; i++, offset += CloudChunkSize)
        {
            int count = System.Math.Min(CloudChunkSize, data.Length - offset);
            byte[] chunk = new byte[count];
            System.Array.Copy(data, offset, chunk, 0, count);
            File.WriteAllBytes(Path.Combine(dir, name + "." + i), chunk);
        }
        return true;
    }

    internal static string ChunkDirectoryFor(string path)
    {
        string dir = Path.GetDirectoryName(path) ?? "";
        return Path.Combine(dir, Path.GetFileNameWithoutExtension(path) + ".chunks").Replace('\\', '/');
    }

    static void CopyFile(string sourcePath, string destPath)
    {
        CreateParent(destPath);
        File.Copy(sourcePath, destPath, true);
    }

    static void CreateParent(string path)
    {
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
    }
}
