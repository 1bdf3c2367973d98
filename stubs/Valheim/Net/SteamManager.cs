// Stand-in for Valheim (the game): Steam start-up (no Steam here; initializing just succeeds).
using UnityEngine;

public partial class SteamManager : MonoBehaviour
{
    static SteamManager s_instance;
    static bool s_everInitialized;

    public static SteamManager instance => s_instance;

    public static bool Initialized { get; private set; }

    // As the game: creates the manager object (kept across scenes) and reports whether Steam came up.
    public static bool Initialize()
    {
        if (s_instance == null)
        {
            var go = new GameObject("SteamManager");
            Object.DontDestroyOnLoad(go);
            s_instance = go.AddComponent<SteamManager>();
        }
        Initialized = true;
        if (!s_everInitialized) ZLog.Log("Steam initialized (stand-in)");
        s_everInitialized = true;
        return Initialized;
    }

    void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
            Initialized = false;
        }
    }
}
