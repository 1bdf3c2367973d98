// Stand-in for Valheim (the game): the production stations (Smelter, Fermenter, CookingStation, Beehive,
// SapCollector), each working on its time fields with the network clock, state kept in its ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Smelter : MonoBehaviour, Hoverable, Interactable
{
    private static readonly int s_queueItems = "queueItems".GetStableHashCode();

    public string m_name = "$piece_smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 2;
    public float m_secPerProduct = 30f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public override string ToString() => (m_from != null ? m_from.name : "null") + " -> " + (m_to != null ? m_to.name : "null");
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) UpdateSmelter();
    }

    private List<string> GetQueue()
    {
        string data = m_nview.GetZDO().GetString(s_queueItems, "");
        return data.Length == 0 ? new List<string>() : new List<string>(data.Split(','));
    }

    private void SetQueue(List<string> queue)
    {
        m_nview.GetZDO().Set(s_queueItems, string.Join(",", queue));
        m_nview.GetZDO().Set(ZDOVars.s_queued, queue.Count);
    }

    public int GetQueueSize() => m_nview != null && m_nview.IsValid() ? GetQueue().Count : 0;

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    private ItemConversion GetConversion(string fromPrefab)
    {
        foreach (ItemConversion c in m_conversion)
            if (c.m_from != null && c.m_from.name == fromPrefab) return c;
        return null;
    }

    // Each m_secPerProduct seconds with ore queued and enough fuel, one ore becomes one product.
    private void UpdateSmelter()
    {
        ZDO zdo = m_nview.GetZDO();
        float dt = ItemHelpers.DeltaTime(zdo, ZDOVars.s_startTime);
        List<string> queue = GetQueue();
        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        if (queue.Count == 0 || fuel < m_fuelPerProduct)
        {
            zdo.Set(ZDOVars.s_accTime, 0f);
            return;
        }
        float acc = zdo.GetFloat(ZDOVars.s_accTime, 0f) + dt;
        while (acc >= m_secPerProduct && queue.Count > 0 && fuel >= m_fuelPerProduct)
        {
            acc -= m_secPerProduct;
            string ore = queue[0];
            queue.RemoveAt(0);
            fuel -= m_fuelPerProduct;
            ItemConversion conversion = GetConversion(ore);
            if (conversion != null && conversion.m_to != null)
            {
                ItemDrop.ItemData product = conversion.m_to.m_itemData.Clone();
                product.m_dropPrefab = conversion.m_to.gameObject;
                ItemDrop.DropItem(product, 1, transform.position + transform.forward * 1.5f + Vector3.up, Quaternion.identity);
                ZLog.Log("Smelter: " + ore + " -> " + conversion.m_to.name);
            }
        }
        zdo.Set(ZDOVars.s_accTime, queue.Count > 0 ? acc : 0f);
        zdo.Set(ZDOVars.s_fuel, fuel);
        SetQueue(queue);
    }

    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid()) return "";
        int queued = GetQueueSize();
        string next = queued > 0 && GetFuel() >= m_fuelPerProduct
            ? ", next in " + Mathf.CeilToInt(m_secPerProduct - m_nview.GetZDO().GetFloat(ZDOVars.s_accTime, 0f)) + "s" : "";
        return ItemHelpers.Localize(m_name + " ( Ore " + queued + "/" + m_maxOre + ", Fuel " + Mathf.FloorToInt(GetFuel()) + "/" + m_maxFuel
            + next + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add");
    }

    // Puts the user's fuel and ore in, as much as fits.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Each use here moves in all the fuel and all the ore that fits at once. The game's
        // smelter takes one item per use.
        if (hold || user == null || m_nview == null || !m_nview.IsValid()) return false;
        Inventory inventory = user.GetInventory();
        if (inventory == null) return false;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        ZDO zdo = m_nview.GetZDO();
        int addedFuel = 0, addedOre = 0;
        if (m_fuelItem != null)
        {
            string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            addedFuel = Mathf.Min(inventory.CountItems(fuelName), m_maxFuel - Mathf.CeilToInt(fuel));
            if (addedFuel > 0)
            {
                inventory.RemoveItem(fuelName, addedFuel);
                zdo.Set(ZDOVars.s_fuel, fuel + addedFuel);
            }
        }
        List<string> queue = GetQueue();
        foreach (ItemConversion c in m_conversion)
        {
            if (c.m_from == null) continue;
            string oreName = c.m_from.m_itemData.m_shared.m_name;
            int add = Mathf.Min(inventory.CountItems(oreName), m_maxOre - queue.Count);
            if (add <= 0) continue;
            inventory.RemoveItem(oreName, add);
            for (int i = 0; i < add; i++) queue.Add(c.m_from.name);
            addedOre += add;
        }
        SetQueue(queue);
        ZLog.Log("Smelter: added " + addedOre + " ore and " + addedFuel + " fuel");
        return addedOre + addedFuel > 0;
    }
}

