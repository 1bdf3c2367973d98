// Stand-in for Valheim (the game): the world's prefabs — "_ZoneSystem" with the zone prefab (a 64 m heightmap),
// the location list and vegetation, "_LocationProxy", and the location prefabs whose containers are clones of the
// chest prefabs (BuildItems runs first).
using System.Collections.Generic;
using UnityEngine;

public static partial class GamePrefabs
{
    static partial void BuildWorld()
    {
        GameObject zone = Create("_Zone");
        Heightmap heightmap = zone.AddComponent<Heightmap>();
        heightmap.m_width = 64;
        heightmap.m_scale = 1f;

        GameObject proxy = Create("_LocationProxy");
        ZNetView proxyView = proxy.AddComponent<ZNetView>();
        proxyView.m_persistent = true;
        proxy.AddComponent<LocationProxy>();

        // The game defines many more location types, each with its own built contents. This list
        // holds only these, and the only content each one gets here is a single cloned chest at
        // most.
        List<ZoneSystem.ZoneLocation> locations = new List<ZoneSystem.ZoneLocation>();
        ZoneSystem.ZoneLocation temple = WorldLocation(locations, "StartTemple", Heightmap.Biome.Meadows, 1, 20f, 6f, 1f, null, Vector3.zero);
        temple.m_centerFirst = true;
        temple.m_unique = true;
        temple.m_prioritized = true;
        temple.m_iconAlways = true;
        temple.m_maxDistance = 500f;
        WorldLocation(locations, "Runestone_Meadows", Heightmap.Biome.Meadows, 10, 6f, 4f, 0.5f, "TreasureChest_meadows", new Vector3(2f, 0f, 2f));
        WorldLocation(locations, "Dolmen01", Heightmap.Biome.Meadows, 10, 8f, 4f, 0.5f, "TreasureChest_meadows", new Vector3(0f, 0f, 3f));
        ZoneSystem.ZoneLocation crypt = WorldLocation(locations, "Crypt2", Heightmap.Biome.BlackForest, 10, 10f, 6f, 1f, null, Vector3.zero);
        // In the game Crypt2's interior is built by a DungeonGenerator from random rooms. Here
        // BuildDungeon gives it a fixed, empty interior with one chest and two linked portals.
        BuildDungeon(GamePrefabs.Get("Crypt2"), "TreasureChest_blackforest");
        crypt.m_interiorRadius = 20f;
        crypt.m_minDistanceFromSimilar = 128f;
        WorldLocation(locations, "TrollCave02", Heightmap.Biome.BlackForest, 5, 12f, 8f, 2f, "TreasureChest_blackforest", new Vector3(-3f, 0f, 4f));
        WorldLocation(locations, "SunkenCrypt4", Heightmap.Biome.Swamp, 5, 10f, 4f, 0.2f, "TreasureChest_swamp", new Vector3(3f, 0f, 0f));
        WorldLocation(locations, "MountainCave02", Heightmap.Biome.Mountain, 5, 10f, 20f, 5f, "TreasureChest_mountains", new Vector3(0f, 0f, 4f));
        WorldLocation(locations, "GoblinCamp2", Heightmap.Biome.Plains, 5, 15f, 6f, 1f, "TreasureChest_plains", new Vector3(4f, 0f, -2f));
        WorldLocation(locations, "Mistlands_DvergrTownEntrance1", Heightmap.Biome.Mistlands, 3, 12f, 10f, 1f, "TreasureChest_mistlands", new Vector3(0f, 0f, 5f));
        WorldLocation(locations, "CharredFortress", Heightmap.Biome.AshLands, 2, 20f, 10f, 1f, "TreasureChest_ashlands", new Vector3(5f, 0f, 5f));

        List<ZoneSystem.ZoneVegetation> vegetation = new List<ZoneSystem.ZoneVegetation>();
        GameObject flint = Get("Flint");
        if (flint != null && flint.GetComponent<ZNetView>() != null)
            vegetation.Add(new ZoneSystem.ZoneVegetation
            {
                m_name = "Flint", m_prefab = flint, m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest,
                m_min = 0f, m_max = 0.3f, m_minAltitude = 0f, m_maxAltitude = 2f, m_groundOffset = 0.1f,
            });

        GameObject system = Create("_ZoneSystem");
        ZoneSystem zoneSystem = system.AddComponent<ZoneSystem>();
        zoneSystem.m_zonePrefab = zone;
        zoneSystem.m_locationProxyPrefab = proxy;
        zoneSystem.m_waterLevel = 30f;
        zoneSystem.m_zoneSize = 64f;
        zoneSystem.m_locations = locations;
        zoneSystem.m_vegetation = vegetation;

        HostActions.Actions["/locations"] = ListLocations;
    }

