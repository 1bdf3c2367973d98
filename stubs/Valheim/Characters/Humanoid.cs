// Stand-in for Valheim (the game): Humanoid, a character with an inventory and equipment.
using UnityEngine;

public partial class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];

    protected Inventory m_inventory;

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

    // Equipment here is only the items' equipped flag (nothing fills the game's hand and armour slots).
    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) item.m_equipped = false;
    }
}
