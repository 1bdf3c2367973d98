// Stand-in for Valheim (the game): per-world data the game caches by world name (kept until the world is removed).
using System.Collections.Generic;

public static partial class AltBiomeWorldData
{
    static readonly Dictionary<string, object> s_cache = new Dictionary<string, object>();

    public static void RemoveCache(string worldName)
    {
        s_cache.Remove(worldName);
    }
}