    // /locations [NAME]: the placed location instances (as the map would show them), nearest first.
    static void ListLocations(string[] args)
    {
        ZoneSystem zoneSystem = ZoneSystem.instance;
        if (zoneSystem == null || zoneSystem.m_locationInstances.Count == 0)
        {
            HostActions.Say("Locations: none known");
            return;
        }
        Vector3 from = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
        List<ZoneSystem.LocationInstance> found = new List<ZoneSystem.LocationInstance>();
        foreach (ZoneSystem.LocationInstance instance in zoneSystem.m_locationInstances.Values)
            if (args.Length == 0 || string.Equals(instance.m_location.m_prefab.Name, args[0], System.StringComparison.OrdinalIgnoreCase))
                found.Add(instance);
        found.Sort((a, b) => Vector3.Distance(a.m_position, from).CompareTo(Vector3.Distance(b.m_position, from)));
        HostActions.Say("Locations: " + found.Count + (args.Length > 0 ? " " + args[0] : ""));
        for (int i = 0; i < found.Count && i < 20; i++)
        {
            Vector3 p = found[i].m_position;
            HostActions.Say("  " + found[i].m_location.m_prefab.Name + " at " + p.x.ToString("0") + " " + p.z.ToString("0")
                + " (height " + p.y.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ", " + Vector3.Distance(p, from).ToString("0") + " m" + (found[i].m_placed ? ", spawned" : "") + ")");
        }
    }

    // A location prefab (Location at its root, one chest cloned from a chest prefab) and its placement rules.
    static ZoneSystem.ZoneLocation WorldLocation(List<ZoneSystem.ZoneLocation> list, string name, Heightmap.Biome biome, int quantity,
        float exteriorRadius, float maxTerrainDelta, float minAltitude, string chest, Vector3 chestPosition)
    {
        GameObject prefab = Create(name);
        Location location = prefab.AddComponent<Location>();
        location.m_exteriorRadius = exteriorRadius;
        if (chest != null) AddChest(prefab.transform, chest, chestPosition);
        ZoneSystem.ZoneLocation zoneLocation = new ZoneSystem.ZoneLocation
        {
            m_enable = true,
            m_prefab = new SoftReference<GameObject>(name),
            m_biome = biome,
            m_quantity = quantity,
            m_exteriorRadius = exteriorRadius,
            m_maxTerrainDelta = maxTerrainDelta,
            m_minAltitude = minAltitude,
            m_maxAltitude = 1000f,
            m_minDistanceFromSimilar = 64f,
        };
        list.Add(zoneLocation);
        return zoneLocation;
    }

    static GameObject AddChest(Transform parent, string chestPrefab, Vector3 localPosition)
    {
        GameObject source = Get(chestPrefab);
        if (source == null)
        {
            Debug.LogWarning("World prefabs: chest prefab " + chestPrefab + " not found");
            return null;
        }
        GameObject chest = Object.Instantiate(source, parent);
        // Named as the prefab, so the spawned copy's ZDO refers to the chest prefab.
        chest.name = chestPrefab;
        chest.transform.localPosition = localPosition;
        chest.transform.localRotation = Quaternion.identity;
        return chest;
    }

    static GameObject Child(Transform parent, string name, Vector3 localPosition)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent, false);
        child.transform.localPosition = localPosition;
        child.transform.localRotation = Quaternion.identity;
        return child;
    }

    // A dungeon: an entrance portal into an interior 5000 m above the location, its way out (the two portals are
    // each other's target, 1 m above the floor), and a chest inside.
    static void BuildDungeon(GameObject prefab, string chest)
    {
        Location location = prefab.GetComponent<Location>();
        GameObject interior = Child(prefab.transform, "Interior", new Vector3(0f, 5000f, 0f));
        location.m_hasInterior = true;
        location.m_interiorRadius = 20f;
        location.m_interiorTransform = interior.transform;

        Teleport entrance = Child(prefab.transform, "Entrance", new Vector3(0f, 1f, 3f)).AddComponent<Teleport>();
        Teleport exit = Child(interior.transform, "Exit", new Vector3(0f, 1f, 0f)).AddComponent<Teleport>();
        entrance.m_targetPoint = exit;
        exit.m_targetPoint = entrance;
        AddChest(interior.transform, chest, new Vector3(4f, 0f, 6f));
    }
}
