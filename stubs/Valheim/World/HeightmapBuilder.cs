// Stand-in for Valheim (the game): builds terrain tiles from the WorldGenerator. The game builds on a worker thread;
// here a requested tile is built at once, so IsTerrainReady is true after its first call. A few tiles are cached.
using System.Collections.Generic;
using UnityEngine;

public partial class HeightmapBuilder
{
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public bool m_distantLod;
        public WorldGenerator m_worldGen;
        public List<float> m_baseHeights;
        public List<Color> m_baseMask;

        public HMBuildData(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        {
            m_center = center; m_width = width; m_scale = scale; m_distantLod = distantLod; m_worldGen = worldGen;
        }

        public bool IsEqual(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        {
            return m_center.x == center.x && m_center.z == center.z && m_width == width && m_scale == scale
                && m_distantLod == distantLod && ReferenceEquals(m_worldGen, worldGen);
        }
    }

    const int MaxReady = 32;
    static HeightmapBuilder m_instance;
    readonly List<HMBuildData> m_ready = new List<HMBuildData>();

    public static HeightmapBuilder instance => m_instance ?? (m_instance = new HeightmapBuilder());

    public bool IsTerrainReady(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        if (worldGen == null) return false;
        RequestTerrainSync(center, width, scale, distantLod, worldGen);
        return true;
    }

    public HMBuildData RequestTerrainSync(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        foreach (HMBuildData ready in m_ready)
            if (ready.IsEqual(center, width, scale, distantLod, worldGen)) return ready;
        HMBuildData data = Build(new HMBuildData(center, width, scale, distantLod, worldGen));
        m_ready.Add(data);
        if (m_ready.Count > MaxReady) m_ready.RemoveAt(0);
        return data;
    }

    // Vertices row by row (z outer, x inner), from the tile's lower corner, (width + 1) per side.
    static HMBuildData Build(HMBuildData data)
    {
        int side = data.m_width + 1;
        float half = data.m_width * data.m_scale * 0.5f;
        float x0 = data.m_center.x - half, z0 = data.m_center.z - half;
        data.m_baseHeights = new List<float>(side * side);
        data.m_baseMask = new List<Color>(side * side);
        for (int row = 0; row < side; row++)
        {
            for (int column = 0; column < side; column++)
            {
                float height = data.m_worldGen.GetHeight(x0 + column * data.m_scale, z0 + row * data.m_scale, out Color mask);
                data.m_baseHeights.Add(height);
                data.m_baseMask.Add(mask);
            }
        }
        return data;
    }
}
