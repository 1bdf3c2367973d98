// Stand-in for Valheim (the game): writes a save file (binary or JSON text) and puts it on disk at Finish.
using System.IO;

public partial class FileWriter
{
    public enum WriterStatus
    {
        Writing,
        Done,
        Failed
    }

    public BinaryWriter m_binary;
    public StreamWriter m_json;
    public WriterStatus Status = WriterStatus.Writing;
    readonly MemoryStream m_stream = new MemoryStream();
    readonly string m_path;
    readonly FileHelpers.FileSource m_fileSource;

    public FileWriter(string path, FileHelpers.FileHelperType fileType = FileHelpers.FileHelperType.Binary, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto)
        : this(path, Splatform.CloudStorageFileGrouping.Other, fileType, fileSource)
    {
    }

    public FileWriter(string path, Splatform.CloudStorageFileGrouping grouping, FileHelpers.FileHelperType fileType, FileHelpers.FileSource fileSource)
    {
        m_path = path;
        m_fileSource = fileSource;
        if (fileType == FileHelpers.FileHelperType.Json) m_json = new StreamWriter(m_stream);
        else m_binary = new BinaryWriter(m_stream);
    }

    public void Finish()
    {
        m_binary?.Flush();
        m_json?.Flush();
        try
        {
            string dir = System.IO.Path.GetDirectoryName(m_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(m_path, m_stream.ToArray());
            Status = WriterStatus.Done;
        }
        catch (IOException e)
        {
            Status = WriterStatus.Failed;
            ZLog.LogError("Failed to write " + m_path + ": " + e.Message);
        }
    }
}
