// Stand-in for Valheim (the game): HitData, one hit's damage, direction and attacker.
using UnityEngine;

public partial class HitData
{
    public enum HitType { Undefined, PlayerHit, Self }

    public partial struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        // As in the game, chop and pickaxe damage only count against trees, rocks and buildings.
        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_damage); pkg.Write(m_blunt); pkg.Write(m_slash); pkg.Write(m_pierce); pkg.Write(m_chop);
            pkg.Write(m_pickaxe); pkg.Write(m_fire); pkg.Write(m_frost); pkg.Write(m_lightning); pkg.Write(m_poison);
            pkg.Write(m_spirit);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_damage = pkg.ReadSingle(); m_blunt = pkg.ReadSingle(); m_slash = pkg.ReadSingle(); m_pierce = pkg.ReadSingle();
            m_chop = pkg.ReadSingle(); m_pickaxe = pkg.ReadSingle(); m_fire = pkg.ReadSingle(); m_frost = pkg.ReadSingle();
            m_lightning = pkg.ReadSingle(); m_poison = pkg.ReadSingle(); m_spirit = pkg.ReadSingle();
        }
    }

    /// <summary>
    /// The game's HitData also carries push force, stagger, backstab and block settings. This one
    /// holds only these fields, and only they are serialized.
    /// </summary>
    public DamageTypes m_damage;
    public short m_toolTier;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public HitType m_hitType;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public void Serialize(ZPackage pkg)
    {
        m_damage.Serialize(pkg);
        pkg.Write(m_toolTier);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_attacker);
        pkg.Write((int)m_skill);
        pkg.Write((int)m_hitType);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage.Deserialize(pkg);
        m_toolTier = pkg.ReadShort();
        m_point = pkg.ReadVector3();
        m_dir = pkg.ReadVector3();
        m_attacker = pkg.ReadZDOID();
        m_skill = (Skills.SkillType)pkg.ReadInt();
        m_hitType = (HitType)pkg.ReadInt();
    }

    public override string ToString() => "HitData(" + GetTotalDamage() + " damage)";
}
