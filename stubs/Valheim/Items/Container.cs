// Stand-in for Valheim (the game): Container, a chest whose inventory lives in its ZDO.
using UnityEngine;

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 5;
    public int m_height = 2;
    public DropTable m_defaultItems = new DropTable();
    private ZNetView m_nview;
    private Inventory m_inventory;
    private string m_loadedData = "";
    private bool m_loading;
    // How many times this chest was opened (the host's /interact shows the contents only when it opened).
    internal int m_openCount;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        Load();
        // As the game: default items only once per container, by its owner, when its ZDO has none yet.
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems))
        {
            AddDefaultItems();
            m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
        }
    }

    private void Update()
    {
        // Picks up changes another peer (or a save load) made to the ZDO.
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetString(ZDOVars.s_items, "") != m_loadedData) Load();
    }

    public Inventory GetInventory() => m_inventory;

    public void AddDefaultItems()
    {
        if (m_inventory == null || m_defaultItems == null) return;
        foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems())
            m_inventory.AddItem(item);
    }

    private void OnContainerChanged()
    {
        if (m_loading) return;
        Save();
    }

    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_loadedData = pkg.GetBase64();
        m_nview.GetZDO().Set(ZDOVars.s_items, m_loadedData);
    }

    private void Load()
    {
        string data = m_nview.GetZDO().GetString(ZDOVars.s_items, "");
        m_loadedData = data;
        if (string.IsNullOrEmpty(data)) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
    }

    public string GetHoverText()
    {
        string empty = m_inventory != null && m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "";
        return ItemHelpers.Localize(m_name + empty + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    // Opens the chest (the host's /interact then lists it); alt takes everything into the user's inventory.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_openCount++;
        if (alt && character != null && character.GetInventory() != null)
            character.GetInventory().MoveAll(m_inventory);
        return true;
    }

    // Drops the contents on the ground (the chest was destroyed).
    public void DropAllItems()
    {
        if (m_inventory == null) return;
        foreach (ItemDrop.ItemData item in new System.Collections.Generic.List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * 0.5f;
            ItemDrop.DropItem(item, item.m_stack, transform.position + new Vector3(offset.x, 0.5f, offset.y), Quaternion.identity);
        }
        m_inventory.RemoveAll();
    }
}
