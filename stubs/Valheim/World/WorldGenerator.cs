// Stand-in for Valheim (the game): the world's own terrain. Biomes by distance from the centre and noise, heights
// from gradient noise (normalized units, water level 0.15, times GetHeightMultiplier() = metres), rivers carved by
// AddRivers, an Ashlands region in the far south and a Deep North in the far north, each behind an ocean gap.
using System;
using UnityEngine;

public partial class WorldGenerator
{
    const float WorldRadius = 10000f;
    const float WorldEdge = 10500f;
    const float WaterLevelNormalized = 0.15f;
    const float AshlandsYOffset = 4000f;
    const float AshlandsMinDistance = 12000f;
    const float DeepNorthYOffset = -4000f;
    const float DeepNorthMinDistance = 12000f;

    static WorldGenerator m_instance;

    readonly World m_world;
    readonly int m_seed;
    readonly float m_offset0, m_offset1, m_offset2, m_offset3, m_offset4;

    public static WorldGenerator instance => m_instance;

    WorldGenerator(World world)
    {
        m_world = world;
        m_seed = world.m_seed;
        // Offsets come from System.Random seeded with the world seed, while the game seeds Unity's
        // random generator. Together with the noise below, this means a seed does not reproduce
        // the game's terrain here.
        System.Random random = new System.Random(m_seed);
        m_offset0 = random.Next(-10000, 10000);
        m_offset1 = random.Next(-10000, 10000);
        m_offset2 = random.Next(-10000, 10000);
        m_offset3 = random.Next(-10000, 10000);
        m_offset4 = random.Next(-10000, 10000);
    }

    public static void Initialize(World world)
    {
        m_instance = new WorldGenerator(world);
    }

    public static void Deitialize()
    {
        m_instance = null;
    }

    public int GetSeed() => m_seed;

    public static float GetHeightMultiplier() => 200f;

