// Stand-in for Valheim (the game): WearNTear, the health of a built piece; it breaks when its health runs out.
using UnityEngine;

public partial class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null) return;
        m_nview.Register<HitData>("RPC_WNTDamage", RPC_Damage);
        m_nview.Register<bool>("RPC_WNTRemove", RPC_Remove);
    }

    public void Damage(HitData hit) => ItemHelpers.SendDamage(m_nview, "RPC_WNTDamage", hit, RPC_Damage);

    private void RPC_Damage(long sender, HitData hit)
    {
        float damage = ItemHelpers.HitDamage(m_nview, m_health, m_minToolTier, hit);
        if (damage > 0f) ApplyDamage(damage, hit);
    }

    // Lowers the piece's health; at zero it is destroyed. False when no damage was applied.
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return false;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        if (health <= 0f) return false;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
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
        ZLog.Log("WearNTear: " + ItemHelpers.PrefabName(gameObject.name) + " destroyed");
        ItemHelpers.DestroyNetworked(this, m_nview);
    }
}
