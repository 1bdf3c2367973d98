// Stand-in for Valheim (the game): the item, piece, plant and chest prefabs, the build tools' piece tables,
// some recipes and the "_ObjectDB" prefab, built in code (the game ships them in its asset bundles).
using System.Collections.Generic;
using UnityEngine;

public static partial class GamePrefabs
{
    static readonly List<GameObject> s_itemPrefabs = new List<GameObject>();
    static readonly List<Recipe> s_recipes = new List<Recipe>();

    static partial void BuildItems()
    {
        s_itemPrefabs.Clear();
        s_recipes.Clear();

        // Materials
        Item("Coins", "$item_coins", 999, 0.1f);
        Item("Wood", "$item_wood", 50, 2f);
        Item("Stone", "$item_stone", 50, 2f);
        Item("Resin", "$item_resin", 50, 0.3f);
        Item("Flint", "$item_flint", 50, 1f);
        Item("CopperOre", "$item_copperore", 30, 10f);
        Item("Copper", "$item_copper", 30, 8f);
        Item("TinOre", "$item_tinore", 30, 10f);
        Item("Tin", "$item_tin", 30, 8f);
        Item("Bronze", "$item_bronze", 30, 8f);
        Item("IronScrap", "$item_ironscrap", 30, 10f);
        Item("Iron", "$item_iron", 30, 8f);
        Item("SilverOre", "$item_silverore", 30, 10f);
        Item("Silver", "$item_silver", 30, 8f);
        Item("Coal", "$item_coal", 50, 2f);
        Item("Amber", "$item_amber", 20, 0.1f);
        Item("Ruby", "$item_ruby", 20, 0.1f);
        Item("Honey", "$item_honey", 50, 0.2f);
        Item("Sap", "$item_sap", 50, 0.5f);
        Item("RawMeat", "$item_meat_raw", 20, 1f);
        Item("CookedMeat", "$item_meat_cooked", 20, 1f);
        Item("Raspberry", "$item_raspberries", 50, 0.1f);
        Item("Blueberries", "$item_blueberries", 50, 0.1f);
        Item("Carrot", "$item_carrot", 50, 0.3f);
        Item("CarrotSeeds", "$item_carrotseeds", 100, 0.1f);
        Item("LeatherScraps", "$item_leatherscraps", 50, 0.5f);
        Item("DeerHide", "$item_deerhide", 50, 1f);
        Item("TrophyDeer", "$item_trophy_deer", 20, 2f);
        Item("MeadBaseTasty", "$item_meadbasetasty", 50, 1f);
        Item("MeadTasty", "$item_mead_tasty", 10, 1f);
        // Weapons, armour and tools
        Item("Club", "$item_club", 1, 2f, 4);
        Item("AxeStone", "$item_axe_stone", 1, 2f, 4);
        Item("SwordBronze", "$item_sword_bronze", 1, 0.8f, 4);
        Item("KnifeFlint", "$item_knife_flint", 1, 0.3f, 4);
        Item("SpearFlint", "$item_spear_flint", 1, 1.5f, 4);
        Item("Bow", "$item_bow", 1, 1f, 4);
        Item("ArrowWood", "$item_arrow_wood", 100, 0.1f);
        Item("ShieldWood", "$item_shield_wood", 1, 4f, 3);
        Item("Torch", "$item_torch", 1, 1f);
        Item("ArmorLeatherChest", "$item_chest_leather", 1, 5f, 4);
        Item("HelmetLeather", "$item_helmet_leather", 1, 1f, 4);
        ItemDrop hammer = Item("Hammer", "$item_hammer", 1, 2f, 1);
        ItemDrop hoe = Item("Hoe", "$item_hoe", 1, 2f, 1);
        ItemDrop cultivator = Item("Cultivator", "$item_cultivator", 1, 2f, 1);

        // Crafting stations
        GameObject workbench = PiecePrefab("piece_workbench", "$piece_workbench", Piece.PieceCategory.Crafting, null, Req("Wood", 10));
        CraftingStation workbenchStation = workbench.AddComponent<CraftingStation>();
        workbenchStation.m_name = "$piece_workbench";
        Wear(workbench, 1000f);
        GameObject forge = PiecePrefab("forge", "$piece_forge", Piece.PieceCategory.Crafting, workbenchStation,
            Req("Stone", 4), Req("Coal", 4), Req("Wood", 10), Req("Copper", 6));
        CraftingStation forgeStation = forge.AddComponent<CraftingStation>();
        forgeStation.m_name = "$piece_forge";
        Wear(forge, 1000f);

        // Production stations
        GameObject smelterGo = PiecePrefab("smelter", "$piece_smelter", Piece.PieceCategory.Crafting, workbenchStation,
            Req("Stone", 20), Req("Wood", 5));
        Smelter smelter = smelterGo.AddComponent<Smelter>();
        smelter.m_fuelItem = Drop("Coal");
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Drop("CopperOre"), m_to = Drop("Copper") });
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Drop("TinOre"), m_to = Drop("Tin") });
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Drop("IronScrap"), m_to = Drop("Iron") });
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Drop("SilverOre"), m_to = Drop("Silver") });
        Wear(smelterGo, 1000f);

        GameObject fermenterGo = PiecePrefab("fermenter", "$piece_fermenter", Piece.PieceCategory.Crafting, forgeStation,
            Req("Wood", 30), Req("Bronze", 5), Req("Resin", 10));
        Fermenter fermenter = fermenterGo.AddComponent<Fermenter>();
        fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = Drop("MeadBaseTasty"), m_to = Drop("MeadTasty"), m_producedItems = 6 });
        Wear(fermenterGo, 400f);

        GameObject cookingGo = PiecePrefab("piece_cookingstation", "$piece_cookingstation", Piece.PieceCategory.Crafting, null, Req("Wood", 2));
        CookingStation cooking = cookingGo.AddComponent<CookingStation>();
        cooking.m_overCookedItem = Drop("Coal");
        cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = Drop("RawMeat"), m_to = Drop("CookedMeat"), m_cookTime = 25f });
        Wear(cookingGo, 200f);

        GameObject beehiveGo = PiecePrefab("piece_beehive", "$piece_beehive", Piece.PieceCategory.Furniture, workbenchStation,
            Req("Wood", 10), Req("Honey", 1));
        Beehive beehive = beehiveGo.AddComponent<Beehive>();
        beehive.m_honeyItem = Drop("Honey");
        Wear(beehiveGo, 200f);

        GameObject sapGo = PiecePrefab("piece_sapcollector", "$piece_sapcollector", Piece.PieceCategory.Crafting, forgeStation,
            Req("Wood", 5), Req("Bronze", 2));
        SapCollector sap = sapGo.AddComponent<SapCollector>();
        sap.m_spawnItem = Drop("Sap");
        Wear(sapGo, 200f);

        // Building pieces
        GameObject chest = PiecePrefab("piece_chest_wood", "$piece_chestwood", Piece.PieceCategory.Furniture, workbenchStation, Req("Wood", 10));
        chest.AddComponent<Container>().m_name = "$piece_chestwood";
        Wear(chest, 200f);
        GameObject wall = PiecePrefab("wood_wall_half", "$piece_woodwallhalf", Piece.PieceCategory.BuildingWorkbench, workbenchStation, Req("Wood", 1));
        Wear(wall, 200f);
        GameObject portal = PiecePrefab("portal_wood", "$piece_portal", Piece.PieceCategory.Misc, workbenchStation,
            Req("Wood", 20), Req("Resin", 10));
        portal.AddComponent<Teleport>();
        Wear(portal, 400f);

        // Plants
        GameObject pickableCarrot = Networked("Pickable_Carrot");
        Pickable carrotPick = pickableCarrot.AddComponent<Pickable>();
        carrotPick.m_itemPrefab = Get("Carrot");
        carrotPick.m_amount = 1;
        GameObject sapling = PiecePrefab("sapling_carrot", "$piece_sapling_carrot", Piece.PieceCategory.Misc, null, Req("CarrotSeeds", 1));
        Plant plant = sapling.AddComponent<Plant>();
        plant.m_name = "$piece_sapling_carrot";
        plant.m_growTime = 4000f;
        plant.m_growTimeMax = 5000f;
        plant.m_grownPrefabs = new[] { pickableCarrot };

        // The build tools' piece tables
        PieceTable hammerTable = Create("_HammerPieceTable").AddComponent<PieceTable>();
        hammerTable.m_pieces.AddRange(new[] { workbench, forge, smelterGo, fermenterGo, cookingGo, beehiveGo, sapGo, chest, wall, portal });
        hammer.m_itemData.m_shared.m_buildPieces = hammerTable;
        PieceTable cultivatorTable = Create("_CultivatorPieceTable").AddComponent<PieceTable>();
        cultivatorTable.m_pieces.Add(sapling);
        cultivator.m_itemData.m_shared.m_buildPieces = cultivatorTable;
        PieceTable hoeTable = Create("_HoePieceTable").AddComponent<PieceTable>();
        // The hoe's piece table is left empty here, while the game's hoe offers terrain pieces
        // such as levelling ground and laying paths.
        hoe.m_itemData.m_shared.m_buildPieces = hoeTable;

        // Treasure chests (world loot), with default items
        TreasureChest("TreasureChest_meadows", false, D("Coins", 5, 15, 2f), D("Flint", 2, 5), D("Raspberry", 3, 8), D("Amber", 1, 1, 0.5f));
        TreasureChest("TreasureChest_blackforest", true, D("Coins", 10, 30, 2f), D("CopperOre", 2, 6), D("TinOre", 2, 6), D("Amber", 1, 2));
        TreasureChest("TreasureChest_swamp", false, D("Coins", 20, 50, 2f), D("IronScrap", 2, 6), D("Amber", 1, 3), D("Ruby", 1, 1, 0.5f));
        TreasureChest("TreasureChest_mountains", true, D("Coins", 30, 60, 2f), D("SilverOre", 2, 5), D("Ruby", 1, 2));
        TreasureChest("TreasureChest_plains", false, D("Coins", 40, 80, 2f), D("Blueberries", 3, 8), D("Ruby", 1, 3), D("Amber", 2, 4));
        TreasureChest("TreasureChest_mistlands", true, D("Coins", 50, 100, 2f), D("Ruby", 2, 4), D("Iron", 1, 3));
        TreasureChest("TreasureChest_ashlands", false, D("Coins", 60, 120, 2f), D("Ruby", 2, 5), D("Coal", 5, 10));

        // Recipes (the crafting menu's entries)
        AddRecipe("Recipe_Club", "Club", 1, null, 1, Req("Wood", 6, 3));
        AddRecipe("Recipe_AxeStone", "AxeStone", 1, null, 1, Req("Wood", 5, 2), Req("Stone", 4, 2));
        AddRecipe("Recipe_Torch", "Torch", 1, null, 1, Req("Wood", 1, 0), Req("Resin", 1, 0));
        AddRecipe("Recipe_Hammer", "Hammer", 1, null, 1, Req("Wood", 3, 0), Req("Stone", 2, 0));
        AddRecipe("Recipe_Hoe", "Hoe", 1, workbenchStation, 1, Req("Wood", 5, 0), Req("Stone", 2, 0));
        AddRecipe("Recipe_KnifeFlint", "KnifeFlint", 1, workbenchStation, 1, Req("Wood", 2, 1), Req("Flint", 4, 2), Req("LeatherScraps", 2, 1));
        AddRecipe("Recipe_SpearFlint", "SpearFlint", 1, workbenchStation, 1, Req("Wood", 5, 2), Req("Flint", 10, 5), Req("LeatherScraps", 2, 1));
        AddRecipe("Recipe_Bow", "Bow", 1, workbenchStation, 1, Req("Wood", 10, 10), Req("LeatherScraps", 8, 8));
        AddRecipe("Recipe_ArrowWood", "ArrowWood", 20, workbenchStation, 1, Req("Wood", 8, 0));
        AddRecipe("Recipe_ShieldWood", "ShieldWood", 1, workbenchStation, 1, Req("Wood", 10, 5), Req("Resin", 4, 2));
        AddRecipe("Recipe_ArmorLeatherChest", "ArmorLeatherChest", 1, workbenchStation, 1, Req("DeerHide", 6, 6));
        AddRecipe("Recipe_HelmetLeather", "HelmetLeather", 1, workbenchStation, 2, Req("DeerHide", 6, 6));
        AddRecipe("Recipe_Bronze", "Bronze", 1, forgeStation, 1, Req("Copper", 2, 0), Req("Tin", 1, 0));
        AddRecipe("Recipe_SwordBronze", "SwordBronze", 1, forgeStation, 1, Req("Wood", 2, 0), Req("Bronze", 8, 4), Req("LeatherScraps", 2, 1));
        AddRecipe("Recipe_Cultivator", "Cultivator", 1, forgeStation, 1, Req("Wood", 5, 0), Req("Bronze", 5, 0));
        AddRecipe("Recipe_MeadBaseTasty", "MeadBaseTasty", 1, workbenchStation, 1, Req("Honey", 10, 0), Req("Raspberry", 10, 0), Req("Blueberries", 5, 0));
        foreach (Recipe recipe in s_recipes)
            recipe.m_repairStation = recipe.m_craftingStation;

        // The item database (the game's "_ObjectDB" prefab); the status effects are CharacterPrefabs' list, filled by BuildCharacters.
        ObjectDB db = Create("_ObjectDB").AddComponent<ObjectDB>();
        db.m_items = new List<GameObject>(s_itemPrefabs);
        db.m_recipes = new List<Recipe>(s_recipes);
        db.m_StatusEffects = StatusEffects ?? new List<StatusEffect>();
    }

    static GameObject Networked(string name)
    {
        GameObject go = Create(name);
        go.AddComponent<ZNetView>().m_persistent = true;
        return go;
    }

    static ItemDrop Item(string name, string token, int stack, float weight, int maxQuality = 1)
    {
        GameObject go = Networked(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = token;
        shared.m_maxStackSize = stack;
        shared.m_weight = weight;
        shared.m_maxQuality = maxQuality;
        drop.m_itemData.m_dropPrefab = go;
        s_itemPrefabs.Add(go);
        return drop;
    }

    static ItemDrop Drop(string name)
    {
        GameObject go = Get(name);
        return go != null ? go.GetComponent<ItemDrop>() : null;
    }

    static Piece.Requirement Req(string item, int amount, int perLevel = 1)
    {
        return new Piece.Requirement { m_resItem = Drop(item), m_amount = amount, m_amountPerLevel = perLevel, m_recover = true };
    }

    static GameObject PiecePrefab(string name, string token, Piece.PieceCategory category, CraftingStation station, params Piece.Requirement[] resources)
    {
        GameObject go = Networked(name);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_category = category;
        piece.m_craftingStation = station;
        piece.m_resources = resources;
        return go;
    }

    static void Wear(GameObject go, float health)
    {
        go.AddComponent<WearNTear>().m_health = health;
    }

    static DropTable.DropData D(string item, int min, int max, float weight = 1f)
    {
        return new DropTable.DropData { m_item = Get(item), m_stackMin = min, m_stackMax = max, m_weight = weight };
    }

    static void TreasureChest(string name, bool destructible, params DropTable.DropData[] drops)
    {
        GameObject go = Networked(name);
        Container container = go.AddComponent<Container>();
        container.m_name = "$piece_chesttreasure";
        container.m_width = 5;
        container.m_height = 2;
        container.m_defaultItems = new DropTable { m_dropMin = 2, m_dropMax = 3, m_oneOfEach = true };
        container.m_defaultItems.m_drops.AddRange(drops);
        if (destructible) go.AddComponent<Destructible>().m_health = 50f;
        else go.AddComponent<WearNTear>().m_health = 50f;
    }

    static void AddRecipe(string name, string item, int amount, CraftingStation station, int minStationLevel, params Piece.Requirement[] resources)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = name;
        recipe.m_item = Drop(item);
        recipe.m_amount = amount;
        recipe.m_craftingStation = station;
        recipe.m_minStationLevel = minStationLevel;
        recipe.m_resources = resources;
        s_recipes.Add(recipe);
    }
}