    // ---------------------------------------------------------------- biomes

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        if (m_world.m_menu)
            return GetBaseHeight(wx, wy, true) >= 0.4f ? Heightmap.Biome.Mountain : Heightmap.Biome.BlackForest;
        float distance = Length(wx, wy);
        float baseHeight = GetBaseHeight(wx, wy, false);
        float wobble = WorldAngle(wx, wy) * 100f;
        if (IsAshlands(wx, wy)) return Heightmap.Biome.AshLands;
        if (!waterAlwaysOcean && baseHeight <= oceanLevel) return Heightmap.Biome.Ocean;
        if (IsDeepnorth(wx, wy)) return baseHeight > 0.4f ? Heightmap.Biome.Mountain : Heightmap.Biome.DeepNorth;
        if (baseHeight > 0.4f) return Heightmap.Biome.Mountain;
        if (Perlin((m_offset0 + wx) * 0.001f, (m_offset0 + wy) * 0.001f) > 0.6f && distance > 2000f && distance < 8000f
            && baseHeight > 0.05f && baseHeight < 0.25f)
            return Heightmap.Biome.Swamp;
        if (Perlin((m_offset4 + wx) * 0.001f, (m_offset4 + wy) * 0.001f) > 0.5f && distance > 6000f + wobble && distance < WorldRadius)
            return Heightmap.Biome.Mistlands;
        if (Perlin((m_offset1 + wx) * 0.001f, (m_offset1 + wy) * 0.001f) > 0.4f && distance > 3000f + wobble && distance < 8000f)
            return Heightmap.Biome.Plains;
        if (Perlin((m_offset2 + wx) * 0.001f, (m_offset2 + wy) * 0.001f) > 0.5f && distance > 600f + wobble && distance < 6000f)
            return Heightmap.Biome.BlackForest;
        if (distance > 5000f + wobble) return Heightmap.Biome.BlackForest;
        return Heightmap.Biome.Meadows;
    }

    // The far south beyond a wobbling arc.
    public static bool IsAshlands(float x, float y)
    {
        return Length(x, y + AshlandsYOffset) > AshlandsMinDistance + WorldAngle(x, y) * 100f;
    }

    // The far north beyond a wobbling arc.
    public static bool IsDeepnorth(float x, float y)
    {
        return Length(x, y + DeepNorthYOffset) > DeepNorthMinDistance + WorldAngle(x, y) * 100f;
    }

    // ---------------------------------------------------------------- heights

    public float GetHeight(float wx, float wy) => GetHeight(wx, wy, out Color _);

    public float GetHeight(float wx, float wy, out Color mask)
    {
        Heightmap.Biome biome = GetBiome(wx, wy);
        return GetBiomeHeight(biome, wx, wy, out mask);
    }

    // Continental height in normalized units (0.15 is the water line): layered noise, dry land kept around the
    // centre, and the world edge sinking into deep sea.
    public float GetBaseHeight(float wx, float wy, bool menuTerrain)
    {
        if (menuTerrain)
        {
            float mx = wx + 100000f + m_offset0, my = wy + 100000f + m_offset1;
            return 0.18f + Perlin(mx * 0.01f, my * 0.01f) * Perlin(mx * 0.02f, my * 0.02f) * 0.4f;
        }
        float distance = Length(wx, wy);
        float x = wx + m_offset0, y = wy + m_offset1;
        float continent = Perlin(x * 0.0007f, y * 0.0007f) * 0.6f + Perlin(x * 0.002f, y * 0.002f) * 0.3f
            + Perlin(x * 0.006f, y * 0.006f) * 0.1f;
        float height = (continent - 0.35f) * 1.2f;
        // The start area is always dry land.
        float start = SmoothStep(300f, 900f, distance);
        height = Mathf.Lerp(Math.Max(height, 0.22f), height, start);
        if (distance > WorldRadius) height = Mathf.Lerp(height, -0.2f, LerpStep(WorldRadius, WorldEdge, distance));
        return height;
    }

    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false, bool riverPreDN = false)
    {
        mask = new Color(0f, 0f, 0f, 0f);
        float height;
        if (m_world.m_menu && !preGeneration)
        {
            height = GetBaseHeight(wx, wy, true);
            return height * GetHeightMultiplier();
        }
        switch (biome)
        {
            case Heightmap.Biome.Meadows: height = GetMeadowsHeight(wx, wy); break;
            case Heightmap.Biome.BlackForest: height = GetForestHeight(wx, wy); break;
            case Heightmap.Biome.Swamp: height = GetMarshHeight(wx, wy); break;
            case Heightmap.Biome.Mountain: height = GetMountainHeight(wx, wy); break;
            case Heightmap.Biome.Plains: height = GetPlainsHeight(wx, wy); break;
            case Heightmap.Biome.Mistlands: height = GetMistlandsHeight(wx, wy); break;
            case Heightmap.Biome.AshLands: height = GetAshlandsHeight(wx, wy, out mask); break;
            case Heightmap.Biome.DeepNorth: height = GetDeepNorthHeight(wx, wy); break;
            default: height = GetOceanHeight(wx, wy); break;
        }
        bool rivers = biome == Heightmap.Biome.Meadows || biome == Heightmap.Biome.BlackForest || biome == Heightmap.Biome.Swamp
            || biome == Heightmap.Biome.Plains || biome == Heightmap.Biome.Mistlands || (biome == Heightmap.Biome.DeepNorth && riverPreDN);
        if (rivers) height = AddRivers(wx, wy, height);
        if (biome != Heightmap.Biome.Ocean && biome != Heightmap.Biome.AshLands)
            mask.a = Perlin((wx + m_offset2) * 0.05f, (wy + m_offset3) * 0.05f);
        double scale = GetHeightMultiplier();
        if (!preGeneration) scale *= CreateAshlandsGap(wx, wy) * CreateDeepNorthGap(wx, wy);
        return (float)(height * scale);
    }

    float GetMeadowsHeight(float wx, float wy)
    {
        float baseHeight = GetBaseHeight(wx, wy, false);
        float x = wx + 100000f + m_offset3, y = wy + 100000f + m_offset3;
        float hills = Perlin(x * 0.01f, y * 0.01f) * Perlin(x * 0.02f, y * 0.02f);
        float height = baseHeight + hills * 0.08f;
        // Meadows stay low: anything far above the water line is pressed down.
        float above = height - 0.25f;
        if (above > 0f) height -= above * 0.5f;
        return height + Perlin(x * 0.1f, y * 0.1f) * 0.01f;
    }

    float GetForestHeight(float wx, float wy)
    {
        float baseHeight = GetBaseHeight(wx, wy, false);
        float x = wx + 100000f + m_offset3, y = wy + 100000f + m_offset3;
        return baseHeight + Perlin(x * 0.01f, y * 0.01f) * Perlin(x * 0.02f, y * 0.02f) * 0.12f + Perlin(x * 0.1f, y * 0.1f) * 0.01f;
    }

    float GetMarshHeight(float wx, float wy)
    {
        float baseHeight = GetBaseHeight(wx, wy, false);
        float x = wx + 100000f + m_offset3, y = wy + 100000f + m_offset3;
        // Flattened towards the water line, with pools.
        float height = WaterLevelNormalized + 0.01f + (baseHeight - WaterLevelNormalized) * 0.2f;
        height += (Perlin(x * 0.04f, y * 0.04f) - 0.5f) * 0.03f;
        return height;
    }

    float GetMountainHeight(float wx, float wy)
    {
        float baseHeight = GetBaseHeight(wx, wy, false);
        float x = wx + 100000f + m_offset3, y = wy + 100000f + m_offset3;
        float ridge = 1f - Math.Abs(Perlin(x * 0.004f, y * 0.004f) * 2f - 1f);
        return baseHeight + 0.05f + ridge * ridge * 0.3f + Perlin(x * 0.05f, y * 0.05f) * 0.02f;
    }

    float GetPlainsHeight(float wx, float wy)
    {
        float baseHeight = GetBaseHeight(wx, wy, false);
        float x = wx + 100000f + m_offset3, y = wy + 100000f + m_offset3;
        return baseHeight + Perlin(x * 0.008f, y * 0.008f) * 0.04f + Perlin(x * 0.1f, y * 0.1f) * 0.005f;
    }

    float GetMistlandsHeight(float wx, float wy)
    {
        float baseHeight = GetBaseHeight(wx, wy, false);
        float x = wx + 100000f + m_offset4, y = wy + 100000f + m_offset4;
        float spikes = Math.Abs(Perlin(x * 0.02f, y * 0.02f) * 2f - 1f);
        return baseHeight + spikes * 0.15f;
    }

    float GetDeepNorthHeight(float wx, float wy)
    {
        float baseHeight = GetBaseHeight(wx, wy, false);
        float x = wx + 100000f + m_offset2, y = wy + 100000f + m_offset2;
        return baseHeight + 0.03f + Perlin(x * 0.01f, y * 0.01f) * 0.05f;
    }

    float GetOceanHeight(float wx, float wy)
    {
        return GetBaseHeight(wx, wy, false);
    }

    // The Ashlands: raised rock around lava fields (mask.r is the lava amount).
    float GetAshlandsHeight(float wx, float wy, out Color mask, bool cheap = false)
    {
        float baseHeight = GetBaseHeight(wx, wy, false);
        float x = wx + 100000f + m_offset3, y = wy + 100000f + m_offset3;
        float rock = Perlin(x * 0.01f, y * 0.01f);
        float height = Math.Max(baseHeight, WaterLevelNormalized + 0.02f) + 0.05f + rock * 0.1f;
        float lava = cheap ? 0f : SmoothStep(0.55f, 0.7f, Perlin(x * 0.03f, y * 0.03f));
        height -= lava * 0.02f;
        mask = new Color(lava, 0f, 0f, 0f);
        return height;
    }

    // Carves river beds along the zero line of a low-frequency noise field, below the water line.
    float AddRivers(float wx, float wy, float h)
    {
        // Rivers here are only a band along one noise line. The game lays rivers between lakes it
        // finds and also adds streams, and none of that exists in this stub, so river courses do
        // not match the game's.
        float x = wx + m_offset3, y = wy + m_offset4;
        float warp = (Perlin(x * 0.004f, y * 0.004f) - 0.5f) * 60f;
        float field = Perlin((x + warp) * 0.0012f, (y - warp) * 0.0012f);
        float distance = Math.Abs(field - 0.5f);
        const float width = 0.012f;
        if (distance >= width) return h;
        const float bed = WaterLevelNormalized - 0.012f;
        if (h <= bed) return h;
        float t = SmoothStep(0f, 1f, 1f - distance / width);
        // High ground keeps its rock: rivers fade out towards mountain heights, and the start area stays dry.
        t *= 1f - SmoothStep(0.3f, 0.4f, h);
        t *= SmoothStep(400f, 700f, Length(wx, wy));
        return Mathf.Lerp(h, bed, t);
    }

    // 0 on the ring where the Ashlands begin, rising to 1 within 400 m: the sea channel around the Ashlands.
    double CreateAshlandsGap(float wx, float wy)
    {
        double edge = Length(wx, wy + AshlandsYOffset) - (AshlandsMinDistance + WorldAngle(wx, wy) * 100f);
        double t = Math.Min(1.0, Math.Abs(edge) / 400.0);
        return t * t * (3.0 - 2.0 * t);
    }

    public static double CreateDeepNorthGap(float wx, float wy)
    {
        double edge = Length(wx, wy + DeepNorthYOffset) - (DeepNorthMinDistance + WorldAngle(wx, wy) * 100f);
        double t = Math.Min(1.0, Math.Abs(edge) / 400.0);
        return t * t * (3.0 - 2.0 * t);
    }

    // Forest density: below about 1.15 is forest in the game's terms.
    public static float GetForestFactor(Vector3 pos)
    {
        float x = pos.x * 0.01f, y = pos.z * 0.01f;
        return (Perlin(x, y) + Perlin(x * 2f + 31.7f, y * 2f + 17.3f) * 0.5f + Perlin(x * 4f + 7.1f, y * 4f + 3.9f) * 0.25f) * 1.15f;
    }

    // Highest minus lowest ground within radius (centre, 8 points on the rim and 8 halfway), and the direction
    // from the highest towards the lowest sample.
    public void GetTerrainDelta(Vector3 center, float radius, out float delta, out Vector3 slopeDirection)
    {
        // The game samples ten random points inside the circle. This stub uses a fixed pattern of
        // 17 points, so the result is repeatable but is not the game's value for the same spot.
        float min = float.MaxValue, max = float.MinValue;
        Vector3 low = center, high = center;
        for (int i = 0; i < 17; i++)
        {
            float x = center.x, z = center.z;
            if (i > 0)
            {
                float r = i <= 8 ? radius : radius * 0.5f;
                double angle = (i % 8) * Math.PI / 4.0 + (i > 8 ? Math.PI / 8.0 : 0.0);
                x += (float)Math.Cos(angle) * r;
                z += (float)Math.Sin(angle) * r;
            }
            float height = GetHeight(x, z);
            if (height < min) { min = height; low = new Vector3(x, height, z); }
            if (height > max) { max = height; high = new Vector3(x, height, z); }
        }
        delta = max - min;
        Vector3 direction = low - high;
        direction.y = 0f;
        float length = (float)Math.Sqrt(direction.x * direction.x + direction.z * direction.z);
        slopeDirection = length > 0.0001f ? new Vector3(direction.x / length, 0f, direction.z / length) : Vector3.zero;
    }

    // ---------------------------------------------------------------- helpers

    static float Length(float x, float y) => (float)Math.Sqrt(x * x + y * y);

    // A slow wobble by angle around the centre, -1..1.
    static float WorldAngle(float wx, float wy) => (float)Math.Sin(Math.Atan2(wx, wy) * 20.0);

    static float LerpStep(float from, float to, float value) => Mathf.Clamp01((value - from) / (to - from));

    static float SmoothStep(float from, float to, float value)
    {
        float t = LerpStep(from, to, value);
        return t * t * (3f - 2f * t);
    }

    // Gradient noise in 0..1 (like Unity's Mathf.PerlinNoise).
    static float Perlin(float x, float y)
    {
        // This hash-based noise gives other values than Unity's Mathf.PerlinNoise at the same
        // coordinates. It also clamps to 0..1, where Unity's result can stray slightly outside
        // that range.
        int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
        float xf = x - xi, yf = y - yi;
        float u = xf * xf * xf * (xf * (xf * 6f - 15f) + 10f);
        float v = yf * yf * yf * (yf * (yf * 6f - 15f) + 10f);
        float n00 = Gradient(Hash(xi, yi), xf, yf);
        float n10 = Gradient(Hash(xi + 1, yi), xf - 1f, yf);
        float n01 = Gradient(Hash(xi, yi + 1), xf, yf - 1f);
        float n11 = Gradient(Hash(xi + 1, yi + 1), xf - 1f, yf - 1f);
        float nx0 = n00 + (n10 - n00) * u;
        float nx1 = n01 + (n11 - n01) * u;
        float n = nx0 + (nx1 - nx0) * v;
        return Math.Max(0f, Math.Min(1f, 0.5f + n * 0.5f));
    }

    static int Hash(int x, int y)
    {
        unchecked
        {
            int h = x * 374761393 + y * 668265263;
            h = (h ^ (h >> 13)) * 1274126177;
            return h ^ (h >> 16);
        }
    }

    static float Gradient(int hash, float x, float y)
    {
        switch (hash & 7)
        {
            case 0: return x + y;
            case 1: return -x + y;
            case 2: return x - y;
            case 3: return -x - y;
            case 4: return x;
            case 5: return -x;
            case 6: return y;
            default: return -y;
        }
    }
}
