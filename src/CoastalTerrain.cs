namespace Muckheim;

/// <summary>
/// Heightfield of the Muckheim island. "Land" is combined noise including the distance to a rim where
/// the ground crosses back under the sea, so terrain dives into the basin beyond the playable shelf.
/// </summary>
internal static class CoastalTerrain
{
    /// <summary>Terrain height where land is 0.</summary>
    internal const float OceanFloor = -25f;

    /// <summary>
    /// Land is clamped to [0, 1]. Smoothstep has zero slope at both ends. With inlandHeight 35,
    /// land 0.25 gives rise 0.15625 and height -15.625, and land 0.5 gives height 5.
    /// </summary>
    internal static float Height(double land, float inlandHeight)
    {
        double t = land < 0.0 ? 0.0 : (land > 1.0 ? 1.0 : land);
        double rise = t * t * (3.0 - 2.0 * t); // smoothstep: flat shelf, steep cliff front
        return (float)(OceanFloor + (inlandHeight - OceanFloor) * rise);
    }
}
