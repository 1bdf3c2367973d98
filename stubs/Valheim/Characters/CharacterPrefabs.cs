// Stand-in for Valheim (the game): the creature, Player and Player_tombstone prefabs and the forsaken-power status effects.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public static partial class GamePrefabs
{
    // The status effects the game's ObjectDB holds (ItemPrefabs' "_ObjectDB" takes them into m_StatusEffects).
    public static List<StatusEffect> StatusEffects = new List<StatusEffect>();

    static partial void BuildCharacters()
    {
        // name, display name, health, humanoid, water creature
        Creature("Greyling", "$enemy_greyling", 40f, false, false);
        Creature("Greydwarf", "$enemy_greydwarf", 40f, true, false);
        Creature("Greydwarf_Elite", "$enemy_greydwarfbrute", 150f, true, false);
        Creature("Troll", "$enemy_troll", 600f, true, false);
        Creature("Skeleton", "$enemy_skeleton", 40f, true, false);
        Creature("Draugr", "$enemy_draugr", 100f, true, false);
        Creature("Draugr_Elite", "$enemy_draugrelite", 200f, true, false);
        Creature("Wolf", "$enemy_wolf", 80f, false, false);
        Creature("Goblin", "$enemy_goblin", 175f, true, false);
        Creature("Deathsquito", "$enemy_deathsquito", 10f, false, false);
        Creature("Seeker", "$enemy_seeker", 180f, false, false);
        Creature("Charred_Melee", "$enemy_charred_melee", 900f, true, false);
        Creature("Neck", "$enemy_neck", 5f, false, true);
        Creature("Serpent", "$enemy_serpent", 1200f, false, true).GetComponent<BaseAI>().m_avoidLand = true;
        Creature("Boar", "$enemy_boar", 10f, false, false);
        Creature("Deer", "$enemy_deer", 10f, false, false, monster: false);

        Boss("Eikthyr", "$enemy_eikthyr", 500f, "defeated_eikthyr", false);
        Boss("gd_king", "$enemy_gdking", 2500f, "defeated_gdking", false);
        Boss("Bonemass", "$enemy_bonemass", 5000f, "defeated_bonemass", false);
        Boss("Dragon", "$enemy_dragon", 7500f, "defeated_dragon", false);
        Boss("GoblinKing", "$enemy_goblinking", 10000f, "defeated_goblinking", true);
        Boss("SeekerQueen", "$enemy_seekerqueen", 12500f, "defeated_queen", false);
        Boss("Fader", "$enemy_fader", 20000f, "defeated_fader", false);

        // Forsaken powers: 300 s in the game, 20 minutes before the next use.
        Power("GP_Eikthyr", "$se_eikthyr");
        Power("GP_TheElder", "$se_theelder");
        Power("GP_Bonemass", "$se_bonemass");
        Power("GP_Moder", "$se_moder");
        Power("GP_Yagluth", "$se_yagluth");
        Power("GP_Queen", "$se_queen");
        Power("GP_Fader", "$se_fader");
        StatusEffect rested = ScriptableObject.CreateInstance<StatusEffect>();
        rested.name = "Rested";
        rested.m_name = "$se_rested";
        rested.m_ttl = 480f;
        StatusEffects.Add(rested);

        // The grave first: the Player prefab points at it.
        GameObject tombstone = Create("Player_tombstone");
        ZNetView graveView = tombstone.AddComponent<ZNetView>();
        graveView.m_persistent = true;
        // TombStone before Container: hovering and using the grave go to the TombStone (taking everything).
        TombStone stone = tombstone.AddComponent<TombStone>();
        Container container = tombstone.AddComponent<Container>();
        container.m_name = "$piece_tombstone";
        container.m_width = 8;
        container.m_height = 10;
        GameObject floater = new GameObject("floater");
        floater.transform.SetParent(tombstone.transform, false);
        GameObject worldText = new GameObject("WorldText");
        worldText.transform.SetParent(tombstone.transform, false);
        worldText.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        stone.m_floater = floater;
        stone.m_worldText = worldText.AddComponent<TextMeshPro>();

        GameObject playerObject = Create("Player");
        playerObject.AddComponent<ZNetView>();
        Player player = playerObject.AddComponent<Player>();
        player.m_name = "Human";
        player.m_health = 25f;
        player.m_tombstone = tombstone;
        Skills skills = playerObject.AddComponent<Skills>();
        foreach (Skills.SkillType type in System.Enum.GetValues(typeof(Skills.SkillType)))
            if (type != Skills.SkillType.None && type != Skills.SkillType.All)
                skills.m_skills.Add(new Skills.SkillDef { m_skill = type });
    }

    static GameObject Creature(string prefabName, string displayName, float health, bool humanoid, bool water, bool monster = true)
    {
        GameObject go = Create(prefabName);
        ZNetView view = go.AddComponent<ZNetView>();
        view.m_persistent = true;
        // These creatures get no Collider, unlike the game's prefabs, so Physics.Linecast here
        // never hits them.
        Character character = humanoid ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
        character.m_name = displayName;
        character.m_health = health;
        character.m_canSwim = water || humanoid;
        // A deer only flees in the game; here it stands still.
        if (monster) go.AddComponent<MonsterAI>();
        else go.AddComponent<BaseAI>();
        return go;
    }

    static void Boss(string prefabName, string displayName, float health, string defeatKey, bool humanoid)
    {
        GameObject go = Creature(prefabName, displayName, health, humanoid, false);
        Character character = go.GetComponent<Character>();
        character.m_boss = true;
        character.m_defeatSetGlobalKey = defeatKey;
    }

    static void Power(string name, string displayName)
    {
        StatusEffect effect = ScriptableObject.CreateInstance<StatusEffect>();
        effect.name = name;
        effect.m_name = displayName;
        effect.m_ttl = 300f;
        effect.m_cooldown = 1200f;
        effect.m_startMessage = displayName;
        effect.m_startMessageType = MessageHud.MessageType.Center;
        StatusEffects.Add(effect);
    }
}
