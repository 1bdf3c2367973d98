// Stand-in for Valheim (the game): zones of 64 m. The server places location instances over the world
// (GenerateLocationsTimeSliced); zones around the player (and each peer) are generated as it moves: terrain
// heightmap, the location in the zone (SpawnLocation), vegetation and the zone control (PlaceZoneCtrl). Also keeps
// the world's global keys. Its data is saved in the world's .db through ZNet (PrepareSave/SaveASync/Load).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

public partial class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }

    /// <summary>
    /// The game's location type also carries a biome area, ocean depth limits, snapping to water
    /// and slope rotation. This stub has none of these fields, so no placement or spawn step below
    /// reads them.
    /// </summary>
    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_quantity;
        public bool m_prioritized;
        public bool m_centerFirst;
        public bool m_unique;
        public string m_group = "";
        public float m_minDistanceFromSimilar;
        public float m_maxDistanceFromSimilar;
        public bool m_iconAlways;
        public bool m_iconPlaced;
        public bool m_randomRotation = true;
        public float m_interiorRadius;
        public float m_exteriorRadius = 10f;
        public float m_minTerrainDelta;
        public float m_maxTerrainDelta = 2f;
        public float m_minimumVegetation;
        public float m_maximumVegetation = 1f;
        public bool m_inForest;
        public float m_forestTresholdMin;
        public float m_forestTresholdMax = 1f;
        public float m_minDistance;
        public float m_maxDistance;
        public float m_minDistanceFromCenter;
        public float m_maxDistanceFromCenter;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;

        public ZoneLocation Clone() => (ZoneLocation)MemberwiseClone();
    }

    /// <summary>
    /// The game's vegetation type also has tilt limits, ocean depth, forest rules, group sizes and
    /// block checks. This stub tests only biome, altitude, distance from the centre and a
    /// location's radius when placing.
    /// </summary>
    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min;
        public float m_max = 10f;
        public Heightmap.Biome m_biome;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minDistanceFromCenter;
        public float m_maxDistanceFromCenter;
        public float m_groundOffset;

        public ZoneVegetation Clone() => (ZoneVegetation)MemberwiseClone();
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    class ZoneData
    {
        public GameObject m_root;
    }

    const float c_ZoneSize = 64f;
    const int c_ActiveArea = 1;
    const int c_UnloadArea = 2;
    const float c_LocationArea = 10000f;

    static ZoneSystem m_instance;
    public static ZoneSystem instance => m_instance;

    public GameObject m_zonePrefab;
    public GameObject m_zoneCtrlPrefab;
    public GameObject m_locationProxyPrefab;
    public float m_waterLevel = 30f;
    public float m_zoneSize = c_ZoneSize;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();

    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();
    Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();
    HashSet<GlobalKeys> m_globalKeysEnums = new HashSet<GlobalKeys>();
    Dictionary<Vector3, string> m_locationIcons = new Dictionary<Vector3, string>();
    bool m_locationsGenerated;
    bool m_generatingLocations;
    ZRoutedRpc m_registeredRpc;
    HashSet<long> m_syncedPeers = new HashSet<long>();

    // Snapshot taken by PrepareSave for SaveASync.
    List<Vector2s> m_saveGeneratedZones;
    List<LocationInstance> m_saveLocations;
    List<string> m_saveGlobalKeys;
    bool m_saveLocationsGenerated;

    public bool LocationsGenerated => m_locationsGenerated;

    void Awake()
    {
        m_instance = this;
        // A clone of the prefab must not share (and so edit) the prefab's lists.
        m_locations = new List<ZoneLocation>(m_locations ?? new List<ZoneLocation>());
        m_vegetation = new List<ZoneVegetation>(m_vegetation ?? new List<ZoneVegetation>());
        m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
        m_generatedZones = new HashSet<Vector2s>();
        m_zones = new Dictionary<Vector2s, ZoneData>();
        m_globalKeysValues = new Dictionary<string, string>();
        m_globalKeysEnums = new HashSet<GlobalKeys>();
        m_locationIcons = new Dictionary<Vector3, string>();
        m_locationsGenerated = false;
        m_generatingLocations = false;
        m_registeredRpc = null;
        m_syncedPeers = new HashSet<long>();
    }

    void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    /// <summary>
    /// This runs its zone work every frame, where the game does it on a short timer of about a
    /// tenth of a second.
    /// </summary>
    void Update()
    {
        if (ZNet.instance == null || WorldGenerator.instance == null) return;
        RegisterRpcs();
        // A client knows the world's terrain only once it has joined.
        if (!ZNet.instance.IsServer() && ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return;
        if (ZNet.instance.IsServer() && !m_locationsGenerated) GenerateLocationsIfNeeded();
        if (ZNet.instance.IsServer()) SyncNewPeers();
        Vector3 reference = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : ZNet.instance.GetReferencePosition();
        CreateLocalZones(reference);
        if (ZNet.instance.IsServer())
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer != null) CreateGhostZones(peer.m_refPos);
        UnloadFarZones(reference);
    }

    // ---------------------------------------------------------------- zones

    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s((int)Math.Floor((point.x + c_ZoneSize / 2f) / c_ZoneSize),
            (int)Math.Floor((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    }

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    public bool IsZoneGenerated(Vector2s zoneID) => m_generatedZones.Contains(zoneID);

    public void SetZoneGenerated(Vector2s zoneID) => m_generatedZones.Add(zoneID);


    void CreateLocalZones(Vector3 reference)
    {
        Vector2s center = GetZone(reference);
        PokeLocalZone(center);
        for (int dy = -c_ActiveArea; dy <= c_ActiveArea; dy++)
            for (int dx = -c_ActiveArea; dx <= c_ActiveArea; dx++)
                if (dx != 0 || dy != 0) PokeLocalZone(new Vector2s(center.x + dx, center.y + dy));
    }

    void PokeLocalZone(Vector2s zoneID)
    {
        if (m_zones.ContainsKey(zoneID)) return;
        SpawnMode mode = ZNet.instance.IsServer() && !IsZoneGenerated(zoneID) ? SpawnMode.Full : SpawnMode.Client;
        if (SpawnZone(zoneID, mode, out GameObject root))
            m_zones.Add(zoneID, new ZoneData { m_root = root });
    }

    // A peer's surroundings: generated on the server without loading them here (their objects are kept as ZDOs).
    void CreateGhostZones(Vector3 reference)
    {
        Vector2s center = GetZone(reference);
        for (int dy = -c_ActiveArea; dy <= c_ActiveArea; dy++)
            for (int dx = -c_ActiveArea; dx <= c_ActiveArea; dx++)
            {
                Vector2s zoneID = new Vector2s(center.x + dx, center.y + dy);
                if (IsZoneGenerated(zoneID) || m_zones.ContainsKey(zoneID)) continue;
                SpawnZone(zoneID, SpawnMode.Ghost, out GameObject _);
            }
    }

    /// <summary>
    /// Zones out of range are destroyed at once. The game keeps a zone for a short time-to-live
    /// before unloading it.
    /// </summary>
    void UnloadFarZones(Vector3 reference)
    {
        Vector2s center = GetZone(reference);
        List<Vector2s> far = null;
        foreach (KeyValuePair<Vector2s, ZoneData> zone in m_zones)
            if (Math.Abs(zone.Key.x - center.x) > c_UnloadArea || Math.Abs(zone.Key.y - center.y) > c_UnloadArea)
                (far ?? (far = new List<Vector2s>())).Add(zone.Key);
        if (far == null) return;
        foreach (Vector2s zoneID in far)
        {
            if (m_zones[zoneID].m_root != null) Destroy(m_zones[zoneID].m_root);
            m_zones.Remove(zoneID);
        }
    }

    bool SpawnZone(Vector2s zoneID, SpawnMode mode, out GameObject root)
    {
        root = null;
        Vector3 zonePos = GetZonePos(zoneID);
        Heightmap template = m_zonePrefab != null ? m_zonePrefab.GetComponentInChildren<Heightmap>(true) : null;
        int width = template != null ? template.m_width : (int)m_zoneSize;
        float scale = template != null ? template.m_scale : 1f;
        if (!HeightmapBuilder.instance.IsTerrainReady(zonePos, width, scale, false, WorldGenerator.instance)) return false;
        if (m_zonePrefab != null && mode != SpawnMode.Ghost) root = Instantiate(m_zonePrefab, zonePos, Quaternion.identity);
        if ((mode == SpawnMode.Full || mode == SpawnMode.Ghost) && !IsZoneGenerated(zoneID))
        {
            List<GameObject> spawnedObjects = new List<GameObject>();
            PlaceLocations(zoneID, zonePos, mode, spawnedObjects);
            PlaceVegetation(zoneID, zonePos, mode, spawnedObjects);
            PlaceZoneCtrl(zoneID, zonePos, mode, spawnedObjects);
            if (mode == SpawnMode.Ghost)
                foreach (GameObject spawned in spawnedObjects)
                    if (spawned != null) Destroy(spawned);
            SetZoneGenerated(zoneID);
        }
        return true;
    }

    void PlaceLocations(Vector2s zoneID, Vector3 zoneCenterPos, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        if (!m_locationInstances.TryGetValue(zoneID, out LocationInstance instance) || instance.m_placed) return;
        Vector3 position = instance.m_position;
        if (GetGroundHeight(position, out float ground)) position.y = ground;
        int seed = WorldGenerator.instance.GetSeed() + zoneID.x * 4271 + zoneID.y * 9187;
        System.Random random = new System.Random(seed);
        Quaternion rotation = instance.m_location.m_randomRotation
            ? Quaternion.Euler(0f, random.Next(16) * 22.5f, 0f) : Quaternion.identity;
        SpawnLocation(instance.m_location, seed, position, rotation, mode, spawnedObjects);
        instance.m_placed = true;
        m_locationInstances[zoneID] = instance;
    }

    // Full/Ghost: the location's networked objects (its containers, ...) and a proxy that carries the location in
    // a ZDO; the proxy spawns the location's own static part (Client mode) wherever the zone is loaded.
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects)
    {
        location.m_prefab.Load();
        GameObject prefab = location.m_prefab.Asset;
        if (prefab == null)
        {
            Debug.LogWarning("Missing location prefab " + location.m_prefab.Name);
            return null;
        }
        ZNetView[] netViews = prefab.GetComponentsInChildren<ZNetView>(true);
        if (mode == SpawnMode.Client)
        {
            foreach (ZNetView view in netViews) view.gameObject.SetActive(false);
            try
            {
                GameObject staticPart = Instantiate(prefab, pos, rot);
                staticPart.name = prefab.name;
                return staticPart;
            }
            finally
            {
                foreach (ZNetView view in netViews) view.gameObject.SetActive(true);
            }
        }

        // The game also randomises RandomSpawn children with the seed and runs a location's
        // DungeonGenerator when spawning. This stub does neither, and the seed only goes on to the
        // proxy.
        foreach (ZNetView view in netViews)
        {
            RelativeTo(prefab.transform, view.transform, out Vector3 localPos, out Quaternion localRot);
            SpawnNetObject(view.gameObject, pos + rot * localPos, rot * localRot, mode, spawnedGhostObjects);
        }

        if (m_locationProxyPrefab == null) return null;
        GameObject proxy = SpawnNetObject(m_locationProxyPrefab, pos, rot, mode, spawnedGhostObjects);
        LocationProxy component = proxy.GetComponent<LocationProxy>();
        if (component != null) component.SetLocation(location.m_prefab.Name, seed, mode != SpawnMode.Ghost);
        return proxy;
    }

    // A networked object; in Ghost mode only its ZDO is kept (the object is listed for destruction).
    static GameObject SpawnNetObject(GameObject prefab, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        if (mode == SpawnMode.Ghost) ZNetView.StartGhostInit();
        try
        {
            GameObject spawned = Instantiate(prefab, pos, rot);
            if (mode == SpawnMode.Ghost) spawnedObjects.Add(spawned);
            return spawned;
        }
        finally
        {
            if (mode == SpawnMode.Ghost) ZNetView.FinishGhostInit();
        }
    }

    // The static part of a location a proxy stands for (called by LocationProxy where the zone is loaded).
    public GameObject SpawnProxyLocation(string name, int seed, Vector3 pos, Quaternion rot)
    {
        ZoneLocation location = GetLocation(name);
        if (location == null)
        {
            Debug.LogWarning("Missing location " + name);
            return null;
        }
        return SpawnLocation(location, seed, pos, rot, SpawnMode.Client, new List<GameObject>());
    }

    static void RelativeTo(Transform root, Transform child, out Vector3 position, out Quaternion rotation)
    {
        position = Vector3.zero;
        rotation = Quaternion.identity;
        for (Transform current = child; current != null && current != root; current = current.parent)
        {
            position = current.localRotation * position + current.localPosition;
            rotation = current.localRotation * rotation;
        }
    }

    void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        WorldGenerator generator = WorldGenerator.instance;
        System.Random random = new System.Random(generator.GetSeed() + zoneID.x * 4271 + zoneID.y * 9187 + 17);
        bool hasLocation = m_locationInstances.TryGetValue(zoneID, out LocationInstance location);
        foreach (ZoneVegetation vegetation in m_vegetation)
        {
            if (!vegetation.m_enable || vegetation.m_prefab == null || vegetation.m_prefab.GetComponent<ZNetView>() == null) continue;
            // A fractional count is the chance of one more.
            float count = vegetation.m_min + (float)random.NextDouble() * (vegetation.m_max - vegetation.m_min);
            int whole = (int)count;
            if (random.NextDouble() < count - whole) whole++;
            for (int i = 0; i < whole; i++)
            {
                Vector3 point = zoneCenterPos + new Vector3(((float)random.NextDouble() - 0.5f) * m_zoneSize, 0f, ((float)random.NextDouble() - 0.5f) * m_zoneSize);
                float distance = (float)Math.Sqrt(point.x * point.x + point.z * point.z);
                if (vegetation.m_minDistanceFromCenter > 0f && distance < vegetation.m_minDistanceFromCenter) continue;
                if (vegetation.m_maxDistanceFromCenter > 0f && distance > vegetation.m_maxDistanceFromCenter) continue;
                if ((vegetation.m_biome & generator.GetBiome(point)) == 0) continue;
                point.y = generator.GetHeight(point.x, point.z);
                float altitude = point.y - m_waterLevel;
                if (altitude < vegetation.m_minAltitude || altitude > vegetation.m_maxAltitude) continue;
                if (hasLocation)
                {
                    float dx = point.x - location.m_position.x, dz = point.z - location.m_position.z;
                    float clear = Math.Max(location.m_location.m_exteriorRadius, 5f);
                    if (dx * dx + dz * dz < clear * clear) continue;
                }
                point.y += vegetation.m_groundOffset;
                SpawnNetObject(vegetation.m_prefab, point, Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f), mode, spawnedObjects);
            }
        }
    }

    // The zone's control object (the game's spawn system holder), when the zone system has one.
    void PlaceZoneCtrl(Vector2s zoneID, Vector3 zoneCenterPos, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        if (m_zoneCtrlPrefab != null) SpawnNetObject(m_zoneCtrlPrefab, zoneCenterPos, Quaternion.identity, mode, spawnedObjects);
    }

    // ---------------------------------------------------------------- ground

    // Ground of a loaded zone (or, for a point inside a loaded dungeon, its floor); false where nothing is loaded.
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        // The game finds this height with a downward ray against terrain colliders. This stub
        // reads the loaded Heightmap instead, and a point inside a dungeon gets that location's
        // interior floor.
        if (Character.InInterior(p))
        {
            Location location = Location.GetInteriorLocation(p);
            if (location != null)
            {
                height = location.GetInteriorFloor();
                return true;
            }
        }
        Heightmap heightmap = Heightmap.FindHeightmap(p);
        if (heightmap != null && heightmap.GetHeight(p, out height)) return true;
        height = p.y;
        return false;
    }

    public float GetGroundHeight(Vector3 p)
    {
        if (GetGroundHeight(p, out float height)) return height;
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : p.y;
    }

    void GetTerrainDelta(Vector3 center, float radius, out float delta, out Vector3 slopeDirection)
    {
        WorldGenerator.instance.GetTerrainDelta(center, radius, out delta, out slopeDirection);
    }

    // ---------------------------------------------------------------- locations

    public void GenerateLocationsIfNeeded()
    {
        if (m_locationsGenerated || m_generatingLocations) return;
        m_generatingLocations = true;
        try
        {
            IEnumerator generation = GenerateLocationsTimeSliced();
            try
            {
                while (generation.MoveNext()) { }
            }
            finally
            {
                (generation as IDisposable)?.Dispose();
            }
        }
        finally
        {
            m_generatingLocations = false;
        }
    }

    // Places every enabled location type's quantity in random zones whose ground passes its tests. Yields now and
    // then so a caller can spread it over frames.
    public IEnumerator GenerateLocationsTimeSliced()
    {
        Stopwatch total = Stopwatch.StartNew();
        ClearNonPlacedLocations();
        List<ZoneLocation> ordered = new List<ZoneLocation>();
        foreach (ZoneLocation location in m_locations) if (location.m_prioritized) ordered.Add(location);
        foreach (ZoneLocation location in m_locations) if (!location.m_prioritized) ordered.Add(location);
        Stopwatch slice = Stopwatch.StartNew();
        foreach (ZoneLocation location in ordered)
        {
            if (!location.m_enable || location.m_quantity <= 0 || !location.m_prefab.IsValid) continue;
            System.Random random = new System.Random(WorldGenerator.instance.GetSeed() + location.m_prefab.Name.Length * 7919 + StableHash(location.m_prefab.Name));
            int placed = CountNrOfLocation(location);
            int attempts = location.m_prioritized ? 200000 : 100000;
            float maxRange = location.m_maxDistance > 0f ? location.m_maxDistance : c_LocationArea;
            float minRange = location.m_minDistance;
            for (int attempt = 0; attempt < attempts && placed < location.m_quantity; attempt++)
            {
                if (slice.ElapsedMilliseconds > 100)
                {
                    slice.Restart();
                    yield return null;
                }
                // Center-first types search outward from the middle of the world.
                float range = location.m_centerFirst ? Math.Max(minRange + 64f, minRange + (maxRange - minRange) * attempt / attempts * 10f) : maxRange;
                range = Math.Min(range, maxRange);
                Vector2s zone = GetRandomZone(random, range);
                if (m_locationInstances.ContainsKey(zone) || IsZoneGenerated(zone)) continue;
                if (TryPlaceInZone(location, zone, random)) placed++;
            }
            if (placed < location.m_quantity)
                Debug.LogWarning("Failed to place all " + location.m_prefab.Name + ", placed " + placed + " out of " + location.m_quantity);
        }
        m_locationsGenerated = true;
        Debug.Log("Done generating locations, duration:" + total.ElapsedMilliseconds + " ms, " + m_locationInstances.Count + " locations");
    }

    bool TryPlaceInZone(ZoneLocation location, Vector2s zone, System.Random random)
    {
        WorldGenerator generator = WorldGenerator.instance;
        Vector3 zonePos = GetZonePos(zone);
        // Zones whose middle lies in another biome are passed over at once.
        if ((location.m_biome & generator.GetBiome(zonePos)) == 0) return false;
        float margin = Math.Max(0f, m_zoneSize / 2f - location.m_exteriorRadius);
        for (int i = 0; i < 20; i++)
        {
            Vector3 point = zonePos + new Vector3(((float)random.NextDouble() * 2f - 1f) * margin, 0f, ((float)random.NextDouble() * 2f - 1f) * margin);
            float distance = (float)Math.Sqrt(point.x * point.x + point.z * point.z);
            if (location.m_minDistance > 0f && distance < location.m_minDistance) continue;
            if (location.m_maxDistance > 0f && distance > location.m_maxDistance) continue;
            if (location.m_minDistanceFromCenter > 0f && distance < location.m_minDistanceFromCenter) continue;
            if (location.m_maxDistanceFromCenter > 0f && distance > location.m_maxDistanceFromCenter) continue;
            if ((location.m_biome & generator.GetBiome(point)) == 0) continue;
            point.y = generator.GetHeight(point.x, point.z, out Color mask);
            float altitude = point.y - m_waterLevel;
            if (altitude < location.m_minAltitude || altitude > location.m_maxAltitude) continue;
            if (location.m_inForest)
            {
                float forest = WorldGenerator.GetForestFactor(point);
                if (forest < location.m_forestTresholdMin || forest > location.m_forestTresholdMax) continue;
            }
            GetTerrainDelta(point, location.m_exteriorRadius, out float delta, out Vector3 _);
            if (delta > location.m_maxTerrainDelta || delta < location.m_minTerrainDelta) continue;
            if (location.m_minimumVegetation > 0f && mask.a <= location.m_minimumVegetation) continue;
            if (location.m_maximumVegetation < 1f && mask.a >= location.m_maximumVegetation) continue;
            if (location.m_minDistanceFromSimilar > 0f && HaveLocationInRange(location.m_prefab.Name, location.m_group, point, location.m_minDistanceFromSimilar)) continue;
            if (location.m_maxDistanceFromSimilar > 0f && CountNrOfLocation(location) > 0
                && !HaveLocationInRange(location.m_prefab.Name, location.m_group, point, location.m_maxDistanceFromSimilar)) continue;
            RegisterLocation(location, point, false);
            return true;
        }
        return false;
    }

    static Vector2s GetRandomZone(System.Random random, float range)
    {
        int zones = (int)(range / c_ZoneSize);
        while (true)
        {
            int x = random.Next(-zones, zones + 1), y = random.Next(-zones, zones + 1);
            if (x * x + y * y <= zones * zones) return new Vector2s(x, y);
        }
    }

    static int StableHash(string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = hash * 33 ^ c;
            return hash & 0x7fffff;
        }
    }

    bool HaveLocationInRange(string prefabName, string group, Vector3 p, float radius)
    {
        foreach (LocationInstance instance in m_locationInstances.Values)
        {
            bool similar = instance.m_location.m_prefab.Name == prefabName
                || (!string.IsNullOrEmpty(group) && instance.m_location.m_group == group);
            if (!similar) continue;
            float dx = instance.m_position.x - p.x, dz = instance.m_position.z - p.z;
            if (dx * dx + dz * dz < radius * radius) return true;
        }
        return false;
    }

    public int CountNrOfLocation(ZoneLocation location)
    {
        int count = 0;
        foreach (LocationInstance instance in m_locationInstances.Values)
            if (instance.m_location.m_prefab.Name == location.m_prefab.Name) count++;
        return count;
    }

    void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
    {
        Vector2s zone = GetZone(pos);
        if (m_locationInstances.ContainsKey(zone))
        {
            Debug.LogWarning("Location already exist in zone " + zone);
            return;
        }
        m_locationInstances.Add(zone, new LocationInstance { m_location = location, m_position = pos, m_placed = generated });
    }

    // Drops every location instance that has not been spawned into a generated zone yet.
    void ClearNonPlacedLocations()
    {
        List<Vector2s> unplaced = new List<Vector2s>();
        foreach (KeyValuePair<Vector2s, LocationInstance> instance in m_locationInstances)
            if (!instance.Value.m_placed) unplaced.Add(instance.Key);
        foreach (Vector2s zone in unplaced) m_locationInstances.Remove(zone);
    }

    public ZoneLocation GetLocation(string name)
    {
        foreach (ZoneLocation location in m_locations)
            if (location.m_prefab.Name == name) return location;
        return null;
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        float best = float.MaxValue;
        bool found = false;
        closest = default(LocationInstance);
        foreach (LocationInstance instance in m_locationInstances.Values)
        {
            if (instance.m_location.m_prefab.Name != name) continue;
            float distance = Vector3.Distance(instance.m_position, point);
            if (distance < best)
            {
                best = distance;
                closest = instance;
                found = true;
            }
        }
        return found;
    }

    // The position of a location by name: from this server's instances, or the icons a server sent.
    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        if (FindClosestLocation(name, Vector3.zero, out LocationInstance instance))
        {
            pos = instance.m_position;
            return true;
        }
        foreach (KeyValuePair<Vector3, string> icon in m_locationIcons)
            if (icon.Value == name)
            {
                pos = icon.Key;
                return true;
            }
        pos = Vector3.zero;
        return false;
    }

    public void SetLocationIcons(Dictionary<Vector3, string> icons)
    {
        m_locationIcons = new Dictionary<Vector3, string>(icons);
    }

    public Dictionary<Vector3, string> GetLocationIcons()
    {
        Dictionary<Vector3, string> icons = new Dictionary<Vector3, string>(m_locationIcons);
        foreach (LocationInstance instance in m_locationInstances.Values)
            if (instance.m_location.m_iconAlways || (instance.m_location.m_iconPlaced && instance.m_placed))
                icons[instance.m_position] = instance.m_location.m_prefab.Name;
        return icons;
    }

    // ---------------------------------------------------------------- global keys

    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());

    public void SetGlobalKey(string name) => ChangeGlobalKey("SetGlobalKey", name, SetGlobalKeyLocal);

    // On a client the server is asked; the server makes the change and sends the keys to everybody.
    void ChangeGlobalKey(string method, string name, Action<string> change)
    {
        if (string.IsNullOrWhiteSpace(name) || AskServer(method, name)) return;
        change(name);
        SendGlobalKeys(ZRoutedRpc.Everybody);
    }

    void SetGlobalKeyLocal(string name)
    {
        string key = SplitKey(name, out string value);
        m_globalKeysValues[key] = value;
        if (Enum.TryParse(key, true, out GlobalKeys parsed)) m_globalKeysEnums.Add(parsed);
    }

    public void RemoveGlobalKey(GlobalKeys key) => RemoveGlobalKey(key.ToString());

    public void RemoveGlobalKey(string name) => ChangeGlobalKey("RemoveGlobalKey", name, RemoveGlobalKeyLocal);

    void RemoveGlobalKeyLocal(string name)
    {
        string key = SplitKey(name, out string _);
        m_globalKeysValues.Remove(key);
        if (Enum.TryParse(key, true, out GlobalKeys parsed)) m_globalKeysEnums.Remove(parsed);
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeysEnums.Contains(key);

    public bool GetGlobalKey(string name) => name != null && m_globalKeysValues.ContainsKey(SplitKey(name, out string _));

    // "name value" as the game writes them.
    public List<string> GetGlobalKeys()
    {
        List<string> keys = new List<string>();
        foreach (KeyValuePair<string, string> key in m_globalKeysValues)
            keys.Add(string.IsNullOrEmpty(key.Value) ? key.Key : key.Key + " " + key.Value);
        return keys;
    }

    public void ResetGlobalKeys()
    {
        m_globalKeysValues.Clear();
        m_globalKeysEnums.Clear();
    }

    static string SplitKey(string text, out string value)
    {
        text = text.Trim();
        int space = text.IndexOf(' ');
        value = space < 0 ? "" : text.Substring(space + 1).Trim();
        return (space < 0 ? text : text.Substring(0, space)).ToLowerInvariant();
    }

    // ---------------------------------------------------------------- network

    void RegisterRpcs()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc == null || ReferenceEquals(rpc, m_registeredRpc)) return;
        m_registeredRpc = rpc;
        m_syncedPeers.Clear();
        rpc.Register<string>("SetGlobalKey", RPC_SetGlobalKey);
        rpc.Register<string>("RemoveGlobalKey", RPC_RemoveGlobalKey);
        rpc.Register<List<string>>("GlobalKeys", RPC_GlobalKeys);
        rpc.Register<ZPackage>("LocationIcons", RPC_LocationIcons);
    }

    bool AskServer(string method, string name)
    {
        if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return false;
        ZNetPeer server = ZNet.instance.GetServerPeer();
        if (server == null) return false;
        ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, method, name);
        return true;
    }

    void SendGlobalKeys(long target)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
        if (target == ZRoutedRpc.Everybody && ZNet.instance.GetPeers().Count == 0) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(target, "GlobalKeys", GetGlobalKeys());
    }

    void SendLocationIcons(long target)
    {
        ZPackage package = new ZPackage();
        Dictionary<Vector3, string> icons = GetLocationIcons();
        package.Write(icons.Count);
        foreach (KeyValuePair<Vector3, string> icon in icons)
        {
            package.Write(icon.Key);
            package.Write(icon.Value);
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(target, "LocationIcons", package);
    }

    // Each peer that joined gets the keys and the location icons once.
    void SyncNewPeers()
    {
        if (ZRoutedRpc.instance == null) return;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (peer == null || !peer.IsReady() || !m_syncedPeers.Add(peer.m_uid)) continue;
            SendGlobalKeys(peer.m_uid);
            SendLocationIcons(peer.m_uid);
        }
    }

    void RPC_SetGlobalKey(long sender, string name)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        SetGlobalKey(name);
    }

    void RPC_RemoveGlobalKey(long sender, string name)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        RemoveGlobalKey(name);
    }

    void RPC_GlobalKeys(long sender, List<string> keys)
    {
        if (ZNet.instance == null || ZNet.instance.IsServer()) return;
        ResetGlobalKeys();
        foreach (string key in keys) SetGlobalKeyLocal(key);
    }

    void RPC_LocationIcons(long sender, ZPackage package)
    {
        if (ZNet.instance == null || ZNet.instance.IsServer()) return;
        Dictionary<Vector3, string> icons = new Dictionary<Vector3, string>();
        int count = package.ReadInt();
        for (int i = 0; i < count; i++)
        {
            Vector3 position = package.ReadVector3();
            icons[position] = package.ReadString();
        }
        SetLocationIcons(icons);
    }

    // ---------------------------------------------------------------- save / load

    public void PrepareSave()
    {
        m_saveGeneratedZones = new List<Vector2s>(m_generatedZones);
        m_saveLocations = new List<LocationInstance>(m_locationInstances.Values);
        m_saveGlobalKeys = GetGlobalKeys();
        m_saveLocationsGenerated = m_locationsGenerated;
    }

    public void SaveASync(BinaryWriter writer)
    {
        // This byte layout is the stub's own. Zones go out as pairs of 16-bit values, and there
        // are no generator or location version numbers, which the game writes into its world data.
        if (m_saveGeneratedZones == null) PrepareSave();
        writer.Write(m_saveGeneratedZones.Count);
        foreach (Vector2s zone in m_saveGeneratedZones)
        {
            writer.Write(zone.x);
            writer.Write(zone.y);
        }
        writer.Write(m_saveGlobalKeys.Count);
        foreach (string key in m_saveGlobalKeys) writer.Write(key);
        writer.Write(m_saveLocationsGenerated);
        writer.Write(m_saveLocations.Count);
        foreach (LocationInstance instance in m_saveLocations)
        {
            writer.Write(instance.m_location.m_prefab.Name ?? "");
            writer.Write(instance.m_position.x);
            writer.Write(instance.m_position.y);
            writer.Write(instance.m_position.z);
            writer.Write(instance.m_placed);
        }
        m_saveGeneratedZones = null;
        m_saveLocations = null;
        m_saveGlobalKeys = null;
    }

    public void Load(BinaryReader reader, int version)
    {
        // The version argument is never read here. The game's loader uses it to decide which parts
        // of the data are present.
        m_generatedZones.Clear();
        int zones = reader.ReadInt32();
        for (int i = 0; i < zones; i++)
        {
            short x = reader.ReadInt16();
            short y = reader.ReadInt16();
            m_generatedZones.Add(new Vector2s(x, y));
        }
        ResetGlobalKeys();
        int keys = reader.ReadInt32();
        for (int i = 0; i < keys; i++) SetGlobalKeyLocal(reader.ReadString());
        m_locationsGenerated = reader.ReadBoolean();
        m_locationInstances.Clear();
        int locations = reader.ReadInt32();
        for (int i = 0; i < locations; i++)
        {
            string name = reader.ReadString();
            Vector3 position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            bool placed = reader.ReadBoolean();
            ZoneLocation location = GetLocation(name);
            if (location == null)
            {
                Debug.LogWarning("Failed to find location " + name);
                continue;
            }
            RegisterLocation(location, position, placed);
        }
        Debug.Log("Loaded " + m_locationInstances.Count + " locations, " + m_generatedZones.Count + " generated zones, " + m_globalKeysValues.Count + " global keys");
    }
}
