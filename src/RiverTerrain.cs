/*
 * Scales a river offset by dividing it by a multiplier, giving 0 when the multiplier is 0.0001 or
 * less, and adds it before carving and subtracts it after.
 */
using BepInEx.Configuration;

namespace Muckheim
{
    internal static class RiverTerrain
    {
        internal static float NormalizedOffset(double offset, double multiplier)
        {
            return multiplier > 0.0001 ? (float)(offset / multiplier) : 0;
        }

        internal static float BeforeCarving(float height, float offset)
        {
            return height + offset;
        }

        internal static float AfterCarving(float height, float offset)
        {
            return height - offset;
        }
    }
}
