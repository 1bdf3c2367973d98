using HarmonyLib;
using UnityEngine;

namespace Muckheim
{
    /// <summary>
    /// Lets players carry CarryWeightMultiplier times more before hitting the overweight penalty,
    /// and gives every player extra inventory rows through the game's invrows unique key,
    /// with SetInventorySize replaced so rows can go up to MaxGameRows.
    /// </summary>
    internal static class PlayerCapacity
    {
        internal const float CarryWeightMultiplier = 2f;
        internal const int ExtraInventoryRows = 1;

        /// <summary>Cap on invrows for player inventories (height is 1 + rows).</summary>
        private const int MaxGameRows = 9;
        private const int DefaultGameRows = 4;

        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.GetMaxCarryWeight)),
                postfix: new HarmonyMethod(typeof(PlayerCapacity), nameof(GetMaxCarryWeightPostfix)));

            // Replicate SetInventorySize here with the 9-row cap.
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetInventorySize)),
                prefix: new HarmonyMethod(typeof(PlayerCapacity), nameof(SetInventorySizePrefix)));

            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.OnSpawned)),
                prefix: new HarmonyMethod(typeof(PlayerCapacity), nameof(OnSpawnedPrefix)));
        }

        private static void GetMaxCarryWeightPostfix(ref float __result)
        {
            // Applied to the game's final result. Example: 300 becomes 600.
            __result *= CarryWeightMultiplier;
        }

        private static void OnSpawnedPrefix(Player __instance)
        {
            // Runs before OnSpawned. Only a missing key is seeded, so saved rows are kept.
            if (!__instance.TryGetUniqueKeyValue("invrows", out _))
            {
                __instance.AddUniqueKeyValue("invrows", DefaultGameRows.ToString());
            }
        }

        private static bool SetInventorySizePrefix(Player __instance, int rows)
        {
            // Example: rows 4 gives height 5, while rows 12 is clamped to 9, giving height 10. The
            // clamped value is the one that gets stored.
            rows = Mathf.Clamp(rows, 0, MaxGameRows);
            int height = rows + 1;
            __instance.GetInventory().SetHeight(height);
            __instance.AddUniqueKeyValue("invrows", rows.ToString());
            // The GUI may not exist. The inventory is resized regardless.
            if (InventoryGui.instance != null)
            {
                InventoryGui.instance.SetInventorySize(height);
            }
            __instance.DropInvalidItems();
            return false; // replace the original
        }
    }
}
