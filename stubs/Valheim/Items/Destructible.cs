// Stand-in for Valheim (the game): Destructible, an object with health that breaks (and may leave something) when hit enough.
using UnityEngine;

public partial class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public int m_minToolTier;
    private ZNetView m_nview;
    private bool m_destroyed;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public void Damage(HitData hit)
    {
        if (!m_destroyed) ItemHelpers.SendDamage(m_nview, "RPC_Damage", hit, RPC_Damage);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        float damage = m_destroyed ? 0f : ItemHelpers.HitDamage(m_nview, m_health, m_minToolTier, hit);
        if (damage <= 0f) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hit);
    }

    public void Destroy(HitData hit = null)
    {
        if (m_destroyed || m_nview == null || !m_nview.IsValid()) return;
        m_destroyed = true;
        // The game's Destroy also plays the object's destroyed effects and can spawn a replacement
        // object; this stub only empties a Container on the object and removes it through the
        // network view.
        Container container = GetComponent<Container>();
        if (container != null) container.DropAllItems();
        ZLog.Log("Destructible: " + ItemHelpers.PrefabName(gameObject.name) + " destroyed");
        ItemHelpers.DestroyNetworked(this, m_nview);
    }
}