public partial class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_fermenter";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    public enum Status { Empty, Fermenting, Ready }

    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
        public override string ToString() => (m_from != null ? m_from.name : "null") + " -> " + m_producedItems + " " + (m_to != null ? m_to.name : "null");
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float dt = ItemHelpers.DeltaTime(zdo, ZDOVars.s_startTime);
        // Fermentation here goes on whether or not the fermenter has a roof. The game's fermenter
        // does not progress while it is exposed.
        if (zdo.GetString(ZDOVars.s_content, "") == "") return;
        zdo.Set(ZDOVars.s_accTime, zdo.GetFloat(ZDOVars.s_accTime, 0f) + dt);
    }

    public Status GetStatus()
    {
        if (m_nview == null || !m_nview.IsValid()) return Status.Empty;
        if (m_nview.GetZDO().GetString(ZDOVars.s_content, "") == "") return Status.Empty;
        return m_nview.GetZDO().GetFloat(ZDOVars.s_accTime, 0f) >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    private ItemConversion GetConversion(string fromPrefab)
    {
        foreach (ItemConversion c in m_conversion)
            if (c.m_from != null && c.m_from.name == fromPrefab) return c;
        return null;
    }

    public string GetHoverText()
    {
        Status status = GetStatus();
        if (status == Status.Empty)
            return ItemHelpers.Localize(m_name + " ( $piece_container_empty )\n[<color=yellow><b>$KEY_Use</b></color>] Add");
        string content = m_nview.GetZDO().GetString(ZDOVars.s_content, "");
        if (status == Status.Ready)
            return ItemHelpers.Localize(m_name + " ( " + content + ", $piece_fermenter_ready )\n[<color=yellow><b>$KEY_Use</b></color>] Tap");
        float done = m_nview.GetZDO().GetFloat(ZDOVars.s_accTime, 0f);
        return ItemHelpers.Localize(m_name + " ( " + content + ", $piece_fermenter_fermenting " + Mathf.FloorToInt(done) + "/" + Mathf.CeilToInt(m_fermentationDuration) + "s )");
    }

    // Empty: puts one fermentable item of the user's in. Ready: taps the product.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || m_nview == null || !m_nview.IsValid()) return false;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        ZDO zdo = m_nview.GetZDO();
        Status status = GetStatus();
        if (status == Status.Ready)
        {
            ItemConversion c = GetConversion(zdo.GetString(ZDOVars.s_content, ""));
            zdo.Set(ZDOVars.s_content, "");
            zdo.Set(ZDOVars.s_accTime, 0f);
            if (c != null && c.m_to != null)
                ItemHelpers.Give(user, c.m_to.gameObject, c.m_producedItems, transform.position + Vector3.up);
            return true;
        }
        if (status != Status.Empty) return false;
        Inventory inventory = user.GetInventory();
        foreach (ItemConversion c in m_conversion)
        {
            if (c.m_from == null || inventory == null) continue;
            string name = c.m_from.m_itemData.m_shared.m_name;
            if (inventory.CountItems(name) <= 0) continue;
            inventory.RemoveItem(name, 1);
            zdo.Set(ZDOVars.s_content, c.m_from.name);
            zdo.Set(ZDOVars.s_accTime, 0f);
            return true;
        }
        return false;
    }
}

