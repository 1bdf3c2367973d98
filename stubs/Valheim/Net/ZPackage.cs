// Stand-in for Valheim (the game): a binary package of values, written and read back in the same order.
using System.IO;
using System.Text;
using UnityEngine;

public partial class ZPackage
{
    MemoryStream m_stream = new MemoryStream();
    BinaryWriter m_writer;
    BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    public ZPackage(string base64String) : this()
    {
        if (!string.IsNullOrEmpty(base64String)) Load(System.Convert.FromBase64String(base64String));
    }

    public void Load(byte[] data)
    {
        Clear();
        m_writer.Write(data);
        m_stream.Position = 0L;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }

    public void Write(ZPackage pkg)
    {
        byte[] array = pkg.GetArray();
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(byte data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public short ReadShort() => m_reader.ReadInt16();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        float w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    public ZPackage ReadPackage()
    {
        int count = m_reader.ReadInt32();
        return new ZPackage(m_reader.ReadBytes(count));
    }

    public byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        return m_reader.ReadBytes(count);
    }

    public byte[] ReadByteArray(int num) => m_reader.ReadBytes(num);

    public string GetBase64() => System.Convert.ToBase64String(GetArray());

    public byte[] GetArray()
    {
        m_writer.Flush();
        m_stream.Flush();
        return m_stream.ToArray();
    }

    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size()
    {
        m_writer.Flush();
        m_stream.Flush();
        return (int)m_stream.Length;
    }
}
