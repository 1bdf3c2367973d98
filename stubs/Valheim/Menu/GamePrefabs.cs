// Stand-in for Valheim (the game): the prefabs the game ships in its asset bundles, built in code at boot.
using System.Collections.Generic;
using UnityEngine;

public static partial class GamePrefabs
{
    // Inactive holder kept across scenes: prefabs under it never Awake or Update and are not found by FindObjectsByType.
    public static GameObject Root;
    public static List<GameObject> All = new List<GameObject>();
    static bool s_built;

    public static GameObject Create(string name)
    {
        EnsureRoot();
        GameObject go = new GameObject(name);
        go.transform.SetParent(Root.transform);
        All.Add(go);
        return go;
    }

    public static GameObject Get(string name)
    {
        foreach (GameObject go in All)
            if (go != null && go.name == name) return go;
        return null;
    }

    public static void Build()
    {
        if (s_built) return;
        s_built = true;
        EnsureRoot();
        BuildItems();
        BuildCharacters();
        BuildWorld();
        BuildNet();
        BuildHud();
        BuildMenu();
    }

    static void EnsureRoot()
    {
        if (Root != null) return;
        Root = new GameObject("_GamePrefabs");
        Root.SetActive(false);
        Object.DontDestroyOnLoad(Root);
    }

    static partial void BuildItems();       // ItemPrefabs.cs
    static partial void BuildCharacters();  // CharacterPrefabs.cs
    static partial void BuildWorld();       // WorldPrefabs.cs
    static partial void BuildNet();         // NetPrefabs.cs
    static partial void BuildHud();         // HudPrefabs.cs
}
