// Stand-in for Valheim (the game): boot and the two scenes ("start": main menu, "main": the world session), built in code.
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UI = UnityEngine.UI;

public static partial class GameBoot
{
    // Managers of the world session, instantiated in this order when "main" loads.
    public static readonly string[] MainScenePrefabs =
        { "_ZNet", "_ZNetScene", "_ObjectDB", "_ZoneSystem", "_EnvMan", "_Hud", "_Console", "_GameCamera", "_Game" };
    public static readonly string[] StartScenePrefabs = { "_ObjectDB", "_Console" };

    // The host calls this once, after filling HostSettings: applies the save root and graphics device,
    // builds every prefab and registers the scene builders. Then the host runs the Chainloader and loads "start".
    public static void Boot()
    {
        if (!string.IsNullOrEmpty(HostSettings.SaveRoot)) Application.persistentDataPath = HostSettings.SaveRoot;
        SystemInfo.graphicsDeviceType = HostSettings.Server ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
        GamePrefabs.Build();
        EngineLoop.SceneBuilders["start"] = BuildStartScene;
        EngineLoop.SceneBuilders["main"] = BuildMainScene;
    }

    static void InstantiateAll(string[] names)
    {
        foreach (string name in names)
        {
            GameObject prefab = GamePrefabs.Get(name);
            if (prefab == null)
            {
                ZLog.LogWarning("Scene prefab " + name + " is missing");
                continue;
            }
            GameObject go = Object.Instantiate(prefab);
            go.name = name;
        }
    }

    public static void BuildMainScene()
    {
        InstantiateAll(MainScenePrefabs);
    }

    // The main menu: ObjectDB, console, the menu with its panels and the game's two logos.
    public static void BuildStartScene()
    {
        InstantiateAll(StartScenePrefabs);

        GameObject menu = new GameObject("Menu");
        menu.SetActive(false);
        GameObject characterPanel = Child(menu, "SelectCharacterPanel", false);
        GameObject startPanel = Child(menu, "StartGamePanel", false);
        GameObject failedPanel = Child(menu, "ConnectionFailedPanel", false);

        GameObject logo = Child(menu, "Logo", true);
        logo.AddComponent<UI.Image>().sprite = MakeSprite("Valheim_DeepNorth_Logo", 1024, 256);
        GameObject menuLogo = Child(menu, "LogoMenu", true);
        menuLogo.AddComponent<SpriteRenderer>().sprite = MakeSprite("Logo2_menu_highres", 2048, 512);

        FejdStartup fejd = menu.AddComponent<FejdStartup>();
        fejd.m_selectCharacterPanel = characterPanel;
        fejd.m_startGamePanel = startPanel;
        fejd.m_connectionFailedPanel = failedPanel;
        fejd.m_csName = Text(characterPanel, "CharacterName", "");
        fejd.m_worldName = Text(startPanel, "WorldName", "");
        Text(failedPanel, "Title", "Connection failed");
        fejd.m_connectionFailedError = Text(failedPanel, "Error", "");
        menu.SetActive(true);
    }

    static GameObject Child(GameObject parent, string name, bool active)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        child.SetActive(active);
        return child;
    }

    static TMP_Text Text(GameObject parent, string name, string text)
    {
        TextMeshProUGUI label = Child(parent, name, true).AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    static Sprite MakeSprite(string name, int width, int height)
    {
        Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, true);
        texture.name = name;
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        return sprite;
    }
}

public static partial class GamePrefabs
{
    // The menu's own prefabs (GameBoot.cs), built last: the session's "_Game".
    static void BuildMenu()
    {
        GameObject game = Create("_Game");
        game.AddComponent<Game>().m_playerPrefab = Get("Player");
    }
}

public static partial class HostActions
{
    // Runs the game for SECONDS of game time (frames until they have passed). While a network session is live (a listening
    // server, or peers in other processes), each frame also takes its step in real time, so messages can arrive.
    public static void Wait(float seconds)
    {
        int frames = System.Math.Max(1, (int)System.Math.Ceiling(seconds / EngineLoop.FrameStep - 1E-4));
        for (int i = 0; i < frames && !EngineLoop.QuitRequested; i++)
        {
            EngineLoop.Frame();
            if (ZNet.IsNetworkActive()) System.Threading.Thread.Sleep((int)(EngineLoop.FrameStep * 1000f));
        }
    }

    static partial void RegisterMenuActions()
    {
        Actions["/start"] = args =>
        {
            if (FejdStartup.instance == null) { Say("/start: not at the main menu"); return; }
            FejdStartup.instance.StartWorld(args.Length > 0 ? string.Join(" ", args) : null);
        };
        Actions["/join"] = args =>
        {
            if (FejdStartup.instance == null) { Say("/join: not at the main menu"); return; }
            if (args.Length < 1 || !args[0].Contains(":")) { Say("Usage: /join HOST:PORT"); return; }
            FejdStartup.instance.JoinServerAt(args[0]);
        };
        Actions["/logout"] = args =>
        {
            if (Game.instance == null) { Say("/logout: not in a world"); return; }
            Game.instance.Logout();
        };
        Actions["/quit"] = args => Application.Quit();
        Actions["/wait"] = args =>
        {
            if (args.Length < 1 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) || seconds < 0f)
            {
                Say("Usage: /wait SECONDS");
                return;
            }
            Wait(seconds);
        };
    }
}
