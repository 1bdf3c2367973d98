// Stand-in for Valheim (the game): ties a GameObject to its ZDO; object RPCs go to the ZDO's owner.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    // Set by ZNetScene while it instantiates an object for an existing ZDO.
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;
    static bool m_ghostInit;

    ZDO m_zdo;
    bool m_ghost;
    Dictionary<int, ZRoutedRpc.RoutedMethodBase> m_functions;

    public static void StartGhostInit() => m_ghostInit = true;
    public static void FinishGhostInit() => m_ghostInit = false;

    // Views that have taken (or made) their ZDO. Kept outside the object so a clone of a live object starts fresh.
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ZNetView, object> s_initialized =
        new System.Runtime.CompilerServices.ConditionalWeakTable<ZNetView, object>();

    void Awake() => EnsureInit();

    // Runs at Awake, or earlier when another component of the object (e.g. its own Awake) asks for the ZDO first.
    void EnsureInit()
    {
        if (s_initialized.TryGetValue(this, out _)) return;
        // A prefab (inactive, under GamePrefabs.Root) never gets a ZDO.
        if (!gameObject.activeInHierarchy) return;
        s_initialized.Add(this, null);
        // A clone of a live object must not keep the original's ZDO or RPC table.
        m_zdo = null;
        m_ghost = false;
        m_functions = null;
        // No world session (main menu): the object has no ZDO and IsValid() is false.
        if (ZDOMan.instance == null) return;
        string prefabName = GetPrefabName();
        int prefabHash = prefabName.GetStableHashCode();
        if (m_useInitZDO && m_initZDO != null && m_initZDO.GetPrefab() == prefabHash)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            if (m_zdo.Type != m_type && m_zdo.IsOwner()) m_zdo.SetType(m_type);
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefabHash);
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set(ZNetScene.s_scaleHash, transform.localScale);
            if (m_ghostInit)
            {
                // Built only to be stored: the object is destroyed soon, its ZDO stays and ZNetScene makes the object again when a player comes near.
                m_ghost = true;
                return;
            }
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    void OnDestroy()
    {
        if (m_zdo != null && !m_ghost && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    // The prefab's name: the object's name up to the first '(' or ' ' ("Boar(Clone)" -> "Boar").
    public string GetPrefabName() => PrefabNameOf(gameObject.name);

    internal static string PrefabNameOf(string name)
    {
        int i = name.IndexOfAny(new[] { '(', ' ' });
        return i >= 0 ? name.Substring(0, i) : name;
    }

    public ZDO GetZDO()
    {
        EnsureInit();
        return m_zdo;
    }

    public bool IsValid()
    {
        EnsureInit();
        return m_zdo != null && m_zdo.IsValid();
    }

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (!IsOwner() && m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void ResetZDO()
    {
        m_zdo = null;
    }

    // Removes the object and its ZDO from the world.
    public void Destroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    // ---- object RPCs ----
    public void Register<T>(string name, Action<long, T> f)
    {
        EnsureInit();
        if (m_functions == null) m_functions = new Dictionary<int, ZRoutedRpc.RoutedMethodBase>();
        m_functions[name.GetStableHashCode()] = new ZRoutedRpc.RoutedMethod<T>(f);
    }

    // To the ZDO's owner (in one process: this process, at once).
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    // To a named peer (ZNetView.Everybody for all).
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (m_functions != null && m_functions.TryGetValue(data.m_methodHash, out ZRoutedRpc.RoutedMethodBase method))
        {
            try { method.Invoke(data.m_senderPeerID, data.m_parameters); }
            catch (Exception e) { ZLog.LogError("RPC on " + gameObject.name + " failed: " + e); }
        }
    }
}
