// Stand-in for Valheim (the game): Localization, replacing $tokens with the English names of the things the stand-in builds.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public partial class Localization
{
    private static Localization m_instance;

    public static Localization instance
    {
        get
        {
            if (m_instance == null) m_instance = new Localization();
            return m_instance;
        }
    }

    private static readonly Regex s_tokenRegex = new Regex(@"\$([A-Za-z0-9_]+)");

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>
    /// Only the English table below is read, unlike the game, which loads its translations for the
    /// language the player chose.
    /// </summary>
    private Localization()
    {
        foreach (string line in English.Split('\n'))
        {
            int sep = line.IndexOf('=');
            if (sep > 0) m_translations[line.Substring(0, sep).Trim()] = line.Substring(sep + 1).Trim();
        }
    }

    /// <summary>Replaces every $token; a token without a translation shows as [token] as in the game.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return s_tokenRegex.Replace(text, m => Translate(m.Groups[1].Value));
    }

    public string Translate(string word)
    {
        if (m_translations.TryGetValue(word, out string text)) return text;
        if (m_translations.TryGetValue(word.ToLowerInvariant(), out text)) return text;
        return "[" + word + "]";
    }

    // The English table: key=text, one a line.
    private const string English = @"
KEY_Use=E
hud_powernotready=Power not ready
location_enter=Enter
piece_use=Use
msg_skillup=Skill improved
item_coins=Coins
item_wood=Wood
item_stone=Stone
item_resin=Resin
item_flint=Flint
item_copperore=Copper ore
item_copper=Copper
item_tinore=Tin ore
item_tin=Tin
item_bronze=Bronze
item_ironscrap=Scrap iron
item_iron=Iron
item_silverore=Silver ore
item_silver=Silver
item_coal=Coal
item_amber=Amber
item_ruby=Ruby
item_honey=Honey
item_sap=Sap
item_meat_raw=Raw meat
item_meat_cooked=Cooked meat
item_raspberries=Raspberries
item_blueberries=Blueberries
item_carrot=Carrot
item_carrotseeds=Carrot seeds
item_leatherscraps=Leather scraps
item_deerhide=Deer hide
item_trophy_deer=Deer trophy
item_club=Club
item_axe_stone=Stone axe
item_sword_bronze=Bronze sword
item_knife_flint=Flint knife
item_spear_flint=Flint spear
item_bow=Crude bow
item_arrow_wood=Wood arrow
item_shield_wood=Wood shield
item_torch=Torch
item_hammer=Hammer
item_hoe=Hoe
item_cultivator=Cultivator
item_meadbasetasty=Mead base: Tasty
item_mead_tasty=Tasty mead
item_chest_leather=Leather tunic
item_helmet_leather=Leather helmet
piece_workbench=Workbench
piece_forge=Forge
piece_smelter=Smelter
piece_fermenter=Fermenter
piece_cookingstation=Cooking station
piece_beehive=Beehive
piece_sapcollector=Sap extractor
piece_chest_wood=Chest
piece_chestwood=Chest
piece_chest=Chest
piece_chest_treasure=Treasure chest
piece_chesttreasure=Treasure chest
piece_woodwallhalf=Wood wall half
piece_wood_wall_half=Wood wall half
piece_portal=Portal
piece_sapling=Sapling
piece_sapling_carrot=Carrot seedling
piece_tombstone=Grave
piece_cantremove=Can't remove
piece_container_open=Open
piece_container_empty=Empty
piece_smelter_add=Add
piece_fermenter_ready=Ready
piece_fermenter_fermenting=Fermenting
piece_beehive_honey=Honey
piece_plant_healthy=Healthy
enemy_greyling=Greyling
enemy_greydwarf=Greydwarf
enemy_greydwarfbrute=Greydwarf brute
enemy_greydwarf_elite=Greydwarf brute
enemy_troll=Troll
enemy_skeleton=Skeleton
enemy_draugr=Draugr
enemy_draugrelite=Draugr elite
enemy_draugr_elite=Draugr elite
enemy_wolf=Wolf
enemy_goblin=Fuling
enemy_deathsquito=Deathsquito
enemy_seeker=Seeker
enemy_charred_melee=Charred warrior
enemy_neck=Neck
enemy_serpent=Serpent
enemy_boar=Boar
enemy_deer=Deer
enemy_eikthyr=Eikthyr
enemy_gdking=The Elder
enemy_bonemass=Bonemass
enemy_dragon=Moder
enemy_goblinking=Yagluth
enemy_seekerqueen=The Queen
enemy_fader=Fader
enemy_player=Player
se_eikthyr=Eikthyr
se_theelder=The Elder
se_bonemass=Bonemass
se_moder=Moder
se_yagluth=Yagluth
se_queen=The Queen
se_fader=Fader
se_rested=Rested
skill_swords=Swords
skill_knives=Knives
skill_clubs=Clubs
skill_polearms=Polearms
skill_spears=Spears
skill_shields=Blocking
skill_blocking=Blocking
skill_axes=Axes
skill_bows=Bows
skill_elementalmagic=Elemental magic
skill_bloodmagic=Blood magic
skill_unarmed=Unarmed
skill_pickaxes=Pickaxes
skill_woodcutting=Wood cutting
skill_crossbows=Crossbows
skill_jump=Jump
skill_sneak=Sneak
skill_run=Run
skill_swim=Swim
skill_fishing=Fishing
skill_cooking=Cooking
skill_farming=Farming
skill_crafting=Crafting
skill_ride=Ride
biome_meadows=Meadows
biome_swamp=Swamp
biome_mountain=Mountain
biome_blackforest=Black Forest
biome_plains=Plains
biome_ashlands=Ashlands
biome_deepnorth=Deep North
biome_ocean=Ocean
biome_mistlands=Mistlands
location_dungeon=Dungeon
";
}
