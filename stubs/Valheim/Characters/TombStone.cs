// Stand-in for Valheim (the game): TombStone, the grave holding a dead player's items; it despawns once emptied.
using TMPro;
using UnityEngine;

public partial class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_text = "$piece_tombstone";
    public GameObject m_floater;
    public TMP_Text m_worldText;

    private ZNetView m_nview;
    private Container m_container;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
        if (m_container != null) m_container.m_name = m_text;
        if (m_floater != null) m_floater.SetActive(false);
        if (m_nview == null || !m_nview.IsValid()) return;
        // The first owner remembers when and where the grave was made.
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_timeOfDeath, 0L) == 0L)
        {
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            m_nview.GetZDO().Set(ZDOVars.s_timeOfDeath, (long)(now * System.TimeSpan.TicksPerSecond) + 1L);
            m_nview.GetZDO().Set(ZDOVars.s_spawnPoint, transform.position);
        }
    }

    protected virtual void Start()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        string owner = GetOwnerName();
        if (m_container != null) m_container.m_name = owner;
        if (m_worldText != null) m_worldText.text = owner;
    }

    // The game checks its grave regularly; here every frame.
    protected virtual void Update()
    {
        UpdateDespawn();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName);
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
        if (m_container != null) m_container.m_name = ownerName;
        if (m_worldText != null) m_worldText.text = ownerName;
    }

    public string GetOwnerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName, "") : "";

    private void UpdateDespawn()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_floater != null) UpdateFloater();
        if (!m_nview.IsOwner()) return;
        PositionCheck();
        if (m_container != null && m_container.GetInventory() != null && m_container.GetInventory().NrOfItems() <= 0)
        {
            Debug.Log("Tombstone of " + GetOwnerName() + " is empty and despawns");
            m_nview.Destroy();
        }
    }

    // A grave that sank below the water surface floats up to it, its floater showing.
    private void UpdateFloater()
    {
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.MinValue;
        bool floating = !Character.InInterior(transform.position) && transform.position.y < water;
        if (floating && m_nview.IsOwner())
        {
            Vector3 position = transform.position;
            position.y = water;
            transform.position = position;
        }
        m_floater.SetActive(floating);
    }

    // A grave pushed more than 4 m from where it was made, or sunk into the ground, is put back.
    private void PositionCheck()
    {
        Vector3 spawnPoint = m_nview.GetZDO().GetVec3(ZDOVars.s_spawnPoint, transform.position);
        Vector3 offset = spawnPoint - transform.position;
        offset.y = 0f;
        if (offset.magnitude > 4f)
        {
            Debug.Log("Tombstone moved too far from spawn position, reseting position");
            transform.position = spawnPoint;
        }
        if (!Character.InInterior(transform.position) && ZoneSystem.instance != null
            && ZoneSystem.instance.GetGroundHeight(transform.position, out float ground) && transform.position.y < ground - 1f)
        {
            Vector3 position = transform.position;
            position.y = ground + 0.5f;
            transform.position = position;
        }
    }

    public string GetHoverText()
    {
        string name = m_container != null ? m_container.m_name : GetOwnerName();
        if (m_container != null && m_container.GetInventory() != null && m_container.GetInventory().NrOfItems() > 0)
            name += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return ItemHelpers.Localize(name);
    }

    // Taking the grave: everything moves to the character's inventory.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || m_container == null) return false;
        if (m_container.GetInventory().NrOfItems() == 0) return false;
        // Here every item moves at once, with no check of room or of whose grave it is, and no
        // status effect is given. The game's tombstone checks that the items fit and grants its
        // owner the Corpse Run effect.
        character.GetInventory().MoveAll(m_container.GetInventory());
        return true;
    }
}