public partial class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_cookingstation";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public int m_slotCount = 3;
    private ZNetView m_nview;

    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
        public override string ToString() => (m_from != null ? m_from.name : "null") + " -> " + (m_to != null ? m_to.name : "null") + " in " + m_cookTime + "s";
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Each station gets its own conversion entries (Unity copies serialized lists on Instantiate).
        var own = new List<ItemConversion>();
        foreach (ItemConversion c in m_conversion)
            own.Add(new ItemConversion { m_from = c.m_from, m_to = c.m_to, m_cookTime = c.m_cookTime });
        m_conversion = own;
    }

    private void Update()
    {
        UpdateCooking();
    }

    private static int SlotKey(int slot) => ("slot" + slot).GetStableHashCode();
    private static int SlotTimeKey(int slot) => ("slot" + slot + "_time").GetStableHashCode();

    private string GetSlot(int slot) => m_nview.GetZDO().GetString(SlotKey(slot), "");
    private float GetSlotTime(int slot) => m_nview.GetZDO().GetFloat(SlotTimeKey(slot), 0f);

    private void SetSlot(int slot, string item, float cookedTime)
    {
        m_nview.GetZDO().Set(SlotKey(slot), item);
        m_nview.GetZDO().Set(SlotTimeKey(slot), cookedTime);
    }

    private ItemConversion GetConversionFrom(string prefab)
    {
        foreach (ItemConversion c in m_conversion)
            if (c.m_from != null && c.m_from.name == prefab) return c;
        return null;
    }

    private ItemConversion GetConversionTo(string prefab)
    {
        foreach (ItemConversion c in m_conversion)
            if (c.m_to != null && c.m_to.name == prefab) return c;
        return null;
    }

    // Raw items cook after their cook time; cooked ones burn after the burn factor times the cook time.
    private void UpdateCooking()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        // Slots cook here with no fire under the station. The game's cooking station cooks only
        // over a lit fire.
        float dt = ItemHelpers.DeltaTime(m_nview.GetZDO(), ZDOVars.s_startTime);
        for (int i = 0; i < m_slotCount; i++)
        {
            string item = GetSlot(i);
            if (item == "") continue;
            float cookedTime = GetSlotTime(i) + dt;
            ItemConversion raw = GetConversionFrom(item);
            ItemConversion cooked = GetConversionTo(item);
            if (raw != null && cookedTime > raw.m_cookTime)
            {
                SetSlot(i, raw.m_to.name, cookedTime);
                ZLog.Log("CookingStation: " + item + " cooked into " + raw.m_to.name + " after " + cookedTime.ToString("0.0") + "s");
            }
            else if (cooked != null && m_overCookedItem != null && cookedTime > cooked.m_cookTime * 2f)
            {
                SetSlot(i, m_overCookedItem.name, cookedTime);
                ZLog.Log("CookingStation: " + item + " burnt after " + cookedTime.ToString("0.0") + "s");
            }
            else
                SetSlot(i, item, cookedTime);
        }
    }

    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid()) return "";
        var slots = new List<string>();
        for (int i = 0; i < m_slotCount; i++)
        {
            string item = GetSlot(i);
            if (item == "") { slots.Add("empty"); continue; }
            string time = Mathf.FloorToInt(GetSlotTime(i)) + "s";
            ItemConversion raw = GetConversionFrom(item);
            ItemConversion cooked = GetConversionTo(item);
            if (raw != null) slots.Add(item + " " + time + "/" + raw.m_cookTime.ToString("0.#") + "s");
            else if (cooked != null) slots.Add(item + " (done) " + time);
            else slots.Add(item + " (burnt)");
        }
        return ItemHelpers.Localize(m_name + " ( " + string.Join(", ", slots) + " )\n[<color=yellow><b>$KEY_Use</b></color>] Cook / take");
    }

    // Takes a finished (or burnt) item out; otherwise puts one raw item of the user's on a free slot.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || m_nview == null || !m_nview.IsValid()) return false;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        for (int i = 0; i < m_slotCount; i++)
        {
            string item = GetSlot(i);
            if (item == "" || GetConversionFrom(item) != null) continue;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            SetSlot(i, "", 0f);
            ItemHelpers.Give(user, prefab, 1, transform.position + Vector3.up);
            return true;
        }
        Inventory inventory = user.GetInventory();
        for (int i = 0; i < m_slotCount; i++)
        {
            if (GetSlot(i) != "") continue;
            foreach (ItemConversion c in m_conversion)
            {
                if (c.m_from == null || inventory == null) continue;
                string name = c.m_from.m_itemData.m_shared.m_name;
                if (inventory.CountItems(name) <= 0) continue;
                inventory.RemoveItem(name, 1);
                SetSlot(i, c.m_from.name, 0f);
                return true;
            }
            break;
        }
        return false;
    }
}

public partial class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_beehive";
    public float m_secPerUnit = 1200f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// Honey builds up here without the game's checks on biome and free space around the hive.
    /// </summary>
    private void Update() => ItemHelpers.Produce(m_nview, m_secPerUnit, m_maxHoney);

    public string GetHoverText() => ItemHelpers.ProducerHoverText(m_nview, m_name, "$item_honey", m_secPerUnit, m_maxHoney);

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && ItemHelpers.Extract(m_nview, user, m_honeyItem, transform.position);
}

public partial class SapCollector : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_sapcollector";
    public float m_secPerUnit = 60f;
    public int m_maxLevel = 10;
    public ItemDrop m_spawnItem;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update() => ItemHelpers.Produce(m_nview, m_secPerUnit, m_maxLevel);

    public int GetLevel() => ItemHelpers.ProducedLevel(m_nview);

    public string GetHoverText() => ItemHelpers.ProducerHoverText(m_nview, m_name, "$item_sap", m_secPerUnit, m_maxLevel);

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && ItemHelpers.Extract(m_nview, user, m_spawnItem, transform.position);
}
