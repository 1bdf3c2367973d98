using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace Muckheim
{
    /// <summary>
    /// Gameplay choice: smelters, fermenters, cooking stations, beehives and sap collectors work five times faster
    /// than vanilla. Each station's time fields are divided in an Awake postfix; the cooking station's burn factor
    /// is scaled so food still burns after the same time as in vanilla.
    /// </summary>
    internal static class StationSpeed
    {
        /// <summary>
        /// The literal matched in UpdateCooking. If the game's value changes, no match is found and
        /// the mismatch is logged.
        /// </summary>
        const float VanillaBurnFactor = 2.0f;

        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Smelter), "Awake"), postfix: new HarmonyMethod(typeof(StationSpeed), nameof(SmelterAwake)));
            harmony.Patch(AccessTools.Method(typeof(Fermenter), "Awake"), postfix: new HarmonyMethod(typeof(StationSpeed), nameof(FermenterAwake)));
            harmony.Patch(AccessTools.Method(typeof(CookingStation), "Awake"), postfix: new HarmonyMethod(typeof(StationSpeed), nameof(CookingStationAwake)));
            harmony.Patch(AccessTools.Method(typeof(CookingStation), "UpdateCooking"), transpiler: new HarmonyMethod(typeof(StationSpeed), nameof(KeepBurnTime)));
            harmony.Patch(AccessTools.Method(typeof(Beehive), "Awake"), postfix: new HarmonyMethod(typeof(StationSpeed), nameof(BeehiveAwake)));
            harmony.Patch(AccessTools.Method(typeof(SapCollector), "Awake"), postfix: new HarmonyMethod(typeof(StationSpeed), nameof(SapCollectorAwake)));
        }

        /// <summary>
        /// Example: a 30 s smelting time becomes 6 s.
        /// </summary>
        public const float SpeedMultiplier = 5.0f;

        /// <summary>
        /// Each station object runs Awake once, so its fields are divided once.
        /// </summary>
        private static void BeehiveAwake(Beehive __instance) => __instance.m_secPerUnit /= SpeedMultiplier;
        private static void SapCollectorAwake(SapCollector __instance) => __instance.m_secPerUnit /= SpeedMultiplier;

        private static void SmelterAwake(Smelter __instance) => __instance.m_secPerProduct /= SpeedMultiplier;

        private static void FermenterAwake(Fermenter __instance) => __instance.m_fermentationDuration /= SpeedMultiplier;

        /// <summary>Every conversion's cook time is divided by the multiplier.</summary>
        private static void CookingStationAwake(CookingStation __instance)
        {
            foreach (var conversion in __instance.m_conversion) conversion.m_cookTime /= SpeedMultiplier;
        }

        /// <summary>Food burns once it has cooked for the burn factor times its cook time; with the cook time divided,
        /// the factor is multiplied by the same amount to keep vanilla's burn time.</summary>
        private static IEnumerable<CodeInstruction> KeepBurnTime(IEnumerable<CodeInstruction> instructions)
        {
            int replaced = 0;
            foreach (var instruction in instructions)
            {
                // Example: a 25 s cook time becomes 5 s and the factor 2 becomes 10, so food still
                // burns at 50 s.
                if (instruction.LoadsConstant(VanillaBurnFactor)) { instruction.operand = SpeedMultiplier * VanillaBurnFactor; replaced++; }
                yield return instruction;
            }
            // Exactly one match is expected; none or several means the method has a different
            // shape.
            if (replaced != 1)
                Plugin.Log.LogError("StationSpeed: expected one burn factor in CookingStation.UpdateCooking, found " + replaced + "; food burn time is wrong.");
        }
    }
}
