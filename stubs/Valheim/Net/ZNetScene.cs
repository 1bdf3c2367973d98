// Stand-in for Valheim (the game): the prefabs by name/hash and the live object of each ZDO near the reference position.
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    static ZNetScene s_instance;
    public static ZNetScene instance => s_instance;

    internal static readonly int s_scaleHash = "scale".GetStableHashCode();

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    // Objects are made for ZDOs within this XZ distance of a reference position, and removed (ZDO kept) beyond the second.
    public float m_activeDistance = 128f;
    public float m_removeDistance = 300f;

    Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    // ZDOs whose object was destroyed directly (not through ZNetScene): not made again in this session.
    HashSet<ZDOID> m_orphans = new HashSet<ZDOID>();
    bool m_removing;
    float m_createTimer;

    void Awake()
    {
        s_instance = this;
        // A clone of the prefab must not share the prefab's collections.
        m_prefabs = new List<GameObject>();
        m_nonNetViewPrefabs = new List<GameObject>();
        m_namedPrefabs = new Dictionary<int, GameObject>();
        m_instances = new Dictionary<ZDO, ZNetView>();
        m_orphans = new HashSet<ZDOID>();
        RefreshPrefabs();
    }

    void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    // m_prefabs: every networked prefab of GamePrefabs.All; m_nonNetViewPrefabs: the rest.
    void RefreshPrefabs()
    {
        m_prefabs.Clear();
        m_nonNetViewPrefabs.Clear();
        foreach (GameObject prefab in GamePrefabs.All)
        {
            if (prefab == null) continue;
            if (prefab.GetComponent<ZNetView>() != null) m_prefabs.Add(prefab);
            else m_nonNetViewPrefabs.Add(prefab);
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        if (m_namedPrefabs.Count != GamePrefabs.All.Count)
        {
            RefreshPrefabs();
            if (m_namedPrefabs.TryGetValue(hash, out prefab) && prefab != null) return prefab;
        }
        return null;
    }

    public static string GetPrefabName(GameObject go) => ZNetView.PrefabNameOf(go.name);

    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null) return null;
        if (m_instances.TryGetValue(zdo, out ZNetView view) && view != null) return view;
        return null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo] = view;
        m_orphans.Remove(zdo.m_uid);
    }

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView current) || current != view) return;
        m_instances.Remove(zdo);
        if (!m_removing && zdo.IsValid()) m_orphans.Add(zdo.m_uid);
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        m_orphans.Remove(zdo.m_uid);
        if (m_instances.TryGetValue(zdo, out ZNetView view))
        {
            m_instances.Remove(zdo);
            if (view != null) Object.Destroy(view.gameObject);
        }
    }

    // Destroys a networked object and its ZDO (as the game: take ownership, destroy the ZDO, then the object).
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsValid() && ZDOMan.instance != null)
            {
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        Object.Destroy(go);
    }

    // True when every ZDO near the point has its object.
    public bool IsAreaReady(Vector3 point)
    {
        if (ZDOMan.instance == null) return false;
        CreateObjects(new List<Vector3> { point });
        foreach (ZDO zdo in ZDOMan.instance.AllZDOs())
            if (InRange(zdo.GetPosition(), point, m_activeDistance) && NeedsInstance(zdo)) return false;
        return true;
    }

    static bool InRange(Vector3 a, Vector3 b, float distance)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return dx * dx + dz * dz <= distance * distance;
    }

    bool NeedsInstance(ZDO zdo) =>
        zdo.IsValid() && zdo.GetPrefab() != 0 && !m_instances.ContainsKey(zdo) && !m_orphans.Contains(zdo.m_uid) &&
        GetPrefab(zdo.GetPrefab()) != null;

    void Update()
    {
        if (ZDOMan.instance == null || ZNet.instance == null) return;
        m_createTimer -= Time.deltaTime;
        if (m_createTimer > 0f) return;
        m_createTimer = 0.2f;
        List<Vector3> refs = ReferencePositions();
        CreateObjects(refs);
        RemoveObjects(refs);
    }

    void LateUpdate()
    {
        // The owner keeps its objects' ZDOs at the objects' place; other peers move their copies to the ZDO.
        List<KeyValuePair<ZDO, ZNetView>> dead = null;
        foreach (var pair in m_instances)
        {
            ZNetView view = pair.Value;
            if (view == null)
            {
                (dead ??= new List<KeyValuePair<ZDO, ZNetView>>()).Add(pair);
                continue;
            }
            ZDO zdo = pair.Key;
            Transform t = view.transform;
            if (zdo.IsOwner() || !zdo.HasOwner())
            {
                zdo.SetPosition(t.position);
                zdo.SetRotation(t.rotation);
            }
            else
            {
                t.position = zdo.GetPosition();
                t.rotation = zdo.GetRotation();
            }
        }
        if (dead != null)
            foreach (var pair in dead) m_instances.Remove(pair.Key);
    }

    // The server makes objects near itself (a listen host's player); a dedicated server near its clients.
    List<Vector3> ReferencePositions()
    {
        var refs = new List<Vector3>();
        ZNet net = ZNet.instance;
        if (!net.IsDedicated() || !net.IsServer()) refs.Add(net.GetReferencePosition());
        if (net.IsServer())
            foreach (ZNetPeer peer in net.GetPeers())
                if (peer.IsReady()) refs.Add(peer.GetRefPos());
        return refs;
    }

    void CreateObjects(List<Vector3> refs)
    {
        if (ZDOMan.instance == null || ZNet.instance == null) return;
        List<ZDO> todo = null;
        foreach (ZDO zdo in ZDOMan.instance.AllZDOs())
        {
            if (!NeedsInstance(zdo)) continue;
            foreach (Vector3 r in refs)
            {
                if (!InRange(zdo.GetPosition(), r, m_activeDistance)) continue;
                (todo ??= new List<ZDO>()).Add(zdo);
                break;
            }
        }
        if (todo == null) return;
        foreach (ZDO zdo in todo) CreateObject(zdo);
    }

    GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        // Nobody owns a loaded ZDO: the server hands it to the peer it is made for (here: itself).
        if (!zdo.HasOwner() && ZNet.instance.IsServer()) zdo.SetOwner(ZDOMan.GetSessionID());
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        GameObject go;
        try
        {
            go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.m_useInitZDO = false;
            ZNetView.m_initZDO = null;
        }
        if (go != null && zdo.GetVec3(s_scaleHash, out Vector3 scale)) go.transform.localScale = scale;
        if (!m_instances.ContainsKey(zdo))
        {
            // The prefab's view did not take the ZDO (e.g. inactive prefab root): keep the pairing anyway.
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                m_orphans.Add(zdo.m_uid);
                if (go != null) Object.Destroy(go);
                return null;
            }
        }
        return go;
    }

    void RemoveObjects(List<Vector3> refs)
    {
        // Nobody to make objects for (a dedicated server without players): keep what exists.
        if (refs.Count == 0) return;
        List<ZNetView> far = null;
        foreach (var pair in m_instances)
        {
            if (pair.Value == null) continue;
            if (Player.m_localPlayer != null && pair.Value.gameObject == Player.m_localPlayer.gameObject) continue;
            bool near = false;
            foreach (Vector3 r in refs)
                if (InRange(pair.Key.GetPosition(), r, m_removeDistance)) { near = true; break; }
            if (!near) (far ??= new List<ZNetView>()).Add(pair.Value);
        }
        if (far == null) return;
        m_removing = true;
        try
        {
            foreach (ZNetView view in far)
            {
                m_instances.Remove(view.GetZDO());
                view.ResetZDO();
                Object.Destroy(view.gameObject);
            }
        }
        finally { m_removing = false; }
    }
}
