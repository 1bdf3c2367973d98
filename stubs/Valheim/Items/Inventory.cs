// Stand-in for Valheim (the game): Inventory, a grid of item stacks with weight, save and load.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    private const int c_version = 106;

    public string m_name;
    private int m_width;
    private int m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    public void SetHeight(int height)
    {
        m_height = height;
        Changed();
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    public float GetTotalWeight() => m_totalWeight;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public int GetEmptySlots()
    {
        int used = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x < m_width && item.m_gridPos.y < m_height) used++;
        return m_width * m_height - used;
    }

    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null)
                {
                    slot = new Vector2i(x, y);
                    return true;
                }
        slot = new Vector2i(-1, -1);
        return false;
    }

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;
    }

    // How many of this kind of item still fit (room in existing stacks plus empty slots).
    private int FreeRoomFor(ItemDrop.ItemData item)
    {
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = 0;
        if (max > 1)
            foreach (ItemDrop.ItemData other in m_inventory)
                if (SameKind(other, item)) room += Mathf.Max(0, max - other.m_stack);
        return room + GetEmptySlots() * max;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        return FreeRoomFor(item) >= (stack < 0 ? item.m_stack : stack);
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack < 0 ? drop.m_itemData.m_stack : stack);
    }

    // Adds the whole stack (filling existing stacks first, then empty slots) or nothing.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0 || !CanAddItem(item)) return false;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        if (max > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (left <= 0) break;
                if (!SameKind(other, item) || other.m_stack >= max) continue;
                int moved = Mathf.Min(left, max - other.m_stack);
                other.m_stack += moved;
                left -= moved;
            }
        }
        bool first = true;
        while (left > 0 && FindEmptySlot(out Vector2i slot))
        {
            ItemDrop.ItemData stack = first ? item : item.Clone();
            first = false;
            stack.m_stack = Mathf.Min(left, max);
            stack.m_gridPos = slot;
            stack.m_equipped = false;
            left -= stack.m_stack;
            m_inventory.Add(stack);
        }
        Changed();
        return left <= 0;
    }

    // As in the game, at most one stack: an amount above the item's stack size is cut to it.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));
        return AddItem(item);
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality))
                count += item.m_stack;
        return count;
    }

    // Removes up to amount items with this shared name, smallest stacks first.
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        List<ItemDrop.ItemData> matches = m_inventory.FindAll(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality));
        matches.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in matches)
        {
            if (amount <= 0) break;
            int taken = Mathf.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // Moves every item that fits from another inventory into this one.
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.m_inventory))
        {
            ItemDrop.ItemData copy = item.Clone();
            if (AddItem(copy)) fromInventory.m_inventory.Remove(item);
        }
        fromInventory.Changed();
        Changed();
    }

    public void Changed()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.GetWeight();
        m_totalWeight = weight;
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(c_version);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    public void Load(ZPackage pkg)
    {
        // The version that Save writes is read here and then discarded. The game's Inventory.Load
        // uses it to read older item layouts, which this stub cannot do.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            int x = pkg.ReadInt();
            int y = pkg.ReadInt();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                ZLog.Log("Inventory " + m_name + ": unknown item " + name + " skipped");
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_worldLevel = worldLevel;
            item.m_pickedUp = pickedUp;
            if (x >= 0 && y >= 0 && GetItemAt(x, y) == null)
            {
                item.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(item);
            }
            else
                AddItem(item);
        }
        Changed();
    }
}
