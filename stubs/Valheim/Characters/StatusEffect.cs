// Stand-in for Valheim (the game): StatusEffect (a timed effect such as a forsaken power) and SEMan, a character's active effects.
using System.Collections.Generic;
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public float m_ttl;
    public float m_cooldown;

    protected Character m_character;
    protected float m_time;
    private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public StatusEffect Clone()
    {
        StatusEffect clone = (StatusEffect)MemberwiseClone();
        clone.m_character = null;
        clone.m_time = 0f;
        return clone;
    }

    /// <summary>
    /// Only the start message is shown here; in the game, Setup also plays the effect's start
    /// effects.
    /// </summary>
    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage)) character.Message(m_startMessageType, m_startMessage);
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public float GetRemaningTime() => m_ttl - m_time;

    public void ResetTime() => m_time = 0f;
}

public partial class SEMan
{
    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    // Looks the effect up in the ObjectDB by the hash of its name.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (nameHash == 0 || ObjectDB.instance == null) return null;
        StatusEffect effect = ObjectDB.instance.GetStatusEffect(nameHash);
        return effect != null ? AddStatusEffect(effect, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect clone = statusEffect.Clone();
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        return clone;
    }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect effect = m_statusEffects[i];
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) m_statusEffects.RemoveAt(i);
        }
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_statusEffects)
            if (effect.NameHash() == nameHash) return effect;
        return null;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void RemoveAllStatusEffects(bool quiet = false) => m_statusEffects.Clear();
}
