// Stand-in for Valheim (the game): the id of a ZDO, the creating session's user id and a running number.
using System;

public partial struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    long m_userID;
    uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID => m_userID;
    public uint ID => m_id;

    public bool IsNone() => m_userID == 0L && m_id == 0u;

    public override string ToString() => m_userID + ":" + m_id;
    public override int GetHashCode() => m_userID.GetHashCode() ^ ((int)m_id * 486187739);
    public bool Equals(ZDOID other) => other.m_userID == m_userID && other.m_id == m_id;
    public override bool Equals(object other) => other is ZDOID o && Equals(o);
    public int CompareTo(ZDOID other) => m_userID != other.m_userID ? m_userID.CompareTo(other.m_userID) : m_id.CompareTo(other.m_id);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}
