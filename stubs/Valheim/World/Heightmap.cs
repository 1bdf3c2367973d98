// Stand-in for Valheim (the game): a zone's terrain. Holds the (width + 1)² ground heights the HeightmapBuilder
// computes from the WorldGenerator; the zone system uses it for ground heights (no mesh, no collider).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895,
    }

    public int m_width = 32;
    public float m_scale = 1f;
    public bool m_isDistantLod;

    List<float> m_heights;
    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    void Awake()
    {
        if (!m_isDistantLod) s_heightmaps.Add(this);
        Regenerate();
    }

    void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public void Regenerate()
    {
        WorldGenerator generator = WorldGenerator.instance;
        if (generator == null) return;
        HeightmapBuilder.HMBuildData data = HeightmapBuilder.instance.RequestTerrainSync(transform.position, m_width, m_scale, m_isDistantLod, generator);
        m_heights = new List<float>(data.m_baseHeights);
    }

    public bool HaveHeights => m_heights != null;

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
            if (heightmap != null && heightmap.HaveHeights && heightmap.IsPointInside(point)) return heightmap;
        return null;
    }

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 center = transform.position;
        return point.x + radius >= center.x - half && point.x - radius <= center.x + half
            && point.z + radius >= center.z - half && point.z - radius <= center.z + half;
    }

    // Bilinear height between the four vertices around worldPos; false outside this heightmap.
    public bool GetHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (m_heights == null || !IsPointInside(worldPos)) return false;
        float half = m_width * m_scale * 0.5f;
        Vector3 center = transform.position;
        float u = (worldPos.x - (center.x - half)) / m_scale;
        float v = (worldPos.z - (center.z - half)) / m_scale;
        int column = Math.Min(m_width - 1, Math.Max(0, (int)Math.Floor(u)));
        int row = Math.Min(m_width - 1, Math.Max(0, (int)Math.Floor(v)));
        float fx = Mathf.Clamp01(u - column);
        float fy = Mathf.Clamp01(v - row);
        int stride = m_width + 1;
        float near = m_heights[row * stride + column] * (1f - fx) + m_heights[row * stride + column + 1] * fx;
        float far = m_heights[(row + 1) * stride + column] * (1f - fx) + m_heights[(row + 1) * stride + column + 1] * fx;
        height = near * (1f - fy) + far * fy;
        return true;
    }

    /// <summary>
    /// The stub asks the WorldGenerator for the biome at the point, while Valheim's Heightmap reads
    /// it from the biomes it stored for its corners.
    /// </summary>
    public Biome GetBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
}
