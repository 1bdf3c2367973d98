// Stand-in for Valheim (the game): a networked stand-in for a placed location. Its ZDO names the location and
// seed; wherever the object is loaded (after a reload, on a client) it spawns the location's static part.
using UnityEngine;

public partial class LocationProxy : MonoBehaviour
{
    const string LocationKey = "location";
    const string SeedKey = "seed";

    ZNetView m_nview;
    GameObject m_instance;
    bool m_attempted;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        SpawnLocation();
    }

    void Update()
    {
        if (m_instance == null && !m_attempted) SpawnLocation();
    }

    public void SetLocation(string location, int seed, bool spawnNow)
    {
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.GetZDO().Set(LocationKey, location);
        m_nview.GetZDO().Set(SeedKey, seed);
        if (spawnNow) SpawnLocation();
    }

    bool SpawnLocation()
    {
        if (m_instance != null) return true;
        if (m_nview == null || m_nview.GetZDO() == null || ZoneSystem.instance == null) return false;
        string location = m_nview.GetZDO().GetString(LocationKey, "");
        if (location.Length == 0) return false;
        int seed = m_nview.GetZDO().GetInt(SeedKey, 0);
        m_attempted = true;
        m_instance = ZoneSystem.instance.SpawnProxyLocation(location, seed, transform.position, transform.rotation);
        if (m_instance == null) return false;
        m_instance.transform.SetParent(transform, true);
        return true;
    }
}
