// Stand-in for Valheim (the game): Humanoid, a character with an inventory and equipment slots.
using UnityEngine;

public partial class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];

    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;

    protected override void Awake()
    {
        // Made here, not in a field initializer: a clone of the prefab must not share the prefab's inventory.
        m_inventory = new Inventory("Inventory", null, 8, 4);
        base.Awake();
    }

    public Inventory GetInventory() => m_inventory;

    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            if (prefab == null) continue;
            m_inventory.AddItem(prefab, 1);
        }
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
    }

    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
        UnequipItem(m_chestItem, false);
        UnequipItem(m_legItem, false);
        UnequipItem(m_helmetItem, false);
        UnequipItem(m_shoulderItem, false);
        UnequipItem(m_utilityItem, false);
    }
}
