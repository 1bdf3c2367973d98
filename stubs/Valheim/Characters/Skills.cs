// Stand-in for Valheim (the game): Skills, a player's skill levels (level cap 100, the constant Muckheim's SkillCap replaces).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Ride = 110, All = 999
    }

    [Serializable]
    public partial class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public float m_increseStep = 1f;
    }

    public partial class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info)
        {
            m_info = info;
        }

        // Adds experience; a full accumulator gives the next level, up to the cap of 100.
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            // Experience here is just the step times the factor. The game's skill also multiplies
            // it by the world's skill-gain rate, which this stub leaves out.
            m_accumulator += m_info.m_increseStep * factor;
            float requirement = GetNextLevelRequirement();
            if (m_accumulator < requirement) return false;
            m_level += 1f;
            m_level = Mathf.Clamp(m_level, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }

        private float GetNextLevelRequirement()
        {
            return Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
        }

        // Progress toward the next level (0 at the cap).
        public float GetLevelPercentage()
        {
            if (m_level >= 100f) return 0f;
            return Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public float m_DeathLowerFactor = 0.05f;

    private Dictionary<SkillType, Skill> m_skillData;
    private Player m_player;

    protected virtual void Awake()
    {
        m_player = GetComponent<Player>();
        m_skillData = new Dictionary<SkillType, Skill>();
    }

    private Dictionary<SkillType, Skill> Data => m_skillData ??= new Dictionary<SkillType, Skill>();

    public void Save(ZPackage pkg)
    {
        pkg.Write(2);
        pkg.Write(Data.Count);
        foreach (KeyValuePair<SkillType, Skill> pair in Data)
        {
            pkg.Write((int)pair.Key);
            pkg.Write(pair.Value.m_level);
            pkg.Write(pair.Value.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        Data.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            SkillType type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            float accumulator = version >= 2 ? pkg.ReadSingle() : 0f;
            if (!IsSkillValid(type)) continue;
            Skill skill = GetSkill(type);
            skill.m_level = level;
            skill.m_accumulator = accumulator;
        }
    }

    public bool IsSkillValid(SkillType type) => type != SkillType.None && type != SkillType.All && Enum.IsDefined(typeof(SkillType), type);

    private SkillDef GetSkillDef(SkillType type)
    {
        foreach (SkillDef def in m_skills)
            if (def != null && def.m_skill == type) return def;
        return null;
    }

    internal Skill GetSkill(SkillType skillType)
    {
        if (Data.TryGetValue(skillType, out Skill skill)) return skill;
        skill = new Skill(GetSkillDef(skillType) ?? new SkillDef { m_skill = skillType });
        Data.Add(skillType, skill);
        return skill;
    }

    public float GetSkillLevel(SkillType skillType)
    {
        if (skillType == SkillType.None) return 0f;
        return GetSkill(skillType).m_level;
    }

    public float GetSkillFactor(SkillType skillType)
    {
        if (skillType == SkillType.None) return 0f;
        return Mathf.Clamp01(GetSkillLevel(skillType) / 100f);
    }

    // A roll around the skill factor: level 0 rolls 0.25..0.55, level 100 rolls 0.85..1.
    public float GetRandomSkillFactor(SkillType skillType)
    {
        float center = Mathf.Lerp(0.4f, 1f, GetSkillFactor(skillType));
        return Mathf.Lerp(Mathf.Clamp01(center - 0.15f), Mathf.Clamp01(center + 0.15f), UnityEngine.Random.value);
    }

    public void GetRandomSkillRange(out float min, out float max, SkillType skillType)
    {
        float center = Mathf.Lerp(0.4f, 1f, GetSkillFactor(skillType));
        min = Mathf.Clamp01(center - 0.15f);
        max = Mathf.Clamp01(center + 0.15f);
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        float before = skill.m_level;
        if (!skill.Raise(factor)) return;
        if (m_player == null) return;
        m_player.OnSkillLevelup(skillType, skill.m_level);
        MessageHud.MessageType type = (int)before == 0 ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft;
        m_player.Message(type, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + (int)skill.m_level, 0, skill.m_info.m_icon);
    }

    // The `raiseskill` console command: adds levels directly, clamped to the cap of 100.
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
        {
            if (!IsSkillValid(type) || !string.Equals(type.ToString(), name, StringComparison.OrdinalIgnoreCase)) continue;
            Skill skill = GetSkill(type);
            skill.m_level += value;
            skill.m_level = Mathf.Clamp(skill.m_level, 0f, 100f);
            if (showMessage && m_player != null)
                m_player.Message(MessageHud.MessageType.TopLeft, "Skill increased " + type + ": " + (int)skill.m_level, 0, skill.m_info.m_icon);
            if (global::Console.instance != null)
                global::Console.instance.AddString("Skill " + type + " = " + skill.m_level.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return;
        }
        if (global::Console.instance != null) global::Console.instance.AddString("Skill not found " + name);
    }

    // Dying costs a share of every skill level.
    public void OnDeath()
    {
        // The share lost is m_DeathLowerFactor alone. The game scales it by the world's skill-loss
        // rate, which this stub does not.
        LowerAllSkills(m_DeathLowerFactor);
    }

    public void LowerAllSkills(float factor)
    {
        foreach (Skill skill in Data.Values)
        {
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
    }

    public void Clear() => Data.Clear();
}
