// Stand-in for Valheim (the game): Character, the base of every creature and player (health, level, death, teleport).
using UnityEngine;

public partial class Character : MonoBehaviour, Hoverable, IDestructible
{
    public string m_name = "";
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public float m_runSpeed = 4f;
    public bool m_canSwim = true;

    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected int m_level = 1;
    protected HitData m_lastHit;

    // Teleport state: the game moves the character after a short delay (and, far away, once the area is loaded).
    protected bool m_teleporting;
    protected bool m_distantTeleport;
    protected float m_teleportTimer;
    protected Vector3 m_teleportTargetPos;
    protected Quaternion m_teleportTargetRot;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
        m_nview.Register<ZPackage>("RPC_Damage", (sender, pkg) =>
        {
            HitData hit = new HitData();
            hit.Deserialize(ref pkg);
            RPC_Damage(sender, hit);
        });
        if (!IsPlayer() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, -1f) < 0f)
            SetupMaxHealth();
    }

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        UpdateTeleport(dt);
        if (m_nview != null && m_nview.IsOwner()) m_seman.Update(dt);
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public virtual bool IsPlayer() => false;

    public bool IsBoss() => m_boss;

    public virtual bool IsTamed()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    }

    public void SetTamed(bool tamed)
    {
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public virtual bool IsDead()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_dead);
    }

    public SEMan GetSEMan() => m_seman;

    public virtual Skills GetSkills() => null;

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    // ---- level and health (all kept in the ZDO so every peer sees the same values) ----

    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetupMaxHealth();
    }

    // A creature's health grows with its level (one star = level 2 = twice the health).
    protected virtual void SetupMaxHealth()
    {
        SetMaxHealth(m_health * GetLevel());
    }

    public void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetMaxHealth()
    {
        if (m_nview == null || !m_nview.IsValid()) return m_health;
        return m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health);
    }

    public float GetHealth()
    {
        if (m_nview == null || !m_nview.IsValid()) return GetMaxHealth();
        return m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
    }

    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (health < 0f) health = 0f;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
    }

    // ---- damage and death ----

    // The hit goes to the character's owner (here at once when this peer owns it).
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit == null) return;
        if (m_nview.IsOwner())
        {
            RPC_Damage(0L, hit);
            return;
        }
        ZPackage pkg = new ZPackage();
        hit.Serialize(pkg);
        m_nview.InvokeRPC("RPC_Damage", pkg);
    }

    protected void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || GetHealth() <= 0f || IsDead() || IsTeleporting()) return;
        // The summed damage comes off health unchanged, unlike the game, which first applies the
        // target's resistances, armor and blocking.
        ApplyDamage(hit, hit.GetTotalDamage());
    }

    protected virtual void ApplyDamage(HitData hit, float damage)
    {
        if (damage <= 0f) return;
        m_lastHit = hit;
        SetHealth(GetHealth() - damage);
        if (GetHealth() <= 0f && !IsDead()) OnDeath();
    }

    // A creature dies: a kill by the local player counts toward its achievement stat, a boss sets its defeat key and
    // reports its achievement, then the object (and its ZDO) is removed.
    public virtual void OnDeath()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        if (m_lastHit != null && Player.m_localPlayer != null && m_lastHit.m_attacker == Player.m_localPlayer.GetZDOID())
            Achievements.AchievementStatIncrementEvent("EnemyKills");
        if (IsBoss()) Achievements.AchievementEvent(m_defeatSetGlobalKey);
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null)
            ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        // No death effects, ragdoll or loot drop come before the removal here, unlike the game.
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    // ---- place ----

    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public bool InInterior() => InInterior(transform.position);

    public static bool InInterior(Vector3 position) => position.y > 3000f;

    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    protected void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < 2f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        if (m_distantTeleport && m_teleportTimer < 8f && ZNetScene.instance != null && !ZNetScene.instance.IsAreaReady(m_teleportTargetPos))
            return;
        m_teleporting = false;
    }

    // ---- messages and hover ----

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public virtual string GetHoverText() => ItemHelpers.Localize(m_name);
}
