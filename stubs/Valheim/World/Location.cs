// Stand-in for Valheim (the game): the component at the root of a location's static part (dungeon entrances,
// interiors); GetZoneLocation finds the loaded location in a point's zone.
using System.Collections.Generic;
using UnityEngine;

public partial class Location : MonoBehaviour
{
    public float m_exteriorRadius = 20f;
    public bool m_hasInterior;
    public float m_interiorRadius = 20f;
    public Transform m_interiorTransform;

    static readonly List<Location> s_allLocations = new List<Location>();

    void Awake()
    {
        s_allLocations.Add(this);
    }

    void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    public static Location GetZoneLocation(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        foreach (Location location in s_allLocations)
            if (location != null && ZoneSystem.GetZone(location.transform.position) == zone) return location;
        return null;
    }

    // The loaded location whose interior (high above it) holds the point.
    public static Location GetInteriorLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
        {
            if (location == null || !location.m_hasInterior || location.m_interiorTransform == null) continue;
            Vector3 interior = location.m_interiorTransform.position;
            float dx = point.x - interior.x, dz = point.z - interior.z;
            if (dx * dx + dz * dz < location.m_interiorRadius * location.m_interiorRadius) return location;
        }
        return null;
    }

    public float GetInteriorFloor() => m_interiorTransform != null ? m_interiorTransform.position.y : transform.position.y;
}
