// Stand-in for Valheim (the game): Plant (a sapling that grows into its grown prefab) and Pickable (something picked by hand).
using UnityEngine;

public partial class Plant : MonoBehaviour, Hoverable
{
    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, (long)(ItemHelpers.Now() * 1000.0) + 1L);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        // This stub grows the plant as soon as its grow time has passed. It never checks m_biome,
        // a roof or free space, unlike the game's Plant, which does not grow while it is
        // unhealthy.
        if (TimeSincePlanted() > GetGrowTime()) Grow();
    }

    public double TimeSincePlanted()
    {
        if (m_nview == null || !m_nview.IsValid()) return 0.0;
        long planted = m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L);
        return planted == 0L ? 0.0 : System.Math.Max(0.0, ItemHelpers.Now() - planted / 1000.0);
    }

    // This plant's own grow time between m_growTime and m_growTimeMax, fixed by its ZDO id.
    public float GetGrowTime()
    {
        float value = 0.5f;
        if (m_nview != null && m_nview.IsValid())
        {
            ZDOID id = m_nview.GetZDO().m_uid;
            value = (float)new System.Random((int)(id.ID + id.UserID)).NextDouble();
        }
        return Mathf.Lerp(m_growTime, m_growTimeMax, value);
    }

    private void Grow()
    {
        if (m_grownPrefabs == null || m_grownPrefabs.Length == 0) return;
        GameObject grown = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        Vector3 position = transform.position;
        Quaternion rotation = transform.rotation;
        ZLog.Log("Plant: " + ItemHelpers.PrefabName(gameObject.name) + " grew into " + grown.name + " after " + TimeSincePlanted().ToString("0") + "s");
        ItemHelpers.DestroyNetworked(this, m_nview);
        m_nview = null;
        UnityEngine.Object.Instantiate(grown, position, rotation);
    }

    public string GetHoverText()
    {
        double left = System.Math.Max(0.0, GetGrowTime() - TimeSincePlanted());
        return ItemHelpers.Localize(m_name + " ( grows in " + System.Math.Ceiling(left) + "s )");
    }
}

public partial class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private bool IsPicked() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_picked, false);

    private void Update()
    {
        // A picked pickable with a respawn time grows back.
        if (m_respawnTimeMinutes <= 0f || !IsPicked() || !m_nview.IsOwner()) return;
        double picked = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L) / 1000.0;
        if (ItemHelpers.Now() - picked > m_respawnTimeMinutes * 60f) m_nview.GetZDO().Set(ZDOVars.s_picked, false);
    }

    private string DisplayName()
    {
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : ItemHelpers.PrefabName(gameObject.name);
    }

    public string GetHoverText()
    {
        if (IsPicked()) return "";
        return ItemHelpers.Localize(DisplayName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Pick");
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid() || IsPicked()) return false;
        ItemHelpers.Give(character, m_itemPrefab, m_amount, transform.position + Vector3.up * 0.5f);
        if (m_respawnTimeMinutes > 0f)
        {
            if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
            m_nview.GetZDO().Set(ZDOVars.s_picked, true);
            m_nview.GetZDO().Set(ZDOVars.s_pickedTime, (long)(ItemHelpers.Now() * 1000.0));
        }
        else
            ItemHelpers.DestroyNetworked(this, m_nview);
        return true;
    }
}
