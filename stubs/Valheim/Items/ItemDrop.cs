// Stand-in for Valheim (the game): ItemDrop, an item lying in the world, and its ItemData/SharedData.
using System;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Each instance owns its item data (Unity copies serialized classes on Instantiate).
        m_itemData = m_itemData.Clone();
        string prefabName = ItemHelpers.PrefabName(gameObject.name);
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
        if (m_nview != null && m_nview.GetZDO() != null) Load();
    }

    // Writes the item's state into its ZDO.
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_durability, m_itemData.m_durability);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(ZDOVars.s_variant, m_itemData.m_variant);
        zdo.Set(ZDOVars.s_crafterID, m_itemData.m_crafterID);
        zdo.Set(ZDOVars.s_crafterName, m_itemData.m_crafterName ?? "");
        zdo.Set(ZDOVars.s_worldLevel, m_itemData.m_worldLevel);
        zdo.Set(ZDOVars.s_pickedUp, m_itemData.m_pickedUp);
    }

    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = Mathf.Min(m_itemData.m_shared.m_maxStackSize, zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack));
        m_itemData.m_durability = zdo.GetFloat(ZDOVars.s_durability, m_itemData.m_durability);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, m_itemData.m_variant);
        m_itemData.m_crafterID = zdo.GetLong(ZDOVars.s_crafterID, m_itemData.m_crafterID);
        m_itemData.m_crafterName = zdo.GetString(ZDOVars.s_crafterName, m_itemData.m_crafterName ?? "");
        m_itemData.m_worldLevel = zdo.GetInt(ZDOVars.s_worldLevel, m_itemData.m_worldLevel);
        m_itemData.m_pickedUp = zdo.GetBool(ZDOVars.s_pickedUp, m_itemData.m_pickedUp);
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        ItemDrop drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
        // The action reads plain "Pick up" here, where the game's own hover text uses a
        // localization token for it.
        return ItemHelpers.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] Pick up");
    }

    // Picks the item up into the user's inventory.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null) return false;
        Inventory inventory = user.GetInventory();
        if (inventory == null || !inventory.CanAddItem(m_itemData)) return false;
        ItemData item = m_itemData.Clone();
        item.m_pickedUp = true;
        if (!inventory.AddItem(item)) return false;
        ItemHelpers.DestroyNetworked(this, m_nview);
        return true;
    }

    [Serializable]
    public partial class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public float GetWeight() => m_shared.m_weight * m_stack;


        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public PieceTable m_buildPieces;
        }
    }
}
