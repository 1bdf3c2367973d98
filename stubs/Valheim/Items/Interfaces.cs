// Stand-in for Valheim (the game): the interfaces the game's hover, use and damage code goes through.
using UnityEngine;
public partial interface Hoverable
{
    string GetHoverText();
}

public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public partial interface IDestructible
{
    void Damage(HitData hit);
}

// Small helpers shared by the item stand-ins (not a game type).
internal static class ItemHelpers
{
    public static string PrefabName(string name)
    {
        if (name == null) return "";
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    // The game's network clock (seconds), or the Unity clock before a world session.
    public static double Now()
    {
        return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : (double)UnityEngine.Time.time;
    }

    // Seconds of network time since this key was last stamped in the ZDO (0 the first time); stamps it now.
    public static float DeltaTime(ZDO zdo, int key)
    {
        long now = (long)(Now() * 1000.0);
        long last = zdo.GetLong(key, 0L);
        zdo.Set(key, now);
        if (last == 0L || now < last) return 0f;
        return (now - last) / 1000f;
    }

    private static readonly int s_product = "product".GetStableHashCode();

    // A beehive or sap collector: one unit each secPerUnit seconds of network time, up to max (owner only).
    public static void Produce(ZNetView nview, float secPerUnit, int max)
    {
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        ZDO zdo = nview.GetZDO();
        float dt = DeltaTime(zdo, ZDOVars.s_lastTime);
        int level = zdo.GetInt(ZDOVars.s_level, 0);
        float product = level >= max ? 0f : zdo.GetFloat(s_product, 0f) + dt;
        while (product >= secPerUnit && level < max)
        {
            product -= secPerUnit;
            level++;
        }
        zdo.Set(s_product, level >= max ? 0f : product);
        zdo.Set(ZDOVars.s_level, level);
    }

    public static int ProducedLevel(ZNetView nview) => nview != null && nview.IsValid() ? nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;

    public static string ProducerHoverText(ZNetView nview, string name, string item, float secPerUnit, int max)
    {
        if (nview == null || !nview.IsValid()) return "";
        int level = ProducedLevel(nview);
        string next = level < max ? ", next in " + UnityEngine.Mathf.CeilToInt(secPerUnit - nview.GetZDO().GetFloat(s_product, 0f)) + "s" : "";
        return Localize(name + " ( " + item + " " + level + "/" + max + next + " )\n[<color=yellow><b>$KEY_Use</b></color>] Extract");
    }

    // Empties the producer into the user's hands.
    public static bool Extract(ZNetView nview, Humanoid user, ItemDrop product, UnityEngine.Vector3 position)
    {
        int level = ProducedLevel(nview);
        if (level <= 0 || product == null) return false;
        if (!nview.IsOwner()) nview.ClaimOwnership();
        nview.GetZDO().Set(ZDOVars.s_level, 0);
        Give(user, product.gameObject, level, position + UnityEngine.Vector3.up);
        return true;
    }

    public static string Localize(string text)
    {
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public static string Name(ItemDrop.ItemData item)
    {
        return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
    }

    public static string Describe(Inventory inventory)
    {
        if (inventory == null || inventory.NrOfItems() == 0) return "(empty)";
        var parts = new System.Collections.Generic.List<string>();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            parts.Add(Name(item) + " x" + item.m_stack);
        return string.Join(", ", parts);
    }

    // Gives a prefab's item to a character's inventory, or drops it at the position when it doesn't fit.
    public static void Give(Humanoid user, GameObject prefab, int amount, UnityEngine.Vector3 position)
    {
        if (prefab == null || amount <= 0) return;
        Inventory inventory = user != null ? user.GetInventory() : null;
        if (inventory != null && inventory.AddItem(prefab, amount)) return;
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        ItemDrop.DropItem(item, amount, position, UnityEngine.Quaternion.identity);
    }

    // A hit on a networked object goes to its owner (here at once when this peer owns it).
    public static void SendDamage(ZNetView nview, string rpc, HitData hit, System.Action<long, HitData> rpcDamage)
    {
        if (nview == null || !nview.IsValid()) return;
        if (nview.IsOwner()) rpcDamage(ZDOMan.GetSessionID(), hit);
        else nview.InvokeRPC(rpc, hit);
    }

    // The damage a hit does to an object whose health is in its ZDO, on its owner: none once broken or when the tool is too weak.
    public static float HitDamage(ZNetView nview, float health, int minToolTier, HitData hit)
    {
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || hit == null) return 0f;
        if (nview.GetZDO().GetFloat(ZDOVars.s_health, health) <= 0f || hit.m_toolTier < minToolTier) return 0f;
        return hit.GetTotalDamage();
    }

    public static void DestroyNetworked(UnityEngine.MonoBehaviour component, ZNetView nview)
    {
        if (nview != null && nview.IsValid())
        {
            if (!nview.IsOwner()) nview.ClaimOwnership();
            nview.Destroy();
        }
        else
            UnityEngine.Object.Destroy(component.gameObject);
    }
}
