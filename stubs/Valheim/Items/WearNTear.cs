// Stand-in for Valheim (the game): WearNTear, the health of a built piece; it breaks when its health runs out.
using System;
using UnityEngine;

public partial class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public Action m_onDestroyed;
    public Action m_onDamaged;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null) return;
        m_nview.Register<HitData>("RPC_WNTDamage", RPC_Damage);
        m_nview.Register<bool>("RPC_WNTRemove", RPC_Remove);
    }

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) RPC_Damage(ZDOMan.GetSessionID(), hit);
        else m_nview.InvokeRPC("RPC_WNTDamage", hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || hit == null) return;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) <= 0f) return;
        if (hit.m_toolTier < m_minToolTier) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        ApplyDamage(damage, hit);
    }

    // Lowers the piece's health; at zero it is destroyed. False when no damage was applied.
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return false;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        if (health <= 0f) return false;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy(hitData);
        return true;
    }

    // Deconstruction (the hammer's remove): the piece goes and its resources come back.
    public void Remove(bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) RPC_Remove(ZDOMan.GetSessionID(), blockDrop);
        else m_nview.InvokeRPC("RPC_WNTRemove", blockDrop);
    }

    private void RPC_Remove(long sender, bool blockDrop)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Destroy(null, blockDrop);
    }

    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, 0f);
        if (!blockDrop)
        {
            Container container = GetComponent<Container>();
            if (container != null) container.DropAllItems();
            Piece piece = GetComponent<Piece>();
            if (piece != null) piece.DropResources();
        }
        m_onDestroyed?.Invoke();
        ZLog.Log("WearNTear: " + ItemHelpers.PrefabName(gameObject.name) + " destroyed");
        ItemHelpers.DestroyNetworked(this, m_nview);
    }
}
