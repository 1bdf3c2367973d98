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

    public FileWriter(string path, Splatform.CloudStorageFileGrouping grouping, FileHelpers.FileHelperType fileType, FileHelpers.FileSource fileSource)
    {
        m_path = path;
        if (fileType == FileHelpers.FileHelperType.Json) m_json = new StreamWriter(m_stream);
        else m_binary = new BinaryWriter(m_stream);
    }

    // Writes PATH through PATH.new, keeping the previous file as PATH.old; false if PATH.new could not be written.
    internal static bool WriteReplacing(string path, Splatform.CloudStorageFileGrouping grouping, FileHelpers.FileSource fileSource, System.Action<BinaryWriter> write)
    {
        string newPath = path + ".new";
        var writer = new FileWriter(newPath, grouping, FileHelpers.FileHelperType.Binary, fileSource);
        write(writer.m_binary);
        writer.Finish();
        if (writer.Status != WriterStatus.Done) return false;
        FileHelpers.ReplaceOldFile(path, newPath, path + ".old", grouping, fileSource);
        return true;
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
