// Stand-in for Valheim (the game): Destructible, an object with health that breaks (and may leave something) when hit enough.
using System;
using UnityEngine;

public partial class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    public Action m_onDestroyed;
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
        if (m_destroyed || m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) RPC_Damage(ZDOMan.GetSessionID(), hit);
        else m_nview.InvokeRPC("RPC_Damage", hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_destroyed || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || hit == null) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        if (health <= 0f) return;
        if (hit.m_toolTier < m_minToolTier) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hit);
    }

    public void Destroy(HitData hit = null)
    {
        if (m_destroyed || m_nview == null || !m_nview.IsValid()) return;
        m_destroyed = true;
        Container container = GetComponent<Container>();
        if (container != null) container.DropAllItems();
        if (m_spawnWhenDestroyed != null)
            UnityEngine.Object.Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        m_onDestroyed?.Invoke();
        ZLog.Log("Destructible: " + ItemHelpers.PrefabName(gameObject.name) + " destroyed");
        ItemHelpers.DestroyNetworked(this, m_nview);
    }
}
