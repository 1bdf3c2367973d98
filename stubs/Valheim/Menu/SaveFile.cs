// Stand-in for Valheim (the game): one save on disk (a world's .fwl with its .db, or a character's .fch) and its side files.
using System.Collections.Generic;
using System.IO;

public enum SaveDataType
{
    World,
    Character
}

public partial class SaveFile
{
    public string PathPrimary;
    public string[] PathsAssociated;
    public FileHelpers.FileSource m_source;
    public SaveDataType m_dataType;

    public SaveFile(string pathPrimary, FileHelpers.FileSource source, SaveDataType dataType)
    {
        PathPrimary = pathPrimary.Replace('\\', '/');
        m_source = source;
        m_dataType = dataType;
        List<string> associated = new List<string>();
        string basePath = BasePath;
        string[] candidates = dataType == SaveDataType.World
            ? new[] { PathPrimary + ".old", PathPrimary + ".new", basePath + ".db", basePath + ".db.old", basePath + ".db.new" }
            : new[] { PathPrimary + ".old", PathPrimary + ".new" };
        foreach (string candidate in candidates)
            if (File.Exists(candidate)) associated.Add(candidate);
        PathsAssociated = associated.ToArray();
    }

    // The path without the extension: FOLDER/NAME.
    string BasePath => PathPrimary.Substring(0, PathPrimary.Length - Path.GetExtension(PathPrimary).Length);

    public string FileName => Path.GetFileNameWithoutExtension(PathPrimary);

    public string[] AllPaths
    {
        get
        {
            string[] all = new string[PathsAssociated.Length + 1];
            all[0] = PathPrimary;
            PathsAssociated.CopyTo(all, 1);
            return all;
        }
    }

    public string ChunkedDirectory => FileHelpers.ChunkDirectoryFor(PathPrimary);

    public bool IsChunked => Directory.Exists(ChunkedDirectory);

    public bool Exists => File.Exists(PathPrimary);

    public long Size
    {
        get
        {
            long size = 0;
            foreach (string path in AllPaths)
                if (File.Exists(path)) size += new FileInfo(path).Length;
            return size;
        }
    }

    public override string ToString() => PathPrimary;
}

public partial class SaveWithBackups
{
    public string m_name;
    public SaveDataType m_dataType;
    public SaveFile PrimaryFile;
    public List<SaveFile> BackupFiles = new List<SaveFile>();

    public SaveWithBackups(string name, SaveDataType dataType)
    {
        m_name = name;
        m_dataType = dataType;
    }

    public SaveFile[] AllFiles
    {
        get
        {
            List<SaveFile> all = new List<SaveFile>();
            if (PrimaryFile != null) all.Add(PrimaryFile);
            all.AddRange(BackupFiles);
            return all.ToArray();
        }
    }

    public bool IsDeleted => PrimaryFile == null || !PrimaryFile.Exists;
}
