// Stand-in for Valheim (the game): Piece (a buildable object and its cost), PieceTable (a build tool's pieces),
// CraftingStation and Recipe.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_enabled = true;
    public PieceCategory m_category = PieceCategory.Misc;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    public enum PieceCategory
    {
        Misc = 0, Crafting = 1, BuildingWorkbench = 2, Furniture = 4, Food = 6,
        Max = 8, All = 100
    }

    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public override string ToString() => (m_resItem != null ? m_resItem.name : "null") + " x" + m_amount;
    }

    // Gives back the recoverable resources on the ground (the piece was removed or broke).
    public void DropResources()
    {
        if (m_resources == null) return;
        foreach (Requirement req in m_resources)
        {
            if (req == null || req.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
            ItemDrop.ItemData item = req.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = req.m_resItem.gameObject;
            ItemDrop.DropItem(item, req.m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
    }
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public partial class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";

    /// <summary>
    /// This stub always returns level 1. In the game, a station's level rises with the extensions
    /// built near it, so a recipe here whose m_minStationLevel is above 1, such as the leather
    /// helmet's 2, never shows.
    /// </summary>
    public int GetLevel() => 1;

    public string GetHoverText() => ItemHelpers.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Use");

    // Using a station lists what can be crafted at it (the crafting panel's recipe list).
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (ObjectDB.instance == null) return true;
        string prefab = ItemHelpers.PrefabName(gameObject.name);
        var names = new List<string>();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe != null && recipe.m_enabled && recipe.m_item != null && recipe.m_craftingStation != null
                && recipe.m_craftingStation.name == prefab && recipe.m_minStationLevel <= GetLevel())
                names.Add(recipe.m_item.name);
        // This stub only writes the recipe names to the log, while the game's station opens the
        // crafting panel.
        ZLog.Log(ItemHelpers.Localize(m_name) + " recipes: " + (names.Count > 0 ? string.Join(", ", names) : "none"));
        return true;
    }
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public override string ToString() => name;
}
