// Stand-in for Valheim (the game): the main menu — character and world selection, starting or joining a world.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class FejdStartup : MonoBehaviour
{
    static FejdStartup m_instance;
    public static FejdStartup instance => m_instance;

    // Panels (built by the menu scene): character selection, start game, connection failed.
    public GameObject m_selectCharacterPanel;
    public GameObject m_startGamePanel;
    public GameObject m_connectionFailedPanel;
    public TMP_Text m_connectionFailedError;
    public TMP_Text m_csName;        // selected character, on the character panel
    public TMP_Text m_worldName;     // selected world, on the start-game panel

    // What the player typed into the menu's name fields (from the host's --name and --world).
    public string m_newCharacterName;
    public string m_newWorldName;

    ServerJoinData m_joinServer = ServerJoinData.None;
    ServerJoinData m_queuedJoinServer = ServerJoinData.None;
    internal static string ServerPassword { get; set; }

    List<PlayerProfile> m_profiles = new List<PlayerProfile>();
    int m_profileIndex = -1;
    List<World> m_worlds = new List<World>();
    World m_world;
    bool m_startingWorld;
    bool m_startDedicated;

    // The command line is read once per process, as the game does (+connect, -seed only for the first menu).
    static bool s_argumentsParsed;

    public void Awake()
    {
        m_instance = this;
        if (string.IsNullOrEmpty(m_newCharacterName)) m_newCharacterName = HostSettings.PlayerName;
        if (string.IsNullOrEmpty(m_newWorldName)) m_newWorldName = HostSettings.WorldName;
        bool firstMenu = !s_argumentsParsed;
        s_argumentsParsed = true;
        if (firstMenu)
        {
            World.s_newWorldSeed = string.IsNullOrEmpty(HostSettings.Seed) ? null : HostSettings.Seed;
            if (!HostSettings.Server) ServerPassword = HostSettings.Password;
            if (!HostSettings.Server && !string.IsNullOrEmpty(HostSettings.Connect))
                m_queuedJoinServer = new ServerJoinDataDedicated(HostSettings.Connect);
        }
        if (HostSettings.Server)
        {
            m_startDedicated = ParseServerArguments();
            return;
        }
        // A client's platform (Steam Cloud) has cloud storage; a dedicated server has none.
        FileHelpers.m_cloudEnabled = true;
        WorldGenerator.Initialize(World.GetMenuWorld());
        UpdateCharacterList();
        ShowCharacterSelection();
        ShowConnectError();
    }

    void Start()
    {
        if (m_startDedicated)
        {
            m_startDedicated = false;
            OnWorldStart();
            return;
        }
        // The player makes a character on the menu's first frame when there is none yet.
        if (!HostSettings.Server && m_profileIndex < 0) OnNewCharacterDone(false);
        // The stub presses Start on the character panel by itself when no connection error is
        // showing. The game waits for the player to click.
        if (!HostSettings.Server && m_selectCharacterPanel != null && m_selectCharacterPanel.activeSelf
            && (m_connectionFailedPanel == null || !m_connectionFailedPanel.activeSelf))
            OnCharacterStart();
    }

    void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    // Dedicated server: check the password, start Steam, load or make the world.
    bool ParseServerArguments()
    {
        string serverName = HostSettings.WorldName;
        string password = HostSettings.Password ?? "";
        if (password.Length > 0)
        {
            string error = null;
            if (password.Length < 5) error = "Password is too short (at least 5 characters)";
            else if (serverName.IndexOf(password, StringComparison.OrdinalIgnoreCase) >= 0) error = "Password can not be a part of the server name";
            if (error != null)
            {
                ZLog.LogError("Error bad password: " + error);
                Application.Quit();
                return false;
            }
        }
        if (!SteamManager.Initialize())
        {
            ZLog.LogError("Steam is not initialized");
            Application.Quit();
            return false;
        }
        m_world = World.GetCreateWorld(serverName, FileHelpers.FileSource.Local);
        ZLog.Log("Dedicated server: world " + m_world.m_name + " (seed " + m_world.m_seedName + "), port " + HostSettings.Port);
        return true;
    }

    // ---- characters ----
    public void UpdateCharacterList()
    {
        m_profiles = PlayerProfile.GetAllPlayerProfiles();
        m_profileIndex = m_profiles.FindIndex(p => string.Equals(p.GetName(), m_newCharacterName, StringComparison.OrdinalIgnoreCase));
        if (m_csName != null)
            m_csName.text = m_profileIndex >= 0 ? "Character: " + m_profiles[m_profileIndex].GetName() : "No character";
    }

    public void OnNewCharacterDone(bool forceLocal)
    {
        string name = m_newCharacterName;
        PlayerProfile profile = new PlayerProfile(PlayerProfile.FileNameFor(name), NewSaveSource(forceLocal));
        profile.SetName(name);
        profile.Save();
        ZLog.Log("New character " + name + " saved to " + profile.GetPath());
        UpdateCharacterList();
    }

    // New saves go to cloud storage when the platform has it (and the player did not ask for local), else local.
    static FileHelpers.FileSource NewSaveSource(bool forceLocal)
    {
        return forceLocal || !FileHelpers.m_cloudEnabled ? FileHelpers.FileSource.Local : FileHelpers.FileSource.Cloud;
    }

    void ShowCharacterSelection()
    {
        if (m_startGamePanel != null) m_startGamePanel.SetActive(false);
        if (m_selectCharacterPanel != null) m_selectCharacterPanel.SetActive(true);
    }

    // "Start" on the character panel: join the queued server, or go on to the world selection.
    public void OnCharacterStart()
    {
        if (!SelectProfile()) return;
        if (m_selectCharacterPanel != null) m_selectCharacterPanel.SetActive(false);
        if (m_queuedJoinServer != null && m_queuedJoinServer.IsValid)
        {
            m_joinServer = m_queuedJoinServer;
            m_queuedJoinServer = ServerJoinData.None;
            JoinServer();
            return;
        }
        if (m_startGamePanel != null) m_startGamePanel.SetActive(true);
        UpdateWorldList(true);
    }

    bool SelectProfile()
    {
        if (m_profileIndex < 0 || m_profileIndex >= m_profiles.Count) UpdateCharacterList();
        if (m_profileIndex < 0) OnNewCharacterDone(false);
        if (m_profileIndex < 0) return false;
        PlayerProfile profile = m_profiles[m_profileIndex];
        Game.SetProfile(profile.GetFilename(), profile.m_fileSource);
        return true;
    }

    // ---- worlds ----
    public void UpdateWorldList(bool centerSelection)
    {
        m_worlds = SaveSystem.GetWorldList();
        m_world = m_worlds.Find(w => string.Equals(w.m_name, m_newWorldName, StringComparison.OrdinalIgnoreCase));
        if (m_worldName != null)
            m_worldName.text = m_world != null ? "World: " + m_world.m_name : "World: " + m_newWorldName + " (new)";
    }

    public void OnNewWorldDone(bool forceLocal)
    {
        m_world = World.GetCreateWorld(m_newWorldName, NewSaveSource(forceLocal));
        ZLog.Log("New world " + m_world.m_name + " saved to " + m_world.GetMetaPath());
        UpdateWorldList(true);
    }

    // "Start" on the start-game panel: host the selected world (a listen server, or the dedicated server's world).
    public void OnWorldStart()
    {
        if (m_startingWorld) return;
        if (!HostSettings.Server)
        {
            if (!SelectProfile()) return;
            UpdateWorldList(true);
            if (m_world == null) OnNewWorldDone(false);
        }
        if (m_world == null) return;
        m_startingWorld = true;
        World.s_newWorldSeed = null;
        ZLog.Log("Starting world " + m_world.m_name);
        ZNet.SetServer(true, HostSettings.Server || HostSettings.Listen, false, m_world.m_name, HostSettings.Password ?? "", m_world);
        TransitionToMainScene();
    }

    // The host's /start [WORLD].
    public void StartWorld(string worldName)
    {
        if (!string.IsNullOrEmpty(worldName)) m_newWorldName = worldName;
        OnWorldStart();
    }

    // ---- joining ----
    public void JoinServer()
    {
        if (m_joinServer == null || !m_joinServer.IsValid) return;
        if (!SelectProfile()) return;
        ServerJoinDataDedicated dedicated = m_joinServer as ServerJoinDataDedicated;
        if (dedicated == null)
        {
            ZLog.LogError("Can not join " + m_joinServer + ": only direct connections are supported");
            return;
        }
        m_startingWorld = true;
        ZLog.Log("Joining server " + dedicated);
        ZNet.ResetConnectionStatus();
        ZNet.SetServerHost(dedicated.GetHost(), dedicated.m_port);
        ZNet.SetServer(false, false, false, "", "", null);
        TransitionToMainScene();
    }

    // The host's /join HOST:PORT.
    public void JoinServerAt(string address)
    {
        m_joinServer = new ServerJoinDataDedicated(address);
        JoinServer();
    }

    void TransitionToMainScene()
    {
        if (m_selectCharacterPanel != null) m_selectCharacterPanel.SetActive(false);
        if (m_startGamePanel != null) m_startGamePanel.SetActive(false);
        SceneManager.LoadScene("main");
    }

    // ---- connection errors ----
    void ShowConnectError(ZNet.ConnectionStatus statusOverride = ZNet.ConnectionStatus.None)
    {
        ZNet.ConnectionStatus status = statusOverride == ZNet.ConnectionStatus.None ? ZNet.GetConnectionStatus() : statusOverride;
        if (status == ZNet.ConnectionStatus.None || status == ZNet.ConnectionStatus.Connecting || status == ZNet.ConnectionStatus.Connected)
            return;
        if (m_connectionFailedPanel == null) return;
        m_connectionFailedPanel.SetActive(true);
        if (m_connectionFailedError != null) m_connectionFailedError.text = ConnectErrorText(status);
        ZLog.Log("Connection failed: " + status);
    }

    static string ConnectErrorText(ZNet.ConnectionStatus status)
    {
        switch (status)
        {
            case ZNet.ConnectionStatus.ErrorVersion: return "Incompatible version";
            case ZNet.ConnectionStatus.ErrorConnectFailed: return "Failed to connect";
            case ZNet.ConnectionStatus.ErrorDisconnected: return "Disconnected";
            case ZNet.ConnectionStatus.ErrorPassword: return "Wrong password";
            case ZNet.ConnectionStatus.ErrorAlreadyConnected: return "Already connected";
            case ZNet.ConnectionStatus.ErrorBanned: return "You are banned";
            case ZNet.ConnectionStatus.ErrorFull: return "Server is full";
            case ZNet.ConnectionStatus.ErrorKicked: return "Kicked";
            default: return "Connection failed (" + status + ")";
        }
    }

    public void OnConnectionFailedOk()
    {
        if (m_connectionFailedPanel != null) m_connectionFailedPanel.SetActive(false);
        ZNet.ResetConnectionStatus();
        m_startingWorld = false;
        ShowCharacterSelection();
    }
}
