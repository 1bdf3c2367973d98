// Stand-in for Valheim (the game): Player, the player character (identity, death and tombstone, forsaken power, carry weight, profile data).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Player : Humanoid
{
    public partial class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public GameObject m_tombstone;
    public float m_baseHP = 25f;
    public float m_maxCarryWeight = 300f;
    public float m_guardianPowerCooldown;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    protected Skills m_skills;
    protected bool m_sleeping;
    protected List<Food> m_foods = new List<Food>();
    private Dictionary<string, string> m_uniqueKeyValues = new Dictionary<string, string>();
    private string m_guardianPower = "";
    private StatusEffect m_guardianSE;

    protected override void Awake()
    {
        // Fresh collections: a clone of the prefab must not share the prefab's.
        m_customData = new Dictionary<string, string>();
        m_foods = new List<Food>();
        m_uniqueKeyValues = new Dictionary<string, string>();
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        if (m_nview != null && m_nview.IsOwner()) UpdateMaxHealth();
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void Update()
    {
        base.Update();
        if (m_nview == null || !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        UpdateFood(dt);
        UpdateGuardianPower(dt);
        UpdateGround();
        // No health regeneration runs in this update, unlike the game, where eaten food lets the
        // player heal over time.
        if (m_sleeping && (EnvMan.instance == null || !EnvMan.instance.IsTimeSkipping())) m_sleeping = false;
    }

    // No physics here: outside, a player stands on the ground, or swims at the water's surface.
    private void UpdateGround()
    {
        if (IsTeleporting() || InInterior() || ZoneSystem.instance == null
            || !ZoneSystem.instance.GetGroundHeight(transform.position, out float ground)) return;
        Vector3 position = transform.position;
        position.y = Mathf.Max(ground, ZoneSystem.instance.m_waterLevel);
        if (Mathf.Abs(position.y - transform.position.y) > 0.01f) transform.position = position;
    }

    public override bool IsPlayer() => true;

    public static List<Player> GetAllPlayers() => s_players;

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player player in s_players)
            if (Vector3.Distance(player.transform.position, point) < range) players.Add(player);
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    // ---- identity (in the ZDO, so other peers see who this is) ----

    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview == null || !m_nview.IsValid() || GetPlayerID() != 0L) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : 0L;

    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, "...") : "...";

    public override string GetHoverText() => GetPlayerName();

    public bool IsSleeping() => m_sleeping;

    public void SetSleeping(bool sleep) => m_sleeping = sleep;

    public override Skills GetSkills() => m_skills;

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null) m_skills.RaiseSkill(skill, value);
    }

    // The game plays its level-up effect here; the stand-in writes it to the game log.
    public void OnSkillLevelup(Skills.SkillType skill, float level)
    {
        Debug.Log("Skill " + skill + " reached level " + (int)level + " (" + GetPlayerName() + ")");
    }

    // ---- spawn ----

    public void OnSpawned(bool spawnValkyrie = false)
    {
        if (TryGetUniqueKeyValue("invrows", out string rows) && int.TryParse(rows, out int count))
            SetInventorySize(count);
        if (m_nview != null && m_nview.IsOwner()) UpdateMaxHealth();
    }

    // Player inventories are `rows + 1` high; the game allows at most 4 extra rows.
    public void SetInventorySize(int rows)
    {
        rows = Mathf.Clamp(rows, 0, 4);
        int height = rows + 1;
        m_inventory.SetHeight(height);
        AddUniqueKeyValue("invrows", rows.ToString());
        if (InventoryGui.instance != null) InventoryGui.instance.SetInventorySize(height);
        DropInvalidItems();
    }

    // Items left outside the grid after a resize fall to the ground.
    public void DropInvalidItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
        {
            if (item.m_gridPos.y < m_inventory.GetHeight() && item.m_gridPos.x < m_inventory.GetWidth()) continue;
            m_inventory.RemoveItem(item);
            if (item.m_dropPrefab != null)
                ItemDrop.DropItem(item, item.m_stack, transform.position + transform.forward + Vector3.up, transform.rotation);
        }
    }

    // No status effect here adds carry weight.
    public float GetMaxCarryWeight() => m_maxCarryWeight;

    // ---- unique keys and custom data (saved in the profile) ----

    public void AddUniqueKeyValue(string key, string value)
    {
        m_uniqueKeyValues[key] = value;
    }

    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniqueKeyValues.TryGetValue(key, out value);

    // ---- food and health ----

    public void ClearFood()
    {
        m_foods.Clear();
        UpdateMaxHealth();
    }

    private void UpdateFood(float dt)
    {
        if (m_foods.RemoveAll(food => (food.m_time -= dt) <= 0f) > 0) UpdateMaxHealth();
    }

    // A player's health comes from base health and food, not from a level.
    protected override void SetupMaxHealth() => UpdateMaxHealth();

    private void UpdateMaxHealth()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float max = m_baseHP + m_foods.Sum(food => food.m_health);
        if (!Mathf.Approximately(max, GetMaxHealth()) || m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, -1f) < 0f)
            SetMaxHealth(max);
    }

    // A fresh character for a new world: skills, forsaken power and known things are cleared.
    public void ResetCharacter()
    {
        m_guardianPowerCooldown = 0f;
        if (m_skills != null) m_skills.Clear();
    }

    // ---- death ----

    public override void OnDeath()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        Debug.Log("Player " + GetPlayerName() + " died");
        if (this == m_localPlayer) Achievements.AchievementStatIncrementEvent("Deaths");
        CreateTombStone();
        m_foods.Clear();
        if (m_skills != null) m_skills.OnDeath();
        m_seman.RemoveAllStatusEffects();
        if (this == m_localPlayer && Game.instance != null) Game.instance.RequestRespawn(10f, true);
    }

    // Everything carried goes into a tombstone at the place of death.
    private void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0 || m_tombstone == null) return;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.KeepInventory)) return;
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.KeepEquipped)) UnequipAllItems();
        GameObject tombstone = Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
        Container container = tombstone.GetComponent<Container>();
        container.GetInventory().MoveAll(m_inventory);
        tombstone.GetComponent<TombStone>().Setup(GetPlayerName(), GetPlayerID());
    }

    // ---- forsaken power ----

    public void SetGuardianPower(string name)
    {
        m_guardianPower = name ?? "";
        m_guardianSE = !string.IsNullOrEmpty(name) && ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) : null;
    }

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    // The power key: refused while the cooldown runs.
    public bool StartGuardianPower()
    {
        if (m_guardianSE == null || IsDead()) return false;
        if (m_guardianPowerCooldown > 0f)
        {
            Message(MessageHud.MessageType.Center, "$hud_powernotready");
            return false;
        }
        // Here a success starts nothing. In the game it sets off the power animation, whose event
        // then calls ActivateGuardianPower.
        return true;
    }

    // Gives the power's effect to every player within 10 m and starts the cooldown.
    public bool ActivateGuardianPower()
    {
        if (m_guardianPowerCooldown > 0f || m_guardianSE == null) return false;
        List<Player> players = new List<Player>();
        GetPlayersInRange(transform.position, 10f, players);
        foreach (Player player in players)
            player.GetSEMan().AddStatusEffect(m_guardianSE.NameHash(), true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    public void UpdateGuardianPower(float dt)
    {
        m_guardianPowerCooldown -= dt;
        if (m_guardianPowerCooldown < 0f) m_guardianPowerCooldown = 0f;
    }

    // ---- profile data ----

    public void Save(ZPackage pkg)
    {
        // This layout holds only these fields. The game's player data also carries known recipes,
        // materials, stations and other progress, so the two layouts differ.
        pkg.Write(1);
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(m_guardianPower ?? "");
        pkg.Write(m_guardianPowerCooldown);
        pkg.Write(m_uniqueKeyValues.Count);
        foreach (KeyValuePair<string, string> pair in m_uniqueKeyValues) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        m_inventory.Save(pkg);
        ZPackage skills = new ZPackage();
        if (m_skills != null) m_skills.Save(skills);
        pkg.Write(skills);
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        pkg.ReadSingle();
        float health = pkg.ReadSingle();
        SetGuardianPower(pkg.ReadString());
        m_guardianPowerCooldown = pkg.ReadSingle();
        m_uniqueKeyValues.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--) m_uniqueKeyValues[pkg.ReadString()] = pkg.ReadString();
        m_customData.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--) m_customData[pkg.ReadString()] = pkg.ReadString();
        // The saved rows first, so every saved item has its slot.
        if (TryGetUniqueKeyValue("invrows", out string rows) && int.TryParse(rows, out int n)) SetInventorySize(n);
        m_inventory.Load(pkg);
        ZPackage skills = pkg.ReadPackage();
        if (m_skills != null) m_skills.Load(skills);
        UpdateMaxHealth();
        if (health > 0f) SetHealth(Mathf.Min(health, GetMaxHealth()));
    }
}
