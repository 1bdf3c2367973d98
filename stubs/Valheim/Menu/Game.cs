// Stand-in for Valheim (the game): the world session's game object: the local player's spawn/respawn, saving and logout.
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class Game : MonoBehaviour
{
    static Game m_instance;
    public static Game instance => m_instance;
    public static bool isModded;

    static string m_profileFilename;
    static FileHelpers.FileSource m_profileFileSource = FileHelpers.FileSource.Local;

    public GameObject m_playerPrefab;
    public string m_StartLocation = "StartTemple";
    // Seconds to wait for the area around a logout point or grave to load before spawning there.
    public float m_respawnLoadDuration = 1f;
    // Without a StartTemple in the world, players spawn at the origin after this long.
    public float m_startLocationTimeout = 5f;
    public float m_saveInterval = 1800f;

    PlayerProfile m_playerProfile;
    bool m_requestRespawn;
    bool m_respawnAfterDeath;
    float m_respawnDelay = -1f;
    float m_respawnWait;
    float m_saveTimer;
    bool m_shuttingDown;
    bool m_firstSpawn = true;

    public static void SetProfile(string filename, FileHelpers.FileSource fileSource)
    {
        m_profileFilename = filename;
        m_profileFileSource = fileSource;
    }

    void Awake()
    {
        m_instance = this;
        if (m_playerPrefab == null) m_playerPrefab = GamePrefabs.Get("Player");
        Application.quitting += OnApplicationQuitting;
        if (IsDedicatedServer()) return;
        m_playerProfile = new PlayerProfile(m_profileFilename ?? PlayerProfile.FileNameFor(HostSettings.PlayerName), m_profileFileSource);
        if (!m_playerProfile.Load())
        {
            ZLog.Log("No character file for " + m_playerProfile.GetFilename() + "; a new one is made");
            m_playerProfile.SetName(m_profileFilename ?? HostSettings.PlayerName);
            m_playerProfile.Save();
        }
        m_requestRespawn = true;
        m_respawnWait = 0f;
    }

    void OnDestroy()
    {
        Application.quitting -= OnApplicationQuitting;
        if (m_instance == this) m_instance = null;
    }

    static bool IsDedicatedServer()
    {
        return ZNet.instance != null ? ZNet.instance.IsDedicated() : HostSettings.Server;
    }

    void Update()
    {
        if (m_shuttingDown) return;
        float dt = Time.deltaTime;
        UpdateRespawn(dt);
        UpdateSaving(dt);
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public bool IsShuttingDown() => m_shuttingDown;

    // Player.OnDeath asks for this: after the delay the dead player's data is kept and the body removed,
    // then the player spawns again where FindSpawnPoint allows.
    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_respawnAfterDeath = afterDeath;
        m_respawnDelay = Mathf.Max(0f, delay);
    }

    void BeginRespawn()
    {
        ZLog.Log("Starting respawn");
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            m_playerProfile.SavePlayerData(player);
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(player.gameObject);
            else Destroy(player.gameObject);
        }
        m_respawnWait = 0f;
        m_requestRespawn = true;
    }

    void UpdateRespawn(float dt)
    {
        if (m_playerProfile == null || ZNet.instance == null || ZNetScene.instance == null) return;
        if (m_respawnDelay >= 0f)
        {
            m_respawnDelay -= dt;
            if (m_respawnDelay < 0f) BeginRespawn();
            return;
        }
        if (!m_requestRespawn) return;
        // The dead player's object goes at the end of the frame it was destroyed in.
        if (Player.m_localPlayer != null) return;
        if (!ZNet.instance.IsServer() && ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return;
        if (!FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, dt)) return;
        if (!usedLogoutPoint) m_playerProfile.ClearLoguoutPoint();
        m_requestRespawn = false;
        SpawnPlayer(point);
    }

    // Where the local player (re)spawns: the logout point when entering a world, else the StartTemple
    // (the origin if the world has none).
    bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        m_respawnWait += dt;
        usedLogoutPoint = false;
        if (!m_respawnAfterDeath && m_playerProfile.HaveLogoutPoint())
        {
            Vector3 logoutPoint = m_playerProfile.GetLogoutPoint();
            ZNet.instance.SetReferencePosition(logoutPoint);
            if (m_respawnWait > m_respawnLoadDuration && ZNetScene.instance.IsAreaReady(logoutPoint))
            {
                point = logoutPoint;
                usedLogoutPoint = true;
                return true;
            }
            point = Vector3.zero;
            return false;
        }
        // No bed is looked for here, and the saved custom point is used as it stands, whereas the
        // game spawns at a bed found near that point and clears the point, with a message, when
        // the bed is gone.
        if (m_playerProfile.HaveCustomSpawnPoint())
        {
            point = m_playerProfile.GetCustomSpawnPoint();
            ZNet.instance.SetReferencePosition(point);
            return m_respawnWait > m_respawnLoadDuration && ZNetScene.instance.IsAreaReady(point);
        }
        Vector3 start;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon(m_StartLocation, out Vector3 temple))
            start = temple;
        else if (m_respawnWait > m_startLocationTimeout)
            start = Vector3.zero;
        else
        {
            ZNet.instance.SetReferencePosition(Vector3.zero);
            point = Vector3.zero;
            return false;
        }
        ZNet.instance.SetReferencePosition(start);
        if (!ZNetScene.instance.IsAreaReady(start))
        {
            point = Vector3.zero;
            return false;
        }
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(start, out float height)) start.y = height;
        point = start;
        return true;
    }

    Player SpawnPlayer(Vector3 spawnPoint)
    {
        ZLog.Log("Spawning player at " + spawnPoint);
        if (m_playerPrefab == null) m_playerPrefab = GamePrefabs.Get("Player");
        GameObject go = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        m_playerProfile.LoadPlayerData(player);
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null) ZNet.instance.SetCharacterID(nview.GetZDO().m_uid);
        player.OnSpawned(m_firstSpawn);
        m_firstSpawn = false;
        m_respawnAfterDeath = false;
        Achievements.AchievementStatIncrementEvent("Spawns", 1);
        return player;
    }

    public void SavePlayerProfile(bool setLogoutPoint)
    {
        if (m_playerProfile == null) return;
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            m_playerProfile.SavePlayerData(player);
            if (setLogoutPoint)
            {
                if (player.IsDead()) m_playerProfile.ClearLoguoutPoint();
                else m_playerProfile.SetLogoutPoint(player.transform.position);
            }
        }
        m_playerProfile.Save();
    }

    void UpdateSaving(float dt)
    {
        m_saveTimer += dt;
        if (m_saveTimer < m_saveInterval) return;
        m_saveTimer = 0f;
        SavePlayerProfile(false);
        if (ZNet.instance != null && ZNet.instance.IsServer()) ZNet.instance.Save(false);
    }

    // Saves (world and character) and, by default, returns to the main menu.
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (m_shuttingDown) return;
        Shutdown(save);
        if (changeToStartScene) SceneManager.LoadScene("start");
    }

    void Shutdown(bool save = true)
    {
        if (m_shuttingDown) return;
        ZLog.Log("Shutting down");
        m_shuttingDown = true;
        if (save) SavePlayerProfile(true);
        if (ZNet.instance != null) ZNet.instance.Shutdown(save);
    }

    void OnApplicationQuitting()
    {
        Shutdown(true);
    }
}
