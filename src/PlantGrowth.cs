/*
 * Speeds up every plant by dividing both its minimum and maximum grow time by GrowthMultiplier
 * when the plant awakes.
 */
using HarmonyLib;

namespace Muckheim
{
    /// <summary>
    /// Accelerates farming: every plant grows GrowthMultiplier times faster.
    /// </summary>
    internal static class PlantGrowth
    {
        public const float GrowthMultiplier = 20f;

        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Plant), nameof(Plant.Awake)),
                postfix: new HarmonyMethod(typeof(PlantGrowth), nameof(PlantAwake)));
        }

        private static void PlantAwake(Plant __instance)
        {
            // Both bounds are divided, so a plant grows within the same range, scaled down
            // twentyfold.
            __instance.m_growTime /= GrowthMultiplier;
            __instance.m_growTimeMax /= GrowthMultiplier;
        }
    }
}
