// Stand-in for Valheim (the game): ObjectDB, the database of item prefabs, recipes and status effects.
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    private static ObjectDB m_instance;
    public static ObjectDB instance => m_instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        m_instance = this;
        // The game's status effects are CharacterPrefabs' objects, built after this prefab; take them if the list was left empty.
        if ((m_StatusEffects == null || m_StatusEffects.Count == 0) && GamePrefabs.StatusEffects != null)
            m_StatusEffects = new List<StatusEffect>(GamePrefabs.StatusEffects);
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    // Takes over another database's contents (the game copies the menu's ObjectDB into the world's).
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name)
    {
        return name == null ? null : GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        return m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects)
            if (effect != null && effect.name.GetStableHashCode() == nameHash) return effect;
        return null;
    }
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public int m_playerGridHeight = 4;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void SetInventorySize(int height) => m_playerGridHeight = height;
}
